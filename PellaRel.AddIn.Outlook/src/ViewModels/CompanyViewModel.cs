/*
 * Edits a company entity held by a CRM entity model. OK passes the model's save task, the window
 * and a callback to GUIContext.
 */
using System.Windows;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;

namespace PellaRel.AddIn.Outlook.ViewModels
{
    internal class CompanyViewModel : BaseWindowViewModel
    {
        public bool IsCreated { get; private set; }
        private readonly ICrmEntityModel model;

        public CrmEntity Company
        {
            get { return model.CrmEntity; }
        }

        public override string WindowCaption
        {
            get { return "Company"; }
        }

        public CompanyViewModel(ICrmEntityModel model)
        {
            this.model = model;
        }

        protected override bool Ok(Window window)
        {
            // The callback sets IsCreated and runs the base close; it is tied to the save task
            // rather than run directly here.
            GUIContext.ExecuteAndWaitInWindowContext(model.Save(), window, () =>
            {
                IsCreated = true;
                base.Ok(window);
            });
            // Returns true at once, whatever the outcome of the save.
            return true;
        }
    }
}
