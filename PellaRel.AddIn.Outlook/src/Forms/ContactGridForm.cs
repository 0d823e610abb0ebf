/*
 * Form that embeds the contact grid view and binds it to the controller's shared contact grid view
 * model after loading contacts.
 */
using System;
using PellaRel.Addin.Outlook.GUI.Views;
using PellaRel.AddIn.Outlook.ViewModels;

namespace PellaRel.AddIn.Outlook.Forms
{
  partial class ContactGridForm : AddinForm
  {
    public ContactGridForm()
    {
      InitializeComponent();

      EmbeddedElement = new ContactGridView();
    }

    /// <summary>
    /// Replaces AddinForm.OnLoad without calling it, so LoadDataInViewModel does not run for this
    /// form.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
      try
      {
        ContactGridViewModel contactGridViewModel = (AddinModule as AddinModule).Controller.ContactGridViewModel;
        contactGridViewModel.LoadContacts();
        ViewModel = contactGridViewModel;
      }
      catch (Exception ex)
      {
        log.Error(ex);
      }
    }

    void ContactGridForm_Activated(object sender, EventArgs e)
    {

    }
  }
}
