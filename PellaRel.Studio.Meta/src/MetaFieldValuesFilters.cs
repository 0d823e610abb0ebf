using System;
using System.Collections.Generic;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Filters on the values an editor control offers: for each target, the filter expression.
    /// Saved as ValuesFilter children (keyed by Target) of a ValuesFilters element inside the
    /// control's element.
    /// </summary>
    public class MetaFieldValuesFilters
    {
        /// <summary> Target -> выражение фильтра </summary>
        public Dictionary<string, string> Items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary> Returns null when there is nothing to save. </summary>
        public XmlItem GetXml()
        {
            if (Items.Count == 0)
                return null;

            XmlItem result = new XmlItem("ValuesFilters");
            foreach (KeyValuePair<string, string> item in Items)
            {
                XmlItem filterItem = result.Add(new XmlItem("ValuesFilter", item.Value));
                filterItem.SetAttribute("Target", item.Key);
            }
            return result;
        }

        /// <param name="ARoot">the element of the control that holds ValuesFilters</param>
        public void SetXml(XmlItem ARoot)
        {
            Items.Clear();
            XmlItem filtersItem = ARoot.GetChild("ValuesFilters");
            if (Utils.IsNull(filtersItem))
                return;
            foreach (XmlItem filterItem in filtersItem.ChildItems)
                Items[filterItem.GetAttribute("Target", string.Empty)] = filterItem.Value ?? string.Empty;
        }
    }
}
