/*
 * Runs a background thread that listens on a TCP port for XML BCMReq control messages from the
 * call center and acts on them. BeginCCCtrlProcessing stops and joins any previous thread, then
 * starts ThreadFunc. ThreadFunc accepts one connection at a time, reads until a closing BCMReq tag
 * arrives, and dispatches the Shutdown, DataStreamDisabled, IPConflict and PWChanged children.
 * StopCCCtrlProcessing sets the shared _shutdown flag and stops the listener, which unblocks
 * AcceptSocket so the thread falls out to its finally block. Join waits up to five seconds and
 * aborts the thread if it has not ended.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Text;
using CCRSAppSvr.Common;

namespace CCRSAppSvr
{
	public class CCCtrlProcessor 
	{
		private const string cCCCtrlThreadName = "CCRS_CCCTRL";

		private Thread	 _currentCCCtrlThread	= null;		// Current thread
		private TcpListener  _server			= null;		// CC server socket
		private bool		 _shutdown			= false;	// Shutdown flag
		private int			 CCCtrlPort;
		
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(CCCtrlProcessor));

		public CCCtrlProcessor(int CCCtrlPortNumber)
		{
			CCCtrlPort = CCCtrlPortNumber;
		}

		/// <summary>
		/// A thread counts as stopped if it was never created, is unstarted or has finished; the
		/// null that Join leaves after an abort also counts as stopped.
		/// </summary>
		public bool IsStopped()
		{
			lock(this)
			{
				if((_currentCCCtrlThread == null) || 
					((_currentCCCtrlThread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) != 0))
					return true;
				else
					return false;
			}
		}

		/// <summary>
		/// lock(this) is reentrant for the same thread, so the nested locks in
		/// StopCCCtrlProcessing, Join and IsStopped do not deadlock. Holding it across the whole
		/// sequence keeps another caller from starting a second thread in between.
		/// </summary>
		public void BeginCCCtrlProcessing()
		{
			lock(this)
			{
				// Stop the current thread.
				// Kill anything we are currently doing.
				StopCCCtrlProcessing();
				Join();

				// After a successful Join the old thread is Stopped, and after an abort the field
				// is null, so this is normally true. The flag is cleared before Start so the new
				// thread does not exit at once.
				if(IsStopped())
				{ 
					_shutdown = false;
					_currentCCCtrlThread = new Thread(new ThreadStart(ThreadFunc));
					_currentCCCtrlThread.Name = CCCtrlProcessor.cCCCtrlThreadName;
					_currentCCCtrlThread.Start();
				}
			}
		}

		/// <summary>
		/// Only signals the thread and does not wait, so callers that need it gone call Join
		/// afterwards.
		/// </summary>
		public void StopCCCtrlProcessing()
		{
			try
			{
				lock(this)
				{
					if(IsStopped() == false)
					{
						_shutdown = true;
						ShutdownTcpListener();
					}
				}
			}
			catch(Exception ex)
			{
				log.Error("[20060118113800] Exception occured stopping ccctrlthread", ex);
			}
		}

		public void Join()
		{	
			lock(this)
			{
				// Join(5000) returns false only if the thread is still running after five seconds.
				// A thread that ended normally keeps its reference, which IsStopped then reports
				// as stopped.
				if((_currentCCCtrlThread != null) && !_currentCCCtrlThread.Join(5000))
				{
					log.Warn("[20060118160100] CCCtrlProcessor thread didn't shutdown, Aborting.");
					_currentCCCtrlThread.Abort();
					_currentCCCtrlThread = null;
				}
			}
		}

		public void ThreadFunc()
		{
			int numBytesRead;
			string tagData;
			string sCCId = "";
			Socket acceptedCCSocket = null;

			try
			{
				log.Info("###########################################################");
				log.Info("                  CCCtrlThread starting(" + GlobalData.getpid() + ")");
				log.Info("###########################################################");
				
				// Covers a stop requested after Start but before the thread ran, so no listener is
				// opened.
				if(_shutdown)
					return;
				// Binds to the first address that the controller's CCIPAddress resolves to.
				_server = new TcpListener(Dns.Resolve(CCRSAppSvrConsole.ctrl.CCIPAddress).AddressList[0], CCCtrlPort);
				_server.Start();

				while(!_shutdown)
				{					
					log.Info("[20041202113932] CCCtrlProcessor waiting for connection: " + _server.LocalEndpoint);
					
					// One accepted connection is reused for successive requests. A new
					// AcceptSocket happens only on the first pass, or after a lost connection or
					// read error closed the socket.
					if(acceptedCCSocket == null || acceptedCCSocket.Connected == false)
					{
						acceptedCCSocket = null;
						acceptedCCSocket = _server.AcceptSocket();	// this blocks unless we shutdown the listener.
					}
					log.Info("[20041202113933] CCCtrlProcessor connected to remote: " + acceptedCCSocket.RemoteEndPoint);
			
					if(acceptedCCSocket.Connected)
					{
						NetworkStream ns = new NetworkStream(acceptedCCSocket);

						// Sockets are tricky things.  They aren't guaranteed to return all
						// the bytes in the stream.  They may return as little as one or two bytes. 
						// You must loop to make sure you have all the data that was sent to you.
						tagData = "";
						try
						{
							Byte[] bytes = new byte[256];
							do
							{
								// A zero-byte read means the remote end closed the connection;
								// leaving numBytesRead at 0 makes the check below skip parsing.
								if((numBytesRead=ns.Read(bytes, 0, bytes.Length)) == 0)
								{
									// lost connection to cc!
									acceptedCCSocket.Close();
									break;
								}
								// Chunks are appended until the closing tag shows up, so a
								// 600-byte request can be read as 256, 256 and 88 bytes and is
								// parsed only after the last read.
								tagData += Encoding.ASCII.GetString(bytes, 0, numBytesRead);
							} while (tagData.IndexOf("</BCMReq>") < 0);		// Keep reading until we have something that looks like it could be a whole tag (doesn't guarantee we have the whole tag yet).
						}
						catch(System.IO.IOException ex)
						{
							log.Error("[20041202113647] CCCtrlProcessor caught IOException when reading from socket", ex);
							acceptedCCSocket.Close();
							// The socket is now closed, so the next pass accepts a fresh
							// connection.
							continue;
						}

						if(numBytesRead != 0)
						{
							// try to process the XML.
							try
							{
								XmlDocument xmlDoc = new XmlDocument();
								// With no resolver, LoadXml does not fetch external DTDs or
								// entities named in the request.
								xmlDoc.XmlResolver = null;
								xmlDoc.LoadXml(tagData);
								
								log.Debug("[20041202114014] --------------------Begin CCCtrl XmlDocument Info--------------------");

								XmlNodeList BCMReqNodes = xmlDoc.GetElementsByTagName("BCMReq");
								// Count differs from 1 when the document has no BCMReq element or
								// nests several, since GetElementsByTagName searches all
								// descendants.
								if(BCMReqNodes.Count != 1)	// this will never happen?
								{
									log.Error("[20041202113648] CCCtrlProcessor received bad request from call center(1)");
									log.Error("[20041202113648] --------------------Begin Bad CCCtrl XmlDocument Info--------------------");
									log.Error(tagData);
									log.Error("[20041202113648] ---------------------End Bad CCCtrl XmlDocument Info---------------------");
									// The connection stays open and the loop waits for the next
									// request on it.
									continue;
								}

								XmlNodeList theNodeList = BCMReqNodes[0].ChildNodes;

								// Each index stays -1 unless a child with that exact name is
								// found; if a name repeats, the last one wins.
								int idIdx = -1;
								int timeIdx = -1;
								int pwdIdx = -1;
								int ipIdx = -1;
								int shutdownIdx = -1;
								int datastreamDisabledIdx = -1;

								// first, be sure all the data required exists in some form or another...
								for(int nodeIdx=0; nodeIdx < theNodeList.Count; nodeIdx++)
								{
									if(theNodeList[nodeIdx].Name == "Id"){
										idIdx = nodeIdx;
									}else if(theNodeList[nodeIdx].Name == "Time"){
										timeIdx = nodeIdx;
									}else if(theNodeList[nodeIdx].Name == "Shutdown"){
										shutdownIdx = nodeIdx;
									}else if(theNodeList[nodeIdx].Name == "PWChanged"){
										pwdIdx = nodeIdx;
									}else if(theNodeList[nodeIdx].Name == "IPConflict"){
										ipIdx = nodeIdx;
									}else if(theNodeList[nodeIdx].Name == "DataStreamDisabled"){
										datastreamDisabledIdx = nodeIdx;
									}
								}

								// A request must have Id, Time and at least one action child, or
								// nothing is acted on.
								if(idIdx<0 || timeIdx<0 || (shutdownIdx<0 && pwdIdx<0 && ipIdx<0 && datastreamDisabledIdx<0))
								{
									log.Error("[20041202113649] CCCtrlProcessor received bad request from call center(2)");
									log.Error("[20041202113649] --------------------Begin Bad CCCtrl XmlDocument Info--------------------");
									log.Error(tagData);
									log.Error("[20041202113649] ---------------------End Bad CCCtrl XmlDocument Info---------------------");
									continue;
								}

								sCCId = theNodeList[idIdx].InnerText;
								// A missing, non-numeric or out-of-range Time throws
								// FormatException or OverflowException here, which the catch below
								// logs, skipping every action in this request.
								GlobalData.ConvertTimeTToDateTime(Convert.ToUInt32(theNodeList[timeIdx].InnerText));

								// if shutdown...
								if(shutdownIdx >= 0)
								{
									XmlNodeList shutdownNodes = theNodeList[shutdownIdx].ChildNodes;

									if(shutdownNodes.Count == 0)
									{
										log.Error("[20041202113650] BeginCCCtrlProcessing: bad response from CallCenter (3)");
									}
									else
									{
										log.Debug("[20041202114015] BeginCCCtrlProcessing: Got Shutdown msg from CallCenter.");
										// ShutdownCCConn only records the request, which the
										// console loop acts on within about a second. Passing
										// false makes that pending shutdown skip notifying the
										// call center.
										UInt32 shutdownTime = Convert.ToUInt32(shutdownNodes[0].Value);
										DateTime shutdownDateTime = GlobalData.ConvertTimeTToDateTime(shutdownTime);
										CCRSAppSvrConsole.ShutdownCCConn(shutdownDateTime,false);
									}
								}

								// We shouldn't be getting DataStreamDisabled.. but just in case..
								if(datastreamDisabledIdx >= 0)
								{
									XmlNodeList datastreamDisabledNodes = theNodeList[datastreamDisabledIdx].ChildNodes;

									if(datastreamDisabledNodes.Count == 0)
									{
										log.Error("[20041202113651] BeginCCCtrlProcessing: bad response from CallCenter (4)");
									}
									else
									{
										log.Debug("[20041202114016] BeginCCCtrlProcessing: Got DataStreamDisabled msg from CallCenter.");
										// Handled the same way as Shutdown: the call-center
										// connection is closed without notifying it.
										UInt32 shutdownTime = Convert.ToUInt32(datastreamDisabledNodes[0].Value);
										DateTime shutdownDateTime = GlobalData.ConvertTimeTToDateTime(shutdownTime);
										CCRSAppSvrConsole.ShutdownCCConn(shutdownDateTime,false);
									}
								}

								// if confict...
								if(ipIdx >= 0)
								{
									// The reply goes back on the same stream the request came in
									// on. Indented formatting with zero indentation puts each
									// element on its own line without leading spaces.
									XmlTextWriter xmlText = new XmlTextWriter(ns, Encoding.ASCII);
									xmlText.Formatting = Formatting.Indented;
									xmlText.Indentation = 0;
									try
									{
										GlobalData.BuildAppSvrRespTagOuterRespElements(xmlText, sCCId);
										xmlText.WriteElementString("IPConflictAllow", "0");
										xmlText.WriteEndElement();	// BCMResp
										// Flush pushes the buffered reply to the socket. The
										// writer is not closed, so the connection stays open for
										// further requests.
										xmlText.Flush();
									}
									catch(System.IO.IOException ex)
									{
										log.Error("[20041202113652] CCCtrlProcessor caught IOException when sending response to CallCenter", ex);
									}
								}

								// if password change...
								if(pwdIdx >= 0)
								{
									XmlNodeList pwdNodes = theNodeList[pwdIdx].ChildNodes;

									if(pwdNodes.Count == 0)
									{
										log.Error("[20041202113653] BeginCCCtrlProcessing: bad response from CallCenter (5)");
									}
									else
									{
										// The setter stores this array under its lock and readers
										// get copies, so later CCPwd reads see the new password.
										CCRSAppSvrConsole.CCPwd = FTEncrypt.ToByteArray(pwdNodes[0].Value);
									}
								}
							}
							catch (Exception ex) when (ex is XmlException || ex is FormatException || ex is OverflowException)
							{
								// Only parse and conversion errors stop here, and the loop then
								// carries on with the same connection. Any other exception reaches
								// the outer catches and ends the thread.
								log.Error("[20041202113654] CCCtrlProcessor - Error Processing XML From CallCenter", ex);
								log.Error("[20041202113654] ------- Begin bad XML -------");
								log.Error(tagData);
								log.Error("[20041202113654] -------- End bad XML --------");
							}	// end catch
						}	// end if(numBytesRead != 0)
					}	// end if(acceptedCCSocket.Connected)
				}	// end while awaiting connection(s)
			}
			catch(SocketException ex)
			{
				// A SocketException ends the thread, including the one AcceptSocket throws when
				// StopCCCtrlProcessing stops the listener. The two listed codes are logged only at
				// debug level.
				if (ex.ErrorCode == 10022 || ex.ErrorCode == 10004)
				{
				 log.Debug("[20060117150000] CCCtrlProcessor caught SocketException when reading from socket", ex);
				}
				else
				{
				 log.Error("[20041202113655] CCCtrlProcessor caught SocketException when reading from socket", ex);
				}
			}
			catch(ThreadAbortException ex)
			{
				log.Warn("[20041202114017] ******CCCtrlProcessor Thread abort called! " + ex);
				// Rethrown so the abort carries on after logging; the finally block still runs.
				throw;
			}
			catch(Exception ex)
			{
				log.Error("[20041202113656] CCCtrlProcessor unknown exception caught", ex);
			}
			finally
			{
				log.Debug("###########################################################");
				log.Debug("            CCCtrlThread Exiting - Inside finally");
				log.Debug("###########################################################");

				// Runs on every exit path, freeing the port so a later BeginCCCtrlProcessing can
				// bind it again.
				ShutdownTcpListener();	
				_server = null;			
				if(acceptedCCSocket != null)
					acceptedCCSocket.Close();
			
				log.Info("###########################################################");
				log.Info("                  CCCtrlThread Exiting");
				log.Info("###########################################################");
			}
		}

		private void ShutdownTcpListener()
		{
			// Reading _server once into a local means the null assignment in ThreadFunc's finally
			// cannot slip between the null check and Stop.
			TcpListener tcpListener = _server;
			
			log.Debug("[20041202113935] CCCtrlProcessor closing sockets and servers");

			try
			{
				if(tcpListener != null)
				{
					tcpListener.Stop();
				}
			}
			catch(Exception ex)
			{
				log.Warn("[20041202113602] CCCtrlProcessor caught exception when shutting down server", ex);
			} 
		}
	}
}
