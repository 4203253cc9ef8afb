using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Data;
using System.Data.SqlClient;

namespace CCRSAppSvr
{
	/// <summary>
	/// The controller class coordinates all of the CCRSAppServer activity.
	/// </summary>
	public partial class Controller
	{
		// all AppServer activity is started from here

		// define variables and constants to be used in xml communication to server.

		// Formats for CallCenter Startup command response
		private const string cCallCenterStartupRegisteredTimeTag = "Registered";
		private const string cCallCenterStartupRegisteredSuccessTag = "Success";
		private const string cCallCenterStartupRegisteredFailureTag = "FailureReason";
		private const string cCallCenterStartupUnknownServerError = "UnknownServerError";
		private const string cCallCenterStartupBootTimeTag = "BootTime";
		private const string cCallCenterStartupPassWdTag = "PW";
		private const string cCallCenterStartupVerTag = "SchemaVersion";
		private const string cCallCenterPlatformTag = "Platform";
		private const string cCallCenterPlatformVerTag = "PlatformVersion";

		// CallCenter Startup

		private const string cAppSvrStartupTag = "CCAppSvrStartup";
		private const string cAppSvrCtrlPortTag = "CtrlPort";
		private const string cAppSvrRTPortTag = "RTPort";
		private const string cAppSvrHstPortTag = "HstPort";

		private static System.Version incompatCPVer = null;

		private Thread _thread;
		private bool _shutdown;
		private static HTTPServer http;
		private static RTProcessor rt;
		private static SQLProcessor sql;
		private static CCCtrlProcessor ccCtrl;

		private static readonly CCRSLogger log = CCRSLogManager.GetLogger( typeof(Controller) );
		private string ipAddress = "";
		private int httpPort = 0;
		private bool useSSL = false;
		private int ctrlPort = 0;
		private int rtPort = 0;
		private int hstPort = 0;
		private DateTime callcenterBootTime = new DateTime();
		private bool callcenterRegistered = false;

		/// <summary>
		/// Construct a Controller object.  Does not start the
		/// controller thread.
		/// </summary>
		public Controller()
		{
		}

