using System;
using System.Text;
using System.IO;

namespace CCRSAppSvr
{
    /// <summary>
    /// Every Write call becomes exactly one HTTP chunk (hex length, CRLF, data, CRLF), staged
    /// through a 1024-byte buffer. Empty writes are skipped because a zero-length chunk would end
    /// the response.
    /// </summary>
    public class ChunkedStreamWriter : TextWriter       // writes HTTP chunked data to an underlying stream
    {
        private const int _bufferSize = 1024;

        private Stream _stream;             // the underlying stream I'm writing to
        private Encoding _encoding;         // the encoding I'm using to write

        private byte[] _endLine;			// Constant bytes
        private byte[] _endRsp;             // Constant bytes
        private byte[] _buffer;             // buffer for my underlying stream
        /// <summary>
        /// This is the count of bytes pending in _buffer, from 0 to _bufferSize; the buffer is flushed
        /// when it reaches _bufferSize.
        /// </summary>
        private int _index;                 // the last real place in the buffer

        public override System.Text.Encoding Encoding 
        {
            get 
            {
                return _encoding;
            }
        }

        // Long form that uses the given encoding
        public ChunkedStreamWriter(Stream stream, Encoding encoding)
        {
            _stream = stream;
            _encoding = encoding;
            _buffer = new byte[_bufferSize];
            _index = 0;

            InitConsts();
        }

        // New shortform that uses ASCII encoding
        public ChunkedStreamWriter(Stream stream)
        {
            _stream = stream;
            _encoding = Encoding.ASCII;
            _buffer = new byte[_bufferSize];
            _index = 0;

            InitConsts();
        }

        // Helper to init the consts
        private void InitConsts()
        {
            _endLine = _encoding.GetBytes("\r\n");
            // This is the terminating zero-length chunk and the final CRLF of a chunked body.
            _endRsp = _encoding.GetBytes("0\r\n\r\n");
        }

        // Single character, just made a char[] call
        public override void Write(char data)
        {
            // Each character becomes its own chunk, costing several bytes of framing per
            // character.
            byte[] bytes = _encoding.GetBytes(new char[]{data});
            WriteBytes(bytes, 0, bytes.Length);
            return;
        }

        // overrides for various data types - eventually all calls to 
        // WriteBytes.  
        public override void Write(char[] data)
        {
            if (data.Length == 0)
            {
                return;
            }
            byte[] bytes = _encoding.GetBytes(data);
            
            WriteBytes(bytes, 0, bytes.Length);
            return;
        }
        public override void Write(string data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }
            
            byte[] bytes = _encoding.GetBytes(data);
            
            WriteBytes(bytes, 0, bytes.Length);
            return;
        }
        public override void Write(char[] data,
            int index,
            int count)
        {
            if (count == 0)
            {
                return;
            }

            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index", "< 0");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count", "< 0");
            }
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (data.Length - index < count)
            {
                throw new ArgumentException("data.Length - index < count");
            }

            byte[] bytes = _encoding.GetBytes(data, index, count);
            // we don't need designated versions of WriteBytes because
            // it is highly optimized, and the override will take care
            // of the rest for us :)
            WriteBytes(bytes, 0, bytes.Length);
            return;
        }

        // Flush the output
        // this is used to make sure the unm. stream doesn't have a UnmToBufferOverflow
        public override void Flush()
        {
            // Only the local buffer is written out; the underlying stream itself is not flushed.
            if (_index != 0)
            {
                _stream.Write(_buffer, 0, _index);
                _index = 0;
            }            
            return;
        }

        // Here are the gory details of writing a chunk
        private void WriteBytes(byte[] data, int index, int count)
        {
            // The chunk size is written in hex with no padding; for example 300 bytes becomes
            // "12C".
            byte[] sizeDigits = _encoding.GetBytes(count.ToString("X"));

            WriteRaw(sizeDigits, 0, sizeDigits.Length);
            WriteRaw(_endLine, 0, _endLine.Length);
            WriteRaw(data, index, count);
            WriteRaw(_endLine, 0, _endLine.Length);
        }

        // "Raw" by our usage here is "raw data" from a chunk
        private void WriteRaw(byte[] data, int index, int count)
        {
            int copied = 0;
            // Copies in pieces no larger than the free buffer space, flushing whenever the buffer
            // is full, so data of any length fits through the 1024-byte buffer.
            while (copied < count)
            {
                if (_index == _bufferSize)
                {
                    Flush();
                }
                if (count - copied > _bufferSize - _index)
                {
                    Array.Copy(data, copied + index, _buffer, _index, _bufferSize - _index);
                    copied += _bufferSize - _index;
                    _index = _bufferSize;
                }
                else
                {
                    Array.Copy(data, copied + index, _buffer, _index, count - copied);
                    _index += count - copied;
                    copied += count - copied;
                }
            }
            return;
        }

        // Override write bytes handlers
        public void Write(byte[] data, int index, int count)
        {
            // A zero count returns before the argument checks, so a null array with count 0 does
            // not throw.
            if (count == 0)
            {
                return;
            }

            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index", "< 0");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count", "< 0");
            }
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (data.Length - index < count)
            {
                throw new ArgumentException("data.Length - index < count");
            }
            WriteBytes(data, index, count);
        }

        // here is the killer for an unmanaged stream
        public void Write(UnmanagedMemoryStream data)
        {
            // write the count
            byte[] sizeDigits = _encoding.GetBytes(data.Length.ToString("X"));
            WriteRaw(sizeDigits, 0, sizeDigits.Length);

            // write the rest of the chunk
            WriteRaw(_endLine, 0, _endLine.Length);

            Flush();
            // _buffer is used only as scratch space for the copy; _index is already 0 after Flush,
            // so no staged data is lost.
            data.WriteTo(_stream, _buffer);

            WriteRaw(_endLine, 0, _endLine.Length);     // last line of the chunk
            return;
        }

        // Just because I didn't like the name...
        // and now really writes an EndLine...
        public void EndResponse()
        {
            WriteRaw(_endRsp, 0, _endRsp.Length);
        }

        /// <summary>
        /// Writes bytes with no chunk framing; this is meant for content outside the chunked body,
        /// such as HTTP headers.
        /// </summary>
        public void WriteBasic(string data)
        {
            byte[] bytes = _encoding.GetBytes(data);
            WriteRaw(bytes, 0, bytes.Length);
        }
    }
}
