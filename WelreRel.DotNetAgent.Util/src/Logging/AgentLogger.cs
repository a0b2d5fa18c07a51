/*
 * Buffers formatted log lines in a BlockingCollection, so callers of the log methods don't wait on
 * file writes. Write filters by level, stamps the time, thread and level name, and enqueues the
 * line. One background thread drains the queue in batches and appends them to a per-process file.
 * Level, folder and enable flag can be changed at any time, e.g. by AgentLoggerBootStrapper, and
 * apply from the next call or batch. Shutdown closes the queue and waits briefly for the writer to
 * finish.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.Util;

namespace WelreRel.DotNetAgent.Logging
{
    /// <summary>
    /// The agent's logger. Lines are queued and written by a background thread into one file per
    /// process in the configured log folder.
    /// </summary>
    public class AgentLogger : IAgentLogger
    {
        /// <summary>
        /// Higher numbers are more verbose, and a message is kept when its level is at or below the
        /// current one. At WARN (3), Error (2) is written and Info (4) is dropped; OFF (0) drops
        /// every message.
        /// </summary>
        public const int OFF = 0;
        public const int CRITICAL = 1;
        public const int ERROR = 2;
        public const int WARN = 3;
        public const int INFO = 4;
        public const int DEBUG = 5;

        /// <summary>
        /// Indexed by the level constants, both for parsing names and for the name in each line.
        /// </summary>
        private static readonly string[] LevelNames = { "OFF", "CRITICAL", "ERROR", "WARN", "INFO", "DEBUG" };

        private static readonly AgentLogger instance = new AgentLogger();

        /// <summary>
        /// Process name and id give each process sharing the folder its own file, e.g.
        /// apminsight_MyApp_1234.log.
        /// </summary>
        private static readonly string ProcessLogFileName = string.Format("apminsight_{0}_{1}.log",
            Process.GetCurrentProcess().ProcessName, Process.GetCurrentProcess().Id);

        private readonly BlockingCollection<string> queue = new BlockingCollection<string>();
        private readonly Thread logThread;
        /// <summary>
        /// volatile so a level or folder set on one thread is seen by the writer thread and other
        /// callers.
        /// </summary>
        private volatile int logLevel = GetLogLevel(BasicTypesConstants.LOG_LEVEL_DV);
        private volatile string logDir = BasicTypesConstants.LOG_DIR_DV;

        private AgentLogger()
        {
            LogEnabled = BasicTypesConstants.ENABLE_LOGS_DV;
            // A background thread doesn't keep the process alive at exit.
            logThread = new Thread(WriteLines) { IsBackground = true, Name = "AgentLoggerThread" };
            logThread.Start();
        }

        public static AgentLogger Instance
        {
            get { return instance; }
        }

        public IAgentLogger Log
        {
            get { return this; }
        }

        /// <summary>
        /// The folder of the log file; empty means the logs folder under the agent's app path.
        /// </summary>
        public string LogDir
        {
            get { return logDir; }
            // Null is stored as empty, which LogFile maps to the default folder.
            set { logDir = value ?? string.Empty; }
        }

        /// <summary>
        /// The file this process writes to.
        /// </summary>
        public string LogFile
        {
            get
            {
                // Recomputed for each batch, so a changed LogDir applies from the next batch;
                // GetAppPath also creates the app folder.
                string dir = string.IsNullOrEmpty(logDir) ? Path.Combine(AgentUtility.GetAppPath(), "logs") : logDir;
                return Path.Combine(dir, ProcessLogFileName);
            }
        }

        public static int GetLogLevel(string level)
        {
            int index = Array.IndexOf(LevelNames, (level ?? string.Empty).Trim().ToUpperInvariant());
            // Case and surrounding spaces are ignored, and unknown or null names give INFO; e.g. "
            // debug " gives 5 and "verbose" gives 4.
            return index < 0 ? INFO : index;
        }

        public void UpdateLogLevel(int level)
        {
            // Any value of DEBUG or above enables all levels; 0 or below disables them.
            logLevel = level;
        }

        public bool LogEnabled { get; set; }

        public bool IsLogThreadAlive
        {
            get { return logThread.IsAlive; }
        }

        public bool IsDebugEnabled { get { return IsEnabled(DEBUG); } }
        public bool IsInfoEnabled { get { return IsEnabled(INFO); } }
        public bool IsWarnEnabled { get { return IsEnabled(WARN); } }
        public bool IsErrorEnabled { get { return IsEnabled(ERROR); } }
        public bool IsFatalEnabled { get { return IsEnabled(CRITICAL); } }

        public void Shutdown()
        {
            // After CompleteAdding the writer drains what is queued and ends; the join waits at
            // most five seconds, and later log calls are dropped.
            queue.CompleteAdding();
            logThread.Join(5000);
        }

        public void CriticalError(string message) { Write(CRITICAL, message); }
        public void CriticalErrorFormat(string message, params object[] args) { WriteFormat(CRITICAL, message, args); }
        public void Error(string message) { Write(ERROR, message); }
        public void ErrorFormat(string message, params object[] args) { WriteFormat(ERROR, message, args); }
        public void Warn(string message) { Write(WARN, message); }
        public void WarnFormat(string message, params object[] args) { WriteFormat(WARN, message, args); }
        public void Info(string message) { Write(INFO, message); }
        public void InfoFormat(string message, params object[] args) { WriteFormat(INFO, message, args); }
        public void Debug(string message) { Write(DEBUG, message); }
        public void DebugFormat(string message, params object[] args) { WriteFormat(DEBUG, message, args); }

        private bool IsEnabled(int level)
        {
            return LogEnabled && level <= logLevel;
        }

        private void WriteFormat(int level, string message, object[] args)
        {
            // Formatting is skipped when the level is off.
            if (IsEnabled(level))
            {
                Write(level, string.Format(message, args));
            }
        }

        private void Write(int level, string message)
        {
            // IsAddingCompleted skips the formatting after Shutdown; the catch below covers a
            // Shutdown that lands between this check and Add.
            if (!IsEnabled(level) || queue.IsAddingCompleted)
            {
                return;
            }
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}", DateTime.Now,
                Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString(), LevelNames[level], message);
            try
            {
                queue.Add(line);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void WriteLines()
        {
            // Blocks until a line arrives, and ends once the queue is completed and empty.
            foreach (string line in queue.GetConsumingEnumerable())
            {
                try
                {
                    string file = LogFile;
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    using (StreamWriter writer = File.AppendText(file))
                    {
                        writer.WriteLine(line);
                        string next;
                        // Drains whatever else is queued into the same open file, so a burst costs
                        // one open and close.
                        while (queue.TryTake(out next))
                        {
                            writer.WriteLine(next);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed batch is reported to standard error and its lines are lost; the
                    // loop goes on with the next line.
                    Console.Error.WriteLine("Unable to write the agent log: {0}", ex.Message);
                }
            }
        }
    }
}
