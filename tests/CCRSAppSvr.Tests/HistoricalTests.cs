/*
 * Exercises the historical path end to end. A TestCallCenter registers the server, SQL statements
 * go as SQLWrite requests on port 2225, and each reply is read up to </CCAppSvrResp>. Reports are
 * then fetched from an HTTPServer on port 18088 through RealTimeTests.Query. Write and Stmt build
 * the request envelope, History loads the sample statements, and Report asks for a time window,
 * retrying while the server answers ServerBusy.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using CCRSAppSvr;
using Xunit;

namespace CCRSAppSvr.Tests
{
	/// <summary>
	/// The historical jobs: SQL writes from the call center on the Hst port, and the reports read
	/// back over HTTPS.
	/// </summary>
	[Collection("Server")]
	public class HistoricalTests
	{
		/// <summary>
		/// Sends one request and blocks until the closing tag of one reply, so the requests on a
		/// connection go strictly one at a time.
		/// </summary>
		private static string Write(NetworkStream hst, string sqlWrite)
		{
			TestCallCenter.Send(hst, "<BCMReq><Id>req</Id><Time>1797158630</Time>" + sqlWrite + "</BCMReq>");
			return TestCallCenter.ReadUntil(hst, "</CCAppSvrResp>");
		}

		private static string Stmt(int id, string sql)
		{
			// SecurityElement.Escape turns quotes, <, > and & into entities, so 'Ann' becomes
			// &apos;Ann&apos; and the SQL survives inside the XML.
			return "<STMT><Id>" + id + "</Id><SQL>" + SecurityElement.Escape(sql) + "</SQL></STMT>";
		}

		[Fact]
		public void SqlWritesAreAnswered()
		{
			// A random agent guid written as a PostgreSQL bytea hex literal, so repeated runs do
			// not collide on the same key.
			string guid = "'\\x" + Guid.NewGuid().ToString("N") + "'::bytea";
			string login = "select agt_login(" + guid + ", '7', 'Ann', '1', B'0', B'0', B'0', '2026-12-13 08:00:00')";
			using (TestCallCenter cc = new TestCallCenter())
			{
				cc.Register(TestCallCenter.cRegistered);
				// a call center gone before its reply is written leaves the port serving
				using (TcpClient gone = TestCallCenter.Connect(2225))
				{
					// pg_sleep(1) keeps the statement running while the client goes away.
					TestCallCenter.Send(gone.GetStream(), "<BCMReq><Id>req</Id><Time>1797158630</Time><SQLWrite>" + Stmt(1, "select pg_sleep(1)") + "</SQLWrite></BCMReq>");
					// Linger 0 makes the dispose reset the connection instead of closing it
					// gracefully, so the server's reply meets a dead socket.
					gone.LingerState = new LingerOption(true, 0);
				}
				// Waits out the sleeping statement and its failed reply before the port is used
				// again.
				Thread.Sleep(1500);
				// only the call center's address may write: a peer on another address is closed at once
				using (TcpClient other = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
				{
					other.Connect("127.0.0.1", 2225);
					other.ReceiveTimeout = 10000;
					Assert.Equal(0, other.GetStream().Read(new byte[1], 0, 1));
				}
				using (TcpClient hst = TestCallCenter.Connect(2225))
				{
					NetworkStream net = hst.GetStream();
					string reply = Write(net, "<SQLWrite>" + Stmt(1, login) + Stmt(2, "select agt_idle_start(" + guid + ", '2026-12-13 08:01:00')")
						+ "<ReqNumRowsAffected/></SQLWrite>");
					// The reply names LEID 2, the last statement's id, with Result 1 and
					// RowsAffected 2. Newlines are removed because the reply may break lines
					// between elements.
					Assert.Contains("<LEID>2</LEID><Result>1</Result><RowsAffected>2</RowsAffected>", reply.Replace("\n", ""));

					// the same login again is a duplicate key, skipped; the next statement fails
					reply = Write(net, "<SQLWrite>" + Stmt(3, login) + Stmt(4, "select no_such_function(1)") + Stmt(5, login) + "</SQLWrite>");
					// Statement 3 repeats the login, and its duplicate key is skipped. Statement 4
					// fails, so the reply carries its LEID with Result 0 and the database error
					// text.
					Assert.Contains("<LEID>4</LEID><Result>0</Result><Error>System.Data.DataException: ERROR:  function no_such_function", reply.Replace("\n", ""));
					Assert.Contains("<ErrorType>1</ErrorType>", reply);

					// A STMT with no SQL, and one whose Id is not a number, each get BadReq 1.
					Assert.Contains("<BadReq>1</BadReq>", Write(net, "<SQLWrite><STMT><Id>6</Id></STMT></SQLWrite>"));
					Assert.Contains("<BadReq>1</BadReq>", Write(net, "<SQLWrite>" + Stmt(0, "select 1").Replace("<Id>0", "<Id>x") + "</SQLWrite>"));
				}
			}
		}

		[Fact]
		public void ReportsShowTheHistoryWritten()
		{
			HTTPServer http = new HTTPServer(18088, true);
			http.StartHTTPServer();
			try
			{
				using (TestCallCenter cc = new TestCallCenter())
				{
					cc.Register(TestCallCenter.cRegistered);
					using (TcpClient rt = TestCallCenter.Connect(2224))
					using (TcpClient hst = TestCallCenter.Connect(2225))
					{
						StringBuilder batch = new StringBuilder();
						int id = 0;
						// Splits the file on a semicolon followed by a newline, so each statement
						// must end its line with the semicolon. Blank pieces are dropped, and ids
						// run 1, 2, 3 in file order.
						foreach (string sql in History().Split(new string[] { ";\n" }, StringSplitOptions.RemoveEmptyEntries))
							if (sql.Trim().Length > 0)
								batch.Append(Stmt(++id, sql));
						// All the sample statements go in one SQLWrite on the Hst connection.
						Assert.Contains("<Result>1</Result>", Write(hst.GetStream(), "<SQLWrite>" + batch + "</SQLWrite>"));

						Assert.Contains("<Name>Carol White</Name>", Report("agt", 9, 11, "secret"));
						Assert.Contains("<Name>Customer Support</Name>", Report("ss", 9, 11, "secret"));
						Assert.Contains("<RptCallData>", Report("call", 9, 11, "secret"));
						string all = Report("all", 9, 11, "secret");
						Assert.Contains("<RptSystemInfo>", all);
						Assert.Contains("<HoldTime Start=", all);
						Assert.Contains("<AppliedCallerInputRule>", all);
						// An end before its start gives InvalidRequest. The window from 7 to 11 is
						// four hours, over the three-hour limit. A wrong password gives
						// InvalidPassword.
						Assert.Contains("<Reason>InvalidRequest</Reason>", Report("all", 11, 9, "secret"));
						Assert.Contains("<Reason>HistoricalReqOver3Hours</Reason>", Report("all", 7, 11, "secret"));
						Assert.Contains("<Reason>InvalidPassword</Reason>", Report("all", 9, 11, "wrong"));
					}
				}
			}
			finally
			{
				http.StopHTTPServer();
				http.Join();
			}
		}

		/// <summary>The sample history's statements, comment lines left out.</summary>
		private static string History()
		{
			// Walks up from the test binary's folder until stubs/CallCenter/history.sql appears,
			// so the file is found from any depth of build output.
			for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
			{
				string file = Path.Combine(d.FullName, "stubs/CallCenter/history.sql");
				if (File.Exists(file))
				{
					StringBuilder sql = new StringBuilder();
					foreach (string line in File.ReadAllLines(file))
						if (!line.TrimStart().StartsWith("--"))
							sql.Append(line).Append('\n');
					return sql.ToString();
				}
			}
			throw new FileNotFoundException("stubs/CallCenter/history.sql");
		}

		/// <summary>
		/// A report of the sample day between these UTC hours, asked in local time; asked again while
		/// the server is still finishing this client's previous report (ServerBusy).
		/// </summary>
		private static string Report(string dataType, int fromHour, int toHour, string password)
		{
			// The hours are UTC on the sample day but are sent in local time; in a UTC+1 zone, 9
			// UTC is sent as 10:00:00.
			DateTime start = new DateTime(2026, 12, 13, fromHour, 0, 0, DateTimeKind.Utc).ToLocalTime();
			DateTime end = new DateTime(2026, 12, 13, toHour, 0, 0, DateTimeKind.Utc).ToLocalTime();
			string report;
			// After the first query, retries up to 20 more times, 250 ms apart, while the reply is
			// ServerBusy. After that, the busy reply is returned as it is.
			for (int i = 0; (report = RealTimeTests.Query(18088, "QType=rpt&QStartDate=" + start.ToString("yyyy-MM-dd") + "&QStartTime="
				+ start.ToString("HH:mm:ss") + "&QEndDate=" + end.ToString("yyyy-MM-dd") + "&QEndTime=" + end.ToString("HH:mm:ss")
				+ "&QDataType=" + dataType + "&KKPW=" + password)).Contains("<Reason>ServerBusy</Reason>") && i < 20; i++)
				Thread.Sleep(250);
			return report;
		}
	}
}
