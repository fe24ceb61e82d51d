// Stand-in for the remote sync host that ConsoleInterface's SyncFileSocket talks to on port 21408.
// Started as "mono SyncHost.exe <folder>", where <folder> stands for \\<host>\<share>; it listens on
// the loopback address only and serves each connection on a thread of its own. It writes each FILE
// under the ROOT path inside that folder, checks the CRC sent after each file against the bytes
// received, and answers GETBADCRCS with the names whose CRC did not match.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class SyncHost
{
	static uint[] CRCTable = new uint[256];

	static void Main(string[] Args)
	{
		for (uint Byte = 0; Byte < 256; Byte++)
		{
			uint Current = Byte << 24;
			for (int Bit = 0; Bit < 8; Bit++)
			{
				Current = (Current & 0x80000000) != 0 ? (Current << 1) ^ 0x04c11db7U : Current << 1;
			}
			CRCTable[Byte] = Current;
		}

		TcpListener Listener = new TcpListener(IPAddress.Loopback, 21408);
		Listener.Start();
		Console.WriteLine("Listening on port 21408, share folder {0}", Args[0]);
		while (true)
		{
			TcpClient Client = Listener.AcceptTcpClient();
			new Thread(() =>
			{
				using (Client)
				{
					try
					{
						Serve(Client.GetStream(), Args[0]);
					}
					catch (EndOfStreamException)
					{
					}
					catch (IOException)
					{
					}
				}
			}).Start();
		}
	}

	static string ReadString(BinaryReader Reader)
	{
		int Length = Reader.ReadInt32();
		return Encoding.UTF8.GetString(Reader.ReadBytes(Length));
	}

	static void WriteString(BinaryWriter Writer, string Value)
	{
		byte[] Bytes = Encoding.UTF8.GetBytes(Value);
		Writer.Write(Bytes.Length);
		Writer.Write(Bytes);
	}

	static void Serve(NetworkStream Stream, string ShareFolder)
	{
		BinaryReader Reader = new BinaryReader(Stream);
		BinaryWriter Writer = new BinaryWriter(Stream);
		string Root = ShareFolder;
		List<string> BadCRCs = new List<string>();
		while (true)
		{
			string Command = ReadString(Reader);
			if (Command == "ROOT")
			{
				// \\host\share\rest: the rest is taken inside the share folder.
				string[] Parts = ReadString(Reader).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
				Root = Path.Combine(ShareFolder, string.Join("/", Parts, 2, Parts.Length - 2));
				Console.WriteLine("ROOT {0}", Root);
			}
			else if (Command == "FILE")
			{
				string Name = ReadString(Reader);
				int Size = Reader.ReadInt32();
				byte[] Bytes = Reader.ReadBytes(Size);
				uint SentCRC = Reader.ReadUInt32();
				uint CRC = 0;
				foreach (byte Byte in Bytes)
				{
					CRC = (CRC << 8) ^ CRCTable[(CRC >> 24) ^ Byte];
				}

				string RelativeName = Name.StartsWith("..\\") ? Name.Substring(3) : Name;
				string DestPath = Path.Combine(Root, RelativeName.Replace('\\', '/'));
				// Connections to two shares of this host write the same folder, one at a time.
				lock (CRCTable)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(DestPath));
					File.WriteAllBytes(DestPath, Bytes);
				}
				Console.WriteLine("FILE {0} {1} bytes, CRC {2}", DestPath, Size, CRC == SentCRC ? "ok" : "MISMATCH");
				if (CRC != SentCRC)
				{
					BadCRCs.Add(Name);
				}
			}
			else if (Command == "GETBADCRCS")
			{
				Writer.Write(BadCRCs.Count);
				foreach (string Name in BadCRCs)
				{
					WriteString(Writer, Name);
				}
				Writer.Flush();
				BadCRCs.Clear();
			}
		}
	}
}
