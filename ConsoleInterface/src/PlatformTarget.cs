using System;

namespace ConsoleInterface
{
	/// <summary>
	/// One target (devkit) of a platform, as its support module lists it.
	/// </summary>
	public class PlatformTarget
	{
		private string mName;
		private bool mIsDefault;

		/// <summary>
		/// Gets the name of the target.
		/// </summary>
		public string Name
		{
			get { return mName; }
		}

		/// <summary>
		/// Gets whether the module marks this target as the default one.
		/// </summary>
		public bool IsDefault
		{
			get { return mIsDefault; }
		}

		/// <summary>
		/// Initializes a new instance of this object.
		/// </summary>
		internal PlatformTarget(string Name, bool bIsDefault)
		{
			mName = Name;
			mIsDefault = bIsDefault;
		}

		public override string ToString()
		{
			return mName;
		}
	}
}
