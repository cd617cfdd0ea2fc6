/*
 * Static helpers for walking the file system, converting drive letters to bits, cleaning file
 * names, writing Active Setup registry keys, checking XML files, handling INI-style profile files
 * and formatting sizes. The two directory walkers enumerate with FindFirstFileW/FindNextFile. Each
 * descends into a subdirectory as soon as it meets one and closes its own find handle in finally.
 * DirectoryListing passes running totals through Listing by ref. The profile reader and writer map
 * the file into memory and read it line by line. The writer rebuilds the whole text in a
 * StringBuilder and rewrites the file at its exact size. Most methods log entry and exit and turn
 * exceptions into a logged error code, false or a default.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.Management;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.MemoryMappedFiles;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public static class Utility
    {

        // remove readonly attribute of the contents of dir
        public static int RemoveReadonlyAttribute(string dir)
        {
            // Returns 0, or 1 when an exception is caught at this level of the recursion; each
            // nested call for a subdirectory logs and returns its own code.
            int res = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "RemoveReadonlyAttribute");
            // Win32 reports a failed FindFirstFileW as handle value -1; starting findHandle at
            // that value lets finally skip FindClose when no search was opened.
            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            Win32API.WIN32_FIND_DATAW findData;
            IntPtr findHandle = INVALID_HANDLE_VALUE;
            try
            {
                // A trailing separator lets the pattern and child paths join correctly: "C:\data"
                // becomes "C:\data\", is searched as "C:\data\*", and a child "a.txt" becomes
                // "C:\data\a.txt".
                dir += dir.EndsWith(@"\") ? "" : @"\";
                findHandle = Win32API.FindFirstFileW(dir + "*", out findData);
                // When the search fails the handle stays invalid, the loop is skipped and 0 is
                // returned with nothing changed.
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        // Every non-root directory lists its own "." and ".." entries, and
                        // recursing into them would never end; in a do-while, continue still jumps
                        // to the FindNextFile condition, so the search advances.
                        if (findData.cFileName == "." || findData.cFileName == "..")
                        {
                            continue;
                        }

                        string pathName = dir + findData.cFileName;

                        if ((findData.dwFileAttributes & Win32API.FileAttributes.Directory) != 0)
                        {
                            // Children are cleared first, then this directory's own read-only bit
                            // just below.
                            RemoveReadonlyAttribute(pathName);
                            Win32API.FileAttributes attributes;
                            attributes = Win32API.GetFileAttributes(pathName);
                            // The mask keeps every bit except Readonly, so only that bit is
                            // cleared and all other attributes are written back unchanged; if
                            // Readonly is 0x1 the mask is 0xFFFFFFFE.
                            attributes &= (Win32API.FileAttributes)(0xFFFFFFFF - (uint)Win32API.FileAttributes.Readonly);
                            Win32API.SetFileAttributes(pathName, attributes);
                        }
                        else
                        {
                            // Files get the same read-only clearing, without recursion.
                            Win32API.FileAttributes attributes;
                            attributes = Win32API.GetFileAttributes(pathName);
                            attributes &= (Win32API.FileAttributes)(0xFFFFFFFF - (uint)Win32API.FileAttributes.Readonly);
                            Win32API.SetFileAttributes(pathName, attributes);
                        }
                    } while (Win32API.FindNextFile(findHandle, out findData));
                }
            }

            catch (Exception ex)
            {
                // Entries handled before the exception keep their cleared attribute; the walk at
                // this level stops here.
                Log.WriteException(ex.HResult, ex, "RemoveReadonlyAttribute");
                res = 1;
            }

            finally
            {
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    Win32API.FindClose(findHandle);
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, res, null, "RemoveReadonlyAttribute");
            return res;

        }
        // make directory listing to listFile
        public static int DirectoryListing(string dir, string listFile)
        {
            // Result is Listing's code for the top directory (0 or 1), or 2 when opening or
            // writing listFile throws.
            int res = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "DirectoryListing");
            try
            {
                // Totals shared by every recursion level through ref parameters: directories below
                // dir (dir itself is not counted), files, and the sum of file sizes in bytes.
                long listDirs = 0;
                long listFiles = 0;
                long listSize = 0;

                // The StreamWriter path constructor creates listFile or overwrites an existing one
                // and writes UTF-8; using closes it after the footer.
                using (StreamWriter list = new StreamWriter(listFile))
                {
                    if (list != null)
                    {
                        res = Listing(list, dir, ref listDirs, ref listFiles, ref listSize);
                        // The footer follows the file lines, for example "Dirs = 2", "Files = 10"
                        // and "Size = 40960" between two rules of equals signs.
                        list.WriteLine();
                        list.WriteLine("===========================================================================");
                        list.WriteLine("Dirs = " + listDirs.ToString());
                        list.WriteLine("Files = " + listFiles.ToString());
                        list.WriteLine("Size = " + listSize.ToString());
                        list.WriteLine("===========================================================================");
                    }
                    else
                    {
                        res = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "DirectoryListing");
                res = 2;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, res, null, "DirectoryListing");
            return res;

        }



        // make directory listing of dir to list
        static int Listing(StreamWriter list, string dir, ref long listDirs, ref long listFiles, ref long listSize)
        {
            // Returns 0, or 1 when this level catches an exception; the caller's result reflects
            // only the top directory's call.
            int res = 0;
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "Listing");
            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            Win32API.WIN32_FIND_DATAW findData;
            IntPtr findHandle = INVALID_HANDLE_VALUE;
            try
            {
                // Same separator rule as RemoveReadonlyAttribute: the pattern becomes dir\* and
                // children join as dir\name.
                dir += dir.EndsWith(@"\") ? "" : @"\";
                findHandle = Win32API.FindFirstFileW(dir + "*", out findData);
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        if (findData.cFileName == "." || findData.cFileName == "..")
                        {
                            continue;
                        }

                        string pathName = dir + findData.cFileName;
                        if ((findData.dwFileAttributes & Win32API.FileAttributes.Directory) != 0)
                        {
                            // Subdirectories are descended into and counted but get no line of
                            // their own; only files are written. The nested call's return code is
                            // not used.
                            Listing(list, pathName, ref listDirs, ref listFiles, ref listSize);
                            listDirs += 1;
                        }
                        else
                        {
                            listFiles += 1;
                            // WIN32_FIND_DATAW splits the size into two 32-bit halves and the high
                            // half is scaled by 2^32: high 1 and low 5 give 4294967301 bytes.
                            listSize += ((long)findData.nFileSizeHigh * 0x100000000 + (long)findData.nFileSizeLow);
                            // Each file line is the attributes, a comma, then the full path. When
                            // the attribute enum formats as comma-separated flag names, "A, B"
                            // becomes "A | B", so the comma before the path is the only one this
                            // code adds; the path itself may still contain commas.
                            list.WriteLine(findData.dwFileAttributes.ToString().Replace(",", " |") + "," + pathName);
                        }
                    } while (Win32API.FindNextFile(findHandle, out findData));
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Listing");
                res = 1;
            }
            finally
            {
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    Win32API.FindClose(findHandle);
                }
            }


            Log.Write(LogLevels.Debug, LogTypes.Exit, res, null, "Listing");
            return res;
        }

        public static DriveBits ConvertCharToDriveBits(char driveLetter)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "ConvertCharToDriveBits");
            DriveBits drives = DriveBits.Unknown;
            try
            {
                // One bit per drive letter, counted from A after uppercasing: 'a' gives bit 0
                // (value 1), 'c' gives 1 << 2 = 4, and 'Z' gives bit 25 (0x2000000). The result
                // stays Unknown only if this line throws.
                drives = (DriveBits)(uint)(1 << (driveLetter.ToString().ToUpper()[0] - 'A'));
            }
            catch (Exception excp)
            {
                Log.WriteException(excp.HResult, excp, "ConvertCharToDriveBits");
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, $"driveBits:{drives}", "ConvertCharToDriveBits");
            return drives;
        }

        public static string RemoveInvalidFileNameChars(string str)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, str, "RemoveInvalidFileNameChars");
            // A null string is returned as is, and on an exception the original string is
            // returned.
            String res = str;
            try
            {

                if (str != null)
                {
                    // Characters are removed, not replaced: on Windows "a:b?.txt" becomes
                    // "ab.txt", and a string made only of invalid characters becomes empty.
                    char[] invalidChars = Path.GetInvalidFileNameChars();
                    res = new string(
                      str.Where(c => !invalidChars.Contains(c))
                      .ToArray());
                }
            }
            catch (Exception excp)
            {
                Log.WriteException(excp.HResult, excp, "RemoveInvalidFileNameChars");
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, res, "RemoveInvalidFileNameChars");
            return res;
        }

        public static void InitLooper(bool create = true)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "InitLooper");
            // Per-user step. Under the system account it returns at once, without touching the
            // registry and without an exit log entry. InitLooperMaster is the system-only
            // counterpart.
            if (Env.User.IsSystem)
            {
                return;
            }

            // Same subkey path as the key InitLooperMaster writes under HKLM, here under the
            // current user's hive.
            string keyName = @"Software\Microsoft\Active Setup\Installed Components\{PassageDrive}";
            try
            {
                // Passing false means a missing key is not an error; the old key and all its
                // subkeys are removed before any new one is made.
                Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
            }
            catch (Exception excp)
            {
                Log.WriteException(excp.HResult, excp, "InitLooper");
            }

            // With create false the call only clears the per-user key.
            if (create)
            {
                try
                {
                    // A volatile key lives only in memory and is not saved, so it disappears once
                    // the user's hive is unloaded or the system restarts.
                    using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(keyName, true, RegistryOptions.Volatile))
                    {
                        // In a custom format string, "/" and ":" become the current culture's date
                        // and time separators, so the stored text can vary by culture; HH gives a
                        // 24-hour clock.
                        rk.SetValue("LastDate", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                }
                catch (Exception excp)
                {
                    Log.WriteException(excp.HResult, excp, "InitLooper");
                }
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "InitLooper");
        }

        public static void InitLooperMaster()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "InitLooperMaster");
            // System-only: any other account returns at once with no registry change.
            if (!Env.User.IsSystem)
            {
                return;
            }

            string keyName = @"Software\Microsoft\Active Setup\Installed Components\{PassageDrive}";

            try
            {
                // Opens or creates the key with write access under the local machine hive.
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(keyName, true))
                {
                    // The quotes keep a path with spaces together as one command: an install dir
                    // of C:\Program Files\App yields "C:\Program Files\App\psgdinit.exe", quotes
                    // included.
                    string stubPath = "\"" + Env.InstallDir.ExpandPathWithoutBackslash + @"\psgdinit.exe" + "\"";
                    rk.SetValue("StubPath", stubPath);
                    // A null name writes the key's default, unnamed value.
                    rk.SetValue(null, Env.ProductShortName);
                }
            }
            catch (Exception excp)
            {
                Log.WriteException(excp.HResult, excp, "InitLooperMaster");
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, null, "InitLooperMaster");
        }

        public static bool CheckReadXmlFile(string xmlFilePath)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "CheckReadXmlFile");
            bool result = false;
            try
            {
                // The DataSet is only a probe and is thrown away. Success means the file could be
                // opened and parsed as DataSet XML, including any inline schema. A missing file,
                // malformed XML or data that conflicts with its schema gives false.
                DataSet test = new DataSet("UsersXml");
                test.ReadXml(xmlFilePath, XmlReadMode.ReadSchema);
                result = true;
            }
            catch (Exception excp)
            {
                Log.WriteException(excp.HResult, excp, "CheckReadXmlFile");
                result = false;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, result.ToString(), "CheckReadXmlFile");
            return result;
        }

        /// <summary>
        /// Managed lookup that uses the parameter layout of the Win32 profile API. lpReturnedString
        /// receives the value of lpKeyName in section lpAppName, or lpDefault when the section or
        /// key is absent. Returns false when the file is missing or any step throws.
        /// </summary>
        public static bool GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault,
          StringBuilder lpReturnedString, uint nSize, string lpFileName)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "GetPrivateProfileString");
            bool bSuccess = true;
            // The buffer is cleared first, so when the file does not exist it ends empty and
            // lpDefault is not applied.
            lpReturnedString.Clear();
            StreamReader sr = null;
            if (File.Exists(lpFileName))
            {
                try
                {
                    // Capacity 0 maps the file at its current length; an empty file cannot be
                    // mapped that way, so the call throws and the method returns false.
                    MemoryMappedFile mmf = MemoryMappedFile.CreateFromFile(
                      lpFileName, FileMode.Open, null, 0);
                    try
                    {
                        MemoryMappedViewStream vs = mmf.CreateViewStream();
                        // The view is rounded up to a whole memory page, so reading past the
                        // file's real end yields zero bytes; those NULs land on the last line and
                        // are stripped by the Trim below. A UTF-8 byte order mark at the start is
                        // detected and skipped.
                        sr = new StreamReader(vs, Encoding.UTF8);
                        try
                        {
                            // bFindAppName stays true until the requested header is seen, and
                            // false means the lines being read are inside that section; bFindKey
                            // records whether the key was found.
                            bool bFindAppName = true;
                            bool bFindKey = false;
                            string line = "";
                            while (true)
                            {
                                // Spaces are not trimmed, so a header with leading spaces fails
                                // the header test below.
                                line = sr.ReadLine().Trim('\0', '\r', '\n', '\t');
                                if (line.Length > 0)
                                {
                                    // Any line that starts with '[' and has a ']' after at least
                                    // one character counts as a header, even with text after the
                                    // ']'. Only an exact "[name]" line selects the section.
                                    if (Regex.Match(line, @"^\[.+\]").Success)
                                    {
                                        // The next header ends the found section; its keys are
                                        // not searched.
                                        if (!bFindAppName)
                                        {
                                            break;
                                        }
                                        // The comparison ignores case: "[settings]" matches
                                        // lpAppName "Settings".
                                        if (string.Compare(line, "[" + lpAppName + "]", true) == 0)
                                        {
                                            bFindAppName = false;
                                        }
                                    }
                                    else if (!bFindAppName)
                                    {
                                        // The line is split at the first '=' only, so values may
                                        // contain '=': "Path=a=b" gives key "Path" and value
                                        // "a=b".
                                        string[] keyValue = line.Split(new char[] { '=' }, 2);
                                        if (keyValue.Length != 2)
                                        {
                                            // continue skips the end-of-stream check at the bottom
                                            // of the loop, so that check is repeated here before
                                            // moving on.
                                            if (sr.EndOfStream)
                                            {
                                                break;
                                            }
                                            continue;
                                        }
                                        // Spaces are trimmed from the key but not from the value:
                                        // "Key = v" matches "Key" and returns " v" with its
                                        // leading space.
                                        keyValue[0] = keyValue[0].Trim('\0', '\r', '\n', '\t', ' ');
                                        keyValue[1] = keyValue[1].Trim('\0', '\r', '\n', '\t');
                                        if (keyValue.Length == 2 && string.Compare(keyValue[0], lpKeyName, true) == 0)
                                        {
                                            try
                                            {
                                                // The first matching key wins; later duplicates in
                                                // the same section are not read.
                                                lpReturnedString.Append(keyValue[1]);
                                            }
                                            catch (Exception excp)
                                            {
                                                Log.WriteException(excp.HResult, excp, "GetPrivateProfileString");
                                                bSuccess = false;
                                            }
                                            bFindKey = true;
                                            break;
                                        }
                                    }
                                }
                                if (sr.EndOfStream)
                                {
                                    break;
                                }
                            }
                            // Reached when the section is absent or has no such key.
                            if (!bFindKey)
                            {
                                try
                                {
                                    lpReturnedString.Append(lpDefault);
                                }
                                catch (Exception excp)
                                {
                                    Log.WriteException(excp.HResult, excp, "GetPrivateProfileString");
                                    bSuccess = false;
                                }
                            }

                        }
                        catch (Exception excp)
                        {
                            Log.WriteException(excp.HResult, excp, "GetPrivateProfileString");
                            bSuccess = false;
                        }

                        sr.Close();
                        vs.Close();
                    }
                    catch (Exception excp)
                    {
                        Log.WriteException(excp.HResult, excp, "GetPrivateProfileString");
                        bSuccess = false;
                    }
                    mmf.Dispose();
                }
                catch (Exception excp)
                {
                    Log.WriteException(excp.HResult, excp, "GetPrivateProfileString");
                    bSuccess = false;
                }
            }
            else
            {
                bSuccess = false;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, bSuccess.ToString(), "GetPrivateProfileString");

            return bSuccess;
        }

        /// <summary>
        /// Follows the Win32 profile convention. A null lpKeyName removes the whole section and a
        /// null lpString removes one key. Otherwise the key is set to lpString, replacing the first
        /// match or adding it. Except when a new file is created, the file is read in full, rebuilt
        /// in newText and rewritten. False means a step failed.
        /// </summary>
        public static bool WritePrivateProfileString(string lpAppName, string lpKeyName,
          string lpString, string lpFileName)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "WritePrivateProfileString");

            bool bSuccess = true;

            StringBuilder newText = null;
            StreamWriter sw = null;

            // A null section, or a null or empty path, returns false before anything is touched
            // and without an exit log entry.
            if (lpAppName == null)
            {
                return false;
            }
            if (lpFileName == null || lpFileName.Length <= 0)
            {
                return false;
            }

            // Delete path. A missing file is created empty and counts as success, because there is
            // nothing to remove.
            if (lpKeyName == null || lpString == null)
            {
                try
                {
                    if (!System.IO.File.Exists(lpFileName))
                    {
                        (System.IO.File.CreateText(lpFileName)).Close();
                        return true;
                    }
                }
                catch (Exception excp)
                {
                    Log.WriteException(excp.HResult, excp, "WritePrivateProfileString");
                    return false;
                }

                MemoryMappedFile mmfirs = null;
                MemoryMappedViewStream irs = null;
                StreamReader sr = null;
                try
                {
                    newText = new StringBuilder();
                    newText.Clear();

                    System.IO.FileInfo inFileInfo = new System.IO.FileInfo(lpFileName);

                    // Capacity 0 maps the whole existing file; as in the reader, an empty file
                    // cannot be mapped, which leads to a false result.
                    mmfirs = MemoryMappedFile.CreateFromFile(
                      lpFileName, FileMode.Open, null, 0, MemoryMappedFileAccess.ReadWrite);
                    irs = mmfirs.CreateViewStream();
                    sr = new StreamReader(irs, Encoding.UTF8);

                    string line = "";
                    string block = "";
                    // bSection is true from the requested header, that header line included, up to
                    // the next header.
                    bool bSection = false;
                    do
                    {
                        // line keeps everything but the NULs from the page-sized view and is what
                        // gets copied; block drops CR, LF and tab and is used only for matching.
                        line = sr.ReadLine().Trim('\0');
                        block = line.Trim('\r', '\n', '\t');
                        if (block.Length > 0 && block.StartsWith("[") && block.EndsWith("]"))
                        {
                            if (string.Compare(block, "[" + lpAppName + "]", true) == 0)
                            {
                                bSection = true;
                            }
                            else
                            {
                                bSection = false;
                            }
                        }
                        // With lpKeyName null, every line of the target section, header included,
                        // is dropped; outside it everything is copied, blank lines too.
                        if (!bSection || lpKeyName != null)
                        {
                            // With a key to delete, a line inside the section is dropped when its
                            // text before the first '=' (tabs, CR and LF removed) equals
                            // lpKeyName, ignoring case. Every such line is dropped, not just the
                            // first.
                            if (!bSection || string.Compare(block.Split(new char[] { '=' }, 2)[0], lpKeyName, true) != 0 || lpString != null)
                            {
                                newText.AppendLine(line);
                            }
                        }

                    } while (!sr.EndOfStream);
                    sr.Close();
                    mmfirs.Dispose();
                }
                catch (Exception excp)
                {
                    Log.WriteException(excp.HResult, excp, "WritePrivateProfileString");
                    bSuccess = false;
                }
                // These closes also run after an exception and release whatever was opened; after
                // the success path they repeat closes already made, which has no further effect.
                if (sr != null)
                {
                    sr.Close();
                }
                if (irs != null)
                {
                    irs.Close();
                }
                if (mmfirs != null)
                {
                    mmfirs.Dispose();
                }
                if (!bSuccess)
                {
                    return bSuccess;
                }
            }
            else
            {
                // Set path: empty section or key names are rejected.
                if (lpAppName.Length <= 0 || lpKeyName.Length <= 0)
                {
                    bSuccess = false;
                    return bSuccess;
                }

                string section = "[" + lpAppName + "]";
                string keyValue = "";
                // An empty lpString still writes the key, as "Key=".
                if (lpString.Length > 0)
                {
                    keyValue = lpKeyName + "=" + lpString;
                }
                else
                {
                    keyValue = lpKeyName + "=";
                }

                bool bSectionFound = false;
                bool bkeyValueWritten = false;
                StreamReader irs = null;

                if (!System.IO.File.Exists(lpFileName))
                {
                    try
                    {
                        // The 3 extra bytes cover the UTF-8 byte order mark that a StreamWriter
                        // using Encoding.UTF8 writes first; the mapping sets the new file's length
                        // to this capacity.
                        int bytecounttoAlloc = 3 + Encoding.UTF8.GetByteCount(section + "\n" + keyValue + "\n");
                        MemoryMappedFile mmf = MemoryMappedFile.CreateFromFile(
                            lpFileName, FileMode.CreateNew, null, bytecounttoAlloc);
                        {
                            try
                            {
                                MemoryMappedViewStream vs = mmf.CreateViewStream();
                                sw = new StreamWriter(vs, Encoding.UTF8);
                                try
                                {
                                    sw.WriteLine(section);
                                    sw.WriteLine(keyValue);

                                }
                                catch (Exception excp)
                                {
                                    Log.WriteException(excp.HResult, excp, "WritePrivateProfileString");
                                    bSuccess = false;
                                }
                                sw.Close();
                                vs.Close();
                            }
                            catch (Exception excp)
                            {
                                Log.WriteException(excp.HResult, excp, "WritePrivateProfileString");
                                bSuccess = false;
                            }
                            mmf.Dispose();
                        }
                    }
                    catch (Exception excp)
                    {
                        Log.WriteException(excp.HResult, excp, "WritePrivateProfileString");
                        bSuccess = false;
                    }


                    // A new file needs no merge, so this returns without going through the shared
                    // rewrite below.
                    return bSuccess;
                }

                try
                {
                    System.IO.FileInfo infileInfo = new System.IO.FileInfo(lpFileName);
                    int byteCountOfNew = Encoding.UTF8.GetByteCount(section + "\n" + keyValue + "\n");
                    // Only an initial capacity hint for the rebuilt text.
                    newText = new StringBuilder((int)infileInfo.Length + byteCountOfNew);
                    newText.Clear();
                }
                catch (Exception excp)
                {
                    Log.WriteException(excp.HResult, excp, "WritePrivateProfileString");
                    bSuccess = false;
                    return bSuccess;
                }

                try
                {
                    MemoryMappedFile mmfirs = MemoryMappedFile.CreateFromFile(
                        lpFileName, FileMode.Open, null, 0);
                    try
                    {
                        MemoryMappedViewStream irsvs = mmfirs.CreateViewStream();
                        irs = new StreamReader(irsvs, Encoding.UTF8);
                        if (bSuccess)
                        {
                            try
                            {
                                string line = "";
                                while (true)

                                {

                                    // Lines are trimmed of NUL, CR, LF and tab, and lines left
                                    // empty are not copied, so setting a value also removes blank
                                    // lines from the file.
                                    line = irs.ReadLine().Trim('\0', '\r', '\n', '\t');
                                    if (line.Length > 0)
                                    {
                                        // Three phases: before the section is found every line is
                                        // copied; inside the section the key is replaced or
                                        // inserted; after that the rest is copied unchanged.
                                        if (!bSectionFound && !bkeyValueWritten)
                                        {
                                            if (Regex.Match(line, @"^\[.+\]").Success)
                                            {
                                                if (string.Compare(line, "[" + lpAppName + "]", true) == 0)
                                                {
                                                    bSectionFound = true;
                                                }
                                                // The header is copied whether or not it matches; a
                                                // match switches the following lines to the
                                                // in-section phase.
                                                newText.AppendLine(line);
                                            }
                                            else
                                            {
                                                newText.AppendLine(line);
                                            }
                                        }
                                        else if (bSectionFound && !bkeyValueWritten)
                                        {
                                            if (Regex.Match(line, @"^\[.+\]").Success)
                                            {
                                                // The next header ends the section without the key,
                                                // so the key is inserted as the section's last line,
                                                // just before that header.
                                                newText.AppendLine(keyValue);
                                                newText.AppendLine(line);
                                                bkeyValueWritten = true;
                                            }
                                            else
                                            {
                                                string[] values = line.Split(new char[] { '=' }, 2);
                                                if (values.Length != 2)
                                                {
                                                    newText.AppendLine(line);
                                                    // As in the reader, continue bypasses the
                                                    // end-of-stream check at the bottom.
                                                    if (irs.EndOfStream)
                                                    {
                                                        break;
                                                    }
                                                    continue;
                                                }

                                                values[0] = values[0].Trim('\0', '\r', '\n', '\t', ' ');
                                                values[1] = values[1].Trim('\0', '\r', '\n', '\t');
                                                if (values.Length == 2)
                                                {
                                                    // The line is replaced by keyValue, so the written
                                                    // key takes lpKeyName's casing and the old value is
                                                    // dropped; any later duplicate is copied in the
                                                    // final phase.
                                                    if (string.Compare(values[0], lpKeyName, true) == 0)
                                                    {
                                                        newText.AppendLine(keyValue);
                                                        bkeyValueWritten = true;
                                                    }
                                                    else
                                                    {
                                                        newText.AppendLine(line);
                                                    }
                                                }
                                                else
                                                {
                                                    newText.AppendLine(line);
                                                }

                                            }
                                        }
                                        else if (bSectionFound & bkeyValueWritten)
                                        {
                                            newText.AppendLine(line);
                                        }
                                        else
                                        {
                                            bSuccess = false;
                                        }
                                    }

                                    if (irs.EndOfStream)

                                        break;

                                }

                                // If the section was never found, it is appended at the end
                                // together with the key. If the section is last in the file and
                                // lacks the key, only the key is appended. For example,
                                // "[A]\r\nx=1" with A/y=2 gains "y=2" at the end, and with C/k=v
                                // it gains "[C]" and "k=v".
                                if (bSectionFound == false)
                                {
                                    newText.AppendLine(section);
                                    bSectionFound = true;
                                }
                                if (bSectionFound && bkeyValueWritten == false)
                                {
                                    newText.AppendLine(keyValue);
                                }
                            }
                            catch (Exception excp)
                            {
                                Log.WriteException(excp.HResult, excp, "WritePrivateProfileString");
                                bSuccess = false;

                            }
                        }
                        irs.Close();
                        irsvs.Close();
                    }
                    catch (Exception excp)
                    {
                        Log.WriteException(excp.HResult, excp, "WritePrivateProfileString");
                        bSuccess = false;
                    }
                    mmfirs.Dispose();
                }
                catch (Exception excp)
                {
                    Log.WriteException(excp.HResult, excp, "WritePrivateProfileString");
                    bSuccess = false;

                }

            }

            try
            {
                if (bSuccess)
                {
                    // Trailing NULs and line breaks are trimmed, so the file ends without a final
                    // newline, and the capacity is exact: 3 BOM bytes plus the text's UTF-8 size.
                    // For example, "[A]\r\nx=1\r\n" trims to 8 bytes, giving 11. Deleting the only
                    // section leaves a 3-byte file that holds just the BOM.
                    int bytecounttoAlloc = 3 + Encoding.UTF8.GetByteCount(newText.ToString().TrimEnd('\0', '\r', '\n', '\t'));
                    // FileMode.Create truncates or creates the file and the mapping sizes it to
                    // the capacity, so the written text fills it exactly with no zero padding.
                    MemoryMappedFile mmf = MemoryMappedFile.CreateFromFile(
                      lpFileName, FileMode.Create, null, bytecounttoAlloc);
                    {
                        try
                        {
                            MemoryMappedViewStream vs = mmf.CreateViewStream();
                            sw = new StreamWriter(vs, Encoding.UTF8);
                            try
                            {
                                sw.Write(newText.ToString().TrimEnd('\0', '\r', '\n', '\t'));
                            }
                            catch (Exception excp)
                            {
                                Log.WriteException(excp.HResult, excp, "WritePrivateProfileString");
                                bSuccess = false;
                            }

                            sw.Close();
                            vs.Close();
                        }
                        catch (Exception excp)
                        {
                            Log.WriteException(excp.HResult, excp, "WritePrivateProfileString");
                            bSuccess = false;
                        }
                        mmf.Dispose();
                    }
                }
            }
            catch (Exception excp)
            {
                Log.WriteException(excp.HResult, excp, "WritePrivateProfileString");
                bSuccess = false;
            }


            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, bSuccess.ToString(), "WritePrivateProfileString");

            return bSuccess;
        }

        public static string FormatDataUnit(ulong bytesize)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "FormatDataUnit");

            string[] unitOf = new string[] { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            int ppow = 0;
            double res = (double)bytesize;
            // Up to 999 bytes are still shown in KB, as a fraction: 500 gives 500/1024 = 0.488...,
            // shown as "0.48KB", and 0 gives "0KB".
            if (res <= 999)       // 0 <= res <= 999
            {
                res = res / 1024; // (0 <= res <= 0.9765...)
                ppow = 1;
            }
            else
            {
                // Dividing by 1024 while the number is 1000 or more keeps the shown value under
                // 1000. For example, 1,000,000 bytes gives 976.5625 at unit index 1, "976.56KB",
                // and 1023 gives "0.99KB". ulong.MaxValue stops at 16 at index 6, the last unit.
                while (res >= 1000)
                {
                    res = res / 1024;
                    ppow++;
                }
                // ここでres < 1024の筈
            }

            // The value is truncated, not rounded, to two decimals: 976.5625 becomes 97656.25,
            // then 97656, then 976.56. The interpolated text uses the current culture's decimal
            // separator.
            res = res * 100;
            res = Math.Truncate(res);
            res = res / 100;

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, $"{res}{unitOf[ppow]}", "FormatDataUnit");
            return $"{res}{unitOf[ppow]}";
        }


        /// <summary>
        /// A plain, case-sensitive substring test over the whole file, so "Key" is also found
        /// inside "MyKey=1", inside a value or in a comment. A missing or unreadable file is logged
        /// and gives false. Entry and exit are not logged.
        /// </summary>
        public static bool IsSettingEntryExist(string filePath, string entryName)
        {

            bool bRet = false;
            try
            {
                //読み込んだファイルにエントリー名があるかを調べて存在するかしないかを返します
                if (System.IO.File.ReadAllText(filePath).Contains(entryName))
                {
                    bRet = true;
                }
            }
            catch (Exception excp)
            {
                Log.WriteException(excp.HResult, excp, "IsSettingEntryExist");
            }
            return bRet;
        }
    }
}
