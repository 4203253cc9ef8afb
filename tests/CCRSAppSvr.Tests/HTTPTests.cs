using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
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
		/// <summary>Sends the parts with a pause between them; returns the dechunked response body.</summary>
		private static string Send(int port, params string[] parts)
		{
			using (TcpClient client = TestCallCenter.Connect(port))
			using (SslStream ssl = new SslStream(client.GetStream(), false, delegate { return true; }))
			{
				ssl.AuthenticateAsClient("localhost");
				foreach (string part in parts)
				{
					byte[] bytes = Encoding.ASCII.GetBytes(part);
					ssl.Write(bytes, 0, bytes.Length);
					ssl.Flush();
					Thread.Sleep(300);
				}
				StringBuilder text = new StringBuilder();
				byte[] buf = new byte[4096];
				int n;
				while ((n = ssl.Read(buf, 0, buf.Length)) > 0 && !text.Append(Encoding.ASCII.GetString(buf, 0, n)).ToString().EndsWith("\r\n0\r\n\r\n"))
					;
				return Regex.Replace(text.ToString(), "\r\n[0-9A-Fa-f]+\r\n", "");
			}
		}

		[Fact]
		public void RequestsAreReadToTheirEnd()
		{
			HTTPServer http = new HTTPServer(18090, true);
			http.StartHTTPServer();
			try
			{
				// no Content-Length: the blank line ends the request
				string doc = Send(18090, "POST /?QType=rt&KKPW=secret& HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
				Assert.Contains("<?xml", doc);
				Assert.DoesNotContain("InvalidRequest", doc);
				// no space after the colon
				doc = Send(18090, "POST / HTTP/1.1\r\nContent-Length:20\r\n\r\nQType=rt&KKPW=secret");
				Assert.Contains("<?xml", doc);
				Assert.DoesNotContain("InvalidRequest", doc);
				// the body in two segments
				doc = Send(18090, "POST / HTTP/1.1\r\nContent-Length: 20\r\n\r\nQType=rt&", "KKPW=secret");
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
