/*
 * Keeps a data source's ribbon layout as a flat list of MetaEditorContainer objects, each linked
 * upward by ParentContainer, and converts it to and from nested XML. GetXml walks the list from
 * each RibbonSet down through tabs, groups, tools and popup-menu children, producing
 * Ribbon/Sets/Set/Tabs/Groups/Tools items. SetXml reads the same shape back, creating a container
 * per item with a new ID from the data source's provider and linking it to its parent. The string
 * constants name the XML items and the ContainerType values that both methods and the lookups
 * compare against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
  public class MetaSourceRibbon
	{
		/// <summary>
		/// The Description texts give display names, and two members share "Combobox".
		/// Browsable(false) hides PopupMenuTool and ControlContainerTool from property-grid
		/// browsing.
		/// </summary>
		public enum ContainerTypeEnum
		{
			[Description("Tab")]
			RibbonTab,
			[Description("Group")]
			RibbonGroup,
			[Description("Button")]
			ButtonTool,
			[Description("State button")]
			StateButtonTool,
			[Description("Combobox")]
			ComboBoxEditControl,
			[Description("Combobox")]
			AdvancedFilterEditControl,
			[Description("Text box")]
			TextBoxTool,
			[Description("Popup menu"), Browsable(false)]
			PopupMenuTool,
			[Description("Control container"), Browsable(false)]
			ControlContainerTool
		}

		#region string constants
		public const string SetXmlName = "Set";
		public const string TabXmlName = "Tab";
		public const string GroupXmlName = "Group";
		public const string ToolXmlName = "Tool";

		public const string RibbonSet = "RibbonSet";
		public const string RibbonTab = "RibbonTab";
		public const string RibbonGroup = "RibbonGroup";
		public const string ButtonTool = "ButtonTool";
    public const string StateButtonTool = "StateButtonTool";
    public const string ComboBoxEditControl = "ComboBoxEditControl";
		public const string AdvancedFilterEditControl = "AdvancedFilterEditControl";
    public const string PopupMenuTool = "PopupMenuTool";
		public const string TextBoxTool = "TextBoxTool";
		public const string ControlContainerTool = "ControlContainerTool";
		public const string RibbonCustomProperties = "RibbonCustomProperties";
		public const string RibbonTool = "RibbonTool.";
		#endregion
		public MetaDataSource DataSource;
		/// <summary>
		/// Flat list of all containers. The nesting is held only in each container's
		/// ParentContainer.
		/// </summary>
		public List<MetaEditorContainer> Containers;

		public MetaSourceRibbon(MetaDataSource dataSource)
		{
			this.DataSource = dataSource;
			Containers = new List<MetaEditorContainer>();
		}
		public XmlItem GetXml()
		{
      XmlItem xi = null;
      XmlItem xmlSets = new XmlItem("Ribbon");
      XmlItem xmlSetList = null;
      XmlItem xmlSet = null;
      XmlItem xmlTabs = null;
      XmlItem xmlTab = null;
      XmlItem xmlGroups = null;
      XmlItem xmlGroup = null;
      XmlItem xmlTools = null;
      XmlItem xmlPopupTools = null;
      XmlItem xmlPopupTool = null;

      xmlSetList = xmlSets.Add(new XmlItem("Sets"));
      // Keyed by the integer value of each container's ID, so output follows numeric ID order; IDs
      // "2" and "10" are written 2 first, then 10. Two containers with the same numeric ID make
      // SortedList.Add throw ArgumentException.
      SortedList<int, MetaEditorContainer> cLst = new SortedList<int, MetaEditorContainer>();

      foreach (MetaEditorContainer c in this.Containers)
			  if (c.ContainerType == RibbonSet || c.ContainerType == RibbonTab || c.ContainerType == RibbonGroup ||
            c.ContainerType == ButtonTool || c.ContainerType == StateButtonTool || c.ContainerType == PopupMenuTool ||
            c.ContainerType == TextBoxTool || c.ContainerType == ComboBoxEditControl || c.ContainerType == AdvancedFilterEditControl ||
            c.ContainerType == ControlContainerTool)
          cLst.Add(Utils.ToInt(c.ID), c);

      // Each level scans the whole sorted list for children of the current parent, so each
      // parent's children appear in ID order. Containers whose parent chain does not lead to a
      // RibbonSet are not written. A child's own type is not checked at the tab, group or tool
      // level.
      foreach (MetaEditorContainer ribbonSet in cLst.Values)
        if (Utils.SameText(ribbonSet.ContainerType, RibbonSet))
        {
          xmlSet = ribbonSet.GetXml(DataSource, MetaEditorContainer.XmlSection.Ribbon);
          xmlSetList.Add(xmlSet);

          xmlTabs = xmlSet.Add(new XmlItem("Tabs"));
          foreach (MetaEditorContainer ribbonTab in cLst.Values)
            if (!Utils.IsNull(ribbonTab.ParentContainer) && ribbonTab.ParentContainer.Equals(ribbonSet))
            {
              xmlTab = ribbonTab.GetXml(DataSource, MetaEditorContainer.XmlSection.Ribbon);
              xmlTabs.Add(xmlTab);

              xmlGroups = xmlTab.Add(new XmlItem("Groups"));
              foreach (MetaEditorContainer ribbonGroup in cLst.Values)
                if (!Utils.IsNull(ribbonGroup.ParentContainer)
                  && ribbonGroup.ParentContainer.Equals(ribbonTab))
                {
                  xmlGroup = ribbonGroup.GetXml(DataSource, MetaEditorContainer.XmlSection.Ribbon);
                  xmlGroups.Add(xmlGroup);

                  xmlTools = xmlGroup.Add(new XmlItem("Tools"));
                  foreach (MetaEditorContainer ribbonTool in cLst.Values)
                    if (!Utils.IsNull(ribbonTool.ParentContainer)
                      && ribbonTool.ParentContainer.Equals(ribbonGroup))
                    {
                      xi = ribbonTool.GetXml(DataSource, MetaEditorContainer.XmlSection.Ribbon);
                      xmlTools.Add(xi);
                      // Only popup menu tools get a nested Tools item holding their children.
                      if (Utils.SameText(ribbonTool.ContainerType, PopupMenuTool))
                      {
                        xmlPopupTools = xi.Add(new XmlItem("Tools"));
                        foreach (MetaEditorContainer popupTool in cLst.Values)
                          if (!Utils.IsNull(popupTool.ParentContainer)
                            && popupTool.ParentContainer.Equals(ribbonTool))
                          {
                            xmlPopupTool = popupTool.GetXml(DataSource, MetaEditorContainer.XmlSection.Ribbon);
                            xmlPopupTools.Add(xmlPopupTool);
                          }
                      }
                   }
                }
            }
        }
      return xmlSets;
    }
		/// <summary>
		/// Appends to Containers without clearing it, so calling this on a filled object keeps the
		/// old containers beside the new ones. Each container is created with a new ID from
		/// DataSource.Provider and given its parent before its own SetXml runs. Missing Sets, Tabs,
		/// Groups or Tools items are skipped.
		/// </summary>
		public void SetXml(XmlItem ARoot)
		{
      XmlItem iSets = ARoot.GetChild("Sets");
      if (!Utils.IsNull(iSets))
      {
        XmlItem iTabs;
        XmlItem iGroups;
        XmlItem iTools;

        foreach (XmlItem xi in iSets.ChildItems)
        {
          MetaEditorContainer ribSet;
              ribSet = new MetaEditorContainer(DataSource) { ID = DataSource.Provider.GenerateNewObjectId().ToString() };
              ribSet.SetXml(MetaEditorContainer.XmlSection.Ribbon, xi);
              Containers.Add(ribSet);
              iTabs = xi.GetChild("Tabs");
              if (!Utils.IsNull(iTabs))
                foreach (XmlItem iTab in iTabs.ChildItems)
                {
                  MetaEditorContainer ribTab = new MetaEditorContainer(this.DataSource) { ID = DataSource.Provider.GenerateNewObjectId().ToString() };
                  ribTab.ParentContainer = ribSet;
                  ribTab.SetXml(MetaEditorContainer.XmlSection.Ribbon, iTab);
                  Containers.Add(ribTab);
                  iGroups = iTab.GetChild("Groups");
                  if (!Utils.IsNull(iGroups))
                  foreach (XmlItem iGroup in iGroups.ChildItems)
                  {
                    MetaEditorContainer ribGroup = new MetaEditorContainer(this.DataSource) {ID = DataSource.Provider.GenerateNewObjectId().ToString()};
                    ribGroup.ParentContainer = ribTab;
                    ribGroup.SetXml(MetaEditorContainer.XmlSection.Ribbon, iGroup);
                    Containers.Add(ribGroup);
                    iTools = iGroup.GetChild("Tools");
                    if (!Utils.IsNull(iTools))
                    foreach (XmlItem iTool in iTools.ChildItems)
                    {
                      MetaEditorContainer tool;
                      tool = new MetaEditorContainer(this.DataSource) { ID = DataSource.Provider.GenerateNewObjectId().ToString() };
                      tool.ParentContainer = ribGroup;
                      tool.SetXml(MetaEditorContainer.XmlSection.Ribbon, iTool);
                      Containers.Add(tool);
                      // popup tools
                      if (Utils.SameText(tool.ContainerType, PopupMenuTool))
                      {
                        // A popup menu's children are read from the Tools item nested inside its
                        // own Tool item, matching what GetXml writes.
                        XmlItem iPopupTools = iTool.GetChild("Tools");
                        if (iPopupTools != null)
                          foreach (XmlItem iPopupTool in iPopupTools.ChildItems)
                          {
                            MetaEditorContainer popupTool = new MetaEditorContainer(this.DataSource) { ID = DataSource.Provider.GenerateNewObjectId().ToString() };
                            popupTool.ParentContainer = tool;
                            popupTool.SetXml(MetaEditorContainer.XmlSection.Ribbon, iPopupTool);
                            Containers.Add(popupTool);
                          }
                      }
                    }
                  }
                }
        }
      }
    }
  
    /// <summary>
    /// Finds, by UniqueCode, a button or a container whose type starts with "Ribbon", limited to
    /// containers whose target source resolves to this data source. SingleOrDefault returns null
    /// when none match and throws InvalidOperationException when more than one does.
    /// </summary>
    public MetaEditorContainer GetContainerByName(string AName)
		{
      return Containers.Where(c => Utils.SameText(c.UniqueCode, AName) && DataSource.GetContainerTargetSource(DataSource, c).Equals(DataSource) && (Utils.SameText(c.ContainerType, ButtonTool) || c.ContainerType.StartsWith("Ribbon"))).SingleOrDefault();
		}

    /// <summary>
    /// Uses the same match as GetContainerByName, except that the target source is resolved for and
    /// compared with mds instead of this data source.
    /// </summary>
    public MetaEditorContainer GetContainerByRibbonName(string AName, MetaDataSource mds)
    {
      return Containers.Where(c => Utils.SameText(c.UniqueCode, AName) && DataSource.GetContainerTargetSource(mds, c).Equals(mds) && (Utils.SameText(c.ContainerType, ButtonTool) || c.ContainerType.StartsWith("Ribbon"))).SingleOrDefault();
    }


	}
}
