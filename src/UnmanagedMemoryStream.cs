// A simple class to provide efficient, unsafe, mono-compatible memory management
//
// NOTE: Technically, this class is virtually identical to the MemoryStream class included
// in the .NET methods for .NET 1.1 or later.  However, we would like our servers to work
// with .NET Framework 1.0 as well due to the fact that current distributions of the mono
// runtime do not support Framework 1.1 with Mono 0.31-1.  This class offers (roughly) the
// same performance as the MemoryStream class but fixes a bug in Mono whereby the internal
// bufferes grow logarithmically instead of linearly or geometrically.

using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CCRSAppSvr
{
	/// <summary>
	/// A seekable stream over a libc malloc buffer. Length never exceeds capacity, and position
	/// stays between 0 and length except where the Position setter moves it. Close makes every
	/// member throw, and the buffer is freed only by Dispose or the finalizer.
	/// </summary>
	public class UnmanagedMemoryStream : Stream, IDisposable
	{
		// The dllimport type of declaration must be used here due to the unsafe
		// nature of the streams.
		[DllImport("libc")]
		extern static unsafe void * malloc (int size);
		[DllImport("libc")]
		extern static unsafe void free(void *ptr);
		[DllImport("libc")]
		extern static unsafe void * realloc(void *ptr, int size);

		private unsafe void* _internalBuffer = (void *) 0;
		private bool _disposed = false;
		private bool _closed = false;
		private int _capacity = 0;
		private int _length = 0;
		private int _position = 0;
		private static readonly CCRSLogger log = CCRSLogManager.GetLogger(typeof(UnmanagedMemoryStream));

		/// <summary>
		/// Initializes a new instance of the <see cref="UnmanagedMemoryStream"/> class
		/// with an expandable capacity initialized to 256 bytes.
		/// </summary>
		public UnmanagedMemoryStream() : this (256)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UnmanagedMemoryStream"/> class
		/// with an expandable capacity of at least 256 bytes.
		/// </summary>
		public unsafe UnmanagedMemoryStream(int capacity)
		{
			if (capacity < 0)
				throw new ArgumentOutOfRangeException();
			// Capacity is never below 256 bytes. For example, a request for 10 gives 256.
			if (capacity < 256)
				_capacity = 256;
			else
				_capacity = capacity;
			_internalBuffer = Alloc(_capacity);
		}

		#region Properties

		/// <summary>
		/// Gets a value indicating whether the current stream supports reading.
		/// </summary>
		/// <value><c>true</c> if the stream supports reading; otherwise, <c>false</c>.</value>
		public override bool CanRead
		{
			get { return !_closed; }
		}

		/// <summary>
		/// Gets a value indicating whether the current stream supports seeking.
		/// </summary>
		/// <value><c>true</c> if the stream supports seeking; otherwise, <c>false</c>.</value>
		public override bool CanSeek
		{
			get { return !_closed; }
		}

		/// <summary>
		/// Gets a value indicating whether the current stream supports writing.
		/// </summary>
		/// <value><c>true</c> if the stream supports writing; otherwise, <c>false</c>.</value>
		public override bool CanWrite
		{
			get { return !_closed; }
		}

		/// <summary>
		/// Gets the length of the data in the stream.
		/// </summary>
		/// <value>The length of the stream.</value>
		public override long Length
		{
			get { ThrowDisposed(); return this._length; }
		}

		/// <summary>
		/// Gets or sets the position of the current stream pointer within the stream.
		/// </summary>
		/// <value>The stream's position.</value>
		public override long Position
		{
			get { ThrowDisposed(); return this._position; }
			set 
			{
				ThrowDisposed();
				// This setter does not clamp to length, unlike Seek.
				if (value < 0L || value > Int32.MaxValue)
					throw new ArgumentOutOfRangeException();
				_position = (int)value;
			}
		}

		/// <summary>
		/// Gets or sets the capacity.
		/// </summary>
		/// <value>The capacity.</value>
		public unsafe int Capacity
		{
			get { ThrowDisposed(); return this._capacity; }
			set
			{
				ThrowDisposed();
				// Translated size is allocated.  Copy data then free.
				if (value == _capacity)
					return;
				else if (value < 0 || value < _length)
					throw new ArgumentOutOfRangeException();
					
				// Rounds up to the next multiple of 256, always adding at least 256. A value of
				// 300 gives 512, and 512 gives 768.
				_capacity = (value / 256) * 256 + 256;
				_internalBuffer = Realloc(_internalBuffer, _capacity);
			}
		}

		#endregion Properties

		#region Methods

		public override void Close()
		{
			_closed = true;
		}

		/// <summary>
		/// Checks that the stream is still usable; there is nothing to flush.
		/// </summary>
		public override void Flush()
		{
			ThrowDisposed();
		}

		/// <summary>
		/// Reads a block of bytes from the stream and writes the data in a given buffer.
		/// </summary>
		/// <param name="buffer">When this method returns, contains the specified byte array with the values between <paramref name="offset"/> and (<paramref name="offset"/> + <paramref name="count"/> - 1) replaced by the bytes read from the current source.</param>
		/// <param name="offset">The zero-based byte offset in array at which to begin storing the data read from the current stream.</param>
		/// <param name="count">The maximum number of bytes to be read from the current stream.</param>
		/// <returns>
		/// The total number of bytes read into the buffer.
		/// </returns>
		public override unsafe int Read([In, Out] byte[] buffer, int offset, int count)
		{
			ThrowDisposed();
			if (buffer == null)
				throw new ArgumentNullException();
			else if (offset < 0 || count < 0 || (buffer.Length - offset < count))
				throw new ArgumentOutOfRangeException();

			// Reads are clipped to the bytes left before length. For example, with position 90,
			// length 100 and count 50, only 10 bytes are copied.
			if (_position >= _length || count == 0)	// EOF or nothing requested
				return 0;

			// determine number of bytes to be transferred
			if (_position > (_length - count))
				count = _length - _position;
			CopyToManaged(buffer, offset, count, _internalBuffer, _capacity, _position);
			_position += count;
			return count;
		}

		/// <summary>
		/// Reads a byte from the stream.
		/// </summary>
		/// <value>
		/// The unsigned byte cast to an int, or -1 if at the end of the stream.
		/// </value>
		public override unsafe int ReadByte()
		{
			ThrowDisposed();
			if (_position >= _length)
				return -1;

			return ((byte *)(_internalBuffer))[_position++];
		}

		/// <summary>
		/// Sets the current position of the stream to the given value.
		/// </summary>
		/// <param name="offset">An offset relative to the loc parameter.</param>
		/// <param name="loc">A value of type SeekOrigin.</param>
		/// <returns></returns>
		public override long Seek(long offset, SeekOrigin loc)
		{
			ThrowDisposed();
			// The result is clamped to the range 0 to length, so seeking past the end never grows
			// the stream.
			if (offset > Int32.MaxValue || offset < Int32.MinValue)
				throw new ArgumentOutOfRangeException();

			int newPos;
			switch (loc)
			{
			case SeekOrigin.Begin:					// (0): relative to the beginning of the stream
				newPos = 0;							
				break;
			case SeekOrigin.End:					// (2): relative to the end of the stream
				newPos = _length;					
				break;
			case SeekOrigin.Current:				// (1): relative to the current position of the stream
			default:
				newPos = this._position;
				break;
			}
			newPos += (int)offset;
			if (newPos < 0)							// do not position before the beginning
				_position = 0;
			else if (newPos > _length)				// do not position after the end
				_position = _length;
			else
				_position = newPos;
			return _position;
		}

		/// <summary>
		/// Sets the length of the stream to the given value.
		/// </summary>
		/// <param name="value">The new length value.</param>
		public override unsafe void SetLength(long value)
		{
			ThrowDisposed();
			if (value < 0L || value > Int32.MaxValue)
				throw new ArgumentOutOfRangeException();
			// When shrinking, the dropped tail is zeroed, so a later growth through SetLength or
			// Write exposes zeros rather than old data.
			if (value > _capacity)					// the space will be expanded
				Capacity = (int)value;				// so do that
			else if (value < _length)				// the space is not expanded,
				ClearData(_internalBuffer, (int)value, _length - (int)value);
			// adjust length
			_length = (int)value;
			// check to see if position goes to far
			if (_position > _length)
				_position = _length;
		}

		/// <summary>
		/// Writes a block of bytes to the stream.
		/// </summary>
		/// <param name="buffer">The buffer from which data is to be copied.</param>
		/// <param name="offset">Dictates that <c>buffer</c> should be read from the zero-based byte offset.</param>
		/// <param name="count">Specifies the number of bytes to be read from <c>buffer</c>.</param>
		/// <remarks>Writes are made at the current position, indicated by the Position property.
		/// The length of the stream increases as bytes are written past the original end.</remarks>
		public override unsafe void Write(byte[] buffer, int offset, int count)
		{
			ThrowDisposed();
			if (buffer == null)
				throw new ArgumentNullException();
			else if (offset < 0 || count < 0 || (buffer.Length - offset < count))
				throw new ArgumentOutOfRangeException();

			// if not enough space, expand
			if (_position > _capacity - count)
				Capacity = _position + count;
			// copy data over
			CopyFromManaged(buffer, offset, count, _internalBuffer, _position, _capacity);

			// set new pointer position
			_position += count;
			// check if appended to end
			if (_position >= _length)
				_length = _position;
		}

		/// <summary>
		/// Writes a byte to the current position.
		/// </summary>
		/// <param name="value">value The byte to write.</param>
		public override unsafe void WriteByte(byte value)
		{
			ThrowDisposed();
			// Writing past the current length extends it. Any gap left by an earlier Position set
			// beyond the length is whatever was in the buffer.
			if (_position >= _capacity)
				Capacity = _position + 1;
			if (_position >= _length)
				_length = _position + 1;
			((byte *)_internalBuffer)[_position++] = value;
		}

		private static unsafe void* Alloc(int size)
		{
			log.Info ("[20060316125800] ALLOC " + size);
			return malloc(size);
		}

		private static unsafe void Free(void* val)
		{
			log.Info ("[20060316125800] FREE");
			free(val);
		}

		/// <summary>
		/// realloc returning null leaves the old block allocated. The exception stops the caller
		/// from storing the null pointer.
		/// </summary>
		private static unsafe void* Realloc(void* val, int size)
		{
			log.Info ("[20060316125800] REALLOC " + size);
			void* newBuffer = realloc(val, size);
			if (newBuffer == (void *) 0)
				throw new OutOfMemoryException("System is out of memory!!!!!!!!!!!!");
			return newBuffer;
		}

		/// <summary>
		/// Copies 8 bytes, then 4, then single bytes, each bounded by both count and capacity. It
		/// returns the number of bytes actually copied, which can be less than count near the
		/// capacity.
		/// </summary>
		private static unsafe int CopyToManaged(byte[] buffer, int offset, int count, void* unmanaged, int capacity, int position)
		{
			// uses a 32 bit boundary to optimize copy
			void* buf = unmanaged;
			int i;
			fixed (byte *b = &buffer[0])
			{
				for (i = 0; ((i + 7) < count) && ((position + i + 7) < capacity); i += 8)
					*(double *)(b + (i + offset)) = *(double *)((byte*)buf + (i + position));
				for (; ((i + 3) < count) && ((position + i + 3) < capacity); i += 4)
					*(int *)(b + (i + offset)) = *(int *)((byte*)buf + (i + position));
			}
			for (; i < count && position + i < capacity; i++)
				buffer[i + offset] = ((byte*)buf)[i + position];
			return i;
		}

		/// <summary>
		/// count is cut to the space left before capacity, so bytes beyond it are silently dropped.
		/// </summary>
		private static unsafe void CopyFromManaged(byte[] buffer, int offset, int count, void* unmanaged, int position, int capacity)
		{
			// positioned near the end of the stream
			if (capacity - position < count)
				count = capacity - position;

			// copy with a 32 bit boundary
			int i;
			fixed (byte *b = buffer)
			{
				for (i = 0; i + 7 < count; i += 8)
					*(double *)((byte *)unmanaged + (position + i)) = *(double *)(b + (offset + i));
				for (; i + 3 < count; i += 4)
					*(int *)((byte *)unmanaged + (position + i)) = *(int *)(b + (offset + i));
			}
			for (; i < count; i++)
				((byte*)unmanaged)[position + i] = buffer[offset + i];
		}

		private static unsafe void ClearData(void* unmanaged, int position, int length)
		{
			for (int i = 0; i < length; i++)
				((byte*)unmanaged)[position + i] = 0;
		}

		~UnmanagedMemoryStream()
		{
			Dispose(false);
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Dispose of this object.
		/// </summary>
		/// <param name="disposing">Not used; the unmanaged buffer is freed in either case.</param>
		private unsafe void Dispose(bool disposing)
		{
			// Close runs first so that ThrowDisposed rejects later use. The pointer is set to null
			// so the buffer is freed at most once.
			if (!_disposed)
			{
				Close();
				if (_disposed == false)					// do not free this memory twice
					Free(_internalBuffer);
				_internalBuffer = (void *) 0;
			}
			_disposed = true;
		}

		private unsafe void ThrowDisposed()
		{
			if (_closed || _disposed || _internalBuffer == (void *) 0)
				throw new ObjectDisposedException("UnmanagedMemoryStream");
		}

		/// <summary>
		/// Copies the first length bytes to the target in chunks of the given buffer's size, or 256
		/// when it is null or empty. Position is left unchanged.
		/// </summary>
		public unsafe void WriteTo(Stream stream, byte [] buffer)
		{
			ThrowDisposed();
			if (stream == null)
				throw new ArgumentNullException();

			// create a temporary buffer
			byte[] tempBuffer = buffer;
			if (tempBuffer == null || tempBuffer.Length == 0)
				tempBuffer = new byte[256];

			// write to stream
			int i;
			for (int pos = 0; pos < _length; pos += i)
			{
				i = CopyToManaged(tempBuffer, 0, (tempBuffer.Length < (_length - pos)) ? tempBuffer.Length : (_length - pos), _internalBuffer, _capacity, pos);
				stream.Write(tempBuffer, 0, i);
			}
			return;
		}
		#endregion Methods

	} // UnmanagedMemoryStream
}
