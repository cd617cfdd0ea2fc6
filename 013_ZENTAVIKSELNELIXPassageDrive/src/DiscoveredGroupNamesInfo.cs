/*
 * Keeps a list of group entries (name, setting time and list path) and picks the one with the
 * latest setting time. Add stores one struct per call, and GetTopPriorityGroupName scans them all.
 * Neither method lets an exception escape: both log it at DeepDebug through App.logger, and Add
 * reports the failure as 10000.
 */
using System;
using System.Collections;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class DiscoveredGroupNamesInfo
    {
        /// <summary>
        /// Counts every stored entry, duplicates included, because Add never checks for a name that
        /// is already there.
        /// </summary>
        public int Length => list.Count;

        public struct GroupInfo
        {
            public string GroupName;
            public DateTime SettingDate;
            public string GroupListPath;
        }

        private ArrayList list = new ArrayList();

        public DiscoveredGroupNamesInfo()
        {
            // ※ ArrayList類は初期化しなくても0件だが 一応初期化しておく
            list.Clear();
        }

        /// <summary>
        /// Returns 0 on success and 10000 if storing throws, and accepts any values, null strings
        /// included.
        /// </summary>
        public int Add(string _name, DateTime _date, string _path)
        {
            int rc = 0;

            try
            {
                GroupInfo tmpgroupinfo;
                tmpgroupinfo.GroupName = _name;
                tmpgroupinfo.SettingDate = _date;
                tmpgroupinfo.GroupListPath = _path;
                list.Add(tmpgroupinfo);
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
                rc = 10000;
            }
            return rc;
        }

        public GroupInfo? GetTopPriorityGroupName()
        {
            int i;

            // Null is returned both for an empty list and when the scan throws, so callers cannot
            // tell the two cases apart.
            GroupInfo? _result = null;

            try
            {
                if (list.Count > 0)
                {
                    if (list.Count > 1)
                    {
                        GroupInfo latest = (GroupInfo)list[0];
                        for (i = 1; i < list.Count; i++)
                        {
                            GroupInfo candidate = (GroupInfo)list[i];
                            // The comparison is strict, so on a tie the earlier-added entry wins:
                            // with times 10:00, 12:00, 12:00 the entry at index 1 is returned.
                            if (DateTime.Compare(latest.SettingDate, candidate.SettingDate) < 0)
                            {
                                // 大きい(タイムスタンプが後の)
                                latest = (GroupInfo)list[i];
                            }
                        }
                        _result = latest;
                    }
                    else
                    {
                        _result = (GroupInfo)list[0];
                    }
                }
            }
            catch (Exception ex)
            {
                App.logger.WriteLog(App.LogLevels.DeepDebug, ex.ToString());
            }

            return _result;
        }
    }
}
