/*
 * Exercises TargetSync in its three modes: copying to folders, to named devkits and to remote
 * hosts over TCP port 21408. It also covers the length-prefixed UTF-8 strings that SyncFileSocket
 * sends. Most tests build a small game through SyncSettings and read the module's messages from
 * the Output list it fills. The host tests either run the SyncHost stub as a process or play the
 * host themselves through Listen and Accept, which together let one test after another take the
 * same port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class SyncTests
	{
		private static TOCSettings SyncSettings(string GameName, List<string> Output)
		{
			Workspace.AddFile(GameName, "Content/A.bin", "alpha");
			Workspace.AddFile(GameName, "Content/B.bin", "bravo");
			TOCSettings Settings = Workspace.Settings(GameName, Output);
			Settings.Languages = new[] { "INT" };
			return Settings;
		}

		/// <summary>
		/// A listener on the sync port, for a test that plays the host itself.
		/// </summary>
		private static TcpListener Listen()
		{
			TcpListener Listener = new TcpListener(IPAddress.Loopback, 21408);
			// ReuseAddress lets the port be bound again while an earlier connection on it is still
			// closing.
			Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			Listener.Start();
			return Listener;
		}

		/// <summary>
		/// Accepts a connection that ends with a reset, so the port is free again at once.
		/// </summary>
		private static TcpClient Accept(TcpListener Listener)
		{
			TcpClient Client = Listener.AcceptTcpClient();
			// A zero linger timeout makes a close send a reset instead of leaving the connection
			// to wait out its close.
			Client.LingerState = new LingerOption(true, 0);
			return Client;
		}

		[Fact]
		public void FolderSyncCopiesTheTocUnderTheBaseDirectoryAndVerifiesIt()
		{
			List<string> Output = new List<string>();
			TOCSettings Settings = SyncSettings("FolderGame", Output);
			string Destination = Path.Combine(Workspace.Root, "FolderDest");
			Settings.DestinationPaths.Add(Destination);
			Settings.ComputeCRC = true;
			Settings.VerifyCopy = true;
			Platform PC = Workspace.Load(PlatformType.PC);

			Assert.True(PC.TargetSync(Settings, false, true));
			// The copy lands under the destination, in a folder named after the workspace root and
			// then the game folder.
			string Copied = Path.Combine(Destination, Path.GetFileName(Workspace.Root), "FolderGame");
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(Copied, "Content/A.bin")));
			Assert.Equal("bravo", File.ReadAllText(Path.Combine(Copied, "Content/B.bin")));
			Assert.True(File.Exists(Path.Combine(Copied, "PCTOC.txt")));
			// VerifyCopy checks each copy against its CRC; no line may report a mismatch.
			Assert.DoesNotContain(Output, Line => Line.Contains("Mismatch"));

			// Unchanged files are copied again only with Force.
			Output.Clear();
			Assert.True(PC.TargetSync(Settings, false, true));
			// The second run with the same settings finds A.bin unchanged at the destination and
			// prints no Copying line for it.
			Assert.DoesNotContain(Output, Line => Line.StartsWith("Copying") && Line.Contains("A.bin"));
			Settings.Force = true;
			Assert.True(PC.TargetSync(Settings, false, true));
			Assert.Contains(Output, Line => Line.StartsWith("Copying") && Line.Contains("A.bin"));
		}

		[Fact]
		public void FolderSyncGoesOnWhenARetriedCopySucceeds()
		{
			string Destination = Path.Combine(Workspace.Root, "RetryDest");
			string Blocker = Path.Combine(Destination, Path.GetFileName(Workspace.Root), "RetryGame/Content");
			Directory.CreateDirectory(Path.GetDirectoryName(Blocker));
			// An empty file named Content sits where the copy needs a folder, so the first copy
			// into it fails.
			File.WriteAllText(Blocker, "");
			Workspace.AddFile("RetryGame", "Content/A.bin", "alpha");
			// A file stands where the copy's folder goes, and is gone when the retry comes a minute later.
			TOCSettings Settings = new TOCSettings((Sender, Args) => { if (Args.Message.Contains("NETWORK WRITE ERROR")) { File.Delete(Blocker); } });
			Settings.GameName = "RetryGame";
			Settings.Languages = new[] { "INT" };
			Settings.DestinationPaths.Add(Destination);
			Settings.ComputeCRC = true;
			Settings.VerifyCopy = true;

			// The sync reports success even though its first copy failed.
			Assert.True(Workspace.Load(PlatformType.PC).TargetSync(Settings, false, true));
			// Once the callback has deleted the file, the same path is a folder that holds the
			// copy.
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(Blocker, "A.bin")));
		}

		[Fact]
		public void NoSyncOnlySaysWhatItWouldCopy()
		{
			List<string> Output = new List<string>();
			TOCSettings Settings = SyncSettings("DryGame", Output);
			string Destination = Path.Combine(Workspace.Root, "DryDest");
			Settings.DestinationPaths.Add(Destination);
			Settings.NoSync = true;

			Assert.True(Workspace.Load(PlatformType.PC).TargetSync(Settings, false, true));
			// Messages say what would be done, and the destination folder itself is never made.
			Assert.Contains(string.Format("Would create directory: '{0}'", Destination), Output);
			// Dry-run names keep the backslashed ..\Game form.
			Assert.Contains(Output, Line => Line.StartsWith(@"Would copy ..\DryGame\Content\B.bin to "));
			Assert.False(Directory.Exists(Destination));
		}

		[Fact]
		public void DevkitSyncCopiesToEachNamedTargetAndRebootsOnlyWhenAsked()
		{
			List<string> Output = new List<string>();
			TOCSettings Settings = SyncSettings("KitGame", Output);
			Settings.TargetsToSync.Add("KitTwo");
			Platform Xenon = Workspace.Load(PlatformType.Xbox360);
			// The test looks for KitTwo's files and its reboot.log in a folder of that name under
			// the workspace root.
			string Kit = Path.Combine(Workspace.Root, "KitTwo");

			Assert.True(Xenon.TargetSync(Settings, false, true));
			Assert.False(File.Exists(Path.Combine(Kit, "reboot.log")));
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(Kit, Path.GetFileName(Workspace.Root), "KitGame/Content/A.bin")));
			// Devkit copies print forward-slashed names, followed by the target name.
			Assert.Contains(Output, Line => Line.StartsWith("Copying ../KitGame/Content/B.bin to KitTwo:"));

			Assert.True(Xenon.TargetSync(Settings, true, true));
			// One sync with reboot set adds exactly one line to reboot.log.
			Assert.Single(File.ReadAllLines(Path.Combine(Kit, "reboot.log")));

			Settings.TargetsToSync.Add("NoSuchKit");
			// One unknown target among the named ones makes the whole sync fail, and the output
			// names it.
			Assert.False(Xenon.TargetSync(Settings, false, true));
			Assert.Contains(Output, Line => Line.Contains("NoSuchKit"));
		}
	
		[Fact]
		public void HostSyncSendsEveryFileOnceToEachRemoteHost()
		{
			string Share = Path.Combine(Workspace.Root, "Share");
			string[] UncShares = { @"\\localhost\" + Path.GetFileName(Workspace.Root), @"\\localhost\" + Path.GetFileName(Workspace.Root) + "B" };
			Directory.CreateDirectory(Share);
			System.Diagnostics.ProcessStartInfo Start = new System.Diagnostics.ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", Path.Combine(Workspace.StubBin, "SyncHost.exe"), Share));
			Start.UseShellExecute = false;
			Start.RedirectStandardOutput = true;
			using (System.Diagnostics.Process Host = System.Diagnostics.Process.Start(Start))
			{
				try
				{
					// Reading the first line waits until the stub listens, so the sync cannot
					// connect too early.
					Assert.StartsWith("Listening", Host.StandardOutput.ReadLine());
					List<string> Output = new List<string>();
					TOCSettings Settings = SyncSettings("HostGame", Output);
					// Joining 0 through 59999 with commas gives 288,890 digits and 59,999 commas,
					// 348,889 bytes in all, more than five 65,536-byte pool buffers.
					string Big = Workspace.AddFile("HostGame", "Content/Big.bin", string.Join(",", Enumerable.Range(0, 60000)));
					// Café checks that a non-ASCII name and its content arrive intact.
					Workspace.AddFile("HostGame", "Content/Café.bin", "café");
					Settings.SyncToHost = true;
					Settings.DestinationPaths.AddRange(UncShares);

					Assert.True(Workspace.Load(PlatformType.PC).TargetSync(Settings, false, true));
					// The second share gets its own connection, and the message adds a backslash
					// to the share path.
					Assert.Contains(string.Format("Connected to remote host '{0}\\'", UncShares[1]), Output);
					Assert.DoesNotContain("[CRC MISMATCHED FILES]", Output);
					string Received = Path.Combine(Share, Path.GetFileName(Workspace.Root), "HostGame/Content");
					Assert.Equal("bravo", File.ReadAllText(Path.Combine(Received, "B.bin")));
					Assert.Equal("café", File.ReadAllText(Path.Combine(Received, "Café.bin")));
					Assert.Equal(File.ReadAllBytes(Big), File.ReadAllBytes(Path.Combine(Received, "Big.bin")));
				}
				finally
				{
					// Killing the stub ends its endless accept loop; its output can still be read
					// to the end afterwards.
					Host.Kill();
					Host.WaitForExit();
					// Under Mono the UNC path is a local folder, which PcInit creates.
					Array.ForEach(UncShares, UncShare => Directory.Delete(UncShare, true));
				}
				// Both hosts write into the one share folder, each file once.
				Assert.Equal(2, Host.StandardOutput.ReadToEnd().Split('\n').Count(Line => Line.Contains("/HostGame/Content/B.bin ")));
			}
		}

		[Fact]
		public void StringsCrossTheConnectionAsTheirUtf8Bytes()
		{
			TcpListener Listener = Listen();
			try
			{
				SyncFileSocket Socket = new SyncFileSocket();
				// Connect can finish before Accept, because the listener queues the incoming
				// connection.
				Assert.True(Socket.Connect("localhost", Workspace.Settings("StringGame")));
				using (TcpClient Peer = Accept(Listener))
				{
					// The peer sends the string back as it read it.
					Assert.True(Socket.SendString("Café"));
					BinaryReader Reader = new BinaryReader(Peer.GetStream());
					byte[] Bytes = Reader.ReadBytes(Reader.ReadInt32());
					// The echo uses the same framing: a four-byte length, then the bytes.
					Peer.GetStream().Write(BitConverter.GetBytes(Bytes.Length), 0, 4);
					Peer.GetStream().Write(Bytes, 0, Bytes.Length);

					string Echo = null;
					Assert.True(Socket.ReceiveString(ref Echo));
					// Decoding the bytes as UTF-8 gives back the original four characters.
					Assert.Equal("Café", Echo);
				}
			}
			finally
			{
				// Stopping the listener frees the port for the next test.
				Listener.Stop();
			}
		}

		[Fact]
		public void HostSyncFailsWhenTheHostIsLostMidFile()
		{
			List<string> Output = new List<string>();
			TOCSettings Settings = SyncSettings("LostGame", Output);
			// 8 << 20 is 8,388,608 bytes, large enough that sending it outlasts the connection.
			Workspace.AddFile("LostGame", "Content/Huge.bin", new string('x', 8 << 20));
			string UncShare = @"\\localhost\" + Path.GetFileName(Workspace.Root) + "Lost";
			Settings.SyncToHost = true;
			Settings.DestinationPaths.Add(UncShare);
			TcpListener Listener = Listen();
			// The host reads the root folder and then drops the connection.
			Thread Host = new Thread(() =>
			{
				using (TcpClient Client = Accept(Listener))
				{
					BinaryReader Reader = new BinaryReader(Client.GetStream());
					// The host reads two length-prefixed strings, the command and the root path,
					// and then closes with a reset.
					Reader.ReadBytes(Reader.ReadInt32());
					Reader.ReadBytes(Reader.ReadInt32());
				}
			});
			Host.Start();
			try
			{
				Assert.False(Workspace.Load(PlatformType.PC).TargetSync(Settings, false, true));
				// The failure is reported through a line starting with Error: .
				Assert.Contains(Output, Line => Line.StartsWith("Error: "));
			}
			finally
			{
				Host.Join();
				Listener.Stop();
				// The UNC path is a local folder here, so it has to be removed.
				Directory.Delete(UncShare, true);
			}
		}
	}
}
