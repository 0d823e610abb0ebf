/*
 * Edits a person entity from a CRM entity model and prefills its Email1 field with the model's
 * primary email. OK passes the save task and a callback to GUIContext; the callback sets IsCreated
 * and closes the window.
 */
using System.Windows;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;

namespace PellaRel.AddIn.Outlook.ViewModels
{
    internal class PersonViewModel : BaseWindowViewModel
    {
        public bool IsCreated { get; private set; }
        private readonly ICrmEntityModel model;

        public CrmEntity Person
        {
            get { return model.CrmEntity; }
        }

        public override string WindowCaption
        {
            get { return "Person"; }
        }

        public PersonViewModel(ICrmEntityModel model)
        {
            this.model = model;
            // The model must also implement IPersonModel; otherwise the "as" cast yields null and
            // this line throws.
            Person.Set("Email1", (model as IPersonModel).PrimaryEmail);
        }

        protected override bool Ok(Window window)
        {
            GUIContext.ExecuteAndWaitInWindowContext(model.Save(), window, () =>
            {
                IsCreated = true;
                base.Ok(window);
            });
            return true;
        }
    }
}
