/*
 * Drives the server end to end by acting as its call center. TestCallCenter listens on loopback
 * port 2222, starts the server's console on its own thread, and answers each Startup the server
 * sends with a chosen registration. The tests then open the server's ports 2223, 2224 and 2225 and
 * send BCMReq messages on 2223. They check the replies, the password state held by GlobalData, and
 * whether the server sends Shutdown and registers again. The listener is started before the server
 * thread, and Dispose stops both so the next test in the Server collection starts from scratch.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CCRSAppSvr;
using Xunit;

namespace CCRSAppSvr.Tests
{
	/// <summary>
	/// The call center's side of 127.0.0.1:2222 for the tests, and the server run as Main runs it.
	/// </summary>
	internal class TestCallCenter : IDisposable
	{
		/// <summary>
		/// A successful registration. Its PW element carries the encrypted "secret" as decimal byte
		/// values, each followed by a comma. The tests check passwords against
		/// FTEncrypt.Encrypt("secret"), so this string and those checks must use the same plain
		/// text.
		/// </summary>
		public static readonly string cRegistered = "<Registered><Success>1</Success></Registered><BootTime>1797150000</BootTime>"
			+ "<PW>" + string.Join(",", Array.ConvertAll(FTEncrypt.Encrypt("secret"), b => b.ToString())) + ",</PW><SchemaVersion><Major>2</Major><Minor>2</Minor><Build>0</Build><Revision>0</Revision>"
			+ "</SchemaVersion><Platform>Linux</Platform><PlatformVersion>1.0</PlatformVersion>";
		/// <summary>
		/// Bound to loopback only, and started in the constructor before the server thread, so the
		/// server's first connection does not find the port closed.
		/// </summary>
		private TcpListener m_listener = new TcpListener(IPAddress.Loopback, 2222);
		private CCRSAppSvrConsole m_console = new CCRSAppSvrConsole();
		/// <summary>
		/// Stays null when the test starts the server itself; Stop checks for that before joining.
		/// </summary>
		private Thread m_main;

		public TestCallCenter() : this(true)
		{
		}

		/// <summary>Without startServer the test starts the server its own way.</summary>
		public TestCallCenter(bool startServer)
		{
			// The listener must listen before the console starts, because the server connects to
			// port 2222 as soon as it runs.
			m_listener.Start();
			if (!startServer)
				return;
			// Start runs on its own thread so the test thread stays free to accept and answer the
			// server's connections; Stop later joins this thread.
			m_main = new Thread(new ThreadStart(m_console.Start));
			m_main.Start();
		}

		/// <summary>
		/// Appends ASCII chunks of up to 256 bytes until the text holds end or the peer closes
		/// (Read returns 0). A read past the receive timeout throws. Bytes after the marker in the
		/// last chunk are kept in the result.
		/// </summary>
		public static string ReadUntil(NetworkStream net, string end)
		{
			StringBuilder text = new StringBuilder();
			byte[] buf = new byte[256];
			int n;
			while (text.ToString().IndexOf(end) < 0 && (n = net.Read(buf, 0, buf.Length)) > 0)
				text.Append(Encoding.ASCII.GetString(buf, 0, n));
			return text.ToString();
		}

		/// <summary>The server's next connection, within 60 s; reads time out after 10 s.</summary>
		private TcpClient Accept()
		{
			// Polls Pending every 100 ms, up to 600 times (60 s). If nothing has arrived by then,
			// AcceptTcpClient blocks with no limit.
			for (int i = 0; i < 600 && !m_listener.Pending(); i++)
				Thread.Sleep(100);
			TcpClient client = m_listener.AcceptTcpClient();
			// With a 10 s receive timeout, a silent server fails the test's read instead of
			// hanging it.
			client.ReceiveTimeout = 10000;
			return client;
		}

		/// <summary>The next message of the server to the call center, up to the server's close.</summary>
		public string Receive()
		{
			// ReadToEnd returns only when the server closes its side, so each call consumes one
			// whole connection.
			using (TcpClient client = Accept())
				return new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEnd();
		}

		/// <summary>Answers the next Startup with these elements and closes, as the call center does; the server closes too.</summary>
		public string Register(string registration)
		{
			using (TcpClient client = Accept())
			{
				NetworkStream net = client.GetStream();
				// The answer must go back on the same connection, so the request is read up to its
				// closing tag before replying.
				string startup = ReadUntil(net, "</CCAppSvrReq>");
				// Copies a fixed 38 characters after <Id> so the answer echoes the request's id.
				string id = startup.Substring(startup.IndexOf("<Id>") + 4, 38);
				Send(net, "<BCMResp><Id>" + id + "</Id><Time>1797158630</Time><Startup>" + registration + "</Startup></BCMResp>");
				// Shutting down only the send side tells the server the answer is complete, while
				// this side can still see the server close.
				client.Client.Shutdown(SocketShutdown.Send);
				// A read of 0 bytes proves the server closed the connection; if it stays silent,
				// the 10 s timeout throws instead.
				Assert.Equal(0, net.Read(new byte[1], 0, 1));
				return startup;
			}
		}

		/// <summary>
		/// Writes the text as ASCII with no length prefix or terminator, so the message's own
		/// closing tag is what marks its end.
		/// </summary>
		public static void Send(NetworkStream net, string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			net.Write(bytes, 0, bytes.Length);
		}

		/// <summary>Connects to a port of the server, waiting for it to open.</summary>
		public static TcpClient Connect(int port)
		{
			// Tries up to 100 times, 100 ms apart (about 10 s), because the ports open some time
			// after registration. Returns null if no attempt succeeds.
			for (int i = 0; i < 100; i++)
			{
				try
				{
					TcpClient client = new TcpClient("127.0.0.1", port);
					client.ReceiveTimeout = 10000;
					return client;
				}
				catch (SocketException) { Thread.Sleep(100); }
			}
			return null;
		}

		public void Stop()
		{
			m_console.Stop();
			// The join is capped at 30 s, so a console that does not end still lets the test go
			// on.
			if (m_main != null)
				m_main.Join(30000);
		}

		public void Dispose()
		{
			Stop();
			// shutDownApp is static, so it is reset here to keep it from carrying over to the next
			// test's console.
			CCRSAppSvrConsole.shutDownApp = false;
			// Stopped after Stop, so the listener still accepts the server's last connections,
			// such as its Shutdown notice.
			m_listener.Stop();
		}
	}

	/// <summary>
	/// Registration, the control port and the restarts, through the server's own classes.
	/// </summary>
	[Collection("Server")]
	public class CallCenterTests
	{
		[Fact]
		public void RefusedRegistrationIsReportedAndRetried()
		{
			using (TestCallCenter cc = new TestCallCenter())
			{
				cc.Register("<Registered><Success>0</Success><FailureReason>CCRSDisabled</FailureReason></Registered>");
				// Gives the server time to record the refusal before GlobalData is read.
				Thread.Sleep(500);
				Assert.Equal("CCRSDisabled", GlobalData.VerifyCCStatus(FTEncrypt.Encrypt("secret")));
				// The server sends a fresh Startup after the refusal. Answering it with
				// cRegistered leaves the server registered when Dispose stops it.
				Assert.Contains("<Startup>", cc.Register(TestCallCenter.cRegistered));
			}
		}

		[Fact]
		public void ControlPortChangesThePasswordAnswersIPConflictAndRestarts()
		{
			using (TestCallCenter cc = new TestCallCenter())
			{
				cc.Register(TestCallCenter.cRegistered);
				using (TcpClient rt = TestCallCenter.Connect(2224))
				using (TcpClient ctrl = TestCallCenter.Connect(2223))
				using (TcpClient hst = TestCallCenter.Connect(2225))
				{
					NetworkStream net = ctrl.GetStream();
					// Two malformed requests: the first has no Time, the second a non-numeric one.
					// The reply read next must carry Id 7, so the server must answer neither of
					// them.
					TestCallCenter.Send(net, "<BCMReq><Id>bad</Id><PWChanged>1,</PWChanged></BCMReq>");
					// Lets each malformed request be handled on its own before the next one
					// arrives.
					Thread.Sleep(500);
					TestCallCenter.Send(net, "<BCMReq><Id>bad</Id><Time>now</Time><PWChanged>1,</PWChanged></BCMReq>");
					Thread.Sleep(500);
					TestCallCenter.Send(net, "<BCMReq><Id>7</Id><Time>1797158630</Time><IPConflict>1</IPConflict></BCMReq>");
					string reply = TestCallCenter.ReadUntil(net, "</CCAppSvrResp>");
					Assert.Contains("<Id>7</Id>", reply);
					// An IPConflict request is answered with IPConflictAllow 0, under the same id.
					Assert.Contains("<IPConflictAllow>0</IPConflictAllow>", reply);

					// The new password goes in the same comma-terminated decimal form as
					// cRegistered's PW.
					byte[] newPwd = FTEncrypt.Encrypt("new");
					TestCallCenter.Send(net, "<BCMReq><Id>8</Id><Time>1797158630</Time><PWChanged>"
						+ string.Join(",", Array.ConvertAll(newPwd, b => b.ToString())) + ",</PWChanged></BCMReq>");
					Thread.Sleep(500);
					// Null means the new bytes pass the check; the old password now gives
					// InvalidPassword.
					Assert.Null(GlobalData.VerifyCCStatus(newPwd));
					Assert.Equal("InvalidPassword", GlobalData.VerifyCCStatus(FTEncrypt.Encrypt("secret")));

					// A Shutdown on the control port makes the server stop its workers and
					// register again, which the next Register sees as a new Startup.
					TestCallCenter.Send(net, "<BCMReq><Id>9</Id><Time>1797158630</Time><Shutdown>1797158630</Shutdown></BCMReq>");
					Assert.Contains("<Startup>", cc.Register(TestCallCenter.cRegistered));
					// the stopped workers closed the call center's connections
					foreach (TcpClient closed in new TcpClient[] { rt, ctrl, hst })
						Assert.Equal(0, closed.GetStream().Read(new byte[1], 0, 1));
				}
			}
		}

		[Fact]
		public void ShutdownNotifiesTheCallCenter()
		{
			using (TestCallCenter cc = new TestCallCenter())
			{
				cc.Register(TestCallCenter.cRegistered);
				// A successful connect to 2223 shows registration has finished before Stop is
				// called.
				Assert.NotNull(TestCallCenter.Connect(2223));
				cc.Stop();
				// Stopping the console makes the server report Shutdown on a new connection to
				// port 2222.
				Assert.Contains("<Shutdown>", cc.Receive());
			}
		}

		[Fact]
		public void RealTimeSilenceNotifiesTheCallCenterAndRegistersAgain()
		{
			using (TestCallCenter cc = new TestCallCenter())
			{
				cc.Register(TestCallCenter.cRegistered);
				Assert.NotNull(TestCallCenter.Connect(2223));
				// what the RT watchdog raises when no frame came in time
				ThreadPool.QueueUserWorkItem(delegate { CCRSAppSvrConsole.ctrl.OnNoRTInfo(null, new NoRTInfoEventArgs(DateTime.Now)); });
				// The handler runs on a pool thread so this thread is free to accept the Shutdown
				// connection it leads to. Register then answers the new Startup.
				Assert.Contains("<Shutdown>", cc.Receive());
				Assert.Contains("<Startup>", cc.Register(TestCallCenter.cRegistered));
			}
		}
	}
}
