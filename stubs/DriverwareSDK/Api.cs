// Stand-in for DriverwareSDK.Api, the managed API of a file-system filter driver (file access
// control, reparse/redirect control and process-start notification). The driver cannot be had
// here, so this library keeps what the service hands it: the file access settings and reparse
// settings in force (keyed by path and process id, as the driver applies them), and the process
// notify callback with its pattern. ReportProcessStart is the driver's side of a process start: it
// calls the callback for a process that matches the notify setting. DWControl.Current is the
// session that last ran Initialize, so a run can see what the service sent.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DriverwareSDK.Api
{
    public enum DWFileAccessFlag
    {
        FlagAllow,
        FlagDeny,
        FlagForceDeny,
    }

    [Flags]
    public enum ProcessNotifyControlFlag
    {
        DisableProcessNotify = 0,
        EnableProcessNotify = 1,
    }

    public class DWFileAccessSetting
    {
        public string Path { get; set; }
        public DWFileAccessFlag Access { get; set; }
        public int ProcessId { get; set; }

        public override string ToString()
        {
            return string.Format("Path:{0}, Access:{1}, ProcessId:{2}", Path, Access, ProcessId);
        }
    }

    public class DWReparseControlSettingData
    {
        public string OriginalPath { get; set; }
        public string AlterPath { get; set; }
        public int ProcessId { get; set; }

        public override string ToString()
        {
            return string.Format("OriginalPath:{0}, AlterPath:{1}, ProcessId:{2}", OriginalPath, AlterPath, ProcessId);
        }
    }

    public class ProcessNotifyEventData
    {
        public int ProcessId { get; set; }
        public string ProcessPath { get; set; }
    }

    public interface IDWFileAccess
    {
        void SetDriveAccessSettings(List<DWFileAccessSetting> settings);
        void DeleteDriveAccessSettings(List<DWFileAccessSetting> settings);
    }

    public interface IDWReparseControl
    {
        void SetReparseFileSettings(List<DWReparseControlSettingData> settings);
        void DeleteReparseFileSettings(List<DWReparseControlSettingData> settings);
        void ClearReparseFileSettings(int processId);
    }

    public interface IDWProcessControl
    {
        void SetProcessNotifyCallback(Action<ProcessNotifyEventData> callback);
        void SetProcessNotifySetting(string pattern, ProcessNotifyControlFlag flag);
    }

    public class DWControl
    {
        /// <summary>
        /// The session that last ran Initialize.
        /// </summary>
        public static DWControl Current { get; private set; }

        private bool loaded;
        private DWFileAccess fileAccess;
        private DWReparseControl reparseControl;
        private DWProcessControl processControl;

        public void Load()
        {
            loaded = true;
        }

        public void Initialize()
        {
            if (!loaded)
            {
                throw new InvalidOperationException("The driver library is not loaded.");
            }
            fileAccess = new DWFileAccess();
            reparseControl = new DWReparseControl();
            processControl = new DWProcessControl();
            Current = this;
        }

        public IDWFileAccess GetFileAccess()
        {
            return fileAccess ?? throw new InvalidOperationException("The driver is not initialized.");
        }

        public IDWReparseControl GetReparseControl()
        {
            return reparseControl ?? throw new InvalidOperationException("The driver is not initialized.");
        }

        public IDWProcessControl GetProcessControl()
        {
            return processControl ?? throw new InvalidOperationException("The driver is not initialized.");
        }
    }

    public class DWFileAccess : IDWFileAccess
    {
        private readonly Dictionary<string, DWFileAccessSetting> settings = new Dictionary<string, DWFileAccessSetting>();

        /// <summary>
        /// Access settings in force.
        /// </summary>
        public List<DWFileAccessSetting> Settings
        {
            get { lock (settings) { return settings.Values.ToList(); } }
        }

        private static string KeyOf(DWFileAccessSetting setting)
        {
            if (setting == null || string.IsNullOrEmpty(setting.Path))
            {
                throw new ArgumentException("A file access setting needs a path.");
            }
            return setting.Path.ToUpperInvariant() + "|" + setting.ProcessId;
        }

        public void SetDriveAccessSettings(List<DWFileAccessSetting> settings)
        {
            lock (this.settings)
            {
                foreach (var setting in settings)
                {
                    this.settings[KeyOf(setting)] = new DWFileAccessSetting { Path = setting.Path, Access = setting.Access, ProcessId = setting.ProcessId };
                }
            }
        }

        public void DeleteDriveAccessSettings(List<DWFileAccessSetting> settings)
        {
            lock (this.settings)
            {
                foreach (var setting in settings)
                {
                    if (!this.settings.Remove(KeyOf(setting)))
                    {
                        throw new InvalidOperationException("No access setting for " + setting);
                    }
                }
            }
        }
    }

    public class DWReparseControl : IDWReparseControl
    {
        private readonly Dictionary<string, DWReparseControlSettingData> settings = new Dictionary<string, DWReparseControlSettingData>();

        /// <summary>
        /// Reparse settings in force.
        /// </summary>
        public List<DWReparseControlSettingData> Settings
        {
            get { lock (settings) { return settings.Values.ToList(); } }
        }

        private static string KeyOf(DWReparseControlSettingData setting)
        {
            if (setting == null || string.IsNullOrEmpty(setting.OriginalPath))
            {
                throw new ArgumentException("A reparse setting needs an original path.");
            }
            return setting.OriginalPath.ToUpperInvariant() + "|" + setting.ProcessId;
        }

        public void SetReparseFileSettings(List<DWReparseControlSettingData> settings)
        {
            lock (this.settings)
            {
                foreach (var setting in settings)
                {
                    this.settings[KeyOf(setting)] = new DWReparseControlSettingData { OriginalPath = setting.OriginalPath, AlterPath = setting.AlterPath, ProcessId = setting.ProcessId };
                }
            }
        }

        public void DeleteReparseFileSettings(List<DWReparseControlSettingData> settings)
        {
            lock (this.settings)
            {
                foreach (var setting in settings)
                {
                    if (!this.settings.Remove(KeyOf(setting)))
                    {
                        throw new InvalidOperationException("No reparse setting for " + setting);
                    }
                }
            }
        }

        public void ClearReparseFileSettings(int processId)
        {
            lock (settings)
            {
                foreach (var key in settings.Where(x => x.Value.ProcessId == processId).Select(x => x.Key).ToList())
                {
                    settings.Remove(key);
                }
            }
        }
    }

    public class DWProcessControl : IDWProcessControl
    {
        private Action<ProcessNotifyEventData> callback;
        private readonly Dictionary<string, ProcessNotifyControlFlag> notifySettings = new Dictionary<string, ProcessNotifyControlFlag>(StringComparer.OrdinalIgnoreCase);

        public void SetProcessNotifyCallback(Action<ProcessNotifyEventData> callback)
        {
            this.callback = callback;
        }

        public void SetProcessNotifySetting(string pattern, ProcessNotifyControlFlag flag)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                throw new ArgumentException("A process notify setting needs a pattern.");
            }
            lock (notifySettings)
            {
                notifySettings[pattern] = flag;
            }
        }

        /// <summary>
        /// A process started: the callback is called when notification is on for "&lt;*&gt;" or for
        /// the file name of the process. Returns whether it was called.
        /// </summary>
        public bool ReportProcessStart(int processId, string processPath)
        {
            ProcessNotifyControlFlag flag;
            bool enabled;
            lock (notifySettings)
            {
                enabled = (notifySettings.TryGetValue(System.IO.Path.GetFileName(processPath), out flag)
                        || notifySettings.TryGetValue("<*>", out flag))
                    && flag.HasFlag(ProcessNotifyControlFlag.EnableProcessNotify);
            }
            if (!enabled || callback == null)
            {
                return false;
            }
            callback(new ProcessNotifyEventData { ProcessId = processId, ProcessPath = processPath });
            return true;
        }
    }
}
