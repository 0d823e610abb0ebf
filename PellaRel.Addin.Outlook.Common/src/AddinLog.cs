/*
 * Routes add-in diagnostics to a log4net logger and, for LogToEventLog, also to the Windows
 * Application event log under a fixed source name. The first LogToEventLog call tries once to
 * register the event source and stores the outcome in isEventLogCreated. Every later event-log
 * write checks that flag first, including the private exception overload. The level methods wrap
 * log4net calls and send any exception thrown by the logger itself to the event log, so they do
 * not throw to the caller.
 */
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PellaRel.Addin.Outlook.Common
{
    public static class AddinLog
    {
        private const string sSource = "PellaRel Inbox Insights";
        private const string sLog = "Application";
        /// <summary>
        /// Set before the write in LogInformationAboutLogFileName, so the file-name entry is
        /// attempted at most once per process.
        /// </summary>
        private static bool isInformationAboutFileNameLogged = false;
        /// <summary>
        /// Tri-state: null means registration was not yet tried, true means the source is usable,
        /// false means registration failed. It is never reset, so false turns off event-log output
        /// for the rest of the process.
        /// </summary>
        private static bool? isEventLogCreated = null;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void LogToEventLog(string message)
        {
            if (!isEventLogCreated.HasValue)
            {
                try
                {
                    // Creating a source needs administrative rights, and SourceExists can also
                    // throw for restricted users; either failure lands in the catch below.
                    if (!EventLog.SourceExists(sSource))
                    {
                        EventLog.CreateEventSource(sSource, sLog);
                    }

                    // This runs inside the try, so if this first entry cannot be written the flag
                    // becomes false and later messages skip the event log.
                    LogInformationAboutLogFileName();

                    isEventLogCreated = true;
                }
                catch
                {
                    isEventLogCreated = false;
                }
            }

            if (isEventLogCreated.HasValue && isEventLogCreated.Value)
            {
                try
                {
                    EventLog.WriteEntry(sSource, message);
                }
                catch
                {
                }
            }

            try
            {
                log.Debug(message);
            }
            catch (Exception ex)
            {
                // Resolves to the private Exception overload, not a recursive call; that overload
                // writes only if registration succeeded.
                LogToEventLog(ex);
            }
        }

        public static void Trace(string message)
        {
            try
            {
                log.Debug(message);
            }
            catch (Exception ex)
            {
                LogToEventLog(ex);
            }
        }

        public static void Info(string message)
        {
            try
            {
                log.Info(message);
            }
            catch (Exception ex)
            {
                LogToEventLog(ex);
            }
        }

        public static void InfoFormat(string message, params object[] args)
        {
            try
            {
                log.InfoFormat(message, args);
            }
            catch (Exception ex)
            {
                LogToEventLog(ex);
            }
        }

        public static void Error(Exception ex)
        {
            try
            {
                log.Error(ex);
            }
            catch (Exception ex1)
            {
                LogToEventLog(ex1);
            }
        }

        public static void Error(string error, Exception ex)
        {
            try
            {
                log.Error(error, ex);
            }
            catch (Exception ex1)
            {
                LogToEventLog(ex1);
            }
        }

        public static void Fatal(string error, Exception ex)
        {
            try
            {
                log.Fatal(error, ex);
            }
            catch (Exception ex1)
            {
                LogToEventLog(ex1);
            }
        }

        private static void LogInformationAboutLogFileName()
        {
            if (!isInformationAboutFileNameLogged)
            {
                isInformationAboutFileNameLogged = true;

                StringBuilder builder = new StringBuilder();
                Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

                // Only the first RollingFileAppender attached to the root logger is reported; with
                // none, the file name is empty.
                var rollingFileAppender = hierarchy.Root.Appenders.OfType<RollingFileAppender>().FirstOrDefault();
                var fileName = rollingFileAppender != null ? rollingFileAppender.File : string.Empty;
                builder.Append(fileName);

                EventLog.WriteEntry(sSource, string.Format("File name: '{0}'. Current directory: '{1}'.", builder.ToString(), Directory.GetCurrentDirectory()));
            }
        }

        /// <summary>
        /// Fallback used when log4net itself throws; if the event source was never registered, or
        /// registration failed, the exception is dropped.
        /// </summary>
        private static void LogToEventLog(Exception ex)
        {
            if (isEventLogCreated.HasValue && isEventLogCreated.Value)
            {
                try
                {
                    EventLog.WriteEntry(sSource, ex.ToString());
                }
                catch
                {
                }
            }
        }
    }
}
