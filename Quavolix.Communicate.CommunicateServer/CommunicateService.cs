using System;
using System.ServiceProcess;
using System.Threading;
using Quavolix.Communicate.Component.Server;
using Quavolix.Communicate.Component.Log;
namespace Quavolix.Communicate.CommunicateServer
{
	public partial class CommunicateService : ServiceBase
	{
		public CommunicateService()
		{
			InitializeComponent();
		}

		protected override void OnStart(string[] args)
		{
			// Failures are logged, then rethrown, so the service controller sees that the start failed.
			try {
				Component.Server.CommunicateServer.Instance.Start();
			} catch (Exception ex) {
				ExceptionLogger.Write(ex.ToString());
				// The loggers save every 3 seconds; the pause lets the reason reach the log file
				// before the process ends.
				Thread.Sleep(5000);
				throw;
			}
		}

		/// <summary>
		/// Lets a caller run the startup logic outside the service controller.
		/// </summary>
		public void Start()
		{
			this.OnStart(null);
		}

		protected override void OnStop()
		{
			try {
				Component.Server.CommunicateServer.Instance.Stop();
				// The five-second pause gives the server time to finish shutting down before the
				// service reports stopped.
				Thread.Sleep(5000);
			} catch (Exception ex) {
				ExceptionLogger.Write(ex.ToString());
			}
		}
	}
}
