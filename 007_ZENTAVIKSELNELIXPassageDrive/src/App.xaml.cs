/*
 * Runs the start-up of a WPF application and decides whether it only does cleanup and shuts down
 * or shows its main window. OnStartup builds the current user's identity and waits for the
 * background service to answer before registering the session. It then decides whether this is a
 * first logon by combining a OneDrive registry check with a lookup of the user's SID in users.xml.
 * The static InitResult carries the result code and the initialisation error from OnStartup to
 * OnExit, and OnExit reports the error to the service. The other helpers write the switch status
 * to user environment variables, broadcast that change, and run logon-script command lines stored
 * in the registry. A service request to delete the OneDrive start setting is retried, and a static
 * flag stops further requests once it has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Attempt count shared by the two service retry loops; with a 100 ms sleep after each
        /// failure, a call can take about 50 × 100 ms = 5 seconds before it gives up.
        /// </summary>
        private const int RetryNum = 50;
        /// <summary>
        /// Static, so it lasts for the whole process; once the service confirms the deletion, later
        /// calls to DeleteOneDriveProcSetting return Success without contacting the service again.
        /// </summary>
        private static bool isDeleteOneDriveProcSetting = false;

        /// <summary>
        /// このユーザのセッション情報 登録時のみ使用可
        /// </summary>
        public static PsgdSvcIpcObject.RegisterUserSessionResult UserSession { get; set; }
        /// <summary>
        /// Filled in OnStartup, then passed to the service in RegisterUserSession and read back for
        /// IsAdminUser in the first-logon branch.
        /// </summary>
        public static IUserInfo User { get; set; }

        /// <summary>
        /// Has three outcomes: first logon, check-only or preinstall mode (cleanup, then Shutdown),
        /// or the main window. In every path, including after an exception, the code after the try
        /// block runs, because Shutdown does not return from this method.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            Log.Write(LogLevels.FrequentlyUsed, LogTypes.ReturnCode, 0, null, "OnStartup");
            int exitCode = 0;
            PsgdErr deleteOneDriveProcSettingRet = PsgdErr.Success;

            // アセンブリが見つからないエラーに対するフック登録
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(FWPFUtil.AssemblyResolve);

            base.OnStartup(e);
            try
            {
                // CheckAdminUser catches its own exceptions and returns false, so a failed admin
                // lookup gives a non-admin user rather than an exception here.
                User = new UserInfo(false) { Sid = Env.User.Sid, Name = Env.User.Name, IsAdminUser = CheckAdminUser() };

                // サービス死活確認 登録前に必ず実施
                if (CheckServiceAlive())
                {
                    // 登録
                    UserSession = SvcIpcClient.RegisterUserSession(Env.User.SessionId, User);
                }

                // 初回ログオンチェック
                InitResult.InitResultErr = CheckFirstLogin();

                // Runs before the branch below, so it runs whether the window is shown or the
                // application shuts down.
                Utility.InitLooper(true);

                // Only PsgdErr.FirstLogin takes this branch; FirstLoginAlreadyLaunched falls
                // through to the mode check and, in the normal mode, shows the window.
                if (InitResult.InitResultErr == PsgdErr.FirstLogin)
                {
                    // IsFirstLogin
                    InitResult.SelectedRemoteStorageId = null;
                    // The fixed workspace id marks the first-logon case, and ResultCode 1 becomes
                    // the exitCode computed in OnExit.
                    InitResult.SelectedWorkspaceId = "FIRSTLOGIN";
                    InitResult.ResultCode = 1;

                    InitResult.IsAdminUser = User?.IsAdminUser;
                    // A failure is only logged; the environment update and Shutdown go ahead
                    // regardless.
                    deleteOneDriveProcSettingRet = DeleteOneDriveProcSetting();
                    if (deleteOneDriveProcSettingRet != PsgdErr.Success)
                    {
                        Log.Write(LogLevels.FrequentlyUsed, LogTypes.Error, (int)deleteOneDriveProcSettingRet, "DeleteOneDriveProcSetting fail.", "OnStartup");
                    }
                    // Runs synchronously so the logon scripts have finished before Shutdown is
                    // requested.
                    SetEnvironmentVariableAndExecuteLogonScript(SwitchStatus.UnSet, null, true);
                    Log.Write(LogLevels.FrequentlyUsed, LogTypes.ReturnValue, exitCode, "End Application[First Logon.]", "OnStartup");
                    Shutdown();
                }
                else if (Env.ActivateMode == ActivateMode.OnlyCheckSharePointSite ||
                    Env.ActivateMode == ActivateMode.PreinstallMode)
                {
                    // 正常終了 PreinstallModeの場合は画面表示を行わない
                    InitResult.ResultCode = 0;

                    // Only preinstall mode clears these two drive policies;
                    // OnlyCheckSharePointSite leaves them unchanged.
                    if (Env.ActivateMode == ActivateMode.PreinstallMode)
                    {
                        // 制限を解除する
                        Policy.Explorer.NoDrives = null;
                        Policy.Explorer.NoViewOnDrive = null;
                    }
                    deleteOneDriveProcSettingRet = DeleteOneDriveProcSetting();
                    if (deleteOneDriveProcSettingRet != PsgdErr.Success)
                    {
                        Log.Write(LogLevels.FrequentlyUsed, LogTypes.Error, (int)deleteOneDriveProcSettingRet, "DeleteOneDriveProcSetting fail.", "OnStartup");
                    }
                    SetEnvironmentVariableAndExecuteLogonScript(SwitchStatus.UnSet, null, true);
                    Log.Write(LogLevels.FrequentlyUsed, LogTypes.ReturnValue, exitCode, "End Application[Pre-Install mode]", "OnStartup");
                    Shutdown();
                }
                else
                {
                    PsgdinitMainWindow window = new PsgdinitMainWindow();
                    window.Show();
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp.HResult, exp, "OnStartup");

                exitCode = (int)PsgdErr.LogicProgramError;
                deleteOneDriveProcSettingRet = DeleteOneDriveProcSetting();
                if (deleteOneDriveProcSettingRet != PsgdErr.Success)
                {
                    Log.Write(LogLevels.FrequentlyUsed, LogTypes.Error, (int)deleteOneDriveProcSettingRet, "DeleteOneDriveProcSetting fail.", "OnStartup");
                }
                SetEnvironmentVariableAndExecuteLogonScript(SwitchStatus.UnSet, null, true);
                Shutdown();
            }

            // Runs on every path. Where an earlier call in this method already succeeded, the
            // static flag makes this a no-op; in the window path it is the first request.
            deleteOneDriveProcSettingRet = DeleteOneDriveProcSetting();
            if (deleteOneDriveProcSettingRet != PsgdErr.Success)
            {
                Log.Write(LogLevels.FrequentlyUsed, LogTypes.Error, (int)deleteOneDriveProcSettingRet, "DeleteOneDriveProcSetting fail.", "OnStartup");
            }
            Log.Write(LogLevels.FrequentlyUsed, LogTypes.Return, exitCode, null, "OnStartup");
        }

        /// <summary>
        /// The local exitCode is only logged; e.ApplicationExitCode is not changed here. The return
        /// value of the service notification is not checked.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Log.Write(LogLevels.FrequentlyUsed, LogTypes.ReturnCode, 0, $"exit:{e?.ApplicationExitCode}", "OnExit");

            var exitCode = 0;
            if (InitResult.ResultCode != null)
            {
                exitCode = InitResult.ResultCode.Value;
            }

            // PsgdProc へ PsgdInit 起動結果を通知する
            NotifyPsgdInitResult(InitResult.InitResultErr);

            Log.Write(LogLevels.FrequentlyUsed, LogTypes.Return, exitCode, null, "OnExit");

            base.OnExit(e);
        }

        /// <summary>
        /// Returns FirstLogin only when the OneDrive registry looks like a first run and the SID is
        /// not listed in users.xml. Example: registry true and user absent gives FirstLogin, or
        /// FirstLoginAlreadyLaunched when IsFirstLoginOneTime is set; any other combination, or an
        /// exception, leaves Success.
        /// </summary>
        private PsgdErr CheckFirstLogin()
        {
            Log.Write(LogLevels.FrequentlyUsed, LogTypes.ReturnCode, 0, null, "CheckFirstLogin");

            PsgdErr ret = PsgdErr.Success;
            try
            {
                bool firstLogonRegistry = IsFirstLogonRegistry();
                bool existUser = CheckExistUser();

                Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnValue, 0, $"FirstLogonRegistry:{firstLogonRegistry}, ExistUser:{existUser}", "CheckFirstLogin");
                if (firstLogonRegistry && !existUser)
                {
                    if (Env.IsFirstLoginOneTime)
                    {
                        ret = PsgdErr.FirstLoginAlreadyLaunched;
                    }
                    else
                    {
                        ret = PsgdErr.FirstLogin;
                    }
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp.HResult, exp, "CheckFirstLogin");
            }

            Log.Write(LogLevels.FrequentlyUsed, LogTypes.Return, (int)ret, null, "CheckFirstLogin");
            return ret;
        }

        private bool IsFirstLogonRegistry()
        {
            Log.Write(LogLevels.FrequentlyUsed, LogTypes.ReturnCode, 0, null, "IsFirstLogonRegistry");

            bool isFirstLogon = false;
            try
            {
                 Version version = new Version("0.0.0.0");
                using (RegistryKey reg = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\", false))
                {
                    if (reg != null)
                    {
                        Version lastOneDriveVersion = new Version((string)reg.GetValue("Version", "0.0.0.0"));
                        if (lastOneDriveVersion.CompareTo(version) == 0)
                        {
                            isFirstLogon = true;
                        } 
                        else
                        {
                            // Dumps every named value of the key, but only at the
                            // trouble-investigation log level.
                            if (Settings.SystemLogLevel == LogLevels.ForTroubleInvestigation)
                            {
                                foreach (string valueName in reg.GetValueNames())
                                {
                                    if (!string.IsNullOrEmpty(valueName))
                                    {
                                        string data = reg.GetValue(valueName, null)?.ToString();
                                        Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnValue, 0, valueName + ":" + data, "IsFirstLogonRegistry");
                                    }
                                }
                            }

                            // OneDriveのレジストリ情報から、WPFが初回起動かを判断する
                            var lastRunOneDriveVersion = reg.GetValue("LastRunOneDriveVersion", null)?.ToString();
                            // 別のユーザを使用した場合があるため、ユーザ名の履歴をチェック
                            var userNameCollection = reg.GetValue("UserNameCollection", null)?.ToString();
                            if (String.IsNullOrEmpty(lastRunOneDriveVersion) && String.IsNullOrEmpty(userNameCollection))
                            {
                                isFirstLogon = true;
                            }
                            else
                            {
                                isFirstLogon = false;
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp.HResult, exp, "IsFirstLogonRegistry");
            }

            Log.Write(LogLevels.FrequentlyUsed, LogTypes.Return, 0, $"isFirstLogon:{isFirstLogon}", "IsFirstLogonRegistry");
            return isFirstLogon;
        }

        private bool CheckExistUser()
        {
            Log.Write(LogLevels.FrequentlyUsed, LogTypes.ReturnCode, 0, null, "CheckExistUser");

            bool hit = false;
            try
            {
                // The file is read with its embedded schema so that the Users table and its Sid
                // column keep their declared types.
                var usersXmlPath = Env.UserDataRootDir.ExpandPathWithoutBackslash + @"\users.xml";
                // If the SID resolves to null, the comparison below throws a
                // NullReferenceException, which is caught and gives false.
                var sid = WindowsIdentity.GetCurrent()?.User?.Value;
                DataSet usersDs = null;
                if (System.IO.File.Exists(usersXmlPath))
                {
                    usersDs = new DataSet("UsersXml");
                    usersDs.ReadXml(usersXmlPath, XmlReadMode.ReadSchema);

                    // A missing file, a missing Users table or an empty table all leave hit false.
                    if (usersDs != null && usersDs.Tables != null && usersDs.Tables.Contains("Users") && usersDs.Tables["Users"].Rows != null && usersDs.Tables["Users"].Rows.Count > 0)
                    {
                        foreach (DataRow row in usersDs.Tables["Users"].Rows)
                        {
                            // CompareTo is a case-sensitive culture comparison, so only a row with
                            // exactly the same SID text counts as a match.
                            if (sid.CompareTo(row["Sid"].ToString()) == 0)
                            {
                                hit = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp.HResult, exp, "CheckExistUser");
            }

            Log.Write(LogLevels.FrequentlyUsed, LogTypes.Return, 0, $"exitUser:{hit}", "CheckExistUser");
            return hit;
        }

        /// <summary>
        /// ログインユーザが管理者ユーザかの判定を行う
        /// </summary>
        /// <returns>ログインユーザが管理者ユーザならtrue</returns>
        public static bool CheckAdminUser()
        {
            // Looks the user up in Settings.AdminUserList without regard to case. Any exception is
            // logged and treated as not admin.
            bool ret = false;

            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnCode, 0, null, "CheckAdminUser");
            try
            {
                string userDomain = Env.User.DomainName;
                string userName = Env.User.Name;
                string hit = "";
                Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnValue, 0, "Domain[" + userDomain + "] User[" + userName + "]", "CheckAdminUser");
                if (string.Compare(userDomain, Env.Computer.Name, true) == 0)
                {
                    hit = Settings.AdminUserList.Where(a => (string.Compare(a, userDomain + "\\" + userName, true) == 0 || string.Compare(a, (@".\" + userName), true) == 0)).FirstOrDefault();
                }
                else
                {
                    hit = Settings.AdminUserList.Where(a => string.Compare(a, userDomain + "\\" + userName, true) == 0).FirstOrDefault();
                }
                // FirstOrDefault returns null when no entry matches, which gives false.
                ret = hit != null;
            }
            catch (Exception exp)
            {
                Log.WriteException(exp.HResult, exp, "CheckAdminUser");
                ret = false;
            }
            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.Return, 0, ret.ToString(), "CheckAdminUser");
            return ret;
        }

        /// <summary>
        /// PassageDrive サービスの生存確認を行う
        /// </summary>
        /// <returns>PassageDriveサービスと接続できたらtrue</returns>
        public static bool CheckServiceAlive()
        {
            // Polls up to 40 times and sleeps 500 ms after each failure, including the last one,
            // so a service that never answers costs about 40 × 500 ms = 20 seconds. Called from
            // OnStartup, this blocks the UI thread for that whole time.
            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnCode, 0, null, "CheckServiceAlive");
            bool result = false;
            int checkLimit = 40;
            int delay = 500; // ミリ秒単位

            for (int i = 0; i < checkLimit; i++)
            {
                //イベント レシーバが Init 中（接続 NG）の場合には false 。
                //サービスの生存確認時に false が返って来たら、都度 delay 秒待機してから再度確認。

                result = SvcIpcClient.AreYouAlive();
                if (result)
                {
                    //接続 OK の場合は即終了。
                    break;
                }
                Thread.Sleep(delay);
            }
            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.Return, 0, result.ToString(), "CheckServiceAlive");
            return result;
        }

        /// <summary>
        /// SwitchStatus、Workspace情報を環境変数に格納し、ログオンスクリプトを実行する
        /// </summary>
        /// <param name="switchStatus">SwitchStatus</param>
        /// <param name="userInfo">ユーザ情報入りUser.xmlの内容</param>
        /// <param name="isSynchronous">ログオンスクリプトを同期実行するか</param>
        public static void SetEnvironmentVariableAndExecuteLogonScript(SwitchStatus switchStatus, Users userInfo = null, bool isSynchronous = false)
        {
            // The three variables are written to the user scope. Workspace values are set only for
            // SwitchStatus.Set with a non-null userInfo; in every other case they are left
            // cleared, and InitResult receives null for them.
            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnCode, 0, $"SwitchStatus={switchStatus}", "SetEnvironmentVariableAndExecuteLogonScript");

            try
            {
                string switchStatusValue = null;
                string workspaceNameValue = null;      // 未定義可
                string workspaceFolderRootValue = null;// 未定義可

                // SwitchStatus、Workspace情報を現在ログイン中のユーザで一時環境変数に格納する
                Environment.SetEnvironmentVariable(PsgdCmn.Psgd.XmlTag.ENV_NAME_SWITCHSTATUS, null, EnvironmentVariableTarget.User);
                // Clearing all three first stops workspace values from an earlier run from
                // remaining when this call does not set them.
                Environment.SetEnvironmentVariable(PsgdCmn.Psgd.XmlTag.ENV_NAME_WSNAME, null, EnvironmentVariableTarget.User);
                Environment.SetEnvironmentVariable(PsgdCmn.Psgd.XmlTag.ENV_NAME_WSROOT, null, EnvironmentVariableTarget.User);
                switchStatusValue = switchStatus.ToString();
                Environment.SetEnvironmentVariable(PsgdCmn.Psgd.XmlTag.ENV_NAME_SWITCHSTATUS, switchStatusValue, EnvironmentVariableTarget.User);
                if (switchStatus == SwitchStatus.Set && userInfo != null)
                {
                    workspaceNameValue = userInfo.Me.Workspace.DisplayName;
                    // Example: UserFolder expanded to X:\Store, with WORKSPACE_ROOT_FOLDERNAME R
                    // and folder name W, gives X:\Store\R\W.
                    workspaceFolderRootValue = userInfo.Me.RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME + "\\" + userInfo.Me.Workspace.FolderName;
                    Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnValue, 0, $"SwitchStatus={switchStatusValue}, WorkspaceName={workspaceNameValue}, WorkspaceFolderRoot={workspaceFolderRootValue}", "SetEnvironmentVariableAndExecuteLogonScript");
                    Environment.SetEnvironmentVariable(PsgdCmn.Psgd.XmlTag.ENV_NAME_WSNAME, workspaceNameValue, EnvironmentVariableTarget.User);
                    Environment.SetEnvironmentVariable(PsgdCmn.Psgd.XmlTag.ENV_NAME_WSROOT, workspaceFolderRootValue, EnvironmentVariableTarget.User);
                    // Reads the values back from the user scope and logs them to confirm they were
                    // stored; this happens only at the investigation log level.
                    if (Settings.SystemLogLevel == LogLevels.ForTroubleInvestigation)
                    {
                        string getSwitchStatusValue = Environment.GetEnvironmentVariable(PsgdCmn.Psgd.XmlTag.ENV_NAME_SWITCHSTATUS, EnvironmentVariableTarget.User);
                        string getWorkspaceNameValue = Environment.GetEnvironmentVariable(PsgdCmn.Psgd.XmlTag.ENV_NAME_WSNAME, EnvironmentVariableTarget.User);
                        string getWorkspaceFolderRootValue = Environment.GetEnvironmentVariable(PsgdCmn.Psgd.XmlTag.ENV_NAME_WSROOT, EnvironmentVariableTarget.User);
                        Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnValue, 0, $"Get SwitchStatus={getSwitchStatusValue}, WorkspaceName={getWorkspaceNameValue}, WorkspaceFolderRoot={getWorkspaceFolderRootValue}", "SetEnvironmentVariableAndExecuteLogonScript");
                    }
                }
                InitResult.SetSwitchInfo(switchStatusValue, workspaceNameValue, workspaceFolderRootValue);

                //システム全体への通知
                IntPtr lpdwResult = IntPtr.Zero;
                // Sends the string "Environment" as lParam with WM_SETTINGCHANGE to all top-level
                // windows, telling them that environment settings have changed so they can reload
                // them.
                IntPtr environmentParam = Marshal.StringToHGlobalAuto("Environment");
                //タイムアウト：5秒
                IntPtr sendResult = Win32API.SendMessageTimeout( Win32API.HWND_BROADCAST
                                                            , Win32API.WM_SETTINGCHANGE
                                                            , IntPtr.Zero
                                                            , environmentParam
                                                            , Win32API.SendMessageTimeoutFlags.SMTO_NORMAL
                                                            , 5000
                                                            , out lpdwResult);
                // SendMessageTimeout waits up to 5000 ms for each window. sendResult is zero on
                // failure or timeout, and both values are only logged.
                Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnValue, 0, $"result={lpdwResult.ToString()},result2={sendResult.ToString()}", "SetEnvironmentVariableAndExecuteLogonScript");
            }
            catch (Exception exp)
            {
                // Errors are only logged, and the logon-script step below still runs, since it is
                // outside this try block.
                Log.WriteException(exp.HResult, exp, "SetEnvironmentVariableAndExecuteLogonScript");
            }

            // ログオンスクリプト
            ExecuteLogonScript(isSynchronous);

            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.Return, 0, null, "SetEnvironmentVariableAndExecuteLogonScript");
        }

        /// <summary>
        /// エクスプローラプロセスのレジストリからログオンスクリプトを取得し、実行する（ログオン時に登録されたレジストリを取得後、削除。）
        /// </summary>
        /// <param name="isSynchronous">同期実行するか</param>
        private static void ExecuteLogonScript(bool isSynchronous)
        {
            // Treats each stored registry value as one command line. It splits at the first run of
            // spaces outside double quotes: the first piece is the program and the rest of the
            // trimmed line, leading spaces included, is the argument string. Example: "C:\A
            // B\x.exe" /q "y z" gives the file "C:\A B\x.exe" with its quotes, and the arguments
            // /q "y z".
            int exitCode = 0;
            string filePath = null;
            string arg = null;
            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnCode, 0, null, "ExecuteLogonScript");

            try
            {
                Dictionary<string, string> logonScriptInfo = GetLogonScriptInfoAndUpdateVolatileOption();
                if (logonScriptInfo != null)
                {
                    foreach (string cmd in logonScriptInfo.Values)
                    {
                        // Matches runs of spaces followed by an even number of double quotes up to
                        // the end of the line, which means spaces that are not inside a quoted
                        // section.
                        string splitPattern = @" +(?=(?:[^""]*""[^""]*"")*[^""]*$)";
                        // If a split runs longer than 500 ms, the timeout exception reaches the
                        // outer catch, and the remaining commands are not started.
                        string[] pieces = Regex.Split(cmd.Trim(), splitPattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(500));
                        filePath = pieces[0];
                        arg = cmd.Trim().Substring(filePath.Length);
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            if (isSynchronous)
                            {
                                RunProgram(filePath, arg);
                            }
                            else
                            {
                                string threadFilePath = filePath;
                                string threadArg = arg;
                                Thread thd = new Thread(() => 
                                {
                                    RunProgram(threadFilePath, threadArg);
                                });

                                // New threads are foreground by default, so the process stays
                                // alive until these scripts and their waits have finished.
                                thd.Start();
                            }
                            filePath = null;
                            arg = null;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                exitCode = (int)PsgdErr.LogicProgramError;
                Log.WriteException(exp.HResult, exp, "ExecuteLogonScript");
            }

            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.Return, exitCode, null, "ExecuteLogonScript");
        }

        /// <summary>
        /// ログオンスクリプト情報を取得し、ログオンスクリプト情報の保存先のレジストリを削除する
        /// </summary>
        /// <returns>ログオンスクリプト情報のDictionary</returns>
        private static Dictionary<string, string> GetLogonScriptInfoAndUpdateVolatileOption()
        {
            // Reads every non-empty name and value, deletes the key, then recreates it as volatile
            // with the same values. Volatile registry data is kept only in memory and is lost when
            // the hive is unloaded. The dictionary is returned even after a failure, and it is
            // never null.
            int exitCode = (int)PsgdErr.Success;
            Dictionary<string, string> logonScriptInfo = new Dictionary<string, string>();
            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnCode, 0, null, "GetLogonScriptInfoAndUpdateVolatileOption");

            try
            {
                using (RegistryKey reg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive\LogonScript", true))
                {
                    if (reg != null)
                    {
                        foreach (string name in reg.GetValueNames())
                        {
                            if (!string.IsNullOrEmpty(name))
                            {
                                string data = reg.GetValue(name, null)?.ToString();
                                if (!string.IsNullOrEmpty(data))
                                {
                                    logonScriptInfo.Add(name, data);
                                }
                            }
                        }

                        // レジストリは削除
                        try
                        {
                            // DeleteSubKey throws if the key has subkeys; the error is only
                            // logged, and the collected values are still returned and written
                            // again below.
                            Registry.CurrentUser.DeleteSubKey(@"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive\LogonScript");
                        }
                        catch (Exception exp)
                        {
                            exitCode = (int)PsgdErr.LogicProgramError;
                            Log.WriteException(exp.HResult, exp, "GetLogonScriptInfoAndUpdateVolatileOption");
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // The codes 20000 and 30000 only record in the log which stage failed; they are
                // not returned.
                exitCode = 20000;
                Log.WriteException(exp.HResult, exp, "GetLogonScriptInfoAndUpdateVolatileOption");
            }

            // 取得情報を再度保存する
            try
            {
                // With nothing collected, no key is created, so the key stays deleted or absent.
                if (logonScriptInfo.Count > 0)
                {
                    using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive\LogonScript", true, RegistryOptions.Volatile))
                    {
                        if (reg != null)
                        {
                            foreach (KeyValuePair<string, string> item in logonScriptInfo)
                            {
                                reg.SetValue(item.Key, item.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                exitCode = 30000;
                Log.WriteException(exp.HResult, exp, "GetLogonScriptInfoAndUpdateVolatileOption");
            }

            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.Return, exitCode, null, "GetLogonScriptInfoAndUpdateVolatileOption");
            return logonScriptInfo;
        }

        /// <summary>
        /// プロセスを実行する
        /// </summary>
        /// <param name="_exe">実行ファイルのパス</param>
        /// <param name="_args">引数</param>
        private static void RunProgram(string _exe, string _args)
        {
            // WaitForExit has no timeout, so in synchronous mode the caller blocks until the
            // script ends. The child's exit code is only logged.
            int exitCode = 0;
            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnCode, 0, null, "RunProgram");

            try
            {
                Process proc = Process.Start(new ProcessStartInfo()
                {
                    FileName = _exe,
                    Arguments = _args,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Normal,
                    CreateNoWindow = true
                });

                proc.WaitForExit();
                exitCode = proc.ExitCode;
            }
            catch (Exception exp)
            {
                exitCode = (int)PsgdErr.LogicProgramError;
                Log.WriteException(exp.HResult, exp, "RunProgram");
            }
            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.Return, exitCode, null, "RunProgram");
        }

        /// <summary>
        /// OneDrive起動の抑止設定
        /// '本処理は、必ずPSGD 運用フォルダのデータが取得できていることが前提'
        /// </summary>
        public static PsgdErr DeleteOneDriveProcSetting()
        {
            // Makes up to 50 service requests, 100 ms apart, and a return value of 0 counts as
            // success. When the attempts run out, the result is DeleteOneDriveSetupFileFail; an
            // exception stops the loop and gives FailureApiExecute. In both cases the flag stays
            // false, so a later call tries again.
            PsgdErr ret = PsgdErr.Success;
            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnCode, 0, null, "DeleteOneDriveProcSetting");

            if (!isDeleteOneDriveProcSetting )
            {
                try
                {
                    // OneDrive初回起動解除依頼
                    bool success = false;
                    for (int i = 0; i < RetryNum; i++)
                    {
                        if (SvcIpcClient.DeleteNoStartProcForOneDrive() == 0)
                        {
                            isDeleteOneDriveProcSetting = true;
                            success = true;
                            break;
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                    if (!success)
                    {
                        ret = PsgdErr.DeleteOneDriveSetupFileFail;
                    }
                }
                catch (Exception exp)
                {
                    Log.WriteException(exp.HResult, exp, "DeleteOneDriveProcSetting");
                    ret = PsgdErr.FailureApiExecute;
                }
            }

            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.Return, (int)ret, null, "DeleteOneDriveProcSetting");
            return ret;
        }

        /// <summary>
        /// PsgdProc へ PsgdInit 起動結果を通知する
        /// </summary>
        public PsgdErr NotifyPsgdInitResult(PsgdErr initResult)
        {
            // Uses the same retry pattern as DeleteOneDriveProcSetting: up to 50 attempts, 100 ms
            // apart. If none returns Success, or if an exception occurs, the result is
            // FailureIsCompletePsgdInit.
            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.ReturnCode, 0, null, "NotifyPsgdInitResult");
            PsgdErr ret = PsgdErr.Success;

            try
            {
                bool success = false;
                for (int i = 0; i < RetryNum; i++)
                {
                    ret = SvcIpcClient.NotifyPsgdInitResult(initResult);
                    if (ret == PsgdErr.Success)
                    {
                        success = true;
                        break;
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
                if (!success)
                {
                    ret = PsgdErr.FailureIsCompletePsgdInit;
                }
            }
            catch (Exception exp)
            {
                Log.WriteException(exp.HResult, exp, "NotifyPsgdInitResult");
                ret = PsgdErr.FailureIsCompletePsgdInit;
            }

            Log.Write(LogLevels.ForTroubleInvestigation, LogTypes.Return, ret, "", "NotifyPsgdInitResult");
            return ret;
        }
    }
}
