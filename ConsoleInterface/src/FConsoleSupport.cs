using System;
using System.Runtime.InteropServices;

namespace ConsoleInterface
{
	/// <summary>
	/// The native C++ interface object of a platform support module, as returned by the module's
	/// exported GetConsoleSupport. Its first field points to its table of virtual functions, whose
	/// entries are called through ThisCall delegates. The module declares them in this order:
	/// <code>
	///   0 void Destroy()
	///   1 int GetNumTargets()
	///   2 const char16_t* GetTargetName(int TargetIndex)
	///   3 bool IsDefaultTarget(int TargetIndex)
	///   4 bool RebootTarget(const char16_t* TargetName)
	///   5 bool CopyFileToTarget(const char16_t* TargetName, const char16_t* SourcePath, const char16_t* DestPath, bool bNonInteractive, WriteLineNative Callback)
	/// </code>
	/// Strings are UTF-16 and bools are one byte. The table has no virtual destructor.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct FConsoleSupport
	{
		private IntPtr* mVirtualTable;

		[UnmanagedFunctionPointer(CallingConvention.ThisCall)]
		private delegate void DestroyDelegate(FConsoleSupport* This);

		[UnmanagedFunctionPointer(CallingConvention.ThisCall)]
		private delegate int GetNumTargetsDelegate(FConsoleSupport* This);

		[UnmanagedFunctionPointer(CallingConvention.ThisCall)]
		private delegate IntPtr GetTargetNameDelegate(FConsoleSupport* This, int TargetIndex);

		[UnmanagedFunctionPointer(CallingConvention.ThisCall)]
		[return: MarshalAs(UnmanagedType.U1)]
		private delegate bool IsDefaultTargetDelegate(FConsoleSupport* This, int TargetIndex);

		[UnmanagedFunctionPointer(CallingConvention.ThisCall, CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.U1)]
		private delegate bool RebootTargetDelegate(FConsoleSupport* This, string TargetName);

		[UnmanagedFunctionPointer(CallingConvention.ThisCall, CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.U1)]
		private delegate bool CopyFileToTargetDelegate(FConsoleSupport* This, string TargetName, string SourcePath, string DestPath, [MarshalAs(UnmanagedType.U1)] bool bNonInteractive, WriteLineNativeDelegate Callback);

		/// <summary>
		/// Gets the delegate for the entry at Slot of this object's table of virtual functions.
		/// </summary>
		private T GetEntry<T>(int Slot) where T : class
		{
			return Marshal.GetDelegateForFunctionPointer(mVirtualTable[Slot], typeof(T)) as T;
		}

		/// <summary>
		/// Releases the native object; it must not be used afterwards.
		/// </summary>
		public void Destroy()
		{
			fixed (FConsoleSupport* This = &this)
			{
				GetEntry<DestroyDelegate>(0)(This);
			}
		}

		/// <summary>
		/// Gets the number of targets (devkits) the module knows.
		/// </summary>
		public int GetNumTargets()
		{
			fixed (FConsoleSupport* This = &this)
			{
				return GetEntry<GetNumTargetsDelegate>(1)(This);
			}
		}

		/// <summary>
		/// Gets the name of the target at TargetIndex.
		/// </summary>
		public string GetTargetName(int TargetIndex)
		{
			fixed (FConsoleSupport* This = &this)
			{
				return Marshal.PtrToStringUni(GetEntry<GetTargetNameDelegate>(2)(This, TargetIndex));
			}
		}

		/// <summary>
		/// Gets whether the target at TargetIndex is the default target.
		/// </summary>
		public bool IsDefaultTarget(int TargetIndex)
		{
			fixed (FConsoleSupport* This = &this)
			{
				return GetEntry<IsDefaultTargetDelegate>(3)(This, TargetIndex);
			}
		}

		/// <summary>
		/// Reboots the named target.
		/// </summary>
		public bool RebootTarget(string TargetName)
		{
			fixed (FConsoleSupport* This = &this)
			{
				return GetEntry<RebootTargetDelegate>(4)(This, TargetName);
			}
		}

		/// <summary>
		/// Copies one file to the named target. The module writes its messages through Callback
		/// and asks the user nothing when bNonInteractive is set.
		/// </summary>
		public bool CopyFileToTarget(string TargetName, string SourcePath, string DestPath, bool bNonInteractive, WriteLineNativeDelegate Callback)
		{
			fixed (FConsoleSupport* This = &this)
			{
				return GetEntry<CopyFileToTargetDelegate>(5)(This, TargetName, SourcePath, DestPath, bNonInteractive, Callback);
			}
		}
	}
}
