/*
 * Upgrades the application's PostgreSQL schema and data one revision at a time. Each public step
 * takes an open connection, runs all its work inside one transaction it begins itself, and returns
 * true on success or false on failure. From204To205 bumps the version row, recreates reinit_db,
 * and rewrites the time columns of the listed agent, call and ss tables from local time to UTC. It
 * does this either with in-place UPDATE commands or by dumping rows to a shared temporary file,
 * emptying the table and reloading it with COPY. From205To206 bumps the version again, adds a
 * one-row rotation table, removes foreign keys and triggers in favour of indexes and plain SQL
 * event functions, and installs a staged cleanup that trims old data as new calls arrive. The
 * helpers run in a fixed order on one connection, and each closes its data reader before issuing
 * its next command.
 */
using System;
using System.Collections;
using System.IO;
using System.Data;

namespace CCRSAppSvr
{
	/// <summary>
	/// Holds no instance state: every member is static. The only things the steps share are the
	/// connection passed in and the temporary file path /tmp/dbupg.sql used by the COPY-based
	/// helpers.
	/// </summary>
	public class DBUpgrade
	{
		/// <summary>
		/// One logger is shared by all steps; each message starts with a bracketed numeric tag that
		/// identifies the log site.
		/// </summary>
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(DBUpgrade));

