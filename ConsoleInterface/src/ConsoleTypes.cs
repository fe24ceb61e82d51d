/*
 * Declares the callback delegates and integer-backed enums that the console tools interface
 * shares. The two Set… delegates hand a managed callback to native code as a function pointer. The
 * crash, profiler and TTY event callbacks receive raw pointers, and the event callbacks also
 * receive a length.
 */
using System;
using System.Runtime.InteropServices;

namespace ConsoleInterface
{
	public delegate void CrashCallbackDelegate(IntPtr CallStackPtr, IntPtr MiniDumpLocationPtr);

	public delegate void ProfilerEventCallbackDelegate(IntPtr Data, int Length);

	public delegate void SetProfilerEventCallbackDelegate([MarshalAs(UnmanagedType.FunctionPtr)] ProfilerEventCallbackDelegate Callback);

	public delegate void TTYEventCallbackDelegate(IntPtr Data, int Length);

	public delegate void SetTTYEventCallbackDelegate([MarshalAs(UnmanagedType.FunctionPtr)] TTYEventCallbackDelegate Callback);

	public delegate void TTYOutputDelegate(IntPtr Txt);

	public delegate void WriteLineNativeDelegate(uint TxtColor, [MarshalAs(UnmanagedType.LPWStr)] string Message);

	[Flags]
	public enum CrashReportFilter : int
	{
		None = 0,
		Debug = 1,
		Release = 2,
		ReleaseForShip = 4,
		/// <summary>
		/// All is Debug | Release | ReleaseForShip (1 | 2 | 4 = 7), so a mask test against any
		/// single configuration succeeds.
		/// </summary>
		All = 7,
	}

	public enum DumpType : int
	{
		Normal = 0,
		WithFullMemory = 1,
	}

	public enum EProfileType : int
	{
		PT_Invalid = 0,
		PT_Script = 1,
		PT_GameTick = 2,
		PT_RenderTick = 3,
	}

	[Flags]
	public enum PlatformType : int
	{
		None = 0,
		PC = 1,
		PS3 = 2,
		Xbox360 = 4,
		/// <summary>
		/// All is PC | PS3 | Xbox360 (1 | 2 | 4 = 7), and LoadPlatforms tests each of those bits
		/// separately.
		/// </summary>
		All = 7,
	}

	public enum TargetState : int
	{
		NotRunning = 0,
		Rebooting = 1,
		Running = 2,
		Crashed = 3,
		Asserted = 4,
		RIP = 5,
	}

	public enum TargetType : int
	{
		Unknown = 0,
		TestKit = 1,
		DevKit = 2,
		ReviewerKit = 3,
	}
}
