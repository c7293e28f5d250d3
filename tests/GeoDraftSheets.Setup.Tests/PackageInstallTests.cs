/*
 * Tests the installer on the packages embedded as resources in the Setup assembly. Each package is
 * installed into a fresh temporary root that Dispose deletes. Package reads a resource named by
 * version, AutoCAD year and runtime. Install passes it to InstallerEngine.Install with that root
 * and a callback that returns false. The tests compare installed files with the archive and check
 * that reinstalling keeps a backup. They also check that damaged packages, downgrades and a demo
 * over a full install are refused, and read the installed state back through ProductDetector.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace GeoDraftSheets.Setup.Tests
{
    /// <summary>
    /// Installs the packages embedded in the built Setup assembly per user into a temporary folder.
    /// </summary>
    public sealed class PackageInstallTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "gds-setup-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        private static byte[] Package(int year, string runtime)
        {
            using (Stream stream = typeof(InstallerEngine).Assembly.GetManifestResourceStream("Packages.GeoDraftSheets-" + Program.Version + "-" + year + "-" + runtime + ".zip"))
            using (MemoryStream copy = new MemoryStream()) { stream.CopyTo(copy); return copy.ToArray(); }
        }

        private string Install(byte[] package, int year = 2025, string runtime = "net8.0-windows")
        {
            return InstallerEngine.Install(new MemoryStream(package), year, runtime, Program.Version, root, null, () => false);
        }

        private static void Replace(string file, string from, string to) { File.WriteAllText(file, File.ReadAllText(file).Replace(from, to)); }

        [Fact]
        public void EveryEmbeddedPackageInstallsPerUserWithExactlyItsFiles()
        {
            // Six year and runtime pairs; the count below ties them to the embedded resources, so
            // no embedded package goes untested.
            var pairs = new[] { (2024, "net48"), (2025, "net8.0-windows"), (2025, "net10.0-windows"), (2026, "net8.0-windows"), (2026, "net10.0-windows"), (2027, "net10.0-windows") };
            Assert.Equal(pairs.Length, typeof(InstallerEngine).Assembly.GetManifestResourceNames().Count(n => n.StartsWith("Packages.", StringComparison.Ordinal)));
            foreach (var (year, runtime) in pairs)
            {
                byte[] package = Package(year, runtime);
                string bundle = Install(package, year, runtime);
                string plugins = Path.Combine(root, "Autodesk", "ApplicationPlugins");
                // The bundle goes under root/Autodesk/ApplicationPlugins as
                // GeoDraftSheets{year}.bundle.
                Assert.Equal(Path.Combine(plugins, "GeoDraftSheets" + year + ".bundle"), bundle);
                using (ZipArchive zip = new ZipArchive(new MemoryStream(package)))
                {
                    // checksums.json is not installed, so it is left out of the comparison.
                    ZipArchiveEntry[] files = zip.Entries.Where(e => e.FullName != "checksums.json").ToArray();
                    Assert.Equal(11, files.Length);
                    // Exactly as many files on disk as in the archive, so nothing extra is
                    // installed.
                    Assert.Equal(files.Length, Directory.GetFiles(bundle, "*", SearchOption.AllDirectories).Length);
                    foreach (ZipArchiveEntry entry in files)
                    {
                        using (Stream input = entry.Open()) using (MemoryStream expected = new MemoryStream())
                        {
                            input.CopyTo(expected);
                            // Entry names begin with the bundle folder, so they resolve against
                            // the plug-ins folder.
                            Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(plugins, entry.FullName)));
                        }
                    }
                }
                // ToString(3) keeps three version parts, the form Program.Version is compared in.
                Assert.Equal(Program.Version, InstallerEngine.ReadInstalledVersion(bundle, year).ToString(3));
                // A freshly installed package reports itself as the demo.
                Assert.True(InstallerEngine.IsInstalledDemo(bundle));
            }
        }

        [Fact]
        public void ReinstallingTheSameVersionKeepsTheOldBundleAsBackup()
        {
            byte[] package = Package(2025, "net8.0-windows");
            Install(package);
            string bundle = Install(package);
            // The second install moves the first bundle to root/GeoDraftSheets/Backups under a
            // name starting with the bundle folder name and a dot.
            string backup = Assert.Single(Directory.GetDirectories(Path.Combine(root, "GeoDraftSheets", "Backups")));
            Assert.StartsWith("GeoDraftSheets2025.bundle.", Path.GetFileName(backup));
            Assert.Equal(Program.Version, InstallerEngine.ReadInstalledVersion(backup, 2025).ToString(3));
            Assert.Equal(Program.Version, InstallerEngine.ReadInstalledVersion(bundle, 2025).ToString(3));
        }

        [Fact]
        public void PackageWithOneChangedFileIsRefusedAsDamaged()
        {
            byte[] package = Package(2025, "net8.0-windows");
            using (MemoryStream changed = new MemoryStream())
            {
                changed.Write(package, 0, package.Length);
                // Update mode with leaveOpen true keeps changed usable after the archive is
                // disposed; one byte of OFL.txt is overwritten.
                using (ZipArchive zip = new ZipArchive(changed, ZipArchiveMode.Update, true))
                using (Stream entry = zip.GetEntry("GeoDraftSheets2025.bundle/Contents/Resources/Fonts/OFL.txt").Open()) entry.WriteByte((byte)'#');
                // The checksum check refuses the package and names the changed file relative to
                // the bundle.
                InvalidDataException error = Assert.Throws<InvalidDataException>(() => Install(changed.ToArray()));
                Assert.Equal("Повреждён файл: Contents/Resources/Fonts/OFL.txt", error.Message);
            }
            // A refused package leaves no bundle behind.
            Assert.False(Directory.Exists(InstallerEngine.BundlePath(root, 2025)));
        }

        [Fact]
        public void NewerInstalledVersionRefusesDowngrade()
        {
            byte[] package = Package(2025, "net8.0-windows");
            string bundle = Install(package);
            // The product code, AppVersion and build-info version are all rewritten to a higher
            // version, so every place the installer reads agrees.
            Replace(Path.Combine(bundle, "PackageContents.xml"), InstallerEngine.ProductCode(2025, Program.Version), InstallerEngine.ProductCode(2025, "9.0.0"));
            Replace(Path.Combine(bundle, "PackageContents.xml"), "AppVersion=\"" + Program.Version + "\"", "AppVersion=\"9.0.0\"");
            Replace(Path.Combine(bundle, "build-info.json"), "\"version\": \"" + Program.Version + "\"", "\"version\": \"9.0.0\"");
            Assert.Equal(new Version(9, 0, 0, 0), InstallerEngine.ReadInstalledVersion(bundle, 2025));
            // Installing the older package over it is refused.
            Assert.Contains("Понижение версии запрещено", Assert.Throws<InvalidOperationException>(() => Install(package)).Message);
        }

        [Fact]
        public void FullInstalledBundleBlocksTheDemo()
        {
            byte[] package = Package(2025, "net8.0-windows");
            string bundle = Install(package);
            // Changing the edition from "demo15" to "full" makes the bundle count as a full
            // install.
            Replace(Path.Combine(bundle, "build-info.json"), "\"demo15\"", "\"full\"");
            Assert.False(InstallerEngine.IsInstalledDemo(bundle));
            // The demo package is then refused over the full version.
            Assert.Contains("полная версия", Assert.Throws<InvalidOperationException>(() => Install(package)).Message);
        }

        [Fact]
        public void RefreshInstalledReportsTheInstalledDemo()
        {
            Install(Package(2025, "net8.0-windows"));
            DetectedProduct product = new DetectedProduct { Year = 2025, Supported = true, Selected = true };
            // The per-user root is searched, plus a machine folder under root that holds no
            // plug-in.
            ProductDetector.RefreshInstalled(product, root, Path.Combine(root, "ProgramFiles"));
            // The report gives the version, the demo edition and the per-user profile location.
            Assert.Equal(Program.Version + " · демо · профиль", product.InstalledPluginVersion);
            Assert.False(product.MachinePluginPresent);
            // Refreshing leaves the user's selection as it was.
            Assert.True(product.Selected);
        }
    }
}