		// Upgrade DB from 2.0.4 to 2.0.5
		// ==============================
		//   reads all values, converts the dates to UTC then bulk inserts UTC times
		public static bool From204To205(IDbConnection conn)
		{
			// Any exception other than a thread abort is logged and turned into a false return, so
			// the caller learns of a failed upgrade only through the returned value.
			try
			{
				// The transaction spans the version bump, the function rebuild and every table
				// rewrite. Commit is reached only when all of them finished without throwing; on
				// any exception the method leaves before Commit.
				IDbTransaction tran = conn.BeginTransaction();
				// This one command object is reused for the three statements below by resetting
				// CommandText; every helper creates its own commands on the same connection.
				IDbCommand cmd = conn.CreateCommand();

				log.Info("[20051104125500] Upgrading DB from 2.0.4 to 2.0.5");
				log.Info("[20051104125600] Beginning upgrade DB Transaction");

				// first update the ccrsdb_version
				cmd.CommandText = "UPDATE ccrsdb_ver SET rev_ver=5";
				cmd.CommandType = CommandType.Text;		   
				// The version row changes first, but it is committed together with the data
				// changes, not on its own.
				cmd.ExecuteNonQuery();

				// drop the reinit_db function and recreate it
				cmd.CommandText = "DROP FUNCTION reinit_db()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// The recreated body empties agt, call and ss, truncates app_svr_conn_info,
				// reseeds through the seed_* functions, and puts back a single default
				// app_svr_conn_info row with the epoch time and two placeholder names.
				cmd.CommandText = "CREATE FUNCTION reinit_db() RETURNS void"
					+ "\n    AS $$\n"
					+ "delete from agt;\n"
					+ "delete from call;\n"
					+ "delete from ss;\n"
					+ "truncate table app_svr_conn_info;\n"
					+ "select * from seed_call_table();\n"
					+ "select * from seed_agt_table();\n"
					+ "select * from seed_ss_table();\n"
					+ "insert into app_svr_conn_info values ('1970-01-01 00:00:00', 'Unknown', 'Unknown');\n"
					+ "$$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();

				// The helpers run strictly one after another. Each COPY-based helper recreates
				// /tmp/dbupg.sql from scratch, writes its rows, and has the server load them
				// before the next helper overwrites the file.
				UpdateAgt204To205(conn);
				// Called once per variant: true rewrites agt_ss_pc, and false rewrites agt_ss_set,
				// whose rows carry an extra dn column.
				UpdateAgentLogin204To205(true, conn);
				UpdateAgentLogin204To205(false, conn);
				UpdateAgtWrap204To205(conn);
				UpdateAgtSupervisedInfo204To205(conn);

				// These four agent tables have exactly the columns key, start time and end time,
				// so one generic helper handles them when given the column names.
				UpdateBasicTable204To205("agt_idle", "guid", "start_idle", "end_idle", conn);
				UpdateBasicTable204To205("agt_monitor_time", "guid", "start_monitor", "end_monitor", conn);
				UpdateBasicTable204To205("agt_not_ready", "guid", "start_not_ready", "end_not_ready", conn);
				UpdateBasicTable204To205("agt_super_mode", "guid", "start_super_mode", "end_super_mode", conn);

				// call, call_conn and ss, like agt above, are updated row by row in place instead
				// of being emptied and reloaded.
				UpdateCall204To205(conn);
				UpdateCallConn204To205(conn);
				UpdateSS204To205(conn);
				
				// The two ss time tables also fit the key, start, end layout of the generic
				// helper.
				UpdateBasicTable204To205("ss_agt_busy_time", "guid", "start_busy", "end_busy", conn);
				UpdateBasicTable204To205("ss_no_agt_time", "guid", "start_no_agt", "end_no_agt", conn);
				
				log.Info("[20051104130600] Commiting DB Transaction");
				// Reached only when every step above returned without throwing.
				tran.Commit();
				
			}
			catch (System.Threading.ThreadAbortException)
			{
				// A thread abort is logged and rethrown, so it keeps propagating to the caller
				// instead of becoming a false return. This handler must stay ahead of the general
				// Exception handler, which would otherwise match the abort first.
				log.Error("[20051104130900] Thread abort exception while upgrading from 2.0.4 to 2.0.5. Upgrade not complete");
				throw;
			}
			catch (System.Exception e)
			{
				// The exception object is passed to the logger so its details reach the log. The
				// transaction is left uncommitted.
				log.Error("[20051104130701] Exception upgrading DB from 2.0.4 to 2.0.5. Upgrade not complete", e);
				return false;
			}
			finally
			{
				// Runs on success, failure and abort alike. It removes whatever the last
				// COPY-based helper left in the shared file; if no helper got as far as creating
				// it, nothing is deleted.
				if (File.Exists("/tmp/dbupg.sql"))
				{
					File.Delete("/tmp/dbupg.sql");
				}
			}

			// Logged only on the path where Commit returned.
			log.Info("[20051104130700] Finished DB Upgrade successfully");

			return true;
		}
		/// <summary>
		/// Converts start_call, and also end_call and done_with_call when they are not null, from
		/// local time to UTC for every call row whose start is not the epoch sentinel. It builds
		/// one UPDATE per row; rows holding the sentinel start keep their stored values.
		/// </summary>
		private static void UpdateCall204To205(IDbConnection conn)
		{
			log.Info("[20051104130702] Updating call");
			IDbCommand cmd = conn.CreateCommand();
			// The call table is updated in place rather than reloaded with COPY. The updates are
			// gathered while reading and run once the reader is closed, as the connection carries
			// one command at a time.
			cmd.CommandText = "select guid, start_call, end_call, done_with_call from call where start_call <> '1970-01-01 00:00:00'";
			cmd.CommandType = CommandType.Text;
			IDataReader reader = cmd.ExecuteReader();
			// Holds one prepared command per row until the reader is closed, so memory use grows
			// with the number of selected call rows.
			ArrayList updates = new ArrayList();
			long count = 0;
			while(reader.Read())
			{
				// The key is read as a raw byte array, so guid must come back from the provider as
				// bytea.
				byte[] guid = (byte[])reader[0];
				DateTime start_call = reader.GetDateTime(1);
				IDbCommand updCmd = conn.CreateCommand();
				updCmd.CommandType = CommandType.Text;
				// ToUniversalTime treats the value read as local time on the machine running this
				// code. With a local offset of UTC-05:00, 10:15:30 becomes 15:15:30. The format
				// keeps whole seconds only, so 10:15:30.750 is written as 15:15:30.
				string sql = "update call set start_call = '" + start_call.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "'";
				// The SET list always contains start_call; the other two columns are appended only
				// when not null. A null end or done time therefore stays null instead of being
				// overwritten.
				if (!reader.IsDBNull(2))
				{
					DateTime end_call = reader.GetDateTime(2);
					sql = sql + ", end_call = '" + end_call.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "'";
				}
				if (!reader.IsDBNull(3))
				{
					DateTime done_with_call = reader.GetDateTime(3);
					sql = sql + ", done_with_call = '" + done_with_call.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "'";
				}
				// The row is matched on guid through a bytea cast of the string form of the key.
				// GlobalData.ToByteAString doubles each backslash, so the literal is an E'' string,
				// which undoes that whatever standard_conforming_strings says.
				sql = sql + " where guid = cast (E'" + GlobalData.ToByteAString(guid) + "' as bytea)";
				updCmd.CommandText = sql;
				updates.Add(updCmd);

				count++;
				// Progress is logged at every 5000th row (5000, 10000, and so on); a table with
				// 4999 selected rows logs nothing here.
				if ((count % 5000) == 0)
				{
					log.Info("[20051104130703] processed " + count.ToString() + " call records");
				}
			}
			reader.Close();
			// Each update matches rows by guid. If several rows share a key, all of them receive
			// the converted values read from this one row.
			foreach (IDbCommand updCmd in updates)
				updCmd.ExecuteNonQuery();

		}
		/// <summary>
		/// Uses the same select-then-update pattern as UpdateCall204To205, for call_conn.
		/// start_conn is always converted and end_conn only when present; rows whose start is the
		/// epoch are not selected and keep their values.
		/// </summary>
		private static void UpdateCallConn204To205(IDbConnection conn)
		{
			log.Info("[20051104130704] Updating call_conn");
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = "select guid, start_conn, end_conn from call_conn where start_conn <> '1970-01-01 00:00:00'";
			cmd.CommandType = CommandType.Text;
			IDataReader reader = cmd.ExecuteReader();
			ArrayList updates = new ArrayList();
			long count = 0;
			while(reader.Read())
			{
				byte[] guid = (byte[])reader[0];
				DateTime start_conn = reader.GetDateTime(1);
				IDbCommand updCmd = conn.CreateCommand();
				updCmd.CommandType = CommandType.Text;
				// Two command shapes replace an appended SET list. With end_conn present, both
				// columns are rewritten; otherwise only start_conn is set and the null end is left
				// alone.
				if (!reader.IsDBNull(2))
				{
					DateTime end_conn = reader.GetDateTime(2);
					updCmd.CommandText = "update call_conn set start_conn = '" + start_conn.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") 
						+ "', end_conn = '" + end_conn.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") 
						+ "' where guid = cast (E'" + GlobalData.ToByteAString(guid) + "' as bytea)";
				}
				else
				{
					updCmd.CommandText = "update call_conn set start_conn = '" + start_conn.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") 
						+ "' where guid = cast (E'" + GlobalData.ToByteAString(guid) + "' as bytea)";
				}
				updates.Add(updCmd);

				count++;
				// Same 5000-row progress interval as the call table.
				if ((count % 5000) == 0)
				{
					log.Info("[20051104130705] processed " + count.ToString() + " call_conn records");
				}
			}
			// Closing here frees the connection for the queued updates that follow.
			reader.Close();
			foreach (IDbCommand updCmd in updates)
				updCmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Converts agt.start_login and, when set, end_login to UTC with the select-then-update
		/// pattern. Agent rows whose start_login equals the epoch are not selected and keep their
		/// stored values.
		/// </summary>
		private static void UpdateAgt204To205(IDbConnection conn)
		{
			log.Info("[20051104130706] Updating agt");
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = "select guid, start_login, end_login from agt where start_login <> '1970-01-01 00:00:00'";
			cmd.CommandType = CommandType.Text;
			IDataReader reader = cmd.ExecuteReader();
			ArrayList updates = new ArrayList();
			long count = 0;
			while(reader.Read())
			{
				byte[] guid = (byte[])reader[0];
				DateTime start_login = reader.GetDateTime(1);
				IDbCommand updCmd = conn.CreateCommand();
				updCmd.CommandType = CommandType.Text;
				// A null end_login marks an agent still logged in; that row gets only its start
				// converted.
				if (!reader.IsDBNull(2))
				{
					DateTime end_login = reader.GetDateTime(2);
					updCmd.CommandText = "update agt set start_login = '" + start_login.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") 
						+ "', end_login = '" + end_login.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") 
						+ "' where guid = cast (E'" + GlobalData.ToByteAString(guid) + "' as bytea)";
				}
				else
				{
					updCmd.CommandText = "update agt set start_login = '" + start_login.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") 
						+ "' where guid = cast (E'" + GlobalData.ToByteAString(guid) + "' as bytea)";
				}
				updates.Add(updCmd);

				count++;
				if ((count % 5000) == 0)
				{
					log.Info("[20051104130707] processed " + count.ToString() + " agent records");
				}
			}
			// The queued agent updates run only after the full result set has been read.
			reader.Close();
			foreach (IDbCommand updCmd in updates)
				updCmd.ExecuteNonQuery();

		}
		/// <summary>
		/// Converts ss.enable_start and, when set, enable_end to UTC in place. ss rows whose
		/// enable_start is the epoch are skipped.
		/// </summary>
		private static void UpdateSS204To205(IDbConnection conn)
		{
			log.Info("[20051104130708] Updating ss");
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = "select guid, enable_start, enable_end from ss where enable_start <> '1970-01-01 00:00:00'";
			cmd.CommandType = CommandType.Text;
			IDataReader reader = cmd.ExecuteReader();
			ArrayList updates = new ArrayList();
			long count = 0;
			while(reader.Read())
			{
				byte[] guid = (byte[])reader[0];
				DateTime enable_start = reader.GetDateTime(1);
				IDbCommand updCmd = conn.CreateCommand();
				updCmd.CommandType = CommandType.Text;
				// A null enable_end marks a session still enabled; that row keeps the null and
				// gets only its start converted.
				if (!reader.IsDBNull(2))
				{
					DateTime enable_end = reader.GetDateTime(2);
					updCmd.CommandText = "update ss set enable_start = '" + enable_start.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") 
						+ "', enable_end = '" + enable_end.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") 
						+ "' where guid = cast (E'" + GlobalData.ToByteAString(guid) + "' as bytea)";
				}
				else
				{
					updCmd.CommandText = "update ss set enable_start = '" + enable_start.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") 
						+ "' where guid = cast (E'" + GlobalData.ToByteAString(guid) + "' as bytea)";
				}
				updates.Add(updCmd);

				count++;
				if ((count % 5000) == 0)
				{
					log.Info("[20051104130709] processed " + count.ToString() + " ss records");
				}
			}
			// Closed before the queued updates run, as in the other in-place helpers.
			reader.Close();
			foreach (IDbCommand updCmd in updates)
				updCmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Rewrites agt_wrap through the shared file. Rows are dumped in COPY text format with
		/// converted times, the table is emptied, and the file is loaded back. The delete removes
		/// every row, but only rows with a non-null start_wrap other than the epoch were written,
		/// so rows with an epoch start_wrap are not restored.
		/// </summary>
		private static void UpdateAgtWrap204To205(IDbConnection conn)
		{
			// File.Create truncates any copy left by a previous helper, so each reload starts from
			// an empty file.
			FileStream fout = File.Create("/tmp/dbupg.sql");
			StreamWriter writer = new StreamWriter(fout);

			log.Info("[20051104130710] Updating table agt_wrap");
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = "select guid, conn_id, start_wrap, end_wrap from agt_wrap where start_wrap <> '1970-01-01 00:00:00'";
			cmd.CommandType = CommandType.Text;
			IDataReader reader = cmd.ExecuteReader();
			// Each output line is guid, conn_id, start_wrap and end_wrap, separated by tabs and
			// ended by a newline. COPY without a column list maps the fields to the table's
			// columns in order, so this order must match agt_wrap's columns exactly.
			while(reader.Read())
			{
				byte[] guid = (byte[])reader[0];
				byte[] conn_id = (byte[])reader[1];
				
				// Keys are written in the same string form that the update-based helpers cast to
				// bytea.
				writer.Write(GlobalData.ToByteAString(guid) + "\t");
				writer.Write(GlobalData.ToByteAString(conn_id) + "\t");

				DateTime start_wrap = reader.GetDateTime(2);
				writer.Write(start_wrap.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\t");
				if (!reader.IsDBNull(3))
				{
					DateTime end_wrap = reader.GetDateTime(3);
					writer.Write(end_wrap.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\n");
				}
				else
				{
					// Backslash-N is COPY's text-format marker for null, so an open wrap session
					// is reloaded with a null end_wrap.
					writer.Write("\\N\n");
				}
			}

			// The reader must be closed before the delete below can run on the same connection.
			reader.Close();
			// Closing the writer flushes its buffered rows to disk; without this, the server could
			// read an incomplete file.
			writer.Close();
			fout.Close();

			cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = "delete from agt_wrap";
			// Deletes all rows, including those the SELECT skipped.
			cmd.ExecuteNonQuery();

			log.Info("[20051104130712] Inserting updated agt_wrap data");
			cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			// This is server-side COPY: the database server process opens this path itself. The
			// file written above must therefore exist at the same path on the server's file system
			// and be readable by that process.
			cmd.CommandText = "COPY agt_wrap FROM '/tmp/dbupg.sql'";
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Rewrites agt_ss_pc or agt_ss_set through the shared file, converting login and, when
		/// present, logout to UTC. isPC picks the table and decides whether dn is included. As in
		/// the other COPY-based helpers, the table is emptied completely and only rows whose login
		/// is not the epoch come back.
		/// </summary>
		private static void UpdateAgentLogin204To205(bool isPC, IDbConnection conn)
		{
			FileStream fout = File.Create("/tmp/dbupg.sql");
			StreamWriter writer = new StreamWriter(fout);

			IDbCommand cmd = conn.CreateCommand();
			IDataReader reader;
			DateTime login;
			DateTime logout;
			byte[] guid;
			int ssid, priority, logout_reason;
			string dn;
			string table;

			if (isPC)
				table = "agt_ss_pc";
			else
				table = "agt_ss_set";

			// can only filter on one date column so logged out before logged in doesn't matter
			log.Info("[20051104130800] Updating table " + table);

			// The select adds dn last, at index 6, for agt_ss_set. The file places it right after
			// ssid instead, because COPY without a column list fills the table's columns in their
			// declared order. That order matches the one agt_ss_set_login inserts in From205To206.
			string sqlwrite = "select guid, ssid,  priority, logout_reason, login, logout";
			if (!isPC)
			{
				sqlwrite = sqlwrite + ", dn";
			}
			sqlwrite = sqlwrite + " from " + table + " where login <> '1970-01-01 00:00:00'";
			cmd.CommandText = sqlwrite;
			cmd.CommandType = CommandType.Text;
			reader = cmd.ExecuteReader();
			while(reader.Read())
			{
				guid = (byte[])reader[0];
				writer.Write(GlobalData.ToByteAString(guid) + "\t");

				// ssid, priority and logout_reason are read with GetInt16 and no null check, so
				// these columns are expected to hold non-null smallint values.
				ssid = reader.GetInt16(1);
				priority = reader.GetInt16(2);
				logout_reason = reader.GetInt16(3);
				login = reader.GetDateTime(4);

				writer.Write(ssid.ToString() + "\t");
				if (!isPC)
				{
					// Trim removes surrounding spaces, such as the blank padding of a fixed-width
					// character value, before dn goes into the file.
					dn = reader.GetString(6).Trim();
					writer.Write(dn + "\t");
				}
				writer.Write(priority.ToString() + "\t");
				writer.Write(logout_reason.ToString() + "\t");
				// Same conversion as elsewhere: at a local offset of UTC+02:00, a login at
				// 08:30:00 is written as 06:30:00.
				writer.Write(login.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\t");

				// Index 5 is logout in both variants, although in the file it is written after dn
				// and the other fields.
				if (!reader.IsDBNull(5))
				{
					logout = reader.GetDateTime(5);
					writer.Write(logout.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\n");
				}
				else
				{
					// An open login session is reloaded with a null logout.
					writer.Write("\\N\n");
				}
			}
			reader.Close();
			writer.Close();
			fout.Close();

			cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			// table is one of the two fixed names chosen above.
			cmd.CommandText = "delete from " + table;
			cmd.ExecuteNonQuery();

			log.Info("[20051104130802] Inserting updated " + table + " data");
			cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			// The server loads the file written for this table; it is overwritten by the next
			// helper.
			cmd.CommandText = "COPY " + table + " FROM '/tmp/dbupg.sql'";
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Rewrites agt_supervised_info through the shared file, with columns guid, superid, ssid,
		/// start_supervised and end_supervised, and converts the two times to UTC. Rows whose
		/// start_supervised is the epoch are deleted and not reloaded.
		/// </summary>
		private static void UpdateAgtSupervisedInfo204To205(IDbConnection conn)
		{
			FileStream fout = File.Create("/tmp/dbupg.sql");
			StreamWriter writer = new StreamWriter(fout);

			// can only filter on one date column so logged out before logged in doesn't matter
			log.Info("[20051121093700] Updating table agt_supervised_info");
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = "select guid, superid, ssid, start_supervised, end_supervised from agt_supervised_info where start_supervised <> '1970-01-01 00:00:00'";
			cmd.CommandType = CommandType.Text;
			IDataReader reader = cmd.ExecuteReader();
			while(reader.Read())
			{
				byte[] guid = (byte[])reader[0];
				writer.Write(GlobalData.ToByteAString(guid) + "\t");

				// superid and ssid go into the file as plain decimal text. GetInt16 expects them
				// to be non-null smallints.
				writer.Write(reader.GetInt16(1).ToString() + "\t");
				writer.Write(reader.GetInt16(2).ToString() + "\t");

				DateTime start_supervised = reader.GetDateTime(3);
				writer.Write(start_supervised.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\t");
				// A null end_supervised becomes the COPY null marker below.
				if (!reader.IsDBNull(4))
				{
					DateTime end_supervised = reader.GetDateTime(4);
					writer.Write(end_supervised.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\n");
				}
				else
				{
					writer.Write("\\N\n");
				}
			}

			// Reader, writer and file are closed in that order before the connection runs the
			// delete and the server reads the file.
			reader.Close();
			writer.Close();
			fout.Close();

			cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = "delete from agt_supervised_info";
			cmd.ExecuteNonQuery();

			log.Info("[20051121093701] Inserting updated agt_supervised_info data");
			cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			// Field order in the file must equal the table's column order, because no column list
			// is given.
			cmd.CommandText = "COPY agt_supervised_info FROM '/tmp/dbupg.sql'";
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Generic COPY rewrite for tables whose full column list is exactly key, start time and
		/// end time, in that order. Column and table names are spliced into the SQL as given, and
		/// each row becomes three tab-separated fields. Example for agt_idle on a machine at
		/// UTC+01:00: a row with start 09:00:00 and a null end is written with start 08:00:00 and
		/// the null marker, and is reloaded that way.
		/// </summary>
		private static void UpdateBasicTable204To205(string table, string guidCol, string startCol, string endCol, IDbConnection conn)
		{
			FileStream fout = File.Create("/tmp/dbupg.sql");
			StreamWriter writer = new StreamWriter(fout);

			log.Info("[20051104130803] Updating table " + table);
			IDbCommand cmd = conn.CreateCommand();
			// Only rows whose start column differs from the epoch are selected; a null start is
			// not selected either, because the comparison with null is not true.
			cmd.CommandText = "select " + guidCol + ", " + startCol + ", " + endCol + 
				" from " + table + " where " + startCol + " <> '1970-01-01 00:00:00'";
			cmd.CommandType = CommandType.Text;
			IDataReader reader = cmd.ExecuteReader();

			DateTime start, end;
			byte[] guid;

			// The end column is the only one checked for null; key and start are read directly.
			while(reader.Read())
			{
				guid = (byte[])reader[0];
				start = reader.GetDateTime(1);
				
				writer.Write(GlobalData.ToByteAString(guid) + "\t");
				writer.Write(start.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\t");
				if (!reader.IsDBNull(2))
				{
					end = reader.GetDateTime(2);
					writer.Write(end.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\n");
				}
				else
				{
					writer.Write("\\N\n");
				}
			}

			reader.Close();
			writer.Close();
			fout.Close();

			cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			// Deletes every row, so rows with the epoch start, which the SELECT skipped, are gone
			// after the reload.
			cmd.CommandText = "delete from " + table;
			cmd.ExecuteNonQuery();

			log.Info("[20051104130805] Inserting updated " + table + " data");
			cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			// The three file fields fill the table's three columns in order.
			cmd.CommandText = "COPY " + table + " FROM '/tmp/dbupg.sql'";
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Changes schema and stored functions only; no row data is converted. Like From204To205,
		/// it runs every statement in one transaction on a single reused command and returns false
		/// on any exception other than a thread abort.
		/// </summary>
		public static bool From205To206(IDbConnection conn)
		{
			try
			{
				// Commit at the end is reached only if every CREATE, ALTER and DROP below
				// succeeds.
				IDbTransaction tran = conn.BeginTransaction();
				IDbCommand cmd = conn.CreateCommand();

				log.Info("[20060209143000] Upgrading DB from 2.0.5 to 2.0.6");
				log.Info("[20060209143001] Beginning upgrade DB Transaction");

				// first update the ccrsdb_version
				cmd.CommandText = "UPDATE ccrsdb_ver SET rev_ver=6";
				cmd.CommandType = CommandType.Text;		   
				cmd.ExecuteNonQuery();

				// del_from_table holds the rotation state for the cleanup functions defined below:
				// count cycles through 0..9 and id through 0..12. It gets exactly one row, (0, 0),
				// here. The functions read it with scalar subselects, which raise an error if the
				// table ever holds more than one row.
				cmd.CommandText = "CREATE TABLE del_from_table (\ncount smallint,\nid smallint\n) WITHOUT OIDS";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "insert into del_from_table values(cast (0 as smallint), cast (0 as smallint))";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();

				// With these constraints gone, the per-table cleanup functions below can delete
				// rows from agt, ss, call or call_conn while child rows still refer to them.
				cmd.CommandText = "alter table only agt_idle drop constraint fk_agt_idle_agt";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "alter table only agt_monitor_time drop constraint fk_agt_monitor_time_agt";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "alter table only agt_not_ready drop constraint fk_agt_not_ready_agt";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "alter table only agt_ss_pc drop constraint fk_agt_ss_pc_agt";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "alter table only agt_ss_set drop constraint fk_agt_ss_set_agt";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "alter table only agt_supervised_info drop constraint fk_agt_supervised_info_agt";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "alter table only agt_wrap drop constraint fk_agt_wrap_agt";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "alter table only ss_agt_busy_time drop constraint fk_ss_agt_busy_time_ss";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "alter table only ss_no_agt_time drop constraint fk_ss_no_agt_time_ss";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "alter table only call_conn drop constraint fk_call_conn_call";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "alter table only agt_wrap drop constraint fk_agt_wrap_conn";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();

				// drop triggers
				cmd.CommandText = "drop TRIGGER agt_busy_update_trigger ON ss_agt_busy_time";
				// The triggers go before their trigger functions, which are dropped further down.
				// PostgreSQL refuses to drop a function that a trigger still uses unless CASCADE
				// is given.
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop TRIGGER agt_idle_update_trigger ON agt_idle";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop TRIGGER agt_monitor_update_trigger ON agt_monitor_time";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop TRIGGER agt_not_ready_update_trigger ON agt_not_ready";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop TRIGGER agt_ss_pc_update_trigger ON agt_ss_pc";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop TRIGGER agt_ss_set_update_trigger ON agt_ss_set";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop TRIGGER agt_super_mode_update_trigger ON agt_super_mode";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop TRIGGER agt_supervised_update_trigger ON agt_supervised_info";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop TRIGGER agt_update_trigger ON agt";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop TRIGGER agt_wrap_update_trigger ON agt_wrap";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop TRIGGER call_update_trigger ON call";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop TRIGGER ss_no_agt_update_trigger ON ss_no_agt_time";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop TRIGGER ss_update_trigger ON ss";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();

				// Create Indexes
				cmd.CommandText = "create index i_call_call_end on call using btree(end_call)";
				// The indexes cover the end-time columns the cleanup functions filter on, as well
				// as start and guid columns used by lookups such as get_agt_wrap_sessions.
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "create index i_agt_wrap_guid on agt_wrap using btree(guid)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "create index i_agt_wrap_end_wrap on agt_wrap using btree(end_wrap)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "create index i_call_start_call on call using btree(start_call)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "create index i_agt_ss_pc_logout on agt_ss_pc using btree(logout)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "create index i_agt_ss_set_logout on agt_ss_set using btree(logout)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "create index i_agt_super_mode_end_super_mode on agt_super_mode using btree(end_super_mode)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "create index i_ss_enable_end on ss using btree(enable_end)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "create index i_ss_agt_busy_time_end_busy on ss_agt_busy_time using btree(end_busy)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "create index i_ss_no_agt_time_end_no_agt on ss_no_agt_time using btree(guid)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "create index i_call_conn_end_conn on call_conn using btree(end_conn)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();

				// =============
				// define functions
				// =============

				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_oldest_call_data() RETURNS timestamp without time zone"
					+ "\n    AS $$\n"
					+ "declare\n"
					+ "    c_rec record;\n"
					+ "    callcount int;\n"
					+ "    endTime timestamp without time zone;\n"
					+ "begin\n"
					+ "    select count(*) into callcount from call;\n"
					+ "    if(callcount > 16000) then\n"
					+ "        for c_rec in (select guid, end_call from call where end_call is not null and done_with_call is not null order by end_call asc limit (callcount - 16000)) loop\n"
					+ "            endTime = c_rec.end_call;\n"
					+ "        end loop;\n"
					+ "\n"
					+ "        return endTime;\n"
					+ "    else\n"
					+ "        return (cast ('1970-01-01 00:00:00' as timestamp without time zone));\n"
					+ "    end if;\n"
					+ "end;\n"
					+ "$$ language plpgsql;\n";
				// delete_oldest_call_data, built above, picks a cutoff time. With more than 16000
				// calls, it walks the oldest (count minus 16000) finished calls by end_call and
				// returns the end_call of the last one; otherwise it returns the epoch. Example:
				// 16500 calls give a limit of 500, and the 500th oldest finished end_call is
				// returned. If no call qualifies, endTime is never assigned and the result is
				// null.
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// Each per-table cleanup takes that cutoff, deletes closed rows of its own table
				// that end at or before it, and also deletes finished calls up to it. This one
				// uses end_login for agt.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_agt(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "    delete from agt where end_login is not null and end_login <= $1;\n"
					+ "    delete from call where end_call is not null and done_with_call is not null and end_call <= $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// Same shape for agt_idle. A call with a null end_call is never deleted here,
				// because the comparison end_call <= $1 is not true for null.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_agt_idle(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "delete from agt_idle where end_idle is not null and end_idle <= $1;\n"
					+ "delete from call where done_with_call is not null and end_call <= $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_agt_monitor_time(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "delete from agt_monitor_time where end_monitor is not null and end_monitor <= $1;\n"
					+ "delete from call where done_with_call is not null and end_call <= $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_agt_not_ready(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "delete from agt_not_ready where end_not_ready is not null and end_not_ready <= $1;\n"
					+ "delete from call where done_with_call is not null and end_call <= $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_agt_ss_pc(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "delete from agt_ss_pc where logout is not null and logout <= $1;\n"
					+ "delete from call where done_with_call is not null and end_call <= $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_agt_ss_set(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "delete from agt_ss_set where logout is not null and logout <= $1;\n"
					+ "delete from call where done_with_call is not null and end_call <= $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_agt_super_mode(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "delete from agt_super_mode where end_super_mode is not null and end_super_mode <= $1;\n"
					+ "delete from call where done_with_call is not null and end_call <= $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_agt_supervised_info(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "delete from agt_supervised_info where end_supervised is not null and end_supervised <= $1;\n"
					+ "delete from call where done_with_call is not null and end_call <= $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_ss(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "delete from ss where enable_end is not null and enable_end <= $1;\n"
					+ "delete from call where done_with_call is not null and end_call <= $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_ss_agt_busy_time(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "delete from ss_agt_busy_time where end_busy is not null and end_busy <= $1;\n"
					+ "delete from call where done_with_call is not null and end_call <= $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_ss_no_agt_time(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "delete from ss_no_agt_time where end_no_agt is not null and end_no_agt <= $1;\n"
					+ "delete from call where done_with_call is not null and end_call <= $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// The call_conn cleanup deletes old calls first. It then deletes only connections
				// that ended before the cutoff and whose call row no longer exists. The comparison
				// is strict here, so a connection ending exactly at the cutoff is kept.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_call_conn(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "delete from call where done_with_call is not null and end_call <= $1;\n"
					+ "delete from call_conn where end_conn < $1 and ((select count(*) from call where guid = call_id) = 0);\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data_agt_wrap(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "delete from agt_wrap where end_wrap is not null and end_wrap <= $1;\n"
					+ "delete from call where done_with_call is not null and end_call <= $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// delete_old_data runs one per-table cleanup per invocation, chosen by
				// del_from_table.id, and then advances id modulo 13. Id 0 is agt, 1 is agt_ss_pc,
				// and so on through 12, agt_wrap, then back to 0. Thirteen invocations therefore
				// trim every table once, and each invocation also trims finished calls.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_old_data(timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "select id,\n"
					+ "    case when id=0 then (select * from delete_old_data_agt($1))\n"
					+ "        when id=1 then (select * from delete_old_data_agt_ss_pc($1))\n"
					+ "        when id=2 then (select * from delete_old_data_agt_ss_set($1))\n"
					+ "        when id=3 then (select * from delete_old_data_agt_supervised_info($1))\n"
					+ "        when id=4 then (select * from delete_old_data_ss($1))\n"
					+ "        when id=5 then (select * from delete_old_data_agt_idle($1))\n"
					+ "        when id=6 then (select * from delete_old_data_agt_monitor_time($1))\n"
					+ "        when id=7 then (select * from delete_old_data_agt_not_ready($1))\n"
					+ "        when id=8 then (select * from delete_old_data_agt_super_mode($1))\n"
					+ "        when id=9 then (select * from delete_old_data_ss_agt_busy_time($1))\n"
					+ "        when id=10 then (select * from delete_old_data_ss_no_agt_time($1))\n"
					+ "        when id=11 then (select * from delete_old_data_call_conn($1))\n"
					+ "        when id=12 then (select * from delete_old_data_agt_wrap($1))\n"
					+ "        end\n    from del_from_table;\n\n"
					+ "    update del_from_table set id=(((select id from del_from_table) + 1) % 13);\n$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// delete_oldest_data always advances count modulo 10, but computes a cutoff and
				// runs delete_old_data only when count was 0, so cleanup happens on one invocation
				// in ten. With the 13-way rotation, a given table is trimmed once every 130
				// invocations: the 1st invocation trims agt, the 11th agt_ss_pc, and the 131st agt
				// again.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION delete_oldest_data() RETURNS void"
					+ "\n    AS $$\n"
					+ "select count,\n"
					+ "    case when count=0 then (select * from delete_old_data((select * from delete_oldest_call_data())))\n"
					+ "        end\n"
					+ "    from del_from_table;\n\n"
					+ "    update del_from_table set count=(((select count from del_from_table) + 1) % 10);\n$$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// Each trigger function is dropped only after its trigger was removed above. The
				// *_start and *_end functions created next to it take over its work.
				cmd.CommandText = "drop function agt_busy_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// Each *_end function closes only the open row for the key, the one with a null
				// end column, so an end call with no open row changes nothing in that table. It
				// then raises app_svr_conn_info.newestdata only when the given time is later.
				// Example: with newestdata at 10:00, a time of 09:59 leaves 10:00, and 10:01 sets
				// 10:01.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_idle_end(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update agt_idle set end_idle=$2 where guid=$1 and end_idle is null;\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// Each *_start function inserts a new open row with a null end column; newestdata
				// follows the same only-if-later rule.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_idle_start(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into agt_idle (guid, start_idle) values ($1, $2);\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function agt_idle_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// The parameter order matches the insert column list one to one; $8 is start_login
				// and also feeds newestdata.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_login(bytea, smallint, character, smallint, bit, bit, bit, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into agt (guid, id, name, agt_type, super, auto_logout, auto_ans, start_login) values ($1, $2, $3, $4, $5, $6, $7, $8);\n"
					+ "update app_svr_conn_info set newestdata=$8 where newestdata < $8;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// Sets end_login on the rows with this guid and advances newestdata to the logout
				// time when it is later.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_logout(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update agt set end_login = $2 where guid = $1;\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_monitor_end(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update agt_monitor_time set end_monitor=$2 where guid=$1 and end_monitor is null;\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_monitor_start(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into agt_monitor_time (guid, start_monitor) values ($1, $2);\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function agt_monitor_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();

				// need to drop because in old version the type of the return values was different
				cmd.CommandText = "drop function agt_not_read_end(bytea, timestamp without time zone)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();

				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_not_ready_end(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update agt_not_ready set end_not_ready = $2 where guid = $1 and end_not_ready is null;\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_not_ready_start(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into agt_not_ready (guid, start_not_ready) values ($1, $2);\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function agt_not_ready_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// logout_reason is fixed at 0 on login and replaced by $4 when agt_ss_pc_logout
				// closes the open row for that guid and ssid.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_ss_pc_login(bytea, smallint, smallint, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into agt_ss_pc (guid, ssid, priority, logout_reason, login) values ($1, $2, $3, 0, $4);\n"
					+ "update app_svr_conn_info set newestdata=$4 where newestdata < $4;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// In this parameter order, $3 is the logout time and $4 the reason; only a row
				// whose logout is still null is closed.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_ss_pc_logout(bytea, smallint, timestamp without time zone, smallint) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update agt_ss_pc set logout=$3, logout_reason=$4 where guid=$1 and ssid=$2 and logout is null;\n"
					+ "update app_svr_conn_info set newestdata=$3 where newestdata < $3;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function agt_ss_pc_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// Same as agt_ss_pc_login, with dn taken as $3 right after ssid; later parameters
				// shift by one.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_ss_set_login(bytea, smallint, character, smallint, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into agt_ss_set (guid, ssid, dn, priority, logout_reason, login) values ($1, $2, $3, $4, 0, $5);\n"
					+ "update app_svr_conn_info set newestdata=$5 where newestdata < $5;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_ss_set_logout(bytea, smallint, timestamp without time zone, smallint) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update agt_ss_set set logout=$3, logout_reason=$4 where guid=$1 and ssid=$2 and logout is null;\n"
					+ "update app_svr_conn_info set newestdata=$3 where newestdata < $3;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function agt_ss_set_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_super_mode_end(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update agt_super_mode set end_super_mode=$2 where guid=$1 and end_super_mode is null;\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_super_mode_start(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into agt_super_mode (guid, start_super_mode) values ($1, $2);\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function agt_super_mode_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_supervised_end(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update agt_supervised_info set end_supervised = $2 where guid=$1 and end_supervised is null;\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// superid and ssid come before the time, which is $4 and also updates newestdata.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_supervised_start(bytea, smallint, smallint, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into agt_supervised_info (guid, superid, ssid, start_supervised) values ($1, $2, $3, $4);\n"
					+ "update app_svr_conn_info set newestdata=$4 where newestdata < $4;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function agt_supervised_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function agt_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_wrap_end(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update agt_wrap set end_wrap=$2 where guid=$1 and end_wrap is null;\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION agt_wrap_start(bytea, bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into agt_wrap (guid, conn_id, start_wrap) values ($1, $2, $3);\n"
					+ "update app_svr_conn_info set newestdata=$3 where newestdata < $3;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function agt_wrap_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// call_begin runs delete_oldest_data before every insert, so the cleanup counter
				// advances once per new call. Its parameters are remapped: $8 is start_call, $4
				// and $5 are the lines, $6 is clid and $7 is dnis. It does not touch newestdata.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION call_begin(bytea, smallint, integer, smallint, smallint, character, character, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "select * from delete_oldest_data();\n"
					+ "insert into call (guid, aid, mmccid, start_call, phys_line, targ_line, clid, dnis) values ($1, $2, $3, $8, $4, $5, $6, $7);\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION call_clid_rule_save(bytea, smallint, character, character) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update call set clid_rule_line = $2, clid_rule_clid = $3, clid_rule_dnis = $4 where guid = $1;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// $9 becomes START_CONN, and $5 to $8 go to CALL_TYPE, DEV_TYPE, REASON and
				// CONN_COUNT, so callers pass the time last. newestdata is not updated here.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION call_conn_begin(bytea, bytea, character, smallint, smallint, smallint, smallint, smallint, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into call_conn (guid, CALL_ID, DN, DN_TYPE, START_CONN, CALL_TYPE, DEV_TYPE, REASON, CONN_COUNT) VALUES ($1, $2, $3, $4, $9, $5, $6, $7, $8);\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function call_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// Sets done_with_call, which the cleanup functions require to be non-null before a
				// call can be deleted.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION done_with_call(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update call set done_with_call = $2 where guid = $1;\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION ss_all_agt_busy_end(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update SS_AGT_BUSY_TIME SET END_BUSY = $2 where guid = $1 and end_busy is null;\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION ss_all_agt_busy_start(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into ss_agt_busy_time (guid, start_busy) values ($1, $2);\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// Sets enable_end on the rows with this guid, whether they are open or not.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION ss_disable(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update ss set enable_end = $2 where guid = $1;\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// ss_enable inserts the new session and then closes any other open session with
				// the same id that started earlier, giving it enable_end = $3. The new row itself
				// starts at $3, so the strict < comparison leaves it open.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION ss_enable(bytea, smallint, timestamp without time zone, character, character, smallint, "
					+ "smallint, smallint, character, character) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into ss (guid, id, enable_start, name, cdn, break_time, delay_ans, method, mwi_dn, attd_dn) values "
					+ "($1, $2, $3, $4, $5, $6, $7, $8, $9, $10);\n"
					+ "update ss set enable_end = $3 where enable_end is null and id = $2 and enable_start < $3;\n"
					+ "update app_svr_conn_info set newestdata=$3 where newestdata < $3;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION ss_no_agt_avail_end(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "update ss_no_agt_time set end_no_agt=$2 where guid=$1 and end_no_agt is null;\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "CREATE OR REPLACE FUNCTION ss_no_agt_avail_start(bytea, timestamp without time zone) RETURNS void"
					+ "\n    AS $_$\n"
					+ "insert into ss_no_agt_time (guid, start_no_agt) values ($1, $2);\n"
					+ "update app_svr_conn_info set newestdata=$2 where newestdata < $2;\n"
					+ "$_$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// A wrap session falls inside the window $2 to $3 when it starts no later than $3
				// and either ends no earlier than $2 or is still open. Example for 10:00 to 11:00:
				// sessions from 09:50 to 10:05, and an open one from 10:30, qualify; one starting
				// at 11:05 does not. The count check also requires the session's connection to
				// resolve to a call still in call. The result type agt_wrap_sessions_t must
				// already exist.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION get_agt_wrap_sessions(bytea, timestamp without time zone, timestamp without time zone) RETURNS "
					+ "SETOF agt_wrap_sessions_t"
					+ "\n    AS $_$\n"
					+ "-- VERY long sql statement basically means select agent wrap info that fits the time criteria and where the conn id is still in the table and the call is still in the table\n-- this is to make sure that the client gets agent wrap sessions only for calls that are in the database. Since the query is indexed it shouldn't be so bad to perform.\n"
					+ "select conn_id, start_wrap, end_wrap from agt_wrap where guid = $1 and start_wrap <= $3 and (end_wrap >= $2 or end_wrap is null) and "
					+ "((select count(*) from call where guid = (select call_id from call_conn where guid = conn_id limit 1)) <> 0);\n$_$\n    LANGUAGE sql STABLE;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// Replaced before the seed_* functions are dropped below, so reinit_db no longer
				// calls them. It empties every data table and then restores the two single-row
				// tables: app_svr_conn_info with the epoch, and del_from_table with (0, 0), which
				// the cleanup functions require.
				cmd.CommandText = "CREATE OR REPLACE FUNCTION reinit_db() RETURNS void"
					+ "\n    AS $$\n"
					+ "delete from ss;\n"
					+ "truncate table ss_agt_busy_time;\n"
					+ "truncate table ss_no_agt_time;\n"
					+ "truncate table agt;\n"
					+ "truncate table agt_ss_pc;\n"
					+ "truncate table agt_ss_set;\n"
					+ "truncate table agt_supervised_info;\n"
					+ "truncate table agt_idle;\n"
					+ "truncate table agt_monitor_time;\n"
					+ "truncate table agt_not_ready;\n"
					+ "truncate table agt_super_mode;\n"
					+ "truncate table agt_wrap;\n"
					+ "truncate table call;\n"
					+ "truncate table call_conn;\n"
					+ "truncate table app_svr_conn_info;\n"
					+ "truncate table del_from_table;\n"
					+ "insert into app_svr_conn_info values ('1970-01-01 00:00:00', 'Unknown', 'Unknown');\n"
					+ "insert into del_from_table values(0, 0);\n"
					+ "$$\n    LANGUAGE sql;\n";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();

				// The old cleanup, lookup, trigger and seeding functions are dropped last, after
				// their replacements exist. Each drop names an exact argument list that must match
				// an existing function, or the statement fails and the whole upgrade returns
				// false.
				cmd.CommandText = "drop function delete_oldest_agent()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function delete_oldest_call()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function delete_oldest_ss()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function get_oldest_agt_login_guid()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function get_oldest_call_guid()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function get_oldest_ss_session_guid()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function get_oldest_agt_login()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function get_oldest_call()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function get_oldest_ss_session()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// ss_no_agt_avail_start, created above with the same parameter list, replaces this
				// function.
				cmd.CommandText = "drop function ss_no_agt_available_start(bytea, timestamp without time zone)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function ss_no_agt_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function ss_trigger_func()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				// Each event function above now raises newestdata itself, so this two-argument
				// helper is dropped.
				cmd.CommandText = "drop function update_newest_data(timestamp without time zone, timestamp without time zone)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function seed_agt_table()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function seed_ss_table()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function seed_big_call_conn(bytea)";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function seed_big_call_table()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "drop function seed_call_table()";
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();

				log.Info("[20060209151900] Commiting DB Transaction");
				// Reached only after every drop succeeded.
				tran.Commit();

			}
			catch (System.Threading.ThreadAbortException)
			{
				log.Error("[20060209151901] Thread abort exception while upgrading from 2.0.5 to 2.0.6. Upgrade not complete");
				// Rethrown so the abort keeps propagating, as in From204To205; no temporary file
				// is involved in this step.
				throw;
			}
			catch (System.Exception e)
			{
				// Any failed statement ends the upgrade here with a false return, and the
				// transaction is left uncommitted.
				log.Error("[20060209151902] Exception upgrading DB from 2.0.5 to 2.0.6. Upgrade not complete", e);
				return false;
			}

			// Logged only after Commit returned.
			log.Info("[20060209151903] Finished DB Upgrade successfully");

			return true;
		}
	}
}
