/*
 * Registers the Windows service "PsgdSvc" for the .NET installer framework. RunInstaller(true)
 * lets installer tools find this class, and its constructor adds a process installer that runs as
 * LocalSystem and a service installer that starts automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// サービス "PsgdSvc" の登録(インストーラーが ManagedInstallerClass.InstallHelper(psgdsvc.exe) で使う)
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = "PsgdSvc";
            // The display name is built from Env.ProductShortName, while the service name stays
            // fixed.
            serviceInstaller.DisplayName = Env.ProductShortName + " Service";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            Installers.AddRange(new Installer[] { serviceProcessInstaller, serviceInstaller });
        }
    }
}
