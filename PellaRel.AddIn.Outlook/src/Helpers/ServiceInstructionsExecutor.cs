/*
 * Applies service instructions (clear cache, clear logs, switch logging on or off) once per
 * distinct instructions hash. The last applied hash is persisted in the add-in settings, so later
 * calls with the same instructions do nothing.
 */
using System;
using System.Reflection;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Common;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace PellaRel.AddIn.Outlook.Helpers
{
  public partial class ServiceInstructionsExecutor
  {
    private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

    public ServiceInstructions ServiceInstructions { get; private set; }

    public ServiceInstructionsExecutor(ServiceInstructions serviceInstructions)
    {
      if (serviceInstructions == null)
      {
        throw new Exception("serviceInstructions could not be null");
      }

      ServiceInstructions = serviceInstructions;
    }

    public void Execute(ICacheStorage cacheStorage)
    {
      // A matching hash means these instructions already ran.
      if (Utils.SameText(AddinSettings.Default.LastServiceInstructionsExecutorHash, ServiceInstructions.Hash))
      {
        return;
      }

      try
      {
        if (ServiceInstructions.ClearCache)
        {
          ClearCache(cacheStorage);
        }

        if (ServiceInstructions.ClearLogs)
        {
          ClearLogs();
        }

        // LogsOn wins when both flags are set.
        if (ServiceInstructions.LogsOn)
        {
          EnableLogs();
        }
        else if (ServiceInstructions.LogsOff)
        {
          DisableLogs();
        }
      }
      catch (Exception ex)
      {
        log.Error(ex);
      }

      // The hash is saved even when an action above threw, so a failed set is not retried.
      AddinSettings.Default.LastServiceInstructionsExecutorHash = ServiceInstructions.Hash;
      AddinSettings.Default.Save();
    }

    public void ClearCache(ICacheStorage cacheStorage)
    {
      cacheStorage.Clear();
    }

    /// <summary>
    /// Setting the root level to Warn keeps only warning, error and fatal events. The change
    /// notification lets the repository's listeners pick up the new level.
    /// </summary>
    public void EnableLogs()
    {
      ((Hierarchy)LogManager.GetRepository()).Root.Level = Level.Warn;
      ((Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
    }

    public void DisableLogs()
    {
      ((Hierarchy)LogManager.GetRepository()).Root.Level = Level.Off;
      ((Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
    }
  }
}
