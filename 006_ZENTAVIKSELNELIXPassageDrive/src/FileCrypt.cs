/*
 * Packs a file into an encrypted container and restores it. EncryptFile reads the whole plain file
 * into a FileCryptInfo together with an ID, a comment, a time and an MD5 hex digest of the body.
 * It XML-serializes that object through an AES CBC/PKCS7 CryptoStream, then writes the ASCII tag
 * "PDFE", a 4-byte ciphertext length and the ciphertext. DecryptFile and Decrypt both read the
 * container back, check the tag, decrypt and deserialize the object, and compare a fresh digest of
 * the body with the stored Hash. DecryptFile also checks the ID and writes the body out, while
 * Decrypt returns the object so the caller can write it later with ExportBody. FileCrypt's Key and
 * IV must be set before any of these calls, and every outcome comes back as a PsgdErr code.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZENTAVIK.SELNELIX.PassageDrive;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// 暗号化する際のデータ管理用クラス
    /// </summary>
    [Serializable()]
    public class FileCryptInfo
    {
        /// <summary>
        /// ユニークID
        /// </summary>
        public string UniqueId { get; set; }

        /// <summary>
        /// 記録日時
        /// </summary>
        public DateTime RecordTime { get; set; }

        /// <summary>
        /// コメント
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// ハッシュ値
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// ファイル本体
        /// </summary>
        public byte[] FileBody { get; set; }

        /// <summary>
        /// 文字列へ変換（確認用）
        /// </summary>
        /// <returns>文字列</returns>
        public override string ToString()
        {
            // FileBody is left out, so logging an instance shows only its metadata, as the exit
            // log of Decrypt does.
            return string.Format("UniqueId[{0}] RecordTime[{1}] Comment[{2}] Hash[{3}]", UniqueId, RecordTime, Comment, Hash);
        }

        /// <summary>
        /// Body部分の出力
        /// </summary>
        /// <param name="outputPath">出力先ファイルパス</param>
        /// <returns>出力結果</returns>
        public PsgdErr ExportBody(string outputPath)
        {
            // Creates or truncates outputPath and writes FileBody as its whole content. Only
            // errors raised inside the try become FileWrite, including a null FileBody. A failure
            // in File.Create, such as a missing folder, propagates to the caller.
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, "output[" + outputPath + "]");

            PsgdErr err = PsgdErr.Success_Start;

            // Writeで、バイト配列をファイルへ書き込む
            using (FileStream outFs = File.Create(outputPath))
            {
                try
                {
                    outFs.Write(FileBody, 0, FileBody.Length);
                    err = PsgdErr.Success_Start;
                }
                catch (Exception)
                {
                    err = PsgdErr.FileWrite;
                }
            }
            
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)err);
            return err;
        }
    }

    /// <summary>
    /// ファイル暗号化クラス
    /// </summary>
    public class FileCrypt
    {
        /// <summary>
        /// Backing field for Password; the setter derives Key from it.
        /// </summary>
        private string password;

        /// <summary>
        /// パスワード（セット時に自動的に暗号キーを生成）
        /// </summary>
        public string Password 
        { 
            get { return this.password; }
            set
            {
                this.password = value;
                // A null or empty password leaves Key unchanged, so assigning "" does not clear a
                // key derived earlier. A password made only of spaces is still hashed.
                if (!string.IsNullOrEmpty(this.password)) //空のスペース文字除外
                {
                    using (var hashalg = new MD5CryptoServiceProvider())
                    {
                        // MD5 always yields 16 bytes, so any password gives a 16-byte key.
                        Key = hashalg.ComputeHash(Encoding.UTF8.GetBytes(this.password));
                    }
                }
            }
        }
        /// <summary>
        /// 暗号キー
        /// </summary>
        public byte[] Key { get; set; }
        /// <summary>
        /// 暗号化用ベクトル
        /// </summary>
        public byte[] IV { get; set; }

        /// <summary>
        /// RJIndael(AES)のクラスインスタンスを作る
        /// </summary>
        /// <returns></returns>
        private Aes CreateInstance()
        {
            // Builds a new Aes object from the current Key and IV on every call. Key and IV must
            // already hold valid lengths, or the assignments below throw.
            Aes aes = Aes.Create();
            aes.BlockSize = 128;
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // Assigning Key sets KeySize to the key's own length, so the 16-byte MD5 keys used in
            // this code run AES with a 128-bit key.
            aes.Key = this.Key;
            // The IV must be 16 bytes to match the 128-bit block; the MD5-derived IVs used by
            // SupportSafetyFile have that length.
            aes.IV = this.IV;
            return aes;
        }

        /// <summary>
        /// ファイル暗号化処理
        /// </summary>
        /// <param name="plainPath">暗号化元ファイルパス</param>
        /// <param name="outputPath">出力ファイルパス</param>
        /// <param name="uniqueID">ユニークID</param>
        /// <param name="comment">コメント</param>
        /// <param name="recordTime">記録日時（省略時は現在日時）</param>
        /// <returns>処理結果</returns>
        public PsgdErr EncryptFile(string plainPath, string outputPath, string uniqueID, string comment = null, DateTime? recordTime = null)
        {
            // Writes the container to outputPath. A null uniqueID is stored as "pdfe", and a
            // missing recordTime becomes the current local time. Key and IV must be non-null
            // arrays before the call; the length check below runs outside the try.
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, "input[" + plainPath + "] output[" + outputPath +"] uniqueID[" + uniqueID + "] comment[" + comment + "]");

            // Inside the try, err is only ever set to Success_Start, which lets the catch tell
            // that no specific code was chosen.
            var err = PsgdErr.Success_Start;
            //初期化時の処理でチェック
            if (Key.Length == 0 || IV.Length == 0)
            {
                err = PsgdErr.Start_EncryptError;
            }
            else
            {
                try
                {
                    using (Aes aes = CreateInstance())
                    {
                        using (var inFs = File.OpenRead(plainPath))
                        {
                            // The output file is created before anything is read, so a later
                            // failure leaves a partial file that the outer catch deletes.
                            using (var outFs = File.Create(outputPath))
                            {
                                // The ciphertext is collected in memory first because its length
                                // has to be written in front of it.
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    using (var encryptor = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                                    {
                                        //暗号化する際の情報
                                        var selnelixFile = new FileCryptInfo()
                                        {
                                            UniqueId = uniqueID ?? "pdfe", //pdfe = PassageDriveEncrypt
                                            Comment = comment,
                                            RecordTime = recordTime ?? DateTime.Now,
                                        };

                                        // 暗号化するデータを配列へ読み込む
                                        selnelixFile.FileBody = new byte[inFs.Length];
                                        // The whole input is read in a single Read call into an
                                        // array sized to the file length.
                                        try
                                        {
                                            inFs.Read(selnelixFile.FileBody, 0, selnelixFile.FileBody.Length);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.WriteException(ex.HResult, ex);
                                            // The exception was already logged here, so the outer
                                            // catch does not log this PsgdException a second time.
                                            throw new PsgdException(PsgdErr.FileRead);
                                        }
                                        // ファイルのデータからハッシュ値を得る
                                        using (var hashalg = new MD5CryptoServiceProvider())
                                        {
                                            // The digest covers the plain body before
                                            // serialization. BitConverter.ToString renders the 16
                                            // bytes as 47 characters of uppercase hex pairs joined
                                            // by hyphens.
                                            byte[] orgHash = hashalg.ComputeHash(selnelixFile.FileBody);
                                            selnelixFile.Hash = BitConverter.ToString(orgHash);
                                        }
                                        //まずFileCryptInfo情報を読み込ませる and シリアライズ
                                        var ns = new System.Xml.Serialization.XmlSerializerNamespaces();
                                        // An empty prefix mapped to an empty namespace stops
                                        // XmlSerializer from adding the xsi and xsd declarations
                                        // to the root element.
                                        ns.Add(string.Empty, string.Empty);
                                        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(FileCryptInfo));
                                        // XmlSerializer writes the byte[] FileBody as base64 text,
                                        // so the plaintext is about four thirds of the body size
                                        // plus the metadata elements.
                                        serializer.Serialize(encryptor, selnelixFile, ns);
                                        // FlushFinalBlock pads the data and writes the last block;
                                        // without it, ms.Length would not yet include that block.
                                        // For example, 1000 bytes of XML become 1008 bytes of
                                        // ciphertext (63 blocks), and an exact multiple of 16
                                        // gains one full padding block.
                                        encryptor.FlushFinalBlock();
                                        try
                                        {
                                            // PDFE = (P)ass(D)rive (E)ncryption たぶん「P」とか「D」とか「s」とかは被りかねない（機能名が同じなので）
                                            outFs.Write(Encoding.UTF8.GetBytes("PDFE"), 0, 4);
                                            // The container layout is: bytes 0–3 hold the tag,
                                            // bytes 4–7 the ciphertext length, and ciphertext
                                            // follows from byte 8. The 1008-byte example therefore
                                            // gives a 1016-byte file.
                                            int outlen = (int)ms.Length;
                                            // BitConverter uses the machine's byte order, which is
                                            // little-endian on x86 and x64. The decrypt methods
                                            // read the value back with BitConverter.ToInt32 in the
                                            // same order.
                                            outFs.Write(BitConverter.GetBytes(outlen), 0, 4); //ファイルサイズを先頭に記載してキリの良い位置で書き出すことにした
                                            outFs.Write(ms.ToArray(), 0, (int)ms.Length);
                                            
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.WriteException(ex.HResult, ex);
                                            throw new PsgdException(PsgdErr.FileWrite);
                                        }
                                        err = PsgdErr.Success_Start;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!(ex is PsgdException))
                    {
                        Log.WriteException(ex.HResult, ex);
                    }
                    // Because err is still Success_Start for every exception caught here, each
                    // one, including the PsgdExceptions thrown above, is returned as
                    // EncryptInternalException.
                    if (err == PsgdErr.Success_Start)
                    {
                        err = PsgdErr.EncryptInternalException;
                    }

                    //失敗した場合は作ったファイルを削除する
                    try
                    {
                        // By this point the using blocks have closed outFs, so the partial output
                        // can be deleted. Errors from the delete are swallowed, so the returned
                        // code stays the one set above.
                        if (File.Exists(outputPath))
                        {
                            File.Delete(outputPath);
                        }
                    }
                    catch (Exception) { }
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)err);
            return err;
        }

        /// <summary>
        /// ファイル復号処理
        /// </summary>
        /// <param name="encryptPath">暗号化されたファイルパス</param>
        /// <param name="outputPath">出力ファイルパス</param>
        /// <param name="uniqueId">ユニークID</param>
        /// <param name="comment">コメント（出力）</param>
        /// <param name="recordTime">記録された日時</param>
        /// <returns>処理結果</returns>
        public PsgdErr DecryptFile(string encryptPath, string outputPath, string uniqueId, out string comment, out DateTime? recordTime)
        {
            // Restores the body of a container to outputPath. The stored comment and time are
            // returned only on full success. uniqueId is checked against the stored ID only when
            // both are non-empty.
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, "input[" + encryptPath + "] output[" + outputPath + "] uniqueID[" + uniqueId + "]");

            // Start_FileError stays as the result when an exception hits before a more specific
            // code is set. A missing input file, or one shorter than 4 bytes (where Array.Copy
            // throws), therefore returns Start_FileError.
            var err = PsgdErr.Start_FileError;
            // Both out parameters are assigned first so that every return path, including the
            // early Start_EncryptError path, leaves them defined.
            comment = null; recordTime = null;
            //初期化時の処理でチェック
            if (Key.Length == 0 || IV.Length == 0)
            {
                err = PsgdErr.Start_EncryptError;
            }
            else
            {
                try
                {
                    using (Aes aes = CreateInstance())
                    {
                        using (var inFs = File.OpenRead(encryptPath))
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // The output file is created before the container has been
                                // checked.
                                using (var outFs = File.Create(outputPath))
                                {
                                    FileCryptInfo selnelixFile = new FileCryptInfo();

                                    //ファイル以上確認
                                    int pos = 0;
                                    // The whole container is read into memory with a single Read,
                                    // and its length is cast to int.
                                    int inLen = (int)inFs.Length;
                                    byte[] wkBuff = new byte[inLen];
                                    inFs.Read(wkBuff, 0, inLen);

                                    var fileType = new byte[4];
                                    Array.Copy(wkBuff, 0, fileType, 0, 4); //先頭4桁
                                    pos += 4;
                                    byte[] fileId = Encoding.UTF8.GetBytes("PDFE");
                                    // A tag mismatch sets FileBadType without throwing, so no
                                    // decryption is attempted and the catch is not entered.
                                    if (!fileType.SequenceEqual(fileId))
                                    {
                                        err = PsgdErr.FileBadType;
                                    }
                                    else
                                    {
                                        // The length is read from offset 4, and that many bytes
                                        // are taken from offset 8. A stored length larger than the
                                        // remaining bytes makes ms.Write throw, and the call
                                        // returns Start_FileError.
                                        int fileLen = BitConverter.ToInt32(wkBuff, 4);
                                        pos += 4;

                                        ms.Write(wkBuff, pos, fileLen);
                                        ms.Flush();
                                        // The stream is rewound so the decrypting CryptoStream
                                        // reads the ciphertext from its first byte.
                                        ms.Seek(0, SeekOrigin.Begin);

                                        using (var decryptor = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                                        {
                                            // デシリアライズしてデータを復元
                                            try
                                            {
                                                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(FileCryptInfo));
                                                // Deserialize pulls plaintext through the decryptor.
                                                // A wrong key or IV normally surfaces here as a
                                                // padding error or as unreadable XML.
                                                selnelixFile = (FileCryptInfo)serializer.Deserialize(decryptor);
                                            }
                                            catch (Exception ex)
                                            {
                                                // The code is set before rethrowing, so the outer
                                                // catch keeps EncryptDecryptionFailed and deletes
                                                // the output file.
                                                err = PsgdErr.EncryptDecryptionFailed;
                                                //デシリアライズできない（鍵が違う）場合は、Cryptoの結果でExceptionが発生する
                                                throw ex;
                                            }
                                        }

                                        // ファイルのデータからハッシュ値を得る
                                        string compHash;
                                        using (var hashalg = new MD5CryptoServiceProvider())
                                        {
                                            //ハッシュ値を得る
                                            byte[] compareHash = hashalg.ComputeHash(selnelixFile.FileBody);
                                            compHash = BitConverter.ToString(compareHash);
                                        }

                                        // The digests are compared ignoring case. A stored Hash
                                        // that is null never equals the recomputed one, which
                                        // gives EncryptInvalidHash.
                                        if (string.Compare(selnelixFile.Hash, compHash, true) != 0)
                                        {
                                            err = PsgdErr.EncryptInvalidHash;
                                        }
                                        else if (!string.IsNullOrEmpty(selnelixFile.UniqueId) && !string.IsNullOrEmpty(uniqueId) && selnelixFile.UniqueId != uniqueId)
                                        {
                                            // An empty stored ID or an empty uniqueId argument
                                            // skips this check, so any ID is accepted when either
                                            // side is empty.
                                            err = PsgdErr.ExportIdNotMatch;
                                        }
                                        else
                                        {
                                            //コメントの設定
                                            comment = selnelixFile.Comment;
                                            // The comment and time reach the caller only on this
                                            // path, after both the hash and the ID checks pass.
                                            recordTime = selnelixFile.RecordTime;

                                            try
                                            {
                                                outFs.Write(selnelixFile.FileBody, 0, selnelixFile.FileBody.Length);
                                            }
                                            catch (Exception) 
                                            {
                                                err = PsgdErr.FileWrite;
                                                // The rethrow carries FileWrite to the outer catch,
                                                // which keeps that code and deletes the partial
                                                // file.
                                                throw;
                                            }
                                            err = PsgdErr.Success_Start;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!(ex is PsgdException))
                    {
                        Log.WriteException(ex.HResult, ex);
                    }
                    // Codes already set inside the try, such as FileWrite, EncryptDecryptionFailed
                    // or Start_FileError, are kept; only Success_Start is replaced.
                    if (err == PsgdErr.Success_Start)
                    {
                        err = PsgdErr.EncryptInternalException;
                    }
                    //失敗した場合は作ったファイルを削除する
                    try
                    {
                        if (File.Exists(outputPath))
                        {
                            File.Delete(outputPath);
                        }
                    }
                    catch (Exception) { }
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)err, "comment[" + comment +"]");
            return err;
        }

        /// <summary>
        /// ファイル復号用の前処理（FileCryptInfoでやりとり部分まで）
        /// </summary>
        /// <param name="encryptPath">暗号化ファイルパス</param>
        /// <param name="info">復号結果（FileCryptInfo型）</param>
        /// <returns>処理結果</returns>
        public PsgdErr Decrypt(string encryptPath, out FileCryptInfo info)
        {
            // Does the same container parsing, decryption and hash check as DecryptFile, but
            // writes no file and checks no ID. info is returned even when the hash does not match,
            // so the caller can still inspect it.
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, "input[" + encryptPath + "]");

            var err = PsgdErr.Start_FileError;
            info = null;
            //初期化時の処理でチェック
            if (Key.Length == 0 || IV.Length == 0)
            {
                err = PsgdErr.Start_EncryptError;
            }
            else
            {
                try
                {
                    using (Aes aes = CreateInstance())
                    {
                        using (var inFs = File.OpenRead(encryptPath))
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // From here on, a bad tag, a short file or a failed decryption
                                // leaves the caller with this empty FileCryptInfo rather than
                                // null.
                                info = new FileCryptInfo();

                                //ファイル以上確認
                                int pos = 0;
                                int inLen = (int)inFs.Length;
                                byte[] wkBuff = new byte[inLen];
                                inFs.Read(wkBuff, 0, inLen);

                                var fileType = new byte[4];
                                Array.Copy(wkBuff, 0, fileType, 0, 4); //先頭4桁
                                pos += 4;
                                byte[] fileId = Encoding.UTF8.GetBytes("PDFE");
                                if (!fileType.SequenceEqual(fileId))
                                {
                                    err = PsgdErr.FileBadType;
                                }
                                else
                                {
                                    int fileLen = BitConverter.ToInt32(wkBuff, 4);
                                    pos += 4;

                                    ms.Write(wkBuff, pos, fileLen);
                                    ms.Flush();
                                    ms.Seek(0, SeekOrigin.Begin);

                                    using (var decryptor = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                                    {
                                        // デシリアライズしてデータを復元
                                        try
                                        {
                                            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(FileCryptInfo));
                                            // If deserialization throws, info keeps the empty
                                            // object assigned above.
                                            info = (FileCryptInfo)serializer.Deserialize(decryptor);
                                        }
                                        catch (Exception ex)
                                        {
                                            err = PsgdErr.EncryptDecryptionFailed;
                                            //デシリアライズできない（鍵が違う）場合は、Cryptoの結果でExceptionが発生する
                                            throw ex;
                                        }
                                    }

                                    // ファイルのデータからハッシュ値を得る
                                    string compHash;
                                    using (var hashalg = new MD5CryptoServiceProvider())
                                    {
                                        //ハッシュ値を得る
                                        byte[] compareHash = hashalg.ComputeHash(info.FileBody);
                                        compHash = BitConverter.ToString(compareHash);
                                    }

                                    // On a mismatch, info still holds the deserialized data,
                                    // including FileBody.
                                    if (string.Compare(info.Hash, compHash, true) != 0)
                                    {
                                        err = PsgdErr.EncryptInvalidHash;
                                    }
                                    else
                                    {
                                        err = PsgdErr.Success_Start;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!(ex is PsgdException))
                    {
                        Log.WriteException(ex.HResult, ex);
                    }
                    // As in DecryptFile, only a Success_Start left at catch time becomes
                    // EncryptInternalException.
                    if (err == PsgdErr.Success_Start)
                    {
                        err = PsgdErr.EncryptInternalException;
                    }
                }
            }
            // The null-conditional call covers the paths where info was never assigned.
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)err, info?.ToString());
            return err;
        }
    }
}
