/*
 * Drives the real-time path end to end. A TestCallCenter registers, a frame read from
 * data/rtframe.bin is sent on the RT port, and a report client then queries the HTTPS server and
 * counts elements in the returned document. Post and Query act as that client, writing the request
 * in timed parts and decoding the chunked reply with Dechunk. A second test calls the RTProcessor
 * timeout handler by reflection with a back-dated last-receive time to check when OnNoRTInfo
 * fires.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Timers;
using CCRSAppSvr;
using Xunit;

namespace CCRSAppSvr.Tests
{
	/// <summary>
	/// The real-time job: a snapshot frame from the call center on the RT port, served to a
	/// report client over HTTPS as the RTData document.
	/// </summary>
	[Collection("Server")]
	public class RealTimeTests
	{
		/// <summary>The body of the response to this request, sent in these parts with a pause between them.</summary>
		internal static string Post(int port, params string[] request)
		{
			using (TcpClient client = TestCallCenter.Connect(port))
			using (SslStream ssl = new SslStream(client.GetStream(), false, delegate { return true; }))
			{
				ssl.AuthenticateAsClient("localhost");
				for (int i = 0; i < request.Length; i++)
				{
					// The pause makes each part arrive separately, so the server must join a
					// request that is split across reads.
					if (i > 0)
						Thread.Sleep(300);
					byte[] bytes = Encoding.ASCII.GetBytes(request[i]);
					ssl.Write(bytes, 0, bytes.Length);
					ssl.Flush();
				}
				StringBuilder text = new StringBuilder();
				byte[] buf = new byte[4096];
				int n;
				// Reading stops at the final zero-length chunk rather than waiting for the server
				// to close the connection.
				while ((n = ssl.Read(buf, 0, buf.Length)) > 0 && !text.Append(Encoding.ASCII.GetString(buf, 0, n)).ToString().EndsWith("\r\n0\r\n\r\n"))
					;
				return Dechunk(text.ToString());
			}
		}

		internal static string Query(int port, string body)
		{
			// Content-Length uses the character count, which equals the byte count because the
			// body is sent as ASCII.
			return Post(port, "POST / HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
		}

		/// <summary>The body of a chunked response.</summary>
		private static string Dechunk(string response)
		{
			StringBuilder body = new StringBuilder();
			// The body starts after the blank line that ends the headers.
			int i = response.IndexOf("\r\n\r\n") + 4;
			// For example, with a body of 5\r\nhello\r\n0\r\n\r\n, i starts at the 5 and size is
			// 5. i then moves past its CRLF, hello is appended, i += 7 lands on the 0, and the
			// loop ends.
			for (int size; (size = Convert.ToInt32(response.Substring(i, response.IndexOf("\r\n", i) - i), 16)) > 0; )
			{
				i = response.IndexOf("\r\n", i) + 2;
				body.Append(response, i, size);
				i += size + 2;
			}
			return body.ToString();
		}

		[Fact]
		public void SnapshotIsServedToReportClients()
		{
			// the Controller's HTTPS server stays stopped once a test has shut the server down
			HTTPServer http = new HTTPServer(18088, true);
			// A separate HTTPServer on 18088 is started here and stopped and joined in the finally
			// block, so it does not outlive the test even when an assertion fails.
			http.StartHTTPServer();
			try
			{
				using (TestCallCenter cc = new TestCallCenter())
				{
					cc.Register(TestCallCenter.cRegistered);
					Assert.NotNull(TestCallCenter.Connect(2223));
					// With the call center registered but no RT frame yet, a valid query must
					// report CannotConnectToCC.
					Assert.Contains("<Reason>CannotConnectToCC</Reason>", Query(18088, "QType=rt&KKPW=secret"));

					using (TcpClient rt = TestCallCenter.Connect(2224))
					{
						byte[] frame = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data/rtframe.bin"));
						// the length arrives in two pieces
						rt.GetStream().Write(frame, 0, 2);
						// The pause after the first two bytes forces the frame length to be
						// assembled from two reads. The longer sleep below gives the server time
						// to take in the frame before the query.
						Thread.Sleep(300);
						rt.GetStream().Write(frame, 2, frame.Length - 2);
						Thread.Sleep(1000);

						string doc = Query(18088, "QType=rt&KKPW=secret");
						Assert.Contains("<RTData", doc);
						// The trailing space keeps the count from matching longer tag names that
						// begin with <RTCall.
						Assert.Equal(4, Count(doc, "<RTCall "));
						Assert.Equal(6, Count(doc, "<RTAgent"));
						Assert.Equal(2, Count(doc, "<RTSS"));
						Assert.Equal(1, Count(doc, "<RTSystem"));
						Assert.Contains("<Name>Alice Smith</Name>", doc);
						// A wrong KKPW and a GET without a body are each rejected with their own
						// Reason element.
						Assert.Contains("<Reason>InvalidPassword</Reason>", Query(18088, "QType=rt&KKPW=wrong"));
						Assert.Contains("<Reason>InvalidRequest</Reason>", Post(18088, "GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
					}
				}
			}
			finally
			{
				http.StopHTTPServer();
				http.Join();
			}
		}

		[Fact]
		public void WatchdogFiresOnceNinetySecondsPassWithoutAFrame()
		{
			RTProcessor rt = new RTProcessor(2224);
			int fired = 0;
			rt.OnNoRTInfo += delegate { fired++; };
			BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
			// InitRTTimeout is invoked before any call to OnRTTimeout, and the handler is then
			// called directly with a sender of null and event args created without running a
			// constructor.
			typeof(RTProcessor).GetMethod("InitRTTimeout", flags).Invoke(rt, null);
			FieldInfo lastRTRecv = typeof(RTProcessor).GetField("lastRTRecv", flags);
			MethodInfo onRTTimeout = typeof(RTProcessor).GetMethod("OnRTTimeout", flags);
			object[] elapsed = { null, FormatterServices.GetUninitializedObject(typeof(ElapsedEventArgs)) };

			// Seventy seconds without a frame must not fire the event, while a last frame an hour
			// back fires it exactly once.
			lastRTRecv.SetValue(rt, DateTime.Now.AddSeconds(-70));
			onRTTimeout.Invoke(rt, elapsed);
			Assert.Equal(0, fired);
			lastRTRecv.SetValue(rt, DateTime.Now.AddHours(-1));
			onRTTimeout.Invoke(rt, elapsed);
			Assert.Equal(1, fired);
		}

		private static int Count(string text, string what)
		{
			int n = 0;
			// Searching again from i + 1 also counts overlapping matches.
			for (int i = text.IndexOf(what); i >= 0; i = text.IndexOf(what, i + 1))
				n++;
			return n;
		}
	}
}
