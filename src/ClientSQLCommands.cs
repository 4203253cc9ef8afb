using System;
using System.Data;
using System.Threading;

namespace CCRSAppSvr
{
	/// <summary>
	/// The queries of the reports and of the start-up check. Each member opens the connection if it
	/// is not open (and never closes it), runs one query and hands back its reader, whose columns
	/// are in the order the callers read them: the GlobalData.SQLSPROC positions, or the literal
	/// indexes of the callers. It returns 0, or -1 after logging an error, in which case the
	/// reader is an empty one, so a caller that only logs the error reads no rows.
	/// Times are UTC; a session is returned when it overlaps [start, end], an open session
	/// (NULL end) counting as overlapping when it started by end. Guids go as bytea.
	/// </summary>
	public class ClientSQLCommands
	{
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(ClientSQLCommands));

		private const string cParamGuid = "GUID";
		private const string cParamStart = "QSTART";
		private const string cParamEnd = "QEND";

		/// <summary>
		/// One row: major, minor, build (smallint each).
		/// </summary>
		public static int GET_CCRSDB_VER(IDbConnection conn, out IDataReader reader)
		{
			return Query("GET_CCRSDB_VER", conn, out reader, CommandType.Text,
				"select maj_ver, min_ver, rev_ver from ccrsdb_ver");
		}

		/// <summary>
		/// One row: newest data time, call center platform, platform version.
		/// </summary>
		public static int GET_SVR_CONN_INFO(IDbConnection conn, out IDataReader reader)
		{
			return Query("GET_SVR_CONN_INFO", conn, out reader, CommandType.Text,
				"select newestdata, cc_platform, cc_baseline from app_svr_conn_info");
		}

		/// <summary>
		/// One row: the earliest agent login, skill-set enable or call start, NULL when there is
		/// none. Rows dated 1970-01-01, the seed rows of databases from before 2.0.6, do not count.
		/// </summary>
		public static int GET_OLDEST_DATA(IDbConnection conn, out IDataReader reader)
		{
			return Query("GET_OLDEST_DATA", conn, out reader, CommandType.Text,
				"select least("
				+ "(select min(start_login) from agt where start_login > '1970-01-01 00:00:00'), "
				+ "(select min(enable_start) from ss where enable_start > '1970-01-01 00:00:00'), "
				+ "(select min(start_call) from call where start_call > '1970-01-01 00:00:00'))");
		}

		/// <summary>
		/// The agent logins overlapping the range, in login order; columns per
		/// GlobalData.SQLSPROC.*.GETALLLOGINS. The flags are read as text ('0' or '1').
		/// </summary>
		public static int GET_AGENT_LOGINS(IDbConnection conn, out IDataReader reader, DateTime start, DateTime end)
		{
			return Query("GET_AGENT_LOGINS", conn, out reader, CommandType.Text,
				"select guid, id, name, agt_type, super::text, auto_logout::text, auto_ans::text, start_login, end_login "
				+ "from agt where start_login <= :QEND and (end_login >= :QSTART or end_login is null) "
				+ "order by start_login",
				GlobalData.GetDBParam(cParamStart, start), GlobalData.GetDBParam(cParamEnd, end));
		}

		/// <summary>
		/// The idle sessions of one agent login: start, end.
		/// </summary>
		public static int GET_AGT_IDLE_SESSIONS(IDbConnection conn, out IDataReader reader, Guid agtLogin, DateTime start, DateTime end)
		{
			return Spans("GET_AGT_IDLE_SESSIONS", conn, out reader, "start_idle, end_idle", "agt_idle",
				"start_idle", "end_idle", agtLogin, start, end);
		}

		/// <summary>
		/// The wrap sessions of one agent login whose call is still stored: connection id, start,
		/// end (the database function get_agt_wrap_sessions).
		/// </summary>
		public static int GET_AGT_WRAP_SESSIONS(IDbConnection conn, out IDataReader reader, Guid agtLogin, DateTime start, DateTime end)
		{
			return Query("GET_AGT_WRAP_SESSIONS", conn, out reader, CommandType.StoredProcedure,
				"get_agt_wrap_sessions",
				GlobalData.GetDBParam(cParamGuid, agtLogin), GlobalData.GetDBParam(cParamStart, start),
				GlobalData.GetDBParam(cParamEnd, end));
		}

		/// <summary>
		/// The not-ready sessions of one agent login: start, end.
		/// </summary>
		public static int GET_AGT_NOT_READY_SESSIONS(IDbConnection conn, out IDataReader reader, Guid agtLogin, DateTime start, DateTime end)
		{
			return Spans("GET_AGT_NOT_READY_SESSIONS", conn, out reader, "start_not_ready, end_not_ready", "agt_not_ready",
				"start_not_ready", "end_not_ready", agtLogin, start, end);
		}

