/*
 * Checks that the executor's log clearing acts on the file behind a rolling appender attached to
 * the root logger of the add-in assembly's log4net repository. The test builds a throwaway folder
 * holding a current log and one backup, attaches the appender, and runs ClearLogs. Whatever the
 * asserts do, it then detaches and closes the appender and deletes the folder.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.AddIn.Outlook.Helpers;
using Xunit;

namespace PellaRel.Tests.AddIn
{
    public class ServiceInstructionsExecutorTests
    {
        /// <summary>
        /// The CRM's "clear logs" instruction empties the add-in's log file and deletes its
        /// rolled-over backups.
        /// </summary>
        [Fact]
        public void ClearLogs_EmptiesTheLogFileAndDeletesItsBackups()
        {
            // A GUID in the name keeps runs from sharing files; the "N" format gives 32 hex digits
            // with no dashes.
            var folder = Path.Combine(Path.GetTempPath(), "PellaRelLogs" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "addin.log");
            File.WriteAllText(file, "current");
            // The ".1" suffix is how a log4net rolling appender names its first rolled-over
            // backup, so ClearLogs has one to delete.
            File.WriteAllText(file + ".1", "older");

            var appender = new RollingFileAppender { File = file, AppendToFile = true, Layout = new PatternLayout("%message%newline") };
            // ActivateOptions applies the properties set above, and a log4net appender needs it
            // before it is used.
            appender.ActivateOptions();
            // The repository is looked up by the executor's assembly, so the appender sits where
            // that assembly's loggers write.
            var root = ((Hierarchy)LogManager.GetRepository(typeof(ServiceInstructionsExecutor).Assembly)).Root;
            root.AddAppender(appender);
            try
            {
                new ServiceInstructionsExecutor(new ServiceInstructions()).ClearLogs();

                Assert.Equal(0, new FileInfo(file).Length);
                Assert.False(File.Exists(file + ".1"));
            }
            finally
            {
                // The appender is removed from the root before it is closed, so no logger writes
                // through a closed appender. It must let go of the file before the folder can be
                // deleted.
                root.RemoveAppender(appender);
                appender.Close();
                Directory.Delete(folder, true);
            }
        }
    }
}
