#define TRACING

using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading;
using System.Data;
using System.Collections;

using Mono.Security.Authenticode;
using Mono.Security.Protocol.Tls;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CCRSAppSvr
{
    /// <summary>
    /// State that both the worker thread and server-side callers touch (socket, endpoint, request
    /// flags, _thread) is guarded by lock(this). _lastRead has its own lock, so StuckInRead does
    /// not wait behind a Join that is holding lock(this).
    /// </summary>
    public class HTTPProcessor
    {
        // Fields
        private Thread _thread;
        /// <summary>
        /// Socket for the current connection. ProcessRequest sets it before the thread starts or
        /// resumes, and the worker closes it and sets it to null after each connection.
        /// </summary>
        private Socket httpSocket;
        /// <summary>
        /// Guards only _lastRead, so the read-timing check can be made without lock(this).
        /// </summary>
        private object _readLoopLock = new object();
        /// <summary>
        /// Time the current ReceiveCompleteQuery call began. DateTime.MinValue means no read is in
        /// progress.
        /// </summary>
        private DateTime _lastRead = DateTime.MinValue;
        /// <summary>
        /// Set once the current connection has sent an rpt (historical) query, and cleared by
        /// ProcessRequest for each new socket. IsHistoricalFromSameEndPoint reads it.
        /// </summary>
        private bool _currentRequestIsHistorical = false;
        /// <summary>
        /// Copied from ProcessRequest's alreadyHaveHistoricalRequest. When true, an rpt query on
        /// this connection is answered with ServerBusy instead of being run.
        /// </summary>
        private bool _cancelIfRequestIsHistorical = false;

        private bool useSecureTransport;
        /// <summary>
        /// Filled on the worker thread from GlobalData.getpid when RequestProcessor starts; here it
        /// only labels log lines.
        /// </summary>
        private uint _threadId;
        /// <summary>
        /// Stop writes it under _shutdownLock, and ProcessRequest clears it when it creates a new
        /// thread. The worker reads it in its loops and under _shutdownLock before suspending, and
        /// ProcessHistoricalQuery passes it by reference into GetData.
        /// </summary>
        private bool _shutdown = false;
        /// <summary>
        /// Sent as the Keep-Alive timeout value in XMLHeader. The idle wait between requests in
        /// RequestProcessor is a separate five-second Poll.
        /// </summary>
        private const int keepAliveTimeout = 5; // Timeout in minutes
        /// <summary>
        /// Held by the worker from just before it announces itself available until it is resumed.
        /// Stop uses TryEnter on it to tell whether the worker is suspended or about to suspend.
        /// </summary>
        private object _suspendLock = new object();
        /// <summary>
        /// Orders Stop's write of _shutdown against the worker's last check of _shutdown before it
        /// suspends.
        /// </summary>
        private object _shutdownLock = new object();

        private uint _processorNum;
        private System.Net.IPEndPoint _currentEndpoint;
        private string _threadName;
        /// <summary>
        /// Owning server. The worker asks it whether another client is waiting and tells it when
        /// this processor is free.
        /// </summary>
        private HTTPServer _server;

        private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(HTTPProcessor));

        /// <summary>
        /// Static, so the lock in ProcessHistoricalQuery lets one historical query at a time,
        /// across all processors, run GetData.
        /// </summary>
        private static object _historicalRequest=new object();

        /// <summary>
        /// Lazily filled caches shared by all instances; see Certificate and GetPrivateKey.
        /// </summary>
        private static X509Certificate _certificate = null;
        private static RSA _rsa = null;

        /// <summary>
        /// Native routine in libccrs. GetPrivateKey passes it the key file path, a buffer and the
        /// buffer's size, and uses its return value as the number of bytes it wrote.
        /// </summary>
        [DllImport("libccrs", EntryPoint = "convert_rsa_to_pvk")]
        private static extern Int32 convert_rsa_to_pvk(string inFileName, [In, Out] byte[] keyStringBuffer, Int32 capacity);

        /// <summary>
        /// Compares IP addresses only, not ports. Any new connection from the same host therefore
        /// matches while this processor's current or last request was historical. The argument must
        /// be an IPEndPoint or the cast throws, and ProcessRequest must already have set
        /// _currentEndpoint.
        /// </summary>
        public bool IsHistoricalFromSameEndPoint(EndPoint newReqEndPoint)
        {
            lock (this)
                return _currentEndpoint.Address.Equals( ((IPEndPoint)newReqEndPoint).Address)
                    && _currentRequestIsHistorical;
        }

        /// <summary>
        /// Reports the endpoint of the last socket handed in, or "NONE" before any socket. Nothing
        /// in this class clears _currentEndpoint when a connection ends, so an idle processor still
        /// shows its last client.
        /// </summary>
        public string EndPoint
        {
            get
            {
                lock (this)
                {
                    if(_currentEndpoint!=null)
                        return _currentEndpoint.ToString();
                    return "NONE";
                }
            }
        }

        /// <summary>
        /// Read once when the class is initialised and sent in the Server header of every response.
        /// </summary>
        private static string _versionString = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Logs the worker's progress markers. iStatusIndicator and iLockIndicator are set before
        /// and after blocking steps, so the last value shows which step a seemingly hung thread
        /// passed last; iLoopCount counts line reads across all requests. Needs ProcessRequest to
        /// have run first, since _currentEndpoint and _thread are dereferenced without null checks.
        /// </summary>
        public void LogStatus() {
            string tempEndpoint;
            lock (this) 
                tempEndpoint = _currentEndpoint.ToString();

            // When the connection is checked in the server to see if the server is busy
            // a status message is not output because status is frequently checked
            // and the log would rapidly fill up.
            log.Info("[20051202400000] [" + _threadName + " (" + _threadId + ")] HTTPProcessor Status: " 
                + iStatusIndicator.ToString() + "  Lock: " + iLockIndicator.ToString() + "  LoopCount: " + iLoopCount.ToString());
            log.Info("[20051202400001] [" + _threadName + " (" + _threadId + ")] Thread is busy?: " + Busy.ToString() + "  Thread state: " + _thread.ThreadState.ToString());
            log.Info("[20051202400002] [" + _threadName + " (" + _threadId + ")] Current end point: " + tempEndpoint);
        }

        /// <summary>
        /// Builds the header for a 200 reply whose body is sent chunked, so it has no
        /// Content-Length. With keepAlive false and Encoding.ASCII it contains the status line,
        /// Date, Server with the assembly version, "Connection: close", "Transfer-Encoding:
        /// chunked" and "Content-Type: text/xml; charset=us-ascii".
        /// </summary>
        public static string XMLHeader(bool keepAlive, Encoding enc)
        {
            // The "r" format with the invariant culture gives the RFC 1123 date form that HTTP
            // uses, independent of the server's locale.
            string header="HTTP/1.1 200 OK\r\n"+
                "Date: "+ DateTime.Now.ToString("r", System.Globalization.DateTimeFormatInfo.InvariantInfo)+"\r\n"+
                //Content-Length must not be part of the header if Transfer-Encoding is chunked
                "Server: CCRSAppServer/" + _versionString + "\r\n";
            if (keepAlive)
            {
                header +=
                    "Connection: Keep-Alive" + "\r\n" +
                    "Keep-Alive: timeout=" + keepAliveTimeout.ToString() + "\r\n";
            }
            else
            {
                header += "Connection: close" + "\r\n";
            }
            // The closing \r\n\r\n ends the header block, so anything written after this string is
            // body.
            header += "Transfer-Encoding: chunked" + "\r\n" +
                "Content-Type: text/xml; charset="+enc.WebName+"\r\n\r\n";

            return header;
        }

        /// <summary>
        /// True when a ReceiveCompleteQuery call has been running for more than 10 seconds. For
        /// example, a read begun 11 seconds ago logs an error and returns true. When no read is
        /// under way (MinValue) the result is false, so an idle or suspended worker is not
        /// reported.
        /// </summary>
        public bool StuckInRead
        {
            get
            {
                lock (_readLoopLock)
                {
                    if (_lastRead != DateTime.MinValue)
                    {
                        DateTime now = DateTime.Now;
                        // TotalSeconds is fractional, so a read 10.5 seconds old already counts as
                        // stuck.
                        TimeSpan dur = new TimeSpan(now.Ticks - _lastRead.Ticks);
                        if (dur.TotalSeconds > 10f)
                        {
                            log.Error("[20050909120201] [" + _threadName + " (" + _threadId + ")] "
                                + "HTTP Processor thread in read for " + dur.TotalSeconds + " seconds " +
                                _lastRead.ToString("s") + " " + now.ToString("s"));
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// True while the worker thread is alive and not suspended. A thread parked after a
        /// connection reports false, as does one that was never started or has finished. The check
        /// compares against the exact Suspended value.
        /// </summary>
        public bool Busy
        {
            get
            {
                lock (this)
                {
                    if (_thread != null && _thread.IsAlive)
                    {
                        return !(_thread.ThreadState == System.Threading.ThreadState.Suspended);
                    }
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Throws until the first ProcessRequest has created a thread, since _thread is null before
        /// then.
        /// </summary>
        public bool IsAlive{get{return _thread.IsAlive;}}

        /// <summary>
        /// Only records identity and owner. No thread starts until the first ProcessRequest.
        /// </summary>
        public HTTPProcessor(string name, int processorNum, HTTPServer server)
        {
            httpSocket = null;
            useSecureTransport = false;
            _threadName = name;
            _server = server;
            _processorNum = (uint)processorNum;
        }

        /// <summary>
        /// Asks a started, not yet stopped worker to end. _shutdown is set under _shutdownLock, so
        /// one of two things happens. Either the worker sees the flag before it suspends and leaves
        /// its loop, or the worker already holds _suspendLock, TryEnter fails here, and the thread
        /// must be resumed so it can see the flag.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (_thread != null)
                {
                    // The bit test skips threads that are unstarted or stopped, including combined
                    // state values.
                    if (!(((_thread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) != 0)))
                    {
                        lock (_shutdownLock)
                        {
                            _shutdown = true;
                            // Failing to get the lock means the worker is inside its suspend step,
                            // perhaps not yet at the Suspend call itself.
                            if (!Monitor.TryEnter(_suspendLock))
                            {
                                //If the thread is not running, resume it!
                                while ((_thread.ThreadState & ThreadState.Suspended) != ThreadState.Suspended)
                                {
                                    //Not exactly what we need, but as good a substitute as any! 
                                    Thread.Sleep(0);
                                }

                                // The spin above waits for the Suspended bit, because Resume
                                // throws ThreadStateException on a thread that is not suspended.
                                // Once resumed, the worker releases _suspendLock, sees _shutdown
                                // and leaves its outer loop.
                                _thread.Resume();
                            }
                            else
                            {
                                // Getting the lock means the worker is not in its suspend step.
                                // The lock is released at once, and the worker will see _shutdown
                                // at its next check under _shutdownLock.
                                Monitor.Exit(_suspendLock);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Waits up to 5 seconds for the worker to end, then shuts the socket down both ways so a
        /// blocked read or write fails. It then waits up to 30 more seconds, and finally aborts the
        /// thread and drops it. The worker only leaves RequestProcessor after _shutdown is set or
        /// an exception occurs, so a suspended worker that Stop has not released runs out both
        /// waits. lock(this) is held throughout, so ProcessRequest, Busy and EndPoint can block for
        /// up to 35 seconds.
        /// </summary>
        public void Join()
        {
            lock (this)
            {
                if (_thread != null && !_thread.Join(5000))
                {
                    log.Warn("[20050715095300] [" + _threadName + " (" + _threadId + ")] HTTPProcessor failed to shutdown in a timely fashion closing socket");

                    try
                    {
                        // httpSocket is null when the worker has already finished its connection.
                        // A Shutdown failure is only logged.
                        if (httpSocket != null)
                        {
                            httpSocket.Shutdown(SocketShutdown.Both);
                        }
                    }
                    catch (System.Exception e)
                    {
                        log.Info("[20060105115000] [" + _threadName + " (" + _threadId + ")] Exception shutting down http socket", e);
                    }

                    if (!_thread.Join(30000))
                    {
                        log.Warn("[20060118160000] [" + _threadName + " (" + _threadId + ")] HTTPProcessor failed to shutdown aborting");
                        // Abort raises ThreadAbortException in the worker, and its handlers log
                        // and rethrow it. Setting _thread to null makes the next ProcessRequest
                        // start a fresh thread.
                        _thread.Abort();
                        _thread = null;
                    }
                }
            }
        }

        /// <summary>
        /// Hands an accepted socket to this processor. A suspended worker gets the new socket and
        /// flags and is resumed; it continues after its Suspend call into the next pass of the
        /// outer loop. A missing or dead thread is replaced by a new one running RequestProcessor.
        /// A thread that is alive but not suspended is given nothing.
        /// </summary>
        public void ProcessRequest(Socket s, bool useSSL, bool alreadyHaveHistoricalRequest)
        {
            lock (this)
            {
                if (_thread != null && _thread.IsAlive)
                {
                    if (_thread.ThreadState == ThreadState.Suspended)
                    {
                        // These fields are written before Resume, because the resumed worker opens
                        // its streams on httpSocket straight away.
                        httpSocket = s;
                        useSecureTransport = useSSL;
                        _currentEndpoint = (IPEndPoint)httpSocket.RemoteEndPoint;
                        _currentRequestIsHistorical = false;
                        _cancelIfRequestIsHistorical = alreadyHaveHistoricalRequest;
                        _thread.Resume();
                    }
                }
                else
                {
                    httpSocket = s;
                    useSecureTransport = useSSL;

                    // The delegate targets this instance's RequestProcessor, and _thread is only
                    // replaced when it is null or dead.
                    _thread = new Thread(new ThreadStart(RequestProcessor));
                    _thread.Name = _threadName;
                    // Cleared so the new thread's loop runs even if Stop had set the flag for an
                    // earlier thread.
                    _shutdown = false;

                    _currentEndpoint = (IPEndPoint)httpSocket.RemoteEndPoint;
                    _currentRequestIsHistorical = false;
                    _cancelIfRequestIsHistorical = alreadyHaveHistoricalRequest;

                    _thread.Start();
                }
            }
        }

        /// <summary>
        /// Progress markers for LogStatus. The worker writes them without synchronisation, so a
        /// reading from another thread may lag behind it.
        /// </summary>
        int iLoopCount = 0;
        int iStatusIndicator = 0;
        int iLockIndicator = 0;

        // Thread to take care of processing a connected client.
        public void RequestProcessor()
        {
            // Worker body. Each pass of the outer loop serves one connection, closes its socket,
            // and then suspends until ProcessRequest resumes it with a new socket or Stop resumes
            // it to exit.
            string strRemoteEndPoint;

            try
            {
                _threadId = GlobalData.getpid();
                log.Info("[20041202114049] [" + _threadName + " (" + _threadId + ")] HTTPProcessor:ProcessRequest starting (" + _threadId + ") to process request");
                while (!_shutdown)
                {
                    strRemoteEndPoint = "<none>";

                    // This flag keeps track of whether or not we are inside of a lot of code that fills
                    // up the log with messages
                    bool loggingOrFinallyFlag = false;

                    try
                    {
                        string query = "";
                        bool keepAlive = true;
                        bool close = false;
                        // ownsSocket is true, so disposing this NetworkStream also closes
                        // httpSocket. The finally block below closes it once more and clears the
                        // field.
                        using (NetworkStream ns = new NetworkStream(httpSocket, FileAccess.ReadWrite, true))
                        {
                            // Every connection is TLS. The server stream presents Certificate,
                            // does not require a client certificate, does not own ns, and gets its
                            // private key from GetPrivateKey through the selection callback.
                            using (SslServerStream ssl = new SslServerStream(ns, Certificate, false, false))
                            {
                                ssl.PrivateKeyCertSelectionDelegate += new PrivateKeySelectionCallback(GetPrivateKey);

                                // Starts at MinValue for each connection and is passed by
                                // reference to every real-time request on that keep-alive
                                // connection.
                                DateTime lastRTRequest = DateTime.MinValue;

                                // Reader and writer both sit on the TLS stream; csw writes with
                                // ASCII encoding.
                                StreamReader sr = new StreamReader(ssl);
                                ChunkedStreamWriter csw = new ChunkedStreamWriter(ssl, Encoding.ASCII);

                                strRemoteEndPoint = httpSocket.RemoteEndPoint.ToString();
                                log.Debug("[20050613152500] [" + _threadName + " (" + _threadId + ")] New connection from " + strRemoteEndPoint);

                                keepAlive = true;
                                // Serves requests on one connection until keepAlive is cleared or
                                // a break ends the loop.
                                while (keepAlive)
                                {
                                    HTTPQuery httpQuery = new HTTPQuery();

                                    try
                                    {
                                        // The socket should never sit idle,
                                        // so if there is nothing to read (in 5 seconds), close the socket.
                                        if (!httpSocket.Poll(5000000, SelectMode.SelectRead))  //5 second timeout
                                        {
                                            log.Debug("[20060125101500] [" + _threadName + " (" + _threadId + ")] HTTP Connection timeout");
                                            break;
                                        }

                                        if (!close)
                                        {
                                            // The query runs only when the read finished,
                                            // IsComplete agreed and ValidateQuery accepted it.
                                            // Otherwise the else-if branches separate a lost
                                            // connection (close), a rejected or incomplete request
                                            // (query not null, including "" for a GET) and a
                                            // leading blank line (query null).
                                            if (ReceiveCompleteQuery(sr, csw, out query, ref keepAlive, out close)
                                                && httpQuery.ValidateQuery(query))
                                            {
                                                // Once another client is waiting for a processor, or
                                                // shutdown has begun, this response ends the
                                                // connection and frees the thread sooner.
                                                keepAlive = keepAlive && !_server.ClientRequestPending && !_shutdown;

                                                CaseInsensitiveComparer comparer = new CaseInsensitiveComparer();

                                                // "rpt", compared without regard to case, selects
                                                // the historical path. Any other query type is
                                                // served as real-time.
                                                if (comparer.Compare(httpQuery.GetQueryType(), "rpt") == 0)
                                                {
                                                    if (_cancelIfRequestIsHistorical)
                                                    {
                                                        log.Warn("[20060110202800] [" + _threadName + " (" + _threadId + ")] Reject Hist Query because " + strRemoteEndPoint + " already has one queued");
                                                        loggingOrFinallyFlag = true;
                                                        // Error replies in this loop write the header with
                                                        // Connection: close, the error body, EndResponse and
                                                        // Flush, in that order. The break then closes the
                                                        // connection.
                                                        csw.WriteBasic(XMLHeader(false, csw.Encoding));
                                                        ErrorData.OutputError(csw, ErrorData.ErrorCodeType.ServerBusy, System.DateTime.Now, httpQuery.GetRawQuery());
                                                        csw.EndResponse();
                                                        csw.Flush();
                                                        break;
                                                    }

                                                    // Set before the checks below, so
                                                    // IsHistoricalFromSameEndPoint reports this host
                                                    // even if the query is then rejected.
                                                    _currentRequestIsHistorical = true;
                                                    // A historical query always ends the connection, and
                                                    // the header ProcessHistoricalQuery writes therefore
                                                    // says Connection: close.
                                                    keepAlive = false;

                                                    DateTime now=DateTime.Now;
                                                    // The refused window runs from 01:58 to 02:18 local
                                                    // time today. At 02:10, mins is 10 and the query is
                                                    // refused with CannotConnectToDB; at 01:57, mins is
                                                    // -3 and the query goes ahead.
                                                    DateTime cleanupStart=new DateTime(now.Year, now.Month, now.Day, 2, 00, 00);
                                                    TimeSpan sinceCleanupStart=now-cleanupStart;
                                                    double mins=sinceCleanupStart.TotalMinutes;
                                                    if (mins <= 18.0 && mins >= -2.0)
                                                    {
                                                        log.Warn("[20051121164800] [" + _threadName + " (" + _threadId + ")] Reject Hist Query from " + strRemoteEndPoint + " during DB cleanup!");

                                                        loggingOrFinallyFlag = true;

                                                        // Notify caller that the DB is down
                                                        csw.WriteBasic(XMLHeader(false, csw.Encoding));
                                                        ErrorData.OutputError(csw, ErrorData.ErrorCodeType.CannotConnectToDB, System.DateTime.Now, httpQuery.GetRawQuery());
                                                        csw.EndResponse();
                                                        csw.Flush();
                                                        break;
                                                    }

                                                    iStatusIndicator = 102001;

                                                    log.Info("[20060105144300] [" + _threadName + " (" + _threadId + ")] Hist req from " + strRemoteEndPoint + " - "
                                                        + httpQuery.GetQueryStartTime().ToString("s") + " to "
                                                        + httpQuery.GetQueryEndTime().ToString("s"));
                                                    loggingOrFinallyFlag = true;

                                                    //Guard against an inverted query
                                                    if (httpQuery.GetQueryStartTime() > httpQuery.GetQueryEndTime())
                                                    {
                                                        log.Warn("[20060122223500] [" + _threadName + " (" + _threadId + ")] Bad Hist Query from " + strRemoteEndPoint + ": end time before start time");
                                                        csw.WriteBasic(XMLHeader(false, csw.Encoding));

                                                        // OutputError will end with a "0" chunk (indicating the end)
                                                        ErrorData.OutputError(csw, ErrorData.ErrorCodeType.InvalidRequest, System.DateTime.Now, httpQuery.GetRawQuery());

                                                        csw.EndResponse();
                                                        csw.Flush();
                                                        break;
                                                    }

                                                    // Limit the maximum query interval to three hours or data can get lost
                                                    // We were temporarily generating a lot of data in the database and during
                                                    // this time we were only able to get 4 hours of data from the DB in a single query
                                                    // because the query was too comples
                                                    if ((!TimeZone.CurrentTimeZone.IsDaylightSavingTime(httpQuery.GetQueryStartTime())
                                                        || TimeZone.CurrentTimeZone.IsDaylightSavingTime(httpQuery.GetQueryEndTime()))
                                                        && httpQuery.GetQueryEndTime().ToUniversalTime().Subtract(httpQuery.GetQueryStartTime().ToUniversalTime()) > new System.TimeSpan(3, 0, 0))
                                                    {
                                                        // The limit is 3 hours measured in UTC, except when
                                                        // the start falls in daylight saving time and the
                                                        // end does not; then the else-if allows up to 4
                                                        // hours. Example on the night clocks go back: local
                                                        // 01:00 (DST) to 04:00 (standard) is 4 hours in UTC.
                                                        // The first test is false, the second is not
                                                        // exceeded, and the query runs.
                                                        log.Warn("[20060122223500] [" + _threadName + " (" + _threadId + ")] Time interval in hist req from " + strRemoteEndPoint + " is too long");
                                                        csw.WriteBasic(XMLHeader(false, csw.Encoding));
                                                        ErrorData.OutputError(csw, ErrorData.ErrorCodeType.HistoricalReqOver3Hours, System.DateTime.Now, httpQuery.GetRawQuery());
                                                        csw.EndResponse();
                                                        csw.Flush();
                                                        break;
                                                    }
                                                    else if (httpQuery.GetQueryEndTime().ToUniversalTime().Subtract(httpQuery.GetQueryStartTime().ToUniversalTime()) > new System.TimeSpan(4, 0, 0))
                                                    {
                                                        // Only reached for a query whose start is in DST and
                                                        // whose end is not. A span over 4 UTC hours gets the
                                                        // same error code as the 3-hour case.
                                                        log.Warn("[20060122223500] [" + _threadName + " (" + _threadId + ")] Time interval in hist req from " + strRemoteEndPoint + " is too long");
                                                        csw.WriteBasic(XMLHeader(false, csw.Encoding));
                                                        ErrorData.OutputError(csw, ErrorData.ErrorCodeType.HistoricalReqOver3Hours, System.DateTime.Now, httpQuery.GetRawQuery());
                                                        csw.EndResponse();
                                                        csw.Flush();
                                                        break;
                                                    }

                                                    // Runs only after every check above has passed. The
                                                    // header, the data and the end of the chunked
                                                    // response are all written inside this call.
                                                    ProcessHistoricalQuery(csw, httpQuery, keepAlive);

                                                    log.Info("[20060105144301] [" + _threadName + " (" + _threadId + ")] Exited historical processor for req from " + strRemoteEndPoint);
                                                    iStatusIndicator = 102002;
                                                }
                                                else
                                                {
                                                    iStatusIndicator = 102003;

                                                    // The flag stays set for later requests on the same
                                                    // connection, so a real-time connection is logged
                                                    // once.
                                                    if (!loggingOrFinallyFlag)
                                                    {
                                                        log.Info("[20060105144400] [" + _threadName + " (" + _threadId + ")] RT  conn from " + strRemoteEndPoint);
                                                        loggingOrFinallyFlag = true;
                                                    }

                                                    // GetRTData can clear keepAlive through the ref,
                                                    // which ends the connection after this reply.
                                                    ProcessRealTimeQuery(csw, httpQuery, ref keepAlive, ref lastRTRequest);

                                                    iStatusIndicator = 102004;
                                                }
                                            }
                                            else if (close)
                                            {
                                                iStatusIndicator = 102005;

                                                // close means the read failed or reached end of
                                                // stream. Connected only decides which message is
                                                // logged.
                                                if (httpSocket.Connected)
                                                {
                                                    log.Info("[20050614141100] [" + _threadName + " (" + _threadId + ")] Error reading query from " + strRemoteEndPoint);
                                                }
                                                else
                                                {
                                                    log.Info("[20050613150400] [" + _threadName + " (" + _threadId + ")] Error reading query from " + strRemoteEndPoint + ", socket is closed");
                                                }
                                                loggingOrFinallyFlag = true;
                                                break;
                                            }
                                            else if (query != null)
                                            {
                                                // Reached when the read finished but IsComplete or
                                                // ValidateQuery rejected it, or when the first line
                                                // was a GET (query is then ""). The client gets
                                                // InvalidRequest and the connection closes after
                                                // this pass.
                                                iStatusIndicator = 102007;

                                                log.Info("[20060105145200] [" + _threadName + " (" + _threadId + ")] Bad query from " + strRemoteEndPoint);
                                                loggingOrFinallyFlag = true;

                                                csw.WriteBasic(XMLHeader(false, csw.Encoding));
                                                ErrorData.OutputError(csw, ErrorData.ErrorCodeType.InvalidRequest, System.DateTime.Now, httpQuery.GetRawQuery());
                                                csw.EndResponse();
                                                csw.Flush();

                                                keepAlive = false;

                                                iStatusIndicator = 102008;
                                            }
                                            else // null query
                                            {
                                                // A null query without close comes from a blank
                                                // first line. ReceiveCompleteQuery has already
                                                // cleared keepAlive, so the loop ends without
                                                // sending a reply.
                                                log.Info("[20060105145300] [" + _threadName + " (" + _threadId + ")] Null query from " + strRemoteEndPoint);
                                                loggingOrFinallyFlag = true;
                                            }
                                        }
                                    }
                                    catch (ThreadAbortException)
                                    {
                                        if (!loggingOrFinallyFlag)
                                        {
                                            log.Info("[20060105150001] [" + _threadName + " (" + _threadId + ")] Error handling query from " + strRemoteEndPoint);
                                            loggingOrFinallyFlag = true;
                                        }
                                        throw;
                                    }
                                    catch (System.IO.IOException e)
                                    {
                                        // An IOException while _shutdown is set, for example after
                                        // Join shut the socket down, is logged at Debug only.
                                        // keepAlive is left as it was, so the loop goes on to the
                                        // next Poll.
                                        if (_shutdown)
                                        {
                                            log.Debug("[20060118134100] [" + _threadName + " (" + _threadId + ")] Error while sending data to the client.", e);
                                        }
                                        else
                                        {
                                            log.Warn("[20060118134100] [" + _threadName + " (" + _threadId + ")] Error while sending data to the client.", e);
                                        }
                                    }
                                    catch (System.Exception e)
                                    {
                                        log.Warn("[20041202113623] [" + _threadName + " (" + _threadId + ")] Error while sending data to client " + strRemoteEndPoint, e);
                                        loggingOrFinallyFlag = true;
                                        // Any other failure ends this connection after the current
                                        // pass.
                                        keepAlive = false;
                                    }

                                    // The flag is unset here only when this pass logged nothing at
                                    // Info level or above, for example after the IOException
                                    // branch. One generic line then records the connection.
                                    if (!loggingOrFinallyFlag)
                                    {
                                        log.Info("[20060105150000] [" + _threadName + " (" + _threadId + ")] Error handling query from " + strRemoteEndPoint);
                                        loggingOrFinallyFlag = true;
                                    }
                                } //keepAlive loop

                                // After a failed read the peer is gone, so flushing is skipped.
                                // Flush failures are logged and do not prevent the Close below.
                                if (!close)
                                {
                                    iStatusIndicator = 102009;
                                    try
                                    {
                                        ssl.Flush();
                                    }
                                    catch (System.Exception e)
                                    {
                                        log.Warn("[20050307104600] [" + _threadName + " (" + _threadId + ")] Error flushing ssl socket to " + strRemoteEndPoint, e);
                                        loggingOrFinallyFlag = true;
                                    }

                                    iStatusIndicator = 102010;
                                    try
                                    {
                                        ns.Flush();
                                    }
                                    catch (System.Exception e)
                                    {
                                        log.Warn("[20050307104700] [" + _threadName + " (" + _threadId + ")] Error flushing network stream to " + strRemoteEndPoint, e);
                                        loggingOrFinallyFlag = true;
                                    }
                                    iStatusIndicator = 102011;
                                }

                                iStatusIndicator = 102012;
                                // Closes the TLS stream before the using blocks dispose ns.
                                // Disposing ns closes the socket, and the finally block closes it
                                // again.
                                ssl.Close();
                                iStatusIndicator = 102013;
                            }
                        }
                        
                    }
                    catch (System.IO.IOException io)
                    {
                        // An IOException wrapping a SocketException with error code 10058 is
                        // logged as a warning that the socket was shut down mid-request. Any other
                        // IOException is logged as an error.
                        if (io.InnerException != null && io.InnerException.GetType() == typeof(SocketException) && ((SocketException)io.InnerException).ErrorCode == 10058)
                        {
                            log.Warn("[20050511151600] [" + _threadName + " (" + _threadId + ")] Socket from " + strRemoteEndPoint + " shutdown while processing request");
                        }
                        else
                        {
                            log.Error("[20050209165400] [" + _threadName + " (" + _threadId + ")] IOException processing request from " + strRemoteEndPoint + " - ", io);
                        }
                        loggingOrFinallyFlag = true;
                    }
                    catch (ThreadAbortException)
                    {
                        throw;
                    }
                    catch (System.Exception re)
                    {
                        log.Error("[20050307104900] [" + _threadName + " (" + _threadId + ")] Exception processing request from " + strRemoteEndPoint + " - ", re);
                        loggingOrFinallyFlag = true;
                    }
                    finally
                    {
                        // Writes the generic line only if nothing about this connection was
                        // logged, for example when Poll timed out before the first request.
                        if (!loggingOrFinallyFlag)
                        {
                            log.Info("[20060105150100] [" + _threadName + " (" + _threadId + ")] Error handling query from " + strRemoteEndPoint);
                            loggingOrFinallyFlag = true;
                        }

                        log.Debug("[20041202114050] [" + _threadName + " (" + _threadId + ")] HTTPProcessor:ProcessRequest in finally");

                        try
                        {
                            // Runs for every connection whatever happened. Clearing httpSocket
                            // afterwards leaves no closed socket for Join to shut down.
                            httpSocket.Close();
                        }
                        catch (System.Exception e)
                        {
                            log.Warn("[20050908130000] [" + _threadName + " (" + _threadId + ")] Exception closing socket to " + strRemoteEndPoint, e);
                            loggingOrFinallyFlag = true;
                        }
                        httpSocket = null;
                    }

                    // Suspend handshake with Stop. _shutdown is checked under _shutdownLock, and
                    // _suspendLock is taken before _shutdownLock is released. Stop therefore
                    // either sets _shutdown first, and this thread breaks out, or finds
                    // _suspendLock held and waits for the Suspend below before resuming. The
                    // thread suspends still holding _suspendLock and releases it only after being
                    // resumed.
                    Monitor.Enter(_shutdownLock);
                    try
                    {
                        if (!_shutdown)
                        {
                            lock (_suspendLock)
                            {
                                Monitor.Exit(_shutdownLock);

                                // Tells the server this processor can take another socket.
                                // ProcessRequest then resumes the thread from the Suspend below.
                                _server.NotifyProcessorAvailable(_thread);

                                iStatusIndicator = 102014;
                                // Execution stops here until ProcessRequest (new socket) or Stop
                                // (shutdown) calls Resume. The outer loop then serves the new
                                // httpSocket or exits.
                                _thread.Suspend();
                                iStatusIndicator = 102015;
                            }
                        }
                        else
                        {
                            Monitor.Exit(_shutdownLock);
                            break;
                        }
                    }
                    catch (System.Exception)
                    {
                        // Monitor.Exit throws when _shutdownLock is no longer held, as when the
                        // failure came after the lock was released. That error is ignored so the
                        // original exception is rethrown.
                        try
                        {
                            Monitor.Exit(_shutdownLock);
                        }
                        catch (System.Exception)
                        {
                        }
                        throw;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                log.Warn("[20060117103100] [" + _threadName + " (" + _threadId + ")] Thread was aborted");
                throw;
            }
            catch (System.Exception e)
            {
                // Any other failure ends the worker. Busy then reports false, and the next
                // ProcessRequest starts a new thread.
                log.Warn("[20050908125500] [" + _threadName + " (" + _threadId + ")] HTTPProcessor:ProcessRequest", e);
            }
            finally
            {
                log.Info("[20050907110700] [" + _threadName + " (" + _threadId + ")] HTTProcessor:ProcessRequest exiting");
            }
        }

        /// <summary>
        /// Checks that the text holds a complete header block and, if a Content-Length is given,
        /// exactly that many characters after it. Example: "POST / HTTP/1.1\r\nContent-Length:
        /// 5\r\n\r\nhello" has headerEnd 34, and 34 + 4 + 5 = 43 equals its length, so the result
        /// is true. With only "hel" received the result is false.
        /// </summary>
        private bool IsComplete(string query)
        {
            int headerEnd = query.IndexOf("\r\n\r\n");
            if (headerEnd < 0)
            {
                log.Warn("[20050613154400] [" + _threadName + " (" + _threadId + ")] Query does not contain \r\n\r\n");
                log.Warn("[20050613154400] [" + _threadName + " (" + _threadId + ")] Query length: " + query.Length.ToString());
                return false;
            }

            // Searches the whole text, body included, without regard to case. With no
            // Content-Length, the header block alone counts as complete.
            if (query.ToLower().IndexOf("content-length:") < 0)
            {
                log.Info("[20041202113956] [" + _threadName + " (" + _threadId + ")] IsComplete could not find Content-Length element");
                return true;
            }

            StringReader sr = new StringReader(query);
            string line = sr.ReadLine();
            while (line != null && !line.ToLower().StartsWith("content-length:"))
            {
                line = sr.ReadLine();
            }
            // Reached when "content-length:" appears somewhere but does not begin any line, for
            // example only inside the body.
            if (line == null)
            {
                log.Warn("[20041202113624] [" + _threadName + " (" + _threadId + ")] IsComplete could not find Content-Length element when it should hae been there");
                return true;
            }

            // Substring(15) drops the 15-character name. A non-numeric value makes Parse throw.
            // ReceiveCompleteQuery calls this method outside its try, so the exception reaches
            // RequestProcessor's general handler, which ends the connection.
            int contLen = Int32.Parse(line.Substring(15, line.Length - 15).Trim());

            if (contLen == 0)
            {
                log.Info("[20041202113957] [" + _threadName + " (" + _threadId + ")] IsComplete found Content-Length: 0");
                return true;
            }
            // The lengths must match exactly; more characters than declared also returns false.
            if (headerEnd + 4 + contLen == query.Length)
            {
                log.Debug("[20041202114051] [" + _threadName + " (" + _threadId + ")] IsComplete Received complete query");
                return true;
            }

            log.Debug("[20041202114052] [" + _threadName + " (" + _threadId + ")] IsComplete found Content-Length:" + contLen.ToString()
                + " .  Now trying to read rest of query.");
            log.Debug("[20041202114052] [" + _threadName + " (" + _threadId + ")] IsComplete EndQuery index = " + (headerEnd + 4).ToString());
            log.Debug("[20041202114052] [" + _threadName + " (" + _threadId + ")] IsComplete QueryLength = " + query.Length.ToString());
            return false;
        }

        /// <summary>
        /// Reads one request line by line through SafeReadLine, rebuilds it with \r\n endings,
        /// notes the Expect, Connection and Content-Length headers, and then reads a body of
        /// Content-Length characters. It returns false with query "" for a GET, false with query
        /// null for a leading blank line, and false with close true at end of stream or on any read
        /// failure. Otherwise it returns the result of IsComplete. More than 100 lines or a body
        /// over 2048 characters throws inside the try and is reported as close.
        /// </summary>
        private bool ReceiveCompleteQuery(StreamReader reader, ChunkedStreamWriter csw, out string query, ref bool keepAlive, out bool close)
        {
            string line = null;
            int conLen = -1;
            int linesRead = 0;
            query = "";
            close = false;
            bool expectContinue = false;

            iLockIndicator = 200009;
            // Marks a read as in progress for StuckInRead. The finally block resets it however the
            // method leaves.
            lock (_readLoopLock)
            {
                iLockIndicator = 200010;
                _lastRead = DateTime.Now;
            }

            try
            {
                while (true)
                {
                    iLoopCount++;

                    iStatusIndicator = 100001;
                    line = SafeReadLine(reader);
                    iStatusIndicator = 100002;

                    // The counter rises before the null check, so a 101st read throws even at end
                    // of stream.
                    if ((++linesRead) > 100)
                    {
                        throw new Exception("HTTP Request header too large (greater than 100)");
                    }
                    if (line == null)
                    {
                        break;
                    }
                    // Only the first line is checked here. A GET is refused, and a blank line
                    // before any request ends the connection.
                    if (query.Length == 0)
                    {
                        if (line.IndexOf("GET") == 0)
                        {
                            log.Debug("[20050310120400] [" + _threadName + " (" + _threadId + ")] Received a GET request: \"" + line + "\"");
                            query="";
                            keepAlive = false;
                            return false;
                        }
                        if (line.Length == 0)
                        {
                            log.Debug("[20050315112800] [" + _threadName + " (" + _threadId + ")] Blank line preceded query");
                            query=null;
                            keepAlive = false;
                            return false;
                        }
                    }
                    // SafeReadLine strips the line ending, so \r\n is added back. IsComplete
                    // relies on this to find the \r\n\r\n that ends the headers.
                    query += line + "\r\n";

                    // A blank line with no body to follow ends the request
                    if (line.Length == 0 && conLen <= 0)
                    {
                        break;
                    }

                    //End of the headers, read the body
                    if (line.Length == 0 && conLen > 0)
                    {
                        // The limit is checked before allocating, so the buffer holds at most 2048
                        // characters.
                        if (conLen > 2048)
                        {
                            throw new Exception("[20050613143000] Content length of " + conLen + " is too long");
                        }

                        char[] cbuf = new char[conLen];
                        // The interim 100 Continue response is sent only when the client asked for
                        // it and Peek returns -1, meaning no body character is ready yet.
                        if (expectContinue && reader.Peek() == -1)
                        {
                            csw.WriteBasic("HTTP/1.1 100 Continue\r\n\r\n");
                            csw.Flush();
                        }

                        iStatusIndicator = 100003;
                        // Reads until conLen characters have come or the client is gone. A short
                        // body then fails the length check in IsComplete.
                        int got = 0, n;
                        while (got < cbuf.Length && (n = reader.Read(cbuf, got, cbuf.Length - got)) > 0)
                        {
                            got += n;
                        }
                        iStatusIndicator = 100004;
                        // line now holds the body, so the log below reports the body's length. For
                        // a request with no body, line is the empty header-ending line and the log
                        // reports 0.
                        query += (line = new string(cbuf, 0, got));

                        break;
                    }

                    ////////////////// Looking for diff Headers ////////////////////
                    // "keep-alive"
                    if (line.IndexOf("Expect:") >= 0)
                    {
                        // Header names are matched case-sensitively anywhere in the line, and at
                        // most one of these three is handled per line.
                        expectContinue = line.ToLower().IndexOf("100-continue") >= 0;
                    }
                    else if (line.IndexOf("Connection:") >= 0)
                    {
                        // This can only turn keepAlive off. A Connection header without
                        // "keep-alive", such as "Connection: close", clears it; with no Connection
                        // header it stays as passed in.
                        keepAlive = keepAlive && line.ToLower().IndexOf("keep-alive") >= 0;
                    }
                    else if (line.IndexOf("Content-Length:") >= 0)
                    {
                        iStatusIndicator = 100005;
                        // If Parse rejects the value it throws, and the general catch below turns
                        // that into close.
                        int idx = line.IndexOf("Content-Length:");

                        // idx + 15 skips "Content-Length:"; Parse skips the spaces before the value.
                        conLen = Int32.Parse(line.Substring(idx + 15, line.Length - 15 - idx));
                        iStatusIndicator = 100006;
                    }
                }

                // Null here means SafeReadLine reached end of stream before the request ended, so
                // the connection is treated as closed.
                if (line == null)
                {
                    log.Debug("[200503151615] [" + _threadName + " (" + _threadId + ")] Received null from readline");
                    close = true;
                    query = null;
                    keepAlive = false;
                    return false;
                }

                log.Debug("[20041202113618] [" + _threadName + " (" + _threadId + ")] Received " + line.Length.ToString() + " characters of content");
            }
            catch (System.IO.IOException io)
            {
                log.Debug("[20050314103000] [" + _threadName + " (" + _threadId + ")] IOException during receive query - client probably closed socket", io);
                close = true;
                keepAlive = false;
                return false;
                // This error is thrown when the client prematurely disconnects, this is ok
            }
            catch (System.Net.Sockets.SocketException e)
            {
                log.Warn("[20041202113615] [" + _threadName + " (" + _threadId + ")] httpSocket.Receive threw an exception", e);
                close = true;
                keepAlive = false;
                return false;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                log.Warn("[20041202113616] [" + _threadName + " (" + _threadId + ")] Error while receiving data from client", e);
                close = true;
                keepAlive = false;
                return false;
            }
            finally
            {
                iLockIndicator = 200011;
                lock (_readLoopLock)
                {
                    iLockIndicator = 200012;
                    _lastRead = DateTime.MinValue;
                }
            }

            // Reached only after a blank line ended the headers or a body was read.
            return IsComplete(query);
        }

        /// <summary>
        /// Passes the raw query, the value from GetQueryPW and csw to RTProcessor.GetRTData. A slow
        /// client (isSlow) also ends the connection. If GetRTData throws, the finally appends an
        /// UnknownServerError body and ends the chunked response; csw is flushed in every case.
        /// </summary>
        private void ProcessRealTimeQuery(ChunkedStreamWriter csw, HTTPQuery httpQuery, ref bool keepAlive, ref DateTime lastRTRequest)
        {
            bool finished = false;

            try
            {
                bool isSlow;
                RTProcessor.GetRTData(httpQuery.GetRawQuery(), httpQuery.GetQueryPW(),
                    csw, ref keepAlive, ref lastRTRequest, out isSlow);

                keepAlive = keepAlive && !isSlow;
                finished = true;
            }
            catch (System.IO.IOException e)
            {
                log.Warn("[20041202113621] [" + _threadName + " (" + _threadId + ")] IOException caught when sending real-time data to client", e);
            }
            catch (System.Exception e)
            {
                // Don't return an error to the client because an error was probably
                // already sent from the RT processor
                log.Warn("[20041202113622] [" + _threadName + " (" + _threadId + ")] Exception caught when sending real-time data to client", e);
            }
            finally
            {
                // Written even after an IOException, when the connection may be gone. A failure
                // here leaves this method and reaches RequestProcessor's handlers.
                if (!finished)
                {
                    // This shouldn't happen
                    ErrorData.OutputError(csw, ErrorData.ErrorCodeType.UnknownServerError, System.DateTime.Now, httpQuery.GetRawQuery());
                    csw.EndResponse();
                }
                if (csw != null)
                    csw.Flush();
            }
        }

        /// <summary>
        /// Maps the data-type field to four flags: "all", "agt", "call" and "ss", compared without
        /// regard to case; any other value sets none of them. The header is sent and flushed before
        /// this thread waits on the static _historicalRequest lock. HistoricalQuery.GetData then
        /// writes XML through an XmlTextWriter on csw.
        /// </summary>
        private void ProcessHistoricalQuery(ChunkedStreamWriter csw, HTTPQuery httpQuery, bool keepAlive)
        {
            CaseInsensitiveComparer compare = new CaseInsensitiveComparer();
            bool finished = false;

            bool getAll = compare.Compare(httpQuery.GetQueryDataType(), "all") == 0;
            bool getAgt = compare.Compare(httpQuery.GetQueryDataType(), "agt") == 0;
            bool getCall = compare.Compare(httpQuery.GetQueryDataType(), "call") == 0;
            bool getSS = compare.Compare(httpQuery.GetQueryDataType(), "ss") == 0;

            HistoricalQuery hq = new HistoricalQuery(httpQuery.GetRawQuery(),
                    httpQuery.GetQueryStartTime(), httpQuery.GetQueryEndTime(), httpQuery.GetQueryPW(),
                    getAll, getAgt, getCall, getSS);

            try
            {
                csw.WriteBasic(XMLHeader(keepAlive, csw.Encoding));
                csw.Flush();

                iLockIndicator = 200013;
                // Held for the whole of GetData. Other processors' historical queries wait here
                // after only their header has been sent.
                lock (_historicalRequest)
                {
                    iLockIndicator = 200014;
                    // Indented formatting with zero indentation starts each element on its own
                    // line with no leading spaces.
                    XmlTextWriter xtw = new XmlTextWriter(csw);
                    xtw.Formatting = Formatting.Indented;
                    xtw.Indentation = 0;

                    // _shutdown is passed by reference, so GetData works on the live field that
                    // Stop sets rather than on a copy.
                    hq.GetData(xtw, ref _shutdown);

                    xtw.Flush();
                }

                csw.EndResponse();
                csw.Flush();

                finished = true;
            }
            catch (System.IO.IOException io)
            {
                if (_shutdown)
                {
                    log.Debug("[20041202113619] [" + _threadName + " (" + _threadId + ")] IOException caught when sending historical data to client", io);
                }
                else
                {
                    log.Warn("[20041202113619] [" + _threadName + " (" + _threadId + ")] IOException caught when sending historical data to client", io);
                }
            }
            catch (System.Exception e)
            {
                // Don't return an error to the client because an error was probably
                // already sent from the historical processor
                log.Warn("[20041202113620] [" + _threadName + " (" + _threadId + ")] Exception caught when sending historical data to client", e);
            }
            finally
            {
                // Not finished means the exception came before EndResponse. The error body then
                // follows whatever part of the reply was already written.
                if (!finished)
                {
                    ErrorData.OutputError(csw, ErrorData.ErrorCodeType.UnknownServerError, System.DateTime.Now, httpQuery.GetRawQuery());
                    csw.EndResponse();
                }
                if (csw != null)
                    csw.Flush();
            }
        }

        /// <summary>
        /// Loaded on first use from a fixed file path and kept in _certificate for every later
        /// connection of every instance. The file may be binary or PEM; DecodeCertificate turns PEM
        /// into the binary form that X509Certificate is built from.
        /// </summary>
        private static X509Certificate Certificate
        {
            get
            {
                if (_certificate == null)
                {
                    string path = "/opt/conf/certs/minotra-cert.crt";
                    using (FileStream file = File.OpenRead(path))
                    {
                        byte[] data = new byte[file.Length];
                        file.Read(data, 0, data.Length);

                        data = DecodeCertificate(data, "CERTIFICATE");

                        _certificate = new X509Certificate(data);
                    }
                }
                return _certificate;
            }
        }

        /// <summary>
        /// Data whose first byte is 0x30 is returned unchanged. Other data is read as ASCII text,
        /// and the base64 between "-----BEGIN {header}-----" and "-----END {header}-----" is
        /// decoded; Convert.FromBase64String ignores the line breaks inside it. Without both
        /// markers the bytes are returned as they came, and empty data throws on data[0].
        /// </summary>
        private static byte[] DecodeCertificate(byte[] data, string header)
        {
            if (data[0] != 0x30)
            {
                string str = Encoding.ASCII.GetString(data);
                int start = str.IndexOf(string.Format("-----BEGIN {0}-----", header));
                int end = str.IndexOf(string.Format("-----END {0}-----", header));
                if ((start >= 0) && (end > 0))
                {
                    start += string.Format("-----BEGIN {0}-----", header).Length;
                    data = Convert.FromBase64String(str.Substring(start, end - start));
                }
            }
            return data;
        }

        /// <summary>
        /// Selection callback for SslServerStream. Both arguments are ignored, and the same cached
        /// key serves every connection. On first use the native routine converts the key file into
        /// a buffer, Mono's PrivateKey reads that buffer with no password, and its RSA is cached.
        /// On failure null is returned and _rsa stays null, so the next handshake tries again.
        /// </summary>
        private static AsymmetricAlgorithm GetPrivateKey(X509Certificate certificate, string targetHost)
        {
            if (_rsa != null)
                return _rsa;

            try
            {
                string path = "/opt/conf/certs/minotra-cert.key";
                // The native call may fill at most 4096 bytes. A returned length above that makes
                // the copy index past buf and throw, and a negative one fails the allocation; both
                // end in the catch.
                byte[] buf = new byte[4096];
                byte[] keyBuffer = null;

                Int32 keyBufferLength = convert_rsa_to_pvk(path, buf, buf.Length);

                keyBuffer = new byte[keyBufferLength];
                for (int i = 0; i < keyBuffer.Length; i++)
                {
                    keyBuffer[i] = buf[i];
                }

                PrivateKey key = new PrivateKey(keyBuffer, null);
                _rsa = key.RSA;
            }
            catch (System.Exception e)
            {
                log.Error("[20050715153400] Could not get key", e);
                _rsa = null;
            }

            return _rsa;
        }

        /// <summary>
        /// Reads one line a character at a time, taking at most 511 characters including the
        /// ending. It returns the line without its \n or \r\n, or null if the stream ends first,
        /// dropping any partial line. idx ends equal to the number of characters read: for "AB\r\n"
        /// idx is 4 and isRet is still true, so Substring(0, 2) gives "AB"; for "AB\n",
        /// Substring(0, idx - 1) gives "AB". With no newline among the first 511 characters, the
        /// method throws.
        /// </summary>
        private string SafeReadLine(StreamReader reader)
        {
            int c;
            int idx = 0;
            string lineBuf = "";
            bool isRet = false, isLine = false;

            // Infinite loop protection: limit the line length.
            // This prevents runaway memory usage.
            while (!isLine && ((idx = idx + 1) < 512))
            {
                iStatusIndicator = 100101;
                // Read returns -1 at end of stream. Any characters gathered so far are discarded.
                if ((c = reader.Read()) < 0)
                {
                    iStatusIndicator = 100102;
                    return null;
                }
                iStatusIndicator = 100103;

                // isRet records whether the previous character was CR. Any other character clears
                // it, and the NL branch leaves it as it was.
                if (c == 13)//CR
                {
                    isRet = true;
                }
                else if (c == 10)//NL
                {
                    isLine = true;
                }
                else
                {
                    isRet = false;
                }

                lineBuf += (char)c;
            }

            if (idx >= 512)
            {
                throw new Exception("[20050613142600] Line length exceeds 512 characters");
            }
            if (isRet)
            {
                if (isLine)
                {
                    return lineBuf.Substring(0, idx - 2);
                }
            }
            if (isLine || isRet)
            {
                return lineBuf.Substring(0, idx - 1);
            }
            return lineBuf;
        }

        /// <summary>
        /// Answers a connection without reading its request. It performs the TLS handshake, sends a
        /// ServerBusy error with Connection: close and "Unknown" as the query, and closes the
        /// socket by disposing the NetworkStream that owns it. If any step throws, it logs and
        /// returns false.
        /// </summary>
        public static bool SendServerBusyMessage(Socket httpSocket, bool useSSL)
        {
            string strRemoteEndPoint = "<none>";

            try
            {
                using (NetworkStream ns = new NetworkStream(httpSocket, FileAccess.ReadWrite, true))
                {
                    using (SslServerStream ssl = new SslServerStream(ns, Certificate, false, false))
                    {
                        ssl.PrivateKeyCertSelectionDelegate += new PrivateKeySelectionCallback(GetPrivateKey);
                        ChunkedStreamWriter csw = new ChunkedStreamWriter(ssl, Encoding.ASCII);

                        strRemoteEndPoint = httpSocket.RemoteEndPoint.ToString();
                        log.Warn("[20051219154224] Server busy sending error to " + strRemoteEndPoint);

                        csw.WriteBasic(XMLHeader(false, csw.Encoding));
                        ErrorData.OutputError(csw, ErrorData.ErrorCodeType.ServerBusy, System.DateTime.Now, "Unknown");
                        csw.EndResponse();
                        csw.Flush();
                    }
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                log.Warn("[20060801111900] Error sending response to client", e);
                return false;
            }
            return true;
        }
    }
}
