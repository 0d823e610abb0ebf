/*
 * Holds one metadata source definition (its tables, fields, relations, filters, rules and UI
 * sections) and converts it between XML and objects. LoadXmlText parses the text, tags private
 * layouts and filters in per-user override files, merges with the parent source's XML in Inherit
 * mode, and passes the result to SetXml, which builds tables, filters and sub-sections. Update
 * then rebuilds the derived field lists, aliases, descriptor fields and cross-source links from
 * those loaded tables. GetXml goes the other way and emits only a delta against the parent when
 * inheriting, and SaveXmlFile strips entries that do not belong to the file's scope. Load errors
 * are logged and recorded with the provider rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    public class MetaDataSource
    {
        public const string DefaultAdminUserName = "admin";
        /// <summary>
        /// Replaces an empty browser title, or one equal to 'ID', on the base table's ID field
        /// during Update; a missing description gets the same text.
        /// </summary>
        private const string DefaultIdFieldTitle = "Unique Identifier";
        /// <summary>
        /// Titles given to the audit fields that AddObjectDescriptor creates; each also becomes the
        /// field's description and browser column caption.
        /// </summary>
        public const string CreatedBy = "Created By";
        public const string CreatedOn = "Created On";
        public const string ModifiedBy = "Modified By";
        public const string ModifiedOn = "Modified On";

        /// <summary>
        /// RawXml keeps the XML as parsed from this source's own file, after the private/owner
        /// tagging in FixXmlTextAfterLoad. FullXml is what SetXml reads: a clone of RawXml in
        /// Replace mode, or the merge with the parent's FullXml in Inherit mode. A child source's
        /// GetParentXml returns this FullXml.
        /// </summary>
        public XmlItem RawXml;
        public XmlItem FullXml;

        /// <summary>
        /// Set when the object is created and reset at the end of every Update, so it records when
        /// the derived state was last rebuilt.
        /// </summary>
        private DateTime sourceTime = DateTime.Now;

        /// <summary>
        /// Backslash-separated relative path of the source file. It decides whether the source is a
        /// per-user override (IsUserCustomMeta) and is walked upward by GetParentXml to find the
        /// parent source.
        /// </summary>
        public string Path;

        /// <summary>
        /// Read from the root OverrideMode attribute in LoadXmlText. Replace uses the file as it
        /// is, and Inherit merges with the parent and makes GetXml emit a delta. Append and Remove
        /// make loading fail with NotImplementedException, which is recorded rather than thrown.
        /// </summary>
        public string OverrideMode = "Replace";

        public MetaProvider Provider { get; private set; }
        public DateTime SourceTime { get { return sourceTime; } }

        /// <summary>
        /// -1 means not yet assigned. SetXml reads the ID attribute only while the value is
        /// negative, so an ID set before loading wins over the file. AddObjectDescriptor writes
        /// this value into the descriptor join filter.
        /// </summary>
        public int ID = -1;

        private string originalName = "";
        /// <summary>
        /// Setting the name also stores it under the OriginalName property key and derives Name as
        /// its upper-case form, e.g. 'Client' gives Name 'CLIENT'. GetXml leaves that key out of
        /// the Properties text because the name is written as the Name attribute.
        /// </summary>
        public string OriginalName
        {
            get
            {
                return originalName;
            }
            set
            {
                originalName = value;
                OriginalProperties["OriginalName"] = originalName;
                name = value.ToUpper();
            }
        }

        private string name = "";
        public string Name { get { return name; } }

        public string title = String.Empty;
        public string Title { get { return title; } set { title = value; } }

        public string EditorClassName = "";
        /// <summary>
        /// Written and read only when UseTemplates is true; otherwise GetXml omits them and SetXml
        /// leaves their current values.
        /// </summary>
        public string TemplateObjectIDFieldAlias = String.Empty;
        public string TemplateDataSourceFieldAlias = String.Empty;

        /// <summary>
        /// These flags are not kept in fields but as the strings 'True' or 'False' under matching
        /// keys of OriginalProperties, so they travel with the property dictionary and the
        /// Properties text. The second ToBool argument is the value used when the key is absent:
        /// false here and for the other flags, except UseDescriptorFields and PartialLoad, which
        /// use true.
        /// </summary>
        public bool FrequentlyUsed
        {
            get { return PellaRel.Common.Utils.ToBool(OriginalProperties["FrequentlyUsed"], false); }
            set { OriginalProperties["FrequentlyUsed"] = value.ToString(); }
        }

        public bool UseInGUI
        {
            get { return PellaRel.Common.Utils.ToBool(OriginalProperties["UseInGUI"], false); }
            set { OriginalProperties["UseInGUI"] = value.ToString(); }
        }

        public bool UseTags
        {
            get { return PellaRel.Common.Utils.ToBool(OriginalProperties["UseTags"], false); }
            set { OriginalProperties["UseTags"] = value.ToString(); }
        }

        public bool UseTemplates
        {
            get { return PellaRel.Common.Utils.ToBool(OriginalProperties["UseTemplates"], false); }
            set { OriginalProperties["UseTemplates"] = value.ToString(); }
        }

        public bool UseDescriptorFields
        {
            get { return PellaRel.Common.Utils.ToBool(OriginalProperties["UseDescriptorFields"], true); }
            set { OriginalProperties["UseDescriptorFields"] = value.ToString(); }
        }

        public bool UseCache
        {
            get { return PellaRel.Common.Utils.ToBool(OriginalProperties["UseCache"], false); }
            set { OriginalProperties["UseCache"] = value.ToString(); }
        }

        public bool PartialLoad
        {
            get { return PellaRel.Common.Utils.ToBool(OriginalProperties["PartialLoad"], true); }
            set { OriginalProperties["PartialLoad"] = value.ToString(); }
        }
        
        /// <summary>
        /// Set by AddTable to the first table added; alias assignment, descriptor selection and the
        /// ID field lookups are anchored on it.
        /// </summary>
        private MetaTable baseTable;
        public MetaTable BaseTable { get { return baseTable; } }

        /// <summary>
        /// Set by AddTable when a table's name equals GetCustomTableName(); stays null if no such
        /// table is loaded.
        /// </summary>
        private MetaTable customTable;
        public MetaTable CustomTable { get { return customTable; } }

        /// <summary>
        /// Every table in load order, including the base table, the custom table and the object
        /// descriptor table that AddObjectDescriptor appends.
        /// </summary>
        public List<MetaTable> Tables = new List<MetaTable>();
        public List<MetaDataRelation> Relations = new List<MetaDataRelation>();

        /// <summary>
        /// Filled only through AddFilter, which keeps metadata-based filters with distinct names;
        /// outside callers get read-only views.
        /// </summary>
        private List<MetaFilter> filters = new List<MetaFilter>();
        public ReadOnlyCollection<MetaFilter> Filters { get { return filters.AsReadOnly(); } }
        /// <summary>
        /// Filters visible to every user. Private ones, which FixXmlTextAfterLoad marks in per-user
        /// override files, are left out. A new list is built on each read.
        /// </summary>
        public ReadOnlyCollection<MetaFilter> SharedFilters
        {
            get
            {
                return (from f in filters
                        where !f.IsPrivate
                        select f).ToList<MetaFilter>().AsReadOnly();
            }
        }

        /// <summary>
        /// Rebuilt by FillRequiredInBrowserContextFields at the end of Update, so it stays empty
        /// until the first Update.
        /// </summary>
        private List<MetaField> fieldsRequiredInBrowserContext = new List<MetaField>();
        public ReadOnlyCollection<MetaField> FieldsRequiredInBrowserContext { get { return fieldsRequiredInBrowserContext.AsReadOnly(); } }

        private List<MetaDataSourceRule> rules = new List<MetaDataSourceRule>();
        public ReadOnlyCollection<MetaDataSourceRule> Rules { get { return rules.AsReadOnly(); } }

        /// <summary>
        /// Single backing store for both indexers below. OriginalProperties reads and writes it
        /// directly, while Properties is built over the same dictionary plus this source;
        /// CheckByProperties reads through Properties.
        /// </summary>
        private Dictionary<String, String> originalProperties = new Dictionary<String, String>();
        public BasePropertyIndexer OriginalProperties;
        public OverridePropertyIndexer Properties;

        public MetaSourceRelationship Relationship;
        public MetaSourceRibbon Ribbon;
        public MetaSourceBrowser Browser;
        public MetaSourceTreeView TreeView;
        public MetaSourceEditor Editor;
        public MetaSourceCalendar Calendar;
        public MetaDatabase Database;
        /// <summary>
        /// Script bodies carried unchanged through the Script and Script2 elements.
        /// </summary>
        public string ScriptText;
        public string ScriptText2;

        /// <summary>
        /// Fields usable from editor scripts: the base table's ID field, then the editor's fields,
        /// then every script-allowed field from any table. Enumerable.Union drops repeats and keeps
        /// first-seen order, so a field in several groups appears once, at its earliest position.
        /// Empty when no table is loaded.
        /// </summary>
        public IList<MetaField> EditorScriptFields
        {
            get
            {
                if (!Utils.IsNull(BaseTable))
                {
                    IEnumerable<MetaField> LEditorFieldsFromTables = Tables.SelectMany((MetaTable t) => t.Fields.Values).Where((MetaField f) => f.Editor.IsAllowedInScript);
                    return Enumerable.Union(Enumerable.Union(new MetaField[] { BaseTable.IDField }.AsEnumerable<MetaField>(), Editor.Fields), LEditorFieldsFromTables).ToList<MetaField>();
                }
                else
                    return new List<MetaField>();
            }
        }

        /// <summary>
        /// Same shape as EditorScriptFields, but the script-allowed fields come only from the base,
        /// custom and extension tables, so joined lookup tables add nothing beyond Editor.Fields. A
        /// null CustomTable contributes an empty list.
        /// </summary>
        public IList<MetaField> EditorOwnFields
        {
            get
            {
                if (!Utils.IsNull(BaseTable))
                {
                    IEnumerable<MetaField> LBaseTableEditorFields = BaseTable.Fields.Values.Where((MetaField t) => t.Editor.IsAllowedInScript);
                    IEnumerable<MetaField> LCustomTableEditorFields = (CustomTable != null) ? CustomTable.Fields.Values.Where((MetaField t) => t.Editor.IsAllowedInScript) : new List<MetaField>();
                    IEnumerable<MetaField> LExtensionTablesEditorFields = Tables.Where<MetaTable>((MetaTable t) => t.Type == MetaTable.TableType.Extension)
                                                                                .SelectMany((MetaTable t) => t.Fields.Values).Where((MetaField f) => f.Editor.IsAllowedInScript);

                    return Enumerable.Union(Enumerable.Union(Enumerable.Union(Enumerable.Union(new MetaField[] { BaseTable.IDField }.AsEnumerable<MetaField>(), Editor.Fields), LBaseTableEditorFields), LCustomTableEditorFields), LExtensionTablesEditorFields).ToList<MetaField>();
                }
                else
                    return new List<MetaField>();
            }
        }

        /// <summary>
        /// Browser counterpart: the base table's id field, the visible browser fields, then the
        /// browser-script-allowed fields from all tables, with repeats dropped by Union.
        /// </summary>
        public IList<MetaField> BrowserScriptFields
        {
            get
            {
                if (!Utils.IsNull(BaseTable))
                {
                    IEnumerable<MetaField> LBrowserFieldsFromTables = Tables.SelectMany((MetaTable t) => t.Fields.Values).Where((MetaField f) => f.Browser.IsAllowedInScript);
                    return Enumerable.Union(Enumerable.Union(new MetaField[] { BaseTable.Fields["id"] }, Browser.Fields.Where((MetaField f) => f.Browser.Visible)), LBrowserFieldsFromTables).ToList<MetaField>();
                }
                else
                    return new List<MetaField>();
            }
        }

        /// <summary>
        /// Subset of EditorScriptFields offered for quick input: string-typed fields that allow it
        /// and belong to the base, custom or extension tables.
        /// </summary>
        public IList<MetaField> QuickInputFields
        {
            get
            {
                return (from f in EditorScriptFields
                        where f.IsAvailableForQuickInput &&
                        f.RawType == DbType.String &&
                        (f.Table == BaseTable || f.Table == CustomTable || f.Table.Type == MetaTable.TableType.Extension)
                        select f
                       ).ToList<MetaField>();
            }
        }
        
        private string serverFilter = String.Empty;
        public string ServerFilter 
        { 
            get { return serverFilter; }
            set { serverFilter = value; }
        }

        public RequiredTablesCollection RequiredTables { get; private set; }

        public bool IsUserCustomMeta
        {
            get
            {
                if (Utils.IsEmpty(Path))
                    return false;

                return Regex.IsMatch(Path, @"(?s).*\\*Override\\.+$", RegexOptions.IgnoreCase);
            }
        }

        public string CustomMetaUserName
        {
            get
            {
                if (!IsUserCustomMeta)
                    return String.Empty;

                Match LMatch = Regex.Match(Path, @"(?s).*\\*Override\\(.+)$", RegexOptions.IgnoreCase);
                if (LMatch.Groups.Count > 1)
                    return LMatch.Groups[1].Value;

                return String.Empty;
            }
        }

        /// <summary>
        /// Tells XmlUtils.GetMerge and GetDelta which attributes identify an element when parent
        /// and child XML are matched, keyed by element name. For example, a Table is matched by
        /// Alias and Name, and a Field by Name and Alias. The last entry has an empty element name
        /// and lists Name.
        /// </summary>
        private XmlUtils.ElementIdentifierNames[] XmlElementIdentifierNames = new XmlUtils.ElementIdentifierNames[] 
        {
            new XmlUtils.ElementIdentifierNames("Table", new string[] { "Alias", "Name" }),
            new XmlUtils.ElementIdentifierNames("Field", new string[] { "Name", "Alias" }),
            new XmlUtils.ElementIdentifierNames("JoinCondition", new string[] { "DetailFieldName" }),
            new XmlUtils.ElementIdentifierNames("Column", new string[] { "Name", "FieldAlias" }),
            new XmlUtils.ElementIdentifierNames("Control", new string[] { "Name", "FieldAlias" }),
            new XmlUtils.ElementIdentifierNames("Group", new string[] { "Name", "Index" }),
            new XmlUtils.ElementIdentifierNames("Condition", new string[] { "Index", "FieldAlias" }),
            new XmlUtils.ElementIdentifierNames("DependentDefaultValue", new string[] { "LeadingFieldAlias" }),
            new XmlUtils.ElementIdentifierNames("LayoutEntry", new string[] { "Key" }),
            new XmlUtils.ElementIdentifierNames("ValuesFilter", new string[] { "Target" }),
            new XmlUtils.ElementIdentifierNames("", new string[] { "Name" }),
        };

        /// <summary>
        /// Builds the collaborators in dependency order. Both indexers share the one dictionary,
        /// the section objects receive this source, and Ribbon.Containers is assigned from Editor
        /// only after Editor has been constructed.
        /// </summary>
        public MetaDataSource(MetaProvider metaProvider)
        {
            Provider = metaProvider;
            Tables = new List<MetaTable>();
            Relations = new List<MetaDataRelation>();
            filters = new List<MetaFilter>();
            fieldsRequiredInBrowserContext = new List<MetaField>();
            rules = new List<MetaDataSourceRule>();
            originalProperties = new Dictionary<String, String>();
            
            OriginalProperties = new BasePropertyIndexer(originalProperties);
            Properties = new OverridePropertyIndexer(originalProperties, this);
            Relationship = new MetaSourceRelationship();
            Editor = new MetaSourceEditor(this);
            Browser = new MetaSourceBrowser(this);
            TreeView = new MetaSourceTreeView(this);
            Database = new MetaDatabase(this);
            RequiredTables = new RequiredTablesCollection();
            Ribbon = new MetaSourceRibbon(this);
            Ribbon.Containers = this.Editor.Containers;
        }
        
        public override string ToString()
        {
            return OriginalName;
        }

        /// <summary>
        /// Takes the suffix case from the base table's first letter: a lower-case letter gives
        /// '_custom' and anything else gives '_CUSTOM', e.g. 'orders' gives 'orders_custom' and
        /// 'Orders' gives 'Orders_CUSTOM'. BaseTable must be set.
        /// </summary>
        public string GetCustomTableName()
        {
            string LFirstLetter = BaseTable.Name.Substring(0, 1);
            if (LFirstLetter == LFirstLetter.ToLower())
                return BaseTable.Name + "_custom";
            else
                return BaseTable.Name + "_CUSTOM";
        }

        /// <summary>
        /// Returns name itself, or name plus the smallest counter from 1 upward that is not yet
        /// taken, and records the result so later calls see it. With the list holding NAME and
        /// NAME1, a request for NAME tries NAME1 and then returns NAME2. List.Contains compares
        /// case-sensitively.
        /// </summary>
        string GetAlias(List<string> aliasList, string name)
        {
            string LAlias = name;
            if (aliasList.Contains(LAlias))
            {
                int LCount = 1;
                while (aliasList.Contains(LAlias + LCount.ToString()))
                    LCount++;
                LAlias = LAlias + LCount.ToString();
            }
            aliasList.Add(LAlias);
            return LAlias;
        }

        /// <summary>
        /// Makes every field alias unique across the whole source. Base table fields are processed
        /// first, so they keep their plain alias and fields of joined tables get the numbered
        /// variants. A field without an alias starts from its name. Each table's alias is reset to
        /// its UniqueCode, which falls back to the table name.
        /// </summary>
        void SetAliases()
        {
            List<string> LAliases = new List<string>();
            foreach (MetaField LField in BaseTable.Fields.Values)
            {
                if (Utils.IsEmpty(LField.Alias))
                    LField.Alias = LField.Name;
                LField.Alias = GetAlias(LAliases, LField.Alias);
            }
            foreach(MetaTable LTable in Tables)
            {
                if (Utils.IsEmpty(LTable.UniqueCode))
                    LTable.UniqueCode = LTable.Name;
                LTable.Alias = LTable.UniqueCode;
                if (BaseTable != LTable)
                {
                    foreach (MetaField LField in LTable.Fields.Values)
                    {
                        if (Utils.IsEmpty(LField.Alias))
                            LField.Alias = LField.Name;
                        LField.Alias = GetAlias(LAliases, LField.Alias);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing if any field in any table is already flagged as a record descriptor.
        /// Otherwise it flags one base table field: the one named '&lt;base table&gt;_NAME' if
        /// present, else the first string field. For base table CLIENT with fields ID, CODE
        /// (string) and CLIENT_NAME, CLIENT_NAME is chosen; without CLIENT_NAME, CODE is chosen.
        /// With no string field nothing is flagged.
        /// </summary>
        void SetAutomaticDescriptorFields()
        {
            foreach (MetaField LField in BaseTable.Fields.Values)
                if (LField.IsRecordDescriptor)
                    return;
            foreach (MetaTable LTable in Tables)
                if (LTable != BaseTable)
                    foreach (MetaField LField in LTable.Fields.Values)
                        if (LField.IsRecordDescriptor)
                            return;
            MetaField LNameField = null;
            foreach (MetaField LField in BaseTable.Fields.Values)
            {
                if ((LNameField == null) && (LField.RawType == DbType.String))
                    LNameField = LField;
                if (Utils.SameText(LField.Name, BaseTable.Name + "_NAME"))
                {
                    LNameField = LField;
                    break;
                }
            }
            if (LNameField != null)
                LNameField.IsRecordDescriptor = true;
        }

        /// <summary>
        /// Static, so a single lock serializes the IsUpdateAfterLoadEnabled toggle in GetParentXml
        /// across all instances.
        /// </summary>
        private static object isUpdateAfterLoadEnabledLocker = new object();

        /// <summary>
        /// Rebuilds everything derived from the loaded definition; run it after SetXml and again
        /// after tables, fields or relations change. skipUnknownSources turns missing selector
        /// sources and missing embedded browser sources into silent skips instead of exceptions or
        /// recorded errors.
        /// </summary>
        public void Update(bool skipUnknownSources = false)
        {
            // The three field lists are cleared and refilled from the fields' own flags, so
            // repeated calls do not accumulate entries.
            Editor.Fields.Clear();
            Browser.Fields.Clear();
            TreeView.Fields.Clear();

            foreach (MetaTable LTable in Tables)
            {
                // The base table's ID field is always shown in the browser and gets default title
                // and description text. The base table must have an 'ID' field.
                if (LTable == BaseTable)
                {
                    LTable.Fields["ID"].Browser.IsBrowserField = true;
                    if (Utils.IsEmpty(LTable.Fields["ID"].Browser.Title) || Utils.SameText(LTable.Fields["ID"].Browser.Title, "ID"))
                        LTable.Fields["ID"].Browser.Title = DefaultIdFieldTitle;
                    if (Utils.IsEmpty(LTable.Fields["ID"].Browser.Description))
                        LTable.Fields["ID"].Browser.Description = DefaultIdFieldTitle;
                }
                foreach (MetaField LField in LTable.Fields.Values)
                {
                    // Editor fields are checked for repeats before they are added; browser fields
                    // are added as found.
                    if (LField.Editor.IsEditorField && !Editor.Fields.Contains(LField))
                        Editor.Fields.Add(LField);
                    if (LField.Browser.IsBrowserField)
                        Browser.Fields.Add(LField);
                    // A field joins the tree view when its identifier matches the
                    // TreeView.NodeName, TreeView.ParentId or TreeView.ShowAllChildren property,
                    // or when it is allowed in editor scripts.
                    if (Utils.SameText(LField.Identifier, OriginalProperties["TreeView.NodeName"]) || Utils.SameText(LField.Identifier, OriginalProperties["TreeView.ParentId"]) ||
                        Utils.SameText(LField.Identifier, OriginalProperties["TreeView.ShowAllChildren"]) || LField.Editor.IsAllowedInScript)
                        TreeView.Fields.Add(LField);
                }
            }

            // Alias and descriptor assignment dereference BaseTable, which exists only once a
            // table has been added.
            if (Tables.Count > 0)
            {
                SetAliases();
                SetAutomaticDescriptorFields();
            }

            foreach (MetaDataRelation LRelation in Relations)
            {
                // Auto object descriptor relations have no field pair to resolve; they only get a
                // server filter that limits the detail table to the descriptor source's ID. Names
                // starting with 'Dictionary', other than DictionaryValue and DictionarySet, are
                // resolved as DictionaryValue, so 'DictionaryColor' uses the DictionaryValue
                // source. If no source is found, the relation's filter is left unchanged.
                if (LRelation.IsAutoObjectDescriptor)
                {
                    if (!Utils.IsEmpty(LRelation.AutoObjectDescriptorDatasource) && !Utils.IsNull(Provider))
                    {
                        MetaDataSource LObjectDescriptorSource = null;
                        if (LRelation.AutoObjectDescriptorDatasource.StartsWith("Dictionary", StringComparison.OrdinalIgnoreCase) &&
                            !LRelation.AutoObjectDescriptorDatasource.SameStr("DictionaryValue") && !LRelation.AutoObjectDescriptorDatasource.SameStr("DictionarySet"))
                            LObjectDescriptorSource = Provider.GetDataSource("DictionaryValue");
                        else
                            LObjectDescriptorSource = Provider.GetDataSource(LRelation.AutoObjectDescriptorDatasource);
                        if (!Utils.IsNull(LObjectDescriptorSource))
                            LRelation.ServerFilter = String.Format("{0}.META_DATA_SOURCE_ID = {1}", LRelation.DetailTableAlias, LObjectDescriptorSource.ID);
                    }
                }
                else
                {
                    // Both ends are looked up by table alias and field name, so SetAliases must
                    // already have set the table aliases. A missing end throws with both sides
                    // named. The relation is then registered as a child relation of the master
                    // field's table, and the master field records the detail table as its foreign
                    // key table.
                    MetaField LMasterField = GetFieldByAlias(LRelation.MasterTableAlias, LRelation.MasterFieldName);
                    if (Utils.IsEmpty(LMasterField))
                        throw new Exception(String.Format("Relation.MasterField is not found!\n" +
                            "SourceName: '{0}'.\n" + "MasterTableAlias: '{1}'.\n" +
                            "MasterFieldAlias: '{2}'.\n" + "DetailTableAlias: '{3}'.\n" +
                            "DetailFieldAlias: '{4}'.", OriginalName, LRelation.MasterTableAlias, LRelation.MasterFieldName, LRelation.DetailTableAlias, LRelation.DetailFieldName));
                    MetaField LDetailField = GetFieldByAlias(LRelation.DetailTableAlias, LRelation.DetailFieldName);
                    if (Utils.IsEmpty(LDetailField))
                        throw new Exception(String.Format("Relation.DetailField is not found!\n" +
                            "SourceName: '{0}'.\n" + "MasterTableAlias: '{1}'.\n" +
                            "MasterFieldAlias: '{2}'.\n" + "DetailTableAlias: '{3}'.\n" +
                            "DetailFieldAlias: '{4}'.", OriginalName, LRelation.MasterTableAlias, LRelation.MasterFieldName, LRelation.DetailTableAlias, LRelation.DetailFieldName));
                    LMasterField.Table.ChildRelations.Add(LRelation);
                    LMasterField.ForeignKeyTable = LDetailField.Table;
                }
            }

            // Links every field that names a selector source to that source. An unknown name
            // throws unless it starts with 'Dictionary' or skipUnknownSources is set; in either
            // case SelectorDataSource stays empty and no filter is looked up. A named selector
            // filter that cannot be found always throws.
            foreach(MetaTable LTable in Tables)
                foreach (MetaField LField in LTable.Fields.Values)
                    if (!Utils.IsEmpty(LField.Editor.SelectorSourceName))
                    {
                        LField.SelectorDataSource = Provider.GetDataSource(LField.Editor.SelectorSourceName);
                        if (Utils.IsEmpty(LField.SelectorDataSource))
                        {
                            if (!LField.Editor.SelectorSourceName.StartsWith("Dictionary", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!skipUnknownSources)
                                    throw new Exception(String.Format("Unknown metadata source '{0}'!", LField.Editor.SelectorSourceName));
                            }
                        }
                        else
                        {
                            if (!Utils.IsEmpty(LField.Editor.SelectorFilterName))
                            {
                                // The cast selects the transaction overload, because a bare null
                                // would fit both GetFilterByName overloads. The selector source's
                                // loaded filters are searched first.
                                LField.SelectorFilter = LField.SelectorDataSource.GetFilterByName(LField.Editor.SelectorFilterName, (IDatabaseTransaction)null);
                                if (Utils.IsEmpty(LField.SelectorFilter))
                                    throw new Exception(String.Format("Unknown filter '{0}'!\n" + "SourceName: '{1}'.", LField.Editor.SelectorFilterName, LField.SelectorDataSource.OriginalName));
                            }
                        }
                    }

            // Resolves each container's embedded browser source. When the source is missing and a
            // provider exists, the container is skipped. Without skipUnknownSources, a clear
            // script and an exception record are also registered with the provider first. The
            // foreign key field is then resolved on the embedded source by alias.
            foreach(MetaEditorContainer LContainer in Editor.Containers)
            {
                if (!Utils.IsEmpty(LContainer.SourceName))
                {
                    LContainer.EmbededBrowserDataSource = Provider.GetDataSource(LContainer.SourceName);
                    if (LContainer.EmbededBrowserDataSource == null)
                    {
                        if (Provider != null)
                        {
                            if (skipUnknownSources)
                                continue;

                            Provider.AddClearScript(this, new XmlDeltaException(this.Path, string.Format("Control[@TypeName=\"{0}\"]", LContainer.ContainerType),
                                "Name", LContainer.UniqueCode, string.Format("A browser in source {0}  references a non-existing datasource {1}", this.OriginalName, LContainer.SourceName)));
                            Provider.ExceptionAdjustCollector.RecordException(OriginalName, ID.ToString(), Path, string.Format("A browser in source {0}  references a non-existing datasource {1}", OriginalName, LContainer.SourceName), LContainer, ExceptionAdjuster.AdjustTypeEnum.None);
                            continue;
                        }
                    }
                }

                if (!Utils.IsEmpty(LContainer.ForeignKeyFieldAlias))
                    LContainer.EmbededBrowserForeignKeyField = LContainer.EmbededBrowserDataSource.GetFieldByAlias(LContainer.ForeignKeyFieldAlias);
            }

            foreach (MetaFilter LFilter in filters)
            {
                LFilter.UpdateFilterRelations();
            }

            // Looks fields up by alias, so it has to run after SetAliases.
            FillRequiredInBrowserContextFields();

            sourceTime = DateTime.Now;
        }

        /// <summary>
        /// The first table added becomes BaseTable, and a later table whose name equals
        /// GetCustomTableName() becomes CustomTable. The first table is compared against its own
        /// name plus a suffix, so it can never also be the custom table. The order of adds
        /// therefore decides which table is the base.
        /// </summary>
        public void AddTable(MetaTable ATable)
        {
            Tables.Add(ATable);
            ATable.DataSource = this;
            if (Utils.IsNull(BaseTable))
                baseTable = ATable;
            if (Utils.SameText(ATable.Name, GetCustomTableName()))
                customTable = ATable;
        }

        /// <summary>
        /// Silently ignores filters that are not metadata based and any filter whose name is
        /// already present, so the first one is kept. Only an accepted filter gets this source's
        /// provider.
        /// </summary>
        public void AddFilter(MetaFilter AFilter)
        {
            if (!AFilter.IsMetadataBased)
                return;

            MetaFilter LFilter = filters.FirstOrDefault((MetaFilter f) => Utils.SameText(f.Name, AFilter.Name));
            if (Utils.IsNull(LFilter))
            {
                filters.Add(AFilter);
                AFilter.Provider = Provider;
            }
        }

        /// <summary>
        /// Removes the stored filter with the same name, which need not be the instance passed in;
        /// an unknown name does nothing.
        /// </summary>
        public void DeleteFilter(MetaFilter AFilter)
        {
            AFilter = filters.FirstOrDefault((MetaFilter f) => Utils.SameText(f.Name, AFilter.Name));
            if (!Utils.IsNull(AFilter))
                filters.Remove(AFilter);
        }

        /// <summary>
        /// As in AddFilter, a rule whose name is already present is ignored and the first one is
        /// kept.
        /// </summary>
        public void AddRule(MetaDataSourceRule ARule)
        {
            MetaDataSourceRule LRule = rules.FirstOrDefault((MetaDataSourceRule r) => Utils.SameText(r.Name, ARule.Name));
            if (Utils.IsNull(LRule))
                rules.Add(ARule);
        }

        public void DeleteRule(MetaDataSourceRule ARule)
        {
            ARule = rules.FirstOrDefault((MetaDataSourceRule r) => Utils.SameText(r.Name, ARule.Name));
            if (!Utils.IsNull(ARule))
                rules.Remove(ARule);
        }

        public void ClearRules()
        {
            rules.Clear();
        }

        #region Used Rule's finder

        /// <summary>
        /// True when a rule-related operand of some filter has a value equal to ruleName, meaning a
        /// filter condition refers to that rule.
        /// </summary>
        public bool IsUseRule(string ruleName)
        {
            return !Filters.SelectMany((MetaFilter f) => f.GetRuleRelatedOperands())
                           .Where((MetaFilterConditionOperand e) => Utils.SameText(e.Value, ruleName))
                           .FirstOrDefault().IsEmpty();
        }

        #endregion

        /// <summary>
        /// Checks text made of '(Key=Value)' groups against Properties, trimming both sides.
        /// '(UseTags=True)(Mode=Grid)' passes only if both properties match. Empty text, or text
        /// without such groups, passes. A key repeated in the text makes ToDictionary throw
        /// ArgumentException. Keys cannot contain '=' and values cannot contain ')'.
        /// </summary>
        public bool CheckByProperties(string propertiesFilter)
        {
            if (!propertiesFilter.IsEmpty())
            {
                var LMatches = Regex.Matches(propertiesFilter, @"\(([^=]+)=([^)]+)\)").Cast<Match>()
                               .ToDictionary(m => m.Groups[1].Value.Trim(), m => m.Groups[2].Value.Trim());
                foreach (var LMatch in LMatches)
                    if (!Utils.SameText(Properties[LMatch.Key], LMatch.Value))
                        return false;
            }
            return true;
        }

        /// <summary>
        /// Collects the fields of the base, custom and extension tables, leaving out the ID field
        /// of every table except the base, so the entity has a single ID.
        /// </summary>
        public List<MetaField> GetEntityFields()
        {
            List<MetaField> LFields = new List<MetaField>();
            foreach (MetaTable LTable in Tables)
                if (LTable == BaseTable || LTable == CustomTable || LTable.Type == MetaTable.TableType.Extension)
                    foreach (MetaField LField in LTable.Fields.Values)
                        if (LTable == BaseTable || LField != LTable.IDField)
                            LFields.Add(LField);
            return LFields;
        }

        /// <summary>
        /// Record descriptor and default search fields from all tables, joined and descriptor
        /// tables included.
        /// </summary>
        public List<MetaField> GetEntitySearchFields()
        {
            return Tables.SelectMany((MetaTable t) => t.Fields.Values).Where((MetaField f) => f.IsRecordDescriptor || f.IsDefaultSearchField).ToList<MetaField>();
        }

        public MetaTable GetTableByID(int AID)
        {
            foreach (MetaTable LTable in Tables)
                if (LTable.ID == AID)
                    return LTable;
            return null;
        }

        /// <summary>
        /// Matches UniqueCode with string.Equals, which is case-sensitive.
        /// </summary>
        public MetaTable GetTableByCode(string ACode)
        {
            foreach (MetaTable LTable in Tables)
                if (LTable.UniqueCode.Equals(ACode))
                    return LTable;
            return null;
        }

        public MetaTable GetTableByAlias(string alias)
        {
            foreach (MetaTable LTable in Tables)
                if (Utils.SameText(LTable.Alias, alias))
                    return LTable;
            return null;
        }

        /// <summary>
        /// Opens a transaction on the connection for the lookup and disposes it before returning.
        /// </summary>
        public MetaFilter GetFilterByName(String name, IDatabaseConnection connection)
        {
            using (IDatabaseTransaction TRN = connection.GetTransaction())
                return GetFilterByName(name, TRN);
        }

        /// <summary>
        /// Searches this source's loaded filters by name first. Only when none matches, and
        /// Utils.IsDbNull(TRN) does not hold, does it fall back to
        /// MetaFilter.GetMetaFilterFromDatabase.
        /// </summary>
        public MetaFilter GetFilterByName(String name, IDatabaseTransaction TRN)
        {
            foreach (MetaFilter LFilter in Filters)
                if (Utils.SameText(LFilter.Name, name))
                    return LFilter;

            if (Utils.IsDbNull(TRN))
                return null;

            return MetaFilter.GetMetaFilterFromDatabase(TRN, Provider, name);
        }

        public MetaDataSourceRule GetFilterRuleByName(String name)
        {
            foreach (MetaDataSourceRule LRule in Rules)
                if (Utils.SameText(LRule.Name, name))
                    return LRule;
            return null;
        }

        /// <summary>
        /// Field IDs are strings, so the integer is converted before the comparison.
        /// </summary>
        public MetaField GetFieldByID(int AID)
        {
            foreach (MetaTable LTable in Tables)
                foreach (MetaField LField in LTable.Fields.Values)
                    if (LField.ID == Utils.ToString(AID))
                        return LField;
            return null;
        }

        public MetaField GetFieldByName(string tableCode, string fieldName)
        {
            MetaTable LTable = GetTableByCode(tableCode);
            if (LTable != null)
                foreach (MetaField LField in LTable.Fields.Values)
                    if (LField.Name.Equals(fieldName))
                        return LField;
            return null;
        }

        /// <summary>
        /// Expects 'TableCode.FieldName': 'T1.NAME' looks up field NAME in the table with code T1.
        /// Without a dot it returns null. Extra segments are ignored, so 'T1.NAME.X' still means T1
        /// and NAME. Both parts are matched case-sensitively through GetFieldByName.
        /// </summary>
        public MetaField GetFieldByIdentifier(string fieldIdentifier)
        {
            string[] LValues = fieldIdentifier.Split(new char[] { '.' });
            if (LValues.Length < 2)
                return null;
            else
                return GetFieldByName(LValues[0], LValues[1]);
        }

        /// <summary>
        /// Searches all tables in order and returns the first field whose alias matches.
        /// </summary>
        public MetaField GetFieldByAlias(string fieldAlias)
        {
            foreach (MetaTable LTable in Tables)
                foreach (MetaField LField in LTable.Fields.Values)
                    if (Utils.SameText(LField.Alias, fieldAlias))
                        return LField;
            return null;
        }

        /// <summary>
        /// The table is found by alias, but the field inside it is matched by Name, not alias;
        /// Update uses this to resolve relation ends.
        /// </summary>
        public MetaField GetFieldByAlias(string tableAlias, string fieldName)
        {
            MetaTable LTable = GetTableByAlias(tableAlias);

            if (!Utils.IsNull(LTable))
                foreach (MetaField LField in LTable.Fields.Values)
                    if (Utils.SameText(LField.Name, fieldName))
                        return LField;
            return null;
        }

        #region Parent

        public XmlItem GetParentXml()
        {
            MetaDataSource LParentSource = null;

            string LCurrentRelativeSourcePath = Path;
            while (!LCurrentRelativeSourcePath.IsEmpty())
            {
                int LDelimiterPosition = LCurrentRelativeSourcePath.LastIndexOf(@"\");
                if (LDelimiterPosition > 0)
                    LCurrentRelativeSourcePath = LCurrentRelativeSourcePath.Substring(0, LDelimiterPosition);
                else
                    LCurrentRelativeSourcePath = String.Empty;

                // The provider's IsUpdateAfterLoadEnabled is switched off while the parent is
                // fetched and restored in finally, even if the fetch throws. The static lock keeps
                // concurrent callers from interleaving the save and the restore.
                lock (isUpdateAfterLoadEnabledLocker)
                {
                    Boolean LIsUpdateAfterLoadEnabled = Provider.IsUpdateAfterLoadEnabled;
                    Provider.IsUpdateAfterLoadEnabled = false;
                    try
                    {
                        LParentSource = Provider.GetDataSource(LCurrentRelativeSourcePath, OriginalName);
                    }
                    finally
                    {
                        Provider.IsUpdateAfterLoadEnabled = LIsUpdateAfterLoadEnabled;
                    }

                    if (!Utils.IsEmpty(LParentSource))
                        break;
                }
            }

            if (!Utils.IsEmpty(LParentSource))
                return LParentSource.FullXml;
            else
                return null;
        }

        #endregion

        #region XmlItem's

        /// <summary>
        /// Serializes the current object state back to a Source element. Values kept in
        /// OriginalProperties are split: keys with their own attribute or Query attribute, and the
        /// layout keys, are skipped in the Properties text. The remaining keys are written as 'Key
        /// = Value' lines, one per line, which SetXml parses back.
        /// </summary>
        public XmlItem GetXml()
        {
            XmlItem LSourceItem = new XmlItem("Source");
            LSourceItem.SetAttribute("ID", ID);
            LSourceItem.SetAttribute("Name", OriginalName);
            LSourceItem.SetAttribute("Title", Title);
            LSourceItem.SetAttribute("EditorClassName", EditorClassName);

            LSourceItem.SetAttribute("FrequentlyUsed", FrequentlyUsed, false);
            LSourceItem.SetAttribute("UseInGUI", UseInGUI, false);
            LSourceItem.SetAttribute("UseTags", UseTags, false);
            LSourceItem.SetAttribute("UseCache", UseCache, false);

            LSourceItem.SetAttribute("UseTemplates", UseTemplates, false);
            if (UseTemplates)
            {
                LSourceItem.SetAttribute("TemplateObjectIDFieldAlias", TemplateObjectIDFieldAlias);
                LSourceItem.SetAttribute("TemplateDataSourceFieldAlias", TemplateDataSourceFieldAlias);
            }

            LSourceItem.SetAttribute("PartialLoad", PartialLoad, true);

            string LPropertiesTagValue = "";
            foreach (KeyValuePair<String, String> KVP in originalProperties)
            {
                switch (KVP.Key)
                {
                    case "UseInGUI": continue;
                    case "UseTags": continue;
                    case "UseTemplates": continue;
                    case "FrequentlyUsed": continue;
                    case "PartialLoad": continue;
                    case "MasterFieldName": continue;
                    case "SequenceFieldName": continue;
                    case "DefaultFieldName": continue;
                    case "DisplayName": continue;
                    case "IsActiveFieldAlias": continue;
                    case "IsAllowInWeb": continue;
                    case "SourceNameOverride": continue;
                    case "ObjectIdOverride": continue;
                    case "OwnerFieldName": continue;
                    case "OriginalName": continue;
                    default:
                        // Layout size, sort and option keys are matched by prefix and left out of
                        // the Properties text.
                        if (KVP.Key.StartsWith("BrowserLayout.AutoFitMode", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("BrowserLayout.SortedColumns", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("BrowserLayout.Width", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("BrowserLayout.Height", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("BrowserLayout.MinWidth", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("BrowserLayout.MinHeight", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("BrowserLayout.ServerOrderBy", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("BrowserLayout.UsePartialLoadByDefault", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("EditorLayout.Width", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("EditorLayout.Height", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("EditorLayout.MinWidth", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("EditorLayout.MinHeight", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("EditorLayout.Title", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("EditorLayout.AllowEditData", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("EditorLayout.AllowSaveAndNewData", StringComparison.OrdinalIgnoreCase)) continue;
                        if (KVP.Key.StartsWith("EditorLayout.UseDoubleBuffering", StringComparison.OrdinalIgnoreCase)) continue;
                        string LPropertyValue = KVP.Value;
                        if (LPropertiesTagValue.Length > 0)
                            LPropertiesTagValue += Environment.NewLine;
                        LPropertiesTagValue += KVP.Key + " = " + LPropertyValue;
                        break;
                }
            }

            LSourceItem.Add(new XmlItem("Properties", LPropertiesTagValue));
            LSourceItem.Add(Relationship.GetXml());

            XmlItem LQueryItem = LSourceItem.Add(new XmlItem("Query"));
            // Query attributes take their values from OriginalProperties, where SetXml stores
            // them. Several XML names end in Alias while the keys end in Name; MasterFieldAlias,
            // for example, is stored as MasterFieldName.
            LQueryItem.SetAttribute("MasterFieldAlias", OriginalProperties["MasterFieldName"]);
            LQueryItem.SetAttribute("SequenceFieldAlias", OriginalProperties["SequenceFieldName"]);
            LQueryItem.SetAttribute("DefaultFieldAlias", OriginalProperties["DefaultFieldName"]);
            LQueryItem.SetAttribute("OwnerFieldAlias", OriginalProperties["OwnerFieldName"]);
            LQueryItem.SetAttribute("IsActiveFieldAlias", OriginalProperties["IsActiveFieldAlias"]);
            LQueryItem.SetAttribute("SourceNameOverride", OriginalProperties["SourceNameOverride"]);
            LQueryItem.SetAttribute("ObjectIdOverride", OriginalProperties["ObjectIdOverride"]);

            LQueryItem.SetAttribute("MaxRecursion", OriginalProperties["MaxRecursion"]);

            XmlItem LTablesItem = LQueryItem.Add(new XmlItem("Tables"));
            // Object descriptor tables are left out because SetXml recreates them through
            // AddObjectDescriptor when UseDescriptorFields is set.
            foreach (MetaTable LTable in Tables)
                if (!LTable.Alias.StartsWith(MetaTable.ObjectDescriptorPrefix))
                    LTablesItem.Add(LTable.GetXml());
            
            XmlItem LFiltersItem = LQueryItem.Add(new XmlItem("Filters"));
            // Filters without a title are not written.
            foreach (MetaFilter LFilter in Filters)
                if (!Utils.IsEmpty(LFilter.Title))
                    LFiltersItem.Add(LFilter.GetXml());

            LQueryItem.Add(new XmlItem("ServerFilter", ServerFilter));

            XmlItem LRulesItem = LSourceItem.Add(new XmlItem("Rules"));
            foreach (MetaDataSourceRule LRule in Rules)
                LRulesItem.Add(LRule.GetXml());

            LSourceItem.Add(Browser.GetXml());
            LSourceItem.Add(Editor.GetXml());
            if(!Utils.IsNull(Calendar))
                LSourceItem.Add(Calendar.GetXml());
            LSourceItem.Add(Ribbon.GetXml());
            LSourceItem.Add(new XmlItem("Script", ScriptText));
            LSourceItem.Add(new XmlItem("Script2", ScriptText2));
            LSourceItem.Add(Database.GetXml());

            // In Inherit mode the element is reduced to its differences from the parent's FullXml
            // and marked Inherit, so saving does not copy inherited content. If no parent is
            // found, the full element is returned without an OverrideMode attribute.
            if (Utils.SameText(OverrideMode, "Inherit"))
            {
                XmlItem LParentXml = GetParentXml();
                if (!Utils.IsEmpty(LParentXml))
                {
                    LSourceItem = XmlUtils.GetDelta(LParentXml, LSourceItem, ref XmlElementIdentifierNames);
                    LSourceItem.SetAttribute("OverrideMode", OverrideMode);
                }
            }

            return LSourceItem;
        }

        /// <summary>
        /// Fills this object from a Source element. Order matters: rules come before the query,
        /// tables before filters, and the auto descriptor objects before Browser and Editor are
        /// read. The last steps sort editor containers and collect the tables the server filters
        /// need. Any exception is recorded with the provider under the source name and swallowed,
        /// so whatever was loaded up to that point stays in place.
        /// </summary>
        public void SetXml(XmlItem ARoot)
        {
            try
            {
                // ID and name from the file are taken only if they are not already set, so values
                // assigned by the caller are kept.
                if (ID < 0)
                    ID = Utils.ToInt(ARoot.GetAttribute("ID"));

                if (Utils.IsEmpty(OriginalName))
                    OriginalName = ARoot.GetAttribute("Name");

                Title = ARoot.GetAttribute("Title");
                EditorClassName = ARoot.GetAttribute("EditorClassName");
                FrequentlyUsed = Utils.ToBool(ARoot.GetAttribute("FrequentlyUsed"), false);
                UseInGUI = Utils.ToBool(ARoot.GetAttribute("UseInGUI"), false);
                UseTags = Utils.ToBool(ARoot.GetAttribute("UseTags"), false);
                UseCache = Utils.ToBool(ARoot.GetAttribute("UseCache"), false);
                UseTemplates = Utils.ToBool(ARoot.GetAttribute("UseTemplates"), false);
                if (UseTemplates)
                {
                    TemplateObjectIDFieldAlias = ARoot.GetAttribute("TemplateObjectIDFieldAlias");
                    TemplateDataSourceFieldAlias = ARoot.GetAttribute("TemplateDataSourceFieldAlias");
                }
                // The attributes set these flags first. A line for the same key in the Properties
                // text below overwrites them, because both write to the same dictionary.
                UseDescriptorFields = Utils.ToBool(ARoot.GetAttribute("UseDescriptorFields"), true);
                PartialLoad = Utils.ToBool(ARoot.GetAttribute("PartialLoad"), true);

                XmlItem LPropertiesItem = ARoot.GetChild("Properties");
                if (!Utils.IsNull(LPropertiesItem) && !LPropertiesItem.Value.IsEmpty())
                {
                    // Line endings are normalised and blank lines dropped. Each line splits at its
                    // first '=', so 'Filter = A=B' stores key 'Filter' with value 'A=B'. A line
                    // without '=' aborts the load.
                    foreach (string LLine in LPropertiesItem.Value.Replace("\r\n", "\n").Replace("\r", "\n").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] LSplittedLine = LLine.Split(new char[] { '=' }, 2);
                        if (LSplittedLine.Length < 2)
                            throw new Exception("Each line in 'Properties' tag value should have format 'Key = Value'!");

                        OriginalProperties[LSplittedLine[0].Trim()] = LSplittedLine[1].Trim();
                    }
                }

                XmlItem LRelationshipItem = ARoot.GetChild("Relationship");
                if (!Utils.IsNull(LRelationshipItem))
                    Relationship.SetXml(LRelationshipItem);

                XmlItem LRulesItem = ARoot.GetChild("Rules");
                if (!Utils.IsNull(LRulesItem))
                {
                    foreach (XmlItem LRuleItem in LRulesItem.ChildItems)
                    {
                        MetaDataSourceRule LRule = new MetaDataSourceRule();
                        LRule.SetXml(LRuleItem);
                        AddRule(LRule);
                    }
                }

                // Collects each loaded table plus the generated descriptor table for
                // AddAutoObjectDescriptorObjects, which runs after the filters are loaded. The
                // list is cleared once Browser has been read.
                List<MetaTable> LTablesWithAutoObjectDescriptor = new List<MetaTable>();

                XmlItem LQueryItem = ARoot.GetChild("Query");
                if (!Utils.IsNull(LQueryItem))
                {
                    OriginalProperties["MasterFieldName"] = LQueryItem.GetAttribute("MasterFieldAlias");
                    OriginalProperties["SequenceFieldName"] = LQueryItem.GetAttribute("SequenceFieldAlias");
                    OriginalProperties["DefaultFieldName"] = LQueryItem.GetAttribute("DefaultFieldAlias");
                    OriginalProperties["OwnerFieldName"] = LQueryItem.GetAttribute("OwnerFieldAlias");
                    OriginalProperties["IsActiveFieldAlias"] = LQueryItem.GetAttribute("IsActiveFieldAlias");
                    OriginalProperties["SourceNameOverride"] = LQueryItem.GetAttribute("SourceNameOverride");
                    OriginalProperties["ObjectIdOverride"] = LQueryItem.GetAttribute("ObjectIdOverride");

                    OriginalProperties["MaxRecursion"] = LQueryItem.GetAttribute("MaxRecursion");

                    XmlItem LTablesItem = LQueryItem.GetChild("Tables");
                    if (!Utils.IsNull(LTablesItem))
                    {
                        foreach (XmlItem LSourceItem in LTablesItem.ChildItems)
                        {
                            MetaTable LTable = new MetaTable();
                            LTable.DataSource = this;
                            LTable.SetXml(LSourceItem);
                            AddTable(LTable);

                            LTablesWithAutoObjectDescriptor.Add(LTable);
                        }
                        // With descriptor fields on, one OBJECT_DESCRIPTOR table joined to the
                        // base table is appended after the file's tables.
                        if (UseDescriptorFields)
                            LTablesWithAutoObjectDescriptor.Add(AddObjectDescriptor());
                    }

                    XmlItem LFiltersItem = LQueryItem.GetChild("Filters");
                    if (!Utils.IsNull(LFiltersItem))
                    {
                        foreach (XmlItem LSourceFilter in LFiltersItem.ChildItems)
                        {
                            MetaFilter LFilter = new MetaFilter();
                            LFilter.SetXml(LSourceFilter);
                            AddFilter(LFilter);
                        }
                    }

                    XmlItem LServerFilterItem = LQueryItem.GetChild("ServerFilter");
                    if (!Utils.IsNull(LServerFilterItem))
                        ServerFilter = LServerFilterItem.Value;
                }

                if (UseDescriptorFields)
                    foreach (MetaTable LTable in LTablesWithAutoObjectDescriptor)
                        LTable.AddAutoObjectDescriptorObjects();

                XmlItem LBrowserItem = ARoot.GetChild("Browser");
                if (!Utils.IsNull(LBrowserItem))
                    Browser.SetXml(LBrowserItem);
                
                LTablesWithAutoObjectDescriptor.Clear();

                XmlItem LEditorItem = ARoot.GetChild("Editor");
                if (!Utils.IsNull(LEditorItem))
                    Editor.SetXml(LEditorItem);

                XmlItem LCalendarItem = ARoot.GetChild("Calendar");
                if (!Utils.IsNull(LCalendarItem))
                {
                    // Calendar is created only when the element exists; otherwise it stays null
                    // and GetXml skips it.
                    Calendar = new MetaSourceCalendar(this);
                    Calendar.SetXml(LCalendarItem);
                }

                XmlItem LRibbonItem = ARoot.GetChild("Ribbon");
                if (!Utils.IsNull(LRibbonItem))
                    Ribbon.SetXml(LRibbonItem);

                XmlItem LScriptItem = ARoot.GetChild("Script");
                if (!Utils.IsNull(LScriptItem))
                    ScriptText = LScriptItem.Value;

                XmlItem LScript2Item = ARoot.GetChild("Script2");
                if (!Utils.IsNull(LScript2Item))
                    ScriptText2 = LScript2Item.Value;

                XmlItem LDatabaseItem = ARoot.GetChild("Database");
                if (!Utils.IsNull(LDatabaseItem))
                    Database.SetXml(LDatabaseItem);

                // RequiredTables is filled from the joins and from the SQL in ServerFilter, then
                // normalised. This step needs the tables and ServerFilter to be loaded already.
                Editor.SortContainers();
                RequiredTables.FillTablesForServerFiltersFromJoins(this);
                RequiredTablesCollection.ParseFromSQL(this, ServerFilter, RequiredTables.TablesForServerFilter);
                RequiredTables.NormalizeAll(this);
            }
            catch (Exception LException)
            {
                Provider.ExceptionAdjustCollector.RecordException(originalName, String.Empty, String.Empty, LException.Message, "", ExceptionAdjuster.AdjustTypeEnum.None);
            }
        }

        /// <summary>
        /// With GenerateFullXml true it writes GetXml, which is a delta in Inherit mode; with false
        /// it writes RawXml. FixXmlTextBeforeSave edits the element in place, so with false the
        /// stored RawXml itself is altered.
        /// </summary>
        public void SaveXmlFile(string FileName, bool GenerateFullXml)
        {
            Log.LogMessage("MetaDataSource.SaveXmlFile: BGN.", Log.LogLevel.DEBUG);
            Log.LogMessage(String.Format("FileName: '{0}'.", FileName));

            XmlItem LProcessing;
            if (GenerateFullXml)
                LProcessing = GetXml();
            else
                LProcessing = RawXml;

            FixXmlTextBeforeSave(LProcessing);
            
            string LData = LProcessing.Render();
            File.WriteAllText(FileName, LData);

            Log.LogMessage("MetaDataSource.SaveXmlFile: END.", Log.LogLevel.DEBUG);
        }

        public void SaveXmlFile(string FileName)
        {
            SaveXmlFile(FileName, true);
        }

        /// <summary>
        /// Reads the whole file and passes it to LoadXmlText, so errors after the read are recorded
        /// rather than thrown. A failed file read still throws.
        /// </summary>
        public void LoadXmlFile(string FileName)
        {
            Log.LogMessage("MetaDataSource.LoadXmlFile: BGN.", Log.LogLevel.DEBUG);
            Log.LogMessage(String.Format("FileName: '{0}'.", FileName));

            string LData = File.ReadAllText(FileName);
            LoadXmlText(LData);

            Log.LogMessage("MetaDataSource.LoadXmlFile: END.", Log.LogLevel.DEBUG);
        }

        public void LoadXmlText(string XmlText)
        {
            LoadXmlText(XmlText, new List<XmlDeltaException>(), new List<string>());
        }

        /// <summary>
        /// Parses XmlText into RawXml, tags per-user entries, builds FullXml according to
        /// OverrideMode and applies it with SetXml. In Inherit mode, mergeDeltaExceptions and
        /// mergeErrors are passed to XmlUtils.GetMerge. Other failures, including parse errors and
        /// the unimplemented modes, are logged with the XML text and recorded with the provider
        /// instead of being thrown.
        /// </summary>
        public void LoadXmlText(string XmlText, List<XmlDeltaException> mergeDeltaExceptions, List<string> mergeErrors)
        {
            try
            {
                try
                {
                    RawXml = XmlItem.Parse(XmlText);
                    FixXmlTextAfterLoad(RawXml);
                }
                catch (Exception LException)
                {
                    throw new Exception(String.Format("Failed to parse XML-definition of MetaDataSource '{0}'.", OriginalName), LException);
                }

                // A missing attribute means Replace. A value outside the four cases leaves FullXml
                // as it was before SetXml runs.
                OverrideMode = RawXml.GetAttribute("OverrideMode", "Replace");

                switch (OverrideMode)
                {
                    // Whole-source Append and Remove throw here; the outer catch logs and records
                    // the exception.
                    case "Append": throw new NotImplementedException();
                    case "Remove": throw new NotImplementedException();
                    case "Inherit":
                        {
                            XmlItem LParentXml = GetParentXml();
                            try
                            {
                                // Without a parent, the file is used on its own, as in Replace
                                // mode.
                                if (!Utils.IsEmpty(LParentXml))
                                    FullXml = XmlUtils.GetMerge(LParentXml, RawXml, OverrideMode, ref XmlElementIdentifierNames, mergeDeltaExceptions, mergeErrors);
                                else
                                    FullXml = RawXml.GetClone();
                            }
                            catch (Exception e)
                            {
                                Log.LogMessage(String.Format("Exception:\r\n{0}\r\nin 'LoadXmlText'. parentXml:\r\n{1}" + Environment.NewLine, e.ToString(), LParentXml.Render()), Log.LogLevel.ERROR);
                                throw e;
                            }
                        }
                        break;
                    case "Replace": FullXml = RawXml.GetClone(); break;
                }
                SetXml(FullXml);
            }
            catch (Exception LException)
            {
                Log.LogMessage(String.Format("Exception:\r\n{0}\r\nin 'LoadXmlText'. parentXml:\r\n{1}" + Environment.NewLine, LException.ToString(), XmlText), Log.LogLevel.ERROR);
                Provider.ExceptionAdjustCollector.RecordException(originalName, String.Empty, String.Empty, LException.Message, String.Empty, ExceptionAdjuster.AdjustTypeEnum.None);
            }
        }
        #endregion

        #region "Menus"

        /// <summary>
        /// Builds the menus; both methods below pass this source and its provider to it.
        /// </summary>
        RibbonBuilder ribbonBuilder = new RibbonBuilder();

        public List<MetaEditorContainer> GetContainerLis()
        {
            return ribbonBuilder.GetOrderedByTabIndexRibbonItemsList(this, Provider);
        }

        public XmlItem GetRibbonMenu()
        {
            return ribbonBuilder.GetRibbonMenu(this, Provider);
        }
        #endregion

        /// <summary>
        /// Walks up to the outermost parent container and uses its SourceName. When that name is
        /// empty the given owner source is the target; otherwise the provider resolves the name.
        /// </summary>
        public MetaDataSource GetContainerTargetSource(MetaDataSource AOwnerSource, MetaEditorContainer AContainer)
        {
            string LSourceName = String.Empty;

            MetaEditorContainer LContainer = AContainer;
            while (!Utils.IsNull(LContainer.ParentContainer))
                LContainer = LContainer.ParentContainer;
            LSourceName = LContainer.SourceName;
            if (Utils.IsEmpty(LSourceName))
                return AOwnerSource;
            else
                return Provider.GetDataSource(LSourceName);
        }

        #region "System"

        /// <summary>
        /// Built from the object descriptor prefix, 'FC_' and the base table alias, so base alias
        /// CLIENT gives the prefix followed by 'FC_CLIENT'. GetXml uses the prefix to leave such
        /// tables out.
        /// </summary>
        public string ObjectDescriptorTableAlias { get { return MetaTable.ObjectDescriptorPrefix + "FC_" + BaseTable.Alias; } }

        /// <summary>
        /// Creates the OBJECT_DESCRIPTOR table for this source's records: a hidden key, OBJECT_ID,
        /// created/modified by (references to SysUser) and created/modified on (shown in the
        /// browser). It is added as an ordinary table and joined by an outer relation from the base
        /// table's ID to OBJECT_ID, filtered on META_DATA_SOURCE_ID equal to this source's ID.
        /// Needs BaseTable and Provider.
        /// </summary>
        public MetaTable AddObjectDescriptor()
        {
            string LTableAlias = ObjectDescriptorTableAlias;
            MetaTable LTable = new MetaTable();
            // The table and each field take their IDs from the provider, so each call creates
            // fresh objects.
            LTable.ID = Provider.GenerateNewObjectId();
            LTable.Name = "OBJECT_DESCRIPTOR";
            LTable.Alias = LTableAlias;
            LTable.UniqueCode = LTable.Alias;

            MetaField LField = new MetaField();
            LField.ID = Utils.ToString(Provider.GenerateNewObjectId());
            LField.Name = "ID";
            LField.Alias = "ID_OD";
            LField.Type = MetaType.Key;
            LField.IsAvailableForEditor = false;
            LField.IsAvailableForBrowser = false;
            LTable.AddField(LField);

            LTable.AddField(CreateCustomObjectDescriptorField(String.Empty, LTable.Alias, "OBJECT_ID", false, MetaType.Integer, null));
            
            // The 'by' fields pass a null table name and so get no Expression; the others read
            // from the descriptor table alias.
            LField = CreateCustomObjectDescriptorField(MetaDataSource.CreatedBy, null, "CREATED_BY", false, MetaType.Reference, "SysUser");
            LField.IsAvailableForEditor = true;
            LTable.AddField(LField);

            LField = CreateCustomObjectDescriptorField(MetaDataSource.ModifiedBy, null, "MODIFIED_BY", false, MetaType.Reference, "SysUser");
            LField.IsAvailableForEditor = true;
            LTable.AddField(LField);
            
            LField = CreateCustomObjectDescriptorField(MetaDataSource.CreatedOn, LTable.Alias, "CREATED_ON", true, MetaType.DateTime, null);
            LField.IsAvailableForEditor = true;
            LTable.AddField(LField);

            LField = CreateCustomObjectDescriptorField(MetaDataSource.ModifiedOn, LTable.Alias, "MODIFIED_ON", true, MetaType.DateTime, null);
            LField.IsAvailableForEditor = true;
            LTable.AddField(LField);

            AddTable(LTable);

            MetaDataRelation LRelation = new MetaDataRelation();
            LRelation.DetailTableAlias = LTableAlias;
            LRelation.DetailFieldName = "OBJECT_ID";
            LRelation.MasterTableAlias = BaseTable.Alias;
            LRelation.MasterFieldName = BaseTable.Fields["ID"].Name;
            // ID is read at this point, so SetXml must have set it before this runs. Update uses
            // the same filter shape for auto descriptor relations.
            LRelation.ServerFilter = String.Format("{0}.META_DATA_SOURCE_ID = {1}", LTableAlias, ID);
            LRelation.IsOuterJoin = true;
            Relations.Add(LRelation);

            return LTable;
        }

        /// <summary>
        /// Builds one descriptor field with alias 'AOD_FC_' plus the name, e.g.
        /// 'AOD_FC_CREATED_ON', and copies the title to the description and browser caption.
        /// Browser fields are added to Browser.Fields at once; Update later clears that list but
        /// adds them back, because IsBrowserField is set and the descriptor table is in Tables.
        /// </summary>
        MetaField CreateCustomObjectDescriptorField(string title, string tableName, string name, bool isBrowser, MetaType type, string soureName)
        {
            MetaField LField = new MetaField();
            LField.ID = Utils.ToString(Provider.GenerateNewObjectId());
            if (!Utils.IsEmpty(name))
            {
                LField.Name = name;
                if (!Utils.IsNull(tableName))
                    LField.Expression = tableName + "." + name;
                LField.Alias = "AOD_FC_" + name;
            }
            LField.Title = title;
            LField.Description = title;
            LField.Properties["BrowserColumn.Caption"] = LField.Title;
            LField.Browser.IsBrowserField = isBrowser;
            LField.Type = type;
            if (!Utils.IsNull(soureName))
                LField.SourceName = soureName;
            // Editor availability is always reset to false here; AddObjectDescriptor switches it
            // on afterwards for the audit fields.
            LField.IsAvailableForEditor = false;
            LField.IsAvailableForBrowser = isBrowser;
            if (isBrowser)
            {
                Browser.Fields.Add(LField);
            }
            return LField;
        }
        
        /// <summary>
        /// Collects distinct ribbon tool image names in first-seen order by walking RibbonSet, tab
        /// group, tab and tool through ParentContainer links. Containers whose parent is a
        /// PopupMenuTool count as tools under every tab visited, and the Contains check keeps their
        /// image from repeating.
        /// </summary>
        public List<String> GetRibbonImagesList()
        {
            List<String> LResult = new List<String>();
            foreach (MetaEditorContainer LRibbonSetContainer in Ribbon.Containers.Where((MetaEditorContainer r) => Utils.SameText(r.ContainerType, "RibbonSet")))
                foreach (MetaEditorContainer LRibbonTabGroupContainer in Ribbon.Containers.Where((MetaEditorContainer r) => !Utils.IsNull(r.ParentContainer) && r.ParentContainer.Equals(LRibbonSetContainer)))
                    foreach (MetaEditorContainer LRibbonTabContainer in Ribbon.Containers.Where((MetaEditorContainer r) => !Utils.IsNull(r.ParentContainer) && r.ParentContainer.Equals(LRibbonTabGroupContainer)))
                        foreach (MetaEditorContainer LRibbonToolContainer in Ribbon.Containers.Where((MetaEditorContainer r) => !Utils.IsNull(r.ParentContainer) && (r.ParentContainer.Equals(LRibbonTabContainer) || Utils.SameText(r.ParentContainer.ContainerType, "PopupMenuTool"))))
                        {
                            string LImageName = LRibbonToolContainer.GetProperty("ImageName");
                            if (!Utils.IsEmpty(LImageName) && !LResult.Contains(LImageName))
                                LResult.Add(LImageName);
                        }

            return LResult;
        }

        /// <summary>
        /// Gathers the fields that browser popup commands need for the selected row: each command
        /// parameter named ActiveBrowserSelectedIDFieldAlias whose value is the alias of a field
        /// usable in the browser or in browser scripts. The calendar's recurrence state field is
        /// added when CalendarUtils says it applies. Duplicates are skipped.
        /// </summary>
        private void FillRequiredInBrowserContextFields()
        {
            fieldsRequiredInBrowserContext.Clear();

            Func<MetaParam, Boolean> CheckParam = (param) => { return Utils.SameText(param.Name, "ActiveBrowserSelectedIDFieldAlias"); };

            // Gathers the parameters from every popup tool's commands whose context has any; the
            // query runs lazily when the loop below enumerates it.
            var LParams = Browser.PopupMenuTools.SelectMany(t => t.Commands).Select(c => c.Context)
                          .Where(c => !Utils.IsEmpty(c) && c.Params.Count > 0).SelectMany(p => p.Params).Where(p => CheckParam(p));
            if (!Utils.IsNull(LParams))
            {
                foreach (MetaParam LParam in LParams)
                {
                    if (!Utils.IsEmpty(LParam.Value))
                    {
                        MetaField LRequiredField = GetFieldByAlias(LParam.Value);
                        if (!Utils.IsEmpty(LRequiredField))
                        {
                            if (LRequiredField.IsAvailableForBrowser || LRequiredField.Browser.IsAllowedInScript)
                                if (!fieldsRequiredInBrowserContext.Contains(LRequiredField))
                                    fieldsRequiredInBrowserContext.Add(LRequiredField);
                        }
                    }
                }
            }

            if (CalendarUtils.IsShowRecurrenceStateInBrowserApplicable(this))
            {
                MetaField LRequiredField = GetFieldByAlias(Calendar.RecurrenceStateExpression);
                if (!Utils.IsNull(LRequiredField) && !fieldsRequiredInBrowserContext.Contains(LRequiredField))
                    fieldsRequiredInBrowserContext.Add(LRequiredField);
            }
        }

        /// <summary>
        /// Runs right after parsing and only for per-user override files. Layouts and filters that
        /// have no OverrideMode, or Append, get IsPrivate true and the file's user as Owner, each
        /// only where that attribute is missing. These entries therefore read as private and owned
        /// from then on.
        /// </summary>
        private void FixXmlTextAfterLoad(XmlItem rawXML)
        {
            bool LisUserCustomMeta = IsUserCustomMeta;
            if (LisUserCustomMeta)
            {
                String LUserName = CustomMetaUserName;

                XmlItem LBrowserItem = rawXML.GetChild("Browser");
                if (!Utils.IsNull(LBrowserItem))
                {
                    XmlItem LLayouts = LBrowserItem.GetChild("Layouts");
                    if (!Utils.IsNull(LLayouts))
                        foreach (XmlItem LLayout in LLayouts.ChildItems)
                            if (Utils.SameText(LLayout.Name, "Layout"))
                            {
                                string LOverrideMode = LLayout.GetAttribute("OverrideMode");
                                if (Utils.IsEmpty(LOverrideMode) || Utils.SameText(LOverrideMode, "Append"))
                                {
                                    if (Utils.IsEmpty(LLayout.GetAttribute("IsPrivate")))
                                        LLayout.SetAttribute("IsPrivate", LisUserCustomMeta);
                                    if (Utils.IsEmpty(LLayout.GetAttribute("Owner")))
                                        LLayout.SetAttribute("Owner", LUserName);
                                }
                            }
                }

                XmlItem LQueryItem = rawXML.GetChild("Query");
                if (!Utils.IsNull(LQueryItem))
                {
                    XmlItem LFilters = LQueryItem.GetChild("Filters");
                    if (!Utils.IsNull(LFilters))
                        foreach (XmlItem LFilter in LFilters.ChildItems)
                            if (Utils.SameText(LFilter.Name, "Filter"))
                            {
                                string LOverrideMode = LFilter.GetAttribute("OverrideMode");
                                if (Utils.IsEmpty(LOverrideMode) || Utils.SameText(LOverrideMode, "Append"))
                                {
                                    if (Utils.IsEmpty(LFilter.GetAttribute("IsPrivate")))
                                        LFilter.SetAttribute("IsPrivate", LisUserCustomMeta);
                                    if (Utils.IsEmpty(LFilter.GetAttribute("Owner")))
                                        LFilter.SetAttribute("Owner", LUserName);
                                }
                            }
                }
            }
        }

        /// <summary>
        /// Trims the XML to the file's scope before it is written, walking each list backwards so
        /// RemoveAt does not skip the next item. In a per-user file, a shared Append entry becomes
        /// private, any other shared entry is dropped, and a private entry without a mode gets
        /// Append. In a shared file, private Append entries are dropped. A per-user layout with
        /// OverrideMode Replace and no IsPrivate, for example, is removed.
        /// </summary>
        public void FixXmlTextBeforeSave(XmlItem rawXML)
        {
            bool LisUserCustomMeta = IsUserCustomMeta;

            XmlItem LBrowserItem = rawXML.GetChild("Browser");
            if (!Utils.IsNull(LBrowserItem))
            {
                XmlItem LLayouts = LBrowserItem.GetChild("Layouts");
                if (!Utils.IsNull(LLayouts))
                    for (int i = LLayouts.ChildItems.Count - 1; i >= 0; i--)
                    {
                        XmlItem LLayout = LLayouts.ChildItems[i] as XmlItem;
                        if (Utils.SameText(LLayout.Name, "Layout"))
                        {
                            string LOverrideMode = LLayout.GetAttribute("OverrideMode");

                            // A missing IsPrivate attribute counts as false.
                            bool LIsPrivate = Utils.ToBool(LLayout.GetAttribute("IsPrivate"), false);
                            if (LisUserCustomMeta)
                            {
                                if (!LIsPrivate)
                                {
                                    if (Utils.SameText(LOverrideMode, "Append"))
                                        LLayout.SetAttribute("IsPrivate", true);
                                    else
                                        LLayouts.ChildItems.RemoveAt(i);
                                }
                                else if (Utils.IsEmpty(LOverrideMode))
                                    LLayout.SetAttribute("OverrideMode", "Append");
                            }
                            else if (LIsPrivate && Utils.SameText(LOverrideMode, "Append"))
                                LLayouts.ChildItems.RemoveAt(i);
                        }
                    }
            }

            // Filters follow the same rules as the layouts above.
            XmlItem LQueryItem = rawXML.GetChild("Query");
            if (!Utils.IsNull(LQueryItem))
            {
                XmlItem LFilters = LQueryItem.GetChild("Filters");
                if (!Utils.IsNull(LFilters))
                    for (int i = LFilters.ChildItems.Count - 1; i >= 0; i--)
                    {
                        XmlItem LFilter = LFilters.ChildItems[i] as XmlItem;
                        if (Utils.SameText(LFilter.Name, "Filter"))
                        {
                            string LOverrideMode = LFilter.GetAttribute("OverrideMode");
                            bool LIsPrivate = Utils.ToBool(LFilter.GetAttribute("IsPrivate"), false);
                            if (LisUserCustomMeta)
                            {
                                if (!LIsPrivate)
                                {
                                    if (Utils.SameText(LOverrideMode, "Append"))
                                        LFilter.SetAttribute("IsPrivate", true);
                                    else
                                        LFilters.ChildItems.RemoveAt(i);
                                }
                                else if (Utils.IsEmpty(LOverrideMode))
                                    LFilter.SetAttribute("OverrideMode", "Append");
                            }
                            else if (LIsPrivate && Utils.SameText(LOverrideMode, "Append"))
                                LFilters.ChildItems.RemoveAt(i);
                        }
                    }
            }
        }

        #endregion
    }
}
