/*
 * Exposes the service's settings operations over WCF through one object that all clients share.
 * The ServiceBehavior makes a single instance answer concurrent calls, so the one open transaction
 * in transSetting and the appId belong to every client at once. The transaction methods open,
 * reuse, commit or abort that transaction through the static FWPFSettingManager. The dataless,
 * access and process setters refuse to run until a transaction is open, then forward to it. Drive
 * calls need no transaction and go to the static VDriveControl, so both statics must be assigned
 * before clients call in.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceProcess;
using SELNELIXFramework.InterProcess;
using SELNELIXFramework.Interface;

namespace SELNELIXFramework.fwpfsvc
{
	/// <summary>
	/// InstanceContextMode.Single with ConcurrencyMode.Multiple lets calls from different clients
	/// run on different threads against the same fields; only TransactionBegin takes transLock.
	/// IncludeExceptionDetailInFaults sends the details of rethrown exceptions to clients as
	/// faults.
	/// </summary>
	[ServiceBehavior(
		IncludeExceptionDetailInFaults = true,
		ConcurrencyMode = ConcurrencyMode.Multiple,
		InstanceContextMode = InstanceContextMode.Single,
		UseSynchronizationContext = false)]
	public class WcfSettingIF : IDatalessCtrl, ISettingTransaction, IAccessCtrl, IVDriveCtrl, IProcessCtrl, IFWPFSvcCtrl
	{
		/// <summary>
		/// While this is null, TransactionBegin returns 0, and Commit and Abort only clear
		/// transSetting.
		/// </summary>
		public static FWPFSettingManager manager = null;
			
		/// <summary>
		/// Holds the value from the latest TransactionBegin made by any client.
		/// </summary>
		private uint appId = 0;

		/// <summary>
		/// サービスの動作状態(FWPFServiceが設定する)
		/// </summary>
		public static RunningStatus RunningStatus { get; set; } = RunningStatus.Stopped;

		public RunningStatus GetRunningStatus()
		{
			// The status value itself is logged as the FUNCOUT code.
			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, (int)RunningStatus, null, "GetRunningStatus");
			return RunningStatus;
		}

		public WcfSettingIF()
		{
		}
		/// <summary>
		/// Aborts a transaction still open when the instance is collected. Errors are swallowed
		/// because an exception escaping a finalizer would end the process.
		/// </summary>
		~WcfSettingIF()
		{
			try
			{
				if (transSetting != null)
				{
					TransactionAbort(transSetting.TransactionId);
				}
			}
			catch
			{
			}
		}
		//トランザクション管理
		public uint AppId
		{
			get
			{
				return appId;
			}
			set
			{
				appId = value;
			}
		}
		/// <summary>
		/// Null means no transaction is open; TransactionBegin sets it, and Commit and Abort clear
		/// it.
		/// </summary>
		private TransactionSettingData transSetting = null;
		private readonly object transLock = new object();
		/// <summary>
		/// If a transaction is already open, its id is returned and the manager is not called, so a
		/// second client joins the first one's transaction. Returns 0 when manager is null or
		/// returns null.
		/// </summary>
		public int TransactionBegin(uint appId)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, string.Format("appId={0}", appId),"TransactionBegin");

			int ret = 0;
			try
			{
				// Assigned outside the lock, so with concurrent callers either appId may remain.
				this.appId = appId;

				lock (transLock)
				{
					if (transSetting != null)
					{
						ret = transSetting.TransactionId;
					}
					else if (manager != null)
					{
						transSetting = manager.TransactionBegin(appId);
						if (transSetting != null)
						{
							ret = transSetting.TransactionId;
						}
					}
				}
			}
			catch(Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "TransactionBegin");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, ret, null, "TransactionBegin");

			return ret;
		}

		/// <summary>
		/// transId goes to the manager as given, but transSetting is cleared whether or not it
		/// matches. No lock is taken. If the manager throws, the clearing is skipped and the
		/// transaction stays set.
		/// </summary>
		public void TransactionAbort(int transId)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, string.Format("transId={0}", transId), "TransactionAbort");

			try
			{
				if (manager != null)
				{
					manager.TransactionAbort(transId);
				}
				transSetting = null;
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "TransactionAbort");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "TransactionAbort");
		}

		/// <summary>
		/// Same shape as TransactionAbort: the id is passed through, transSetting is cleared
		/// without a lock, and the clearing is skipped if the manager throws.
		/// </summary>
		public void TransactionCommit(int transId)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, string.Format("transId={0}", transId), "TransactionCommit");

			try
			{
				if (manager != null)
				{
					manager.TransactionCommit(transId);
				}
				transSetting = null;
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "TransactionCommit");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "TransactionCommit");
		}

		//データレス
		void IDatalessCtrl.SetTargetUserSid(string userSid)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, "userSid=" + userSid, "SetTargetUserSid");

			// The check is outside the try, so the WCF_NOT_INITIALIZED FWPFException reaches the
			// client without an exception log entry; every setter below follows this pattern.
			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}

			try
			{
				transSetting.SetTargetUserSid(userSid);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "SetTargetUserSid");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "SetTargetUserSid");
		}
		void IDatalessCtrl.ClearTargetUserSid()
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "ClearTargetUserSid");

			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}

			try
			{
				transSetting.ClearTargetUserSid();
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "ClearTargetUserSid");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "ClearTargetUserSid");
		}
		void IDatalessCtrl.DeleteExcludeRedirectPid(int procId)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, string.Format("procId={0}", procId), "DeleteExcludeRedirectPid");

			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}

			try
			{
				transSetting.DeleteExcludeRedirectPid(procId);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "DeleteExcludeRedirectPid");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "DeleteExcludeRedirectPid");
		}
		/// <summary>
		/// The whole list goes to the transaction in one call.
		/// </summary>
		void IDatalessCtrl.SetExcludeRedirectPath(List<FWPFSettingData> settings)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "SetExcludeRedirectPath");
			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}

			try
			{
				transSetting.SetExcludeRedirectPath(settings);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "SetExcludeRedirectPath");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "SetExcludeRedirectPath");
		}
		void IDatalessCtrl.SetExcludeRedirectPid(int procId)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, string.Format("procId={0}", procId), "SetExcludeRedirectPid");

			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}

			try
			{
				transSetting.SetExcludeRedirectPid(procId);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "SetExcludeRedirectPid");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "SetExcludeRedirectPid");
		}
		void IDatalessCtrl.SetPermitPath(string path, uint priority)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, string.Format("path={0}, priority={1}", path, priority), "SetPermitPath");

			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}

			try
			{
				transSetting.SetPermitPath(path, priority);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "SetPermitPath");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "SetPermitPath");
		}
		void IDatalessCtrl.SetReadOnlyPath(string path, uint priority)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, string.Format("path={0}, priority={1}", path, priority), "SetReadOnlyPath");
			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}

			try
			{
				transSetting.SetReadOnlyPath(path, priority);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "SetReadOnlyPath");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "SetReadOnlyPath");
		}
		void IDatalessCtrl.DeleteFileAccess(string path)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, "path=" + path, "DeleteFileAccess");

			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}

			try
			{
				transSetting.DeleteFileAccess(path);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "DeleteFileAccess");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "DeleteFileAccess");
		}
		/// <summary>
		/// priority applies to every entry in settings.
		/// </summary>
		void IDatalessCtrl.SetUserProfileRedirect(List<RedirectSettingData> settings, uint priority)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "SetUserProfileRedirect");
			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}

			try
			{
				transSetting.SetUserProfileRedirect(settings, priority);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "SetUserProfileRedirect");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "SetUserProfileRedirect");
		}

		//アクセス制御
		void IAccessCtrl.SetPermitPath(string path, uint priority, int procId)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, string.Format("path={0}, priority={1}, procId={2}", path, priority, procId), "SetPermitPath");

			// Shares its name with IDatalessCtrl.SetPermitPath; the explicit implementations let
			// both exist, and this one calls the overload that takes procId.
			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}
			try
			{
				transSetting.SetPermitPath(path, priority, procId);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "SetPermitPath");
				throw ex;
			}
			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "SetPermitPath");
		}
		void IAccessCtrl.SetReadOnlyPath(string path, uint priority, int procId)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, string.Format("path={0}, priority={1}, procId={2}", path, priority, procId), "SetReadOnlyPath");
			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}

			try
			{
				transSetting.SetReadOnlyPath(path, priority, procId);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "SetReadOnlyPath");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "SetReadOnlyPath");
		}
		void IAccessCtrl.SetAccessDenyPath(string path, uint priority, int procId)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, string.Format("path={0}, priority={1}, procId={2}", path, priority, procId), "SetAccessDenyPath");

			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}

			try
			{
				transSetting.SetAccessDenyPath(path, priority, procId);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "SetAccessDenyPath");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "SetAccessDenyPath");
		}
		/// <summary>
		/// The list comes from the open transaction; if that call throws, the exception goes to the
		/// client and no result is returned.
		/// </summary>
		void IAccessCtrl.GetAccessSetting(int procId, out List<AccessSettingData> settings)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, string.Format("procId={0}", procId), "GetAccessSetting");

			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}

			try
			{
				settings = null;
				transSetting.GetAccessSetting(procId, out settings);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "GetAccessSetting");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "GetAccessSetting");
		}

		//ネミコン
		static VDriveControl vdriveControl = null;
		/// <summary>
		/// Static, so every client shares it. The IVDriveCtrl methods below use it without a null
		/// check, so a missing value surfaces as a logged, rethrown NullReferenceException.
		/// </summary>
		public static VDriveControl VdriveControl
		{
			get
			{
				return vdriveControl;
			}
			set
			{
				vdriveControl = value;
			}
		}
		/// <summary>
		/// Needs no open transaction. Only a FUNCOUT line is logged, and it carries 0 rather than
		/// the result.
		/// </summary>
		FormatResult IVDriveCtrl.GetFormatState()
		{
			FormatResult ret = FormatResult.NORMAL;
			try
			{
				ret = vdriveControl.GetFormatState();
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "GetFormatState");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "GetFormatState");

			return ret;
		}

		MountSettingData IVDriveCtrl.GetMountSettings()
		{
			try
			{
				MountSettingData settingData = new MountSettingData();
				MountSettingData ret = vdriveControl.GetMountSettings();
				Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "GetMountSettings");
				return ret;
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "GetMountSettings");
				throw ex;
			}
		}
		/// <summary>
		/// OperationContext.Current belongs to the thread serving this request, so the channel is
		/// fetched here, before VDriveControl's pooled poller runs on another thread.
		/// </summary>
		void IVDriveCtrl.SetFormatCompletedCallback(FormatCompletedEvent callbackHandler)
		{
			try
			{
				// The client's handler cannot cross the pipe: the result goes back through its
				// callback channel.
				IVDriveCtrlCallback callback = OperationContext.Current.GetCallbackChannel<IVDriveCtrlCallback>();
				// The lambda runs later, possibly after the client has gone; an exception from
				// OnNotifyFormatState is caught and logged inside VDriveControl.
				vdriveControl.SetFormatCompletedCallback(state => callback.OnNotifyFormatState(state));
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "SetFormatCompletedCallback");
				throw ex;
			}
			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "SetFormatCompletedCallback");
		}
		void IVDriveCtrl.UpdateDefaultMountSettings(MountSettingData data)
		{

			try
			{
				// VDriveControl strips any colon from data.DriveLetter in place before storing the
				// settings.
				vdriveControl.UpdateDefaultMountSettings(data);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "UpdateDefaultMountSettings");
				throw ex;
			}
			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "UpdateDefaultMountSettings");
		}
		void IVDriveCtrl.DeleteDefaultMountSettings()
		{
			try
			{
				// Exceptions are logged here as well as inside VDriveControl, so one failure gives
				// two log entries.
				vdriveControl.DeleteDefaultMountSettings();
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "DeleteDefaultMountSettings");
				throw ex;
			}
			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "DeleteDefaultMountSettings");
		}

		void IProcessCtrl.SetNoStartProcess(string procname)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, "procname=" + procname, "SetNoStartProcess");
			// Like the setters above, this requires an open transaction.
			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}
			try
			{
				transSetting.SetNoStartProcess(procname);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "SetNoStartProcess");
				throw ex;
			}
			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "SetNoStartProcess");
		}
		/// <summary>
		/// Public rather than an explicit implementation, so it can also be called directly on the
		/// class, unlike SetNoStartProcess.
		/// </summary>
		public void DeleteNoStartProcess(string procname)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, " procname=" + procname, "DeleteNoStartProcess");
			if (transSetting == null)
			{
				throw new FWPFException(SELNELIXErrorCode.WCF_NOT_INITIALIZED);
			}
			try
			{
				transSetting.DeleteNoStartProcess(procname);
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "DeleteNoStartProcess");
				throw ex;
			}
			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "DeleteNoStartProcess");
		}
	}
}
