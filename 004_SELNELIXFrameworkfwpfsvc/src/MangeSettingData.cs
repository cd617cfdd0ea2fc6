/*
 * Holds one setting tagged with an application id, a setting type and change, delete and no-start
 * flags, and merges such entries into a dictionary keyed by the setting's upper-cased path.
 * AddSetting adds an entry when its path is new, or replaces the stored entry only when the
 * newcomer outranks it.
 */
using SELNELIXFramework.Interface;
using System;
using System.Collections.Generic;
namespace SELNELIXFramework.fwpfsvc
{
    public class MangeSettingData
    {
        private uint appId;
        private bool isChange;
        private bool isDelete;
        private bool isNoStart;
        private FWPFSettingData setting;
        private SettingType type;
        public uint AppId
        {
            get => appId;
            set => appId = value;
        }
        public bool IsChange
        {
            get => isChange;
            set => isChange = value;
        }
        public bool IsDelete
        {
            get => isDelete;
            set => isDelete = value;
        }
        public bool IsNoStart
        {
            get => isNoStart;
            set => isNoStart = value;
        }
        public FWPFSettingData Setting
        {
            get => setting;
            set => setting = value;
        }
        public SettingType Type
        {
            get => type;
            set => type = value;
        }
        public MangeSettingData(uint appId, SettingType type, FWPFSettingData setting)
        {
            this.appId = appId;
            this.setting = setting;
            this.type = type;
        }
        public enum SettingType : int { Dataless, FileAccess, ProcCtrl }
        public static bool AddSetting(Dictionary<string, MangeSettingData> list, MangeSettingData addSet)
        {
            try
            {
                var ret = false;
                // The key is upper-cased, so paths that differ only in letter case share one
                // entry.
                string path = addSet.Setting.Path.ToUpper();
                MangeSettingData set;
                if (!list.TryGetValue(path, out set))
                {
                    list.Add(path, addSet);
                    ret = true;
                }
                else
                {
                    // A new entry replaces the stored one only if its AppId and Priority are both
                    // no greater and the settings differ. For example, stored AppId 5 and Priority
                    // 2, new AppId 3 and Priority 2 replaces it, but Priority 4 leaves the stored
                    // entry in place.
                    if (addSet.AppId <= set.AppId && addSet.Setting.Priority <= set.Setting.Priority
                        && !set.Setting.IsEqual(addSet.setting))
                    {
                        list.Remove(path);
                        list.Add(path, addSet);
                        ret = true;
                    }
                }
                // True only when the dictionary was changed.
                return ret;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, nameof(AddSetting));
                throw ex;
            }
        }
    }
}
