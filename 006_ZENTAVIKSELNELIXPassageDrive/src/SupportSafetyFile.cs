/*
 * Wraps FileCrypt for support files with keys derived inside the class. Encrypt and Decrypt each
 * set IV to the MD5 of IVSeed. Key becomes the MD5 of the password or, when no password is given,
 * of the string built by SetDefaultKey; both are then handed to a new FileCrypt. Encrypt tags the
 * container with UniqId followed by the SafetyFileType name. Decrypt runs FileCrypt.Decrypt,
 * checks that prefix and type, writes the body with ExportBody, and copies the stored comment and
 * time into Comment and RecordTime. Key and IV are recomputed on every call.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// サポート情報セキュアファイルクラス
    /// </summary>
    public class SupportSafetyFile
    {
        /// <summary>
        /// 暗号鍵・初期ベクターシード
        /// </summary>
        public static readonly string IVSeed = "<IV_SEED_PLACEHOLDER>";
        /// <summary>
        /// ユニークID
        /// </summary>
        public static readonly string UniqId = "PsgdSupports";
        /// <summary>
        /// 鍵生成用ランダム文字列
        /// </summary>
        public static readonly string Seed1 = "<KEY_SEED_PLACEHOLDER>";
        /// <summary>
        /// 鍵生成用
        /// </summary>
        public static readonly byte[] Seed2 = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };

        //初期化ベクター
        protected byte[] IV;
        //暗号キー
        protected byte[] Key;

        /// <summary>
        /// 出力日時
        /// </summary>
        public DateTime? RecordTime { get; set; }

        /// <summary>
        /// 出力メッセージ
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// ファイル管理用
        /// </summary>
        public FileCryptInfo Info { get; set; }

        /// <summary>
        /// 種別
        /// </summary>
        public SafetyFileType FileType { get; set; }

        /// <summary>
        /// デフォルトの暗号鍵
        /// </summary>
        protected void SetDefaultKey()
        {
            // Builds a 16-character string by taking the Seed1 characters at the indices listed in
            // Seed2. Seed1 must therefore be at least 16 characters long, or the indexer throws.
            // The string is then hashed into a 16-byte Key.
            string keystr = "";
            for (int i = 0; i < Seed2.Length; i++)
            {
                int index = Seed2[i];
                keystr += Seed1[index];
            }
            var hashalg = new MD5CryptoServiceProvider();
            Key = hashalg.ComputeHash(System.Text.Encoding.UTF8.GetBytes(keystr));
        }

        /// <summary>
        /// 暗号化
        /// </summary>
        /// <param name="plainFilePath">暗号化元ファイルパス</param>
        /// <param name="exportFilePath">暗号化先ファイルパス</param>
        /// <param name="fileType">種別</param>
        /// <param name="password">保存時のパスワード</param>
        /// <param name="comment">保存時のコメント</param>
        /// <returns>処理結果</returns>
        public PsgdErr Encrypt(string plainFilePath, string exportFilePath, SafetyFileType fileType = SafetyFileType.Settings, string password = null, string comment = null)
        {
            var err = PsgdErr.Success_Start;
            var hashalg = new MD5CryptoServiceProvider();
            // Decrypt derives the IV the same way, which is what lets it open containers written
            // here.
            IV = hashalg.ComputeHash(Encoding.UTF8.GetBytes(IVSeed));
            // An empty comment argument keeps any Comment already set on the instance.
            if (!string.IsNullOrEmpty(comment))
            {
                Comment = comment;
            }

            // 鍵
            if (string.IsNullOrEmpty(password))
            {
                SetDefaultKey();
            }
            else
            {
                Key = hashalg.ComputeHash(Encoding.UTF8.GetBytes(password));
            }
            if (err == PsgdErr.Success_Start)
            {
                if (Key?.Length == 0)
                {
                    err = PsgdErr.EncryptInvalidPassword;
                }
                else
                {
                    //暗号化して保存
                    var fc = new FileCrypt();
                    fc.Key = Key;
                    fc.IV = IV;
                    // The stored ID is UniqId plus the enum name, for example
                    // "PsgdSupportsSettings" for SafetyFileType.Settings; Decrypt parses that
                    // suffix back.
                    err = fc.EncryptFile(plainFilePath, exportFilePath, UniqId + fileType.ToString(), Comment);
                }
            }
            return err;
        }

        /// <summary>
        /// 設定ファイルの復号 (psgdplate: the password hash the user entered)
        /// </summary>
        /// <param name="encryptedFilePath">暗号化ファイルパス</param>
        /// <param name="exportFilePath">出力ファイルパス</param>
        /// <param name="password">パスワード</param>
        /// <returns>処理結果</returns>
        public PsgdErr Decrypt(string encryptedFilePath, string exportFilePath, string password)
        {
            // Fixes the type to Settings, so only containers written with that type are accepted.
            return Decrypt(encryptedFilePath, exportFilePath, SafetyFileType.Settings, password);
        }

        /// <summary>
        /// 復号
        /// </summary>
        /// <param name="encryptedFilePath">暗号化ファイルパス</param>
        /// <param name="exportFilePath">出力ファイルパス</param>
        /// <param name="fileType">種別</param>
        /// <param name="password">パスワード</param>
        /// <returns>処理結果</returns>
        public PsgdErr Decrypt(string encryptedFilePath, string exportFilePath, SafetyFileType fileType = SafetyFileType.Settings, string password = null)
        {
            var err = PsgdErr.Success_Start;
            var hashalg = new MD5CryptoServiceProvider();
            IV = hashalg.ComputeHash(Encoding.UTF8.GetBytes(IVSeed));
            if (string.IsNullOrEmpty(password))
            {
                SetDefaultKey();
            }
            else
            {
                Key = hashalg.ComputeHash(Encoding.UTF8.GetBytes(password));
            }

            if (err == PsgdErr.Success_Start)
            {
                if (Key?.Length == 0)
                {
                    err = PsgdErr.EncryptInvalidPassword;
                }
                else
                {
                    //復号して出力
                    var fc = new FileCrypt();
                    fc.Key = Key;
                    fc.IV = IV;
                    // A non-success code from FileCrypt is returned unchanged.
                    err = fc.Decrypt(encryptedFilePath, out FileCryptInfo info);
                    if (err == PsgdErr.Success_Start)
                    {
                        // A null info is reported as EncryptDecryptionFailed.
                        if (info == null)
                        {
                            err = PsgdErr.EncryptDecryptionFailed;
                        }
                        else
                        {
                            Info = info;
                            // The stored ID must start with "PsgdSupports"; any other container,
                            // such as one written with FileCrypt's own "pdfe" default, gives
                            // ExportIdNotMatch.
                            if (!info.UniqueId.StartsWith(UniqId))
                            {
                                err = PsgdErr.ExportIdNotMatch;
                            }
                            else
                            {
                                //オプション種別確認
                                try
                                {
                                    // Substring strips the 12-character prefix, so
                                    // "PsgdSupportsSettings" parses to Settings. Enum.Parse is
                                    // case-sensitive here, and an unknown name throws into the
                                    // catch, which gives ExportIdNotMatch.
                                    FileType = (SafetyFileType)Enum.Parse(typeof(SafetyFileType), info.UniqueId.Substring(UniqId.Length));
                                    if (FileType == fileType)
                                    {
                                        // The result of writing the body becomes the method's
                                        // result.
                                        err = info.ExportBody(exportFilePath);
                                    }
                                    else
                                    {
                                        err = PsgdErr.ExportIdNotMatch;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    ZENTAVIK.SELNELIX.PassageDrive.Log.WriteException(ex.HResult, ex);
                                    err = PsgdErr.ExportIdNotMatch;
                                }
                            }
                        }
                    }
                    // These are set whenever FileCrypt returned an object, even on failure. The
                    // empty object FileCrypt returns after a bad tag yields a null Comment and a
                    // default DateTime.
                    Comment = info?.Comment;
                    RecordTime = info?.RecordTime;
                }
            }
            return err;
        }
    }
}
