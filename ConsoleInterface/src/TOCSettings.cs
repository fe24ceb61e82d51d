/*
 * Holds the options for a sync and TOC run, and routes colored text to a caller-supplied handler.
 * The constructor sets TargetBaseDirectory from the name of the working directory's parent folder.
 * The Write and WriteLine overloads wrap each message in OutputEventArgs and do nothing when no
 * handler was given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ConsoleInterface
{
	public class TOCSettings
	{
		private OutputHandlerDelegate mOutputHandler;

		public string[] Languages = null;
		public string GameName = "ExampleGame";
		public string TargetBaseDirectory = "UnrealEngine3";
		public System.Collections.Generic.Dictionary<string, string> GenericVars = new Dictionary<string, string>();
		public List<string> DestinationPaths = new List<string>();
		public GameSettings GameOptions = new GameSettings();
		public List<string> TargetsToSync = new List<string>();
		public bool IsForShip = false;
		public bool HasDVDLayout = false;
		public bool MergeExistingCRC = false;
		public bool ComputeCRC = false;
		public bool NoSync = false;
		public bool VerifyCopy = false;
		public bool Force = false;
		public bool SyncToHost = false;
		public bool GenerateTOC = true;
		public int SleepDelay = 0;

		public TOCSettings(OutputHandlerDelegate OutputHandler)
		{
            try
            {
                // Example: working directory D:\Work\Root\Binaries gives parent D:\Work\Root, so
                // TargetBaseDirectory becomes Root.
                string CurrentDir = System.IO.Path.GetFullPath(@"..").Replace('/', '\\');
                // At a drive root the trimmed path, such as D:, holds no backslash, so the default
                // name stays.
                CurrentDir = CurrentDir.TrimEnd('\\');
                int LastSlashIdx = CurrentDir.LastIndexOf('\\');
                if (LastSlashIdx != -1)
                {
                    TargetBaseDirectory = CurrentDir.Substring(LastSlashIdx + 1);
                }
            }
            catch (Exception Exc)
            {
                // Any path failure leaves the default TargetBaseDirectory in place.
                System.Diagnostics.Debug.WriteLine(Exc.ToString());
            }
			mOutputHandler = OutputHandler;
		}

		/// <summary>
		/// Formats the message only when a handler is set, and adds no line break.
		/// </summary>
		public void Write(Color TxtColor, string Message, params object[] Parms)
		{
			// Send the output
			if (mOutputHandler != null)
			{
				// Format the message string
				string FormattedString;
				// Message is a format string, so literal braces in it must be doubled.
				FormattedString = String.Format(Message, Parms);

				mOutputHandler( this, new OutputEventArgs(TxtColor, FormattedString) );
			}
		}

		public void WriteLine(uint TxtColor, string Message)
		{
			// Append a line break to the message
			string FormattedString = Message + Environment.NewLine;
			
			// Send the output
			if (mOutputHandler != null)
			{
				// The uint is read as packed ARGB; for example, 0xFFFF0000 becomes opaque red.
				Color Clr = Color.FromArgb((int)TxtColor);
				mOutputHandler(this, new OutputEventArgs(Clr,FormattedString));
			}
		}

		public void WriteLine(Color TxtColor, string Message)
		{
			// Append a line break to the message
			string FormattedString = Message + Environment.NewLine;
			
			// Send the output
			if (mOutputHandler != null)
			{
				mOutputHandler( this, new OutputEventArgs(TxtColor, FormattedString) );
			}
		}

		/// <summary>
		/// Formats the message, then appends the newline; a call with no Parms binds to the Color,
		/// string overload instead.
		/// </summary>
		public void WriteLine(Color TxtColor, string Message, params object[] Parms)
		{
			// Send the output
			if (mOutputHandler != null)
			{
				// Format the message string
				string FormattedString;
				FormattedString = String.Format(Message, Parms) + Environment.NewLine;

				mOutputHandler( this, new OutputEventArgs(TxtColor, FormattedString) );
			}
		}
	}
}
