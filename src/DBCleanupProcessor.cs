using System;
using System.Threading;
using System.Timers;
using System.Data;


namespace CCRSAppSvr
{
	/// <summary>
	/// Clean up DB 
	/// </summary>
	public class DBCleanupProcessor
	{
		// Constants for DB size checking
		public const int DBNotifySize = 75*1024*1024;      // 75 MB.   If size falls in between there notifications stay the same
		/// <summary>
		/// 100 MB is 104,857,600 bytes and 75 MB is 78,643,200, both within int range; sizes
		/// between the two leave the flag set and delete nothing.
		/// </summary>
		public const int DBDeleteSize = 100*1024*1024;     // 100 MB.  This reaches the DB deletion size threshold
		/// <summary>
		/// Target for the combined row count of AGT, SS and CALL, not for each table on its own.
		/// </summary>
		public const int DBDeleteDownToRecords = 15000;  // Delete oldest calls, sessions, and agent logins.

		/// <summary>
		/// Flag indicating whether DB is approaching its size limit.
		/// </summary>
		private bool _dbNotify;

		#region Constructor/Destructor

		public DBCleanupProcessor()
		{
			_thread = new Thread(new ThreadStart(ThreadProc));
			_nextRunOnce = _runOnce = false;
			// 3600000 ms is one hour; this is the default until CleanupInterval is set before
			// Start.
			_nextCleanupInterval = _cleanupInterval = 3600000;
			_dbNotify = false;
			_intervalTimer = new System.Timers.Timer(_cleanupInterval);
			// One tick per wait: WaitForNextRun restarts the timer each time, so the next interval
			// starts only after a pass ends.
			_intervalTimer.AutoReset = false;
			_intervalTimer.Elapsed += new ElapsedEventHandler(OnTimeout);
		}

		#endregion

		#region Thread isolation

		/// <summary>
		/// Threading function for running DB maintenance co-routine
		/// </summary>
		private void ThreadProc()
		{
            log.Debug("[20041202114030] Started DBCleanupProcessor");
			IDbConnection conn = null;
			try
			{
				// Held for the thread's whole life; Start holds this lock while it copies the run
				// parameters, so the thread cannot begin a pass until the copy is done.
				Monitor.Enter(_lockThisRunParams);

				while (!_shutdown)
				{										
					try
					{
						conn = GlobalData.GetDBConn();
						IDbCommand sql = conn.CreateCommand();
						sql.Connection.Open();						
						MaintainDB(sql);						
						// A failed size query gives -1, which is below both limits, so the flag is
						// cleared and nothing is deleted.
						long dbSize = GetDBSize(conn);
						// if the DB is over the notification size set the notification flag
						if (dbSize > DBNotifySize) 
							_dbNotify = true;
						else
							_dbNotify = false;

						// If the DB is over the deletion size threshold, then delete calls
						if (dbSize > DBDeleteSize)
							DeleteDBRecords(conn);

						// Measured again so the flag reflects the size after deletion rather than
						// waiting a full interval.
						dbSize = GetDBSize(conn); // this is only needed to prevent the flag being on for too long
						if (dbSize > DBNotifySize) 
							_dbNotify = true;
						else
							_dbNotify = false;
					}
					catch (Exception e)
					{
						log.Error("[20041202113737] Exception while cleaning up DB.", e);
					}
					finally
					{
						// A new connection is taken on each pass, so this one is closed even when
						// the pass fails.
						if (conn != null) conn.Close();
					}

					// if we are set to run only once, then quit the loop
					if (_runOnce) break;

					// Returns only when the timer or Stop resumes the thread.
					WaitForNextRun();
				}
			}
			catch (ThreadAbortException tae)
			{
				log.Warn("[20060118114300] Thread abort called on cleanup processor", tae);
				throw;
			}
			finally
			{
				Monitor.Exit(_lockThisRunParams);
				// A stopped processor never reports the near-limit flag.
				_dbNotify = false;
				_intervalTimer.Stop();
                log.Debug("[20041202114031] Exiting DBCleanupProcessor.");
			}
		}

