/*
 * Entry point that hands one CommunicateService to the Windows service controller.
 */
using System.ServiceProcess;
namespace Quavolix.Communicate.CommunicateServer
{
	static class Program
	{
		static void Main()
		{
			ServiceBase[] ServicesToRun = new ServiceBase[] { new CommunicateService() };
			// Blocks while the service controller runs the service.
			ServiceBase.Run(ServicesToRun);
		}
	}
}
