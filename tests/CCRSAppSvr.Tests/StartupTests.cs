/*
 * Covers server startup against a TestCallCenter and a live database. Registration must advertise
 * the RTPort, HstPort and CtrlPort values and leave the control port open. Logger setup is checked
 * in a separate AppDomain with its own configuration file. The database version check writes
 * version numbers into ccrsdb_ver with SetDBVersion, invokes the private GetCCServerInfo, and
 * restores an accepted version afterwards.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using CCRSAppSvr;
using Xunit;

namespace CCRSAppSvr.Tests
{
	/// <summary>
	/// The start job: the supervisor starts a Controller, which checks the database version,
	/// registers on 127.0.0.1:2222 with the Startup message and then opens the control port.
	/// </summary>
	[Collection("Server")]
	public class StartupTests
	{
		[Fact]
		public void ServerRegistersWithTheCallCenterAndOpensItsPorts()
		{
			using (TestCallCenter cc = new TestCallCenter())
			{
				// Register returns the Startup message the server sent, which is then searched for
				// each advertised port.
				string startup = cc.Register(TestCallCenter.cRegistered);
				Assert.Contains("<RTPort>2224</RTPort>", startup);
				Assert.Contains("<HstPort>2225</HstPort>", startup);
				Assert.Contains("<CtrlPort>2223</CtrlPort>", startup);
				Assert.NotNull(TestCallCenter.Connect(2223));
				// The stored call center password is the encrypted form of secret, not the plain
				// text.
				Assert.Equal(FTEncrypt.Encrypt("secret"), CCRSAppSvrConsole.CCPwd);
				Assert.Equal(new Version(2, 2, 0, 0), GlobalData.xmlSchemaVersion);
			}
		}
		/// <summary>
		/// A logging section without a log name: every logger still starts, on CCRSAppServer.log.
		/// </summary>
		[Fact]
		public void LoggersStartWithoutALogNameSetting()
		{
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			// A temporary configuration file declares the CCRSAppServer section with only
			// loglevel, so the new domain finds no log name setting.
			setup.ConfigurationFile = Path.GetTempFileName();
			File.WriteAllText(setup.ConfigurationFile, "<configuration><configSections><section name=\"CCRSAppServer\" "
				+ "type=\"System.Configuration.NameValueSectionHandler, System\" /></configSections>"
				+ "<CCRSAppServer><add key=\"loglevel\" value=\"INFO\" /></CCRSAppServer></configuration>");
			AppDomain domain = AppDomain.CreateDomain("no logname", null, setup);
			try
			{
				// The test passes when neither GetLogger call throws inside the other domain.
				domain.DoCallBack(TwoLoggers);
			}
			finally
			{
				// This cleanup runs even when DoCallBack throws.
				AppDomain.Unload(domain);
				File.Delete(setup.ConfigurationFile);
			}
		}

		private static void TwoLoggers()
		{
			CCRSLogManager.GetLogger(typeof(Controller));
			CCRSLogManager.GetLogger(typeof(HTTPServer));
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
				// A new Controller is created for each row, and its boolean result is compared
				// with the expected one.
				Assert.Equal(accepted, (bool)getCCServerInfo.Invoke(new Controller(), null));
			}
			finally
			{
				// The first row's values, which the theory expects to be accepted, are restored so
				// that later tests start from an accepted database.
				SetDBVersion(2761, 16573, 0);
			}
		}

		private static void SetDBVersion(short major, short minor, short build)
		{
			IDbConnection conn = GlobalData.GetDBConn();
			conn.Open();
			IDbCommand cmd = conn.CreateCommand();
			// There is no WHERE clause, so every row of ccrsdb_ver gets the new version.
			cmd.CommandText = "update ccrsdb_ver set maj_ver = :MAJ, min_ver = :MIN, rev_ver = :REV";
			// Parameters are bound by name as Int16 to match the :MAJ, :MIN and :REV placeholders.
			cmd.Parameters.Add(new PGSql.PGDBParameter("MAJ", DbType.Int16) { Value = major });
			cmd.Parameters.Add(new PGSql.PGDBParameter("MIN", DbType.Int16) { Value = minor });
			cmd.Parameters.Add(new PGSql.PGDBParameter("REV", DbType.Int16) { Value = build });
			cmd.ExecuteNonQuery();
			conn.Close();
		}
	}
}
