/*
 * Ribbon items nest by string keys: a RibbonSet holds RibbonTabs, each tab RibbonGroups and each
 * group RibbonTools, and every level also maps MetaEditorContainer objects to an integer.
 */
using System.Collections.Concurrent;
using PellaRel.Common;

namespace PellaRel.Studio.Meta.RibbonBuilderPart
{
    /// <summary>
    /// Внутреннее представление группы на вкладке (Tab-е) в ленте
    /// </summary>
    class RibbonGroup : RibbonItem
    {
        public ConcurrentDictionary<MetaEditorContainer, int> MetaGroups { get; private set; }

        public ConcurrentDictionary<string, RibbonTool> RibbonTools { get; private set; }

        public RibbonGroup()
        {
            this.MetaGroups = new ConcurrentDictionary<MetaEditorContainer, int>(); 
            this.RibbonTools = new ConcurrentDictionary<string, RibbonTool>();
        }

        /// <summary>
        /// UniqueCode is set by the initializer after the constructor has created both
        /// dictionaries.
        /// </summary>
        public static RibbonGroup CreateInstance(string uniqueCode)
        {
            return new RibbonGroup { UniqueCode = uniqueCode };
        }
    }
}
