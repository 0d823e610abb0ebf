/*
 * Middle ribbon level, holding RibbonGroups keyed by string and a MetaTabs map from meta
 * containers to integers.
 */
using System.Collections.Concurrent;
using PellaRel.Common;

namespace PellaRel.Studio.Meta.RibbonBuilderPart
{
    /// <summary>
    /// Внутреннее представление вкладки (Tab-а) в ленте
    /// </summary>
    class RibbonTab : RibbonItem
    {
        /// <summary>
        /// ConcurrentDictionary lets several threads add entries without extra locking.
        /// </summary>
        public ConcurrentDictionary<MetaEditorContainer, int> MetaTabs { get; private set;  }

        public ConcurrentDictionary<string, RibbonGroup> RibbonGroups { get; private set; }

        public RibbonTab() : base()
        {
            MetaTabs = new ConcurrentDictionary<MetaEditorContainer, int>(); 
            RibbonGroups = new ConcurrentDictionary<string, RibbonGroup>();
        }    

        /// <summary>
        /// Returns a tab with empty dictionaries and the given UniqueCode.
        /// </summary>
        public static RibbonTab CreateInstance(string uniqueCode)
        {
            return new RibbonTab { UniqueCode = uniqueCode };
        }
    }    
}