		/// <summary>
		/// Starts the DB cleanup thread.  Make sure all of the public parameters
		/// that need to be set are set before calling this.
		/// </summary>
		public void Start()
		{
			lock (this)
			{
				if (!IsRunning)
				{
                    log.Debug("[20041202114032] Trying to start DBCleanupProcessor.");
					// Locks are always taken in this order (this, next-run, this-run, timer) to
					// avoid deadlock with the thread and the timer.
					lock (_lockNextRunParams)
					{
						lock (_lockThisRunParams)
						{
							lock (_intervalTimer)
							{
								_shutdown = false;

								_cleanupInterval = _nextCleanupInterval;
								_intervalTimer.Interval = _cleanupInterval;

								_runOnce = _nextRunOnce;							

								// A thread runs once, so each start takes a new one.
								_thread = new Thread(new ThreadStart(ThreadProc));
								_thread.Start();
							}
						}
					}
				}
				else
					log.Info("[20041202113953] Attempted to start DBCleanupProcessor when already running.");
			}
		}

		/// <summary>
		/// Stops the DB cleanup thread
		/// </summary>
		public void Stop()
		{
			lock (this)
			{
                log.Debug("[20041202114033] Attempting to stop DBCleanupProcessor.");
				if (IsRunning)
				{
					// Read at the loop head, between deleted days and in WaitForNextRun.
					_shutdown = true;
					
					// stop the timer so the event does not resume our thread if it is suspended
					_intervalTimer.Stop();
					
					// the thread might be sleeping, in which case we have to wake it up
					// try grabbing the lock; failure means the thread is sleeping
					if (!Monitor.TryEnter(_lockSuspend))
					{
						// The thread holds _lockSuspend from before Suspend until after it
						// resumes; spin until it is actually suspended, because Resume before that
						// would fail. A timer tick may have resumed it already, and then it sees
						// _shutdown and stops instead.
						while ( (_thread.ThreadState & (System.Threading.ThreadState.Suspended | System.Threading.ThreadState.Stopped)) == 0 )
						{
							System.Threading.Thread.Sleep(0);
						}
						if ( (_thread.ThreadState & System.Threading.ThreadState.Suspended) != 0 )
							_thread.Resume();
					}
					else
					{
						// Getting the lock means the thread is not waiting. While Stop holds this,
						// WaitForNextRun cannot pass its own check, so the thread will see
						// _shutdown.
						Monitor.Exit(_lockSuspend);
					}
				}
			}
		}

		/// <summary>
		/// Blocks until the thread exits.  If it doesn't exit in 30 seconds, we'll
		/// kill it by aborting it.
		/// </summary>
		public void Join()
		{
			// Not under lock(this): the thread takes that lock in WaitForNextRun on its way out.
			try
			{
				if (_thread != null)
				{
					// Wait up to 30 seconds for a clean exit, then abort.
					if (!_thread.Join(30000))
					{
						log.Warn("[20060116134600] DBCleanup thread did not exit nicely, Aborting");
						_thread.Abort();
						_thread = null;
					}	
				}
			}
			catch (ThreadStateException e)
			{
				// Join on a thread that was never started throws this; it is logged and
				// otherwise ignored.
				log.Debug("[20041202114035] Caught ThreadStateException", e);
			}
            log.Debug("[20041202114036] DBCleanupProcessor is stopped.");
		}

		#endregion

		#region DB maintenance

        /// <summary>
        /// Call the check_all_tables stored procedure to maintain the database.
        /// </summary>
        /// <param name="sql">The IDbCommand part of the currently open IDbConnection connection</param>
		private void MaintainDB(IDbCommand sql)
		{
			try
			{
				// Reuses the command created in ThreadProc; its type and text are overwritten
				// here.
				sql.CommandType = CommandType.StoredProcedure;
				sql.CommandText = "check_all_tables";
				// Failures are logged and swallowed so the size check still runs.
				sql.ExecuteNonQuery();
			}
			catch (Exception e)
			{
                log.Error("[20050316163500] Error running db maintenance", e);
			}
		}

