/*
 * Holds one table's metadata: its fields, keyed case-insensitively by name, and the foreign-key
 * relations it creates. Those relations are also added to the owning data source's shared
 * Relations list. AddField links each field back to this table, which AddForeignKey relies on to
 * read both sides' aliases. GetXml and SetXml turn the table, its fields and its join conditions
 * into an XmlItem tree and back. IsFieldReached walks foreign-key links between tables. SetXml,
 * AddForeignKey and AddAutoObjectDescriptorObjects all dereference DataSource, so it must be
 * assigned before they are called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Common;

namespace PellaRel.Studio.Meta 
{
	/// <summary>
	/// MetaTable
	/// </summary>
	public class MetaTable {

        /// <summary>
        /// Key of the primary key field, used by IDField and by the AddForeignKey overload that
        /// takes a referenced table.
        /// </summary>
        public const string IdFieldName = "ID";
        public MetaDataSource DataSource;
        public int ID;
        public string Name;
        public string Alias;
        public string UniqueCode;
        public TableType Type;
        /// <summary>
        /// Each key is the field's Name, or its Alias when Name is empty (see AddField); lookups
        /// ignore case.
        /// </summary>
        public Dictionary<string, MetaField> Fields;
        public List<MetaDataRelation> ChildRelations;

        public MetaTable()
            : this(-1, "")
        {
		}
        public MetaTable(int id, string name)
        {
			ID = id;
			// Name is stored upper-cased and Alias starts out equal to it, so a table built as
			// "orders" has Name and Alias "ORDERS".
			Name = name.ToUpper();
			Alias = Name;
			// Because keys ignore case, "id" and "ID" count as the same key, so a second such
			// field fails in AddField.
			Fields = new Dictionary<string, MetaField>(StringComparer.OrdinalIgnoreCase);
            ChildRelations = new List<MetaDataRelation>();
        }
        public MetaField IDField
        {
            // The indexer throws KeyNotFoundException when the table has no ID field.
            get { return Fields[IdFieldName]; }
        }

        public override string ToString()
        {
            // Lists and debug views show the alias rather than the physical name.
            return Alias;
        }


        public enum TableType
        {
            Default,
            View,
            Extension,
            Function,
            Extended
        };

		/// <summary>
		/// Add Field
		/// </summary>
		public void AddField(MetaField field) 
		{
			// The field's Name is used as the key; a field with an empty Name and Alias "TOTAL" is
			// stored under "TOTAL".
			string fieldName = Utils.IsEmpty(field.Name) ? field.Alias : field.Name;
			try 
			{
				Fields.Add(fieldName, field);

			} 
			catch (Exception e) 
			{
				// A duplicate key is rethrown with the field name added, keeping only the inner
				// message; Table is left unset because the next line is skipped.
				throw new Exception(string.Format("fieldName = '{0}' Error: {1}", fieldName, e.Message));
			}
			field.Table = this;
		}
        /// <summary>
        /// The foreign key side becomes the relation's master and the referenced side its detail.
        /// The relation is recorded both in this table's ChildRelations and in the data source's
        /// shared list. Both fields must already belong to tables, since their Table.Alias is read.
        /// </summary>
        public void AddForeignKey(MetaField foreignKeyField, MetaField referencedField, bool isOuterJoin, bool isFullJoin)
        {
            MetaDataRelation dr = new MetaDataRelation();
            dr.MasterTableAlias = foreignKeyField.Table.Alias;
            dr.MasterFieldName = foreignKeyField.Name;
            dr.DetailTableAlias  = referencedField.Table.Alias;
            dr.DetailFieldName = referencedField.Name;
            dr.IsOuterJoin = isOuterJoin;
            dr.IsFullJoin = isFullJoin;
            ChildRelations.Add(dr);
            DataSource.Relations.Add(dr);
            // The key column is hidden in the browser, and ForeignKeyTable is the link that
            // IsFieldReached follows.
            foreignKeyField.Browser.Visible = false;
            foreignKeyField.ForeignKeyTable = referencedField.Table;
        }
        public void AddForeignKey(MetaTable referencedTable, MetaField foreignKeyField, bool isOuterJoin, bool isFullJoin)
        {
            // Joins to the referenced table's ID field, throwing if it has none.
            MetaField referencedField = (MetaField)(referencedTable.Fields[MetaTable.IdFieldName]);
            AddForeignKey(foreignKeyField, referencedField, isOuterJoin, isFullJoin);
        }
		/// <summary>
		/// Get Field
		/// </summary>
		public MetaField GetField(string FieldName) 
		{
            MetaField field;
            // Returns null for an unknown name instead of throwing like IDField.
            if (Fields.TryGetValue(FieldName, out field))
                return field;
            return null;
		} 

        
        /// <summary>
        /// Follows foreign key tables recursively. Each table is searched at most once, so a cycle
        /// of foreign keys ends the search.
        /// </summary>
        public bool IsFieldReached(MetaField fieldToSearch)
        {
            return IsFieldReached(fieldToSearch, new HashSet<MetaTable>());
        }
        /// <summary>
        /// The shared visited set is passed down each recursive call; HashSet.Add returns false on
        /// a repeat, which stops the walk.
        /// </summary>
        private bool IsFieldReached(MetaField fieldToSearch, HashSet<MetaTable> visited)
        {
            if (!visited.Add(this))
                return false;
            foreach (MetaField field in Fields.Values)
            {
                if (field == fieldToSearch)
                    return true;
                else if (!Utils.IsEmpty(field.ForeignKeyTable) && field.ForeignKeyTable.IsFieldReached(fieldToSearch, visited))
                    return true;
            }
            return false;
        }
        public XmlItem GetXml()
        {
            XmlItem xmlItem = new XmlItem("Table");
            xmlItem.SetAttribute("Name", Name);
            xmlItem.SetAttribute("Alias", Alias, Name);
            xmlItem.SetAttribute("UniqueCode", UniqueCode, Alias);
            xmlItem.SetAttribute("Type", (object)Type, (object)TableType.Default.ToString());
            // Fields are written in order of their ID parsed as an int, so IDs "12" and "3" come
            // out 3 then 12. Two fields with the same number make SortedList.Add throw.
            SortedList<int, MetaField> orderedFields = new SortedList<int, MetaField>();
            foreach (MetaField field in Fields.Values)
            {
                // Fields whose alias starts with "AOD_" are left out of the XML.
                if (!field.Alias.StartsWith("AOD_"))
                    orderedFields.Add(Utils.ToInt(field.ID), field);
            }
            XmlItem xmlFields = xmlItem.Add(new XmlItem("Fields"));
            foreach (MetaField field in orderedFields.Values)
            {
                if (!field.Alias.StartsWith("AOD_"))
                    xmlFields.Add(field.GetXml(MetaField.XmlSection.Tables));
            }
            XmlItem xmlRelations = xmlItem.Add(new XmlItem("JoinConditions"));
            // Writes the join conditions in the shared list whose detail side is this table. These
            // include relations that point at this table through AddForeignKey and those SetXml
            // loaded for it.
            foreach (MetaDataRelation dr in DataSource.Relations)
            {
                if (dr.DetailTableAlias == Alias)
                    xmlRelations.Add(dr.GetXml());
            }
            return xmlItem;
        }
        public void SetXml(XmlItem ARoot)
        {
            // Missing attributes fall back in a chain: Alias defaults to Name, UniqueCode to
            // Alias, Type to Default.
            Name = ARoot.GetAttribute("Name");
            Alias = ARoot.GetAttribute("Alias", Name);
            UniqueCode = ARoot.GetAttribute("UniqueCode", Alias);
            // Enum.Parse throws when the Type text names no TableType member.
            Type = (TableType)Enum.Parse(typeof(TableType), ARoot.GetAttribute("Type", TableType.Default.ToString()));
            XmlItem xmlFields = ARoot.GetChild("Fields");
            if (!Utils.IsNull(xmlFields))
            {
                foreach (XmlItem field in xmlFields.ChildItems)
                {
                    MetaField f = new MetaField();
                    f.Editor.EditControlClassName = "";
                    f.SetXml(MetaField.XmlSection.Tables, field);
                    // Each loaded field gets a fresh ID from the provider, replacing whatever ID
                    // the XML held.
                    f.ID = DataSource.Provider.GenerateNewObjectId().ToString();
                    AddField(f);
                }
            }
            XmlItem xmlJoinConditions = ARoot.GetChild("JoinConditions");
            if (!Utils.IsNull(xmlJoinConditions))
            {
                foreach (XmlItem condition in xmlJoinConditions.ChildItems)
                {
                    MetaDataRelation dr = new MetaDataRelation();
                    // The detail alias is set before dr.SetXml reads the condition.
                    dr.DetailTableAlias = Alias;
                    dr.SetXml(condition);
                    // Only inner joins, meaning neither outer join nor outer apply, register their
                    // tables with RequiredTables.
                    if (!dr.IsOuterJoin && !dr.IsOuterApply)
                        DataSource.RequiredTables.FillTablesForJoins(DataSource, dr);
                    DataSource.Relations.Add(dr);
                }
            }
        }

        /// <summary>
        /// Prefix for the aliases of generated descriptor tables, e.g. "OBJECT_DESCRIPTOR_" plus
        /// the descriptor field's alias.
        /// </summary>
        public static string ObjectDescriptorPrefix = "OBJECT_DESCRIPTOR_";

        /// <summary>
        /// For each Reference field that is not the master side of any relation and has no
        /// Expression, adds a descriptor table to the data source, plus an outer-join relation and
        /// a descriptor field. Tables aliased DICTIONARY_SET or DICTIONARY_VALUE get none.
        /// </summary>
        public void AddAutoObjectDescriptorObjects()
        {
            Dictionary<string, MetaField> sourceFields = new Dictionary<string, MetaField>();
            List<string> linkedFields = new List<string>();

            foreach (KeyValuePair<string, MetaField> pair in Fields)
            {
                MetaField field = pair.Value;
                // Keys take the form "TableAlias.FieldName" so they match the master-side strings
                // built from relations below.
                if (field.Type == MetaType.Reference)
                    sourceFields.Add(field.Table.Alias + "." + field.Name, field);
            }
            foreach (MetaDataRelation item in this.DataSource.Relations)
            {
                // Collects the master side of every relation in the data source, without repeats.
                string linkedField = item.MasterTableAlias + "." + item.MasterFieldName;
                if (!linkedFields.Contains(linkedField))
                    linkedFields.Add(linkedField);
            }

            if (!Utils.SameText("DICTIONARY_SET", Alias) && !Utils.SameText("DICTIONARY_VALUE", Alias))
            {
                foreach (KeyValuePair<string, MetaField> pair in sourceFields)
                {
                    //Looking for not linked fields (without foreign key)
                    if (!linkedFields.Contains(pair.Key) && Utils.IsEmpty(pair.Value.Expression))
                    {
                        MetaField autoObjectDescriptorSourceField = pair.Value;
                        // An empty title, or one equal to the alias, is rebuilt from the alias.
                        // "ORDER_LINE_ID" becomes "ORDER _LINE" before UnderscoredToCamelCase
                        // runs.
                        if (Utils.IsEmpty(autoObjectDescriptorSourceField.Title)
                            || (!Utils.IsEmpty(autoObjectDescriptorSourceField.Title) && autoObjectDescriptorSourceField.Title.Equals(autoObjectDescriptorSourceField.Alias)))
                            autoObjectDescriptorSourceField.Title = Utils.UnderscoredToCamelCase(autoObjectDescriptorSourceField.Alias.Replace("_ID", "").Replace("_", " _"));

                        MetaField autoObjectDescriptorObjectField = MetaField.CreateAutoObjectDescriptorField(autoObjectDescriptorSourceField);
                        string objectDescriptorTableAlias = MetaTable.ObjectDescriptorPrefix + autoObjectDescriptorObjectField.Alias;
                        // If a table with this alias already exists, nothing more is done for the
                        // field, not even setting its Expression.
                        if (DataSource.Tables.Where(t => t.Alias == objectDescriptorTableAlias).FirstOrDefault() == null)
                        {
                            autoObjectDescriptorObjectField.Expression = objectDescriptorTableAlias + "." + autoObjectDescriptorObjectField.Name;
                            MetaTable table = null;
                            table = new MetaTable();
                            // The ID is set after construction, replacing the -1 the parameterless
                            // constructor gives.
                            table.ID = DataSource.Provider.GenerateNewObjectId();
                            table.Name = "OBJECT_DESCRIPTOR";
                            table.Alias = objectDescriptorTableAlias;
                            table.UniqueCode = table.Alias;
                            MetaField idField = new MetaField();
                            idField.ID = Utils.ToString(DataSource.Provider.GenerateNewObjectId());
                            idField.Name = "ID";
                            idField.Type = MetaType.Key;
                            idField.IsAvailableForEditor = false;
                            idField.IsAvailableForBrowser = false;
                            table.AddField(idField);
                            this.DataSource.AddTable(table);

                            // The source field is the master side, joined as an outer join to the
                            // descriptor table's OBJECT_ID.
                            MetaDataRelation dr = new MetaDataRelation();
                            dr.IsAutoObjectDescriptor = true;
                            dr.DetailTableAlias = objectDescriptorTableAlias;
                            dr.DetailFieldName = "OBJECT_ID";
                            dr.AutoObjectDescriptorDatasource = autoObjectDescriptorSourceField.SourceName;
                            dr.MasterTableAlias = autoObjectDescriptorSourceField.Table.Alias;
                            dr.MasterFieldName = autoObjectDescriptorSourceField.Name;
                            MetaDataSource ods = autoObjectDescriptorSourceField.SelectorDataSource;
                            dr.AutoObjectDescriptorDatasource = autoObjectDescriptorSourceField.SourceName;
                            // SourceName is the default, but the selector data source's
                            // OriginalName replaces it when one is set.
                            if (!Utils.IsNull(ods))
                                dr.AutoObjectDescriptorDatasource = ods.OriginalName;
                            dr.IsOuterJoin = true;
                            DataSource.Relations.Add(dr);
                            // The descriptor field is added only when the source field has a
                            // SourceName and the new table does not already hold a field of that
                            // name.
                            if (!table.Fields.ContainsKey(autoObjectDescriptorObjectField.Name) && !Utils.IsEmpty(autoObjectDescriptorSourceField.SourceName))
                                table.AddField(autoObjectDescriptorObjectField);
                        }
                    }
                }
            }
        }
    }
}
