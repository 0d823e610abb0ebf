// Stand-in for the Add-in Express framework (AddinExpress.Forms, a namespace the add-in imports):
// creates the add-in's pane forms from the class names its forms collection items hold.
using System;
using AddinExpress.MSO;
using AddinExpress.OL;

namespace AddinExpress.Forms
{
    internal static class FormFactory
    {
        /// <summary>A new instance of the form class named formClassName, looked up in the owner module's assembly.</summary>
        internal static ADXOlForm Create(string formClassName, ADXAddinModule owner)
        {
            var type = owner.GetType().Assembly.GetType(formClassName, true);
            return (ADXOlForm)Activator.CreateInstance(type, true);
        }
    }
}
