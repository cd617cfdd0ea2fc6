using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using DriverwareSDK.Api;

namespace SELNELIXFramework.fwpfsvc
{
	/// <summary>
	/// 実行中のプロセス情報とプロセス単位の設定
	/// </summary>
	public class FWPFProcessInfo
	{
		private const uint TOKEN_QUERY = 0x0008;

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		/// <summary>
		/// プロセス
		/// </summary>
		public Process ProcessInfo { get; set; }

		/// <summary>
		/// プロセスID
		/// </summary>
		public int ProcessId { get; private set; }

		/// <summary>
		/// プロセス名
		/// </summary>
		public string ProcessName { get; private set; }

		/// <summary>
		/// プロセスのユーザーSID(取得できなければnull)
		/// </summary>
		public string UserSid { get; private set; }

		/// <summary>
		/// プロセス起動通知直後の設定であればtrue
		/// </summary>
		public bool ProcessNotifyCallback { get; set; }

		/// <summary>
		/// プロセス指定のアクセスコントロール設定リスト
		/// </summary>
		public Dictionary<string, MangeSettingData> AccessSetList { get; set; } = new Dictionary<string, MangeSettingData>();

		/// <summary>
		/// リダイレクト除外の設定要求
		/// </summary>
		public bool IsSetExcludeDatalessRedirect { get; set; }

		/// <summary>
		/// リダイレクト除外の解除要求
		/// </summary>
		public bool IsClearExcludeDatalessRedirect { get; set; }

		/// <summary>
		/// リダイレクト除外中であればtrue
		/// </summary>
		public bool IsExcludeDatalessRedirect { get; set; }

		/// <summary>
		/// ドライバーのプロセス起動通知から作る
		/// </summary>
		public FWPFProcessInfo(ProcessNotifyEventData data, EventHandler exitedHandler)
			: this(Process.GetProcessById(data.ProcessId), exitedHandler)
		{
		}

		/// <summary>
		/// 実行中のプロセスから作る。終了するとexitedHandlerがProcessを送り手として呼ばれる
		/// </summary>
		public FWPFProcessInfo(Process process, EventHandler exitedHandler)
		{
			ProcessInfo = process;
			ProcessId = process.Id;
			ProcessName = process.ProcessName;
			UserSid = GetUserSid(process);
			try
			{
				process.EnableRaisingEvents = true;
				process.Exited += exitedHandler;
			}
			catch (Exception ex)
			{
				// A process the service may not watch is still listed; it is dropped when its id
				// comes back with another name.
				Log.Write(LogLevels.TRACE, LogTypes.ELogTypeNOTICE, ex.HResult, string.Format("pid={0}, {1}", ProcessId, ex.Message), "FWPFProcessInfo");
			}
		}

		/// <summary>
		/// プロセスのトークンからユーザーSIDを取得する
		/// </summary>
		private static string GetUserSid(Process process)
		{
			IntPtr token = IntPtr.Zero;
			try
			{
				if (OpenProcessToken(process.Handle, TOKEN_QUERY, out token))
				{
					using (var identity = new WindowsIdentity(token))
					{
						return identity.User?.Value;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write(LogLevels.TRACE, LogTypes.ELogTypeNOTICE, ex.HResult, string.Format("pid={0}, {1}", process.Id, ex.Message), "GetUserSid");
			}
			finally
			{
				if (token != IntPtr.Zero)
				{
					CloseHandle(token);
				}
			}
			return null;
		}
	}
}
