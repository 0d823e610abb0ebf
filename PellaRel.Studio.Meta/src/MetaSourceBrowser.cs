/*
 * Holds the browser settings of a data source and converts them to and from a "Browser" XmlItem.
 * Scalar layout settings are not kept here but in the data source's OriginalProperties, keyed by
 * the constants below, so GetXml and SetXml move them between that shared dictionary and XML
 * attributes. Columns are the data source's own MetaField objects, ordered for output by a
 * position-based sort key. Layouts, exports, popup menu tools and a server filter template are
 * written as child elements. CurrentLayout is an explicit pick among Layouts that falls back to
 * the first layout.
 */
namespace PellaRel.Studio.Meta
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using PellaRel.Common;

    public class MetaSourceBrowser
    {
        /// <summary>
        /// Keys into OriginalProperties and field properties; the bare "BrowserLayout." value is
        /// the leading part of the BrowserLayout keys that follow, while CPopupMenu and CMenuTools
        /// below are XML element names used by GetXml and SetXml.
        /// </summary>
        public const string BrowserLayout = "BrowserLayout.";
        public const string BrowserLayoutWidth = "BrowserLayout.Width";
        public const string BrowserLayoutHeight = "BrowserLayout.Height";
        public const string BrowserLayoutMinWidth = "BrowserLayout.MinWidth";
        public const string BrowserLayoutMinHeight = "BrowserLayout.MinHeight";
        public const string BrowserLayoutServerFilter = "BrowserLayout.ServerFilter";
        public const string BrowserLayoutServerOrderBy = "BrowserLayout.ServerOrderBy";
        public const string BrowserLayoutSortedColumns = "BrowserLayout.SortedColumns";
        public const string BrowserLayoutAutoFitMode = "BrowserLayout.AutoFitMode";
        public const string BrowserLayoutViewName = "BrowserLayout.ViewName";
        public const string BrowserLayoutReadOnly = "BrowserLayout.ReadOnly";
        public const string BrowserLayoutCanDelete = "BrowserLayout.CanDelete";
        public const string BrowserLayoutCanChange = "BrowserLayout.CanChange";
        public const string BrowserLayoutCanCreate = "BrowserLayout.CanCreate";
        public const string BrowserLayoutCanCreateInline = "BrowserLayout.CanCreateInline";
        public const string BrowserLayoutCanCopy = "BrowserLayout.CanCopy";
        public const string BrowserLayoutCanSplit = "BrowserLayout.CanSplit";
        public const string BrowserLayoutCanMerge = "BrowserLayout.CanMerge";
        public const string BrowserLayoutDefaultLayout = "BrowserLayout.DefaultLayout";
        public const string BrowserLayoutCanMergeMessage = "BrowserLayout.CanMergeMessage";
        public const string BrowserLayoutCanMassUpdate = "BrowserLayout.CanMassUpdate";
        public const string BrowserLayoutExcludeFromOpenRelation = "BrowserLayout.ExcludeFromOpenRelated";
        public const string BrowserLayoutUsePartialLoadByDefault = "BrowserLayout.UsePartialLoadByDefault";
        public const string BrowserLayoutDisableSequenceMode = "BrowserLayout.DisableSequenceMode";
        public const string BrowserLayoutGroupByBoxVisible = "BrowserLayout.GroupByBox.Visible";
        public const string CPopupMenu = "PopupMenu";
        public const string CMenuTools = "MenuTools";

        /// <summary>
        /// GetXml reads the VisualPosition key of this group through MetaField.GetProperty to order
        /// columns.
        /// </summary>
        public const string BrowserColumn = "BrowserColumn.";
        public const string BrowserColumnCaption = "BrowserColumn.Caption";
        public const string BrowserColumnShowImmediately = "BrowserColumn.ShowImmediately";
        public const string BrowserColumnIsEditable = "BrowserColumn.IsEditable";
        public const string BrowserColumnRefreshAfterUpdate = "BrowserColumn.RefreshAfterUpdate";
        public const string BrowserColumnVisualPosition = "BrowserColumn.VisualPosition";
        public const string BrowserColumnWidthPixels = "BrowserColumn.WidthPixels";
        public const string BrowserColumnWidthChars = "BrowserColumn.WidthChars";
        public const string BrowserColumnAlignment = "BrowserColumn.Alignment";
        public const string BrowserColumnVerticalAlignment = "BrowserColumn.VerticalAlignment";
        public const string BrowserColumnDataType = "BrowserColumn.DataType";
        public const string BrowserColumnFormat = "BrowserColumn.Format";
        public const string BrowserColumnClientFilter = "BrowserColumn.ClientFilter";
        public const string BrowserColumnSortingOrder = "BrowserColumn.SortingOrder";
        public const string BrowserColumnGroupMode = "BrowserColumn.GroupMode";
        public const string BrowserColumnDescription = "BrowserColumn.Description";
        public const string BrowserColumnFieldsGroup = "BrowserColumn.FieldsGroup";
        public const string BrowserColumnFontName = "BrowserColumn.FontName";
        public const string BrowserColumnFontSize = "BrowserColumn.FontSize";
        public const string BrowserColumnDefaultFilterStyle = "BrowserColumn.DefaultFilterStyle";
        public const string BrowserColumnIsAllowInWeb = "BrowserColumn.IsAllowInWeb";
        public const string BrowserColumnSummaries = "BrowserColumn.Summaries";

        public const string BrowserContext = "BrowserContext.";
        public const string BrowserContextInheritedFields = "BrowserContext.InheritedFields";
        public const string BrowserContextSuppressHeader = "BrowserContext.SuppressHeader";
        public const string BrowserContextSuppressFooter = "BrowserContext.SuppressFooter";
        public const string DefaultLayout = "BrowserContext.DefaultLayout";

        public const string BrowserRow = "BrowserRow.";
        public const string BrowserRowSizing = "BrowserRow.Sizing";
        public const string BrowserRowSizingAutoMaxLines = "BrowserRow.SizingAutoMaxLines";

        /// <summary>
        /// Owner whose OriginalProperties, field lookup and exception collector are used throughout
        /// GetXml and SetXml; it is set once in the constructor.
        /// </summary>
        public MetaDataSource DataSource;
        /// <summary>
        /// After SetXml, holds the columns in display order, and each accepted field gets its index
        /// here as a zero-based visible position.
        /// </summary>
        public List<MetaField> Fields;
        /// <summary>
        /// Private; outside code changes it only through the Build methods, and the public property
        /// wraps it read-only.
        /// </summary>
        private List<MetaPopupMenuTool> popupMenuTools;
        private List<MetaPopupMenuTool> alternativePopupMenuTools;
        public MetaBrowserServerFilterTemplate ServerFilterTemplate;
        public List<MetaLayout> Layouts;
        public List<MetaBrowserExport> BrowserExports;

        /// <summary>
        /// AsReadOnly wraps the live list, so later Build calls show through a collection obtained
        /// earlier.
        /// </summary>
        public ReadOnlyCollection<MetaPopupMenuTool> PopupMenuTools => popupMenuTools.AsReadOnly();

        /// <summary>
        /// Replaces the whole list with the given tools, or only clears it when Utils.IsEmpty
        /// reports the argument empty; AddRange copies the references, so later changes to the
        /// caller's list have no effect here.
        /// </summary>
        public void BuildPopupMenuTools(List<MetaPopupMenuTool> menuTools)
        {
            popupMenuTools.Clear();
            if (!Utils.IsEmpty(menuTools))
            {
                popupMenuTools.AddRange(menuTools);
            }
        }

        public ReadOnlyCollection<MetaPopupMenuTool> AlternativePopupMenuTools => alternativePopupMenuTools.AsReadOnly();

        /// <summary>
        /// Same replace-all rule as BuildPopupMenuTools, applied to the alternative list.
        /// </summary>
        public void BuildAlternativePopupMenuTools(List<MetaPopupMenuTool> menuTools)
        {
            alternativePopupMenuTools.Clear();
            if (!Utils.IsEmpty(menuTools))
            {
                alternativePopupMenuTools.AddRange(menuTools);
            }
        }

        /// <summary>
        /// Reading never needs an explicit pick: without one it yields the first layout, or null
        /// when Layouts is empty. Setting a layout that is not in Layouts clears the pick instead
        /// of storing it.
        /// </summary>
        public MetaLayout CurrentLayout
        {
            get => GetCurrentLayout();
            set => SetCurrentLayout(value);
        }

        /// <summary>
        /// Explicit selection behind CurrentLayout; null means fall back to the first layout.
        /// Assigning this field directly skips the membership check the setter does.
        /// </summary>
        public MetaLayout _сurrentLayout;

        public MetaSourceBrowser(MetaDataSource dataSource)
        {
            DataSource = dataSource;
            Fields = new List<MetaField>();
            Layouts = new List<MetaLayout>();
            popupMenuTools = new List<MetaPopupMenuTool>();
            alternativePopupMenuTools = new List<MetaPopupMenuTool>();
            BrowserExports = new List<MetaBrowserExport>();
        }

        /// <summary>
        /// Matches with ==, so the given instance must already be in Layouts; otherwise, including
        /// for null, the pick is cleared.
        /// </summary>
        private void SetCurrentLayout(MetaLayout layout)
        {
            foreach (MetaLayout current in Layouts)
            {
                if (current == layout)
                {
                    _сurrentLayout = layout;
                    return;
                }
            }
            _сurrentLayout = null;
        }

        /// <summary>
        /// Names are matched with Utils.SameText and the first match wins if names repeat; an
        /// unknown name clears the pick, so CurrentLayout falls back to the first layout.
        /// </summary>
        public void SetCurrentLayoutByName(string name)
        {
            foreach (MetaLayout current in Layouts)
            {
                if (Utils.SameText(current.Name, name))
                {
                    _сurrentLayout = current;
                    return;
                }
            }
            _сurrentLayout = null;
        }

        private MetaLayout GetCurrentLayout()
        {
            if (_сurrentLayout != null)
            {
                return _сurrentLayout;
            }
            if (Layouts.Count > 0)
            {
                return Layouts[0];
            }
            return null;
        }

        /// <summary>
        /// Scalar settings come straight from OriginalProperties, so whatever SetXml loaded or
        /// other code later put in that dictionary is what gets written.
        /// </summary>
        public XmlItem GetXml()
        {
            XmlItem result = new XmlItem("Browser");
            result.SetAttribute("Size.X", DataSource.OriginalProperties[BrowserLayoutWidth], -1);
            result.SetAttribute("Size.Y", DataSource.OriginalProperties[BrowserLayoutHeight], -1);
            result.SetAttribute("MinSize.X", DataSource.OriginalProperties[BrowserLayoutMinWidth], -1);
            result.SetAttribute("MinSize.Y", DataSource.OriginalProperties[BrowserLayoutMinHeight], -1);
            result.SetAttribute("AutoFitMode", DataSource.OriginalProperties[BrowserLayoutAutoFitMode], Visual.AutoFitMode.ExtendLast.ToString());
            result.SetAttribute("UsePartialLoadByDefault", DataSource.OriginalProperties[BrowserLayoutUsePartialLoadByDefault], true);
            // The stored value is newline-separated and is written as a comma-space list, e.g.
            // "A\nB" becomes "A, B", which SetXml splits back.
            result.SetAttribute("SortedColumns", DataSource.OriginalProperties[BrowserLayoutSortedColumns].Replace("\n", ", "), -1);
            result.SetAttribute("ServerOrderBy", DataSource.OriginalProperties[BrowserLayoutServerOrderBy]);
            // Orders columns by a string key. A positioned field gets "position:ID" with each part
            // zero-padded to five characters, e.g. position 3 and ID "12" give "00003:00012". Keys
            // must be unique, since SortedList.Add throws on a duplicate.
            SortedList<String, MetaField> SL = new SortedList<String, MetaField>();
            foreach (MetaField field in Fields)
            {
                // Fields whose alias starts with "AOD_" are never written as columns; SetXml
                // likewise ignores unknown AOD_ aliases.
                if (field.Alias.StartsWith("AOD_"))
                {
                    continue;
                }

                String sortKey = "";
                // A missing or unparsable position becomes -1 through the default value and takes
                // the unpositioned branch.
                Int32 VInt = Utils.ToInt(field.GetProperty(BrowserColumnVisualPosition), -1);
                if (VInt < 0)
                {
                    if (Utils.SameText(field.Alias, "ID"))
                    {
                        // The ID field gets "_ID", a key that sorts ahead of the "xxxxx:" keys of
                        // the other unpositioned fields.
                        sortKey = "_" + field.Alias;
                    }
                    else
                    {
                        // Starting with letters puts these keys after all digit-led positioned
                        // keys, and the padded ID orders them among themselves, e.g. ID "7" gives
                        // "xxxxx:00007".
                        sortKey = "xxxxx:" + field.ID.PadLeft(5, '0');
                    }
                }
                else
                {
                    sortKey = VInt.ToString().PadLeft(5, '0') + ":" + field.ID.PadLeft(5, '0');
                }
                SL.Add(sortKey, field);
            }

            XmlItem columnsItem = result.Add(new XmlItem("Columns"));
            foreach (MetaField field in SL.Values)
            {
                columnsItem.Add(field.GetXml(MetaField.XmlSection.Browser));
            }
            // A layout being saved is rebuilt from its current state. Otherwise any stored
            // original XML is written back unchanged, and only a layout without one is rebuilt.
            XmlItem layoutsItem = result.Add(new XmlItem("Layouts"));
            foreach (MetaLayout layout in Layouts)
            {
                if (layout.IsSaving)
                {
                    layoutsItem.Add(layout.GetXml());
                }
                else if (layout.OriginalXml != null)
                {
                    layoutsItem.Add(layout.OriginalXml);
                }
                else
                {
                    layoutsItem.Add(layout.GetXml());
                }
            }
            XmlItem exportsItem = result.Add(new XmlItem("Exports"));
            foreach (MetaBrowserExport export in BrowserExports)
            {
                exportsItem.Add(export.GetXml());
            }
            // Tools go two levels down, under PopupMenu and then MenuTools, which is where SetXml
            // reads them; each tool gets the data source for its own conversion.
            XmlItem menuToolsItem = result.Add(new XmlItem(CPopupMenu)).Add(new XmlItem(CMenuTools));
            foreach (MetaPopupMenuTool menuTool in PopupMenuTools)
            {
                menuToolsItem.Add(menuTool.GetXml(DataSource));
            }
            // The template element is written only when a template exists and its value is
            // non-empty.
            if (ServerFilterTemplate != null && !Utils.IsEmpty(ServerFilterTemplate.Value))
            {
                XmlItem filterTemplate = result.Add(new XmlItem("ServerFilterTemplate"));
                filterTemplate.Value = ServerFilterTemplate.Value;
            }
            return result;
        }

        /// <summary>
        /// Loads into the existing object. Fields are reset when a Columns element exists, and
        /// popup tools are always reset, but Layouts and BrowserExports only have items appended.
        /// OriginalProperties are overwritten key by key. A problem with a single column or tool is
        /// reported to the provider's ExceptionAdjustCollector and that item is skipped instead of
        /// throwing.
        /// </summary>
        public void SetXml(XmlItem ARoot)
        {
            // Size attributes are copied as read, even when missing, while the NVL calls below
            // supply defaults for AutoFitMode, UsePartialLoadByDefault and ServerOrderBy.
            DataSource.OriginalProperties[BrowserLayoutWidth] = ARoot.GetAttribute("Size.X");
            DataSource.OriginalProperties[BrowserLayoutHeight] = ARoot.GetAttribute("Size.Y");
            DataSource.OriginalProperties[BrowserLayoutMinWidth] = ARoot.GetAttribute("MinSize.X");
            DataSource.OriginalProperties[BrowserLayoutMinHeight] = ARoot.GetAttribute("MinSize.Y");
            DataSource.OriginalProperties[BrowserLayoutAutoFitMode] = Utils.NVL(ARoot.GetAttribute("AutoFitMode"), Visual.AutoFitMode.ExtendLast.ToString());
            DataSource.OriginalProperties[BrowserLayoutUsePartialLoadByDefault] = Utils.NVL(ARoot.GetAttribute("UsePartialLoadByDefault"), "True");
            String sortedColumns = ARoot.GetAttribute("SortedColumns");

            if (!Utils.IsEmpty(sortedColumns))
            {
                // Splits on both commas and spaces and drops empty pieces, e.g. "A, B" becomes
                // "A\nB"; an empty attribute leaves the stored value untouched.
                sortedColumns = string.Join("\n", sortedColumns.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
                DataSource.OriginalProperties[BrowserLayoutSortedColumns] = sortedColumns;
            }
            DataSource.OriginalProperties[BrowserLayoutServerOrderBy] = Utils.NVL(ARoot.GetAttribute("ServerOrderBy"), "");
            XmlItem InItem = ARoot.GetChild("Columns");
            if (!Utils.IsNull(InItem))
            {
                // The list is cleared only when a Columns element exists, so XML without one keeps
                // the current columns.
                Fields.Clear();
                foreach (XmlItem Item in InItem.ChildItems)
                {
                    String FieldAlias = Item.GetAttribute("FieldAlias");
                    if (Utils.IsEmpty(FieldAlias))
                    {
                        // Column.Number in these messages is the count of columns accepted so far,
                        // not the position in the XML, because skipped columns are not counted.
                        DataSource.Provider.ExceptionAdjustCollector.RecordException(
                            this.DataSource.OriginalName, this.DataSource.ID.ToString(), this.DataSource.Path,
                            string.Format("'FieldAlias' attribute is required for 'Column' tag.\n\nColumn.Number: '{0}'.", this.Fields.Count),
                            Item,
                            ExceptionAdjuster.AdjustTypeEnum.None);
                        continue;
                    }

                    // Unknown aliases with the "AOD_" prefix are skipped silently; any other
                    // unknown alias is recorded with RemoveAnyElement and an AdjustError item
                    // describing the column, then skipped.
                    MetaField Field = DataSource.GetFieldByAlias(FieldAlias);
                    if (Utils.IsEmpty(Field) && FieldAlias.StartsWith("AOD_"))
                    {
                        continue;
                    }

                    if (Utils.IsEmpty(Field))
                    {
                        String Msg = String.Format(
                            "Field with alias '{0}' is not found!\n\nColumn.Number: '{1}'.",
                            FieldAlias, Fields.Count);
                        XmlItem aItem = new XmlItem("AdjustError");
                        aItem.SetAttribute("ElementType", "Column");
                        aItem.SetAttribute("ElementAttributeName", "FieldAlias");
                        aItem.SetAttribute("ElementAttributeValue", FieldAlias);
                        aItem.SetAttribute("ProblemDescription", Msg);
                        DataSource.Provider.ExceptionAdjustCollector.RecordException(
                            this.DataSource.OriginalName, this.DataSource.ID.ToString(), this.DataSource.Path,
                            Msg, aItem,
                            ExceptionAdjuster.AdjustTypeEnum.RemoveAnyElement);
                        continue;
                    }

                    // Set to the zero-based index the field will take in Fields, before the
                    // column's own attributes are read into the field.
                    Field.Browser.VisiblePosition = Fields.Count;
                    Field.SetXml(MetaField.XmlSection.Browser, Item);
                    // A field listed twice is applied twice but kept once at its first index,
                    // although the later listing overwrites its VisiblePosition.
                    if (!Fields.Contains(Field))
                    {
                        Fields.Add(Field);
                    }
                }
            }
            XmlItem layoutsItem = ARoot.GetChild("Layouts");
            if (!Utils.IsNull(layoutsItem))
            {
                foreach (XmlItem item in layoutsItem.ChildItems)
                {
                    // Each stored layout is built with false passed to the constructor and marked
                    // unchanged once read.
                    MetaLayout layout = new MetaLayout(this.DataSource, false);
                    layout.SetXml(item);
                    layout.IsChanged = false;
                    this.Layouts.Add(layout);
                }
            }
            else
            {
                // Without a Layouts element, a single "Default" layout is created with the
                // constructor flag set to true and its OriginalXml captured right away; any
                // FormatConditionals under the root are then attached to it.
                MetaLayout layout = new MetaLayout(this.DataSource, true);
                layout.Name = "Default";
                layout.IsChanged = false;
                layout.OriginalXml = layout.GetXml();
                this.Layouts.Add(layout);
                XmlItem FC = ARoot.GetChild("FormatConditionals");
                if (!Utils.IsNull(FC))
                {
                    List<MetaLayoutFormatConditional> FCs = new List<MetaLayoutFormatConditional>();
                    foreach (XmlItem item in FC.ChildItems)
                    {
                        MetaLayoutFormatConditional FormatConditional = new MetaLayoutFormatConditional(this.DataSource);
                        FormatConditional.SetXml(item);
                        FCs.Add(FormatConditional);
                    }
                    layout.MetaLayoutFormatConditionals = FCs;
                }
            }
            XmlItem exports = ARoot.GetChild("Exports");
            if (!Utils.IsNull(exports))
            {
                foreach (XmlItem item in exports.ChildItems)
                {
                    MetaBrowserExport export = new MetaBrowserExport(this.DataSource);
                    export.SetXml(item);
                    this.BrowserExports.Add(export);
                }
            }
            // Cleared even when the XML has no PopupMenu element.
            this.popupMenuTools.Clear();
            XmlItem popUp = ARoot.GetChild(CPopupMenu);
            if (!Utils.IsNull(popUp))
            {
                XmlItem menuTools = popUp.GetChild(CMenuTools);
                if (!Utils.IsNull(menuTools))
                {
                    foreach (XmlItem item in menuTools.ChildItems)
                    {
                        MetaPopupMenuTool menuTool = new MetaPopupMenuTool(this.DataSource);
                        menuTool.SetXml(item);
                        // Names are compared with Utils.SameText. Because a duplicate is never
                        // added, at most one match exists, so SingleOrDefault never sees two. A
                        // later duplicate is recorded against the root element and dropped, so the
                        // first one wins.
                        if (!Utils.IsNull(this.popupMenuTools.SingleOrDefault(mt => Utils.SameText(mt.Name, menuTool.Name))))
                        {
                            this.DataSource.Provider.ExceptionAdjustCollector.RecordException(
                                this.DataSource.OriginalName, string.Empty, string.Empty,
                                string.Format("The MenuTool '{0}' is duplicated!", menuTool.Name),
                                ARoot,
                                ExceptionAdjuster.AdjustTypeEnum.None);
                            continue;
                        }
                        this.popupMenuTools.Add(menuTool);
                    }
                }
            }
            // Always replaced with a new template, so a missing element leaves a fresh instance,
            // and a null element value becomes an empty string.
            this.ServerFilterTemplate = new MetaBrowserServerFilterTemplate();
            XmlItem filterTemplate = ARoot.GetChild("ServerFilterTemplate");
            if (!Utils.IsNull(filterTemplate))
            {
                this.ServerFilterTemplate.Value = filterTemplate.Value ?? string.Empty;
            }
        }
    }
}
