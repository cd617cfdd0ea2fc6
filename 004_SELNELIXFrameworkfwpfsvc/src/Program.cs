/*
 * Entry point: runs FWPFService under the Windows service control manager.
 */
using System.ServiceProcess;

namespace SELNELIXFramework.fwpfsvc
{
	static class Program
	{
		/// <summary>
		/// サービスのエントリポイント
		/// </summary>
		static void Main()
		{
			ServiceBase.Run(new FWPFService());
		}
	}
}
