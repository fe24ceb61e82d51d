using System;
using System.Threading;

namespace ConsoleInterface
{
	/// <summary>
	/// A pooled segment of bytes with a thread-safe reference count, one reference for each
	/// pending send of it.
	/// </summary>
	public class Buffer
	{
		public byte[] Array;
		public int Offset;
		public int Count;
		private int mRefCount;

		/// <summary>
		/// Initializes a new instance of this object over Count bytes of Array from Offset.
		/// </summary>
		public Buffer(byte[] Array, int Offset, int Count)
		{
			this.Array = Array;
			this.Offset = Offset;
			this.Count = Count;
		}

		/// <summary>
		/// Takes a reference and returns the new count.
		/// </summary>
		public int AddRef()
		{
			return Interlocked.Increment(ref mRefCount);
		}

		/// <summary>
		/// Drops a reference and returns the count left.
		/// </summary>
		public int Release()
		{
			return Interlocked.Decrement(ref mRefCount);
		}
	}
}
