/*
 * Builds an XML ribbon tree (Ribbon, then Tab, Group, Tool and popup sub-tool elements) from
 * ribbon containers found in a main data source and in every other data source of the provider.
 * GetRibbonItemsList walks each source through AddMetaContainersFromDatasource, which keeps only
 * containers whose chain leads up to a set aimed at the main source and files them into shared
 * set, tab, group and tool buckets keyed by unique code. BuildXmlItemOfRibbonMenu merges those
 * buckets by tab code, sorts each level with OrderContainers and adds one element per unique code.
 * The built tree is cached in sourceRibbonMenu, so it is built once per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Common;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace PellaRel.Studio.Meta
{
  internal class RibbonBuilder
  {
    /// <summary>
    /// Cached result of GetRibbonMenu; null until the first call, then reused by every later call.
    /// </summary>
    private XmlItem sourceRibbonMenu;

    public XmlItem GetRibbonMenu(MetaDataSource metaDataSource, MetaProvider metaProvider)
    {
      // Once built, the cached tree is returned as is, so the arguments of later calls are
      // ignored.
      if (!Utils.IsNull(sourceRibbonMenu))
        return sourceRibbonMenu;

      // Assigned before building because BuildXmlItemOfRibbonMenu adds tab elements straight into
      // this field.
      sourceRibbonMenu = new XmlItem("Ribbon");

      var result = new ConcurrentDictionary<string, RibbonBuilderPart.RibbonSet>();

      GetRibbonItemsList(metaDataSource, metaProvider, result);

      BuildXmlItemOfRibbonMenu(result);

      return sourceRibbonMenu;
    }


    /// <summary>
    /// Returns the collected tab, group and tool containers as one sorted list without touching the
    /// cached tree; the set buckets it fills are discarded. It still stamps SetDataSource,
    /// OriginalSetName and OrderForRibbonBuilder on the containers as a side effect.
    /// </summary>
    public List<MetaEditorContainer> GetOrderedByTabIndexRibbonItemsList(MetaDataSource metaDataSource, MetaProvider metaProvider)
    {
      var mergedRibbonSets = new ConcurrentDictionary<string, RibbonBuilderPart.RibbonSet>();
      var containers = GetRibbonItemsList(metaDataSource, metaProvider, mergedRibbonSets);
      return OrderContainers(containers);
    }

    private ConcurrentBag<MetaEditorContainer> GetRibbonItemsList(MetaDataSource metaDataSource, MetaProvider metaProvider, ConcurrentDictionary<string, RibbonBuilderPart.RibbonSet> ribbonSets)
    {
      var containers = new ConcurrentBag<MetaEditorContainer>();

      // The main source goes first and on the calling thread; the rest run in parallel, which is
      // why the bag and the set dictionary are concurrent types and why the bag's order means
      // nothing until sorted.
      AddMetaContainersFromDatasource(metaDataSource, metaDataSource, containers, ribbonSets);
      Parallel.ForEach(metaProvider.DataSources.Where(ds => !ds.Equals(metaDataSource)), source => AddMetaContainersFromDatasource(metaDataSource, source, containers, ribbonSets));

      return containers;
    }

    private void BuildXmlItemOfRibbonMenu(ConcurrentDictionary<string, RibbonBuilderPart.RibbonSet> ribbonSets)
    {
      // Maps a tab unique code to the merged tab; several tab containers, one per source, may
      // share that code.
      var result = MergeRibbonSet(ribbonSets);
      // Sorting puts main-source tabs (order 0) before tabs from other sources (order 1).
      var containers = OrderContainers(result.SelectMany(t => t.Value.MetaTabs.Select(mt => mt.Key)));

      for (int i = 0; i < containers.Count; i++)
      {
        var container = containers[i];

        // Tabs sharing a unique code land in a single XML element, and the first container in sort
        // order supplies its attributes.
        var XmlRibbonTab = sourceRibbonMenu.GetChildByAttr("Name", container.UniqueCode);
        if (Utils.IsNull(XmlRibbonTab))
        {
          // The Set attribute is the unique code of the tab's parent set, and the same value is
          // passed down to its groups and tools.
          XmlRibbonTab = CreateNewItem(container, "Tab", container.ParentContainer.UniqueCode);
          sourceRibbonMenu.Add(XmlRibbonTab);
        }

        var metaTab = result[container.UniqueCode];

        // Only groups whose parent is this very tab container are taken, so a tab code shared by
        // two sources gets each source's groups in turn under the same element.
        var groups = OrderContainers(metaTab.RibbonGroups.SelectMany(v => v.Value.MetaGroups.Where(mg => mg.Key.ParentContainer == container).Select(mg => mg.Key)));

        for (int j = 0; j < groups.Count; j++)
        {
          var group = groups[j];
          var XmlRibbonGroud = XmlRibbonTab.GetChildByAttr("Name", group.UniqueCode);
          // Tools are added only when the group element is created here; a group already present
          // under that name keeps the tools it has.
          if (Utils.IsNull(XmlRibbonGroud))
          {
            XmlRibbonGroud = CreateNewItem(group, "Group", container.ParentContainer.UniqueCode);
            XmlRibbonTab.Add(XmlRibbonGroud);

            var metaGroup = metaTab.RibbonGroups[group.UniqueCode];

            var tools = OrderContainers(metaGroup.RibbonTools.SelectMany(v => v.Value.MetaTools.Select(mg => mg.Key)));
            for (int k = 0; k < tools.Count; k++)
            {
              var tool = tools[k];
              // Tools whose parent is a popup menu rather than this group fail this check and are
              // placed only by the inner loop below.
              if (Utils.SameText(tool.ParentContainer.UniqueCode, group.UniqueCode))
              {
                var XmlTool = XmlRibbonGroud.GetChildByAttr("Name", tool.UniqueCode);
                if (Utils.IsNull(XmlTool))
                {
                  XmlTool = CreateNewItem(tool, "Tool", container.ParentContainer.UniqueCode);
                  XmlTool.SetAttribute("OriginalSetName", tool.Properties["OriginalSetName"]);
                  XmlRibbonGroud.Add(XmlTool);
                }

                // A second pass over the same sorted list nests every tool whose parent is a
                // PopupMenuTool with this tool's code under this tool's element, one level deep.
                for (int l = 0; l < tools.Count; l++)
                {
                  var subTool = tools[l];
                  if (subTool != tool)
                  {
                    if (subTool.ParentContainer != null)
                    {
                      if (Utils.SameText(subTool.ParentContainer.ContainerType,"PopupMenuTool") && Utils.SameText(subTool.ParentContainer.UniqueCode, tool.UniqueCode))
                      {
                        var XmlSubTool = XmlTool.GetChildByAttr("Name", subTool.UniqueCode);
                        if (Utils.IsEmpty(XmlSubTool))
                        {
                          XmlSubTool = CreateNewItem(subTool, "Tool", container.ParentContainer.UniqueCode);
                          XmlSubTool.SetAttribute("OriginalSetName", subTool.Properties["OriginalSetName"]);
                          XmlTool.Add(XmlSubTool);
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Folds the tabs of all sets into one map keyed by tab code, merging groups and tools by code
    /// at each level. For example, two sets each holding tab "Main" give one entry "Main" whose
    /// MetaTabs holds both tab containers, and groups with equal codes under them share one merged
    /// group.
    /// </summary>
    private Dictionary<string, RibbonBuilderPart.RibbonTab> MergeRibbonSet(ConcurrentDictionary<string, RibbonBuilderPart.RibbonSet> ribbonSets)
    {
      var result = new Dictionary<string, RibbonBuilderPart.RibbonTab>();
      var tabs = ribbonSets.SelectMany(r => r.Value.RibbonTabs);

      foreach (var tab in tabs)
      {
        RibbonBuilderPart.RibbonTab resultTab = null;

        if (!result.ContainsKey(tab.Key))
        {
          resultTab = RibbonBuilderPart.RibbonTab.CreateInstance(tab.Key);
          result.Add(tab.Key, resultTab);
        }
        else
          resultTab = result[tab.Key];

        foreach (var mt in tab.Value.MetaTabs)
          resultTab.MetaTabs.TryAdd(mt.Key, mt.Value);

        foreach (var value in tab.Value.RibbonGroups)
        {
          var resultGroup = resultTab.RibbonGroups.GetOrAdd(value.Key, k => RibbonBuilderPart.RibbonGroup.CreateInstance(k));
          foreach (var mg in value.Value.MetaGroups)
            resultGroup.MetaGroups.TryAdd(mg.Key, mg.Value);

          foreach (var tool in value.Value.RibbonTools)
          {
            var resultTool = resultGroup.RibbonTools.GetOrAdd(tool.Key, k => RibbonBuilderPart.RibbonTool.CreateInstance(k));
            foreach (var mt in tool.Value.MetaTools)
              resultTool.MetaTools.TryAdd(mt.Key, mt.Value);
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Sorts by source order (0 main, 1 other), then TabIndex with -1 treated as 1000 so unset
    /// indices fall after set ones, then CreationOrder parsed as an integer, which throws if it is
    /// not numeric. Example: (0, -1, "3") and (0, 5, "1") compare 1000 against 5, so the second
    /// comes first.
    /// </summary>
    private List<MetaEditorContainer> OrderContainers(IEnumerable<MetaEditorContainer> containers)
    {
      return containers.OrderBy(c => c.OrderForRibbonBuilder).ThenBy(c => c.TabIndex == -1 ? 1000 : c.TabIndex).ThenBy(c => int.Parse(c.CreationOrder)).ToList();
    }

    /// <summary>
    /// Classifies the containers of one source, then keeps tabs under a collected set, groups under
    /// a kept tab and tools under a kept group, filing each into the shared ribbonSets tree. A set
    /// is collected when its SourceName names the main source, or when it has no SourceName and
    /// this is the main source itself, so other sources only add to sets aimed at the main one.
    /// </summary>
    private void AddMetaContainersFromDatasource(MetaDataSource originalMetaDataSource, MetaDataSource ASource, ConcurrentBag<MetaEditorContainer> AContainers, ConcurrentDictionary<string, RibbonBuilderPart.RibbonSet> ribbonSets)
    {
      // These per-call maps hold the containers found in this source; their values are filled in
      // later with the bucket each container was filed into.
      var metaSets = new Dictionary<MetaEditorContainer, RibbonBuilderPart.RibbonSet>();
      var metaRibbonTabs = new Dictionary<MetaEditorContainer, RibbonBuilderPart.RibbonTab>();
      var metaRibbonGroups = new Dictionary<MetaEditorContainer, RibbonBuilderPart.RibbonGroup>();
      var metaRibbonTools = new Dictionary<MetaEditorContainer, RibbonBuilderPart.RibbonTool>();

      // Collect all MetaContainers
      foreach (var container in ASource.Ribbon.Containers)
      {
        if (Utils.SameText(container.ContainerType, "RibbonSet") && (Utils.SameText(container.SourceName, originalMetaDataSource.OriginalName) || (Utils.IsEmpty(container.SourceName) && ASource.Equals(originalMetaDataSource))) && !metaSets.ContainsKey(container))
        {
          container.SetProperty("SetDataSource", ASource.OriginalName);
          var set = ribbonSets.GetOrAdd(container.UniqueCode, k => RibbonBuilderPart.RibbonSet.CreateInstance(k));
          set.MetaSets.TryAdd(container, 0);
          metaSets.Add(container, set);
        }
        else
          if (container.ParentContainer != null)
          {
            if (Utils.SameText(container.ContainerType, "RibbonTab") && !metaRibbonTabs.ContainsKey(container))
              metaRibbonTabs.Add(container, null);
            else
              if (Utils.SameText(container.ContainerType, "RibbonGroup") && !metaRibbonGroups.ContainsKey(container))
                metaRibbonGroups.Add(container, null);
              else
                if ((Utils.SameText(container.ContainerType, "RibbonTool.")
                || Utils.SameText(container.ContainerType, "ButtonTool")
                || Utils.SameText(container.ContainerType, "StateButtonTool")
                || Utils.SameText(container.ContainerType, "PopupMenuTool")
                || Utils.SameText(container.ContainerType, "ComboBoxEditControl")
                || Utils.SameText(container.ContainerType, "AdvancedFilterEditControl")
                || Utils.SameText(container.ContainerType, "TextBoxTool")
                || Utils.SameText(container.ContainerType, "ControlContainerTool")
                || Utils.SameText(container.ParentContainer.ContainerType, "PopupMenuTool"))
                && !metaRibbonTools.ContainsKey(container))
                  metaRibbonTools.Add(container, null);
        }
      }

      // Compares references: 0 marks the main source and 1 any other; it is stored both as the
      // bucket value and as OrderForRibbonBuilder so main-source items sort first.
      var setIndex = (object)ASource == (object)originalMetaDataSource ? 0 : 1;

      var tabsForRemove = new List<MetaEditorContainer>();


      // Iterates a snapshot of the keys because the loop writes values back into the same
      // dictionary.
      foreach (var tab in metaRibbonTabs.Keys.ToArray())
      {
        if (metaSets.ContainsKey(tab.ParentContainer))
        {
          tab.SetProperty("SetDataSource", ASource.OriginalName);

          AContainers.Add(tab);
          var ribbonTab = metaSets[tab.ParentContainer].RibbonTabs.GetOrAdd(tab.UniqueCode, k => RibbonBuilderPart.RibbonTab.CreateInstance(k));

          metaRibbonTabs[tab] = ribbonTab;
          ribbonTab.MetaTabs.TryAdd(tab, setIndex);
          tab.OrderForRibbonBuilder = setIndex;
        }
        else
          tabsForRemove.Add(tab);
      }

      // Dropped tabs must go: they still map to null, and leaving them would let a group under one
      // pass the check below and dereference that null bucket.
      tabsForRemove.ForEach(tab => metaRibbonTabs.Remove(tab));

      var groupsForRemove = new List<MetaEditorContainer>();
      
      foreach (var group in metaRibbonGroups.Keys.ToArray())
      {
        if (metaRibbonTabs.ContainsKey(group.ParentContainer))
        {
          group.SetProperty("SetDataSource", ASource.OriginalName);

          AContainers.Add(group);
          // The group is filed under the bucket of its parent tab, itself filed under the set's
          // bucket, so the shared tree mirrors set, tab, group.
          var ribbonGroup = metaRibbonTabs[group.ParentContainer].RibbonGroups.GetOrAdd(group.UniqueCode, k => RibbonBuilderPart.RibbonGroup.CreateInstance(k));

          ribbonGroup.MetaGroups.TryAdd(group, setIndex);
          group.OrderForRibbonBuilder = setIndex;
          metaRibbonGroups[group] = ribbonGroup;          
        }
        else
          groupsForRemove.Add(group);        
      }

      groupsForRemove.ForEach(group => metaRibbonGroups.Remove(group));

      var metaButtonForRemove = new List<MetaEditorContainer>();
      foreach (var tool in metaRibbonTools.Keys.ToArray())
      {
        // A tool is kept only when the group returned by GetMetaRibbonGroup was kept above.
        var group = RibbonBuilderPart.RibbonTool.GetMetaRibbonGroup(tool);
        if (metaRibbonGroups.ContainsKey(group))
        {
          AContainers.Add(tool);

          tool.SetProperty("SetDataSource", ASource.OriginalName);
          // The group's parent is its tab and the tab's parent is the set, so this is the set the
          // tool was reached through; BuildXmlItemOfRibbonMenu copies it into the OriginalSetName
          // attribute.
          var set = group.ParentContainer.ParentContainer;
          tool.SetProperty("OriginalSetName", set.UniqueCode);

          var ribbonTool = metaRibbonGroups[group].RibbonTools.GetOrAdd(tool.UniqueCode, k => RibbonBuilderPart.RibbonTool.CreateInstance(k));

          ribbonTool.MetaTools.TryAdd(tool, setIndex);
          tool.OrderForRibbonBuilder = setIndex;
          metaRibbonTools[tool] = ribbonTool;          
        }
        else
          metaButtonForRemove.Remove(tool);        
      }

      metaButtonForRemove.ForEach(tool => metaRibbonTools.Remove(tool));
    }

    /// <summary>
    /// Makes one ribbon element named AType with the container's identity, display and rule
    /// attributes; ASet is the parent set code chosen by the caller. SetDataSource is read through
    /// the Properties indexer, so it relies on the stamp written during collection.
    /// </summary>
    private XmlItem CreateNewItem(MetaEditorContainer AContainer, string AType, string ASet)
    {
      XmlItem lResult = new XmlItem(AType);
      lResult.SetAttribute("Name", AContainer.UniqueCode);
      lResult.SetAttribute("ContainerType", AContainer.ContainerType);
      lResult.SetAttribute("Title", AContainer.Title);
      lResult.SetAttribute("IsAllowInWeb", AContainer.IsAllowInWeb, true);
      lResult.SetAttribute("IsAllowInWebOnly", AContainer.IsAllowInWebOnly, false);
      lResult.SetAttribute("Set", ASet);
      lResult.SetAttribute("SetDataSource", AContainer.Properties["SetDataSource"]);
      lResult.SetAttribute("Enabled", AContainer.GetProperty("Enabled"));
      lResult.SetAttribute("ImageName", AContainer.GetProperty("ImageName"));
      lResult.SetAttribute("IsFirstInGroup", AContainer.GetProperty("IsFirstInGroup"));
      lResult.SetAttribute("RibbonToolSize", AContainer.GetProperty("RibbonToolSize"));
      lResult.SetAttribute("Visible", AContainer.GetProperty("Visible"));
      lResult.SetAttribute("SourceName", AContainer.SourceName);
      lResult.SetAttribute("Container.VisibleRule", AContainer.GetProperty("Container.VisibleRule"));
      lResult.SetAttribute("Container.IgnoreRule", AContainer.GetProperty("Container.IgnoreRule"));

      XmlItem lXmlCustomProperties = new XmlItem("RibbonCustomProperties");
      // Properties prefixed "RibbonTool." are copied with their full key into a
      // RibbonCustomProperties child, which is added only if at least one exists.
      foreach (var prop in AContainer.Properties.Where(p => p.Key.StartsWith("RibbonTool.")))
        lXmlCustomProperties.SetAttribute(prop.Key, prop.Value);

      if (lXmlCustomProperties.Attributes.Count > 0)
        lResult.Add(lXmlCustomProperties);

      // A Commands child holding each command's XML is added only when the container has commands.
      if (AContainer.Commands.Count > 0)
      {
        XmlItem lCommands = new XmlItem("Commands");
        foreach (MetaCommand lCommand in AContainer.Commands)
          lCommands.Add(lCommand.GetXml());
        lResult.Add(lCommands);
      }

      return lResult;
    }
  }
}
