/*
 * Exercises the byte-level decoding helpers directly on in-memory streams. The Stream helper fills
 * an EndianMemoryStream and rewinds it. Each test then reads values or record collections back and
 * checks the results and the byte counts.
 */
using System;
using System.IO;
using CCRSAppSvr;
using Xunit;

namespace CCRSAppSvr.Tests
{
	/// <summary>
	/// Decoding of the real-time snapshot and the streams that hold it, with no ports or database.
	/// </summary>
	public class RealTimeDataTests
	{
		private static EndianMemoryStream Stream(params byte[] bytes)
		{
			EndianMemoryStream stream = new EndianMemoryStream(bytes.Length);
			stream.Write(bytes, 0, bytes.Length);
			// Position is reset to 0 so that the reads in each test start at the first written
			// byte.
			stream.Position = 0;
			return stream;
		}

		[Fact]
		public void EmptyBuffersWriteAndCopyNothingAmiss()
		{
			UnmanagedMemoryStream stream = new UnmanagedMemoryStream();
			stream.Write(new byte[0], 0, 0);
			Assert.Equal(0, stream.Length);
			stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
			MemoryStream copy = new MemoryStream();
			// Even with an empty scratch buffer, all three written bytes must reach the copy.
			stream.WriteTo(copy, new byte[0]);
			Assert.Equal(new byte[] { 1, 2, 3 }, copy.ToArray());
		}

		[Fact]
		public void ReadsDecodeAtTheCallersOffset()
		{
			byte[] buffer = { 9, 9, 0, 0, 0, 0 };
			int bytesRead;
			// Bytes 7,0,0,0 decode to 7, so the int is read low byte first, and the same scratch
			// buffer is then reused for the string.
			Assert.Equal(7, Stream(7, 0, 0, 0).ReadInt32(buffer, 2, out bytesRead));
			Assert.Equal("ab", Stream(2, 0, 0, 0, (byte)'a', (byte)'b').ReadString(buffer, 2, out bytesRead));
			// Six is the four-byte length prefix plus the two characters. The assertion below
			// shows that only the characters land in the buffer, from offset 2, with bytes 0 and 1
			// left as 9.
			Assert.Equal(6, bytesRead);
			Assert.Equal(new byte[] { 9, 9, (byte)'a', (byte)'b', 0, 0 }, buffer);
		}

		[Fact]
		public void AnEmptySlotEndingTheStreamIsReadAndCounted()
		{
			// A count of 1 is followed by one zero byte, so the single slot ends exactly at the
			// end of the stream, yet both collections must still read it and count it.
			EndianMemoryStream stream = Stream(1, 0, 0, 0, 0);
			RealTimeLoggedInAgent agents = new RealTimeLoggedInAgent();
			Assert.True(agents.ReadFromStream(ref stream));
			Assert.Equal(1, agents.Count);

			stream = Stream(1, 0, 0, 0, 0);
			RealTimeSkillset skillsets = new RealTimeSkillset();
			Assert.True(skillsets.ReadFromStream(ref stream));
			Assert.Equal(1, skillsets.Count);
		}
	}
}
