/*
 * Writes timestamped messages to per-level daily log files and archives earlier days' files into
 * zips. Init stores the level, directory options and retention days, then calls CheckAndZip, which
 * sets the file prefix, rebuilds the file name, deletes old archives and starts zipping earlier
 * logs. LogMessage filters messages by the configured level and appends each entry to several
 * level files. All state is static and shared, so the file-name methods change the prefix and
 * postfix that later calls use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.ComponentModel;
using System.Text;

namespace PellaRel.Common
{
    public static class Log
    {
        /// <summary>
        /// Higher numbers mean more detail. A message is written only when its level is not above
        /// the configured level, so llDisable (0) messages pass at every setting.
        /// </summary>
        public enum LogLevel
        {
            llDisable = 0,
            llTrace = 1,
            llDebug = 2,
            llPanic = 3,
            // Names the other parts log with, on the same four levels.
            Critical = llTrace,
            Error = llTrace,
            ERROR = llTrace,
            Exceptions = llTrace,
            Debug = llDebug,
            DEBUG = llDebug,
            DebugDetailed = llPanic,
            VERY_DETAILED = llPanic
        };

        private static LogLevel logLevel = LogLevel.llPanic;
        private static bool autoCreateLogDirectory = false;
        private static bool createLogDirectoryToUserFolder = false;
        /// <summary>
        /// Ends with a backslash because file paths are built by plain string concatenation with
        /// this value.
        /// </summary>
        private static string logDirectory = Path.GetDirectoryName(Application.ExecutablePath) + @"\Logs" + @"\";
        /// <summary>
        /// {0} is the prefix, {1} the postfix, and %Y%M%D becomes an eight-digit year-month-day
        /// stamp; prefix App and postfix X give App_YYYYMMDD_X.log.
        /// </summary>
        private static string logFileNameTemplate = "{0}_%Y%M%D_{1}.log";
        /// <summary>
        /// Archive name for one day's logs, with the date first. DeletePriorZipFiles relies on the
        /// first ten characters being YYYY-MM-DD.
        /// </summary>
        private static string zipFileNameTemplate = "%Y-%M-%D-{0}-Log.zip";
        /// <summary>
        /// Full paths that failed to zip or delete. ZipPriorFiles ignores them, so its loop cannot
        /// keep choosing the same files.
        /// </summary>
        private static List<string> skippedFiles = new List<string>();

        public static string LogDirectory
        {
            get { return logDirectory; }
        }
        private static string logFilePrefix = "";
        private static string logFilePostfix = "";
        private static string logFile = "";
        private static object logLocker = new object();
        /// <summary>
        /// Maps each prefix to true while a zip pass for it is running, so CheckAndZip does not
        /// start a second pass for the same prefix.
        /// </summary>
        private static Dictionary<string, bool> zipLocked = new Dictionary<string, bool>();
        private static int keepLogsDays = 14;

        public static int KeepLogsDays
        {
            get { return keepLogsDays; }
        }

        public static void Init(LogLevel parLogLevel, bool parAutoCreateLogDirectory, bool parCreateLogDirectoryToUserFolder, int keepDays)
        {
            // Passes no application name and no common application data; both matter only when
            // logs go to the user folder.
            Init(parLogLevel, parAutoCreateLogDirectory, parCreateLogDirectoryToUserFolder, string.Empty, false, keepDays);
        }

        public static void Init(LogLevel parLogLevel, bool parAutoCreateLogDirectory, bool parCreateLogDirectoryToUserFolder,
            string defaultApplicationName, bool isUseCommonApplicationData, int keepDays)
        {
            logLevel = parLogLevel;
            autoCreateLogDirectory = parAutoCreateLogDirectory;
            createLogDirectoryToUserFolder = parCreateLogDirectoryToUserFolder;
            keepLogsDays = keepDays;

            // When set, logs go to a Logs folder under Utils.GetUserDataPath instead of next to
            // the executable. SetLogDirectory can still override this afterwards.
            if (createLogDirectoryToUserFolder)
            {
                logDirectory = Path.Combine(Utils.GetUserDataPath(defaultApplicationName, isUseCommonApplicationData), "Logs") + @"\";
            }

            // Runs with an empty prefix, which resets any earlier prefix. UpdateLogFileName then
            // replaces it with the executable name before the cleanup and zip steps use it.
            CheckAndZip(false);
        }

        public static void Init(int parLogLevel, bool parAutoCreateLogDirectory, bool parCreateLogDirectoryToUserFolder)
        {
            Init(parLogLevel, parAutoCreateLogDirectory, parCreateLogDirectoryToUserFolder, keepLogsDays);
        }

        public static void Init(int parLogLevel, bool parAutoCreateLogDirectory, bool parCreateLogDirectoryToUserFolder, int keepDays)
        {
            LogLevel newLogLevel = LogLevel.llPanic;
            // Values outside the enum fall back to llPanic. A defined number such as 2 is parsed
            // from its string form into the matching level.
            if (Enum.IsDefined(typeof(LogLevel), parLogLevel))
                newLogLevel = (LogLevel)Enum.Parse(typeof(LogLevel), Utils.ToString(parLogLevel));

            Init(newLogLevel, parAutoCreateLogDirectory, parCreateLogDirectoryToUserFolder, keepDays);
        }

        public static void SetLogDirectory(string directoryName)
        {
            if (!directoryName.EndsWith(@"\"))
                directoryName += @"\";
            logDirectory = directoryName;
        }

        /// <summary>
        /// This path lasts only until the name is rebuilt with setDefaultName true, which
        /// SetLogFileNameParams and every LogMessage write do.
        /// </summary>
        public static void SetLogFile(string fullPath)
        {
            logFile = fullPath;
        }

        public static void SetLogFileNameParams(string filePrefix, string filePostfix)
        {
            // A GUID prefix is normalized to 32 uppercase hex digits without braces or dashes, the
            // same form CheckAndZip and GetLogFileName(int, string) produce.
            Guid convId;
            if (Guid.TryParse(filePrefix, out convId))
            {
                filePrefix = convId.ToString("N").ToUpper();
            }

            logFilePrefix = filePrefix;
            logFilePostfix = filePostfix;
            UpdateLogFileName(true);
        }

        public static string GetLogFileName()
        {
            UpdateLogFileName(false);
            return logFile;
        }

        public static string GetLogFileName(int logLevel, string filePrefix = "")
        {
            // Builds the name of one level's file and stores both prefix and postfix in shared
            // state. An empty prefix becomes the executable name, and later calls see these
            // values.
            logFilePostfix = ((LogLevel)logLevel).ToString();

            Guid convId;
            if (Guid.TryParse(filePrefix, out convId))
            {
                filePrefix = convId.ToString("N").ToUpper();
            }

            logFilePrefix = filePrefix;
            UpdateLogFileName(true);
            return logFile;
        }

        private static void UpdateLogFileName(bool setDefaultName)
        {
            if (Utils.IsEmpty(logFilePrefix))
                logFilePrefix = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            if (Utils.IsEmpty(logFilePostfix))
                logFilePostfix = logLevel.ToString();
            // The date comes from the current clock on each rebuild, so writes after midnight go
            // to the new day's file.
            if (Utils.IsEmpty(logFile) || setDefaultName)
            {
                logFile = logDirectory + String.Format(logFileNameTemplate, logFilePrefix, logFilePostfix);
                logFile = logFile.Replace("%Y", DateTime.Now.Year.ToString().PadLeft(4, '0'));
                logFile = logFile.Replace("%M", DateTime.Now.Month.ToString().PadLeft(2, '0'));
                logFile = logFile.Replace("%D", DateTime.Now.Day.ToString().PadLeft(2, '0'));
            }
        } 
    
        private static void ZipPriorFiles()
        {
            // Returns when a pass for this prefix is already running.
            if (zipLocked.ContainsKey(logFilePrefix) && zipLocked[logFilePrefix])
                return;

            //Init temp variable to prevent changing in asynchronous method.
            string _logFilePrefix = logFilePrefix;
            List<string> fileList = new List<string>();
            // For example, prefix App gives App_????????_*.log, which matches any day's file for
            // any level.
            String searchPattern = String.Format(logFileNameTemplate, _logFilePrefix, @"*");
            searchPattern = searchPattern.Replace("%Y%M%D", String.Empty.PadRight(8, '?'));
            BackgroundWorker zipWorker = new BackgroundWorker();
            // No DoWork handler is attached, so the background run ends at once and the scanning
            // and zipping happen in this completion handler.
            zipWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((sender, e) =>
            {
                zipLocked[_logFilePrefix] = true;
                // Each pass archives the files of one earlier day. The loop repeats until the
                // directory is missing or no unskipped file dated before today remains.
                while (true)
                {
                    if (!Directory.Exists(Log.LogDirectory))
                    {
                        break;
                    }

                    // Get current date.
                    String currentDate = DateTime.Now.Year.ToString().PadLeft(4, '0') +
                        DateTime.Now.Month.ToString().PadLeft(2, '0') +
                        DateTime.Now.Day.ToString().PadLeft(2, '0');
                    String[] directoryFiles = Directory.GetFiles(Log.LogDirectory, searchPattern);
                    String logDateString = String.Empty;
                    String fileLogDate;
                    foreach (string fileName in directoryFiles)
                    {
                        if (skippedFiles.Contains(fileName))
                            continue;

                        // Reads the eight date digits right after the prefix and its underscore;
                        // for App_YYYYMMDD_X.log these are characters 4 to 11.
                        fileLogDate = Path.GetFileName(fileName).Substring(_logFilePrefix.Length + 1, 8);
                        // Collecting stops at the first file whose date differs from the day
                        // already chosen. The remaining days are handled by later passes.
                        if (!Utils.IsEmpty(logDateString) && !Utils.SameText(logDateString, fileLogDate))
                            break;
                        // Only days before today are collected. The eight-digit dates compare as
                        // integers in calendar order.
                        if (Utils.ToInt(fileLogDate) < Utils.ToInt(currentDate))
                        {
                            fileList.Add(fileName);
                            logDateString = fileLogDate;
                        }
                    }
                    // Compress files.
                    if (Utils.IsEmpty(logDateString))
                        break;

                    // The archive is named after the collected day: prefix App and day YYYYMMDD
                    // give YYYY-MM-DD-App-Log.zip in the log directory.
                    String zipFileName = String.Format(zipFileNameTemplate, _logFilePrefix);
                    zipFileName = zipFileName.Replace("%Y", logDateString.Substring(0, 4))
                        .Replace("%M", logDateString.Substring(4, 2))
                        .Replace("%D", logDateString.Substring(6, 2));
                    zipFileName = Path.Combine(logDirectory, zipFileName);
                    if (ZipUtils.Compress(zipFileName, fileList.ToArray(), String.Empty))
                    {
                        // Delete processed files.
                        fileList.ForEach((fileName) =>
                        {
                            try
                            {
                                File.Delete(fileName);
                            }
                            catch (Exception ex)
                            {
                                // A file that cannot be deleted is skipped by later passes, and
                                // the failure is reported through LogException and the Windows
                                // event log.
                                skippedFiles.Add(fileName);
                                LogException(ex);
                                LogExceptionToEventLog(ex);
                            }
                        });
                    }
                    else
                    {
                        // Files that could not be zipped are remembered so the loop does not
                        // pick them up again forever.
                        skippedFiles.AddRange(fileList);
                    }
                    fileList.Clear();
                }
                // Released after the loop, so a later CheckAndZip for this prefix may start a new
                // pass.
                zipLocked[_logFilePrefix] = false;
            });
            zipWorker.WorkerReportsProgress = false;
            zipWorker.WorkerSupportsCancellation = false;
            zipWorker.RunWorkerAsync();
        }

        private static void DeletePriorZipFiles(int dayNumber)
        {
            if (!Directory.Exists(LogDirectory))
                return;
            List<string> fileList = new List<string>();
            string zipMask = string.Format(zipFileNameTemplate, logFilePrefix);
            zipMask = zipMask.Replace("%Y", string.Empty.PadRight(4, '?'))
                .Replace("%M", string.Empty.PadRight(2, '?'))
                .Replace("%D", string.Empty.PadRight(2, '?'));
            // The cutoff is today minus dayNumber days. With 14, zips dated before that day are
            // deleted, and a zip dated on the cutoff day is kept.
            DateTime lastDate = DateTime.Now.AddDays(-dayNumber);
            string lastDateString = lastDate.Year.ToString().PadLeft(4, '0') +
                            lastDate.Month.ToString().PadLeft(2, '0') +
                            lastDate.Day.ToString().PadLeft(2, '0');

            string[] Files = Directory.GetFiles(LogDirectory, zipMask);
            foreach (var fileName in Files)
            {
                // The first ten characters, YYYY-MM-DD, lose their dashes to give an eight-digit
                // number that compares with the cutoff.
                string fileShortName = Path.GetFileName(fileName).Substring(0, 10).Replace("-", string.Empty);
                if (Utils.ToInt(fileShortName) < Utils.ToInt(lastDateString))
                    fileList.Add(fileName);
            }

            // Deletion failures are ignored, so such a file is simply tried again at the next
            // cleanup.
            fileList.ForEach((fileName) =>
            {
                try
                {
                    File.Delete(fileName);
                }
                catch { }
            });
        }

        public static void LogMessage(String message, LogLevel Level, string filePrefix = "")
        {
            // For example, with logLevel llDebug (2), llPanic (3) messages are dropped and llTrace
            // (1) messages are kept.
            if (Level > logLevel)
                return;
            message = Utils.RemoveTextIndent(message.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None));
            message = message.Trim();
            
            String messageToJournal = String.Format("[{0}] {1} : {2}",
                Utils.ToString(Level.GetHashCode()),
                DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff"),
                message);
            try
            {
                // Without autoCreateLogDirectory, a missing directory makes AppendText throw, and
                // the error message goes only to the console.
                if (autoCreateLogDirectory && !Directory.Exists(logDirectory))
                    Directory.CreateDirectory(logDirectory);
                lock (logLocker)
                {
                    // Appends the entry to the file of each level from the message's level up to
                    // the configured one. With logLevel llPanic (3), an llTrace (1) message lands
                    // in the level 1, 2 and 3 files, while an llPanic message lands only in the
                    // level 3 file.
                    for (int i = 0; i <= logLevel.GetHashCode(); i++)
                    {
                        if (Level.GetHashCode() <= i)
                        {
                            // Each write rebuilds the file name through GetLogFileName, which also
                            // overwrites the shared prefix and postfix.
                            using (StreamWriter sWriter = File.AppendText(GetLogFileName(i, filePrefix)))
                            {
                                sWriter.WriteLine(messageToJournal);
                                sWriter .Flush();
                            }
                        }
                    }
                }
            }
            catch (Exception writeException)
            {
                Console.WriteLine(writeException.Message);
            } 
        }

        public static void LogMessage(String message, string filePrefix = "")
        {
            // Logs at the most detailed level, so the message is written only when logging is
            // configured at llPanic.
            LogMessage(message, LogLevel.llPanic, filePrefix);
        }

        public static String GetExceptionMessage(Exception e, bool withStack)
        {
            ProcessAggregationException(e);
            StringBuilder journalExceptionMessage = new StringBuilder();
            journalExceptionMessage.AppendLine("Exception:");
            journalExceptionMessage.AppendLine("<<");
            // Walks the inner-exception chain from the outermost exception inward, with a blank
            // line between entries. withStack adds each exception's type, source and stack trace.
            while (e != null)
            {
                journalExceptionMessage.AppendLine("[Message]");
                journalExceptionMessage.AppendLine(e.Message);
                if (withStack)
                {
                    journalExceptionMessage.AppendLine();
                    journalExceptionMessage.AppendLine("[Type]");
                    journalExceptionMessage.AppendLine(e.GetType().ToString());
                    journalExceptionMessage.AppendLine();
                    journalExceptionMessage.AppendLine("[Source]");
                    journalExceptionMessage.AppendLine(e.Source);
                    journalExceptionMessage.AppendLine();
                    journalExceptionMessage.AppendLine("[StackTrace]");
                    journalExceptionMessage.AppendLine(e.StackTrace);
                }
                if (e.InnerException != null)
                {
                    journalExceptionMessage.AppendLine();
                }
                e = e.InnerException;
            }
            journalExceptionMessage.AppendLine(">>");
            return journalExceptionMessage.ToString();
        }

        /// <summary>
        /// Flattens an AggregateException into one message per line, recursing into nested
        /// aggregates and skipping null inner entries. Any other exception yields its own message,
        /// and null yields an empty string.
        /// </summary>
        public static String ProcessAggregationException(Exception exc)
        {
            StringBuilder journalExceptionMessage = new StringBuilder();
            if (exc == null)
            {
                return journalExceptionMessage.ToString();
            }
            AggregateException excAggregation = exc as AggregateException;
            if (excAggregation != null && excAggregation.InnerExceptions != null)
            {
                foreach (Exception item in excAggregation.InnerExceptions)
                {
                    if (item != null)
                    {
                        if (item is AggregateException)
                        {
                            journalExceptionMessage.AppendLine(ProcessAggregationException(item as AggregateException));
                        }
                        else
                        {
                            journalExceptionMessage.AppendLine(item.Message);
                        }
                    }
                }
            }
            else
            {
                journalExceptionMessage.AppendLine(exc.Message);
            }
            return journalExceptionMessage.ToString().Trim();
        }

        public static void LogException(Exception e, string filePrefix = "")
        {
            // Exceptions default to llTrace, the least detailed active level, so they are written
            // whenever logging is set above llDisable.
            LogException(e, LogLevel.llTrace, filePrefix);
        }

        /// <summary>
        /// This parameter shadows the configured level: it is the message's level, which LogMessage
        /// still compares with the static field.
        /// </summary>
        public static void LogException(Exception e, LogLevel logLevel, string filePrefix = "")
        {
            if (e != null)
            {
                LogMessage(GetExceptionMessage(e, true), logLevel, filePrefix);
            }
            else
            {
                LogMessage("Exception: Unknown.", logLevel, filePrefix);
            }
        }

        public static void LogExceptionToEventLog(Exception e)
        {
            try
            {
                // The current prefix doubles as the event source name and is registered under the
                // Application log on first use. Any failure, including that registration, is
                // ignored.
                if (!EventLog.SourceExists(logFilePrefix))
                {
                    EventLog.CreateEventSource(logFilePrefix, "Application");
                }
                EventLog eventLog = new EventLog();
                eventLog.Source = logFilePrefix;
                eventLog.WriteEntry(GetExceptionMessage(e, true), EventLogEntryType.Warning);
            }
            catch { }
        }

        [Obsolete]
        public static void AddListener(LogListener listener) { }
        
        public static void CheckAndZip(bool setDefaultName, string filePrefix = "")
        {
            //If filePrefix is a ConversationID, need remove simbols '{', '-' and '}' in filePrefix
            Guid convId;
            if (Guid.TryParse(filePrefix, out convId))
            {
                filePrefix = convId.ToString("N").ToUpper();
            }

            // The normalized prefix is stored first, because UpdateLogFileName,
            // DeletePriorZipFiles and ZipPriorFiles all read it.
            logFilePrefix = filePrefix;
            UpdateLogFileName(setDefaultName);
            DeletePriorZipFiles(keepLogsDays);
            ZipPriorFiles();
        }
    }

    /// <summary>
    /// Filters trace lines by the level digit that LogMessage writes as the second character of
    /// each entry.
    /// </summary>
    [Obsolete]
    public class LogListener : TextWriterTraceListener
    {
        private Log.LogLevel maxLogLevel;

        public LogListener(Int32 logLevel, string fileName)
            : base(fileName)
        {
            maxLogLevel = Log.LogLevel.llPanic;
            if (Enum.IsDefined(typeof(Log.LogLevel), logLevel))
                maxLogLevel = (Log.LogLevel)Enum.Parse(typeof(Log.LogLevel), Utils.ToString(logLevel));
        }

        public LogListener(Log.LogLevel logLevel, string fileName)
            : base(fileName)
        {
            maxLogLevel = logLevel;
        }

        public override void WriteLine(string message)
        {
            try
            {
                Int32 i;
                // For an entry like "[2] ...", the digit read is 2. Lines without a digit there
                // are dropped, and lines shorter than two characters throw, which is rethrown as a
                // plain Exception.
                if (Int32.TryParse(message.Substring(1, 1), out i))
                {
                    if (i.GetHashCode() <= maxLogLevel.GetHashCode())
                    {
                        base.WriteLine(message);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("The logging operation failed. Error: " + e.Message);
            }
        }
    }

    public class NameValue
    {
        private String mName;
        private String mValue;

        public String Name
        {
            get { return mName; }
            set { mName = value; }
        }
        public String Value
        {
            get { return mValue; }
            set { mValue = value; }
        }

        public NameValue()
        {
        }

        public NameValue(String Name, String Value)
        {
            mName = Name;
            mValue = Value;
        }
    }

    /// <summary>
    /// Logs a start entry when created and a stop entry with the elapsed time, both at llPanic
    /// through LogMessage. Disposing calls Stop, so a using block measures the time of its body.
    /// </summary>
    public class PerformanceMeter : IDisposable
    {
        public static bool EnabledPerformanceLog = true; 

        private static int totalPerformanceID = 0;
        private int performanceID;
        private DateTime startPerformance;
        private DateTime stopPerformance;
        private bool isStopped;

        public PerformanceMeter(string message)
            : this(null, message)
        {
            
        }

        private string createdPerformanceMessage = string.Empty;

        public PerformanceMeter(object instance, string message)
        {
            if (!EnabledPerformanceLog)
                return;

            createdPerformanceMessage = message;
            this.performanceID = PerformanceMeter.totalPerformanceID++;
            var type = string.Empty;

            if (!Utils.IsNull(instance))
            {
                type = "Type = " + instance.GetType().ToString() + ", Hash = " + instance.GetHashCode().ToString();
            }

            this.startPerformance = DateTime.Now;
            Log.LogMessage(".\n<<\nPerformance #" + performanceID.ToString() + ". Start. (" + this.startPerformance.ToString() + "). \nInstance: " + type + "\n" + (!Utils.IsEmpty(message) ? "-- " + message : "") + "\n>>");
        }

        public void Stop()
        {
            Stop(string.Empty);
        }

        public void Stop(string message)
        {
            // Stop runs at most once per instance, so later calls, including Dispose after an
            // explicit Stop, log nothing.
            if (!EnabledPerformanceLog || isStopped)
                return;

            isStopped = true;

            if (Utils.IsEmpty(message))
            {
                message = createdPerformanceMessage;
            }

            stopPerformance = DateTime.Now;
            // DateTime ticks are 100 ns each, so a difference of 25,000,000 ticks is logged as
            // 2500 ms.
            var durationTicks = stopPerformance.Ticks - startPerformance.Ticks;
            var duration = new TimeSpan(durationTicks);
            Log.LogMessage(".\n<<\nPerformance #" + performanceID.ToString() + ". Stop. (" + stopPerformance.ToString() + "). \nDuration: Time = ***  " + Utils.ToString((long)duration.TotalMilliseconds) + " ms  *** (" + duration.ToString() + "), Ticks = " + durationTicks.ToString() + ". \n" + (!Utils.IsEmpty(message) ? "-- " + message : "") + "\n>>");
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }
    }
}
