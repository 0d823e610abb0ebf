/*
 * Backs a caption-less first-run window whose confirmation closes it through the base Ok and then
 * runs the scan action given to the constructor, which rejects null.
 */
using System;
using System.Windows;
using PellaRel.Addin.Outlook.Common;

namespace PellaRel.AddIn.Outlook.ViewModels {
  internal class FirstRunViewModel : BaseWindowViewModel {
    #region Fields

    private readonly Action _runScanAction;

    #endregion

    public override string WindowCaption {
      get { return string.Empty; }
    }

    public FirstRunViewModel(Action runScanAction) {
      if (runScanAction == null)
        throw new ArgumentNullException("runScanAction");

      _runScanAction = runScanAction;
    }

    #region Logic

    protected override bool Ok(Window window) {
      // The base result is ignored; true is returned once the scan action has run.
      base.Ok(window);
      _runScanAction();
      return true;
    }

    #endregion
  }
}
