/*
 * Small Outlook region form hosting the email composer WPF control. The constructor creates its
 * own view model and sets it as the control's DataContext.
 */
using System.Windows.Forms.Integration;
using AddinExpress.OL;
using PellaRel.Addin.Outlook.GUI.Controls;
using PellaRel.AddIn.Outlook.ViewModels;

namespace PellaRel.AddIn.Outlook.Forms
{
  public partial class EmailComposerRegionForm : ADXOlForm
  {
    public EmailComposerRegionForm()
    {
      InitializeComponent();

      // InitializeComponent must run first, because it creates sendEmailInspectorControl.
      DataContext = new EmailComposerRegionViewModel();
      sendEmailInspectorControl.DataContext = DataContext;
    }

    public EmailComposerRegionViewModel DataContext { get; private set; }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
      elementHost = new ElementHost();
      sendEmailInspectorControl = new EmailComposerRegionControl();
      SuspendLayout();
      // 
      // elementHost
      // 
      elementHost.BackColor = System.Drawing.Color.Transparent;
      elementHost.Dock = System.Windows.Forms.DockStyle.Fill;
      elementHost.Location = new System.Drawing.Point(0, 0);
      elementHost.Margin = new System.Windows.Forms.Padding(0);
      elementHost.Name = "elementHost";
      elementHost.Size = new System.Drawing.Size(131, 21);
      elementHost.TabIndex = 0;
      elementHost.Text = "elementHost";
      // 
      // sendEmailInspectorControl
      //
      elementHost.Child = sendEmailInspectorControl;
      // 
      // EmailComposerRegionForm
      // 
      AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      
      ClientSize = new System.Drawing.Size(131, 21);
      Controls.Add(elementHost);
      Location = new System.Drawing.Point(0, 0);
      MinimumSize = new System.Drawing.Size(0, 21);
      Name = "EmailComposerRegionForm";
      
      Text = "SendEmailTopRegion";
      ResumeLayout(false);
    }

    #endregion
  }
}
