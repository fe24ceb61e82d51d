namespace ConsoleInterface
{
    using System;
    using System.IO;
    using System.Text;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;
    using System.Collections.Generic;
    using System.Security.Cryptography;

    /// <summary>
    /// A console platform, loaded from its native support module.
    /// </summary>
    public partial class Platform : IDisposable
    {
        /// <summary>
        /// The extension for special manifest files.
        /// </summary>
        private const string MANIFEST_EXTENSION = ".uncompressed_size";

        /// <summary>
        /// All of the <see cref="PlatformTarget"/> objects loaded into this platform.
        /// This is a snapshot of the <see cref="PlatformTarget"/> objects.
        /// </summary>
        public PlatformTarget[] Targets
        {
            // This returns a copy, so callers cannot change the target dictionary through it.
            get
            {
                Dictionary<string, PlatformTarget>.ValueCollection Col = mTargets.Values;
                PlatformTarget[] TargetArray = new PlatformTarget[Col.Count];
                Col.CopyTo(TargetArray, 0);

                return TargetArray;
            }
        }

        /// <summary>
        /// Gets the name of the platform.
        /// </summary>
        public string Name
        {
            get
            {
                return Type.ToString();
            }
        }

        /// <summary>
        /// Gets the platform type of this object.
        /// </summary>
        public PlatformType Type
        {
            get
            {
                return mType;
            }
        }

        /// <summary>
        /// Gets the default target.
        /// </summary>
        public unsafe PlatformTarget DefaultTarget
        {
            get
            {
                if (mConsoleSupport == null)
                {
                    throw new InvalidOperationException("Invalid platform!");
                }

                // Returns the first target marked as default in dictionary order, or null when
                // there is none.
                PlatformTarget DefaultTarget = null;
                foreach (PlatformTarget CurrentTarget in mTargets.Values)
                {
                    if (CurrentTarget.IsDefault)
                    {
                        DefaultTarget = CurrentTarget;
                        break;
                    }
                }

                return DefaultTarget;
            }
        }

        internal unsafe FConsoleSupport* ConsoleSupport
        {
            get
            {
                if (mConsoleSupport == null)
                {
                    throw new InvalidOperationException("Invalid platform!");
                }

                return mConsoleSupport;
            }
        }

        /// <summary>
        /// Initializes a new instance of this object.
        /// </summary>
        /// <param name="PlatType">The type of platform to initialize.</param>
        /// <param name="Support">Pointer to a <see cref="FConsoleSupport"/> object.</param>
        /// <param name="Shared">The shared settings.</param>
        internal unsafe Platform(PlatformType PlatType, FConsoleSupport* Support, SharedSettings Shared)
        {
            if (Support == null)
            {
                throw new ArgumentNullException("Support");
            }

            if (Shared == null)
            {
                throw new ArgumentNullException("Shared");
            }

            // Initialize this object.
            mSharedSettings = Shared;
            mType = PlatType;
            mConsoleSupport = Support;
            mTargets = new Dictionary<string, PlatformTarget>();

            int NumTargets = Support->GetNumTargets();
            for (int TargetIndex = 0; TargetIndex < NumTargets; TargetIndex++)
            {
                string TargetName = Support->GetTargetName(TargetIndex);
                mTargets[TargetName] = new PlatformTarget(TargetName, Support->IsDefaultTarget(TargetIndex));
            }
        }

        /// <summary>
        /// Releases the native object when the platform was never disposed.
        /// </summary>
        ~Platform()
        {
            Dispose(false);
        }

        /// <summary>
        /// Gets the path and filename from the specified string.
        /// </summary>
        /// <param name="FullName">The string to retrieve the path from.</param>
        /// <param name="Path">The retrieved path.</param>
        /// <param name="Pattern">The retrieved pattern.</param>
        private void GetPathAndPattern(string FullName, ref string Path, ref string Pattern)
        {
            // Everything up to and including the last slash of either kind is the path. With no
            // slash, only the pattern is set and Path keeps its incoming value.
            int LastSlashIndex = FullName.LastIndexOfAny(new char[] { '/', '\\' });
            if (LastSlashIndex == -1)
            {
                Pattern = FullName;
            }
            else
            {
                int PathIndex = LastSlashIndex + 1;
                Path = FullName.Substring(0, PathIndex);
                Pattern = FullName.Substring(PathIndex);
            }
        }

        /// <summary>
        /// Adds to the TOC the files of each group that applies: one whose Platform is empty or
        /// names this platform (Xenon standing for Xbox360), and, when a tag set is in use, whose
        /// Tag is one of SyncTags.
        /// </summary>
        private void ProcessFileGroups(List<TOCInfo> TOC, FileGroup[] Groups, TOCSettings BuildSettings, Tag[] SyncTags, List<string> NotPlatforms, List<string> NotLanguages, string Language)
        {
            foreach (FileGroup Group in Groups)
            {
                if (!String.IsNullOrEmpty(Group.Platform) && !Group.Platform.Equals(Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (Type != PlatformType.Xbox360 || !Group.Platform.Equals("Xenon", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                if (SyncTags != null && Array.Find(SyncTags, CurrentTag => String.Equals(CurrentTag.Name, Group.Tag, StringComparison.OrdinalIgnoreCase)) == null)
                {
                    continue;
                }

                foreach (FileSet CurSet in Group.Files)
                {
                    // A bare pattern keeps the empty path, which TocIncludeFiles takes from the
                    // parent of the current directory.
                    string SourceFolder = "";
                    string SourcePattern = "";
                    GetPathAndPattern(CurSet.Path, ref SourceFolder, ref SourcePattern);
                    TocIncludeFiles(TOC, BuildSettings, SourceFolder, SourcePattern, CurSet, Group, NotPlatforms, NotLanguages, Language);
                }
            }
        }

        /// <summary>
        /// Builds the TOC list.
        /// </summary>
        /// <param name="TOCName">The filename of the TOC.</param>
        /// <param name="BuildSettings">The settings to use when processing this TOC.</param>
        /// <param name="SyncTags">The tags to sync from this TOC.</param>
        /// <param name="Language">The TOC's language.</param>
        /// <returns>A TOC list.</returns>
        private List<TOCInfo> TocBuild(string TOCName, TOCSettings BuildSettings, Tag[] SyncTags, string Language)
        {
            if (BuildSettings == null)
            {
                throw new ArgumentNullException("BuildSettings");
            }

            BuildSettings.WriteLine(Color.Black, "Generating {0}...", TOCName);
            mDVDLayout = null;

            // Create the lists.
            List<TOCInfo> TOC = new List<TOCInfo>();
            List<string> NotPlatforms = new List<string>();
            List<string> NotLanguages = new List<string>();

            // Start the timer
            int TimeA = Environment.TickCount;

            {
                // Add disallowed platforms.
                Tag[] KnownPlatforms = mSharedSettings.KnownPlatforms;
                for (int i = 0; i < KnownPlatforms.Length; i++)
                {
                    Tag CurrentTag = KnownPlatforms[i];

                    // Don't add the current platform.
                    if (CurrentTag.Name.Equals(Name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Don't disallow Xenon for Xbox360.
                    if (Type == PlatformType.Xbox360)
                    {
                        if (CurrentTag.Name.Equals("Xenon", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                    }

                    NotPlatforms.Add(CurrentTag.Name);
                    if (CurrentTag.Alt != null)
                    {
                        if (CurrentTag.Alt.Length > 0)
                        {
                            NotPlatforms.Add(CurrentTag.Alt);
                        }
                    }
                }
            }

            // Add disallowed languages.
            Tag[] KnownLanguages = mSharedSettings.KnownLanguages;
            for (int i = 0; i < KnownLanguages.Length; i++)
            {
                Tag CurrentTag = KnownLanguages[i];
                if (String.Compare(CurrentTag.Name, Language, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    continue;
                }

                NotLanguages.Add(CurrentTag.Name);
            }

            // Process file groups.
            if (mSharedSettings != null)
            {
                if (mSharedSettings.FileGroups != null)
                {
                    ProcessFileGroups(TOC, mSharedSettings.FileGroups, BuildSettings, SyncTags, NotPlatforms, NotLanguages, Language);
                }
            }

            if (BuildSettings.GameOptions != null)
            {
                if (BuildSettings.GameOptions.FileGroups != null)
                {
                    ProcessFileGroups(TOC, BuildSettings.GameOptions.FileGroups, BuildSettings, SyncTags, NotPlatforms, NotLanguages, Language);
                }
            }

            // Add the TOC file itself.
            string RelativeGameDir = String.Format("{0}\\", BuildSettings.GameName);
            string AbsoluteGameDir = Path.Combine(Path.GetFullPath(".."), RelativeGameDir);
            try
            {
                // The TOC lists itself, and its CRC is forced to "0" in TocGenerateCRC because its
                // contents change when it is written.
                if (TOCName.Length > 0)
                {
                    string AbsoluteTOCPath = Path.Combine(AbsoluteGameDir, TOCName);
                    TocAddFile(TOC, BuildSettings, new FileInfo(AbsoluteTOCPath), true, true);
                }
            }
            catch (Exception Ex)
            {
                string ExceptionString = Ex.ToString();
                System.Diagnostics.Debug.WriteLine(ExceptionString);
                Console.WriteLine(ExceptionString);
            }

            // Stop the timer.
            float Duration = (float)(Environment.TickCount - TimeA) / 1000;
            BuildSettings.WriteLine(Color.Black, "Generating {0} took {1} seconds.", TOCName, Duration.ToString());
            return TOC;
        }

        /// <summary>
        /// Adds a file under a name relative to the parent of the current directory, such as
        /// "..\Game\X.bin". Names that match an existing entry, ignoring case, are skipped with a
        /// warning, so the first group to list a file decides its sync and TOC flags. A file that
        /// does not exist is still listed, with size 0 and the current time.
        /// </summary>
        private void TocAddFile(List<TOCInfo> TOC, TOCSettings BuildSettings, FileInfo SrcFile, bool bIsForSync, bool bIsForTOC)
        {
            // Sanitize the source filename by switching it to a relative path.
            string FullName = SrcFile.FullName;
            string BasePath = Path.GetFullPath(".\\..");
            // Removing the absolute base path leaves a path that starts with a separator, so
            // "C:\Root\Game\a.bin" with base "C:\Root" becomes "..\Game\a.bin".
            string ConsolePath = string.Concat("..", FullName.Replace(BasePath, "")).Replace('/', '\\');

            foreach (TOCInfo Info in TOC)
            {
                if (String.Compare(Info.FileName, ConsolePath, true) != 0)
                {
                    continue;
                }

                // As a safety measure, ignore any duplicates.
                BuildSettings.WriteLine(Color.Orange, "WARNING: Attempted to add duplicate file to TOC '" + ConsolePath + "'");
                return;
            }

            // Check for manifest files.
            int CompressedSize = 0;
            // A side file "<name>.uncompressed_size" holds on its first line the value stored as
            // the compressed size. Without the side file the value is 0. Text that is not a number
            // makes int.Parse throw to the caller.
            string ManifestPath = SrcFile.FullName + MANIFEST_EXTENSION;
            if (File.Exists(ManifestPath))
            {
                using (StreamReader Reader = File.OpenText(ManifestPath))
                {
                    CompressedSize = int.Parse(Reader.ReadLine());
                }
            }

            int StartSector = TocFindStartSector(SrcFile.Directory.ToString(), SrcFile.Name, BuildSettings);
            if (SrcFile.Exists)
            {
                DateTime WriteTime = SrcFile.LastWriteTimeUtc;
                // The length is cast to int, so files of 2 GB or more do not keep their true size.
                TOC.Add(new TOCInfo(ConsolePath, "0", WriteTime, (int)SrcFile.Length, CompressedSize, StartSector, bIsForSync, bIsForTOC));
            }
            else
            {
                DateTime WriteTime = DateTime.UtcNow;
                TOC.Add(new TOCInfo(ConsolePath, "0", WriteTime, 0, CompressedSize, StartSector, bIsForSync, bIsForTOC));
            }
        }

        /// <summary>
        /// Returns the first sector of a file on the disc, from the disc layout named by
        /// GameOptions.XGDFileRelativePath: an XML file whose File elements carry Name, the path
        /// from the disc root such as "\Game\X.bin", and LBA. The layout is read once per TOC.
        /// Without HasDVDLayout, or for a file the layout does not name, the sector is 0.
        /// </summary>
        private int TocFindStartSector(string Directory, string FileName, TOCSettings BuildSettings)
        {
            if (!BuildSettings.HasDVDLayout)
            {
                return 0;
            }

            string BasePath = Path.GetFullPath("..");
            if (mDVDLayout == null)
            {
                mDVDLayout = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                System.Xml.XmlDocument Layout = new System.Xml.XmlDocument();
                Layout.Load(Path.Combine(BasePath, BuildSettings.GameOptions.XGDFileRelativePath));
                foreach (System.Xml.XmlElement LayoutFile in Layout.GetElementsByTagName("File"))
                {
                    mDVDLayout[LayoutFile.GetAttribute("Name")] = int.Parse(LayoutFile.GetAttribute("LBA"));
                }
            }

            string DiscPath = Path.Combine(Directory, FileName).Replace(BasePath, "").Replace('/', '\\');
            int StartSector;
            mDVDLayout.TryGetValue(DiscPath, out StartSector);
            return StartSector;
        }

        /// <summary>
        /// Adds to the TOC the files in SourceFolder that match SourcePattern, leaving out any name
        /// that matches a filter of the set. A folder that does not exist adds nothing.
        /// </summary>
        private void TocIncludeFiles(List<TOCInfo> TOC, TOCSettings BuildSettings, string SourceFolder, string SourcePattern, FileSet CurSet, FileGroup Group, List<string> NotPlatforms, List<string> NotLanguages, string Language)
        {
            // If filespec requests platform based directories, call this function again for each platform directory 
            if (mType == PlatformType.Xbox360)
            {
                // Xbox360 allows for passing Xbox360 and Xenon using the same directory.
                if (SourceFolder.Contains("%PLATFORM%"))
                {
                    TocIncludeFiles(TOC, BuildSettings, SourceFolder.Replace("%PLATFORM%", "Xbox360"), SourcePattern, CurSet, Group, NotPlatforms, NotLanguages, Language);
                    TocIncludeFiles(TOC, BuildSettings, SourceFolder.Replace("%PLATFORM%", "Xenon"), SourcePattern, CurSet, Group, NotPlatforms, NotLanguages, Language);
                    return;
                }
                else if (SourcePattern.Contains("%PLATFORM%"))
                {
                    TocIncludeFiles(TOC, BuildSettings, SourceFolder, SourcePattern.Replace("%PLATFORM%", "Xbox360"), CurSet, Group, NotPlatforms, NotLanguages, Language);
                    TocIncludeFiles(TOC, BuildSettings, SourceFolder, SourcePattern.Replace("%PLATFORM%", "Xenon"), CurSet, Group, NotPlatforms, NotLanguages, Language);
                    return;
                }
            }

            // Sort out line-specific variables...
            FixString(ref SourceFolder, BuildSettings, Language);
            FixString(ref SourcePattern, BuildSettings, Language);
            // After the tokens are replaced, the folder is taken relative to the parent of the
            // current directory. This is the same base TocAddFile strips off.
            SourceFolder = Path.Combine(Path.GetFullPath(".."), SourceFolder);

            try
            {
                DirectoryInfo SourceDir = new DirectoryInfo(SourceFolder);
                if (!SourceDir.Exists)
                {
                    return;
                }

                FileInfo[] SourceFiles = SourceDir.GetFiles(SourcePattern, CurSet.bIsRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                List<string> FilterFiles = null;

                // Create the filter list.
                if (CurSet.FileFilters != null)
                {
                    FilterFiles = new List<string>();

                    // Parse the filters.
                    FileFilter[] Filters = CurSet.FileFilters;
                    for (int i = 0; i < Filters.Length; i++)
                    {
                        FileFilter CurrentFilter = Filters[i];

                        // Check the flags.
                        bool bContainsPlat = CurrentFilter.Name.Contains("%PLATFORM%");
                        bool bContainsNotPlat = CurrentFilter.Name.Contains("%NOTPLATFORM%");
                        bool bContainsLang = CurrentFilter.Name.Contains("%LANGUAGE%");
                        bool bContainsNotLang = CurrentFilter.Name.Contains("%NOTLANGUAGE%");

                        // Filters are expanded into concrete names. A "%NOT...%" token gives one
                        // filter for each disallowed platform or language, and paired NOT tokens
                        // give the cross product. For example, 3 other platforms and 4 other
                        // languages give 12 filters. A matching name is excluded from the TOC.
                        if ((!bContainsPlat && !bContainsNotPlat) && (!bContainsLang && !bContainsNotLang))
                        {
                            // If this is a plain filter, then just add it.
                            FilterFiles.Add(CurrentFilter.Name);
                            continue;
                        }

                        if (bContainsNotLang)
                        {
                            if (bContainsNotPlat)
                            {
                                string FixedFilter = CurrentFilter.Name.Replace("%NOTPLATFORM%", "{0}").Replace("%NOTLANGUAGE%", "{1}");
                                foreach (string NotPlat in NotPlatforms)
                                {
                                    foreach (string NotLang in NotLanguages)
                                    {
                                        FilterFiles.Add(String.Format(FixedFilter, NotPlat, NotLang));
                                    }
                                }
                                continue;
                            }
                            else if (bContainsPlat)
                            {
                                string FixedFilter = CurrentFilter.Name.Replace("%PLATFORM%", "{0}").Replace("%NOTLANGUAGE%", "{1}");
                                foreach (string NotLang in NotLanguages)
                                {
                                    FilterFiles.Add(String.Format(FixedFilter, Type.ToString(), NotLang));
                                }
                                continue;
                            }
                        }

                        if (bContainsLang)
                        {
                            if (bContainsNotPlat)
                            {
                                string FixedFilter = CurrentFilter.Name.Replace("%NOTPLATFORM%", "{0}").Replace("%LANGUAGE%", "{1}");
                                foreach (string NotPlat in NotPlatforms)
                                {
                                    FilterFiles.Add(String.Format(FixedFilter, NotPlat, Language));
                                }
                                continue;
                            }
                            else if (bContainsPlat)
                            {
                                string FixedFilter = CurrentFilter.Name.Replace("%PLATFORM%", "{0}").Replace("%LANGUAGE%", "{1}");
                                FilterFiles.Add(String.Format(FixedFilter, Type.ToString(), Language));
                                continue;
                            }
                        }

                        // Reached only by filters with a single kind of token, because every mixed
                        // platform and language case has already continued above.
                        if (bContainsNotLang)
                        {
                            string FixedFilter = CurrentFilter.Name.Replace("%NOTLANGUAGE%", "{0}");
                            foreach (string Lang in NotLanguages)
                            {
                                FilterFiles.Add(String.Format(FixedFilter, Lang));
                            }
                        }
                        else
                        {
                            if (bContainsLang)
                            {
                                string FixedFilter = CurrentFilter.Name.Replace("%LANGUAGE%", "{0}");
                                FilterFiles.Add(String.Format(FixedFilter, Language));
                            }
                            else
                            {
                                if (bContainsNotPlat)
                                {
                                    string FixedFilter = CurrentFilter.Name.Replace("%NOTPLATFORM%", "{0}");
                                    foreach (string NotPlat in NotPlatforms)
                                    {
                                        FilterFiles.Add(String.Format(FixedFilter, NotPlat));
                                    }
                                }
                                else if (bContainsPlat)
                                {
                                    string FixedFilter = CurrentFilter.Name.Replace("%PLATFORM%", "{0}");
                                    FilterFiles.Add(String.Format(FixedFilter, Type.ToString()));
                                }
                            }
                        }
                    }
                }

                // Add the files to the TOC
                foreach (FileInfo File in SourceFiles)
                {
                    bool bFoundFilter = false;

                    // Filter the filename.
                    if (FilterFiles != null)
                    {
                        foreach (string Filter in FilterFiles)
                        {
                            if (FilterFileName(File.Name, Filter))
                            {
                                bFoundFilter = true;
                                break;
                            }
                        }

                        if (bFoundFilter)
                        {
                            continue;
                        }
                    }

                    // Add the file.
                    TocAddFile(TOC, BuildSettings, File, Group.bIsForSync, Group.bIsForTOC);
                }
            }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Replaces %GAME%, %PLATFORM% and %LANGUAGE%, then each generic variable as %KEY% with the
        /// key in upper case. Built-in tokens are replaced first, so a generic variable cannot
        /// override them. A null string is left as it is.
        /// </summary>
        private void FixString(ref string Str, TOCSettings BuildSettings, string Language)
        {
            if (Str != null)
            {
                Str = Str.Replace("%GAME%", BuildSettings.GameName);
                Str = Str.Replace("%PLATFORM%", Type.ToString()).Replace("%LANGUAGE%", Language);

                // Replace any other parameters in the string
                string PotentialReplacement;
                Dictionary<string, string> GenericVars = BuildSettings.GenericVars;

                if (GenericVars != null)
                {
                    foreach (KeyValuePair<string, string> KeyValue in GenericVars)
                    {
                        PotentialReplacement = String.Format("%{0}%", KeyValue.Key.ToUpper());

                        Str = Str.Replace(PotentialReplacement, KeyValue.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the earlier checksum onto entries that look unchanged, so TocGenerateCRC, which
        /// only hashes entries whose CRC is "0", can skip them. An entry counts as unchanged only
        /// if the old TOC file was written at or after the file's last write, and its size and
        /// compressed size both still match. Entries with no old counterpart keep "0" and get
        /// hashed.
        /// </summary>
        private void TocMerge(List<TOCInfo> CurrentTOC, List<TOCInfo> OldTOC, DateTime TocLastWriteTime)
        {
            foreach (TOCInfo Current in CurrentTOC)
            {
                TOCInfo Old = TocFindInfoFromConsoleName(OldTOC, Current.FileName);

                if (Old != null)
                {
                    bool bHasChanged = true;
                    // The old file's write time stands in for when its checksums were taken,
                    // because TocRead sets every entry's own time to zero.
                    if (DateTime.Compare(TocLastWriteTime, Current.LastWriteTime) >= 0)
                    {
                        if (Current.Size == Old.Size)
                        {
                            if (Current.CompressedSize == Old.CompressedSize)
                            {
                                bHasChanged = false;
                            }
                        }
                    }

                    if (!bHasChanged)
                    {
                        Current.CRC = Old.CRC;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a TOC file in which each line holds "size compressedSize startSector name [crc]",
        /// separated by spaces. Blank or short lines are skipped, and a missing CRC becomes "0".
        /// Any failure to read or parse throws away everything read so far and returns an empty
        /// list, which then merges nothing.
        /// </summary>
        private List<TOCInfo> TocRead(string TOCPath)
        {
            // Load the existing TOC file for this language.
            try
            {
                List<TOCInfo> OldTOC = new List<TOCInfo>();
                string[] Lines = File.ReadAllLines(TOCPath);
                for (int i = 0; i < Lines.Length; i++)
                {
                    string Line = Lines[i];
                    if (Line.Length == 0)
                    {
                        continue;
                    }

                    // Read line.
                    char[] Delimiters = { ' ' };
                    string[] LineArray = Line.Split(Delimiters, StringSplitOptions.RemoveEmptyEntries);
                    // A line with exactly three fields passes this test but has no name at index
                    // 3. The exception that follows ends up in the catch below.
                    if (LineArray.Length < 3)
                    {
                        continue;
                    }

                    // Build the information.
                    int Size = int.Parse(LineArray[0]);
                    int CompressedSize = int.Parse(LineArray[1]);
                    int LSN = int.Parse(LineArray[2]);
                    string FileName = LineArray[3];
                    string CRC;

                    if (LineArray.Length > 4)
                    {
                        CRC = LineArray[4];
                    }
                    else
                    {
                        CRC = "0";
                    }

                    // The zero time is never compared; TocMerge uses the TOC file's own write time
                    // instead.
                    DateTime WriteTime = new DateTime(0);

                    // Add to the list.
                    OldTOC.Add(new TOCInfo(FileName, CRC, WriteTime, Size, CompressedSize, LSN, true, true));
                }

                return OldTOC;
            }
            catch (Exception)
            {
            }

            // Unable to read TOC file...
            return new List<TOCInfo>();
        }

        /// <summary>
        /// Hashes only entries bound for the TOC whose CRC is still "0", so checksums merged from
        /// the old TOC are kept. The TOC file itself and missing files get "0". "0" is the "no
        /// checksum" marker that PcCopyFile checks for.
        /// </summary>
        private void TocGenerateCRC(List<TOCInfo> TOC, string TOCFilename, TOCSettings BuildSettings)
        {
            BuildSettings.WriteLine(Color.Green, "[GENERATING CRC STARTED]");

            DateTime TimeA = DateTime.UtcNow;

            foreach (TOCInfo Info in TOC)
            {
                // Only create CRCs for those files that don't already have one.
                if (!Info.bIsForTOC || !Info.CRC.Equals("0"))
                {
                    continue;
                }

                // Info.FileName is relative (it starts with ".."), so it resolves against the
                // current directory, in the same way TocAddFile built it.
                FileInfo SrcFile = new FileInfo(Info.FileName);

                // Don't create a CRC for the TOC.
                if (SrcFile.Name.Equals(TOCFilename))
                {
                    Info.CRC = "0";
                    continue;
                }

                // State we're working.
                BuildSettings.WriteLine(Color.Black, Info.FileName);

                if (SrcFile.Exists)
                {
                    Info.CRC = CreateCRC(SrcFile);
                }
                else
                {
                    Info.CRC = "0";
                }

                BuildSettings.WriteLine(Color.Black, "\t... {0}", Info.CRC);
            }

            DateTime TimeB = DateTime.UtcNow;
            TimeSpan TotalTime = TimeB.Subtract(TimeA);
            BuildSettings.WriteLine(Color.Green, "Operation took {0}:{1}", TotalTime.Minutes.ToString(), TotalTime.Seconds.ToString("D2"));
            BuildSettings.WriteLine(Color.Green, "[GENERATING CRC FINISHED]");
        }

        /// <summary>
        /// Rewrites the TOC from scratch. The read-only attribute is cleared first so that
        /// File.Delete succeeds on a locked-down file. Entries not marked for the TOC are left out.
        /// Errors are printed and rethrown, so no caller goes on without the TOC.
        /// </summary>
        private void TocWrite(List<TOCInfo> TOC, string TOCPath)
        {
            try
            {
                // Remove the R/O from the file if it exists.
                FileInfo InfoFile = new FileInfo(TOCPath);
                if (InfoFile.Exists)
                {
                    InfoFile.Attributes = FileAttributes.Normal;
                }

                File.Delete(TOCPath);

                using (StreamWriter TOCStream = new StreamWriter(TOCPath, false))
                {
                    // Parse the TOC.
                    foreach (TOCInfo CurrentInfo in TOC)
                    {
                        // Skip any entries we don't want in the TOC.
                        if (!CurrentInfo.bIsForTOC)
                        {
                            continue;
                        }

                        if (CurrentInfo.CRC != null)
                        {
                            TOCStream.WriteLine("{0} {1} {2} {3} {4}", CurrentInfo.Size, CurrentInfo.CompressedSize, CurrentInfo.StartSector, CurrentInfo.FileName, CurrentInfo.CRC);
                        }
                        else
                        {
                            TOCStream.WriteLine("{0} {1} {2} {3} 0", CurrentInfo.Size, CurrentInfo.CompressedSize, CurrentInfo.StartSector, CurrentInfo.FileName);
                        }   
                    }

                    TOCStream.Close();
                }
            }
            catch (Exception Ex)
            {
                string ExceptionString = Ex.ToString();
                Console.WriteLine(ExceptionString);
                System.Diagnostics.Debug.WriteLine(ExceptionString);
                throw;
            }
        }

        private TOCInfo TocFindInfoFromConsoleName(List<TOCInfo> TOC, string ConsoleName)
        {
            foreach (TOCInfo Info in TOC)
            {
                if (!Info.FileName.Equals(ConsoleName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return Info;
            }

            return null;
        }

        /// <summary>
        /// Fills TargetPaths with the destination folders, each ending in a backslash, and creates
        /// folders that are missing. In dry-run mode (NoSync) a missing folder is only reported.
        /// Returns false when no path is usable.
        /// </summary>
        private bool PcInit(TOCSettings BuildSettings, List<string> TargetPaths)
        {
            // Get the paths.
            bool bWouldCreateDummyFolder = false;
            TargetPaths.Clear();
            foreach (string DestinationPath in BuildSettings.DestinationPaths)
            {
                DirectoryInfo DestDir = new DirectoryInfo(DestinationPath);
                if (!DestDir.Exists)
                {
                    if (!BuildSettings.NoSync)
                    {
                        BuildSettings.WriteLine(Color.Black, "Creating directory: '{0}'", DestinationPath);

                        try
                        {
                            DestDir.Create();
                        }
                        catch (Exception Ex)
                        {
                            BuildSettings.WriteLine(Color.Red, string.Format("Error: {0}", Ex.Message));
                        }

                        DestDir.Refresh();
                    }
                    else
                    {
                        BuildSettings.WriteLine(Color.Black, "Would create directory: '{0}'", DestinationPath);
                        // The flag is never reset, so after one would-be folder every later path
                        // is also accepted in dry-run mode.
                        bWouldCreateDummyFolder = true;
                    }
                }

                // Add backslash if it doesn't have one.
                if (DestDir.Exists || bWouldCreateDummyFolder)
                {
                    string TargetPath = DestinationPath;
                    if (!DestinationPath.EndsWith("\\"))
                    {
                        TargetPath = DestinationPath + "\\";
                    }

                    TargetPaths.Add(TargetPath);
                }
            }

            if (TargetPaths.Count > 0)
            {
                return true;
            }

            // No hit.
            BuildSettings.WriteLine(Color.Red, "Error: Failed to find any valid target paths.");
            return false;
        }

        /// <summary>
        /// Copies every TOC entry to each target, either through remote hosts when SyncToHost is
        /// set or by plain file copy. Returns true only when no checksum mismatch or missing copy
        /// was found, and a failed plain copy stops the sync at once.
        /// </summary>
        private bool PcSync(List<List<TOCInfo>> TOCList, TOCSettings BuildSettings)
        {
            List<string> TargetPaths = new List<string>();
            if (!PcInit(BuildSettings, TargetPaths))
            {
                return false;
            }

            BuildSettings.WriteLine(Color.Green, "[SYNCING WITH FOLDERS STARTED]");

            // Start the timer.
            DateTime TimeA = DateTime.UtcNow;

            List<string> CRCMismatchedFiles = new List<string>();
            if (BuildSettings.SyncToHost)
            {
                string RemoteHostname;
                List<SyncFileSocket> RemoteHosts = new List<SyncFileSocket>();

                foreach (string CurrentPath in TargetPaths)
                {
                    // Check to see if this is an unc path.
                    SyncFileSocket Socket;
                    if (CurrentPath.StartsWith("\\\\"))
                    {
                        // Get the hostname.
                        RemoteHostname = CurrentPath.Split(new char[] { '\\' })[2];

                        // Connect.
                        Socket = new SyncFileSocket();
                        if (Socket.Connect(RemoteHostname, BuildSettings))
                        {
                            RemoteHosts.Add(Socket);
                            BuildSettings.WriteLine(Color.Green, "Connected to remote host '{0}'", CurrentPath);
                            // The host is first told the root folder, which is the UNC path joined
                            // with TargetBaseDirectory, and then receives files.
                            Socket.SendString("ROOT");
                            Socket.SendString(string.Format(@"{0}\{1}", CurrentPath, BuildSettings.TargetBaseDirectory));
                        }
                        else
                        {
                            BuildSettings.WriteLine(Color.Orange, "Could not connect to remote host '{0}'", CurrentPath);
                        }
                    }
                }

                // Sync files, once to all the hosts.
                foreach (List<TOCInfo> TOC in TOCList)
                {
                    if (!SyncFileSocket.SyncFiles(TOC, RemoteHosts.ToArray()))
                    {
                        // The hosts wait for the rest of a file, so they cannot be asked for results.
                        BuildSettings.WriteLine(Color.Red, "Error: Failed to send the files to the remote hosts.");
                        return false;
                    }
                }

                // Read back the results.
                foreach (SyncFileSocket RemoteSocket in RemoteHosts)
                {
                    // After the files are sent, each host returns a count followed by that
                    // many names of files whose checksums did not match.
                    RemoteSocket.SendString("GETBADCRCS");

                    int MismatchedFilesCount = 0;
                    string MismatchedFile = null;
                    if (RemoteSocket.ReceiveInt32(ref MismatchedFilesCount))
                    {
                        for (int i = 0; i < MismatchedFilesCount; i++)
                        {
                            if (RemoteSocket.ReceiveString(ref MismatchedFile))
                            {
                                CRCMismatchedFiles.Add(MismatchedFile);
                            }
                        }
                    }
                    else
                    {
                        // A connection lost during the sync gives no answer.
                        CRCMismatchedFiles.Add("Error: No answer from a remote host");
                    }
                }
            }
            else
            {
                // The same destination reached twice, through a second language's TOC, is copied
                // only once.
                Dictionary<string, string> WroteToPaths = new Dictionary<string, string>();
                foreach (string TargetPath in TargetPaths)
                {
                    foreach (List<TOCInfo> TOC in TOCList)
                    {
                        foreach (TOCInfo Info in TOC)
                        {
                            string ActualConsolePath = Info.FileName;
                            // The "..\" prefix from TocAddFile is removed so the file lands under
                            // TargetBaseDirectory.
                            if (ActualConsolePath.StartsWith(@"..\"))
                            {
                                ActualConsolePath = ActualConsolePath.Substring(3);
                            }

                            string DestPath = Path.Combine(TargetPath, Path.Combine(BuildSettings.TargetBaseDirectory, ActualConsolePath));
                            if (!WroteToPaths.ContainsKey(DestPath))
                            {
                                WroteToPaths[DestPath] = DestPath;
                                if (!PcCopyFile(BuildSettings, CRCMismatchedFiles, Info.FileName, DestPath, Info.CRC))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            if (CRCMismatchedFiles.Count > 0)
            {
                BuildSettings.WriteLine(Color.Red, "[CRC MISMATCHED FILES]");
                foreach (string File in CRCMismatchedFiles)
                {
                    BuildSettings.WriteLine(Color.Red, File);
                }
            }

            // Stop the timer.
            DateTime TimeB = DateTime.UtcNow;
            TimeSpan TotalTime = TimeB.Subtract(TimeA);
            BuildSettings.WriteLine(Color.Green, "Operation took {0}: {1}", TotalTime.Minutes.ToString(), TotalTime.Seconds.ToString("D2"));
            BuildSettings.WriteLine(Color.Green, "[SYNCING WITH FOLDERS FINISHED]");

            // Indicate failure.
            if (CRCMismatchedFiles.Count == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether a plain copy is needed. Host syncs always copy. Otherwise a missing
        /// source is skipped. Force copies always. A missing destination, a different length, or an
        /// older destination triggers a copy.
        /// </summary>
        private bool PcRequireCopy(TOCSettings BuildSettings, FileInfo SrcFile, FileInfo DstFile)
        {
            // Always copy if we're syncing.
            if (BuildSettings.SyncToHost)
            {
                return true;
            }

            // If the file doesn't exist, don't try to copy.
            if (!SrcFile.Exists)
            {
                return false;
            }

            // Perform the copy.
            if (BuildSettings.Force)
            {
                return true;
            }
            else
            {
                if (!DstFile.Exists)
                {
                    return true;
                }

                if (DstFile.Length != SrcFile.Length)
                {
                    return true;
                }

                if (DateTime.Compare(DstFile.LastWriteTimeUtc, SrcFile.LastWriteTimeUtc) < 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies one file, retrying up to 10 times with a minute between tries, then optionally
        /// checks the copy against SrcCRC. A checksum of "0" means none is available. Returns false
        /// only when every try to write failed, and problems found while checking are added to
        /// CRCMismatchedFiles.
        /// </summary>
        private bool PcCopyFile(TOCSettings BuildSettings, List<string> CRCMismatchedFiles, string SourcePath, string DestPath, string SrcCRC)
        {
            const int RETRIES = 10;
            const int RETRY_WAIT_MS = 60000;
            bool bWriteSuccess = true;
            int WriteRetries = 0;

            FileInfo InfoFile = new FileInfo(SourcePath);
            FileInfo DestFile = new FileInfo(DestPath);
            if (!PcRequireCopy(BuildSettings, InfoFile, DestFile))
            {
                return true;
            }

            // Perform the actual copy.
            if (!BuildSettings.NoSync)
            {
                BuildSettings.WriteLine(Color.Black, "Copying {0} to {1}", SourcePath, DestPath);

                bool WriteSucceeded = false;
                while (!WriteSucceeded)
                {
                    // Give up after too many retries.
                    if (WriteRetries == RETRIES)
                    {
                        BuildSettings.WriteLine(Color.Red, "==> NETWORK WRITE ERROR: Failed to copy '{0}' after {1} retries {2} seconds apart.", InfoFile.Name, WriteRetries.ToString(), (RETRY_WAIT_MS / 1000).ToString());
                        bWriteSuccess = false;
                        break;
                    }

                    try
                    {
                        if (!DestFile.Directory.Exists)
                        {
                            DestFile.Directory.Create();
                            DestFile.Directory.Refresh();
                        }

                        if (DestFile.Exists)
                        {
                            // The read-only attribute is cleared so that CopyTo can overwrite the
                            // file.
                            DestFile.Attributes = FileAttributes.Normal;
                            DestFile.Refresh();
                        }

                        InfoFile.CopyTo(DestPath, true);
                        WriteSucceeded = true;
                    }
                    catch (Exception Ex)
                    {
                        WriteRetries++;

                        string Reason = "Unspecified";
                        try
                        {
                            if (Ex.Message != null)
                            {
                                Reason = Ex.Message;
                            }
                        }
                        catch (Exception) { }

                        BuildSettings.WriteLine(Color.Orange, "=> NETWORK WRITE ERROR: {0}", Reason);
                        Thread.Sleep(RETRY_WAIT_MS);
                    }
                }

                Thread.Sleep(BuildSettings.SleepDelay);
            }
            else if (BuildSettings.VerifyCopy)
            {
                BuildSettings.WriteLine(Color.Black, "Verifying {0}", DestPath);
            }
            else
            {
                BuildSettings.WriteLine(Color.Black, "Would copy {0} to {1}", SourcePath, DestPath);
            }

            // Verify the copy if it was written successfully.
            if (BuildSettings.VerifyCopy && bWriteSuccess)
            {
                DestFile.Refresh();
                int ReadRetries = 0;
                // A copy that is not there yet is looked for again, RETRY_WAIT_MS apart.
                while (ReadRetries < RETRIES)
                {
                    if (DestFile.Exists == true)
                    {
                        break;
                    }

                    ReadRetries++;
                    if (BuildSettings.NoSync)
                    {
                        BuildSettings.WriteLine(Color.Orange, "=> NETWORK READ ERROR\r\n");
                    }
                    Thread.Sleep(RETRY_WAIT_MS);
                    DestFile.Refresh();
                }

                if (ReadRetries == RETRIES)
                {
                    CRCMismatchedFiles.Add(string.Format("Error: Missing file '{0}'", DestPath));
                    BuildSettings.WriteLine(Color.Red, "==> NETWORK READ ERROR: Failed to read '{0}' after {1} retries {2} seconds apart.", DestFile.Name, ReadRetries.ToString(), (RETRY_WAIT_MS / 1000).ToString());
                }
                // Check the CRC.
                else if (SrcCRC.Equals("0"))
                {
                    BuildSettings.WriteLine(Color.Red, "Note: No CRC available for '{0}'", DestPath);
                }
                else
                {
                    // Create the CRC.
                    string DstCRC = CreateCRC(DestFile);
                    if (!SrcCRC.Equals(DstCRC))
                    {
                        BuildSettings.WriteLine(Color.Red, "==> ERROR: CRC Mismatch");
                        CRCMismatchedFiles.Add(string.Format("Error: CRC Mismatch for '{0}'", DestPath));
                    }
                }

                Thread.Sleep(BuildSettings.SleepDelay);
            }

            return bWriteSuccess;
        }

        /// <summary>
        /// Despite the name, this returns the MD5 of the file as 32 lowercase hex characters. The
        /// file is opened with FileShare.Read, so a writer that has the file open makes this throw.
        /// </summary>
        private string CreateCRC(FileInfo SrcFile)
        {
            // Create the CRC for this file.
            MD5CryptoServiceProvider MD5Provider = new MD5CryptoServiceProvider();
            byte[] Bytes;
            using (FileStream FileStream = SrcFile.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Bytes = MD5Provider.ComputeHash(FileStream);
                FileStream.Close();
            }

            StringBuilder HexStringBuilder = new StringBuilder(Bytes.Length * 2);
            for (int i = 0; i < Bytes.Length; i++)
            {
                HexStringBuilder.Append(Bytes[i].ToString("x2"));
            }

            return HexStringBuilder.ToString();
        }

        /// <summary>
        /// Matches a file name against a filter in which '*' stands for any run of characters,
        /// ignoring case. A filter without '*' must equal the whole name. Each piece between stars
        /// is searched left to right, each piece starting after the one before it; the first piece
        /// must start the name and the last end it, unless a '*' stands before or after it. Example:
        /// "*_SF.*" splits into "", "_SF.", "" and matches "Map_SF.xxx".
        /// </summary>
        private bool FilterFileName(string FileName, string Filter)
        {
            // If the Filter does not have a wildcard, then just compare it directly.
            if (!Filter.Contains("*"))
            {
                return FileName.Equals(Filter, StringComparison.OrdinalIgnoreCase);
            }

            // Break the filter into many different sections separated by the wildcard.
            string[] FilterInfo = Filter.Split(new char[] { '*' }, StringSplitOptions.None);

            // Determine if it starts with a wildcard.
            bool bMatched = false;
            bool bStartsWithWildcard = false;
            // An empty first piece means the filter begins with '*', so matching starts at the
            // second piece and the name may have any prefix.
            if (FilterInfo[0].Length == 0)
            {
                bStartsWithWildcard = true;
            }

            // Determine if it ends with a wildcard.
            bool bEndsWithWildcard = false;
            // An empty last piece means the filter ends with '*', so any text may follow the last
            // matched piece.
            if (FilterInfo[FilterInfo.Length - 1].Length == 0)
            {
                bEndsWithWildcard = true;
            }

            // Determine our maximum limit.
            int MaxFilterInfo;
            // The trailing empty piece is left out of the count because it has nothing to match.
            // For "*_SF.*" there are three pieces and MaxFilterInfo is 2.
            if (FilterInfo[FilterInfo.Length - 1].Length == 0)
            {
                MaxFilterInfo = FilterInfo.Length - 1;
            }
            else
            {
                MaxFilterInfo = FilterInfo.Length;
            }

            // Perform the filter.
            int CurrentCount;
            if (bStartsWithWildcard)
            {
                CurrentCount = 1;
            }
            else
            {
                CurrentCount = 0;
            }

            // Compare the first instance.
            int j = 0;
            // An empty name skips the scan. With CurrentCount still at its start value, it matches
            // only when the filter has no non-empty pieces, as "*" or "**" do.
            if (FileName.Length > 0)
            {
                // This walks the name one character at a time. The cheap first-character test runs
                // before the IndexOf call. When a piece matches at j, j moves to the piece's last
                // character and the j++ below steps past it.
                while (CurrentCount < MaxFilterInfo)
                {
                    // Check the word.
                    if (char.ToLowerInvariant(FileName[j]) == char.ToLowerInvariant(FilterInfo[CurrentCount][0]) &&
                        FileName.IndexOf(FilterInfo[CurrentCount], j, StringComparison.OrdinalIgnoreCase) == j)
                    {
                        j += FilterInfo[CurrentCount].Length - 1;
                        CurrentCount++;
                    }
                    else if (CurrentCount == 0)
                    {
                        // Without a leading '*', the first piece must match at the start.
                        break;
                    }

                    j++;
                    if (j >= FileName.Length)
                    {
                        break;
                    }
                }
            }

            // Check if we parsed all the info.
            if (CurrentCount == MaxFilterInfo)
            {
                // Once every piece is found, the name must end with the last piece, unless the
                // filter ended with '*'. Its last place is never before the one found.
                if (bEndsWithWildcard || FileName.EndsWith(FilterInfo[MaxFilterInfo - 1], StringComparison.OrdinalIgnoreCase))
                {
                    bMatched = true;
                }
            }

            return bMatched;
        }

        public override string ToString()
        {
            return Type.ToString();
        }

        /// <summary>
        /// Builds the TOC for one language, then optionally reuses old checksums, computes the
        /// missing ones and writes the file. The order matters: the merge must run before hashing
        /// for reuse to save any work. The TOC is named "&lt;Platform&gt;TOC.txt" for INT and
        /// "&lt;Platform&gt;TOC_&lt;LANG&gt;.txt" otherwise, under ..\&lt;GameName&gt;.
        /// </summary>
        public List<TOCInfo> GenerateTOC(string TagSetName, TOCSettings BuildSettings, string Language)
        {
            if (BuildSettings == null)
            {
                throw new ArgumentNullException("BuildSettings");
            }

            if (Language == null)
            {
                throw new ArgumentNullException("Language");
            }

            // If there are no languages target, add INT.
            string[] Languages = BuildSettings.Languages;
            // This fills in BuildSettings.Languages for later callers, such as TargetSync. The
            // Language argument of this call is left unchanged.
            if (Languages == null || Languages.Length == 0)
            {
                BuildSettings.Languages = new string[]{"INT"}; 
            }

            // Check that we have the correct language.
            if (Language.Length != 3)
            {
                throw new ArgumentException("Languages must be 3 characters long i.e. \"INT\".", "Language");
            }

            // Make it uppercase.
            Language = Language.ToUpper();

            // Build the filename.
            string TOCName;
            if (Language.Equals("INT"))
            {
                TOCName = string.Format("{0}TOC.txt", Type.ToString());
            }
            else
            {
                TOCName = string.Format("{0}TOC_{1}.txt", Type.ToString(), Language);
            }

            // The path is built from the current directory, like the ".." bases in TocBuild and
            // TocAddFile, so all of them depend on the same working directory.
            string DestEngineTOCFilename = Path.Combine(Directory.GetCurrentDirectory(), string.Format(@"..\{0}\{1}", BuildSettings.GameName, TOCName));

            // Build a list of tags (which will be null if not specified)
            Tag[] SyncTags = null;

            if(TagSetName != null)
            {
                TagSet[] TagSets = mSharedSettings.TagSets;

                for (int i = 0; i < TagSets.Length; i++)
                {
                    TagSet CurrentSet = TagSets[i];

                    if(TagSetName.Equals(CurrentSet.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        SyncTags = CurrentSet.Tags;
                        BuildSettings.WriteLine(Color.Black, "Using tagset: {0}", CurrentSet.Name);
                        break;
                    }
                }

                // An unknown tag set name is only logged, and the build goes on with SyncTags set
                // to null.
                if(SyncTags == null)
                {
                    BuildSettings.WriteLine(Color.Black, "No tagset found matching: {0}", TagSetName);
                }
            }

            // Build the new TOC.
            List<TOCInfo> CurrentTOC = TocBuild(TOCName, BuildSettings, SyncTags, Language);

            // Merge the old TOC.
            if (BuildSettings.MergeExistingCRC)
            {
                FileInfo DestFile = new FileInfo(DestEngineTOCFilename);
                if (DestFile.Exists)
                {
                    List<TOCInfo> OldTOC = TocRead(DestEngineTOCFilename);
                    DateTime TocLastWriteTime = DestFile.LastWriteTimeUtc;
                    TocMerge(CurrentTOC, OldTOC, TocLastWriteTime);
                }
            }

            // Generate the CRCs.
            if (BuildSettings.ComputeCRC)
            {
                TocGenerateCRC(CurrentTOC, TOCName, BuildSettings);
            }

            // Write the TOC.
            if (BuildSettings.GenerateTOC)
            {
                TocWrite(CurrentTOC, DestEngineTOCFilename);
            }

            return CurrentTOC;
        }

        public bool TargetSync(TOCSettings BuildSettings, bool bReboot, bool bNonInteractive)
        {
            return TargetSync(BuildSettings, (string)null, bReboot, bNonInteractive);
        }

        /// <summary>
        /// Builds one TOC for each language first, so every sync sees the same lists. It then syncs
        /// to targets and to destination folders, and either failing makes it return false.
        /// </summary>
        public bool TargetSync(TOCSettings BuildSettings, string TagSetName, bool bReboot, bool bNonInteractive)
        {
            bool bHasError = false;

            // First, gather all the TOCs.
            List<List<TOCInfo>> TOCList = new List<List<TOCInfo>>();
            foreach (string CurLanguage in BuildSettings.Languages)
            {
                TOCList.Add(GenerateTOC(TagSetName, BuildSettings, CurLanguage));
            }

            if (BuildSettings.TargetsToSync.Count > 0)
            {
                if (!TargetSync(BuildSettings, TOCList, bReboot, bNonInteractive))
                {
                    bHasError = true;
                }
            }

            if (BuildSettings.DestinationPaths.Count > 0)
            {
                if (!PcSync(TOCList, BuildSettings))
                {
                    bHasError = true;
                }
            }

            return !bHasError;
        }

        /// <summary>
        /// Copies the TOC entries marked for sync to each target named in TargetsToSync, through
        /// the platform's support module, rebooting each target first when bReboot is set. Each
        /// destination is copied once. Returns false when any target failed.
        /// </summary>
        private unsafe bool TargetSync(TOCSettings BuildSettings, List<List<TOCInfo>> TOCList, bool bReboot, bool bNonInteractive)
        {
            bool bHasError = false;
            // Kept referenced for the whole call, because the module calls it from native code.
            WriteLineNativeDelegate WriteLine = new WriteLineNativeDelegate(BuildSettings.WriteLine);

            BuildSettings.WriteLine(Color.Green, "[SYNCING WITH TARGETS STARTED]");
            foreach (string TargetName in BuildSettings.TargetsToSync)
            {
                PlatformTarget Target;
                if (!mTargets.TryGetValue(TargetName, out Target))
                {
                    BuildSettings.WriteLine(Color.Red, "Error: Unknown target '{0}' for platform {1}", TargetName, Name);
                    bHasError = true;
                    continue;
                }

                if (bReboot && !ConsoleSupport->RebootTarget(Target.Name))
                {
                    BuildSettings.WriteLine(Color.Red, "Error: Failed to reboot target '{0}'", Target.Name);
                    bHasError = true;
                    continue;
                }

                Dictionary<string, string> WroteToPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (List<TOCInfo> TOC in TOCList)
                {
                    foreach (TOCInfo Info in TOC)
                    {
                        if (!Info.bIsForSync)
                        {
                            continue;
                        }

                        string ActualConsolePath = Info.FileName;
                        if (ActualConsolePath.StartsWith(@"..\"))
                        {
                            ActualConsolePath = ActualConsolePath.Substring(3);
                        }

                        string DestPath = string.Format(@"{0}\{1}", BuildSettings.TargetBaseDirectory, ActualConsolePath);
                        if (!WroteToPaths.ContainsKey(DestPath))
                        {
                            WroteToPaths[DestPath] = DestPath;
                            if (!ConsoleSupport->CopyFileToTarget(Target.Name, Info.FileName, DestPath, bNonInteractive, WriteLine))
                            {
                                bHasError = true;
                            }
                        }
                    }
                }
            }

            GC.KeepAlive(WriteLine);
            BuildSettings.WriteLine(Color.Green, "[SYNCING WITH TARGETS FINISHED]");
            return !bHasError;
        }

        /// <summary>
        /// Releases the native object and empties the targets.
        /// </summary>
        private void PerformObjectCleanup()
        {
            PerformObjectFinalizerCleanup();
            mTargets.Clear();
        }

        /// <summary>
        /// Releases only the native object, as the finalizer may touch no other object.
        /// </summary>
        private unsafe void PerformObjectFinalizerCleanup()
        {
            if (mConsoleSupport != null)
            {
                mConsoleSupport->Destroy();
                mConsoleSupport = null;
            }
        }

        /// <summary>
        /// Cleans up the resources of this object.
        /// </summary>
        /// <param name="bFromDispose">True if called from <see cref="Dispose()"/>, false if called from the finalizer.</param>
        protected virtual void Dispose(bool bFromDispose)
        {
            // Only the explicit Dispose path runs the full cleanup. The finalizer path calls the
            // finalizer-only variant.
            if (bFromDispose == true)
            {
                PerformObjectCleanup();
            }
            else
            {
                PerformObjectFinalizerCleanup();
            }
        }

        /// <summary>
        /// Releases the resources of this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Tell GC that the resources have been cleaned up and the destructor can be skipped.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A dummy <see cref="IWin32Window"/> object. Used to make this object compatible
        /// with .NET object that accept a window handle to own a particular windows form.
        /// </summary>
        private class HwndWrapper : IWin32Window
        {
            /// <summary>
            /// The window handle of this object.
            /// </summary>
            private IntPtr mHandle;

            /// <summary>
            /// Gets the handle of this window.
            /// </summary>
            public virtual IntPtr Handle
            {
                get
                {
                    return mHandle;
                }
            }

            /// <summary>
            /// Initializes a new instance of this object.
            /// </summary>
            /// <param name="hWnd">The handle of the window.</param>
            public HwndWrapper(IntPtr hWnd)
            {
                mHandle = hWnd;
            }
        }

        /// <summary>
        /// The native console support object of this platform's module.
        /// </summary>
        private unsafe FConsoleSupport* mConsoleSupport;

        /// <summary>
        /// The targets loaded into this platform.
        /// </summary>
        private Dictionary<string, PlatformTarget> mTargets;

        /// <summary>
        /// Shared project settings solution.
        /// </summary>
        private SharedSettings mSharedSettings;

        /// <summary>
        /// The hardware platform associated with this object.
        /// </summary>
        private PlatformType mType;

        /// <summary>
        /// The first sector of each file on the disc, keyed by its path from the disc root; read
        /// once per TOC by <see cref="TocFindStartSector"/>.
        /// </summary>
        private Dictionary<string, int> mDVDLayout;
    }
}
