/*
 * Keeps the service's file-access, redirect and process-start settings and pushes them to a driver
 * through file access, reparse and process control interfaces. Client applications call
 * TransactionBegin to get a working copy of their stored settings. TransactionCommit moves that
 * copy into the per-application store and calls ExecuteChangeSetting. ExecuteChangeSetting merges
 * every application's settings into the service-wide lists, picks the running processes that need
 * updating and calls ExecuteProcessSetting for each, then sends the collected redirect deletions
 * and additions to the driver. A process-start callback and an exit handler keep runningProcList
 * in step with the system, so new processes get settings at launch and exited ones leave the
 * per-application process lists; Initialize must run before any of this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DriverwareSDK.Api;
using System.Diagnostics;
using SELNELIXFramework.Interface;
using System.Security.Principal;
using System.IO;

namespace SELNELIXFramework.fwpfsvc
{
	/// <summary>
	/// FWPFサービス設定管理クラス
	/// </summary>
	public class FWPFSettingManager
	{
		#region メンバー変数

		/// <summary>
		/// DriverwareSDKライブラリインスタンスハンドル
		/// </summary>
		private DWControl dwcontrol = null;
		/// <summary>
		/// アクセスコントロールIF
		/// </summary>
		private IDWFileAccess fileAccess = null;
		/// <summary>
		/// リパースコントロールIF
		/// </summary>
		private IDWReparseControl reparseControl = null;
		/// <summary>
		/// プロセスコントロールIF
		/// </summary>
		private IDWProcessControl processControl = null;

		/// <summary>
		/// DLL内で保持するファイルアクセス制御設定リスト(プロセス指定以外)
		///  Path：ファイルパス
		/// </summary>
		private Dictionary<string, MangeSettingData> fileAccSetList_Sid = null;
		/// <summary>
		/// DLL内で保持するリダイレクト設定
		///  Path：ファイルパス
		/// </summary>
		private Dictionary<string, MangeSettingData> redirectSetList_All = null;
		/// <summary>
		/// DLL内で保持する設定リスト
		///  アプリケーションID：定義される設定データ
		/// </summary>
		private Dictionary<uint, TransactionSettingData> fixedAppSettingList = null;
		/// <summary>
		/// DLL内で保持するトランザクションリスト
		///  トランザクション：定義される設定データ
		/// </summary>
		private Dictionary<int, TransactionSettingData> workTransactionList = null;
		/// <summary>
		/// トランザクションカウンター積算値
		/// </summary>
		private int TransactionCounter = 0;
		/// <summary>
		/// 実行中のプロセスリスト
		/// </summary>
		private Dictionary<int, FWPFProcessInfo> runningProcList = null;

		/// <summary>
		/// DLL内で保持するプロセスコントロールリスト(パス以外の)
		/// </summary>
		private Dictionary<string, MangeSettingData> procCtrlSetList = null;

		/// <summary>
		/// DLL内で保持する起動を抑止するプロセスリスト
		/// </summary>
		private Dictionary<string, NoStartProcessInfo> noStartProcessList = null;
		/// <summary>
		/// 設定対象のユーザーSID
		/// </summary>
		private string UserSid = null;
		#endregion

		#region メソッド
		#region 制御通信A/PIのサービス側に公開されるメソッド
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public FWPFSettingManager()
		{

		}
		/// <summary>
		/// デストラクタ
		/// </summary>
		~FWPFSettingManager()
		{

		}
		/// <summary>
		/// FWPFサービス設定管理クラスを初期化する
		/// </summary>
		public void Initialize()
		{
			// ログ出力 =>処理開始
			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeIN);

			// デリゲート参照設定
			WcfSettingIF.manager = this;
			// FWコンストラクタ
			this.dwcontrol = new DWControl();
			// FWの初期設定
			this.dwcontrol.Load();
			// FWの初期化
			this.dwcontrol.Initialize();
			// アクセスコントロールIF取得
			this.fileAccess = this.dwcontrol.GetFileAccess();
			// リパースコントロールIF取得
			this.reparseControl = this.dwcontrol.GetReparseControl();
			// プロセスコントロールIF取得
			this.processControl = this.dwcontrol.GetProcessControl();
			// プロセスの起動を監視する
			this.StartProcessWatch();
			// ファイルアクセス制御設定リスト(プロセス指定以外)を初期化
			this.fileAccSetList_Sid = new Dictionary<string, MangeSettingData>();
			// リダイレクト設定リストを初期化
			this.redirectSetList_All = new Dictionary<string, MangeSettingData>();
			// 設定リストを初期化
			this.fixedAppSettingList = new Dictionary<uint, TransactionSettingData>();
			// トランザクションリストを初期化
			this.workTransactionList = new Dictionary<int, TransactionSettingData>();
			// プロセスコントロールリスト(プロセス指定以外)を初期化
			this.procCtrlSetList = new Dictionary<string, MangeSettingData>();
			// 起動を抑止するプロセスリストを初期化
			this.noStartProcessList = new Dictionary<string, NoStartProcessInfo>();

			// ログ出力 =>処理終了
			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeOUT);
		}
		#endregion

		#region プロセス操作系メソッド

		/// <summary>
		/// プロセス起動通知イベント用コールバックメソッド
		/// </summary>
		/// <param name="data"></param>
		private void ProcessNotifyCallback(ProcessNotifyEventData data)
		{
			// Runs on the driver's process-start notification, so every exception is logged and
			// swallowed here instead of escaping back into the callback.
			try
			{
				Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeIN, 0, string.Format("pid={0},ProcName={1}", data?.ProcessId, data?.ProcessPath));

				if (data != null)
				{
					// The wrapper is built before taking the lock and is given ProcEndEventHandler
					// along with the notification data; it may be thrown away below if an entry
					// for this PID is kept.
					var proc = new FWPFProcessInfo(data, ProcEndEventHandler);

					lock (this.runningProcList)
					{
						// A PID that is already present is either the same process taken from the
						// startup snapshot in StartProcessWatch, or a reused PID whose earlier
						// owner has exited.
						if (!this.runningProcList.ContainsKey(data.ProcessId))
						{
							this.runningProcList.Add(data.ProcessId, proc);
						}
						else
						{
							// If the names differ and the old process is still alive, neither
							// branch runs, so the existing entry stays and the freshly built
							// wrapper is discarded.
							var old = this.runningProcList[data.ProcessId];
							// 登録済みのプロセスと名称が一致していれば情報を更新する
							if (old.ProcessInfo.ProcessName == proc.ProcessInfo.ProcessName)
							{
								old.ProcessInfo = proc.ProcessInfo;
							}
							// 登録済みのプロセスが終了していれば登録をやり直す
							else if (old.ProcessInfo.HasExited)
							{
								this.runningProcList.Remove(old.ProcessInfo.Id);
								this.runningProcList.Add(data.ProcessId, proc);
							}
						}
					}

					// Reads the entry back from the dictionary instead of using proc, so the
					// settings go to whichever object survived the branches above, such as the
					// updated old entry.
					proc = this.runningProcList[data.ProcessId];
					// Marks this as the first setup pass; ExecuteProcessSetting checks the
					// no-start list only while this flag is set and clears it when done.
					proc.ProcessNotifyCallback = true;
					ExecuteProcessSetting(proc);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
			}
		}
		/// <summary>
		/// プロセス終了イベントハンドラ
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ProcEndEventHandler(object sender, EventArgs e)
		{
			try
			{
				// Only a Process sender is handled; any other sender, or a call before the lists
				// exist, returns without doing anything.
				var process = sender as Process;

				if (process == null ||
					this.runningProcList == null ||
					this.fixedAppSettingList == null)
					return;

				// The PID is captured once so the same id is used for both the running-list
				// removal and the per-application cleanup below.
				int procId = process.Id;

				lock (this.runningProcList)
				{
					if (this.runningProcList.ContainsKey(process.Id))
					{
						// The entry is removed and its Process object disposed while the
						// running-list lock is held.
						var proc = this.runningProcList[process.Id];
						this.runningProcList.Remove(process.Id);
						//プロセス終了のプロセスID紐付の設定を削除。
						proc.ProcessInfo.Dispose();
					}
				}

				lock (this.fixedAppSettingList)
				{
					// Drops the exited PID from every application's per-process setting list, so
					// later ExecuteChangeSetting passes stop handling it; the matches are
					// materialized with ToList before the removals.
					this.fixedAppSettingList?
						.Where(x => x.Value.ProcIdSetList.ContainsKey(procId))
						.ToList()
						.ForEach(y =>
						{
							y.Value.ProcIdSetList?.Remove(procId);
						});
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				// Logged and then rethrown to whoever raised the exit event.
				throw ex;
			}
		}

		/// <summary>
		/// DriverwareForWindowsの通知コールバックに通知監視処理を設定する
		/// </summary>
		public void StartProcessWatch()
		{
			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeIN);
			try
			{
				// Builds the running list from a snapshot of all current processes, each wrapped
				// with the exit handler.
				this.runningProcList = new Dictionary<int, FWPFProcessInfo>();

				try
				{
					// If an Add fails, for example on a duplicate PID, the inner catch logs it and
					// the loop stops there; entries added before the failure are kept and startup
					// goes on.
					foreach (var process in Process.GetProcesses().OrEmptyIfNull())
					{
						this.runningProcList.Add(process.Id, new FWPFProcessInfo(process, ProcEndEventHandler));
					}
				}

				catch (Exception ex)
				{
					Log.WriteException(ex.HResult, ex);
				}

				// The callback is registered only after the snapshot, so a process already in the
				// snapshot that is reported again goes through the existing-PID branch of
				// ProcessNotifyCallback.
				this.processControl.SetProcessNotifyCallback(ProcessNotifyCallback);
				// Turns on process notifications through the process control interface with the
				// "<*>" setting.
				this.processControl.SetProcessNotifySetting("<*>", ProcessNotifyControlFlag.EnableProcessNotify);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				// Rethrown so that Initialize fails if the callback cannot be registered.
				throw ex;
			}

			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeOUT);
		}

		/// <summary>
		/// プロセス設定実行メソッド
		/// </summary>
		/// <param name="process"></param>
		private void ExecuteProcessSetting(FWPFProcessInfo process)
		{
			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeIN, 0, string.Format("pid={0}", process?.ProcessId));

			try
			{
				// Working maps keyed by setting path: additions, deletions and reparse settings,
				// all built for this one process and then sent to the driver.
				var fileAccessSettingList = new Dictionary<string, ManageDWFileAccSet>();
				var deleteFileAccessSettingList = new Dictionary<string, ManageDWFileAccSet>();
				var reparseSettingList = new Dictionary<string, ManageDWRepCtrlSet>();


				#region 起動を抑止するプロセス一覧にプロセス名が含まれているか確認
				// 抑止リストにプロセス名が含まれていたらパスに関係なく書き込み禁止
				var isAdSetting = false;

				// Runs only on the first-notification pass. Each name in the no-start lists is
				// compared with the file name part of ProcessName, so a ProcessName of
				// C:\dir\a.exe matches an entry of a.exe.
				if ((this.procCtrlSetList != null) && (process.ProcessNotifyCallback))
				{
					lock (this.procCtrlSetList)
					{
						foreach (var setting in this.noStartProcessList.OrEmptyIfNull())
						{
							foreach (var noStart in setting.Value.NoStartProcessNameList.OrEmptyIfNull())
							{
								if (noStart == System.IO.Path.GetFileName(process.ProcessName))
								{
									// On a match, every entry of procCtrlSetList is converted to a
									// driver setting bound to this PID and queued. isAdSetting
									// then skips both the per-process and the SID-wide copies
									// below, so the process gets only these settings.
									foreach (var procSetting in procCtrlSetList.OrEmptyIfNull())
									{
										var dwSetting = ManageDWFileAccSet.ConvertSetting(procSetting.Value.Setting as AccessSettingData);
										
										if (dwSetting != null)
										{
											dwSetting.ProcessId = process.ProcessId;
											// Within this pass the first setting seen for a path
											// is kept.
											if (!fileAccessSettingList.ContainsKey(procSetting.Key))
											{
												fileAccessSettingList.Add(procSetting.Key, new ManageDWFileAccSet(procSetting.Value.Setting.Priority, dwSetting));
												isAdSetting = true;
											}
										}
									}
								}
							}
						}
					}
				}
				#endregion

				#region アクセスコントロール上書き設定リスト(プロセス指定)を連想配列へコピー
				// Per-process overrides are split by IsDelete into the deletion and addition maps.
				// Both maps are still empty at this point, because this block is skipped when
				// isAdSetting is set, so Add cannot hit a duplicate key.
				if (process?.AccessSetList != null && !isAdSetting)
				{
					lock (process?.AccessSetList)
					{
						foreach (var setting
							in process?.AccessSetList.OrEmptyIfNull())
						{
							// Entries whose control flag ConvertSetting does not map return null
							// and are skipped.
							var dwSetting = ManageDWFileAccSet.ConvertSetting(
								setting.Value.Setting as AccessSettingData);
							if (dwSetting != null)
							{
								dwSetting.ProcessId = process.ProcessId;
								if (setting.Value.IsDelete)
								{
									deleteFileAccessSettingList.Add(setting.Key, new ManageDWFileAccSet(setting.Value.Setting.Priority, dwSetting));
								}
								else
								{
									fileAccessSettingList.Add(setting.Key, new ManageDWFileAccSet(setting.Value.Setting.Priority, dwSetting));
								}
							}
						}
					}
				}
				#endregion
				#region サービス保持のアクセスコントロール設定リスト(プロセス指定以外)を連想配列へコピー
				// SID-wide settings apply only when the process runs under the current target SID.
				// While UserSid is null, only processes whose UserSid is also null match.
				if (this.UserSid == process.UserSid &&
					this.fileAccSetList_Sid != null && !isAdSetting)
				{
					lock (this.fileAccSetList_Sid)
					{
						foreach (var setting in fileAccSetList_Sid.OrEmptyIfNull())
						{
							var dwSetting = ManageDWFileAccSet.ConvertSetting(
								setting.Value.Setting as AccessSettingData);
							if (dwSetting != null)
							{
								dwSetting.ProcessId = process.ProcessId;
								if (setting.Value.IsDelete)
								{
									// A path already queued for deletion by the process's own list
									// is not queued twice.
									if (!deleteFileAccessSettingList.ContainsKey(setting.Key))
									{
										deleteFileAccessSettingList.Add(setting.Key, new ManageDWFileAccSet(setting.Value.Setting.Priority, dwSetting));
									}
								}
								else
								{
									if (!fileAccessSettingList.ContainsKey(setting.Key))
									{
										fileAccessSettingList.Add(setting.Key, new ManageDWFileAccSet(setting.Value.Setting.Priority, dwSetting));
									}
									else
									{
										var old = fileAccessSettingList[setting.Key];
										// A lower Priority value wins. If the queued entry has 5
										// and the SID-wide one has 2, the SID-wide setting
										// replaces it; at 5 against 5 the queued entry stays and a
										// notice is logged.
										if (setting.Value.Setting.Priority < old.Priority)
										{
											old.Priority = setting.Value.Setting.Priority;
											old.Setting = dwSetting;

										}
										else
										{
											Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeNOTICE, 0, "Already, Path=" + setting.Key + ", Setting=" + dwSetting.ToString());
										}
									}
								}
							}
						}
					}
				}
				#endregion

				#region 上書きリダイレクト設定リスト(プロセス指定)を連想配列へコピー
				// When the process is flagged for redirect exclusion, every service-wide redirect
				// path becomes a reparse entry bound to this PID with a null alternate path.
				if (process.IsSetExcludeDatalessRedirect &&
					this.redirectSetList_All != null)
				{
					lock (this.redirectSetList_All)
					{
						foreach (var setting in this.redirectSetList_All.OrEmptyIfNull())
						{
							//リダイレクト抑止はパス全てに行う。
							reparseSettingList.Add(setting.Key, new ManageDWRepCtrlSet(setting.Value.Setting.Path, process.ProcessId, setting.Value.Setting.Priority));
						}
					}
				}
				#endregion
				#region 持ち込み禁止ファイルリストの削除処理
				// Deletions go to the driver before additions, and a failed delete is ignored. The
				// deleted keys are then removed from the process's own override list so they are
				// not issued again on a later pass.
				if (deleteFileAccessSettingList.Count() > 0)
				{
					try
					{
						fileAccess.DeleteDriveAccessSettings(
							deleteFileAccessSettingList.Select(y => y.Value.Setting)
							.ToList());
					}
					//失敗してもOKとする
					catch (Exception)
					{
					}

					if (process.AccessSetList != null)
					{
						lock (process.AccessSetList)
						{
							foreach (var setting in deleteFileAccessSettingList.OrEmptyIfNull())
							{
								process.AccessSetList.Remove(setting.Key);
							}
						}
					}
				}
				#endregion

				#region ファイルアクセス制御設定　ドライバーへ設定
				if (fileAccessSettingList.Count() > 0)
				{
					// Additions are sent sorted by ascending Priority.
					fileAccess.SetDriveAccessSettings(
						fileAccessSettingList
						.OrderBy(x => x.Value.Priority)
						.Select(y => y.Value.Setting)
						.ToList());
				}
				#endregion

				#region リパースコントロール設定　ドライバーへ設定
				// The redirect flags are one-shot requests. Set takes precedence over clear; each
				// is reset after use and IsExcludeDatalessRedirect records the resulting state.
				// The set call is made even when no redirect paths are held, in which case an
				// empty list is sent.
				if (process.IsSetExcludeDatalessRedirect)
				{
					reparseControl.SetReparseFileSettings(
						reparseSettingList
						.OrderBy(x => x.Value.Priority)
						.Select(y => y.Value.Setting)
						.ToList());
					process.IsSetExcludeDatalessRedirect = false;
					process.IsExcludeDatalessRedirect = true;
				}

				else if (process.IsClearExcludeDatalessRedirect)
				{
					//明示的に削除
					reparseControl.ClearReparseFileSettings(process.ProcessId);
					process.IsClearExcludeDatalessRedirect = false;
					process.IsExcludeDatalessRedirect = false;
				}
				#endregion

				//初回分の設定だけならなくていい処理だけど。。。
				if (process.ProcessNotifyCallback)
				{
					// Reset so that passes started from ExecuteChangeSetting skip the no-start
					// check.
					process.ProcessNotifyCallback = false;
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				// Logged and rethrown, so a commit or notification that triggered this pass sees
				// the failure.
				throw ex;
			}

			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeOUT);
		}


		#endregion

		#region サービス内部処理メソッド(トランザクション処理も含む)
		#region 設定内容を制御A/PIに通知し明示的な変更を待つ関数
		/// <summary>
		/// ドライバー設定を実行するメソッド
		/// </summary>
		private void ExecuteChangeSetting()
		{
			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeIN);
			// These lists exist only after Initialize.
			if ((this.fixedAppSettingList == null) ||
				(this.fileAccSetList_Sid == null) ||
				(this.redirectSetList_All == null))
			{
				throw new FWPFException(SELNELIXErrorCode.EInvalidStateException);
			}
			try
			{

				var fileAccessSettingList = new Dictionary<string, ManageDWFileAccSet>();
				var deleteFileAccessSettingList = new Dictionary<string, ManageDWFileAccSet>();
				var reparseSettingList = new Dictionary<string, ManageDWRepCtrlSet>();
				var deleteReparseSettingList = new Dictionary<string, ManageDWRepCtrlSet>();
				var executeProcList = new Dictionary<int, FWPFProcessInfo>();
				var clearFileAccessFlag = false;
				var clearRedirectFlag = false;
				var clearUserSid = false;
				var setUserSid = false;

				// Applications are merged in ascending appId order while the stored-settings lock
				// is held. Order matters because the first application that sets or clears the
				// target SID in a pass wins, through the setUserSid and clearUserSid guards.
				lock (this.fixedAppSettingList)
				{
					foreach (var appSetting in this.fixedAppSettingList.OrderBy(x => x.Key))
					{
						Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeNONE, 0, $"appId={appSetting.Value.AppId}, UserSid={appSetting.Value.UserSid}, " +
							$"IsSetTargetUserSid={appSetting.Value.IsSetTargetUserSid}, " +
							$"IsClearTargetUserSid={appSetting.Value.IsClearTargetUserSid}, " +
							$"IsClearRedirect={appSetting.Value.IsClearRedirect}, " +
							$"IsClearFileAccess={appSetting.Value.IsClearFileAccess}, " +
							$"ProcIdSetList={appSetting.Value.ProcIdSetList.Count}, " +
							$"FileAccSetList={appSetting.Value.FileAccSetList_Sid.Count}, " +
							$"ProcCtrlSetList={appSetting.Value.ProcCtrlSetList.Count}, " +
							$"RedirectSetList={appSetting.Value.RedirectSetList_UserProfile}, " +
							$"TransactionId={appSetting.Value.TransactionId}");
						TransactionSettingData settingData = appSetting.Value;
						if (!clearFileAccessFlag)
						{
							clearFileAccessFlag = settingData.IsClearFileAccess;
						}
						if (!clearRedirectFlag)
						{
							clearRedirectFlag = settingData.IsClearRedirect;
						}

						var needExecuteProcList = false;
						// 起動中のプロセスリストへアクセスコントロール設定とリダイレクト設定を反映
						List<int> deleteProcList = new List<int>();
						// Moves each application's per-PID updates onto the matching running
						// process and queues that process if anything changed.
						if (this.runningProcList != null)
						{
							foreach (var appTransPidSet
						   in settingData.ProcIdSetList.OrEmptyIfNull())
							{
								lock (this.runningProcList)
								{
									// 変更するアプリケーションＩＤを実行中のプロセスリスト(pid単位)から探す
									if (!this.runningProcList.ContainsKey(appTransPidSet.Key))
									{
										// 見つからなければ実行中のプロセスリストに無いプロセス
										// 削除対象のアプリケーションＩＤ設定からpidを削除する
										deleteProcList.Add(appTransPidSet.Key);
										// PIDs that are no longer running are collected here and
										// removed after the loop, because the dictionary is still
										// being enumerated.
										continue;
									}

									// 変更のあったプロセスのアクセスリストとリダイレクトリストへ更新情報を反映する
									var procSet = this.runningProcList[appTransPidSet.Key];

									var isUpdateProcSetInfo = false;
									if (appTransPidSet.Value.AccSetList?.Count() > 0)
									{
										lock (procSet.AccessSetList)
										{
											// Gives the process an override list if it had none,
											// so the new settings can be stored on it.
											procSet.AccessSetList = procSet.AccessSetList ?? new Dictionary<string, MangeSettingData>();
											foreach (var accSet in appTransPidSet.Value.AccSetList.OrEmptyIfNull())
											{

												// すでに高優先度以外は書き換え
												bool isUpdate = MangeSettingData.AddSetting(procSet.AccessSetList, accSet.Value);
												if (!isUpdateProcSetInfo)
												{
													isUpdateProcSetInfo = isUpdate;
												}
											}
										}

										// 削除指定の設定はプロセス指定の設定リストから取り除く
										appTransPidSet.Value.AccSetList?
											.Where(x => x.Value.IsDelete)
											.ToList()
											.ForEach(y =>
											{
												appTransPidSet.Value.AccSetList
												.Remove(y.Key);
											});
									}

									// Redirect-exclusion requests move from the application's
									// per-PID entry to the process object and are cleared at the
									// source, so each request is applied once.
									if (appTransPidSet.Value.IsSetExcludeDatalessRedirect)
									{
										procSet.IsSetExcludeDatalessRedirect = true;
										appTransPidSet.Value.IsSetExcludeDatalessRedirect = false;
										isUpdateProcSetInfo = true;
									}
									else if (appTransPidSet.Value.IsClearExcludeDatalessRedirect)
									{
										procSet.IsClearExcludeDatalessRedirect = true;
										appTransPidSet.Value.IsClearExcludeDatalessRedirect = false;
										isUpdateProcSetInfo = true;
									}

									// Each PID is queued at most once per pass, even if several
									// applications changed it.
									if (isUpdateProcSetInfo && !executeProcList.ContainsKey(appTransPidSet.Key))
									{
										executeProcList.Add(appTransPidSet.Key, procSet);
									}
								}
							}
						}

						// 実行中のプロセス一覧から削除
						foreach (var deleteProc in deleteProcList)
						{
							try
							{
								// Failures while pruning an exited PID are ignored.
								settingData.ProcIdSetList.Remove(deleteProc);
								Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeNONE, 0, string.Format("Process Exit PID={0}", deleteProc));
							}
							catch
							{ }
						}

						// プロセス起動抑止設定の保持処理
						if (this.procCtrlSetList != null)
						{
							// Process-control and no-start entries are only added when their key
							// is new. The first application to supply a key keeps it, and later
							// applications cannot replace it.
							lock (this.procCtrlSetList)
							{
								foreach (var procCtrlSet in settingData.ProcCtrlSetList.OrEmptyIfNull())
								{
									if (!this.procCtrlSetList.ContainsKey(procCtrlSet.Key))
									{
										this.procCtrlSetList.Add(procCtrlSet.Key, procCtrlSet.Value);
									}
								}

								//noStartProcListというリストに各アプリケーションから名称で登録された抑止するプロセス名を保存する。
								foreach (var procCtrlSet in settingData.NoStartProcList.OrEmptyIfNull())
								{
									if (!this.noStartProcessList.ContainsKey(procCtrlSet.Key))
									{
										this.noStartProcessList.Add(procCtrlSet.Key, procCtrlSet.Value);
									}
								}
							}
						}

						// アクセスコントロール設定(プロセスＩＤゼロ)の保持処理
						// 常時動作中のアプリケーションからの設定には有効

						foreach (var appAccessSetting in settingData.FileAccSetList_Sid.OrEmptyIfNull())
						{
							var fileAccSet = new ManageDWFileAccSet(appAccessSetting.Value.Setting as AccessSettingData);
							fileAccSet.Setting.ProcessId = 0;
							lock (this.fileAccSetList_Sid)
							{
								// A new path, or a known one whose setting has IsChange set,
								// updates the service-wide list. Either case re-applies settings
								// to every running process of the target SID.
								if (!this.fileAccSetList_Sid.ContainsKey(appAccessSetting.Key))
								{
									this.fileAccSetList_Sid.Add(appAccessSetting.Key, appAccessSetting.Value);
									needExecuteProcList = true;
								}
								//管理に有り、かつ設定が変わっていれば、上書き
								else if (appAccessSetting.Value.IsChange)
								{
									this.fileAccSetList_Sid[appAccessSetting.Key] = appAccessSetting.Value;
									needExecuteProcList = true;
								}
							}
						}
				
						// Clearing the target SID: the first application in the pass resets
						// UserSid. If that application has user-profile redirects, only those are
						// removed and queued for deletion; otherwise every service-wide redirect
						// is queued for deletion and the list is emptied.
						if (settingData.IsClearTargetUserSid)
						{
							if (!clearUserSid)
							{
								clearUserSid = true;
								this.UserSid = null;
								if (settingData.RedirectSetList_UserProfile?.Count() > 0)
								{
									foreach (var redirectSet in settingData.RedirectSetList_UserProfile.OrEmptyIfNull())
									{
										lock (this.redirectSetList_All)
										{
											try
											{
												this.redirectSetList_All.Remove(redirectSet.Key);
												// リダイレクトはキーのパスをリザーブリストに加え、そのキーにあたるリダイレクトリスト情報は削除する
												var reparseSetting = new ManageDWRepCtrlSet(redirectSet.Value.Setting.Path, 0, 0);
												deleteReparseSettingList.Add(redirectSet.Key, reparseSetting);
											}
											catch { }
										}
									}
								}
								else
								{
									lock (this.redirectSetList_All)
									{
										foreach (var redirectSet in this.redirectSetList_All.OrEmptyIfNull())
										{
											// リダイレクトはキーのパスをリザーブリストに加え、そのキーにあたるリダイレクトリスト情報は削除する
											var reparseSetting = new ManageDWRepCtrlSet(redirectSet.Value.Setting.Path, 0, 0);
											deleteReparseSettingList.Add(redirectSet.Key, reparseSetting);
										}
										//本ロジックでは、新規ユーザーから開始するので、このClearが走って問題になるケースはない
										//そのためここでClearで問題ない
										this.redirectSetList_All.Clear();
									}
								}
							}

							// The application's own SID-bound lists and flags are reset whether or
							// not it was the first to request the clear.
							settingData.RedirectSetList_UserProfile.Clear();
							settingData.FileAccSetList_Sid.Clear();
							settingData.ProcCtrlSetList.Clear();
							settingData.UserSid = null;
							settingData.IsClearTargetUserSid = false;
						}
						else
						{
							// Setting the target SID: only the first application in the pass takes
							// effect. Later requests are acknowledged by resetting the flag but do
							// not change UserSid.
							if (settingData.IsSetTargetUserSid)
							{
								if (!setUserSid)
								{
									setUserSid = true;
									this.UserSid = settingData.UserSid;
									needExecuteProcList = true;
								}
								settingData.IsSetTargetUserSid = false;
							}

							// 上書きリダイレクト(カレントユーザープロファイル)設定の保持処理
							// 常時動作中のアプリケーションからの設定には有効
							foreach (var redirectSet in settingData.RedirectSetList_UserProfile.OrEmptyIfNull())
							{
								// Each user-profile redirect is sent with PID zero. It is stored
								// service-wide if its key is new, and queued for the driver once
								// per key per pass.
								var reparseSetting = new ManageDWRepCtrlSet(redirectSet.Value.Setting);
								reparseSetting.Setting.ProcessId = 0;

								lock (this.redirectSetList_All)
								{
									if (!this.redirectSetList_All.ContainsKey(redirectSet.Key))
									{
										this.redirectSetList_All.Add(redirectSet.Key, redirectSet.Value);
									}
								}

								// プロセスが起動するたびに登録されないよう
								if (!reparseSettingList.ContainsKey(redirectSet.Key))
								{
									reparseSettingList.Add(redirectSet.Key, reparseSetting);
								}
							}
						}

						// 変更のあった既存プロセスをリストに追加する
						if (needExecuteProcList)
						{
							// Queues every running process whose UserSid matches the current
							// target SID, so SID-wide changes reach processes that were already
							// running.
							if (this.runningProcList != null)
							{
								lock (this.runningProcList)
								{
									this.runningProcList
										.Where(x => x.Value.UserSid == this.UserSid)?
										.ToList().ForEach(y =>
										{
											if (!executeProcList.ContainsKey(y.Value.ProcessId))
											{
												executeProcList.Add(y.Value.ProcessId, y.Value);
											}
										});
								}
							}
						}
					}
				}

				// 変更のあったプロセスがあったら再設定を実行する
				if (executeProcList.Count() > 0)
				{
					// Per-process application runs after the stored-settings lock is released.
					foreach (var setting in executeProcList.OrEmptyIfNull())
					{
						ExecuteProcessSetting(setting.Value);
					}
				}

				// 変更されたすべての設定をドライバーへ設定 ファイルアクセス
				lock (this.fileAccSetList_Sid)
				{
					// Service-wide entries marked IsDelete are purged only after the per-process
					// passes above have sent their deletions to the driver. Purging earlier would
					// leave those driver entries in place.
					this.fileAccSetList_Sid.ToList().ForEach(x =>
					{
						if (x.Value.IsDelete)
						{
							this.fileAccSetList_Sid.Remove(x.Key);
						}
					});
				}

				//除外リストから削除
				if (deleteFileAccessSettingList.Count() > 0)
				{
					try
					{
						fileAccess.DeleteDriveAccessSettings(
							deleteFileAccessSettingList.Select(y => y.Value.Setting)
							.ToList());
					}
					// プロセス終了時に削除できない可能性はあるが
					// プロセス全体で一箇所だけエラー発生してもしょうがない。
					catch (Exception)
					{

					}
				}
				//追加
				if (fileAccessSettingList.Count() > 0)
				{
					fileAccess.SetDriveAccessSettings(
						fileAccessSettingList
						.OrderBy(x => x.Value.Priority)
						.Select(y => y.Value.Setting)
						.ToList());
				}
				// Redirect deletions are sent before additions, and a failed delete is ignored.
				if (deleteReparseSettingList.Count() > 0)
				{
					try
					{
						reparseControl.DeleteReparseFileSettings(
							deleteReparseSettingList.Select(y => y.Value.Setting)
							.ToList());
					}
					// プロセス終了時に削除できない可能性はあるが
					// プロセス全体で一箇所だけエラー発生してもしょうがない。
					catch (Exception)
					{
					}
				}
				if (reparseSettingList.Count() > 0)
				{
					// Additions are sent sorted by ascending Priority.
					reparseControl.SetReparseFileSettings(reparseSettingList
					.OrderBy(x => x.Value.Priority)
					.Select(y => y.Value.Setting)
					.ToList());
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				throw ex;
			}
			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeOUT);
		}
		#endregion

		#region トランザクション処理系メソッド

		/// <summary>
		/// トランザクション開始メソッド
		/// </summary>
		/// <param name="appId"></param>
		/// <returns>生成されたトランザクション Id</returns>
		public TransactionSettingData TransactionBegin(uint appId)
		{
			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeIN, 0, $"AppId={appId}");

			// Both lists exist only after Initialize.
			if ((this.workTransactionList == null) ||
				(this.fixedAppSettingList == null))
			{
				throw new FWPFException(SELNELIXErrorCode.EInvalidStateException);
			}

			TransactionSettingData transData = null;
			try
			{
				// アプリケーションＩＤがゼロであった場合はエラー
				if (appId == 0)
				{
					throw new FWPFException(SELNELIXErrorCode.EInvalidParameterException);
				}

				var transId = 0;

				lock (this.workTransactionList)
				{
					// 古いアプリケーション情報（重複しているアプリケーションIDがあった場合）をtransactionリストから削除
					var deleteTransId = new List<int>();
					// Any open transaction for the same application is aborted first, so each
					// application has at most one working transaction. TransactionAbort re-enters
					// the list lock on the same thread.
					foreach (var t
						in this.workTransactionList.Where(
							x => x.Value.AppId == appId))
					{
					deleteTransId.Add(t.Key);
					}
					foreach (var t in deleteTransId)
					{
						TransactionAbort(t);
					}

					while (transData == null)
					{
						// Ids come from an atomic counter that only grows. Interlocked.Increment
						// wraps from int.MaxValue to int.MinValue without an exception.
						transId = Interlocked.Increment(ref TransactionCounter);

						if (this.workTransactionList.ContainsKey(transId))
						{
							// An id already in use returns that transaction if it belongs to the
							// same application, and throws if it belongs to another one.
							transData = this.workTransactionList[transId];
							if (appId != transData.AppId)
							{
								throw new FWPFException(SELNELIXErrorCode.ETransAlreadyExistException);
							}
						}
						else
						{
							// A new working copy starts from the application's stored settings
							// when they exist, or from an empty set when they do not.
							TransactionSettingData tmpSetting = null;
							lock (fixedAppSettingList)
							{
								this.fixedAppSettingList.TryGetValue(appId, out tmpSetting);
								//設定が一つも無ければ、フラグ以外の設定は何も無しで作る。引数に一時保持のフラグは0で
								if (tmpSetting == null)
								{
									transData = new TransactionSettingData(appId, transId);
								}
								//すでにサービスが保持する設定があれば、新規フラグの状況も合わせて復元した設定を作る
								else
								{
									transData = new TransactionSettingData(tmpSetting, transId);
								}
							}
							this.workTransactionList.Add(transId, transData);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				throw ex;
			}

			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeOUT);

			return transData;
		}

		/// <summary>
		/// トランザクション確定メソッド
		/// </summary>
		/// <param name="transId"></param>
		public void TransactionCommit(int transId)
		{
			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeIN, 0, $"TransID={transId}");

			if ((this.workTransactionList == null) ||
				(this.fixedAppSettingList == null))
			{
				throw new FWPFException(SELNELIXErrorCode.EInvalidStateException);
			}

			try
			{
				TransactionSettingData transData = null;

				// The transaction leaves the working list under its lock; an unknown id throws an
				// invalid-parameter error.
				lock (this.workTransactionList)
				{
					if (!this.workTransactionList.ContainsKey(transId))
					{
						throw new FWPFException(SELNELIXErrorCode.EInvalidParameterException);
					}

					transData = this.workTransactionList[transId];
					this.workTransactionList.Remove(transId);
				}

				// The committed data replaces the application's stored settings wholesale, then
				// ExecuteChangeSetting applies the merged result to the driver.
				lock (this.fixedAppSettingList)
				{
					if (this.fixedAppSettingList.ContainsKey(transData.AppId))
					{
						this.fixedAppSettingList?.Remove(transData.AppId);
					}
					this.fixedAppSettingList.Add(transData.AppId, transData);
				}

				// ドライバーへ設定
				this.ExecuteChangeSetting();
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex);
				throw ex;
			}

			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeOUT);
		}

		/// <summary>
		/// トランザクション中止メソッド
		/// </summary>
		/// <param name="transId"></param>
		public void TransactionAbort(int transId)
		{
			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeIN, 0, $"TransID={transId}");

			if (this.workTransactionList == null)
			{
				throw new FWPFException(SELNELIXErrorCode.EInvalidStateException);
			}

			// ワークリストから削除
			lock (this.workTransactionList)
			{
				// An unknown id throws. When called from TransactionBegin, the ids were just found
				// in the list under the same lock.
				if (this.workTransactionList.ContainsKey(transId))
				{
					this.workTransactionList.Remove(transId);
				}
				else
				{
					throw new FWPFException(SELNELIXErrorCode.EInvalidParameterException);
				}
			}

			Log.Write(LogLevels.ELevelINFO, LogTypes.ELogTypeOUT);
		}

		#endregion
		#endregion
		#endregion

		#region プライベートクラス利用するデータ構造リスト

		/// <summary>
		/// オンアクセス制御とプロセスを通知受け取り用の構造体
		/// </summary>
		private class ManageDWFileAccSet
		{
			/// <summary>
			/// 優先度
			/// </summary>
			public uint Priority = 0;
			/// <summary>
			/// DLL用オンアクセス制御設定構造体
			/// </summary>
			public DWFileAccessSetting Setting = null;
			/// <summary>
			/// コンストラクタ
			/// </summary>
			public ManageDWFileAccSet() { }
			/// <summary>
			/// コンストラクタ
			/// </summary>
			/// <param name="priority"></param>
			/// <param name="setting"></param>
			public ManageDWFileAccSet(uint priority, DWFileAccessSetting setting)
			{
				// Pairs a driver file-access setting with the Priority used to order additions
				// sent to the driver.
				this.Priority = priority;
				this.Setting = setting;
			}
			/// <summary>
			/// コンストラクタ
			/// </summary>
			/// <param name="setting"></param>
			public ManageDWFileAccSet(AccessSettingData setting)
			{
				SetSetting(setting);
			}

			/// <summary>
			/// 設定をセットする
			/// </summary>
			/// <param name="setting"></param>
			public void SetSetting(AccessSettingData setting)
			{
				// Priority comes from the source setting, and the driver setting may be null when
				// the control flag is not mapped.
				this.Priority = setting.Priority;
				this.Setting = ConvertSetting(setting);
			}

			/// <summary>
			/// 設定を変換する
			/// </summary>
			/// <param name="setting"></param>
			/// <returns></returns>
			public static DWFileAccessSetting ConvertSetting(AccessSettingData setting)
			{
				DWFileAccessSetting reSetting = null;

				var access = default(DWFileAccessFlag);

				// Maps EControlDisable to FlagAllow, EWarningAccessFlag to FlagDeny and
				// EControlEnable to FlagForceDeny. Any other flag returns null, and callers skip
				// null results. A null argument makes the switch throw NullReferenceException.
				switch (setting.ControlFlag)
				{
					default:
						return reSetting;
					case AccessControlFlag.EControlDisable:
						access = DWFileAccessFlag.FlagAllow;
						break;
					case AccessControlFlag.EWarningAccessFlag:
						access = DWFileAccessFlag.FlagDeny;
						break;
					case AccessControlFlag.EControlEnable:
						access = DWFileAccessFlag.FlagForceDeny;
						break;
				}

				// ProcessId is copied from the source, and callers then overwrite it with the
				// target PID.
				reSetting = new DWFileAccessSetting
				{
					Path = setting.Path,
					Access = access,
					ProcessId = setting.ProcessId
				};

				return reSetting;
			}

			/// <summary>
			/// 文字列に変換する
			/// </summary>
			/// <returns></returns>
			public override string ToString()
			{
				// Used in the notice logged when a lower-priority setting is ignored.
				return string.Format("Priority{0}, {1}"
							, this.Priority
							, this.Setting.ToString());
			}
		}

		/// <summary>
		/// リパース制御構造体
		/// </summary>
		private class ManageDWRepCtrlSet
		{
			/// <summary>
			/// 優先度
			/// </summary>
			public uint Priority = 0;
			/// <summary>
			/// DLL用リパース制御設定構造体
			/// </summary>
			public DWReparseControlSettingData Setting = null;

			/// <summary>
			/// コンストラクタ
			/// </summary>
			/// <param name="srcPath"></param>
			/// <param name="procId"></param>
			/// <param name="priority"></param>
			public ManageDWRepCtrlSet(string srcPath, int procId, uint priority)
			{
				// Builds a path-only reparse entry with a null alternate path. It is used for the
				// per-process redirect exclusions and for redirect deletions, which pass PID zero
				// and priority zero.
				this.Priority = priority;
				this.Setting = new DWReparseControlSettingData
				{
					OriginalPath = srcPath,
					AlterPath = null,
					ProcessId = procId
				};
			}

			/// <summary>
			/// コンストラクタ
			/// </summary>
			/// <param name="priority"></param>
			/// <param name="setting"></param>
			public ManageDWRepCtrlSet(uint priority, DWReparseControlSettingData setting)
			{
				// Wraps an existing driver reparse setting with its ordering priority.
				this.Priority = priority;
				this.Setting = setting;
			}

			/// <summary>
			/// コンストラクタ
			/// </summary>
			/// <param name="setting"></param>
			public ManageDWRepCtrlSet(FWPFSettingData setting)
			{
				SetSetting(setting);
			}

			/// <summary>
			/// 設定をセットする
			/// </summary>
			/// <param name="setting"></param>
			public void SetSetting(FWPFSettingData setting)
			{
				// Priority comes from the source setting; the result is later sorted by it before
				// being sent to the driver.
				this.Priority = setting.Priority;
				RedirectSettingData redirectSetting = setting as RedirectSettingData;
				// A setting that is not a redirect, or has an empty RedirectPath, gives a null
				// alternate path. Otherwise OriginalPath is redirected to RedirectPath.
				if (redirectSetting == null || redirectSetting.RedirectPath.Length == 0)
				{
					this.Setting = new DWReparseControlSettingData
					{
						OriginalPath = setting.Path,
						AlterPath = null
					};
				}
				else
				{
					this.Setting = new DWReparseControlSettingData
					{
						OriginalPath = setting.Path,
						AlterPath = redirectSetting.RedirectPath
					};
				}
			}

			/// <summary>
			/// 文字列に変換する
			/// </summary>
			/// <returns></returns>
			public override string ToString()
			{
				// Formats the priority followed by the driver reparse setting's own text.
				return string.Format("Priority{0}, {1}"
							, this.Priority
							, this.Setting.ToString());
			}
		}
		#endregion

	}
}
