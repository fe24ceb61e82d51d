/*
 * Runs one of four commands named by the first argument: list a platform's targets, build and
 * print a TOC, sync a game's files, or resolve addresses to symbols. All but symbols first load
 * the named platform's support module and then call on the Platform it yields. Exit codes are 0 on
 * success, 1 when a module, symbol load or sync fails, and 2 when there are too few arguments.
 */
using System;
using ConsoleInterface;
using StandaloneSymbolParser;

namespace Example
{
	/// <summary>
	/// A short example of the two libraries, run from a working folder laid out like the tools'
	/// own (see the README).
	/// </summary>
	public static class Program
	{
		private const string Usage =
			"Example.exe targets <PC|Xbox360|PS3>\n" +
			"Example.exe toc <PC|Xbox360|PS3> <Game> <Language>\n" +
			"Example.exe sync <PC|Xbox360|PS3> <Game> [-reboot] [-host] [-dest <Folder>]... [-target <Devkit>]...\n" +
			"Example.exe symbols <ps3|xenon> <Executable> <HexAddress>...";

		public static int Main(string[] Args)
		{
			// symbols is tested before the usage check because it needs a different count; with
			// fewer than three arguments it falls through and prints the usage.
			if (Args.Length >= 3 && Args[0] == "symbols")
			{
				return ResolveSymbols(Args);
			}

			// targets needs only the platform, while toc and sync also need the game at Args[2];
			// any other first word with three or more arguments ends up in sync.
			if (Args.Length < 2 || (Args[0] != "targets" && Args.Length < 3))
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}

			PlatformType Type = (PlatformType)Enum.Parse(typeof(PlatformType), Args[1], true);
			Platform ThePlatform = null;
			// LoadPlatforms returns the flags of the modules it loaded, so a zero AND with Type
			// means this one did not load.
			if ((DLLInterface.LoadPlatforms(Type) & Type) == 0 || !DLLInterface.TryGetPlatform(Type, ref ThePlatform))
			{
				Console.Error.WriteLine("Could not load the {0} support module.", Type);
				return 1;
			}

			if (Args[0] == "targets")
			{
				foreach (PlatformTarget Target in ThePlatform.Targets)
				{
					Console.WriteLine("{0}{1}", Target.Name, Target.IsDefault ? " (default)" : "");
				}
				return 0;
			}

			TOCSettings Settings = new TOCSettings((Sender, Output) => Console.Write(Output.Message));
			Settings.GameName = Args[2];
			Settings.ComputeCRC = true;
			if (Args[0] == "toc")
			{
				// The tag set is null, and the language defaults to INT when Args[3] is absent.
				foreach (TOCInfo Info in ThePlatform.GenerateTOC(null, Settings, Args.Length > 3 ? Args[3] : "INT"))
				{
					Console.WriteLine("{0} {1} {2}", Info.Size, Info.FileName, Info.CRC);
				}
				return 0;
			}

			bool bReboot = false;
			Settings.Languages = new string[] { "INT" };
			// Unknown options are skipped; -dest and -target take the next argument only when one
			// is left, and otherwise are ignored as well.
			for (int Index = 3; Index < Args.Length; Index++)
			{
				if (Args[Index] == "-reboot")
				{
					bReboot = true;
				}
				else if (Args[Index] == "-host")
				{
					Settings.SyncToHost = true;
				}
				else if (Args[Index] == "-dest" && Index + 1 < Args.Length)
				{
					Settings.DestinationPaths.Add(Args[++Index]);
				}
				else if (Args[Index] == "-target" && Index + 1 < Args.Length)
				{
					Settings.TargetsToSync.Add(Args[++Index]);
				}
			}
			bool bSynced = ThePlatform.TargetSync(Settings, bReboot, true);
			Console.WriteLine(bSynced ? "Sync succeeded." : "Sync failed.");
			return bSynced ? 0 : 1;
		}

		/// <summary>
		/// Resolves each address in the executable with the PS3 or the Xbox 360 parser.
		/// </summary>
		private static int ResolveSymbols(string[] Args)
		{
			// Any word other than ps3, compared ignoring case, picks the Xenon parser; the using
			// block disposes the parser on both returns.
			using (SymbolParser Parser = Args[1].Equals("ps3", StringComparison.OrdinalIgnoreCase) ? (SymbolParser)new PS3SymbolParser() : new XenonSymbolParser())
			{
				if (!Parser.LoadSymbols(Args[2]))
				{
					Console.Error.WriteLine("Could not load the symbols of {0}.", Args[2]);
					return 1;
				}

				for (int Index = 3; Index < Args.Length; Index++)
				{
					string FileName = null;
					string Function = null;
					int LineNumber = 0;
					// Each argument is read as base 16, so 401000 becomes 0x00401000; text that is
					// not hex throws and ends the run.
					uint Address = Convert.ToUInt32(Args[Index], 16);
					if (Parser.ResolveAddressToSymboInfo(Address, ref FileName, ref Function, ref LineNumber))
					{
						Console.WriteLine("0x{0:x8} {1} {2}:{3}", Address, Function, FileName, LineNumber);
					}
					else
					{
						// An address that does not resolve is printed with ?? and leaves the exit
						// code at 0.
						Console.WriteLine("0x{0:x8} ??", Address);
					}
				}
			}
			return 0;
		}
	}
}
