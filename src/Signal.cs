/*
 * Routes process signals to managed callbacks: each public Add method first runs InitSignals, then
 * adds the caller's delegate to a static event. On its first successful pass, InitSignals
 * registers one shared native callback through libc signal for SIGINT, SIGUSR1 and SIGUSR2. If
 * that throws, it switches the shared platform flag to Win32 and installs a console control
 * handler instead. SigHandler reads the same flag to decode the incoming number and raise the
 * matching event.
 */
using System;
using System.Runtime.InteropServices;

namespace CCRSAppSvr.Common
{
	public class Signal
	{
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(Signal));
		private enum Platform { Linux, Win32 };
		/// <summary>
		/// Starts as Linux and becomes Win32 only when the libc registration throws; SigHandler
		/// relies on it to interpret signum.
		/// </summary>
		private static Platform _platform = Platform.Linux;
		// Linux signal numbers
		private enum SignumLinux { SIGINT = 2, SIGUSR1 = 10, SIGUSR2 = 12 };
		// Win32 signal numbers
		private enum SignumWin32 { SIGINT = 0 };
		// Returns whether the signal was handled, as the Win32 console handler must
		private delegate bool MySignalEventHandler(int signum);
		[DllImport("libc", EntryPoint="signal")]
		private static extern MySignalEventHandler signal(int signum, MySignalEventHandler handler);
		[DllImport("kernel32.dll", EntryPoint="SetConsoleCtrlHandler")]
		private static extern bool SetConsoleCtrlHandler(MySignalEventHandler handler, bool add);

		public delegate void SignalEventHandler();
		private static event SignalEventHandler CtrlC;
		private static event SignalEventHandler Usr1Sig;
		private static event SignalEventHandler Usr2Sig;
		/// <summary>
		/// Held in a static field so the delegate passed to native code stays reachable and is not
		/// garbage-collected while the OS may still call it.
		/// </summary>
		private static MySignalEventHandler _handler = new MySignalEventHandler(SigHandler);
		/// <summary>
		/// Stays false when registration throws, so the next Add call retries it.
		/// </summary>
		private static bool _signalsInited = false;


		public static void AddCtrlCHandler(SignalEventHandler handler)
		{
			InitSignals();
			CtrlC += handler;
		}

		public static void AddUsr1SigHandler(SignalEventHandler handler)
		{
			InitSignals();
			Usr1Sig += handler;
		}
		
		public static void AddUsr2SigHandler(SignalEventHandler handler)
		{
			InitSignals();
			Usr2Sig += handler;
		}
		
		private static void InitSignals()
		{
				if (!_signalsInited)
				{
					if (_platform == Platform.Linux)
					{
						try
						{
							// An ArgumentException skips the remaining signal calls but still
							// marks setup as done.
							try
							{
								signal((int)SignumLinux.SIGINT, _handler);
								signal((int)SignumLinux.SIGUSR1, _handler);
								signal((int)SignumLinux.SIGUSR2, _handler);
							}
							catch (ArgumentException)
							{
								// Invalid signal number.
							}
	
							_signalsInited = true;
						}
						catch (Exception)
						{
							// Any other exception is treated as a Windows host, and the Win32
							// block below runs in this same call.
							_platform = Platform.Win32;
						}
					}

					if (_platform == Platform.Win32)
					{
						try
						{
							SetConsoleCtrlHandler(_handler, true);
							_signalsInited = true;
						}
						catch (Exception)
						{
						   _platform = Platform.Win32;
						}
					}
				}
		}
		
		private static bool SigHandler(int signum)
		{
			if (_platform == Platform.Linux)
			{
				SignumLinux linuxSignum = (SignumLinux)signum;
				switch (linuxSignum)
				{
				case SignumLinux.SIGINT:
					log.Info("[200601041533] Signal: SIGINT recieved - calling handler ...");
					if (CtrlC != null)
						CtrlC();
					log.Info("[200601041534] Signal: SIGINT handler exited");
					break;
				case SignumLinux.SIGUSR1:
					log.Info("[200601041535] Signal: SIGUSR1 recieved - calling handler ...");
					if (Usr1Sig != null)
						Usr1Sig();
					log.Info("[200601041536] Signal: SIGUSR1 handler exited");
					break;
				case SignumLinux.SIGUSR2:
					log.Info("[200601041537] Signal: SIGUSR2 recieved - calling handler ...");
					if (Usr2Sig != null)
						Usr2Sig();
					log.Info("[200601041538] Signal: SIGUSR2 handler exited");
					break;
				}
			}

			if (_platform == Platform.Win32)
			{
				// Only 0, the Ctrl+C console event, returns true; other console events return
				// false and are left to other handlers.
				SignumWin32 win32Signum = (SignumWin32)signum;
				switch (win32Signum)
				{
				case SignumWin32.SIGINT:
					if (CtrlC != null)
						CtrlC();
					return true;
				}
			}
			// Linux signals also end here; the return value matters only to the Win32 console
			// handler.
			return false;
		}
	}
}
