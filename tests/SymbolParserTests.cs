/*
 * Checks both symbol parsers against a real executable built when the class loads. Each parser
 * must reject a missing file, map the address of Twice to its function, source path and line, and
 * reject an address outside the code. It must also load again after an unload.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StandaloneSymbolParser;
using Xunit;

namespace ConsoleInterface.Tests
{
	public class SymbolParserTests
	{
		private static readonly string Executable;
		private static readonly uint TwiceAddress;

		/// <summary>
		/// Builds a small executable with gcc -g and finds its function Twice with nm.
		/// </summary>
		static SymbolParserTests()
		{
			// A fresh folder name for each run keeps runs from sharing files.
			string Folder = Path.Combine(Path.GetTempPath(), "SymbolParserTest" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(Folder);
			File.WriteAllText(Path.Combine(Folder, "crash.c"), "int Twice(int Value)\n{\n\treturn Value * 2;\n}\n\nint main(void)\n{\n\treturn Twice(21);\n}\n");
			Executable = Path.Combine(Folder, "crash");
			// -no-pie links at a fixed address, so the address nm prints is the same one the
			// parsers are asked about; -g adds the line table.
			Run("gcc", string.Format("-g -O0 -no-pie -o \"{0}\" \"{0}.c\"", Executable));
			// Single fails the class setup unless exactly one text symbol named Twice is listed.
			string Symbol = Run("nm", string.Format("\"{0}\"", Executable)).Split('\n').Single(Line => Line.EndsWith(" T Twice"));
			TwiceAddress = Convert.ToUInt32(Symbol.Split(' ')[0], 16);
		}

		private static string Run(string FileName, string Arguments)
		{
			ProcessStartInfo StartInfo = new ProcessStartInfo(FileName, Arguments);
			StartInfo.UseShellExecute = false;
			StartInfo.RedirectStandardOutput = true;
			using (Process Tool = Process.Start(StartInfo))
			{
				// The output is read to its end before waiting, so a full pipe cannot stall the
				// tool.
				string Output = Tool.StandardOutput.ReadToEnd();
				Tool.WaitForExit();
				Assert.Equal(0, Tool.ExitCode);
				return Output;
			}
		}

		private static void AssertResolves(SymbolParser Parser)
		{
			Assert.False(Parser.LoadSymbols(Executable + ".missing"));
			Assert.True(Parser.LoadSymbols(Executable));
			string FileName = null;
			string Function = null;
			int LineNumber = 0;
			Assert.True(Parser.ResolveAddressToSymboInfo(TwiceAddress, ref FileName, ref Function, ref LineNumber));
			Assert.Equal("Twice", Function);
			Assert.Equal(Executable + ".c", FileName);
			Assert.Equal(2, LineNumber);
			Assert.False(Parser.ResolveAddressToSymboInfo(0x10, ref FileName, ref Function, ref LineNumber));

			Parser.UnloadSymbols();
			Assert.True(Parser.LoadSymbols(Executable));
			Assert.True(Parser.ResolveAddressToSymboInfo(TwiceAddress, ref FileName, ref Function, ref LineNumber));
			Assert.Equal("Twice", Function);
			Parser.Dispose();
		}

		[Fact]
		public void PS3ParserResolvesThroughTheAddr2LineHelper()
		{
			AssertResolves(new PS3SymbolParser());
		}

		[Fact]
		public void XenonParserResolvesThroughTheDebugHelpLibrary()
		{
			AssertResolves(new XenonSymbolParser());
		}
	}
}
