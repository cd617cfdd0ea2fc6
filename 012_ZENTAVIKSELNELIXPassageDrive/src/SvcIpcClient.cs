/*
 * Gives the rest of the program one static call per operation of the remote PsgdSvcIpcObject that
 * SvcIpcServer publishes. Every public method runs the same cycle. ConnectServer registers a fresh
 * IpcClientChannel and gets a proxy for the URL built from SvcIpcServer.PORT_NAME and URI. The
 * matching server method is then called through that proxy. DisconnectServer unregisters the
 * channel before the result is returned. No state outlives a call, and failures while connecting
 * or calling are logged and turned into a sentinel result (false, -1, 99, null or
 * PsgdErr.SVCIPC_UNEXPECTED_ERROR, depending on the method) instead of being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public static class SvcIpcClient
    {
        private static (PsgdSvcIpcObject serverObj, IpcClientChannel clientChannel) ConnectServer()
        {
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = new IpcClientChannel();
            try
            {
                // The second argument asks remoting to secure this channel; the server registers
                // its channel with the same flag.
                ChannelServices.RegisterChannel(clientChannel, true);
                //Add proxy object. url: ipc://<port name>/<uri>
                serverObj = (PsgdSvcIpcObject)Activator.GetObject(typeof(PsgdSvcIpcObject), "ipc://" + SvcIpcServer.PORT_NAME + "/" + SvcIpcServer.URI);
            }
            catch (RemotingException ex)
            {
                Log.WriteException(ex.HResult, ex);
                // Rethrown after logging so the public caller's catch picks its sentinel value.
                // Because the tuple assignment in the caller never completes, the caller's
                // clientChannel stays null and DisconnectServer then skips unregistering.
                throw;
            }
            return (serverObj, clientChannel);
        }
        /// <summary>
        /// Releases the per-call channel so the next call can register a fresh one. A null channel,
        /// meaning the connection never completed, is skipped. Unregistration errors are only
        /// logged, so the caller still returns the result it already has.
        /// </summary>
        private static void DisconnectServer(IpcClientChannel clientChannel)
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            if (clientChannel != null)
            {
                try
                {
                    ChannelServices.UnregisterChannel(clientChannel);
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e);
                }
            }
            Log.Write(LogLevels.DEBUG, LogTypes.END);
        }

        /// <summary>
        /// Returns false both when the server answers false and when it cannot be reached or
        /// throws, so a caller cannot tell those cases apart.
        /// </summary>
        public static bool AreYouAlive()
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            bool result = false;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                result = serverObj.AreYouAlive();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = false;
            }
            // Runs after the try/catch on both paths, so the channel from ConnectServer is
            // released whether the remote call succeeded or threw.
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, 0, result + "");
            return result;
        }

        /// <summary>
        /// Same connect, call and disconnect cycle as AreYouAlive. The remote call is synchronous,
        /// so this returns only after the server-side handler has finished deciding.
        /// </summary>
        public static bool AreYouReady()
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            bool result = false;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                result = serverObj.AreYouReady();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = false;
            }
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, 0, result + "");
            return result;
        }

        /// <summary>
        /// Result codes: the handler's own value on success, -1 when the server has no handler
        /// attached, and 99 on an exception. The 99 comes either from here while connecting or
        /// calling, or from the server, which also maps a handler exception to 99.
        /// </summary>
        public static int Unprotect(int sessionId)
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            int result = -1;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                result = serverObj.Unprotect(sessionId);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 99;
            }
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, result);
            return result;
        }

        /// <summary>
        /// Forwards every argument unchanged to the server's Protect, which wraps them into a
        /// ProtectEventArg for its handler. Result codes follow Unprotect: the handler's value, -1
        /// with no handler, 99 on an exception.
        /// </summary>
        public static int Protect(
            int sessionId,
            IUserInfo user,
            List<DriveDevice> driveDevices,
            DriveBits protectDrives,
            bool policyEnabled,
            List<IRemoteStorageAccount> remoteStorageAccounts
        )
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            int result = -1;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                result = serverObj.Protect(
                         sessionId,
                         user,
                         driveDevices,
                         protectDrives,
                         policyEnabled,
                         remoteStorageAccounts
                    );
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 99;
            }
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, result);
            return result;
        }

        /// <summary>
        /// Sends a registry write as the SetValue operation of the server's single RegistryXValue
        /// entry point; RegistryDeleteValue reuses that entry point with DeleteValue. Unlike the
        /// other int-returning methods, a failure here leaves the result at -1 rather than 99.
        /// </summary>
        public static int RegistrySetValue(
             string key, 
             string subkey,
             string name,
             object value,
             Microsoft.Win32.RegistryValueKind valueKind)
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            int result = -1;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                result = serverObj.RegistryXValue(
                PsgdSvcIpcObject.RegistryXValueEventArg.RegOperation.SetValue,
                key, subkey, name, value, valueKind);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, result);
            return result;
        }

        /// <summary>
        /// Passes null and RegistryValueKind.None because a delete is identified by key, subkey and
        /// name alone.
        /// </summary>
        public static int RegistryDeleteValue(string key, string subkey, string name)
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            int result = -1;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                result = serverObj.RegistryXValue(
                PsgdSvcIpcObject.RegistryXValueEventArg.RegOperation.DeleteValue,
                key, subkey, name, null, Microsoft.Win32.RegistryValueKind.None);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, result);
            return result;
        }

        /// <summary>
        /// Same result convention as Unprotect: -1 when the server has no handler, 99 on an
        /// exception.
        /// </summary>
        public static int ReloadWorkspaces(int sessionId)
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            int result = -1;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                result = serverObj.ReloadWorkspaces(sessionId);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 99;
            }
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, result);
            return result;
        }

        /// <summary>
        /// The SID string is passed through as given; results follow Unprotect (-1 with no handler,
        /// 99 on an exception).
        /// </summary>
        public static int ChangeToWritableUserPolicyRegistry(string userSid)
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            int result = -1;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                result = serverObj.ChangeToWritableUserPolicyRegistry(userSid);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 99;
            }
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, result);
            return result;
        }

        /// <summary>
        /// The server accepts only a fixed set of start modes and returns false for any other text.
        /// false here can therefore mean an unknown mode, a failure on the server, or a failure to
        /// reach it.
        /// </summary>
        public static bool UpdateWorkfolderServiceStatus(string status)
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            bool result = false;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                result = serverObj.UpdateWorkfolderServiceStatus(status);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, 0, result + "");
            return result;
        }

        /// <summary>
        /// The server polls the service state for up to about a minute, so this call can block that
        /// long before it returns.
        /// </summary>
        public static bool StartStopWorkfolderService(bool isStart)
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            bool result = false;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                result = serverObj.StartStopWorkfolderService(isStart);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, 0, result + "");
            return result;
        }

        /// <summary>
        /// The initial 0 is overwritten on both paths: by the server's value on success, or by 99
        /// on an exception.
        /// </summary>
        public static int DeleteNoStartProcForOneDrive()
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            int result = 0;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                result = serverObj.DeleteNoStartProcForOneDrive();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 99;
            }
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, result);
            return result;
        }

        /// <summary>
        /// Returns the server's RegisterUserSessionResult, which is Serializable and so arrives as
        /// a copy. null means a failure, or that the server had no handler, or that the handler set
        /// no Result. The local int exists only for the END log entry (0 normally, 99 after an
        /// exception).
        /// </summary>
        public static PsgdSvcIpcObject.RegisterUserSessionResult RegisterUserSession(int sessionId, IUserInfo userInfo)
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            int result = 0;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            PsgdSvcIpcObject.RegisterUserSessionResult sessionResult = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                sessionResult = serverObj.RegisterUserSession(sessionId, userInfo);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 99;
            }
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, result, "");
            return sessionResult;
        }

        /// <summary>
        /// Returns the service's reply to the reported initialization outcome. SUCCESS is what the
        /// server returns when it has no handler; SVCIPC_UNEXPECTED_ERROR replaces it on any
        /// exception while connecting or calling.
        /// </summary>
        public static PsgdErr NotifyPsgdInitResult(PsgdErr initResult)
        {
            Log.Write(LogLevels.DEBUG, LogTypes.BEGIN);
            PsgdErr result = PsgdErr.SUCCESS;
            PsgdSvcIpcObject serverObj = null;
            IpcClientChannel clientChannel = null;
            try
            {
                (serverObj, clientChannel) = ConnectServer();
                //call method
                result = serverObj.NotifyPsgdInitResult(initResult);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = PsgdErr.SVCIPC_UNEXPECTED_ERROR;
            }
            DisconnectServer(clientChannel);
            Log.Write(LogLevels.DEBUG, LogTypes.END, result, "");
            return result;
        }
    }
}
