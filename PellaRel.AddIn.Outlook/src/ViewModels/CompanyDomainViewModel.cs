/*
 * Holds the domain, the company name and the chosen assign option for the dialog that links a
 * domain to a company.
 */
using System.Windows;
using PellaRel.Addin.Outlook.Common.Entities.Enums;

namespace PellaRel.AddIn.Outlook.ViewModels
{
    internal class CompanyDomainViewModel : BaseWindowViewModel
    {
        public bool IsChoosen { get; private set; }

        public override string WindowCaption
        {
            get { return "Associate Domain With Company"; }
        }

        public string Domain { get; set; }

        public string CompanyName { get; set; }

        public CompanyDomainAssignOption AssignOption { get; set; }

        public CompanyDomainViewModel(string domain, string companyName)
        {
            Domain = domain;
            CompanyName = companyName;
        }

        protected override bool Ok(Window window)
        {
            // Set before closing so the caller can tell after the dialog returns that OK was used
            // rather than a plain close.
            IsChoosen = true;
            return base.Ok(window);
        }
    }
}
