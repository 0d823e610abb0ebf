/*
 * Sets a named property on a COM object through late-bound reflection, then releases whatever the
 * InvokeMember call returns.
 */
using System.Reflection;
using PellaRel.Addin.Outlook.Common.Utils;

namespace PellaRel.Addin.Outlook.Storage.Outlook.Utils
{
    class ReflectionPropertyAccessor : IPropertyAccessor
    {
        public void SetProperty(object target, string propertyName, object value)
        {
            Marshalling.ReleaseOutlookObject(target.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, target, new object[] { value }));
        }
    }
}
