/*
 * Runs as a Windows service. OnStart initializes the settings manager and then the drive control,
 * publishes the drive control through WcfSettingIF's static field, and only then opens five
 * named-pipe endpoints on one ServiceHost. OnStop terminates the drive control before closing the
 * host. WcfSettingIF.RunningStatus tracks each phase.
 */
using System;
using System.ServiceModel;
using System.ServiceProcess;
using SELNELIXFramework.Interface;
using SELNELIXFramework.InterProcess;

namespace SELNELIXFramework.fwpfsvc
{
	/// <summary>
	/// Windows service "fwpfsvc": sets up the driver settings manager and the ephemeral drive, then
	/// opens the named-pipe endpoints of WcfSettingIF.
	/// </summary>
	public class FWPFService : ServiceBase
	{
		private ServiceHost serviceHost = null;

		public FWPFService()
		{
			ServiceName = "fwpfsvc";
		}

		protected override void OnStart(string[] args)
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "OnStart");

			// Created outside the try so that the catch can still write the startup-failure event
			// through it.
			VDriveControl vdriveControl = new VDriveControl();
			vdriveControl.EventLog = EventLog;
			try
			{
				// Stays Startup until the host has opened; a failure anywhere below leaves it at
				// Startup.
				WcfSettingIF.RunningStatus = RunningStatus.Startup;
				new FWPFSettingManager().Initialize();

				WcfSettingIF.VdriveControl = vdriveControl;
				vdriveControl.Initialize();

				serviceHost = new ServiceHost(typeof(WcfSettingIF));
				serviceHost.AddServiceEndpoint(typeof(IDatalessCtrl), new NetNamedPipeBinding(), ConstValue.DatalessCtrlEndPoint);
				serviceHost.AddServiceEndpoint(typeof(IAccessCtrl), new NetNamedPipeBinding(), ConstValue.AccessCtrlEndPoint);
				serviceHost.AddServiceEndpoint(typeof(IProcessCtrl), new NetNamedPipeBinding(), ConstValue.ProcessCtrlEndPoint);
				serviceHost.AddServiceEndpoint(typeof(IVDriveCtrl), new NetNamedPipeBinding(), ConstValue.VDriveCtrlEndPoint);
				serviceHost.AddServiceEndpoint(typeof(IFWPFSvcCtrl), new NetNamedPipeBinding(), ConstValue.SvcCtrlEndPoint);
				serviceHost.Open();
				WcfSettingIF.RunningStatus = RunningStatus.Running;
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "OnStart");
				vdriveControl.WriteEvent(VDriveControl.EventCode.SERVICE_STARTUP_FAILED);
				// Rethrown after logging so that the service start itself fails.
				throw;
			}

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "OnStart");
		}

		protected override void OnStop()
		{
			Log.Write(LogLevels.TRACE, LogTypes.FUNCIN, 0, null, "OnStop");

			WcfSettingIF.RunningStatus = RunningStatus.StopPendig;
			try
			{
				// The drive control is stopped before the host closes; ?. skips either one if it
				// was never set.
				WcfSettingIF.VdriveControl?.Terminate();
				serviceHost?.Close();
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "OnStop");
			}
			// Set even when shutdown threw, since that exception is only logged.
			WcfSettingIF.RunningStatus = RunningStatus.Stopped;

			Log.Write(LogLevels.TRACE, LogTypes.FUNCOUT, 0, null, "OnStop");
		}
	}
}
