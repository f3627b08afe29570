/*
 * Writes timestamped text lines to a log file under a Logs folder in the current directory and
 * echoes each line to the console. Create fixes the file name from the hour it runs and makes the
 * folder, so it must run before any write. Each level method tests one bit of LogLevel and passes
 * a tagged line to Log. LogManager's constructor builds the single shared logger that GetLogger
 * hands out to other classes.
 */
using System;
using System.IO;
using System.Windows.Threading;

namespace BkLogger
{
    public class ILog
    {
        private string LogFile;
        /// <summary>
        /// Bit mask of enabled levels: Debug 1, Info 2, Warn 4, Error 8. The default 15 enables all
        /// four; SetLogLevel(10) would keep only Info and Error.
        /// </summary>
        private int LogLevel = 15;

        public bool Create()
        {
            string strLogPath;
            strLogPath = System.Environment.CurrentDirectory + "\\Logs";

            // The name is fixed here and never recomputed, so every later line goes to this one
            // file, e.g. "20240105-14.log", even after the hour changes.
            string timeT = DateTime.Now.ToString("yyyyMMdd-HH");

            LogFile = strLogPath + "\\" + timeT + ".log";

            DirectoryInfo dir = new DirectoryInfo(strLogPath);
            if (dir.Exists == false)
            {
                dir.Create();
            }

            return true;
        }

        public void SetLogLevel(int level)
        {
            LogLevel = level;
        }

        public void Debug(string log)
        {
            if ((LogLevel & 1) == 1)
            {
                Log("[Debug] " + log);
            }
        }

        public void Info(string log)
        {
            if ((LogLevel & 2) == 2)
            {
                Log("[Info] " + log);
            }
        }

        public void Warn(string log)
        {
            if ((LogLevel & 4) == 4)
            {
                Log("[Warn] " + log);
            }
        }

        public void Error(string log)
        {
            if ((LogLevel & 8) == 8)
            {
                Log("[Error] " + log);
            }
        }

        public void Log(string log)
        {
            // The file is reopened in append mode for every line and closed at once, so nothing
            // stays open between calls.
            using (StreamWriter output = new StreamWriter(LogFile, true))
            {
                string line = DateTime.Now.ToString() + " " + log;
                output.WriteLine(line);
                Console.WriteLine(line);
            }
        }

        public void Close() {

        }
    }

    public class LogManager
    {
        /// <summary>
        /// Static and set only by the constructor, so GetLogger returns null until a LogManager has
        /// been created.
        /// </summary>
        private static ILog _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        public LogManager()
        {
            _logger = new ILog();
            _logger.Create();
        }

        public static ILog GetLogger()
        {
            return _logger;
        }
    }
}
