using System;
using System.Runtime.InteropServices;

namespace ConsoleInterface
{
	/// <summary>
	/// One TOC entry. The sizes are int, so a file must stay under 2 GiB to be represented.
	/// </summary>
	public class TOCInfo
	{
		public string FileName;
		public string CRC;
		public DateTime LastWriteTime;
		public int Size;
		public int CompressedSize;
		public int StartSector;			// it is important that this be the order of the members for later writing.
		public bool bIsForSync;	// this is whether or not the file will be copied
		public bool bIsForTOC;  // this is whether or not the file will be added to the TOC

		/// <summary>
		/// bIsForSync is marshaled as a one-byte bool when this constructor is reached through
		/// interop.
		/// </summary>
		public TOCInfo(string InFileName, string Hash, DateTime LastWrite, int SizeInBytes, int CompressedSizeInBytes, int StartingSector, [MarshalAs(UnmanagedType.U1)] bool bIsForSync, bool ForTOC)
		{
			FileName = InFileName;
			CRC = Hash;
			LastWriteTime = LastWrite;
			Size = SizeInBytes;
			CompressedSize = CompressedSizeInBytes;
			StartSector = StartingSector;
			this.bIsForSync = bIsForSync;
			this.bIsForTOC = ForTOC;
		}

	};	
}
