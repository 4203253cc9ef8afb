using System;
using System.Data;

namespace CCRSAppSvr
{
	/// <summary>
	/// Report queries. Each member opens the connection it is given when it is not open yet and
	/// never closes it; the caller closes the reader, and one reader at a time may be open on a
	/// connection. Times are passed and stored in UTC. A negative return is an error, already
	/// logged, and the reader is then null.
	/// </summary>
	public class ClientSQLCommands
	{
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(ClientSQLCommands));

		/// <summary>
		/// One row per connection of every call in the range, and one row with null connection
		/// columns for a call without connections in the range; calls and connections both follow
		/// the overlap rule (start before the range end, end after the range start or not yet
		/// set). Rows of one call are adjacent, ordered by call start, then connection start.
		/// Columns: 0 call guid, 1 start_call, 2 end_call, 3 done_with_call, 4 final_disc_reason,
		/// 5 phys_line, 6 targ_line, 7 clid, 8 dnis, 9 clid_rule_line, 10 clid_rule_clid,
		/// 11 clid_rule_dnis, 12 connection guid, 13 dn, 14 dn_type, 15 start_conn, 16 end_conn,
		/// 17 call_type, 18 dev_type, 19 reason, 20 conn_count, 21 to 32 the twelve blobs in table
		/// order (agt_info to browser_info).
		/// </summary>
		public static int GET_CALL_DATA(IDbConnection conn, out IDataReader reader, DateTime start, DateTime end)
		{
			reader = null;
			try
			{
				if (conn.State != ConnectionState.Open)
					conn.Open();

				IDbCommand cmd = conn.CreateCommand();
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = "SELECT c.guid, c.start_call, c.end_call, c.done_with_call, c.final_disc_reason,"
					+ " c.phys_line, c.targ_line, c.clid, c.dnis, c.clid_rule_line, c.clid_rule_clid, c.clid_rule_dnis,"
					+ " cc.guid, cc.dn, cc.dn_type, cc.start_conn, cc.end_conn, cc.call_type, cc.dev_type, cc.reason, cc.conn_count,"
					+ " cc.agt_info, cc.ac_info, cc.help_req_info, cc.help_req_resp_info, cc.ss_info, cc.ss_pri_info,"
					+ " cc.caller_input_rule_info, cc.supervised_info, cc.conf_info, cc.hold_info, cc.textchat_info, cc.browser_info"
					+ " FROM call c LEFT JOIN call_conn cc ON cc.call_id = c.guid"
					+ " AND cc.start_conn <= :END_TIME AND (cc.end_conn >= :START_TIME OR cc.end_conn IS NULL)"
					+ " WHERE c.start_call <= :END_TIME AND (c.end_call >= :START_TIME OR c.end_call IS NULL)"
					+ " ORDER BY c.start_call, c.guid, cc.start_conn, cc.conn_count, cc.guid";
				cmd.Parameters.Add(GlobalData.GetDBParam("START_TIME", start));
				cmd.Parameters.Add(GlobalData.GetDBParam("END_TIME", end));

				reader = cmd.ExecuteReader();
			}
			catch (Exception e)
			{
				log.Error("[20261213140100] GET_CALL_DATA failed", e);
				reader = null;
				return -1;
			}
			return 0;
		}
	}
}
