/*
 * Parses named parameters out of raw HTTP request text, serves TCP connections through a small
 * pool of request processors, and writes id/name records as XML. HTTPQuery.ValidateQuery must run
 * first: it fills the parallel name and value lists and the report range that the getters then
 * read. HTTPServer runs one listener thread that accepts connections and hands each one to a free
 * HTTPProcessor from a static three-slot array, or sends a busy reply when none is free. That
 * array is locked by the accept loop, stop, join, status logging and a one-second timer that
 * discards processors stuck in a read. NameIdData picks its XML element by its type.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Threading;
using System.Timers;
using System.Xml;
using PGSql;

namespace CCRSAppSvr
{
	/// <summary>
	/// Holds the parameters of one request. Each ValidateQuery call appends to the lists, so on a
	/// reused object GetQueryVal keeps returning the values from the first call.
	/// </summary>
	public class HTTPQuery
	{
		public HTTPQuery()
		{
		}

		/// <summary>
		/// Returns false at the first missing or malformed parameter and logs the whole query. Each
		/// name is located by its first occurrence anywhere in the text, headers included. QType
		/// and KKPW are always required; when QType is "rpt" in any case, the four date and time
		/// parameters and QDataType are also required, and the range is parsed.
		/// </summary>
		public bool ValidateQuery(string query)
		{
			int qTypeIndex = query.IndexOf("QType");
			int startDateIndex = query.IndexOf("QStartDate");
			int startTimeIndex = query.IndexOf("QStartTime");
			int endDateIndex = query.IndexOf("QEndDate");
			int endTimeIndex = query.IndexOf("QEndTime");
			int dataTypeIndex = query.IndexOf("QDataType");
			int pwIndex = query.IndexOf("KKPW");
			System.Collections.CaseInsensitiveComparer caseInsComp = 
				      new System.Collections.CaseInsensitiveComparer();

			// IndexOf gives -1 when there is no blank line, so the sum is 3; any value above 3
			// means text follows the header separator.
			int rawQuIndex = query.IndexOf("\r\n\r\n") + 4;
			if(rawQuIndex > 3)
			{
				rawQuery = query.Substring(rawQuIndex);
				rawQuery = rawQuery.Trim();
				// Ampersands in the body become underscores, so "a=1&b=2" is kept as "a=1_b=2".
				rawQuery = rawQuery.Replace("&", "_");
			}
			else
				rawQuery = "";

			string val;
			int valLen;
			if(qTypeIndex < 0 || pwIndex < 0)
			{
				_log.Error("[20041202113753] Invalid Query(1) - missing type and pw: " + query);
				return false;
			}
			// QType must be 2 or 3 characters long. val still holds it afterwards, and the rpt
			// tests below reuse it.
			if(!GetParamVal(query, qTypeIndex, "QType".Length, false, out val, out valLen)
				|| valLen < minQTypeLen || valLen > maxQTypeLen)
			{
				_log.Error("[20041202113754] Invalid Query(2) - invalid type: " + query);
				return false;
			}
			paramType.Add("QType");
			paramValue.Add(val);

			if(caseInsComp.Compare(val, "rpt") == 0)
			{
				// All five report parameters are checked for presence before any of them is
				// parsed, so a report query missing one fails with a single message.
				if(startDateIndex < 0 || startTimeIndex < 0 
					|| endDateIndex < 0 || endTimeIndex < 0
					|| dataTypeIndex < 0)
				{
					_log.Error("[20041202113755] Invalid Query(3) - missing historical params: " + query);
					return false;
				}
			}

			if(caseInsComp.Compare(val, "rpt") == 0)
			{
				// check for start date
				if(!GetParamVal(query, startDateIndex, "QStartDate".Length, false, out val, out valLen)
					|| valLen != dateLen)
				{
					_log.Error("[20041202113756] Invalid Query(4) - missing start date: " + query);
					return false;
				}
				paramType.Add("QStartDate");
				paramValue.Add(val);

				// check for start time
				if(!GetParamVal(query, startTimeIndex, "QStartTime".Length, true, out val, out valLen)
					|| valLen != timeLen)
				{
					// The first attempt decodes %XX escapes but tests the raw length against
					// timeLen (12), so "12%3A00%3A00" passes and stores "12:00:00". If that fails,
					// a plain value of shortTimeLen (8) characters such as "12:00:00" is accepted.
					if(!GetParamVal(query, startTimeIndex, "QStartTime".Length, false, out val, out valLen)
						|| valLen != shortTimeLen)
					{
						_log.Error("[20041202113757] Invalid Query(5) - missing the start time: " + query);
						return false;
					}
				}
				paramType.Add("QStartTime");
				paramValue.Add(val);

				// check for end date
				if(!GetParamVal(query, endDateIndex, "QEndDate".Length, false, out val, out valLen)
					|| valLen != dateLen)
				{
					_log.Error("[20041202113758] Invalid Query(6) - missing the end date: " + query);
					return false;
				}
				paramType.Add("QEndDate");
				paramValue.Add(val);

				// check for end time
				if(!GetParamVal(query, endTimeIndex, "QEndTime".Length, true, out val, out valLen)
					|| valLen != timeLen)
				{
					// Same two-step match as the start time: 12 raw characters with escapes
					// decoded, or else 8 plain characters.
					if(!GetParamVal(query, endTimeIndex, "QEndTime".Length, false, out val, out valLen)
						|| valLen != shortTimeLen)
					{
						_log.Error("[20041202113759] Invalid Query(7) - missing the end time: " + query);
						return false;
					}
				}
				paramType.Add("QEndTime");
				paramValue.Add(val);

				// check for data type - all - agt - ss, - call
				if(!GetParamVal(query, dataTypeIndex, "QDataType".Length, false, out val, out valLen)
					|| valLen < minDataTypeLen || valLen > maxDataTypeLen
					|| (caseInsComp.Compare(val, "all") != 0 && caseInsComp.Compare(val, "agt") != 0
					&& caseInsComp.Compare(val, "ss") != 0 && caseInsComp.Compare(val, "call") != 0))
				{
					_log.Error("[20041202113800] Invalid Query(8) - missing report params: " + query);
					return false;
				}
				// Only all, agt, ss or call, compared without case, get this far. The stored value
				// keeps the caller's case.
				paramType.Add("QDataType");
				paramValue.Add(val);

				// the range as local times; one that does not parse fails the query
				if(!DateTime.TryParse(GetQueryVal("QStartDate") + " " + GetQueryVal("QStartTime"), out _startTime)
					|| !DateTime.TryParse(GetQueryVal("QEndDate") + " " + GetQueryVal("QEndTime"), out _endTime))
				{
					_log.Error("[20261213113000] Invalid Query(10) - bad report date or time: " + query);
					return false;
				}
			}

			// check for password
			if(!GetParamVal(query, pwIndex, "KKPW".Length, false, out val, out valLen)
				|| valLen <= 0)
			{
				_log.Error("[20041202113801] Invalid Query(9) - missing pw: " + query);
				return false;
			}
			// Any non-empty password is accepted here. KKPW is checked last, so a report query
			// with a bad range fails before its password is read.
			paramType.Add("KKPW");
			paramValue.Add(val);

			return true;
		}

		public string GetQueryType()
		{
			return GetQueryVal("QType");
		}

		public byte[] GetQueryPW()
		{
			// Returns the result of FTEncrypt.Encrypt on the stored password, not the password
			// text.
			return (FTEncrypt.Encrypt(GetQueryVal("KKPW")));
		}		

		public DateTime GetQueryStartTime()
		{
			// Meaningful only after ValidateQuery has returned true for an rpt query.
			return _startTime;
		}

		public DateTime GetQueryEndTime()
		{
			return _endTime;
		}

		public string GetQueryDataType()
		{
			return GetQueryVal("QDataType");
		}

		public string GetRawQuery()
		{
			return rawQuery;
		}
		
		/// <summary>
		/// Linear search of the parallel lists. The first matching name wins, and a name that was
		/// never stored yields an empty string.
		/// </summary>
		private string GetQueryVal(string param)
		{
			for (int i=0; i<paramType.Count; i++)
			{
				if((string)paramType[i] == param)
					return (string)paramValue[i];
			}

			return "";
		}
		
		/// <summary>
		/// qIndex is where the name starts and qLen is its length. The value begins one character
		/// past the name, skipping the delimiter, and ends at the next '&amp;', CR or LF, or at the
		/// end of the query. Example: "QType=rpt&amp;KKPW=x" with qIndex 0 and qLen 5 gives
		/// nextIndex 6, a separator at 9, and "rpt" with valLen 3. valLen is always the raw length,
		/// even when escapes are decoded.
		/// </summary>
		private bool GetParamVal(string query, int qIndex, int qLen, bool bRemoveEscSeq, out string val, out int valLen)
		{
			int sepIndex, nextIndex;
			char[] sepArray = new Char[3]	{'&', '\r', '\n'};
			val = "";

			sepIndex = query.IndexOfAny(sepArray, qIndex);
			nextIndex = qIndex+1+qLen;
			valLen = 0;
			// A separator before the value start means the name is followed directly by '&' or a
			// line break, so there is no value.
			if (nextIndex < 0 || (sepIndex >= 0 && sepIndex < nextIndex))
				return false;
			if(sepIndex >= 0)
				valLen = sepIndex - nextIndex;
			else
				valLen =(query.Length - nextIndex);

			if(bRemoveEscSeq)
			{
				val = query.Substring(nextIndex, valLen);
				// Rebuilds the string: text between escapes is copied from endIndex, and each %XX
				// becomes the character with that hex code. Tracing "12%3A00" gives "12", then ':'
				// from 3A with endIndex 5, and finally the tail "00".
				if(val.IndexOf('%') >= 0)
				{
					string decoded = "";
					int begIndex = 0, endIndex = 0;
					string convStr;
					while(begIndex >= 0)
					{
						convStr = "";
						begIndex = val.IndexOf('%', begIndex);
						if(begIndex >= 0)
						{
							// an escape needs two hex digits after the '%'
							if(begIndex + 2 >= val.Length || !Uri.IsHexDigit(val[begIndex + 1]) || !Uri.IsHexDigit(val[begIndex + 2]))
								return false;
							begIndex++;
							// begIndex now points past the '%', hence the extra -1, so the '%'
							// itself is not copied.
							decoded += val.Substring(endIndex, begIndex - endIndex - 1);
							convStr += val[begIndex++];
							convStr += val[begIndex];
							char convVal = System.Convert.ToChar(System.Convert.ToInt32(convStr,16));
							decoded += convVal;
							endIndex = begIndex+1;
						}
						else
							decoded += val.Substring(endIndex);
					}
					val = decoded;
				}
			}
			else
				val = query.Substring(nextIndex, valLen);
			return true;
		}

		private static CCRSLogger _log = CCRSLogManager.GetLogger(typeof(HTTPQuery));

		const int dateLen = 10;
		/// <summary>
		/// timeLen is matched against the still-escaped text of a time, and shortTimeLen against
		/// unescaped text.
		/// </summary>
		const int timeLen = 12;
		const int shortTimeLen = 8;
		const int minQTypeLen = 2;
		const int maxQTypeLen = 3;
		const int minDataTypeLen = 2;
		const int maxDataTypeLen = 4;

		/// <summary>
		/// Parallel lists: index i of paramType names the value at index i of paramValue.
		/// </summary>
		private ArrayList paramType = new ArrayList();
		private ArrayList paramValue = new ArrayList();
		private string rawQuery = "";

		private DateTime _startTime, _endTime;
	}

	public class HTTPServer
	{
		public HTTPServer(int port, bool useSSL)
		{
			listenPort = port;
			useSecureTransport = useSSL;

			// The timer starts at construction, before StartHTTPServer, and fires every second on
			// a thread-pool thread. The field is static, so a second HTTPServer replaces the
			// reference.
			_processorStuckTimer = new System.Timers.Timer(1000);
			_processorStuckTimer.AutoReset = true;
			_processorStuckTimer.Elapsed += new ElapsedEventHandler(CheckProcessorThreads);
			_processorStuckTimer.Start();
		}

		public void LogStatus()
		{
			// Waits at most two seconds for the processor lock, then logs the processors without
			// it, so a held lock cannot block status output. fLocked makes the finally release
			// only a lock that was actually taken.
			bool fLocked = false;

			_log.Info("[200512230000] HTTPServer Status: " + iStatusIndicator + "  Lock: " + iLockIndicator + "  LoopCount: " + iLoopCount);
			try
			{
				fLocked = true;
				if (!Monitor.TryEnter(_httpProcs, 2000))
				{
					fLocked = false;
					_log.Info("[200601041522] _httpProcs lock locked for more than 2 seconds. Proceeding anyways ...");
				}

				for (int i = 0; i < _httpProcs.Length; i++)
				{
					if (_httpProcs[i] != null)
					{
						_log.Info("[200512230001] HTTPServer Status: Status of HTTPProcessor " + i + ":");
						_httpProcs[i].LogStatus();
					}
				}
			}
			finally
			{
				if (fLocked)
				{
					Monitor.Exit(_httpProcs);
					fLocked = false;
				}
			}
		}

		public bool IsRunning
		{
			get
			{
				// Each lock site sets an odd indicator value before the lock and the next even
				// value inside it. An odd value in a status log therefore shows a thread waiting
				// on that lock.
				iLockIndicator = 400001;
				lock(this)
				{
					iLockIndicator = 400002;
					return ((currentHTTPThread != null) && currentHTTPThread.IsAlive);
				}
			}
		}

		public bool ClientRequestPending
		{
			get
			{
				iLockIndicator = 400003;
				lock(_requestPendingLock)
				{
					iLockIndicator = 400004;
					return _requestPending;
				}
			}
		}

		public bool IsStopped()
		{
			lock(this)
			{
				// A thread that has not started or has finished counts as stopped, as does having
				// no thread at all.
				if ((currentHTTPThread == null) ||
					((currentHTTPThread.ThreadState &
					(ThreadState.Unstarted | ThreadState.Stopped))
					!= 0))
				{
					return true;
				}
				return false;
			}
		}

		public void StartHTTPServer()
		{
			// IsRunning is checked outside the lock and IsStopped again inside it, so concurrent
			// callers start at most one listener thread. IsStopped re-enters lock(this), which
			// Monitor allows.
			if (!IsRunning)
			{
				iLockIndicator = 400005;
				lock(this)
				{
					iLockIndicator = 400006;
					if (IsStopped())
					{
						// Cleared before the thread starts, so after an earlier stop the loop in
						// ThreadFunc does not exit at once.
						_shutdown = false;
						currentHTTPThread = new Thread(new ThreadStart(ThreadFunc));
						currentHTTPThread.Name = cHttpThreadName;
						currentHTTPThread.Start();
					}
				}
			}
		}

		// tell server to stop
		public void StopHTTPServer()
		{
			iLockIndicator = 400007;
			lock(this)
			{
				iLockIndicator = 400008;
				if (!IsStopped())
				{
					// Set first, so that when closing the socket makes the blocked Accept fail,
					// the loop sees the flag and exits.
					_shutdown = true;

					lock(_httpProcs)
					{
						for (int i=0; i<_httpProcs.Length; i++)
						{
							if (_httpProcs[i] != null)
							{
								_httpProcs[i].Stop();
							}
						}
					}

					ShutdownSockets();
				}
			}
		}

		/// <summary>
		/// Lock order is this, then _httpProcs, as in StopHTTPServer. Each processor is joined and
		/// its slot cleared. The listener thread then gets five seconds before it is aborted; a
		/// thread that ends in time keeps its reference, which IsStopped reports as stopped.
		/// </summary>
		public void Join()
		{
			lock(this)
			{
				lock(_httpProcs)
				{
					for (int i=0; i<_httpProcs.Length; i++)
					{
						if (_httpProcs[i] != null)
						{
							// wait for these threads to gracefully shut down
							_httpProcs[i].Join();
							_httpProcs[i] = null;
						} 
					}
				}
				if (currentHTTPThread != null)
				{
					// wait for this thread to gracefully shut down
					if (!currentHTTPThread.Join(5000))
					{
						// kill this thread
						_log.Warn("[20060118160200] HttpServer did not shutdown nicely, Aborting");
						currentHTTPThread.Abort();
						currentHTTPThread = null;
					}
				}
			}
		}

		/// <summary>
		/// Acts only when a request is pending: it spins until the accept thread is suspended,
		/// records the caller, resumes that thread and clears the flag, all under
		/// _requestPendingLock.
		/// </summary>
		public void NotifyProcessorAvailable(Thread notifyingThread)
		{
			iLockIndicator = 400009;
			lock(_requestPendingLock)
			{
				iLockIndicator = 400010;
				if (_requestPending)
				{
					while (currentHTTPThread.ThreadState != ThreadState.Suspended)
						Thread.Sleep(0);

					_notifyingThread = notifyingThread;
					currentHTTPThread.Resume();
					_requestPending = false;
				}
			}
		}

        private void ThreadFunc()
		{
			// assume no request at first
			_requestPending = false;
			
			try
			{
				// Listens on every IPv4 interface, with a backlog of 10 pending connections.
				IPEndPoint localEP = new IPEndPoint(IPAddress.Any, listenPort);
				_listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				_listenSocket.Bind(localEP);
				_listenSocket.Listen(10);
				_log.Info("[20041202113958] HTTP Server Listening on " + _listenSocket.LocalEndPoint.ToString());

				while(!_shutdown)
				{
					iLoopCount++;
					try
					{
						// Ten seconds, used both as the linger time and, times 1000, as the send
						// and receive timeouts of each accepted connection.
						int timeout = 10;

						iStatusIndicator = 300001;
						Socket clientConnection = _listenSocket.Accept();
						iStatusIndicator = 300002;

						if (clientConnection == null || _shutdown)
							continue;

						// this constructor means enabled = true and linger time = x seconds
						clientConnection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, 
							new LingerOption(true, timeout));
						clientConnection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout * 1000);
						clientConnection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout * 1000);
						clientConnection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
						clientConnection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
						clientConnection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 32 * 1024);

						iStatusIndicator = 300003;
						_log.Debug("[20041202114053] HTTPServer: Incoming socket accepted.");
						HTTPProcessor freeProcessor = null;
						int i;
						bool fHistoricalFromSameClient;
						iLockIndicator = 400011;
						fHistoricalFromSameClient = false;
						// Scans the slots in order. The first empty slot gets a new processor
						// unless an idle one was already found. After an idle processor is picked,
						// the scan goes on looking for a busy processor that serves a historical
						// request from this client's endpoint, and it stops once both are known.
						// With slots [busy same client, idle, null], slot 1 is chosen, the flag is
						// true and the null slot stays empty.
						lock(_httpProcs)
						{
							iLockIndicator = 400012;
							for (i = 0; i < _httpProcs.Length; i++)
							{
								if (_httpProcs[i] == null)
								{
									if (freeProcessor != null)
										break;
									_httpProcs[i] = freeProcessor = new HTTPProcessor("HTTPP" + i, i, this);
									break;
								}
								if (!_httpProcs[i].Busy)
								{
									if (freeProcessor != null)
										continue;
									freeProcessor = _httpProcs[i];
									// if we do not need to check other processors,
									// drop out now, else continue ...
									if (!fHistoricalFromSameClient)
										continue;
									break;
								}
								// found another thread currently busy processing request
								// from the same client - if another historical request, need to
								// reject
								if (_httpProcs[i].IsHistoricalFromSameEndPoint(clientConnection.RemoteEndPoint))
								{
									fHistoricalFromSameClient = true;
									if (freeProcessor != null)
										break;
								}
							}
						} // end lock httpprocs

						// With no free processor, the client gets the busy reply and is closed,
						// each current endpoint is logged, and the loop pauses half a second
						// before the next Accept.
						if(freeProcessor == null)
						{
							iStatusIndicator = 300004;
							HTTPProcessor.SendServerBusyMessage(clientConnection, useSecureTransport);
							clientConnection.Close();
							iStatusIndicator = 300005;
							foreach (HTTPProcessor proc in _httpProcs) if (proc != null) _log.Info("[20060801114500] Current Clients are " + 
								proc.EndPoint);
							Thread.Sleep(500);
							continue;
						}

						iStatusIndicator = 300006;
						// now give this HTTP request to the processor
						freeProcessor.ProcessRequest(clientConnection, useSecureTransport, fHistoricalFromSameClient);
						iStatusIndicator = 300007;
					}
					catch(System.NullReferenceException niex)
					{
						_log.Fatal("[20041202113910] HTTPServer: Accept failed!!!!!!!!  Another process must be using port " + 
											listenPort, niex);
						break;
					}
					catch(System.Net.Sockets.SocketException sockex)
					{
						if (sockex.ErrorCode == 10022 || sockex.ErrorCode == 10004)	// invalid argument - used as timeout on blocking socket (shutdown)
							_log.Debug("[20060117124400] Invalid argument exception", sockex);
						else
							_log.Warn("[20060117124800] Socket exception occurred getting new connection (" + sockex.ErrorCode + ")", sockex);
					}
					catch (ThreadAbortException)
					{
						// Caught separately so the general handler below does not log an abort as
						// an accept failure; it is passed on to the outer handler.
						throw;
					}
					catch(Exception ex)
					{
						_log.Warn("[20041202113911] HTTPServer: Exception occured accepting", ex);
					}
					_log.Debug("[20041202114054] Waiting for another connection...");
				}
			}
			catch(ThreadAbortException abortex)
			{
				iStatusIndicator = 300008;
				_log.Warn("[20041202114055] **HTTPServer Thread abort called! ", abortex);
				throw;
			}
			finally
			{
				// Runs on every exit from the thread, including an abort, so processors are
				// stopped and the listen socket is closed even when StopHTTPServer was not called.
				try
				{
					iLockIndicator = 400013;
					lock(_httpProcs)
					{
						iLockIndicator = 400014;
						for (int i=0; i<_httpProcs.Length; i++)
						{
							if (_httpProcs[i] != null)
							{
								_httpProcs[i].Stop();
							}
						}
					}

					ShutdownSockets();
				}
				catch(Exception stopex)
				{
					_log.Warn("[20060117122400] Exception shutting down http processor threads", stopex);
				}

				// let the world know this server is out of here...
				_log.Info("===========================================================");
				_log.Info("                  HTTPServer Exiting");
				_log.Info("===========================================================");
			}
		}

		public int ListenPort
		{
			get
			{
				return listenPort;
			}
		}

		public bool UseSecureTransport
		{
			get
			{
				return useSecureTransport;
			}
		}

		private void ShutdownSockets()
		{
			// Read into a local once, so the null test, the lock and the close all use the same
			// socket object even if the field changes.
			Socket serverSocket = _listenSocket;

			_log.Debug("[20041202114000] HTTPServer closing sockets and servers");
			try
			{
				if (serverSocket != null)
				{
					lock(serverSocket)
					{
						// Shutdown throws on a listening socket on Linux; it is closed all the same
						try { serverSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both); }
						finally { serverSocket.Close(); }
						if (serverSocket.Connected)
						{
							_log.Error("[20041202113802] ShutdownSockets - Winsock error: " + Convert.ToString(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
						}
					}
				}
			}
			catch(ObjectDisposedException)
			{
			}
			catch(Exception ex)
			{
				_log.Warn("[20041202113625] HTTPServer caught exception when shutting down socket", ex);
			}
		}

		/// <summary>
		/// Runs every second under the _httpProcs lock. A stuck processor is stopped and its slot
		/// nulled, so the accept loop builds a fresh processor there.
		/// NotifyProcessorAvailable(null) then resumes the accept thread if a request is pending.
		/// </summary>
		private void CheckProcessorThreads(object source, ElapsedEventArgs e)
		{
			iLockIndicator = 400015;
			lock (_httpProcs)
			{
				iLockIndicator = 400016;
				for(int i=0; i<_httpProcs.Length; i++)
					if (_httpProcs[i] != null && _httpProcs[i].StuckInRead)
					{
						_log.Error("[20050909120200] HTTP Processor thread is stuck - aborting");
						_httpProcs[i].Stop();
						_httpProcs[i] = null;
						NotifyProcessorAvailable(null);
					}
			}
		}

		private static CCRSLogger _log = CCRSLogManager.GetLogger(typeof(HTTPServer));

		const string cHttpThreadName = "CCRS_HTTP";

		int listenPort = 80;
		bool useSecureTransport = false;
		Thread currentHTTPThread = null;
		object _requestPendingLock = new object();
		bool _requestPending = false;
		bool _shutdown = false;
		Socket _listenSocket = null;
		/// <summary>
		/// Static and sized 3, so at most three requests are processed at once across all
		/// HTTPServer objects.
		/// </summary>
		private static HTTPProcessor[] _httpProcs = new HTTPProcessor[3];
		int iLoopCount = 0;
		int iStatusIndicator = 0;
		int iLockIndicator = 0;
		static System.Timers.Timer _processorStuckTimer;
		private Thread _notifyingThread = null;
	}

	/// <summary>
	/// Holds one id, name and type. If Initialize never succeeded, OutputData writes the defaults:
	/// an Agent element with Id -1 and name "0000000".
	/// </summary>
	public class NameIdData
	{
		public enum _enNameIdType { SkillSet, PrevSkillSet, Agent, CallAgent, Supervisor, DNInfo, ActivityCodes, SSNextAgentToGetACall };

		public NameIdData()
		{
			m_nId = -1;
			m_strName = "";
			m_enType = _enNameIdType.Agent;
		}

		public bool Initialize(int nId, string strName, _enNameIdType enType)
		{
			// Ids of zero or below are rejected, and the object keeps its previous values.
			if (nId <= 0)
			{
				_log.Error("[200301271000] CNDPNameIdData::Initialize Invalid Id(" + nId + ") - Type(" + enType + ")");
				return false;
			}

			m_nId = nId;
			m_strName = strName;
			m_enType = enType;
			return true;
		}

		/// <summary>
		/// Same check as above, but it clears the name, so OutputData will log an error and write
		/// "0000000" as the name.
		/// </summary>
		public bool Initialize(int nId, _enNameIdType enType)
		{
			if (nId <= 0)
			{
				_log.Error("[200301271001] CNDPNameIdData::Initialize Invalid Id(" + nId + ") - Type(" + enType + ")");
				return false;
			}

			m_nId = nId;
			m_strName = "";
			m_enType = enType;
			return true;
		}

		/// <summary>
		/// Opens one element chosen by type, writes its children and closes it. The unknown-type
		/// case returns false before anything is written, so the writer is left untouched.
		/// </summary>
		public bool OutputData(System.Xml.XmlTextWriter xmlText)
		{
			switch(m_enType) 
			{
				case _enNameIdType.SkillSet:
					xmlText.WriteStartElement(c_strSSInfoTag);
					break;
				case _enNameIdType.PrevSkillSet:
					xmlText.WriteStartElement(c_strPrevSSInfoTag);
					break;
				case _enNameIdType.Agent:
					xmlText.WriteStartElement(c_strAgentInfoTag);
					break;
				case _enNameIdType.CallAgent:
					xmlText.WriteStartElement(c_strCallAgentInfoTag);
					break;
				case _enNameIdType.Supervisor:
					xmlText.WriteStartElement("Super");
					break;
				case _enNameIdType.DNInfo:
					xmlText.WriteStartElement(c_strDNInfoTag);
					break;
				case _enNameIdType.ActivityCodes:
					xmlText.WriteStartElement(c_strCodesTag);
					break;
				case _enNameIdType.SSNextAgentToGetACall:
					xmlText.WriteStartElement(c_strNextAgentToGetACallInfoTag);
					break;
				default:
					_log.Error("[20050616091400] NameIdData.OutputData Invalid Type(" + m_enType + ") Id(" + m_nId + ")");
					return false;
			}

			// An empty name is replaced in the field itself, so later calls write "0000000"
			// without logging again.
			if (m_strName.Length == 0)
			{
				_log.Error("[200301271005] NameIdData.OutputData GetName failed Type(" + m_enType + ") Id(" + m_nId + ")");
				m_strName = "0000000";
			}

			if (m_enType != _enNameIdType.DNInfo)
			{
				xmlText.WriteElementString("Id", m_nId.ToString());
				xmlText.WriteElementString("Name", m_strName.Trim());
			}
			else
			{
				// A name made only of spaces passes the check above but trims to empty, so DN is
				// still written as "0000000".
				if (m_strName.Trim().Length == 0)
				{
					xmlText.WriteElementString("DN", "0000000");
				}
				else
				{
					xmlText.WriteElementString("DN", m_strName.Trim());
				}
				// For DNInfo the id is a type code rather than an identifier: 1 is Set, 2 CDN, 3
				// VM, 4 Extern. Any other value writes an empty DNTypeInfo and logs an error.
				switch(m_nId)
				{
					case 1:
						xmlText.WriteElementString(c_strDNTypeTag, "Set");
						break;
					case 2:
						xmlText.WriteElementString(c_strDNTypeTag, "CDN");
						break;
					case 3:
						xmlText.WriteElementString(c_strDNTypeTag, "VM");
						break;
					case 4:
						xmlText.WriteElementString(c_strDNTypeTag, "Extern");
						break;
					default:
						_log.Error("[200301271004] NameIdData.OutputData Unknown DN type (" + m_nId + ")");
						xmlText.WriteElementString(c_strDNTypeTag, "");
						break;
				}
			}

			// close AgentInfoTag (can be one of many aliases)
			xmlText.WriteEndElement();

			return true;
		}

		static CCRSLogger _log = CCRSLogManager.GetLogger(typeof(NameIdData));

		const string c_strSSInfoTag = "SS";
		const string c_strPrevSSInfoTag = "PrevSS";
		const string c_strAgentInfoTag = "Info";
		const string c_strCallAgentInfoTag = "Agt";
		const string c_strNextAgentToGetACallInfoTag = "NextAgentToGetACall";
		const string c_strDNInfoTag = "DNInfo";
		const string c_strCodesTag = "Codes";
		const string c_strDNTypeTag = "DNTypeInfo";

		private Int32 m_nId;
		private string m_strName;
		private _enNameIdType m_enType;
	}
}
