/*
 * Keeps a demo period in two files in one directory. A lock file serializes access across sessions
 * and, once its single marker byte is written, records that the period has been started. A state
 * file stores the start and last-seen UTC ticks plus a SHA-256 hex checksum of those fields. Check
 * takes the lock, validates both files, detects the clock moving backwards, advances last-seen
 * through an atomic temp-file swap, and reports the status and whole days left. Any expected I/O
 * or format failure becomes a status value instead of an exception.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GeoDraftSheets.Cad
{
    /// <summary>
    /// Carries the outcome of a check. ExpiresUtc is set for Active, Expired and ClockRollback.
    /// DaysLeft is non-zero only for Active.
    /// </summary>
    internal readonly struct DemoTrialResult
    {
        internal DemoTrialStatus Status { get; }
        internal int DaysLeft { get; }
        internal DateTime ExpiresUtc { get; }

        internal DemoTrialResult(DemoTrialStatus status, DateTime expiresUtc = default, int daysLeft = 0)
        {
            Status = status;
            ExpiresUtc = expiresUtc;
            DaysLeft = daysLeft;
        }
    }

    internal sealed class DemoTrialStore
    {
        internal const string StateFileName = "period.dat";
        internal const string LockFileName = "period.lock";
        private const string Format = "GEODRAFT-TRIAL-1";
        private const byte InitializedMarker = 71;
        private const long DurationTicks = TimeSpan.TicksPerDay * 15L;
        private readonly string directory;
        private readonly Func<DateTime> utcNow;
        private readonly TimeSpan lockWait;

        internal DemoTrialStore(string directory, Func<DateTime> utcNow, TimeSpan? lockWait = null)
        {
            this.directory = directory;
            this.utcNow = utcNow;
            // Bounds how long Check retries a lock held by another process before reporting Busy.
            this.lockWait = lockWait ?? TimeSpan.FromSeconds(2);
        }

        internal DemoTrialResult Check()
        {
            try
            {
                Directory.CreateDirectory(directory);
                // The lock stream is opened with no sharing and held for the whole check, so
                // reading, writing and setting the marker happen as one step across processes.
                using (FileStream marker = AcquireLock())
                {
                    if (marker == null) return new DemoTrialResult(DemoTrialStatus.Busy);
                    // An empty lock file means no period has started yet. Once the marker byte
                    // exists, a missing state file is reported as corruption instead of starting a
                    // new period.
                    bool initialized = marker.Length != 0;
                    if (initialized && (marker.Length != 1 || marker.ReadByte() != InitializedMarker))
                        return new DemoTrialResult(DemoTrialStatus.InvalidState);

                    DateTime now = utcNow();
                    // The injected clock must return UTC with positive ticks, because the ticks
                    // are compared and stored directly.
                    if (now.Kind != DateTimeKind.Utc || now.Ticks <= 0)
                        return new DemoTrialResult(DemoTrialStatus.InvalidState);

                    string path = Path.Combine(directory, StateFileName);
                    bool exists = true;
                    long started, lastSeen;
                    // On a first run with an empty marker, a missing state file starts the period
                    // at the current time. The exception filter sends the initialized case to the
                    // InvalidState handler below.
                    try { Read(path, out started, out lastSeen); }
                    catch (FileNotFoundException) when (!initialized)
                    {
                        exists = false;
                        started = lastSeen = now.Ticks;
                    }
                    catch (FileNotFoundException) { return new DemoTrialResult(DemoTrialStatus.InvalidState); }
                    catch (InvalidDataException) { return new DemoTrialResult(DemoTrialStatus.InvalidState); }

                    // Guards the addition below. Without it, a start near the DateTime maximum
                    // would make the constructor throw, and that would surface as StateUnavailable
                    // instead.
                    if (started > DateTime.MaxValue.Ticks - DurationTicks)
                        return new DemoTrialResult(DemoTrialStatus.InvalidState);
                    DateTime expires = new DateTime(started + DurationTicks, DateTimeKind.Utc);
                    // A clock earlier than the last recorded run is refused without updating the
                    // file, so setting the date back cannot extend the period.
                    if (now.Ticks < lastSeen)
                        return new DemoTrialResult(DemoTrialStatus.ClockRollback, expires);
                    // The file is rewritten only when it is new or time has advanced, so repeated
                    // checks within the same tick do no write.
                    if (!exists || now.Ticks > lastSeen)
                        Write(path, exists, started, now.Ticks);
                    if (!initialized)
                    {
                        marker.WriteByte(InitializedMarker);
                        marker.Flush(true);
                    }

                    long remaining = expires.Ticks - now.Ticks;
                    if (remaining <= 0)
                        return new DemoTrialResult(DemoTrialStatus.Expired, expires);
                    // Days round up. For example, 1.5 days remaining gives (1.5 + 1 day − 1 tick)
                    // / 1 day = 2, exactly one day gives 1, and a single tick gives 1.
                    return new DemoTrialResult(DemoTrialStatus.Active, expires,
                        (int)((remaining + TimeSpan.TicksPerDay - 1) / TimeSpan.TicksPerDay));
                }
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException
                || ex is CryptographicException || ex is ArgumentException || ex is NotSupportedException)
            {
                // Path, permission and I/O errors from any step, including lock acquisition, end
                // here.
                return new DemoTrialResult(DemoTrialStatus.StateUnavailable);
            }
        }

        private FileStream AcquireLock()
        {
            string path = Path.Combine(directory, LockFileName);
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32 || (ex.HResult & 0xFFFF) == 33)
                {
                    // Only sharing and lock violation errors are retried, every 25 ms. Any other
                    // IOException propagates to Check's handler.
                    if (watch.Elapsed >= lockWait) return null;
                    Thread.Sleep(25);
                }
            }
        }

        private static void Read(string path, out long started, out long lastSeen)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length bounds reject truncated or oversized files before they are parsed.
                if (stream.Length < 80 || stream.Length > 160) throw new InvalidDataException();
                using (StreamReader reader = new StreamReader(stream, Encoding.ASCII, false))
                {
                    string[] parts = reader.ReadToEnd().Split('|');
                    // The state is valid only when there are exactly four fields and the format
                    // tag matches. NumberStyles.None rejects signs and whitespace, and the ticks
                    // must satisfy 0 < started ≤ lastSeen ≤ DateTime.MaxValue. The checksum,
                    // recomputed over the first three fields, must match the fourth field exactly.
                    if (parts.Length == 4 && parts[0] == Format
                        && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out started)
                        && long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out lastSeen)
                        && started > 0 && lastSeen >= started && lastSeen <= DateTime.MaxValue.Ticks
                        && string.Equals(parts[3], Checksum(Format + "|" + parts[1] + "|" + parts[2]), StringComparison.Ordinal)) return;
                    throw new InvalidDataException();
                }
            }
        }

        private static void Write(string path, bool exists, long started, long lastSeen)
        {
            string value = Format + "|" + started.ToString(CultureInfo.InvariantCulture)
                + "|" + lastSeen.ToString(CultureInfo.InvariantCulture);
            byte[] bytes = Encoding.ASCII.GetBytes(value + "|" + Checksum(value));
            // The GUID name keeps the pending file unique. It is flushed to disk, then swapped in
            // with Replace when the state exists or Move when it is new, so readers see either the
            // old file or the complete new one.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (exists) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Returns the SHA-256 of the ASCII text as 64 uppercase hex characters, the form Read
        /// compares against ordinally.
        /// </summary>
        private static string Checksum(string value)
        {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.ASCII.GetBytes(value))).Replace("-", "");
        }
    }
}