        /// <summary>
        /// Execute the database_size stored procedure.  Return the size of the database.
        /// This function will return -1 if there is an error from the stored procedure.
        /// This value represents the size of the database in bytes.
        /// </summary>
        /// <param name="conn">IDbConnection parameter to use to connect to the database</param>
        /// <returns>The database size</returns>
		private long GetDBSize(IDbConnection conn)
		{
			long val = -1;
			
			try
			{
				IDbCommand cmd = conn.CreateCommand();
				cmd.CommandText = "database_size";				
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.Add(GlobalData.GetDBParam("DBNAME", "ccrs"));

				using (IDataReader r = cmd.ExecuteReader())
				{
					// No row is treated like an error: -1, below both limits.
					if (!r.Read())
						return -1;

					val = r.GetInt64(0);
				}
			}
			catch (ThreadAbortException)
			{
                log.Debug("[20041202114037] Aborted in GetDBSize");
				throw;
			}
			catch (Exception e)
			{
				log.Error("[20041202113739] Caught Exception executing size query", e);
				return -1;
			}
			
			return val;
		}

		/// <summary>
		/// This method will delete all calls, sessions, and logins down to some set amount of records.
		/// It will order the deletion by date with the oldest first.
		/// </summary>
		/// <param name="conn">The connection with which to execute the deletion</param>
		private void DeleteDBRecords(IDbConnection conn)
		{
			// It's not clear written anywhere in the requirements, so I am assuming that. For simplicity,
			// we can presume that records will be a total of the counts in AGT, SS and CALL.
			// It turns out to be easier to calculate the minimum number of records that need to be removed. 
			// It also turns out to be easier to delete one whole day at a time
			long MinRecordsToRemove = CalculateMinRecordsToRemove(conn);
			// Sum of affected rows from whole-day deletions, compared against the minimum to
			// remove.
			long cntDeleted = 0;
			long TotalDeleted = 0;
			do
			{
				// Stops on shutdown, once enough rows are gone, or when a day deletes nothing. The
				// do-while always deletes at least one day.
				cntDeleted = DeleteOldestDay(conn);
				TotalDeleted += cntDeleted;
			} while (!_shutdown && TotalDeleted<MinRecordsToRemove && cntDeleted != 0);
		}
		
		/// <summary>
		/// Total rows minus 15000, e.g. 10000+5000+12000 gives 12000. A result at or below zero
		/// still allows one day's deletion.
		/// </summary>
		private long CalculateMinRecordsToRemove(IDbConnection conn)
		{
			IDataReader rd;
			long cntAGT=0, cntSS=0, cntCALL=0;
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			
			cmd.CommandText = "SELECT COUNT(*) FROM AGT";
			rd =  cmd.ExecuteReader();
			rd.Read();
			cntAGT = rd.GetInt64(0);
			rd.Close();

			cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = "SELECT COUNT(*) FROM SS";
			rd =  cmd.ExecuteReader();
			rd.Read();
			cntSS = rd.GetInt64(0);
			rd.Close();

			cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = "SELECT COUNT(*) FROM CALL";
			rd =  cmd.ExecuteReader();
			rd.Read();
			cntCALL = rd.GetInt64(0);
			rd.Close();

			return cntAGT+cntSS+cntCALL- DBDeleteDownToRecords;

		}

