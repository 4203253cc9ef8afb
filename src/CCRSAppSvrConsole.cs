/*
 * Main registers a Ctrl-C handler and two user-signal handlers, then Start runs a loop that wakes
 * every second to act on requests other threads leave in static flags. Each pass first forwards
 * any pending call-center connection shutdown to the current Controller. It then stops everything
 * and exits if shutDownApp is set, and otherwise creates a fresh Controller when RestartController
 * is set. Exceptions other than a thread abort are logged and the loop carries on.
 */
using System;
using System.Threading;
using CCRSAppSvr.Common;

namespace CCRSAppSvr
{
	class CCRSAppSvrConsole
	{
		public const string cControllerThreadName = "CCRS_CTRL";

		public static Controller ctrl = null;
		public static object _restartControllerLock = new Object();
		/// <summary>
		/// Starts true so the first loop pass creates a Controller. The loop reads this field
		/// directly because it already holds the lock.
		/// </summary>
		public static bool _restartController = true;
		public static bool RestartController
		{
			get
			{
				bool value;
				lock(_restartControllerLock)
				{
					value = _restartController;
				}
				return value;
			}
			set
			{
				lock(_restartControllerLock)
				{
					_restartController = value;
				}
			}
		}

		public static bool shutDownApp = false;

		private static byte[] _ccPwd = new Byte[1];
		public static object _ccPwdLock = new Object();
		public static byte[] CCPwd
		{
			get
			{
				byte[] value;
				lock(_ccPwdLock)
				{
					// Callers get a copy, so changing the returned array cannot alter the stored
					// password.
					value = (byte[]) _ccPwd.Clone();
				}
				return value;
			}
			set
			{
				lock(_ccPwdLock)
				{
					_ccPwd = value;
				}
			}
		}

		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(CCRSAppSvrConsole));

		[STAThread]
		static void Main(string[] args)
		{
			CCRSAppSvrConsole console = new CCRSAppSvrConsole();
			Common.Signal.AddCtrlCHandler(new Common.Signal.SignalEventHandler(CtrlCHandler));
			Common.Signal.AddUsr1SigHandler(new Common.Signal.SignalEventHandler(Usr1SigHandler));
			Common.Signal.AddUsr2SigHandler(new Common.Signal.SignalEventHandler(Usr2SigHandler));
			console.Start();	// Doesn't return until we exit!
			
			log.Info("###########################################################");
			log.Info("                  Main exiting");
			log.Info("###########################################################");
		}
			
		private static object _shutdownCCConnLock = new Object();
		private static bool   _shutdownCCConn       = false;
		private static bool   notifyCCOfShutdown    = true;
		public static void ShutdownCCConn(DateTime dt, bool notifyCC)
		{
			log.Debug("[20041202114010] Got CC Conn Shutdown " + dt.ToString("s"));

			lock(_shutdownCCConnLock)
			{
				_shutdownCCConn = true;
				// ANDing lets any request that asks not to notify win over others received before
				// the loop handles them: calls with true then false leave false.
				notifyCCOfShutdown &= notifyCC;
			}
		}

		public void Stop()
		{
			shutDownApp = true;
		}

		public void Start()
		{
			RestartController = true;
			GlobalData.appSvrConnInfo = new GlobalData.ConnectionInfo();

			log.Init();
			log.Info("[20041202113930] Starting CCRSAppSvrConsole V" + GlobalData.appSvrConnInfo.appSvrVersion.ToString());
			log.Info("[20051007111500] Baseline " + GlobalData.appSvrConnInfo.appSvrBaseline);
			new PGDBCleanupProcessor().start();
			
			try
			{
				while(true)
				{	
					try
					{
						lock(_shutdownCCConnLock)
						{
							if(_shutdownCCConn)
							{
								log.Debug("[20060104131700] CCRSAppSvr got CC connection shutdown");
								if(ctrl != null)
								{
									ctrl.ShutdownCCConn(DateTime.Now, notifyCCOfShutdown);
								}
								// Reset so the next batch of requests starts again from notifying
								// the call center.
								notifyCCOfShutdown = true;
								_shutdownCCConn    = false;
							}
						}

						if(shutDownApp)
						{
							log.Debug("[20041202114011] CCRSAppSvr Got shutdown");
							if(ctrl != null)
							{
								DateTime dtNow = DateTime.Now;
								ctrl.Stop();
								ctrl.ShutdownAllThreads(dtNow);
							}
							break;
						}

						lock(_restartControllerLock)
						{	
							if(_restartController && !shutDownApp)
							{
								log.Info("[20041202114012] ------------- Starting CCRSAppSvr Controller thread (" + GlobalData.getpid().ToString() + ")-------------");

								if(ctrl != null)
								{
									// Any existing Controller is stopped before its replacement
									// starts.
									ctrl.Stop();
									ctrl = null;
								}
								ctrl = new Controller();
								ctrl.Start();
								_restartController = false;
							}
						}

						Thread.Sleep(1000);
					}
					catch(Exception ex)
					{
						if(ex is ThreadAbortException)
						{
							log.Warn("[20041202114013] CCRSAppSvr main thread caught Thread.Abort message", ex);
							throw;
						}
						log.Error("[20041202113646] CCRSAppSvr main thread caught unhandled exception", ex);
						continue;
					}
				}
			}
			finally
			{
				log.Info("[20041202113931] CCRSAppSvr main thread exiting.");
			}
		}

		private static void CtrlCHandler()
		{
			shutDownApp = true;
			return;
		}	

	
		private static void Usr1SigHandler()
		{
			if(ctrl != null)
			{
				ctrl.LogStatus();
			}
			return;
		}


		private static void Usr2SigHandler()
		{
			CCRSLogManager.ToggleDebugLogLevel();
			return;
		}
	}
}
