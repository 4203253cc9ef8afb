using System;
using CCRSAppSvr;
using Xunit;

namespace CCRSAppSvr.Tests
{
	/// <summary>
	/// How the HTTPS front end reads a request: headers, Content-Length and the body. In the Server
	/// collection, since all HTTPServers share one worker pool.
	/// </summary>
	[Collection("Server")]
	public class HTTPTests
	{
		[Fact]
		public void RequestsAreReadToTheirEnd()
		{
			HTTPServer http = new HTTPServer(18090, true);
			http.StartHTTPServer();
			try
			{
				// no Content-Length: the blank line ends the request
				string doc = RealTimeTests.Post(18090, "POST /?QType=rt&KKPW=secret& HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
				Assert.Contains("<?xml", doc);
				Assert.DoesNotContain("InvalidRequest", doc);
				// no space after the colon
				doc = RealTimeTests.Post(18090, "POST / HTTP/1.1\r\nContent-Length:20\r\n\r\nQType=rt&KKPW=secret");
				Assert.Contains("<?xml", doc);
				Assert.DoesNotContain("InvalidRequest", doc);
				// the body in two segments
				doc = RealTimeTests.Post(18090, "POST / HTTP/1.1\r\nContent-Length: 20\r\n\r\nQType=rt&", "KKPW=secret");
				Assert.Contains("<?xml", doc);
				Assert.DoesNotContain("InvalidRequest", doc);
			}
			finally
			{
				http.StopHTTPServer();
				http.Join();
			}
		}

		[Fact]
		public void EscapedTimesAreDecodedOrRejected()
		{
			HTTPServer http = new HTTPServer(18090, true);
			http.StartHTTPServer();
			try
			{
				string query = "QType=rpt&QStartDate=2026-12-13&QEndDate=2026-12-13&QEndTime=11:00:00&QDataType=agt&KKPW=secret&QStartTime=";
				Assert.DoesNotContain("InvalidRequest", RealTimeTests.Query(18090, query + "%309%3A00:00"));
				Assert.Contains("<Reason>InvalidRequest</Reason>", RealTimeTests.Query(18090, query + "09:00:0%"));
			}
			finally
			{
				http.StopHTTPServer();
				http.Join();
			}
		}

		[Fact]
		public void ServerStartsAgainAfterStop()
		{
			HTTPServer http = new HTTPServer(18091, true);
			http.StartHTTPServer();
			try
			{
				Assert.Contains("<?xml", RealTimeTests.Query(18091, "QType=rt&KKPW=secret"));
				http.StopHTTPServer();
				http.Join();
				http.StartHTTPServer();
				Assert.Contains("<?xml", RealTimeTests.Query(18091, "QType=rt&KKPW=secret"));
			}
			finally
			{
				http.StopHTTPServer();
				http.Join();
			}
		}
	}
}
