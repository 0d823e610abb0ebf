using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;

namespace PellaRel.AddIn.Outlook.Helpers
{
  public partial class ServiceInstructionsExecutor
  {
    /// <summary>
    /// Empties the current log file of every file appender and deletes its rolled-over backups
    /// (the files named like it with a suffix).
    /// </summary>
    public void ClearLogs()
    {
      foreach (var appender in LogManager.GetRepository().GetAppenders().OfType<FileAppender>())
      {
        var file = appender.File;
        var appendToFile = appender.AppendToFile;

        // Reopening without appending truncates the file.
        appender.AppendToFile = false;
        appender.ActivateOptions();
        appender.AppendToFile = appendToFile;

        // The pattern also matches the log file itself (an empty extension), which stays.
        foreach (var backup in Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + ".*")
          .Where(f => !string.Equals(Path.GetFullPath(f), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase)))
        {
          File.Delete(backup);
        }
      }
    }
  }
}
