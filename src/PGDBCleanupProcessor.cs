using System;
using System.Threading;
using System.Data;

namespace CCRSAppSvr
{
    /// <summary>
    /// This class will clean up the oldest PGDB data when the PGDB open/reopen checks the size of PGDB file.
    /// This class will not interfer the client's status update process (finishing up the calls) as it's using
    /// the different connection from the one iused by the ClientHandler.RunQuery for the client status update.
    /// This is spawned whenever the application server starts.
    /// This implementation is based on PGSql's architecture.
    /// In the case of small PGSQL Setting my be 16MB
    /// In the case of mid-level PGSQL  Setting may be 512MB
    /// In the case of Large-scale PGSQL Setting may be 2GB.
    /// </summary>
    public class PGDBCleanupProcessor
    {
        private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(PGDBCleanupProcessor));

        private Thread _thread = null;

        /// <summary>
        /// This function runs the PGDB cleanup thread.
        /// This thread will delete the 10% of oldest data based on the calls when user notices the less space in PGDB file.
        /// At the end of thread, the ealiest database time will be write into the log entry file.
        /// </summary>
        private void PGDBThreadFunc()
        {
            IDbConnection conn = null;
            IDbCommand sql;
            IDataReader reader = null;
            DateTime oldestDBData=DateTime.MinValue;

            try
            {
                log.Info("[20090225182000] The PGDB cleanup is started...");
                // Uses its own connection, separate from the one used for client status updates.
                conn = GlobalData.GetDBConn();
                sql = conn.CreateCommand();
                sql.Connection.Open();

                sql.CommandType = CommandType.StoredProcedure;
                // The procedure does the deletion; the first column of its first row is read as
                // the oldest remaining date.
                sql.CommandText = "delete_oldest_call_data";

                // Open was already called via the command; this only reopens if the state is not
                // Open.
                if (conn.State != ConnectionState.Open )
                    conn.Open();

                reader =sql.ExecuteReader();
                // The Read result is ignored; with no row, IsDBNull throws, and that lands in the
                // warning below.
                reader.Read();

                if (!reader.IsDBNull(0))
                {
                    oldestDBData = reader.GetDateTime(0);
                    log.Info("[20090225183000] The oldest data after the cleanup is " + oldestDBData.ToString());
                }
                else
                {
                    log.Info("[20090225183500] Failed to capture the oldest data");
                }
            }

            catch (Exception e)
            {
                log.Warn("[20090225113637] SQLProcessor could not connect to DB", e);
            }
            finally
            {
                // The reader is closed before its connection.
                if (reader != null && !reader.IsClosed)
                {
                    reader.Close();
                }
                if (conn != null)
                {
                    conn.Close();
                }
                log.Info("[20090225182000] The PGDB cleanup is completed.");
            }
        }

        public void start()
        {
            // Each call starts a new, independent thread; calls are not serialised.
            _thread = new Thread(new ThreadStart(PGDBThreadFunc));
            _thread.Start();
        }
    }
}
