/*
 * Checks the program in its two hosted forms. First, as a ServiceBase whose protected OnStart and
 * OnStop are called by reflection against a TestCallCenter. Second, as a separate mono process
 * started in a temporary directory. The process test sends Unix signals with the kill command and,
 * after each one, polls CCRSAppServer.log in the working directory with WaitFor for the line the
 * server writes in response.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using CCRSAppSvr;
using Xunit;

namespace CCRSAppSvr.Tests
{
	/// <summary>
	/// The program as a process (signals, the cleanup at start) and as the CCRSAppServer service.
	/// </summary>
	[Collection("Server")]
	public class ServiceTests
	{
		[Fact]
		public void ServiceRegistersAndNotifiesTheCallCenterWhenStopped()
		{
			using (TestCallCenter cc = new TestCallCenter(false))
			{
				ServiceBase service = new CCRSAppServer.CCRSAppServer();
				// OnStart and OnStop are protected on ServiceBase, so they are reached by
				// reflection, and OnStart gets an empty argument array.
				typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
				cc.Register(TestCallCenter.cRegistered);
				Assert.NotNull(TestCallCenter.Connect(2223));
				typeof(ServiceBase).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
				// Stopping the service must send the call center a message that contains a
				// Shutdown element.
				Assert.Contains("<Shutdown>", cc.Receive());
			}
		}

		[Fact]
		public void ProgramCleansUpAtStartAndAnswersSignals()
		{
			// The log is written in the working directory, so each run gets its own directory
			// named after the test process id.
			string dir = Path.Combine(Path.GetTempPath(), "ccrs-signals-" + Process.GetCurrentProcess().Id);
			Directory.CreateDirectory(dir);
			string log = Path.Combine(dir, "CCRSAppServer.log");
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Exe() + "\"");
			start.WorkingDirectory = dir;
			start.UseShellExecute = false;
			using (Process server = Process.Start(start))
			{
				try
				{
					Assert.True(WaitFor(log, "[20090225183000] The oldest data after the cleanup is"));
					Assert.True(WaitFor(log, "HTTP Server Listening"));
					Kill("USR1", server);
					Assert.True(WaitFor(log, "[200512230000] HTTPServer Status"));

					// the configured level is INFO: an accepted connection is logged at DEBUG only after SIGUSR2
					Kill("USR2", server);
					Assert.True(WaitFor(log, "SIGUSR2 handler exited"));
					TestCallCenter.Connect(8088).Close();
					Assert.True(WaitFor(log, "DEBUG [CCRSAppSvr.HTTPServer] [20041202114053]"));

					Kill("INT", server);
					// SIGINT must end the process within 60 seconds, and the log must then show
					// Main exiting.
					Assert.True(server.WaitForExit(60000));
					Assert.True(WaitFor(log, "Main exiting"));
				}
				finally
				{
					// The server is killed if it is still running, so a failed assertion does not
					// leave a process behind before the directory is deleted.
					if (!server.HasExited)
						server.Kill();
					Directory.Delete(dir, true);
				}
			}
		}

		private static string Exe()
		{
			// Walks up from the test output directory through its parents until a Debug build of
			// the server is found.
			for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
			{
				string exe = Path.Combine(d.FullName, "src/bin/Debug/CCRSAppSvr.exe");
				if (File.Exists(exe))
					return exe;
			}
			throw new FileNotFoundException("src/bin/Debug/CCRSAppSvr.exe");
		}

		private static void Kill(string signal, Process process)
		{
			// Waiting for kill to exit means the signal has been sent before the log is polled.
			Process.Start("kill", "-" + signal + " " + process.Id).WaitForExit();
		}

		private static bool WaitFor(string log, string text)
		{
			// There are up to 300 checks 100 ms apart, about 30 seconds in all. The sleep sits in
			// the increment, so the first check is immediate.
			for (int i = 0; i < 300; i++, Thread.Sleep(100))
			{
				if (File.Exists(log))
				{
					// FileShare.ReadWrite lets the file be opened while the running server still
					// holds it for writing.
					using (StreamReader r = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
						if (r.ReadToEnd().Contains(text))
							return true;
				}
			}
			return false;
		}
	}
}
