using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FFMetrics
{
    /// <summary>
    /// Severity, lowest first; INFO is the default value.
    /// </summary>
    public enum LogLevel
    {
        DEBUG = -1,
        INFO = 0,
        WARNING = 1,
        ERROR = 2,
    }

    /// <summary>
    /// The program log. Writes while Init has given no logger are kept and written through the
    /// logger that Init receives, at its level; writes after Close reopen the file.
    /// </summary>
    public static class Log
    {
        private static Logger Logger;
        private static string Executable;
        private static bool LogCommands;
        private static readonly List<Tuple<LogLevel, string[]>> Pending = new List<Tuple<LogLevel, string[]>>();

        public static void Init(Logger logger, string executable, bool logCommands)
        {
            Logger?.Close();
            Executable = executable;
            LogCommands = logCommands;
            lock (Pending)
            {
                Logger = logger;
                if (logger != null)
                {
                    Pending.ForEach(line => logger.Write(line.Item1, line.Item2));
                    Pending.Clear();
                }
            }
        }

        public static void Write(LogLevel level, params string[] parts)
        {
            lock (Pending)
            {
                if (Logger == null)
                {
                    Pending.Add(Tuple.Create(level, parts));
                }
                else
                {
                    Logger.Write(level, parts);
                }
            }
        }

        /// <summary>
        /// Whether the logger is the program log's own, which cannot report its own errors.
        /// </summary>
        internal static bool IsOwn(Logger logger)
        {
            return logger == Logger;
        }

        /// <summary>
        /// Logs a command line, prefixed by the executable, when commands are logged.
        /// </summary>
        public static void WriteCommand(string args)
        {
            if (LogCommands)
            {
                Logger?.Line("CMD", Executable + " " + args);
            }
        }

        public static void Close()
        {
            Logger?.Close();
        }
    }

    /// <summary>
    /// A thread-safe line writer to one file; with no file it writes nothing. The file is opened
    /// on the first write (truncated unless append) and reopened for appending after Close.
    /// </summary>
    public class Logger
    {
        private readonly LogLevel Level;
        private readonly string FS;
        private readonly bool Decorate;
        private bool Append;
        private bool IsHeaderWritten;
        private bool IsErrorLogged;
        private StreamWriter Writer;

        public Logger(LogLevel level, string fs, bool append, bool decorate = false)
        {
            Level = level;
            FS = fs;
            Append = append;
            Decorate = decorate;
        }

        public bool IsEmpty()
        {
            lock (this)
            {
                return string.IsNullOrEmpty(FS) || !File.Exists(FS) || new FileInfo(FS).Length == 0;
            }
        }

        public void Write(LogLevel level, params string[] parts)
        {
            if (level >= Level)
            {
                Line(level.ToString(), string.Join(" ", parts));
            }
        }

        /// <summary>
        /// One row of fields, after the date and time unless addDateTime is false.
        /// </summary>
        public void Log(List<string> fields, char separator = '\t', bool addDateTime = true)
        {
            Line(null, (addDateTime ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + separator : "") + string.Join(separator.ToString(), fields));
        }

        /// <summary>
        /// One frame row: the frame number, then the values; the first row is preceded by a
        /// header of frameColumnName and the keys.
        /// </summary>
        public void LogCSV(DataDictionary frame, int frameNo, string frameColumnName, char separator)
        {
            var keys = new List<string>(frame.Keys);
            lock (this)
            {
                if (!IsHeaderWritten)
                {
                    IsHeaderWritten = true;
                    Line(null, frameColumnName + separator + string.Join(separator.ToString(), keys));
                }
                var row = new StringBuilder(frameNo.ToString(CultureInfo.InvariantCulture));
                foreach (string key in keys)
                {
                    row.Append(separator).Append(Convert.ToString(frame[key], CultureInfo.InvariantCulture));
                }
                Line(null, row.ToString());
            }
        }

        /// <summary>
        /// All frames: a header with frameNoKey first and the first frame's other keys, then one
        /// row per frame in that order.
        /// </summary>
        public void LogCSV(List<DataDictionary> frames, string frameNoKey, char separator)
        {
            if (frames.Count == 0)
            {
                return;
            }
            var keys = new List<string>() { frameNoKey };
            foreach (string key in frames[0].Keys)
            {
                if (key != frameNoKey)
                {
                    keys.Add(key);
                }
            }
            lock (this)
            {
                IsHeaderWritten = true;
                Line(null, string.Join(separator.ToString(), keys));
                foreach (DataDictionary frame in frames)
                {
                    var row = new List<string>();
                    foreach (string key in keys)
                    {
                        row.Add(frame.ContainsKey(key) ? Convert.ToString(frame[key], CultureInfo.InvariantCulture) : "");
                    }
                    Line(null, string.Join(separator.ToString(), row));
                }
            }
        }

        /// <summary>
        /// Writes one line, with the time and the tag first when decorated. A file that cannot
        /// be written is skipped; the first failure goes to the program log, unless this is its
        /// own logger.
        /// </summary>
        internal void Line(string tag, string text)
        {
            if (string.IsNullOrEmpty(FS))
            {
                return;
            }
            lock (this)
            {
                try
                {
                    if (Writer == null)
                    {
                        Writer = new StreamWriter(FS, Append, new UTF8Encoding(false)) { AutoFlush = true };
                        Append = true;
                    }
                    Writer.WriteLine(Decorate ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + tag + "] " + text : text);
                }
                catch (Exception e)
                {
                    if (!IsErrorLogged && !FFMetrics.Log.IsOwn(this))
                    {
                        IsErrorLogged = true;
                        FFMetrics.Log.Write(LogLevel.ERROR, "Cannot write " + FS + ": " + e.Message);
                    }
                }
            }
        }

        public void Close()
        {
            lock (this)
            {
                Writer?.Dispose();
                Writer = null;
            }
        }
    }
}
