/*
 * Runs a background thread that listens on a TCP port, accepts connections only from the address
 * the listener is bound to, and applies SQL statements sent inside BCMReq XML requests to the
 * database. ThreadFunc reads each request with ReadHistoricalDataFromCC.
 * ProcessHistoricalDataFromCC checks the request with VerifyOuterXML, runs it through ProcessSQL,
 * and writes the XML reply back on the same stream through the SendSQLResponse overloads.
 * BeginSQLProcessing, StopSQLProcessing and Join control the thread under a lock on the instance,
 * while the _shutdown flag and the _server listener are shared between the caller and the worker
 * thread. Stopping sets the flag and closes the listener, which breaks the blocking accept.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text;

namespace CCRSAppSvr
{
	public class SQLProcessor
	{
		private	static readonly CCRSLogger log = 
			CCRSLogManager.GetLogger(typeof(SQLProcessor));

		private const string cSqlThreadName = "CCRS_SQL";

		private int SQLPort;

		// Thread that receives SQL from CallCenter and processes it
		Thread currentSQLThread = null;
		/// <summary>
		/// Set by StopSQLProcessing and cleared by BeginSQLProcessing; ThreadFunc and ProcessSQL
		/// read it without taking the lock, so it only takes effect between blocking calls.
		/// </summary>
		private bool _shutdown=false;

		// Defines
		private const string cReqSQLStmtTag = "STMT";
		private const string cReqSQLNumRowsAffectedTag = "ReqNumRowsAffected";
		private const string cReqSQLTag = "SQL";
		private const string cReqLEIDTag = "LEID";
		private const string cReqResultTag = "Result";
		private const string cReqErrorTag = "Error";
		private const string cReqErrorNumTag = "ErrorType";
		private const string cReqRowsAffectedTag = "RowsAffected";
		private const string cErrConnection = "Could not connect to SQL Server";
		/// <summary>
		/// Status codes returned by ProcessSQL and passed into the response as its error number.
		/// </summary>
		private const int cNoError = 0;
		private const int cSQLError = 1;
		private const int cDBConnError = 2;

		// Internal Attributes
		private TcpListener _server=null;

		public SQLProcessor(int SqlPortNumber)
		{
			SQLPort = SqlPortNumber;
		}

		//-------------------------------------------------------------
		// Stopped / BeginSQLProcessing / Join
		//    Public Functions for other objects to check status and control thread
		//-------------------------------------------------------------
		public bool IsStopped()
		{
			// A missing thread, or one that is Unstarted or Stopped, counts as stopped, so a
			// thread that ended normally but is still referenced lets BeginSQLProcessing start a
			// new one.
			lock(this)
			{
				if( null == currentSQLThread || 
					0 != (currentSQLThread.ThreadState & (
					ThreadState.Unstarted | ThreadState.Stopped)))
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}
		

		public void BeginSQLProcessing()
		{
			lock(this)
			{
				// lock(this) is reentrant for the same thread, so Stop, Join and IsStopped can
				// take it again here; the old thread is stopped and joined before a new one is
				// created.
				StopSQLProcessing();
				Join();
				if( this.IsStopped() )
				{
					// Must be cleared before Start, or the new thread would see the earlier stop
					// request and exit at once.
					_shutdown = false;
					currentSQLThread = new Thread(new ThreadStart(ThreadFunc));
					currentSQLThread.Name = cSqlThreadName;
					currentSQLThread.Start();
				}
			}
		}

		public void StopSQLProcessing()
		{
			try
			{
				lock(this)
				{
					if( !this.IsStopped() )
					{
						// Closing the listener makes a blocked AcceptSocket throw a
						// SocketException, which ends ThreadFunc through its catch and finally
						// blocks.
						_shutdown = true;
						ShutdownTcpListener();
					}
				}
			}
			catch(Exception e)
			{
				log.Error("[20060118113400] Exception occured stoping the SQL thread", e);
			}
		}

		public void Join()
		{
			lock(this)
			{
				if( null != currentSQLThread )
				{
					// Waits up to 5000 ms; on timeout the thread is aborted and the reference
					// dropped, while a thread that joined in time stays referenced in the Stopped
					// state.
					if( !currentSQLThread.Join(5000) )
					{
						log.Warn(
							"[20060118161100] SQL Thread failed to shutdown, Aborting");
						currentSQLThread.Abort();
						currentSQLThread = null;
					}
				}
			}
		}

		
		//-------------------------------------------------------------------
		// ThreadFunc - thread function for handling communication with
		// the call center
		//-------------------------------------------------------------------
		private void ThreadFunc()
		{
			string xml;
			Socket currentClient = null;
			try
			{       
				log.Info("###########################################################");
				log.Info("                  SQLThread starting(" + GlobalData.getpid().ToString() + ")");
				log.Info("###########################################################");
				// The listener is not created when a stop arrived before the thread ran, and the
				// while loop below then does not run either.
				if( !this._shutdown )
				{
					// TCP Listener sockets must be initialized
					// inside the thread
					_server= new TcpListener(Dns.Resolve(
						CCRSAppSvrConsole.ctrl.CCIPAddress).AddressList[0], SQLPort);
					_server.Start();  
				}

				while (!this._shutdown)
				{
					// One connection is kept across requests; a new one is accepted only when
					// there is none or the current one has dropped.
					if( null == currentClient ||
						!currentClient.Connected )
					{
						// The Socket Pointer should never be out of sync
						currentClient = null;
						
						// Accept Request From Client - Blocking
						log.Info("[20041202114005] SQLProcessor waiting for connection: " + 
							_server.LocalEndpoint);
						currentClient = _server.AcceptSocket();
						log.Info("[20041202114006] SQLProcessor connected to remote: " + 
							currentClient.RemoteEndPoint);
						// Only the call center, on the address this port listens on, may write SQL
						if(!((IPEndPoint)currentClient.RemoteEndPoint).Address.Equals(((IPEndPoint)_server.LocalEndpoint).Address))
						{
							log.Warn("[20261213150000] SQLProcessor refused a connection that is not from the call center");
							currentClient.Close();
							continue;
						}

					}

					// Get the stream
					NetworkStream streamRef;

					if( currentClient.Connected )
					{
						streamRef = 
							new NetworkStream(currentClient);

						// Read CCAppSvrRequest from CallCenter to Get Requested Information
						ReadHistoricalDataFromCC(streamRef, out xml);
						// Null means the peer closed or the read failed; closing here makes the
						// next pass accept a new client.
						if(null == xml)
						{
							// socket was closed, just continue
							currentClient.Close();
							continue;
						}

						// Process Info now
						ProcessHistoricalDataFromCC(streamRef, xml);

						// Waits 500 ms between requests on the same connection before reading the
						// next one.
						Thread.Sleep(500);
					}
				}
			}
			catch( SocketException e )
			{
				// connection closed by force
				if (e.ErrorCode == 10022 || e.ErrorCode == 10004)
				{
					// Only the two listed codes are logged at debug level; any other socket error
					// ends the thread with an error entry.
					log.Debug("[20060117145000] SQLProcessor caught SocketException when reading from socket", e);
				}
				else
				{
					log.Error("[20041202113905] SQLProcessor caught SocketException when reading from socket", e);
				}
			}
			catch( ThreadAbortException e )
			{
				log.Warn("[20041202114119] ******SQLProcessor Thread abort called!", e);
				// transfer in to main thread
				throw;
			}
			catch( Exception e )
			{
				log.Error("[20041202113906] SQLProcessor unknown exception caught", e);
			}
			finally
			{
				log.Debug("###########################################################");
				log.Debug("            SQLThread Exiting - Inside finally");
				log.Debug("###########################################################");
				// Runs on every exit path, so the listener and the current client are released
				// however the loop ended.
				ShutdownTcpListener();
				_server= null;
				if(null != currentClient)
				{
					currentClient.Close();
				}

				log.Info("###########################################################");
				log.Info("                  SQLThread Exiting");
				log.Info("###########################################################");
			}
		}

		// Read CallCenterRequest xml from Call Center
		private void ReadHistoricalDataFromCC(NetworkStream stream, out string xml)
		{
			int numBytesRecvd = 0;
			xml="";
			try
			{
				// Reads chunks of up to 256 bytes and appends them as ASCII until the text
				// contains the closing BCMReq tag, so a 600-byte request needs at least three
				// reads.
				Byte[] bytes = new Byte[256];
				do
				{
					numBytesRecvd = stream.Read(bytes,0,bytes.Length);
					if( 0 == numBytesRecvd )
					{
						break;
					}
					xml+=Encoding.ASCII.GetString(bytes, 0, numBytesRecvd);
				}while( xml.IndexOf("</BCMReq>") < 0 );
			}
			catch(System.IO.IOException e)
			{
				// A failed read returns null; when the inner cause is a thread abort, that inner
				// exception is rethrown so it reaches ThreadFunc instead of only being logged.
				xml = null;
				if(null == e.InnerException ||
					e.InnerException.GetType() != typeof( System.Threading.ThreadAbortException ) )
				{
					log.Error("[20041202113856] ReadHistoricalDataFromCC caught " +
						"IOException when reading from socket", e);
				}
				else if(null != e.InnerException)
				{
					throw e.InnerException;
				}
                return;
			}
			// A zero-byte read means the peer closed, so any partial text collected so far is
			// dropped and null is returned.
			if( 0 == numBytesRecvd )
			{
				xml = null;
			}
		}

		/// <summary>
		/// Runs each STMT child in order on one connection and returns cNoError, cSQLError or
		/// cDBConnError. lastId holds the Id of the last statement attempted, and numRowsAffected
		/// holds the sum of the successful counts.
		/// </summary>
		private int ProcessSQL( XmlNodeList sqlElements, string reqId, 
			out long lastId, out int numRowsAffected, out bool returnNumRowsAffected, 
			out string errorString)
		{
			string stmt;
			int status=cNoError;
			int idx = 0;
			XmlNodeList stmtElements;

			lastId=0;
			returnNumRowsAffected=false;
			numRowsAffected=0;
			errorString="";

			// Open conn
			IDbConnection conn = null;				
			IDbCommand cmd;
			try
			{
				// If getting or opening the connection fails, the method returns cDBConnError and
				// leaves errorString empty.
				conn = GlobalData.GetDBConn();

				cmd = conn.CreateCommand();
				cmd.Connection.Open();

				cmd.CommandType = CommandType.Text;
			}
			catch(Exception e)
			{
				log.Warn("[20041202113637] SQLProcessor could not connect to DB",e);
				return cDBConnError;
			}

			try
			{
				// The loop also ends early once a stop is requested, and the method then still
				// reports cNoError for the statements run so far.
				for(idx=0;idx < sqlElements.Count && !this._shutdown; idx++)
				{
					status = cNoError;
					errorString = "";
					if( sqlElements[idx].Name == cReqSQLStmtTag )
					{
						stmtElements = sqlElements[idx].ChildNodes;
						if( stmtElements.Count == 2 &&
							stmtElements[0].Name == "Id" && 
							stmtElements[1].Name == cReqSQLTag)
						{
							// lastId is set before execution, so the Id of a failing statement is
							// the one reported. With Ids 5 and 6 affecting 3 and 2 rows, lastId
							// ends as 6 and numRowsAffected as 5. A bad Id throws FormatException
							// or OverflowException, which leads to the bad-request reply.
							lastId = Convert.ToInt64(stmtElements[0].InnerText);
							stmt = stmtElements[1].InnerText;
							log.Debug("[20041202114007] Executing: " + stmt);

							try
							{
								cmd.CommandText = stmt;
								numRowsAffected += 
									cmd.ExecuteNonQuery();
							}
							catch(System.Data.DataException de)
							{
								log.Info("[20050627102100] Failed to execute: "+stmt);
								// Only a message that begins with this exact text is treated as
								// already stored and skipped; any other DataException stops the
								// batch with cSQLError.
								if(de.Message.IndexOf("ERROR:  duplicate key") == 0)
								{
									log.Info("Data already exists in database");
								}
								else
								{
									log.Warn("Error processing sql", de);
									// error occured abort
									status =cSQLError;
									errorString = de.ToString();
								}
								if(status != cNoError)
								{
									return status;
								}
								continue;
							}
							// sql server
							catch(System.Data.SqlClient.SqlException se)
							{
								log.Error("[20050627102101] Failed to execute: "+stmt);
								// Checks each error in turn. Severity 11 to 16 outside the listed
								// numbers gives cSQLError, severity 17 or above gives
								// cDBConnError, and the first such error ends the scan. If no
								// error qualifies, the statement is skipped and the loop goes on.
								for(int seidx=0; seidx<se.Errors.Count; seidx++)
								{
									if(se.Errors[seidx].Class >= 11 &&
										se.Errors[seidx].Class <= 16)
									{
										// HACK to hide bad dupe
										if(se.Errors[seidx].Number == 2601 ||
											se.Errors[seidx].Number == 2627 ||
											se.Errors[seidx].Number == 547)
										{
											// Ignore duplicate errors
											continue;
										}
										// error occured abort
										status =cSQLError;
										errorString = se.ToString();
										log.Warn("[20041202113638] SQL error " + se.Errors[seidx].Number.ToString() +
											" with severity " + se.Errors[seidx].Class.ToString() +
											" while processing command");
										log.Warn("[20041202113639] SQL error text: " + se.Errors[seidx].Message, 
											se);
										break;
									}
									else if(se.Errors[seidx].Class >= 17)
									{
										status =cDBConnError;
										errorString = se.ToString();
										log.Warn("[20041202113640] SQL error " + se.Errors[seidx].Number.ToString() +
											" with severity " + se.Errors[seidx].Class.ToString() +
											" while processing command");
										log.Warn("[20041202113641] SQL error text: " + se.Errors[seidx].Message);
										break;
									}
								}
								if(status != cNoError)
								{
									return status;
								}
								continue;
							}
						}
						else
						{
							// XmlException from here is caught by ProcessHistoricalDataFromCC,
							// which sends the bad-request response instead of a SQL result.
							throw new System.Xml.XmlException("Malformed SQL Statement tag");
						}
					}
					else if( sqlElements[idx].Name == cReqSQLNumRowsAffectedTag )
					{
						// This tag may appear anywhere among the statements; it only switches the
						// reply to include RowsAffected.
						returnNumRowsAffected = true;
					}
					else
					{
						throw new System.Xml.XmlException("Unrecognized SQL Tag");
					}
				}

				try
				{
					IDataReader curReader = null;
					// After the batch, the newest data time is refreshed under a lock on the
					// shared connection info; a failure here is logged and does not change the
					// returned status.
					ClientSQLCommands.GET_SVR_CONN_INFO(conn, out curReader);
					curReader.Read();
					lock(GlobalData.appSvrConnInfo)
					{
						GlobalData.appSvrConnInfo.newestDBData = curReader.GetDateTime(0);
					}
					curReader.Close();	
				}
				catch(Exception e)
				{
					log.Error("[20050317153200] Error updating newest data", e);
				}
			}
			// Clean Up
			finally
			{
				// Also runs on the early error returns inside this try, so the connection is
				// closed once statements have started.
				if(null != conn)
				{
					conn.Close();
				}
			}

			return cNoError;
		}

		/// <summary>
		/// Requires exactly one BCMReq element anywhere in the document, with Id, Time and SQLWrite
		/// children and a non-empty SQLWrite. If a name repeats, the last one wins; Time is only
		/// checked for presence.
		/// </summary>
		private bool VerifyOuterXML(XmlDocument xmlDoc, out string reqId,
			out XmlNodeList sqlElements)
		{
			XmlNodeList reqElements;
			int idIndex=-1;
			int timeIndex=-1;
			int sqlIndex=-1;
			reqId=null;
			sqlElements=null;

			XmlNodeList callCntrReqElements  = xmlDoc.GetElementsByTagName("BCMReq");

			// Make sure we got a correct message
			if(callCntrReqElements.Count != 1)
			{
				log.Error("[20041202113857] SQLProcessor received bad request from " +
					"call center missing BCMReq");
                return false;
			}

			// Get the individual request components
			reqElements = callCntrReqElements[0].ChildNodes;
			for(int i=0;i<reqElements.Count;i++)
			{
				if(reqElements[i].Name == "Id")
				{
					idIndex = i;
				}
				else if(reqElements[i].Name == "Time")
				{
					timeIndex = i;
				}
				else if(reqElements[i].Name == "SQLWrite")
				{
					sqlIndex = i;
				}
			}

			// Make sure all components are found
			if(idIndex < 0 || timeIndex < 0 || sqlIndex < 0)
			{
				log.Error("[20041202113858] SQLProcessor received bad request from " +
					"call center missing tag(s) Id, Time, SQLWrite");
                return false;
			}

			reqId = reqElements[idIndex].InnerText;
			sqlElements = reqElements[sqlIndex].ChildNodes;

			if(sqlElements.Count == 0)
			{
				log.Error("[20041202113859] BeginSQLProcessing: bad response from CallCenter missing sql elements");
				return false;
			}
			return true;
		}

		// Process Info CCAppSvrRequest xml from CallCenter
		// Send CCAppSvrResponse to CallCenter
		private void ProcessHistoricalDataFromCC(NetworkStream stream, string xml)
		{

			try
			{

				string reqId;
				XmlNodeList sqlElements;

				XmlDocument xmlDoc = new XmlDocument();
				// With no resolver set, external references in the request are not fetched while
				// the text is loaded.
				xmlDoc.XmlResolver = null;

				int result = 0;
				int numRowsAffected = 0;
				long lastExecutedId;
				bool returnNumRowsAffected;
				string errorString;
				// Indented formatting with zero indentation puts each element on its own line
				// without leading spaces.
				XmlTextWriter xmlText =
					new XmlTextWriter(stream, Encoding.ASCII);
				xmlText.Formatting = Formatting.Indented;
				xmlText.Indentation = 0;

				xmlDoc.LoadXml(xml);
				log.Debug("[20041202114115] --------------------" +
					"Begin SQL XmlDocument Info--------------------");
				if(!VerifyOuterXML(xmlDoc, out reqId, out sqlElements))
				{
					log.Error("[20041202113857] --------------------" +
						"Begin Bad SQL XmlDocument Info--------------------");
					log.Error(xml);
					log.Error("[20041202113857] ---------------------" +
						"End Bad SQL XmlDocument Info---------------------");
					SendBadXMLResponse(stream);
					return;
				}

				// Lock out writes while database is being backed up/vacuumed
				System.DateTime dt = System.DateTime.Now;
				System.DateTime dtMarker = new System.DateTime(dt.Year,
					dt.Month, dt.Day, 2, 0, 0);
				TimeSpan ts = dt - dtMarker;
				double minutesMarker = ts.TotalMinutes;
				if(minutesMarker <= 18 && minutesMarker >= -2)
				{
					SendSQLResponse(xmlText,reqId,0,
						"SQLProc rejected during Postgres vacuumdb",cDBConnError);
					return;
				}

				result = ProcessSQL(sqlElements, reqId, out lastExecutedId,
					out numRowsAffected, out returnNumRowsAffected, out errorString);

				log.Debug("[20041202114116] ---------------------" +
					"End SQL XmlDocument Info---------------------");

				// Send the responses
				log.Debug("[20041202114117] Sending SQLWrite response to CallCenter");
				try
				{
					// Picks one of four overloads from the status and whether RowsAffected was
					// requested; every one of them ends in the seven-argument SendSQLResponse.
					if(result == cNoError)
					{
						if(returnNumRowsAffected)
						{
							SendSQLResponse(xmlText,reqId,lastExecutedId,
								numRowsAffected);
						}
						else
						{
							SendSQLResponse(xmlText,reqId,lastExecutedId);
						}
					}
					else
					{
						if(returnNumRowsAffected)
						{
							SendSQLResponse(xmlText,reqId,lastExecutedId, numRowsAffected,
								errorString, result);
						}
						else
						{
							SendSQLResponse(xmlText,reqId,lastExecutedId, errorString, result);
						}

					}
				}
				catch(System.Net.Sockets.SocketException e)
				{
					log.Error("[20041202113900] SQLProcessor caught SocketExcpetion " +
						"when sending response to CallCenter", e);
				}
			}
			catch(Exception e) when (e is XmlException || e is FormatException || e is OverflowException)
			{
				// Malformed markup, an unknown or malformed tag, or an Id that is not a valid long
				// all end up here and get the bad-request response.
				log.Error("[20041202113901] SQLProcessor - Error Processing XML From CallCenter",
					e);
				log.Error("[20041202113902] ------- Begin bad XML -------");
				log.Error(xml);
				log.Error("[20041202113903] -------- End bad XML --------");
				SendBadXMLResponse(stream);
			}
			catch(System.IO.IOException e)
			{
				log.Error("[20041202113900] SQLProcessor caught IOException " +
					"when sending response to CallCenter", e);
			}
		}
		/// <summary>
		/// Builds its own writer on the stream, so it can be used before the writer in
		/// ProcessHistoricalDataFromCC has written anything.
		/// </summary>
		private void SendBadXMLResponse(NetworkStream stream)
		{
			XmlTextWriter xmlText =
				new XmlTextWriter(stream, Encoding.ASCII);
			xmlText.Formatting = Formatting.Indented;
			xmlText.Indentation = 0;

			// Send the responses
			log.Debug("[20041202114118] Sending XML Error response to CallCenter");
			try
			{
				GlobalData.BuildAppSvrRespBadReqXML(xmlText);
				xmlText.Flush();
			}
			catch(System.IO.IOException e)
			{
				log.Error("[20041202113904] SQLProcessor caught IOException " +
					"when sending bad xml response to CallCenter", e);
			}
		}

		//-----------------------------------------------------
		// SendSQLResponse
		//-----------------------------------------------------
		private bool SendSQLResponse(XmlTextWriter xmlText, string reqId,
			long lastExecutedId)
		{
			return SendSQLResponse(xmlText, reqId, lastExecutedId, "", cNoError);
		}

		private bool SendSQLResponse(XmlTextWriter xmlText, string reqId,
			long lastExecutedId, int numRowsAffected)
		{
			return SendSQLResponse(xmlText, reqId, lastExecutedId,
				true, numRowsAffected, "", cNoError);
		}

		private bool SendSQLResponse(XmlTextWriter xmlText, string reqId,
			long lastExecutedId, string error, int errorNumber)
		{
			return SendSQLResponse(xmlText, reqId, lastExecutedId,
				false, 0, error, errorNumber);
		}

		private bool SendSQLResponse(XmlTextWriter xmlText, string reqId,
			long lastExecutedId, int numRowsAffected, string error,
			int errorNumber)
		{
			return SendSQLResponse(xmlText, reqId, lastExecutedId,
				true, numRowsAffected, error, errorNumber);
		}
		/// <summary>
		/// Result depends on the error text alone: non-empty text writes 0 plus an Error element,
		/// and empty text writes 1. A negative count such as -1 is written as RowsAffected 0.
		/// </summary>
		private bool SendSQLResponse(XmlTextWriter xmlText, string reqId,
			long lastExecutedId, bool includeNumRowsAffected,
			int numRowsAffected, string error, int errorNumber)
		{
			SendMainSQLRespTag(xmlText, reqId);
			xmlText.WriteElementString(cReqLEIDTag, lastExecutedId.ToString());
			// 0=fail, 1=succces
			if(error.Length > 0)
			{
				xmlText.WriteElementString(cReqResultTag, "0");
			}
			else
			{
				xmlText.WriteElementString(cReqResultTag, "1");
			}
			if(includeNumRowsAffected)
			{
				if(numRowsAffected < 0)
				{
					numRowsAffected = 0;
				}
				xmlText.WriteElementString(cReqRowsAffectedTag,
					numRowsAffected.ToString());
			}

			if(0 < error.Length)
			{
				SendErrorTag(xmlText, error, errorNumber);
			}
			SendCloseMainSQLRespTags(xmlText);

			xmlText.Flush();
			return true;
		}

		private bool SendErrorTag(XmlTextWriter xmlText, string error,
			int errorNumber)
		{
			xmlText.WriteElementString(cReqErrorTag, error);
			// ErrorType is written only for positive numbers, so cNoError never appears in a
			// reply.
			if(0 < errorNumber)
			{
				xmlText.WriteElementString(cReqErrorNumTag, errorNumber.ToString());
			}
			return true;
		}
		private bool SendMainSQLRespTag(XmlTextWriter xmlText, string reqId)
		{
			if(!GlobalData.BuildAppSvrRespTagOuterRespElements(xmlText, reqId))
			{
				return false;
			}
			xmlText.WriteStartElement("SQLWrite");
			return true;

		}
		/// <summary>
		/// Closes SQLWrite and then the element that encloses it, which matches the levels that
		/// SendMainSQLRespTag opens.
		/// </summary>
		private bool SendCloseMainSQLRespTags(XmlTextWriter xmlText)
		{
			xmlText.WriteEndElement();
			xmlText.WriteEndElement();
			return true;
		}

		/// <summary>
		/// Called both from StopSQLProcessing on the caller's thread and from ThreadFunc's finally
		/// block, so it can run twice; errors from Stop are logged and not thrown.
		/// </summary>
		private void ShutdownTcpListener()
		{
			// Take a local copy so another thread
			// cannot set it null inside our shutdown
			TcpListener tmpServer = this._server;

			log.Debug("[20041202114009] SQLProcessor closing sockets and servers");
			try
			{
				if(null != tmpServer)
				{
					tmpServer.Stop();
				}
			}
			catch(Exception e)
			{
				log.Warn("[20041202113644] SQLProcessor caught exception when shutting down server",e);
			}
		}
	}
}
