/*
 * Registers a custom assembly resolver for the application domain, then runs the PsgdSvc Windows
 * service until it stops.
 */
using System;
using System.ServiceProcess;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    static class Program
    {
        static void Main()
        {

            AppDomain.CurrentDomain.AssemblyResolve +=
                new System.ResolveEventHandler(FWPFUtil.AssemblyResolve);

            ServiceBase.Run(new PsgdSvc());

        }
    }
}
