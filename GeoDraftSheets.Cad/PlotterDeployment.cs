/*
 * Copies a bundled PC3 plotter configuration and its PMP companion into the printer configuration
 * and description directories named in AutoCAD's Files preferences, and records both SHA-256
 * hashes in a manifest beside the PC3. EnsureInstalled reads and hashes the resources and resolves
 * the targets. Then, under a named mutex, it compares the disk with the manifest: it refuses
 * unowned or edited files and returns early when the installed pair already matches. Otherwise
 * each file becomes a Change that is staged, committed with a backup, and rolled back in reverse
 * order on any failure. Backups are deleted only after every commit succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;

namespace GeoDraftSheets.Cad;

/// <summary>Installs the bundled PDF plotter configuration through the AutoCAD Files preferences.</summary>
internal static class PlotterDeployment
{
    private const string Pc3Name = "GeoDraft PDF.pc3";
    private const string PmpName = "GeoDraft PDF.pmp";
    /// <summary>
    /// The manifest holds exactly three lines: this header, the PC3 hash and the PMP hash.
    /// </summary>
    private const string ManifestName = "GeoDraft PDF.sha256";
    private const string ManifestHeader = "GEODRAFT-PLOTTERS-V1";

    /// <summary>
    /// Returns the PC3 file name. The resource must be named Pc3Name, with its PMP in a "PMP Files"
    /// folder beside it.
    /// </summary>
    internal static string EnsureInstalled(string resourcePc3)
    {
        resourcePc3 = Path.GetFullPath(resourcePc3);
        if (!string.Equals(Path.GetFileName(resourcePc3), Pc3Name, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Недопустимое имя ресурса PC3 GeoDraftSheets.");
        var resourcePmp = Path.Combine(Path.GetDirectoryName(resourcePc3)!, "PMP Files", PmpName);
        AssertNoLinks(resourcePc3); AssertNoLinks(resourcePmp);
        var pcBytes = ReadResource(resourcePc3); var pmpBytes = ReadResource(resourcePmp);
        string pcHash = Hash(pcBytes), pmpHash = Hash(pmpBytes);
        var preferences = Property(Application.Preferences, "Files");
        string pcDir = ConfiguredDirectory(Property(preferences, "PrinterConfigPath"), "PrinterConfigPath");
        string pmpDir = ConfiguredDirectory(Property(preferences, "PrinterDescPath"), "PrinterDescPath");
        string pcPath = Path.Combine(pcDir, Pc3Name), pmpPath = Path.Combine(pmpDir, PmpName), manifest = Path.Combine(pcDir, ManifestName);
        // Paths are uppercased so differently cased spellings of the same pair share one lock, and
        // the name keeps only the first 24 hex digits of the hash.
        string scopeHash = Hash(Encoding.UTF8.GetBytes(pcPath.ToUpperInvariant() + "\n" + pmpPath.ToUpperInvariant())).Substring(0, 24);
        using var mutex = new Mutex(false, "Local\\GeoDraftSheets.Plotters." + scopeHash);
        bool locked = false;
        // Waits up to ten seconds. An abandoned mutex counts as acquired, because the file checks
        // below still guard the install.
        try { if (!(locked = mutex.WaitOne(TimeSpan.FromSeconds(10)))) throw new InvalidOperationException("Другой процесс AutoCAD обновляет профиль GeoDraft PDF. Повторите команду."); }
        catch (AbandonedMutexException) { locked = true; }
        try
        {
            // Checked again after the lock, because the files may have changed while this call was
            // waiting.
            foreach (var v in new[] { pcPath, pmpPath, manifest }) AssertNoLinks(v);
            var currentPc = ExistingHash(pcPath); var currentPmp = ExistingHash(pmpPath); var currentManifest = ExistingHash(manifest);
            // Without a manifest, any existing PC3 or PMP is treated as not installed here and is
            // left untouched.
            if (currentManifest is null) { if (currentPc is not null || currentPmp is not null) throw new InvalidOperationException("В каталогах печати уже существует GeoDraft PDF.pc3/PMP без подтверждённого файла владения. Файлы не перезаписаны."); }
            else
            {
                var lines = File.ReadAllLines(manifest, Encoding.UTF8);
                if (lines.Length != 3 || lines[0] != ManifestHeader || !ValidHash(lines[1]) || !ValidHash(lines[2])) throw new InvalidOperationException("Файл владения профилем GeoDraft PDF повреждён. Профили не изменены: " + manifest);
                // A present file whose hash differs from the manifest counts as a user edit. A
                // missing file passes here and is reinstalled below.
                if ((currentPc is not null && !Same(currentPc, lines[1])) || (currentPmp is not null && !Same(currentPmp, lines[2]))) throw new InvalidOperationException("PC3 или PMP GeoDraft PDF изменён после установки. Пользовательские изменения не перезаписаны; сохраните их под другим именем и восстановите исходную пару.");
                // Only when both files exist and equal the bundled bytes. A missing file hashes to
                // null, which never matches, so the pair is reinstalled.
                if (Same(currentPc!, pcHash) && Same(currentPmp!, pmpHash)) return Pc3Name;
            }
            // Link checks follow creation because the directories may not have existed when
            // ConfiguredDirectory ran.
            Directory.CreateDirectory(pcDir); Directory.CreateDirectory(pmpDir); AssertNoLinks(pcDir); AssertNoLinks(pmpDir);
            // Written without a byte-order mark, in the three-line format that the check above
            // reads back.
            var ownership = new UTF8Encoding(false).GetBytes(ManifestHeader + "\n" + pcHash + "\n" + pmpHash + "\n");
            // The manifest is committed last, so it records ownership only after both plotter
            // files are in place.
            var changes = new[] { new Change(pcPath, pcBytes, currentPc), new Change(pmpPath, pmpBytes, currentPmp), new Change(manifest, ownership, currentManifest) };
            // Every file is staged before any commit, so write failures surface before a target is
            // touched.
            try { foreach (var c in changes) c.Stage(); foreach (var c in changes) c.Commit(); }
            catch (Exception ex)
            {
                // Every change gets a rollback attempt, because errors are collected instead of
                // stopping the loop. Uncommitted changes return at once.
                var failures = new List<string>(); foreach (var c in changes.AsEnumerable().Reverse()) { try { c.RollBack(); } catch (Exception rollback) { failures.Add(rollback.Message); } }
                if (failures.Count > 0) throw new InvalidOperationException("Не удалось обновить профиль печати. Резервные файлы сохранены. " + string.Join(" ", failures), ex);
                throw new InvalidOperationException("Не удалось установить профиль печати GeoDraft PDF; прежние файлы восстановлены. " + ex.Message, ex);
            }
            finally { foreach (var c in changes) c.CleanTemporary(); }
            foreach (var c in changes) c.DeleteCommittedBackup();
            return Pc3Name;
        }
        finally { if (locked) mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Reads the property late-bound by name. A null value or any reflection error becomes an
    /// InvalidOperationException naming the property.
    /// </summary>
    private static object Property(object target, string name)
    {
        try { return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null, CultureInfo.InvariantCulture) ?? throw new InvalidOperationException("Пустое свойство " + name); }
        catch (Exception ex) { throw new InvalidOperationException("Не удалось прочитать настройки печати AutoCAD: " + name, ex); }
    }

    /// <summary>
    /// Accepts one rooted directory. A semicolon-separated list or a relative path is rejected, and
    /// a path naming an existing file is refused.
    /// </summary>
    private static string ConfiguredDirectory(object value, string property)
    {
        string path = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
        if (path == "" || string.IsNullOrWhiteSpace(path) || path.IndexOf(';') >= 0 || !Path.IsPathRooted(path)) throw new InvalidOperationException("В настройке " + property + " требуется один абсолютный каталог.");
        path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
        AssertNoLinks(path); if (File.Exists(path)) throw new InvalidOperationException("Настройка " + property + " указывает на файл вместо каталога.");
        return path;
    }

    private static byte[] ReadResource(string path)
    {
        if (!File.Exists(path)) throw new InvalidOperationException("Не найден ресурс печати: " + path);
        var result = File.ReadAllBytes(path); if (result.Length == 0) throw new InvalidOperationException("Пустой ресурс печати: " + path);
        return result;
    }

    /// <summary>
    /// Walks from the full path up to the root and rejects any existing component that is a reparse
    /// point. Components that do not exist are skipped, so targets can be checked before creation.
    /// </summary>
    private static void AssertNoLinks(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)!)
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Профиль печати не устанавливается через ссылку/junction: " + current);
    }
    /// <summary>
    /// Produces 64 uppercase hex digits. Same ignores case, so lowercase hashes in the manifest
    /// also match.
    /// </summary>
    private static string Hash(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
    private static string? ExistingHash(string path) => File.Exists(path) ? Hash(File.ReadAllBytes(path)) : null;
    private static bool Same(string first, string second) => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    private static bool ValidHash(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// One file replacement: a staged temporary file and a backup sit beside the target under a
    /// unique suffix, and committed records whether the target was changed.
    /// </summary>
    private sealed class Change
    {
        private readonly string target;
        private readonly string staged;
        private readonly string backup;
        private readonly byte[] bytes; private readonly string? oldHash; private readonly string newHash;
        private bool committed;
        internal Change(string target, byte[] bytes, string? oldHash)
        {
            this.target = target; this.bytes = bytes; this.oldHash = oldHash; newHash = Hash(bytes);
            // For example, "GeoDraft PDF.pc3" stages to "GeoDraft PDF.pc3.GD-" plus 32 hex digits
            // plus ".tmp".
            var suffix = ".GD-" + Guid.NewGuid().ToString("N");
            staged = target + suffix + ".tmp"; backup = target + suffix + ".bak";
        }
        /// <summary>
        /// CreateNew fails if the name exists, and Flush(true) pushes the bytes to disk before any
        /// commit.
        /// </summary>
        internal void Stage() { using var stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        internal void Commit()
        {
            // The target must still hash to what was seen earlier. When oldHash is null, both
            // values are null and compare equal, so a file that appeared meanwhile stops the
            // commit.
            AssertNoLinks(target); if (!Same(ExistingHash(target)!, oldHash!)) throw new IOException("Файл изменился во время установки: " + target);
            // A new file is moved into place, and an existing one is replaced while its old
            // content is kept as the backup.
            if (oldHash is null) File.Move(staged, target); else File.Replace(staged, target, backup);
            // Marked committed before verification, so a hash mismatch is still undone by
            // RollBack.
            committed = true; if (!Same(ExistingHash(target)!, newHash)) throw new IOException("Не совпала контрольная сумма после записи: " + target);
        }
        internal void RollBack()
        {
            if (!committed) return; AssertNoLinks(target); string? current = ExistingHash(target);
            // A target that no longer holds the written bytes is left as it is, together with its
            // backup.
            if (current is not null && !Same(current, newHash)) throw new IOException("Файл был изменён другим процессом и сохранён без перезаписи: " + target + ". Резерв: " + backup);
            if (oldHash is null) { if (File.Exists(target)) File.Delete(target); }
            else { AssertNoLinks(backup); if (!Same(ExistingHash(backup)!, oldHash)) throw new IOException("Не подтверждена резервная копия: " + backup); if (File.Exists(target)) File.Replace(backup, target, null); else File.Move(backup, target); }
            committed = false;
        }
        /// <summary>
        /// Errors are swallowed so that cleanup in the finally block cannot hide the original
        /// outcome.
        /// </summary>
        internal void CleanTemporary() { try { if (File.Exists(staged)) { AssertNoLinks(staged); File.Delete(staged); } } catch { } }
        /// <summary>
        /// When there was no previous file, no backup exists and nothing is deleted.
        /// </summary>
        internal void DeleteCommittedBackup() { try { if (committed && File.Exists(backup) && Same(ExistingHash(backup)!, oldHash!)) { AssertNoLinks(backup); File.Delete(backup); } } catch { } }
    }
}
