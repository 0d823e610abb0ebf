namespace PellaRel.AddIn.Outlook.Forms
{
  partial class SidebarForm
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
      this.SuspendLayout();

      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.ClientSize = new System.Drawing.Size(300, 300);
      this.Location = new System.Drawing.Point(0, 0);
      this.Name = "SidebarForm";
      this.VisibleChanged += new System.EventHandler(this.SidebarForm_VisibleChanged);

      this.ResumeLayout(false);
    }

    #endregion
  }
}
