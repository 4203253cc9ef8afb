using System;
using System.Data;
using System.Net;
using System.Reflection;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CCRSAppSvr;
using Xunit;

namespace CCRSAppSvr.Tests
{
	/// <summary>
	/// The start job: the supervisor starts a Controller, which checks the database version,
	/// registers on 127.0.0.1:2222 with the Startup message and then opens the control port.
	/// </summary>
	public class StartupTests
	{
		internal static string ReadUntil(NetworkStream net, string end)
		{
			StringBuilder text = new StringBuilder();
			byte[] buf = new byte[256];
			while (text.ToString().IndexOf(end) < 0)
			{
				int n = net.Read(buf, 0, buf.Length);
				if (n == 0)
					break;
				text.Append(Encoding.ASCII.GetString(buf, 0, n));
			}
			return text.ToString();
		}

		/// <summary>
		/// The database is accepted only between GlobalData.minDBVersion and the assembly version.
		/// </summary>
		[Theory]
		[InlineData(2761, 16573, 0, true)]
		[InlineData(2761, 16574, 0, false)]
		[InlineData(2, 0, 6, false)]
		public void DatabaseVersionWindow(short major, short minor, short build, bool accepted)
		{
			MethodInfo getCCServerInfo = typeof(Controller).GetMethod("GetCCServerInfo", BindingFlags.NonPublic | BindingFlags.Instance);
			try
			{
				SetDBVersion(major, minor, build);
				Assert.Equal(accepted, (bool)getCCServerInfo.Invoke(new Controller(), null));
			}
			finally
			{
				SetDBVersion(2761, 16573, 0);
			}
		}

		private static void SetDBVersion(short major, short minor, short build)
		{
			IDbConnection conn = GlobalData.GetDBConn();
			conn.Open();
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = "update ccrsdb_ver set maj_ver = :MAJ, min_ver = :MIN, rev_ver = :REV";
			cmd.Parameters.Add(new PGSql.PGDBParameter("MAJ", DbType.Int16) { Value = major });
			cmd.Parameters.Add(new PGSql.PGDBParameter("MIN", DbType.Int16) { Value = minor });
			cmd.Parameters.Add(new PGSql.PGDBParameter("REV", DbType.Int16) { Value = build });
			cmd.ExecuteNonQuery();
			conn.Close();
		}

		[Fact]
		public void ServerRegistersWithTheCallCenterAndOpensItsPorts()
		{
			TcpListener callCenter = new TcpListener(IPAddress.Loopback, 2222);
			callCenter.Start();
			CCRSAppSvrConsole console = new CCRSAppSvrConsole();
			Thread main = new Thread(new ThreadStart(console.Start));
			main.Start();
			try
			{
				using (TcpClient client = callCenter.AcceptTcpClient())
				{
					NetworkStream net = client.GetStream();
					string startup = ReadUntil(net, "</CCAppSvrReq>");
					Assert.Contains("<RTPort>2224</RTPort>", startup);
					Assert.Contains("<HstPort>2225</HstPort>", startup);
					Assert.Contains("<CtrlPort>2223</CtrlPort>", startup);
					string id = startup.Substring(startup.IndexOf("<Id>") + 4, 38);
					byte[] reply = Encoding.ASCII.GetBytes("<BCMResp><Id>" + id + "</Id><Time>1797158630</Time><Startup>"
						+ "<Registered><Success>1</Success></Registered><BootTime>1797150000</BootTime><PW>1,2,3,4,5,6,7,8,</PW>"
						+ "<SchemaVersion><Major>2</Major><Minor>2</Minor><Build>0</Build><Revision>0</Revision></SchemaVersion>"
						+ "<Platform>Linux</Platform><PlatformVersion>1.0</PlatformVersion></Startup></BCMResp>");
					net.Write(reply, 0, reply.Length);
				}
				TcpClient ctrlPort = null;
				for (int i = 0; i < 100 && ctrlPort == null; i++)
				{
					try { ctrlPort = new TcpClient("127.0.0.1", 2223); }
					catch (SocketException) { Thread.Sleep(100); }
				}
				Assert.NotNull(ctrlPort);
				ctrlPort.Close();
				Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, CCRSAppSvrConsole.CCPwd);
				Assert.Equal(new Version(2, 2, 0, 0), GlobalData.xmlSchemaVersion);
			}
			finally
			{
				console.Stop();
				main.Join(30000);
				CCRSAppSvrConsole.shutDownApp = false;
				callCenter.Stop();
			}
		}
	}
}
