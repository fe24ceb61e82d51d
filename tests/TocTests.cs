/*
 * Checks GenerateTOC: which files each TOC lists for a given platform, tag set and language, and
 * the wildcard filters that leave files out. It also checks the size, uncompressed size and CRC of
 * each entry, the reuse of old CRCs when merging, and start sectors read from a disc layout. Files
 * are added to a workspace game folder, and results are read back from the returned list or from
 * the TOC file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class TocTests
	{
		/// <summary>
		/// Builds a group with one file set, whose filters each carry one name pattern.
		/// </summary>
		private static FileGroup Group(string Platform, string Tag, string FilePath, params string[] Filters)
		{
			FileGroup Result = new FileGroup();
			Result.Platform = Platform;
			Result.Tag = Tag;
			Result.Files = new[] { new FileSet { Path = FilePath, FileFilters = Filters.Select(Name => new FileFilter { Name = Name }).ToArray() } };
			return Result;
		}

		private static string[] Names(List<TOCInfo> TOC)
		{
			// Ordinal sorting frees the expected lists from the order GenerateTOC returns; upper
			// case sorts before lower, which puts exact.BIN.bak last among the Data names.
			return TOC.Select(Info => Info.FileName).OrderBy(Name => Name, StringComparer.Ordinal).ToArray();
		}

		[Fact]
		public void GenerateTocWritesTheTaggedGroupsFilesWithSizesAndCrcs()
		{
			Workspace.AddFile("TocGame", "Content/Hero.bin", "hero!");
			Workspace.AddFile("TocGame", "Content/Hero.bin.uncompressed_size", "1234\n");
			Workspace.AddFile("TocGame", "Content/Hero_PS3.bin", "ps3");
			Workspace.AddFile("TocGame", "Content/Voice_INT.bin", "hello");
			Workspace.AddFile("TocGame", "Content/Voice_FRA.bin", "bonjour");
			Workspace.AddFile("TocGame", "Movies/Intro.bik", "movie");
			Workspace.AddFile("TocGame", "PS3/Only.dat", "ps3 only");
			TOCSettings Settings = Workspace.Settings("TocGame");
			Settings.ComputeCRC = true;

			// With the CoreOnly tag set, Hero_PS3.bin, Voice_FRA.bin, the movie, the PS3 folder
			// and the .uncompressed_size file itself all stay out of the PC TOC.
			Workspace.Load(PlatformType.PC).GenerateTOC("CoreOnly", Settings, "INT");

			// Each line holds the size, the uncompressed size, a third field that is zero here,
			// the name and the CRC. Hero.bin's 1234 comes from its .uncompressed_size file, and
			// the TOC lists itself with zeros.
			Assert.Equal(new[]
			{
				@"0 0 0 ..\TocGame\PCTOC.txt 0",
				@"5 0 0 ..\TocGame\Content\Voice_INT.bin 5d41402abc4b2a76b9719d911017c592",
				@"5 1234 0 ..\TocGame\Content\Hero.bin fa4b43722cac623331cfb6b31c7335ce",
			}, Workspace.ReadToc("TocGame", "PCTOC.txt").OrderBy(Line => Line, StringComparer.Ordinal));
		}

		[Fact]
		public void GroupsApplyByPlatformAndTagSetAndEachLanguageHasItsOwnToc()
		{
			Workspace.AddFile("GroupGame", "Content/Base.bin", "base");
			Workspace.AddFile("GroupGame", "Content/Base_PC.bin", "pc");
			Workspace.AddFile("GroupGame", "Content/Voice_INT.bin", "hello");
			Workspace.AddFile("GroupGame", "Content/Voice_FRA.bin", "bonjour");
			Workspace.AddFile("GroupGame", "Movies/Intro.bik", "movie");
			Workspace.AddFile("GroupGame", "PS3/Only.dat", "ps3 only");
			Workspace.AddFile("GroupGame", "Xenon/Dash.xex", "xex");
			Workspace.AddFile("GroupGame", "Tools/Tool.exe", "tool");
			TOCSettings Settings = Workspace.Settings("GroupGame");
			Settings.GameOptions.FileGroups = new[]
			{
				Group("Xenon", "Core", @"%GAME%\Xenon\*.xex"),
				Group("pc", "Tools", @"%GAME%\Tools\*.exe"),
			};
			// For Xbox360 the Xenon group adds Dash.xex, while the pc Tools group and Base_PC.bin
			// stay out; fra selects Voice_FRA.bin and names the file Xbox360TOC_FRA.txt.
			Platform Xenon = Workspace.Load(PlatformType.Xbox360);

			// No tag set: every group of this platform applies, Xenon naming Xbox360.
			Assert.Equal(new[]
			{
				@"..\GroupGame\Content\Base.bin",
				@"..\GroupGame\Content\Voice_FRA.bin",
				@"..\GroupGame\Movies\Intro.bik",
				@"..\GroupGame\Xbox360TOC_FRA.txt",
				@"..\GroupGame\Xenon\Dash.xex",
			}, Names(Xenon.GenerateTOC(null, Settings, "fra")));
			// The TOC is written to disk as well as returned.
			Assert.True(File.Exists(Path.Combine(Workspace.Root, "GroupGame", "Xbox360TOC_FRA.txt")));

			// A tag set leaves out the groups whose tag it lacks; the platform name ignores case.
			Assert.Equal(new[]
			{
				@"..\GroupGame\Content\Base.bin",
				@"..\GroupGame\Content\Base_PC.bin",
				@"..\GroupGame\Content\Voice_INT.bin",
				@"..\GroupGame\PCTOC.txt",
			}, Names(Workspace.Load(PlatformType.PC).GenerateTOC("CoreOnly", Settings, "INT")));

			// EN is refused with an ArgumentException, unlike fra and INT.
			Assert.Throws<ArgumentException>(() => Xenon.GenerateTOC(null, Settings, "EN"));
		}

		[Fact]
		public void FiltersMatchWildcardPiecesInOrderIgnoringCase()
		{
			string[] Files = { "Map_SF.xxx", "map_sf.", "Keep_SF", "Exact.bin", "exact.BIN.bak", "AxBxC.bin", "CxBxA.bin", "XAxBxC.bin", "Note.tmp.bin", "Plain.bin" };
			foreach (string Name in Files)
			{
				Workspace.AddFile("FilterGame", "Data/" + Name, Name);
			}
			TOCSettings Settings = Workspace.Settings("FilterGame");
			// Each filter leaves out the files it matches: *_SF.* drops Map_SF.xxx and map_sf.,
			// EXACT.bin drops Exact.bin, and a*b*c.bin drops AxBxC.bin. The kept files show that a
			// pattern must cover the whole name: Keep_SF has no dot after _SF, exact.BIN.bak and
			// Note.tmp.bin run past the pattern's end, and CxBxA.bin and XAxBxC.bin break its
			// order or its start.
			Settings.GameOptions.FileGroups = new[] { Group(null, "Core", @"%GAME%\Data\*", "*_SF.*", "EXACT.bin", "a*b*c.bin", "*.tmp") };

			Assert.Equal(new[]
			{
				@"..\FilterGame\Data\CxBxA.bin",
				@"..\FilterGame\Data\Keep_SF",
				@"..\FilterGame\Data\Note.tmp.bin",
				@"..\FilterGame\Data\Plain.bin",
				@"..\FilterGame\Data\XAxBxC.bin",
				@"..\FilterGame\Data\exact.BIN.bak",
				@"..\FilterGame\PCTOC.txt",
			}, Names(Workspace.Load(PlatformType.PC).GenerateTOC("CoreOnly", Settings, "INT")));
		}

		[Fact]
		public void MergeKeepsTheOldCrcOfUnchangedFilesOnly()
		{
			string Same = Workspace.AddFile("MergeGame", "Content/Same.bin", "same");
			string Grown = Workspace.AddFile("MergeGame", "Content/Grown.bin", "grown");
			DateTime Written = DateTime.UtcNow.AddMinutes(-10);
			// Both files are set ten minutes back, older than the TOC written next.
			File.SetLastWriteTimeUtc(Same, Written);
			File.SetLastWriteTimeUtc(Grown, Written);
			string TocPath = Path.Combine(Workspace.Root, "MergeGame", "PCTOC.txt");
			// The old TOC gives both files a size of 4. Same.bin still has 4 bytes and Grown.bin
			// now has 5, so only Same.bin keeps its old CRC.
			File.WriteAllLines(TocPath, new[] { @"4 0 0 ..\MergeGame\Content\Same.bin oldsame", @"4 0 0 ..\MergeGame\Content\Grown.bin oldgrown" });
			TOCSettings Settings = Workspace.Settings("MergeGame");
			Settings.MergeExistingCRC = true;
			Settings.ComputeCRC = true;

			List<TOCInfo> TOC = Workspace.Load(PlatformType.PC).GenerateTOC(null, Settings, "INT");

			Assert.Equal("oldsame", TOC.Single(Info => Info.FileName.EndsWith("Same.bin")).CRC);
			Assert.Equal("e72c4c72f739d5fffa9b7b09b3cdfb61", TOC.Single(Info => Info.FileName.EndsWith("Grown.bin")).CRC);
		}

		[Fact]
		public void StartSectorsComeFromTheDiscLayout()
		{
			Workspace.AddFile("DiscGame", "Content/First.bin", "1");
			Workspace.AddFile("DiscGame", "Content/Second.bin", "2");
			// The layout names files from the drive root, one in upper case and one inside a Dir
			// element, so names are matched ignoring case and below the top level.
			Workspace.AddFile("DiscGame", "Layout/Disc.xgd", @"<Layout><File Name=""\DISCGAME\Content\First.bin"" LBA=""48"" /><Dir><File Name=""\DiscGame\Content\Second.bin"" LBA=""96"" /></Dir></Layout>");
			TOCSettings Settings = Workspace.Settings("DiscGame");
			Settings.HasDVDLayout = true;
			Settings.GameOptions.XGDFileRelativePath = @"DiscGame\Layout\Disc.xgd";

			List<TOCInfo> TOC = Workspace.Load(PlatformType.PC).GenerateTOC(null, Settings, "INT");

			// First.bin starts at 48 and Second.bin at 96; the TOC file, which the layout does not
			// list, gets 0.
			Assert.Equal(new[] { 0, 48, 96 }, TOC.Select(Info => Info.StartSector).OrderBy(Sector => Sector));
		}
	}
}
