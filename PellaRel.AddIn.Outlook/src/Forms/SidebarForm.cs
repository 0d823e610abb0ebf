/*
 * Form that embeds the sidebar view and shows its window icon only while the form is visible.
 */
using System;
using AddinExpress.OL;
using PellaRel.Addin.Outlook.GUI.Views;
using PellaRel.AddIn.Outlook.ViewModels;
using log4net;

namespace PellaRel.AddIn.Outlook.Forms
{
  partial class SidebarForm : AddinForm
  {
    public SidebarForm()
    {
      InitializeComponent();

      EmbeddedElement = new SidebarView();
    }

    private void SidebarForm_VisibleChanged(object sender, EventArgs e)
    {
      if (Visible == true)
      {
        ShowIcon = true;
      }
      else
      {
        ShowIcon = false;
      }
    }
  }
}