		/// <summary>
		/// This function will delete a days worth of logins, sessions, and calls ordered by the day. Day boundary defined as midnight Local time. If after deleting there is no complete day left in the KB Server's local
		/// time than a day worth of sessions, logins & calls will be left.
		/// </summary>
		/// <param name="conn">The DB connection with which to delete the logins, sessions, and calls</param>
		/// <returns>The number of log in's, sessions and calls that were deleted.</returns>
		private long DeleteOldestDay(IDbConnection conn)
		{
			IDataReader r;

			// This is the tricky method, care is needed

			// The cleanup must remove a days worth of old data, but it cannot remove the entire dataset (2 days worth of most recently updated agent logins, sessions, and calls) and
			// Should not delete a days worth of the most recent day's worth of data - if this is done, Tower will mark as doscontinuous.
			// A special case to my logic above would be:
			// When the first login, session or call occurs and your total time is less than 24 hours (difference between most recent and 
			// oldest>0 and <24 hours) than you exit.
			// KB server Start
			// |---------- 1 day left in KBServer's LocalTime----------|
			// |<---                                               ---->|  delete agent logins, sessions, info that surrounds this time
			// |                                                        |
			// |---2 days here---|...............|---2 days here----| $k      
			// oldest k         login         session              call
			
			// There is also the special case where all of the tables are empty - e.g. the PGDB is first created. Then no deletion occurs
			// Find the oldest time of login or session or calls
			
			// Get the oldest agent log ins
			long cnt = 0;
			DateTime oldestAGT, oldestSS, oldestCALL, MinDate;
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "GET_OLDEST_AGT_LOGIN";
			r = cmd.ExecuteReader();
			if (r.Read())
			{
				// A NULL or missing row means "now", so an empty table never pulls the cutoff
				// earlier.
				if (!r.IsDBNull(0))
					oldestAGT = r.GetDateTime(0);
				else // NULL - if there are no records in the DB on start up
					oldestAGT = DateTime.Now;
			}
			else 
				oldestAGT = DateTime.Now;
			r.Close();

			cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "GET_OLDEST_SS_SESSION";
			r = cmd.ExecuteReader();
			if (r.Read())
			{
				if (!r.IsDBNull(0))
					oldestSS = r.GetDateTime(0);
				else // NULL - if there are no records in the DB on start up
					oldestSS = DateTime.Now;
			}
			else 
				oldestSS = DateTime.Now;
			r.Close();

			cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "GET_OLDEST_CALL";
			r = cmd.ExecuteReader();
			if (r.Read())
			{
				if (!r.IsDBNull(0))
					oldestCALL = r.GetDateTime(0);
				else // NULL - if there are no records in the DB on start up
					oldestCALL = DateTime.Now;
			}
			else 
				oldestCALL = DateTime.Now;
			r.Close();

			// Earliest of the three oldest times.
			MinDate = oldestAGT;
			if (MinDate > oldestSS)
				MinDate = oldestSS;
			if (MinDate > oldestCALL) 
				MinDate = oldestCALL;


			// Get the passed in time
			ClientSQLCommands.GET_SVR_CONN_INFO(conn, out r);
			// The first column of the server connection info is taken as the server's current
			// time.
			r.Read();
			DateTime PassedInTime = r.GetDateTime(0);
			r.Close();
			
			// What time delete down to? 
			// a) the day of the oldest record, in the server's locale, set to exactly midnight local time
			// b) go backward 24 hours from the time passed in
			// c) if 2 days worth of data, set up to go backward 24 hours from the date of that oldest record
			PassedInTime = PassedInTime.Subtract(new TimeSpan(0, 24, 0, 0, 0)); // (b)

			// Truncates to local midnight, e.g. 16 Mar 14:25:30.500 becomes 16 Mar 00:00.
			MinDate = MinDate.Subtract(new TimeSpan(0, MinDate.Hour, MinDate.Minute, MinDate.Second, MinDate.Millisecond)); // (a)
			
			// The cutoff is the earlier of server time minus 24h and the oldest midnight plus a
			// day. If the oldest is 10 Mar 14:00 and the server says 16 Mar 09:00, the cutoff is
			// 11 Mar 00:00. If the oldest is 15 Mar 20:00, it stays 15 Mar 09:00, so the last 24
			// hours are never touched.
			if (MinDate.AddDays(1) < PassedInTime)
				PassedInTime = MinDate.AddDays(1); // (c)
			
			// Do the deletion
			cnt = 0;
		    cmd = conn.CreateCommand();
			// Only finished rows are deleted; a login, session or call still open stays regardless
			// of age. Calls need both DONE_WITH_CALL and END_CALL set.
			cmd.CommandText = "DELETE FROM AGT WHERE END_LOGIN <= :TIMEPARAM AND END_LOGIN IS NOT NULL";
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.Add(GlobalData.GetDBParam("TIMEPARAM", PassedInTime));
			// A zero total over all three tables ends the caller's loop.
			cnt += cmd.ExecuteNonQuery();
			cmd.Parameters.Clear();
			
			cmd = conn.CreateCommand();
			cmd.CommandText = "DELETE FROM SS WHERE ENABLE_END <= :TIMEPARAM AND ENABLE_END IS NOT NULL";
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.Add(GlobalData.GetDBParam("TIMEPARAM", PassedInTime));
			cnt += cmd.ExecuteNonQuery();
			cmd.Parameters.Clear();

			cmd = conn.CreateCommand();
			cmd.CommandText = "DELETE FROM CALL WHERE DONE_WITH_CALL <= :TIMEPARAM AND DONE_WITH_CALL IS NOT NULL AND END_CALL IS NOT NULL";
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.Add(GlobalData.GetDBParam("TIMEPARAM", PassedInTime));
			cnt += cmd.ExecuteNonQuery();
			cmd.Parameters.Clear();
			
			return cnt;
		}
		
