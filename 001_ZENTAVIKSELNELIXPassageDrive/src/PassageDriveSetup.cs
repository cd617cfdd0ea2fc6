/*
 * Installs and removes a Windows application through a fixed series of steps. The steps touch the
 * file system, the registry, a Windows service, and external setup programs that are unpacked from
 * a media image into a temporary folder. PassageDriveInstall skips every later step once one
 * fails. The uninstall path runs every undo step its flags allow and keeps the first failing code.
 * The IS_ flags link the two: install steps set their flag on entry, and the uninstall path reads
 * them to decide what to undo. Each step returns 0 on success, a small step-specific code, or
 * 10000 when it caught an exception.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Security.Principal;
using System.Threading;
using IWshRuntimeLibrary;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
	/// <summary>
	/// Holds the paths, bitness, language and per-step flags for one install or uninstall run;
	/// InitStatus reports whether the constructor could fill them in.
	/// </summary>
	public class PassageDriveSetup
	{
		/// <summary>
		/// Static, so the language chosen by the most recent constructor call is shared by every
		/// instance; CreateCompleteStartInfo and DeployUserDataMigrationTool read it to pick
		/// registry values and shortcut names.
		/// </summary>
		public static App.Language Lang { get; private set; }

		/// <summary>
		/// 0 after a clean construction; 1 if the constructor threw, 2 if any expanded path is null
		/// or empty, 3 if the pointer size is neither 4 nor 8. Nothing in this class reads it.
		/// </summary>
		public int InitStatus;

		/// <summary>
		/// Starts as the TextDefine fallback and is replaced by the assembly file version in
		/// GetModuleVersionNum; CreateCompleteStartInfo stores it as the installed version.
		/// </summary>
		private string ModuleVersion = TextDefine.ModuleVersion;

		/// <summary>
		/// Working folder where the media image is expanded and the migration zip is unpacked; a
		/// successful install deletes it at the end.
		/// </summary>
		public string PathTemp = "";

		private string PathProgramFiles = "";

		private string PathProgramData = "";

		/// <summary>
		/// Name of the per-architecture subfolder in the media and the install folder, used for
		/// fwpfsetup.exe, VC_redist and the driver folder.
		/// </summary>
		private string BitDir = "x64";

		/// <summary>
		/// Either 64 or 86 (not 32); DeployDirectory tests for 86 to decide which
		/// opposite-architecture subfolder to delete.
		/// </summary>
		private int BitNum = 64;

		/// <summary>
		/// Empty until PassageDriveInstall builds it from PathProgramFiles or PassageDriveUninstall
		/// reads it from the setup key; every deploy and undeploy step builds its paths from it.
		/// </summary>
		private string PathInstallDir = "";

		private string VDiskDir = TextDefine.PassageDriveVDiskPath;

		/// <summary>
		/// Passed unchanged, together with RetryDeleteWait, to the Utilities helpers that expand,
		/// delete files or delete folders.
		/// </summary>
		public int RetryDelete = 30;

		public int RetryDeleteWait = 50;

		private string ProductId = App.id ?? "";

		private string ProductName = App.fullName ?? "";

		/// <summary>
		/// Step flags telling _PassageDriveUninstall which parts to undo; install steps set their
		/// own flag to true on entry, and SetAllInstallStatus or SetUninstallStatus set them in
		/// bulk.
		/// </summary>
		private bool IS_PDImage;

		private bool IS_Temporary;

		private bool IS_Directory;

		private bool IS_Registry;

		private bool IS_Service;

		private bool IS_AutoSignon;

		private bool IS_ProgFunc;

		/// <summary>
		/// Captured once so that SetProgAndFunc and CreateCompleteStartInfo record the same install
		/// day.
		/// </summary>
		private DateTime InstallDate;

		/// <summary>
		/// Milliseconds StopServices sleeps after both services have stopped or their polling has
		/// run out.
		/// </summary>
		private static int AfterSvcStopWait = 2000;

		/// <summary>
		/// Error tally for directory copies: +1 per file that fails to copy, +256 per destination
		/// folder that cannot be created, +65536 per source folder that cannot be listed.
		/// </summary>
		private static uint CopyDirectoryStatus = 0;

		/// <summary>
		/// Fixes language, paths and bitness for the run; failures are reported through InitStatus
		/// and never thrown.
		/// </summary>
		public PassageDriveSetup()
		{
			try
			{
				// Runs first so that ModuleVersion holds the assembly version before anything is
				// logged or written.
				GetModuleVersionNum();
				CultureInfo uiCulture = CultureInfo.CurrentUICulture;
				// LCID 1041 selects Japanese and 2052 Chinese; every other UI culture, including
				// Chinese locales with other LCIDs, falls back to English.
				if (uiCulture.LCID == 1041)
				{
					Lang = App.Language.Japanese;
				}
				else if (uiCulture.LCID == 2052)
				{
					Lang = App.Language.Chinese;
				}
				else
				{
					Lang = App.Language.English;
				}
				PathTemp = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentPassageDriveTempPath);
				PathProgramFiles = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentProgramFilePath);
				PathProgramData = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentProgramDataPath);
				// Any empty path sets InitStatus to 2, but construction goes on and still sets the
				// bitness.
				if (PathTemp == null || PathTemp.Length <= 0 || PathProgramFiles == null || PathProgramFiles.Length <= 0 || PathProgramData == null || PathProgramData.Length <= 0)
				{
					InitStatus = 2;
				}
				App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Init uiCulture={0}", Lang));
				App.logger.WriteLog(App.LogLevels.Debug, "  Init Temp=" + PathTemp);
				App.logger.WriteLog(App.LogLevels.Debug, "  Init ProgFiles=" + PathProgramFiles);
				App.logger.WriteLog(App.LogLevels.Debug, "  Init ProgData=" + PathProgramData);
				// PathInstallDir is still empty at this point, because only the install or
				// uninstall entry points fill it in.
				App.logger.WriteLog(App.LogLevels.Debug, "  Init InstallDir=" + PathInstallDir);
				// IntPtr.Size reflects the running process, not the OS, so a 32-bit process on
				// 64-bit Windows takes the x86 branch.
				if (IntPtr.Size == 4)
				{
					BitDir = "x86";
					BitNum = 86;
					App.logger.WriteLog(App.LogLevels.Debug, "  Init OSBit=x86");
				}
				else if (IntPtr.Size == 8)
				{
					BitDir = "x64";
					BitNum = 64;
					App.logger.WriteLog(App.LogLevels.Debug, "  Init OSBit=x64");
				}
				else
				{
					InitStatus = 3;
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				InitStatus = 1;
			}
		}

		/// <summary>
		/// Runs the steps in order, and each step runs only while result is 0. The first failure
		/// sets result to its step code (1 to 14) and sets errCategory/errLine, which index
		/// InstallErrorMessages for the log. Any exception gives 10000. Steps already done are not
		/// undone here.
		/// </summary>
		public int PassageDriveInstall()
		{
			int result = 0;
			int ret = 0;
			int errCategory = 0;
            int errLine = 0;
			try
			{
                App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Start Install={0}", 0));
                // The drive letter is only resolved for silent runs whose workspace is not on the
                // local disk; in every other case RAMDiskDriveLetter is used exactly as given.
                if (result == 0 && App.Params.Silent != 0 && App.Params.WorkspaceLocation != App.DeployType_LocalHDD)
                {
                    ret = ConfirmParameterDriveLetter();
                    if (ret != 0)
                    {
                        result = 1;
                        errCategory = 0;
                        errLine = 0;
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  ConfirmParameterDriveLetter={0},{1}", ret, result));
                }
                // These two checks run whatever result already holds, so a later one overwrites an
                // earlier code: a missing CorpId together with a missing share name ends with 14,
                // not 2.
                if (App.Params.CorpId == null || App.Params.CorpId.Length == 0 || App.Params.Silent < 0 || App.Params.Silent > 2)
				{
					result = 2;
					errCategory = 0;
					errLine = 1;
				}
				if (App.Params.ManagementFolderEnable && (App.Params.ServerName == null || App.Params.ServerName.Length == 0 || App.Params.ShareName == null || App.Params.ShareName.Length == 0))
				{
					result = 14;
					errCategory = 0;
					errLine = 1;
				}
				App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Check Params={0}", result));
				// The group defaults to "Default" only when a management folder is enabled;
				// CreateCompleteStartInfo later stores whatever value GroupName holds.
				if (result == 0 && App.Params.ManagementFolderEnable)
				{
					if (App.Params.GroupName == null || App.Params.GroupName.Length == 0)
					{
						App.Params.GroupName = "Default";
					}
					App.logger.WriteLog(App.LogLevels.Debug, "  Params.1 CorporateCode=" + App.Params.CorpId + ", Server=" + App.Params.ServerName + ", Share=" + App.Params.ShareName + ", Group=" + App.Params.GroupName);
				}
				if (result == 0)
				{
					// Set before the cleanup below, so an uninstall run for leftovers acts on this
					// same path rather than on the one recorded in the registry.
					PathInstallDir = PathProgramFiles + "\\" + TextDefine.PassageDriveDirPath;
				}
				if (result == 0)
				{
					// Cleans up after an earlier run that recorded an install directory but no
					// install date; the method switches all step flags on and back off itself.
					DeletePreviousInstallationInfo();
				}
				// Resets the flags after the cleanup, so only the steps of this run decide what a
				// later uninstall would undo.
				SetAllInstallStatus(_status: false);
                if (result == 0)
                {
                    // Records the install directory first. The install date is written only by
                    // CreateCompleteStartInfo, and that gap is what lets
                    // DeletePreviousInstallationInfo detect an unfinished run.
                    ret = CreateInstallStartInfo();
                    if (ret != 0)
                    {
                        result = 3;
                        errCategory = 0;
                        errLine = 2;
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Set System Information1={0},{1}", ret, result));
                }
				if (result == 0)
				{
					ret = CreateTemporaryDir();
					if (ret != 0)
					{
						result = 4;
						errCategory = 0;
						errLine = 3;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Create Temporary Directory={0},{1}", ret, result));
				}
                if (result == 0)
                {
                    // Unpacks the media into PathTemp; every later path to fwpfsetup.exe,
                    // VC_redist and the deploy sources lies under PathTemp plus MediaFolderName.
                    ret = Utilities.ExpandMediaImage(IS_PDImage, PathTemp, RetryDelete, RetryDeleteWait);
                    if (ret != 0)
                    {
                        result = 5;
                        errCategory = 0;
                        errLine = 4;
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Expand Media={0},{1}", ret, result));
                }
                if (result == 0)
				{
					// Its exit code is logged but never copied into result, so a nonzero exit does
					// not stop the steps that follow.
					ret = InstallVSVCR();
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  InstallVSVCR={0},{1}", ret, result));
				}
				if (result == 0)
				{
					// Must come before RegistrationService, which returns 1 unless psgdsvc.exe has
					// already been copied into PathInstallDir.
					ret = DeployDirectory();
					if (ret != 0)
					{
						result = 6;
						errCategory = 0;
						errLine = 5;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Deploy Directory={0},{1}", ret, result));
				}
				if (result == 0)
				{
					ret = DeployRegistry();
					if (ret != 0)
					{
						result = 7;
						errCategory = 0;
						errLine = 6;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Deploy Registry={0},{1}", ret, result));
				}
				if (result == 0)
				{
					ret = RegistrationService();
					if (ret != 0)
					{
						result = 8;
						errCategory = 0;
						errLine = 7;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Registration Service={0},{1}", ret, result));
				}
                if (result == 0)
                {
                    // fwpfsetup.exe is run from the expanded media rather than from the install
                    // folder, and the driver folder passed with it is the one for the current
                    // bitness.
                    string fwpfSetupPath = PathTemp + "\\" + TextDefine.MediaFolderName + "\\ProgramFiles\\" + TextDefine.PassageDriveDirPath + "\\" + BitDir + "\\fwpfsetup.exe";
                    string driverDir = PathTemp + "\\" + TextDefine.MediaFolderName + "\\ProgramFiles\\" + TextDefine.PassageDriveDirPath + "\\" + BitDir;
                    string diskPath = App.Params.DestinationDrive + "\\" + TextDefine.DestinationDrivePath;
                    // In pre-install mode the workspace location, volatile type and mount start
                    // type are all passed as "0", and an activation shortcut is added; otherwise
                    // the caller's parameters are passed as strings.
                    if (App.PreInstall)
                    {
                        ret = Utilities.InstallFWPF(fwpfSetupPath, driverDir, App.Params.RAMDiskDriveLetter, "0", diskPath, "0", App.Params.RAMDiskSize.ToString(), "0", "0");
                        string _toolPath = PathInstallDir + "\\" + TextDefine.ExeActivateFileName;
                        string lnkFileName = TextDefine.lnkActivateFileNameJP;
                        if (App.Lang != App.Language.Japanese)
                        {
                            lnkFileName = TextDefine.lnkActivateFileName;
                        }
                        CreateShortcut(_toolPath, lnkFileName);
                    }
                    else
                    {
                        ret = Utilities.InstallFWPF(fwpfSetupPath, driverDir, App.Params.RAMDiskDriveLetter, App.Params.WorkspaceLocation.ToString(), diskPath, "0", App.Params.RAMDiskSize.ToString(), App.Params.VolatileType.ToString(), App.Params.MountStartType.ToString());
                    }
                    // Only a negative return counts as a failure; a positive code from the driver
                    // setup lets the install continue.
                    if (ret < 0)
                    {
                        result = 9;
                        errCategory = 0;
                        errLine = 8;
                    }
                    App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Install FWPF={0},{1}", ret, result));
                }
                if (result == 0)
				{
					ret = SetAutoSignon();
					if (ret != 0)
					{
						result = 10;
						errCategory = 0;
						errLine = 9;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Set Policy={0},{1}", ret, result));
				}
				// Set even after a failure, but only the two steps below read it, and they run
				// only while result is 0.
				InstallDate = DateTime.Now;
				if (result == 0)
				{
					ret = SetProgAndFunc();
					if (ret != 0)
					{
						result = 11;
						errCategory = 0;
						errLine = 10;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Set ProgAndFunc={0},{1}", ret, result));
				}
				if (result == 0)
				{
					// Optional step: it returns 0 without doing anything when the migration zip is
					// not next to the application.
					ret = DeployUserDataMigrationTool();
					if (ret != 0)
					{
						result = 12;
						errCategory = 0;
						errLine = 11;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Deploy Userdata Migration Tool={0},{1}", ret, result));
				}
				if (result == 0)
				{
					// Runs last, so the install date it writes marks the whole run as finished.
					ret = CreateCompleteStartInfo();
					if (ret != 0)
					{
						result = 13;
						errCategory = 0;
						errLine = 12;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Set System Information2={0},{1}", ret, result));
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = 10000;
			}
			// After a failure the temporary folder is left in place, and the return value of the
			// deletion is not checked.
			if (result == 0)
			{
				Utilities.DeleteTemporaryDir(PathTemp, RetryDelete, RetryDeleteWait);
			}
			if (result == 0)
			{
				App.logger.WriteLog(App.LogLevels.Debug, "  Install completed");
				Utility.SetterModulesUpRequiredVolatile(true);
			}
			else
			{
				// errCategory is always 0, and errLine selects the message for the failed step.
				App.logger.WriteLog(App.LogLevels.Debug, string.Format("  {0} : Return code({1})", TextDefine.InstallErrorMessages[errCategory, errLine], result));
			}
			return result;
		}

		/// <summary>
		/// Entry point for a standalone uninstall. It reads the install directory from the setup
		/// key and assumes that every undoable part except the media image and the temporary folder
		/// is present. If no directory is recorded it returns 10 and removes nothing.
		/// </summary>
		public int PassageDriveUninstall()
		{
			int result = 0;
			SetUninstallStatus();
			PathInstallDir = "";
			RegistryKey registryKey = null;
			try
			{
				registryKey = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineSetupPath);
				if (registryKey != null)
				{
					PathInstallDir = Convert.ToString(registryKey.GetValue(TextDefine.InstallDirName, ""));
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
			}
			if (registryKey != null)
			{
				registryKey.Close();
				registryKey = null;
			}
			if (PathInstallDir.Length > 0)
			{
				// _uninstaller true keeps Uninstall.exe and psgdcmn.dll in the install folder.
				result = _PassageDriveUninstall(_uninstaller: true);
			}
			else
			{
				result = 10;
			}
			return result;
		}

		/// <summary>
		/// Undoes the parts whose IS_ flags are set and carries on after a failure. Every step
		/// except the media-image deletion records its code only while result is still 0, so the
		/// first failure wins, while a media-image failure always sets 5. _uninstaller chooses
		/// between deleting the whole install folder (false) and emptying it except for the
		/// uninstaller files (true).
		/// </summary>
		public int _PassageDriveUninstall(bool _uninstaller = false)
		{
			int result = 0;
			int ret = 0;
			int errCategory = 0;
			int errLine = 0;
			try
			{
				App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Start Uninstall={0}", 0));
				// Services are stopped before any removal, because later steps delete the service
				// executable and unregister the driver.
				if (IS_Service)
				{
					StopServices();
				}
				// Installs that IsOldVersion(3) reports are removed through the VDisk setup
				// program, and only when IS_Service is set; all others go through the uninstall
				// mode of fwpfsetup.exe.
				if (Utilities.IsOldVersion(3))
				{
					if (IS_Service)
					{
						ret = UninstallVDisk();
						if (ret != 0 && result == 0)
						{
							result = 1;
							errCategory = 0;
							errLine = 0;
						}
						App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Uninstall VDisk={0},{1}", ret, result));
						if (Utilities.IsInstalled_psgdflt())
						{
							// Code 2 in this branch and code 4 below both use message index 1.
							ret = Utilities.UnregistrationDriver(PathInstallDir, RetryDelete, RetryDeleteWait, BitDir);
							if (ret != 0 && result == 0)
							{
								result = 2;
								errCategory = 0;
								errLine = 1;
							}
							App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Unregistration Driver={0},{1}", ret, result));
						}
					}
				}
				else
				{
					// Points at the bitness subfolder of the installed files, which
					// UndeployDirectory deletes later, so this step has to run before it.
					string pathUninstall = PathProgramFiles + "\\" + TextDefine.PassageDriveDirPath + "\\" + BitDir;
					ret = UninstallFWPF(pathUninstall);
					if (ret != 0 && result == 0)
					{
						result = 3;
						errCategory = 0;
						errLine = 2;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Uninstall FWPF={0},{1}", ret, result));
					if (Utilities.IsInstalled_psgdflt())
					{
						ret = Utilities.UnregistrationDriver(PathInstallDir, RetryDelete, RetryDeleteWait, BitDir);
						if (ret != 0 && result == 0)
						{
							result = 4;
							errCategory = 0;
							errLine = 1;
						}
						App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Unregistration Driver={0},{1}", ret, result));
					}
				}
				if (IS_PDImage)
				{
					ret = Utilities.DeleteMediaImage(PathTemp, RetryDelete, RetryDeleteWait);
					if (ret != 0)
					{
						result = 5;
						errCategory = 0;
						errLine = 3;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Delete Media={0},{1}", ret, result));
				}
				if (IS_Temporary)
				{
					ret = Utilities.DeleteTemporaryDir(PathTemp, RetryDelete, RetryDeleteWait);
					if (ret != 0 && result == 0)
					{
						result = 6;
						errCategory = 0;
						errLine = 4;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Delete Temporary Directory={0},{1}", ret, result));
				}
				if (IS_AutoSignon)
				{
					ret = UnsetAutoSignon();
					if (ret != 0 && result == 0)
					{
						result = 7;
						errCategory = 0;
						errLine = 5;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Unset Policy={0},{1}", ret, result));
				}
				if (IS_Service)
				{
					ret = UnregistrationService();
					if (ret != 0 && result == 0)
					{
						result = 8;
						errCategory = 0;
						errLine = 6;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Unregistration Service={0},{1}", ret, result));
				}
				if (IS_Registry)
				{
					ret = UndeployRegistry();
					if (ret != 0 && result == 0)
					{
						result = 9;
						errCategory = 0;
						errLine = 7;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Undeploy Registry={0},{1}", ret, result));
				}
				if (IS_Directory)
				{
					ret = UndeployDirectory(_uninstaller);
					if (ret != 0 && result == 0)
					{
						result = 10;
						errCategory = 0;
						errLine = 8;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Undeploy Directory={0},{1}", ret, result));
				}
				if (IS_ProgFunc)
				{
					ret = UnsetProgAndFunc();
					if (ret != 0 && result == 0)
					{
						result = 11;
						errCategory = 0;
						errLine = 9;
					}
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Unset Prog And Func={0},{1}", ret, result));
				}
				// Has no flag, so removing the shortcut folder is tried on every uninstall.
				ret = UndeployUserDataMigrationTool();
				if (ret != 0 && result == 0)
				{
					result = 12;
					errCategory = 0;
					errLine = 10;
				}
				App.logger.WriteLog(App.LogLevels.Debug, string.Format("  Undeploy Userdata Migration Tool={0},{1}", ret, result));
				// The success and error messages are logged inside the try, so when an exception
				// gives 10000 only its stack trace is logged.
				if (result == 0)
				{
					App.logger.WriteLog(App.LogLevels.Debug, "  Uninstall Completed");
					Utility.SetterModulesUpRequiredVolatile(true);
				}
				else
				{
					App.logger.WriteLog(App.LogLevels.Debug, string.Format("  {0} : Return code({1})", TextDefine.UninstallErrorMessages[errCategory, errLine], result));
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = 10000;
			}
			return result;
		}

		/// <summary>
		/// Runs the matching VC_redist installer from the expanded media, hidden and without the
		/// shell, and blocks until it exits. Returns its exit code, or 10000 if it could not be
		/// started or waited on.
		/// </summary>
		private int InstallVSVCR()
		{
			int exitCode = 0;
			try
			{
				string vcRedistPath = PathTemp + "\\" + TextDefine.MediaFolderName + "\\ProgramFiles\\" + TextDefine.PassageDriveDirPath + "\\" + BitDir + "\\VC_redist." + BitDir + ".exe";
				ProcessStartInfo processStartInfo = new ProcessStartInfo();
				processStartInfo.FileName = vcRedistPath;
				processStartInfo.Arguments = TextDefine.ArgumentsProcessInfoPath;
				processStartInfo.UseShellExecute = false;
				processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				Process process = Process.Start(processStartInfo);
				process.WaitForExit();
				exitCode = process.ExitCode;
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				exitCode = 10000;
			}
			return exitCode;
		}

		/// <summary>
		/// A setup key that exists but lacks the install directory or the install date is taken as
		/// the trace of an unfinished install, and a full cleanup runs with every flag on. Without
		/// the key nothing happens. Errors are only logged, so this never fails the install.
		/// </summary>
		private void DeletePreviousInstallationInfo()
		{
			RegistryKey registryKey = null;
			try
			{
				registryKey = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineSetupPath);
				if (registryKey != null)
				{
					string installDir = registryKey.GetValue(TextDefine.InstallDirName, "").ToString();
					string installDate = registryKey.GetValue(TextDefine.InstallDate, "").ToString();
					registryKey.Close();
					registryKey = null;
					if (installDir.Length <= 0 || installDate.Length <= 0)
					{
						App.logger.WriteLog(App.LogLevels.Debug, "    DeleteInstallationInfo=" + installDir.Length + "," + installDate.Length);
						SetAllInstallStatus(_status: true);
						// _uninstaller false deletes the whole install folder, because no
						// uninstaller has to survive this cleanup.
						_PassageDriveUninstall(_uninstaller: false);
						SetAllInstallStatus(_status: false);
					}
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
			}
			if (registryKey != null)
			{
				registryKey.Close();
				registryKey = null;
			}
		}

		/// <summary>
		/// Writes PathInstallDir to the setup key, creating the key if needed. Returns 1 if
		/// CreateSubKey gave null and 10000 on an exception.
		/// </summary>
		private int CreateInstallStartInfo()
		{
			int result = 0;
			RegistryKey registryKey = null;
			try
			{
				registryKey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineSetupPath);
				if (registryKey != null)
				{
					registryKey.SetValue(TextDefine.InstallDirName, PathInstallDir);
					registryKey.Close();
					registryKey = null;
				}
				else
				{
					result = 1;
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = 10000;
			}
			if (registryKey != null)
			{
				registryKey.Close();
				registryKey = null;
			}
			return result;
		}

		/// <summary>
		/// Writes the run's settings in two passes: first the product key, then the setup key, but
		/// only if the first pass left exitCode at 0. Codes are 4 or 3 when the product key is null
		/// or throws, 1 or 2 for the file-server key, 6 or 5 for the setup key, and 10000
		/// otherwise.
		/// </summary>
		private int CreateCompleteStartInfo()
		{
			int exitCode = 0;
			RegistryKey registryKey = null;
			try
			{
				// The null-conditional operators turn a missing identity or SID into null instead
				// of an exception.
				string userSid = WindowsIdentity.GetCurrent()?.User?.Value;
				string userDomainName = Environment.UserDomainName;
				string userName = Environment.UserName;
				try
				{
					registryKey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachinePassageDrivePath, true);
					if (registryKey != null)
					{
						registryKey.SetValue(TextDefine.ClientId, userSid);
						// Pre-install leaves the installing user blank and sets ActivateModeType
						// to 3; in that mode the corp, workspace and group values are not written
						// to this key.
						if (App.PreInstall)
						{
							registryKey.SetValue(TextDefine.InstallUserSid, "");
							registryKey.SetValue(TextDefine.InstallUserDomainName, "");
							registryKey.SetValue(TextDefine.ActivateModeType, 3, RegistryValueKind.DWord);
						}
						else
						{
							registryKey.SetValue(TextDefine.InstallUserSid, userSid);
							registryKey.SetValue(TextDefine.InstallUserDomainName, userDomainName);
							registryKey.SetValue(TextDefine.CorpId, App.Params.CorpId);
							registryKey.SetValue(TextDefine.WorkspaceLocation, App.Params.WorkspaceLocation, RegistryValueKind.DWord);
							registryKey.SetValue(TextDefine.WorkspaceType, App.Params.WorkspaceType, RegistryValueKind.DWord);
							registryKey.SetValue(TextDefine.WorkspaceModeType, App.Params.WorkspaceModeType, RegistryValueKind.DWord);
							registryKey.SetValue(TextDefine.WorkspaceName, App.Params.WorkspaceName, RegistryValueKind.String);
							registryKey.SetValue(TextDefine.VolatileType, App.Params.VolatileType, RegistryValueKind.DWord);
							registryKey.SetValue(TextDefine.GroupName, App.Params.GroupName);
							if (App.Params.ManagementFolderEnable)
							{
								// A failure here sets 1 or 2, yet the remaining product values
								// below are still written; only the setup-key pass is skipped.
								try
								{
									using (RegistryKey fileServerKey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineWindowsFileServerPath, true))
									{
										if (fileServerKey != null)
										{
											fileServerKey.SetValue(TextDefine.ServerName, App.Params.ServerName);
											fileServerKey.SetValue(TextDefine.ShareName, App.Params.ShareName);
											fileServerKey.SetValue(TextDefine.GroupName, App.Params.GroupName);
											fileServerKey.Close();
										}
										else
										{
											exitCode = 1;
										}
									}
								}
								catch
								{
									exitCode = 2;
								}
							}
						}
						// Written in both modes.
						registryKey.SetValue(TextDefine.InstallUserName, userName);
						registryKey.SetValue(TextDefine.Version, ModuleVersion);
						registryKey.SetValue(TextDefine.InstallDirName, PathInstallDir);
						registryKey.SetValue(TextDefine.ProductId, ProductId);
						registryKey.SetValue(TextDefine.ProductName, ProductName);
						if (Lang != App.Language.Japanese)
						{
							if (Lang == App.Language.Chinese)
							{
								registryKey.SetValue("Language", App.Language.Chinese);
							}
							else
							{
								registryKey.SetValue("Language", App.Language.English);
							}
						}
						else
						{
							registryKey.SetValue("Language", App.Language.Japanese);
						}
						if (!string.IsNullOrEmpty(App.Params.UninstallInfo))
						{
							registryKey.SetValue(TextDefine.UninstallInfo, App.Params.UninstallInfo);
						}
						registryKey.Close();
						registryKey = null;
					}
					else
					{
						exitCode = 4;
					}
				}
				catch (Exception e)
				{
					App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
					exitCode = 3;
				}
				if (registryKey != null)
				{
					registryKey.Close();
					registryKey = null;
				}
				if (exitCode == 0)
				{
					try
					{
						registryKey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineSetupPath);
						if (registryKey != null)
						{
							registryKey.SetValue(TextDefine.Silent, App.Params.Silent);
							registryKey.SetValue(TextDefine.CorpId, App.Params.CorpId);
							registryKey.SetValue(TextDefine.ServerName, App.Params.ServerName);
							registryKey.SetValue(TextDefine.ShareName, App.Params.ShareName);
							registryKey.SetValue(TextDefine.GroupName, App.Params.GroupName);
							// In a custom format string the / stands for the current culture's
							// date separator. Writing this value is what marks the install as
							// complete for DeletePreviousInstallationInfo.
							registryKey.SetValue(TextDefine.InstallDate, InstallDate.ToString("yyyy/MM/dd"));
							registryKey.SetValue(TextDefine.InstallUserSid, userSid);
							registryKey.SetValue(TextDefine.InstallUserDomainName, userDomainName);
							registryKey.SetValue(TextDefine.InstallUserName, userName);
							if (Lang != App.Language.Japanese)
							{
								if (Lang == App.Language.Chinese)
								{
									registryKey.SetValue("Language", App.Language.Chinese);
								}
								else
								{
									registryKey.SetValue("Language", App.Language.English);
								}
							}
							else
							{
								registryKey.SetValue("Language", App.Language.Japanese);
							}
							registryKey.SetValue(TextDefine.WorkspaceLocation, App.Params.WorkspaceLocation, RegistryValueKind.DWord);
							// The RAM-disk size and letter are stored only when the workspace is
							// not on the local disk, and the destination drive only for the
							// virtual-disk type.
							if (App.Params.WorkspaceLocation != App.DeployType_LocalHDD)
							{
								registryKey.SetValue(TextDefine.RamDiskSize, App.Params.RAMDiskSize, RegistryValueKind.DWord);
								registryKey.SetValue(TextDefine.RamDiskDriveLetter, App.Params.RAMDiskDriveLetter, RegistryValueKind.String);
								if (App.Params.WorkspaceLocation == App.DeployType_VirtualDisk)
								{
									registryKey.SetValue(TextDefine.DestinationDrive, App.Params.DestinationDrive, RegistryValueKind.String);
								}
							}
							registryKey.SetValue(TextDefine.WorkspaceType, App.Params.WorkspaceType, RegistryValueKind.DWord);
							registryKey.SetValue(TextDefine.WorkspaceModeType, App.Params.WorkspaceModeType, RegistryValueKind.DWord);
							registryKey.SetValue(TextDefine.WorkspaceName, App.Params.WorkspaceName, RegistryValueKind.String);
							registryKey.SetValue(TextDefine.VolatileType, App.Params.VolatileType, RegistryValueKind.DWord);
							registryKey.Close();
							registryKey = null;
						}
						else
						{
							exitCode = 6;
						}
					}
					catch (Exception e2)
					{
						App.logger.WriteLog(App.LogLevels.DeepDebug, e2.ToString());
						exitCode = 5;
					}
					if (registryKey != null)
					{
						registryKey.Close();
						registryKey = null;
					}
				}
			}
			catch (Exception e3)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e3.ToString());
				exitCode = 10000;
			}
			return exitCode;
		}

		/// <summary>
		/// Sets IS_Temporary before trying and checks for the folder afterwards, so a folder that
		/// is still missing gives 1 even when creation threw; 10000 appears only if the folder
		/// exists after an exception.
		/// </summary>
		private int CreateTemporaryDir()
		{
			int result = 0;
			IS_Temporary = true;
			try
			{
				if (!Directory.Exists(PathTemp))
				{
					Directory.CreateDirectory(PathTemp);
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = 10000;
			}
			if (!Directory.Exists(PathTemp))
			{
				result = 1;
			}
			return result;
		}

		/// <summary>
		/// When the migration zip sits next to the application, this flags it in the setup key and
		/// copies the zip to PathTemp. It then extracts it there, copies the files of its
		/// psgduserdata folder into the install folder and adds a shortcut to psgduserdata.exe.
		/// Only a null setup key (1) or an uncaught exception (10000) makes the result nonzero.
		/// </summary>
		private int DeployUserDataMigrationTool()
		{
			int result = 0;
			try
			{
				string sourceFileName = App.ApplicationPath + "\\" + TextDefine.MediaUDMigrationFileName;
				if (File.Exists(sourceFileName))
				{
					using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineSetupPath, true))
					{
						if (registryKey != null)
						{
							registryKey.SetValue(TextDefine.UserDataMigrationToolInstalled, 1, RegistryValueKind.DWord);
						}
						else
						{
							result = 1;
						}
					}
					string zipPath = PathTemp + "\\" + TextDefine.MediaUDMigrationFileName;
					if (result == 0)
					{
						try
						{
							// Copy, extract and file-copy failures are logged and skipped, so
							// later blocks still run on whatever is already in PathTemp.
							File.Copy(sourceFileName, zipPath);
						}
						catch (Exception e)
						{
							App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
						}
					}
					if (result == 0)
					{
						try
						{
							ZipFile.ExtractToDirectory(zipPath, PathTemp);
						}
						catch (Exception e2)
						{
							App.logger.WriteLog(App.LogLevels.DeepDebug, e2.ToString());
						}
					}
					if (result == 0)
					{
						try
						{
							DirectoryInfo directoryInfo = new DirectoryInfo(PathTemp + "\\psgduserdata");
							if (directoryInfo.Exists)
							{
								// Only top-level files of the extracted folder are copied; its
								// subfolders are not.
								FileInfo[] files = directoryInfo.GetFiles();
								foreach (FileInfo fileInfo in files)
								{
									// File.Copy without overwrite throws when the target already
									// exists, which ends the loop; the exception is only logged.
									File.Copy(fileInfo.FullName, PathInstallDir + "\\" + fileInfo.Name);
								}
							}
						}
						catch (Exception e3)
						{
							App.logger.WriteLog(App.LogLevels.DeepDebug, e3.ToString());
						}
					}
					if (result == 0)
					{
						// Only Lang Japanese gets the Japanese shortcut name; Chinese and English
						// both use the EN name.
						string lnkFileName = TextDefine.lnkFileNameJP;
						if (Lang != App.Language.Japanese)
						{
							lnkFileName = TextDefine.lnkFileNameEN;
						}
						string _toolPath = PathInstallDir + "\\psgduserdata.exe";
						CreateShortcut(_toolPath, lnkFileName);
					}
				}
			}
			catch (Exception e4)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e4.ToString());
				result = 10000;
			}
			return result;
		}

		/// <summary>
		/// Copies the media's ProgramFiles and ProgramData trees into place, replacing any existing
		/// folders. It then either copies a settings.ini found next to the application or writes
		/// this run's parameters into the deployed one. Returns 1 if any copy error was counted,
		/// 10000 on exception.
		/// </summary>
		private int DeployDirectory()
		{
			int result = 0;
			int ret = 0;
			IS_Directory = true;
			try
			{
				string mediaProgramFilesDir = PathTemp + "\\" + TextDefine.MediaFolderName + "\\ProgramFiles\\" + TextDefine.PassageDriveDirPath;
				string installDir = PathInstallDir;
				if (Directory.Exists(mediaProgramFilesDir))
				{
					if (Directory.Exists(installDir))
					{
						ret = Utilities.DeleteDirectory(installDir, RetryDelete, RetryDeleteWait);
					}
					// A media folder replaces the old install folder wholesale; if the media lacks
					// it, nothing is copied and result stays 0.
					result = CopyDirectory(mediaProgramFilesDir, installDir);
				}
				string otherBitDir = PathInstallDir + "\\";
				// Deletes the other architecture's subfolder: x86 when BitNum is 64, and x64 when
				// it is 86.
				otherBitDir = ((BitNum != 86) ? (otherBitDir + "x86") : (otherBitDir + "x64"));
				ret = Utilities.DeleteDirectory(otherBitDir, RetryDelete, RetryDeleteWait);
				string mediaProgramDataDir = PathTemp + "\\" + TextDefine.MediaFolderName + "\\ProgramData\\" + TextDefine.PassageDriveDirPath;
				string programDataDir = PathProgramData + "\\" + TextDefine.PassageDriveDirPath;
				if (Directory.Exists(mediaProgramDataDir))
				{
					if (Directory.Exists(programDataDir))
					{
						ret = Utilities.DeleteDirectory(programDataDir, RetryDelete, RetryDeleteWait);
					}
					// Overwrites the result of the first copy, but CopyDirectoryStatus keeps
					// counting across both calls, so a failure in the first copy still makes this
					// one return 1.
					result = CopyDirectory(mediaProgramDataDir, programDataDir);
				}
				if (result == 0)
				{
					string settingsIniPath = App.ApplicationPath + "\\settings.ini";
					if (File.Exists(settingsIniPath))
					{
						Version modulesVersion = new Version(0, 0, 0, 0);
						StreamReader streamReader = null;
						try
						{
							streamReader = new StreamReader(settingsIniPath);
							string line = "";
							bool inVersionSection = false;
							while (!streamReader.EndOfStream)
							{
								line = streamReader.ReadLine();
								if (line.Length == 0)
								{
									continue;
								}
								// The section header is matched ignoring case, while the Modules
								// key below is matched case-sensitively.
								if (string.Compare(line.Trim(), "[Version]", ignoreCase: true) == 0)
								{
									inVersionSection = true;
								}
								if (!inVersionSection)
								{
									continue;
								}
								string[] keyValue = line.Split('=');
								if (keyValue.Length == 2 && string.Compare(keyValue[0].Trim(), TextDefine.Modules) == 0)
								{
									modulesVersion = Utilities.ConvertToVersion(keyValue[1]);
									break;
								}
							}
						}
						catch (Exception e)
						{
							App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
						}
						if (streamReader != null)
						{
							streamReader.Close();
						}
						AssemblyFileVersionAttribute fileVersionAttribute = (AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute));
						Version fileVersion = Utilities.ConvertToVersion(fileVersionAttribute.Version);
						if (fileVersion.Major == modulesVersion.Major && fileVersion.Minor == modulesVersion.Minor)
						{
							// overwrite true replaces the settings.ini that was just copied from
							// the media.
							File.Copy(settingsIniPath, PathProgramData + "\\" + TextDefine.PassageDriveDirPath + "\\settings.ini", overwrite: true);
						}
					}
					else
					{
						// With no settings.ini next to the application, the deployed file gets
						// this run's workspace and RAM-disk values under [System], and also
						// ModuleUpdateMode 0 when a management folder is enabled.
						try
						{
							settingsIniPath = PathProgramData + "\\" + TextDefine.PassageDriveDirPath + "\\settings.ini";
							Utility.UpdatePrivateProfileString("System", "WorkspaceModeType", App.Params.WorkspaceModeType.ToString(), settingsIniPath);
							Utility.UpdatePrivateProfileString("System", "WorkspaceName", App.Params.WorkspaceName, settingsIniPath);
							Utility.UpdatePrivateProfileString("System", "WorkspaceLocation", App.Params.WorkspaceLocation.ToString(), settingsIniPath);
							Utility.UpdatePrivateProfileString("System", "VolatileType", App.Params.VolatileType.ToString(), settingsIniPath);
							Utility.UpdatePrivateProfileString("System", "RAMDiskSize", App.Params.RAMDiskSize.ToString(), settingsIniPath);
							Utility.UpdatePrivateProfileString("System", "RAMDiskDriveLetter", App.Params.RAMDiskDriveLetter, settingsIniPath);
							if (App.Params.ManagementFolderEnable)
							{
								Utility.UpdatePrivateProfileString("System", "ModuleUpdateMode", "0", settingsIniPath);
							}
						}
						catch (Exception e2)
						{
							App.logger.WriteLog(App.LogLevels.DeepDebug, e2.ToString());
						}
					}
				}
			}
			catch (Exception e3)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e3.ToString());
				result = 10000;
			}
			return result;
		}

		/// <summary>
		/// Registers the startup hooks and makes sure the product and setup keys exist. Each block
		/// runs only while result is 0; the odd codes 1, 3, 5 and 7 mean a block threw, and the
		/// even codes 2, 4, 6 and 8 mean CreateSubKey returned null.
		/// </summary>
		private int DeployRegistry()
		{
			int result = 0;
			RegistryKey registryKey = null;
			IS_Registry = true;
			try
			{
				try
				{
					registryKey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineComponentsInstalledPath, true);
					if (registryKey != null)
					{
						// The paths are quoted so that an install folder containing spaces stays
						// one command. Passing null as the name sets the key's default value.
						registryKey.SetValue("StubPath", "\"" + PathInstallDir + "\\psgdinit.exe\"");
						registryKey.SetValue(null, "Passage Drive");
						registryKey.Close();
						registryKey = null;
					}
					else
					{
						result = 2;
					}
				}
				catch (Exception e)
				{
					App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
					result = 1;
				}
				if (registryKey != null)
				{
					registryKey.Close();
					registryKey = null;
				}
				if (result == 0)
				{
					try
					{
						registryKey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineCurrentVersionRunPath, true);
						if (registryKey != null)
						{
							registryKey.SetValue(TextDefine.PassageDriveTitle, "\"" + PathInstallDir + "\\psgdplate.exe\"");
							registryKey.Close();
							registryKey = null;
						}
						else
						{
							result = 4;
						}
					}
					catch (Exception e2)
					{
						App.logger.WriteLog(App.LogLevels.DeepDebug, e2.ToString());
						result = 3;
					}
					if (registryKey != null)
					{
						registryKey.Close();
						registryKey = null;
					}
				}
				if (result == 0)
				{
					try
					{
						// The product and setup keys are only created and closed here, with no
						// values, so they exist for the steps that follow.
						registryKey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachinePassageDrivePath, true);
						if (registryKey != null)
						{
							registryKey.Close();
							registryKey = null;
						}
						else
						{
							result = 6;
						}
					}
					catch (Exception e3)
					{
						App.logger.WriteLog(App.LogLevels.DeepDebug, e3.ToString());
						result = 5;
					}
					if (registryKey != null)
					{
						registryKey.Close();
						registryKey = null;
					}
				}
				if (result == 0)
				{
					try
					{
						registryKey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachineSetupPath, true);
						if (registryKey != null)
						{
							registryKey.Close();
							registryKey = null;
						}
						else
						{
							result = 8;
						}
					}
					catch (Exception e4)
					{
						App.logger.WriteLog(App.LogLevels.DeepDebug, e4.ToString());
						result = 7;
					}
					if (registryKey != null)
					{
						registryKey.Close();
						registryKey = null;
					}
				}
			}
			catch (Exception e5)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e5.ToString());
				result = 10000;
			}
			return result;
		}

		/// <summary>
		/// Requires psgdsvc.exe in the install folder and returns 1 when it is missing. It installs
		/// the service through the .NET installer helper only when no service of that name exists
		/// yet, then writes the service's Group value. The group write is best effort; an installer
		/// failure arrives as an exception and gives 10000.
		/// </summary>
		private int RegistrationService()
		{
			int result = 0;
			IS_Service = true;
			try
			{
				string psgdsvcPath = PathInstallDir + "\\psgdsvc.exe";
				if (!File.Exists(psgdsvcPath))
				{
					result = 1;
				}
				if (result == 0 && !IsServiceExists(TextDefine.PassageDriveServiceName))
				{
					// An empty /LogFile= is the default; when the system-root temp folder exists,
					// the install log goes there instead.
					string[] parameters = new string[2] { psgdsvcPath, "/LogFile=" };
					string path = Environment.ExpandEnvironmentVariables(TextDefine.EnvironmentSystemRootTempPath);
					try
					{
						if (Directory.Exists(path))
						{
							parameters = new string[2] { psgdsvcPath, "/LogFile=\"" + path + "\\psgdsvc.InstallLog\"" };
						}
					}
					catch (Exception e)
					{
						App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
					}
					ManagedInstallerClass.InstallHelper(parameters);
				}
				if (result == 0)
				{
					try
					{
						// OpenSubKey does not create the key, so if the service key is absent the
						// group value is simply skipped.
						using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineServicePath, true))
						{
							if (registryKey != null)
							{
								registryKey.SetValue(TextDefine.Group, TextDefine.ProfileServiceGroup, RegistryValueKind.String);
							}
						}
					}
					catch (Exception e2)
					{
						App.logger.WriteLog(App.LogLevels.DeepDebug, e2.ToString());
					}
				}
			}
			catch (Exception e3)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e3.ToString());
				result = 10000;
			}
			return result;
		}

		/// <summary>
		/// Sets DisableAutomaticRestartSignOn to 1 in an existing policies key. OpenSubKey does not
		/// create the key, so a missing key returns 1. The int is stored as a DWORD.
		/// </summary>
		private int SetAutoSignon()
		{
			int result = 0;
			RegistryKey registryKey = null;
			IS_AutoSignon = true;
			try
			{
				registryKey = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachinePoliciesSystemPath, writable: true);
				if (registryKey != null)
				{
					registryKey.SetValue("DisableAutomaticRestartSignOn", 1);
				}
				else
				{
					result = 1;
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = 10000;
			}
			registryKey?.Close();
			return result;
		}

		/// <summary>
		/// Writes the uninstall entry: display name, version, size, date, publisher and commands.
		/// Both the uninstall command and the icon point at uninstall.exe, one of the two files an
		/// uninstaller run keeps. Returns 1 if the key could not be created and 10000 on an
		/// exception.
		/// </summary>
		private int SetProgAndFunc()
		{
			int result = 0;
			RegistryKey registryKey = null;
			IS_ProgFunc = true;
			try
			{
				registryKey = Registry.LocalMachine.CreateSubKey(TextDefine.LocalMachinePassageDriveUninstallPath, true);
				if (registryKey != null)
				{
					registryKey.SetValue(TextDefine.DisplayName, App.fullName ?? "");
					registryKey.SetValue(TextDefine.DisplayVersion, TextDefine.ProductVersion);
					registryKey.SetValue(TextDefine.EstimatedSize, 16384);
					// A day format without separators, unlike the slashed date in the setup key.
					registryKey.SetValue(TextDefine.InstallDate, InstallDate.ToString("yyyyMMdd"));
					registryKey.SetValue(TextDefine.NoModify, 1);
					registryKey.SetValue(TextDefine.NoRepair, 1);
					registryKey.SetValue(TextDefine.Publisherkey, TextDefine.Publishervalue);
					registryKey.SetValue(TextDefine.UrlInfoAbout, "https://www.vendor.example/");
					string uninstallerPath = PathInstallDir + "\\uninstall.exe";
					registryKey.SetValue(TextDefine.UninstallString, uninstallerPath);
                    registryKey.SetValue(TextDefine.DisplayIcon, uninstallerPath);  
                }
				else
				{
					result = 1;
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = 10000;
			}
			registryKey?.Close();
			return result;
		}

		/// <summary>
		/// Creates a .lnk named lnkFileName in the expanded shortcut path plus App.shortName,
		/// targeting toolPath. If the folder cannot be created, the shortcut is skipped and 0 is
		/// still returned; 10000 comes only from a COM or save error. Both callers ignore the
		/// result.
		/// </summary>
		private int CreateShortcut(string toolPath, string lnkFileName)
		{
			int result = 0;
			try
			{
				string shortcutDir = Environment.ExpandEnvironmentVariables(TextDefine.ExpandEnvironmentPassageDrivePath + "\\" + App.shortName);
				string shortcutPath = Environment.ExpandEnvironmentVariables(TextDefine.ExpandEnvironmentPassageDrivePath + "\\" + App.shortName + "\\" + lnkFileName);
				if (!Directory.Exists(shortcutDir))
				{
					try
					{
						Directory.CreateDirectory(shortcutDir);
					}
					catch (Exception e)
					{
						App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
					}
				}
				if (Directory.Exists(shortcutDir))
				{
					// Creates the script host shell through COM from its CLSID and casts it to the
					// interop type for CreateShortcut.
					WshShell shell = (WshShell)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
					WshShortcut shortcut = (WshShortcut)shell.CreateShortcut(shortcutPath);
					shortcut.TargetPath = toolPath;
					shortcut.Save();
				}
			}
			catch (Exception e2)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e2.ToString());
				result = 10000;
			}
			return result;
		}

		/// <summary>
		/// Drives the VDisk setup program in the expanded media. Status must return 1 before
		/// anything is done; then unlock must return 0 (otherwise 2) and uninstall must return 0
		/// (otherwise 1). Any other status leaves the disk alone and returns 0.
		/// </summary>
		private int UninstallVDisk()
		{
			int result = 0;
			try
			{
				string vdiskSetupPath = PathTemp + "\\" + TextDefine.MediaFolderName + "\\VDisk\\setup.exe";
				if (Utilities.RunProgram(vdiskSetupPath, "/silent /status") == 1)
				{
					if (Utilities.RunProgram(vdiskSetupPath, "/silent /unlock") == 0)
					{
						if (Utilities.RunProgram(vdiskSetupPath, "/silent /uninstall") != 0)
						{
							result = 1;
						}
					}
					else
					{
						result = 2;
					}
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = 10000;
			}
			return result;
		}

		/// <summary>
		/// Deletes the whole shortcut folder, which also removes the activation shortcut that
		/// pre-install mode puts there; a failed delete is only logged.
		/// </summary>
		private int UndeployUserDataMigrationTool()
		{
			int result = 0;
			try
			{
				string shortcutDir = Environment.ExpandEnvironmentVariables(TextDefine.ExpandEnvironmentPassageDrivePath + "\\" + App.shortName);
				if (Directory.Exists(shortcutDir))
				{
					try
					{
						Directory.Delete(shortcutDir, recursive: true);
					}
					catch (Exception e)
					{
						App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
					}
				}
			}
			catch (Exception e2)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e2.ToString());
				result = 10000;
			}
			return result;
		}

		private int UnsetAutoSignon()
		{
			return 0;
		}

		/// <summary>
		/// Drops the group entry from the service-group List, then uninstalls the service through
		/// the installer helper when both the executable and the service exist. It then deletes the
		/// executable whatever happened before.
		/// </summary>
		private int UnregistrationService()
		{
			int result = 0;
			string psgdsvcPath = PathInstallDir + "\\psgdsvc.exe";
			try
			{
				if (result == 0)
				{
					try
					{
						using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(TextDefine.ServiceGroupPath, writable: true))
						{
							if (registryKey != null)
							{
								// The cast throws if List is not a multi-string, and that is only
								// logged. A missing List ends up stored as an empty multi-string.
								string[] groups = (string[])registryKey.GetValue("List", null);
								List<string> keptGroups = new List<string>();
								if (groups != null)
								{
									foreach (string group in groups)
									{
										// Matches the literal group name ignoring case; every
										// other entry is kept in its original order.
										if (string.Compare(group, "PassageDrive", ignoreCase: true) != 0)
										{
											keptGroups.Add(group);
										}
									}
								}
								groups = keptGroups.ToArray();
								registryKey.SetValue("List", groups, RegistryValueKind.MultiString);
							}
						}
					}
					catch (Exception e)
					{
						App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
					}
				}
				if (File.Exists(psgdsvcPath) && IsServiceExists(TextDefine.PassageDriveServiceName))
				{
					string[] parameters = new string[3] { "/u", psgdsvcPath, "/LogFile=" };
					ManagedInstallerClass.InstallHelper(parameters);
				}
			}
			catch (Exception e2)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e2.ToString());
				result = 10000;
			}
			try
			{
				// Runs even after an exception above, so the executable is removed whether or not
				// the service was unregistered.
				Utilities.DeleteFile(psgdsvcPath, RetryDelete, RetryDeleteWait);
			}
			catch (Exception e3)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e3.ToString());
			}
			return result;
		}

		/// <summary>
		/// Removes the startup hooks and the product key, and tries each of the three parts even if
		/// an earlier one failed. Codes are 1 for the component key, 2 for the Run value and 3 for
		/// the product tree; 3 overwrites any earlier code, while 2 is set only if nothing came
		/// before.
		/// </summary>
		private int UndeployRegistry()
		{
			int result = 0;
			RegistryKey registryKey = null;
			try
			{
				try
				{
					Registry.LocalMachine.DeleteSubKey(TextDefine.LocalMachineComponentsInstalledPath, throwOnMissingSubKey: false);
				}
				catch (Exception e)
				{
					App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
					result = 1;
				}
				try
				{
					registryKey = Registry.LocalMachine.OpenSubKey(TextDefine.LocalMachineCurrentVersionRunPath, writable: true);
					if (registryKey != null)
					{
						// DeleteValue without throwOnMissingValue throws when the value is absent,
						// so a missing Run entry produces 2.
						registryKey.DeleteValue(TextDefine.PassageDriveTitle);
						registryKey.Close();
						registryKey = null;
					}
				}
				catch (Exception e2)
				{
					App.logger.WriteLog(App.LogLevels.DeepDebug, e2.ToString());
					if (result == 0)
					{
						result = 2;
					}
				}
				if (registryKey != null)
				{
					registryKey.Close();
					registryKey = null;
				}
				try
				{
					// Deletes the product key with all its subkeys; the setup key is left in
					// place.
					Registry.LocalMachine.DeleteSubKeyTree(TextDefine.LocalMachinePassageDrivePath, throwOnMissingSubKey: false);
				}
				catch (Exception e3)
				{
					App.logger.WriteLog(App.LogLevels.DeepDebug, e3.ToString());
					result = 3;
				}
			}
			catch (Exception e4)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e4.ToString());
				result = 10000;
			}
			return result;
		}

		/// <summary>
		/// Always deletes the bitness subfolder and the ProgramData folder. With _uninstaller true
		/// it also clears Log, VDisk and every top-level file except Uninstall.exe and psgdcmn.dll
		/// (matched ignoring case), leaving other subfolders. With false it deletes the install
		/// folder entirely.
		/// </summary>
		private int UndeployDirectory(bool _uninstaller)
		{
			int result = 0;
			try
			{
				string installDir = PathInstallDir ?? "";
				Utilities.DeleteDirectory(PathInstallDir + "\\" + BitDir, RetryDelete, RetryDeleteWait);
				if (_uninstaller)
				{
					string logDir = PathInstallDir + "\\Log";
					string vdiskDir = PathInstallDir + "\\VDisk";
					if (Directory.Exists(logDir))
					{
						Utilities.DeleteDirectory(logDir, RetryDelete, RetryDeleteWait);
					}
					if (Directory.Exists(vdiskDir))
					{
						Utilities.DeleteDirectory(vdiskDir, RetryDelete, RetryDeleteWait);
					}
					DirectoryInfo directoryInfo = new DirectoryInfo(installDir);
					// GetFiles throws when the install folder does not exist, which skips the
					// ProgramData deletion and returns 10000.
					FileInfo[] files = directoryInfo.GetFiles();
					foreach (FileInfo fileInfo in files)
					{
						if (string.Compare(fileInfo.Name, "Uninstall.exe", ignoreCase: true) != 0 && string.Compare(fileInfo.Name, "psgdcmn.dll", ignoreCase: true) != 0)
						{
							Utilities.DeleteFile(fileInfo.FullName, RetryDelete, RetryDeleteWait);
						}
					}
				}
				else
				{
					string logDir = PathInstallDir + "\\Log";
					string vdiskDir = PathInstallDir + "\\VDisk";
					if (Directory.Exists(logDir))
					{
						Utilities.DeleteDirectory(logDir, RetryDelete, RetryDeleteWait);
					}
					if (Directory.Exists(vdiskDir))
					{
						Utilities.DeleteDirectory(vdiskDir, RetryDelete, RetryDeleteWait);
					}
					if (Directory.Exists(installDir))
					{
						Utilities.DeleteDirectory(installDir, RetryDelete, RetryDeleteWait);
					}
				}
				string programDataDir = PathProgramData + "\\" + TextDefine.PassageDriveDirPath;
				if (Directory.Exists(programDataDir))
				{
					Utilities.DeleteDirectory(programDataDir, RetryDelete, RetryDeleteWait);
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = 10000;
			}
			return result;
		}

		/// <summary>
		/// Stops the main service and then the filter service, each only if it exists. Each is
		/// polled every 100 ms for up to 600 polls, about a minute, and then AfterSvcStopWait is
		/// slept regardless. Failures are logged and never reported to the caller.
		/// </summary>
		private void StopServices()
		{
			try
			{
				if (IsServiceExists(TextDefine.PassageDriveServiceName))
				{
					try
					{
						int pollCount = 0;
						using (ServiceController serviceController = new ServiceController(TextDefine.PassageDriveServiceName))
						{
							if (serviceController.Status != ServiceControllerStatus.Stopped)
							{
								serviceController.Stop();
								while (serviceController.Status != ServiceControllerStatus.Stopped && pollCount != 600)
								{
									// Refresh is needed because ServiceController caches Status;
									// without it the loop would only end when the poll count runs
									// out.
									serviceController.Refresh();
									Thread.Sleep(100);
									pollCount++;
								}
							}
						}
					}
					catch (Exception e)
					{
						App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
					}
				}
				if (IsServiceExists(TextDefine.PassageDriveServiceFilter))
				{
					try
					{
						int pollCount = 0;
						using (ServiceController serviceController = new ServiceController(TextDefine.PassageDriveServiceFilter))
						{
							if (serviceController.Status != ServiceControllerStatus.Stopped)
							{
								serviceController.Stop();
								while (serviceController.Status != ServiceControllerStatus.Stopped && pollCount != 600)
								{
									serviceController.Refresh();
									Thread.Sleep(100);
									pollCount++;
								}
							}
						}
					}
					catch (Exception e2)
					{
						App.logger.WriteLog(App.LogLevels.DeepDebug, e2.ToString());
					}
				}
				Thread.Sleep(AfterSvcStopWait);
			}
			catch (Exception e3)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e3.ToString());
			}
		}

		/// <summary>
		/// Deletes the uninstall entry by literal path; a missing key does not count as an error.
		/// </summary>
		private int UnsetProgAndFunc()
		{
			int result = 0;
			IS_ProgFunc = true;
			try
			{
				Registry.LocalMachine.DeleteSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PassageDrive", throwOnMissingSubKey: false);
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = 10000;
			}
			return result;
		}

		/// <summary>
		/// Enumerates every installed service and compares names ignoring case; any error is
		/// treated as not installed.
		/// </summary>
		private static bool IsServiceExists(string _service)
		{
			bool result = false;
			try
			{
				ServiceController[] services = ServiceController.GetServices();
				foreach (ServiceController serviceController in services)
				{
					if (string.Compare(serviceController.ServiceName, _service, ignoreCase: true) == 0)
					{
						result = true;
						break;
					}
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Install passes false to start with no parts marked, and DeletePreviousInstallationInfo
		/// passes true to undo everything.
		/// </summary>
		private void SetAllInstallStatus(bool _status)
		{
			IS_PDImage = _status;
			IS_Temporary = _status;
			IS_Directory = _status;
			IS_Registry = _status;
			IS_Service = _status;
			IS_AutoSignon = _status;
			IS_ProgFunc = _status;
		}

		/// <summary>
		/// Used before a standalone uninstall: the media image and temporary folder are assumed
		/// gone, because a successful install deletes PathTemp, and every other part is assumed
		/// present.
		/// </summary>
		private void SetUninstallStatus()
		{
			IS_PDImage = false;
			IS_Temporary = false;
			IS_Directory = true;
			IS_Registry = true;
			IS_Service = true;
			IS_AutoSignon = true;
			IS_ProgFunc = true;
		}

		/// <summary>
		/// If the attribute is missing, reading .Version throws and the TextDefine fallback is
		/// used.
		/// </summary>
		private void GetModuleVersionNum()
		{
			try
			{
				AssemblyFileVersionAttribute fileVersionAttribute = (AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute));
				ModuleVersion = fileVersionAttribute.Version;
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				ModuleVersion = TextDefine.ModuleVersion;
			}
		}

		/// <summary>
		/// Encodes the text as Shift_JIS, hashes it with MD5 and returns the 16 bytes as 32
		/// lowercase hex digits. Any error, including a null argument, gives an empty string.
		/// </summary>
		public static string GetMD5String(string _data)
		{
			string result = "";
			try
			{
				MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
				StringBuilder sb = new StringBuilder();
				byte[] bytes = Encoding.GetEncoding("SHIFT_JIS").GetBytes(_data);
				byte[] hash = md5.ComputeHash(bytes);
				for (int i = 0; i < hash.Length; i++)
				{
					sb.Append(hash[i].ToString("x2"));
				}
				result = sb.ToString();
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = "";
			}
			return result;
		}

		/// <summary>
		/// Returns 1 when CopyDirectoryStatus is nonzero after the copy, otherwise 0. The counter
		/// is static and only ever increased, so an error from any earlier copy in the process also
		/// gives 1.
		/// </summary>
		public static int CopyDirectory(string _src, string _dest)
		{
			int result = 0;
			_CopyDirectory(_src, _dest);
			if (CopyDirectoryStatus != 0)
			{
				result = 1;
			}
			return result;
		}

		/// <summary>
		/// Recursive worker: it creates the destination, copies each file with overwrite, then
		/// recurses into each subfolder through CopyDirectory. Its own return value is always 0,
		/// because errors are only counted. For example, one failed file in a subfolder adds 1, and
		/// the outer CopyDirectory then returns 1.
		/// </summary>
		public static int _CopyDirectory(string _src, string _dest)
		{
			int result = 0;
			try
			{
				try
				{
					Directory.CreateDirectory(_dest);
				}
				catch (Exception e)
				{
					App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
					CopyDirectoryStatus += 256u;
				}
				string[] files = Directory.GetFiles(_src);
				foreach (string file in files)
				{
					try
					{
						File.Copy(file, Path.Combine(_dest, Path.GetFileName(file)), overwrite: true);
					}
					catch (Exception e2)
					{
						App.logger.WriteLog(App.LogLevels.DeepDebug, e2.ToString());
						CopyDirectoryStatus++;
					}
				}
				string[] directories = Directory.GetDirectories(_src);
				foreach (string directory in directories)
				{
					CopyDirectory(directory, Path.Combine(_dest, Path.GetFileName(directory)));
				}
			}
			catch (Exception e3)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e3.ToString());
				CopyDirectoryStatus += 65536u;
			}
			return result;
		}

		/// <summary>
		/// Runs the uninstall mode of fwpfsetup.exe from the given folder and returns its exit
		/// code, or 2 if the program is not there.
		/// </summary>
		private int UninstallFWPF(string _pathUninstall)
		{
			int result = 0;
			string fwpfSetupPath = _pathUninstall + "\\fwpfsetup.exe";
			try
			{
				if (File.Exists(fwpfSetupPath))
				{
					result = Utilities.RunProgram(fwpfSetupPath, "/uninstall /id:PassageDrive /trace");
				}
				else
				{
					result = 2;
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = 10000;
			}
			return result;
		}

		/// <summary>
		/// Resolves RAMDiskDriveLetter for silent installs. It lists the auto row and D: to Z:,
		/// keeping each letter with no mounted drive plus the requested letter even if mounted. It
		/// picks the last entry when the location is the local disk or the request is "*".
		/// </summary>
		private int ConfirmParameterDriveLetter()
		{
			int result = 0;
			try
			{
				ObservableCollection<ODRAMDrvLetterItemData> selectableLetters = new ObservableCollection<ODRAMDrvLetterItemData>();
				string[] logicalDrives = Directory.GetLogicalDrives();
				for (int i = 0; i < logicalDrives.Length; i++)
				{
					// Drive roots come back with a trailing backslash, which is cut so they
					// compare equal to the "D:" style values below.
					logicalDrives[i] = logicalDrives[i].TrimEnd('\\');
				}
				// Row 0's value "*" never matches a drive root, so it is always selectable, and it
				// is what Last() returns when D: to Z: are all in use.
				string[,] letters = new string[24, 2]
				{
					{ "自動選択", "*" },
					{ "D:", "D:" },
					{ "E:", "E:" },
					{ "F:", "F:" },
					{ "G:", "G:" },
					{ "H:", "H:" },
					{ "I:", "I:" },
					{ "J:", "J:" },
					{ "K:", "K:" },
					{ "L:", "L:" },
					{ "M:", "M:" },
					{ "N:", "N:" },
					{ "O:", "O:" },
					{ "P:", "P:" },
					{ "Q:", "Q:" },
					{ "R:", "R:" },
					{ "S:", "S:" },
					{ "T:", "T:" },
					{ "U:", "U:" },
					{ "V:", "V:" },
					{ "W:", "W:" },
					{ "X:", "X:" },
					{ "Y:", "Y:" },
					{ "Z:", "Z:" }
				};
				for (int j = 0; j < letters.GetLength(0); j++)
				{
					ODRAMDrvLetterItemData item = new ODRAMDrvLetterItemData(letters[j, 0], letters[j, 1]);
					string usedDrive = logicalDrives.FirstOrDefault((string a) => string.Compare(a, letters[j, 1], ignoreCase: true) == 0);
					// A letter already in use stays selectable only when it equals the requested
					// letter exactly, compared case-sensitively.
					if (usedDrive == null || usedDrive == App.Params.RAMDiskDriveLetter)
					{
						selectableLetters.Add(item);
					}
				}
				// Last() takes the highest free letter: with Y: and Z: mounted and "*" requested,
				// X: is chosen. A request for a specific letter is kept as given, even if that
				// drive exists.
				App.Params.RAMDiskDriveLetter = ((App.Params.WorkspaceLocation == App.DeployType_LocalHDD) ? selectableLetters.Last().Value : ((!(App.Params.RAMDiskDriveLetter == "*")) ? App.Params.RAMDiskDriveLetter : selectableLetters.Last().Value));
				// Reached only with a null request outside the local-disk case, and it returns
				// 100.
				if (App.Params.RAMDiskDriveLetter == null)
				{
					result = 100;
				}
			}
			catch (Exception e)
			{
				App.logger.WriteLog(App.LogLevels.DeepDebug, e.ToString());
				result = 10000;
			}
			return result;
		}
	}
}