		/// <summary>
		/// The supervisor-mode sessions of one agent login: start, end.
		/// </summary>
		public static int GET_AGT_SUPER_MODE_SESSIONS(IDbConnection conn, out IDataReader reader, Guid agtLogin, DateTime start, DateTime end)
		{
			return Spans("GET_AGT_SUPER_MODE_SESSIONS", conn, out reader, "start_super_mode, end_super_mode", "agt_super_mode",
				"start_super_mode", "end_super_mode", agtLogin, start, end);
		}

		/// <summary>
		/// The monitoring sessions of one supervisor login: start, end.
		/// </summary>
		public static int GET_AGT_MONITOR_TIME_SESSIONS(IDbConnection conn, out IDataReader reader, Guid agtLogin, DateTime start, DateTime end)
		{
			return Spans("GET_AGT_MONITOR_TIME_SESSIONS", conn, out reader, "start_monitor, end_monitor", "agt_monitor_time",
				"start_monitor", "end_monitor", agtLogin, start, end);
		}

		/// <summary>
		/// The times one agent login was supervised: supervisor id, skill-set id, start, end.
		/// </summary>
		public static int GET_AGT_SUPERVISED_SESSIONS(IDbConnection conn, out IDataReader reader, Guid agtLogin, DateTime start, DateTime end)
		{
			return Spans("GET_AGT_SUPERVISED_SESSIONS", conn, out reader, "superid, ssid, start_supervised, end_supervised", "agt_supervised_info",
				"start_supervised", "end_supervised", agtLogin, start, end);
		}

		/// <summary>
		/// The skill-set logins of one agent login from a set: skill-set id, DN, priority, logout
		/// reason, login, logout. The DN sits just before the priority.
		/// </summary>
		public static int GET_AGT_SS_SET_LOGINS(IDbConnection conn, out IDataReader reader, Guid agtLogin, DateTime start, DateTime end)
		{
			return Spans("GET_AGT_SS_SET_LOGINS", conn, out reader, "ssid, dn, priority, logout_reason, login, logout", "agt_ss_set",
				"login", "logout", agtLogin, start, end);
		}

		/// <summary>
		/// The skill-set logins of one agent login from a PC: skill-set id, priority, logout
		/// reason, login, logout.
		/// </summary>
		public static int GET_AGT_SS_PC_LOGINS(IDbConnection conn, out IDataReader reader, Guid agtLogin, DateTime start, DateTime end)
		{
			return Spans("GET_AGT_SS_PC_LOGINS", conn, out reader, "ssid, priority, logout_reason, login, logout", "agt_ss_pc",
				"login", "logout", agtLogin, start, end);
		}

		/// <summary>
		/// The skill-set enable periods overlapping the range: guid, id, enable start, enable end,
		/// name, CDN, break time, delay answer, routing method, MWI DN, attendant DN.
		/// </summary>
		public static int GET_SS_INFO(IDbConnection conn, out IDataReader reader, DateTime start, DateTime end)
		{
			return Query("GET_SS_INFO", conn, out reader, CommandType.Text,
				"select guid, id, enable_start, enable_end, name, cdn, break_time, delay_ans, method, mwi_dn, attd_dn "
				+ "from ss where enable_start <= :QEND and (enable_end >= :QSTART or enable_end is null) "
				+ "order by id, enable_start",
				GlobalData.GetDBParam(cParamStart, start), GlobalData.GetDBParam(cParamEnd, end));
		}

		/// <summary>
		/// The lines of one skill-set enable period: line.
		/// </summary>
		public static int GET_SS_LINES(IDbConnection conn, out IDataReader reader, Guid ss)
		{
			return Query("GET_SS_LINES", conn, out reader, CommandType.Text,
				"select line from ss_line where guid = :GUID order by line",
				GlobalData.GetDBParam(cParamGuid, ss));
		}

		/// <summary>
		/// The agents of one skill-set enable period: agent id.
		/// </summary>
		public static int GET_SS_AGENTS(IDbConnection conn, out IDataReader reader, Guid ss)
		{
			return Query("GET_SS_AGENTS", conn, out reader, CommandType.Text,
				"select agt_id from ss_agt where guid = :GUID order by agt_id",
				GlobalData.GetDBParam(cParamGuid, ss));
		}

		/// <summary>
		/// The all-agents-busy spans of one skill-set enable period: start, end.
		/// </summary>
		public static int GET_SS_ALL_AGENTS_BUSY(IDbConnection conn, out IDataReader reader, Guid ss, DateTime start, DateTime end)
		{
			return Spans("GET_SS_ALL_AGENTS_BUSY", conn, out reader, "start_busy, end_busy", "ss_agt_busy_time",
				"start_busy", "end_busy", ss, start, end);
		}

