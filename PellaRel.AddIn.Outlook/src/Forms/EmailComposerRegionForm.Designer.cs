using System.Windows.Forms.Integration;
using PellaRel.Addin.Outlook.GUI.Controls;

namespace PellaRel.AddIn.Outlook.Forms
{
  partial class EmailComposerRegionForm
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    private ElementHost elementHost;
    private EmailComposerRegionControl sendEmailInspectorControl;
  }
}
