using System.Drawing;
using System.Windows.Forms.Integration;
using AddinExpress.OL;

namespace PellaRel.AddIn.Outlook.Forms
{
  partial class AddinForm
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinForm));
      this.elementHost = new ElementHost();
      this.SuspendLayout();

      this.elementHost.Dock = System.Windows.Forms.DockStyle.Fill;
      this.elementHost.Location = new Point(0, 0);
      this.elementHost.Name = "elementHost";
      this.elementHost.Size = new Size(300, 300);
      this.elementHost.TabIndex = 0;
      this.elementHost.Child = (System.Windows.UIElement)null;

      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.ClientSize = new System.Drawing.Size(300, 300);
      this.Controls.Add(this.elementHost);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Location = new System.Drawing.Point(0, 0);
      this.Name = "AddinForm";
      this.Text = "PellaRel Inbox Insights";
      this.ADXBeforeFormShow += new ADXOlForm.BeforeFormShow_EventHandler(this.AddinForm_ADXBeforeFormShow);
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(AddinForm_FormClosed);
      this.ResumeLayout(false);
    }

    #endregion

    private ElementHost elementHost;
  }
}
