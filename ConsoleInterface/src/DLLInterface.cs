/*
 * Loads native support modules for each requested platform and keeps the resulting Platform
 * objects in a static dictionary keyed by PlatformType. LoadPlatforms must run before Platforms,
 * HasPlatform or TryGetPlatform can return anything. On its first call it reads the shared
 * settings from CookerSync.xml and passes them to every Platform it builds. While loading, a
 * progress dialog runs on its own STA thread, and LoadPlatforms waits for that thread to end
 * before it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;

namespace ConsoleInterface
{
	public partial class DLLInterface
	{
		/// <summary>
		/// An entry is added only when its support module loaded, and nothing here removes one, so
		/// a later LoadPlatforms call skips platforms already present.
		/// </summary>
		private static Dictionary<PlatformType, ConsoleInterface.Platform> mPlatforms = new Dictionary<PlatformType, ConsoleInterface.Platform>();
		/// <summary>
		/// Null until the first LoadPlatforms call; after that it is reused, including the empty
		/// fallback set when reading failed.
		/// </summary>
		private static SharedSettings mSharedSettings;

		// PRIVATE

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr LoadLibraryW(string FileName);

		/// <summary>
		/// GetProcAddress takes an ANSI export name, hence CharSet.Ansi.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
		private static extern IntPtr GetProcAddress(IntPtr Module, string ProcName);

		/// <summary>
		/// Matches the native export: cdecl, no arguments, returning a pointer to the support
		/// interface.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private unsafe delegate FConsoleSupport* GetConsoleSupportDelegate();

		/// <summary>
		/// Loads a platform's support module and returns its interface object, or null when the
		/// module is missing or does not export GetConsoleSupport.
		/// </summary>
		private static unsafe FConsoleSupport* LoadPlatformDLL(string DllPath)
		{
			IntPtr Module = LoadLibraryW(DllPath);
			if (Module == IntPtr.Zero)
			{
				return null;
			}

			IntPtr GetConsoleSupport = GetProcAddress(Module, "GetConsoleSupport");
			if (GetConsoleSupport == IntPtr.Zero)
			{
				return null;
			}

			// Wraps the raw export address in a delegate so managed code can call it.
			GetConsoleSupportDelegate GetSupport = (GetConsoleSupportDelegate)Marshal.GetDelegateForFunctionPointer(GetConsoleSupport, typeof(GetConsoleSupportDelegate));
			return GetSupport();
		}

		private static void EnumeratingPlatformsUIThread(Object State)
		{
			// The thread argument is the event that tells the form to close; any other argument
			// shows no form and ends the thread at once.
			ManualResetEvent Alive = State as ManualResetEvent;
			if (Alive != null)
			{
				Application.Run(new EnumeratingPlatformsForm(Alive));
			}
		}

		// PUBLIC

		#region Properties
		public static System.Collections.Generic.ICollection<Platform> Platforms
		{
			get { return mPlatforms.Values; }
		}

		public static int NumberOfPlatforms
		{
			get { return mPlatforms.Count; }
		}
		#endregion


		public static bool HasPlatform(PlatformType PlatformToCheck)
		{
			return (mPlatforms.ContainsKey(PlatformToCheck));
		}


		/// <summary>
		/// Returns the requested flags with the bit cleared for each platform whose module failed
		/// to load; an already loaded platform keeps its bit and is not reloaded. Example: asking
		/// for PC | PS3 (3) when PS3Tools.dll cannot be loaded adds only PC and returns 1.
		/// </summary>
		public static PlatformType LoadPlatforms(PlatformType PlatformsToLoad)
		{
			ManualResetEvent EnumeratingEvent = new ManualResetEvent(false);
			Thread UIThread = new Thread(EnumeratingPlatformsUIThread);
			// A background thread cannot keep the process alive if the dialog never closes.
			UIThread.IsBackground = true;
			// Windows Forms requires a single-threaded apartment.
			UIThread.SetApartmentState(ApartmentState.STA);
			UIThread.Start(EnumeratingEvent);

			XmlReader TheFile = null;
			XmlSerializer TheSerializer = null;
			if (mSharedSettings == null)
			{
				try
				{
					// Relative path, so it resolves against the current working directory.
					TheFile = XmlReader.Create("CookerSync.xml");
#pragma warning disable 612,618
					TheSerializer = new XmlSerializer(typeof(SharedSettings));
					mSharedSettings = (SharedSettings)TheSerializer.Deserialize(TheFile);
#pragma warning restore 612,618
					TheFile.Close();
				}
				catch (Exception Ex)
				{
					string Out = Ex.ToString();
					Console.WriteLine(Out);
					Debug.WriteLine(Out);
					if (TheFile != null)
					{
						TheFile.Close();
					}
					// Any read or parse failure is logged to the console and debug output, then
					// replaced by empty defaults so loading continues.
					mSharedSettings = new SharedSettings();
				}
			}

			if ((PlatformsToLoad & PlatformType.PC) == PlatformType.PC)
			{
				if (!mPlatforms.ContainsKey(PlatformType.PC))
				{
					unsafe
					{
						FConsoleSupport* WindowsSupport = LoadPlatformDLL("Windows\\WindowsTools.dll");
						if (null != WindowsSupport)
						{
							mPlatforms.Add(PlatformType.PC, new ConsoleInterface.Platform(PlatformType.PC, WindowsSupport, mSharedSettings));
						}
						else
						{
							// Clearing the bit tells the caller this platform is unavailable.
							PlatformsToLoad &= ~PlatformType.PC;
						}
					}
				}
			}

			if ((PlatformsToLoad & PlatformType.Xbox360) == PlatformType.Xbox360)
			{
				if (!mPlatforms.ContainsKey(PlatformType.Xbox360))
				{
					unsafe
					{
						FConsoleSupport* XeSupport = LoadPlatformDLL("Xenon\\XeTools.dll");

						if (null != XeSupport)
						{
							mPlatforms.Add(PlatformType.Xbox360, new ConsoleInterface.Platform(PlatformType.Xbox360, XeSupport, mSharedSettings));
						}
						else
						{
							PlatformsToLoad &= ~PlatformType.Xbox360;
						}
					}
				}
			}

			if ((PlatformsToLoad & PlatformType.PS3) == PlatformType.PS3)
			{
				if (!mPlatforms.ContainsKey(PlatformType.PS3))
				{
					unsafe
					{
						FConsoleSupport* PS3Support = LoadPlatformDLL("PS3\\PS3Tools.dll");

						if (null != PS3Support)
						{
							mPlatforms.Add(PlatformType.PS3, new ConsoleInterface.Platform(PlatformType.PS3, PS3Support, mSharedSettings));
						}
						else
						{
							PlatformsToLoad &= ~PlatformType.PS3;
						}
					}
				}
			}

			// The dialog is gone before this returns, so no two dialogs are ever open at once.
			EnumeratingEvent.Set();
			UIThread.Join();
			return PlatformsToLoad;
		}

		/// <summary>
		/// On a miss TryGetValue stores null in OutPlatform and this returns false.
		/// </summary>
		public static bool TryGetPlatform(PlatformType PlatformToGet, ref Platform OutPlatform)
		{
			return mPlatforms.TryGetValue(PlatformToGet, out OutPlatform);
		}
	};
};
