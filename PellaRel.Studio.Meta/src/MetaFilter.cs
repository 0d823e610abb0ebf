/*
 * Models a saved filter as a list of condition groups, each condition holding an operator and up
 * to two operands, and round-trips it through XmlItem. Loading (SetXml or
 * GetMetaFilterFromDatabase) builds groups and conditions first; assigning Provider afterwards
 * re-parents the groups and resolves operands by name, rule operands against every data source's
 * rules and field operands against the filter's own source, so Provider must be set after the
 * groups exist. Legacy XML without a "Groups" element, and legacy condition attributes, are
 * converted into the group and operand form on load. A TypeConverter maps enum values to and from
 * their Description text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel;
using PellaRel.Common;
using System.Data;
using System.Data.SqlClient;


namespace PellaRel.Studio.Meta
{
    public class MetaFilter
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Description = string.Empty;

        public string SourceName = string.Empty;
        public string UserOwnerID = string.Empty;
        public string Owner = string.Empty;

        public bool IsPrivate = true;
        /// <summary>
        /// Both start true; SetXml copies the loaded IsPrivate into _isPrivateOrigin, so
        /// IsPrivateChanged compares against the value from the last load rather than the
        /// constructor default.
        /// </summary>
        private bool _isPrivateOrigin = true;
        //Gets the indicator if user has changed privacy state for this filter
        public bool IsPrivateChanged => !(IsPrivate == _isPrivateOrigin);

        /// <summary>
        /// Stays true unless set elsewhere; GetMetaFilterFromDatabase sets it to false for filters
        /// read from the meta_data_filter table.
        /// </summary>
        private bool isMetadataBased = true;
        public bool IsMetadataBased
        {
            get { return isMetadataBased; }
            set { isMetadataBased = value; }
        }

        private MetaProvider provider;
        public MetaProvider Provider
        {
            get
            {
                return provider;
            }
            set
            {
                // provider is stored before UpdateFilterRelations runs, because that method reads
                // Provider; assigning null still re-parents the groups, and relation lookup then
                // returns early.
                provider = value;
                foreach (var group in Groups)
                {
                    group.ParentFilter = this;
                }
                UpdateFilterRelations();
            }
        }

        /// <summary>
        /// Created empty by the constructor; each group's Index is the list count at the moment it
        /// was added, so with no removals a group's Index equals its position.
        /// </summary>
        public List<MetaFilterGroup> Groups;

        /// <summary>
        /// Gets the filter conditions flat list from the groups includes the conditions from the child groups as well.
        /// </summary>
        public List<MetaFilterCondition> FilterConditions
        {
            get
            {
                // Builds a new flattened list on every access, so adding to or removing from the
                // returned list does not change any group.
                return Groups.SelectMany(gr => gr.GetGroupConditions()).ToList();
            }
        }

        public XmlItem GetXml()
        {
            var ret = new XmlItem("Filter");
            ret.SetAttribute("Name", Name);
            ret.SetAttribute("Title", Title);
            ret.SetAttribute("Description", Description);
            ret.SetAttribute("SourceName", SourceName);
            ret.SetAttribute("Owner", Owner);
            // Passed false as the default; SetXml reads a missing IsPrivate attribute as false.
            ret.SetAttribute("IsPrivate", IsPrivate, false);

            // Add returns the appended item, which then serves as the container for each group's
            // XML.
            XmlItem groups = ret.Add(new XmlItem("Groups"));

            foreach (var group in Groups)
            {
                groups.Add(group.GetXml());
            }

            return ret;
        }

        public void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute("Name");
            Title = ARoot.GetAttribute("Title");
            // Description and SourceName are read without fallbacks; UserOwnerID falls back to
            // string.Empty and Owner to "admin".
            Description = ARoot.GetAttribute("Description");
            SourceName = ARoot.GetAttribute("SourceName");
            UserOwnerID = ARoot.GetAttribute("UserOwnerID", string.Empty);
            Owner = ARoot.GetAttribute("Owner", "admin");
            IsPrivate = Utils.ToBool(ARoot.GetAttribute("IsPrivate", "false"), false);
            _isPrivateOrigin = IsPrivate;

            // Clearing first keeps a repeated SetXml from appending to old groups, and restarts
            // the Count-based Index numbering at 0.
            Groups.Clear();

            XmlItem groups = ARoot.GetChild("Groups");

            if (!Utils.IsNull(groups))
            {
                foreach (XmlItem groupItem in groups.ChildItems)
                {
                    this.AddGroup(groupItem);
                }
            }
            else // take conditions from legacy filter to convert them into new format.
            {
                // Legacy layout: the children of a "Conditions" element are copied into a
                // synthetic Group/Content element and loaded as a single group with Index 0; when
                // neither "Groups" nor "Conditions" exists, the filter is left with no groups.
                XmlItem oldConds = ARoot.GetChild("Conditions");

                if (!Utils.IsNull(oldConds))
                {
                    XmlItem group = new XmlItem("Group");
                    XmlItem content = group.Add(new XmlItem("Content"));
                    content.ChildItems.AddRange(oldConds.ChildItems);

                    AddGroup(group);
                }
            }
        }

        public MetaFilter()
        {
            this.Name = string.Empty;
            this.Title = string.Empty;

            Groups = new List<MetaFilterGroup>();
        }

        public void AddGroup(XmlItem AGroup)
        {
            MetaFilterGroup newGroup = new MetaFilterGroup();
            // ParentFilter and Index are assigned before SetXml is called, so they are already in
            // place while the group reads its XML.
            newGroup.ParentFilter = this;
            newGroup.Index = Groups.Count;
            newGroup.SetXml(AGroup);

            Groups.Add(newGroup);
        }

        public void AddGroup(MetaFilterGroup AGroup)
        {
            // Any Index the group already had is overwritten; no relation lookup happens here, so
            // operands in this group stay unresolved until Provider is assigned again.
            AGroup.Index = Groups.Count;
            AGroup.ParentFilter = this;

            Groups.Add(AGroup);
        }

        /// <summary>
        /// Gathers all the conditions' rule operands
        /// </summary>
        /// <returns></returns>
        public List<MetaFilterConditionOperand> GetRuleRelatedOperands()
        {
            // Flattens the rule operands of every condition in every group, in group order.
            return this.FilterConditions.SelectMany(cond => cond.GetRuleOperands()).ToList();
        }

        /// <summary>
        /// Gathers all the conditions' field operands.
        /// </summary>
        /// <returns></returns>
        public List<MetaFilterConditionOperand> GetFieldRelatedOperands()
        {
            List<MetaFilterConditionOperand> ret = new List<MetaFilterConditionOperand>();

            // A condition whose left and right operands are both fields contributes both, left
            // first; null operands are skipped.
            foreach (var cond in this.FilterConditions)
            {
                if (!Utils.IsNull(cond.LeftOperand) && cond.LeftOperand.Type == MetaFilterConditionOperandType.Field)
                {
                    ret.Add(cond.LeftOperand);
                }
                if (!Utils.IsNull(cond.RightOperand) && cond.RightOperand.Type == MetaFilterConditionOperandType.Field)
                {
                    ret.Add(cond.RightOperand);
                }
            }
            return ret;
        }

        /// <summary>
        /// Updates the relations between this filter and the provider - fills in all the references non serializable in database. 
        /// </summary>
        public void UpdateFilterRelations()
        {
            // Returns early without touching any operand when there is no provider or its
            // DataSources is null.
            if (Utils.IsNull(Provider) || Utils.IsNull(Provider.DataSources)) { return; }

            // get all the rules from the provider
            foreach (var operand in GetRuleRelatedOperands())
            {
                // Rules are searched across all data sources and the first rule whose Name matches
                // the operand's Value wins; when nothing matches, operand.Rule keeps whatever
                // value it had before.
                MetaDataSourceRule rule = Provider.DataSources.SelectMany(ds => ds.Rules).Where(r => Utils.SameText(r.Name, operand.Value)).FirstOrDefault();

                if (!Utils.IsNull(rule))
                {
                    operand.Rule = rule;
                }
            }

            // get sources fields from the provider
            if (!Utils.IsEmpty(this.SourceName))
            {
                // Only the data source whose OriginalName matches SourceName is used for field
                // lookups; SingleOrDefault throws InvalidOperationException if more than one
                // source matches.
                MetaDataSource currentSource = Provider.DataSources.Where(s => Utils.SameText(s.OriginalName, this.SourceName)).SingleOrDefault();
                if (!Utils.IsNull(currentSource))
                {
                    foreach (var operand in GetFieldRelatedOperands())
                    {
                        // Operand values are treated as field aliases within that source; an
                        // unmatched alias leaves operand.Field as it was.
                        MetaField sourceField = currentSource.GetFieldByAlias(operand.Value);

                        if (!Utils.IsNull(sourceField))
                        {
                            operand.Field = sourceField;
                        }
                    }
                }
            }
        }

        public void SetXmlFrom(MetaFilter sourceFilter)
        {
            // Copies through an XML round trip, so the groups, conditions and operands are new
            // objects while Provider is the same shared reference; SetXml runs first so the new
            // operands exist when the Provider assignment resolves relations.
            SetXml(sourceFilter.GetXml());
            Provider = sourceFilter.Provider; // assigning the Provider property autopopulates the relations
        }

        public override string ToString()
        {
            return Title;
        }

        public static MetaFilter GetMetaFilterFromDatabase(IDatabaseTransaction TRN, MetaProvider provider, string filter_name)
        {
            MetaFilter ret = null;

            DataRow row = TRN.GetDataRowFromQuery(@"
                   SELECT  source_name
                          ,filter_name
                          ,title_name
                          ,conditions    
                     FROM meta_data_filter WITH(NOLOCK) 
                    WHERE filter_name=@filterName  
                   ", new object[] { "filterName", filter_name });

            // A missing row makes the method return null; only name, title, source and the
            // conditions XML come from the row, so Description, Owner and IsPrivate keep their
            // constructor defaults.
            if (row != null)
            {
                ret = new MetaFilter();

                ret.Name = Utils.ToString(row["filter_name"]);
                ret.Title = Utils.ToString(row["title_name"]);
                ret.SourceName = Utils.ToString(row["source_name"]);

                string conditionText = Utils.ToString(row["conditions"]);

                XmlItem conditions = XmlItem.Parse(conditionText);

                // Empty or unparsable condition text leaves a filter with no groups, as long as
                // Parse yields null for it.
                if (!Utils.IsNull(conditions))
                {
                    // Format detection looks only for a "Group" child: when one exists, every
                    // child item is loaded as a group; otherwise all children are wrapped into a
                    // single synthetic group, as in the legacy branch of SetXml.
                    if (!Utils.IsNull(conditions.GetChild("Group"))) // assume new filter xml format
                    {
                        foreach (XmlItem item in conditions.ChildItems)
                        {
                            ret.AddGroup(item);
                        }
                    }
                    else    // this is old filter with conditions list only. Create a new group and assign this condition list to it.
                    {
                        XmlItem group = new XmlItem("Group");
                        XmlItem content = group.Add(new XmlItem("Content"));
                        content.ChildItems.AddRange(conditions.ChildItems);
                        ret.AddGroup(group);
                    }
                }

                // Provider is assigned only after the groups are added, so its setter resolves
                // rule and field operands for all of them.
                ret.Provider = provider;
                ret.IsMetadataBased = false;
            }

            return ret;
        }

        public static MetaFilter GetClonedMetafilter(MetaFilter sourceMetaFilter)
        {
            // A null source gives null rather than an empty filter.
            if (Utils.IsNull(sourceMetaFilter)) { return null; }

            MetaFilter ret = new MetaFilter();
            ret.SetXmlFrom(sourceMetaFilter);

            return ret;
        }

        public List<MetaFilterCondition> Conditions
        {
            // Same flattened list as FilterConditions, rebuilt on each access.
            get { return FilterConditions; }
        }

        public string FieldAlias { get; set; }

        public void AddCondition(MetaFilterCondition condition)
        {
        }

        public MetaFilterGroupType GroupType { get; set; }

        public bool CheckForRecursiveEmbedding(MetaFilter filter) { return false; }
    }

    /// <summary>
    /// Index comes from MetaFilterElement; GetXml writes only Operator, Index and the two operands,
    /// so properties such as FieldAlias, Expression or EmbeddedFilter do not appear in its output.
    /// </summary>
    public class MetaFilterCondition : MetaFilterElement
    {
        public bool IsSubQuery { get; set; }
        public string FieldAlias { get; set; }

        public string Expression { get; set; }
        public string FieldPath { get; set; }
        public string FilterName { get; set; }
        public string SourceName { get; set; }
        public MetaFilter EmbeddedFilter { get; set; }
        public ConditionReferenceType ReferenceType { get; set; }

        public const string LeftOperandNodeName = "LeftOperand";
        public MetaFilterConditionOperand LeftOperand;

        public MetaFilterConditionOperator Operator;

        public const string RightOperandNodeName = "RightOperand";
        public MetaFilterConditionOperand RightOperand;

        public const string VirtualTagFieldAlias = "VirtualTagField";

        public MetaFilterAggregateFunction AggregateFunction { get; set; }
        public string FilterTitle { get; set; }
        
        // This property checks whether the current condition's operator has comparative meaning, i.e. =, <, > etc.
        public bool IsComparative
        {
            get
            {
                // Exactly these six operators count as comparative; any other operator value
                // yields false.
                return this.Operator == MetaFilterConditionOperator.Equals ||
                       this.Operator == MetaFilterConditionOperator.NotEquals ||
                       this.Operator == MetaFilterConditionOperator.GreaterThanOrEqualTo ||
                       this.Operator == MetaFilterConditionOperator.LessThanOrEqualTo ||
                       this.Operator == MetaFilterConditionOperator.GreaterThan ||
                       this.Operator == MetaFilterConditionOperator.LessThan;
            }
        }

        private MetaFilter parentFilter;

        public MetaFilter ParentFilter
        {
            get { return parentFilter; }
            set {
                parentFilter = value; 
            }
        }

        public XmlItem GetXml()
        {
            XmlItem xml = new XmlItem("Condition");
            // The operator is stored by enum member name and read back with Enum.Parse, so
            // renaming a MetaFilterConditionOperator member makes previously saved XML fail to
            // load.
            xml.SetAttribute("Operator", this.Operator.ToString());
            xml.SetAttribute("Index", Index);

            if (!Utils.IsNull(LeftOperand))
            {
                xml.Add(LeftOperand.GetXml(LeftOperandNodeName));
            }

            if (!Utils.IsNull(RightOperand))
            {
                xml.Add(RightOperand.GetXml(RightOperandNodeName));
            }

            return xml;
        }

        public void SetXml(XmlItem ARoot)
        {
            // A missing Operator attribute yields Equals, while an unknown name makes Enum.Parse
            // throw ArgumentException; Index is set only when the attribute is non-empty, and
            // non-numeric text makes Convert.ToInt32 throw FormatException.
            Operator = (MetaFilterConditionOperator)Enum.Parse(typeof(MetaFilterConditionOperator), ARoot.GetAttribute("Operator", MetaFilterConditionOperator.Equals.ToString()));
            string index = ARoot.GetAttribute("Index", string.Empty);
            if (!Utils.IsEmpty(index)) { this.Index = Convert.ToInt32(index); }

            var lo = ARoot.GetChild("LeftOperand");
            if (!Utils.IsNull(lo))
            {
                MetaFilterConditionOperand operand = new MetaFilterConditionOperand();
                operand.SetXml(lo);
                this.LeftOperand = operand;

                // RightOperand is read only when a LeftOperand element exists; a condition with
                // just a right operand takes the legacy branch instead.
                var ro = ARoot.GetChild("RightOperand");
                if (!Utils.IsNull(ro))
                {
                    operand = new MetaFilterConditionOperand();
                    operand.SetXml(ro);
                    this.RightOperand = operand;
                }
            }
            else
            {
                // assume xml format of MF 2.x Filters and convert the condition to the new operand format
                string fldAlias = ARoot.GetAttribute("FieldAlias", string.Empty);
                // Legacy conversion: FieldAlias becomes a Field-type left operand and Expression
                // becomes a Value-type right operand, empty text when absent; with no FieldAlias
                // the condition gets no operands from this method.
                if (!Utils.IsEmpty(fldAlias))
                {
                    MetaFilterConditionOperand op = new MetaFilterConditionOperand();

                    op.Value = fldAlias;
                    op.Type = MetaFilterConditionOperandType.Field;

                    this.LeftOperand = op;

                    fldAlias = ARoot.GetAttribute("Expression", string.Empty);

                    op = new MetaFilterConditionOperand();
                    op.Value = ARoot.GetAttribute("Expression", string.Empty);
                    op.Type = MetaFilterConditionOperandType.Value;

                    this.RightOperand = op;
                }
            }
        }

        public string GetValueDelimiterForField(MetaField field)
        {
            // Returns "'" for the text-like, date, date-time and boolean types listed below, for
            // example MetaType.Date gives "'"; any other type, or a null field, gives
            // string.Empty.
            string valueDelimiter = string.Empty;

            if (!Utils.IsNull(field))
            {
                switch (field.Type)
                {
                    case MetaType.Text:
                    case MetaType.Code:
                    case MetaType.Name:
                    case MetaType.Description:
                    case MetaType.Email:
                    case MetaType.Website:
                    case MetaType.Phone:
                    case MetaType.Multiline:
                    case MetaType.Xml:
                    case MetaType.HTML:
                    case MetaType.Script:
                    case MetaType.Placeholder:
                    case MetaType.SourceName:
                    case MetaType.Date:
                    case MetaType.DateTime:
                    case MetaType.Boolean:
                        valueDelimiter = "'";
                        break;

                    default: break;
                }
            }

            return valueDelimiter;
        }

        public string GetValueDelimiter(MetaField field)
        {
            return string.Empty;
        }

        public string GetValueDelimiterForRule(MetaDataSourceRule rule)
        {
            // Only String, Date and DateTime rule results get "'"; any other result type, or a
            // null rule, gives string.Empty.
            string valueDelimiter = string.Empty;

            if (!Utils.IsNull(rule))
            {
                var type = rule.ResultType;

                if (type == MetaDataSourceRuleResultType.String || type == MetaDataSourceRuleResultType.Date || type == MetaDataSourceRuleResultType.DateTime)
                {
                    valueDelimiter = "'";
                }
            }
            return valueDelimiter;
        }

        /// <summary>
        /// Gets all the rule operands from this condition
        /// </summary>
        /// <returns></returns>
        public List<MetaFilterConditionOperand> GetRuleOperands()
        {
            // Collects at most two operands, left then right, keeping only those of Rule type.
            List<MetaFilterConditionOperand> ret = new List<MetaFilterConditionOperand>();

            if (!Utils.IsNull(this.LeftOperand) && this.LeftOperand.Type == MetaFilterConditionOperandType.Rule)
            {
                ret.Add(this.LeftOperand);
            }
            if (!Utils.IsNull(this.RightOperand) && this.RightOperand.Type == MetaFilterConditionOperandType.Rule)
            {
                ret.Add(this.RightOperand);
            }
            return ret;
        }
    }

    // this EnumConverter maps the enum values to and from their descriptions
    class MetaFilterConditionOperatorTypeConverter : System.ComponentModel.EnumConverter
    {
        private Type _enumType;
        /// <summary>
        /// The enum type is kept because both conversions look up the Description attribute through
        /// reflection on its fields.
        /// </summary>
        public MetaFilterConditionOperatorTypeConverter(Type type) : base(type)
        {
            _enumType = type;
        }

        public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destType)
        {
            return destType == typeof(string);
        }

        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context,
                                         System.Globalization.CultureInfo culture,
                                         object value, Type destType)
        {
            // Finds the enum member by name and returns its Description text, or the member name
            // when it has none; a value with no defined member makes GetName return null and
            // GetField then throws ArgumentNullException.
            System.ComponentModel.DescriptionAttribute da = (System.ComponentModel.DescriptionAttribute)System.Attribute.GetCustomAttribute(_enumType.GetField(
              Enum.GetName(_enumType, value)), typeof(System.ComponentModel.DescriptionAttribute));

            if (da != null)
            {
                return da.Description;
            }
            else
            {
                return value.ToString();
            }
        }

        // Overrides the ConvertFrom method of EnumConverter.
        public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type srcType)
        {
            return srcType == typeof(string);
        }


        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context,
                                          System.Globalization.CultureInfo culture,
                                          object value)
        {
            // Scans every public field of the enum and returns the first member whose Description
            // equals the text exactly; when none matches, the text is parsed as a member name, and
            // Enum.Parse throws for an unknown name.
            foreach (System.Reflection.FieldInfo fi in _enumType.GetFields())
            {
                System.ComponentModel.DescriptionAttribute da =
                    (System.ComponentModel.DescriptionAttribute)System.Attribute.GetCustomAttribute(
                    fi, typeof(System.ComponentModel.DescriptionAttribute));
                
                if ((da != null) && ((string)value == da.Description))
                {
                    return Enum.Parse(_enumType, fi.Name);
                }
            }

            return Enum.Parse(_enumType, (string)value);
        }
    }

    /// <summary>
    /// Attaches one MetaDataFormat to a field; AllowMultiple = false permits at most one per field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    class DataFormatAttribute : Attribute
    {
        public MetaDataFormat MetaDataFormat;

        public DataFormatAttribute(MetaDataFormat metaDataFormat)
        {
            this.MetaDataFormat = metaDataFormat;
        }

    }
}
