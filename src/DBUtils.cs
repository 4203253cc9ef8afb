using System;
using System.Net.Sockets;
using System.Data.SqlTypes;
using System.Data;
using System.Data.SqlClient;

namespace CCRSAppSvr
{
	public class DBUtils
	{
		//
		// Module Name: DBUtils.cs
		//
		// Classes defined:
		//	DBUtils
		//
		/*************************************************************************************/
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(DBUtils));

		public DBUtils()
		{
		}

		/// <summary>
		/// Closes agents, then skill-set sessions, then calls, and stops at the first step that
		/// fails, so later steps do not run once an earlier one reports false. The failing step is
		/// named in the log.
		/// </summary>
		public static bool EndAllOpenDBSessions(DateTime endTime)
		{
			if (LogoutAllAgents(endTime) == false)
			{
				log.Error("[20041202113740] " + 
					          "Could not logout all agents for: " + endTime.ToString ("s"));
				return false;
			}
			if (EndAllSSSessions(endTime) == false)
			{
				log.Error("[20041202113741] " + 
					          "Could not end all SS sessions for: " + endTime.ToString("s"));
				return false;
			}
			if (EndAllActiveCalls(endTime) == false)
			{
				log.Error("[20041202113742] " + 
					          "Could not end all active calls for: " + endTime.ToString("s"));
				return false;
			}
			return true;
		}  // EndAllOpenDBSessions

		private static bool LogoutAllAgents(DateTime logoutTime)
		{
			return EndOpenDBSessions(logoutTime, "LOGOUT_ALL_AGENTS", "@TIME_LOGOUT");
		} // LogoutAllAgents

		private static bool EndAllSSSessions(DateTime sessionEndTime)
		{
			return EndOpenDBSessions(sessionEndTime, "END_ALL_SS_SESSIONS", "@END_TIME");
		} // EndAllSSSessions
        
		private static bool EndAllActiveCalls(DateTime callEndTime)
		{
			return EndOpenDBSessions(callEndTime, "END_ALL_ACTIVE_CALLS", "@END_TIME");
		} // EndAllActiveCalls
        
		/// <summary>
		/// Runs one stored procedure that takes a single time parameter. It returns false only for
		/// a setup SqlException or a SQL error it does not ignore. A DataException is logged and
		/// still counts as success.
		/// </summary>
		private static bool EndOpenDBSessions(DateTime endTime, string spName, string spParam)
		{
			IDbConnection cDBConn;
			IDbCommand cDBCommand;

			try 
			{
				cDBConn = GlobalData.GetDBConn();
				cDBCommand   = cDBConn.CreateCommand();
				cDBCommand.CommandType = CommandType.StoredProcedure;
				cDBCommand.CommandText = spName;
				cDBCommand.Parameters.Add(GlobalData.GetDBParam(spParam, endTime));
			}
			catch (SqlException ex)
			{
				log.Error("[20041202113743] " + 
					          "DBUtils:EndOpenDBSessions caught SqlException 1", ex);
				return false;
			}
		    
			try
			{
				log.Debug("[20041202114038] " + 
					          "EndOpenDBSessions calling " + spName + " " + endTime.ToString("s"));
				// The connection is opened here, inside the second try, so that an open failure is
				// handled by the severity checks below.
				cDBConn.Open();
				cDBCommand.ExecuteNonQuery();
			}
			catch (DataException ex)
			{
				// user-defined exceptions in sp are caught here:
				log.Error("[20050209150000] " + 
					          "Exception occurred ", ex);
			}
			catch (SqlException ex)
			{
				// Severity 11-16 with number 2601, 2627 or 547 is skipped. Any other error of
				// severity 11 or above ends the call with false. Errors below 11 are passed over,
				// so a batch of only those returns true.
				for (int iLoop=0; iLoop<ex.Errors.Count; iLoop++)
				{
					// here are some important ones:
					// Class: Severity:
					// 11-16	Generally can be corrected by the user? 
					// 17		Non-user resources exhausted
					// 18		System error
					// 19-25	severe, log the user off
					// the following comes from Microsoft Press: Step By Step SQL Server 2000 Upgrade
					// once again, some sample system errors:
					// 1205 = deadlock
					// 2601 = duplicated key
					// 2627 = duplicated key
					// 3604 = printing SQL Server info messages
					if ((ex.Errors[iLoop].Class >= 11) &&
						(ex.Errors[iLoop].Class <= 16))
					{
						// ignore/handle some errors
						if (ex.Errors[iLoop].Number == 2601 ||	// duplicated key
							ex.Errors[iLoop].Number == 2627 ||	// duplicated key
							ex.Errors[iLoop].Number == 547)		// foreign key violation
						{
							// user errr, ignore it:
							continue;
						}
						else
						{
							log.Warn("[20041202113611] " + 
								         "SQL error " + ex.Errors[iLoop].Number + 
								         " with severity " + ex.Errors[iLoop].Class + 
								         " while processing command");
							log.Warn("[20041202113612] " + 
								"SQL error text: " + ex.Errors[iLoop].Message, ex);
						}
						cDBConn.Close();
						return false;
					}
					else if (ex.Errors[iLoop].Class >= 17)
					{
						log.Warn("[20041202113613] " + 
							         "SQL error " + ex.Errors[iLoop].Number + 
							         " with severity " + ex.Errors[iLoop].Class + 
							         " while processing command");
						log.Warn("[20041202113614] " + 
							"SQL error text: " + ex.Errors[iLoop].Message, ex);
						cDBConn.Close();
						return false;
					}
				}
			}
			// Reached both on success and after ignored errors.
			cDBConn.Close();
			return true;
		}  // EndOpenDBSessions
		
		/// <summary>
		/// Stores the platform and baseline strings through SET_SVR_CONN_INFO. Unlike
		/// EndOpenDBSessions, the connection is opened before the command is built, and any
		/// exception other than SqlException propagates to the caller.
		/// </summary>
		public static bool SetCCServerInfo(string platform, string baseline)
		{
			IDbConnection cDBConn;
			IDbCommand cDBCommand;

			try 
			{
				cDBConn = GlobalData.GetDBConn();
				cDBCommand   = cDBConn.CreateCommand();
				cDBCommand.Connection.Open();
				cDBCommand.CommandType = CommandType.StoredProcedure;
				cDBCommand.CommandText = "SET_SVR_CONN_INFO";
				// params
				cDBCommand.Parameters.Add(GlobalData.GetDBParam("@CC_PLATFORM", platform));
				cDBCommand.Parameters.Add(GlobalData.GetDBParam("@CC_BASELINE", baseline));
			}
			catch (SqlException ex)
			{
				log.Error("[20041202113744] " + 
					          "DBUtils:SetCCServerInfo caught SqlException 1", ex);
				return false;
			}
		    
			try
			{
				log.Debug("[20041202114039] " + 
					          "SetCCServerInfo calling SET_SVR_CONN_INFO '" + 
					platform + "', '" + 
					baseline + "'");
				cDBCommand.ExecuteNonQuery();
			}
			catch (SqlException ex)
			{
				log.Error("[20041202113745] " + 
					          "DBUtils:SetCCServerInfo caught SqlException 3", ex);
				cDBConn.Close();
				return false;
			}

			cDBConn.Close();

			return true;
		}  // SetCCServerInfo

	} // class DBUtils
}
