/*
 * Integration tests that run the built scanner through the bash client stub and check its exit
 * code, its console trace and the XML .vap file it writes. Each test instance has its own temp
 * folder, which holds the fake packages and the client state directory passed as APPV_CLIENT_DIR,
 * and Dispose deletes it. A package must be registered with the stub's add command before a launch
 * scans it. The .vap files land in the build output's DATA folder, not the temp folder, and each
 * test uses its own package name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace VirtualSoftwareScan.Tests
{
    // Runs the built scanner under mono as the App-V client would start it, through stubs/appv-client.
    public class ScannerTests : IDisposable
    {
        private static readonly string Root = FindRoot();
        private static readonly string Output = Path.Combine(Root, "src", "vscan", "bin", "Debug", "net48");
        private static readonly string Exe = Path.Combine(Output, "VirtualSoftwareScan.exe");
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets a fresh folder.
        /// </summary>
        private readonly string temp = Directory.CreateTempSubdirectory("vscan-test").FullName;

        private string ClientDir => Path.Combine(temp, "client");

        public void Dispose() => Directory.Delete(temp, true);

        private static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up the parent folders from the test binaries until one contains
            // stubs/appv-client, and treats that folder as the repository root.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "appv-client")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        private (int ExitCode, string Trace) Run(string file, IEnumerable<string> args, IDictionary<string, string> env = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            psi.Environment["APPV_CLIENT_DIR"] = ClientDir;
            // Sends the scanner's trace output to standard error, so it ends up in the returned
            // Trace.
            psi.Environment["MONO_TRACE_LISTENER"] = "Console.Error";
            foreach (KeyValuePair<string, string> pair in env ?? new Dictionary<string, string>())
            {
                psi.Environment[pair.Key] = pair.Value;
            }

            using Process process = Process.Start(psi);
            // Standard output is read asynchronously while standard error is read to the end, so
            // neither pipe can fill up and block the child process.
            var output = process.StandardOutput.ReadToEndAsync();
            string trace = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Trace is standard error followed by standard output, so the assertions search both
            // streams.
            return (process.ExitCode, trace + output.Result);
        }

        /// <summary>
        /// The stub's script path is placed before the given arguments, so the first argument is
        /// the stub command, such as add or launch.
        /// </summary>
        private (int ExitCode, string Trace) Client(params string[] args) =>
            Run("bash", new[] { Path.Combine(Root, "stubs", "appv-client") }.Concat(args));

        // A package folder: an assembly with version info, and a plain text file in a subfolder
        private string MakePackage(string name, bool withFiles = true)
        {
            string dir = Path.Combine(temp, name);
            Directory.CreateDirectory(Path.Combine(dir, "docs"));
            if (withFiles)
            {
                // The scanner executable is copied in as the package's assembly because it is a
                // file with version information.
                File.Copy(Exe, Path.Combine(dir, "app.exe"));
                File.WriteAllText(Path.Combine(dir, "docs", "readme.txt"), "read me");
            }
            return dir;
        }

        private static string VapFile(string name) => Path.Combine(Output, "DATA", name + ".vap");

        [Fact]
        public void ScanWritesEachFileWithThePackageGuid()
        {
            string dir = MakePackage("scan-test");
            Assert.Equal(0, Client("add", "scan-test", dir).ExitCode);

            var (exitCode, trace) = Client("launch", "scan-test", "-debug", "-verbose");

            Assert.Equal(0, exitCode);
            string exe = Path.Combine(dir, "app.exe");
            string text = Path.Combine(dir, "docs", "readme.txt");
            Assert.Contains($"Scanning file '{exe}'", trace);
            Assert.Contains($"Scanning file '{text}'", trace);

            // The GUID is read from the CODEBASE element in the .osd file that the stub's add
            // command wrote.
            string guid = XDocument.Load(Path.Combine(ClientDir, "osd", "scan-test.osd"))
                .Descendants("CODEBASE").Single().Attribute("GUID").Value;
            XElement package = XDocument.Load(VapFile("scan-test")).Root;
            Assert.Equal("scan-test", (string)package.Attribute("Name"));
            var software = package.Elements("software").ToDictionary(e => (string)e.Attribute("Path"));
            Assert.Equal(new[] { exe, text }.OrderBy(p => p), software.Keys.OrderBy(p => p));
            Assert.All(software.Values, e => Assert.Equal(guid, (string)e.Attribute("PackageGUID")));
            Assert.StartsWith("VT-", (string)software[exe].Attribute("Version"));
        }

        [Fact]
        public void ScannedPackageIsSkippedUntilAddedAgain()
        {
            string dir = MakePackage("skip-test");
            Client("add", "skip-test", dir);
            Assert.Equal(0, Client("launch", "skip-test").ExitCode);
            // Snapshot of the first scan's output, used to tell whether later launches rewrite the
            // file.
            byte[] scanned = File.ReadAllBytes(VapFile("skip-test"));

            var (exitCode, trace) = Client("launch", "skip-test", "-debug");
            Assert.Equal(0, exitCode);
            Assert.Contains("already been scanned", trace);
            // Identical bytes show that the second launch left the .vap file alone.
            Assert.Equal(scanned, File.ReadAllBytes(VapFile("skip-test")));

            // Adding the package again makes the next launch scan it anew, and the changed bytes
            // confirm a rewrite.
            Client("add", "skip-test", dir);
            (exitCode, trace) = Client("launch", "skip-test", "-debug");
            Assert.Equal(0, exitCode);
            Assert.Contains("Saving App-V package information.", trace);
            Assert.NotEqual(scanned, File.ReadAllBytes(VapFile("skip-test")));
        }

        [Fact]
        public void PackagesThatCannotBeScannedExitWithOne()
        {
            // An empty package name leaves APPV_VAPPNAME empty.
            var (exitCode, trace) = Client("launch", "", "-debug");
            Assert.Equal(1, exitCode);
            Assert.Contains("doesn't contain a value for APPV_VAPPNAME", trace);

            // Runs mono directly with a name that was never added, while SFT_MNT and the registry
            // point at real client data, so only the registry sub key lookup fails.
            string dir = MakePackage("errors-test");
            Client("add", "errors-test", dir);
            (exitCode, trace) = Run("mono", new[] { Exe, "-debug" },
                new Dictionary<string, string>
                {
                    ["APPV_VAPPNAME"] = "errors-unknown",
                    ["SFT_MNT"] = dir,
                    ["MONO_REGISTRY_PATH"] = Path.Combine(ClientDir, "registry"),
                });
            Assert.Equal(1, exitCode);
            Assert.Contains("Cannot find registry sub key 'errors-unknown'", trace);

            // Only the empty docs folder is created, so the mounted package has no files to scan.
            Client("add", "errors-empty", MakePackage("errors-empty", withFiles: false));
            (exitCode, trace) = Client("launch", "errors-empty", "-debug");
            Assert.Equal(1, exitCode);
            Assert.Contains("Package does not contain any files.", trace);
        }
    }
}
