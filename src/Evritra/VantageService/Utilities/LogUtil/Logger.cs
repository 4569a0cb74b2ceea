/*
 * Sends each log line to every registered ConsoleWriter whose minimum level the line meets.
 * Setup(name) sets the name stamped into every line, and Setup(writer, level) registers a writer.
 * The six level helpers all go through Write, which formats the line once and then filters it per
 * writer. One lock guards both registration and writing, so lines written through Logger never
 * overlap.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.LogUtil.Writers;

namespace Evritra.VantageService.Utilities.LogUtil
{
    /// <summary>
    /// Process-wide log. Each writer gets the lines at or above its level; lines written before
    /// any writer is set up go nowhere.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Declaration order sets severity, because Write compares enum values; reordering the
        /// members changes which lines each writer receives.
        /// </summary>
        public enum Level
        {
            Trace,
            Debug,
            Info,
            Warn,
            Error,
            Fatal
        }

        private static readonly object Lock = new object();
        private static readonly List<KeyValuePair<ConsoleWriter, Level>> Writers = new List<KeyValuePair<ConsoleWriter, Level>>();
        private static string _name;

        public static void Setup(string name)
        {
            // _name is assigned outside the lock and may still be null, in which case the name
            // slot of the line is empty.
            _name = name;
        }

        public static void Setup(ConsoleWriter writer, Level level)
        {
            lock (Lock)
            {
                // Writers are only ever added. The same writer registered twice receives a
                // qualifying line twice.
                Writers.Add(new KeyValuePair<ConsoleWriter, Level>(writer, level));
            }
        }

        public static void Trace(string message) => Write(Level.Trace, message);
        public static void Debug(string message) => Write(Level.Debug, message);
        public static void Info(string message) => Write(Level.Info, message);
        public static void Warn(string message) => Write(Level.Warn, message);
        public static void Error(string message) => Write(Level.Error, message);
        public static void Fatal(string message) => Write(Level.Fatal, message);

        private static void Write(Level level, string message)
        {
            lock (Lock)
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {_name} [{level}] {message}";
                foreach (var writer in Writers)
                {
                    // Example: a writer registered at Warn gets Warn, Error and Fatal lines and
                    // skips Info, since Info < Warn.
                    if (level >= writer.Value)
                    {
                        writer.Key.Write(line);
                    }
                }
            }
        }
    }
}
