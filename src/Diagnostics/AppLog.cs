/*
 * Appends timestamped lines to one log file per calendar day under the user's application data
 * folder, and reads them back for display or export. Write builds each line from the time, a
 * bracketed level and the message, plus the exception type and message when one is given, and
 * makes each append under a shared lock. StartSession stores a new random token and writes a
 * SESSION START line carrying it, which FindCurrentSessionStart later searches for to split the
 * current session from earlier history. Without a token, the session reads fall back to the newest
 * START line of any session. Every public member catches all exceptions and returns an empty
 * result, false or nothing, so callers never see I/O failures.
 */
using System;
using System.Globalization;
using System.IO;

namespace RhinoLaserGRBL.Diagnostics
{
    /// <summary>
    /// Lightweight file logger for field troubleshooting. Logs can be read back and exported
    /// without requiring users to attach a debugger or inspect crash dumps.
    /// </summary>
    internal static class AppLog
    {
        /// <summary>
        /// Held by Write around each directory creation and append, so log calls from different
        /// threads are written one at a time; the read methods do not take it.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Recomputed on each access and resolves to ApplicationData\RhinoLaserGRBL\Logs for the
        /// current user.
        /// </summary>
        private static string LogDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoLaserGRBL", "Logs");

        // Unique per plugin session, so the current session can be told apart from earlier ones in the same file.
        private static string _sessionToken=string.Empty;

        public static void Info(string message) => Write("INFO", message, null);
        public static void Warn(string message) => Write("WARN", message, null);
        /// <summary>
        /// Only the exception's type name and message are logged, not its stack trace or inner
        /// exceptions.
        /// </summary>
        public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

        public static void StartSession(string version)
        {
            try
            {
                // The "N" format gives 32 hex digits without hyphens, so the token is a single
                // word inside the START line.
                _sessionToken=Guid.NewGuid().ToString("N");
                Write("SESSION","START "+_sessionToken+" • "+(version??string.Empty),null);
            }
            catch
            {
                // Logging must never interfere with plugin startup.
            }
        }

        public static void EndSession()
        {
            // Skipped when StartSession never set a token, so no END line is written without a
            // matching START.
            try { if(!string.IsNullOrWhiteSpace(_sessionToken))Write("SESSION","END "+_sessionToken,null); }
            catch
            {
                // Logging must never interfere with plugin shutdown.
            }
        }

        /// <summary>
        /// Creates the log directory as a side effect and returns the path even if the file does
        /// not exist yet, or an empty string if the directory cannot be created; the date is read
        /// on each call, so after midnight it names the next day's file.
        /// </summary>
        public static string CurrentLogPath
        {
            get
            {
                try
                {
                    Directory.CreateDirectory(LogDirectory);
                    return Path.Combine(LogDirectory, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        public static string[] ReadTail(int maxLines)
        {
            try
            {
                if (maxLines <= 0) return Array.Empty<string>();

                string[] lines = ReadAllToday();
                if (lines.Length <= maxLines) return lines;

                string[] tail = new string[maxLines];
                Array.Copy(lines, lines.Length-maxLines, tail, 0, maxLines);
                return tail;
            }
            catch
            {
                return Array.Empty<string>();
            }
        }



        /// <summary>
        /// Returns the newest lines of the current session; when today's file has no START line, it
        /// falls back to the plain tail of the whole file.
        /// </summary>
        public static string[] ReadCurrentSession(int maxLines)
        {
            try
            {
                if(maxLines<=0)return Array.Empty<string>();
                string[] lines=ReadAllToday();
                if(lines.Length==0)return Array.Empty<string>();
                int start=FindCurrentSessionStart(lines);
                if(start<0)return Tail(lines,maxLines);
                int count=lines.Length-start;
                int take=Math.Min(maxLines,count);
                string[] result=new string[take];
                // Current session section begins at its SESSION START line.
                // Take the newest lines from that section.
                Array.Copy(lines,lines.Length-take,result,0,take);
                return result;
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Returns up to maxLines lines written before the current session's START line; empty when
        /// no START line is found (-1) or when it is the file's first line (0).
        /// </summary>
        public static string[] ReadPreviousHistoryTail(int maxLines)
        {
            try
            {
                if(maxLines<=0)return Array.Empty<string>();
                string[] lines=ReadAllToday();
                int startCurrent=FindCurrentSessionStart(lines);
                if(startCurrent<=0)return Array.Empty<string>();
                int end=startCurrent;
                int count=Math.Min(maxLines,end);
                string[] result=new string[count];
                Array.Copy(lines,end-count,result,0,count);
                return result;
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Scans from the end so the newest matching START line wins; the search text matches the
        /// "[SESSION] START token" form Write produces from StartSession's message.
        /// </summary>
        private static int FindCurrentSessionStart(string[] lines)
        {
            if(lines==null || lines.Length==0)return -1;
            if(!string.IsNullOrWhiteSpace(_sessionToken))
            {
                for(int i=lines.Length-1;i>=0;i--)
                    if(lines[i].IndexOf("[SESSION] START "+_sessionToken,StringComparison.Ordinal)>=0)return i;
            }
            // Fallback keeps old log files usable if a session token was not set.
            for(int i=lines.Length-1;i>=0;i--)
                if(lines[i].IndexOf("[SESSION] START ",StringComparison.Ordinal)>=0)return i;
            return -1;
        }

        private static string[] ReadAllToday()
        {
            // A missing file means nothing was logged today and reads as an empty array rather
            // than an error.
            string path=CurrentLogPath;
            if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return Array.Empty<string>();
            return File.ReadAllLines(path);
        }

        private static string[] Tail(string[] lines,int maxLines)
        {
            if(lines.Length<=maxLines)return lines;
            string[] tail=new string[maxLines];
            Array.Copy(lines,lines.Length-maxLines,tail,0,maxLines);
            return tail;
        }
        /// <summary>True when the per-user plugin log directory is writable.</summary>
        public static bool CanWrite()
        {
            try
            {
                Directory.CreateDirectory(LogDirectory);
                // Probes by creating and then deleting a small file; a failure at any of the three
                // steps returns false.
                string test=Path.Combine(LogDirectory,".write-test");
                File.WriteAllText(test,"ok");
                File.Delete(test);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies today's log file to the given location. Intended for support/debugging even
        /// when no debugger is attached.
        /// </summary>
        public static bool ExportCurrentLog(string destinationPath)
        {
            try
            {
                string source = CurrentLogPath;
                if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) return false;
                // An existing file at destinationPath is replaced; returns false when nothing has
                // been logged today.
                File.Copy(source, destinationPath, overwrite: true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(LogDirectory);
                    // The name comes from the date at the moment of writing, so entries after
                    // midnight go to a new file and one session can span two files.
                    string file = Path.Combine(LogDirectory, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
                    string line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + level + "] " + (message ?? string.Empty);
                    if (ex != null) line += " | " + ex.GetType().Name + ": " + ex.Message;
                    File.AppendAllText(file, line + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never interfere with plugin operation.
            }
        }
    }
}
