/*
 * Hosts the Windows service. Outside activation and deactivation runs, it starts a background
 * worker that applies pending settings, opens an IPC server and arms timers for log upload and
 * update checks. IPC requests from the signed-in session create a SigninUserInfo held in
 * SigninUser. Its SetProtect sets policies and builds filter-driver redirect, permit and read-only
 * rules in one transaction under FWPFUtil.Lockfwpfctrl, committed or aborted as a whole. At logoff
 * SigninUser moves into SignoutUser and ReleaseSignoutUser runs; a later registration by the same
 * SID can cancel it. SigninUser, SoftwareUpdateStatus, the Env flags and the timers are read and
 * written from timer, IPC and service-control callbacks.
 */
using SELNELIXFramework.InterProcess;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;


namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Service entry object. The constructor stores it in Env.ServiceRequest so other code can call
    /// back into it through IServiceRequest. Nothing runs until the service controller calls
    /// OnStart, and most work then happens on serviceWorker and timer threads, not on the
    /// controller's thread.
    /// </summary>
    public class PsgdSvc : ServiceBase, IServiceRequest
    {
        /// <summary>
        /// Mirrors the Win32 LUID as two 32-bit halves so it can be passed by ref to
        /// LookupPrivilegeValue, which fills it with the local identifier for a privilege name.
        /// </summary>
        public struct LUID
        {
            public int LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Flattened TOKEN_PRIVILEGES holding exactly one LUID and its attributes inline. That
        /// layout only matches the native struct because GetPrivileges always sets PrivilegeCount
        /// to 1.
        /// </summary>
        public struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public LUID Luid;
            public int Attributes;
        }

        /// <summary>
        /// Token access rights OR-ed together when GetPrivileges opens its own process token;
        /// adjusting privileges needs TOKEN_ADJUST_PRIVILEGES, and the query right is requested
        /// along with it.
        /// </summary>
        public const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        public const int TOKEN_QUERY = 0x00000008;
        /// <summary>
        /// Attribute value that switches a privilege on when passed through AdjustTokenPrivileges.
        /// </summary>
        public const int SE_PRIVILEGE_ENABLED = 0x00000002;
        /// <summary>
        /// Privilege names enabled before RegLoadKey, which needs both the restore and the backup
        /// privilege to mount another user's NTUSER.DAT under HKEY_USERS.
        /// </summary>
        public const string SE_RESTORE_NAME = "SeRestorePrivilege";
        public const string SE_BACKUP_NAME = "SeBackupPrivilege";

        /// <summary>
        /// Token API imports used only by GetPrivileges; handles are carried as plain int values.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int OpenProcessToken(int ProcessHandle, int DesiredAccess, ref int tokenhandle);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetCurrentProcess();
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int LookupPrivilegeValue(string lpsystemname, string lpname, [MarshalAs(UnmanagedType.Struct)] ref LUID lpLuid);
        /// <summary>
        /// Applies one TOKEN_PRIVILEGES entry to the token. GetPrivileges passes 0 for the
        /// previous-state and return-length arguments, so the earlier privilege state is not
        /// returned.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int AdjustTokenPrivileges(int tokenhandle, int disableprivs, [MarshalAs(UnmanagedType.Struct)] ref TOKEN_PRIVILEGES Newstate, int bufferlength, int PreivousState, int Returnlength);
        /// <summary>
        /// Mounts a hive file under a subkey of the given root. The return is a Win32 error code
        /// where 0 means success, and LoadRegistryHive bases its result on that.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegLoadKey(IntPtr hKey, string lpSubKey, string lpFile);

        /// <summary>
        /// Predefined HKEY_USERS handle for RegLoadKey. 0x80000003 exceeds int.MaxValue, so the
        /// unchecked cast yields a negative int that IntPtr sign-extends, which matches how
        /// predefined root handles are represented on 64-bit Windows.
        /// </summary>
        internal static readonly IntPtr HKEY_USERSs = new IntPtr(unchecked((int)0x80000003));
        /// <summary>
        /// Process-wide flag so the privilege setup runs only until it first completes. It is set
        /// after the token calls finish without an exception, and LoadRegistryHive checks it before
        /// each hive load.
        /// </summary>
        private static bool gotPrivileges = false;
        /// <summary>
        /// Worker that runs OnStart_DoWork. ActivateServiceProcessing only creates one while this
        /// is null, so the startup sequence is not started twice within one process.
        /// </summary>
        private BackgroundWorker serviceWorker;
        private UpdateController updateController { get; set; }
        /// <summary>
        /// True while a module update was requested through the communication channel. It makes the
        /// update routines report status that would otherwise stay silent;
        /// UpdateModulesFromManagementFolder and UpdateModulesOnline set it back to false when they
        /// end.
        /// </summary>
        private bool isUserExecuteModuleUpdate { get; set; }
        /// <summary>
        /// None means no module update is running. UpdateModulesFromManagementFolder and
        /// UpdateModulesOnline move it through Checking, Downloading or Installing and reset it to
        /// None at their end. Both the timer and the user request check for None before starting
        /// another update.
        /// </summary>
        private PsgdSoftwareUpdateStatus SoftwareUpdateStatus { get; set; }
        /// <summary>
        /// Unix time in seconds of the last Valid or ValidTrial license result. UpdateModulesOnline
        /// re-authenticates once more than 14400 seconds have passed since it.
        /// </summary>
        private long LicenseValidTimeStamp { get; set; }
        /// <summary>
        /// Timer that copies local log files to the management share. SetupTimer creates it only in
        /// file-server mode. It is set to null when its interval is zero or negative, so SetupTimer
        /// can create it again.
        /// </summary>
        private System.Timers.Timer LogUploader { get; set; }
        private PsgdLic psgdLicLib { get; set; }
        /// <summary>
        /// Channel to the user-facing side. Status displays go out through it, and update and
        /// activation requests come in as its events, wired in Activation, Deactivation and
        /// OnStart_DoWork.
        /// </summary>
        private PsgdsvcCommunication psgdsvcCommunication { get; set; }
        /// <summary>
        /// Starts as Unknown, which is neither Valid nor ValidTrial, so the first online update
        /// always calls LicenseAuthentication. License-change notifications also overwrite it.
        /// </summary>
        private LicenseStatus licstatus = LicenseStatus.Unknown;
        /// <summary>
        /// Timer for periodic update checks. Its handler stops it while working and re-arms it with
        /// SystemUpdateCheckInterval, or drops it when that interval is zero or negative.
        /// </summary>
        private System.Timers.Timer UpdateChecker { get; set; }
        /// <summary>
        /// Created once in OnStart_DoWork; its IpcObj events are bound to the IpcObj_ handlers
        /// below.
        /// </summary>
        private SvcIpcServer ipcServer;
        /// <summary>
        /// Maps a session id to the user registered for it by IpcObj_OnRegisterUserSession. Entries
        /// are removed on logoff, and once the map is empty OnSessionChange performs machine-wide
        /// cleanup.
        /// </summary>
        private Dictionary<int, IUserInfo> SigninUserSessions { get; set; } = new Dictionary<int, IUserInfo>();
        /// <summary>
        /// Well-known SIDs of LocalSystem, LocalService and NetworkService. Logoff cleanup never
        /// deletes the Active Setup component key from their hives.
        /// </summary>
        private List<string> skipSids = new List<string>() { "S-1-5-18", "S-1-5-19", "S-1-5-20" };
        /// <summary>
        /// The one session currently protected. IpcObj_OnProtect replaces it, and unprotect,
        /// logoff, stop and deactivation reset it to null. IpcObj_OnAreYouReady reports ready
        /// exactly when it is null.
        /// </summary>
        private SigninUserInfo SigninUser;
        /// <summary>
        /// User whose logoff release is in progress. A new logoff aborts the previous release
        /// first, and a registration by the same SID cancels it through AbortReleaseSignoutUser.
        /// </summary>
        private SigninUserInfo SignoutUser;
        /// <summary>
        /// Serialises ResetUserShellFolder runs. It is taken with Monitor.TryEnter, so a caller
        /// never blocks on it unless it asked to wait.
        /// </summary>
        private static readonly object resetUserShellFolderLock = new object();
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent must run first so the service name and the session-change and
        /// shutdown flags are set before the service controller uses the object.
        /// </summary>
        public PsgdSvc()
        {
            InitializeComponent();
            Env.ServiceRequest = this;
        }

        /// <summary>
        /// Debug-build helper; the Conditional attribute drops calls to it from other builds. It
        /// runs OnStart directly, then blocks the calling thread for 1,200,000 ms so the background
        /// worker and timers can run without a service controller.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void TestStart()
        {
            OnStart(null);

            // Debugger console sleep 20 minutes
            Thread.Sleep(1200000);
        }

        /// <summary>
        /// Chooses the startup path from Env.ActivateMode. Activate and ReActivate run Activation,
        /// which also starts the normal worker. Deactivate and DeactivateReReg run only
        /// Deactivation, so no IPC server or timers start in those modes. With no activation mode
        /// the worker starts directly. Exceptions are logged and not rethrown, so the service
        /// controller always sees a normal start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "OnStart");

            try
            {
                if (Env.ActivateMode != ActivateMode.None)
                {
                    if (Env.ActivateMode == ActivateMode.Activate || Env.ActivateMode == ActivateMode.ReActivate)
                    {
                        // Start activate service.
                        Activation();
                    }
                    else if (Env.ActivateMode == ActivateMode.Deactivate || Env.ActivateMode == ActivateMode.DeactivateReReg)
                    {
                        //Start deactivate service.
                        Deactivation();
                    }
                }
                else
                {
                    // This worker has no cancellation or progress support, unlike the one created
                    // in ActivateServiceProcessing. The heavy startup runs on it so OnStart can
                    // return promptly.
                    serviceWorker = new BackgroundWorker();
                    serviceWorker.DoWork += new DoWorkEventHandler(OnStart_DoWork);
                    serviceWorker.RunWorkerAsync();
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "OnStart");
            }

            Log.Write(LogLevels.Info, LogTypes.ProcessExit, 0, null, "OnStart");
        }

        /// <summary>
        /// Subscribes to the deactivation request before starting the worker, so a request that
        /// arrives during startup is handled. After the first activation the mode becomes
        /// ReActivate, which still takes the activation branch on a later OnStart.
        /// </summary>
        private void Activation()
        {
            psgdsvcCommunication = new PsgdsvcCommunication();
            psgdsvcCommunication.DeactivateEvent += PsgdsvcCommunication_DeactivateEvent;
            ActivateServiceProcessing();

            if (Env.ActivateMode == ActivateMode.Activate)
            {
                Env.ActivateMode = ActivateMode.ReActivate;
            }
        }

        /// <summary>
        /// Only Deactivate mode does work. It deletes the activation registry data, then unprotects
        /// the remote storage policy, then runs DeactivateServiceProcessing, each step only if the
        /// previous one returned 0. The mode then becomes DeactivateReReg even when a step failed.
        /// In DeactivateReReg mode it only subscribes to the activation event and returns 0; any
        /// exception gives 1.
        /// </summary>
        private int Deactivation()
        {
            int ret = 0;

            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "Deactivation");

            try
            {
                psgdsvcCommunication = new PsgdsvcCommunication();
                // Subscribed in both deactivation modes, so an activation request can still arrive
                // while deactivated.
                psgdsvcCommunication.ActivateEvent += PsgdsvcCommunication_ActivateEvent;

                if (Env.ActivateMode == ActivateMode.Deactivate)
                {
                    // An empty argument is enough here because the object is used only to delete
                    // the deactivation registry data.
                    ActivateControl psgdActivateControl = new ActivateControl("");
                    ret = psgdActivateControl.DeleteDeactivateRegistry();
                    if (ret == 0)
                    {
                        //Unprotect policy and priority.
                        Policy.RemoteStoragePolicy.Unprotect();
                    }
                    if (ret == 0)
                    {
                        ret = DeactivateServiceProcessing();
                    }
                    //Activate Mode Change Deactivate to DeactivateReReg
                    Env.ActivateMode = ActivateMode.DeactivateReReg;
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "Deactivation");
                ret = 1;
            }

            Log.Write(LogLevels.Info, LogTypes.ProcessExit, ret, null, "Deactivation");

            return ret;
        }

        /// <summary>
        /// Handles an activation request. The mode is set to Activate first, even if the rest
        /// fails. The activation data is decrypted; null gives 1. A non-local workspace needs a
        /// drive letter from ConfirmParameterDriveLetter, else 1. On success the registry is
        /// written. While the current disk type is still Local, the letter, size, volatility and
        /// mount type are also copied to EphemeralDrive and saved. The shortcut is renamed whenever
        /// decryption succeeded. Returns 0 on success.
        /// </summary>
        private int PsgdsvcCommunication_ActivateEvent(string activateInfo, string language)
        {
            int ret;

            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "PsgdsvcCommunication_ActivateEvent");

            try
            {
                Env.ActivateMode = ActivateMode.Activate;

                ActivateControl pac = new ActivateControl(activateInfo);
                pac.ActivateInfo = pac.DecryptActivateFile();

                if (pac.ActivateInfo != null)
                {
                    pac.ActivateInfo.RAMDiskDriveLetter = pac.ConfirmParameterDriveLetter(pac.ActivateInfo.RAMDiskDriveLetter, pac.ActivateInfo.WorkspaceLocation);

                    // Example: WorkspaceLocation RamDisk with a null letter gives 1 and skips the
                    // registry write, while a Local workspace passes even with a null letter.
                    if (pac.ActivateInfo.WorkspaceLocation != (int)WorkspaceLocationType.Local && pac.ActivateInfo.RAMDiskDriveLetter == null)
                    {
                        ret = 1;
                    }
                    else
                    {
                        ret = 0;
                    }
                    if (ret == 0)
                    {
                        //Write activate key to registry.
                        ret = pac.UpdateActivateRegistry(language);
                    }
                    // Disk settings are copied only while EphemeralDrive still reports Local, so
                    // an already configured non-local disk keeps its settings on reactivation.
                    if (ret == 0 && EphemeralDrive.DiskType == WorkspaceLocationType.Local && pac.ActivateInfo != null)
                    {
                        EphemeralDrive.DiskType = (WorkspaceLocationType)pac.ActivateInfo.WorkspaceLocation;
                        //Set automatic driveletter.
                        if (pac.ActivateInfo.RAMDiskDriveLetter.Trim() == "*")
                        {
                            // A letter of "*" after Trim asks for automatic selection;
                            // SetAutomaticDriveLetter returns a value in the form "Y:".
                            pac.ActivateInfo.RAMDiskDriveLetter = SetAutomaticDriveLetter();
                        }
                        EphemeralDrive.DriveLetter = pac.ActivateInfo.RAMDiskDriveLetter;
                        EphemeralDrive.DiskSize = pac.ActivateInfo.RAMDiskSize;
                        EphemeralDrive.VolatileType = (VolatileType)pac.ActivateInfo.VolatileType;
                        EphemeralDrive.MountStartType = (MountStartType)pac.ActivateInfo.MountStartType;

                        // Persists the values just assigned to EphemeralDrive.
                        EphemeralDrive.UpdateVDiskSetting();
                    }

                    // Runs for any decrypted activation data, even when an earlier step set ret to
                    // 1.
                    pac.ChangeShortcutName(isEnable: false);
                }
                else
                {
                    ret = 1;
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "PsgdsvcCommunication_ActivateEvent");
                ret = 1;
            }

            Log.Write(LogLevels.Info, LogTypes.ProcessExit, ret, null, "PsgdsvcCommunication_ActivateEvent");

            return ret;
        }

        /// <summary>
        /// Picks the highest free letter from D to Z. Example: logical drives C:\, D:\ and Z:\
        /// become C:, D:, Z:; removing those from D through Z leaves E: to Y:, and the last one,
        /// Y:, is returned. A, B and C are never candidates. If every letter from D to Z is in use
        /// the list is empty, Last throws, the catch logs it and the default Z: is returned.
        /// </summary>
        private string SetAutomaticDriveLetter()
        {
            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "SetAutomaticDriveLetter");

            string driveLetter = "Z:";

            var letters = new List<string>();

            try
            {
                var currentLetters = Directory.GetLogicalDrives();
                for (int i = 0; i < currentLetters.Length; i++)
                {
                    // Trim slashes.
                    // "C:\" --> "C:"
                    currentLetters[i] = currentLetters[i].TrimEnd('\\');
                }

                // Candidates are D: to Z: in order; a case-insensitive match against the trimmed
                // logical drives marks a letter as used.
                var tmpLetters = new[] { "D:", "E:", "F:", "G:", "H:", "I:", "J:", "K:", "L:", "M:", "N:", "O:", "P:", "Q:", "R:", "S:", "T:", "U:", "V:", "W:", "X:", "Y:", "Z:" };
                for (int i = 0; i < tmpLetters.Length; i++)
                {
                    // Find unused drive letter.
                    if (currentLetters.FirstOrDefault(a => string.Compare(a, tmpLetters[i], true) == 0) == null)
                    {
                        // Add List.
                        letters.Add(tmpLetters[i]);
                    }
                }
                // Select last driveletter.
                driveLetter = letters.Last().Trim();
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "SetAutomaticDriveLetter");
            }

            Log.Write(LogLevels.Info, LogTypes.ProcessExit, 0, driveLetter, "SetAutomaticDriveLetter");

            return driveLetter;
        }

        /// <summary>
        /// Starts OnStart_DoWork once. If the worker already exists nothing happens and 0 is
        /// returned; 1 is returned only when creating or starting the worker throws.
        /// </summary>
        private int ActivateServiceProcessing()
        {
            int ret = 0;

            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "ActivateServiceProcessing");

            try
            {
                if (serviceWorker == null)
                {
                    serviceWorker = new BackgroundWorker();
                    serviceWorker.DoWork += new DoWorkEventHandler(OnStart_DoWork);
                    serviceWorker.WorkerReportsProgress = true;
                    serviceWorker.WorkerSupportsCancellation = true;
                    serviceWorker.RunWorkerAsync();
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "ActivateServiceProcessing");
                ret = 1;
            }

            Log.Write(LogLevels.Info, LogTypes.ProcessExit, ret, null, "ActivateServiceProcessing");

            return ret;
        }

        /// <summary>
        /// Handles a deactivation request. It marks the mode Deactivate, removes the virtual disk
        /// setting only when the disk type is not Local, and restores the shortcut name. It always
        /// returns 0; exceptions are only logged.
        /// </summary>
        private int PsgdsvcCommunication_DeactivateEvent()
        {
            int ret = 0;
            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "PsgdsvcCommunication_DeactivateEvent");
            try
            {
                Env.ActivateMode = ActivateMode.Deactivate;
                if (EphemeralDrive.DiskType != WorkspaceLocationType.Local) EphemeralDrive.DeleteVDiskSetting();
                ActivateControl pac = new ActivateControl("");
                pac.ChangeShortcutName(isEnable: true);
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "PsgdsvcCommunication_DeactivateEvent");
            }
            Log.Write(LogLevels.Info, LogTypes.ProcessExit, ret, null, "PsgdsvcCommunication_DeactivateEvent");
            return ret;
        }

        /// <summary>
        /// Undoes machine and user state during deactivation, in this order: shell folders of all
        /// users, the Active Setup component key in every loaded hive, pending settings and timers,
        /// the signed-in user's remote storage folders and protection, and finally users.xml. Each
        /// part logs its own failures, and the next part still runs. The result is 1 only when the
        /// pending-settings block fails.
        /// </summary>
        private int DeactivateServiceProcessing()
        {
            int ret = 0;
            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "DeactivateServiceProcessing");

            try
            {
                Log.Write(LogLevels.Debug, LogTypes.Inform, ret, $"IsUsingEphemeralDrive:{Env.IsUsingEphemeralDrive}, SigninUser:{SigninUser}", "DeactivateServiceProcessing");
                // With isCheckedLock false this call never waits: if another reset holds the lock,
                // it proceeds without it. resetAllUserShellFolder true avoids reading SigninUser,
                // which may be null here.
                Log.Write(LogLevels.Debug, LogTypes.Inform, ret, "Execute ResetUserShellFolder", "DeactivateServiceProcessing");
                // ResetUserShellFolder
                ResetUserShellFolder(resetAllUserShellFolder: true, isCheckedLock: false);

                try
                {
                    // Registry.Users lists only hives that are currently loaded, so users who are
                    // not signed in and whose hive was never loaded are not cleaned here.
                    var subKeyNames = Registry.Users.GetSubKeyNames();
                    Log.Write(LogLevels.Debug, LogTypes.Inform, ret, $"subKeyNames:{subKeyNames}", "DeactivateServiceProcessing");
                    foreach (string sid in subKeyNames)
                    {
                        try
                        {
                            using (RegistryKey rKey = Registry.Users.OpenSubKey($@"{sid}\Software\Microsoft\Active Setup\Installed Components", true))
                            {
                                if (rKey != null)
                                {
                                    // A missing component key is not an error because
                                    // throwOnMissingSubKey is false.
                                    rKey.DeleteSubKey("{PassageDrive}", throwOnMissingSubKey: false);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, "DeactivateServiceProcessing");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "DeactivateServiceProcessing");
                }

                Log.Write(LogLevels.Debug, LogTypes.Inform, ret, $"SettingsUpRequired:{Env.SettingsUpRequired}", "DeactivateServiceProcessing");
                // Runs only when a settings update was pending. The update file is reloaded and
                // both timers are stopped and cleared, so SetupTimer can create fresh ones later.
                if (Env.SettingsUpRequired)
                {
                    try
                    {
                        XDir updateDirPath = new XDir(Env.UpdateTempFolder);

                        Log.Write(LogLevels.Debug, LogTypes.Inform, ret, $"updateDirPath:{updateDirPath}", "DeactivateServiceProcessing");
                        // The timers are stopped only if the update temp folder exists; otherwise
                        // only the flag is cleared below.
                        if (updateDirPath.Exists)
                        {
                            Log.Write(LogLevels.Debug, LogTypes.Inform, ret, "Execute stop update", "DeactivateServiceProcessing");

                            Settings.Reload(Env.UpdateSettingsFilePath);

                            if (LogUploader != null)
                            {
                                LogUploader.Stop();
                                LogUploader = null;
                            }
                            if (UpdateChecker != null)
                            {
                                UpdateChecker.Stop();
                                UpdateChecker = null;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "DeactivateServiceProcessing");
                        ret = 1;
                    }

                    // Cleared whether or not the block above succeeded, so the pending update is
                    // not applied again later.
                    Env.SettingsUpRequired = false;
                }
                if (SigninUser != null)
                {
                    Log.Write(LogLevels.Debug, LogTypes.Inform, ret, $"RemoteStorageAccount:{SigninUser.User.RemoteStorageAccount}", "DeactivateServiceProcessing");
                    // Folder restoration runs only when the ephemeral drive is in use and the
                    // remote storage account's user folder was moved.
                    if (Env.IsUsingEphemeralDrive && SigninUser.User.RemoteStorageAccount != null)
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Inform, ret, $"RemoteStorageAccount.IsChangedUserFolder:{SigninUser.User.RemoteStorageAccount.IsChangedUserFolder}", "DeactivateServiceProcessing");
                        if (SigninUser.User.RemoteStorageAccount.IsChangedUserFolder)
                        {
                            Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"ReleaseSignoutUser, {SigninUser.User.RemoteStorageAccount}", "DeactivateServiceProcessing");

                            // The watcher and the auto-remover stop before the user folder is
                            // deleted, so they do not act on files that are being removed.
                            if (Settings.SystemProtectAutoRemove)
                            {
                                SigninUser.StopRemoteStorageCacheWatcher();
                                SigninUser.StopRemoteStorageCacheAutoRemover();
                            }

                            // && binds tighter than ||, so this reads: (pinned mode and automatic
                            // pinning) or a pin timer exists.
                            if (Settings.SystemPinned == Pinned.Pinned && Settings.SystemAutoPinnedFile == AutoPinned.Auto ||
                                SigninUser.AutoPinnedFileTimer != null)
                            {
                                SigninUser.StopAutoPinnedFile();
                            }

                            // Delete UserFolder and HardLink Folder.
                            SigninUser.User.RemoteStorageAccount.DeleteOriginalUserFolder();

                            // A positive cache auto-remove timespan triggers one synchronous cache
                            // scan before the storage path is restored.
                            if (Settings.SystemOneDriveCacheAutoRemoveTimespan > 0)
                            {
                                RemoteStorageFileScan rsfs = new RemoteStorageFileScan(new RemoteStorageCacheLog(SigninUser.User.RemoteStorageAccount, SigninUser.User.PsgdUserDataDir, true), true);
                                rsfs.Execute();
                            }

                            Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"Reset Before, {SigninUser.User.RemoteStorageAccount}", "DeactivateServiceProcessing");
                            // The storage path is restored for the user's SID before Reset is
                            // called on the account; the log lines before and after record the
                            // account's state around it.
                            SigninUser.User.RemoteStorageAccount.RestoreRemoteStoragePath(SigninUser.User.Sid);
                            SigninUser.User.RemoteStorageAccount.Reset();
                            Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"Reset After, {SigninUser.User.RemoteStorageAccount}", "DeactivateServiceProcessing");
                        }
                    }
                    // Protection is reset before the onetime environment is deleted, and
                    // SigninUser is cleared last so no other path reuses the released user.
                    SigninUser.ResetProtect();

                    // Delete Onetime Environment
                    SigninUser.User.DeleteOnetimeEnv();

                    SigninUser = null;
                }
                else
                {
                    // With no signed-in user, the static resets still clear policy and driver
                    // rules that may remain from an earlier session.
                    SigninUserInfo.ResetPolicy();
                    SigninUserInfo.ResetDriver();
                }

                // users.xml under the user data root is removed last; if the file does not exist,
                // this step is skipped.
                var usersXmlPath = Env.UserDataRootDir.ExpandPathWithoutBackslash + @"\users.xml";
                if (File.Exists(usersXmlPath))
                {
                    File.Delete(usersXmlPath);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "DeactivateServiceProcessing");
            }

            Log.Write(LogLevels.Info, LogTypes.ProcessExit, ret, null, "DeactivateServiceProcessing");

            return ret;
        }

        #region update_functions

        /// <summary>
        /// Update timer tick. The timer is stopped first so a long update cannot overlap the next
        /// tick. A module update runs only when none is in progress. In file-server mode the per-PC
        /// management file is synced unless a module update is pending. The settings check runs in
        /// that case too, or when the management file moved to a new server, share or group. The
        /// timer is then re-armed; the codes 99 and 100 are only logged.
        /// </summary>
        private void UpdateChecker_Elapsed(object sender, ElapsedEventArgs e)
        {
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "UpdateChecker_Elapsed");

            try
            {
                UpdateChecker.Stop();

                if (SoftwareUpdateStatus == PsgdSoftwareUpdateStatus.None)
                {
                    UpdateModules();
                }

                if (Settings.WindowsFileServer.IsEnable)
                {
                    bool isRequireSettingsUpdate = false;
                    if (!Env.ModulesUpRequired)
                    {
                        UpdateManagementFile(ref isRequireSettingsUpdate);
                    }
                    // Example: with ModulesUpRequired true, UpdateManagementFile is skipped,
                    // isRequireSettingsUpdate stays false and the settings check is skipped too;
                    // with it false, both run.
                    if (!Env.ModulesUpRequired || isRequireSettingsUpdate)
                    {
                        CheckUpdateSettingsFromMgtFolder();
                    }
                }
            }
            catch (Exception e1)
            {
                Log.WriteException(e1.HResult, e1, "UpdateChecker_Elapsed");
                ret = 99;
            }

            //Regist next UpdateCheckEvent.
            try
            {
                // A zero or negative interval disables checking by dropping the timer; SetupTimer
                // can create it again after a settings change.
                if (Settings.SystemUpdateCheckInterval > 0)
                {
                    // IsUpdating is cleared before re-arming, so LogUploader_Elapsed does not keep
                    // skipping uploads.
                    Settings.WindowsFileServer.IsUpdating = null;
                    // Converts seconds to milliseconds: 3600 becomes 3,600,000 ms.
                    UpdateChecker.Interval = Settings.SystemUpdateCheckInterval * 1000;  //Second -> milliSecond
                    UpdateChecker.Start();
                }
                else
                {
                    UpdateChecker = null;
                }
            }
            catch (Exception e1)
            {
                Log.WriteException(e1.HResult, e1, "UpdateChecker_Elapsed");
                ret = 100;
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "UpdateChecker_Elapsed");
        }

        /// <summary>
        /// Management-folder mode always takes the file-share path. Otherwise the online update
        /// runs only for a signed-in user who is not an administrator, and only if initialization
        /// did not report Init_Failed; in every other case nothing happens.
        /// </summary>
        private void UpdateModules()
        {
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "UpdateModules");

            if (Settings.ModuleUpdateMode == ModuleUpdateMode.ManagementFolder)
            {
                UpdateModulesFromManagementFolder();
            }
            else if (SigninUser != null && SigninUser.User != null && !SigninUser.User.IsAdminUser && InitResult.InitResultErr != PsgdErr.Init_Failed)
            {
                UpdateModulesOnline(false);
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "UpdateModules");
        }

        /// <summary>
        /// Installs a newer module build published on the management share. The group folder's
        /// group.ini is copied locally and must name a Version above Env.Version and a
        /// VersionFolderName. The setup files from that folder are copied into the temp Modules
        /// folder, and setup.exe runs hidden with /autoupdate for up to five minutes. On success
        /// Env.Version and ModulesUpRequired are updated and the migration tool is refreshed.
        /// PsgdException failures are displayed only for user-started updates.
        /// </summary>
        private void UpdateModulesFromManagementFolder()
        {
            PsgdErr perr = PsgdErr.Success;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "UpdateModulesFromManagementFolder");

            // Cleared when a PsgdException ends the run, so routine outcomes such as "no newer
            // version" are not displayed unless the user asked for the update.
            bool isDisplayStatus = true;
            SoftwareUpdateStatus = PsgdSoftwareUpdateStatus.Checking;
            Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "Update Modules FromManagement Folder - Status : " + SoftwareUpdateStatus.ToString(), "UpdateModulesFromManagementFolder");

            try
            {
                string groupDirPath = Settings.WindowsFileServer.GroupDir.ExpandPathWithoutBackslash;
                if (!Settings.WindowsFileServer.GroupDir.Exists)
                {
                    perr = PsgdErr.Update_GroupDirNotFound;
                    throw new PsgdException(perr, "GroupDir[" + Settings.WindowsFileServer.GroupDir.ExpandPathWithoutBackslash + "]");
                }

                XDir updateDir = new XDir(Env.UpdateTempFolder);
                // XDir.Create returns non-zero on failure; an existing folder is reused.
                if (!updateDir.Exists && updateDir.Create() != 0)
                {
                    perr = PsgdErr.Update_CreateTempFolderFailed;
                    throw new PsgdException(perr, $"can't create {updateDir}");
                }

                XDir modulesDir = new XDir(updateDir.ExpandPathWithoutBackslash + @"\Modules");
                if (!modulesDir.Exists && modulesDir.Create() != 0)
                {
                    perr = PsgdErr.Update_CreateModulesFolderFailed;
                    throw new PsgdException(perr, $"can't create {modulesDir}");
                }

                string groupFileName = "group.ini";
                string groupFilePath = groupDirPath + @"\" + groupFileName;
                // The ini values are read from this local copy in the update temp folder, not from
                // the share.
                string tempGroupFilePath = (string)updateDir + @"\" + groupFileName;

                if (!File.Exists(groupFilePath))
                {
                    perr = PsgdErr.Update_GroupFileNotFound;
                    throw new PsgdException(perr, "Group file is not found. [" + groupFilePath + "]");
                }

                try
                {
                    File.Copy(groupFilePath, tempGroupFilePath, true);
                }
                catch (Exception e1)
                {
                    Log.WriteException(e1.HResult, e1, "UpdateModulesFromManagementFolder");
                    perr = PsgdErr.Update_GroupFileCopyFailed;
                    throw new PsgdException(perr, "Failed to copy group file. [" + groupFilePath + "] -> [" + tempGroupFilePath + "]");
                }

                var versionBuffer = new StringBuilder(64);
                var folderNameBuffer = new StringBuilder(256);
                // Missing keys come back empty because the default is ""; values are truncated to
                // the buffer sizes of 64 and 256 characters.
                Utility.GetPrivateProfileString("Version", "Version", "", versionBuffer, 64, tempGroupFilePath);
                Utility.GetPrivateProfileString("Version", "VersionFolderName", "", folderNameBuffer, 256, tempGroupFilePath);
                // If either key is missing, the run ends as Update_NoNewVersion rather than with a
                // format error code.
                if (string.IsNullOrEmpty(versionBuffer?.ToString()) || string.IsNullOrEmpty(folderNameBuffer?.ToString()))
                {
                    perr = PsgdErr.Update_NoNewVersion;
                    throw new PsgdException(perr, "Group.ini invalid format.");
                }

                string versionFolderName = folderNameBuffer.ToString();
                // Version text that System.Version cannot parse throws here, outside the inner
                // try. It therefore ends in the generic catch as Update_UnexpectedError and is
                // displayed.
                Version newVersion = new Version(versionBuffer.ToString());
                if (newVersion <= Env.Version)
                {
                    perr = PsgdErr.Update_NoNewVersion;
                    throw new PsgdException(perr, $"Version not covered. {Env.Version} -> {newVersion}");
                }

                try
                {
                    SoftwareUpdateStatus = PsgdSoftwareUpdateStatus.Downloading;

                    // Copy setup files to modules folder.
                    try
                    {
                        // Each of the three files is deleted, then copied 200 ms later from
                        // <group>\<VersionFolderName>; File.Delete does not throw for a missing
                        // file. The first failure stops the loop and sets Update_ModuleCopyFailed,
                        // so setup.exe is not started.
                        foreach (string setupFileName in new[] { "setup.exe", "setup.ini", "settings.ini" })
                        {
                            File.Delete((string)modulesDir + @"\" + setupFileName);
                            Thread.Sleep(200);
                            File.Copy(groupDirPath + @"\" + versionFolderName + @"\" + setupFileName, (string)modulesDir + @"\" + setupFileName, true);
                        }
                    }
                    catch (Exception e2)
                    {
                        Log.WriteException(e2.HResult, e2, "UpdateModulesFromManagementFolder");
                        perr = PsgdErr.Update_ModuleCopyFailed;
                    }

                    if (perr == PsgdErr.Success)
                    {
                        // Installing is set, and OnModuleUpdating tells the user only when the
                        // update was user-started.
                        SoftwareUpdateStatus = PsgdSoftwareUpdateStatus.Installing;
                        OnModuleUpdating();
                        Log.Write(LogLevels.Debug, LogTypes.Inform, (int)perr, "Update Modules FromManagement Folder - Status : " + SoftwareUpdateStatus.ToString() + ", Error: " + perr.ToString(), "UpdateModulesFromManagementFolder");

                        var psi = new System.Diagnostics.ProcessStartInfo();
                        psi.FileName = (string)modulesDir + @"\setup.exe";
                        psi.Arguments = "/autoupdate";
                        psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                        bool processCompleted = false;
                        System.Diagnostics.Process procUpdate = null;

                        // The process runs on a pool thread so the wait below can time out. perr
                        // and processCompleted are written by that thread and read here
                        // afterwards.
                        Task updateTask = Task.Run(() =>
                        {
                            try
                            {
                                Log.Write(LogLevels.Debug, LogTypes.Inform, (int)perr, "Start process update", "UpdateModulesFromManagementFolder");
                                procUpdate = System.Diagnostics.Process.Start(psi);
                                procUpdate.WaitForExit();
                                processCompleted = true;
                                // Any non-zero exit code from setup counts as failure; an
                                // exception while starting the process counts as
                                // Update_SetupStartFailed.
                                if (procUpdate.ExitCode != 0)
                                {
                                    Log.Write(LogLevels.Info, LogTypes.Error, (int)perr, $"Setup failed. Result={procUpdate.ExitCode}", "UpdateModulesFromManagementFolder");
                                    perr = PsgdErr.Update_SetupFailed;
                                }
                            }
                            catch (Exception e3)
                            {
                                Log.WriteException(e3.HResult, e3, "UpdateModulesFromManagementFolder");
                                perr = PsgdErr.Update_SetupStartFailed;
                            }
                        });

                        // Wait for setup up to 5 minutes.
                        if (!updateTask.Wait(TimeSpan.FromMinutes(5)) && !processCompleted)
                        {
                            // On timeout, every process with this name is killed, then setup
                            // itself if it started. The timeout code replaces whatever the task
                            // recorded.
                            foreach (System.Diagnostics.Process smartScreenProc in System.Diagnostics.Process.GetProcessesByName("CHXSmartScreen"))
                            {
                                smartScreenProc.Kill();
                                Log.Write(LogLevels.Debug, LogTypes.Inform, (int)perr, "Kill CHXSmartScreen process", "UpdateModulesFromManagementFolder");
                            }
                            if (procUpdate != null)
                            {
                                // procUpdate is still null if Process.Start had not returned when
                                // the five minutes ran out.
                                procUpdate.Kill();
                            }
                            perr = PsgdErr.Update_SetupTimeout;
                            Log.Write(LogLevels.Debug, LogTypes.Inform, (int)perr, $"The update process is failed due to timeout, return code:{perr}", "UpdateModulesFromManagementFolder");
                        }

                        try
                        {
                            // The exit code is stored as a DWORD named LastUpdateStatus in the
                            // product's machine key, only when a process object exists. Reading
                            // ExitCode of a process that has not exited throws, and the catch logs
                            // that.
                            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\ZENTAVIK\Flex Work Place\PassageDrive", true))
                            {
                                if (key != null && procUpdate != null)
                                {
                                    key.SetValue("LastUpdateStatus", procUpdate.ExitCode, RegistryValueKind.DWord);
                                }
                            }
                        }
                        catch (Exception e4)
                        {
                            Log.WriteException(e4.HResult, e4, "UpdateModulesFromManagementFolder");
                        }
                    }

                    if (perr == PsgdErr.Success)
                    {
                        // Success marks the modules as updated. ModulesUpRequired true keeps the
                        // Modules folder below and stops later management-file syncs. Env.Version
                        // moves to the new version, so the next tick compares against it.
                        SoftwareUpdateStatus = PsgdSoftwareUpdateStatus.Completed;
                        Env.SettingsUpRequired = false;
                        Env.ModulesUpRequired = true;
                        Env.Version = newVersion;

                        if (versionFolderName.Length > 0)
                        {
                            UpdatePsgduserdata(groupDirPath + @"\" + versionFolderName, updateDir.ExpandPathWithoutBackslash);
                        }
                    }
                    else
                    {
                        // Any failure code keeps ModulesUpRequired false, which lets the Modules
                        // folder be deleted below.
                        SoftwareUpdateStatus = PsgdSoftwareUpdateStatus.Failed;
                        Env.ModulesUpRequired = false;
                    }
                }
                catch (Exception e5)
                {
                    Log.WriteException(e5.HResult, e5, "UpdateModulesFromManagementFolder");
                    // Unexpected errors in this phase are rethrown as PsgdException. The outer
                    // handler then treats them like a precondition failure and displays them only
                    // for a user-started update.
                    perr = PsgdErr.Update_Failed;
                    throw new PsgdException(perr);
                }

                // Delete ModulesUpdateFolder
                if (!Env.ModulesUpRequired && modulesDir != null)
                {
                    // Makes up to five delete attempts, waiting 100 ms after each try and 300 ms
                    // between tries, until the folder is gone; errors on each try are logged and
                    // the loop goes on.
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            Directory.Delete(modulesDir.ExpandPathWithoutBackslash, true);
                            Thread.Sleep(100);
                        }
                        catch (Exception e6)
                        {
                            Log.WriteException(e6.HResult, e6, "UpdateModulesFromManagementFolder");
                        }
                        if (!modulesDir.Exists)
                        {
                            break;
                        }
                        Thread.Sleep(300);
                    }
                }
            }
            catch (PsgdException pe)
            {
                isDisplayStatus = false;
                Log.WriteException(pe.HResult, pe, "UpdateModulesFromManagementFolder");
            }
            catch (Exception e7)
            {
                Log.WriteException(e7.HResult, e7, "UpdateModulesFromManagementFolder");
                perr = PsgdErr.Update_UnexpectedError;
            }

            // Status is shown for user-started runs, and for runs that reached the copy and setup
            // phase or failed unexpectedly.
            if (isUserExecuteModuleUpdate || isDisplayStatus)
            {
                psgdsvcCommunication.DisplayModuleUpdateStatus(SoftwareUpdateStatus, perr);
            }

            Log.Write(LogLevels.Debug, LogTypes.Inform, (int)perr, "Update Modules FromManagement Folder - Status : " + SoftwareUpdateStatus.ToString() + ", Error: " + perr.ToString(), "UpdateModulesFromManagementFolder");

            // Returning to None lets the next tick or user request start a new update.
            SoftwareUpdateStatus = PsgdSoftwareUpdateStatus.None;
            isUserExecuteModuleUpdate = false;

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "UpdateModulesFromManagementFolder");
        }

        /// <summary>
        /// Online update path. The license is re-checked when it is not currently valid, or when
        /// the last valid result is older than four hours. Only a successful license lets
        /// updateController.OnlineUpdateProcessing run, with autoRunUpdate passed through. The
        /// result is always displayed, except Update_NoNewVersion, which is shown only for a
        /// user-started check. Status and the user flag are reset at the end.
        /// </summary>
        private void UpdateModulesOnline(bool autoRunUpdate = false)
        {
            PsgdErr ret = PsgdErr.Success;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "UpdateModulesOnline");

            SoftwareUpdateStatus = PsgdSoftwareUpdateStatus.Checking;
            Log.Write(LogLevels.Debug, LogTypes.Inform, (int)ret, "Update Modules Online - Status : " + SoftwareUpdateStatus.ToString() + ", Error: " + ret.ToString(), "UpdateModulesOnline");

            try
            {
                if (licstatus == LicenseStatus.Valid || licstatus == LicenseStatus.ValidTrial)
                {
                    // Re-authenticate after 4 hours.
                    if (DateTimeOffset.Now.ToUnixTimeSeconds() - LicenseValidTimeStamp > 14400L)
                    {
                        // Example: a valid result stamped at time T is reused at T+14400 and
                        // re-checked at T+14401.
                        ret = LicenseAuthentication();
                        Log.Write(LogLevels.Debug, LogTypes.Inform, (int)ret, "Update Modules Online - Authenticate License result : " + ret.ToString(), "UpdateModulesOnline");
                    }
                }
                else
                {
                    ret = LicenseAuthentication();
                    Log.Write(LogLevels.Debug, LogTypes.Inform, (int)ret, "Update Modules Online - Authenticate License result : " + ret.ToString(), "UpdateModulesOnline");
                }

                if (ret == PsgdErr.Success)
                {
                    // OnlineUpdateProcessing supplies both the new status and, through out, the
                    // error code that is displayed.
                    SoftwareUpdateStatus = updateController.OnlineUpdateProcessing(autoRunUpdate, out ret);
                }
            }
            catch (Exception e)
            {
                // An exception from any step, including a null SigninUser inside
                // LicenseAuthentication, ends as Update_Failed.
                Log.WriteException(e.HResult, e, "UpdateModulesOnline");
                ret = PsgdErr.Update_Failed;
            }

            try
            {
                if (ret == PsgdErr.Update_NoNewVersion)
                {
                    if (isUserExecuteModuleUpdate)
                    {
                        psgdsvcCommunication.DisplayModuleUpdateStatus(SoftwareUpdateStatus, ret);
                    }
                }
                else
                {
                    psgdsvcCommunication.DisplayModuleUpdateStatus(SoftwareUpdateStatus, ret);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "UpdateModulesOnline");
            }

            Log.Write(LogLevels.Debug, LogTypes.Inform, (int)ret, "Update Modules Online - Status : " + SoftwareUpdateStatus.ToString() + ", Error: " + ret.ToString(), "UpdateModulesOnline");

            SoftwareUpdateStatus = PsgdSoftwareUpdateStatus.None;
            isUserExecuteModuleUpdate = false;

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, (int)ret, null, "UpdateModulesOnline");
        }

        /// <summary>
        /// Checks the signed-in user's license. Without an account email the result is
        /// License_NoAccount and licstatus is left unchanged. An account that does not require a
        /// license counts as Valid without a server call; otherwise PsgdLic.LicenseAuth is called
        /// with the email and Env.CorpId. The status maps to a PsgdErr, and any status not listed
        /// leaves Unknown. A valid result refreshes LicenseValidTimeStamp. SigninUser must not be
        /// null.
        /// </summary>
        private PsgdErr LicenseAuthentication()
        {
            PsgdErr ret = PsgdErr.Unknown;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "LicenseAuthentication");

            if (psgdLicLib == null)
            {
                // The license library object is created on first use and reused afterwards.
                psgdLicLib = new PsgdLic();
            }

            if (SigninUser.User.RemoteStorageAccount != null && SigninUser.User.RemoteStorageAccount.UserEmail != null && SigninUser.User.RemoteStorageAccount.UserEmail.Length > 0)
            {
                if (SigninUser.User.RemoteStorageAccount.IsRequireLicense)
                {
                    // The integer returned by LicenseAuth is cast to LicenseStatus without a range
                    // check.
                    licstatus = (LicenseStatus)psgdLicLib.LicenseAuth(SigninUser.User.RemoteStorageAccount.UserEmail, Env.CorpId);
                }
                else
                {
                    licstatus = LicenseStatus.Valid;
                }

                switch (licstatus)
                {
                    case LicenseStatus.Valid:
                    case LicenseStatus.ValidTrial:
                        ret = PsgdErr.Success;
                        break;
                    case LicenseStatus.Expired:
                        ret = PsgdErr.License_Expired;
                        break;
                    case LicenseStatus.Invalid:
                        ret = PsgdErr.License_Invalid;
                        break;
                    case LicenseStatus.UserNotFound:
                        ret = PsgdErr.License_UserNotFound;
                        break;
                    case LicenseStatus.ServerError:
                        ret = PsgdErr.License_ServerError;
                        break;
                }

                if (licstatus == LicenseStatus.Valid || licstatus == LicenseStatus.ValidTrial)
                {
                    LicenseValidTimeStamp = DateTimeOffset.Now.ToUnixTimeSeconds();
                }
            }
            else
            {
                ret = PsgdErr.License_NoAccount;
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, (int)ret, null, "LicenseAuthentication");

            return ret;
        }

        /// <summary>
        /// Keeps this computer's ini file in the share's Clients folder in sync. The file, named
        /// after the computer, is copied to the update temp folder, or created there with client
        /// details. A copied file's Command section may set a log-level override or move the client
        /// to a new server, share or group. Client and server details are then written where they
        /// differ, and a changed file is copied back. Failures are logged and returned, not thrown.
        /// </summary>
        private PsgdErr UpdateManagementFile(ref bool isRequireSettingsUpdate)
        {
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "UpdateManagementFile");

            isRequireSettingsUpdate = false;
            PsgdErr ret = PsgdErr.Success;

            try
            {
                string clientsDirPath = Settings.WindowsFileServer.ClientsDir.ExpandPathWithoutBackslash;
                if (!Settings.WindowsFileServer.ClientsDir.Exists)
                {
                    Log.Write(LogLevels.Info, LogTypes.Error, 0, $"not exist ClientsDir[{Settings.WindowsFileServer.ClientsDir}]", "UpdateManagementFile");
                    ret = PsgdErr.Settings_ClientsDirNotFound;
                    throw new PsgdException(ret, $"not exist ClientsDir[{Settings.WindowsFileServer.ClientsDir}]");
                }

                XDir updateDir = new XDir(Env.UpdateTempFolder);
                if (!updateDir.Exists && updateDir.Create() != 0)
                {
                    ret = PsgdErr.Update_CreateTempFolderFailed;
                    throw new PsgdException(ret, $"can't create {updateDir}");
                }

                bool pcfileChanged = false;
                // Characters that are invalid in file names are removed before .ini is added:
                // computer name PC01 gives PC01.ini.
                string pcFileName = Utility.RemoveInvalidFileNameChars(Env.Computer.Name) + ".ini";
                if (string.IsNullOrEmpty(pcFileName))
                {
                    ret = PsgdErr.Settings_InvalidPcName;
                    throw new PsgdException(ret, "pc name invalid. " + pcFileName);
                }

                string updateTempPcFileName = (string)updateDir + @"\" + pcFileName;

                // Returns the current value when it differs from the PC file.
                string compareIniDataString(string section, string key, string currentString)
                {
                    string result = null;
                    try
                    {
                        // A null or empty current value yields null, so it is never written. A key
                        // missing from the file yields the current value. Otherwise the comparison
                        // ignores case: file "Abc" against current "abc" gives null, so nothing is
                        // written.
                        if (currentString != null && currentString.Length > 0)
                        {
                            StringBuilder buffer = new StringBuilder(256);
                            Utility.GetPrivateProfileString(section, key, "", buffer, 256, updateTempPcFileName);
                            if (buffer != null && buffer.ToString() != null && buffer.ToString().Length > 0)
                            {
                                if (string.Compare(buffer.ToString(), currentString, true) != 0)
                                {
                                    result = currentString;
                                }
                            }
                            else
                            {
                                result = currentString;
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        Log.WriteException(e1.HResult, e1, "UpdateManagementFile");
                        result = null;
                    }
                    return result;
                }

                void changeIniDataString(string section, string key, string dataString)
                {
                    // Only a successful write marks the file as changed, which triggers the upload
                    // at the end.
                    if (Utility.WritePrivateProfileString(section, key, dataString, updateTempPcFileName))
                    {
                        pcfileChanged = true;
                    }
                }

                // --- PC file ---
                try
                {
                    // Any temp copy from an earlier run is removed first, so the local file always
                    // comes from the share or from a fresh start.
                    File.Delete(updateTempPcFileName);
                    if (File.Exists(clientsDirPath + @"\" + pcFileName))
                    {
                        File.Copy(clientsDirPath + @"\" + pcFileName, updateTempPcFileName, true);
                    }
                    else
                    {
                        // No file on the share yet: all client fields are written and the file is
                        // marked changed. This also skips the Command section on this run, because
                        // that block runs only for an unchanged copy.
                        Utility.WritePrivateProfileString("Client", "ClientId", Env.ClientId, updateTempPcFileName);
                        Utility.WritePrivateProfileString("Client", "ModulesVersion", Env.Version.ToString(), updateTempPcFileName);
                        Utility.WritePrivateProfileString("Client", "SettingsVersion", Settings.VersionSettings.ToString(), updateTempPcFileName);
                        Utility.WritePrivateProfileString("Client", "DomainName", Env.Computer.DomainName, updateTempPcFileName);
                        Utility.WritePrivateProfileString("Client", "ComputerName", Env.Computer.Name, updateTempPcFileName);
                        Utility.WritePrivateProfileString("Client", "WindowsProductName", Env.Windows.ProductName, updateTempPcFileName);
                        Utility.WritePrivateProfileString("Client", "WindowsProductId", Env.Windows.ProductId, updateTempPcFileName);
                        Utility.WritePrivateProfileString("Client", "WindowsVersion", Env.Windows.Version.ToString(), updateTempPcFileName);
                        Utility.WritePrivateProfileString("Client", "WindowsRelease", Env.Windows.ReleaseId.ToString(), updateTempPcFileName);
                        Utility.WritePrivateProfileString("Server", "ServerName", Settings.WindowsFileServer.ServerName, updateTempPcFileName);
                        Utility.WritePrivateProfileString("Server", "ShareName", Settings.WindowsFileServer.ShareName, updateTempPcFileName);
                        Utility.WritePrivateProfileString("Server", "GroupName", Settings.WindowsFileServer.GroupName, updateTempPcFileName);
                        Utility.WritePrivateProfileString("Client", "InstallDate", Env.InstallDate, updateTempPcFileName);
                        Utility.WritePrivateProfileString("Client", "UserdataMigrationToolVersion", Env.UserDataMigrationToolVersion, updateTempPcFileName);
                        Utility.WritePrivateProfileString("Client", "RamDiskSize", Convert.ToString(GetRamDiskSizeMB()), updateTempPcFileName);
                        pcfileChanged = true;
                    }
                }
                catch (Exception e2)
                {
                    Log.WriteException(e2.HResult, e2, "UpdateManagementFile");
                    ret = PsgdErr.MgtFile_PcFileWriteFailed;
                    throw new PsgdException(ret, "PCFile write failed. [" + updateTempPcFileName + "]");
                }

                string newClientsDirPath = null;
                bool isServerNameChanged = false;

                // --- Command ---
                if (!pcfileChanged)
                {
                    // Command keys are processed only for a file copied unchanged from the share.
                    // IsUpdating true makes LogUploader_Elapsed skip its run while the share
                    // location may change, and it is cleared at the end of this block.
                    Settings.WindowsFileServer.IsUpdating = true;

                    bool isChangeRequired = false;
                    string currentServerName = Settings.WindowsFileServer.ServerName;
                    string currentShareName = Settings.WindowsFileServer.ShareName;
                    string currentGroupName = Settings.WindowsFileServer.GroupName;
                    string newServerName = currentServerName;
                    string newShareName = currentShareName;
                    string newGroupName = currentGroupName;

                    try
                    {
                        StringBuilder valueBuffer = new StringBuilder(256);

                        // LogLevel command: a value equal to the current SystemLogLevel, ignoring
                        // case, leaves the override alone. A different known level name becomes
                        // the override. An unknown name or an empty value clears it.
                        Utility.GetPrivateProfileString("Command", "LogLevel", "", valueBuffer, 256, updateTempPcFileName);
                        if (valueBuffer != null && valueBuffer.ToString() != null && valueBuffer.ToString().Length > 0)
                        {
                            string logLevelString = valueBuffer.ToString();
                            if (string.Compare(logLevelString, Settings.SystemLogLevel.ToString(), true) != 0)
                            {
                                LogLevels? overwriteLogLevel = null;
                                foreach (LogLevels level in Enum.GetValues(typeof(LogLevels)))
                                {
                                    if (string.Compare(logLevelString, level.ToString(), true) == 0)
                                    {
                                        overwriteLogLevel = level;
                                        break;
                                    }
                                }

                                if (overwriteLogLevel.HasValue)
                                {
                                    Settings.OverwriteLogLevel = overwriteLogLevel;
                                }
                                else
                                {
                                    Settings.OverwriteLogLevel = null;
                                }
                            }
                        }
                        else
                        {
                            Settings.OverwriteLogLevel = null;
                        }

                        // Example: current server srv1 and NewServerName srv2 mark the server as
                        // changed and point newClientsDirPath at \\srv2\<current share>\Clients.
                        // If a share change follows, the path is rebuilt below with both new
                        // names.
                        Utility.GetPrivateProfileString("Command", "NewServerName", "", valueBuffer, 256, updateTempPcFileName);
                        if (valueBuffer != null && valueBuffer.ToString() != null && valueBuffer.ToString().Length > 0)
                        {
                            newServerName = valueBuffer.ToString();
                            if (string.Compare(newServerName, currentServerName, true) != 0)
                            {
                                isServerNameChanged = true;
                                isChangeRequired = true;
                                newClientsDirPath = @"\\" + newServerName + @"\" + newShareName + @"\Clients";
                            }
                        }

                        Utility.GetPrivateProfileString("Command", "NewShareName", "", valueBuffer, 256, updateTempPcFileName);
                        if (valueBuffer != null && valueBuffer.ToString() != null && valueBuffer.ToString().Length > 0)
                        {
                            newShareName = valueBuffer.ToString();
                            if (string.Compare(newShareName, currentShareName, true) != 0)
                            {
                                isChangeRequired = true;
                                newClientsDirPath = @"\\" + newServerName + @"\" + newShareName + @"\Clients";
                            }
                        }

                        // A group change alone does not set newClientsDirPath, so the
                        // Clients-folder check below is skipped for it.
                        Utility.GetPrivateProfileString("Command", "NewGroupName", "", valueBuffer, 256, updateTempPcFileName);
                        if (valueBuffer != null && valueBuffer.ToString() != null && valueBuffer.ToString().Length > 0)
                        {
                            newGroupName = valueBuffer.ToString();
                            if (string.Compare(newGroupName, currentGroupName, true) != 0)
                            {
                                isChangeRequired = true;
                            }
                        }

                        if (isChangeRequired)
                        {
                            // The new location must already have a Clients folder; otherwise the
                            // change is rejected with MgtFile_ClientsDirNotFound and rolled back.
                            if (newClientsDirPath != null && !Directory.Exists(newClientsDirPath))
                            {
                                ret = PsgdErr.MgtFile_ClientsDirNotFound;
                                throw new PsgdException(ret, "clients directory not exist. [" + newClientsDirPath + "]");
                            }

                            // The group path uses the new or current server and share, for example
                            // \\srv2\share\GroupB.
                            string newGroupDirPath = @"\\" + newServerName + @"\" + newShareName + @"\" + newGroupName;
                            string groupFileName = "group.ini";
                            // If the new group folder exists but lacks group.ini, the change is
                            // rejected. If the folder itself does not exist, nothing is copied and
                            // the version is read from whatever group.ini is already in the temp
                            // folder.
                            if (Directory.Exists(newGroupDirPath))
                            {
                                if (File.Exists(newGroupDirPath + @"\" + groupFileName))
                                {
                                    File.Copy(newGroupDirPath + @"\" + groupFileName, (string)updateDir + @"\" + groupFileName, true);
                                }
                                else
                                {
                                    ret = PsgdErr.Update_GroupDirNotFound;
                                    throw new PsgdException(ret, "GroupFile[" + newGroupDirPath + @"\" + groupFileName + "]");
                                }
                            }

                            StringBuilder versionBuffer = new StringBuilder(64);
                            Utility.GetPrivateProfileString("Version", "Version", "", versionBuffer, 64, (string)updateDir + @"\" + groupFileName);
                            // The new group may not carry an older version than the installed
                            // modules; an equal version is allowed. Example: installed 2.1 and
                            // group 2.0 give Update_GroupVersionOlder, and an empty version gives
                            // Settings_GroupVersionInvalid.
                            if (!string.IsNullOrEmpty(versionBuffer?.ToString()))
                            {
                                Version groupVersion = new Version(versionBuffer.ToString());
                                if (Env.Version > groupVersion)
                                {
                                    ret = PsgdErr.Update_GroupVersionOlder;
                                    throw new PsgdException(ret, $"GroupFile[{newGroupDirPath + @"\" + groupFileName}], Version[{groupVersion}]");
                                }
                            }
                            else
                            {
                                ret = PsgdErr.Settings_GroupVersionInvalid;
                                throw new PsgdException(ret, $"GroupFile[{newGroupDirPath + @"\" + groupFileName}], Version[{versionBuffer}]");
                            }

                            // Each changed name is applied to Settings, and its command key is
                            // deleted from the temp file by writing null, so the command is not
                            // applied again on the next sync.
                            if (string.Compare(newServerName, currentServerName, true) != 0)
                            {
                                Settings.WindowsFileServer.ServerName = newServerName;
                                if (Utility.WritePrivateProfileString("Command", "NewServerName", null, updateTempPcFileName))
                                {
                                    pcfileChanged = true;
                                }
                                // A blank new name is still applied but does not request a
                                // settings update.
                                if (!string.IsNullOrWhiteSpace(newServerName))
                                {
                                    isRequireSettingsUpdate = true;
                                    Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Change ServerName [" + currentServerName + "]->[" + newServerName + "]. Require Settings update.", "UpdateManagementFile");
                                }
                            }

                            if (string.Compare(newShareName, currentShareName, true) != 0)
                            {
                                Settings.WindowsFileServer.ShareName = newShareName;
                                if (Utility.WritePrivateProfileString("Command", "NewShareName", null, updateTempPcFileName))
                                {
                                    pcfileChanged = true;
                                }
                                if (!string.IsNullOrWhiteSpace(newShareName))
                                {
                                    isRequireSettingsUpdate = true;
                                    Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Change ShareName [" + currentShareName + "]->[" + newShareName + "]. Require Settings update.", "UpdateManagementFile");
                                }
                            }

                            if (string.Compare(newGroupName, currentGroupName, true) != 0)
                            {
                                Settings.WindowsFileServer.GroupName = newGroupName;
                                Env.GroupName = newGroupName;
                                if (Utility.WritePrivateProfileString("Command", "NewGroupName", null, updateTempPcFileName))
                                {
                                    pcfileChanged = true;
                                }
                                if (!string.IsNullOrWhiteSpace(newGroupName))
                                {
                                    isRequireSettingsUpdate = true;
                                    Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Change Group [" + currentGroupName + "]->[" + newGroupName + "]. Require Settings update.", "UpdateManagementFile");
                                }
                            }
                        }
                    }
                    catch (PsgdException pe)
                    {
                        // Validation failures have already set ret; they are logged and the
                        // client-information sync below still runs.
                        Log.WriteException(pe.HResult, pe, "UpdateManagementFile");
                    }
                    catch (Exception e3)
                    {
                        Log.WriteException(e3.HResult, e3, "UpdateManagementFile");
                        ret = PsgdErr.MgtFile_CommandFailed;
                    }

                    // On failure, pcfileChanged is reset so only later client-information changes
                    // can trigger an upload. The three names are restored, including
                    // Env.GroupName.
                    if (ret != PsgdErr.Success)
                    {
                        pcfileChanged = false;
                        if (isChangeRequired)
                        {
                            // Roll back
                            Settings.WindowsFileServer.ServerName = currentServerName;
                            Settings.WindowsFileServer.ShareName = currentShareName;
                            Settings.WindowsFileServer.GroupName = currentGroupName;
                            Env.GroupName = currentGroupName;
                        }
                    }

                    Settings.WindowsFileServer.IsUpdating = null;
                }

                // --- Client information ---
                try
                {
                    // All values are compared against the temp file first and written afterwards.
                    // Each value that differs or is absent is written and marks the file for
                    // upload.
                    string clientId = compareIniDataString("Client", "ClientId", Env.ClientId);
                    string modulesVersion = compareIniDataString("Client", "ModulesVersion", Env.Version.ToString());
                    string settingsVersion = compareIniDataString("Client", "SettingsVersion", Settings.VersionSettings.ToString());
                    string domainName = compareIniDataString("Client", "DomainName", Env.Computer.DomainName);
                    string computerName = compareIniDataString("Client", "ComputerName", Env.Computer.Name);
                    string windowsProductName = compareIniDataString("Client", "WindowsProductName", Env.Windows.ProductName);
                    string windowsProductId = compareIniDataString("Client", "WindowsProductId", Env.Windows.ProductId);
                    string windowsVersion = compareIniDataString("Client", "WindowsVersion", Env.Windows.Version.ToString());
                    string windowsRelease = compareIniDataString("Client", "WindowsRelease", Env.Windows.ReleaseId.ToString());
                    string installDate = compareIniDataString("Client", "InstallDate", Env.InstallDate);
                    string migrationToolVersion = compareIniDataString("Client", "UserdataMigrationToolVersion", Env.UserDataMigrationToolVersion);
                    string ramDiskSize = compareIniDataString("Client", "RamDiskSize", Convert.ToString(GetRamDiskSizeMB()));
                    string serverName = compareIniDataString("Server", "ServerName", Settings.WindowsFileServer.ServerName);
                    string shareName = compareIniDataString("Server", "ShareName", Settings.WindowsFileServer.ShareName);
                    string groupName = compareIniDataString("Server", "GroupName", Settings.WindowsFileServer.GroupName);

                    if (clientId != null)
                    {
                        changeIniDataString("Client", "ClientId", clientId);
                    }
                    if (modulesVersion != null)
                    {
                        changeIniDataString("Client", "ModulesVersion", modulesVersion);
                    }
                    if (settingsVersion != null)
                    {
                        changeIniDataString("Client", "SettingsVersion", settingsVersion);
                    }
                    if (domainName != null)
                    {
                        changeIniDataString("Client", "DomainName", domainName);
                    }
                    if (computerName != null)
                    {
                        changeIniDataString("Client", "ComputerName", computerName);
                    }
                    if (windowsProductName != null)
                    {
                        changeIniDataString("Client", "WindowsProductName", windowsProductName);
                    }
                    if (windowsProductId != null)
                    {
                        changeIniDataString("Client", "WindowsProductId", windowsProductId);
                    }
                    if (windowsVersion != null)
                    {
                        changeIniDataString("Client", "WindowsVersion", windowsVersion);
                    }
                    if (windowsRelease != null)
                    {
                        changeIniDataString("Client", "WindowsRelease", windowsRelease);
                    }
                    if (serverName != null)
                    {
                        changeIniDataString("Server", "ServerName", serverName);
                    }
                    if (shareName != null)
                    {
                        changeIniDataString("Server", "ShareName", shareName);
                    }
                    if (groupName != null)
                    {
                        changeIniDataString("Server", "GroupName", groupName);
                    }
                    if (installDate != null)
                    {
                        changeIniDataString("Client", "InstallDate", installDate);
                    }
                    if (migrationToolVersion != null)
                    {
                        changeIniDataString("Client", "UserdataMigrationToolVersion", migrationToolVersion);
                    }
                    if (ramDiskSize != null)
                    {
                        changeIniDataString("Client", "RamDiskSize", ramDiskSize);
                    }
                }
                catch (Exception e4)
                {
                    Log.WriteException(e4.HResult, e4, "UpdateManagementFile");
                    ret = PsgdErr.MgtFile_PcFileWriteFailed;
                    throw new PsgdException(ret, "PCFile write failed2. [" + updateTempPcFileName + "]");
                }

                // --- Upload PC file ---
                try
                {
                    // The file goes back to the Clients folder read at the start, which is the old
                    // location after a server change. A server change also puts a copy in the new
                    // server's Clients folder.
                    if (pcfileChanged)
                    {
                        File.Copy(updateTempPcFileName, clientsDirPath + @"\" + pcFileName, true);
                        if (isServerNameChanged && newClientsDirPath != null)
                        {
                            File.Copy(updateTempPcFileName, newClientsDirPath + @"\" + pcFileName, true);
                        }
                    }
                }
                catch (Exception e5)
                {
                    Log.WriteException(e5.HResult, e5, "UpdateManagementFile");
                    ret = PsgdErr.MgtFile_PcFileCopyFailed;
                    throw new PsgdException(ret, "PCFile Copy failed. [" + updateTempPcFileName + "] -> [" + clientsDirPath + @"\" + pcFileName + "]");
                }
            }
            catch (Exception e6)
            {
                // Every failure ends here, including the PsgdExceptions raised above; ret keeps
                // the code set before the throw.
                Log.WriteException(e6.HResult, e6, "UpdateManagementFile");
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, (int)ret, null, "UpdateManagementFile");

            return ret;
        }

        /// <summary>
        /// Looks for a settings file published for the current group. group.ini is copied from the
        /// group folder and must name a VersionFolderName whose folder holds the installed settings
        /// file name; that file replaces UpdateSettingsFilePath. When CheckUpdateTarget accepts it
        /// by version and group, ExecuteUpdateSettings applies it and notifies the user.
        /// Settings_NotUpdateTarget is a silent outcome, and the result is only logged.
        /// </summary>
        private void CheckUpdateSettingsFromMgtFolder()
        {
            PsgdErr ret = PsgdErr.Success;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "CheckUpdateSettingsFromMgtFolder");

            try
            {
                string versionFolderName = null;
                XDir updateDir = new XDir(Env.UpdateTempFolder);
                string groupFileName = "group.ini";
                string groupDirPath = Settings.WindowsFileServer.GroupDir.ExpandPathWithoutBackslash;
                string groupFilePath = groupDirPath + @"\" + groupFileName;
                string tempGroupFilePath = (string)updateDir + @"\" + groupFileName;

                // The Clients folder must exist before anything is read.
                if (!Settings.WindowsFileServer.ClientsDir.Exists)
                {
                    throw new PsgdException(PsgdErr.Settings_ClientsDirNotFound);
                }

                if (!updateDir.Exists && updateDir.Create() != 0)
                {
                    Log.Write(LogLevels.Info, LogTypes.Error, 0, $"Failed to create directory. [{updateDir}]", "CheckUpdateSettingsFromMgtFolder");
                    throw new PsgdException(PsgdErr.Settings_CreateTempFolderFailed);
                }

                try
                {
                    if (!File.Exists(groupFilePath))
                    {
                        throw new PsgdException(PsgdErr.Update_GroupFileNotFound);
                    }

                    File.Copy(groupFilePath, tempGroupFilePath, true);

                    StringBuilder folderNameBuffer = new StringBuilder(256);
                    Utility.GetPrivateProfileString("Version", "VersionFolderName", "", folderNameBuffer, 256, tempGroupFilePath);
                    if (folderNameBuffer != null && folderNameBuffer.ToString() != null && folderNameBuffer.ToString().Length > 0)
                    {
                        versionFolderName = folderNameBuffer.ToString();
                    }

                    if (string.IsNullOrEmpty(versionFolderName))
                    {
                        throw new PsgdException(PsgdErr.Settings_VersionFolderNameEmpty);
                    }

                    if (!File.Exists(groupDirPath + @"\" + versionFolderName + @"\" + Env.InstalledSettingsFileName))
                    {
                        throw new PsgdException(PsgdErr.Settings_FileNotFound);
                    }
                }
                catch (Exception e1)
                {
                    Log.WriteException(e1.HResult, e1, "CheckUpdateSettingsFromMgtFolder");
                    // Any failure in this block, including the specific PsgdExceptions above, is
                    // reported as Settings_GroupFileInvalid.
                    throw new PsgdException(PsgdErr.Settings_GroupFileInvalid);
                }

                try
                {
                    string updateSettingsFilePath = Env.UpdateSettingsFilePath;
                    // The old update file is deleted before the copy, so a failed copy leaves no
                    // stale file behind.
                    File.Delete(updateSettingsFilePath);
                    File.Copy(groupDirPath + @"\" + versionFolderName + @"\" + Env.InstalledSettingsFileName, updateSettingsFilePath, true);

                    ret = updateController.SettingUpdate.CheckUpdateTarget(updateSettingsFilePath, CheckTargetFlag.Version | CheckTargetFlag.Group);
                    if (ret == PsgdErr.Success)
                    {
                        PsgdSettingUpdateStatus settingUpdateStatus = PsgdSettingUpdateStatus.Failed;
                        // ExecuteUpdateSettings runs CheckUpdateTarget again with the same flags
                        // before applying the file.
                        ret = ExecuteUpdateSettings(updateSettingsFilePath, ref settingUpdateStatus, CheckTargetFlag.Version | CheckTargetFlag.Group, true);
                    }
                    else if (ret != PsgdErr.Settings_NotUpdateTarget)
                    {
                        Log.Write(LogLevels.Info, LogTypes.Error, (int)ret, "Settings is out of update", "CheckUpdateSettingsFromMgtFolder");
                    }
                }
                catch (Exception e2)
                {
                    Log.WriteException(e2.HResult, e2, "CheckUpdateSettingsFromMgtFolder");
                    ret = PsgdErr.Settings_CheckUpdateFailed;
                }
            }
            catch (Exception e3)
            {
                Log.WriteException(e3.HResult, e3, "CheckUpdateSettingsFromMgtFolder");
                if (e3 is PsgdException pe)
                {
                    ret = pe.PsgdErr;
                }
                else
                {
                    ret = PsgdErr.Settings_CheckUpdateFailed;
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, (int)ret, null, "CheckUpdateSettingsFromMgtFolder");
        }

        /// <summary>
        /// Applies a settings file. After CheckUpdateTarget accepts it, the file is copied to
        /// UpdateSettingsFilePath unless it is already that path. SettingsUpRequired is set and
        /// SettingUpdateNowProcessing applies what it can; with nobody signed in, the file is
        /// reloaded at once and the timers are adjusted. The outcome maps to Failed,
        /// RebootRequired, SignoutRequired or Completed, is optionally sent to the user, and the
        /// error code is returned.
        /// </summary>
        private PsgdErr ExecuteUpdateSettings(string updateSettingFilePath, ref PsgdSettingUpdateStatus settingUpdateStatus, CheckTargetFlag check = CheckTargetFlag.All, bool bNotifyPlate = true)
        {
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, $"{updateSettingFilePath}, {check}, {bNotifyPlate}", "ExecuteUpdateSettings");

            PsgdErr ret = PsgdErr.Success;
            settingUpdateStatus = PsgdSettingUpdateStatus.Failed;

            try
            {
                ret = updateController.SettingUpdate.CheckUpdateTarget(updateSettingFilePath, check);
                if (ret != PsgdErr.Success)
                {
                    Log.Write(LogLevels.Info, LogTypes.Error, (int)ret, "Settings is out of update", "ExecuteUpdateSettings");
                }
                else
                {
                    // An empty path skips the copy and goes on with the file already at
                    // UpdateSettingsFilePath.
                    if (!string.IsNullOrEmpty(updateSettingFilePath))
                    {
                        try
                        {
                            if (File.Exists(updateSettingFilePath))
                            {
                                if (!Directory.Exists(Env.UpdateTempFolder))
                                {
                                    Directory.CreateDirectory(Env.UpdateTempFolder);
                                }
                                // The path comparison ignores case, so the same file named with
                                // different casing is not copied onto itself.
                                if (string.Compare(updateSettingFilePath, Env.UpdateSettingsFilePath, true) != 0)
                                {
                                    File.Copy(updateSettingFilePath, Env.UpdateSettingsFilePath, true);
                                }
                            }
                            else
                            {
                                ret = PsgdErr.Settings_FileNotFound;
                            }
                        }
                        catch (Exception e1)
                        {
                            Log.WriteException(e1.HResult, e1, "ExecuteUpdateSettings");
                            ret = PsgdErr.Settings_FileCopyFailed;
                        }
                    }

                    if (ret == PsgdErr.Success)
                    {
                        // SettingsUpRequired is set before the call so SettingUpdateNowProcessing
                        // reads the update file instead of the installed one.
                        Env.SettingsUpRequired = true;
                        ret = SettingUpdateNowProcessing();
                        // With no signed-in session the change takes effect now. The Reload result
                        // replaces the one from SettingUpdateNowProcessing, the flag is cleared,
                        // and SetupTimer applies the new intervals.
                        if (SigninUser == null)
                        {
                            ret = Settings.Reload(Env.UpdateSettingsFilePath);
                            Env.SettingsUpRequired = false;
                            SetupTimer(false);
                        }
                    }
                }
            }
            catch (Exception e2)
            {
                Log.WriteException(e2.HResult, e2, "ExecuteUpdateSettings");
                Env.SettingsUpRequired = false;
                ret = PsgdErr.Settings_ExecuteUpdateFailed;
            }

            try
            {
                settingUpdateStatus = PsgdSettingUpdateStatus.None;
                // Example: with a user signed in and Settings_NoChange, SettingsUpRequired is
                // still true from above, which gives SignoutRequired. With nobody signed in the
                // flag was cleared, which gives Completed and ret Success. RebootRequired takes
                // precedence over both.
                if (ret == PsgdErr.Success || ret == PsgdErr.Settings_NoChange)
                {
                    if (Env.RebootRequired)
                    {
                        settingUpdateStatus = PsgdSettingUpdateStatus.RebootRequired;
                    }
                    else if (Env.SettingsUpRequired)
                    {
                        settingUpdateStatus = PsgdSettingUpdateStatus.SignoutRequired;
                    }
                    else
                    {
                        settingUpdateStatus = PsgdSettingUpdateStatus.Completed;
                        ret = PsgdErr.Success;
                    }
                }
                else
                {
                    settingUpdateStatus = PsgdSettingUpdateStatus.Failed;
                }

                // bNotifyPlate false is used by the synchronous request, which returns the status
                // to its caller instead.
                if (bNotifyPlate)
                {
                    psgdsvcCommunication.DisplaySettingUpdateStatus(settingUpdateStatus, ret);
                }
            }
            catch (Exception e3)
            {
                Log.WriteException(e3.HResult, e3, "ExecuteUpdateSettings");
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, (int)ret, $"Status:{settingUpdateStatus}", "ExecuteUpdateSettings");

            return ret;
        }

        /// <summary>
        /// Compares a settings file with the running configuration and applies the differences:
        /// management server, share and group; workspace mode type and name in the registry; and
        /// the workspace drive through SettingUpdateFWPF. It reads the update file while
        /// SettingsUpRequired is set, otherwise the installed file. A drive change sets
        /// RebootRequired, any other change sets SettingsUpRequired, and no change gives
        /// Settings_NoChange. Unreadable values are logged and skipped.
        /// </summary>
        public PsgdErr SettingUpdateNowProcessing()
        {
            PsgdErr ret = PsgdErr.Success;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "SettingUpdateNowProcessing");

            bool isChanged = false;
            bool isRebootRequired = false;

            try
            {
                string settingsFilePath = null;
                if (Env.SettingsUpRequired)
                {
                    settingsFilePath = Env.UpdateSettingsFilePath;
                }
                else
                {
                    settingsFilePath = Env.InstalledSettingsFilePath;
                }

                SettingsIniFile settingsIni = new SettingsIniFile(settingsFilePath);

                // --- Management folder ---
                if (settingsIni.OptionServerName != null && settingsIni.OptionShareName != null)
                {
                    // Both values being non-null means the section was read. Empty values are only
                    // logged here, and they decide the branch below.
                    if (string.IsNullOrEmpty(settingsIni.OptionServerName))
                    {
                        Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Can't read Server Name", "SettingUpdateNowProcessing");
                    }
                    if (string.IsNullOrEmpty(settingsIni.OptionShareName))
                    {
                        Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Can't read Share Name", "SettingUpdateNowProcessing");
                    }
                    if (string.IsNullOrEmpty(settingsIni.OptionGroupName))
                    {
                        Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Can't read Group Name", "SettingUpdateNowProcessing");
                    }

                    if (!string.IsNullOrEmpty(settingsIni.OptionServerName) && !string.IsNullOrEmpty(settingsIni.OptionShareName))
                    {
                        // Only a server or share difference, ignoring case, triggers an update;
                        // the group name is then taken from the file along with them.
                        if (string.Compare(settingsIni.OptionServerName, Settings.WindowsFileServer.ServerName, true) != 0 || string.Compare(settingsIni.OptionShareName, Settings.WindowsFileServer.ShareName, true) != 0)
                        {
                            // The key is created or opened and then closed without values written
                            // here; the new names are assigned to Settings.WindowsFileServer.
                            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive\WindowsFileServer", true))
                            {
                                if (key != null)
                                {
                                    Settings.WindowsFileServer.ServerName = settingsIni.OptionServerName;
                                    Settings.WindowsFileServer.ShareName = settingsIni.OptionShareName;
                                    Settings.WindowsFileServer.GroupName = settingsIni.OptionGroupName;
                                    Env.GroupName = settingsIni.OptionGroupName;
                                    isChanged = true;
                                    key.Close();
                                    Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Update management folder setting", "SettingUpdateNowProcessing");
                                }
                                else
                                {
                                    Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Can't create subkey", "SettingUpdateNowProcessing");
                                }
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // An empty server or share in the file, while one is configured,
                            // switches away from the file server by deleting the key; the false
                            // argument means a missing key is not an error.
                            if (!string.IsNullOrEmpty(Settings.WindowsFileServer.ServerName) || !string.IsNullOrEmpty(Settings.WindowsFileServer.ShareName))
                            {
                                Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive\WindowsFileServer", false);
                                Log.Write(LogLevels.Info, LogTypes.Inform, 0, "change to MeidaFolder", "SettingUpdateNowProcessing");
                                isChanged = true;
                            }
                        }
                        catch (Exception e1)
                        {
                            Log.WriteException(e1.HResult, e1, "SettingUpdateNowProcessing");
                        }
                    }
                }

                // --- Workspace mode type ---
                if (!settingsIni.SystemWorkspaceModeType.HasValue)
                {
                    Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Can't read Workspace Mode Type", "SettingUpdateNowProcessing");
                }
                else if (settingsIni.SystemWorkspaceModeType != Env.WorkspaceModeType)
                {
                    try
                    {
                        // The workspace mode type is written as a DWORD only when the file has a
                        // value that differs from Env.WorkspaceModeType.
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive", true))
                        {
                            if (key != null)
                            {
                                key.SetValue("WorkspaceModeType", (int)settingsIni.SystemWorkspaceModeType.Value, RegistryValueKind.DWord);
                                key.Close();
                                isChanged = true;
                                Log.Write(LogLevels.Info, LogTypes.Inform, 0, $"Update WorkspaceModeType:{(int)Env.WorkspaceModeType}->{(int)settingsIni.SystemWorkspaceModeType.Value}", "SettingUpdateNowProcessing");
                            }
                        }
                    }
                    catch (Exception e2)
                    {
                        Log.WriteException(e2.HResult, e2, "SettingUpdateNowProcessing");
                    }
                }

                // --- Workspace name ---
                if (settingsIni.SystemWorkspaceName == null)
                {
                    Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Can't read Workspace Name", "SettingUpdateNowProcessing");
                }
                else if (string.Compare(settingsIni.SystemWorkspaceName.Trim(), Env.WorkspaceName.Trim()) != 0)
                {
                    // Names are compared after trimming and case-sensitively, so " Team " equals
                    // "Team" but "team" does not.
                    try
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive", true))
                        {
                            if (key != null)
                            {
                                key.SetValue("WorkspaceName", settingsIni.SystemWorkspaceName.Trim());
                                key.Close();
                                isChanged = true;
                                Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Update WorkspaceName:" + Env.WorkspaceName + "->" + settingsIni.SystemWorkspaceName, "SettingUpdateNowProcessing");
                            }
                        }
                    }
                    catch (Exception e3)
                    {
                        Log.WriteException(e3.HResult, e3, "SettingUpdateNowProcessing");
                    }
                }

                // --- FWPF ---
                PsgdErr fwpfResult = SettingUpdateFWPF(settingsIni);
                // Success from SettingUpdateFWPF means the drive configuration was changed.
                // Settings_NoChange is neutral, and any other code becomes the result.
                if (fwpfResult == PsgdErr.Success)
                {
                    isChanged = true;
                    isRebootRequired = true;
                }
                else if (fwpfResult != PsgdErr.Settings_NoChange)
                {
                    ret = fwpfResult;
                }
            }
            catch (Exception e4)
            {
                Log.WriteException(e4.HResult, e4, "SettingUpdateNowProcessing");
                if (e4 is PsgdException pe)
                {
                    ret = pe.PsgdErr;
                }
                else
                {
                    ret = PsgdErr.Settings_UpdateFailed;
                }
            }

            // Example: if only the workspace name changed, SettingsUpRequired becomes true. A
            // drive change instead sets RebootRequired and leaves SettingsUpRequired untouched.
            if (ret == PsgdErr.Success)
            {
                if (isChanged)
                {
                    if (isRebootRequired)
                    {
                        Env.RebootRequired = true;
                    }
                    else
                    {
                        Env.SettingsUpRequired = true;
                    }
                }
                else
                {
                    ret = PsgdErr.Settings_NoChange;
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, (int)ret, null, "SettingUpdateNowProcessing");

            return ret;
        }

        /// <summary>
        /// Brings EphemeralDrive in line with a settings file. Location, volatility and drive
        /// letter must be present and valid, and the size is clamped per location. Differences from
        /// the current drive are logged; if there are any, the new values are assigned, written to
        /// the registry and saved through UpdateVDiskSetting. Returns Success only when something
        /// changed and was saved, Settings_NoChange when nothing differed, or an error code.
        /// </summary>
        private PsgdErr SettingUpdateFWPF(SettingsIniFile settingsNew)
        {
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "SettingUpdateFWPF");

            PsgdErr ret = PsgdErr.Settings_NoChange;

            if (!settingsNew.SystemWorkspaceLocation.HasValue)
            {
                ret = PsgdErr.Settings_InvalidWorkspaceLocation;
            }
            else if (!settingsNew.SystemVolatileType.HasValue)
            {
                ret = PsgdErr.Settings_InvalidVolatileType;
            }
            else if (string.IsNullOrEmpty(settingsNew.SystemRAMDiskDriveLetter) ||
                     (!char.IsLetter(settingsNew.SystemRAMDiskDriveLetter[0]) && settingsNew.SystemRAMDiskDriveLetter[0] != '*' ||
                      settingsNew.SystemRAMDiskDriveLetter.Length > 1 && settingsNew.SystemRAMDiskDriveLetter[1] != ':'))
            {
                // Reached when the letter is empty, starts with neither a letter nor '*', or has a
                // second character other than ':'. Examples: "R:", "R" and "*" pass; "1:" and "RX"
                // fail.
                ret = PsgdErr.Settings_InvalidDriveLetter;
            }
            else
            {
                bool isChanged = false;
                WorkspaceLocationType location = settingsNew.SystemWorkspaceLocation.Value;
                VolatileType volatileType = settingsNew.SystemVolatileType.Value;
                int diskSize = settingsNew.SystemRAMDiskSize;
                // Only the first character is kept, upper-cased: "r:" becomes "R", and "*" stays
                // "*".
                string driveLetter = settingsNew.SystemRAMDiskDriveLetter.Substring(0, 1).ToUpper();

                // Adjust disk size.
                if (location == WorkspaceLocationType.RamDisk)
                {
                    // RAM disk size is clamped to 64..2048, or to 16..2048 when IsOnetimeFixedPath
                    // is set. Examples: 4096 becomes 2048; 32 becomes 64 normally but stays 32
                    // with a fixed onetime path; 8 becomes 16 there. A RAM disk is always
                    // volatile.
                    if (diskSize > 2048)
                    {
                        diskSize = 2048;
                    }
                    else if (diskSize < 64 && !Settings.IsOnetimeFixedPath)
                    {
                        diskSize = 64;
                    }
                    else if (diskSize < 16 && Settings.IsOnetimeFixedPath)
                    {
                        diskSize = 16;
                    }
                    volatileType = VolatileType.Volatile;
                }
                else if (location == WorkspaceLocationType.VirtualDisk)
                {
                    // A virtual disk is clamped to 1024..16384, so 500 becomes 1024 and 20000
                    // becomes 16384; its volatility comes from the file.
                    if (diskSize < 1024)
                    {
                        diskSize = 1024;
                    }
                    else if (diskSize > 16384)
                    {
                        diskSize = 16384;
                    }
                }
                else
                {
                    // Any other location, such as Local, ignores the file's size and volatility.
                    diskSize = 64;
                    volatileType = VolatileType.NonVolatile;
                }

                // For Local, only a move away from a non-local disk counts as a change.
                if (location != WorkspaceLocationType.Local)
                {
                    if (location != EphemeralDrive.DiskType)
                    {
                        Log.Write(LogLevels.Info, LogTypes.Inform, 0, $"Update WorkspaceLocation:{EphemeralDrive.DiskType}->{location}", "SettingUpdateFWPF");
                        isChanged = true;
                    }
                    if (diskSize != EphemeralDrive.DiskSize)
                    {
                        Log.Write(LogLevels.Info, LogTypes.Inform, 0, $"Update DiskSize:{EphemeralDrive.DiskSize}->{diskSize}", "SettingUpdateFWPF");
                        isChanged = true;
                    }
                    if (volatileType != EphemeralDrive.VolatileType)
                    {
                        Log.Write(LogLevels.Info, LogTypes.Inform, 0, $"Update VolatileType:{EphemeralDrive.VolatileType}->{volatileType}", "SettingUpdateFWPF");
                        isChanged = true;
                    }

                    if (driveLetter == "*")
                    {
                        // Automatic selection happens only while the current disk is Local; an
                        // existing non-local disk keeps its letter.
                        if (EphemeralDrive.DiskType == WorkspaceLocationType.Local)
                        {
                            // Select the last unused driveletter.
                            string[] logicalDrives = Directory.GetLogicalDrives();
                            // i from 25 down to 3 maps to Z down to D through 'A' + i, so the
                            // highest free letter wins. Example: with C, D and Z in use, Y is
                            // chosen. If no letter is free, driveLetter stays "*" and the letter
                            // is not updated below.
                            for (int i = 25; i > 2; i--)
                            {
                                char drive = (char)('A' + i);
                                if (logicalDrives.Where(x => x[0] == drive).Count() == 0)
                                {
                                    driveLetter = drive.ToString();
                                    Log.Write(LogLevels.Info, LogTypes.Inform, 0, "auto select DriveLetter:" + driveLetter + @":\", "SettingUpdateFWPF");
                                    break;
                                }
                            }
                            Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Update DriveLetter:" + EphemeralDrive.DriveLetter + "->" + driveLetter, "SettingUpdateFWPF");
                            isChanged = true;
                        }
                        else
                        {
                            Log.Write(LogLevels.Info, LogTypes.Inform, 0, "skip auto select driveletter. use the existing DriveLetter:" + driveLetter, "SettingUpdateFWPF");
                            driveLetter = EphemeralDrive.DriveLetter;
                        }
                    }
                    else if (driveLetter[0] != EphemeralDrive.DriveLetter[0])
                    {
                        // Only the first characters are compared, so a stored "R:" matches a new
                        // "R".
                        Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Update DriveLetter:" + EphemeralDrive.DriveLetter + "->" + driveLetter, "SettingUpdateFWPF");
                        isChanged = true;
                    }

                    // An absent mount start type is not a change and leaves the current one in
                    // place.
                    if (settingsNew.SystemMountStartType.HasValue && settingsNew.SystemMountStartType != EphemeralDrive.MountStartType)
                    {
                        Log.Write(LogLevels.Info, LogTypes.Inform, 0, $"Update MountStartType:{EphemeralDrive.MountStartType}->{settingsNew.SystemMountStartType}", "SettingUpdateFWPF");
                        isChanged = true;
                    }
                }
                else if (EphemeralDrive.DiskType != WorkspaceLocationType.Local)
                {
                    isChanged = true;
                }

                if (isChanged)
                {
                    try
                    {
                        // The new location is applied even when only another value changed; size,
                        // letter, mount type and volatility are applied only for non-local
                        // locations.
                        EphemeralDrive.DiskType = location;
                        Log.Write(LogLevels.Info, LogTypes.Inform, 0, $"Update WorkspaceLocation:{EphemeralDrive.DiskType}->{location}", "SettingUpdateFWPF");

                        if (location != WorkspaceLocationType.Local)
                        {
                            EphemeralDrive.DiskSize = diskSize;
                            // A letter is stored only when it is a real letter, so an unresolved
                            // "*" keeps the old one.
                            if (char.IsLetter(driveLetter[0]))
                            {
                                EphemeralDrive.DriveLetter = driveLetter;
                            }
                            if (settingsNew.SystemMountStartType.HasValue)
                            {
                                EphemeralDrive.MountStartType = settingsNew.SystemMountStartType.Value;
                            }
                            EphemeralDrive.VolatileType = volatileType;
                        }

                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive", true))
                        {
                            if (key != null)
                            {
                                // The registry gets the location from the file and the adjusted
                                // volatility, both as DWORDs.
                                key.SetValue("WorkspaceLocation", (int)settingsNew.SystemWorkspaceLocation.Value, RegistryValueKind.DWord);
                                key.SetValue("VolatileType", volatileType, RegistryValueKind.DWord);
                                key.Close();
                            }
                        }

                        // Saves the EphemeralDrive values just assigned.
                        EphemeralDrive.UpdateVDiskSetting();
                        ret = PsgdErr.Success;
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "SettingUpdateFWPF");
                        ret = PsgdErr.Settings_UpdateFWPFFailed;
                    }
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, (int)ret, null, "SettingUpdateFWPF");

            return ret;
        }

        /// <summary>
        /// Handles a user's request to update modules and sets isUserExecuteModuleUpdate so the
        /// result is shown. Management-folder mode runs an update only when none is running. In
        /// OnlineManual mode with an update already running, it polls every 200 ms until the status
        /// is None, then runs the prepared installer if Env.InstallerIsReady. With no update
        /// running in the online modes it starts UpdateModulesOnline(true); a busy non-manual
        /// online mode does nothing.
        /// </summary>
        private void PsgdsvcCommunication_ExecuteModuleUpdateProcessingEvent()
        {
            PsgdErr ret = PsgdErr.Success;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "PsgdsvcCommunication_ExecuteModuleUpdateProcessingEvent");

            isUserExecuteModuleUpdate = true;

            try
            {
                if (Settings.ModuleUpdateMode == ModuleUpdateMode.ManagementFolder)
                {
                    if (SoftwareUpdateStatus == PsgdSoftwareUpdateStatus.None)
                    {
                        UpdateModulesFromManagementFolder();
                    }
                }
                else if (SoftwareUpdateStatus != PsgdSoftwareUpdateStatus.None)
                {
                    if (Settings.ModuleUpdateMode == ModuleUpdateMode.OnlineManual)
                    {
                        // Wait for the running update.
                        while (SoftwareUpdateStatus != PsgdSoftwareUpdateStatus.None)
                        {
                            Thread.Sleep(200);
                        }

                        if (Env.InstallerIsReady)
                        {
                            SoftwareUpdateStatus = updateController.ExecuteUpdateModule(out ret);
                            psgdsvcCommunication.DisplayModuleUpdateStatus(SoftwareUpdateStatus, ret);
                        }
                    }
                }
                else
                {
                    UpdateModulesOnline(true);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "PsgdsvcCommunication_ExecuteModuleUpdateProcessingEvent");
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, (int)ret, null, "PsgdsvcCommunication_ExecuteModuleUpdateProcessingEvent");
        }

        /// <summary>
        /// Asynchronous settings request: checks all target flags and lets ExecuteUpdateSettings
        /// notify the user; the result is only logged.
        /// </summary>
        private void PsgdsvcCommunication_ExecuteSettingsUpdateProcessingEvent(string settingFile)
        {
            PsgdErr ret = PsgdErr.Unknown;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, (int)ret, "SettingFile = " + settingFile, "PsgdsvcCommunication_ExecuteSettingsUpdateProcessingEvent");

            try
            {
                PsgdSettingUpdateStatus settingUpdateStatus = PsgdSettingUpdateStatus.Failed;
                ret = ExecuteUpdateSettings(settingFile, ref settingUpdateStatus, CheckTargetFlag.All, true);
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "PsgdsvcCommunication_ExecuteSettingsUpdateProcessingEvent");
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, (int)ret, null, "PsgdsvcCommunication_ExecuteSettingsUpdateProcessingEvent");
        }

        /// <summary>
        /// Synchronous variant: the notification is suppressed and the error and status are
        /// returned to the caller. An exception leaves Unknown and Failed.
        /// </summary>
        private (PsgdErr, PsgdSettingUpdateStatus) PsgdsvcCommunication_ExecuteSettingsUpdateProcessingSyncEvent(string settingFile)
        {
            PsgdErr ret = PsgdErr.Unknown;
            PsgdSettingUpdateStatus settingUpdateStatus = PsgdSettingUpdateStatus.Failed;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, (int)ret, "SettingFile = " + settingFile, "PsgdsvcCommunication_ExecuteSettingsUpdateProcessingSyncEvent");

            try
            {
                ret = ExecuteUpdateSettings(settingFile, ref settingUpdateStatus, CheckTargetFlag.All, false);
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "PsgdsvcCommunication_ExecuteSettingsUpdateProcessingSyncEvent");
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, (int)ret, null, "PsgdsvcCommunication_ExecuteSettingsUpdateProcessingSyncEvent");

            return (ret, settingUpdateStatus);
        }

        /// <summary>
        /// Called before setup runs; only a user-started update gets the Installing notice. The
        /// code 10000 only appears in the log.
        /// </summary>
        private void OnModuleUpdating()
        {
            int ret = 0;

            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "OnModuleUpdating");

            if (isUserExecuteModuleUpdate)
            {
                try
                {
                    psgdsvcCommunication.DisplayModuleUpdateStatus(PsgdSoftwareUpdateStatus.Installing, PsgdErr.Success);
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "OnModuleUpdating");
                    ret = 10000;
                }
            }

            Log.Write(LogLevels.Info, LogTypes.ProcessExit, ret, null, "OnModuleUpdating");
        }

        /// <summary>
        /// Takes the license state pushed from the user side. A valid state also refreshes the
        /// timestamp, which postpones the next re-authentication by four hours.
        /// </summary>
        private void PsgdsvcCommunication_OnLicenseStatusChange(int licenseStatus)
        {
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, $"licenseStatus = {licenseStatus}", "PsgdsvcCommunication_OnLicenseStatusChange");

            try
            {
                licstatus = (LicenseStatus)licenseStatus;
                if (licstatus == LicenseStatus.Valid || licstatus == LicenseStatus.ValidTrial)
                {
                    LicenseValidTimeStamp = DateTimeOffset.Now.ToUnixTimeSeconds();
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "PsgdsvcCommunication_OnLicenseStatusChange");
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "PsgdsvcCommunication_OnLicenseStatusChange");
        }

        #endregion

        #region windowsservice_functions

        /// <summary>
        /// Main startup on the worker thread, in this order: log setup, pending settings file,
        /// drive configuration check, IPC server, client id, folder access, sign-on policy, update
        /// events, timers and the process-start block. Each step catches its own exceptions, so a
        /// failing step does not stop the later ones.
        /// </summary>
        private void OnStart_DoWork(object sender, DoWorkEventArgs e)
        {
            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "OnStart_DoWork");

            try
            {
                // For log file name.( * Don't delete this line.* )
                Utility.InitLooperMaster();

                // A settings update left pending from before is loaded now, and the flag is
                // cleared even if loading fails.
                if (Env.SettingsUpRequired)
                {
                    try
                    {
                        if (File.Exists(Env.UpdateSettingsFilePath))
                        {
                            Settings.Reload(Env.UpdateSettingsFilePath);
                        }
                    }
                    catch (Exception e1)
                    {
                        Log.WriteException(e1.HResult, e1, "OnStart_DoWork");
                    }
                    //Initilize SettingsUpRequired regardless of result.
                    Env.SettingsUpRequired = false;
                }

                // Module update state never carries over into a new service start.
                Env.ModulesUpRequired = false;

                // Compares the installed settings with the disk configuration; a change saved now
                // sets RebootRequired, otherwise the flag is cleared.
                if (SettingUpdateFWPF(Settings.InstalledSettings) == PsgdErr.Success)
                {
                    Env.RebootRequired = true;
                }
                else
                {
                    Env.RebootRequired = false;
                }

                try
                {
                    // All nine IPC events are bound here. A failure is logged, and the service
                    // keeps running without IPC handlers.
                    ipcServer = new SvcIpcServer();
                    ipcServer.IpcObj.OnAreYouAlive += IpcObj_OnAreYouAlive;
                    ipcServer.IpcObj.OnAreYouReady += IpcObj_OnAreYouReady;
                    ipcServer.IpcObj.OnProtect += IpcObj_OnProtect;
                    ipcServer.IpcObj.OnUnprotect += IpcObj_OnUnprotect;
                    ipcServer.IpcObj.OnReloadWorkspaces += IpcObj_OnReloadWorkspaces;
                    ipcServer.IpcObj.OnChangeToWritableUserPolicyRegistry += IpcObj_OnChangeToWritableUserPolicyRegistry;
                    ipcServer.IpcObj.OnDeleteNoStartProcForOneDrive += IpcObj_OnDeleteNoStartProcForOneDrive;
                    ipcServer.IpcObj.OnRegisterUserSession += IpcObj_OnRegisterUserSession;
                    ipcServer.IpcObj.OnNotifyPsgdInitResult += IpcObj_OnNotifyPsgdInitResult;
                }
                catch (Exception e1)
                {
                    Log.WriteException(e1.HResult, e1, "OnStart_DoWork");
                }

                try
                {
                    if (Env.ClientId == null)
                    {
                        // Generated once when absent; the "D" format gives 32 lower-case hex
                        // digits in 8-4-4-4-12 groups.
                        Env.ClientId = Guid.NewGuid().ToString("D").ToLower();
                    }
                }
                catch (Exception e1)
                {
                    Log.WriteException(e1.HResult, e1, "OnStart_DoWork");
                }

                //Add modify access for Users
                try
                {
                    if (!Env.UserDataRootDir.Exists)
                    {
                        Env.UserDataRootDir.Create();
                    }

                    // Grants the local Users group Modify on the user data root, inherited by
                    // subfolders and files. SetAccessRule replaces existing Allow rules for Users
                    // instead of adding a second one, so this can run at every start.
                    var accessRule = new FileSystemAccessRule(
                        new NTAccount("Users"),
                        FileSystemRights.Modify,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow);

                    DirectorySecurity securityRule = Directory.GetAccessControl(Env.UserDataRootDir.ExpandPathWithoutBackslash);
                    securityRule.SetAccessRule(accessRule);
                    Directory.SetAccessControl(Env.UserDataRootDir.ExpandPathWithoutBackslash, securityRule);
                }
                catch (Exception e1)
                {
                    Log.WriteException(e1.HResult, e1, "OnStart_DoWork");
                }

                //Force Chenge ReactivateUser to Reboot
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", true))
                    {
                        if (key != null)
                        {
                            // DisableAutomaticRestartSignOn is set to 1 on every start, and the
                            // key is created if it does not exist.
                            key.SetValue("DisableAutomaticRestartSignOn", 1, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception e1)
                {
                    Log.WriteException(e1.HResult, e1, "OnStart_DoWork");
                }

                try
                {
                    // Reuses the channel when Activation or Deactivation already created it, which
                    // keeps their subscriptions.
                    if (psgdsvcCommunication == null)
                    {
                        psgdsvcCommunication = new PsgdsvcCommunication();
                    }

                    // Register event
                    updateController = new UpdateController();
                    // The update controller created here reports the installing stage through
                    // OnModuleUpdating.
                    updateController.OnModuleUpdating += OnModuleUpdating;

                    psgdsvcCommunication.ExecuteModuleUpdateProcessingEvent += PsgdsvcCommunication_ExecuteModuleUpdateProcessingEvent;

                    // Settings-update requests are accepted only outside file-server mode; in that
                    // mode the update timer reads settings from the management folder.
                    if (!Settings.WindowsFileServer.IsEnable)
                    {
                        psgdsvcCommunication.ExecuteSettingsUpdateProcessingEvent += PsgdsvcCommunication_ExecuteSettingsUpdateProcessingEvent;
                        psgdsvcCommunication.ExecuteSettingsUpdateProcessingSyncEvent += PsgdsvcCommunication_ExecuteSettingsUpdateProcessingSyncEvent;
                    }

                    // License notifications matter only for online updates, so management-folder
                    // mode does not subscribe to them.
                    if (Settings.ModuleUpdateMode != ModuleUpdateMode.ManagementFolder)
                    {
                        psgdsvcCommunication.OnLicenseStatusChange += PsgdsvcCommunication_OnLicenseStatusChange;
                    }
                }
                catch (Exception e1)
                {
                    Log.WriteException(e1.HResult, e1, "OnStart_DoWork");
                }

                Settings.WindowsFileServer.IsUpdating = null;
                // onStart true uses SystemUpdateCheckStartInterval for the first check.
                SetupTimer(true);

                // The process-start block is set unless the service is deactivated.
                if (Env.ActivateMode != ActivateMode.Deactivate && Env.ActivateMode != ActivateMode.DeactivateReReg)
                {
                    SetNoStartProcess();
                }
            }
            catch (Exception e1)
            {
                Log.WriteException(e1.HResult, e1, "OnStart_DoWork");
            }

            Log.Write(LogLevels.Info, LogTypes.ProcessExit, 0, null, "OnStart_DoWork");
        }

        /// <summary>
        /// Requests cancellation of the startup worker and drops the reference to it.
        /// </summary>
        private void OnStop_DoWork()
        {
            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "OnStop_DoWork");

            try
            {
                serviceWorker.CancelAsync();
                serviceWorker = null;
            }
            catch (Exception e1)
            {
                Log.WriteException(e1.HResult, e1, "OnStop_DoWork");
            }

            Log.Write(LogLevels.Info, LogTypes.ProcessExit, 0, null, "OnStop_DoWork");
        }

        /// <summary>
        /// Log upload tick. The timer is stopped while working and re-armed at the end. Nothing is
        /// uploaded while IsUpdating is true or the share's log folder does not exist. User logs
        /// (u_ and dbgu_) and system logs (s_ and dbgs_) are copied into a day subfolder named
        /// after the date in each file name. Files from earlier days are deleted locally after a
        /// successful copy; today's files stay and are uploaded again on the next tick.
        /// </summary>
        private void LogUploader_Elapsed(object sender, ElapsedEventArgs e)
        {
            int result = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "LogUploader_Elapsed");

            try
            {
                LogUploader.Stop();

                // result 100 is set while a management-file update runs. Every later step checks
                // result == 0, so the whole upload is skipped.
                if (Settings.WindowsFileServer.IsUpdating == true)
                {
                    result = 100;
                }

                // --- LogDir ---
                string logDirPath = Settings.WindowsFileServer.LogDir.ExpandPathWithoutBackslash;
                if (result == 0)
                {
                    if (!Settings.WindowsFileServer.LogDir.Exists)
                    {
                        result = 1;
                        Log.Write(LogLevels.Info, LogTypes.Error, result, "LogDir[" + Settings.WindowsFileServer.LogDir.ExpandPathWithoutBackslash + "]", "LogUploader_Elapsed");
                    }
                }

                // --- each user log ---
                if (result == 0)
                {
                    var users = new Users();
                    if (users.CtorStatus)
                    {
                        foreach (IUserInfo user in users)
                        {
                            string userlogs = user.PsgdUserDataDir.ExpandPathWithoutBackslash + @"\Log";
                            if (Directory.Exists(userlogs))
                            {
                                // Only files matching u_*.txt are treated as user logs; other
                                // files in the folder are left alone.
                                string[] userlogfiles = Directory.GetFiles(userlogs, "u_*.txt");
                                if (userlogfiles != null && userlogfiles.Length > 0)
                                {
                                    // Today's date in the same yyyyMMdd form as the file names,
                                    // used to keep the current file.
                                    string today = DateTime.Now.ToString("yyyyMMdd");
                                    foreach (string userlogfilepath in userlogfiles)
                                    {
                                        try
                                        {
                                            // Characters 2 to 9 of a name made of u_ followed by
                                            // eight digits give the yyyyMMdd part. A shorter name
                                            // throws, and only that file is skipped.
                                            string date = Path.GetFileNameWithoutExtension(userlogfilepath).Substring(2, 8);

                                            // All files of one day, from every user, land in the
                                            // same day folder under the share's log folder.
                                            string dateDirPath = logDirPath + @"\" + date;

                                            // Create LogUploadDir
                                            if (Directory.Exists(logDirPath))
                                            {
                                                // --- create LogUploadDir ---
                                                if (!Directory.Exists(dateDirPath))
                                                {
                                                    try
                                                    {
                                                        Directory.CreateDirectory(dateDirPath);
                                                    }
                                                    catch (Exception e2)
                                                    {
                                                        Log.WriteException(e2.HResult, e2, "LogUploader_Elapsed");
                                                        result = 2;
                                                    }
                                                    // A creation failure sets 2, but result goes back to
                                                    // 0 when the folder exists after the attempt.
                                                    if (Directory.Exists(dateDirPath))
                                                    {
                                                        result = 0;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                result = 3;
                                            }

                                            var uploadLogFilePath = (string)null;
                                            if (result == 0)
                                            {
                                                var safePcname = Utility.RemoveInvalidFileNameChars(Env.Computer.Name + "@" + user.Name);
                                                uploadLogFilePath = dateDirPath + @"\" + safePcname + ".txt";
                                            }

                                            // --- Copy UserLog ---
                                            if (result == 0)
                                            {
                                                try
                                                {
                                                    // The copy overwrites, so uploading today's file
                                                    // again replaces the earlier copy.
                                                    File.Copy(userlogfilepath, uploadLogFilePath, true);
                                                }
                                                catch (Exception e2)
                                                {
                                                    Log.WriteException(e2.HResult, e2, "LogUploader_Elapsed");
                                                    result = 4;
                                                }
                                            }

                                            // --- local old file delete ---
                                            if (result == 0 && String.Compare(date, today, true) != 0)
                                            {
                                                // A file is deleted only if it is from an earlier
                                                // day and only after its copy succeeded; today's
                                                // file stays in place.
                                                File.Delete(userlogfilepath);
                                            }
                                        }
                                        catch (Exception e3)
                                        {
                                            Log.WriteException(e3.HResult, e3, "LogUploader_Elapsed");
                                        }
                                    }
                                }
                            }
                        }

                        foreach (IUserInfo user in users)
                        {
                            string userlogs = user.PsgdUserDataDir.ExpandPathWithoutBackslash + @"\Log";
                            if (Directory.Exists(userlogs))
                            {
                                string[] userlogfiles = Directory.GetFiles(userlogs, "dbgu_*.txt");
                                if (userlogfiles != null && userlogfiles.Length > 0)
                                {
                                    string today = DateTime.Now.ToString("yyyyMMdd");
                                    foreach (string userlogfilepath in userlogfiles)
                                    {
                                        try
                                        {
                                            // Debug user logs have a dbgu_ prefix, so the date
                                            // starts at index 5.
                                            string date = Path.GetFileNameWithoutExtension(userlogfilepath).Substring(5, 8);

                                            string dateDirPath = logDirPath + @"\" + date;

                                            // Create LogUploadDir
                                            if (Directory.Exists(logDirPath))
                                            {
                                                // --- create LogUploadDir ---
                                                if (!Directory.Exists(dateDirPath))
                                                {
                                                    try
                                                    {
                                                        Directory.CreateDirectory(dateDirPath);
                                                    }
                                                    catch (Exception e2)
                                                    {
                                                        Log.WriteException(e2.HResult, e2, "LogUploader_Elapsed");
                                                        result = 2;
                                                    }

                                                    if (Directory.Exists(dateDirPath))
                                                    {
                                                        result = 0;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                result = 3;
                                            }

                                            string uploadLogFilePath = null;
                                            if (result == 0)
                                            {
                                                var safePcname = Utility.RemoveInvalidFileNameChars(Env.Computer.Name + "@" + user.Name);
                                                // Debug copies get a _Debug suffix, so they sit
                                                // beside the normal log in the same day folder.
                                                uploadLogFilePath = dateDirPath + @"\" + safePcname + "_Debug.txt";

                                            }
                                            // --- Copy UserLog ---
                                            if (result == 0)
                                            {
                                                try
                                                {
                                                    File.Copy(userlogfilepath, uploadLogFilePath, true);
                                                }
                                                catch (Exception e2)
                                                {
                                                    Log.WriteException(e2.HResult, e2, "LogUploader_Elapsed");
                                                    result = 4;
                                                }
                                            }

                                            // --- local old file delete ---
                                            if (result == 0 && String.Compare(date, today, true) != 0)
                                            {
                                                File.Delete(userlogfilepath);
                                            }
                                        }
                                        catch (Exception e3)
                                        {
                                            Log.WriteException(e3.HResult, e3, "LogUploader_Elapsed");
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Reset so that failures while copying user logs do not block the system log
                    // upload.
                    result = 0;
                }

                // --- system log ---
                if (result == 0)
                {
                    string systemlogs = Env.DataDir.ExpandPathWithoutBackslash + @"\Log";
                    if (Directory.Exists(systemlogs))
                    {
                        // System logs live in the service's data folder and match s_*.txt.
                        string[] systemlogfiles = Directory.GetFiles(systemlogs, "s_*.txt");
                        if (systemlogfiles != null && systemlogfiles.Length > 0)
                        {
                            string today = DateTime.Now.ToString("yyyyMMdd");
                            foreach (string systemlogfilepath in systemlogfiles)
                            {
                                try
                                {
                                    string date = Path.GetFileNameWithoutExtension(systemlogfilepath).Substring(2, 8);

                                    string dateDirPath = logDirPath + @"\" + date;
                                    // Create LogUploadDir
                                    if (Directory.Exists(logDirPath))
                                    {
                                        // --- create LogUploadDir ---
                                        if (!Directory.Exists(dateDirPath))
                                        {
                                            try
                                            {
                                                Directory.CreateDirectory(dateDirPath);
                                            }
                                            catch (Exception e2)
                                            {
                                                Log.WriteException(e2.HResult, e2, "LogUploader_Elapsed");
                                                result = 2;
                                            }

                                            if (Directory.Exists(dateDirPath))
                                            {
                                                result = 0;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        result = 3;
                                    }

                                    string uploadLogFilePath = null;
                                    if (result == 0)
                                    {
                                        var safePcname = Utility.RemoveInvalidFileNameChars(Env.Computer.Name);
                                        // System logs are named <computer>@LocalSystem.txt in the
                                        // day folder.
                                        uploadLogFilePath = dateDirPath + @"\" + safePcname + "@LocalSystem.txt";
                                    }
                                    // --- Copy SystemLog ---
                                    if (result == 0)
                                    {
                                        try
                                        {
                                            File.Copy(systemlogfilepath, uploadLogFilePath, true);
                                        }
                                        catch (Exception e2)
                                        {
                                            Log.WriteException(e2.HResult, e2, "LogUploader_Elapsed");
                                            result = 4;
                                        }
                                    }

                                    // --- local old file delete ---
                                    if (result == 0 && String.Compare(date, today, true) != 0)
                                    {
                                        File.Delete(systemlogfilepath);
                                    }
                                }
                                catch (Exception e3)
                                {
                                    Log.WriteException(e3.HResult, e3, "LogUploader_Elapsed");
                                }
                            }
                        }
                    }
                    {
                        // Debug system logs are processed right after the normal ones, in the same
                        // guarded block.
                        systemlogs = Env.DataDir.ExpandPathWithoutBackslash + @"\Log";
                        if (Directory.Exists(systemlogs))
                        {
                            string[] systemlogfiles = Directory.GetFiles(systemlogs, "dbgs_*.txt");
                            if (systemlogfiles != null && systemlogfiles.Length > 0)
                            {
                                string today = DateTime.Now.ToString("yyyyMMdd");
                                foreach (string systemlogfilepath in systemlogfiles)
                                {
                                    try
                                    {
                                        string date = Path.GetFileNameWithoutExtension(systemlogfilepath).Substring(5, 8);

                                        string dateDirPath = logDirPath + @"\" + date;

                                        // Create LogUploadDir
                                        if (Directory.Exists(logDirPath))
                                        {
                                            // --- create LogUploadDir ---
                                            if (!Directory.Exists(dateDirPath))
                                            {
                                                try
                                                {
                                                    Directory.CreateDirectory(dateDirPath);
                                                }
                                                catch (Exception e2)
                                                {
                                                    Log.WriteException(e2.HResult, e2, "LogUploader_Elapsed");
                                                    result = 2;
                                                }

                                                if (Directory.Exists(dateDirPath))
                                                {
                                                    result = 0;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            result = 3;
                                        }

                                        string uploadLogFilePath = null;
                                        if (result == 0)
                                        {
                                            var safePcname = Utility.RemoveInvalidFileNameChars(Env.Computer.Name);
                                            uploadLogFilePath = dateDirPath + @"\" + safePcname + "@LocalSystem_Debug.txt";

                                        }
                                        // --- Copy SystemLog ---
                                        if (result == 0)
                                        {
                                            try
                                            {
                                                File.Copy(systemlogfilepath, uploadLogFilePath, true);
                                            }
                                            catch (Exception e2)
                                            {
                                                Log.WriteException(e2.HResult, e2, "LogUploader_Elapsed");
                                                result = 4;
                                            }
                                        }

                                        // --- local old file delete ---
                                        if (result == 0 && String.Compare(date, today, true) != 0)
                                        {
                                            File.Delete(systemlogfilepath);
                                        }
                                    }
                                    catch (Exception e3)
                                    {
                                        Log.WriteException(e3.HResult, e3, "LogUploader_Elapsed");
                                    }
                                }
                            }
                        }
                        result = 0;
                    }
                }
            }
            catch (Exception e1)
            {
                Log.WriteException(e1.HResult, e1, "LogUploader_Elapsed");
                result = 99;
            }

            //Regist next LogUploadEvent.
            try
            {
                // Re-armed with SystemLogUpInterval seconds; a zero or negative interval drops the
                // timer.
                if (Settings.SystemLogUpInterval > 0)
                {
                    LogUploader.Interval = Settings.SystemLogUpInterval * 1000;  //Second -> milliSecond
                    LogUploader.Start();
                }
                else
                {
                    LogUploader = null;
                }
            }
            catch (Exception e1)
            {
                Log.WriteException(e1.HResult, e1, "LogUploader_Elapsed");
                result = 100;
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, result, null, "LogUploader_Elapsed");
        }

        /// <summary>
        /// On service stop, only the protected session is unwound: its protection is reset and its
        /// onetime environment deleted. Timers and the IPC server are not torn down here.
        /// </summary>
        protected override void OnStop()
        {
            int ret = 0;
            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "OnStop");

            try
            {
                // Reset onetime Environment
                if (SigninUser != null)
                {
                    SigninUser.ResetProtect();

                    // Delete Onetime Environment
                    SigninUser.User.DeleteOnetimeEnv();

                    SigninUser = null;
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "OnStop");
                ret = 1;
            }

            Log.Write(LogLevels.Info, LogTypes.ProcessExit, ret, null, "OnStop");
        }

        /// <summary>
        /// At shutdown the signed-in user's shell folders are reset when the ephemeral drive is in
        /// use. With isCheckedLock true, if another reset is running, this call waits for it and
        /// returns without resetting. The temp Modules folder is deleted unless an installer is
        /// ready, using the same retry loop as after a failed update.
        /// </summary>
        protected override void OnShutdown()
        {
            int ret = 0;
            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "OnShutdown");

            try
            {
                if (Env.IsUsingEphemeralDrive && SigninUser != null)
                {
                    // Break Shell Folder
                    ResetUserShellFolder(resetAllUserShellFolder: false,isCheckedLock: true);
                }

                // Delete ModulesUpdateFolder
                XDir tempModulesDir = null;
                tempModulesDir = new XDir(Env.UpdateTempFolder + @"\Modules");
                // The folder is kept while Env.InstallerIsReady is true.
                if (!Env.InstallerIsReady && tempModulesDir.Exists)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            Directory.Delete(tempModulesDir.ExpandPathWithoutBackslash, true);
                            Thread.Sleep(100);
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, "OnShutdown");
                        }
                        if (!tempModulesDir.Exists)
                        {
                            break;
                        }
                        Thread.Sleep(300);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "OnShutdown");
                ret = 1;
            }

            Log.Write(LogLevels.Info, LogTypes.ProcessExit, ret, null, "OnShutdown");
        }

        /// <summary>
        /// Reacts only to logoff. For the logged-off session it resets shell folders if that
        /// session is protected, forgets the registered user, and deletes that user's Active Setup
        /// component key and environment values. When no registered session is left, it sets the
        /// process-start block again and clears the component key in every loaded hive. If the
        /// protected session logged off, a pending settings file is applied and the user is
        /// released through SignoutUser.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            int ret = 0;
            Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, $"changeDescription.SessionId[{changeDescription.SessionId}] changeDescription.Reason[{changeDescription.Reason}]", "OnSessionChange");


            try
            {
                if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
                {
                    // Shell folders are reset before the session map changes, while SigninUser
                    // still identifies the logged-off session.
                    if (Env.IsUsingEphemeralDrive && SigninUser != null && SigninUser.CompareSessionId(changeDescription.SessionId))
                    {
                        ResetUserShellFolder(resetAllUserShellFolder: false, isCheckedLock: true);
                    }

                    // An unregistered session leaves user null and skips the per-user cleanup.
                    SigninUserSessions.TryGetValue(changeDescription.SessionId, out var user);
                    if (user != null)
                    {
                        var sid = user.Sid;
                        SigninUserSessions.Remove(changeDescription.SessionId);

                        // Service account SIDs are skipped for the component key, but their
                        // environment values are still cleared.
                        if (!skipSids.Contains(sid))
                        {
                            DeletePassageDriveActiveSetup(sid);
                        }
                        DeleteEnvironmentVariable(sid);
                    }

                    // Any() on an empty map is false, so this runs after the last registered
                    // session logs off, and again for any later logoff while the map stays empty.
                    if (!SigninUserSessions.Any())
                    {
                        if (Env.ActivateMode != ActivateMode.Deactivate && Env.ActivateMode != ActivateMode.DeactivateReReg)
                        {
                            SetNoStartProcess();
                        }
                        try
                        {
                            var subKeyNames = Registry.Users.GetSubKeyNames();
                            foreach (string sid in subKeyNames)
                            {
                                if (!skipSids.Contains(sid))
                                {
                                    DeletePassageDriveActiveSetup(sid);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, "OnSessionChange");
                        }
                    }

                    if (SigninUser != null && SigninUser.CompareSessionId(changeDescription.SessionId))
                    {
                        // A pending settings update is applied at sign-out, from the update file
                        // if it exists, otherwise through Reload(null). The flag is cleared even
                        // if reloading fails.
                        if (Env.SettingsUpRequired)
                        {
                            Log.Write(LogLevels.Info, LogTypes.Inform, 0, "Settings Update required.", "OnSessionChange");

                            try
                            {
                                if (File.Exists(Env.UpdateSettingsFilePath))
                                {
                                    Settings.Reload(Env.UpdateSettingsFilePath);
                                }
                                else
                                {
                                    Settings.Reload(null);
                                }
                                SetupTimer(false);
                            }
                            catch (Exception e)
                            {
                                Log.WriteException(e.HResult, e, "OnSessionChange");
                                ret = 1;
                            }

                            Env.SettingsUpRequired = false;
                        }

                        // SigninUser is cleared before the release starts, so IpcObj_OnAreYouReady
                        // already answers true and a new protect request can arrive during the
                        // release.
                        var prevUser = SigninUser;
                        SigninUser = null;

                        if (SignoutUser != null)
                        {
                            // An older release that is still running is cancelled and given up to
                            // 1000 ms to finish.
                            SignoutUser.AbortReleaseSignoutUser(1000);
                        }

                        SignoutUser = prevUser;
                        // The release runs synchronously here. Afterwards SignoutUser is cleared
                        // only if it still refers to this user; a release started meanwhile by
                        // another logoff keeps its reference.
                        ret = SignoutUser.ReleaseSignoutUser();
                        if (SignoutUser == prevUser)
                        {
                            SignoutUser = null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "OnSessionChange");
                ret = 2;
            }

            // The base handler runs after the work, also when an exception was caught.
            base.OnSessionChange(changeDescription);

            Log.Write(LogLevels.Info, LogTypes.ProcessExit, ret, null, "OnSessionChange");
        }

        /// <summary>
        /// Application id for process-control transactions, kept separate from
        /// SigninUserInfo.FwpfAppId, which is used for the file rules.
        /// </summary>
        public static readonly uint FwpfAppId_ProcCtrl = 15000;
        #endregion

        #region methodware

        /// <summary>
        /// Per-session protection state. SetProtect applies policies, a filter-driver rule set,
        /// cache watchers and timers for the user, and ResetProtect undoes them. ReleaseSignoutUser
        /// runs the logoff cleanup, which AbortReleaseSignoutUser can cancel through the shared
        /// token and ReleaseEvent. The static driveSets list and DriveChange watcher are shared by
        /// every instance.
        /// </summary>
        private class SigninUserInfo
        {
            /// <summary>
            /// Application id and priorities passed with every file-filter transaction and rule
            /// created in this class.
            /// </summary>
            public static readonly uint FwpfAppId = 10000;
            public static readonly uint PermitWritePriority = 100;
            public static readonly uint ReadOnlyPriority = 1000;
            public static readonly uint RedirectPriority = 100;
            /// <summary>
            /// Root drives, such as "C:", of every path granted write access.
            /// SetReadOnlyPathForDriveLetter makes each of them read-only, and ResetDriver clears
            /// the list.
            /// </summary>
            public static List<string> driveSets = new List<string>();
            /// <summary>
            /// Created once and reused; it watches for removed volumes so their rules can be
            /// dropped.
            /// </summary>
            public static DriveChange driveChange;
            public int SessionId { get; set; }
            public IUserInfo User { get; set; }
            public List<DriveDevice> DriveDevices { get; private set; }
            public DriveBits ProtectDrives { get; set; }
            public bool PolicyEnabled { get; private set; }
            /// <summary>
            /// Computed on every access from the current user and workspace.
            /// </summary>
            public bool IsOnetimeEnv => GetterIsOnetimeEnv();
            /// <summary>
            /// Ephemeral drive letter recorded by SetDriver, used to exempt that drive when rules
            /// are set read-write.
            /// </summary>
            private string CurrentDriveLetter = string.Empty;

            public RemoteStorageWatcher RemoteStorageWatcher { get; set; }

            public System.Timers.Timer OneDriveCacheAutoRemover { get; set; }
            public System.Timers.Timer AutoPinnedFileTimer { get; set; }
            public List<IRemoteStorageAccount> RemoteStorageAccounts { get; private set; }

            private RemoteStorageCacheLog cacheLog;
            private RemoteStorageFileScan fileScan;
            /// <summary>
            /// Token of the release or cache flush currently running; null when none is running.
            /// </summary>
            private CancellationTokenSource _CancellationToken;

            /// <summary>
            /// Set when ReleaseSignoutUser ends; waiters use it to learn that the release has
            /// finished.
            /// </summary>
            private ManualResetEvent ReleaseEvent;

            /// <summary>
            /// Logoff cleanup for this user. Any release still running is cancelled first and given
            /// up to 10 s. Protection, watchers and timers are then stopped and the onetime
            /// environment is deleted. With the ephemeral drive and a remote storage account,
            /// workspace info is backed up and the storage app is awaited. If the user folder was
            /// moved, it is deleted, the cache is optionally cleared under the token, and on a
            /// volatile drive the storage path is restored. ReleaseEvent is always set; the result
            /// is 0.
            /// </summary>
            public int ReleaseSignoutUser()
            {
                Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "ReleaseSignoutUser");
                int ret = 0;

                try
                {
                    // A new unset event replaces the old one before waiting. A release still
                    // running sets whichever event the field holds when it ends, so the wait below
                    // returns when that release finishes.
                    ReleaseEvent = new ManualResetEvent(false);

                    if (_CancellationToken != null)
                    {
                        _CancellationToken?.Cancel();
                        ReleaseEvent?.WaitOne(10000);
                    }

                    _CancellationToken = new CancellationTokenSource();

                    // Reset driver and policy
                    ResetProtect();

                    StopRemoteStorageCacheWatcher();
                    StopAutoPinnedFile();
                    StopRemoteStorageCacheAutoRemover();

                    // Delete Onetime Environment.
                    User.DeleteOnetimeEnv();

                    if (Env.IsUsingEphemeralDrive && User.RemoteStorageAccount != null)
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"IsUseWorkspaceInfoFile;{User.RemoteStorageAccount.IsUseWorkspaceInfoFile}, " +
                                                                       $"IsChangedUserFolder:{User.RemoteStorageAccount.IsChangedUserFolder}," +
                                                                       $"IsUncacheSupport:{Env.RemoteStorageApp.IsUncacheSupport}," +
                                                                       $"OneDriveCacheAutoRemoveTimespan:{Settings.SystemOneDriveCacheAutoRemoveTimespan}," +
                                                                       $"IsVolatile:{Env.IsVolatile}", "ReleaseSignoutUser");
                        //Backup WorkspaceInfo 
                        if (User.RemoteStorageAccount.IsUseWorkspaceInfoFile)
                        {
                            WorkspaceBackupRestore.Backup(User);
                        }

                        //Wait OneDrive Task End
                        Env.RemoteStorageApp?.WaitProcessFinish(15);

                        if (User.RemoteStorageAccount.IsChangedUserFolder)
                        {
                            Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"ReleaseSignoutUser, {User.RemoteStorageAccount}", "ReleaseSignoutUser");

                            // Delete UserFolder and HardLink Folder.
                            User.RemoteStorageAccount.DeleteOriginalUserFolder();

                            // Cache clear.
                            if (Env.RemoteStorageApp.IsUncacheSupport && Settings.SystemOneDriveCacheAutoRemoveTimespan > 0)
                            {
                                // The cache scan is skipped once cancellation was requested, and
                                // the scan itself watches the token, so an abort can end it early.
                                if (_CancellationToken != null && !_CancellationToken.IsCancellationRequested)
                                {
                                    cacheLog = new RemoteStorageCacheLog(User.RemoteStorageAccount, User.PsgdUserDataDir, true);
                                    fileScan = new RemoteStorageFileScan(cacheLog, true);
                                    fileScan.CancelToken = _CancellationToken?.Token;
                                    Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"CacheClear Before, {User.RemoteStorageAccount}", "ReleaseSignoutUser");
                                    fileScan.Execute();
                                    Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"CacheClear After, {User.RemoteStorageAccount}", "ReleaseSignoutUser");
                                }
                            }

                            if (Env.IsVolatile)
                            {
                                Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"Reset Before, {User.RemoteStorageAccount}", "ReleaseSignoutUser");
                                User.RemoteStorageAccount.RestoreRemoteStoragePath(User.Sid);
                                User.RemoteStorageAccount.Reset();
                                Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"Reset After, {User.RemoteStorageAccount}", "ReleaseSignoutUser");
                            }
                        }
                    }
                    // Disposed and cleared on both the normal and the failing path, so a later
                    // abort finds no stale token.
                    _CancellationToken?.Dispose();
                    _CancellationToken = null;
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "ReleaseSignoutUser");
                    try
                    {
                        _CancellationToken?.Dispose();
                        _CancellationToken = null;
                    }
                    catch (Exception) { }
                }

                Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "Set ReleaseEvent", "ReleaseSignoutUser");
                ReleaseEvent?.Set();

                Log.Write(LogLevels.Info, LogTypes.ProcessExit, ret, null, "ReleaseSignoutUser");
                return ret;
            }

            /// <summary>
            /// Cancels a running release and waits up to millsec for it to finish. Before any
            /// release ReleaseEvent is null, so it returns at once. After a finished release the
            /// event is already set, so the wait also returns at once.
            /// </summary>
            public void AbortReleaseSignoutUser(int millsec)
            {
                Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "AbortReleaseSignoutUser");
                try
                {
                    _CancellationToken?.Cancel();
                    ReleaseEvent?.WaitOne(millsec);
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "AbortReleaseSignoutUser");
                }
                Log.Write(LogLevels.Info, LogTypes.ProcessExit, 0, null, "AbortReleaseSignoutUser");
            }

            /// <summary>
            /// Forces a full cache clear after sign-in when the storage app supports uncaching and
            /// the drive is not volatile. Its token goes into the shared field so an abort can
            /// cancel the scan. The field is cleared afterwards only if it still holds this call's
            /// token. Returns 0.
            /// </summary>
            public int CacheFlushOnStart()
            {
                Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "CacheFlushOnStart");
                int ret = 0;

                if (Env.RemoteStorageApp.IsUncacheSupport && !Env.IsVolatile)
                {
                    CancellationTokenSource localToken = null;
                    try
                    {
                        localToken = new CancellationTokenSource();
                        _CancellationToken = localToken;

                        if (_CancellationToken != null && !_CancellationToken.IsCancellationRequested)
                        {
                            cacheLog = new RemoteStorageCacheLog(User.RemoteStorageAccount, User.PsgdUserDataDir, true);
                            fileScan = new RemoteStorageFileScan(cacheLog, true);
                            fileScan.ForceClearFlag = true;
                            fileScan.CancelToken = _CancellationToken?.Token;
                            Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"CacheClear Before, {User.RemoteStorageAccount}", "CacheFlushOnStart");
                            fileScan.Execute();
                            Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"CacheClear After, {User.RemoteStorageAccount}", "CacheFlushOnStart");
                        }

                        localToken?.Dispose();
                        if (_CancellationToken == localToken)
                        {
                            _CancellationToken = null;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "CacheFlushOnStart");
                        try
                        {
                            if (_CancellationToken == localToken)
                            {
                                _CancellationToken = null;
                            }
                        }
                        catch (Exception) { }
                    }
                }

                Log.Write(LogLevels.Info, LogTypes.ProcessExit, ret, null, "CacheFlushOnStart");

                return ret;
            }

            /// <summary>
            /// Runs the account's delayed deletion of the user folder on a pool thread started by
            /// SetProtect; errors are only logged, and 0 is returned.
            /// </summary>
            public int DelayDeleteUserFolder()
            {
                Log.Write(LogLevels.Info, LogTypes.ProcessStart, 0, null, "DelayDeleteUserFolder");
                int ret = 0;

                try
                {
                    User.RemoteStorageAccount.DelayDeleteUserFolder();
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "DelayDeleteUserFolder");

                }

                Log.Write(LogLevels.Info, LogTypes.ProcessExit, ret, null, "DelayDeleteUserFolder");

                return ret;
            }

            /// <summary>
            /// Stores the session data given by the protect request. The watcher and the cache
            /// timer start out null and are created only by SetProtect.
            /// </summary>
            public SigninUserInfo(int sessionId, IUserInfo user, List<DriveDevice> driveDevices, DriveBits protectDrives, bool policyEnabled, List<IRemoteStorageAccount> remoteStorageAccounts)
            {
                string msg = $"user.Name[{user.Name}] user.DomainName[{user.DomainName}]";
                if (user.RemoteStorageAccount != null && user.RemoteStorageAccount.UserFolder != null)
                {
                    msg += $" user.RemoteStorageAccount.DisplayName[{user.RemoteStorageAccount.DisplayName}] user.RemoteStorageAccount.UserEmail[{user.RemoteStorageAccount.UserEmail}] user.RemoteStorageAccount.UserFolder[{user.RemoteStorageAccount.UserFolder.ExpandPath}]";
                }
                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, msg, "SigninUserInfo");

                SessionId = sessionId;
                User = user;
                DriveDevices = driveDevices;
                ProtectDrives = protectDrives;
                PolicyEnabled = policyEnabled;
                RemoteStorageWatcher = null;
                OneDriveCacheAutoRemover = null;
                RemoteStorageAccounts = remoteStorageAccounts;

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "SigninUserInfo");
            }

            /// <summary>
            /// Applies protection in order: policy; driver rules, only if policy succeeded; backup
            /// prohibition; cache watcher and auto-remover in watch mode; automatic pinning. Each
            /// later step runs only while ret is 0. The cache flush and delayed folder deletion
            /// start on pool threads regardless of ret. A non-zero ret undoes everything through
            /// ResetProtect. Example: SetPolicy returns 1, so SetDriver and the watchers are
            /// skipped, ResetProtect runs and 1 is returned.
            /// </summary>
            public int SetProtect()
            {
                int ret = 0;
                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "SetProtect");

                if (Settings.SystemProtectPolicy)
                {
                    ret = SetPolicy();
                }

                if (Settings.SystemProtectDriver)
                {
                    if (ret == 0)
                    {
                        ret = SetDriver();
                    }
                }

                if (Settings.OneDriveBackupProhibit)
                {
                    Policy.System.ProhibitOneDriveBackup();
                }

                if (Settings.SystemCachedFilesWatch == CachedFilesWatch.Watch)
                {
                    //Support OneDrive Watch.
                    if (Settings.SystemProtectWatch)
                    {
                        if (ret == 0)
                        {
                            ret = StartRemoteStorageCacheWatcher();
                        }
                    }
                    //Support OneDrive AutoRemove.
                    if (Settings.SystemProtectAutoRemove && Env.RemoteStorageApp.IsUncacheSupport)
                    {
                        if (ret == 0)
                        {
                            ret = StartRemoteStorageCacheAutoRemover();
                        }
                    }
                }

                if (ret == 0 && Settings.SystemPinned == Pinned.Pinned && Settings.SystemAutoPinnedFile == AutoPinned.Auto)
                {
                    ret = StartAutoPinnedFile();
                }

                if (Settings.SystemCachedFileClearMode == CachedFileClearMode.AutoProcedure)
                {
                    Task.Run(() => {
                        CacheFlushOnStart();
                    });
                }

                if (Env.IsUsingEphemeralDrive)
                {
                    Task.Run(() => {
                        DelayDeleteUserFolder();
                    });
                }


                if (ret != 0)
                {
                    ResetProtect();
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "SetProtect");

                return ret;
            }

            /// <summary>
            /// Undoes SetProtect. Codes are added up, so a non-zero sum only says that something
            /// failed: policy 1 plus driver 99 gives 100. Once the sum is non-zero, the watcher and
            /// auto-remover stops are skipped, but automatic pinning is still stopped.
            /// </summary>
            public int ResetProtect()
            {
                int ret = 0;
                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "ResetProtect");

                if (Settings.SystemProtectPolicy) {
                    ret += ResetPolicy();
                }

                if (Settings.SystemProtectDriver) {
                    ret += ResetDriver();
                }

                if (Settings.SystemCachedFilesWatch == CachedFilesWatch.Watch)
                {
                    //Support OneDrive Watch.
                    if (Settings.SystemProtectWatch)
                    {
                        if (ret == 0)
                        {
                            ret += StopRemoteStorageCacheWatcher();
                        }
                    }

                    if (Settings.SystemProtectAutoRemove && Env.RemoteStorageApp.IsUncacheSupport)
                    {
                        if (ret == 0)
                        {
                            ret += StopRemoteStorageCacheAutoRemover();
                        }
                    }
                }

                // Same grouping as in DeactivateServiceProcessing: (pinned mode and automatic
                // pinning) or an existing pin timer.
                if (Settings.SystemPinned == Pinned.Pinned && Settings.SystemAutoPinnedFile == AutoPinned.Auto || AutoPinnedFileTimer != null)
                {
                    ret += StopAutoPinnedFile();
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "ResetProtect");

                return ret;
            }

            public bool CompareSessionId(int sessionId)
            {
                bool ret = false;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "CompareSessionId");

                if (SessionId == sessionId)
                {
                    ret = true;
                }
                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "CompareSessionId");

                return ret;
            }

            public int RemoteStorageCacheWatcherReloadWorkspaces()
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "RemoteStorageCacheWatcherReloadWorkspaces");

                try
                {
                    if (RemoteStorageWatcher != null)
                    {
                        ret = RemoteStorageWatcher.View.ReloadWorkspaces();
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "RemoteStorageCacheWatcherReloadWorkspaces");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "RemoteStorageCacheWatcherReloadWorkspaces");

                return ret;
            }

            /// <summary>
            /// Onetime when there is no remote storage account, no workspace or workspace id, or
            /// the id equals ONETIME ignoring case.
            /// </summary>
            private bool GetterIsOnetimeEnv()
            {
                bool ret = false;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "GetterIsOnetimeEnv");

                if (User.RemoteStorageAccount == null || User.Workspace == null || User.Workspace.Id == null || String.Compare(User.Workspace.Id, "ONETIME", true) == 0)
                {
                    ret = true;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, ret.ToString(), "GetterIsOnetimeEnv");

                return ret;
            }

            private int StartRemoteStorageCacheWatcher()
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "StartRemoteStorageCacheWatcher");

                try
                {
                    // Onetime environments get no cache watcher, so RemoteStorageWatcher stays
                    // null and the auto-remover finds no targets.
                    if (!IsOnetimeEnv)
                    {
                        RemoteStorageWatcher = new RemoteStorageWatcher(User);
                        RemoteStorageWatcher.Start();
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "StartRemoteStorageCacheWatcher");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "StartRemoteStorageCacheWatcher");

                return ret;
            }

            public int StopRemoteStorageCacheWatcher()
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "StopRemoteStorageCacheWatcher");

                try
                {
                    if (RemoteStorageWatcher != null)
                    {
                        RemoteStorageWatcher.Stop();
                        RemoteStorageWatcher = null;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "StopRemoteStorageCacheWatcher");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "StopRemoteStorageCacheWatcher");

                return ret;
            }

            private int StartAutoPinnedFile()
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "StartAutoPinnedFile");

                try
                {
                    // Created only for a real workspace with a positive interval. The interval is
                    // in seconds, so 600 becomes 600,000 ms, and the timer repeats because
                    // AutoReset keeps its default of true.
                    if (!IsOnetimeEnv && Settings.SystemAutoPinExecuteInterval > 0)
                    {
                        AutoPinnedFileTimer = new System.Timers.Timer();
                        AutoPinnedFileTimer.Elapsed += AutoPinnedFileTimer_Elapsed;
                        AutoPinnedFileTimer.Interval = Settings.SystemAutoPinExecuteInterval * 1000;  //Second -> milliSecond
                        AutoPinnedFileTimer.Start();
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "StartAutoPinnedFile");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "StartAutoPinnedFile");

                return ret;
            }

            /// <summary>
            /// Pins matching files in the configured workspace folders. Each AutoPinFolderPathList
            /// entry is a folder path relative to &lt;user folder&gt;\&lt;workspace
            /// root&gt;\&lt;workspace folder&gt;, with a flag for including subfolders, and every
            /// AutoPinFileList pattern is searched there. Folders that do not exist are skipped. A
            /// failing folder or file is logged without stopping the rest. Both lists must be
            /// non-empty.
            /// </summary>
            private void AutoPinnedFileTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "AutoPinnedFileTimer_Elapsed");

                try
                {
                    if (Settings.AutoPinFolderPathList?.Any() == true && Settings.AutoPinFileList?.Any() == true)
                    {
                        List<string> files = new List<string>();
                        foreach (var data in Settings.AutoPinFolderPathList)
                        {
                            try
                            {
                                var folderpath = data.Key;
                                var targetDirPath = Path.Combine(User.RemoteStorageAccount.UserFolder.ExpandPathWithoutBackslash, Env.WORKSPACE_ROOT_FOLDERNAME, User.Workspace.FolderName, folderpath);
                                if (!Directory.Exists(targetDirPath))
                                {
                                    continue;
                                }

                                var readSubdirectory = data.Value;
                                var option = SearchOption.TopDirectoryOnly;
                                if (readSubdirectory)
                                {
                                    option = SearchOption.AllDirectories;
                                }
                                foreach (string pattern in Settings.AutoPinFileList)
                                {
                                    files.AddRange(Directory.GetFiles(targetDirPath, pattern, option));
                                }

                            }
                            catch (Exception eX1)
                            {
                                Log.WriteException(eX1.HResult, eX1, "AutoPinnedFileTimer_Elapsed");
                            }
                        }

                        // Distinct removes files matched by more than one pattern, such as *.docx
                        // and report*.*, so each file is handled once.
                        foreach (string file in files.Distinct())
                        {
                            try
                            {
                                Win32API.FileAttributes attrs = Win32API.GetFileAttributes(file);
                                // Files that are already pinned are left alone. For the others the
                                // unpinned flag is removed before the pinned flag is set, so the
                                // two are never set together.
                                if ((attrs & Win32API.FileAttributes.PINNED) == 0)
                                {
                                    attrs = attrs & ~Win32API.FileAttributes.UNPINNED;
                                    attrs = attrs | Win32API.FileAttributes.PINNED;
                                    Win32API.SetFileAttributes(file, attrs);
                                }
                            }
                            catch (Exception eX1)
                            {
                                Log.WriteException(eX1.HResult, eX1, "AutoPinnedFileTimer_Elapsed");
                            }
                        }
                    }
                }
                catch (Exception eX)
                {
                    Log.WriteException(eX.HResult, eX, "AutoPinnedFileTimer_Elapsed");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "AutoPinnedFileTimer_Elapsed");
            }


            public int StopAutoPinnedFile()
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "StopAutoPinnedFile");

                try
                {
                    if (AutoPinnedFileTimer != null)
                    {
                        AutoPinnedFileTimer.Stop();
                        AutoPinnedFileTimer = null;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "StopAutoPinnedFile");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "StopAutoPinnedFile");

                return ret;
            }

            private int StartRemoteStorageCacheAutoRemover()
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "StartRemoteStorageCacheAutoRemover");

                try
                {
                    // Created only for a real workspace with a positive timespan in seconds.
                    if (!IsOnetimeEnv && Settings.SystemOneDriveCacheAutoRemoveTimespan > 0)
                    {
                        OneDriveCacheAutoRemover = new System.Timers.Timer();
                        OneDriveCacheAutoRemover.Elapsed += OneDriveCacheAutoRemover_Elapsed;
                        OneDriveCacheAutoRemover.Interval = Settings.SystemOneDriveCacheAutoRemoveTimespan * 1000;  //Second -> milliSecond
                        OneDriveCacheAutoRemover.Start();
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "StartRemoteStorageCacheAutoRemover");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "StartRemoteStorageCacheAutoRemover");

                return ret;
            }

            /// <summary>
            /// The timer is stopped during the sweep and started again afterwards, so sweeps do not
            /// overlap. Targets come from the cache watcher; without a watcher there are none. A
            /// file is uncached unless pinned mode is on and the file carries the pinned flag. An
            /// error stops only the remaining targets of this sweep.
            /// </summary>
            private void OneDriveCacheAutoRemover_Elapsed(object sender, ElapsedEventArgs e)
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "OneDriveCacheAutoRemover_Elapsed");

                try
                {
                    OneDriveCacheAutoRemover.Stop();

                    var targets = RemoteStorageWatcher?.View.EnumAutoRemoveTargets();
                    if (targets != null)
                    {
                        try
                        {
                            foreach (RemoteStorageCacheViewInfo target in targets)
                            {
                                Win32API.FileAttributes attrs = Win32API.GetFileAttributes(target.FilePath);
                                // Example: with pinned mode on and PINNED set, the file is kept;
                                // with pinned mode off, it is uncached even if pinned.
                                if (Settings.SystemPinned != Pinned.Pinned || (attrs & Win32API.FileAttributes.PINNED) == 0)
                                {
                                    target.RequestUncache();
                                }
                            }
                        }
                        catch (Exception e1)
                        {
                            Log.WriteException(e1.HResult, e1, "OneDriveCacheAutoRemover_Elapsed");
                        }
                    }

                    OneDriveCacheAutoRemover.Start();
                }
                catch (Exception e2)
                {
                    Log.WriteException(e2.HResult, e2, "OneDriveCacheAutoRemover_Elapsed");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "OneDriveCacheAutoRemover_Elapsed");
            }

            public int StopRemoteStorageCacheAutoRemover()
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "StopRemoteStorageCacheAutoRemover");

                try
                {
                    if (OneDriveCacheAutoRemover != null)
                    {
                        OneDriveCacheAutoRemover.Stop();
                        OneDriveCacheAutoRemover = null;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "StopRemoteStorageCacheAutoRemover");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "StopRemoteStorageCacheAutoRemover");

                return ret;
            }

            /// <summary>
            /// Both branches hide fast user switching, optionally hide the terminal, and set the 3D
            /// Objects folder from settings. A real workspace applies the remote storage policy; a
            /// onetime environment instead clears the files-on-demand value and resets that policy.
            /// Any exception undoes all of it through ResetPolicy and returns 1.
            /// </summary>
            private int SetPolicy()
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "SetPolicy");

                try
                {
                    if (!IsOnetimeEnv)
                    {
                        Policy.System.HideFastUserSwitching = 1;
                        if (Settings.WindowsTerminalHide)
                        {
                            Policy.System.HideWindowsTerminal();
                        }
                        Policy.RemoteStoragePolicy.SetPolicy();
                        if (Settings.System3DObjectsShellFolderEnabled)
                        {
                            Policy.System._3DObjectsShellFolderEnabled = true;
                        }
                        else
                        {
                            Policy.System._3DObjectsShellFolderEnabled = false;
                        }
                    }
                    else
                    {
                        Policy.System.HideFastUserSwitching = 1;
                        if (Settings.WindowsTerminalHide)
                        {
                            Policy.System.HideWindowsTerminal();
                        }
                        Policy.RemoteStoragePolicy.FilesOnDemandEnabled = null;
                        Policy.RemoteStoragePolicy.ResetPolicy();
                        if (Settings.System3DObjectsShellFolderEnabled)
                        {
                            Policy.System._3DObjectsShellFolderEnabled = true;
                        }
                        else
                        {
                            Policy.System._3DObjectsShellFolderEnabled = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetPolicy");
                    ret = 1;
                }

                if (ret != 0)
                {
                    ResetPolicy();
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "SetPolicy");

                return ret;
            }

            /// <summary>
            /// Static so it can run without a signed-in user. It clears the values that SetPolicy
            /// and SetProtect set, and permits backup and the terminal again.
            /// </summary>
            public static int ResetPolicy()
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "ResetPolicy");

                try
                {
                    Policy.System.HideFastUserSwitching = null;
                    Policy.RemoteStoragePolicy.FilesOnDemandEnabled = null;
                    Policy.RemoteStoragePolicy.ResetPolicy();
                    Policy.System.PermitOneDriveBackup();
                    Policy.System.ShowWindowsTerminal();
  
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "ResetPolicy");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "ResetPolicy");

                return ret;
            }

            /// <summary>
            /// Builds this user's filter rules in one transaction under FWPFUtil.Lockfwpfctrl. It
            /// adds redirects for migrated shell folders and remote storage accounts, write permits
            /// for destinations, user folders, recycle bins and writable folders, read-only rules
            /// for every collected drive, and the target SID. The transaction is committed only if
            /// every step returned 0, otherwise aborted. The session is always closed, and a
            /// failure also runs ResetDriver. Codes 2 to 11 name the failing step, 98 a failure
            /// outside them, 99 a missing lock object.
            /// </summary>
            private int SetDriver()
            {
                int ret = 0;
                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "SetDriver");

                int txId = 0;
                if (Env.IsUsingEphemeralDrive) { CurrentDriveLetter = EphemeralDrive.DriveLetter; Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "driveletter:" + CurrentDriveLetter, "SetDriver"); }

                // Without the shared lock object nothing is attempted and 99 is returned, without
                // calling ResetDriver.
                if (FWPFUtil.Lockfwpfctrl == null) { return 99; }

                lock(FWPFUtil.Lockfwpfctrl)
                {
                    FWPFControl fwpfc = null;

                    try
                    {
                        //--- Create FWPF tranzaction.
                        SELNELIXFramework.Interface.IDatalessCtrl dataless = null;
                        (fwpfc, dataless, txId) = FWPFUtil.GetDatalessTransatcion(FwpfAppId);

                        if (ret == 0)
                        {
                            var redirectSettingDataList = new List<SELNELIXFramework.Interface.RedirectSettingData>();
                            try
                            {
                                //--- user profile redirect
                                DriveBits allDrives = ProtectDrives;
                                // allDrives starts from the drives given with the request and
                                // gains the drive of each redirect's source and destination; it
                                // replaces ProtectDrives only if every redirect was built.
                                if (!IsOnetimeEnv)
                                {
                                    foreach (var userShellFolder in User.MigrateUserShellFolders)
                                    {
                                        string sourcePath = userShellFolder.Value.From.ExpandPathWithoutBackslash;
                                        string destinationPath = userShellFolder.Value.To.ExpandPathWithoutBackslash;

                                        //for garbage folder path
                                        DriveBits sourceFolderDrives = Utility.ConvertCharToDriveBits(sourcePath[0]);
                                        DriveBits destinationFolderDrives = Utility.ConvertCharToDriveBits(destinationPath[0]);
                                        allDrives |= sourceFolderDrives;
                                        allDrives |= destinationFolderDrives;

                                        if (sourcePath != null && destinationPath != null && sourcePath.Length > 0 && destinationPath.Length > 0)
                                        {
                                            var redirect = new SELNELIXFramework.Interface.RedirectSettingData(sourcePath, destinationPath, 0, RedirectPriority);

                                            redirectSettingDataList.Add(redirect);

                                            //Set garbage folder, drivesets
                                            SetPermitToFWPF(destinationPath, dataless);
                                            driveSets.Add(GetReadOnlyDrive(destinationPath));

                                            Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "SetUserProfileRedirect: " + sourcePath + "," + destinationPath, "SetDriver");
                                        }
                                        else
                                        {
                                            ret = 2;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (var userShellFolder in User.MigrateUserShellFolders)
                                    {
                                        string sourcePath = userShellFolder.Value.From.ExpandPathWithoutBackslash;
                                        // Onetime environments redirect to the onetime folder
                                        // stored under the same key. A key absent from
                                        // OnetimeUserShellFolders throws, and the catch sets ret
                                        // 4.
                                        string destinationPath = User.OnetimeUserShellFolders[userShellFolder.Key].ExpandPathWithoutBackslash;

                                        DriveBits sourceFolderDrives = Utility.ConvertCharToDriveBits(sourcePath[0]);
                                        DriveBits destinationFolderDrives = Utility.ConvertCharToDriveBits(destinationPath[0]);
                                        allDrives |= sourceFolderDrives;
                                        allDrives |= destinationFolderDrives;

                                        if (sourcePath != null && destinationPath != null && sourcePath.Length > 0 && destinationPath.Length > 0)
                                        {
                                            var redirect = new SELNELIXFramework.Interface.RedirectSettingData(sourcePath, destinationPath, 0, RedirectPriority);
                                            redirectSettingDataList.Add(redirect);

                                            //Set garbage folder, drivesets
                                            SetPermitToFWPF(destinationPath, dataless);
                                            driveSets.Add(GetReadOnlyDrive(destinationPath));


                                            Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "SetUserProfileRedirect: " + sourcePath + "," + destinationPath, "SetDriver");
                                        }
                                        else
                                        {
                                            ret = 3;
                                            break;
                                        }
                                    }
                                }

                                // Remote redirect
                                if (RemoteStorageAccounts != null && RemoteStorageAccounts.Count > 0)
                                {
                                    foreach (IRemoteStorageAccount account in RemoteStorageAccounts)
                                    {
                                        // Account redirects only add redirect rules and drive
                                        // bits; they add no permits or read-only drives here.
                                        var redirects = account.GetRedirectPath();
                                        if (redirects != null)
                                        {
                                            foreach (var redirectPath in redirects)
                                            {
                                                string sourcePath = redirectPath.From.ExpandPathWithoutBackslash;
                                                string destinationPath = redirectPath.To.ExpandPathWithoutBackslash;

                                                DriveBits sourceFolderDrives = Utility.ConvertCharToDriveBits(sourcePath[0]);
                                                DriveBits destinationFolderDrives = Utility.ConvertCharToDriveBits(destinationPath[0]);
                                                allDrives |= sourceFolderDrives;
                                                allDrives |= destinationFolderDrives;

                                                if (sourcePath != null && destinationPath != null && sourcePath.Length > 0 && destinationPath.Length > 0)
                                                {
                                                    var redirect = new SELNELIXFramework.Interface.RedirectSettingData(sourcePath, destinationPath, 0, RedirectPriority);
                                                    redirectSettingDataList.Add(redirect);

                                                    Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "SetUserProfileRedirect: " + sourcePath + "," + destinationPath, "SetDriver");
                                                }
                                                else
                                                {
                                                    ret = 9;
                                                    // break leaves only the current account's loop, so
                                                    // later accounts are still processed, but ret 9
                                                    // prevents the redirect list from being applied.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                if (ret == 0)
                                {
                                    ProtectDrives = allDrives;
                                    // All redirects are sent in one call, and only after every one
                                    // of them was built.
                                    dataless.SetUserProfileRedirect(redirectSettingDataList, RedirectPriority);
                                }
                            }
                            catch (Exception E)
                            {
                                Log.WriteException(E.HResult, E, "SetDriver");
                                ret = 4;
                            }
                        }

                        if (ret == 0)
                        {
                            // All four rule steps run even after one fails, and each failure
                            // overwrites ret, so the last failing step's code wins: a failed
                            // user-folder permit (5) followed by a failed writable-folder permit
                            // (7) ends as 7. The read-only step comes last because it uses the
                            // drives gathered by the earlier steps.
                            try
                            {
                                // Call SetPermitPathForUserFolder
                                if (SetPermitPathForUserFolder(dataless) != 0)
                                {
                                    ret = 5;
                                }

                                // Call SetPermitPathForGomibakoFolder
                                if (SetPermitPathForGomibakoFolder(dataless) != 0)
                                {
                                    ret = 6;
                                }

                                // Call SetPermitPathForWritableDirList
                                if (SetPermitPathForWritableDirList(dataless) != 0)
                                {
                                    ret = 7;
                                }

                                // Call SetReadOnlyPathForDriveLetter
                                if (SetReadOnlyPathForDriveLetter(dataless, true) != 0)
                                {
                                    ret = 8;
                                }
                            }
                            catch (Exception E)
                            {
                                Log.WriteException(E.HResult, E, "SetDriver");
                                ret = 9;
                            }
                        }

                        // The SID tells the driver which user the rules apply to; ResetDriver
                        // clears it again.
                        if (ret == 0)
                        {
                            // Call SetSid
                            try
                            {
                                // Set Sid
                                dataless.SetTargetUserSid(User.Sid);
                            }
                            catch (Exception E)
                            {
                                Log.WriteException(E.HResult, E, "SetDriver");
                                ret = 10;
                            }
                        }

                        try
                        {
                            // Commit or abort is decided by ret alone, so any earlier failure
                            // discards every rule added in this transaction.
                            if (ret == 0)
                            {
                                // Commit
                                dataless.TransactionCommit(txId);
                            }
                            else
                            {
                                // Rollback
                                dataless.TransactionAbort(txId);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, "SetDriver");
                            ret = 11;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "SetDriver");
                        ret = 98;
                    }

                    // Close FWPF session.
                    try
                    {
                        // The session is closed whether the transaction was committed, aborted or
                        // never created.
                        fwpfc?.Close();
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "SetDriver");
                    }
                }

                if (ret != 0)
                {
                    ResetDriver();
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "SetDriver");

                return ret;
            }

            /// <summary>
            /// Permits every path each remote storage account reports, or the single account's
            /// paths when no account list was given. A path that begins with a drive device's
            /// DeviceId has that prefix replaced by "&lt;Drive&gt;:\", which turns a device path
            /// into a drive path. Each path's root drive is added to driveSets. Returns 1 on any
            /// exception.
            /// </summary>
            private int SetPermitPathForUserFolder(SELNELIXFramework.Interface.IDatalessCtrl datalessCtrl)
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "SetPermitPathForUserFolder");

                try
                {
                    if (RemoteStorageAccounts != null && RemoteStorageAccounts.Count > 0)
                    {
                        foreach (var account in RemoteStorageAccounts)
                        {
                            var remoteStoragePaths = account.GetPermitPath();
                            foreach (string remotePath in remoteStoragePaths)
                            {
                                var path = remotePath;
                                var device = DriveDevices.FirstOrDefault(item => (!string.IsNullOrEmpty(item.DeviceId) && path.StartsWith(item.DeviceId)));
                                if (device != null)
                                {
                                    path = path.Replace(device.DeviceId, string.Format(@"{0}:\", device.Drive));
                                }

                                if (!String.IsNullOrEmpty(path))
                                {
                                    SetPermitToFWPF(path, datalessCtrl);
                                    driveSets.Add(GetReadOnlyDrive(path));
                                }
                            }
                        }
                    }
                    // Without workspace or remoteStorageAccounts.
                    else if (User != null && User.RemoteStorageAccount != null && User.RemoteStorageAccount.UserFolder != null)
                    {
                        // Fallback when the request carried no account list but the user has one
                        // account with a user folder.
                        var remoteStoragePaths = User.RemoteStorageAccount.GetPermitPath();
                        foreach (string remotePath in remoteStoragePaths)
                        {
                            var path = remotePath;
                            var device = DriveDevices.FirstOrDefault(item => (!string.IsNullOrEmpty(item.DeviceId) && path.StartsWith(item.DeviceId)));
                            if (device != null)
                            {
                                path = path.Replace(device.DeviceId, string.Format(@"{0}:\", device.Drive));
                            }

                            if (!String.IsNullOrEmpty(path))
                            {
                                SetPermitToFWPF(path, datalessCtrl);
                                driveSets.Add(GetReadOnlyDrive(path));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetPermitPathForUserFolder");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "SetPermitPathForUserFolder");

                return ret;
            }

            /// <summary>
            /// Permits the recycle bin on every protected drive. Each DriveBits value set in
            /// ProtectDrives contributes the first character of its name, so C and D give
            /// C:\$Recycle.Bin and D:\$Recycle.Bin.
            /// </summary>
            private int SetPermitPathForGomibakoFolder(SELNELIXFramework.Interface.IDatalessCtrl datalessCtrl)
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "SetPermitPathForGomibakoFolder");

                try
                {
                    // No protected drives means no recycle bin permits.
                    if (0 != ProtectDrives)
                    {
                        foreach (DriveBits drive in Enum.GetValues(typeof(DriveBits)))
                        {
                            if (0 != (ProtectDrives & drive))
                            {
                                String driveName = Enum.GetName(typeof(DriveBits), drive);
                                if (null != driveName)
                                {
                                    String path = driveName[0].ToString() + @":\$Recycle.Bin";
                                    if (null != path && 0 < path.Length)
                                    {
                                        SetPermitToFWPF(path, datalessCtrl);
                                        driveSets.Add(GetReadOnlyDrive(path));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetPermitPathForGomibakoFolder");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "SetPermitPathForGomibakoFolder");

                return ret;
            }

            /// <summary>
            /// Permits each configured writable folder and collects its root drive; empty entries
            /// are skipped.
            /// </summary>
            private int SetPermitPathForWritableDirList(SELNELIXFramework.Interface.IDatalessCtrl datalessCtrl)
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "SetPermitPathForWritableDirList");

                try
                {
                    if (Settings.WritableDirList != null && Settings.WritableDirList.Count > 0)
                    {
                        foreach (XDir writableDir in Settings.WritableDirList)
                        {
                            String writablePath = (String)writableDir;
                            if (null != writablePath && 0 < writablePath.Length)
                            {
                                SetPermitToFWPF(writablePath, datalessCtrl);
                                driveSets.Add(GetReadOnlyDrive(writablePath));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetPermitPathForWritableDirList");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "SetPermitPathForWritableDirList");

                return ret;
            }

            /// <summary>
            /// Removes duplicate drives and sets each one read-only at ReadOnlyPriority. With
            /// isReadOnly false the ephemeral drive would be permitted instead; SetDriver passes
            /// true. The shared DriveChange watcher is then created once and started, so removed
            /// volumes lose their rules.
            /// </summary>
            private int SetReadOnlyPathForDriveLetter(SELNELIXFramework.Interface.IDatalessCtrl datalessCtrl, bool isReadOnly)
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "SetReadOnlyPathForDriveLetter");

                try
                {
                    // Duplicates come from several permitted paths on the same drive, such as C:
                    // from both a documents and a desktop folder.
                    driveSets = driveSets.Distinct().ToList();

                    foreach (var driveName in driveSets)
                    {
                        if (!String.IsNullOrEmpty(driveName))
                        {
                            if (Env.IsUsingEphemeralDrive && CurrentDriveLetter.CompareTo(driveName) == 0 && !isReadOnly)
                            {
                                //In case of read-write, there is a possibility that passing through the filter will be possible. 
                                SetPermitToFWPF(driveName, datalessCtrl);
                            }
                            else
                            {
                                datalessCtrl.SetReadOnlyPath(driveName, ReadOnlyPriority);
                            }
                            Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "ReadOnlyPath: " + driveName, "SetReadOnlyPathForDriveLetter");
                        }
                    }

                    if (driveChange == null)
                    {
                        driveChange = new DriveChange(driveSets);
                    }

                    driveChange.StartWorker(FWPFUtil.Lockfwpfctrl);
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetReadOnlyPathForDriveLetter");
                    ret = 1;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "SetReadOnlyPathForDriveLetter");

                return ret;
            }

            /// <summary>
            /// Adds two write permits for a folder: "&lt;path&gt;" for the folder itself and
            /// "path\" for everything below it. Example: C:\Work\ becomes &lt;C:\Work&gt; and
            /// C:\Work\. An empty path or a null control adds nothing, and failures are only
            /// logged, so callers cannot see them.
            /// </summary>
            private void SetPermitToFWPF(string permitPath, SELNELIXFramework.Interface.IDatalessCtrl datalessCtrl)
            {
                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "SetPermitToFWPF");
                try
                {
                    if (!String.IsNullOrEmpty(permitPath) && null != datalessCtrl)
                    {
                        var parentPath = permitPath.TrimEnd('\\');
                        var parentFilter = "<" + parentPath + ">";
                        var childFilter = parentPath + @"\";
                        datalessCtrl.SetPermitPath(parentFilter, PermitWritePriority);  // User's folder only.
                        Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "Set Permit path for parent path: " + parentFilter, "SetPermitToFWPF");

                        datalessCtrl.SetPermitPath(childFilter, PermitWritePriority);   //include child path.
                        Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "Set Permit path for child path: " + childFilter, "SetPermitToFWPF");
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetPermitToFWPF");
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "SetPermitToFWPF");
            }

            /// <summary>
            /// Returns the root of a path without backslashes: C:\Work\a gives C:\, then C:. A UNC
            /// root such as \\server\share has no trailing backslash and is returned unchanged. A
            /// relative path gives an empty string, which the read-only step skips, and an invalid
            /// path gives null.
            /// </summary>
            private static String GetReadOnlyDrive(String FullPath)
            {
                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "GetReadOnlyDrive");
                String driveSet;

                try
                {
                    driveSet = Path.GetPathRoot(FullPath);
                    if (driveSet.EndsWith("\\"))
                    {
                        driveSet = driveSet.Replace("\\", "");
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "GetReadOnlyDrive");
                    driveSet = null;
                }
                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, driveSet, "GetReadOnlyDrive");
                return driveSet;
            }

            /// <summary>
            /// Static so deactivation can clear rules without a user. Under the shared lock it
            /// clears the target SID in a new transaction and commits. Only after the commit are
            /// driveSets emptied and the DriveChange worker asked to stop; a failure aborts the
            /// transaction. 99 means the transaction could not be opened. Without the lock object
            /// nothing happens and 0 is returned.
            /// </summary>
            public static int ResetDriver()
            {
                int ret = 0;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "ResetDriver");

                int txId = 0;
                if (FWPFUtil.Lockfwpfctrl != null)
                {
                    lock (FWPFUtil.Lockfwpfctrl)
                    {
                        FWPFControl fwpfc = null;

                        try
                        {
                            //--- Create FWPF tranzaction.
                            SELNELIXFramework.Interface.IDatalessCtrl dataless = null;
                            (fwpfc, dataless, txId) = FWPFUtil.GetDatalessTransatcion(FwpfAppId);

                            try
                            {
                                // Call Reset.
                                dataless.ClearTargetUserSid();

                                // Commit
                                dataless.TransactionCommit(txId);
                                driveSets.Clear();
                                if (driveChange != null)
                                {
                                    driveChange.StopWorkder();
                                }
                            }
                            catch (Exception e)
                            {
                                Log.WriteException(e.HResult, e, "ResetDriver");
                                if (dataless != null)
                                {
                                    dataless.TransactionAbort(txId);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, "ResetDriver");
                            ret = 99;
                        }

                        // Close FWPF session.
                        try
                        {
                            fwpfc?.Close();
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, "ResetDriver");
                        }
                    }
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "ResetDriver");

                return ret;
            }

            /// <summary>
            /// Turns a drive path into a device path using the first DriveDevice for its drive.
            /// With a device path of \Device\V1, C:\Data\ becomes \Device\V1\Data, and C: alone
            /// becomes the device path with trailing backslashes trimmed. An unknown letter, or a
            /// drive not in the list, yields null.
            /// </summary>
            private string ConvertDosPathToNtDevicePath(string dosPath, List<DriveDevice> list)
            {
                int ret = 0;
                string ntpath = null;

                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, "dosPath[" + dosPath + "]", "ConvertDosPathToNtDevicePath");

                try
                {
                    DriveBits driveBit = Utility.ConvertCharToDriveBits(dosPath[0]);
                    if (DriveBits.None == driveBit)
                    {
                        ret = 1;
                    }
                    if (ret == 0)
                    {
                        var drives = list.Where(l => l.Drive == driveBit);
                        if (drives != null)
                        {
                            string devicePath = drives.First().Device;
                            if (dosPath.Length <= 2)
                            {
                                ntpath = devicePath.TrimEnd('\\');
                            }
                            else
                            {
                                ntpath = devicePath + dosPath.Substring(2).TrimEnd('\\');
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "ConvertDosPathToNtDevicePath");
                    ret = 2;
                    ntpath = null;
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "ConvertDosPathToNtDevicePath");

                return ntpath;
            }
        }

        /// <summary>
        /// Watches for removed volumes and drops their read-only rule. StartWorker runs a
        /// background worker that subscribes to a WMI query for Win32_VolumeChangeEvent with
        /// EventType 3, volume removal. Each event opens a transaction under the lock passed in,
        /// deletes the rule for a matching drive and commits.
        /// </summary>
        private class DriveChange
        {
            private BackgroundWorker DriveChangeDetector;
            private List<string> DriveSets { get; set; }

            private object LockObj;
            public DriveChange(List<string> driveSets)
            {
                DriveSets = driveSets;
            }

            /// <summary>
            /// The lock object is replaced on every start; the worker is created once and started
            /// again each time.
            /// </summary>
            public void StartWorker(object lockObj)
            {
                LockObj = lockObj;
                if (DriveChangeDetector == null)
                {
                    DriveChangeDetector = new BackgroundWorker();
                    DriveChangeDetector.DoWork += new DoWorkEventHandler(DriveChangeDetector_DoWork);
                    DriveChangeDetector.WorkerReportsProgress = true;
                    DriveChangeDetector.WorkerSupportsCancellation = true;
                }
                DriveChangeDetector.RunWorkerAsync();
            }

            public void StopWorkder()
            {
                DriveChangeDetector.CancelAsync();
            }

            /// <summary>
            /// Runs on a WMI callback thread. DriveName, for example E:, is matched exactly against
            /// the tracked list. The break after Remove is required, because changing a list during
            /// foreach would throw on the next iteration. The transaction is committed even if no
            /// drive matched.
            /// </summary>
            private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
            {
                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "DeviceRemovedEvent");

                int txId = 0;
                if (LockObj != null)
                {
                    lock (LockObj)
                    {
                        FWPFControl fwpfc = null;
                        try
                        {
                            //--- Create FWPF tranzaction.
                            SELNELIXFramework.Interface.IDatalessCtrl dataless = null;
                            (fwpfc, dataless, txId) = FWPFUtil.GetDatalessTransatcion(SigninUserInfo.FwpfAppId);

                            try
                            {
                                var driveLetter = e.NewEvent.Properties["DriveName"].Value.ToString();

                                foreach (var letter in DriveSets)
                                {
                                    if (letter.CompareTo(driveLetter) == 0)
                                    {
                                        dataless.DeleteFileAccess(letter);
                                        DriveSets.Remove(letter);
                                        break;
                                    }
                                }

                                dataless.TransactionCommit(txId);
                            }
                            catch (Exception ex)
                            {
                                Log.WriteException(ex.HResult, ex, "DeviceRemovedEvent");
                                if (dataless != null)
                                {
                                    dataless.TransactionAbort(txId);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex, "DeviceRemovedEvent");
                        }

                        try
                        {
                            fwpfc?.Close();
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex, "DeviceRemovedEvent");
                        }

                    }
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "DeviceRemovedEvent");
            }

            public void DriveChangeDetector_DoWork(object sender, DoWorkEventArgs e)
            {
                Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "DriveChangeDetector_DoWork");

                try
                {
                    // The watcher is a local variable; the worker ends right after Start, and
                    // removal events are delivered to DeviceRemovedEvent.
                    ManagementEventWatcher watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 3"));
                    watcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
                    watcher.Start();
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "DriveChangeDetector_DoWork");
                }

                Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "DriveChangeDetector_DoWork");

            }
        }
        #endregion
        #region OuterCommunication

        /// <summary>
        /// Enables the restore and backup privileges on this process's token, with one
        /// AdjustTokenPrivileges call each, as RegLoadKey requires. gotPrivileges is set once these
        /// calls return without an exception.
        /// </summary>
        private static void GetPrivileges()
        {
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "GetPrivileges");

            try
            {
                int tokenHandle = 0;
                TOKEN_PRIVILEGES restorePrivileges = new TOKEN_PRIVILEGES();
                TOKEN_PRIVILEGES backupPrivileges = new TOKEN_PRIVILEGES();
                LUID restoreLuid = new LUID();
                LUID backupLuid = new LUID();

                LookupPrivilegeValue(null, SE_RESTORE_NAME, ref restoreLuid);
                restorePrivileges.PrivilegeCount = 1;
                restorePrivileges.Attributes = SE_PRIVILEGE_ENABLED;
                restorePrivileges.Luid = restoreLuid;

                LookupPrivilegeValue(null, SE_BACKUP_NAME, ref backupLuid);
                backupPrivileges.PrivilegeCount = 1;
                backupPrivileges.Attributes = SE_PRIVILEGE_ENABLED;
                backupPrivileges.Luid = backupLuid;

                OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref tokenHandle);
                AdjustTokenPrivileges(tokenHandle, 0, ref restorePrivileges, 1024, 0, 0);
                AdjustTokenPrivileges(tokenHandle, 0, ref backupPrivileges, 1024, 0, 0);

                gotPrivileges = true;
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "GetPrivileges");
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "GetPrivileges");
        }

        /// <summary>
        /// Mounts C:\Users\&lt;username&gt;\NTUSER.DAT under HKEY_USERS\&lt;keyName&gt;. Callers
        /// pass the user's SID, so the hive appears where a signed-in user's hive would. Returns
        /// true only when RegLoadKey returns 0; a file that does not exist, or any other failure,
        /// gives false.
        /// </summary>
        public bool LoadRegistryHive(string username, string keyName)
        {
            bool ret = false;
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "LoadRegistryHive");

            try
            {
                var ntUserPath = @"C:\Users\" + username + @"\NTUSER.DAT";

                if (new FileInfo(ntUserPath).Exists)
                {
                    if (!gotPrivileges)
                    {
                        GetPrivileges();
                    }
                    if (RegLoadKey(HKEY_USERSs, keyName, ntUserPath) == 0)
                    {
                        ret = true;
                    }
                    else
                    {
                        ret = false;
                    }
                }
                else
                {
                    ret = false;
                    Log.Write(LogLevels.Info, LogTypes.Error, 0, "File " + ntUserPath + " is not exist", "LoadRegistryHive");
                }
            }
            catch (Exception e)
            {
                ret = false;
                Log.WriteException(e.HResult, e, "LoadRegistryHive");
            }
            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, $"isLoadRegistryHive = {ret}", "LoadRegistryHive");

            return ret;
        }

        /// <summary>
        /// With the ephemeral drive in use, passes processName to the process-control filter's
        /// SetNoStartProcess in a transaction under the shared lock and commits. Any exception
        /// aborts without logging. The result is 0, or 99 when the lock object is missing. Without
        /// the ephemeral drive nothing is done.
        /// </summary>
        public int SetNoStartProcess()
        {
            int ret = 0;

            string processName = "OneDrive";

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "SetNoStartProcess");
            int txId = 0;

            if (Env.IsUsingEphemeralDrive)
            {
                if (FWPFUtil.Lockfwpfctrl == null) { return 99; }

                lock (FWPFUtil.Lockfwpfctrl)
                {
                    FWPFControl fwpfc = null;
                    SELNELIXFramework.Interface.IProcessCtrl processCtrl = null;
                    try
                    {
                        //--- Create FWPF tranzaction.
                        (fwpfc, processCtrl, txId) = FWPFUtil.GetProcessTransatcion(FwpfAppId_ProcCtrl);

                        if (ret == 0)
                        {
                            //--- execute SetNoStartProcess
                            processCtrl.SetNoStartProcess(processName);
                        }

                        if (ret == 0)
                        {
                            // Commit
                            processCtrl.TransactionCommit(txId);
                        }
                    }
                    catch
                    {
                        processCtrl?.TransactionAbort(txId);
                    }

                    // Close FWPF session.
                    try
                    {
                        fwpfc?.Close();
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "SetNoStartProcess");
                    }
                }
            }
            else
            {
                Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "UnnecessarySetNoStartProcess", "SetNoStartProcess");
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "SetNoStartProcess");
            return ret;

        }

        /// <summary>
        /// Counterpart of SetNoStartProcess for the same process name. A failing delete call is
        /// logged, sets 99 and skips the commit.
        /// </summary>
        public int DeleteNoStartProcess()
        {
            int ret = 0;
            string processName = "OneDrive";
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "DeleteNoStartProcess");
            int txId = 0;

            if (Env.IsUsingEphemeralDrive)
            {
                if (FWPFUtil.Lockfwpfctrl == null) { return 99; }

                lock (FWPFUtil.Lockfwpfctrl)
                {
                    FWPFControl fwpfc = null;
                    SELNELIXFramework.Interface.IProcessCtrl processCtrl = null;

                    try
                    {
                        //--- Create FWPF tranzaction.
                        (fwpfc, processCtrl, txId) = FWPFUtil.GetProcessTransatcion(FwpfAppId_ProcCtrl);

                        if (ret == 0)
                        {
                            //--- execute DeleteNoStartProcess
                            try
                            {
                                processCtrl.DeleteNoStartProcess(processName);
                            }
                            catch
                            {
                                Log.Write(LogLevels.Info, LogTypes.Error, 0, "Failed to call DeleteNoStartProcForOneDrive", "DeleteNoStartProcess");
                                ret = 99;
                            }
                        }
                        if (ret == 0)
                        {
                            // Commit
                            processCtrl.TransactionCommit(txId);
                        }
                    }
                    catch
                    {
                        processCtrl?.TransactionAbort(txId);
                    }
                    // Close FWPF session.
                    try
                    {
                        fwpfc?.Close();
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "DeleteNoStartProcess");
                    }
                }
            }
            else
            {
                Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "UnnecessarySetNoStartProcess", "DeleteNoStartProcess");
            }
            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "DeleteNoStartProcess");

            return ret;
        }

        /// <summary>
        /// Points the shell folder registry values of every user, or of the signed-in user only,
        /// back to their source and default profile paths. A user whose hive is not loaded gets it
        /// loaded from NTUSER.DAT. Desktop goes first, and a failed write is retried through
        /// TrySetValue. With isCheckedLock true, a concurrent run makes this call wait and return
        /// without work; otherwise it proceeds without the lock. SigninUser must be set when
        /// resetAllUserShellFolder is false.
        /// </summary>
        private void ResetUserShellFolder(bool resetAllUserShellFolder, bool isCheckedLock = false)
        {
            Boolean isLoadReg = false;
            Users users = null;

            string sProfile = "%USERPROFILE%";

            bool isLock = false;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "ResetUserShellFolder");

            try
            {
                // TryEnter returns at once; isLock records whether this call owns the lock, which
                // decides the Monitor.Exit in finally.
                Monitor.TryEnter(resetUserShellFolderLock, ref isLock);

                if (isCheckedLock)
                {
                    if (!isLock)
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "Process is locked", "ResetUserShellFolder");

                        // Wait for the running process, the lock is released in finally.
                        while (!isLock)
                        {
                            // Loops on TryEnter until the running reset releases the lock, then
                            // returns; finally releases the lock again.
                            Monitor.TryEnter(resetUserShellFolderLock, ref isLock);
                        }
                        Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "ResetUserShellFolder");
                        return;
                    }
                }

                users = new Users(load: true);

                if (users.Count > 0)
                {
                    foreach (IUserInfo u in users)
                    {
                        if (u != null)
                        {
                            // With resetAllUserShellFolder false, only the signed-in user's SID
                            // matches; with true, the check short-circuits before SigninUser is
                            // read.
                            if (resetAllUserShellFolder || u.Sid == SigninUser.User.Sid)
                            {
                                RegistryKey userRegSubKey = null;
                                var userName = u.Name;
                                var Sid = u.Sid;

                                try
                                {
                                    // Opening the SID key shows whether the hive is loaded; if it
                                    // is not, the hive is loaded under the SID.
                                    using (userRegSubKey = Registry.Users.OpenSubKey(Sid ?? "", true))
                                    {
                                        if (userRegSubKey == null)
                                        {
                                            if (LoadRegistryHive(userName, Sid))
                                            {
                                                isLoadReg = true;
                                            }
                                        }
                                        else
                                        {
                                            isLoadReg = true;
                                            userRegSubKey.Close();
                                        }
                                    }

                                }
                                catch (Exception e)
                                {
                                    Log.WriteException(e.HResult, e, "ResetUserShellFolder");
                                }

                                if (isLoadReg)
                                {
                                    //User Folder reset relocating UserShellFolder
                                    foreach (UserShellFolder target in ((UserShellFolder[])Enum.GetValues(typeof(UserShellFolder))).OrderByDescending(x => x == UserShellFolder.Desktop))
                                    {
                                        // OrderByDescending on a bool puts Desktop (true) ahead of
                                        // every other folder, and the others keep their enum
                                        // order.
                                        var userShellFolder = u.MigrateUserShellFolders.Where(a => a.Key == target);
                                        KeyValuePair<UserShellFolder, MigrateUserShellFolder>? folder = userShellFolder?.FirstOrDefault();
                                        // A folder without an entry (FirstOrDefault's default pair) or without a source path is skipped.
                                        if (!string.IsNullOrEmpty(folder?.Value?.From?.ExpandPathWithoutBackslash))
                                        {
                                            var profile = "";
                                            var sourceDir = folder.Value.Value.From.ExpandPathWithoutBackslash;
                                            var NameUserShellFoldersValue = "";
                                            var NextNameUserShellFoldersValue = "";
                                            var destinationDir = "";

                                            DirectoryInfo sourceDirInfo = new DirectoryInfo(folder.Value.Value.From.ExpandPathWithoutBackslash);

                                            if (Directory.Exists(sourceDirInfo.FullName))
                                            {
                                                // Hidden and System attributes are removed from the
                                                // existing source folder so it shows as a normal
                                                // folder again.
                                                sourceDirInfo.Attributes &= ~(FileAttributes.Hidden | FileAttributes.System);
                                            }

                                            // Each folder gets a value name for Shell Folders, one
                                            // for User Shell Folders, in some cases a second User
                                            // Shell Folders name, and a default path under
                                            // %USERPROFILE%. The identifiers are used as they
                                            // stand.
                                            switch (target)
                                            {
                                                case UserShellFolder.Downloads:
                                                    profile = "{374DE290-123F-4565-9164-39C4925E467B}";
                                                    NameUserShellFoldersValue = "{374DE290-123F-4565-9164-39C4925E467B}";
                                                    NextNameUserShellFoldersValue = "{7D83EE9B-2244-4E70-B1F5-5393042AF1E4}";
                                                    destinationDir = sProfile + @"\Downloads";
                                                    break;
                                                case UserShellFolder.SavedGames:
                                                    profile = "{4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4}";
                                                    NameUserShellFoldersValue = "{4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4}";
                                                    destinationDir = sProfile + @"\Saved Games";
                                                    break;
                                                case UserShellFolder.Contacts:
                                                    profile = "{56784854-C6CB-462b-8169-88E350ACB882}";
                                                    NameUserShellFoldersValue = "{56784854-C6CB-462b-8169-88E350ACB882}";
                                                    destinationDir = sProfile + @"\Contacts";
                                                    break;
                                                case UserShellFolder.Desktop:
                                                    profile = NameUserShellFoldersValue = "Desktop";
                                                    NextNameUserShellFoldersValue = "{754AC886-DF64-4CBA-86B5-F7FBF4FBCEF5}";
                                                    destinationDir = sProfile + @"\Desktop";
                                                    break;
                                                case UserShellFolder.Favorites:
                                                    profile = NameUserShellFoldersValue = "Favorites";
                                                    destinationDir = sProfile + @"\Favorites";
                                                    break;
                                                case UserShellFolder.Music:
                                                    profile = NameUserShellFoldersValue = "My Music";
                                                    NextNameUserShellFoldersValue = "{A0C69A99-21C8-4671-8703-7934162FCF1D}";
                                                    destinationDir = sProfile + @"\Music";
                                                    break;
                                                case UserShellFolder.Pictures:
                                                    profile = NameUserShellFoldersValue = "My Pictures";
                                                    NextNameUserShellFoldersValue = @"{0DDD015D-B06C-45D5-8C4C-F59713854639}";
                                                    destinationDir = sProfile + @"\Pictures";
                                                    break;
                                                case UserShellFolder.Videos:
                                                    profile = NameUserShellFoldersValue = "My Video";
                                                    NextNameUserShellFoldersValue = "{35286a68-3c57-41a1-bbb1-0eae73d76c95}";
                                                    destinationDir = sProfile + @"\Videos";
                                                    break;
                                                case UserShellFolder.Documents:
                                                    profile = NameUserShellFoldersValue = "Personal";
                                                    NextNameUserShellFoldersValue = "{F42EE2D3-909F-4907-8871-4C22FC0BF756}";
                                                    destinationDir = sProfile + @"\Documents";
                                                    break;
                                            }

                                            /**** Shell Folders ****/
                                            var keyPathShellFolders = $@"{u.Sid}\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
                                            try
                                            {
                                                using (userRegSubKey = Registry.Users.OpenSubKey(keyPathShellFolders, true))
                                                {
                                                    if (userRegSubKey != null)
                                                    {
                                                        // Shell Folders receives the source path itself.
                                                        userRegSubKey.SetValue(profile, sourceDir);
                                                        Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "Set value for " + keyPathShellFolders + @"\" + profile + ", value: " + sourceDir, "ResetUserShellFolder");
                                                    }
                                                }
                                            }
                                            catch (Exception e1)
                                            {
                                                Log.WriteException(e1.HResult, e1, "ResetUserShellFolder");
                                                // If the key cannot be written, the write is retried
                                                // through a fresh hive load.
                                                TrySetValue(userName, Sid, keyPathShellFolders, profile, sourceDir);
                                            }
                                            if (userRegSubKey != null)
                                            {
                                                userRegSubKey.Close();
                                                userRegSubKey = null;
                                            }

                                            /**** User Shell Folders ****/
                                            string keyPathUserShellFolders = $@"{u.Sid}\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
                                            try
                                            {
                                                using (userRegSubKey = Registry.Users.OpenSubKey(keyPathUserShellFolders, true))
                                                {
                                                    if (userRegSubKey != null)
                                                    {
                                                        // User Shell Folders receives the %USERPROFILE% path
                                                        // as plain text; SetValue with a string stores a
                                                        // string value, and the variable is left unexpanded.
                                                        userRegSubKey.SetValue(NameUserShellFoldersValue, destinationDir);
                                                        Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "Set value for " + keyPathUserShellFolders + @"\" + NameUserShellFoldersValue + ", value: " + destinationDir, "ResetUserShellFolder");
                                                        // An empty second name means the folder has only one
                                                        // User Shell Folders value.
                                                        if (NextNameUserShellFoldersValue.Length > 0)
                                                        {
                                                            try
                                                            {
                                                                userRegSubKey.SetValue(NextNameUserShellFoldersValue, destinationDir);
                                                                Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "Set value for " + keyPathUserShellFolders + @"\" + NextNameUserShellFoldersValue + ", value: " + destinationDir, "ResetUserShellFolder");
                                                            }
                                                            catch (Exception e2)
                                                            {
                                                                Log.WriteException(e2.HResult, e2, "ResetUserShellFolder");
                                                                TrySetValue(userName, Sid, keyPathUserShellFolders, NextNameUserShellFoldersValue, destinationDir);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception e2)
                                            {
                                                Log.WriteException(e2.HResult, e2, "ResetUserShellFolder");
                                                TrySetValue(userName, Sid, keyPathUserShellFolders, NameUserShellFoldersValue, destinationDir);
                                            }
                                            if (userRegSubKey != null)
                                            {
                                                userRegSubKey.Close();
                                                userRegSubKey = null;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "ResetUserShellFolder");
            }
            finally
            {
                if (isLock)
                {
                    Monitor.Exit(resetUserShellFolderLock);
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "ResetUserShellFolder");
            return;
        }

        /// <summary>
        /// Fallback writer: loads the user's hive under the SID and writes one value. If
        /// LoadRegistryHive reports failure nothing is written; errors are logged, not returned.
        /// </summary>
        private void TrySetValue(string userName, string sid, string subKeyName, string valueName, object value)
        {
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "TrySetValue");
            RegistryKey tempUserRegSubKey = null;
            try
            {
                if (LoadRegistryHive(userName, sid))
                {
                    tempUserRegSubKey = Registry.Users.OpenSubKey(subKeyName, true);
                    if (tempUserRegSubKey != null)
                    {
                        tempUserRegSubKey.SetValue(valueName, value);
                        Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $@"Set value for {subKeyName}\{valueName}, value: {value}", "TrySetValue");
                        tempUserRegSubKey.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "TrySetValue");
            }
            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "TrySetValue");
        }

        #endregion

        #region Misc
        /// <summary>
        /// Creates or adjusts the two timers from the current settings. The log upload timer exists
        /// only in file-server mode and is created only when absent and its interval is positive.
        /// The update timer is created when absent, with SystemUpdateCheckStartInterval at service
        /// start and SystemUpdateCheckInterval otherwise. An existing update timer is restarted
        /// with the new interval, or dropped when it is zero or negative. Example: a start interval
        /// of 300 gives a first check after 300,000 ms.
        /// </summary>
        private int SetupTimer(bool onStart)
        {
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, $"onStart[{onStart}]", "SetupTimer");

            // --- Log Upload Timer setup
            if (Settings.WindowsFileServer.IsEnable)
            {
                try
                {
                    if (LogUploader == null)
                    {
                        if (Settings.SystemLogUpInterval > 0)
                        {
                            LogUploader = new System.Timers.Timer();
                            LogUploader.Elapsed += new System.Timers.ElapsedEventHandler(LogUploader_Elapsed);
                            LogUploader.Interval = Settings.SystemLogUpInterval * 1000;  //Second -> milliSecond
                            LogUploader.Start();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "SetupTimer");
                    ret = 1;
                }
            }

            // --- Update Timer setup
            try
            {
                if (UpdateChecker == null)
                {
                    int interval = Settings.SystemUpdateCheckStartInterval;
                    if (!onStart)
                    {
                        interval = Settings.SystemUpdateCheckInterval;
                    }

                    if (interval > 0)
                    {
                        UpdateChecker = new System.Timers.Timer();
                        UpdateChecker.Elapsed += new System.Timers.ElapsedEventHandler(UpdateChecker_Elapsed);
                        UpdateChecker.Interval = interval * 1000;  //Second -> milliSecond
                        UpdateChecker.Start();
                    }
                }
                else
                {
                    // An existing timer is changed only when its interval differs from
                    // SystemUpdateCheckInterval in milliseconds; a running timer with the same
                    // interval keeps its schedule.
                    if (UpdateChecker.Interval != Settings.SystemUpdateCheckInterval * 1000)
                    {
                        if (Settings.SystemUpdateCheckInterval > 0)
                        {
                            Settings.WindowsFileServer.IsUpdating = null;
                            UpdateChecker.Interval = Settings.SystemUpdateCheckInterval * 1000;  //Second -> milliSecond
                            UpdateChecker.Start();
                        }
                        else
                        {
                            UpdateChecker = null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "SetupTimer");
                ret = 3;
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "SetupTimer");

            return ret;
        }

        private int StopTimer(System.Timers.Timer timer)
        {
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "StopTimer");

            try
            {
                if (timer != null)
                {
                    timer.Stop();
                    timer = null;
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "StopTimer");
                ret = 1;
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "StopTimer");
            return ret;
        }

        /// <summary>
        /// upadte of each PC
        /// </summary>
        private int UpdatePsgduserdata(string versionDirPath, string updateDirPath)
        {
            // Updates the migration tool from a version folder. The zip is copied into the update
            // folder and extracted into a psgduserdata subfolder. mode becomes 1 when the tool is
            // not installed and 2 when the new file's ProductVersion is higher; otherwise nothing
            // is installed. Installing backs up each replaced file into <install dir>.old, copies
            // the new file in, and rolls back on failure; a Start menu shortcut is added if
            // absent. Temp files are deleted afterwards. 0 means success, 1 to 6 the failing
            // stage.
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, "VersionDirPath [" + versionDirPath + "] , UpdateDirPath [" + updateDirPath + "]", "UpdatePsgduserdata");

            int mode = 0;	// 1=Install  2=Update
            string psgduserdataFileName = "psgduserdata.zip";
            string psgduserdataExecFileName = "psgduserdata.exe";

            // Backup folder beside the install folder: C:\App becomes C:\App.old.
            XDir OldPsgduserdataDir = new XDir(Env.InstallDir.ExpandPathWithoutBackslash + ".old");
            XDir newUserdataToolDir = new XDir(updateDirPath + @"\psgduserdata");
            XFile sourceFile = new XFile(updateDirPath + @"\" + psgduserdataFileName);

            //--- psgduserdata.zip -> psgduserdata directory
            try
            {
                XFile zipFile = new XFile(versionDirPath + @"\" + psgduserdataFileName);
                if (zipFile.Exists)
                {
                    // With no zip in the version folder nothing is extracted, the tool file below
                    // does not exist, and mode stays 0. ExtractToDirectory throws when an
                    // extracted file already exists, which gives ret 1.
                    File.Copy(zipFile.ExpandPath, sourceFile.ExpandPath, true);

                    //Extract --> psgduserdata folder
                    System.IO.Compression.ZipFile.ExtractToDirectory(sourceFile.ExpandPath, updateDirPath);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "UpdatePsgduserdata");
                ret = 1;
            }

            if (ret == 0)
            {
                try
                {
                    XFile newconvFile = new XFile(newUserdataToolDir.ExpandPath + @"\" + psgduserdataExecFileName);

                    if (newconvFile.Exists)
                    {
                        XFile oldconvFile = new XFile(Env.InstallDir.ExpandPathWithoutBackslash + @"\" + psgduserdataExecFileName);

                        if (!oldconvFile.Exists)
                        {
                            mode = 1;
                        }
                        else
                        {
                            System.Diagnostics.FileVersionInfo info_oldconv = System.Diagnostics.FileVersionInfo.GetVersionInfo(oldconvFile.ExpandPath);
                            System.Diagnostics.FileVersionInfo info_newconv = System.Diagnostics.FileVersionInfo.GetVersionInfo(newconvFile.ExpandPath);

                            Version oldconv_version = new Version(info_oldconv.ProductVersion);
                            Version newconv_version = new Version(info_newconv.ProductVersion);

                            if (oldconv_version < newconv_version)
                            {
                                mode = 2;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "UpdatePsgduserdata");
                    ret = 2;
                }
            }
            //  ユーザーデータ移行ツール backup and update
            if (mode > 0)
            {
                string targetLinkPath = "ユーザーデータ移行ツール.lnk";
                // The shortcut name depends on Env.Language; every language other than Japanese
                // uses the English name.
                if (Env.Language != Language.JAPANESE)
                {
                    targetLinkPath = "User-Data Migration Tool.lnk";
                }
                // Create Directory of Each Products.
                XDir exDir = new XDir(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) + @"\" + Env.ProductShortName);
                // The shortcut lives in the common Programs folder, under a folder named after the
                // product short name.
                XFile targetLink = new XFile(exDir.ExpandPath + @"\" + targetLinkPath);

                if (ret == 0)
                {
                    //------ Backup directory ------//
                    try
                    {
                        if (!OldPsgduserdataDir.Exists)
                        {
                            OldPsgduserdataDir.Create();
                        }
                        var backupPath = OldPsgduserdataDir.ExpandPathWithoutBackslash;

                        /**************** exe update ****************/
                        var installPath = Env.InstallDir.ExpandPathWithoutBackslash;
                        var fileName = "";
                        var srcFilePath = "";
                        var dstFilePath = "";
                        var newfilelist = Directory.GetFiles(newUserdataToolDir.ExpandPath);
                        foreach (string newfile in newfilelist)
                        {
                            fileName = Path.GetFileName(newfile);
                            srcFilePath = installPath + @"\" + fileName;
                            dstFilePath = backupPath + @"\" + fileName;

                            // An earlier backup of the same file is removed so File.Move does not
                            // fail on an existing target.
                            if (File.Exists(dstFilePath))
                            {
                                // Delete oldfile of Backup directory.
                                File.Delete(dstFilePath);
                            }

                            // The installed file is moved to the backup rather than copied, so the
                            // install folder lacks it until the copy below runs.
                            if (File.Exists(srcFilePath))
                            {
                                // Move old to Old directory
                                File.Move(srcFilePath, dstFilePath);
                            }

                            // Update to new file
                            File.Copy(newfile, srcFilePath, true);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "UpdatePsgduserdata");
                        ret = 3;
                    }
                }

                // Rollback: for each file of the new package, the installed copy is deleted and
                // the backup is moved back; a file without a backup is only removed. A failure on
                // one file sets 5, and the other files are still tried.
                if (ret != 0)
                {
                    try
                    {
                        // Roll Back
                        var backupPath = OldPsgduserdataDir.ExpandPathWithoutBackslash;
                        var installPath = Env.InstallDir.ExpandPathWithoutBackslash;
                        var fileName = "";
                        XFile srcFile = null;
                        XFile dstFile = null;
                        var newfilelist = Directory.GetFiles(newUserdataToolDir.ExpandPath);

                        foreach (string newfile in newfilelist)
                        {
                            fileName = Path.GetFileName(newfile);
                            dstFile = new XFile(installPath + @"\" + fileName);
                            srcFile = new XFile(backupPath + @"\" + fileName);

                            try
                            {
                                if (dstFile.Exists)
                                {
                                    File.Delete(dstFile.ExpandPath);
                                }

                                if (srcFile.Exists)
                                {
                                    File.Move(srcFile.ExpandPath, dstFile.ExpandPath);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.WriteException(e.HResult, e, "UpdatePsgduserdata");
                                ret = 5;
                                Log.Write(LogLevels.Info, LogTypes.Error, ret, "File Roll Back Error : source [" + srcFile.ExpandPath + "], destination [" + dstFile.ExpandPath + "]", "UpdatePsgduserdata");

                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(e.HResult, e, "UpdatePsgduserdata");
                        ret = 6;
                    }
                }

                //　ユーザーデータ移行ツール　shortcut create
                try
                {
                    XFile installedConvFile = new XFile(Env.InstallDir.ExpandPathWithoutBackslash + @"\" + psgduserdataExecFileName);

                    // The shortcut is created only when the tool exe is installed and no shortcut
                    // exists, also after a rollback.
                    if (installedConvFile.Exists && !targetLink.Exists)
                    {
                        if (!exDir.Exists)
                        {
                            exDir.Create();
                        }
                        if (exDir.Exists)
                        {
                            IWshRuntimeLibrary.WshShell wShell = new IWshRuntimeLibrary.WshShell();
                            IWshRuntimeLibrary.WshShortcut shortCut = (IWshRuntimeLibrary.WshShortcut)(wShell.CreateShortcut(targetLink.ExpandPath));
                            shortCut.TargetPath = Env.InstallDir.ExpandPathWithoutBackslash + @"\" + psgduserdataExecFileName;
                            shortCut.Save();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "UpdatePsgduserdata");
                    ret = 4;
                }
            } //　ユーザーデータ移行ツール end

            //------------  clean-up temporary folder  ------------//
            try
            {
                // Cleanup runs in every case. If nothing was extracted, GetFiles throws, the
                // remaining deletes are skipped, and the error is only logged.
                foreach (string filePath in Directory.GetFiles(newUserdataToolDir.ExpandPath))
                {
                    File.Delete(filePath);
                }

                //-- psgduserdata folder
                Directory.Delete(newUserdataToolDir.ExpandPath, true);

                //-- ZIP file
                File.Delete(sourceFile.ExpandPath);
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "UpdatePsgduserdata");
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, "Mode [" + mode + "]", "UpdatePsgduserdata");
            return ret;
        }

        /// <summary>
        /// Ram disk size of MB convert
        /// </summary>
        /// <returns></returns>
        private long? GetRamDiskSizeMB()
        {
            // Total size of the ephemeral drive in whole megabytes, by integer division:
            // 2,147,483,648 bytes give 2048. The result is null when the ephemeral drive is not in
            // use, has no letter, or DriveInfo fails.
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "GetRamDiskSizeMB");

            long? ramdiskSizeMb = default(long?);

            if (Env.IsUsingEphemeralDrive && !string.IsNullOrEmpty(EphemeralDrive.DriveLetter))
            {
                try
                {
                    ramdiskSizeMb = new DriveInfo(EphemeralDrive.DriveLetter).TotalSize / 1024 / 1024;
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, "GetRamDiskSizeMB");
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, ramdiskSizeMb?.ToString(), "GetRamDiskSizeMB");
            return ramdiskSizeMb;
        }

        #endregion

        #region event handler
        private void IpcObj_OnAreYouAlive(PsgdSvcIpcObject.AreYouAliveEventArg e)
        {
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "IpcObj_OnAreYouAlive");

            // Always answers true; reaching this handler already shows the service is up.
            e.Result = true;

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "IpcObj_OnAreYouAlive");
        }

        /// <summary>
        /// Ready means no session is protected; while one is, the answer is false and ret is 1.
        /// </summary>
        private void IpcObj_OnAreYouReady(PsgdSvcIpcObject.AreYouReadyEventArg e)
        {
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "IpcObj_OnAreYouReady");

            try
            {
                if (SigninUser == null)
                {
                    e.Result = true;
                }
                else
                {
                    e.Result = false;
                    ret = 1;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "IpcObj_OnAreYouReady");
                ret = 2;
                e.Result = false;
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "IpcObj_OnAreYouReady");

        }

        /// <summary>
        /// Maps a root key name to its registry root. Any other name gives null, and the callers
        /// then do nothing.
        /// </summary>
        protected RegistryKey GetRootKey(string key)
        {
            RegistryKey root = null;

            switch (key)
            {
                case "CurrentUser":
                    root = Registry.CurrentUser;
                    break;
                case "LocalMachine":
                    root = Registry.LocalMachine;
                    break;
                case "ClassesRoot":
                    root = Registry.ClassesRoot;
                    break;
                case "Users":
                    root = Registry.Users;
                    break;
                case "PerformanceData":
                    root = Registry.PerformanceData;
                    break;
                case "CurrentConfig":
                    root = Registry.CurrentConfig;
                    break;
            }

            return root;
        }

        /// <summary>
        /// Writes one value under a root name and subkey. 0 is also returned when the root name is
        /// unknown or the subkey does not exist, so 0 does not prove a write. 99 means an
        /// exception, for example from a null subkey.
        /// </summary>
        public int RegistrySetValue(string key, string subkey, string name, object value, RegistryValueKind valueKind)
        {
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, $"Update key:{key}, subkey:{subkey}, name:{name}, value:{value}", "RegistrySetValue");

            try
            {
                if (key != null)
                {
                    RegistryKey rootKey = GetRootKey(key);
                    if (rootKey != null)
                    {
                        using (RegistryKey RKSection = rootKey.OpenSubKey(subkey, true))
                        {
                            if (RKSection != null && subkey != null)
                            {
                                RKSection.SetValue(name, value, valueKind);
                                ret = 0;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "RegistrySetValue");
                ret = 99;
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "RegistrySetValue");
            return ret;
        }

        /// <summary>
        /// Deletes one value; an absent value does not throw because of the false argument. Return
        /// codes match RegistrySetValue.
        /// </summary>
        public int RegistryDeleteValue(string key, string subkey, string name)
        {
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, "Update key:" + key + ", subkey:" + subkey + ", name:" + name, "RegistryDeleteValue");

            try
            {
                if (key != null)
                {
                    RegistryKey rootKey = GetRootKey(key);
                    if (rootKey != null)
                    {
                        using (RegistryKey RKSection = rootKey.OpenSubKey(subkey, true))
                        {
                            if (RKSection != null && subkey != null)
                            {
                                RKSection.DeleteValue(name, false);
                                ret = 0;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "RegistryDeleteValue");
                ret = 99;
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "RegistryDeleteValue");

            return ret;

        }

        private void IpcObj_OnRegistryXValue(PsgdSvcIpcObject.RegistryXValueEventArg e)
        {
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, $"Update registry {e.Key} at {e.SubKey} with value {e.Value}", "IpcObj_OnRegistryXValue");

            try
            {
                e.Result = 1;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "IpcObj_OnRegistryXValue");
                e.Result = 99;
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, e.Result, null, "IpcObj_OnRegistryXValue");
        }

        /// <summary>
        /// Unprotects the requesting session. A session other than the protected one changes
        /// nothing and returns 0. With no protected session, the static policy and driver resets
        /// still run.
        /// </summary>
        private void IpcObj_OnUnprotect(PsgdSvcIpcObject.UnprotectEventArg e)
        {
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "IpcObj_OnUnprotect");

            try
            {
                if (SigninUser != null)
                {
                    if (SigninUser.CompareSessionId(e.SessionId))
                    {
                        ret = SigninUser.ResetProtect();

                        // Delete Onetime Environment
                        SigninUser.User.DeleteOnetimeEnv();

                        SigninUser = null;
                    }
                }
                else
                {
                    SigninUserInfo.ResetPolicy();
                    SigninUserInfo.ResetDriver();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "IpcObj_OnUnprotect");
                ret = 99;
            }

            e.Result = ret;

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "IpcObj_OnUnprotect");

        }

        /// <summary>
        /// Protects the requesting session. Any previously protected user is reset first, without
        /// deleting its onetime environment. A new SigninUserInfo is then built from the request,
        /// and SetProtect's code is returned. SigninUser stays set even when SetProtect fails.
        /// </summary>
        private void IpcObj_OnProtect(PsgdSvcIpcObject.ProtectEventArg e)
        {
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "IpcObj_OnProtect");

            try
            {
                if (SigninUser != null)
                {
                    Log.Write(LogLevels.Debug, LogTypes.Inform, 0, "SigninUser[!null]", "IpcObj_OnProtect");

                    SigninUser.ResetProtect();
                    SigninUser = null;
                }

                if (SigninUser == null)
                {
                    SigninUser = new SigninUserInfo(e.SessionId, e.User, e.DriveDevices, e.ProtectDrives, e.PolicyEnabled, e.RemoteStorageAccounts);
                    ret = SigninUser.SetProtect();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "IpcObj_OnProtect");
                ret = 99;
            }

            e.Result = ret;

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "IpcObj_OnProtect");

        }

        private void IpcObj_OnReloadWorkspaces(PsgdSvcIpcObject.ReloadWorkspacesEventArg e)
        {
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "IpcObj_OnReloadWorkspaces");

            try
            {
                // Only the protected session can reload its workspaces; other sessions get 0.
                if (SigninUser != null && SigninUser.CompareSessionId(e.SessionId))
                {
                    ret = SigninUser.RemoteStorageCacheWatcherReloadWorkspaces();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "IpcObj_OnReloadWorkspaces");
                ret = 99;
            }

            e.Result = ret;

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "IpcObj_OnReloadWorkspaces");

        }

        /// <summary>
        /// For the user's SID, creates three policy keys under HKEY_USERS where absent and writes a
        /// security descriptor whose one rule gives the local Users group full control, inherited
        /// by subkeys. A failing key sets 1, and the next key is still tried.
        /// </summary>
        private void IpcObj_OnChangeToWritableUserPolicyRegistry(PsgdSvcIpcObject.ChangeToWritableUserPolicyRegistryEventArg e)
        {
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "IpcObj_OnChangeToWritableUserPolicyRegistry");

            try
            {
                string[] policyRegistryPath = { @"SOFTWARE\Policies\Microsoft\OneDrive", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer" };

                foreach (string path in policyRegistryPath)
                {
                    try
                    {
                        using (RegistryKey rKey = Registry.Users.CreateSubKey($@"{e.UserSid}\{path}"))
                        {
                            if (rKey != null)
                            {
                                RegistrySecurity rSecurity = new RegistrySecurity();
                                var rAccessRule = new RegistryAccessRule(@".\Users", RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);
                                rSecurity.AddAccessRule(rAccessRule);
                                rKey.SetAccessControl(rSecurity);
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        Log.WriteException(e1.HResult, e1, "IpcObj_OnChangeToWritableUserPolicyRegistry");
                        ret = 1;
                    }
                }
            }
            catch (Exception e2)
            {
                Log.WriteException(e2.HResult, e2, "IpcObj_OnChangeToWritableUserPolicyRegistry");
                ret = 99;
            }

            e.Result = ret;

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "IpcObj_OnChangeToWritableUserPolicyRegistry");

        }

        private void IpcObj_OnDeleteNoStartProcForOneDrive(PsgdSvcIpcObject.DeleteNoStartProcEventArg e)
        {
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "IpcObj_OnDeleteNoStartProcForOneDrive");

            try
            {
                // The result of DeleteNoStartProcess is passed straight back.
                ret = DeleteNoStartProcess();
            }
            catch (Exception e2)
            {
                Log.WriteException(e2.HResult, e2, "IpcObj_OnDeleteNoStartProcForOneDrive");
                ret = 99;
            }

            e.Result = ret;

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "IpcObj_OnDeleteNoStartProcForOneDrive");

        }

        /// <summary>
        /// Registers a session's user. The first registration of a session adds it to the map and
        /// applies the backup prohibit or permit setting; repeats change nothing. If a release for
        /// the same SID is running, it is cancelled with a wait of up to 3000 ms. The result says
        /// whether a protected session exists and whether its user name equals the new one. On an
        /// exception no result is set.
        /// </summary>
        private void IpcObj_OnRegisterUserSession(PsgdSvcIpcObject.RegisterUserSessionEventArg e)
        {
            int ret = 0;

            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "IpcObj_OnRegisterUserSession");

            try
            {
                Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"SessionId:{e?.SessionId}, Name:{e?.UserInfo?.Name}, Sid:{e?.UserInfo?.Sid}, SignoutUser:{SignoutUser?.User?.Name}", "IpcObj_OnRegisterUserSession");

                if (!SigninUserSessions.ContainsKey(e.SessionId))
                {
                    SigninUserSessions.Add(e.SessionId, e.UserInfo);

                    if (Settings.OneDriveBackupProhibit)
                    {
                        Policy.System.ProhibitOneDriveBackup();
                    }
                    else
                    {
                        Policy.System.PermitOneDriveBackup();
                    }
                }

                if (SignoutUser != null)
                {
                    Log.Write(LogLevels.Debug, LogTypes.Inform, 0, $"logout process. User:{SignoutUser}", "IpcObj_OnRegisterUserSession");
                    // The same SID registering again while its release is running cancels that
                    // release.
                    if (SignoutUser?.User.Sid == e.UserInfo.Sid)
                    {
                        Log.Write(LogLevels.Info, LogTypes.Inform, 0, $"Same User:{SignoutUser}, Cancel logout process.", "IpcObj_OnRegisterUserSession");
                        SignoutUser.AbortReleaseSignoutUser(3000);
                    }
                }

                e.Result = new PsgdSvcIpcObject.RegisterUserSessionResult()
                {
                    HasOtherControlUserSignin = (SigninUser != null),
                    IsSameUser = SigninUser?.User?.Name == e.UserInfo.Name
                };
            }
            catch (Exception eX)
            {
                Log.WriteException(eX.HResult, eX, "IpcObj_OnRegisterUserSession");
                ret = 99;
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, ret, null, "IpcObj_OnRegisterUserSession");
        }

        /// <summary>
        /// Removes the component subkey named below from the user's Active Setup list. An absent
        /// key or subkey is ignored, and errors are only logged.
        /// </summary>
        private void DeletePassageDriveActiveSetup(string sid)
        {
            try
            {
                using (RegistryKey rKey = Registry.Users.OpenSubKey($@"{sid}\Software\Microsoft\Active Setup\Installed Components", true))
                {
                    if (rKey != null)
                    {
                        rKey.DeleteSubKey("{PassageDrive}", throwOnMissingSubKey: false);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "DeletePassageDriveActiveSetup");
            }
        }

        /// <summary>
        /// Removes three values from the user's Environment key; absent values are ignored.
        /// </summary>
        private void DeleteEnvironmentVariable(string sid)
        {
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "DeleteEnvironmentVariable");
            try
            {
                using (RegistryKey rKey = Registry.Users.OpenSubKey($@"{sid}\Environment", true))
                {
                    if (rKey != null)
                    {
                        rKey.DeleteValue("SwitchStatus", throwOnMissingValue: false);
                        rKey.DeleteValue("WorkspaceName", throwOnMissingValue: false);
                        rKey.DeleteValue("WorkspaceFolderRoot", throwOnMissingValue: false);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "DeleteEnvironmentVariable");
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "DeleteEnvironmentVariable");
        }

        /// <summary>
        /// With the ephemeral drive in use and BitLocker mode Locked, the drive is disabled through
        /// ManageBitLocker. A failure returns a BitLocker error code; otherwise the result is
        /// Success.
        /// </summary>
        private PsgdErr IpcObj_OnNotifyPsgdInitResult(PsgdErr initResult)
        {
            Log.Write(LogLevels.Debug, LogTypes.ProcessStart, 0, null, "IpcObj_OnNotifyPsgdInitResult");

            PsgdErr ret = PsgdErr.Success;

            if (Env.IsUsingEphemeralDrive)
            {
                if (Settings.SystemBitLockerSyncDrive == BitLockerMode.Locked)
                {
                    Boolean blRet = ManageBitLocker.DisableDrive(EphemeralDrive.DriveLetter);
                    if (!blRet)
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Error, blRet, "DisableDrive failed.", "IpcObj_OnNotifyPsgdInitResult");
                        ret = PsgdErr.BitLocker_DisableRamdiskFailedAtServiceStart;                       
                    }
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.ProcessExit, 0, null, "IpcObj_OnNotifyPsgdInitResult");

            return ret;
        }

        #endregion

        #region Component Designer

        /// <summary>
        /// Disposes the designer components when disposing, then lets ServiceBase release its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Without CanHandleSessionChangeEvent, OnSessionChange would never be called, and without
        /// CanShutdown, neither would OnShutdown.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandleSessionChangeEvent = true;
            this.CanShutdown = true;
            this.ServiceName = "PsgdSvc";
        }

        #endregion
    }
}
