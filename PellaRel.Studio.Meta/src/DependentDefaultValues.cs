using System;
using System.Collections.Generic;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Default values of a field or editor control that depend on another field: for each leading
    /// field alias, the value (or select expression) taken when that field changes. Saved as
    /// DependentDefaultValue children (keyed by LeadingFieldAlias) of a DependentDefaultValues
    /// element inside the control's element.
    /// </summary>
    public class DependentDefaultValues
    {
        /// <summary> LeadingFieldAlias -> значение по умолчанию </summary>
        public Dictionary<string, string> Items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary> Returns null when there is nothing to save. </summary>
        public XmlItem GetXml()
        {
            if (Items.Count == 0)
                return null;

            XmlItem result = new XmlItem("DependentDefaultValues");
            foreach (KeyValuePair<string, string> item in Items)
            {
                XmlItem valueItem = result.Add(new XmlItem("DependentDefaultValue", item.Value));
                valueItem.SetAttribute("LeadingFieldAlias", item.Key);
            }
            return result;
        }

        /// <param name="ARoot">the element of the field or control that holds DependentDefaultValues</param>
        public void SetXml(XmlItem ARoot)
        {
            Items.Clear();
            XmlItem valuesItem = ARoot.GetChild("DependentDefaultValues");
            if (Utils.IsNull(valuesItem))
                return;
            foreach (XmlItem valueItem in valuesItem.ChildItems)
                Items[valueItem.GetAttribute("LeadingFieldAlias", string.Empty)] = valueItem.Value ?? string.Empty;
        }
    }
}
