/*
 * Runs the PGSql layer against a real PostgreSQL database. ScratchDatabase is shared by every
 * PGSqlTests test as a class fixture. It takes host, port and user from a default PGDBConn,
 * creates a database named after the process id through the postgres database, loads src/ccrs.sql
 * into it with psql, and force-drops it when disposed. The tests build commands through Command,
 * with parameters from GlobalData.GetDBParam, and read single rows through Row.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CCRSAppSvr;
using Npgsql;
using PGSql;
using Xunit;

namespace CCRSAppSvr.Tests
{
	/// <summary>
	/// A scratch database on the configured server, loaded from src/ccrs.sql with psql and
	/// dropped at the end.
	/// </summary>
	public class ScratchDatabase : IDisposable
	{
		/// <summary>
		/// Holds the scratch database's settings. AdminCommand copies them, so its connection uses
		/// the same server and user.
		/// </summary>
		private readonly NpgsqlConnectionStringBuilder m_settings;

		public ScratchDatabase()
		{
			m_settings = new NpgsqlConnectionStringBuilder(new PGDBConn().ConnectionString);
			// The name is unique per process, and "drop if exists" first clears any database left
			// under the same name.
			string name = "db_pgsqltests_" + Process.GetCurrentProcess().Id;
			AdminCommand("drop database if exists " + name);
			AdminCommand("create database " + name);
			m_settings.Database = name;

			// -X skips the psqlrc file and -q quiets output. ON_ERROR_STOP=1 makes any failing
			// statement end psql with a nonzero exit code, which the check below turns into an
			// exception.
			ProcessStartInfo psql = new ProcessStartInfo("psql", string.Format(
				"-X -q -v ON_ERROR_STOP=1 -h {0} -p {1} -U {2} -d {3} -f \"{4}\"",
				m_settings.Host, m_settings.Port, m_settings.Username, name, SchemaFile()));
			psql.UseShellExecute = false;
			psql.RedirectStandardError = true;
			// psql takes no password argument, so the password is passed through PGPASSWORD.
			if (!string.IsNullOrEmpty(m_settings.Password))
				psql.EnvironmentVariables["PGPASSWORD"] = m_settings.Password;
			using (Process p = Process.Start(psql))
			{
				// Reading stderr to the end before WaitForExit keeps psql from blocking on a full
				// pipe.
				string errors = p.StandardError.ReadToEnd();
				p.WaitForExit();
				if (p.ExitCode != 0)
					throw new InvalidOperationException("ccrs.sql did not load: " + errors);
			}
		}

		/// <summary>
		/// A new PGDBConn on the scratch database, not open.
		/// </summary>
		public PGDBConn Connection()
		{
			PGDBConn conn = new PGDBConn();
			// Each call returns a separate object that the caller opens and disposes.
			conn.ConnectionString = m_settings.ConnectionString;
			return conn;
		}

		public void Dispose()
		{
			// Pooled connections would keep sessions open on the scratch database. Clearing them,
			// together with "with (force)", lets the drop go through.
			NpgsqlConnection.ClearAllPools();
			AdminCommand("drop database if exists " + m_settings.Database + " with (force)");
		}

		private void AdminCommand(string sql)
		{
			// A database cannot be created or dropped while connected to it, so the admin
			// connection uses postgres instead. Pooling is off so no idle session stays behind.
			NpgsqlConnectionStringBuilder admin = new NpgsqlConnectionStringBuilder(m_settings.ConnectionString);
			admin.Database = "postgres";
			admin.Pooling = false;
			using (NpgsqlConnection conn = new NpgsqlConnection(admin.ConnectionString))
			{
				conn.Open();
				new NpgsqlCommand(sql, conn).ExecuteNonQuery();
			}
		}

		private static string SchemaFile()
		{
			// Walks up from the test binary's folder until src/ccrs.sql is found.
			for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
			{
				string path = Path.Combine(Path.Combine(dir.FullName, "src"), "ccrs.sql");
				if (File.Exists(path))
					return path;
			}
			throw new FileNotFoundException("src/ccrs.sql not found above " + AppDomain.CurrentDomain.BaseDirectory);
		}
	}

	public class PGSqlTests : IClassFixture<ScratchDatabase>
	{
		private readonly ScratchDatabase m_db;
		private static readonly DateTime cTime = new DateTime(2026, 12, 13, 9, 0, 0, DateTimeKind.Utc);

		public PGSqlTests(ScratchDatabase db)
		{
			m_db = db;
		}

		/// <summary>
		/// Parameters are added in the order given, which decides stored procedure arguments, as
		/// the first test shows.
		/// </summary>
		private static IDbCommand Command(IDbConnection conn, CommandType type, string sql, params IDataParameter[] parameters)
		{
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandType = type;
			cmd.CommandText = sql;
			foreach (IDataParameter p in parameters)
				cmd.Parameters.Add(p);
			return cmd;
		}

		/// <summary>
		/// Asserts there is at least one row and returns the first. The reader is disposed before
		/// returning, so the connection can run the next command.
		/// </summary>
		private static object[] Row(IDbConnection conn, string sql, params IDataParameter[] parameters)
		{
			using (IDataReader r = Command(conn, CommandType.Text, sql, parameters).ExecuteReader())
			{
				Assert.True(r.Read());
				object[] row = new object[r.FieldCount];
				r.GetValues(row);
				return row;
			}
		}

		private static void AgentLogin(IDbConnection conn, Guid guid)
		{
			Command(conn, CommandType.Text, "select agt_login(:GUID, '7', 'Ann', '1', B'1', B'0', B'0', :START)",
				GlobalData.GetDBParam("GUID", guid), GlobalData.GetDBParam("START", cTime)).ExecuteNonQuery();
		}

		[Fact]
		public void StoredProcedureArgumentsGoByPositionNotByName()
		{
			using (IDbConnection conn = m_db.Connection())
			{
				conn.Open();
				// The names match no argument of set_svr_conn_info(varchar, varchar), as in DBUtils.
				Command(conn, CommandType.StoredProcedure, "SET_SVR_CONN_INFO",
					GlobalData.GetDBParam("@CC_PLATFORM", "platform A"),
					GlobalData.GetDBParam("@CC_BASELINE", "version 2")).ExecuteNonQuery();
				Assert.Equal(new object[] { "platform A", "version 2" },
					Row(conn, "select cc_platform, cc_baseline from app_svr_conn_info"));
			}
		}

		[Fact]
		public void GuidGoesAsItsBytesAndReadsBackAsTheSameGuid()
		{
			Guid agent = Guid.NewGuid();
			using (IDbConnection conn = m_db.Connection())
			{
				conn.Open();
				AgentLogin(conn, agent);
				// The guid column holds the 16 bytes of Guid.ToByteArray, and new Guid on those
				// bytes gives back the same value.
				byte[] stored = (byte[])Row(conn, "select guid from agt where guid = :GUID", GlobalData.GetDBParam("GUID", agent))[0];
				Assert.Equal(agent.ToByteArray(), stored);
				Assert.Equal(agent, new Guid(stored));

				// A Guid argument of a stored procedure as well.
				Command(conn, CommandType.StoredProcedure, "agt_logout",
					GlobalData.GetDBParam("@GUID", agent), GlobalData.GetDBParam("@END", cTime.AddHours(1))).ExecuteNonQuery();
				// end_login reads back as the logout time, which shows the @-named Guid argument
				// reached agt_logout.
				Assert.Equal(cTime.AddHours(1),
					(DateTime)Row(conn, "select end_login from agt where guid = :GUID", GlobalData.GetDBParam("GUID", agent))[0]);
			}
		}

		[Fact]
		public void NullValueGoesAsNull()
		{
			using (IDbConnection conn = m_db.Connection())
			{
				conn.Open();
				// A null string parameter reaches the server as SQL NULL, so coalesce picks its
				// second value.
				Assert.Equal("was null", Row(conn, "select coalesce(:V, 'was null')", GlobalData.GetDBParam("V", (string)null))[0]);
			}
		}

		[Fact]
		public void ServerErrorsComeAsDataExceptionWordedLikeLibpq()
		{
			Guid agent = Guid.NewGuid();
			using (IDbConnection conn = m_db.Connection())
			{
				conn.Open();
				IDbCommand cmd = Command(conn, CommandType.Text, "do $$ begin raise exception 'no agent %', 42; end $$");
				// The message is the severity and the text with two spaces between them, as in
				// "ERROR:  no agent 42".
				Assert.Equal("ERROR:  no agent 42", Assert.Throws<DataException>(() => cmd.ExecuteNonQuery()).Message);

				// A statement the call center sends twice: SQLProcessor skips it on this prefix and
				// goes on with the same command.
				AgentLogin(conn, agent);
				DataException duplicate = Assert.Throws<DataException>(() => AgentLogin(conn, agent));
				// IndexOf 0 means the message starts with the prefix that SQLProcessor checks.
				Assert.Equal(0, duplicate.Message.IndexOf("ERROR:  duplicate key"));
				// The command that failed is reused: its text is replaced and it gets the two
				// parameters it never had, and it must still run.
				cmd.CommandText = "select agt_logout(:GUID, :END)";
				cmd.Parameters.Add(GlobalData.GetDBParam("GUID", agent));
				cmd.Parameters.Add(GlobalData.GetDBParam("END", cTime));
				cmd.ExecuteNonQuery();

				// An error met on a later row, while reading.
				cmd = Command(conn, CommandType.Text, "select 1 / (3 - x) from generate_series(1, 5) x");
				DataException divide = Assert.Throws<DataException>(() =>
				{
					using (IDataReader r = cmd.ExecuteReader())
						while (r.Read()) { }
				});
				Assert.Equal("ERROR:  division by zero", divide.Message);
			}
		}

		[Fact]
		public void UpgradeTo205RewritesEveryRowOnTheSameConnection()
		{
			string[] tables = { "agt", "call", "call_conn", "ss" };
			string[] starts = { "start_login", "start_call", "start_conn", "enable_start" };
			Guid[] guids = { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
			using (IDbConnection conn = m_db.Connection())
			{
				conn.Open();
				// Each table gets its own guid and a start of cTime plus 500 ms.
				for (int i = 0; i < tables.Length; i++)
					Command(conn, CommandType.Text, "insert into " + tables[i] + " (guid, " + starts[i] + ") values (:GUID, :START)",
						GlobalData.GetDBParam("GUID", guids[i]), GlobalData.GetDBParam("START", cTime.AddMilliseconds(500))).ExecuteNonQuery();

				// The upgrade steps are private statics of DBUpgrade, called by reflection on this
				// one open connection.
				foreach (string step in new string[] { "UpdateAgt204To205", "UpdateCall204To205", "UpdateCallConn204To205", "UpdateSS204To205" })
					typeof(DBUpgrade).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { conn });
				// Each start is rewritten from host time to UTC and to the second, so a row the update
				// reached has lost its half second.
				for (int i = 0; i < tables.Length; i++)
					Assert.Equal(new DateTime(cTime.Ticks).ToUniversalTime(), (DateTime)Row(conn, "select " + starts[i] + " from " + tables[i] + " where guid = :GUID",
						GlobalData.GetDBParam("GUID", guids[i]))[0]);
			}
		}

		[Fact]
		public void ReinitDbClearsTheSkillSetTimeTables()
		{
			using (IDbConnection conn = m_db.Connection())
			{
				conn.Open();
				Guid ss = Guid.NewGuid();
				// Opens one all-agents-busy span and one no-agent span for the same skill set
				// guid.
				Command(conn, CommandType.Text, "select ss_all_agt_busy_start(:GUID, :START), ss_no_agt_avail_start(:GUID, :START)",
					GlobalData.GetDBParam("GUID", ss), GlobalData.GetDBParam("START", cTime)).ExecuteNonQuery();
				Command(conn, CommandType.Text, "select reinit_db()").ExecuteNonQuery();
				// count(*) comes back as bigint, hence 0L.
				Assert.Equal(new object[] { 0L, 0L },
					Row(conn, "select (select count(*) from ss_agt_busy_time), (select count(*) from ss_no_agt_time)"));
			}
		}

		[Fact]
		public void ConnectionStaysOpenAfterItsReaderAndReopensAfterClose()
		{
			using (IDbConnection conn = m_db.Connection())
			{
				conn.Open();
				IDataReader r = Command(conn, CommandType.Text, "select rev_ver from ccrsdb_ver").ExecuteReader();
				Assert.True(r.Read());
				// The reader is closed, not disposed, and the connection must still be Open for
				// the next Row.
				r.Close();
				Assert.Equal(ConnectionState.Open, conn.State);
				// min_ver and maj_ver come back as smallint, so the expected values are cast to
				// short.
				Assert.Equal((short)16573, Row(conn, "select min_ver from ccrsdb_ver")[0]);

				// Close followed by Open on the same object must give a working connection again.
				conn.Close();
				conn.Open();
				Assert.Equal((short)2761, Row(conn, "select maj_ver from ccrsdb_ver")[0]);
			}
		}
	}
}
