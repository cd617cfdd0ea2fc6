/*
 * Manages an ephemeral drive for the service: it loads mount settings into public fields, prepares
 * the volume, mounts it on a background task with retries, and on shutdown unmounts it when the
 * settings ask for that. Each step calls EphemeralDriveMount and turns its FwpfCommonError into an
 * EventCode. That code goes to WriteEvent, which reads the same public fields to word the Windows
 * event log entry. Initialize must run first because it creates the EphemeralDriveMount that every
 * other method uses, and EventLog must be assigned before any event is written. The isTerminate
 * flag, shared with the mount task, lets Terminate stop further retries.
 */
using System;
using SELNELIXFramework.Interface;
using System.ServiceModel;
using SELNELIXFramework.InterProcess;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;

namespace SELNELIXFramework.fwpfsvc
{
	/// <summary>
	/// WcfSettingIF forwards its IVDriveCtrl calls to one static instance of this class, so a
	/// single object holds the drive state for every client.
	/// </summary>
	public class VDriveControl : IVDriveCtrl
	{
		/// <summary>
		/// Outcome codes passed to WriteEvent; each member has its own case there, which picks the
		/// message text and the entry type.
		/// </summary>
		public enum EventCode : uint
		{
			//共通
			SERVICE_STARTUP_FAILED	= 0xc0000001,  //サービス開始失敗

			MOUNT_SUCCESS			= 0x40000004,  //Mount成功
			MOUNT_FAILED			= 0xc0000005,  //Mount失敗

			UNMOUNT_SUCCESS			= 0x40000006,  //Unmount成功
			UNMOUNT_FAILED			= 0xc0000007,  //Unmount失敗

			LOAD_SETTING_SUCCESS	= 0x40000008,	//マウント設定載成功
			LOAD_SETTING_FAILED		= 0xc0000009,	//マウント設定読込失敗

			/// <summary>
			/// Written when DiskType is 0; Initialize then starts no mount task.
			/// </summary>
			USE_NODISK				= 0x4000000a,	//Mount処理に移行しない
		}
		private EventLog eventLog = null;
		/// <summary>
		/// WriteEvent calls WriteEntry on this without a null check, so it must be assigned before
		/// Initialize or Terminate runs.
		/// </summary>
		public EventLog EventLog
		{
			get
			{
				return eventLog;
			}
			set
			{
				eventLog = value;
			}
		}
		/// <summary>
		/// Created in Initialize and used by every other method, so calling any of them before
		/// Initialize throws NullReferenceException.
		/// </summary>
		private EphemeralDriveMount vdriveMount = null;
		/// <summary>
		/// Up to 3 attempts with 5000 ms between them; three failures take about 10 s of sleep.
		/// </summary>
		private int mountRetry = 3;
		private int mountSleep = 5000;
		/// <summary>
		/// Set by Terminate and read by the mount task at the head of each loop pass; once true, no
		/// new attempt starts, but a sleep already under way still finishes.
		/// </summary>
		private bool isTerminate = false;
		/// <summary>
		/// True only while the background mount task runs.
		/// </summary>
		private bool isMountProcess = false;

		//現在のマウント設定
		public uint DiskType;
		/// <summary>
		/// Each LoadMountSettings call overwrites these, and both Initialize and Terminate make
		/// that call. WriteEvent reads them for its messages, and the mount task reads DriveLetter
		/// from another thread.
		/// </summary>
		public uint DiskSize;
		public string DriveLetter;
		public string DiskFilePath;
		public uint UnmountType;
		public uint VolatileType;
		public uint MountStartType;

		/// <summary>
		/// マウント処理初期化
		/// </summary>
		public void Initialize()
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "Initialize");

			//EphemeralDrive初期化
			vdriveMount = new EphemeralDriveMount();

			// The mount task lambda below captures this local, so the background loop assigns this
			// same variable.
			EventCode result = EventCode.MOUNT_SUCCESS;
			//マウント設定読込
			result = LoadMountSettings();
			// The load outcome is logged, but the code goes on to prepare and mount in either
			// case.
			WriteEvent(result);

