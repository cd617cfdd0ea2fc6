/*
 * Holds one application's access-control, redirect and process-start settings, both as the working
 * copy during a transaction and as the kept copy after commit. A transaction starts either empty
 * or from the committed copy through the copying constructor, which builds new dictionaries and
 * lists so that adding or removing entries in the working copy leaves the committed collections as
 * they are. The setter methods record requests as paired set/clear flags or as MangeSettingData
 * entries added through MangeSettingData.AddSetting. Per-process entries live in ProcIdSetList,
 * keyed by process id and created on first use.
 */
using SELNELIXFramework.Interface;
using System.Collections.Generic;
using System.Linq;

namespace SELNELIXFramework.fwpfsvc
{
	/// <summary>
	/// アプリケーション毎の設定データ(トランザクション中の作業データ、確定後の保持データ)
	/// </summary>
	public class TransactionSettingData
	{
		/// <summary>
		/// 抑止するプロセスに設定するパス(全パス)
		/// </summary>
		private const string NoStartProcessPath = "<*>";

		/// <summary>
		/// プロセスID毎の設定
		/// </summary>
		public class ProcessSettingData
		{
			/// <summary>
			/// プロセス指定のアクセスコントロール設定リスト
			///  Path：ファイルパス(大文字)
			/// </summary>
			public Dictionary<string, MangeSettingData> AccSetList { get; set; } = new Dictionary<string, MangeSettingData>();
			public bool IsSetExcludeDatalessRedirect { get; set; }
			public bool IsClearExcludeDatalessRedirect { get; set; }

			/// <summary>
			/// The dictionary is new, but its MangeSettingData values are the same objects. A
			/// change therefore has to store a new entry rather than edit a shared one, as
			/// DeleteFileAccess does.
			/// </summary>
			public ProcessSettingData Copy()
			{
				return new ProcessSettingData
				{
					AccSetList = new Dictionary<string, MangeSettingData>(AccSetList),
					IsSetExcludeDatalessRedirect = IsSetExcludeDatalessRedirect,
					IsClearExcludeDatalessRedirect = IsClearExcludeDatalessRedirect,
				};
			}
		}

		/// <summary>
		/// Both are fixed at construction. The copying constructor keeps the source's AppId and
		/// takes a new transaction id.
		/// </summary>
		public uint AppId { get; private set; }
		public int TransactionId { get; private set; }
		public string UserSid { get; set; }
		/// <summary>
		/// SetTargetUserSid and ClearTargetUserSid keep this pair exclusive, so the last call wins.
		/// </summary>
		public bool IsSetTargetUserSid { get; set; }
		public bool IsClearTargetUserSid { get; set; }
		public bool IsClearRedirect { get; set; }
		public bool IsClearFileAccess { get; set; }

		/// <summary>
		/// プロセス指定の設定リスト
		/// </summary>
		public Dictionary<int, ProcessSettingData> ProcIdSetList { get; private set; } = new Dictionary<int, ProcessSettingData>();
		/// <summary>
		/// ユーザー単位のアクセスコントロール設定リスト(プロセス指定以外)
		/// </summary>
		public Dictionary<string, MangeSettingData> FileAccSetList_Sid { get; private set; } = new Dictionary<string, MangeSettingData>();
		/// <summary>
		/// 起動を抑止するプロセスに設定するアクセスコントロール設定リスト
		/// </summary>
		public Dictionary<string, MangeSettingData> ProcCtrlSetList { get; private set; } = new Dictionary<string, MangeSettingData>();
		/// <summary>
		/// 起動を抑止するプロセスリスト
		///  キー：プロセス名(大文字)
		/// </summary>
		public Dictionary<string, NoStartProcessInfo> NoStartProcList { get; private set; } = new Dictionary<string, NoStartProcessInfo>();
		/// <summary>
		/// ユーザープロファイルのリダイレクト設定とリダイレクト除外リスト
		/// </summary>
		public Dictionary<string, MangeSettingData> RedirectSetList_UserProfile { get; private set; } = new Dictionary<string, MangeSettingData>();

		/// <summary>
		/// コンストラクタ(設定なし)
		/// </summary>
		public TransactionSettingData(uint appId, int transId)
		{
			AppId = appId;
			TransactionId = transId;
		}

