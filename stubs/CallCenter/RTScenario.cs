//
// Module Name: RTScenario.cs
//
// The stand-in call center's real-time picture: reads the scenario file (format described at
// the top of scenario.txt) and encodes it as the RT port frame the server's parser reads
// (RTProcessor.cs, LocalRealTimeData.cs, RealTime*.cs, EndianMemoryStream.cs):
//
//	frame := int32 length | body                      (little-endian, as BitConverter reads)
//	body  := time_t ccTime | skillsets | logged-in agents | calls | configured agents | system
//
// Skillset, agent, call and configured-agent sections start with an int32 byte count; their
// inner lists (queued calls, skillset agents, agent calls, logins) with an int32 record count;
// the system section with 0 or 41. Strings are int32 length + bytes, at most 256. Every entry
// is sent whole (presence byte 1).
//
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CallCenterStandIn
{
	class RTScenario
	{
		/// <summary>One line of the scenario file: KIND key=value ...</summary>
		class Rec
		{
			public string Kind;
			public int Line;
			public Dictionary<string, string> Keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			public HashSet<string> Used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			public uint FrameTime, BaseTime;

			Exception Error(string key, string message)
			{
				return new FormatException("line " + Line + " (" + Kind + "): " + key + "=" +
					(Keys.ContainsKey(key) ? Keys[key] : "") + ": " + message);
			}

			string Get(string key)
			{
				Used.Add(key);
				string v;
				return Keys.TryGetValue(key, out v) ? v : null;
			}

			public bool Has(string key)
			{
				return Keys.ContainsKey(key);
			}

			public long Num(string key, long def, long min, long max)
			{
				string v = Get(key);
				if (v == null)
					return def;
				long n;
				if (!long.TryParse(v, out n))
					throw Error(key, "not a number");
				if (n < min || n > max)
					throw Error(key, "out of range " + min + ".." + max);
				return n;
			}

			public long Flag(string key)
			{
				return Num(key, 0, 0, 255);
			}

			public long Named(string key, Dictionary<string, long> names, long def)
			{
				string v = Get(key);
				if (v == null)
					return def;
				long n;
				if (names.TryGetValue(v, out n) || long.TryParse(v, out n))
					return n;
				throw Error(key, "expected a number or one of " + string.Join(", ", new List<string>(names.Keys).ToArray()));
			}

			/// <summary>
			/// Times: N (seconds from the stand-in's start, may be negative), now, now-N, now+N,
			/// @N (absolute time_t), none (0 on the wire).
			/// </summary>
			public uint Time(string key, string def)
			{
				string v = Get(key);
				if (v == null)
					v = def;
				if (v == "none")
					return 0;
				long t;
				try
				{
					if (v == "now")
						t = FrameTime;
					else if (v.StartsWith("now"))
						t = FrameTime + long.Parse(v.Substring(3));
					else if (v.StartsWith("@"))
						t = long.Parse(v.Substring(1));
					else
						t = BaseTime + long.Parse(v);
				}
				catch (FormatException)
				{
					throw Error(key, "not a time (N, now, now-N, @N or none)");
				}
				if (t <= 0 || t > uint.MaxValue)
					throw Error(key, "time out of range");
				return (uint)t;
			}

			/// <summary>ASCII, at most 256 bytes (the server's buffer).</summary>
			public string Str(string key, string def)
			{
				string v = Get(key);
				if (v == null)
					return def;
				if (v.Length > 256)
					throw Error(key, "longer than 256 characters");
				foreach (char c in v)
					if (c < 1 || c > 126)
						throw Error(key, "only printable ASCII (the server keeps letters and digits, the rest become spaces)");
				return v;
			}
		}

		/// <summary>Little-endian writer (BinaryWriter always writes little-endian).</summary>
		class Wire
		{
			public readonly MemoryStream Stream = new MemoryStream();
			readonly BinaryWriter w;

			public Wire()
			{
				w = new BinaryWriter(Stream);
			}

			public void U8(long v) { w.Write((byte)v); }
			public void U16(long v) { w.Write((ushort)v); }
			public void I16(long v) { w.Write((short)v); }
			public void I32(long v) { w.Write((int)v); }
			public void U32(long v) { w.Write((uint)v); }
			public void Str(string s)
			{
				byte[] b = Encoding.ASCII.GetBytes(s);
				w.Write(b.Length);
				w.Write(b);
			}
			/// <summary>int32 byte count, then the section's bytes.</summary>
			public void Section(Wire section)
			{
				w.Flush();
				section.w.Flush();
				w.Write((int)section.Stream.Length);
				w.Write(section.Stream.ToArray());
			}
			public byte[] ToArray()
			{
				w.Flush();
				return Stream.ToArray();
			}
		}

		static Dictionary<string, long> Names(params object[] pairs)
		{
			Dictionary<string, long> d = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < pairs.Length; i += 2)
				d[(string)pairs[i]] = Convert.ToInt64(pairs[i + 1]);
			return d;
		}

		// enum values as the server's GlobalData and RealTimeLoggedInAgent declare them
		static readonly Dictionary<string, long> agentTypes = Names("voice", 1, "mmcc", 2, "both", 3);
		static readonly Dictionary<string, long> activities = Names("idle", 0, "notready", 1, "wrap", 2, "ring", 3,
			"cccall", 4, "nonccall", 5, "notavail", 6, "outcall", 7, "hold", 8, "ccconf", 9, "nonccconf", 10);
		static readonly Dictionary<string, long> helpStates = Names("none", 0, "requesting", 1, "beinghelped", 2);
		static readonly Dictionary<string, long> f905States = Names("unused", 0, "supervising", 1, "viewing", 2,
			"observing", 3, "monitoring", 4, "helping", 5);
		static readonly Dictionary<string, long> f906States = Names("nohelp", 0, "viewing", 1, "helping", 2,
			"asked", 3, "alerted", 4, "notified", 5);
		static readonly Dictionary<string, long> routingTables = Names("day", 0, "night", 1, "24hour", 2, "holiday", 3);
		static readonly Dictionary<string, long> callTypes = Names("ccv", 1, "ccd", 2, "ccvd", 3, "inc", 4, "out", 5,
			"intin", 6, "intout", 7, "internal", 8);
		static readonly Dictionary<string, long> dnTypes = Names("none", 0, "set", 1, "cdn", 2, "vm", 3, "extern", 4,
			"max", 0x0FFFFFFF);

		// statistics in wire order; Avg* are u32, the rest u16
		static readonly string[] skillsetStats = { "AnsweredPerDay", "AnsweredPerHour", "IncomingPerDay",
			"IncomingPerHour", "AbandonedPerDay", "AbandonedPerHour", "AvgAnswerPerHour", "AvgAnswerPerDay",
			"AvgAbandonPerHour", "AvgAbandonPerDay", "PrimaryAlertPerHour", "PrimaryAlertPerDay",
			"SecondaryAlertPerHour", "SecondaryAlertPerDay", "OutgoingPerDay", "OutgoingPerHour",
			"DisconnectedPerDay", "DisconnectedPerHour" };
		static readonly string[] agentStats = { "OutgoingPerDay", "OutgoingPerHour", "AnsPSTNPerDay",
			"AnsPSTNPerHour", "AnsMMCCPerDay", "AnsMMCCPerHour", "AnsNonCCPerDay", "AnsNonCCPerHour" };
		static readonly string[] systemStats = { "IncomingPerDay", "IncomingPerHour", "AnsweredPerDay",
			"AnsweredPerHour", "AbandonedPerDay", "AbandonedPerHour", "OutgoingPerDay", "OutgoingPerHour",
			"PrimaryAlertPerDay", "PrimaryAlertPerHour", "SecondaryAlertPerDay", "SecondaryAlertPerHour",
			"DisconnectedPerDay", "DisconnectedPerHour" };

		static readonly string[] kinds = { "skillset", "queued", "agent", "login", "pclogin", "agentcall", "call",
			"configured", "system" };

		readonly string path;
		readonly uint baseTime;
		DateTime loadedStamp;
		List<Rec> recs;
		public string Summary = "";

		RTScenario(string path, uint baseTime)
		{
			this.path = path;
			this.baseTime = baseTime;
		}

		/// <summary>Reads and checks the file (one trial encoding); throws on any error.</summary>
		public static RTScenario Load(string path, uint baseTime)
		{
			RTScenario s = new RTScenario(path, baseTime);
			s.Reload();
			return s;
		}

		void Reload()
		{
			loadedStamp = File.GetLastWriteTimeUtc(path);
			List<Rec> list = Parse(File.ReadAllLines(path));
			string summary;
			Encode(list, baseTime, out summary);
			foreach (Rec r in list)
				foreach (string key in r.Keys.Keys)
					if (!r.Used.Contains(key))
						throw new FormatException("line " + r.Line + " (" + r.Kind + "): unknown key " + key);
			recs = list;
			Summary = summary;
		}

		/// <summary>
		/// One frame (length prefix included) with the scenario as it stands; an edited file is
		/// re-read first, and kept as it was if the new one has errors.
		/// </summary>
		public byte[] BuildFrame(uint now)
		{
			lock (this)
			{
				DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : loadedStamp;
				if (stamp != loadedStamp)
				{
					try
					{
						Reload();
						CallCenter.Print("scenario " + path + " re-read: " + Summary);
					}
					catch (Exception e)
					{
						loadedStamp = stamp;
						CallCenter.Print("scenario " + path + " not re-read: " + e.Message + "; keeping the previous one");
					}
				}
				string summary;
				byte[] body = Encode(recs, now, out summary);
				byte[] frame = new byte[4 + body.Length];
				BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
				if (!BitConverter.IsLittleEndian)
					Array.Reverse(frame, 0, 4);
				body.CopyTo(frame, 4);
				return frame;
			}
		}

		static List<Rec> Parse(string[] lines)
		{
			List<Rec> list = new List<Rec>();
			for (int n = 0; n < lines.Length; n++)
			{
				List<string> tokens = new List<string>();
				string line = lines[n];
				int i = 0;
				while (i < line.Length)
				{
					while (i < line.Length && char.IsWhiteSpace(line[i]))
						i++;
					if (i >= line.Length || line[i] == '#')
						break;
					StringBuilder token = new StringBuilder();
					bool quoted = false;
					for (; i < line.Length && (quoted || !char.IsWhiteSpace(line[i])); i++)
					{
						if (line[i] == '"')
							quoted = !quoted;
						else
							token.Append(line[i]);
					}
					if (quoted)
						throw new FormatException("line " + (n + 1) + ": unclosed quote");
					tokens.Add(token.ToString());
				}
				if (tokens.Count == 0)
					continue;

				Rec r = new Rec();
				r.Kind = tokens[0].ToLowerInvariant();
				r.Line = n + 1;
				if (Array.IndexOf(kinds, r.Kind) < 0)
					throw new FormatException("line " + r.Line + ": unknown record " + tokens[0] + " (expected " + string.Join(", ", kinds) + ")");
				for (int t = 1; t < tokens.Count; t++)
				{
					int eq = tokens[t].IndexOf('=');
					if (eq <= 0)
						throw new FormatException("line " + r.Line + ": expected key=value, got " + tokens[t]);
					string key = tokens[t].Substring(0, eq);
					if (r.Keys.ContainsKey(key))
						throw new FormatException("line " + r.Line + ": " + key + " given twice");
					r.Keys[key] = tokens[t].Substring(eq + 1);
				}
				list.Add(r);
			}
			return list;
		}

		static List<Rec> OfKind(List<Rec> list, string kind)
		{
			return list.FindAll(delegate(Rec r) { return r.Kind == kind; });
		}

		static void Stats(Wire w, Rec r, string prefix, string[] names)
		{
			foreach (string name in names)
			{
				if (name.StartsWith("Avg"))
					w.U32(r.Num(prefix + name, 0, 0, uint.MaxValue));
				else
					w.U16(r.Num(prefix + name, 0, 0, ushort.MaxValue));
			}
		}

		/// <summary>A time_t as a scenario time value, for defaults taken from another field.</summary>
		static string AsTime(uint t)
		{
			return t == 0 ? "none" : "@" + t;
		}

		static long Id(Rec r, string key, long max)
		{
			if (!r.Has(key))
				throw new FormatException("line " + r.Line + " (" + r.Kind + "): " + key + "= is required");
			return r.Num(key, 0, 1, max);
		}

		static Rec Find(Dictionary<long, Rec> map, Rec from, string key, string what)
		{
			long id = Id(from, key, ushort.MaxValue);
			Rec r;
			if (!map.TryGetValue(id, out r))
				throw new FormatException("line " + from.Line + " (" + from.Kind + "): no " + what + " with id " + id);
			return r;
		}

		static Dictionary<long, Rec> ById(List<Rec> list, string what, long max)
		{
			Dictionary<long, Rec> map = new Dictionary<long, Rec>();
			foreach (Rec r in list)
			{
				long id = Id(r, "id", max);
				if (map.ContainsKey(id))
					throw new FormatException("line " + r.Line + ": " + what + " id " + id + " given twice (line " + map[id].Line + ")");
				map[id] = r;
			}
			return map;
		}

		/// <summary>The frame body (without the length prefix).</summary>
		byte[] Encode(List<Rec> list, uint now, out string summary)
		{
			foreach (Rec r in list)
			{
				r.FrameTime = now;
				r.BaseTime = baseTime;
				r.Used.Clear();
			}
			List<Rec> skillsets = OfKind(list, "skillset"), queued = OfKind(list, "queued"),
				agents = OfKind(list, "agent"), logins = OfKind(list, "login"), pcLogins = OfKind(list, "pclogin"),
				agentCalls = OfKind(list, "agentcall"), calls = OfKind(list, "call"),
				configured = OfKind(list, "configured"), systems = OfKind(list, "system");
			Dictionary<long, Rec> skillsetById = ById(skillsets, "skillset", ushort.MaxValue);
			Dictionary<long, Rec> agentById = ById(agents, "agent", ushort.MaxValue);
			Dictionary<long, Rec> callById = ById(calls, "call", ushort.MaxValue);
			ById(configured, "configured agent", short.MaxValue);
			if (systems.Count > 1)
				throw new FormatException("line " + systems[1].Line + ": only one system record");

			// references must resolve (the server keys calls by access id and vb id)
			Dictionary<Rec, Rec> queuedSkillset = new Dictionary<Rec, Rec>(), callOf = new Dictionary<Rec, Rec>();
			Dictionary<Rec, Rec> agentOf = new Dictionary<Rec, Rec>();
			foreach (Rec q in queued)
			{
				queuedSkillset[q] = Find(skillsetById, q, "skillset", "skillset");
				callOf[q] = Find(callById, q, "call", "call");
			}
			foreach (Rec a in agentCalls)
			{
				agentOf[a] = Find(agentById, a, "agent", "agent");
				callOf[a] = Find(callById, a, "call", "call");
			}
			foreach (Rec l in logins)
				agentOf[l] = Find(agentById, l, "agent", "agent");
			foreach (Rec l in pcLogins)
				agentOf[l] = Find(agentById, l, "agent", "agent");

			Wire body = new Wire();
			body.U32(now);

			// skillsets (RealTimeSkillset.ReadFromStream)
			Wire section = new Wire();
			foreach (Rec s in skillsets)
			{
				long id = Id(s, "id", ushort.MaxValue);
				section.U8(1);
				section.U16(id);
				section.U8(s.Flag("allbusy"));
				section.U8(s.Num("enabled", 1, 0, 255));
				section.Str(s.Str("cdn", ""));
				section.Str(s.Str("name", ""));
				section.U8(s.Flag("cdnconflict"));
				section.U16(s.Num("newmsg", 0, 0, ushort.MaxValue));
				section.U16(s.Num("oldmsg", 0, 0, ushort.MaxValue));
				section.I32(s.Named("table", routingTables, 0));
				Stats(section, s, "mmcc.", skillsetStats);
				Stats(section, s, "pstn.", skillsetStats);
				section.U16(s.Num("next", 0, 0, ushort.MaxValue));

				// queued calls (RealTimeSkillsetCalls): count, then 22-byte records
				List<Rec> mine = queued.FindAll(delegate(Rec q) { return queuedSkillset[q] == s; });
				section.I32(mine.Count);
				foreach (Rec q in mine)
				{
					Rec call = callOf[q];
					section.U16(q.Num("line", call.Num("line", 1, 0, ushort.MaxValue), 0, ushort.MaxValue));
					section.U32(q.Time("arrive", AsTime(call.Time("insystem", "0"))));
					section.U32(q.Time("answer", "none"));
					section.U32(q.Num("ewt", 0, 0, uint.MaxValue));
					section.U16(q.Num("step", 0, 0, ushort.MaxValue));
					section.U16(Id(call, "id", ushort.MaxValue));
					section.I32(call.Num("vb", 0, int.MinValue, int.MaxValue));
				}

				// agents logged in to it (RealTimeSkillsetAgents): count, then u16 id + u8 busy
				List<Rec> members = new List<Rec>();
				foreach (Rec l in logins)
					if (l.Num("skillset", 0, 0, ushort.MaxValue) == id && !members.Contains(agentOf[l]))
						members.Add(agentOf[l]);
				foreach (Rec l in pcLogins)
					if (l.Num("skillset", 0, 0, ushort.MaxValue) == id && !members.Contains(agentOf[l]))
						members.Add(agentOf[l]);
				section.I32(members.Count);
				foreach (Rec a in members)
				{
					long activity = a.Named("activity", activities, 0);
					section.U16(Id(a, "id", ushort.MaxValue));
					section.U8(activity == 0 || activity == 1 || activity == 6 ? 0 : 1);
				}
			}
			body.Section(section);

			// logged-in agents (RealTimeLoggedInAgent.ReadFromStream)
			section = new Wire();
			foreach (Rec a in agents)
			{
				section.U8(1);
				section.U16(Id(a, "id", ushort.MaxValue));
				section.Str(a.Str("name", ""));
				section.I32(a.Named("type", agentTypes, 1));
				section.I32(a.Named("activity", activities, 0));
				section.U32(a.Time("since", "0"));
				section.U8(a.Flag("observed"));
				section.U32(a.Time("observedsince", "none"));
				section.U16(a.Num("observer", 0, 0, ushort.MaxValue));
				section.I32(a.Named("help", helpStates, 0));
				section.U32(a.Time("helpsince", "none"));
				section.U8(a.Flag("super"));
				section.I32(a.Named("f905", f905States, 0));
				section.U32(a.Time("f905since", "none"));
				section.I32(a.Named("f906", f906States, 0));
				section.U32(a.Time("f906since", "none"));
				Stats(section, a, "", agentStats);

				List<Rec> mine = agentCalls.FindAll(delegate(Rec c) { return agentOf[c] == a; });
				section.I32(mine.Count);
				foreach (Rec c in mine)
				{
					Rec call = callOf[c];
					section.U16(Id(call, "id", ushort.MaxValue));
					section.I32(call.Num("vb", 0, int.MinValue, int.MaxValue));
					section.U32(c.Time("start", "0"));
					section.U8(c.Num("active", 1, 0, 255));
					section.U32(c.Time("activestart", "0"));
					section.Str(c.Str("farend", ""));
				}
				foreach (List<Rec> loginList in new List<Rec>[] { logins, pcLogins })
				{
					mine = loginList.FindAll(delegate(Rec l) { return agentOf[l] == a; });
					section.I32(mine.Count);
					foreach (Rec l in mine)
					{
						section.U16(Id(l, "skillset", ushort.MaxValue));
						section.Str(l.Str("dn", ""));
						section.U8(l.Num("priority", 1, 0, 255));
						section.U8(l.Flag("autoans"));
						section.U8(l.Flag("autologout"));
						section.U32(l.Time("time", "0"));
					}
				}
			}
			body.Section(section);

			// calls (RealTimeCall.ReadFromStream), 72 bytes + strings each
			section = new Wire();
			foreach (Rec c in calls)
			{
				uint answered = c.Time("answered", "none");
				section.U16(Id(c, "id", ushort.MaxValue));
				section.I32(c.Num("vb", 0, int.MinValue, int.MaxValue));
				section.U16(c.Num("line", 1, 0, ushort.MaxValue));
				section.U16(c.Num("target", 0, 0, ushort.MaxValue));
				section.U8(c.Num("acd", 1, 0, 255));
				section.I32(c.Named("type", callTypes, 1));
				section.U32(c.Time("insystem", "0"));
				section.Str(c.Str("clid", ""));
				section.Str(c.Str("dnis", ""));
				section.U8(c.Flag("rule"));
				section.U32(answered);
				section.U8(c.Flag("primary"));
				section.U8(c.Flag("secondary"));
				section.U8(c.Flag("overflowed"));
				section.U8(c.Num("priority", 1, 0, 255));
				section.U8(c.Flag("browser"));
				section.U8(answered != 0 ? 1 : 0);
				section.U16(c.Num("skillset", 0, 0, ushort.MaxValue));
				section.U16(c.Num("prev", 0, 0, ushort.MaxValue));
				section.Str(c.Str("dn1", ""));
				section.I32(c.Named("dn1type", dnTypes, 0));
				section.Str(c.Str("dn2", ""));
				section.I32(c.Named("dn2type", dnTypes, 0));
				section.U16(c.Num("agent1", 0, 0, ushort.MaxValue));
				section.U16(c.Num("agent2", 0, 0, ushort.MaxValue));
				section.U8(c.Num("active", 1, 0, 255));
				section.U32(c.Time("activestart", AsTime(c.Time("insystem", "0"))));
				section.U8(c.Flag("delayans"));
				section.U32(c.Time("delayanssince", "none"));
			}
			body.Section(section);

			// configured agents, not logged in (RealTimeNonLoggedInAgent.ReadFromStream)
			section = new Wire();
			foreach (Rec a in configured)
			{
				section.U8(1);
				section.I16(Id(a, "id", short.MaxValue));
				section.Str(a.Str("name", ""));
				section.I32(a.Named("type", agentTypes, 1));
				section.U8(a.Flag("autoans"));
				section.U8(a.Flag("autologout"));
				section.U8(a.Flag("super"));
			}
			body.Section(section);

			// system (RealTimeSystem.ReadFromStream): 0 or exactly 41 bytes
			if (systems.Count == 0)
			{
				body.I32(0);
			}
			else
			{
				Rec s = systems[0];
				section = new Wire();
				section.U8(s.Flag("notify"));
				section.U32(s.Time("notifytime", "now"));
				section.I32(s.Num("dbqueue", 0, 0, int.MaxValue));
				section.U32(s.Time("errtime", "now"));
				Stats(section, s, "", systemStats);
				body.Section(section);
			}

			summary = skillsets.Count + " skillsets (" + queued.Count + " queued calls), " + agents.Count +
				" logged-in agents (" + logins.Count + " set logins, " + pcLogins.Count + " PC logins, " +
				agentCalls.Count + " agent calls), " + calls.Count + " calls, " + configured.Count +
				" configured agents, " + (systems.Count > 0 ? "system data" : "no system data");
			return body.ToArray();
		}
	}
}