		/// <summary>
		/// The spans of one skill-set enable period with no agent logged in: start, end.
		/// </summary>
		public static int GET_SS_NO_AGENTS_TIME(IDbConnection conn, out IDataReader reader, Guid ss, DateTime start, DateTime end)
		{
			return Spans("GET_SS_NO_AGENTS_TIME", conn, out reader, "start_no_agt, end_no_agt", "ss_no_agt_time",
				"start_no_agt", "end_no_agt", ss, start, end);
		}

		/// <summary>
		/// One row per connection of every call in the range, and one row with null connection
		/// columns for a call without connections in the range; calls and connections both follow
		/// the overlap rule. Rows of one call are adjacent, ordered by call start, then connection
		/// start. Columns: 0 call guid, 1 start_call, 2 end_call, 3 done_with_call,
		/// 4 final_disc_reason, 5 phys_line, 6 targ_line, 7 clid, 8 dnis, 9 clid_rule_line,
		/// 10 clid_rule_clid, 11 clid_rule_dnis, 12 connection guid, 13 dn, 14 dn_type,
		/// 15 start_conn, 16 end_conn, 17 call_type, 18 dev_type, 19 reason, 20 conn_count, 21 to 32
		/// the twelve blobs in table order (agt_info to browser_info).
		/// </summary>
		public static int GET_CALL_DATA(IDbConnection conn, out IDataReader reader, DateTime start, DateTime end)
		{
			return Query("GET_CALL_DATA", conn, out reader, CommandType.Text,
				"select c.guid, c.start_call, c.end_call, c.done_with_call, c.final_disc_reason, "
				+ "c.phys_line, c.targ_line, c.clid, c.dnis, c.clid_rule_line, c.clid_rule_clid, c.clid_rule_dnis, "
				+ "cc.guid, cc.dn, cc.dn_type, cc.start_conn, cc.end_conn, cc.call_type, cc.dev_type, cc.reason, cc.conn_count, "
				+ "cc.agt_info, cc.ac_info, cc.help_req_info, cc.help_req_resp_info, cc.ss_info, cc.ss_pri_info, "
				+ "cc.caller_input_rule_info, cc.supervised_info, cc.conf_info, cc.hold_info, cc.textchat_info, cc.browser_info "
				+ "from call c left join call_conn cc on cc.call_id = c.guid "
				+ "and cc.start_conn <= :QEND and (cc.end_conn >= :QSTART or cc.end_conn is null) "
				+ "where c.start_call <= :QEND and (c.end_call >= :QSTART or c.end_call is null) "
				+ "order by c.start_call, c.guid, cc.start_conn, cc.conn_count, cc.guid",
				GlobalData.GetDBParam(cParamStart, start), GlobalData.GetDBParam(cParamEnd, end));
		}

		/// <summary>
		/// The rows of table for one guid whose span [startColumn, endColumn] overlaps the range,
		/// an open span (NULL end) counting when it started by the range end; in start order.
		/// </summary>
		private static int Spans(string name, IDbConnection conn, out IDataReader reader, string columns, string table,
			string startColumn, string endColumn, Guid guid, DateTime start, DateTime end)
		{
			return Query(name, conn, out reader, CommandType.Text,
				"select " + columns + " from " + table + " where guid = :GUID and " + startColumn + " <= :QEND and ("
				+ endColumn + " >= :QSTART or " + endColumn + " is null) order by " + startColumn,
				GlobalData.GetDBParam(cParamGuid, guid), GlobalData.GetDBParam(cParamStart, start),
				GlobalData.GetDBParam(cParamEnd, end));
		}

		/// <summary>
		/// Opens conn when it is not open and runs the query. On an error the reader is an empty
		/// one and the result -1; an abort of the thread is passed on.
		/// </summary>
		private static int Query(string name, IDbConnection conn, out IDataReader reader, CommandType type, string sql,
			params IDataParameter[] parameters)
		{
			try
			{
				if (conn.State != ConnectionState.Open)
					conn.Open();
				IDbCommand cmd = conn.CreateCommand();
				cmd.CommandType = type;
				cmd.CommandText = sql;
				foreach (IDataParameter p in parameters)
					cmd.Parameters.Add(p);
				reader = cmd.ExecuteReader();
				return 0;
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception e)
			{
				log.Error("[20261213120000] ClientSQLCommands." + name + " failed", e);
				reader = new DataTable().CreateDataReader();
				return -1;
			}
		}
	}
}