			//ボリュームを準備
			FwpfCommonError error = FwpfCommonError.SUCCESS;
			// Runs before the DiskType check, so it runs even when DiskType is 0.
			PrepareVolume(ref error);

			// DiskType 0 means no disk is used: mounting is skipped here, and Terminate tests the
			// same value before unmounting.
			if (DiskType == 0)
			{
				WriteEvent(EventCode.USE_NODISK);
			}
			else
			{
				//マウント設定
				Environment.SetEnvironmentVariable("EphemeralDrive", DriveLetter.Substring(0, 1));

				// The process-scoped variable is first set to the first character of DriveLetter,
				// which throws if DriveLetter is null or empty. The mount then runs on a
				// thread-pool task, so Initialize returns without waiting for it.
				Task.Run(() =>
				{
					isMountProcess = true;
					// An exception from any attempt leaves the loop at once, so no further retries
					// follow it.
					try
					{
						//マウントリトライ回数
						for (int retry = mountRetry; (retry > 0 && !isTerminate); retry--)
						{
							//マウント実行
							FwpfCommonError error_ = FwpfCommonError.SUCCESS;
							// error_ is fresh for each attempt and is changed only on failure, so
							// it reflects only the current attempt.
							result = MountVolume(ref error_);
							// On failure, passing null removes the variable; on success it is set
							// back to the drive letter.
							if (result == EventCode.MOUNT_FAILED)
							{
								//マウント失敗したら、driveLetterを初期値に戻す
								Environment.SetEnvironmentVariable("EphemeralDrive", null);
							}
							else
							{
								Environment.SetEnvironmentVariable("EphemeralDrive", DriveLetter.Substring(0, 1));
							}
							// Every attempt writes an event entry, so three failed attempts give
							// three MOUNT_FAILED entries.
							WriteEvent(result);

							//マウントできたらリトライ停止
							if ((result == EventCode.MOUNT_SUCCESS)
								|| (result == EventCode.MOUNT_FAILED && error_ == FwpfCommonError.BITLOCKER)
								|| (retry <= 1))
							{
								// The loop ends on success, on a failure whose error is BITLOCKER
								// (no further attempts), or after the attempt made with retry at
								// 1. With mountRetry 3, failures at retry 3 and 2 each lead to a
								// sleep, and a failure at retry 1 logs and breaks.
								Log.Write(LogLevels.DEBUG, LogTypes.PROCESS, 0, (result == EventCode.MOUNT_SUCCESS) ? "Mount Success. " + DriveLetter
									: string.Format("Mount Faild. {0}, Result={1}", DriveLetter, result), "Initialize");
								break;
							}
							// Reached only when another attempt will follow.
							Log.Write(LogLevels.DEBUG, LogTypes.PROCESS, 0,
								string.Format("Mount Faild. {0}, Result={1}", DriveLetter, result), "Initialize");

							// isTerminate is checked only after this wait returns, at the next
							// loop head.
							Thread.Sleep(mountSleep);
						}
					}
					catch (Exception e)
					{
						Log.WriteException(e.HResult, e, "Initialize");
					}
					// Reached after a normal exit and after a caught exception alike.
					isMountProcess = false;
				});
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "Initialize");
		}

		/// <summary>
		/// アンマウント処理
		/// </summary>
		public void Terminate()
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "Terminate");

			//マウント設定
			EventCode result = LoadMountSettings();

			// Set after the settings reload, so a mount task still retrying starts no new attempt;
			// Terminate does not wait for that task to finish.
			isTerminate = true;

			// Uses the DiskType just reloaded, which can differ from the value Initialize saw if
			// the stored settings changed in between.
			if (DiskType != 0)
			{
				// Only UNMOUNTTYPE_NONSYNC unmounts here; any other value leaves both the volume
				// and the environment variable as they are.
				if (UnmountType == MountCtrlConst.UNMOUNTTYPE_NONSYNC)
				{
					result = UnmountVolume();
					WriteEvent(result);
					//マウント設定を初期化
					Environment.SetEnvironmentVariable("EphemeralDrive", null);
				}
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "Terminate");
		}

		/// <summary>
		/// アンマウント実行
		/// </summary>
		/// <returns>実行結果</returns>
		private EventCode UnmountVolume()
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "UnmountVolume");

			// The FwpfCommonError detail goes only to the trace log; callers see only
			// UNMOUNT_SUCCESS or UNMOUNT_FAILED.
			FwpfCommonError result = vdriveMount.UnmountVolume();
			if (result != FwpfCommonError.SUCCESS)
			{
				Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, (int)result, null, "UnmountVolume");
				return EventCode.UNMOUNT_FAILED;
			}
			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "UnmountVolume");
			return EventCode.UNMOUNT_SUCCESS;
		}

		/// <summary>
		/// マウント実行
		/// </summary>
		/// <returns>実行結果</returns>
		private EventCode MountVolume(ref FwpfCommonError error)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "MountVolume");

			// error is written only on failure, so when the mount succeeds the caller's variable
			// keeps its starting value (SUCCESS in Initialize).
			FwpfCommonError result = vdriveMount.MountVolume();
			if (result != FwpfCommonError.SUCCESS)
			{
				error = result;
				Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, (int)result, null, "MountVolume");
				return EventCode.MOUNT_FAILED;
			}
			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "MountVolume");
			return EventCode.MOUNT_SUCCESS;
		}

		/// <summary>
		/// ボリュームを準備
		/// </summary>
		/// <returns>実行結果</returns>
		private EventCode PrepareVolume(ref FwpfCommonError error)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "PrepareVolume");

			// A failure here is reported with MOUNT_FAILED, the same code MountVolume uses.
			FwpfCommonError result = vdriveMount.PrepareVolume();
			if (result != FwpfCommonError.SUCCESS)
			{
				error = result;
				Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, (int)result, null, "PrepareVolume");
				return EventCode.MOUNT_FAILED;
			}
			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "PrepareVolume");
			return EventCode.MOUNT_SUCCESS;
		}

		/// <summary>
		/// マウント設定読込
		/// </summary>
		/// <returns>読込結果</returns>
		private EventCode LoadMountSettings()
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "LoadMountSettings");

			// Writes straight into the public fields; an out argument must be assigned before the
			// callee returns normally, so the fields change even when the result is
			// LOAD_SETTING_FAILED.
			FwpfCommonError result = vdriveMount.LoadSettings(
				out DiskType,
				out DiskSize,
				out DriveLetter,
				out DiskFilePath,
				out UnmountType,
				out VolatileType,
				out MountStartType
				);
			if (result != FwpfCommonError.SUCCESS)
			{
				Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, (int)result, null, "LoadMountSettings");
				return EventCode.LOAD_SETTING_FAILED;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "LoadMountSettings");
			return EventCode.LOAD_SETTING_SUCCESS;
		}

		/// <summary>
		/// イベントログ書込
		/// </summary>
		/// <param name="code">書込コード</param>
		public void WriteEvent(EventCode code)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "WriteEvent");

			// Stays empty for any DiskType other than DISKTYPE_RAM and 2, for example 0, so the
			// type name is then missing from the message.
			string diskTypeName = "";
			if (DiskType == MountCtrlConst.DISKTYPE_RAM)
			{
				diskTypeName = "RAM Disk";
			}
			else if (DiskType == 2)
			{
				diskTypeName = "Virtual Disk";
			}
			// Every EventCode member has a case below; a value outside the enum writes nothing.
			switch (code)
			{
				case EventCode.SERVICE_STARTUP_FAILED:
					EventLog.WriteEntry(string.Format("Service Startup failed. Error = {0}", code),
											EventLogEntryType.Error);
					break;
				case EventCode.MOUNT_SUCCESS:
					// DiskSize is printed as a count of MB.
					EventLog.WriteEntry(string.Format("Mounting {0} ({1}, {2} MB) finished successfully.",
											diskTypeName, DriveLetter, DiskSize),
											EventLogEntryType.Information);
					break;
				case EventCode.MOUNT_FAILED:
					EventLog.WriteEntry(string.Format("Mounting {0} ({1}, {2} MB) failed. Error = {3}",
											diskTypeName, DriveLetter, DiskSize, code),
											EventLogEntryType.Error);
					break;

				case EventCode.UNMOUNT_SUCCESS:
					EventLog.WriteEntry("Unmounting " + diskTypeName + " (" + DriveLetter + ") finished successfully.",
											EventLogEntryType.Information);
					break;
				case EventCode.UNMOUNT_FAILED:
					EventLog.WriteEntry(string.Format("Unmounting {0} ({1}) failed. Error = {2}",
											diskTypeName, DriveLetter, code),
											EventLogEntryType.Error);
					break;

				case EventCode.LOAD_SETTING_SUCCESS:
					// WriteEntry without a type argument writes an Information entry.
					EventLog.WriteEntry("Load settings successfully.");
					break;
				case EventCode.LOAD_SETTING_FAILED:
					EventLog.WriteEntry("Load setting failed, disk will be mount with default setting.", EventLogEntryType.Warning);
					break;
				case EventCode.USE_NODISK:
					EventLog.WriteEntry("Not using ephemeral drive, mount & unmount process will not proceed", EventLogEntryType.Warning);
					break;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "WriteEvent");
		}

		/// <summary>
		/// 現在のネミコンドライブのフォーマット状態を取得
		/// </summary>
		/// <returns></returns>
		public FormatResult GetFormatState()
		{
			Log.Write(LogLevels.DEBUG, LogTypes.FUNCIN, 0, null, "GetFormatState");

			FormatResult ret = FormatResult.NORMAL;

			FwpfFormatStatus status = FwpfFormatStatus.READY;
			// Any status not listed in the switch leaves ret at NORMAL.
			vdriveMount.GetFormatState(out status);
			switch (status)
			{
				case FwpfFormatStatus.READY:
					ret = FormatResult.NORMAL;
					break;
				case FwpfFormatStatus.SUCCESS_NONFORMATTED:
					ret = FormatResult.NONFORMATTED;
					break;
				// These three statuses collapse into OTHER_SUCCESS, so the caller cannot tell them
				// apart.
				case FwpfFormatStatus.SUCCESS_NOT_SUPPORTED_FS:
				case FwpfFormatStatus.SUCCESS_NOT_SUPPORTED_VDISK:
				case FwpfFormatStatus.SUCCESS_LESS_REQUIRED_SIZE:
					ret = FormatResult.OTHER_SUCCESS;
					break;
				case FwpfFormatStatus.FORMAT_FAILED:
					ret = FormatResult.FAILED;
					break;
				case FwpfFormatStatus.FORMAT_RUNNING:
					ret = FormatResult.RUNNING;
					break;
			}

			Log.Write(LogLevels.DEBUG, LogTypes.FUNCOUT, (int)ret, null, "GetFormatState");

			return ret;
		}

		/// <summary>
		/// フォーマット状態の取得を開始します。
		/// </summary>
		public void SetFormatCompletedCallback(FormatCompletedEvent callbackHandler)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "SetFormatCompletedCallback");

			try
			{
				//複数クライアントが同時に接続しうる。
				//そのため、具体的なハンドラはプールに登録し処理継続。
				ThreadPool.QueueUserWorkItem(s =>
				{
					FormatResult ret = FormatResult.NORMAL;
					bool loop = true;
					while (loop)
					{
						ret = GetFormatState();
						switch (ret)
						{
							case FormatResult.NONFORMATTED:
							case FormatResult.FAILED:
							case FormatResult.OTHER_SUCCESS:
							case FormatResult.TIMEOUT:
								//フォーマット失敗、情報フォーマット状態なのでフォーマット終了判定
								loop = false;
								break;
							case FormatResult.NORMAL:
							case FormatResult.RUNNING:
							// NORMAL (status READY) and RUNNING keep polling, and the loop has no
							// limit on its passes.
							default:
								//フォーマット中
								break;
						}
						// The sleep also runs after a final state is seen, so the callback fires
						// about one second later; for example, FAILED seen on the third poll gives
						// a callback after roughly 3 s.
						Thread.Sleep(1000);
					}
					// An exception from the callback, for example one thrown by a client channel,
					// is logged here and ends the work item; the outer catch covers only the
					// queuing call.
					try
					{
						//異常でも呼び出し。呼ばれなくなる不都合を回避。
						callbackHandler?.Invoke(ret);
					}
					catch (Exception ex)
					{
						Log.WriteException(ex.HResult, ex, "SetFormatCompletedCallback");
					}
				});
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "SetFormatCompletedCallback");
				throw ex;
			}

            Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "SetFormatCompletedCallback");
        }

        /// <summary>
        /// マウント設定情報を取得
        /// </summary>
        public MountSettingData GetMountSettings()
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "GetMountSettings");

			MountSettingData mountSettingData = null;
			try
			{
				mountSettingData = new MountSettingData();

				// The out arguments below overwrite these starting values, whatever GetSettings
				// returns.
				uint diskType = MountCtrlConst.DISKTYPE_RAM;
				uint diskSize = MountCtrlConst.DISKSIZE_1GBYTE;
				string driveLetter = MountCtrlConst.DRIVELETTER_DEFAULT;
				uint volatileType = MountCtrlConst.VOLATILE;
				string diskFilePath = MountCtrlConst.DISKFILEPATH_DEFAULT;
				uint unmountType = MountCtrlConst.UNMOUNTTYPE_NONSYNC;
				uint mountStartType = (uint)SELNELIXFramework.InterProcess.MountStartType.CUSTOM;

				FwpfCommonError ret = vdriveMount.GetSettings(
					out diskType,
					out volatileType,
					out diskSize,
					out driveLetter,
					out diskFilePath,
					out unmountType,
					out mountStartType);
				// On any other result, the new MountSettingData comes back unfilled and no error
				// is raised.
				if (ret == FwpfCommonError.SUCCESS)
				{
					// Convert.ToInt32 on a uint above int.MaxValue throws OverflowException, which
					// the catch below logs and rethrows.
					mountSettingData.DiskType = Convert.ToInt32(diskType);
					mountSettingData.VolatileType = Convert.ToInt32(volatileType);
					mountSettingData.DiskSize = Convert.ToInt32(diskSize);
					mountSettingData.DriveLetter = driveLetter;
					mountSettingData.DiskFilePath = diskFilePath;
					mountSettingData.UnmountType = Convert.ToInt32(unmountType);
					mountSettingData.MountStartType = (MountStartType)Convert.ToInt32(mountStartType);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "GetMountSettings");
				throw ex;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "GetMountSettings");

			return mountSettingData;
		}

		/// <summary>
		/// マウント設定情報を記録
		/// </summary>
		/// <param name="data">マウント設定情報</param>
		public void UpdateDefaultMountSettings(MountSettingData data)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "UpdateDefaultMountSettings");

			try
			{
				//driveLetterに「：」が入ってたら、削除してください
				if (data.DriveLetter.Contains(":"))
				{
					data.DriveLetter = data.DriveLetter.Trim().Replace(":", null);
				}
				// Convert.ToUInt32 throws OverflowException on a negative int, so UpdateSetting is
				// never called with a negative value.
				vdriveMount.UpdateSetting(
					Convert.ToUInt32(data.DiskType),
					Convert.ToUInt32(data.DiskSize),
					data.DriveLetter,
					data.DiskFilePath,
					Convert.ToUInt32(data.UnmountType),
					Convert.ToUInt32(data.VolatileType),
					Convert.ToUInt32(data.MountStartType)
					);
            }
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "UpdateDefaultMountSettings");
				throw ex;
			}
			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "UpdateDefaultMountSettings");
		}

		/// <summary>
		/// マウント設定を削除
		/// </summary>
		public void DeleteDefaultMountSettings()
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "DeleteDefaultMountSettings");
			try
			{
				// Any exception is logged and rethrown to the caller.
				vdriveMount.DeleteDefaultMountSetting();
			}
			catch(Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "DeleteDefaultMountSettings");
				throw ex;
			}
			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "DeleteDefaultMountSettings");
		}
	}
}
