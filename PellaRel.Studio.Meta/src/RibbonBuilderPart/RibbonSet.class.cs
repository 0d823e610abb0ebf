/*
 * Top ribbon level: RibbonTabs by key plus MetaSets mapping meta containers to integers, both
 * ConcurrentDictionary instances.
 */
using System.Collections.Concurrent;
using PellaRel.Common;

namespace PellaRel.Studio.Meta.RibbonBuilderPart
{
    /// <summary>
    /// Внутреннее представление вкладок (Tabs) в ленте
    /// </summary>
    class RibbonSet : RibbonItem
    {
        public ConcurrentDictionary<MetaEditorContainer, int> MetaSets { get; private set; }

        public ConcurrentDictionary<string, RibbonTab> RibbonTabs { get; private set; }

        public RibbonSet()
        {
            MetaSets = new ConcurrentDictionary<MetaEditorContainer, int>(); 
            RibbonTabs = new ConcurrentDictionary<string, RibbonTab>(); 
        }

        /// <summary>
        /// Returns a new set whose UniqueCode is the given code; both dictionaries start empty.
        /// </summary>
        public static RibbonSet CreateInstance(string uniqueCode)
        {
            return new RibbonSet { UniqueCode = uniqueCode };
        }
    }
}
