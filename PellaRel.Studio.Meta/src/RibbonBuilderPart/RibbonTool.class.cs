/*
 * Leaf ribbon item with a MetaTools map, plus a helper that finds the ribbon group container
 * enclosing a tool container.
 */
using System;
using PellaRel.Common;
using System.Collections.Concurrent;

namespace PellaRel.Studio.Meta.RibbonBuilderPart
{
    /// <summary>
    /// Внутреннее представление элемента (кнопки) на вкладке в ленте
    /// </summary>
    class RibbonTool : RibbonItem
    {
        public ConcurrentDictionary<MetaEditorContainer, int> MetaTools { get; private set; }

        public RibbonTool()
            : base()
        {
            MetaTools = new ConcurrentDictionary<MetaEditorContainer, int>();
        }

        public static RibbonTool CreateInstance(string uniqueCode)
        {
            return new RibbonTool { UniqueCode = uniqueCode };
        }

        public static MetaEditorContainer GetMetaRibbonGroup(MetaEditorContainer metaRibbonTool)
        {
            // Starts at the parent, so a container whose own type is RibbonGroup is never returned
            // for itself.
            MetaEditorContainer metaRibbonGroup = metaRibbonTool.ParentContainer;
            while (metaRibbonGroup != null && !Utils.SameText(metaRibbonGroup.ContainerType, "RibbonGroup"))
            {
                metaRibbonGroup = metaRibbonGroup.ParentContainer;
            }

            // Reaching the root without a RibbonGroup ancestor throws rather than returning null.
            if (metaRibbonGroup == null)
                throw new Exception("metaRibbonGroup is null");

            return metaRibbonGroup;
        }
    }
}
