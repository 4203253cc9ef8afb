using System;
using System.Data;
using System.Threading;


namespace CCRSAppSvr
{
	/// <summary>
	/// This class is used by CCRSAppSvr to run a thread to do database cleanup for multipule modes
	/// simultaanously.
	/// </summary>
	public class DBCleanupProcessor
	{
		/// <summary> 
		/// Defines the DB file size where we should send a notification to agents to 
		/// save incident data and possibly log off.
		/// </summary>
		public const int DBNotifySize = 78643200; // 75 MB
		/// <summary> 
		/// Defines the DB file size where we should start deleted records after cleanup.
		/// </summary>
		public const int DBDeleteSize = 104857600; // 100 MB
		/// <summary> 
		/// Defines the DB delete down to x number of records from the oldest
		/// </summary>
		public const int DBDeleteDownToRecords = 15000;
		// lock variable for changing parameters to next run
		private Object _lockNextRunParams	= new Object();
		// lock variable for current run thread params read-only
		private Object _lockThisRunParams	= new Object();
		// lock object for secondary sleep object
		private Object _lockSuspend			= new Object();
		// flag to notify agents to start logging off
		private bool _dbNotify				= false;
		// Interval between runs in miliseconds
		private int _cleanupInterval;		// ms between runs
		private int _nextCleanupInterval;	// holds next cleanup interval to be used
		private bool _runOnce;
		private bool _nextRunOnce;
		// main worker thread
		private Thread _thread;
		// flag to let thread to shut down after the next run
		private bool _shutdown				= false;
		// main timer used to control intervals between runs	
		private System.Timers.Timer _intervalTimer;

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
					_nextCleanupInterval = value;
				}
			}
		}

		public bool IsRunning
		{
			get
			{
				bool bRunning;
				lock (this)
				{
					// Running means any state other than Unstarted or Stopped, so a suspended or
					// sleeping worker counts as running.
					bRunning = !((_thread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) > 0);
				}
				return bRunning;
			}
		}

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
					_nextRunOnce = value;
				}
			}
		}

		public bool DBNotify
		{
			get
			{
				return _dbNotify;
			}
		}

		// set up for main run thread and get things going
		public DBCleanupProcessor()
		{
			_thread = new Thread(new ThreadStart(this.ThreadProc));
			_nextRunOnce = _runOnce = false;
			// Default interval is one hour (3600000 ms).
			_nextCleanupInterval = _cleanupInterval = 3600000;
			_dbNotify = false;
		
			// create and initialize cleanup interval timer
			_intervalTimer = new System.Timers.Timer(_cleanupInterval);
			// The timer fires once per Start. WaitForNextRun restarts it before each suspend, so
			// runs are spaced by the interval plus the length of a run.
			_intervalTimer.AutoReset = false;
			// add event handler for timer elapsed event.
			_intervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimeout);
		}

		// This is the main work processor for CleanupProcessor. 
		// Note that this makes use of the thread ability suspend itself.  For this to work, the body
		// of the thread is in this method and looped on a flag.  The flag is cleared to shutdown
		// the thread.
		//
		// The end of the work loop has a call to wait for next run for the timed interval.  The
		// other time the thread is suspended is when the run is not supposed to repeat in 
		// intervals.  The calling thread is the one to resume in this condition.
		private void ThreadProc()
		{
			IDbConnection conn = null;
			log.Debug("[20041202114030] Started DBCleanupProcessor");

			try
			{
				// The worker holds _lockThisRunParams for its whole life. Start takes the same
				// lock, so the run parameters cannot be swapped while a run is in progress.
				Monitor.Enter(_lockThisRunParams);

				// Top of main processing loop
				while (!_shutdown)
				{
					try
					{

						conn = GlobalData.GetDBConn();
						IDbCommand cmd = conn.CreateCommand();
						cmd.Connection.Open();
						// Check for db maitenance and do if needed
						this.MaintainDB(cmd);
						// Get DB file size and set NotifyDBFull flag as needed
						long DBSize = GetDBSize(conn);
						// GetDBSize returns -1 on error, so a failed size query clears the flag
						// and skips deletion.
						if (DBSize > DBNotifySize)
						{
							this._dbNotify = true;
						}
						else
						{
							this._dbNotify = false;
						}

						// If DBDeleteSize exceeded, delete older records
						if (DBSize > DBDeleteSize)
						{
							this.DeleteDBRecords(conn);
						}

						// Get DB file size and set NotifyDBFull flag as needed
						DBSize = GetDBSize(conn);
						if (DBSize > DBNotifySize)
						{
							this._dbNotify = true;
						}
						else
						{
							this._dbNotify = false;
						}
					}
					catch (Exception ex)
					{
						log.Error("[20041202113737] Exception while cleaning up DB.", ex); 
					}
					finally
					{
						if (conn != null)
						{
							conn.Close();
						}
					}

					// break loop if running once
					if (_runOnce)
					{
						break;
					}

					//set up next run and suspend
					this.WaitForNextRun();

				} // end main processing loop
			} // try
			catch (ThreadAbortException ex)
			{
				log.Warn("[20060118114300] Thread abort called on cleanup processor", ex);
				// The abort is rethrown so the finally block still releases the lock and stops the
				// timer.
				throw;
			}
			finally
			{
				Monitor.Exit(_lockThisRunParams);
				// The flag is cleared on exit so agents are not warned by a processor that is no
				// longer checking.
				this._dbNotify = false;

				// kill interval timer.
				_intervalTimer.Stop();
				log.Debug("[20041202114031] Exiting DBCleanupProcessor.");
			}
		}

		// This is the method to start the DBCleanupProcessor running
		public void Start()
		{
			lock (this)
			{
				if (!IsRunning)
				{
					log.Debug("[20041202114032] Trying to start DBCleanupProcessor.");
					lock(_lockNextRunParams)
					{
						lock (_lockThisRunParams)
						{
							lock(_intervalTimer)
							{
								// The pending values become the live ones only here, so setting
								// CleanupInterval or RunOnce affects the next Start, not a run in
								// progress.
								_shutdown = false;
								_cleanupInterval = _nextCleanupInterval;
								_intervalTimer.Interval = _cleanupInterval;
								_runOnce = _nextRunOnce;
								// A Thread object can be started only once. After the worker
								// stops, a second Start on this instance throws.
								_thread.Start();
							}
						}
					}
				}
				else
				{
					// possible race condition - no (real) problem
					log.Info("[20041202113953] Attempted to start DBCleanupProcessor when already running.");
				}
			}
		}

		// This is the method to stop the main DBCleanupProcessor
		public void Stop()
		{
			lock (this)
			{
				log.Debug("[20041202114033] Attempting to stop DBCleanupProcessor.");
				if (IsRunning)
				{
					_shutdown = true;

					_intervalTimer.Stop();

					// if thread waiting for interval timeout then resume thread so it can shut down.
					if (Monitor.TryEnter(_lockSuspend))
					{
						Monitor.Exit(_lockSuspend);
					}
					else
					{
                        // Stop cannot resume the thread until it has actually suspended itself, so
                        // this spins until the Suspended state shows. The thread may hold
                        // _lockSuspend for a moment before it calls Suspend.
                        while (((_thread.ThreadState & ThreadState.Suspended) == 0))
						{
							Thread.Sleep(0);
						}
						
						_thread.Resume();
					}
				}
			}
		}

		public void Join()
		{
			lock (this)
			{
				try
				{
					// Waits up to 30 seconds for the worker to finish, then aborts it.
					if ((_thread != null) && (!_thread.Join(30000)))
					{
						log.Warn("[20060116134600] DBCleanup thread did not exit nicely, Aborting");
						_thread.Abort();
						// After an abort the thread reference is cleared, so IsRunning would throw
						// on this instance afterwards.
						_thread = null;
					}
				}
				catch (ThreadStateException ex)
				{
					log.Debug("[20041202114035] Caught ThreadStateException", ex);
				}
			}
			log.Debug("[20041202114036] DBCleanupProcessor is stopped.");
		}

		// private methods

		/// <summary>
		/// Runs database maintainance procedure 
		/// </summary>
		private void MaintainDB(IDbCommand sql)
		{
			try
			{
				sql.CommandType = CommandType.StoredProcedure;
				sql.CommandText = "check_all_tables";
				sql.ExecuteNonQuery();

			}
			catch (Exception ex)
			{
				log.Error("[20050316163500] Error running db maintenance", ex);
			}
		}

		/// <summary>
		/// Queries database for on-disk size of database
		/// </summary>
		/// <returns></returns>
		private long GetDBSize(IDbConnection conn)
		{
			IDataReader dr;						// DB Reader
			long dbs = -1;						// db size return variable

			try
			{
				IDbCommand dc = conn.CreateCommand();
				dc.CommandText = "database_size";
				dc.CommandType = CommandType.StoredProcedure;
				dc.Parameters.Add(GlobalData.GetDBParam("DBNAME", "ccrs"));

				dr = dc.ExecuteReader();
				if (!dr.Read())
				{
					return -1; // error handling
				}

				dbs = dr.GetInt64(0);

				dr.Close();
			}
			catch (ThreadAbortException)
			{
				log.Debug("[20041202114037] Aborted in GetDBSize");
				throw;
			}
			catch (Exception ex)
			{
				log.Error("[20041202113739] Caught Exception executing size query", ex);
				return -1;
			}
			return dbs;
		}


		/// <summary>
		/// Event handler for interval timer the fires after interval 
		/// set initially or when DBCleanupProcessor is running, it will by Resumed.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="e"></param>
		private void OnTimeout(Object source, System.Timers.ElapsedEventArgs e)
		{
			// resume the cleanup thread
			try
			{
				// Resume throws if the thread is not suspended. This can happen if it fires before
				// Suspend is reached, and the exception is only logged.
				_thread.Resume();
			}
			catch (Exception ex)
			{
				log.Info("[20041202113954] Exception resuming DBCleanupProcessor.", ex);
			}
		}

		/// <summary>
		/// Delete old records from the database
		/// </summary>
		/// <param name="conn"></param>
		private void DeleteDBRecords(IDbConnection conn)
		{
			long recordstoremove = CalculateMinRecordsToRemove(conn);
			long numRecordsRemovedThisPass = 0;
			long numTotalRecordsRemoved = 0;
			
			do
			{
				numRecordsRemovedThisPass = DeleteOldestDay(conn);
				numTotalRecordsRemoved += numRecordsRemovedThisPass;
			}
			while ((!_shutdown) && (numTotalRecordsRemoved < recordstoremove) && (numRecordsRemovedThisPass != 0));
		}

		/// <summary>
		/// How many records do I need to remove in order to hit my delete point?
		/// </summary>
		/// <param name="conn"></param>
		/// <returns></returns>
		private long CalculateMinRecordsToRemove(IDbConnection conn)
		{
			IDataReader dr = null;
			long agtrows = 0;
			long ssrows = 0;
			long callrows = 0;
			long retsize;

			// Get the number of agent sessions
			IDbCommand dc = conn.CreateCommand();
			dc.CommandType = CommandType.Text;
			dc.CommandText = "SELECT COUNT(*) FROM AGT";
			dr = dc.ExecuteReader();
			dr.Read();
			agtrows = dr.GetInt64(0);
			dr.Close();
			
			// Get the number of silent supervisor sessions
			dc = conn.CreateCommand();
			dc.CommandType = CommandType.Text;
			dc.CommandText = "SELECT COUNT(*) FROM SS";
			dr = dc.ExecuteReader();
			dr.Read();
			ssrows = dr.GetInt64(0);
			dr.Close();

			// Get the number of calls
			dc = conn.CreateCommand();
			dc.CommandType = CommandType.Text;
			dc.CommandText = "SELECT COUNT(*) FROM CALL";
			dr = dc.ExecuteReader();
			dr.Read();
			callrows = dr.GetInt64(0);
			dr.Close();

			// Calculate the number of rows to get under what we want to delete down to.
			retsize = agtrows + ssrows + callrows - DBDeleteDownToRecords;

			return retsize;
		}

		/// <summary>
		/// Delete the oldest day of records from the database
		/// </summary>
		/// <param name="conn"></param>
		/// <returns>Number of deleted records</returns>
		/// <remarks>This is a destructive delete - since it removes calls AND agent and silent supervisor sessions
		/// no other process (like an encoder) should be running when this is in use.
		/// </remarks>
		private long DeleteOldestDay(IDbConnection conn)
		{
			IDataReader dr;
			DateTime earlyagtlogin, earlyss, earlyincident,
				delLogsBefore, lastlogin, earlylogin;
			long retsize = 0;

			// Get the opd login tie from agent table
			IDbCommand dc = conn.CreateCommand();
			dc.CommandType = CommandType.StoredProcedure;
			dc.CommandText = "GET_OLDEST_AGT_LOGIN";
			dr = dc.ExecuteReader();
			if (dr.Read())
			{
				if (dr[0] != System.DBNull.Value)
				{
					earlyagtlogin = dr.GetDateTime(0);
				}
				else
				{
					// An empty table counts as "now", so it never pulls the oldest date earlier.
					earlyagtlogin = DateTime.Now;
				}
			}
			else
			{
				earlyagtlogin = DateTime.Now;
			}
			dr.Close();

			
			// Get the opd start time from silent supervisor session table
			dc = conn.CreateCommand();
			dc.CommandType = CommandType.StoredProcedure;
			dc.CommandText = "GET_OLDEST_SS_SESSION";
			dr = dc.ExecuteReader();
			if (dr.Read())
			{
				if (dr[0] != System.DBNull.Value)
				{
					earlyss = dr.GetDateTime(0);
				}
				else
				{
					earlyss = DateTime.Now;
				}
			}
			else
			{
				earlyss = DateTime.Now;
			}
			dr.Close();

			// Get the opd call date from call table
			dc = conn.CreateCommand();
			dc.CommandType = CommandType.StoredProcedure;
			dc.CommandText = "GET_OLDEST_CALL";
			dr = dc.ExecuteReader();
			if (dr.Read())
			{
				if (dr[0] != System.DBNull.Value)
				{
					earlyincident = dr.GetDateTime(0);
				}
				else
				{
					earlyincident = DateTime.Now;
				}
			}
			else
			{
				earlyincident = DateTime.Now;
			}
			dr.Close();

			// Get nearest opd date
			earlylogin = earlyagtlogin;
			// The earliest of the three oldest timestamps decides which day is deleted.
			if (earlylogin > earlyss)
				earlylogin = earlyss;
			if (earlylogin > earlyincident)
				earlylogin = earlyincident;

			// Get the lastlogin time out of the server connection table
			CCRSAppSvr.ClientSQLCommands.GET_SVR_CONN_INFO(conn, out dr);
			dr.Read();
			lastlogin = dr.GetDateTime(0);
			dr.Close();

			// Calculate 24 hours from the server's connection table time
			delLogsBefore = lastlogin.Subtract(new TimeSpan(0, 24, 0, 0, 0)); 

			// Calculate a day for the encodertime - midnight to midnight
			earlylogin = earlylogin.Subtract(new TimeSpan(0, earlylogin.Hour, earlylogin.Minute, earlylogin.Second, earlylogin.Millisecond));

			// check the most recent delete date based on the time stamps
			// at midnight on each of the old dates
			if (earlylogin.AddDays(1) < delLogsBefore)
				delLogsBefore = earlylogin.AddDays(1);


			// Delete records before delLogsBefore found based on midnight time boundaries

			// Start with zero records removed, and remove records from three tables.
			retsize = 0;
			
			dc = conn.CreateCommand();
			// Only finished sessions are removed. Rows with no end time are kept whatever their
			// age.
			dc.CommandText = "DELETE FROM AGT WHERE END_LOGIN <= :TIMEPARAM AND END_LOGIN IS NOT NULL";
			dc.CommandType = CommandType.Text;
			dc.Parameters.Add(GlobalData.GetDBParam("TIMEPARAM", delLogsBefore));
			retsize += dc.ExecuteNonQuery();
			dc.Parameters.Clear();
			
			dc = conn.CreateCommand();
			dc.CommandText = "DELETE FROM SS WHERE ENABLE_END <= :TIMEPARAM AND ENABLE_END IS NOT NULL";
			dc.CommandType = CommandType.Text;
			dc.Parameters.Add(GlobalData.GetDBParam("TIMEPARAM", delLogsBefore));
			retsize += dc.ExecuteNonQuery();
			dc.Parameters.Clear();

            // Don't remove in-progress sessions
			dc = conn.CreateCommand();
			// Calls must be both done and ended to be removed, which keeps in-progress calls.
			dc.CommandText = "DELETE FROM CALL WHERE DONE_WITH_CALL <= :TIMEPARAM AND DONE_WITH_CALL IS NOT NULL AND END_CALL IS NOT NULL";
			dc.CommandType = CommandType.Text;
			dc.Parameters.Add(GlobalData.GetDBParam("TIMEPARAM", delLogsBefore));
			retsize += dc.ExecuteNonQuery();
			dc.Parameters.Clear();

			return retsize;
		}


		/// <summary>
		/// Handles timer and thread duty for main thread.
		/// </summary>
		private void WaitForNextRun()
		{
			try
			{
				// shutting down? if it's not getting the lock, no, lock still held
				Monitor.Enter(this);

				if (!_shutdown)
				{
					lock (_lockSuspend)
					{
						// The lock on this is released only after _lockSuspend is held. Stop,
						// running under this lock, then finds _lockSuspend taken and waits for the
						// suspend.
						Monitor.Exit(this);
						// start interval timer
						_intervalTimer.Start();

						try
						{
							// wait for interval timer elapsed event.
							Thread.CurrentThread.Suspend();
						}
						catch (ThreadStateException ex)
						{
							log.Warn("[20041202113609] Caught thread state exception", ex);
						}
						catch (System.Security.SecurityException ex)
						{
							log.Warn("[20041202113610] Caught security exception", ex);
						}
					}

				}
				else
				{
					Monitor.Exit(this);
				}
			}
			catch (System.Exception)
			{
				// Monitor.Exit throws if this thread does not hold the lock, for example after it
				// was already released above. That exception is swallowed so the original one is
				// rethrown.
				try
				{
					Monitor.Exit(this);
				}
				catch (System.Exception)
				{
					// ignore exceptions, we're apparently not holding the lock
				}
				throw;
			}
		}

		/// <summary>
		/// Local class logger.
		/// </summary>
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(DBCleanupProcessor));
	}
}
