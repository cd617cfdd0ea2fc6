/*
 * Captures the identity of the running process. Load fills the SID, domain and user name, session
 * details, a display name and whether the account is the system account, and returns whether it
 * succeeded. Env creates one at startup and bases its directories and log files on Sid and
 * IsSystem. Passing false to the constructor leaves every property at its default until Load is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;

namespace SELNELIXFramework
{
    public class User
    {
        public string Sid { get; private set; }
        public string DomainName { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public bool IsSystem { get; private set; }
        public List<string> Groups { get; private set; }

        // セッションID
        public int SessionId { get; private set; }
        // コンソールセッションの場合はtrue
        public bool IsConsoleSession { get; private set; }

        /// <summary>
        /// コンストラクト
        /// </summary>
        /// <param name="load"></param>
        public User(bool load = true)
        {
            if (load)
            {
                Load();
            }
        }

        /// <summary>
        /// 起動ユーザの情報を取得する
        /// </summary>
        /// <returns>取得状態</returns>
        public bool Load()
        {
            var result = false;

            try
            {
                Sid = WindowsIdentity.GetCurrent()?.User?.Value;

                // ドメイン情報にコンピュータ名を指定しない、ユーザー名にはユーザプリンシパル名を設定しない
                DomainName = Environment.UserDomainName;
                Name = Environment.UserName;

                // The user name is the fallback display name; it is replaced below when the
                // per-user UserInfo key exists.
                DisplayName = Environment.UserName;

                // セッションIDの取得
                SessionId = Process.GetCurrentProcess().SessionId;

                // コンソールセッション（環境変数:SESSIONNAME）
                IsConsoleSession = false;

                var sessionName = Environment.GetEnvironmentVariable("SESSIONNAME");
                // Matches Console ignoring case; a missing variable leaves the flag false.
                if (sessionName != null && string.Compare(sessionName, "Console", true) == 0)
                {
                    IsConsoleSession = true;
                }

                // ユーザ名（表示名）
                //
                // HKEY_CURRENT_USER¥Software¥Microsoft¥Office¥Common¥UserInfo
                //        以下にUserName値を保存している
                //
                using (var userInfoKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Common\UserInfo"))
                {
                    if (userInfoKey != null)
                    {
                        // A key without a UserName value sets an empty display name. A non-string
                        // value throws and makes Load return false.
                        DisplayName = (string)userInfoKey.GetValue("UserName", "");
                    }
                }

                // システムユーザ
                using (var idnt = WindowsIdentity.GetCurrent())
                {
                    IsSystem = idnt.IsSystem;
                }

                // Groups is always left null.
                Groups = null;

                result = true;
            }
            catch (Exception e)
            {
                // On failure, Load returns false and properties assigned before the exception keep
                // their values.
                Log.Write(LogLevels.DeepDebug, LogTypes.Exception, e.HResult, e.Message);
            }

            return result;
        }
    }
}
