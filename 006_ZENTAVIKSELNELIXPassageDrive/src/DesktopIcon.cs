/*
 * Saves the positions of the desktop icons to the registry and puts them back later. It does this
 * by driving the shell's desktop list view, which runs in another process. BackupDesktopIconPos
 * finds the list view and reads each item's text and position through memory allocated inside the
 * owning process. It then replaces the per-desktop registry subkey with one "X,Y" string value per
 * icon. RestoreDesktopIconPos reads the current item names, matches stored values against them by
 * name and extension, and sends SETITEMPOSITION for each match, with snap-to-grid off while it
 * does so. Each public operation first reads CurrentMode; a Disable mode clears the saved layout
 * and does nothing else. DesktopWindowHandle is shared state: every backup or restore looks it up
 * again, and RefreshDesktop uses whatever handle the last one found.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Registry layout used here: the IconPos key under HKCU holds the "Mode" value, and one subkey
    /// per DesktopName beneath it holds values named "name+ext" with data "X,Y". The per-desktop
    /// path is spelled out again at each open or create, so changing the base path means changing
    /// those literals too.
    /// </summary>
    public class DesktopIcon
    {
        /// <summary>
        /// 未使用アイコンの位置情報を格納しているキー（デスクトップを除く）
        /// </summary>
        private const string REGKEY_ICONPOS = @"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive\IconPos";
        /// <summary>
        /// [Type:LocalErr]
        /// </summary>
        private enum LocalErr
        {
            /// <summary>
            /// Private methods pass these around, and public methods cast them to int for callers.
            /// So 0 always means success and any other number is the code of the failure that was
            /// recorded last.
            /// </summary>
            Success = 0,
            /// <summary>
            /// 制御無効
            /// </summary>
            DisableSetting = 1,
            /// <summary>
            /// デスクトップハンドル取得失敗
            /// </summary>
            DesktopNotAvailable = 2,
            /// <summary>
            /// デスクトップアイコン情報取得失敗
            /// </summary>
            DesktopIconNotFound = 3,
            /// <summary>
            /// コンフィグが存在しない
            /// </summary>
            ConfigEmpty = 4,
            /// <summary>
            /// コンフィグの読み込み失敗
            /// </summary>
            ConfigLoad = 5,
            /// <summary>
            /// コンフィグの書き込みキー open 失敗
            /// </summary>
            ConfigKey = 6,
            /// <summary>
            /// コンフィグのデータ書き込み失敗
            /// </summary>
            ConfigSave = 7,
            /// <summary>
            /// デスクトップ情報取得失敗
            /// </summary>
            GetItem = 8,
            /// <summary>
            /// デスクトップ情報設定失敗
            /// </summary>
            SetItem = 9,
        }
        /// <summary>
        /// デスクトップアイコンのズレを制御しているかどうか
        /// </summary>
        public enum DesktopIconSaveMode
        {
            /// <summary>
            /// ズレを許容（現在の位置を保存しない）
            /// </summary>
            Disable,
            /// <summary>
            /// 常にズレを戻す
            /// </summary>
            Enable,
            /// <summary>
            /// 保存済みの位置情報が存在する
            /// </summary>
            EnableRestore,
            // The names psgdplate uses: Fallback (no saving), IsSaved / YRLDASKTOP (saving, nothing to
            // restore yet), DoubleSaved / NCDESKTOP (a saved layout can be restored).
            Fallback = Disable,
            /// <summary>
            /// Each alias shares the value of the member it is set to, so a mode read as Enable
            /// also compares equal to IsSaved and YRLDASKTOP; the aliases add no states of their
            /// own.
            /// </summary>
            IsSaved = Enable,
            YRLDASKTOP = Enable,
            DoubleSaved = EnableRestore,
            NCDESKTOP = EnableRestore,
        }
        /// <summary>
        /// [Type:IconNameInfo]
        /// </summary>
        public struct IconNameInfo
        {
            /// <summary>デスクトップに配置したファイル名（拡張子なし）</summary>
            public string Name;
            /// <summary>デスクトップに配置したファイルの拡張子</summary>
            public string Ext;
            /// <summary>
            /// [Method:Constructor]
            /// </summary>
            /// <param name="name"></param>
            /// <param name="ext"></param>
            public IconNameInfo(string name, string ext)
            {
                // Name and Ext are the only fields, so the default struct equality that
                // List.IndexOf uses in SetIconPosListView and LoadConfig matches on both strings,
                // case-sensitively and ordinally: "Report.TXT" does not equal "Report.txt".
                Name = name;
                Ext = ext;
            }
        }

        /// <summary>
        /// [Type:IconNamePos]
        /// </summary>
        public struct IconNamePos
        {
            /// <summary>デスクトップに配置したファイル名（拡張子なし）</summary>
            public string Name;
            /// <summary>デスクトップに配置したファイルの拡張子</summary>
            public string Ext;
            /// <summary>デスクトップのアイコン位置（X座標）</summary>
            public int X;
            /// <summary>デスクトップのアイコン位置（Y座標）</summary>
            public int Y;
            /// <summary>前回保存時のデスクトップ上アイコンのindex</summary>
            public int Index;
            /// <summary>
            /// [Method:Constructor]
            /// </summary>
            /// <param name="name"></param>
            /// <param name="ext"></param>
            /// <param name="x"></param>
            /// <param name="y"></param>
            /// <param name="index"></param>
            public IconNamePos(string name, string ext, int x, int y, int index)
            {
                Name = name;
                Ext = ext;
                X = x;
                Y = y;
                // Index is the list view item index: GetDesktopIconInfo sets it to the loop
                // position and LoadConfig to the matching position in the current item list.
                // SetIconPosListView looks the index up again by name instead of reading this
                // field.
                Index = index;
            }
        }

        /// <summary>
        /// 未使用アイコンの位置情報を格納しているサブキーの値
        /// [Property:DesktopName]
        /// </summary>
        public string DesktopName
        {
            get
            {
                return _desktopName;
            }
            set
            {
                // A null, empty or blank name falls back to "Desktop", so the registry subkey name
                // is never empty; for example DesktopName = "  " stores "Desktop".
                if (string.IsNullOrWhiteSpace(value))
                {
                    _desktopName = "Desktop";
                }
                else
                {
                    _desktopName = value;
                }
            }
        }
        /// <summary>
        /// アイコン位置変更の制御状態
        /// [Property:CurrentMode]
        /// </summary>
        public DesktopIconSaveMode CurrentMode
        {
            get
            {
                // Every read starts again from Enable and queries the registry anew, so the field
                // only caches the last result. Enable is also what a missing key or an exception
                // leaves behind.
                currentMode = DesktopIconSaveMode.Enable;
                RegistryKey key = null;
                try
                {
                    // With no IconPos key the mode stays Enable, so saving is on by default until
                    // something writes Mode = 0.
                    using (key = Registry.CurrentUser.OpenSubKey(REGKEY_ICONPOS))
                    {
                        if (key is not null)
                        {
                            //ここでデータの読み取り
                            currentMode = (DesktopIconSaveMode)key.GetValue("Mode", DesktopIconSaveMode.Enable);
                            // The cast above unboxes the stored DWORD directly to the enum. A
                            // value of another registry kind, such as a string, throws, and the
                            // catch leaves the mode at Enable. A stored 2 comes back as
                            // EnableRestore without the subkey check below.
                            Log.Write(LogLevels.Debug, LogTypes.Information, (int)LocalErr.Success, string.Format("Enable:{0}", currentMode));
                            if (currentMode == DesktopIconSaveMode.Enable)
                            {
                                // Enable becomes EnableRestore only when the per-desktop subkey
                                // exists, meaning a backup has been saved for this DesktopName.
                                using (RegistryKey deskTopInfo = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive\IconPos\" + DesktopName))
                                {
                                    if (deskTopInfo is not null)
                                    {
                                        Log.Write(LogLevels.Debug, LogTypes.Information, (int)LocalErr.Success, DesktopName + " found restore data");
                                        currentMode = DesktopIconSaveMode.EnableRestore;
                                        deskTopInfo.Close();
                                    }
                                }
                            }
                            key.Close();
                        }
                    }
                }
                catch (Exception err)
                {
                    Log.WriteException(err.HResult, err);
                    //状態不明
                }
                return currentMode;
            }
            set
            {
                RegistryKey key = null;
                try
                {
                    // The key is opened for writing but not created, so nothing is stored until
                    // the IconPos key exists; SaveConfig's CreateSubKey creates it on the first
                    // backup.
                    using (key = Registry.CurrentUser.OpenSubKey(REGKEY_ICONPOS, true))
                    {
                        // Only 0 or 1 is written: Disable stores 0, while Enable and EnableRestore
                        // both store 1. EnableRestore is never persisted; the getter works it out
                        // again from the subkey.
                        if (key is not null)
                        {
                            //ここでデータの書き込み
                            key.SetValue("Mode", (value == DesktopIconSaveMode.Disable ? 0 : 1));
                            key.Close();
                        }
                    }
                }
                catch (Exception err)
                {
                    Log.WriteException(err.HResult, err);
                    //状態不明
                }
            }
        }
        /// <summary>
        /// デスクトップアイコンを配置するListViewのハンドル
        /// [Property:DesktopWindowHandle]
        /// </summary>
        private nint DesktopWindowHandle { get; set; }
        /// <summary>
        /// デスクトップアイコンがスナップ機能によりグリッドに沿って配置されているかどうか
        /// [Property:IsIconPosSnapToGrid]
        /// </summary>
        private bool IsIconPosSnapToGrid
        {
            get
            {
                bool status = false;
                try
                {
                    // Reads the list view's extended style and tests only the snap-to-grid bit.
                    // Any exception is swallowed and reported as false, which makes
                    // RestoreDesktopIconPos skip toggling the style.
                    if (((Win32API.LVS)(int)Win32API.SendMessage(DesktopWindowHandle,
                        (uint)Win32API.LVM.GETEXTENDEDLISTVIEWSTYLE,
                        0, 0)
                        & Win32API.LVS.EX_SNAPTOGRID) != 0)
                    {
                        status = true;
                    }
                }
                catch
                {
                }
                return status;
            }
            set
            {
                try
                {
                    // A read-modify-write keeps every other extended style bit as it was and sets
                    // or clears only EX_SNAPTOGRID.
                    int ExtStyle = (int)Win32API.SendMessage(DesktopWindowHandle,
                        (uint)Win32API.LVM.GETEXTENDEDLISTVIEWSTYLE,
                        0, 0);
                    if (value)
                    {
                        ExtStyle |= (int)Win32API.LVS.EX_SNAPTOGRID;
                        Win32API.SendMessage(DesktopWindowHandle, (uint)Win32API.LVM.SETEXTENDEDLISTVIEWSTYLE, 0, ExtStyle);
                    }
                    else
                    {
                        ExtStyle &= ~(int)Win32API.LVS.EX_SNAPTOGRID;
                        Win32API.SendMessage(DesktopWindowHandle, (uint)Win32API.LVM.SETEXTENDEDLISTVIEWSTYLE, 0, ExtStyle);
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// 未使用アイコンの位置情報を格納しているサブキーの値
        /// DesktopNameプロパティ（空の場合はDesktop）
        /// [Field:_desktopName]
        /// </summary>
        private string _desktopName = "Desktop";
        /// <summary>
        /// 未使用アイコンの位置情報
        /// [Field:_iconPosData]
        /// </summary>
        private List<IconNamePos> _iconPosData = new List<IconNamePos>();
        /// <summary>
        /// アイコン位置変更の制御状態
        /// [Field:currentMode]
        /// </summary>
        private DesktopIconSaveMode currentMode = DesktopIconSaveMode.Enable;

        /// <summary>
        /// [Method:Constructor]
        /// </summary>
        public DesktopIcon(string desktopName)
        {
            // Goes through the property so a blank argument becomes "Desktop".
            DesktopName = desktopName;
        }

        /// <summary>
        /// [Method:ClearDesktopIconPosConfig]
        /// </summary>
        /// <returns></returns>
        public int ClearDesktopIconPosConfig()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            LocalErr ret = LocalErr.Success;
            // Removes the saved layout for this DesktopName whatever the current mode is; the Mode
            // value on the parent key is left alone.
            ret = ClearConfig();
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret);
            return (int)ret;
        }

        /// <summary>
        /// デスクトップアイコンの位置情報をループバック制御する
        /// [Method:BackupDesktopIconPos]
        /// </summary>
        /// <returns></returns>
        public int BackupDesktopIconPos()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            LocalErr ret = LocalErr.Success;
            // With saving disabled, the stored layout is deleted and the call reports success
            // without touching the desktop.
            if (CurrentMode == DesktopIconSaveMode.Disable)
            {
                //機能無効
                ClearConfig();
                ret = LocalErr.Success;
            }
            else
            {
                // The handle is looked up again on every call and kept for the helper methods and
                // for a later RefreshDesktop.
                DesktopWindowHandle = GetDesktopWindowHandle();
                if (DesktopWindowHandle == IntPtr.Zero)
                {
                    ret = LocalErr.DesktopNotAvailable;
                }
                else
                {
                    ret = LoadLatestDesktopIconPos();
                    if (ret == LocalErr.Success)
                    {
                        // SaveConfig deletes the old layout before writing, so it runs only after
                        // a complete read. A failed read, for example DesktopIconNotFound on an
                        // empty desktop, keeps the previous saved layout.
                        ret = SaveConfig();
                    }
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret);
            return (int)ret;
        }
        /// <summary>
        /// デスクトップアイコンの位置をループバック制御前の位置情報に戻す
        /// [Method:RestoreDesktopIconPos]
        /// </summary>
        /// <returns></returns>
        public int RestoreDesktopIconPos()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            LocalErr ret = LocalErr.Success;
            if (CurrentMode == DesktopIconSaveMode.Disable)
            {
                //機能無効
                ClearConfig();
                ret = LocalErr.Success;
            }
            else
            {
                // Keeps the later Add calls in LoadConfig from running on a null list.
                if (_iconPosData is null)
                {
                    _iconPosData = new List<IconNamePos>();
                }
                DesktopWindowHandle = GetDesktopWindowHandle();
                if (DesktopWindowHandle == IntPtr.Zero)
                {
                    ret = LocalErr.DesktopNotAvailable;
                }
                else
                {
                    List<IconNameInfo> iconNames = new List<IconNameInfo>();
                    // Collects the current item names in list view order, so an index into
                    // iconNames is also the item index that SETITEMPOSITION needs.
                    ret = GetDesktopItems(iconNames);
                    if (ret == LocalErr.Success)
                    {
                        // LoadConfig appends to _iconPosData without clearing it. Positions
                        // already held from an earlier backup or restore on this instance are
                        // therefore applied as well as the ones loaded from the registry.
                        ret = LoadConfig(iconNames);
                        if (ret == LocalErr.Success)
                        {
                            // Snap-to-grid is switched off while positions are set, so the exact
                            // stored coordinates are applied and not moved to the grid.
                            bool isSnapEnabled = IsIconPosSnapToGrid;
                            if (isSnapEnabled)
                            {
                                IsIconPosSnapToGrid = false;
                            }
                            ret = SetIconPosListView(iconNames);
                            // Snap-to-grid is turned back on even when SetIconPosListView reports
                            // SetItem, because that method catches its own exceptions and returns
                            // normally.
                            if (isSnapEnabled)
                            {
                                IsIconPosSnapToGrid = true;
                            }
                        }
                    }
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret);
            return (int)ret;
        }

        /// <summary>
        /// デスクトップを再描画
        /// [Method:RefreshDesktop]
        /// </summary>
        public void RefreshDesktop()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            try
            {
                // The F5 key-down is posted, so it is queued and this call returns at once. It
                // targets the handle found by the last backup or restore, so one of those must
                // have run first.
                Win32API.PostMessage(DesktopWindowHandle, (uint)Win32API.Messages.KEYDOWN, (int)Win32API.VirtualKeyStates.VK_F5, 0);
                // After the window refresh, the shell is told that associations changed, with
                // SHCNF_FLUSH so the notification is handled before SHChangeNotify returns.
                Win32API.SHChangeNotify((int)Win32API.HChangeNotifyEventID.SHCNE_ASSOCCHANGED, (int)Win32API.HChangeNotifyFlags.SHCNF_FLUSH,
                    IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception err)
            {
                Log.WriteException(err.HResult, err);
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)LocalErr.Success);
        }
        /// <summary>
        /// [Method:GetDesktopIconInfo]
        /// </summary>
        /// <param name="list">List<IconNamePos>:位置情報を取得 List<IconNameInfo>:名前のみ取得</param>
        /// <returns></returns>
        private LocalErr GetDesktopIconInfo(object list)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            LocalErr ret = LocalErr.Success;
            //プロセスを開いて、デスクトップのメモリ空間にメモリを確保し、
            //アイコンの情報を取ってきます（デスクトップは別プロセス）
            IntPtr hProcess = IntPtr.Zero;
            IntPtr pstrAlloc = IntPtr.Zero;
            IntPtr iBuffAlloc = IntPtr.Zero;
            IntPtr iBuff = IntPtr.Zero;
            try
            {
                uint pID = 0;
                // The desktop list view belongs to another process, so its process id is needed to
                // open that process with rights to allocate, read and write its memory.
                Win32API.GetWindowThreadProcessId(DesktopWindowHandle, out pID);
                hProcess = Win32API.OpenProcess(Win32API.ProcessAccess.VmOperation | Win32API.ProcessAccess.VmRead | Win32API.ProcessAccess.VmWrite, false, pID);
                // Two buffers are allocated in the other process: pstrAlloc holds the LVITEM or
                // POINT passed by address in the message, and iBuffAlloc receives the item text
                // that pszText points to. 4096 bytes is enough for either.
                pstrAlloc = Win32API.VirtualAllocEx(hProcess, IntPtr.Zero, 4096,
                    Win32API.AllocationType.Commit | Win32API.AllocationType.Reserve,
                    Win32API.MemoryProtection.ReadWrite);
                iBuffAlloc = Win32API.VirtualAllocEx(hProcess, IntPtr.Zero, 4096,
                    Win32API.AllocationType.Commit | Win32API.AllocationType.Reserve,
                    Win32API.MemoryProtection.ReadWrite);
                iBuff = Marshal.AllocCoTaskMem((0xFF + 1) * 2); //255 is file name max size (wide chars plus terminator)
                // The local buffer holds 256 wide characters (512 bytes). The last one, at byte
                // offset 510, is set to zero, and at most 255 characters (510 bytes) are read into
                // it, so the string always has a terminator.
                Marshal.WriteInt16(iBuff, 0xFF * 2, 0);
                int itemCount = (int)Win32API.SendMessage(DesktopWindowHandle, (uint)Win32API.LVM.GETITEMCOUNT
                    , 0, 0);
                Log.Write(LogLevels.Debug, LogTypes.Information, (int)LocalErr.Success, string.Format("Count={0}", itemCount));
                // An empty desktop is an error, so Backup then keeps its old saved layout and
                // Restore does not go on to load the configuration.
                if (itemCount == 0)
                {
                    ret = LocalErr.DesktopIconNotFound;
                }
                else
                {
                    // The runtime type of the list picks the mode: a List<IconNamePos> gets names
                    // and positions, and any other list is treated as a List<IconNameInfo> and
                    // gets names only.
                    bool isNamesOnly = !(list.GetType() == typeof(List<IconNamePos>));
                    for (int pos = 0; pos < itemCount; pos++)
                    {
                        Win32API.POINT iconPos = new Win32API.POINT(0, 0);
                        Win32API.LVITEM LvItem = new Win32API.LVITEM(); // List view item structure
                        LvItem.mask = Win32API.LVIF_TEXT;
                        LvItem.iItem = pos;
                        LvItem.iSubItem = 0;
                        // 255 characters leaves room for the terminator within the 256-character
                        // local buffer.
                        LvItem.cchTextMax = 0xFF;
                        LvItem.pszText = iBuffAlloc;
                        // The LVITEM is copied into the other process, sent by its remote address,
                        // and read back, so the control's text lands in iBuffAlloc inside that
                        // process.
                        LvItem = (Win32API.LVITEM)SendMessageProcess(hProcess, (uint)Win32API.LVM.GETITEMW,
                            0, LvItem, pstrAlloc);
                        // A null result means SendMessageProcess caught an exception. The item is
                        // skipped and the loop goes on, but ret stays GetItem. A single failed
                        // item therefore makes the whole call fail, and callers never see a list
                        // whose indexes have shifted.
                        if (LvItem is null)
                        {
                            ret = LocalErr.GetItem;
                            Log.Write(LogLevels.Normal, LogTypes.Error, pos, string.Format("GetItem failed. {0}", Marshal.GetLastWin32Error()));
                        }
                        else
                        {
                            uint dwBytesRead = 0;
                            // Copies the remote text buffer into the local one. It uses the
                            // cchTextMax from the structure read back, which was 255, giving 510
                            // bytes.
                            Win32API.ReadProcessMemory(hProcess, iBuffAlloc, iBuff, LvItem.cchTextMax * 2, ref dwBytesRead);
                            string itemText = Marshal.PtrToStringAuto(iBuff);
                            // The text is split at the last dot: "a.b.txt" gives name "a.b" and
                            // extension ".txt", and text with no dot gives an empty extension.
                            // That is why the matching code elsewhere falls back to Name alone.
                            string fileName = System.IO.Path.GetFileNameWithoutExtension(itemText);
                            string fileExt = System.IO.Path.GetExtension(itemText);
                            if (isNamesOnly)
                            {
                                List<IconNameInfo> nameList = list as List<IconNameInfo>;
                                Log.Write(LogLevels.DeepDebug, LogTypes.Information, pos, itemText);
                                nameList.Add(new IconNameInfo(fileName, fileExt));
                            }
                            else
                            {
                                // The item index goes in wParam and the remote POINT address in
                                // lParam. A failed call records the icon at (0,0) instead of
                                // dropping it.
                                iconPos = (Win32API.POINT)SendMessageProcess(hProcess, (uint)Win32API.LVM.GETITEMPOSITION,
                                    pos, iconPos, pstrAlloc);
                                if (iconPos is null)
                                {
                                    iconPos = new Win32API.POINT(0, 0);
                                }
                                Log.Write(LogLevels.Debug, LogTypes.Information, pos, string.Format("[{0}]([{1}][{2}]) X:{3} Y:{4}", itemText, fileName, fileExt, iconPos?.X, iconPos?.Y));
                                (list as List<IconNamePos>).Add(new IconNamePos(fileName, fileExt, iconPos.X, iconPos.Y, pos));
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Log.WriteException(err.HResult, err);
                ret = LocalErr.GetItem;
            }
            finally
            {
                // The remote blocks are released before the process handle is closed, because
                // VirtualFreeEx needs that handle. Each resource is freed only if it was obtained,
                // so an early exception leaves nothing behind.
                if (pstrAlloc != IntPtr.Zero)
                {
                    Win32API.VirtualFreeEx(hProcess, pstrAlloc, 0, Win32API.FreeType.Release);
                }
                if (iBuffAlloc != IntPtr.Zero)
                {
                    Win32API.VirtualFreeEx(hProcess, iBuffAlloc, 0, Win32API.FreeType.Release);
                }
                if (hProcess != IntPtr.Zero)
                {
                    Win32API.CloseHandle(hProcess);
                }
                if (iBuff != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(iBuff);
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret);
            return ret;
        }
        /// <summary>
        /// [Method:LoadLatestDesktopIconPos]
        /// </summary>
        /// <returns></returns>
        private LocalErr LoadLatestDesktopIconPos()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            List<IconNamePos> iconPos = new List<IconNamePos>();
            LocalErr ret = GetDesktopIconInfo(iconPos);
            if (ret == LocalErr.Success)
            {
                // _iconPosData is replaced only by a complete read; on failure the previously held
                // positions are kept.
                _iconPosData = iconPos;
            }
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)ret);
            return ret;
        }
        /// <summary>
        /// [Method:GetDesktopItems]
        /// </summary>
        /// <param name="iconNames"></param>
        /// <returns></returns>
        private LocalErr GetDesktopItems(List<IconNameInfo> iconNames)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            LocalErr ret = LocalErr.Success;
            ret = GetDesktopIconInfo(iconNames);
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret);
            return ret;
        }
        /// <summary>
        /// デスクトップのアイコン位置情報を_iconPosDataに従って書き換える
        /// [Method:SetIconPosListView]
        /// </summary>
        /// <param name="iconNames"></param>
        /// <returns></returns>
        private LocalErr SetIconPosListView(List<IconNameInfo> iconNames)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            LocalErr ret = LocalErr.Success;
            try
            {
                // Each held position is matched to the current desktop by name, so icons that were
                // added, removed or reordered since the save still land on the right item.
                foreach (IconNamePos iconPos in _iconPosData)
                {
                    IconNameInfo info = new IconNameInfo(iconPos.Name, iconPos.Ext);
                    int index = iconNames.IndexOf(info);
                    if (index == -1)
                    {
                        //拡張子を補正して再検索
                        index = iconNames.FindIndex(x => x.Name == iconPos.Name);
                        if (index == -1)
                        {
                            // Icons that are no longer on the desktop are skipped silently.
                            continue;
                        }
                    }
                    // The index is valid as a list view item index because RestoreDesktopIconPos
                    // only gets here after GetDesktopItems succeeded, which means no item was left
                    // out of iconNames. X and Y are packed into one lParam, as SETITEMPOSITION
                    // takes the position by value.
                    IntPtr sendResult = Win32API.SendMessage(DesktopWindowHandle, (uint)Win32API.LVM.SETITEMPOSITION,
                        index, Win32API.MakeLParam(iconPos.X, iconPos.Y));
                    Log.Write(LogLevels.Debug, LogTypes.Information, sendResult.ToInt32(), "SendMessage");
                }
            }
            catch
            {
                ret = LocalErr.SetItem;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret);
            return ret;
        }
        /// <summary>
        /// [Method:LoadConfig]
        /// </summary>
        /// <param name="iconNames"></param>
        /// <returns></returns>
        private LocalErr LoadConfig(List<IconNameInfo> iconNames)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            LocalErr ret = LocalErr.Success;
            RegistryKey key = null;
            try
            {
                using (key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive\IconPos\" + DesktopName))
                {
                    if (key is null)
                    {
                        // Without a saved layout for this DesktopName, Restore stops here and
                        // moves nothing.
                        ret = LocalErr.ConfigEmpty;
                    }
                    else
                    {
                        // Value names are the "name+ext" strings written by SaveConfig; for
                        // example the value "report.txt" holds "120,48".
                        string[] valueNames = key.GetValueNames();
                        foreach (string valueName in valueNames)
                        {
                            string name = Path.GetFileNameWithoutExtension(valueName);
                            string ext = Path.GetExtension(valueName);
                            IconNameInfo info = new IconNameInfo(name, ext);
                            // The exact name and extension are tried first, and then Name alone,
                            // the same rule SetIconPosListView uses.
                            int index = iconNames.IndexOf(info);
                            if (index == -1)
                            {
                                //拡張子を補正して再検索
                                index = iconNames.FindIndex(x => x.Name == name);
                                // A stored entry with no extension takes the extension of the
                                // current item it matched. A stored non-empty extension is kept
                                // even when only the name matched.
                                if (index >= 0 && string.IsNullOrEmpty(ext))
                                {
                                    ext = iconNames[index].Ext;
                                }
                            }
                            if (index == -1)
                            {
                                // A stored icon that is not on the desktop now is logged and left
                                // out, and it does not count as an error.
                                Log.Write(LogLevels.Debug, LogTypes.Information, false, valueName + " is deleted.");
                            }
                            else
                            {
                                try
                                {
                                    int x = 0;
                                    int y = 0;
                                    try
                                    {
                                        // A value stored as another registry kind makes the string
                                        // cast throw; the inner catch then skips that entry.
                                        string value = (string)key.GetValue(valueName, "");
                                        if (value.Length <= 0)
                                        {
                                            continue;
                                        }
                                        // "120,48" gives x = 120 and y = 48, and parts after the
                                        // second are ignored. A value with no comma, or with text
                                        // that is not a number, throws and is skipped by the catch
                                        // below.
                                        string[] value_array = value.Split(',');
                                        x = Convert.ToInt32(value_array[0]);
                                        y = Convert.ToInt32(value_array[1]);
                                    }
                                    catch
                                    {
                                        continue;
                                    }
                                    IconNamePos icon = new IconNamePos();
                                    icon.Name = name;
                                    icon.Ext = ext;
                                    icon.X = x;
                                    icon.Y = y;
                                    icon.Index = index;
                                    Log.Write(LogLevels.Debug, LogTypes.Information, (int)LocalErr.Success,
                                        string.Format("[{0}][{1}] X:{2} Y:{3} Index:{4}", icon.Name, icon.Ext, icon.X, icon.Y, icon.Index));
                                    // Appended to whatever _iconPosData already holds.
                                    _iconPosData.Add(icon);
                                }
                                catch (Exception err)
                                {
                                    // An error on one entry marks the whole load as ConfigLoad,
                                    // but the loop goes on, so the other entries are still added.
                                    // The caller then skips positioning because the result is not
                                    // Success.
                                    Log.WriteException(err.HResult, err);
                                    Log.Write(LogLevels.Normal, LogTypes.Error, err.HResult, "[" + valueName + "] config read faild.");
                                    ret = LocalErr.ConfigLoad;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Log.WriteException(err.HResult, err);
                ret = LocalErr.ConfigLoad;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret);
            return ret;
        }
        /// <summary>
        /// [Method:SaveConfig]
        /// </summary>
        /// <returns></returns>
        private LocalErr SaveConfig()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            LocalErr ret = LocalErr.Success;
            RegistryKey key = null;
            try
            {
                // The per-desktop subkey is deleted first so icons removed since the last save do
                // not linger. Its result is ignored: on the first save the subkey, or the IconPos
                // key, does not exist yet, and ClearConfig logs that and returns ConfigSave.
                ClearConfig();
                // CreateSubKey builds the whole path, IconPos included, so after the first backup
                // the CurrentMode setter has a key to write to.
                using (key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive\IconPos\" + DesktopName))
                {
                    if (key is null)
                    {
                        ret = LocalErr.ConfigKey;
                    }
                    else
                    {
                        foreach (IconNamePos icon in _iconPosData)
                        {
                            try
                            {
                                // The subkey was just emptied, so an existing value here means two
                                // icons share the same Name and Ext. The later one overwrites the
                                // earlier.
                                object value = key.GetValue(icon.Name + icon.Ext, null);
                                Log.Write(LogLevels.Debug, LogTypes.Information, value != null,
                                    string.Format("[{0}][{1}] X:{2} Y:{3} Index:{4}", icon.Name, icon.Ext, icon.X, icon.Y, icon.Index));
                                // Stored as "X,Y" text, for example X = 120 and Y = 48 give
                                // "120,48", which is the format LoadConfig parses back.
                                key.SetValue(icon.Name + icon.Ext, icon.X + "," + icon.Y, RegistryValueKind.String);
                            }
                            catch (Exception err)
                            {
                                Log.WriteException(err.HResult, err);
                                // One failed value marks the save as ConfigSave, and the remaining
                                // icons are still written.
                                ret = LocalErr.ConfigSave;
                            }
                        }
                        key.Close();
                    }
                }
            }
            catch (Exception err)
            {
                Log.WriteException(err.HResult, err);
                ret = LocalErr.ConfigSave;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret);
            return ret;
        }
        /// <summary>
        /// [Method:ClearConfig]
        /// </summary>
        /// <returns></returns>
        private LocalErr ClearConfig()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            LocalErr ret = LocalErr.Success;
            RegistryKey key = null;
            try
            {
                // Opens the parent key for writing; it is not created here.
                using (key = Registry.CurrentUser.OpenSubKey(REGKEY_ICONPOS, true))
                {
                    if (ret == LocalErr.Success)
                    {
                        try
                        {
                            // Deletes the DesktopName subkey together with everything below it. A
                            // missing subkey, or a missing IconPos key, throws here and becomes
                            // ConfigSave after being logged. The "Mode" value on the parent key is
                            // never touched.
                            key.DeleteSubKeyTree(DesktopName);
                        }
                        catch (Exception err)
                        {
                            Log.WriteException(err.HResult, err);
                            ret = LocalErr.ConfigSave;
                        }
                    }
                    // A null key reaches this point only after the delete above has already failed
                    // and been logged.
                    if (!(key is null))
                    {
                        key.Close();
                    }
                }
            }
            catch (Exception err)
            {
                Log.WriteException(err.HResult, err);
                ret = LocalErr.ConfigSave;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)ret);
            return ret;
        }
        /// <summary>
        /// [Method:SendMessageProcess]
        /// </summary>
        /// <param name="hProcess"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="pItemAlloc"></param>
        /// <returns></returns>
        private object SendMessageProcess(IntPtr hProcess, uint msg,
            int wParam, object lParam, IntPtr pItemAlloc)
        {
            object ret = null;
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            IntPtr sendResult = IntPtr.Zero;
            IntPtr pItem = IntPtr.Zero;
            try
            {
                int itemSize = Marshal.SizeOf(lParam); //ItemSized for current size, should alloc memory for maximum of item
                pItem = Marshal.AllocCoTaskMem(itemSize);
                // Lays out lParam as its native structure locally so it can be copied byte for
                // byte into the other process.
                Marshal.StructureToPtr(lParam, pItem, false);
                uint lpNumberOfBytesRead = 0;
                Win32API.WriteProcessMemory(hProcess, pItemAlloc, pItem, itemSize, ref lpNumberOfBytesRead);
                // The control receives an address that is valid in its own process, pItemAlloc,
                // and fills the structure there.
                sendResult = Win32API.SendMessage(DesktopWindowHandle, msg, wParam, pItemAlloc);
                Log.Write(LogLevels.Debug, LogTypes.Information, sendResult.ToInt32(), "SendMessage");
                // The same number of bytes is read back and turned into a new object of lParam's
                // runtime type. Any exception in these steps makes the method return null, which
                // callers test for.
                Win32API.ReadProcessMemory(hProcess, pItemAlloc, pItem, itemSize, ref lpNumberOfBytesRead);
                ret = Marshal.PtrToStructure(pItem, lParam.GetType());
            }
            catch (Exception err)
            {
                Log.WriteException(err.HResult, err);
            }
            finally
            {
                if (pItem != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pItem);
                }
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)LocalErr.Success);
            return ret;
        }
        /// <summary>
        /// [Method:GetDesktopWindowHandle]
        /// </summary>
        /// <returns>デスクトップを表示するアイコンが描画されているListViewのハンドル</returns>
        private IntPtr GetDesktopWindowHandle()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            int nStep = 0;
            IntPtr hParent = IntPtr.Zero;
            try
            {
                // The first attempt is the classic chain Progman, SHELLDLL_DefView, SysListView32.
                // nStep records which step found nothing (1, 2 or 3, or 99 on an exception) for
                // the exit log.
                hParent = Win32API.FindWindow("Progman", "Program Manager");
                if (hParent != IntPtr.Zero)
                {
                    hParent = Win32API.FindWindowEx(hParent, IntPtr.Zero, "SHELLDLL_DefView", null);
                    if (hParent != IntPtr.Zero)
                    {
                        hParent = Win32API.FindWindowEx(hParent, IntPtr.Zero, "SysListView32", null);
                        if (hParent == IntPtr.Zero)
                        {
                            nStep = 3;
                        }
                    }
                    else
                    {
                        nStep = 2;
                    }
                }
                else
                {
                    nStep = 1;
                }
            }
            catch (Exception)
            {
                nStep = 99;
                //With intention, exception not a problem
            }
            // If any step failed, whatever partial handle it held is dropped, so only a
            // SysListView32 handle is ever returned.
            if (nStep != 0)
            {
                hParent = IntPtr.Zero;
            }
            if (hParent == IntPtr.Zero)
            {
                // When the view is not under Progman, the top-level WorkerW windows are searched
                // next.
                hParent = GetDesktopWindowHandleEx();
            }
            // As a last resort, every top-level window is enumerated until one holding
            // SHELLDLL_DefView with a SysListView32 child is found. If none is, zero is returned
            // and callers report DesktopNotAvailable.
            if (hParent == IntPtr.Zero)
            {
                //enumerate through all windows to get the relevant window
                Win32API.EnumWindows(new Win32API.EnumWindowCallBack(EnumerateWindow), out hParent);
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, nStep, null);
            return hParent;
        }
        /// <summary>
        /// Walks the top-level WorkerW windows one after another and returns the first
        /// SysListView32 found under a SHELLDLL_DefView child, or zero when the windows run out or
        /// something throws.
        /// </summary>
        private IntPtr GetDesktopWindowHandleEx()
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            IntPtr hParent = IntPtr.Zero;
            IntPtr dfView = IntPtr.Zero;
            IntPtr sfView = IntPtr.Zero;
            try
            {
                // Passing the last WorkerW found as the child-after argument moves on to the next
                // one. The loop ends when a list view is found or FindWindowEx returns zero.
                do
                {
                    // WorkerW 検索
                    hParent = Win32API.FindWindowEx(IntPtr.Zero, hParent, "WorkerW", null);
                    if (hParent != IntPtr.Zero)
                    {
                        // SHELLDLL_DefView の子で SysListView32 を持つもの
                        dfView = Win32API.FindWindowEx(hParent, IntPtr.Zero, "SHELLDLL_DefView", null);
                        if (dfView != IntPtr.Zero)
                        {
                            sfView = Win32API.FindWindowEx(dfView, IntPtr.Zero, "SysListView32", null);
                        }
                    }
                } while (sfView == IntPtr.Zero && hParent != IntPtr.Zero);
            }
            catch
            {
                sfView = IntPtr.Zero;
                //Intentional, exception not a problem
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)LocalErr.Success);
            return sfView;
        }

        /// <summary>
        /// Callback for EnumWindows: it checks one top-level window for SHELLDLL_DefView with a
        /// SysListView32 child. Returning false stops the enumeration and hands the list view
        /// handle back through lParam; returning true continues.
        /// </summary>
        private bool EnumerateWindow(IntPtr hwnd, out IntPtr lParam)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, (int)LocalErr.Success);
            bool ret = true;
            try
            {
                //window with the current class name
                IntPtr hParent = IntPtr.Zero;
                IntPtr hChild = IntPtr.Zero;
                lParam = IntPtr.Zero;
                //first find the parent folder of the desktop icons
                hChild = Win32API.FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", null);
                if (hChild != IntPtr.Zero)
                {
                    //get the desktop window handle
                    hParent = Win32API.FindWindowEx(hChild, IntPtr.Zero, "SysListView32", null);
                }
                if (hParent != IntPtr.Zero)
                {
                    lParam = hParent;
                    // Stopping at the first match means that window's list view is the one
                    // returned.
                    ret = false;
                }
            }
            catch
            {
                lParam = IntPtr.Zero;
                ret = true;
            }
            Log.Write(LogLevels.Debug, LogTypes.Exit, (int)LocalErr.Success);
            return ret; //Find all
        }
    }
}
