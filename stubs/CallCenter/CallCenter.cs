//
// Module Name: CallCenter.cs
//
// Stands in for the call center (the telephony server) that the application server in src/
// registers with. It does the call center's side of every channel, as read from the server's
// code (Controller.cs, RTProcessor.cs, SQLProcessor.cs, CCCtrlProcessor.cs):
//	- listens on 127.0.0.1:2222 for the server's CCAppSvrReq messages: answers Startup (then
//	  closes, the server reads to EOF) and prints Shutdown;
//	- after a registration, connects to the RT, Hst and control ports the Startup named;
//	- keeps the RT port fed with snapshot frames built from a scenario file (RTScenario.cs);
//	- sends control requests and SQLWrite batches typed on standard input.
// It prints one line per thing it does. Nothing here is a real call center.
//
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace CallCenterStandIn
{
	/// <summary>
	/// One client connection from the stand-in to a port the server listens on (RT, Hst or
	/// control). The server accepts one client per port at a time.
	/// </summary>
	class Channel
	{
		public readonly string Name;
		public readonly int Port;
		/// <summary>Held by whoever talks on the channel, so requests are never pipelined.</summary>
		public readonly object Lock = new object();
		private TcpClient _client;
		private NetworkStream _stream;

		public Channel(string name, int port)
		{
			Name = name;
			Port = port;
		}

		public bool IsConnected
		{
			get { return _client != null; }
		}

		/// <summary>
		/// Connects, retrying once a second until accepted, the session ends or maxSeconds pass
		/// (negative: no limit). The server opens its listeners only after the handshake.
		/// </summary>
		public bool Connect(Session session, int maxSeconds)
		{
			DateTime start = DateTime.Now;
			int attempts = 0;
			while (!session.Ended)
			{
				TcpClient c = new TcpClient();
				try
				{
					c.Connect(CallCenter.ServerHost, Port);
					c.NoDelay = true;
					_client = c;
					_stream = c.GetStream();
					CallCenter.Print("connected to " + Name + " port " + Port + " (session " + session.Number + ")");
					return true;
				}
				catch (SocketException e)
				{
					c.Close();
					if (attempts % 30 == 0)
						CallCenter.Print("waiting for " + Name + " port " + Port + ": " + e.Message + " (retrying every second)");
				}
				attempts++;
				if (maxSeconds >= 0 && (DateTime.Now - start).TotalSeconds >= maxSeconds)
				{
					CallCenter.Print("gave up connecting to " + Name + " port " + Port + " after " + maxSeconds + " s");
					return false;
				}
				Thread.Sleep(1000);
			}
			return false;
		}

		/// <summary>Writes the whole buffer in one write (an RT length prefix must not be split).</summary>
		public void Send(byte[] data)
		{
			NetworkStream s = _stream;
			if (s == null)
				throw new IOException(Name + " port not connected");
			s.Write(data, 0, data.Length);
			s.Flush();
		}

		/// <summary>
		/// Reads ASCII text until it contains endTag. Returns null on EOF, timeout or error (the
		/// connection is then closed, since its state is unknown).
		/// </summary>
		public string ReadUntil(string endTag, int timeoutMs)
		{
			NetworkStream s = _stream;
			if (s == null)
				return null;
			StringBuilder text = new StringBuilder();
			byte[] buffer = new byte[4096];
			try
			{
				s.ReadTimeout = timeoutMs;
				while (text.ToString().IndexOf(endTag) < 0)
				{
					int n = s.Read(buffer, 0, buffer.Length);
					if (n == 0)
					{
						CallCenter.Print(Name + " port " + Port + " closed by the server");
						Close();
						return null;
					}
					text.Append(Encoding.ASCII.GetString(buffer, 0, n));
				}
				return text.ToString();
			}
			catch (Exception e)
			{
				CallCenter.Print("no complete reply on " + Name + " port " + Port + " within " + timeoutMs / 1000 +
					" s (" + e.GetType().Name + "); closing it" + (text.Length > 0 ? "; partial: " + CallCenter.OneLine(text.ToString()) : ""));
				Close();
				return null;
			}
		}

		/// <summary>
		/// Whatever the server sends within waitMs, without expecting anything (the control port
		/// answers only IPConflict). Null if nothing came.
		/// </summary>
		public string ReadAnything(int waitMs)
		{
			TcpClient c = _client;
			if (c == null)
				return null;
			try
			{
				if (!c.Client.Poll(waitMs * 1000, SelectMode.SelectRead))
					return null;
				if (c.Client.Available == 0)
				{
					CallCenter.Print(Name + " port " + Port + " closed by the server");
					Close();
					return null;
				}
				byte[] buffer = new byte[c.Client.Available];
				int n = c.Client.Receive(buffer);
				return Encoding.ASCII.GetString(buffer, 0, n);
			}
			catch (Exception e)
			{
				CallCenter.Print(Name + " port " + Port + ": " + e.Message + "; closing it");
				Close();
				return null;
			}
		}

		/// <summary>Closes with FIN (the server's RT reader ends its thread on a reset).</summary>
		public void Close()
		{
			TcpClient c = _client;
			_client = null;
			_stream = null;
			if (c == null)
				return;
			try { c.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
			try { c.Close(); } catch (Exception) { }
		}
	}

	/// <summary>
	/// What one accepted Startup gave: the three ports and their connections. A new Startup or a
	/// Shutdown ends it.
	/// </summary>
	class Session
	{
		public readonly int Number;
		public readonly Channel RT, Hst, Ctrl;
		public volatile bool Ended;
		public int FramesSent;

		public Session(int number, int rtPort, int hstPort, int ctrlPort)
		{
			Number = number;
			RT = new Channel("RT", rtPort);
			Hst = new Channel("Hst", hstPort);
			Ctrl = new Channel("control", ctrlPort);
		}

		public void End()
		{
			Ended = true;
			RT.Close();
			Hst.Close();
			Ctrl.Close();
		}
	}

	class CallCenter
	{
		// settings (command-line options)
		static string password = "secret";
		static string refuseReason = null;
		static string schemaVersion = "2.2.0.0";
		static string platform = "StandIn";
		static string platformVersion = "2.2.0.0";
		static string listenAddress = "127.0.0.1";
		static int listenPort = 2222;
		public static string ServerHost = "127.0.0.1";
		static string scenarioPath = null;
		static int rtInterval = 10;
		static string sqlFileOnce = null;
		static int sqlBatch = 20;
		static int sqlTimeout = 120;

		// state
		static readonly uint bootTime = Now();
		static readonly object printLock = new object();
		static readonly object sessionLock = new object();
		static Session session = null;
		static int sessionCount = 0;
		static volatile bool rtStopped = false;
		static volatile bool rtHeartbeatOnly = false;
		static bool sqlOnceDone = false;
		static long nextStmtId = 1;
		static RTScenario scenario;

		static int Main(string[] args)
		{
			if (!ParseArgs(args))
				return 1;

			// Fail early if the password cannot be scrambled (no libccrs on the library path).
			string pw;
			try
			{
				pw = EncryptedPassword(password);
			}
			catch (Exception e)
			{
				Print("cannot scramble the password through libccrs ft_encrypt: " + e.GetType().Name + ": " + e.Message +
					" (set LD_LIBRARY_PATH to the folder holding libccrs.so)");
				return 2;
			}
			if (pw.Length == 0)
				Print("warning: ft_encrypt returned 0; PW will be empty");

			try
			{
				scenario = RTScenario.Load(scenarioPath, bootTime);
				Print("scenario " + scenarioPath + ": " + scenario.Summary);
			}
			catch (Exception e)
			{
				Print("scenario " + scenarioPath + ": " + e.Message);
				return 1;
			}

			TcpListener listener;
			try
			{
				listener = new TcpListener(IPAddress.Parse(listenAddress), listenPort);
				listener.Start();
			}
			catch (Exception e)
			{
				Print("cannot listen on " + listenAddress + ":" + listenPort + ": " + e.Message);
				return 1;
			}
			Print("listening on " + listenAddress + ":" + listenPort + " for the server (boot time " + bootTime +
				", password '" + password + "' -> PW " + pw + (refuseReason != null ? ", refusing: " + refuseReason : "") +
				(rtStopped ? ", RT feed off" : "") + ")");

			Thread accept = new Thread(delegate() { AcceptLoop(listener); });
			accept.IsBackground = true;
			accept.Start();

			CommandLoop();
			return 0;
		}

		static void Usage()
		{
			Console.WriteLine("usage: mono CallCenter.exe [options]");
			Console.WriteLine("  --password PW         password given to the server (default secret)");
			Console.WriteLine("  --refuse REASON       answer Startup with Success 0 and this FailureReason");
			Console.WriteLine("  --schema-version V    SchemaVersion, 4 numbers (default 2.2.0.0)");
			Console.WriteLine("  --platform P          Platform (default StandIn)");
			Console.WriteLine("  --platform-version V  PlatformVersion (default 2.2.0.0)");
			Console.WriteLine("  --listen ADDR:PORT    where the server's Startup arrives (default 127.0.0.1:2222)");
			Console.WriteLine("  --server-host ADDR    where the server's RT/Hst/control ports are (default 127.0.0.1)");
			Console.WriteLine("  --scenario FILE       real-time scenario (default scenario.txt here or beside the exe)");
			Console.WriteLine("  --rt-interval S       seconds between RT snapshots (default 10; the server's watchdog allows < 90)");
			Console.WriteLine("  --no-rt               do not feed the RT port (until 'rtstart')");
			Console.WriteLine("  --heartbeat-only      send zero-length RT frames instead of snapshots");
			Console.WriteLine("  --sql FILE            send FILE's statements to the Hst port once, after the first registration");
			Console.WriteLine("  --sql-batch N         statements per SQLWrite request (default 20)");
			Console.WriteLine("  --sql-timeout S       seconds to wait for each SQLWrite reply (default 120)");
		}

		static bool ParseArgs(string[] args)
		{
			try
			{
				for (int i = 0; i < args.Length; i++)
				{
					string a = args[i];
					switch (a)
					{
						case "--password": password = args[++i]; break;
						case "--refuse": refuseReason = args[++i]; break;
						case "--schema-version": schemaVersion = args[++i]; new Version(schemaVersion); break;
						case "--platform": platform = args[++i]; break;
						case "--platform-version": platformVersion = args[++i]; break;
						case "--listen":
						{
							string v = args[++i];
							int colon = v.LastIndexOf(':');
							if (colon < 0) listenPort = Convert.ToInt32(v);
							else { listenAddress = v.Substring(0, colon); listenPort = Convert.ToInt32(v.Substring(colon + 1)); }
							break;
						}
						case "--server-host": ServerHost = args[++i]; break;
						case "--scenario": scenarioPath = args[++i]; break;
						case "--rt-interval": rtInterval = Convert.ToInt32(args[++i]); break;
						case "--no-rt": rtStopped = true; break;
						case "--heartbeat-only": rtHeartbeatOnly = true; break;
						case "--sql": sqlFileOnce = args[++i]; break;
						case "--sql-batch": sqlBatch = Math.Max(1, Convert.ToInt32(args[++i])); break;
						case "--sql-timeout": sqlTimeout = Convert.ToInt32(args[++i]); break;
						case "-h": case "--help": Usage(); return false;
						default: Console.WriteLine("unknown option " + a); Usage(); return false;
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("bad options: " + e.Message);
				Usage();
				return false;
			}
			if (scenarioPath == null)
			{
				scenarioPath = "scenario.txt";
				if (!File.Exists(scenarioPath))
					scenarioPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scenario.txt");
			}
			return true;
		}

		#region helpers
		public static void Print(string line)
		{
			lock (printLock)
			{
				Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + line);
			}
		}

		/// <summary>The server writes one element per line; show a message on one line.</summary>
		public static string OneLine(string xml)
		{
			return xml.Replace("\r", "").Replace(">\n<", "><").Replace("\n", " ").Trim();
		}

		/// <summary>time_t, UTC seconds since 1970, as the server's ConvertDateTimeToTimeT.</summary>
		public static uint Now()
		{
			return (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}

		/// <summary>
		/// The server's FTEncrypt.Encrypt of the password, as decimal bytes each followed by a
		/// comma, the form FTEncrypt.ToByteArray reads.
		/// </summary>
		static string EncryptedPassword(string pw)
		{
			byte[] enc = CCRSAppSvr.FTEncrypt.Encrypt(pw);
			StringBuilder sb = new StringBuilder();
			foreach (byte b in enc)
				sb.Append(b.ToString()).Append(',');
			return sb.ToString();
		}

		static Session CurrentSession()
		{
			lock (sessionLock)
			{
				return session;
			}
		}

		static Thread Start(ThreadStart fn)
		{
			Thread t = new Thread(fn);
			t.IsBackground = true;
			t.Start();
			return t;
		}
		#endregion helpers

		#region port 2222: the server's requests
		static void AcceptLoop(TcpListener listener)
		{
			while (true)
			{
				TcpClient c;
				try
				{
					c = listener.AcceptTcpClient();
				}
				catch (Exception e)
				{
					Print("accept on " + listenPort + " failed: " + e.Message);
					Thread.Sleep(1000);
					continue;
				}
				Start(delegate() { HandleServerConnection(c); });
			}
		}

		/// <summary>
		/// One CCAppSvrReq per connection. The server sends no EOF, so read up to the end tag.
		/// </summary>
		static void HandleServerConnection(TcpClient c)
		{
			string remote = c.Client.RemoteEndPoint.ToString();
			NetworkStream ns = c.GetStream();
			StringBuilder text = new StringBuilder();
			try
			{
				byte[] buffer = new byte[1024];
				ns.ReadTimeout = 30000;
				while (text.ToString().IndexOf("</CCAppSvrReq>") < 0)
				{
					int n = ns.Read(buffer, 0, buffer.Length);
					if (n == 0)
						break;
					text.Append(Encoding.ASCII.GetString(buffer, 0, n));
				}
			}
			catch (Exception e)
			{
				Print("request from " + remote + " incomplete (" + e.Message + "): " + OneLine(text.ToString()));
				c.Close();
				return;
			}

			XmlElement root = null;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(text.ToString());
				root = doc.DocumentElement;
			}
			catch (XmlException e)
			{
				Print("unreadable request from " + remote + " (" + e.Message + "): " + OneLine(text.ToString()));
			}

			if (root != null && root.Name == "CCAppSvrReq" && root["Startup"] != null)
			{
				HandleStartup(c, root);
				return;
			}
			if (root != null && root.Name == "CCAppSvrReq" && root["Shutdown"] != null)
			{
				Print("Shutdown from the server: " + OneLine(text.ToString()));
				EndSession("stopped feeding the old connections; expecting a new Startup", true);
			}
			else if (root != null)
			{
				Print("unknown request from " + remote + ": " + OneLine(text.ToString()));
			}
			c.Close();
		}

		static void HandleStartup(TcpClient c, XmlElement root)
		{
			XmlElement startup = root["Startup"];
			string id = root["Id"] != null ? root["Id"].InnerText : "";
			int rtPort = 0, hstPort = 0, ctrlPort = 0;
			try
			{
				rtPort = Convert.ToInt32(startup["RTPort"].InnerText);
				hstPort = Convert.ToInt32(startup["HstPort"].InnerText);
				ctrlPort = Convert.ToInt32(startup["CtrlPort"].InnerText);
			}
			catch (Exception e)
			{
				Print("Startup " + id + " without usable ports (" + e.Message + "): " + OneLine(root.OuterXml));
			}
			Print("Startup " + id + " from the server: RTPort " + rtPort + ", HstPort " + hstPort + ", CtrlPort " + ctrlPort);

			// A new Startup means the server restarted: the old connections are dead to it.
			EndSession("a new Startup arrived", false);

			string reason = refuseReason;
			bool accept = reason == null && rtPort > 0 && hstPort > 0 && ctrlPort > 0;
			if (!accept && reason == null)
				reason = "UnknownServerError";
			string pw = EncryptedPassword(password);
			byte[] reply = BuildStartupReply(id, accept, reason, pw);
			try
			{
				NetworkStream ns = c.GetStream();
				ns.Write(reply, 0, reply.Length);
				ns.Flush();
				// The server's XmlDocument.Load returns only at EOF.
				c.Client.Shutdown(SocketShutdown.Send);
				c.Close();
			}
			catch (Exception e)
			{
				Print("could not reply to Startup " + id + ": " + e.Message);
				c.Close();
				return;
			}

			if (!accept)
			{
				Print("refused registration: Success 0, FailureReason " + reason + " (socket closed)");
				return;
			}

			Session s;
			lock (sessionLock)
			{
				s = new Session(++sessionCount, rtPort, hstPort, ctrlPort);
				session = s;
			}
			Print("registered (session " + s.Number + "): Success 1; BootTime " + bootTime + "; PW " + pw +
				"; SchemaVersion " + schemaVersion + "; Platform " + platform + "; PlatformVersion " + platformVersion + "; socket closed");
			Start(delegate() { FeedRT(s); });
			Start(delegate() { ConnectRequestPorts(s); });
		}

		/// <summary>
		/// The reply the server's ProcessCallCenterResponse reads: ASCII, no declaration, one
		/// element per line like the server's own writers.
		/// </summary>
		static byte[] BuildStartupReply(string id, bool success, string reason, string pw)
		{
			Version v = new Version(schemaVersion);
			MemoryStream ms = new MemoryStream();
			XmlTextWriter x = new XmlTextWriter(ms, Encoding.ASCII);
			x.Formatting = Formatting.Indented;
			x.Indentation = 0;
			x.WriteStartElement("BCMResp");
			x.WriteElementString("Id", id);
			x.WriteElementString("Time", Now().ToString());
			x.WriteStartElement("Startup");
			x.WriteStartElement("Registered");
			x.WriteElementString("Success", success ? "1" : "0");
			if (!success)
				x.WriteElementString("FailureReason", reason);
			x.WriteEndElement(); // Registered
			x.WriteElementString("BootTime", bootTime.ToString());
			x.WriteElementString("PW", pw);
			x.WriteStartElement("SchemaVersion");
			x.WriteElementString("Major", v.Major.ToString());
			x.WriteElementString("Minor", v.Minor.ToString());
			x.WriteElementString("Build", Math.Max(v.Build, 0).ToString());
			x.WriteElementString("Revision", Math.Max(v.Revision, 0).ToString());
			x.WriteEndElement(); // SchemaVersion
			x.WriteElementString("Platform", platform);
			x.WriteElementString("PlatformVersion", platformVersion);
			x.WriteEndElement(); // Startup
			x.WriteEndElement(); // BCMResp
			x.Flush();
			return ms.ToArray();
		}

		/// <summary>Ends the current session, if any; always: print the note even without one.</summary>
		static void EndSession(string note, bool always)
		{
			Session old;
			lock (sessionLock)
			{
				old = session;
				session = null;
			}
			if (old != null)
			{
				old.End();
				if (note != null)
					Print("session " + old.Number + " ended: " + note);
			}
			else if (always && note != null)
			{
				Print(note);
			}
		}
		#endregion port 2222

		#region RT port
		/// <summary>
		/// Feeds the RT port for one session: a snapshot (or a zero-length heartbeat) every
		/// rtInterval seconds, each as length + body in one write.
		/// </summary>
		static void FeedRT(Session s)
		{
			while (!s.Ended)
			{
				if (rtStopped)
				{
					Thread.Sleep(200);
					continue;
				}
				if (!s.RT.IsConnected && !s.RT.Connect(s, -1))
					return;

				string what;
				byte[] frame;
				try
				{
					if (rtHeartbeatOnly)
					{
						frame = new byte[4];
						what = "heartbeat (length 0)";
					}
					else
					{
						uint now = Now();
						frame = scenario.BuildFrame(now);
						what = "snapshot, " + frame.Length + " bytes, time " + now + ": " + scenario.Summary;
					}
				}
				catch (Exception e)
				{
					Print("RT frame not built: " + e.Message);
					frame = new byte[4];
					what = "heartbeat (length 0) instead";
				}

				try
				{
					lock (s.RT.Lock)
					{
						s.RT.Send(frame);
					}
					s.FramesSent++;
					Print("RT frame " + s.FramesSent + " sent to port " + s.RT.Port + ": " + what);
				}
				catch (Exception e)
				{
					if (s.Ended)
						return;
					Print("RT send failed (" + e.Message + "); reconnecting");
					s.RT.Close();
					Thread.Sleep(1000);
					continue;
				}

				for (int i = 0; i < rtInterval * 5 && !s.Ended && !rtStopped; i++)
					Thread.Sleep(200);
			}
		}
		#endregion RT port

		#region Hst and control ports
		/// <summary>
		/// Connects the Hst and control ports after a registration (the server opens Hst before
		/// RT and control), then runs --sql once.
		/// </summary>
		static void ConnectRequestPorts(Session s)
		{
			lock (s.Hst.Lock)
			{
				if (!s.Hst.IsConnected)
					s.Hst.Connect(s, 120);
			}
			lock (s.Ctrl.Lock)
			{
				if (!s.Ctrl.IsConnected)
					s.Ctrl.Connect(s, 120);
			}
			if (sqlFileOnce != null && !sqlOnceDone && !s.Ended)
			{
				sqlOnceDone = true;
				RunSql(s, sqlFileOnce);
			}
		}

		static string NewId()
		{
			return "{" + Guid.NewGuid().ToString() + "}";
		}

		/// <summary>
		/// Sends one control request and prints what comes back. Only IPConflict is answered,
		/// so other requests just wait a second for anything unexpected (which also keeps
		/// requests apart: the server cannot split two requests arriving in one read).
		/// </summary>
		static void SendControl(string command, string body, bool expectReply)
		{
			Session s = CurrentSession();
			if (s == null)
			{
				Print(command + ": not registered; nothing sent");
				return;
			}
			lock (s.Ctrl.Lock)
			{
				if (!s.Ctrl.IsConnected && !s.Ctrl.Connect(s, 15))
					return;
				byte[] data = Encoding.ASCII.GetBytes(body);
				try
				{
					s.Ctrl.Send(data);
				}
				catch (Exception e)
				{
					Print(command + ": send on control port failed (" + e.Message + ")");
					s.Ctrl.Close();
					return;
				}
				Print(command + " sent to control port " + s.Ctrl.Port + ": " + body);
				if (expectReply)
				{
					string reply = s.Ctrl.ReadUntil("</CCAppSvrResp>", 10000);
					if (reply != null)
						Print("reply: " + OneLine(reply));
				}
				else
				{
					string extra = s.Ctrl.ReadAnything(1000);
					if (extra != null)
						Print("unexpected reply: " + OneLine(extra));
				}
			}
		}

		static string ControlRequest(string command)
		{
			return "<BCMReq><Id>" + NewId() + "</Id><Time>" + Now() + "</Time>" + command + "</BCMReq>";
		}

		/// <summary>
		/// Statements of a file: separated by ';' at the end of a line; lines starting with
		/// "--" are skipped.
		/// </summary>
		static List<string> ReadSqlStatements(string file)
		{
			List<string> stmts = new List<string>();
			StringBuilder current = new StringBuilder();
			foreach (string raw in File.ReadAllLines(file))
			{
				string line = raw.TrimEnd();
				if (line.TrimStart().StartsWith("--"))
					continue;
				if (current.Length > 0)
					current.Append('\n');
				current.Append(line);
				if (line.EndsWith(";"))
				{
					string stmt = current.ToString().Trim();
					stmt = stmt.Substring(0, stmt.Length - 1).Trim();
					if (stmt.Length > 0)
						stmts.Add(stmt);
					current.Length = 0;
				}
			}
			if (current.ToString().Trim().Length > 0)
				stmts.Add(current.ToString().Trim());
			return stmts;
		}

		/// <summary>
		/// One SQLWrite request for stmts[from..to), numbering the STMTs from nextStmtId.
		/// XmlTextWriter escapes the SQL text.
		/// </summary>
		static string BuildSqlWrite(string id, List<string> stmts, int from, int to)
		{
			StringWriter sw = new StringWriter();
			XmlTextWriter x = new XmlTextWriter(sw);
			x.WriteStartElement("BCMReq");
			x.WriteElementString("Id", id);
			x.WriteElementString("Time", Now().ToString());
			x.WriteStartElement("SQLWrite");
			for (int i = from; i < to; i++)
			{
				x.WriteStartElement("STMT");
				x.WriteElementString("Id", (nextStmtId++).ToString());
				x.WriteElementString("SQL", stmts[i]);
				x.WriteEndElement();
			}
			x.WriteStartElement("ReqNumRowsAffected");
			x.WriteEndElement();
			x.WriteEndElement(); // SQLWrite
			x.WriteEndElement(); // BCMReq
			x.Flush();
			return sw.ToString();
		}

		/// <summary>
		/// Sends a file's statements as SQLWrite batches, one request at a time, printing each
		/// reply. Stops at the first batch that is not answered with Result 1.
		/// </summary>
		static void RunSql(Session s, string file)
		{
			List<string> stmts;
			try
			{
				stmts = ReadSqlStatements(file);
			}
			catch (Exception e)
			{
				Print("sql " + file + ": " + e.Message);
				return;
			}
			int batches = (stmts.Count + sqlBatch - 1) / sqlBatch;
			Print("sql " + file + ": " + stmts.Count + " statements in " + batches + " SQLWrite requests");
			for (int b = 0; b < batches && !s.Ended; b++)
			{
				string reply;
				// one request at a time on the port; STMT Ids unique across requests
				lock (s.Hst.Lock)
				{
					if (!s.Hst.IsConnected && !s.Hst.Connect(s, 15))
						return;
					string id = NewId();
					long first = nextStmtId;
					string request = BuildSqlWrite(id, stmts, b * sqlBatch, Math.Min(stmts.Count, (b + 1) * sqlBatch));
					foreach (char ch in request)
					{
						if (ch > 127)
						{
							Print("warning: request " + id + " has non-ASCII text; the server reads it as '?'");
							break;
						}
					}
					try
					{
						s.Hst.Send(Encoding.ASCII.GetBytes(request));
					}
					catch (Exception e)
					{
						Print("sql: send on Hst port failed (" + e.Message + ")");
						s.Hst.Close();
						return;
					}
					Print("SQLWrite " + id + " sent to Hst port " + s.Hst.Port + ": STMT Ids " + first + "-" + (nextStmtId - 1) +
						" (" + request.Length + " bytes)");
					reply = s.Hst.ReadUntil("</CCAppSvrResp>", sqlTimeout * 1000);
				}
				if (reply == null)
					return;
				Print("reply: " + OneLine(reply));
				if (reply.IndexOf("<Result>1</Result>") < 0)
				{
					Print("sql " + file + ": stopped after request " + (b + 1) + " of " + batches + " (not Result 1)");
					return;
				}
			}
			Print("sql " + file + ": done");
		}
		#endregion Hst and control ports

		#region standard input
		static void Help()
		{
			Console.WriteLine("commands:");
			Console.WriteLine("  pw NEWPASSWORD   PWChanged to the control port; also the password for later registrations");
			Console.WriteLine("  shutdown         Shutdown time_t to the control port");
			Console.WriteLine("  disabled         DataStreamDisabled time_t to the control port");
			Console.WriteLine("  ipconflict       IPConflict to the control port; prints the IPConflictAllow reply");
			Console.WriteLine("  bad [xml]        malformed control request: no Time (default) or not well-formed XML");
			Console.WriteLine("  sql FILE         send FILE's statements to the Hst port as SQLWrite batches");
			Console.WriteLine("  rtstop / rtstart stop / resume the RT feed (connection kept open while stopped)");
			Console.WriteLine("  rthb             toggle heartbeat-only RT frames (length 0)");
			Console.WriteLine("  refuse REASON / accept   how to answer later Startups");
			Console.WriteLine("  status           session, ports, frames sent");
			Console.WriteLine("  quit             close all connections and exit");
		}

		static void CommandLoop()
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0)
					continue;
				int sp = line.IndexOf(' ');
				string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
				string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
				try
				{
					if (!Command(cmd, arg))
						return;
				}
				catch (Exception e)
				{
					Print(cmd + ": " + e.GetType().Name + ": " + e.Message);
				}
			}
			Print("standard input closed; running until killed");
			Thread.Sleep(Timeout.Infinite);
		}

		static bool Command(string cmd, string arg)
		{
			Session s;
			switch (cmd)
			{
				case "pw":
				{
					if (arg.Length == 0)
					{
						Print("pw: usage pw NEWPASSWORD");
						break;
					}
					string pw = EncryptedPassword(arg);
					password = arg;
					Print("password is now '" + arg + "' (PW " + pw + ") for later registrations");
					if (pw.Length == 0)
						Print("pw: ft_encrypt returned 0; PWChanged not sent (an empty one only logs an error)");
					else
						SendControl("PWChanged", ControlRequest("<PWChanged>" + pw + "</PWChanged>"), false);
					break;
				}
				case "shutdown":
					SendControl("Shutdown", ControlRequest("<Shutdown>" + Now() + "</Shutdown>"), false);
					break;
				case "disabled":
					SendControl("DataStreamDisabled", ControlRequest("<DataStreamDisabled>" + Now() + "</DataStreamDisabled>"), false);
					break;
				case "ipconflict":
					SendControl("IPConflict", ControlRequest("<IPConflict>" + ServerHost + "</IPConflict>"), true);
					break;
				case "bad":
					if (arg == "xml")
						SendControl("bad request (not well-formed)",
							"<BCMReq><Id>" + NewId() + "</Id><Time>" + Now() + "</Time><Shutdown>" + Now() + "</BCMReq>", false);
					else
					{
						SendControl("bad request (no Time)", "<BCMReq><Id>" + NewId() + "</Id><Shutdown>" + Now() + "</Shutdown></BCMReq>", false);
					}
					break;
				case "sql":
					s = CurrentSession();
					if (arg.Length == 0)
						Print("sql: usage sql FILE");
					else if (s == null)
						Print("sql: not registered; nothing sent");
					else
						RunSql(s, arg);
					break;
				case "rtstop":
					rtStopped = true;
					Print("RT feed stopped (connection kept open, nothing sent); the server's watchdog should fire 90-180 s after the last frame");
					break;
				case "rtstart":
					rtStopped = false;
					Print("RT feed resumed");
					break;
				case "rthb":
					rtHeartbeatOnly = !rtHeartbeatOnly;
					Print(rtHeartbeatOnly ? "RT frames are now heartbeats (length 0)" : "RT frames are now snapshots");
					break;
				case "refuse":
					refuseReason = arg.Length > 0 ? arg : "UnknownServerError";
					Print("later Startups are refused with FailureReason " + refuseReason);
					break;
				case "accept":
					refuseReason = null;
					Print("later Startups are accepted");
					break;
				case "status":
					s = CurrentSession();
					if (s == null)
						Print("not registered");
					else
						Print("session " + s.Number + ": RT port " + s.RT.Port + (s.RT.IsConnected ? " connected" : " not connected") +
							", " + s.FramesSent + " frames sent" + (rtStopped ? " (stopped)" : "") +
							"; Hst port " + s.Hst.Port + (s.Hst.IsConnected ? " connected" : " not connected") +
							"; control port " + s.Ctrl.Port + (s.Ctrl.IsConnected ? " connected" : " not connected"));
					break;
				case "help":
				case "?":
					Help();
					break;
				case "quit":
				case "exit":
					EndSession("quitting", true);
					Print("bye");
					Environment.Exit(0);
					return false;
				default:
					Print("unknown command '" + cmd + "' (try help)");
					break;
			}
			return true;
		}
		#endregion standard input
	}
}
