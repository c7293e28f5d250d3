/*
 * Installs a year-specific plugin bundle from a ZIP stream into either a per-user or a
 * machine-wide ApplicationPlugins folder. The public entry point narrows to InstallScoped, which
 * serializes installers for the same year through a named mutex and checks that AutoCAD processes
 * are closed. It reads and verifies the whole archive in memory against checksums.json, the
 * manifest and the build metadata, then writes the files into a hidden staging folder next to the
 * destination. After re-verifying the staged copy and repeating the pre-checks, it moves any
 * existing bundle to a backup folder and moves the stage into place. On failure before that final
 * move, the backups are moved back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;

namespace GeoDraftSheets.Setup
{
    public static class InstallerEngine
    {
        /// <summary>
        /// Per-file size cap of 32 MiB, applied both to declared ZIP entry lengths and to the bytes
        /// actually read.
        /// </summary>
        private const int MaxFileBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Exact relative paths, under the bundle folder, that a package must contain;
        /// checksums.json must list every one and nothing else, so the length of this array also
        /// fixes the number of files staged.
        /// </summary>
        private static readonly string[] Allowed = new[]
        {
            "PackageContents.xml",
            "build-info.json",
            "Contents/Resources/Fonts/OpenGostTypeB-Regular.ttf",
            "Contents/Resources/Fonts/OFL.txt",
            "Contents/Resources/Fonts/SOURCE.md",
            "Contents/Windows/GeoDraftSheets.Cad.dll",
            "Contents/Windows/GeoDraftSheets.Core.dll",
            "Contents/Windows/GeoDraftSheets.UI.dll",
            "Contents/Resources/Plotters/GeoDraft PDF.pc3",
            "Contents/Resources/Plotters/PMP Files/GeoDraft PDF.pmp",
            "Contents/Docs/GeoDraft-QuickStart.pdf"
        };

        /// <summary>
        /// Public entry point for per-user installation: substitutes the process probe when none is
        /// given and uses Directory.Move, returning the installed bundle path.
        /// </summary>
        public static string Install(Stream zip, int year, string runtime, string expectedVersion, string appDataRoot, Action<string> log, Func<bool> isCadRunning = null)
        {
            return InstallCore(zip, year, runtime, expectedVersion, appDataRoot, log, isCadRunning ?? CadRunning, (s, d) => Directory.Move(s, d));
        }

        /// <summary>
        /// Per-user variant with an injectable directory mover; it passes no Program Files root and
        /// machine set to false, so only the user profile bundle is touched.
        /// </summary>
        internal static string InstallCore(Stream zip, int year, string runtime, string expectedVersion, string appDataRoot, Action<string> log, Func<bool> isCadRunning, Action<string, string> moveDirectory)
        {
            return InstallScoped(zip, year, runtime, expectedVersion, appDataRoot, null, false, log, isCadRunning, moveDirectory);
        }

        /// <summary>
        /// With machine false the bundle goes under appDataRoot, and any existing machine bundle
        /// for the year blocks it; with machine true it goes under programFilesRoot, and a per-user
        /// bundle of the same year is also checked and moved to backup. Returns the destination
        /// path.
        /// </summary>
        internal static string InstallScoped(Stream zip, int year, string runtime, string expectedVersion, string appDataRoot, string programFilesRoot, bool machine,
            Action<string> log, Func<bool> isCadRunning = null, Action<string, string> moveDirectory = null)
        {
            isCadRunning = isCadRunning ?? CadRunning;
            moveDirectory = moveDirectory ?? Directory.Move;
            // Argument checks run before the mutex, so malformed calls fail without waiting on
            // another installer.
            ValidateVariant(year, runtime);
            Version requested = ParseVersion(expectedVersion);
            if (zip == null || !zip.CanRead) throw new ArgumentException("Не удалось прочитать пакет установки.");
            if (string.IsNullOrWhiteSpace(appDataRoot) || !Path.IsPathRooted(appDataRoot)) throw new ArgumentException("Нужен абсолютный путь профиля пользователя.");
            string userRoot = Path.GetFullPath(appDataRoot);
            string byUser = BundlePath(userRoot, year);
            string byMachine = programFilesRoot == null ? null : BundlePath(programFilesRoot, year);
            // Machine mode needs a Program Files root, and its bundle path must not equal the
            // per-user one, compared case-insensitively.
            if (machine && (byMachine == null || string.Equals(byMachine, byUser, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Нужен отдельный абсолютный путь Program Files.");
            string destination = machine ? byMachine : byUser;
            string parent = Path.GetDirectoryName(destination);
            // The mutex name carries the year, so installs of different years can run at the same
            // time while two installs of the same year cannot.
            using (Mutex mutex = new Mutex(false, "Global\\GeoDraftSheets.Setup." + year))
            {
                bool locked = false;
                try
                {
                    // Waits up to ten seconds; an abandoned mutex left by a terminated process
                    // still grants ownership, so it counts as acquired.
                    try { locked = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
                    catch (AbandonedMutexException) { locked = true; }
                    if (!locked) throw new InvalidOperationException("Другой установщик уже обновляет этот пакет. Дождитесь его завершения.");
                    EnsureClosed(isCadRunning);
                    // Only the parent's existing ancestors are checked here; levels that do not
                    // exist yet are skipped by AssertNoLinks.
                    AssertNoLinks(parent, false);
                    if (!machine) EnsureNoMachineBundle(byMachine);
                    // Runs before the archive is read, so a full-version or newer install is
                    // refused without unpacking anything.
                    CheckExisting(destination, year, requested);
                    if (machine) CheckExisting(byUser, year, requested);
                    // The archive is fully read, hashed and validated in memory before anything is
                    // written to disk.
                    Package package = ReadPackage(zip, year, runtime, expectedVersion);
                    SafeLog(log, "Проверены состав и SHA-256 пакета " + year + " / " + runtime + ".");
                    // The parent is checked again after creation because AssertNoLinks skips
                    // missing folders, so any newly created level is only inspected now.
                    Directory.CreateDirectory(parent); AssertNoLinks(parent, false);
                    // The stage sits in the same parent as the destination, so the final
                    // Directory.Move stays on one volume; the GUID keeps concurrent or leftover
                    // stages from colliding.
                    string stage = Child(parent, ".GeoDraftSheets-" + year + "-" + Guid.NewGuid().ToString("N") + ".pending");
                    // Pairs of original bundle path and the backup path it was moved to, in move
                    // order; RestoreBackups walks the list in reverse.
                    List<KeyValuePair<string, string>> backups = new List<KeyValuePair<string, string>>();
                    bool committed = false;
                    Directory.CreateDirectory(stage);
                    try
                    {
                        AssertNoLinks(stage, true);
                        foreach (KeyValuePair<string, byte[]> file in package.Files)
                        {
                            // Child re-normalizes the package path and rejects any result outside
                            // the stage.
                            string target = Child(stage, file.Key);
                            // Ancestors are checked before and after CreateDirectory, so a link at
                            // any newly created level is caught before writing.
                            AssertNoLinks(Path.GetDirectoryName(target), false);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            AssertNoLinks(Path.GetDirectoryName(target), false);
                            // CreateNew makes the write fail if a file already exists at that
                            // path, and Flush(true) pushes the bytes to disk before verification
                            // reads them back.
                            using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            { output.Write(file.Value, 0, file.Value.Length); output.Flush(true); }
                        }
                        // Re-reads every staged file and compares it with the checksum list,
                        // catching changes made between writing and commit.
                        VerifyStage(stage, package);
                        // The closed-process, machine-bundle and existing-version checks are
                        // repeated because time has passed since the first round and the disk may
                        // have changed.
                        EnsureClosed(isCadRunning);
                        if (!machine) EnsureNoMachineBundle(byMachine);
                        CheckExisting(destination, year, requested);
                        if (machine) CheckExisting(byUser, year, requested);
                        // The existing destination is moved aside rather than deleted; backups for
                        // machine installs go under the Program Files root, per-user ones under
                        // the user profile root.
                        Backup(destination, machine
                            ? Child(programFilesRoot, "Autodesk/GeoDraftSheets/Backups")
                            : Child(userRoot, "GeoDraftSheets/Backups"), backups, moveDirectory);
                        if (machine)
                        {
                            // In machine mode the per-user bundle for this year is also moved
                            // away, so only the machine copy remains.
                            Backup(byUser,
                                Child(userRoot, "GeoDraftSheets/Backups"), backups, moveDirectory);
                        }
                        // Last process check, immediately before the move that replaces the
                        // bundle.
                        EnsureClosed(isCadRunning);
                        moveDirectory.Invoke(stage, destination);
                        // Once set, a later failure no longer restores backups and the stage is
                        // not cleaned, since the stage has become the destination.
                        committed = true;
                        SafeLog(log, "Установлено: " + destination);
                        foreach (KeyValuePair<string, string> source in backups) SafeLog(log, "Предыдущая версия сохранена: " + source.Value);
                        return destination;
                    }
                    catch (Exception failure)
                    {
                        // Restoration happens only for failures before the final move; if it
                        // cannot restore everything, it throws its own exception instead of
                        // reaching the rethrow below.
                        if (!committed) RestoreBackups(backups, year, failure, moveDirectory, log);
                        throw;
                    }
                    finally
                    {
                        // Removes a stage left by a failed install, but only after confirming its
                        // name resolves inside the parent, its tree has no links and every file in
                        // it is a package file; otherwise the folder is kept and its path logged.
                        if (!committed && Directory.Exists(stage))
                        {
                            try
                            {
                                // The result is discarded; the call only throws if the stage name
                                // would resolve outside the parent.
                                Child(parent, Path.GetFileName(stage));
                                AssertNoLinks(stage, true);
                                string[] staged = Directory.GetFiles(stage, "*", SearchOption.AllDirectories);
                                if (staged.Any(p => !package.Files.ContainsKey(Relative(stage, p)))) throw new IOException("Обнаружен посторонний файл во временном каталоге.");
                                Directory.Delete(stage, true);
                            }
                            catch (Exception cleanupFailure)
                            {
                                SafeLog(log, "Временный каталог сохранён: " + stage + ". " + cleanupFailure.Message);
                            }
                        }
                    }
                }
                finally { if (locked) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Builds root/Autodesk/ApplicationPlugins/GeoDraftSheets&lt;year&gt;.bundle; for root
        /// C:\Root and year 2025 that gives
        /// C:\Root\Autodesk\ApplicationPlugins\GeoDraftSheets2025.bundle. Root must be absolute.
        /// </summary>
        internal static string BundlePath(string root, int year)
        {
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root)) throw new ArgumentException("Нужен абсолютный путь установки.");
            return Child(root, "Autodesk/ApplicationPlugins/GeoDraftSheets" + year + ".bundle");
        }

        /// <summary>
        /// Refuses a per-user install while a file or folder occupies the machine bundle path; a
        /// null path, meaning no Program Files root was given, skips the check.
        /// </summary>
        private static void EnsureNoMachineBundle(string bundle)
        {
            if (bundle == null) return;
            AssertNoLinks(bundle, false);
            if (File.Exists(bundle) || Directory.Exists(bundle))
                throw new InvalidOperationException("В Program Files уже есть пакет этого года. Для его обновления запустите установщик от имени администратора.");
        }

        /// <summary>
        /// Moves an existing bundle folder into backupRoot under a name built from the bundle
        /// folder name, a UTC timestamp and a GUID, then records the pair so it can be moved back.
        /// A missing destination is skipped and records nothing.
        /// </summary>
        private static void Backup(string destination, string backupRoot, List<KeyValuePair<string, string>> backups, Action<string, string> moveDirectory)
        {
            if (!Directory.Exists(destination)) return;
            AssertNoLinks(backupRoot, false);
            Directory.CreateDirectory(backupRoot);
            AssertNoLinks(backupRoot, false);
            string backup = Child(backupRoot, Path.GetFileName(destination) + "." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "." + Guid.NewGuid().ToString("N"));
            moveDirectory.Invoke(destination, backup);
            backups.Add(new KeyValuePair<string, string>(destination, backup));
        }

        /// <summary>
        /// Moves backups back in reverse order of creation, so with two backups the per-user bundle
        /// is restored before the machine bundle. Each restore needs an empty original location, a
        /// link-free backup tree and a backup that still validates as a package for the year.
        /// Failures are collected and the loop continues; if any remain, the thrown exception lists
        /// the backup paths and wraps the original failure first, then each restore failure. If all
        /// succeed, it returns and the caller rethrows the original error.
        /// </summary>
        private static void RestoreBackups(List<KeyValuePair<string, string>> backups, int year, Exception original, Action<string, string> moveDirectory, Action<string> log)
        {
            List<Exception> restoreFailures = new List<Exception> { original };
            List<string> unrestoredBackups = new List<string>();
            for (int i = backups.Count - 1; i >= 0; i--)
            {
                KeyValuePair<string, string> source = backups[i];
                try
                {
                    AssertNoLinks(source.Key, false);
                    if (Directory.Exists(source.Key) || File.Exists(source.Key)) throw new IOException("Каталог назначения занят: " + source.Key);
                    AssertNoLinks(source.Value, true);
                    ReadInstalledVersion(source.Value, year);
                    moveDirectory.Invoke(source.Value, source.Key);
                    SafeLog(log, "Прежняя версия восстановлена: " + source.Key);
                }
                catch (Exception failure)
                {
                    restoreFailures.Add(failure);
                    unrestoredBackups.Add(source.Value);
                }
            }
            if (unrestoredBackups.Count > 0)
            {
                throw new InvalidOperationException("Не удалось автоматически восстановить все прежние пакеты. Резервные копии: " + string.Join(", ", unrestoredBackups), new AggregateException(restoreFailures));
            }
        }

        /// <summary>
        /// Validates the archive in two passes and returns the bundle files in memory, keyed by
        /// their path inside the bundle. The first pass checks every entry for path shape, links,
        /// duplicates and size; the second lets checksums.json drive which files are read and
        /// hashed. Finally the manifest version must equal the expected version text, the build
        /// metadata must match year, runtime and version, and the edition must be the demo one.
        /// </summary>
        private static Package ReadPackage(Stream stream, int year, string runtime, string version)
        {
            string top = "GeoDraftSheets" + year + ".bundle";
            // leaveOpen is true, so the caller keeps ownership of the stream.
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                // Limits on entry count and declared sizes are checked before any entry is
                // decompressed.
                if (archive.Entries.Count > 2000) throw new InvalidDataException("Слишком много файлов в пакете.");
                // Keys are normalized paths compared case-insensitively, so "A/b.txt" and
                // "a/B.txt" count as the same path and are rejected as duplicates.
                Dictionary<string, ZipArchiveEntry> entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string name = Normalize(entry.FullName);
                    bool directory = entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\");
                    // Rejects links by ZIP external attributes: the low word holds Windows
                    // attributes, where 0x400 is the reparse-point flag, and the high word holds a
                    // Unix mode, where file type 0xA000 is a symbolic link.
                    if ((entry.ExternalAttributes & 0x400) != 0 || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Ссылки внутри ZIP не поддерживаются.");
                    if (entries.ContainsKey(name)) throw new InvalidDataException("Повторный путь в ZIP: " + name);
                    entries.Add(name, entry);
                    total += entry.Length;
                    // Declared sizes are limited to 32 MiB per entry and 128 MiB in total; Read
                    // later enforces that the actual sizes match.
                    if (entry.Length > MaxFileBytes || total > 128L * 1024 * 1024) throw new InvalidDataException("Недопустимый размер пакета.");
                    string topFolder = name.Split('/')[0];
                    // Any top-level .bundle folder must be the one for the requested year, so a
                    // 2025 bundle inside a 2026 install is refused.
                    if (topFolder.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase) && !topFolder.Equals(top, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ZIP содержит пакет другой версии AutoCAD.");
                    // Only entries under the bundle folder are checked against the allowed list;
                    // other entries pass this loop and are used only if they are checksums.json.
                    if (name.StartsWith(top + "/", StringComparison.OrdinalIgnoreCase) || name.Equals(top, StringComparison.OrdinalIgnoreCase))
                    {
                        string inner = name.Length == top.Length ? "" : name.Substring(top.Length + 1);
                        if (directory)
                        {
                            // A directory inside the bundle is accepted only if it is an ancestor
                            // of some allowed file; for example, "Contents/Resources" passes
                            // because "Contents/Resources/Fonts/OFL.txt" starts with
                            // "Contents/Resources/".
                            if (inner.Length > 0 && !Allowed.Any(allowed => allowed.StartsWith(inner + "/", StringComparison.OrdinalIgnoreCase)))
                                throw new InvalidDataException("Посторонний каталог в bundle: " + inner);
                            continue;
                        }
                        if (!Allowed.Contains(inner, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Посторонний файл в bundle: " + inner);
                    }
                }
                ZipArchiveEntry checksums;
                // checksums.json must sit at the archive root, outside the bundle folder.
                if (!entries.TryGetValue("checksums.json", out checksums)) throw new InvalidDataException("Отсутствует checksums.json.");
                HashRecord[] records = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 32 }.Deserialize<HashRecord[]>(Utf8(Read(checksums)));
                // The record count must equal the allowed list length; with the per-record rules
                // below, each allowed file therefore appears exactly once.
                if (records == null || records.Length != Allowed.Length) throw new InvalidDataException("Неверный состав контрольных сумм пакета.");
                Package package = new Package();
                foreach (HashRecord record in records)
                {
                    if (record == null) throw new InvalidDataException("Пустая запись контрольной суммы.");
                    string path = Normalize(record.path);
                    if (!path.StartsWith(top + "/", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Контрольная сумма вне bundle.");
                    string inner = path.Substring(top.Length + 1);
                    // Each record must name an allowed file not yet seen and carry exactly 64 hex
                    // digits.
                    if (!Allowed.Contains(inner, StringComparer.OrdinalIgnoreCase) || package.Files.ContainsKey(inner) || !Regex.IsMatch(record.sha256 ?? "", @"\A[0-9a-fA-F]{64}\z")) throw new InvalidDataException("Некорректная запись контрольной суммы.");
                    ZipArchiveEntry item;
                    if (!entries.TryGetValue(path, out item)) throw new InvalidDataException("Отсутствует файл: " + inner);
                    byte[] bytes = Read(item);
                    // The computed hash is uppercase hex, so the comparison ignores case to accept
                    // lowercase hashes in the list.
                    if (!Hash(bytes).Equals(record.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Повреждён файл: " + inner);
                    package.Files.Add(inner, bytes);
                    package.Hashes.Add(inner, record.sha256);
                }
                // Both files are present here because every allowed path has been loaded above.
                string actualVersion = ValidateManifest(package.Files["PackageContents.xml"], year);
                // Plain string comparison: an expected version "1.2" does not match a manifest
                // AppVersion "1.2.0".
                if (actualVersion != version) throw new InvalidDataException("Версия манифеста не совпадает с установщиком.");
                byte[] metadata = package.Files["build-info.json"];
                ValidateMetadata(metadata, year, runtime, version);
                // Only packages whose build-info.json has edition "demo15" are installed.
                if (!IsDemo(metadata)) throw new InvalidDataException("Требуется пакет демоверсии.");
                return package;
            }
        }

        /// <summary>
        /// Decompresses one entry and refuses output that grows past the declared length or the
        /// per-file cap, as well as output that ends short of the declared length, so a misstated
        /// header size fails here.
        /// </summary>
        private static byte[] Read(ZipArchiveEntry entry)
        {
            if (entry.Length > MaxFileBytes) throw new InvalidDataException("Слишком большой файл.");
            using (Stream stream = entry.Open()) using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (output.Length + read > MaxFileBytes || output.Length + read > entry.Length) throw new InvalidDataException("Некорректная длина файла ZIP.");
                    output.Write(buffer, 0, read);
                }
                if (output.Length != entry.Length) throw new InvalidDataException("Файл ZIP прочитан не полностью.");
                return output.ToArray();
            }
        }

        /// <summary>
        /// Parses the manifest with DTDs prohibited, no resolver and a character cap. It then
        /// requires the ApplicationPackage root named for the year, the year-specific UpgradeCode,
        /// a single ComponentEntry pointing at the Cad DLL, and a single Win64 RuntimeRequirements
        /// entry with matching SeriesMin and SeriesMax. Returns the AppVersion text unchanged.
        /// </summary>
        private static string ValidateManifest(byte[] bytes, int year)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            using (MemoryStream input = new MemoryStream(bytes))
            {
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2097152 };
                using (XmlReader reader = XmlReader.Create(input, settings)) doc.Load(reader);
            }
            XmlElement root = doc.DocumentElement;
            XmlNodeList components = doc.SelectNodes("//ComponentEntry"), runtimes = doc.SelectNodes("//RuntimeRequirements");
            if (root == null || root.Name != "ApplicationPackage" || root.GetAttribute("Name") != "GeoDraftSheets " + year
                || root.GetAttribute("UpgradeCode") != "{EC4A2833-791E-492C-937F-00000000" + year + "}"
                || components.Count != 1 || ((XmlElement)components[0]).GetAttribute("ModuleName") != "./Contents/Windows/GeoDraftSheets.Cad.dll")
                throw new InvalidDataException("Каталог или пакет принадлежит другому приложению. Замена запрещена.");
            // Maps 2024, 2025 and 2026 to their series strings; any other year, such as 2027, gets
            // R26.0.
            string series = year == 2024 ? "R24.3" : year == 2025 ? "R25.0" : year == 2026 ? "R25.1" : "R26.0";
            if (runtimes.Count != 1 || ((XmlElement)runtimes[0]).GetAttribute("SeriesMin") != series || ((XmlElement)runtimes[0]).GetAttribute("SeriesMax") != series || ((XmlElement)runtimes[0]).GetAttribute("OS") != "Win64")
                throw new InvalidDataException("Манифест не соответствует версии AutoCAD x64.");
            string version = root.GetAttribute("AppVersion");
            Version actualVersion = ParseVersion(version);
            string productCode = root.GetAttribute("ProductCode");
            if (!(actualVersion <= new Version(0, 6, 1, 0) && productCode == "{CA26AF95-1EA8-41B3-B889-00000000" + year + "}")
                && productCode != ProductCode(year, version)) throw new InvalidDataException("Код пакета не соответствует версии ГеоДрафта и году AutoCAD.");
            return version;
        }

        /// <summary>
        /// Derives a GUID-shaped product code from the SHA-256 of
        /// "GeoDraftSheets/ProductCode/&lt;year&gt;/&lt;version&gt;". Hex characters 0-7, 8-11,
        /// 13-15, 17-19 and 20-31 fill the groups, and characters 12 and 16 are skipped. The third
        /// and fourth groups start with a fixed 8, giving 8-4-4-4-12 uppercase digits.
        /// </summary>
        internal static string ProductCode(int year, string version)
        {
            string seed = "GeoDraftSheets/ProductCode/" + year.ToString(CultureInfo.InvariantCulture) + "/" + ParseVersion(version);
            string hash = Hash(Encoding.UTF8.GetBytes(seed));
            return "{" + hash.Substring(0, 8) + "-" + hash.Substring(8, 4) + "-8" + hash.Substring(13, 3) + "-8" + hash.Substring(17, 3) + "-" + hash.Substring(20, 12) + "}";
        }

        /// <summary>
        /// Requires product, acadYear, runtime and version keys with matching values. acadYear is
        /// compared as text, so a JSON number 2025 and a string "2025" both match. A null runtime
        /// skips the runtime match, but the recorded runtime must still form a supported pair with
        /// the year.
        /// </summary>
        private static void ValidateMetadata(byte[] bytes, int year, string runtime, string version)
        {
            Dictionary<string, object> values = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 16 }
                .Deserialize<Dictionary<string, object>>(Utf8(bytes));
            if (values == null || !values.ContainsKey("product") || !values.ContainsKey("acadYear") || !values.ContainsKey("runtime") || !values.ContainsKey("version") ||
                Convert.ToString(values["product"]) != "GeoDraftSheets" || Convert.ToString(values["acadYear"]) != year.ToString() ||
                (runtime != null && Convert.ToString(values["runtime"]) != runtime) || Convert.ToString(values["version"]) != version)
                throw new InvalidDataException("Метаданные сборки не соответствуют выбранной версии и среде.");
            ValidateVariant(year, Convert.ToString(values["runtime"]));
        }

        /// <summary>
        /// Confirms that a folder holds this product's bundle for the year and returns its
        /// normalized version. It uses the same manifest and metadata checks as for packages,
        /// without a runtime requirement, and throws if either file is missing or invalid.
        /// </summary>
        internal static Version ReadInstalledVersion(string folder, int year)
        {
            AssertNoLinks(folder, false);
            string manifest = Path.Combine(folder, "PackageContents.xml"), metadata = Path.Combine(folder, "build-info.json");
            AssertNoLinks(manifest, false); AssertNoLinks(metadata, false);
            if (!File.Exists(manifest) || !File.Exists(metadata)) throw new InvalidDataException("Папка назначения не является подтверждённым пакетом GeoDraftSheets.");
            string version = ValidateManifest(ReadMetadataFile(manifest), year);
            ValidateMetadata(ReadMetadataFile(metadata), year, null, version);
            return ParseVersion(version);
        }

        /// <summary>
        /// Reads a whole existing file, refusing anything over 2 MiB before allocating.
        /// </summary>
        private static byte[] ReadMetadataFile(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > 2 * 1024 * 1024) throw new InvalidDataException("Слишком большой файл метаданных существующего пакета.");
                using (BinaryReader reader = new BinaryReader(stream)) return reader.ReadBytes((int)stream.Length);
            }
        }

        /// <summary>
        /// True only when the JSON has an "edition" value equal to the string "demo15"; a missing
        /// key, a value of another type or a null result gives false.
        /// </summary>
        private static bool IsDemo(byte[] metadata)
        {
            Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Utf8(metadata));
            object edition;
            return values != null && values.TryGetValue("edition", out edition) && Equals(edition, "demo15");
        }

        /// <summary>
        /// A missing build-info.json makes the FileMode.Open call throw rather than return false.
        /// </summary>
        internal static bool IsInstalledDemo(string folder)
        {
            string metadata = Path.Combine(folder, "build-info.json"); AssertNoLinks(metadata, false); return IsDemo(ReadMetadataFile(metadata));
        }

        /// <summary>
        /// Allows installing over an existing folder only if it is a demo bundle whose version does
        /// not exceed the requested one. An equal version passes, so reinstalling the same version
        /// replaces it, and a missing destination passes.
        /// </summary>
        private static void CheckExisting(string destination, int year, Version requested)
        {
            AssertNoLinks(destination, true);
            if (File.Exists(destination)) throw new IOException("Путь пакета занят посторонним файлом.");
            if (Directory.Exists(destination) && !IsInstalledDemo(destination)) throw new InvalidOperationException("Здесь уже установлена полная версия ГеоДрафта. Демо можно установить на компьютер без полной версии.");
            if (Directory.Exists(destination) && ReadInstalledVersion(destination, year) > requested) throw new InvalidOperationException("Установлена более новая версия GeoDraftSheets. Понижение версии запрещено.");
        }

        /// <summary>
        /// Counts staged files against the allowed list and compares each file's hash with the
        /// package record, keyed by its path relative to the stage; an extra, missing or altered
        /// file fails.
        /// </summary>
        private static void VerifyStage(string stage, Package package)
        {
            AssertNoLinks(stage, true);
            string[] files = Directory.GetFiles(stage, "*", SearchOption.AllDirectories);
            if (files.Length != Allowed.Length) throw new InvalidDataException("Состав подготовленного пакета изменён.");
            foreach (string file in files)
            {
                string hash;
                if (!package.Hashes.TryGetValue(Relative(stage, file), out hash) || !Hash(File.ReadAllBytes(file)).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Проверка подготовленного пакета не пройдена.");
            }
        }

        /// <summary>
        /// Walks from the full path up to the volume root, rejecting any existing level that is a
        /// reparse point and skipping levels that do not exist. With tree set and an existing
        /// folder, it also walks the whole subtree with a stack and rejects any reparse point
        /// inside, so it never descends through a link.
        /// </summary>
        private static void AssertNoLinks(string path, bool tree)
        {
            string item = Path.GetFullPath(path);
            while (item != null)
            {
                try { if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("Ссылки/junction не поддерживаются: " + item); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                item = Directory.GetParent(item)?.FullName;
            }
            if (!tree || !Directory.Exists(path)) return;
            Stack<string> stack = new Stack<string>(); stack.Push(path);
            while (stack.Count > 0)
            {
                foreach (string entry in Directory.GetFileSystemEntries(stack.Pop()))
                {
                    FileAttributes attr = File.GetAttributes(entry);
                    if ((attr & FileAttributes.ReparsePoint) != 0) throw new IOException("Ссылка внутри пакета: " + entry);
                    if ((attr & FileAttributes.Directory) != 0) stack.Push(entry);
                }
            }
        }

        /// <summary>
        /// Rejects empty, over-512-character and rooted paths, converts backslashes to slashes and
        /// trims trailing slashes. Each segment must be non-empty, not "." or "..", not end in a
        /// dot or space, and contain no control or Windows-reserved characters. It also must not be
        /// a reserved device name before its first dot, so "a\b\" becomes "a/b" while "a//b" and
        /// "nul.txt" are refused.
        /// </summary>
        private static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 512 || path.StartsWith("/") || path.StartsWith("\\")) throw new InvalidDataException("Недопустимый путь в пакете.");
            path = path.Replace('\\', '/').TrimEnd('/');
            foreach (string part in path.Split('/')) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.Any(c => c < 32 || "<>:\"|?*".IndexOf(c) >= 0) || Regex.IsMatch(part.Split('.')[0], @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z", RegexOptions.IgnoreCase)) throw new InvalidDataException("Недопустимый путь в пакете: " + path);
            return path;
        }

        /// <summary>
        /// Combines root with a normalized relative path and requires the full result to start with
        /// root plus a separator, so C:\a is not treated as containing C:\ab\x.
        /// </summary>
        private static string Child(string root, string relative)
        {
            string folder = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, Normalize(relative).Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) throw new IOException("Путь выходит за пределы каталога установки.");
            return full;
        }

        /// <summary>
        /// Strips the root and one separator from a full path and uses forward slashes, giving the
        /// same keys as Package.Files.
        /// </summary>
        private static string Relative(string root, string file) { return file.Substring(Path.GetFullPath(root).TrimEnd('\\', '/').Length + 1).Replace('\\', '/'); }
        private static Version ParseVersion(string text)
        {
            Version parsed;
            if (!Version.TryParse(text, out parsed)) throw new InvalidDataException("Некорректная версия пакета.");
            return new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        }

        /// <summary>
        /// Supported pairs are 2024 with net48, 2025 and 2026 with net8.0-windows or
        /// net10.0-windows, and 2027 with net10.0-windows; everything else throws.
        /// </summary>
        private static void ValidateVariant(int year, string runtime)
        {
            if (year == 2024 && runtime == "net48") return;
            if ((year == 2025 || year == 2026) && (runtime == "net8.0-windows" || runtime == "net10.0-windows")) return;
            if (year == 2027 && runtime == "net10.0-windows") return;
            throw new ArgumentException("Неподдерживаемое сочетание версии AutoCAD и среды .NET.");
        }
        /// <summary>
        /// Removes a leading byte-order-mark character that UTF-8 decoding keeps.
        /// </summary>
        private static string Utf8(byte[] bytes) { return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'); }
        /// <summary>
        /// Returns the SHA-256 as 64 uppercase hex digits with no separators.
        /// </summary>
        private static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }

        /// <summary>
        /// Only reports running processes; nothing is terminated.
        /// </summary>
        private static void EnsureClosed(Func<bool> running)
        {
            if (running.Invoke()) throw new InvalidOperationException("Закройте AutoCAD/Civil 3D и accoreconsole перед установкой. Установщик не завершает процессы.");
        }

        /// <summary>
        /// Looks for acad and accoreconsole by process name and disposes each Process object
        /// returned.
        /// </summary>
        private static bool CadRunning()
        {
            foreach (string name in new[] { "acad", "accoreconsole" })
            {
                Process[] processes = Process.GetProcessesByName(name);
                bool found = processes.Length > 0;
                foreach (Process process in processes) process.Dispose();
                if (found) return true;
            }
            return false;
        }

        /// <summary>
        /// Swallows logger exceptions, so a failing log callback cannot abort an install or replace
        /// the exception being propagated.
        /// </summary>
        private static void SafeLog(Action<string> log, string text) { try { if (log != null) log(text); } catch { } }
        /// <summary>
        /// In-memory package: file bytes and expected hashes, both keyed case-insensitively by path
        /// inside the bundle.
        /// </summary>
        private sealed class Package
        {
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The lowercase property names match the keys in checksums.json, since
        /// JavaScriptSerializer maps them by name.
        /// </summary>
        public sealed class HashRecord { public string path { get; set; } public string sha256 { get; set; } }
    }
}