		#endregion

		#region Suspend/Resume Functions

		/// <summary>
		/// Suspend the thread.  This is called only from within the thread
		/// to suspend itself until it is interrupted or the interval timer contols it.
		/// </summary>
		private void WaitForNextRun()
		{
			try
			{
				// This is the same lock Stop takes. Either Stop sets _shutdown first, or this
				// thread owns _lockSuspend before Stop tries it.
				Monitor.Enter(this);
				
				if (!_shutdown)
				{
					lock (_lockSuspend)
					{
						// _lockSuspend is taken before this is released, so Stop never sees a
						// moment where neither shows the thread waiting.
						Monitor.Exit(this);
					
						// start the interval timer and suspend myself
						_intervalTimer.Start();
						try
						{						
							// Suspends while still holding _lockSuspend, which is released only
							// after resumption.
							Thread.CurrentThread.Suspend();
						}
						catch (ThreadStateException tse)
						{
							log.Warn("[20041202113609] Caught thread state exception", tse);
						}
						catch (System.Security.SecurityException se)
						{
							log.Warn("[20041202113610] Caught security exception", se);
						}
					}
				}
				else
					Monitor.Exit(this);
			}
			catch (Exception)
			{
				try
				{
					// May not be held here; a failed Exit is swallowed so the original exception
					// is the one rethrown.
					Monitor.Exit(this);
				}
				catch (Exception)
				{}
				throw;
			}
		}

		/// <summary>
		/// This function is called by the interval timer when the interval elapses
		/// It must be called from a thread other than the cleanup thread.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="e"></param>
		private void OnTimeout(Object source, ElapsedEventArgs e)
		{
			try
			{
			// Runs on a timer thread; errors, such as the thread not being suspended, are logged
			// and the tick is dropped.
			_thread.Resume();
			}
			catch (Exception ex)
			{
				log.Info("[20041202113954] Exception resuming DBCleanupProcessor.", ex);
			}
		}

		
		#endregion

		#region Funky Properties
		//
		// These properties are designed to protect the running thread
		// from the caller modifying properties while the tread is running.
		// The Next* properties are set by the caller and are not used until
		// the thread is started, where the values are copied to the This*
		// properties, which are used by the thread.
		//
		
		public int CleanupInterval
		{
			get
			{
				return _nextCleanupInterval;
			}

			set
			{
				lock (_lockNextRunParams)
				{
					// Takes effect only at the next Start.
					_nextCleanupInterval = value;
				}
			}
		}

		/// <summary>
		/// Suspended and waiting states count as running; only Stopped or Unstarted do not, nor
		/// a thread that Join aborted.
		/// </summary>
		public bool IsRunning { get { lock(this) return _thread != null && ( _thread.ThreadState & (ThreadState.Stopped | ThreadState.Unstarted) ) == 0; } }
		
		public bool RunOnce
		{
			get
			{
				return _nextRunOnce;
			}

			set
			{
				lock (_lockNextRunParams)
				{
					// Takes effect only at the next Start.
					_nextRunOnce = value;
				}
			}
		}

		/// <summary>
		/// Return _dbNotify, which is set when we pass the size thresold
		/// mandated in the requirements.   Value is reset each time we
		/// run the maintenance co-rutine.
		/// </summary>
		public bool DBNotify { get { return _dbNotify; } }
		#endregion

		#region Private Fields
		/// This object used to sync access to the _next... properties
		private object _lockNextRunParams = new object();

		/// This object used to sync access to the _this... properties
		private object _lockThisRunParams = new object();

		/// This object used to sync the 'goto sleep' logic
		private object _lockSuspend = new object();

		// Thread properties
		private bool _nextRunOnce;
		/// <summary>
		/// Copies taken at Start and read by the running thread.
		/// </summary>
		private bool _runOnce;
		private Thread _thread;

		// CleanupInterval properties
		private int _nextCleanupInterval;
		private int _cleanupInterval;
		
		// Flag to cause thread exit
		private bool _shutdown;
		
		// Timer used to suspend thread during clean-up interval
		private System.Timers.Timer _intervalTimer;

		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(DBCleanupProcessor));
	
		#endregion

	}
}
