using System;
using System.Collections.Generic;
using System.IO;
using ConsoleInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConsoleInterface.Tests
{
	/// <summary>
	/// One working folder laid out like the tools' own, shared by every test, because
	/// DLLInterface reads CookerSync.xml once per process: Root\Binaries is the current folder,
	/// with CookerSync.xml and the PC and Xbox 360 modules from stubs/bin (no PS3 module); game
	/// folders sit beside it in Root.
	/// </summary>
	public static class Workspace
	{
		public static readonly string Root;
		public static readonly string StubBin;

		public const string CookerSync = @"<?xml version=""1.0""?>
<SharedSettings>
  <TagSets>
    <TagSet Name=""CoreOnly""><Tags><Tag Name=""Core"" /></Tags></TagSet>
  </TagSets>
  <KnownLanguages><Tag Name=""INT"" /><Tag Name=""FRA"" /></KnownLanguages>
  <KnownPlatforms><Tag Name=""PC"" Alt=""Windows"" /><Tag Name=""Xbox360"" Alt=""Xenon"" /><Tag Name=""PS3"" /></KnownPlatforms>
  <FileGroups>
    <FileGroup Tag=""Core"">
      <Files>
        <FileSet Path=""%GAME%\Content\*.bin"">
          <FileFilters><FileFilter Name=""*_%NOTPLATFORM%.*"" /><FileFilter Name=""*_%NOTLANGUAGE%.bin"" /></FileFilters>
        </FileSet>
      </Files>
    </FileGroup>
    <FileGroup Tag=""Movies"">
      <Files><FileSet Path=""%GAME%\Movies\*.bik"" /></Files>
    </FileGroup>
    <FileGroup Tag=""Core"" Platform=""PS3"">
      <Files><FileSet Path=""%GAME%\PS3\*.*"" /></Files>
    </FileGroup>
  </FileGroups>
</SharedSettings>
";

		static Workspace()
		{
			string Dir = Path.GetDirectoryName(typeof(Workspace).Assembly.Location);
			while (!Directory.Exists(Path.Combine(Dir, "stubs/bin")))
			{
				Dir = Path.GetDirectoryName(Dir.TrimEnd('/'));
			}
			StubBin = Path.Combine(Dir, "stubs/bin");

			Root = Path.Combine(Path.GetTempPath(), "ConsoleToolsTest" + Guid.NewGuid().ToString("N").Substring(0, 8));
			string Binaries = Path.Combine(Root, "Binaries");
			Directory.CreateDirectory(Path.Combine(Binaries, "Windows"));
			Directory.CreateDirectory(Path.Combine(Binaries, "Xenon"));
			File.Copy(Path.Combine(StubBin, "Windows/WindowsTools.dll"), Path.Combine(Binaries, "Windows/WindowsTools.dll"));
			File.Copy(Path.Combine(StubBin, "Xenon/XeTools.dll"), Path.Combine(Binaries, "Xenon/XeTools.dll"));
			File.WriteAllText(Path.Combine(Binaries, "Xenon/targets.txt"), "KitOne ../../KitOne\nKitTwo ../../KitTwo\n");
			Directory.CreateDirectory(Path.Combine(Root, "KitOne"));
			Directory.CreateDirectory(Path.Combine(Root, "KitTwo"));
			File.WriteAllText(Path.Combine(Binaries, "CookerSync.xml"), CookerSync);
			Directory.SetCurrentDirectory(Binaries);
		}

		/// <summary>
		/// Makes sure the working folder is laid out and current.
		/// </summary>
		public static void Enter()
		{
		}

		/// <summary>
		/// Gets the platform, loading it from the working folder's module when it is not loaded yet.
		/// </summary>
		public static Platform Load(PlatformType Type)
		{
			Platform Result = null;
			if (!DLLInterface.TryGetPlatform(Type, ref Result))
			{
				DLLInterface.LoadPlatforms(Type);
				Assert.True(DLLInterface.TryGetPlatform(Type, ref Result));
			}
			return Result;
		}

		/// <summary>
		/// Settings for a game folder Root\GameName, with each output line added to Output when given.
		/// </summary>
		public static TOCSettings Settings(string GameName, List<string> Output = null)
		{
			TOCSettings Settings = new TOCSettings((Sender, Args) => { if (Output != null) { lock (Output) { Output.Add(Args.Message.TrimEnd()); } } });
			Settings.GameName = GameName;
			return Settings;
		}

		/// <summary>
		/// Writes a file of the game folder, its path relative to Root\GameName.
		/// </summary>
		public static string AddFile(string GameName, string RelativePath, string Contents)
		{
			string FilePath = Path.Combine(Root, GameName, RelativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
			File.WriteAllText(FilePath, Contents);
			return FilePath;
		}

		/// <summary>
		/// The lines of a TOC file of the game folder.
		/// </summary>
		public static string[] ReadToc(string GameName, string TocName)
		{
			return File.ReadAllLines(Path.Combine(Root, GameName, TocName));
		}
	}
}