		/// <summary>
		/// コンストラクタ(確定済みの設定から復元)
		/// </summary>
		public TransactionSettingData(TransactionSettingData setting, int transId)
			: this(setting.AppId, transId)
		{
			UserSid = setting.UserSid;
			IsSetTargetUserSid = setting.IsSetTargetUserSid;
			IsClearTargetUserSid = setting.IsClearTargetUserSid;
			IsClearRedirect = setting.IsClearRedirect;
			IsClearFileAccess = setting.IsClearFileAccess;
			// Per-process entries go through Copy, and each no-start name list is rebuilt. Adding
			// or removing names in the working copy therefore leaves the committed lists
			// unchanged.
			ProcIdSetList = setting.ProcIdSetList.ToDictionary(x => x.Key, x => x.Value.Copy());
			FileAccSetList_Sid = new Dictionary<string, MangeSettingData>(setting.FileAccSetList_Sid);
			ProcCtrlSetList = new Dictionary<string, MangeSettingData>(setting.ProcCtrlSetList);
			NoStartProcList = setting.NoStartProcList.ToDictionary(x => x.Key,
				x => new NoStartProcessInfo { NoStartProcessNameList = new List<string>(x.Value.NoStartProcessNameList) });
			RedirectSetList_UserProfile = new Dictionary<string, MangeSettingData>(setting.RedirectSetList_UserProfile);
		}

		#region データレス
		public void SetTargetUserSid(string userSid)
		{
			UserSid = userSid;
			IsSetTargetUserSid = true;
			IsClearTargetUserSid = false;
		}

		/// <summary>
		/// Only the flags change; UserSid keeps its last value.
		/// </summary>
		public void ClearTargetUserSid()
		{
			IsClearTargetUserSid = true;
			IsSetTargetUserSid = false;
		}

		/// <summary>
		/// リダイレクト先のない設定としてリダイレクト除外を保持する
		/// </summary>
		public void SetExcludeRedirectPath(List<FWPFSettingData> settings)
		{
			// A null list adds nothing.
			foreach (var setting in settings.OrEmptyIfNull())
			{
				MangeSettingData.AddSetting(RedirectSetList_UserProfile, new MangeSettingData(AppId, MangeSettingData.SettingType.Dataless, setting));
			}
		}

		public void SetUserProfileRedirect(List<RedirectSettingData> settings, uint priority)
		{
			foreach (var setting in settings.OrEmptyIfNull())
			{
				// The priority is written into the caller's objects themselves, so the caller's
				// list sees the change.
				setting.Priority = priority;
				MangeSettingData.AddSetting(RedirectSetList_UserProfile, new MangeSettingData(AppId, MangeSettingData.SettingType.Dataless, setting));
			}
		}

		public void SetExcludeRedirectPid(int procId)
		{
			// Creates the per-process entry if the id has none yet, so even a delete request on an
			// unknown pid adds one.
			var procSetting = GetProcessSetting(procId);
			procSetting.IsSetExcludeDatalessRedirect = true;
			procSetting.IsClearExcludeDatalessRedirect = false;
		}

		public void DeleteExcludeRedirectPid(int procId)
		{
			var procSetting = GetProcessSetting(procId);
			procSetting.IsClearExcludeDatalessRedirect = true;
			procSetting.IsSetExcludeDatalessRedirect = false;
		}

		public void SetPermitPath(string path, uint priority)
		{
			AddUserAccessSetting(path, AccessControlFlag.Permit, priority);
		}

		public void SetReadOnlyPath(string path, uint priority)
		{
			AddUserAccessSetting(path, AccessControlFlag.ReadOnly, priority);
		}

		/// <summary>
		/// ユーザー単位のアクセスコントロール設定を削除指定にする
		/// </summary>
		public void DeleteFileAccess(string path)
		{
			// A new entry replaces the stored one, which the committed data still holds.
			MangeSettingData stored;
			// Looked up by the upper-cased path, so "c:\data" and "C:\Data" share the key
			// "C:\DATA".
			FileAccSetList_Sid.TryGetValue(path.ToUpper(), out stored);
			// With no stored entry, a placeholder Permit setting with pid 0 and priority 0 is
			// built so that the delete mark has a setting to carry.
			var setting = new MangeSettingData(AppId, MangeSettingData.SettingType.Dataless,
				stored?.Setting ?? new AccessSettingData(path, AccessControlFlag.Permit, 0, 0));
			setting.IsDelete = true;
			setting.IsChange = true;
			FileAccSetList_Sid[path.ToUpper()] = setting;
		}

