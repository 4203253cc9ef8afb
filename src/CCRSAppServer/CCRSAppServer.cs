using System.ServiceProcess;
using System.Threading;
using CCRSAppSvr;

namespace CCRSAppServer
{
	/// <summary>
	/// The service that ProjectInstaller installs as "CCRSAppServer". OnStart runs the
	/// application server's blocking supervisor loop on its own thread; OnStop asks it to shut
	/// down and waits for it to end.
	/// </summary>
	public class CCRSAppServer : ServiceBase
	{
		private CCRSAppSvrConsole _console = new CCRSAppSvrConsole();
		private Thread _thread;

		public CCRSAppServer()
		{
			this.ServiceName = "CCRSAppServer";
		}

		static void Main()
		{
			ServiceBase.Run(new CCRSAppServer());
		}

		protected override void OnStart(string[] args)
		{
			_thread = new Thread(new ThreadStart(_console.Start));
			_thread.Start();
		}

		protected override void OnStop()
		{
			_console.Stop();
			_thread.Join();
		}
	}
}
