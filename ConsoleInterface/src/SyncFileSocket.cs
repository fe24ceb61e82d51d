using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ConsoleInterface
{
	public partial class SyncFileSocket
	{
		/// <summary>
		/// Shared by every socket. A buffer goes back to the pool only after every pending send of
		/// it has completed.
		/// </summary>
		private static BufferPoolMgr mBufferPoolMgr = new BufferPoolMgr();
		private Socket mSocket = null;

		#region Send Methods
		/// <summary>
		/// Completion for SendBytesAsync. It drops the reference taken for this send, and the last
		/// release returns the buffer to the pool.
		/// </summary>
		private void OnSend(IAsyncResult Result)
		{
			Buffer TheBuffer = Result.AsyncState as Buffer;
			SocketError TheError;
			mSocket.EndSend(Result, out TheError);
			if (TheBuffer.Release() == 0)
			{
				mBufferPoolMgr.ReturnBuffer(TheBuffer);
			}
		}

		/// <summary>
		/// Rebuilt at the start of each SyncFiles call, before any CRC is computed.
		/// </summary>
		static uint[]	mCRCTable = null;

		/// <summary>
		/// Table for MSB-first CRC-32 with generator polynomial 0x04C11DB7. Entry n is the
		/// remainder after shifting n through the top byte for eight steps.
		/// </summary>
		protected static void InitializeCRCTable()
		{
			mCRCTable = new uint[256];
			for( uint Byte=0; Byte<256; Byte++ )
			{
				uint Current	= Byte << 24;
			
				for( uint Bit=8; Bit>0; Bit-- )
				{
					uint RemainderXored;
					if( (Current & 0x80000000) != 0x00000000U )
					{
						RemainderXored	= (Current << 1) ^ 0x04c11db7U;
					}
					else
					{
						RemainderXored	= Current << 1;
					}

					Current			= RemainderXored;
					// Overwritten on each step; the value left after the eighth step is the entry.
					mCRCTable[Byte]	= RemainderXored;
				}
			}
		}

		/// <summary>
		/// Runs the first NumBytes bytes of TheBuffer through the table CRC of InitializeCRCTable.
		/// </summary>
		protected static void CalcCRC(Buffer TheBuffer, int NumBytes, ref uint CRC)
		{
			for( int Index=0; Index<NumBytes; Index++ )
			{
				CRC	= (CRC << 8) ^ mCRCTable[(CRC >> 24) ^ TheBuffer.Array[TheBuffer.Offset + Index]];
			}
		}

		public bool Connect(string Host, TOCSettings BuildSettings)
		{
			if (Host == null)
			{
				throw new ArgumentNullException("Host");
			}
			bool bResult = true;
			try
			{
				if (mSocket != null)
				{
					if (mSocket.Connected)
					{
						// Drop any earlier connection so each instance holds at most one socket.
						mSocket.Close();
					}
					mSocket.Dispose();
					mSocket = null;
				}
				mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				// Every host is reached on this one fixed TCP port.
				mSocket.Connect(Host, 21408);
			}
			catch (Exception Ex)
			{
				// Errors are reported to the build output and returned as false instead of thrown.
				BuildSettings.WriteLine(Color.Red, Ex.ToString());
				bResult = false;
				if (mSocket != null)
				{
					// The caller drops this object, and nothing was sent on the socket yet.
					mSocket.Close();
				}
			}
			return bResult;
		}

		public bool SendBytes(byte[] Bytes)
		{
			if (mSocket != null && mSocket.Connected)
			{
				// Blocking send; a short count is reported as failure. It goes through the same queue
				// as SendBytesAsync, so it cannot overtake chunks still queued there.
				return (mSocket.EndSend(mSocket.BeginSend(Bytes, 0, Bytes.Length, SocketFlags.None, null, null)) == Bytes.Length);
			}
			return false;
		}

		public bool SendBytesAsync(Buffer Bytes, int NumBytes)
		{
			if (mSocket != null && mSocket.Connected)
			{
				// Returns before the data is sent. The caller must AddRef the buffer for this
				// send, and OnSend releases it.
				mSocket.BeginSend(Bytes.Array, Bytes.Offset, NumBytes, SocketFlags.None, OnSend, Bytes);
				return true;
			}
			return false;
		}

		public bool SendInt32(int Value)
		{
			// BitConverter uses machine byte order, which is little-endian on x86 and x64 Windows.
			return SendBytes(BitConverter.GetBytes(Value));
		}

		public bool SendUInt32(uint Value)
		{
			return SendBytes(BitConverter.GetBytes(Value));
		}

		public bool SendString(string Value)
		{
			if (Value == null)
			{
				throw new ArgumentNullException("Value");
			}
			// The length prefix is the byte count of the UTF-8 string sent after it.
			byte[] StringBytes = Encoding.UTF8.GetBytes(Value);
			int Length = StringBytes.Length;

			if (!SendBytes(BitConverter.GetBytes(Length)))
			{
				return false;
			}
			return SendBytes(StringBytes);	// Send the actual string.
		}
		#endregion

		#region Receive Methods
		/// <summary>
		/// Loops until exactly NumBytes arrive. A zero-length read means the peer closed and
		/// returns false. A NumBytes of zero returns true without reading.
		/// </summary>
		public bool ReceiveBytes(byte[] Bytes, int NumBytes)
		{
			if (mSocket != null && mSocket.Connected)
			{
				int TotalReceived = 0;
				if(NumBytes > 0)
				{
					do
					{
						int Received = mSocket.Receive(Bytes, TotalReceived, NumBytes - TotalReceived, SocketFlags.None);
						TotalReceived += Received;
						if (Received == 0 || !mSocket.Connected)
						{
							return false;	
						}
					}while(TotalReceived < NumBytes);
				}
				return true;
			}
			return false;
		}

		public bool ReceiveInt32(ref int OutValue)
		{
			bool bResult;
			byte[] ReadBuffer = new byte[4];
			bResult = ReceiveBytes(ReadBuffer, ReadBuffer.Length);
			if (bResult)
			{
				OutValue = BitConverter.ToInt32(ReadBuffer, 0);
			}
			return bResult;
		}

		public bool ReceiveString(ref string OutValue)
		{
			bool bResult = false;
			OutValue = string.Empty;
			byte[] ReadBuffer = new byte[4];
			bool bGotInt = ReceiveBytes(ReadBuffer, ReadBuffer.Length);
			if (bGotInt)
			{
				int Length = BitConverter.ToInt32(ReadBuffer, 0);
				// Reject impossible lengths before allocating anything.
				if (Length < 0 || Length == int.MaxValue)
				{
					return false;
				}
				// Grow the buffer as data arrives rather than trusting the announced length up front.
				using (MemoryStream Received = new MemoryStream())
				{
					// Reads in chunks of at most 64 KiB, so a large announced length costs memory
					// only as bytes actually arrive.
					byte[] Chunk = new byte[Math.Min(Length, 65536)];
					int Remaining = Length;
					bResult = true;
					while (Remaining > 0)
					{
						int ChunkSize = Math.Min(Remaining, Chunk.Length);
						if (!ReceiveBytes(Chunk, ChunkSize))
						{
							bResult = false;
							break;
						}
						Received.Write(Chunk, 0, ChunkSize);
						Remaining -= ChunkSize;
					}
					if (bResult)
					{
						OutValue = Encoding.UTF8.GetString(Received.ToArray());
					}
				}
			}
			return bResult;
		}
		#endregion

		/// <summary>
		/// Per-file wire order: "FILE", name, size, the file bytes, then the CRC. Each chunk goes
		/// to every connection from one shared buffer. A file that cannot be opened is skipped, as
		/// nothing of it is sent. An exception once it is open ends the sync and returns false, as
		/// the connections then wait for bytes that never come.
		/// </summary>
		public static bool SyncFiles(List<TOCInfo> TOC, SyncFileSocket[] Connections)
		{
			Buffer TransmitBuffer = null;
			uint CurrentCRC;
			// With no connections, nothing is read or sent.
			if (Connections.Length > 0)
			{
				InitializeCRCTable();
				foreach (TOCInfo Iter in TOC)
				{
					FileStream Reader = null;
					try
					{
						Reader = new FileStream(Iter.FileName, FileMode.Open, FileAccess.Read);
						int BytesLeft = (int)Reader.Length;
						CurrentCRC = 0x00000000;

						// Send the text for what this client should expect to see as RECV
						foreach (SyncFileSocket Connection in Connections)
						{
							Connection.SendString("FILE");
							Connection.SendString(Iter.FileName);	// Send the file name.
							Connection.SendInt32(BytesLeft);		// Send the file size.
						}

						while (BytesLeft > 0)
						{
							// Each chunk gets a fresh pooled buffer, because earlier chunks may
							// still be in flight.
							TransmitBuffer = mBufferPoolMgr.GetBuffer();
							int NumRead = Reader.Read(TransmitBuffer.Array, TransmitBuffer.Offset, TransmitBuffer.Count);

							// A zero read ends this file before BytesLeft reaches zero.
							if (NumRead == 0)
							{
								mBufferPoolMgr.ReturnBuffer(TransmitBuffer);
								break;
							}
							BytesLeft -= NumRead;

							{
								// Updated before the sends, so the CRC covers exactly the bytes
								// queued.
								CalcCRC(TransmitBuffer, NumRead, ref CurrentCRC);
								// This loop holds a reference too, so a send that completes early
								// cannot return the buffer before every connection has queued it.
								TransmitBuffer.AddRef();
								foreach (SyncFileSocket Connection in Connections)
								{
									// One reference per connection; each OnSend releases one.
									TransmitBuffer.AddRef();
									if (!Connection.SendBytesAsync(TransmitBuffer, NumRead))
									{
										// Nothing was queued, so no OnSend releases it.
										TransmitBuffer.Release();
									}
								}
								if (TransmitBuffer.Release() == 0)
								{
									mBufferPoolMgr.ReturnBuffer(TransmitBuffer);
								}
							}
						}
						foreach (SyncFileSocket Connection in Connections)
						{
							// Sent only after every chunk of this file has been queued.
							Connection.SendUInt32(CurrentCRC);
						}
						Reader.Close();
					}
					catch (Exception)
					{
						if (Reader != null)
						{
							Reader.Close();
							return false;
						}
					}
				}
			}
			return true;
		}

	}
}
