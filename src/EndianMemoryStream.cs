/*
 * Reads fixed-size integers, time_t values and length-prefixed strings from an
 * UnmanagedMemoryStream buffer, and each read advances the stream position. Each reader that takes
 * a buffer fills the caller's array at offset and reports the byte count through bytesRead. On a
 * short read it logs and returns a zero-like value, so callers must check bytesRead rather than
 * the result.
 */
using System;
using System.IO;

namespace CCRSAppSvr
{
	public class EndianMemoryStream : UnmanagedMemoryStream
	{
		//
		// Module Name: EndianMemoryStream.cs
		//
		// Classes defined:
		//	EndianMemoryStream
		//      - reads integer, time_t and string values from the stream
		//
		/*************************************************************************************/
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(EndianMemoryStream));

		public EndianMemoryStream(int capacity) : base(capacity)
		{
		}

		#region Nested Endian Reads
		/// <summary>
		/// Reads through a private 4-byte array. A short read returns 0, which looks the same as a
		/// stored zero, and the bytes it did get are still consumed.
		/// </summary>
		public uint ReadUInt32()
		{
			byte[] bb = new byte[4];
			int i;
			uint u = ReadUInt32(bb, 0, out i);
			if (i != 4)
				return 0;
			return u;
		}

		public uint ReadUInt32(byte[] buffer, int offset, out int bytesRead)
		{
			// buffer needs room for 4 bytes from offset, or the base Read throws
			// ArgumentOutOfRangeException. A partial read still moves Position past the bytes it
			// found.
			bytesRead = Read(buffer, offset, 4);
			if (bytesRead != 4)
			{
				log.Error("[20041202113746] " + 
					"Could not read enough bytes for a uint");
				return 0;
			}
			// Byte order follows the host, since BitConverter is used.
			return (uint)System.BitConverter.ToInt32(buffer, offset);
		}

		public int ReadInt32(byte[] buffer, int offset, out int bytesRead)
		{
			bytesRead = Read(buffer, offset, 4);
			if (bytesRead != 4)
			{
				log.Error("[20041202113747] " + 
					"Could not read enough bytes for an int");
				return 0;
			}
			return System.BitConverter.ToInt32(buffer, offset);
		}

		public ushort ReadUInt16(byte[] buffer, int offset, out int bytesRead)
		{
			bytesRead = Read(buffer, offset, 2);
			if (bytesRead != 2)
			{
				log.Error("[20041202113748] " + 
					          "Could not read enough bytes for a ushort");
				return 0;
			}
			return (ushort)System.BitConverter.ToInt16(buffer, offset);
		}

		public short ReadInt16(byte[] buffer, int offset, out int bytesRead)
		{
			bytesRead = Read(buffer, offset, 2);
			if (bytesRead != 2)
			{
				log.Error("[20041202113749] " + 
					          "Could not read enough bytes for a short");
				return 0;
			}
			return System.BitConverter.ToInt16(buffer, offset);
		}

		public DateTime ReadTimeT()
		{
			return GlobalData.ConvertTimeTToDateTime(ReadUInt32());
		}

		public DateTime ReadTimeT(byte[] buffer, int offset, out int bytesRead)
		{
			uint u = ReadUInt32(buffer, offset, out bytesRead);
			if (bytesRead != 4)
			{
				log.Error("[20041202113750] " + 
					          "Could not read enough bytes for a time_t");
				// A failed read yields DateTime's default value here, while the parameterless
				// overload converts 0 instead.
				return new DateTime();
			}
			return GlobalData.ConvertTimeTToDateTime(u);
		}

		public String ReadString(byte [] buffer, int offset, out int bytesRead)
		{
			byte[] lenBb = new byte[4];
			String result = "";
			int bytesRead2 = 0;

			bytesRead = 0;
			// The length prefix goes into its own 4-byte array; offset is for the string only.
			int iLen = ReadInt32(lenBb, 0, out bytesRead2);
			// bytesRead counts the 4 prefix bytes plus the string bytes. A prefix of 5 read into a
			// 20-byte buffer at offset 10 fills buffer[10..14] and reports 9. A prefix of 12 there
			// fails the length check, returns an empty string with bytesRead 4, and leaves the 12
			// string bytes unread in the stream.
			bytesRead = bytesRead2;

			if (bytesRead2 != 4)
			{
				log.Error("[20041202113751] " + 
					          "Could not read enough bytes for a string length");
				return result;
			}
			// if length is 0 then no point in continuing
			if (iLen == 0)
				return result;

			// length must fit in the supplied buffer
			if (iLen < 0 || buffer == null || offset < 0 || offset > buffer.Length || iLen > buffer.Length - offset)
			{
				log.Error("[20041202113752] " + 
					          "Invalid string length " + iLen);
				return result;
			}

			// length > 0, try reading string
			bytesRead2 = Read(buffer, offset, iLen);
			if (bytesRead2 != iLen)
			{
				log.Error("[20041202113752] " + 
					          "Could not read enough bytes for complete string");
				return result;
			}

			bytesRead += bytesRead2;
			// convert to a string
			result = GlobalData.RemoveInvalidChars(buffer, offset, iLen);
			return result;
		}
		#endregion Nested Endian Reads

	}
}
