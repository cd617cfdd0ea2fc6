/*
 * Tracks one cached file by its path. Each instance carries a lowercase GUID identity, a record
 * date, a status and a saved flag, and reads the file's size, last-write time and Win32 attributes
 * from disk each time they are asked for. The constructor stores the last-write time as a
 * baseline. Compare checks that baseline against another instance's current disk time, along with
 * Id, RecordDate, Status and a case-insensitive path match. Renames only rewrite the stored path
 * strings. Equality and hashing use Id alone.
 */
using System;
using System.IO;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class RemoteStorageCacheViewInfo : IEquatable<RemoteStorageCacheViewInfo>
    {
        public DateTime RecordDate { get; set; }
        public string Id { get; set; }
        public string FilePath { get; set; }
        public string DirPath { get; private set; }
        public string OffsetDirPath { get; set; }
        public string FileName { get; private set; }
        /// <summary>
        /// Nothing is cached: each read builds a new FileInfo, and the value is 0 when FilePath is
        /// null or the read throws.
        /// </summary>
        public long FileSize
        {
            get
            {
                return GetFileSize();
            }
        }
        public DateTime LastWriteDate
        {
            get
            {
                return GetFileLastWriteDate();
            }
        }
        public RemoteStorageFileCacheViewStatus Status { get; set; }
        public bool Saved { get; set; }
        /// <summary>
        /// Last-write time taken at construction; Compare uses it as the baseline, and it stays
        /// MinValue when the constructor gets a null path.
        /// </summary>
        DateTime compLastWriteDate = DateTime.MinValue;
        public RemoteStorageCacheViewInfo(string filePath)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, filePath, "RemoteStorageCacheViewInfo");
            Id = null;
            FilePath = null;
            DirPath = null;
            FileName = null;
            // With a null path, Id and the path fields stay null, so Equals treats any two such
            // instances as equal and GetHashCode returns 0 for them.
            if (filePath != null)
            {
                Id = System.Guid.NewGuid().ToString("D").ToLower();
                // The default DateTime value, equal to DateTime.MinValue, until a caller sets
                // RecordDate.
                RecordDate = new DateTime();
                FilePath = filePath;
                // TrimEnd keeps DirPath free of a trailing backslash; for example "C:\\a\\b.txt"
                // gives "C:\\a".
                DirPath = System.IO.Path.GetDirectoryName(FilePath).TrimEnd('\\');
                FileName = System.IO.Path.GetFileName(FilePath);
                OffsetDirPath = null;
                // Reads the file on disk now, so this must follow the FilePath assignment.
                compLastWriteDate = LastWriteDate;
                Saved = false;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "RemoteStorageCacheViewInfo");
        }
        public int RenameDir(string newDirPath)
        {
            // Return codes are 0 for success, 1 for a null argument and 2 when building the path
            // throws.
            int rc = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "RenameDir");
            if (newDirPath == null) rc = 1;
            if (rc == 0)
            {
                try
                {
                    // Keeps the current FileName under the new directory; "D:\\x\\" with FileName
                    // "b.txt" gives "D:\\x\\b.txt", and DirPath becomes "D:\\x".
                    FilePath = newDirPath.TrimEnd('\\') + "\\" + FileName;
                    DirPath = System.IO.Path.GetDirectoryName(FilePath).TrimEnd('\\');
                    FileName = System.IO.Path.GetFileName(FilePath);
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "RenameDir");
                    rc = 2;
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, rc, null, "RenameDir");
            return rc;
        }
        public int RenameFile(string newFilePath)
        {
            int rc = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "RenameFile");
            if (newFilePath == null) rc = 1;
            if (rc == 0)
            {
                try
                {
                    // Unlike RenameDir, the whole path is replaced, so both DirPath and FileName
                    // are taken from the new path.
                    FilePath = newFilePath;
                    DirPath = System.IO.Path.GetDirectoryName(FilePath).TrimEnd('\\');
                    FileName = System.IO.Path.GetFileName(FilePath);
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "RenameFile");
                    rc = 2;
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, rc, null, "RenameFile");
            return rc;
        }
        private long GetFileSize()
        {
            long value = 0;
            int rc = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetFileSize");
            try
            {
                if (FilePath != null)
                {
                    System.IO.FileInfo fileInfo = new FileInfo(FilePath);
                    value = fileInfo.Length;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "GetFileSize");
                rc = 1;
            }
            // The detail line, with path and size, is only formatted and written when the system
            // log level is Debug.
            if (Settings.SystemLogLevel == LogLevels.Debug)
                Log.Write(LogLevels.Debug, LogTypes.Information, rc, string.Format("{0}, {1}", FilePath, value), "GetFileSize");
            Log.Write(LogLevels.Debug, LogTypes.Exit, rc, null, "GetFileSize");
            return value;
        }
        private DateTime GetFileLastWriteDate()
        {
            int rc = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetFileLastWriteDate");
            // Stays the default DateTime when FilePath is null or the FileInfo read throws.
            DateTime value = new DateTime();
            try
            {
                if (FilePath != null)
                {
                    System.IO.FileInfo fileInfo = new FileInfo(FilePath);
                    value = fileInfo.LastWriteTime;
                }
            }
            catch (Exception ex)
            {
                rc = 1; Log.WriteException(ex.HResult, ex, "GetFileLastWriteDate");
            }
            if (Settings.SystemLogLevel == LogLevels.Debug)
                Log.Write(LogLevels.Debug, LogTypes.Information, rc, FilePath + ", " + value.ToString("G"), "GetFileLastWriteDate");
            Log.Write(LogLevels.Debug, LogTypes.Exit, rc, null, "GetFileLastWriteDate");
            return value;
        }
        public Win32API.FileAttributes GetFileAttributes()
        {
            int rc = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetFileAttributes");
            // Archive is what the caller gets if the Win32API call throws.
            Win32API.FileAttributes value = Win32API.FileAttributes.Archive;
            try
            {
                value = Win32API.GetFileAttributes(FilePath);
            }
            catch (Exception ex)
            {
                rc = 1; Log.WriteException(ex.HResult, ex, "GetFileAttributes");
            }
            if (Settings.SystemLogLevel == LogLevels.Debug)
                Log.Write(LogLevels.Debug, LogTypes.Information, rc, string.Format("{0}, {1}", FilePath, value), "GetFileAttributes");
            Log.Write(LogLevels.Debug, LogTypes.Exit, rc, null, "GetFileAttributes");
            return value;
        }
        public bool SetFileAttributes(Win32API.FileAttributes attributes)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "SetFileAttributes");
            bool rc = false;
            try
            {
                // Passes Win32API's result through; an exception is logged and reported as false.
                rc = Win32API.SetFileAttributes(FilePath, attributes);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "SetFileAttributes");
                rc = false;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, rc.ToString(), "SetFileAttributes");
            return rc;
        }
        public bool RequestUncache()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, FilePath, "RequestUncache");
            int rc = 0;
            // The result is true only when UncacheFile returns 0; exceptions from it are not
            // caught here.
            rc = Env.RemoteStorageApp.UncacheFile(FilePath);
            bool result;
            if (rc != 0)
                result = false;
            else
                result = true;
            Log.Write(LogLevels.Debug, LogTypes.Exit, rc, "", "RequestUncache");
            return result;
        }
        public bool Compare(RemoteStorageCacheViewInfo info)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Compare");
            bool rc = true;
            try
            {
                // Checks stop at the first mismatch. A null info throws inside the try and yields
                // false. The last check compares this instance's stored baseline with info's live
                // disk time. If the file was written after construction, the result is false even
                // when info is this same instance.
                if (Id != info.Id)
                    rc = false;
                else if (RecordDate != info.RecordDate)
                    rc = false;
                else if (Status != info.Status)
                    rc = false;
                else if (string.Compare(FilePath, info.FilePath, true) != 0)
                    rc = false;
                else if (compLastWriteDate != info.LastWriteDate)
                    rc = false;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Compare");
                rc = false;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, rc.ToString(), "Compare");
            return rc;
        }

        #region IEquatable<RemoteStorageCacheViewInfo> Interface

        public bool Equals(RemoteStorageCacheViewInfo other)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Equals");
            // Only Id counts, so two instances for the same path with different Ids are unequal.
            bool rc = other != null && Id == other.Id;
            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, rc.ToString(), "Equals");
            return rc;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RemoteStorageCacheViewInfo);
        }

        public override int GetHashCode()
        {
            // Hashes the same Id that Equals compares, so equal instances share a hash; a null Id
            // hashes to 0.
            return Id == null ? 0 : Id.GetHashCode();
        }

        #endregion
    }
}