		/// <summary>
		/// Checks if the controller thread has been stopped or
		/// aborted.  This function is thread safe.
		/// </summary>
		/// <returns>True if the controller thread is stopped</returns>
		public bool IsStopped()
		{
			// Start and Stop call this while they already hold the same lock. Monitor locks are
			// re-entrant, so this does not deadlock.
			lock(this)
			{
				if ( _thread == null )
				{
					return true;
				}
				else if ( ( _thread.ThreadState & ( ThreadState.Stopped | ThreadState.Aborted ) ) != 0 )
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Begin the controller thread execution.  If the thread
		/// is already running this function does nothing.  This
		/// method is thread safe.
		/// </summary>
		public void Start()
		{
			lock (this)
			{
				if (IsStopped())
				{
					_shutdown = false;
					_thread = new Thread(new ThreadStart(ControllerThreadFunc));
					_thread.Start();
				}
			}
		}

		/// <summary>
		/// Stop the controller thread if it is currently executing.
		/// This method waits (at most 10 seconds) for the thread to
		/// exit.  If it does not exit in that time period, the thread
		/// is aborted.  If the thread is already stopped then this
		/// function does nothing.  This method is thread safe.
		/// </summary>
		public void Stop()
		{
			lock(this)
			{
				if ( !IsStopped() )
				{
					_shutdown = true;
					// This waits up to 10000 ms, which is 10 seconds. The wait happens while
					// holding the lock, so IsStopped and Start called from other threads block
					// until it ends.
					if(_thread.Join(10000))
					{
						// controller threaded exited by itself
					}
					else
					{
						// controller thread did not exit in a
						// timely fashion, abort it
						log.Warn("[20060105122200] Controller thread would not shutdown nicely" );
						// Only the abort path clears _thread. After a clean exit the stopped
						// Thread object is kept, and IsStopped still reports true because of its
						// ThreadState.
						_thread.Abort();
						_thread = null;
					}
				}
			}
		}

		/// <summary>
		/// Log a status message regarding the connection info for the callcenter.
		/// </summary>
		public void LogStatus()
		{
			if( http != null )
				http.LogStatus();
		}

		public string CCIPAddress
		{
			get
			{
				// An empty address is exposed as null, so callers can tell when configuration has
				// not been loaded yet.
				return (ipAddress.Length > 0)?ipAddress:null;
			}
		}

		/// <summary>
		/// The controller thread function.
		/// </summary>
		private void ControllerThreadFunc()
		{
			bool ok;

			// bugzilla 307
            lock( GlobalData.appSvrConnInfo )
            {
			GlobalData.appSvrConnInfo.connectedToCallCenter = false;
            }
			
			try
			{
				log.Info("^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
				log.Info("                  CTRLThread starting("+ GlobalData.getpid() +")");
				log.Info("^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");                

				// get configuration data for the thread

				ok = false;
				lock(this)
				{
					ok = RegistryUtil.GetCurrentData(out ipAddress, out httpPort, out useSSL, out ctrlPort, out rtPort, out hstPort);
				}

				// make sure configuration data is available
				if(!ok)
				{
					log.Fatal("[20041202113908] No configuration data written in registry - aborting!!!");
					return;
				}

				// in the case that there are configuration changes, when Controller gets restarted, we need to restart the processing Threads
				// in addition to http Server too
				if( rt != null )
				{
					rt.StopRTProcessing();
					rt.Join();
					rt = null;
				}
				if( sql != null )
				{
					sql.StopSQLProcessing();
					sql.Join();
					sql = null;
				}
				if( ccCtrl != null )
				{
					ccCtrl.StopCCCtrlProcessing();
					ccCtrl.Join();
					ccCtrl = null;
				}

				// The HTTP server is kept across controller restarts, so it is created only once.
				// The processors below are always rebuilt so they pick up port changes from the
				// configuration just reread.
				if( http == null ) // http should never stop unless it's mandated by a CC request (via CCControl thread)
				{
					http = new HTTPServer( httpPort, useSSL );
				}
				// setup the processor classes.
				rt = new RTProcessor( rtPort );
				sql = new SQLProcessor( hstPort );
				ccCtrl = new CCCtrlProcessor( ctrlPort );

                // this is supposed to be started by then, otherwise, we won't be able to process any requests from uiclient during setup phase (e.g. receiving "write 6.2 file req" command
                // therefore cpgroup is always starting off with "old" setting from last session, not with the newly collected setting.
                http.StartHTTPServer();

				// try to connect, must also deal with a refusal
				// to startup, retry after interval
				while(!_shutdown)
				{
					try
					{
						log.Debug("[20041202114020] Getting CC Server info from DB" );

						if(GetCCServerInfo())
						{
							lock ( GlobalData.appSvrConnInfo )
							{
								GlobalData.appSvrConnInfo.readCCDataFromDB = true;
							} 
							break;
						}
						log.Error("[20041202113657] Controller could not get CC Server info from DB - Retrying" );
					}
					catch(ThreadAbortException)
					{
						throw;
					}
					catch(Exception e)
					{
						log.Error("[20041202113658] Controller could not get CC Server info from DB - Retrying", e);
					}

					// do a very small sleep in 500ms chunks to support
					// nice shutdown fast
					for(int i=0; i<30 && _shutdown == false; ++i)
						Thread.Sleep(500);
				}
				if(_shutdown)
					return;

				// if connection succeeds, send startup cmd msg
				if(SendStartupMessage())
				{
					try
					{
						sql.BeginSQLProcessing();
					}
					catch(Exception e)
					{
						log.Error("[20041202113659] #### Controller Attempted to start SQLThread", e);
					}

					try
					{
						rt.StartRTProcessing();
					}
					catch(Exception e)
					{
						log.Error("[20041202113700] #### Controller Attempted to start RTThread", e);
					}

					try
					{
						ccCtrl.BeginCCCtrlProcessing();
					}
					catch(Exception e)
					{
						log.Error("[20041202113701] #### Controller Attempted to start CPCtrlThread", e);
					}

					SubscribeRTEvents();
				}

			}
			catch(ThreadAbortException)
			{
				DateTime dt = DateTime.Now;
				log.Warn("[20041202114021] $$$$$$$$$$$ Controller: caught ThreadAbortException");
				// notifyCC is false here, so an aborted controller stops the workers without
				// sending the shutdown message to the call center.
				OnThreadShutdown(dt, false);	// This is an expecting end

				// will restart
				CCRSAppSvrConsole.RestartController = true;
				// A ThreadAbortException is raised again at the end of the catch block anyway; the
				// explicit throw makes that plain.
				throw;
			}
			finally
			{
				log.Info("^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
				log.Info("               CTRLThread Shutting down");
				log.Info("^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
			}
		}

		/// <summary>
		/// Send the initial message to the call center about settings for the
		/// app server.  Returns true when successfully sent or false if the thread
		/// has been shutdown.  This function must retry if the connection fails or is
		/// refused.
		/// </summary>
		/// <returns>True if the send succeeded or false if the thread is shutting down</returns>
		private bool SendStartupMessage()
		{
			TcpClient clt = null;
			IPAddress ipadr;
			NetworkStream net;
			Guid msgId;
			bool failed = true;
			while(!_shutdown)
			{
				try
				{
					// tell connect to use first address
					ipadr = Dns.Resolve(ipAddress).AddressList[0];

					// connect to CC
					log.Info( "[20041202113936] Controller attempting to connect to CallCenter at " + ipadr.ToString() );
					clt = new TcpClient();
					clt.Connect(ipadr,2222);
					log.Debug("[20041202114022] Controller connected to CallCenter");
					net = clt.GetStream();

					// send the startup message
					msgId = System.Guid.NewGuid();
					XmlTextWriter xmlText = new XmlTextWriter(net, System.Text.Encoding.ASCII);
					xmlText.Formatting = Formatting.Indented;
					xmlText.Indentation = 0;

					BuildStartupMessage(xmlText, msgId);
					xmlText.Flush();
					log.Info("[20041202113937] Controller sent Startup message to CallCenter");

					// process response
					log.Info("[20041202113938] Controller waiting for response from CallCenter");
					XmlDocument xmlDoc = new XmlDocument();
					// With a null XmlResolver the response cannot pull in external entities or
					// DTDs.
					xmlDoc.XmlResolver = null;
					try
					{
						// Load reads until the root element is complete, so the call center must
						// send one full XML document on this stream.
						xmlDoc.Load(net);
						if(ProcessCallCenterResponse(xmlDoc))
							failed = false;
						else
							failed = true;
					}
					catch(XmlException xe)
					{
						// log it and retry
						log.Error("[20041202113703] Controller caught XmlException",xe);
						failed = true;
					}

					// cleanup as appropriate
					if(failed)
					{
						log.Info("[20041202113939] Controller closing socket.");
						clt.Close();
						net.Close();
					}
					else
					{
						break;
					}

				}
				catch(SocketException se)
				{
					// Error 10061 is the Winsock code for a refused connection, so a call center
					// that is not yet listening is logged at Info and retried rather than treated
					// as a fault.
					if(se.ErrorCode == 10061)
					{
                        // "No connection could be made because the target machine actively refused it"
                        log.Info("[20050425154000] The connection to the CallCenter was refused");
					}
					else
					{
						log.Info("[20041202113940] An error has occured connecting to the CallCenter",se);
					}

					log.Debug("[20041202114023] Retrying in 30 seconds");
					// This flag is reset before the wait below, which always sets it back to true,
					// so a socket error never ends the loop by itself; only a parsed response that
					// ProcessCallCenterResponse accepts leaves via the break with failed false.
					failed = false;
				}
				catch(ObjectDisposedException e)
				{
					log.Error("[20041202113704] An error has occured",e);
					failed = true;
				}
				catch(ThreadAbortException tae)
				{
					log.Debug("[20041202114024] Controller::SendStartupMessage received Thread.Abort message",tae);
					failed = true;
					throw;
				}
				catch(Exception e)
				{
					// The exception wrapping a ThreadAbortException is unwrapped so the abort
					// still ends this thread.
					if(e.InnerException != null && e.InnerException.GetType() == typeof(System.Threading.ThreadAbortException))
					{
						failed = true;
						throw e.InnerException;
					}
					else
					{
						log.Error("[20041202113705] Unknown error connecting to the CallCenter", e);
						failed = true;
					}
				}
				finally
				{
					if(clt != null)
						clt.Close();
				}

				// wait 
				try
				{
					log.Debug("[20041202113941] Controller sleeping for 30 seconds");
					// do a very small sleep in 500ms chunks to support
					// nice shutdown fast
					for(int i=0; i<60 && _shutdown == false; ++i)
						Thread.Sleep(500);
					// Reaching this point means the attempt did not succeed, so the method returns
					// false here only if the loop then stops for shutdown.
					failed = true;
				}
				catch(ThreadAbortException)
				{
					throw;
				}
				catch(Exception ex)
				{
					log.Error("[20041209131400] Exception while sleeping",ex);
				}
			}
			return !failed;
		}

		/// <summary>
		/// Send the need to shutdown message to the call center.  Returns true when 
		/// successfully sent or false if the connection is failed or refused.  
		/// </summary>
		/// <returns>True if the shutdown message sent to the callcenter or false if the send failed</returns>
		private bool SendShutdownMessage()
		{	
			Socket s = null;
			IPEndPoint ep;
			IPAddress ipadr;
			Guid msgId;
			bool failed = true;

			try
			{
                // 129750 Refined the logic checks before restarting the CCAppServer service using connection polling
				// tell connect to use first address
				ipadr = Dns.Resolve(ipAddress).AddressList[0];
				ep = new IPEndPoint (ipadr, 2222);

				// connect to CC
				log.Info( "[20041202113942] Controller attempting to notify CallCenter at " + ipadr.ToString() + " of shutdown" );
				s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				s.Blocking = false;
				// Lingering for 2 seconds lets the queued shutdown message go out when the socket
				// closes instead of being dropped.
				s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 2));

				try
				{
					s.Connect(ep );
				}
				catch(SocketException ex)
				{
					// On a non-blocking socket Connect reports 10035 (would block) or 10036
					// (operation now in progress) while the handshake is still pending; those are
					// expected here, and completion is checked by the Poll below.
					if (ex.ErrorCode!=10036 && ex.ErrorCode!=10035)
						throw ex;
				}

				// Poll takes microseconds, so 2000000 waits at most 2 seconds for the connection
				// to become writable; this keeps shutdown from hanging on an unreachable call
				// center.
				if (s.Poll(2000000, SelectMode.SelectWrite))
				{
					log.Debug("[20041202114025] Controller connected to CallCenter");

					// send the shutdown message

					msgId = System.Guid.NewGuid();
					// The socket is switched back to blocking because NetworkStream needs a
					// blocking socket.
					s.Blocking = true;
					NetworkStream stream = new NetworkStream(s);
					XmlTextWriter xmlText = new XmlTextWriter(stream, System.Text.Encoding.ASCII);
					xmlText.Formatting = Formatting.Indented;
					xmlText.Indentation = 0;
					BuildShutdownMessage(xmlText, msgId);
					xmlText.Flush();
					log.Info("[20041202113944] Controller sent Shutdown message to CallCenter");

					// We have a socket, let it drain before closing the connection
					System.Threading.Thread.Sleep(1000);
					failed = false;
				}
				else
				{
					log.Info("[20041202113945] Controller failed to connect to CallCenter to send shutdown");
				}

			}
			catch(SocketException se)
			{
				if(se.ErrorCode == 10061)
				{
                    // "No connection could be made because the target machine actively refused it"
                    log.Info("[20050426103400] The connection to the CallCenter was refused");
				}
				else
				{
					log.Info("[20041202113946] An error has occured connecting to the CallCenter", se);
				}
				failed = true;
			}
			catch(ObjectDisposedException e)
			{
				log.Error("[20041202113706] An ObjectDisposedException occured",e);
				failed = true;
			}
			catch(Exception e)
			{
				log.Error("[20041202113707] Unknown error connecting to the CallCenter for shutdown msg", e);
				failed = true;
			}
			finally
			{
				if(s != null)
					s.Close();
			}
			return !failed;
		}
		
		/// <summary>
		/// Reads the call center's reply to the Startup message. Success 1 registers this server:
		/// it takes the password, schema version, platform and boot time of the reply, ends the
		/// sessions the database still holds open from before that boot and stores the platform.
		/// Anything else is a refusal, kept with its FailureReason for VerifyCCStatus.
		/// </summary>
		private bool ProcessCallCenterResponse(XmlDocument xmlDoc)
		{
			if (GetResponseValue(xmlDoc, cCallCenterStartupRegisteredSuccessTag) != "1")
			{
				string reason = GetResponseValue(xmlDoc, cCallCenterStartupRegisteredFailureTag);
				lock (GlobalData.appSvrConnInfo)
				{
					GlobalData.appSvrConnInfo.connectedToCallCenterRefused = true;
					GlobalData.appSvrConnInfo.connectionRefusedReason = (reason == null || reason == "") ? cCallCenterStartupUnknownServerError : reason;
				}
				log.Warn("[20261213113100] Controller registration refused by the CallCenter: " + reason);
				return false;
			}
			string platform = GetResponseValue(xmlDoc, cCallCenterPlatformTag);
			string platformVer = GetResponseValue(xmlDoc, cCallCenterPlatformVerTag);
			callcenterBootTime = GlobalData.ConvertTimeTToDateTime(Convert.ToUInt32(GetResponseValue(xmlDoc, cCallCenterStartupBootTimeTag)));
			CCRSAppSvrConsole.CCPwd = FTEncrypt.ToByteArray(GetResponseValue(xmlDoc, cCallCenterStartupPassWdTag));
			GlobalData.xmlSchemaVersion = XMLVersionElement.ReadXML(xmlDoc.GetElementsByTagName(cCallCenterStartupVerTag)[0]);
			lock (GlobalData.appSvrConnInfo)
			{
				GlobalData.appSvrConnInfo.connectedToCallCenterRefused = false;
				GlobalData.appSvrConnInfo.connectionRefusedReason = "";
				GlobalData.appSvrConnInfo.platformType = platform;
				GlobalData.appSvrConnInfo.platformVersion = platformVer;
			}
			callcenterRegistered = true;
			DBUtils.EndAllOpenDBSessions(callcenterBootTime);
			DBUtils.SetCCServerInfo(platform, platformVer);
			log.Info("[20261213113101] Controller registered with the CallCenter, booted " + callcenterBootTime.ToString("s")
				+ ", schema version " + GlobalData.xmlSchemaVersion);
			return true;
		}

		/// <summary>
		/// The text of the first element of that name anywhere in the reply, or null.
		/// </summary>
		private static string GetResponseValue(XmlDocument xmlDoc, string tagName)
		{
			XmlNodeList nodes = xmlDoc.GetElementsByTagName(tagName);
			return nodes.Count > 0 ? nodes[0].InnerText.Trim() : null;
		}

		/// <summary>
		/// Helper function to build the Application Server startup command
		/// </summary>
		/// <param name="xmlText">The XmlTextWriter to generate output XML into</param>
		/// <param name="msgId">The message ID to use when generating the request</param>
		/// <returns>true</returns>
		private bool BuildStartupMessage(XmlTextWriter xmlText, Guid msgId)
		{
			xmlText.WriteStartElement("CCAppSvrReq");
			xmlText.WriteElementString("Id","{" + msgId.ToString() + "}");
			xmlText.WriteElementString("Time",GlobalData.ConvertDateTimeToTimeT(DateTime.Now).ToString());
			
			xmlText.WriteStartElement("Startup");

			xmlText.WriteElementString(cAppSvrRTPortTag,rtPort.ToString());
			xmlText.WriteElementString(cAppSvrHstPortTag,hstPort.ToString());
			xmlText.WriteElementString(cAppSvrCtrlPortTag,ctrlPort.ToString());
			
			xmlText.WriteEndElement();//Startup
			xmlText.WriteEndElement();//CCAppSvrReq
			return true;
		}

		/// <summary>
		/// Helper function to build the Application Server shutdown command
		/// </summary>
		/// <param name="xmlText">The XmlTextWriter to generate output XML into</param>
		/// <param name="msgId">The message ID to use when generating the request</param>
		/// <returns>true</returns>
		private bool BuildShutdownMessage(XmlTextWriter xmlText, Guid msgId)
		{
			DateTime dt = DateTime.Now;

			xmlText.WriteStartElement("CCAppSvrReq");
			xmlText.WriteElementString("Id","{" + msgId.ToString() + "}");
			xmlText.WriteElementString("Time",GlobalData.ConvertDateTimeToTimeT(DateTime.Now).ToString());
			xmlText.WriteElementString("Shutdown", GlobalData.ConvertDateTimeToTimeT(dt).ToString() ); // shutdown

			xmlText.WriteEndElement();//CCAppSvrReq
			return true;
		}

		/// <summary>
		/// Helper function to retrieve the call center datetimes and oldest data.
		/// </summary>
		/// <returns>True if successful or false if failure</returns>
		private bool GetCCServerInfo()
		{
			string platformType = "";
			string platformVersion = "";
			DateTime newestDBData = DateTime.MinValue;

			IDbConnection dbConn = GlobalData.GetDBConn();
			IDataReader dbReader = null;

			try
			{
				// get the platform type and version
				ClientSQLCommands.GET_CCRSDB_VER(dbConn, out dbReader);
				dbReader.Read();
                Version dbVersion =  new Version(dbReader.GetInt16(0), dbReader.GetInt16(1), dbReader.GetInt16(2));
				log.Info("[20041202113951] GetCCServerInfo - Connected to DB Version: " + dbVersion.ToString() );
				// Only versions from minDBVersion to currentDBVersion are accepted. An older or
				// newer database returns false, and the caller retries every 15 seconds.
				if( dbVersion < GlobalData.minDBVersion )
				{
					log.Error("[20051007100300] GetCCServerInfo - Require DB Version at least: " + GlobalData.minDBVersion.ToString());
					return false;
				}
				else if( dbVersion > GlobalData.currentDBVersion )
				{
					log.Info("[20051007163000] GetCCServerInfo - DB Version newer than CCRS Current : " + GlobalData.currentDBVersion.ToString());
					return false;
				}
				else if( dbVersion < GlobalData.currentDBVersion )
				{
					// This version of CCRS supports earlier DB Versions, but they should
					// be seemlessly upgraded
					if( dbVersion.Major == 2 && dbVersion.Minor == 0 && dbVersion.Build == 4 )
					{
						if( DBUpgrade.From204To205(dbConn) == false )
						{
							return false;
						}
						else
						{
							// 2.0.4 has been upgraded to 2.0.5
							dbVersion = new Version(2,0,5);
						}
					}

					if( dbVersion.Major == 2 && dbVersion.Minor == 0 && dbVersion.Build == 5 )
					{
						if( DBUpgrade.From205To206(dbConn) == false )
						{
							return false;
						}
						else
						{
							// 2.0.5 has been upgraded to 2.0.6
							dbVersion = new Version(2,0,6);
						}
					}
				}

				// The first reader and connection are closed before the same connection object is
				// reused for the next query.
				if( dbReader != null && dbReader.IsClosed == false ) dbReader.Close();
				dbConn.Close();

				ClientSQLCommands.GET_SVR_CONN_INFO(dbConn, out dbReader);
				dbReader.Read();
                
				newestDBData = dbReader.GetDateTime(0);
				platformType = dbReader.GetString(1);
				platformVersion = dbReader.GetString(2);
			}
			catch(SqlException e)
			{
				log.Error("[20041202113726] Error getting CC Server information", e);
				for (int j=0; j<e.Errors.Count; j++)
				{
					log.Error("[20041202113727] CC Server Information Error " + e.Errors[j].Number +" with severity " + e.Errors[j].Class + " while processing command");
					log.Error("[20041202113728] CC Server Information text: " + e.Errors[j].Message );
				}
			}
			catch(ThreadAbortException)
			{
				throw;
			}
			catch(Exception e)
			{
				log.Error("[20041202113729] An unexpected exception occured while getting the CC Server Information", e);
			}
			finally
			{
				if( dbReader != null && dbReader.IsClosed == false ) dbReader.Close();
				dbConn.Close();
			}

			// newestDBData keeps MinValue if any read failed, so this check is how an exception
			// caught above becomes a false result.
			if(newestDBData != DateTime.MinValue)
			{
				// went ok
				DateTime oldestDBData = GetOldestData();
				
				lock(GlobalData.appSvrConnInfo)
				{
					// the database may be completely empty, sanity check time
					if(oldestDBData > newestDBData)
					{
						// there is no data, reset variables and return good
						oldestDBData = newestDBData = DateTime.MinValue;
					}
					GlobalData.appSvrConnInfo.oldestDBData = oldestDBData;
					GlobalData.appSvrConnInfo.newestDBData = newestDBData;
					GlobalData.appSvrConnInfo.platformType = platformType;
					GlobalData.appSvrConnInfo.platformVersion = platformVersion;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Helper function to get the oldest call center data from the call center database
		/// </summary>
		/// <returns>The timestamp (UTC) of the oldest call center data</returns>
		private DateTime GetOldestData()
		{
			DateTime oldest = DateTime.MinValue;
			IDbConnection dbConn = GlobalData.GetDBConn();
			IDataReader dbReader = null;

			try
			{
				ClientSQLCommands.GET_OLDEST_DATA(dbConn, out dbReader);
				dbReader.Read();

				// A null oldest value, which happens on an empty table, leaves the result at
				// DateTime.MinValue.
				if(!dbReader.IsDBNull(0))
					oldest = dbReader.GetDateTime(0);
			}	
			catch(SqlException e)
			{
				log.Error("[20041202113730] Error getting Oldest Data information", e);
				for (int j=0; j<e.Errors.Count; j++)
				{
					log.Error("[20041202113731] Oldest Data Error " + e.Errors[j].Number +" with severity " + e.Errors[j].Class + " while processing command");
					log.Error("[20041202113732] Oldest Data text: " + e.Errors[j].Message );
				}		
			}
			catch(Exception e)
			{
				log.Error("[20041202113733] An unexpected exception occured while getting the Oldest Data Information", e);
			}
			finally
			{
				if( dbReader != null && dbReader.IsClosed == false ) dbReader.Close();
				dbConn.Close();
			}
			return oldest;
		}

		/// <summary>
		/// Helper function to initialize the events use for SQL
		/// </summary>
		private void SubscribeRTEvents()
		{
			// get the real time storage class.
			// to subscribe to NoRTInfo event.
			if( rt != null )
				rt.OnNoRTInfo += new RTProcessor.NoRTInfoHandler(OnNoRTInfo);
		}

		/// <summary>
		/// Helper function to shut down the CallCenter connection
		/// </summary>
		public void ShutdownCCConn( DateTime dt, bool notifyCC )
		{
			log.Debug("[20041202114026] ShutdownCCConn: calling OnThreadShutdown()...");
			OnThreadShutdown(dt, notifyCC );	// This is an expecting end

			// will restart
			CCRSAppSvrConsole.RestartController = true;
		}
		public void ShutdownAllThreads( DateTime dt )
		{
			log.Debug("[20041202114027] ShutdownAllThreads: calling OnThreadShutdown()...");
			
			try
			{
				// The HTTP server is stopped only here. The controller restart path leaves it
				// running.
				http.StopHTTPServer();
				OnThreadShutdown(dt, true);	// This is an expecting end
				http.Join();
			}
			catch(Exception e)// for thread.Join() timeout
			{
				log.Error("[20041202113734] OnThreadShutdown failed", e);
			}
		}
		
		/// <summary>
		/// Process the event indicating that call center data has not been received
		/// from the call center in an amount of time that a connectivity problem has
		/// occured.  The application server will restart when this event occurs.
		/// </summary>
		/// <param name="rtProcessor">The real time processor</param>
		/// <param name="rtInfo">The information object indicating what type of event</param>
		public void OnNoRTInfo(object rtProcessor, NoRTInfoEventArgs rtInfo)
		{

			log.Info("[20041202113952] Controller received NoRTInfo event at " + rtInfo.ToString() );
			log.Debug("[20041202114028] OnNoRTInfo: calling OnThreadShutdown()...");
			OnThreadShutdown(DateTime.Now, true);
						
			// wait for supervisor restart the ctrlchnl
			Thread.Sleep(30000);
			// will restart
			CCRSAppSvrConsole.RestartController = true;
		}

		/// <summary>
		/// Process the thread shutdown event.  This function is good for both a normal as
		/// well as an abnormal shutdown.
		/// </summary>
		private void OnThreadShutdown(DateTime dt, bool notifyCC)
		{
			log.Debug("[20041202114029] ------------------------------------" );
			log.Debug("[20041202114029] ------------------------------------" );
			log.Debug("[20041202114029] Controler OnThreadShutdown occurred, ending all threads" );
			log.Debug("[20041202114029] ------------------------------------" );
			log.Debug("[20041202114029] ------------------------------------" );
			// shutdown
			if(callcenterRegistered && notifyCC==true) SendShutdownMessage();

			// 111560: If the App server has trouble writing to map on the 
			// following lines, the whole system might hang and stop restarting.
			try
			{
				// All stops are requested before any Join, so the three workers wind down in
				// parallel. If any of them is null this throws, and the catch below logs it.
				sql.StopSQLProcessing();
				rt.StopRTProcessing();
				ccCtrl.StopCCCtrlProcessing();

				rt.Join();
				ccCtrl.Join();
				sql.Join();
			}	
			catch(Exception e)// for thread.Join() timeout
			{
				log.Error("[20041202113736] Exception occurred stopping threads.",e);
			}
		}

	}
}