		private void AddUserAccessSetting(string path, AccessControlFlag flag, uint priority)
		{
			var setting = new MangeSettingData(AppId, MangeSettingData.SettingType.Dataless, new AccessSettingData(path, flag, 0, priority));
			// AddSetting's result is kept as the entry's IsChange.
			setting.IsChange = MangeSettingData.AddSetting(FileAccSetList_Sid, setting);
		}
		#endregion

		#region アクセス制御
		public void SetPermitPath(string path, uint priority, int procId)
		{
			AddProcessAccessSetting(path, AccessControlFlag.Permit, priority, procId);
		}

		public void SetReadOnlyPath(string path, uint priority, int procId)
		{
			AddProcessAccessSetting(path, AccessControlFlag.ReadOnly, priority, procId);
		}

		public void SetAccessDenyPath(string path, uint priority, int procId)
		{
			AddProcessAccessSetting(path, AccessControlFlag.AccessDeny, priority, procId);
		}

		/// <summary>
		/// プロセス指定のアクセスコントロール設定を取得する(削除指定は除く)
		/// </summary>
		public void GetAccessSetting(int procId, out List<AccessSettingData> settings)
		{
			ProcessSettingData procSetting;
			settings = new List<AccessSettingData>();
			// An unknown pid yields an empty list, not null, and, unlike GetProcessSetting, adds
			// no entry.
			if (ProcIdSetList.TryGetValue(procId, out procSetting))
			{
				// Entries marked for deletion are skipped, and the as-cast drops any setting that
				// is not an AccessSettingData.
				settings.AddRange(procSetting.AccSetList.Values
					.Where(x => !x.IsDelete)
					.Select(x => x.Setting as AccessSettingData)
					.Where(x => x != null));
			}
		}

		private void AddProcessAccessSetting(string path, AccessControlFlag flag, uint priority, int procId)
		{
			// The procId is stored both inside the AccessSettingData and as the ProcIdSetList key.
			var setting = new MangeSettingData(AppId, MangeSettingData.SettingType.FileAccess, new AccessSettingData(path, flag, procId, priority));
			setting.IsChange = MangeSettingData.AddSetting(GetProcessSetting(procId).AccSetList, setting);
		}

		private ProcessSettingData GetProcessSetting(int procId)
		{
			ProcessSettingData procSetting;
			if (!ProcIdSetList.TryGetValue(procId, out procSetting))
			{
				procSetting = new ProcessSettingData();
				ProcIdSetList.Add(procId, procSetting);
			}
			return procSetting;
		}
		#endregion

		#region プロセス制御
		/// <summary>
		/// プロセス名で起動を抑止する。抑止するプロセスはパスに関係なく書き込み禁止にする
		/// </summary>
		public void SetNoStartProcess(string procname)
		{
			NoStartProcessInfo info;
			// The key is upper-cased, but the list keeps each spelling as given. Setting "notepad"
			// and then "Notepad" gives key "NOTEPAD" with both names, while a repeat of the same
			// spelling is not added.
			if (!NoStartProcList.TryGetValue(procname.ToUpper(), out info))
			{
				info = new NoStartProcessInfo();
				NoStartProcList.Add(procname.ToUpper(), info);
			}
			if (!info.NoStartProcessNameList.Contains(procname))
			{
				info.NoStartProcessNameList.Add(procname);
			}
			// Each call builds the same read-only entry for NoStartProcessPath, so one shared
			// ProcCtrl entry stands for all no-start names.
			var setting = new MangeSettingData(AppId, MangeSettingData.SettingType.ProcCtrl, new AccessSettingData(NoStartProcessPath, AccessControlFlag.ReadOnly, 0, 0));
			setting.IsNoStart = true;
			MangeSettingData.AddSetting(ProcCtrlSetList, setting);
		}

		public void DeleteNoStartProcess(string procname)
		{
			NoStartProcessInfo info;
			if (NoStartProcList.TryGetValue(procname.ToUpper(), out info))
			{
				info.NoStartProcessNameList.Remove(procname);
				if (info.NoStartProcessNameList.Count == 0)
				{
					NoStartProcList.Remove(procname.ToUpper());
				}
			}
			// The shared entry goes only when no name is left. Example: deleting "notepad" from
			// ["notepad", "Notepad"] keeps the entry, and deleting "Notepad" afterwards removes
			// the key and then the entry.
			if (NoStartProcList.Count == 0)
			{
				ProcCtrlSetList.Remove(NoStartProcessPath);
			}
		}
		#endregion
	}
}
