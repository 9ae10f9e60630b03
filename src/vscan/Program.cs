/*
 * Scans a mounted App-V package and writes an XML inventory of its files that carry version
 * information. Main reads the package name and mount path from the APPV_VAPPNAME and SFT_MNT
 * environment variables and builds an AppVContext. It then calls OpenPackage, IsScanNecessary,
 * Scan and Save in that order, and each step relies on properties the earlier ones set:
 * DescriptionUrl, PackageGuid, Created, Files and ScannedFiles. OpenPackage finds the package's
 * creation time through the SoftGrid registry keys and the GUID in its OSD file, and
 * IsScanNecessary compares that time with the LastScan stamp kept in DATA\<name>.vap. Diagnostic
 * output goes through System.Diagnostics.Trace, and only when -debug is passed.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace VirtualSoftwareScan
{
    internal class Program
    {
        /// <summary>
        /// Set only by ParseCommandLine on "-debug", and it gates every message, since all Trace
        /// overloads end in Trace(string).
        /// </summary>
        public static bool TraceDebug
        {
            get;
            private set;
        }

        /// <summary>
        /// Adds per-key and per-file detail, but that detail is still written only when TraceDebug
        /// is also set, because it goes through Trace(string).
        /// </summary>
        public static bool TraceVerbose
        {
            get;
            private set;
        }

        /// <summary>
        /// Passed as the category argument of Trace.WriteLine, so listener lines are tagged with
        /// the package name once Main sets it; before that it is null.
        /// </summary>
        public static string TraceContext
        {
            get;
            private set;
        }

        public static void SetTraceContext(string s)
        {
            TraceContext = s;
        }

        /// <summary>
        /// Every other Trace overload funnels into this one, so this check is the single switch for
        /// all output.
        /// </summary>
        public static void Trace(string s)
        {
            if (TraceDebug)
            {
                System.Diagnostics.Trace.WriteLine(s, TraceContext);
            }
        }

        /// <summary>
        /// Formats with the invariant culture so dates and numbers in messages don't depend on the
        /// user's locale; the string is built even when TraceDebug is false.
        /// </summary>
        public static void Trace(string s, params object[] args)
        {
            Trace(string.Format(CultureInfo.InvariantCulture, s, args));
        }

        /// <summary>
        /// Logs only the exception type and message, without a stack trace.
        /// </summary>
        public static void Trace(Exception ex)
        {
            Trace("{0}: {1}", ex.GetType(), ex.Message);
        }

        /// <summary>
        /// Returns the first subkey at the shallowest depth whose name equals keyName ignoring
        /// case; the root itself is never compared. Example: if both root\A\Applications and
        /// root\B\C\Applications exist, the first is returned because depth-1 names are checked
        /// before any depth-2 key is opened. Returns null when no key matches, and exceptions from
        /// the registry calls reach the caller.
        /// </summary>
        private static RegistryKey FindRegistryKey(RegistryKey rootKey, string keyName)
        {
            // Breadth first search using a queue data structure
            Queue<RegistryKey> queue = new Queue<RegistryKey>();
            queue.Enqueue(rootKey);

            while (queue.Count > 0)
            {
                // Take try to find the software name in the subkeys
                RegistryKey currentKey = queue.Dequeue();
                // Subkeys at one level are compared in the order GetSubKeyNames returns them,
                // which decides the winner between equal-depth matches.
                string[] SubKeyNames = currentKey.GetSubKeyNames();

                // Check all the subkeys first before going deeper
                foreach (string subKey in SubKeyNames)
                {
                    // Open the subkey for reading
                    RegistryKey subRegistryKey = currentKey.OpenSubKey(subKey);

                    // Check if the sub key this is what we looking for
                    if (string.Equals(subKey, keyName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Returns at once, so no deeper keys are opened once a match is found.
                        return subRegistryKey;
                    }

                    // Saving sub-registries for later checks
                    queue.Enqueue(subRegistryKey);
                }
            }

            // Reached only after every reachable key has been searched without a match.
            return null;
        }

        /// <summary>
        /// Flags are matched ignoring case, unknown arguments are ignored, null entries count as
        /// empty, and repeating a flag has no further effect.
        /// </summary>
        private static void ParseCommandLine(string[] args)
        {
            if (args != null && args.Length > 0)
            {
                foreach (string s in args)
                {
                    switch ((s ?? string.Empty).ToLowerInvariant())
                    {
                        case "-debug":
                            Program.TraceDebug = true;
                            break;

                        case "-verbose":
                            Program.TraceVerbose = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 on a completed save or when the package was already scanned, and 1 for any
        /// missing input, failed lookup, empty scan or exception.
        /// </summary>
        public static int Main(string[] args)
        {
            Program.ParseCommandLine(args);

            // Written before SetTraceContext, so this line carries a null category.
            Trace("Contoso App-V Package Scanner [Version {0}]",
                typeof(Program).Assembly.GetName().Version);

            try
            {
                // Name of this package
                string packageName = Environment.GetEnvironmentVariable("APPV_VAPPNAME");
                // Without the package name there is nothing to match under the registry
                // Applications key, so the run stops here.
                if (string.IsNullOrEmpty(packageName))
                {
                    Trace("The package environment doesn't contain a value for APPV_VAPPNAME. " +
                        "Cannot determine the package name.");
                    return 1;
                }

                // Location where the package will be scanned
                string scanPath = Environment.GetEnvironmentVariable("SFT_MNT");
                // The mount path is the root directory that Scan walks.
                if (string.IsNullOrEmpty(scanPath))
                {
                    Trace("The package environment doesn't contain a value for SFT_MNT. Cannot " +
                        "determine the package scan path.");
                    return 1;
                }

                AppVContext context = new AppVContext(packageName, scanPath);
                // Tags every later trace line with the package name.
                SetTraceContext(context.PackageName);

                // Changing current directory to the application directory
                string path = AppDomain.CurrentDomain.BaseDirectory;
                string currentDir = Directory.GetCurrentDirectory();
                Trace("Changing current dir from '{0}' to '{1}'.", currentDir, path);
                // Needed because GetDataFileName returns the relative path DATA\<name>.vap, so
                // both IsScanNecessary and Save resolve it under the executable's folder and not
                // under the folder the tool was started from.
                Directory.SetCurrentDirectory(path);

                // Must run first: it sets Created, which IsScanNecessary compares, and
                // PackageGuid, which Save writes into every entry.
                if (!context.OpenPackage())
                {
                    Trace("Cannot scan App-V package.");
                    return 1;
                }

                // A package whose creation time is not later than its recorded last scan is
                // treated as success without rescanning.
                if (!context.IsScanNecessary())
                {
                    Trace("This package has already been scanned.");
                    return 0;
                }

                Trace("Scanning App-V package.");
                context.Scan();

                // Scan returns quietly if the mount path is missing, so this check is also where a
                // missing directory shows up as exit code 1.
                if (context.Files.Count == 0)
                {
                    Trace("Package does not contain any files.");
                    return 1;
                }

                // Files were found, but reading version information failed for every one of them.
                if (context.ScannedFiles.Count == 0)
                {
                    Trace("Package does not contain any file version information.");
                    return 1;
                }

                Trace("Saving App-V package information.");
                // Writes the data file, whose LastScan stamp lets later runs skip this package
                // until it is re-created.
                context.Save();
            }
            catch (Exception ex)
            {
                // Also reached by the rethrows in IsScanNecessary and Save, so read and write
                // failures turn into exit code 1.
                Trace(ex);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Holds all per-run state, filled step by step by OpenPackage and Scan and read by
        /// IsScanNecessary and Save.
        /// </summary>
        private class AppVContext
        {
            public string PackageName
            {
                get;
                private set;
            }

            public string ScanPath
            {
                get;
                private set;
            }

            /// <summary>
            /// Used by GetPackageGuid as a local file path checked with File.Exists.
            /// </summary>
            public string DescriptionUrl
            {
                get;
                private set;
            }

            public string PackageGuid
            {
                get;
                private set;
            }

            /// <summary>
            /// Package creation time taken from the registry FILETIME value, converted to local
            /// time.
            /// </summary>
            public DateTime Created
            {
                get;
                private set;
            }

            public List<FileInfo> Files
            {
                get;
                private set;
            }

            /// <summary>
            /// The subset of Files whose version information was read without an exception; only
            /// these are saved.
            /// </summary>
            public List<AppVItem> ScannedFiles
            {
                get;
                private set;
            }

            public AppVContext(string packageName, string scanPath)
            {
                PackageName = packageName;
                ScanPath = scanPath;

                Files = new List<FileInfo>();
                ScannedFiles = new List<AppVItem>();
            }

            /// <summary>
            /// Returns true only when the SoftGrid root, its Applications and Packages subkeys, the
            /// package's key, its DescriptionURL, the OSD GUID, the package GUID key and its
            /// Created value are all found; on success DescriptionUrl, PackageGuid and Created are
            /// set.
            /// </summary>
            public bool OpenPackage()
            {
                // Looking for the registry location where this package was executed
                string[] SoftGridKeys = new string[]
                {
                    @"SOFTWARE\Wow6432Node\Microsoft\SoftGrid",
                    @"SOFTWARE\Microsoft\SoftGrid",
                };

                RegistryKey softGridRegistryKey = null;
                RegistryKey applicationsRegistryKey = null;
                RegistryKey packagesRegistryKey = null;

                // The Wow6432Node root is tried first, and the loop stops at the first root that
                // holds both an Applications and a Packages key; a root missing either one makes
                // the loop go on to the next root.
                foreach (string softgrid in SoftGridKeys)
                {
                    softGridRegistryKey = Registry.LocalMachine.OpenSubKey(softgrid);

                    if (softGridRegistryKey != null)
                    {
                        // Both subkeys may sit at any depth below the root, hence the
                        // breadth-first search.
                        applicationsRegistryKey = FindRegistryKey(softGridRegistryKey, "Applications");

                        if (applicationsRegistryKey == null)
                        {
                            Trace("Cannot find registry sub key '{0}' in '{1}'.",
                                "Applications", softGridRegistryKey);
                            continue;
                        }

                        packagesRegistryKey = FindRegistryKey(softGridRegistryKey, "Packages");

                        if (packagesRegistryKey == null)
                        {
                            Trace("Cannot find registry sub key '{0}' in '{1}'.",
                                "Packages", softGridRegistryKey);
                            continue;
                        }

                        if (Program.TraceVerbose)
                        {
                            string rootKeyName = softGridRegistryKey.ToString();

                            string applicationsKeyName = applicationsRegistryKey.ToString();
                            // Strips the root prefix so the trace shows relative names; for root
                            // "HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\SoftGrid" and a key named
                            // "...\SoftGrid\X\Applications", it prints "\X\Applications".
                            if (applicationsKeyName.StartsWith(rootKeyName, StringComparison.OrdinalIgnoreCase))
                            {
                                applicationsKeyName = applicationsKeyName.Substring(rootKeyName.Length);
                            }

                            string packagesKeyName = packagesRegistryKey.ToString();
                            if (packagesKeyName.StartsWith(rootKeyName, StringComparison.OrdinalIgnoreCase))
                            {
                                packagesKeyName = packagesKeyName.Substring(rootKeyName.Length);
                            }

                            Trace("Using sub keys '{0}' and '{1}' from registry key '{2}'.",
                                applicationsKeyName, packagesKeyName, rootKeyName);
                        }

                        break;
                    }
                }

                // These checks look at the values left by the last pass of the loop, so they
                // report which lookup failed there.
                if (softGridRegistryKey == null)
                {
                    Trace("Cannot find any of the following registry keys '{0}'",
                        string.Join("', '", SoftGridKeys));
                    return false;
                }

                if (applicationsRegistryKey == null)
                {
                    Trace("Cannot find registry sub key '{0}' in any of the following registry keys " +
                        "'{1}'.", "Applications", string.Join("', '", SoftGridKeys));
                    return false;
                }

                if (packagesRegistryKey == null)
                {
                    Trace("Cannot find registry sub key '{0}' in any of the following registry keys " +
                        "'{1}'.", "Packages", string.Join("', '", SoftGridKeys));
                    return false;
                }

                // Looking for the package friendly name
                RegistryKey thisApplicationRegistryKey = FindRegistryKey(applicationsRegistryKey, PackageName);

                if (thisApplicationRegistryKey == null)
                {
                    Trace("Cannot find registry sub key '{0}' in '{1}'.", PackageName,
                        applicationsRegistryKey);
                    return false;
                }

                // Getting the path to the OSD file containing the package guid
                this.DescriptionUrl = Convert.ToString(thisApplicationRegistryKey.GetValue("DescriptionURL"),
                    CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(DescriptionUrl))
                {
                    Trace("Cannot find registry value '{0}' in '{1}'.", "DescriptionURL",
                        thisApplicationRegistryKey);
                    return false;
                }

                // Getting package guid that will be used to find the packgage registry key
                this.PackageGuid = GetPackageGuid();
                if (string.IsNullOrEmpty(this.PackageGuid))
                {
                    Trace("Cannot find package guid in OSD file '{0}'.", DescriptionUrl);
                    return false;
                }

                // Looking for the package guid registry location
                string packageKey = "{" + this.PackageGuid + "}";
                RegistryKey thisPackageRegistryKey = FindRegistryKey(packagesRegistryKey, packageKey);

                if (thisPackageRegistryKey == null)
                {
                    Trace("Cannot find registry sub key '{0}' in '{1}'.", packageKey,
                        packagesRegistryKey);
                    return false;
                }

                // A value that is not binary, or shorter than the 8 bytes of a FILETIME, counts as
                // missing; any bytes after the first 8 are ignored.
                byte[] createdFileTimeBytes = thisPackageRegistryKey.GetValue("Created") as byte[];
                if (createdFileTimeBytes == null || createdFileTimeBytes.Length < 8)
                {
                    Trace("Cannot find registry value '{0}' in '{1}'.", "Created",
                        thisPackageRegistryKey);
                    return false;
                }

                // Reads the first 8 bytes as a 64-bit FILETIME in machine byte order, and
                // FromFileTime returns it as local time.
                this.Created = DateTime.FromFileTime(BitConverter.ToInt64(createdFileTimeBytes, 0));

                return true;
            }

            /// <summary>
            /// Returns the GUID attribute of the first CODEBASE element that has one, matching
            /// names ignoring case, or null if the file is missing or has no such attribute;
            /// malformed XML throws to the caller.
            /// </summary>
            private string GetPackageGuid()
            {
                // Getting OSD file path
                string osdfile = this.DescriptionUrl;
                if (!File.Exists(osdfile))
                {
                    Trace("Cannot open file '{0}'. The file does not exist.", osdfile);
                    return null;
                }

                // Load OSD XML file
                using (XmlTextReader reader = new XmlTextReader(osdfile))
                {
                    // With no resolver, external DTDs and entities in the OSD file are not
                    // fetched.
                    reader.XmlResolver = null;

                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element &&
                            string.Equals(reader.Name, "CODEBASE", StringComparison.OrdinalIgnoreCase))
                        {
                            // Looking for the GUID attribute of the CODEBASE element
                            while (reader.MoveToNextAttribute())
                            {
                                if (string.Equals(reader.Name, "GUID", StringComparison.OrdinalIgnoreCase))
                                {
                                    return reader.Value;
                                }
                            }
                        }
                    }
                }

                return null;
            }

            /// <summary>
            /// Replaces each invalid file-name character with '_', for example "My App: v2" becomes
            /// DATA\My App_ v2.vap; two names that differ only in such characters share one file.
            /// </summary>
            private string GetDataFileName()
            {
                string fileName = PackageName;

                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    if (fileName.IndexOf(c) > -1)
                    {
                        fileName = fileName.Replace(c, '_');
                    }
                }

                return Path.Combine("DATA", fileName + ".vap");
            }

            /// <summary>
            /// Returns true when no data file exists or its package element has a LastScan earlier
            /// than Created, and false when the stamp is not earlier or there is no LastScan at
            /// all. Example: a last scan at 10:00 and a package created at 11:00 give true.
            /// </summary>
            public bool IsScanNecessary()
            {
                string packageDataFile = GetDataFileName();
                if (!File.Exists(packageDataFile))
                {
                    return true;
                }

                try
                {
                    using (XmlTextReader reader = new XmlTextReader(packageDataFile))
                    {
                        reader.XmlResolver = null;

                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element &&
                                string.Equals(reader.Name, "package", StringComparison.OrdinalIgnoreCase))
                            {
                                while (reader.MoveToNextAttribute())
                                {
                                    if (string.Equals(reader.Name, "LastScan",
                                        StringComparison.OrdinalIgnoreCase))
                                    {
                                        // XmlConvert throws on a malformed stamp, and the catch
                                        // below rethrows it.
                                        DateTime lastScan = XmlConvert.ToDateTime(reader.Value);

                                        if (lastScan < this.Created)
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    Trace("An error ocurred trying to read from XML file '{0}'.", packageDataFile);
                    // Rethrown after tracing the file name, so Main's catch returns 1.
                    throw;
                }

                return false;
            }

            /// <summary>
            /// Walks ScanPath and keeps the files whose version information could be read; repeated
            /// calls don't pile up entries because both lists are cleared, but a missing directory
            /// returns before clearing and leaves them as they were.
            /// </summary>
            public void Scan()
            {
                DirectoryInfo dir = new DirectoryInfo(ScanPath);
                if (!dir.Exists)
                {
                    Trace("Cannot scan '{0}'. The directory does not exist.", ScanPath);
                    return;
                }

                Files.Clear();
                ScannedFiles.Clear();

                // Collects every reachable file first, so version reading happens in a second
                // pass.
                BreadthFirstSearch(dir, Files);

                foreach (FileInfo fi in Files)
                {
                    if (Program.TraceVerbose)
                    {
                        Trace("Scanning file '{0}'.", fi.FullName);
                    }

                    try
                    {
                        // Any exception here, including one from AppVItem reading the file length,
                        // skips only this file; every file for which both calls succeed is kept.
                        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(fi.FullName);
                        ScannedFiles.Add(new AppVItem(fi, versionInfo));
                    }
                    catch // NOTE: Don't use [ex]
                    {
                        if (Program.TraceVerbose)
                        {
                            Trace("File '{0}' does not contain any file version information.", fi.FullName);
                        }

                        // nop
                    }
                }
            }

            /// <summary>
            /// Lists directories level by level, so files are appended root files first, then those
            /// of depth-1 folders, and so on. A folder that cannot be listed is traced and skipped,
            /// and failing to list its subfolders does not stop its files from being listed.
            /// </summary>
            private static void BreadthFirstSearch(DirectoryInfo dir, List<FileInfo> files)
            {
                // Breadth first search using a queue data structure
                Queue<DirectoryInfo> queue = new Queue<DirectoryInfo>();
                queue.Enqueue(dir);

                while (queue.Count > 0)
                {
                    DirectoryInfo currentDir = queue.Dequeue();

                    // Getting all directories
                    try
                    {
                        foreach (DirectoryInfo subDir in currentDir.GetDirectories())
                        {
                            queue.Enqueue(subDir);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace("Cannot list directories in directory '{0}'.", currentDir.FullName);
                        Trace(ex);

                        // nop
                    }

                    // Getting all files
                    try
                    {
                        foreach (FileInfo fi in currentDir.GetFiles())
                        {
                            files.Add(fi);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace("Cannot list files in directory '{0}'.", currentDir.FullName);
                        Trace(ex);

                        // nop
                    }
                }
            }

            /// <summary>
            /// Creates or overwrites the data file as UTF-16 XML with a package element holding
            /// Name and a UTC LastScan, and one software element for each ScannedFiles entry.
            /// </summary>
            public void Save()
            {
                string packageDataFile = GetDataFileName();

                try
                {
                    using (XmlTextWriter writer = new XmlTextWriter(packageDataFile, Encoding.Unicode))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("package");
                        writer.WriteAttributeString("Name", PackageName);
                        // Written as UTC so IsScanNecessary can compare it with Created on the
                        // next run.
                        writer.WriteAttributeString("LastScan", XmlConvert.ToString(DateTime.UtcNow,
                            XmlDateTimeSerializationMode.Utc));

                        foreach (AppVItem item in ScannedFiles)
                        {
                            writer.WriteStartElement("software");
                            writer.WriteAttributeString("Name", item.VersionInfo.FileDescription);
                            writer.WriteAttributeString("Manufacturer", item.VersionInfo.CompanyName);

                            // ProductVersion is preferred and FileVersion is the fallback; for an
                            // empty ProductVersion and FileVersion "1.2" the result is "VT-1.2",
                            // and if both are empty no prefix is added.
                            string version = string.IsNullOrEmpty(item.VersionInfo.ProductVersion)
                                ? item.VersionInfo.FileVersion
                                : item.VersionInfo.ProductVersion;

                            if (!string.IsNullOrEmpty(version))
                            {
                                // Virtual tag
                                version = "VT-" + version;
                            }

                            writer.WriteAttributeString("Version", version);
                            writer.WriteAttributeString("Path", item.FullName);
                            writer.WriteAttributeString("Size", XmlConvert.ToString(item.Length));
                            // These times come from the snapshot taken during Scan, not from the
                            // file at save time.
                            writer.WriteAttributeString("Created", XmlConvert.ToString(item.CreationTime));
                            writer.WriteAttributeString("Modified", XmlConvert.ToString(item.LastWriteTime));
                            writer.WriteAttributeString("Language", item.VersionInfo.Language);
                            // Every entry repeats the GUID found by OpenPackage, which links it
                            // back to the package.
                            writer.WriteAttributeString("PackageGUID", this.PackageGuid);
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                    }
                }
                catch
                {
                    Trace("An error ocurred trying to write to XML file '{0}'.", packageDataFile);
                    throw;
                }
            }
        }

        /// <summary>
        /// Copies the file's path, size and times when it is built during Scan, so Save never needs
        /// to touch the FileInfo again.
        /// </summary>
        private class AppVItem
        {
            public string FullName
            {
                get;
                private set;
            }

            public long Length
            {
                get;
                private set;
            }

            public DateTime CreationTime
            {
                get;
                private set;
            }

            public DateTime LastWriteTime
            {
                get;
                private set;
            }

            public FileVersionInfo VersionInfo
            {
                get;
                private set;
            }

            public AppVItem(FileInfo fileInfo, FileVersionInfo versionInfo)
            {
                FullName = fileInfo.FullName;
                // Reading Length can throw for a file that vanished after listing; since this runs
                // inside Scan's try, that file is skipped.
                Length = fileInfo.Length;
                CreationTime = fileInfo.CreationTime;
                LastWriteTime = fileInfo.LastWriteTime;

                VersionInfo = versionInfo;
            }
        }
    }
}
