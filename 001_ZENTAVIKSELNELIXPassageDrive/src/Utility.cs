/*
 * Static helpers for the installer: reading and replacing single values in INI-style text files,
 * testing whether a string is plain ASCII, choosing product names from the assembly's product
 * attribute, and reading or writing a ModulesUpRequired flag in the local machine registry. Both
 * INI helpers use the same section scan over a memory-mapped UTF-8 view. The update helper uses
 * that scan only to find a line number and then rewrites the file. Most helpers catch failures and
 * report them through the return value or default results instead of exceptions.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public static class Utility
    {

        /// <summary>
        /// Returns true when the value or lpDefault was placed in lpReturnedString, and false when
        /// the file is missing or reading fails; a missing key in an existing file still returns
        /// true with lpDefault.
        /// </summary>
        public static bool GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName)
        {

            bool result = true;

            // Cleared first, so a missing file leaves the buffer empty instead of holding earlier
            // text.
            lpReturnedString.Clear();

            StreamReader sr = null;


            if (File.Exists(lpFileName))
            {

                try
                {
                    using (var mmf = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(lpFileName, FileMode.Open))
                    {

                        using(MemoryMappedViewStream mvs = mmf.CreateViewStream())
                        {


                            try
                            {


                                sr = new StreamReader(mvs, Encoding.UTF8);

                                try
                                {
                                    bool lookingForSection = true;
                                    bool bFound = false;
                                    string str = "";

                                    while (true)
                                    {



                                        // Trimming '\0' drops zero bytes that a mapped view can
                                        // carry after the file's text; leading spaces are not
                                        // trimmed, so an indented ' [Main]' is not treated as a
                                        // header.
                                        str = sr.ReadLine().Trim(new char[] { '\0', '\r', '\n', '\t' });

                                        if (str.Length > 0)
                                        {
                                            // A header after the sought section ends the search.
                                            // The whole trimmed line must equal "[" + lpAppName +
                                            // "]", so "[Main] ;note" does not match section Main.
                                            if (Regex.Match(str, "^\\[.+\\]").Success)
                                            {
                                                if (!lookingForSection) break;

                                                if (string.Compare(str, "[" + lpAppName + "]", true) == 0)
                                                {
                                                    lookingForSection = false;
                                                }


                                            }
                                            else if (!lookingForSection)
                                            {

                                                // A limit of 2 keeps later '=' signs in the value:
                                                // 'Path=a=b' gives key 'Path' and value 'a=b'.
                                                string[] keyValue = str.Split(new char[] { '=' }, 2);

                                                // A line without '=' is skipped, and it ends the
                                                // scan when it is the last line.
                                                if (keyValue.Length != 2 && sr.EndOfStream) break;
                                                if (keyValue.Length != 2) continue;

                                                // The key loses surrounding spaces but the value
                                                // keeps them, so 'Name = abc' matches key 'Name' and
                                                // returns ' abc' with a leading space.
                                                keyValue[0] = keyValue[0].Trim(new char[] { '\0', '\r', '\n', '\t', ' ' });
                                                keyValue[1] = keyValue[1].Trim(new char[] { '\0', '\r', '\n', '\t' });


                                                // Keys compare case-insensitively, and the first
                                                // match in the section is returned.
                                                if (keyValue.Length == 2 && string.Compare(keyValue[0], lpKeyName, true) == 0)
                                                {
                                                    //keyname一致

                                                    bFound = true;


                                                    try
                                                    {

                                                        lpReturnedString.Append(keyValue[1]);


                                                        break;

                                                    }
                                                    catch
                                                    {

                                                        result = false;
                                                    }

                                                    break;
                                                }

                                            }

                                        }


                                        if (sr.EndOfStream) break;
                                    }


                                    // The default is used both when the section is absent and when
                                    // the key is missing from it.
                                    if (!bFound)
                                    {
                                        try
                                        {
                                            lpReturnedString.Append(lpDefault);
                                        }
                                        catch
                                        {

                                            result = false;
                                        }
                                    }

                                }
                                catch (Exception error)
                                {

                                    App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());

                                    result = false;
                                }


                                sr.Close();
                                mvs.Close();

                            }
                            catch
                            {
                                result = false;

                            }
                        }     

                        mmf.Dispose();
                    }



                }
                catch (Exception error)
                {

                    App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());

                    result = false;
                }

            }
            else
            {
                result = false;
            }



            return result;
        }



        /// <summary>
        /// True only when every character encodes to one UTF-8 byte, that is U+0000 to U+007F:
        /// 'abc' gives 3 bytes for 3 characters, while 'aé' gives 3 bytes for 2 characters and
        /// returns false. A null string makes GetBytes throw, and nothing here catches it.
        /// </summary>
        public static bool isOnlyOneByte(string str)
        {
            bool ret = false;

            //文字列のbyte数としての長さを取得
            byte[] bs = System.Text.Encoding.UTF8.GetBytes(str);

            //文字数とbyte数が同じ場合は半角のみ
            if (bs.Length == str.Length)
            {
                ret = true;
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns (id, familyName, shortName, fullName). It starts from TextDefine's values and
        /// overrides them when the product attribute names a known product; any exception yields
        /// four nulls.
        /// </summary>
        public static (string, string, string, string) GetProductInfo()
        {
            string id = null;
            string familyName = null;
            string shortName = null;
            string fullName = null;

            try
            {
                AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute));

                id = TextDefine.id;
                familyName = TextDefine.familyName;
                shortName = TextDefine.shortName;
                fullName = TextDefine.fullName;

                if (productAttribute != null && productAttribute.Product != null)
                {
                    // Only the upper-cased copy is searched, so mixed-case attribute text still
                    // matches. The 'FOR BOX' test is nested inside the first branch, so it gives
                    // id 700 only when that branch's two tokens also match, and id 500 otherwise.
                    string productName = productAttribute.Product.ToUpper();

                    if (productName.IndexOf("PASSAGE") >= 0 && productName.IndexOf("DRIVE") >= 0)
                    {
                        if (productName.IndexOf("FOR BOX") >= 0)
                        {
                            id = "700";
                            familyName = "Flex Work Place";
                            shortName = "Passage Drive for Box";
                            fullName = "Flex Work Place Passage Drive for Box";
                        }
                        else
                        {
                            id = "500";
                            familyName = "Flex Work Place";
                            shortName = "Passage Drive";
                            fullName = "Flex Work Place Passage Drive";
                        }

                    }
                    else if (productName.IndexOf("ZERO") >= 0 && productName.IndexOf("DATA") >= 0 && productName.IndexOf("DRIVE") >= 0)
                    {
                        id = "600";
                        familyName = "";
                        shortName = "Zero Data Drive";
                        fullName = "Zero Data Drive";
                    }
                }

            }
            catch
            {
                id = null;
                familyName = null;
                shortName = null;
                fullName = null;
            }

            return (id, familyName, shortName, fullName);
        }



        /// <summary>
        /// Replaces the value of an existing key only. A missing file, section or key returns false
        /// and leaves the file untouched, so no new key is ever added.
        /// </summary>
        public static bool UpdatePrivateProfileString(string lpAppName, string lpKeyName, string lpValue, string lpFileName)
        {

            bool result = true;


            StreamReader sr = null;
            // 1-based number of the last line read; the loop breaks right after counting the
            // matching key's line, so on success it holds that line's number.
            int line = 0;

            if (File.Exists(lpFileName))
            {

                try
                {

                    using (var mmf = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(lpFileName, FileMode.Open))
                    {

                        using(MemoryMappedViewStream mvs = mmf.CreateViewStream())
                        {


                            try
                            {

                                sr = new StreamReader(mvs, Encoding.UTF8);

                                try
                                {
                                    bool lookingForSection = true;
                                    bool bKeyFound = false;
                                    string str = "";

                                    while (true)
                                    {


                                        line++;

                                        str = sr.ReadLine().Trim(new char[] { '\0', '\r', '\n', '\t' });

                                        if (str.Length > 0)
                                        {
                                            if (Regex.Match(str, "^\\[.+\\]").Success)
                                            {
                                                if (!lookingForSection) break;

                                                if (string.Compare(str, "[" + lpAppName + "]", true) == 0)
                                                {
                                                    lookingForSection = false;
                                                }

                                            }
                                            else if (!lookingForSection)
                                            {

                                                string[] keyValue = str.Split(new char[] { '=' }, 2);

                                                if (keyValue.Length != 2 && sr.EndOfStream) break;
                                                if (keyValue.Length != 2) continue;


                                                keyValue[0] = keyValue[0].Trim(new char[] { '\0', '\r', '\n', '\t', ' ' });


                                                if (keyValue.Length == 2 && string.Compare(keyValue[0], lpKeyName, true) == 0)
                                                {
                                                    //keyname and Replace str value.  lineは、目的のLine番号が設定される

                                                    bKeyFound = true;
                                                    break;
                                                }


                                            }
                                        }

                                        if (sr.EndOfStream) break;
                                    }

                                    if (!bKeyFound) result = false;


                                }
                                catch (Exception error)
                                {

                                    App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());

                                    result = false;
                                }


                                sr.Close();

                                mvs.Close();
                            }
                            catch
                            {
                                result = false;
                            }

                        }

                        // The mapping is released before the rewrite below, which opens the same
                        // file for writing.
                        mmf.Dispose();

                    }

                    if (result)
                    {

                        // The file is read again and written back in full. Because line counts
                        // every line, headers and blank lines included, it lines up with the
                        // indices from ReadAllLines.
                        string[] result_lines = File.ReadAllLines(lpFileName);

                        // StreamWriter on a path truncates the file and writes UTF-8 without a
                        // byte-order mark; every line, the last included, ends with
                        // Environment.NewLine.
                        using (StreamWriter sw = new StreamWriter(lpFileName))
                        {

                            for (int i = 1; i <= result_lines.Length; ++i)
                            {
                                //読み取った行 i が同じ行だったら、新しい文字列を加える

                                if (i == line)
                                {

                                    // The matched line is replaced whole with the caller's key
                                    // spelling and no spaces: '  Port = 80' updated with key
                                    // 'Port' and value '81' becomes 'Port=81'.
                                    sw.WriteLine(lpKeyName + "=" + lpValue);
                                }
                                else
                                {
                                    sw.WriteLine(result_lines[i - 1]); 
                                }

                            }
                        }
                    }

                }
                catch (Exception error)
                {
                    App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());

                    result = false;
                }


            }
            else
            {
                result = false;
            }

            return result;
        }



        /// <summary>
        /// Returns true when ModulesUpRequired holds a positive number under the persistent key or,
        /// failing that, under the volatile key. A missing key or value counts as 0.
        /// </summary>
        public static bool GetterModulesUpRequired()
        {
            bool ret = false;

            try
            {


                using (var reg = Registry.LocalMachine.OpenSubKey(@"Software\ZENTAVIK\Flex Work Place\PassageDrive"))
                {
                    if (reg != null)
                    {

                        // The value is cast to int, so a value stored as a string or QWORD throws
                        // and the method returns false.
                        int value = (int)reg.GetValue("ModulesUpRequired", 0);

                        if (value > 0) ret = true;
                    }
                }

                if (!ret)
                {
                    using (var reg = Registry.LocalMachine.OpenSubKey(@"Software\Volatile PassageDrive"))
                    {
                        if (reg != null)
                        {

                            int value = (int)reg.GetValue("ModulesUpRequired", 0);

                            if (value > 0) ret = true;
                        }
                    }
                }

            }
            catch (Exception error)
            {

                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());

                ret = false;
            }


            return ret;

        }

        /// <summary>
        /// Stores the flag in a volatile key, which Windows keeps only in memory, so it disappears
        /// at the next restart; writing under HKLM fails without administrative rights, and that
        /// failure is only logged.
        /// </summary>
        public static void SetterModulesUpRequiredVolatile(bool modulesUpRequired)
        {
            try
            {

                using (var reg = Registry.LocalMachine.CreateSubKey(@"Software\Volatile PassageDrive", true, RegistryOptions.Volatile))
                {
                    if (reg != null)
                    {

                        if (modulesUpRequired)
                        {
                            reg.SetValue("ModulesUpRequired", 1, RegistryValueKind.DWord);
                        }
                        else
                        {
                            // With throwOnMissingValue false, clearing a flag that was never set
                            // does nothing instead of throwing.
                            reg.DeleteValue("ModulesUpRequired", false);
                        }
                    }

                }


            }
            catch (Exception error)
            {

                App.logger.WriteLog(App.LogLevels.DeepDebug, error.ToString());

            }
        }


    }
}
