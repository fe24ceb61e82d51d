using System;
using System.Collections.Generic;

namespace ConsoleInterface
{
	/// <summary>
	/// Hands out buffers for reuse, so file chunks in flight need no fresh allocation each.
	/// </summary>
	public class BufferPoolMgr
	{
		private const int BUFFER_SIZE = 64 * 1024;
		private Stack<Buffer> mFreeBuffers = new Stack<Buffer>();

		/// <summary>
		/// Returns a free buffer from the pool, or a new one when none is free.
		/// </summary>
		public Buffer GetBuffer()
		{
			lock (mFreeBuffers)
			{
				if (mFreeBuffers.Count > 0)
				{
					return mFreeBuffers.Pop();
				}
			}

			return new Buffer(new byte[BUFFER_SIZE], 0, BUFFER_SIZE);
		}

		/// <summary>
		/// Takes a buffer back for reuse.
		/// </summary>
		public void ReturnBuffer(Buffer TheBuffer)
		{
			lock (mFreeBuffers)
			{
				mFreeBuffers.Push(TheBuffer);
			}
		}
	}
}
