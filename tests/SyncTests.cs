using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
			string Copied = Path.Combine(Destination, Path.GetFileName(Workspace.Root), "FolderGame");
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(Copied, "Content/A.bin")));
			Assert.Equal("bravo", File.ReadAllText(Path.Combine(Copied, "Content/B.bin")));
			Assert.True(File.Exists(Path.Combine(Copied, "PCTOC.txt")));
			Assert.DoesNotContain(Output, Line => Line.Contains("Mismatch"));

			// Unchanged files are copied again only with Force.
			Output.Clear();
			Assert.True(PC.TargetSync(Settings, false, true));
			Assert.DoesNotContain(Output, Line => Line.StartsWith("Copying") && Line.Contains("A.bin"));
			Settings.Force = true;
			Assert.True(PC.TargetSync(Settings, false, true));
			Assert.Contains(Output, Line => Line.StartsWith("Copying") && Line.Contains("A.bin"));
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
			Assert.Contains(string.Format("Would create directory: '{0}'", Destination), Output);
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
			string Kit = Path.Combine(Workspace.Root, "KitTwo");

			Assert.True(Xenon.TargetSync(Settings, false, true));
			Assert.False(File.Exists(Path.Combine(Kit, "reboot.log")));
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(Kit, Path.GetFileName(Workspace.Root), "KitGame/Content/A.bin")));
			Assert.Contains(Output, Line => Line.StartsWith("Copying ../KitGame/Content/B.bin to KitTwo:"));

			Assert.True(Xenon.TargetSync(Settings, true, true));
			Assert.Single(File.ReadAllLines(Path.Combine(Kit, "reboot.log")));

			Settings.TargetsToSync.Add("NoSuchKit");
			Assert.False(Xenon.TargetSync(Settings, false, true));
			Assert.Contains(Output, Line => Line.Contains("NoSuchKit"));
		}
	
		[Fact]
		public void HostSyncSendsEveryFileToTheRemoteHost()
		{
			string Share = Path.Combine(Workspace.Root, "Share");
			string UncShare = @"\\localhost\" + Path.GetFileName(Workspace.Root);
			Directory.CreateDirectory(Share);
			System.Diagnostics.ProcessStartInfo Start = new System.Diagnostics.ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", Path.Combine(Workspace.StubBin, "SyncHost.exe"), Share));
			Start.UseShellExecute = false;
			Start.RedirectStandardOutput = true;
			using (System.Diagnostics.Process Host = System.Diagnostics.Process.Start(Start))
			{
				try
				{
					Assert.StartsWith("Listening", Host.StandardOutput.ReadLine());
					List<string> Output = new List<string>();
					TOCSettings Settings = SyncSettings("HostGame", Output);
					string Big = Workspace.AddFile("HostGame", "Content/Big.bin", string.Join(",", Enumerable.Range(0, 60000)));
					Settings.SyncToHost = true;
					Settings.DestinationPaths.Add(UncShare);

					Assert.True(Workspace.Load(PlatformType.PC).TargetSync(Settings, false, true));
					Assert.Contains(string.Format("Connected to remote host '{0}\\'", UncShare), Output);
					Assert.DoesNotContain("[CRC MISMATCHED FILES]", Output);
					string Received = Path.Combine(Share, Path.GetFileName(Workspace.Root), "HostGame/Content");
					Assert.Equal("bravo", File.ReadAllText(Path.Combine(Received, "B.bin")));
					Assert.Equal(File.ReadAllBytes(Big), File.ReadAllBytes(Path.Combine(Received, "Big.bin")));
				}
				finally
				{
					Host.Kill();
					// Under Mono the UNC path is a local folder, which PcInit creates.
					Directory.Delete(UncShare, true);
				}
			}
		}
	}
}
