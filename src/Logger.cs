/*
 * Writes timestamped, tagged lines to one log file per local day under a logs folder, and echoes
 * them to the console when running interactively or under a debugger. Info and Error are always
 * written; Debug and Trace are written only when the configured level allows them. One lock
 * serializes file appends and the archive pass. That pass zips each earlier day's file into its
 * own archive, then deletes archives older than the retention period. Write errors are swallowed,
 * so logging never throws into callers.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace ECRService
{
    internal class Logger
    {
        /// <summary>
        /// Higher values mean more output: a message is written when the current minimum is at
        /// least its own level, so Trace enables everything and Info shows only Info and Error.
        /// </summary>
        public enum Level
        {
            Info = 1,
            Debug = 2,
            Trace = 3
        }

        private const string FilePrefix = "ecrservice-";

        private readonly string _logDir;
        private readonly bool _console;
        /// <summary>
        /// It is volatile so that a level set by SetLevel is seen by every thread that checks it
        /// before writing.
        /// </summary>
        private volatile Level _minLevel;
        private readonly object _fileLock = new object();
        /// <summary>
        /// Zero means archives are never deleted.
        /// </summary>
        private int _retentionDays = 30;

        public Logger(string baseDirectory, string minLevel = "DEBUG")
        {
            // A null base directory falls back to the application base, and the logs folder is
            // created up front so the first write does not fail on a missing directory.
            _logDir = Path.Combine(baseDirectory ?? AppDomain.CurrentDomain.BaseDirectory, "logs");
            Directory.CreateDirectory(_logDir);
            _console = Environment.UserInteractive || System.Diagnostics.Debugger.IsAttached;
            SetLevel(minLevel);
        }

        public void SetLevel(string level)
        {
            // Null or empty text maps to Debug, and any text not recognised, such as "INFO" or
            // "WARN", maps to Info.
            if (string.IsNullOrEmpty(level))
            {
                _minLevel = Level.Debug;
                return;
            }

            switch (level.Trim().ToUpperInvariant())
            {
                case "TRACE":
                    _minLevel = Level.Trace;
                    break;
                case "DEBUG":
                    _minLevel = Level.Debug;
                    break;
                default:
                    _minLevel = Level.Info;
                    break;
            }
            Info($"Logger: minimum level set to {_minLevel}");
        }

        public void SetRetentionDays(int days)
        {
            // Negative values are clamped to 0, which turns off archive deletion but not the
            // zipping of earlier days' logs.
            if (days <= 0) days = 0;
            _retentionDays = days;
            Info($"Logger: retention days set to {_retentionDays}");
            try
            {
                RotateOldLogsAndCleanup();
            }
            catch (Exception ex)
            {
                Error("Logger: Error during RotateOldLogsAndCleanup", ex);
            }
        }

        private string GetLogFilePathForDate(DateTime localDate)
        {
            var fileName = FilePrefix + localDate.ToString("yyyyMMdd") + ".log";
            return Path.Combine(_logDir, fileName);
        }

        private string GetLogFilePath()
        {
            // The path is recomputed on every write, so lines written after local midnight go to
            // the next day's file.
            return GetLogFilePathForDate(DateTime.Now);
        }

        private string FormatWithTag(string tag, string message, Exception ex = null)
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var sb = new StringBuilder();
            sb.Append(timestamp).Append(' ').Append('[').Append(tag).Append(']').Append(' ').Append(message);
            if (ex != null)
            {
                // The stack trace goes on the following lines, so one entry can span several
                // lines.
                sb.Append(" Exception: ").Append(ex.GetType().Name).Append(' ').Append(ex.Message);
                sb.AppendLine();
                sb.Append(ex.StackTrace);
            }
            return sb.ToString();
        }

        public void Info(string message)
        {
            Write(FormatWithTag("INF", message));
        }

        public void Error(string message, Exception ex = null)
        {
            Write(FormatWithTag("ERR", message, ex));
        }

        public void Debug(string message)
        {
            if (_minLevel >= Level.Debug)
                Write(FormatWithTag("DBG", message));
        }

        public void Trace(string message)
        {
            if (_minLevel >= Level.Trace)
                Write(FormatWithTag("TRC", message));
        }

        private void Write(string text)
        {
            try
            {
                // Console output happens outside the lock, so console and file order can differ
                // between threads.
                if (_console) Console.WriteLine(text);
                var path = GetLogFilePath();
                lock (_fileLock)
                {
                    File.AppendAllText(path, text + Environment.NewLine);
                }
            }
            catch { }
        }

        // Zips every log file older than today, then removes archives past the retention period.
        private void RotateOldLogsAndCleanup()
        {
            // The lock is reentrant for the same thread, so the Debug, Info and Error calls inside
            // this block can take it again through Write without deadlocking.
            lock (_fileLock)
            {
                var today = DateTime.Now.Date;
                var logFiles = Directory.GetFiles(_logDir, FilePrefix + "*.log").OrderBy(p => p);

                foreach (var logFile in logFiles)
                {
                    try
                    {
                        var fileName = Path.GetFileName(logFile);
                        if (!fileName.StartsWith(FilePrefix) || !fileName.EndsWith(".log"))
                        {
                            Debug($"Logger: Skipping unexpected logfile name '{fileName}'");
                            continue;
                        }

                        // The eight characters after the prefix must be a yyyyMMdd date. A name
                        // too short for them throws, and the per-file catch logs that and moves on
                        // to the next file.
                        var datePart = fileName.Substring(FilePrefix.Length, 8);
                        if (!DateTime.TryParseExact(datePart, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fileDate))
                        {
                            Debug($"Logger: Cannot parse date from logfile '{fileName}', skipping.");
                            continue;
                        }

                        // Today's file is still being appended to, so only earlier days are
                        // archived.
                        if (fileDate.Date >= today)
                        {
                            Debug($"Logger: Skipping current/future logfile '{fileName}'.");
                            continue;
                        }

                        var zipPath = Path.Combine(_logDir, FilePrefix + datePart + ".zip");
                        // An existing archive is never overwritten: with X.zip and X-1.zip already
                        // present, the loop settles on X-2.zip.
                        if (File.Exists(zipPath))
                        {
                            int suffix = 1;
                            var zipBase = Path.Combine(_logDir, FilePrefix + datePart);
                            while (File.Exists(zipPath))
                            {
                                zipPath = zipBase + "-" + suffix + ".zip";
                                suffix++;
                            }
                        }

                        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                        {
                            archive.CreateEntryFromFile(logFile, fileName, CompressionLevel.Optimal);
                        }

                        // The log is deleted only after its archive was written, so a failed zip
                        // leaves the original in place.
                        File.Delete(logFile);
                        Info($"Logger: Archived and removed log '{fileName}' -> '{Path.GetFileName(zipPath)}'");
                    }
                    catch (Exception ex)
                    {
                        Error($"Logger: Failed to archive log '{Path.GetFileName(logFile)}'", ex);
                    }
                }

                if (_retentionDays > 0)
                {
                    try
                    {
                        foreach (var zipFile in Directory.GetFiles(_logDir, FilePrefix + "*.zip"))
                        {
                            var name = Path.GetFileNameWithoutExtension(zipFile);
                            var rest = name.StartsWith(FilePrefix) ? name.Substring(FilePrefix.Length) : null;
                            if (string.IsNullOrEmpty(rest)) continue;

                            // Splitting at the first hyphen strips a collision suffix, so X-2 is
                            // dated the same as X.
                            var datePart = rest.Split(new[] { '-' }, 2)[0];
                            if (!DateTime.TryParseExact(datePart, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var zipDate))
                                continue;

                            // Whole days between today and the archive date must exceed the
                            // retention: with 30 days, an archive 31 days old is deleted and one
                            // 30 days old is kept.
                            if ((DateTime.Now.Date - zipDate.Date).TotalDays > _retentionDays)
                            {
                                try
                                {
                                    File.Delete(zipFile);
                                    Info($"Logger: Deleted archived log '{Path.GetFileName(zipFile)}' older than {_retentionDays} days.");
                                }
                                catch (Exception ex)
                                {
                                    Error($"Logger: Failed deleting archived log '{Path.GetFileName(zipFile)}'", ex);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Error("Logger: Error while cleaning up archived logs.", ex);
                    }
                }
                else
                {
                    Debug("Logger: RetentionDays is 0, skipping archived logs cleanup.");
                }
            }
        }
    }
}
