/*
 * Stores psgdinit's startup result as named values under one HKCU key created with
 * RegistryOptions.Volatile, so other processes of the same user can read it. Every property get or
 * set opens the key again through GetValue or SetValue and disposes it at once; nothing is cached
 * in memory. Registry errors are logged and swallowed. A failed read therefore looks like a
 * missing value, and a failed write does nothing visible. Setting a string or nullable property to
 * null deletes the value instead of writing an empty one.
 */
using System;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// psgdinit の起動結果。psgdplate / psgdsvc が別プロセスから読むため、psgdinit の SetInitResult が
    /// 書くのと同じ揮発性の HKCU キー(Volatile PassageDrive InitResult)に保持する。
    /// InitResultErr は値 "InitResult"(PsgdinitMain.SetInitResult / CheckInitResult と同じ値)。
    /// </summary>
    public static class InitResult
    {
        /// <summary>
        /// HKCU 配下のキー名(ログオフで消える揮発性キー)
        /// </summary>
        public const string KEY_NAME = "Volatile PassageDrive InitResult";

        /// <summary>
        /// 起動結果のエラーコード(値がなければ Success)
        /// </summary>
        public static PsgdErr InitResultErr
        {
            get
            {
                object value = GetValue("InitResult");
                // A missing value, or a failed read, returns Success. A stored DWORD 3 comes back
                // as (PsgdErr)3.
                return value == null ? PsgdErr.Success : (PsgdErr)Convert.ToInt32(value);
            }
            set
            {
                // The enum is written as its int so that it fits a DWORD.
                SetValue("InitResult", (int)value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// 選択された同期ストレージアカウントの Id
        /// </summary>
        public static string SelectedRemoteStorageId
        {
            // The as cast gives null if the value is missing or was stored with a non-string kind.
            get { return GetValue("SelectedRemoteStorageId") as string; }
            set { SetValue("SelectedRemoteStorageId", value, RegistryValueKind.String); }
        }

        /// <summary>
        /// 選択されたワークスペースの Id("ONETIME" / "FIRSTLOGIN" もある)
        /// </summary>
        public static string SelectedWorkspaceId
        {
            get { return GetValue("SelectedWorkspaceId") as string; }
            set { SetValue("SelectedWorkspaceId", value, RegistryValueKind.String); }
        }

        /// <summary>
        /// psgdinit の終了コード
        /// </summary>
        public static int? ResultCode
        {
            get
            {
                object value = GetValue("ResultCode");
                return value == null ? (int?)null : Convert.ToInt32(value);
            }
            // A null int? boxes to a null object, which SetValue treats as a delete.
            set { SetValue("ResultCode", value, RegistryValueKind.DWord); }
        }

        /// <summary>
        /// 管理者ユーザーかどうか
        /// </summary>
        public static bool? IsAdminUser
        {
            get
            {
                object value = GetValue("IsAdminUser");
                // Any nonzero DWORD reads as true, and a missing value reads as null.
                return value == null ? (bool?)null : Convert.ToInt32(value) != 0;
            }
            // true is stored as 1 and false as 0, while null deletes the value.
            set { SetValue("IsAdminUser", value == null ? (object)null : (value.Value ? 1 : 0), RegistryValueKind.DWord); }
        }

        /// <summary>
        /// ワークスペース切替情報(ログオンスクリプトへ渡した環境変数と同じ値)を保持する
        /// </summary>
        /// <param name="switchStatus">SwitchStatus</param>
        /// <param name="workspaceName">WorkspaceName</param>
        /// <param name="workspaceFolderRoot">WorkspaceFolderRoot</param>
        public static void SetSwitchInfo(string switchStatus, string workspaceName, string workspaceFolderRoot)
        {
            // Each call opens the key separately, so a failure on one value does not stop the
            // others. A null argument deletes that value.
            SetValue("SwitchStatus", switchStatus, RegistryValueKind.String);
            SetValue("WorkspaceName", workspaceName, RegistryValueKind.String);
            SetValue("WorkspaceFolderRoot", workspaceFolderRoot, RegistryValueKind.String);
        }

        private static object GetValue(string name)
        {
            try
            {
                // Opened read-only. If the key does not exist, key is null and the method returns
                // null.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KEY_NAME, false))
                {
                    return key?.GetValue(name);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "InitResult");
            }
            return null;
        }

        /// <summary>
        /// null は値の削除
        /// </summary>
        private static void SetValue(string name, object value, RegistryValueKind kind)
        {
            try
            {
                // CreateSubKey also opens the key if it already exists. The Volatile option takes
                // effect only when the key is first created.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KEY_NAME, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile))
                {
                    if (value == null)
                    {
                        // Passing false means deleting a value that does not exist is not an
                        // error.
                        key.DeleteValue(name, false);
                    }
                    else
                    {
                        key.SetValue(name, value, kind);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "InitResult");
            }
        }
    }
}
