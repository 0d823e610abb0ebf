/*
 * Holds the metadata for ribbon and popup-menu commands, their execution context, and calendar and
 * recurrence settings for a data source, and converts each to and from XmlItem trees. Each class
 * pairs a GetXml that builds its element with a SetXml that reads the same attribute and child
 * names back, filling in defaults for missing values. Nested objects are written by calling the
 * child's GetXml. They are read by creating a fresh child and calling its SetXml, so loading
 * replaces collections rather than merging into them. MetaCommand is the base for
 * MetaPopupMenuCommand, which extends both methods by first calling the base version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PellaRel.Common;



namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Recurrence rule of a calendar event: occurrence time and length, the repeat pattern, and the
    /// range over which it repeats.
    /// </summary>
    public class MetaCalendarEventRecurrence
    {
        public const string RecurrenceDateFormat = "yyyyMMddTHHmmssZ";

        public DateTime OccurrenceStartTime;
        public TimeSpan OccurrenceDuration;

        public MetaCalendarEventRecurrencePatternOccurrenceOfDayInMonth PatternOccurrenceOfDayInMonth;
        public int PatternDayOfMonth;
        public MetaCalendarEventRecurrencePatternDaysOfWeek PatternDaysOfWeek;
        public MetaCalendarEventRecurrencePatternFrequency PatternFrequency;
        public int PatternInterval;
        public int PatternMonthOfYear;
        public MetaCalendarEventRecurrencePatternType PatternType;

        public DateTime RangeStartDate;
        public MetaCalendarEventRecurrenceRangeLimit RangeLimit;
        public int RangeMaxOccurrences;
        public DateTime RangeEndDate;


        public XmlItem GetXml()
        {
            XmlItem v_result = new XmlItem("CalendarEventRecurrence");

            // The start time is written with the time format and the range dates with the date
            // format, so SetXml may receive a start value that lacks a date part.
            v_result.SetAttribute("OccurrenceStartTime", OccurrenceStartTime.ToString(Utils.TimeFormatForSql));
            v_result.SetAttribute("OccurrenceDuration", OccurrenceDuration);

            v_result.SetAttribute("PatternOccurrenceOfDayInMonth", PatternOccurrenceOfDayInMonth);
            v_result.SetAttribute("PatternDayOfMonth", PatternDayOfMonth);
            v_result.SetAttribute("PatternDaysOfWeek", PatternDaysOfWeek);
            v_result.SetAttribute("PatternFrequency", PatternFrequency);
            v_result.SetAttribute("PatternInterval", PatternInterval);
            v_result.SetAttribute("PatternMonthOfYear", PatternMonthOfYear);
            v_result.SetAttribute("PatternType", PatternType);

            v_result.SetAttribute("RangeStartDate", RangeStartDate.ToString(Utils.DateFormatForSql));
            v_result.SetAttribute("RangeLimit", RangeLimit);
            v_result.SetAttribute("RangeMaxOccurrences", RangeMaxOccurrences);
            v_result.SetAttribute("RangeEndDate", RangeEndDate.ToString(Utils.DateFormatForSql));

            return v_result;
        }

        /// <summary>
        /// Rebuilds every field from attributes, substituting defaults where an attribute is
        /// missing. Enum.Parse throws on a name that is not a member, so a misspelled enum
        /// attribute fails the whole load.
        /// </summary>
        public void SetXml(XmlItem ARoot)
        {
            string v_occurrenceStartTime = ARoot.GetAttribute("OccurrenceStartTime");
            // A start value with no space inside is treated as time only and is prefixed with the
            // RangeStartDate text. For example, "10:30:00" becomes "<range date> 10:30:00" before
            // conversion.
            if (!v_occurrenceStartTime.Trim().Contains(" ")) // если дата время склеины то ок, иначе берем из пареметра соответствующего
                v_occurrenceStartTime = ARoot.GetAttribute("RangeStartDate") + " " + v_occurrenceStartTime;
            OccurrenceStartTime = Utils.ToDate(v_occurrenceStartTime.Trim());
            // A missing or unparsable duration falls back to one whole day.
            if (!TimeSpan.TryParse(ARoot.GetAttribute("OccurrenceDuration"), out OccurrenceDuration))
                OccurrenceDuration = TimeSpan.FromDays(1);

            PatternOccurrenceOfDayInMonth = (MetaCalendarEventRecurrencePatternOccurrenceOfDayInMonth)Enum.Parse(typeof(MetaCalendarEventRecurrencePatternOccurrenceOfDayInMonth), 
                ARoot.GetAttribute("PatternOccurrenceOfDayInMonth", MetaCalendarEventRecurrencePatternOccurrenceOfDayInMonth.None.ToString()));
            PatternDayOfMonth = Utils.ToInt(ARoot.GetAttribute("PatternDayOfMonth"));
            PatternDaysOfWeek = (MetaCalendarEventRecurrencePatternDaysOfWeek)Enum.Parse(typeof(MetaCalendarEventRecurrencePatternDaysOfWeek), 
                ARoot.GetAttribute("PatternDaysOfWeek", MetaCalendarEventRecurrencePatternDaysOfWeek.None.ToString()));
            PatternFrequency = (MetaCalendarEventRecurrencePatternFrequency)Enum.Parse(typeof(MetaCalendarEventRecurrencePatternFrequency), 
                ARoot.GetAttribute("PatternFrequency", MetaCalendarEventRecurrencePatternFrequency.Daily.ToString()));
            // Missing interval defaults to 1 and missing month of year to 12; other numeric fields
            // go through Utils.ToInt without an explicit default.
            PatternInterval = Utils.ToInt(ARoot.GetAttribute("PatternInterval"), 1);
            PatternMonthOfYear = Utils.ToInt(ARoot.GetAttribute("PatternMonthOfYear"), 12);
            PatternType = (MetaCalendarEventRecurrencePatternType)Enum.Parse(typeof(MetaCalendarEventRecurrencePatternType), 
                ARoot.GetAttribute("PatternType", MetaCalendarEventRecurrencePatternType.Explicit.ToString()));

            // Missing range dates default to the current local time at load.
            RangeStartDate = Utils.ToDate(ARoot.GetAttribute("RangeStartDate"), DateTime.Now);
            RangeLimit = (MetaCalendarEventRecurrenceRangeLimit)Enum.Parse(typeof(MetaCalendarEventRecurrenceRangeLimit), 
                ARoot.GetAttribute("RangeLimit", MetaCalendarEventRecurrenceRangeLimit.NoLimit.ToString()));
            RangeMaxOccurrences = Utils.ToInt(ARoot.GetAttribute("RangeMaxOccurrences"));
            RangeEndDate = Utils.ToDate(ARoot.GetAttribute("RangeEndDate"), DateTime.Now);
        }
    }

    /// <summary>
    /// Attaches a list of CommandPropertyEnum values to a field. Several of these attributes may be
    /// stacked on the same field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class CommandPropertyListAttribute : Attribute
    {
        public CommandPropertyEnum[] Properties
        {
            get;
            // The internal setter lets only code in this assembly replace the list after
            // construction.
            internal set;
        }

        public CommandPropertyListAttribute(params CommandPropertyEnum[] AProperties)
        {
            Properties = AProperties;
        }
    }

    /// <summary>
    /// Marks a field as visible or hidden as a command; may be applied more than once to a field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class CommandVisibleAttribute : Attribute
    {
        public bool Visible
        {
            get;
            internal set;
        }

        public CommandVisibleAttribute(bool AVisible)
        {
            Visible = AVisible;
        }
    }

    /// <summary>
    /// Объект метаданных "Команда"
    /// </summary>
    [Serializable]
    public class MetaCommand
    {
        #region "Constant Section"
        //Константы:
        public const String CCommand = "Command";        //xml-узел
        /// <summary>
        /// CContext, CType and CCommand name XML nodes; the rest mostly name attributes of the
        /// command element.
        /// </summary>
        public const String CContext = "Context";        //xml-узел
        public const String CIndex = "Index";
        public const String CName = "Name";
        public const String CType = "Type";          //xml-узел
        public const String CProperties = "Properties";
        public const String CReportName = "ReportName";
        public const String CSourceName = "SourceName";
        public const String CSaveOwnerData = "SaveOwnerData";
        public const String CCheckOwnerData = "CheckOwnerData";
        public const String CWizardName = "WizardName";
        public const String CRefreshedBrowsers = "RefreshedBrowsers";
        public const String CWorkflowGuid = "WorkflowGuid";
        /// <summary>
        /// The OverrideMode attribute is only read, in SetXml, where it sets IsCustom; GetXml does
        /// not write it.
        /// </summary>
        private const String COverrideMode = "OverrideMode";
        
        //Property names:
        public const String CNameSourceName   = "SourceName";
        public const String CObjectID         = "ObjectID";
        public const String CRuleTitle        = "TitleRule";
        public const String CRuleID           = "IDRule";
        public const String CRuleIDFieldAlias = "IDFieldAliasRule";
        public const String CRuleSourceName   = "SourceNameRule";
        public const String CCommandSourceRule = "CommandSourceRule";
        public const String CSourceActionRule = "SourceActionRule";
        public const String SourceActionInsert = "Insert";

        public const String CNameTemplateSourceName = "TemplateSourceName";
        public const String CNameTemplateObjectId = "TemplateObjectId";

        /// <summary>
        /// Names of value-input forms; all six are gathered in CValueFormNames at the end of the
        /// class.
        /// </summary>
        public const String CValuePlaceholderForm    = "PlaceholderForm";
        public const String CValueSelectorForm       = "SelectorForm";
        public const String CValueSourceSelectorForm = "SourceSelectorForm";
        public const String CValueSelectFileForm     = "SelectFileForm";
        public const String CValuePredefinedPhraseForm = "PredefinedPhraseForm";
        public const String CValueDocumentScanningForm = "DocumentScanningForm";
        public const String CNameAllowMultiselect = "AllowMultiselect";
        public const String CNameIsSelectionRequired = "IsSelectionRequired";
        public const String CNameControlSet = "ControlSet";
        public const String CNameFormName = "FormName";
        public const String CNameMergeStartPoints = "MergeStartPoints";
        public const String CNameSelectedValue = "SelectedValue";
        public const String CNameServerFilter = "ServerFilter";

        public const String CFileNameRule    = "FileNameRule";
        public const String CActionRule      = "ActionRule";
        public const String CArgumentsRule   = "ArgumentsRule";
        public const String CNameSQLScript    = "SQLScript";
        public const String CNameSQLParameters = "SQLParameters";
        #endregion

        #region "Variable Section"
        //Поля:
        public MetaCommandType Type;
        public String Name;
        public MetaContext Context;
        public Int32 Index;         
        /// <summary>
        /// True only when the loaded element had OverrideMode equal to "Append", compared with
        /// Utils.SameText.
        /// </summary>
        public Boolean IsCustom;
        public String RefreshedBrowsers;
        public String ReportName;
        public Boolean SaveOwnerData;
        public Boolean CheckOwnerData;
        public String SourceName;
        public String WizardName;
        public String WorkflowGuid;
        #endregion

        #region "Constructor and Destructor Section"
        public MetaCommand()
        {
            // Every new command starts with an empty context, so Context is non-null unless it is
            // later assigned null.
            Context = new MetaContext();
        }
        #endregion

        #region "Property Section"
        //Свойства:
        public String this[String key]
        {
            // Reading an absent key yields String.Empty instead of throwing.
            get
            {
                if(Properties.ContainsKey(key))
                {
                    return Properties[key];
                }
                return String.Empty;
            }
            set
            {
                // Writing either replaces an existing value or adds a new key, so the indexer
                // never throws on a duplicate.
                if(Properties.ContainsKey(key))
                {
                    Properties[key] = value;
                }
                else
                {
                    Properties.Add(key, value);
                }
            }
        }
        /// <summary>
        /// Словарь с параметрами команды
        /// </summary>
        public Dictionary<String, String> Properties = new Dictionary<String, String>();
        #endregion

        //Методы
        public Object Clone()
        {
            // Builds an independent copy. The context lists and the Properties dictionary are
            // rebuilt with new elements, so editing the clone's lists or dictionary does not
            // change the original. Scalar fields and strings are copied directly.
            MetaCommand v_result = new MetaCommand();
            v_result.Context = new MetaContext();
            v_result.Context.Params = new List<MetaParam>();
            foreach(MetaParam v_param in Context.Params)
            {
                v_result.Context.Params.Add(new MetaParam(v_param.Name, v_param.Value, v_param.Type));
            }
            v_result.Context.ServerFilters = new List<MetaServerFilter>();
            foreach(MetaServerFilter v_param in Context.ServerFilters)
            {
                v_result.Context.ServerFilters.Add(new MetaServerFilter(v_param.Name, v_param.Value));
            }
            v_result.Context.FilterName = Context.FilterName;
            v_result.Index = Index;
            v_result.IsCustom = IsCustom;
            v_result.Type = Type;
            v_result.Name = Name;
            v_result.Properties = new Dictionary<String,String>();
            foreach(String v_key in Properties.Keys)
            {
                v_result.Properties.Add(v_key, Properties[v_key]);
            }
            v_result.RefreshedBrowsers = RefreshedBrowsers;
            v_result.ReportName = ReportName;
            v_result.SaveOwnerData = SaveOwnerData;
            v_result.CheckOwnerData = CheckOwnerData;
            v_result.SourceName = SourceName;
            v_result.WizardName = WizardName;
            v_result.WorkflowGuid = WorkflowGuid;
            return v_result;
        }

        public virtual XmlItem GetXml()
        {
            XmlItem v_result = new XmlItem(MetaCommand.CCommand);

            v_result.SetAttribute(MetaCommand.CIndex, Index);
            // Type is omitted when None; SetXml then tries to recover it from the Name attribute.
            if(Type != MetaCommandType.None)
            {
                v_result.SetAttribute(MetaCommand.CType, Type);
            }
            v_result.SetAttribute(MetaCommand.CName, Name);
            v_result.SetAttribute(MetaCommand.CReportName, ReportName);
            v_result.SetAttribute(MetaCommand.CSaveOwnerData, SaveOwnerData);
            v_result.SetAttribute(MetaCommand.CCheckOwnerData, CheckOwnerData);
            v_result.SetAttribute(MetaCommand.CNameSourceName, SourceName);
            v_result.SetAttribute(MetaCommand.CWizardName, WizardName);
            v_result.SetAttribute(MetaCommand.CRefreshedBrowsers, RefreshedBrowsers);
            v_result.SetAttribute(MetaCommand.CWorkflowGuid, WorkflowGuid);

            //Context:
            if(!Utils.IsNull(Context))
            {
                v_result.Add(Context.GetXml());
            }

            //Properties
            StringBuilder v_properties = new StringBuilder();
            //удалим пустые ключи если значения не заданы явно
            Boolean v_notEmpty = Properties.ContainsValue(String.Empty);
            // Removing an entry while a foreach is enumerating the dictionary would invalidate the
            // enumerator, so each pass removes at most one entry, breaks, and then rescans. Three
            // empty values therefore take three passes.
            while(v_notEmpty)
            {
                foreach(var v_keyValue in Properties)
                {
                    if(Utils.IsEmpty(v_keyValue.Value))
                    {
                        Properties.Remove(v_keyValue.Key);
                        break; //выходим из цикла чтоб не испортить изменяя данные в словаре
                    }
                }
                v_notEmpty = Properties.ContainsValue(String.Empty);
            }//while
            // Properties are flattened into one text block with one "key = value" per line. For
            // example, FormName=SelectorForm and AllowMultiselect=True become two lines joined by
            // Environment.NewLine.
            foreach(var v_keyValue in Properties)
            {
                if(v_properties.Length > 0) v_properties.Append(Environment.NewLine);
                v_properties.Append(String.Format("{0} = {1}", v_keyValue.Key, v_keyValue.Value));
            }
            v_result.Add(new XmlItem(MetaCommand.CProperties, v_properties.ToString()));

            return v_result;
        }
        
        /// <summary>
        /// Reads every command field back from the element produced by GetXml. Boolean.Parse and
        /// Enum.Parse throw on malformed attribute text.
        /// </summary>
        public virtual void SetXml(XmlItem ARoot)
        {
            // A missing Index defaults to 0 here; MetaPopupMenuCommand rereads it with a default
            // of -1.
            Index = Utils.ToInt(ARoot.GetAttribute(MetaCommand.CIndex, "0"));
            String v_overrideMode = ARoot.GetAttribute(COverrideMode, String.Empty);
            IsCustom = Utils.SameText(v_overrideMode, "Append");
            Name = ARoot.GetAttribute(MetaCommand.CName, Type.ToString());
            // When no Type attribute exists, the Name attribute is used as the type only if it
            // exactly matches a MetaCommandType member name (Enum.IsDefined is case-sensitive).
            // Otherwise Type stays None.
            if(Utils.IsEmpty(ARoot.GetAttribute(MetaCommand.CType)))
            {
                Type = MetaCommandType.None;
                String v_name = ARoot.GetAttribute(MetaCommand.CName);
                if(!Utils.IsEmpty(v_name))
                {
                    if(Enum.IsDefined(typeof(MetaCommandType), v_name))
                    {
                        Type = (MetaCommandType)Enum.Parse(typeof(MetaCommandType), v_name, true);
                    }
                }
            }
            else
            {
                // An explicit Type attribute is parsed ignoring case and throws if it names no
                // member.
                Type = (MetaCommandType)Enum.Parse(typeof(MetaCommandType), ARoot.GetAttribute(MetaCommand.CType), true);
            }
            ReportName = ARoot.GetAttribute(MetaCommand.CReportName);
            WizardName = ARoot.GetAttribute(MetaCommand.CWizardName);
            RefreshedBrowsers = ARoot.GetAttribute(MetaCommand.CRefreshedBrowsers);
            // SaveOwnerData defaults to true and CheckOwnerData to false when the attributes are
            // absent.
            SaveOwnerData = Boolean.Parse(ARoot.GetAttribute(MetaCommand.CSaveOwnerData, Boolean.TrueString));
            CheckOwnerData = Boolean.Parse(ARoot.GetAttribute(MetaCommand.CCheckOwnerData, Boolean.FalseString));
            SourceName = ARoot.GetAttribute(MetaCommand.CNameSourceName);
            WorkflowGuid = ARoot.GetAttribute(MetaCommand.CWorkflowGuid);

            // The context is always replaced with a fresh one, so a missing Context child yields
            // empty Params and ServerFilters.
            Context = new MetaContext();
            if(!Utils.IsNull(ARoot.GetChild(CContext)))
            {
                Context.SetXml(ARoot.GetChild(CContext));
            }
            XmlItem v_properties = ARoot.GetChild(MetaCommand.CProperties);
            if(!Utils.IsNull(v_properties))
            {
                // Each line of the Properties text is parsed as key, optional spaces, '=',
                // optional spaces, and the rest of the line as the value. The key is a run without
                // spaces, '^', CR or LF. "FormName = SelectorForm" gives key FormName and value
                // SelectorForm.
                Regex v_regex = new Regex(@"([^ ^\r^\n]+)[ ]*=[ ]*([^\r\n]+)");
                // ToDictionary throws ArgumentException if the same key appears on two lines. When
                // the Properties child is absent, the existing dictionary is left as is.
                Properties =
                    v_regex.Matches(v_properties.Value).Cast<Match>().
                        ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            }
        }
        /// <summary>
        /// This static array is shared by all commands and its elements can be reassigned by any
        /// caller.
        /// </summary>
        public static String[] CValueFormNames = new String[] {
                                        MetaCommand.CValuePlaceholderForm, MetaCommand.CValueSelectorForm, MetaCommand.CValueSourceSelectorForm, 
                                        MetaCommand.CValueSelectFileForm, MetaCommand.CValuePredefinedPhraseForm, MetaCommand.CValueDocumentScanningForm};
    }

    /// <summary>
    /// Контекст исполнения команды
    /// </summary>
    public class MetaContext
    {
        #region "Constant Section"
        //Константы:
        public const String CContext = "Context";
        public const String CFilterName = "FilterName";
        public const String CParams = "Params";
        public const String CServerFilters = "ServerFilters";
        public const String CSourceTitle = "SourceTitle";
        #endregion

        #region "Variable Section"
        //Поля:
        public String FilterName;
        /// <summary>
        /// Both lists are created in the constructor and are cleared and refilled, not replaced, by
        /// SetXml.
        /// </summary>
        public List<MetaParam> Params;
        public List<MetaServerFilter> ServerFilters;
        public String SourceTitle;
        #endregion

        #region "Constructor and Destructor Section"
        public MetaContext()
        {
            Params = new List<MetaParam>();
            ServerFilters = new List<MetaServerFilter>();
        }
        #endregion

        //Методы
        public XmlItem GetXml()
        {
            // The Params and ServerFilters children are written only when their list is non-empty.
            // SetXml treats a missing child as an empty list, so the round trip is preserved.
            XmlItem v_result = new XmlItem(MetaContext.CContext);

            v_result.SetAttribute(MetaContext.CFilterName, FilterName);
            v_result.SetAttribute(MetaContext.CSourceTitle, SourceTitle);
            //Params
            if(Params.Count > 0)
            {
                XmlItem v_params = new XmlItem(MetaContext.CParams);
                foreach(MetaParam i_param in Params)
                {
                    v_params.Add(i_param.GetXml());
                }
                v_result.Add(v_params);
            }
            //ServerFilters
            if(ServerFilters.Count > 0)
            {
                XmlItem v_params = new XmlItem(MetaContext.CServerFilters);
                foreach(MetaServerFilter i_param in ServerFilters)
                {
                    v_params.Add(i_param.GetXml());
                }
                v_result.Add(v_params);
            }
            return v_result;
        }

        /// <summary>
        /// Clears both lists before reading, so repeated loads do not accumulate entries.
        /// </summary>
        public void SetXml(XmlItem ARoot)
        {
            FilterName = ARoot.GetAttribute(MetaContext.CFilterName);
            SourceTitle = ARoot.GetAttribute(MetaContext.CSourceTitle);
            
            //Params
            Params.Clear();
            XmlItem v_params = ARoot.GetChild(MetaContext.CParams);
            if(!Utils.IsNull(v_params))
            {
                // Every child element is read as a parameter regardless of its element name; a
                // missing Type becomes String.Empty.
                foreach(XmlItem i_param in v_params.ChildItems)
                {
                    Params.Add(new MetaParam(i_param.GetAttribute(MetaParam.CName), 
                                             i_param.GetAttribute(MetaParam.CValue), 
                                             i_param.GetAttribute(MetaParam.CType, String.Empty)));

                }
            }
            //ServerFilters
            ServerFilters.Clear();
            XmlItem v_filters = ARoot.GetChild(MetaContext.CServerFilters);
            if(!Utils.IsNull(v_filters))
            {
                foreach(XmlItem i_param in v_filters.ChildItems)
                {
                    // Server filters reuse MetaParam's Name and Value attribute names. Their Type
                    // is fixed to empty by the MetaServerFilter constructor.
                    ServerFilters.Add(new MetaServerFilter(i_param.GetAttribute(MetaParam.CName), 
                                                     i_param.GetAttribute(MetaParam.CValue)));

                }
            }
        }
    }

    /// <summary>
    /// Метаданные "Параметр контекста"
    /// </summary>
    public class MetaParam
    {
        #region "Constant Section"
        //xml-узлы:
        public const String CName     = "Name";
        public const String CNodeName = "Param";
        public const String CValue    = "Value";
        public const String CType     = "Type";

        /// <summary>
        /// Marker text for a parameter whose Type denotes an array value.
        /// </summary>
        public const string CTypeArray = "Array";
        #endregion

        #region "Property Section"
        //Свойства:
        public String Name { get; set; }
        public String Value { get; set; }
        public String Type { get; set; }
        #endregion

        #region "Constructor and Destructor Section"
        /// <summary>
        /// No validation is done: null or empty name, value and type are stored as given.
        /// </summary>
        public MetaParam(String AName, String AValue, String AType)
        {
            Name = AName;
            Value = AValue;
            Type = AType;
        }
        #endregion

        //Методы
        public virtual XmlItem GetXml()
        {
            XmlItem v_result = new XmlItem(MetaParam.CNodeName);

            v_result.SetAttribute(MetaParam.CName, Name);
            v_result.SetAttribute(MetaParam.CValue, Value);
            v_result.SetAttribute(MetaParam.CType, Type);

            return v_result; 
        }

        /// <summary>
        /// Reads the same three attributes that GetXml writes; only Type has an explicit empty
        /// default.
        /// </summary>
        public virtual void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute(MetaParam.CName);
            Value = ARoot.GetAttribute(MetaParam.CValue);
            Type = ARoot.GetAttribute(MetaParam.CType, String.Empty);
        }
    }

    /// <summary>
    /// Метаданные "Команда выпадающего меню ленты"
    /// </summary>
    public class MetaPopupMenuCommand : MetaCommand
    {
        #region "Constant Section"
        //xml-узлы
        public const String CEnabled      = "Enabled";
        /// <summary>
        /// Attribute and child-node names added on top of those written by MetaCommand.GetXml.
        /// </summary>
        public const String CImageName    = "ImageName";
        public const String CKey          = "Key";
        public const String CMode         = "Mode";
        public const String CTitle        = "Title";
        public const String CVisible      = "Visible";
        public const String CFirstInGroup = "FirstInGroup";
        public const String CSubCommands  = "SubCommands";
        public const String CDestination  = "Destination";
        public const String CShowWarning  = "ShowWarning";
        public const String CWarningText  = "WarningText";
        #endregion

        #region "Variable Section"
        //Поля:
        public String Enabled;
        public String ImageName;
        public String Title;
        public String Visible;
        public String FirstInGroup;
        public String WarningText;
        public String ShowWarning;
        public PopupMenuCommandDestination Destination;
        public List<MetaPopupMenuCommand> SubCommands;
        #endregion

        #region "Constructor and Destructor Section"
        public MetaPopupMenuCommand() : base() { }
        #endregion

        //Методы
        public override XmlItem GetXml()
        {
            // Starts from the base command element and adds the menu-specific attributes to it, so
            // both sets end up on one node.
            XmlItem v_result = base.GetXml();
            
            v_result.SetAttribute(MetaPopupMenuCommand.CEnabled, Enabled);
            v_result.SetAttribute(MetaPopupMenuCommand.CImageName, ImageName);
            v_result.SetAttribute(MetaPopupMenuCommand.CTitle, Title);
            v_result.SetAttribute(MetaPopupMenuCommand.CVisible, Visible);
            v_result.SetAttribute(MetaPopupMenuCommand.CFirstInGroup, FirstInGroup);

            v_result.SetAttribute(MetaCommand.CIndex, Index);
            // These two attributes are passed String.Empty as a third argument to SetAttribute.
            v_result.SetAttribute(MetaPopupMenuCommand.CWarningText, WarningText, String.Empty);
            v_result.SetAttribute(MetaPopupMenuCommand.CShowWarning, ShowWarning, String.Empty);
            v_result.SetAttribute(MetaPopupMenuCommand.CDestination, Destination);

            // Sub-commands are written recursively; each nested command brings its own SubCommands
            // child, so the XML depth follows the menu depth.
            if(!Utils.IsNull(SubCommands) && SubCommands.Count > 0)
            {
                XmlItem v_subCommands = new XmlItem(MetaPopupMenuCommand.CSubCommands);
                foreach(MetaPopupMenuCommand v_command in SubCommands)
                {
                    v_subCommands.Add(v_command.GetXml());
                }
                v_result.Add(v_subCommands);
            }

            return v_result;
        }

        public override void SetXml(XmlItem ARoot)
        {
            // The base call runs first; the Index read below then overrides the base value.
            base.SetXml(ARoot);

            Enabled   = ARoot.GetAttribute(MetaPopupMenuCommand.CEnabled);
            ImageName = ARoot.GetAttribute(MetaPopupMenuCommand.CImageName);
            Title     = ARoot.GetAttribute(MetaPopupMenuCommand.CTitle);
            Visible   = ARoot.GetAttribute(MetaPopupMenuCommand.CVisible);
            FirstInGroup = ARoot.GetAttribute(MetaPopupMenuCommand.CFirstInGroup);
            // A missing Index becomes -1 for popup commands, unlike 0 for plain commands.
            Index = Utils.ToInt(ARoot.GetAttribute(MetaCommand.CIndex, "-1"));
            WarningText = ARoot.GetAttribute(MetaPopupMenuCommand.CWarningText);
            ShowWarning = ARoot.GetAttribute(MetaPopupMenuCommand.CShowWarning);

            // A missing Destination means Default. An unknown name throws.
            Destination = (PopupMenuCommandDestination)Enum.Parse(typeof(PopupMenuCommandDestination), ARoot.GetAttribute(MetaPopupMenuCommand.CDestination, PopupMenuCommandDestination.Default.ToString()));

            // Sub-commands are loaded recursively from the "SubCommands" child. GetXml writes
            // them back the same way.
            SubCommands = new List<MetaPopupMenuCommand>();
            XmlItem v_subCommands = ARoot.GetChild(MetaPopupMenuCommand.CSubCommands);
            if(!Utils.IsNull(v_subCommands))
            {
                foreach(XmlItem v_child in v_subCommands.ChildItems)
                {
                    MetaPopupMenuCommand v_command = new MetaPopupMenuCommand();
                    v_command.SetXml(v_child);
                    SubCommands.Add(v_command);
                }
            }
        }        
    }

    /// <summary>
    /// Объект метаданных "Выпадающее меню ленты"
    /// </summary>
    public class MetaPopupMenuTool : MetaEditorContainer
    {
        #region "Constant Section"
        /// <summary>
        /// Root element name that replaces the name produced by the base container's GetXml.
        /// </summary>
        public const String CMenuTool = "MenuTool";
        public const String COwnerKey = "OwnerKey";
        #endregion

        #region "Variable Section"
        //Поля:
        public String OwnerKey;
        #endregion

        #region "Property Section"
        //Свойства:
        public String Name
        {
            // Name is an alias of the container's UniqueCode; the two always hold the same value.
            get
            {
                return UniqueCode;
            }
            set
            {
                UniqueCode = value;
            }
        }
        public String ImageName
        {
            get
            {
                // The image name is stored in the container's property set under
                // ContainerImageName, not in a field of this class.
                return GetProperty(MetaEditorContainer.ContainerImageName);
            }
            set
            {
                SetProperty(MetaEditorContainer.ContainerImageName, value);
            }
        }
        #endregion

        #region "Constructor and Destructor Section"
        public MetaPopupMenuTool(MetaDataSource dataSource) : base(dataSource) { }
        #endregion
        //Методы
        public XmlItem GetXml(MetaDataSource source)
        {
            // The base writes the Ribbon section, and the root node is then renamed to MenuTool
            // with OwnerKey added.
            XmlItem v_result = base.GetXml(source, MetaEditorContainer.XmlSection.Ribbon);
            v_result.Name = MetaPopupMenuTool.CMenuTool;
            v_result.SetAttribute(MetaPopupMenuTool.COwnerKey, OwnerKey);
            return v_result;
        }
        
        /// <summary>
        /// Loads the Ribbon section through the base and then rebuilds Commands as
        /// MetaPopupMenuCommand instances, so each menu item keeps its popup-specific attributes
        /// and sub-commands.
        /// </summary>
        public void SetXml(XmlItem ARoot)
        {
            base.SetXml(MetaEditorContainer.XmlSection.Ribbon, ARoot);
            OwnerKey = ARoot.GetAttribute(MetaPopupMenuTool.COwnerKey);
            //Commands:
            Commands.Clear();
            XmlItem v_commands = ARoot.GetChild(CCommands);
            if(!Utils.IsNull(v_commands))
            {
                foreach(XmlItem v_child in v_commands.ChildItems)
                {
                    MetaPopupMenuCommand v_tool = new MetaPopupMenuCommand();
                    v_tool.SetXml(v_child);
                    Commands.Add(v_tool);
                }
            }
        }
    }

    /// <summary>
    /// Метаданные "Ограничения выбора"
    /// </summary>
    public class MetaServerFilter : MetaParam
    {
        #region "Constructor and Destructor Section"
        /// <summary>
        /// A server filter is a name/value parameter whose Type is always empty.
        /// </summary>
        public MetaServerFilter(String AName, String AValue) : base(AName, AValue, String.Empty) { }
        #endregion
        #region "Constant Section"
        //xml-узлы:
        public String CNodeName = "ServerFilter";
        #endregion

        //Методы
        public override XmlItem GetXml()
        {
            // Only Name and Value are written; Type is not part of a server filter's XML.
            XmlItem v_result = new XmlItem(CNodeName);

            v_result.SetAttribute(MetaParam.CName, Name);
            v_result.SetAttribute(MetaParam.CValue, Value);

            return v_result; 
        }

        /// <summary>
        /// Reads Name and Value only and leaves Type as set by the constructor.
        /// </summary>
        public override void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute(MetaParam.CName);
            Value = ARoot.GetAttribute(MetaParam.CValue);
        }
    }

    /// <summary>
    /// Метаданные "расписание"
    /// </summary>
    public class MetaSourceCalendar
    {
        /// <summary>
        /// Owning data source; it is passed to each format conditional created while loading.
        /// </summary>
        public MetaDataSource DataSource;

        public Boolean DefaultEvent;
        public Boolean Active;
        /// <summary>
        /// Field settings hold field names as strings, defaulting to empty when not configured.
        /// </summary>
        public string SubjectField = string.Empty;
        public string StartDateField = string.Empty;
        public string EndDateField = string.Empty;
        public string EstimatedHoursField = string.Empty;
        public string TimeZoneField = string.Empty;

        // Recurrence
        public string RecurrenceID = string.Empty;
        public string Recurrence = string.Empty;
        public string RecurrenceStateExpression = string.Empty;

        public string StartDateOrigin = string.Empty;

        public string IsShowOnCalendar = string.Empty;

        // Appearance
        public String TitleExpression = String.Empty;
        public String BackColorName = String.Empty;
        public String ImageName = String.Empty;

        public List<MetaSourceCalendarRelation> CalendarRelations = new List<MetaSourceCalendarRelation>();
        public List<MetaLayoutFormatConditional> MetaLayoutFormatConditionals = new List<MetaLayoutFormatConditional>();

        public MetaSourceCalendar(MetaDataSource dataSource)
        {
            DataSource = dataSource;
        }

        public XmlItem GetXml()
        {
            XmlItem result = new XmlItem("Calendar");

            // The false passed with each boolean is the third argument to SetAttribute, matching
            // the "false" default that SetXml uses when reading.
            result.SetAttribute("DefaultEvent", DefaultEvent, false);
            result.SetAttribute("Active", Active, false);
            result.SetAttribute("SubjectField", SubjectField);
            result.SetAttribute("StartDateField", StartDateField);
            result.SetAttribute("EndDateField", EndDateField);
            result.SetAttribute("EstimatedHoursField", EstimatedHoursField);
            result.SetAttribute("TimeZoneField", TimeZoneField);

            result.SetAttribute("RecurrenceID", RecurrenceID);
            result.SetAttribute("Recurrence", Recurrence);
            result.SetAttribute("RecurrenceStateExpression", RecurrenceStateExpression);

            result.SetAttribute("StartDateOrigin", StartDateOrigin);

            result.SetAttribute("IsShowOnCalendar", IsShowOnCalendar);

            // Appearance:
            result.SetAttribute("TitleExpression", TitleExpression);
            result.SetAttribute("BackColorName", BackColorName);
            result.SetAttribute("ImageName", ImageName);


            // FormatConditionals:
            if (MetaLayoutFormatConditionals.Count > 0)
            {
                XmlItem formatConditionals = result.Add(new XmlItem("FormatConditionals"));
                foreach (MetaLayoutFormatConditional metaFormatConditional in MetaLayoutFormatConditionals)
                {
                    formatConditionals.Add(metaFormatConditional.GetXml());
                }
            }

            // Calendar relations:
            if (CalendarRelations.Count > 0)
            {
                XmlItem table = result.Add(new XmlItem("CalendarRelations"));
                foreach (MetaSourceCalendarRelation relation in CalendarRelations)
                {
                    table.Add(relation.GetXml());
                }
            }
            return result;
        }

        /// <summary>
        /// Reads calendar settings back; strings default to empty and booleans to false when
        /// attributes are missing.
        /// </summary>
        public void SetXml(XmlItem ARoot)
        {
            DefaultEvent = Utils.ToBool(ARoot.GetAttribute("DefaultEvent", "false"));
            Active = Utils.ToBool(ARoot.GetAttribute("Active", "false"));
            SubjectField = ARoot.GetAttribute("SubjectField", string.Empty);
            StartDateField = ARoot.GetAttribute("StartDateField", string.Empty);
            EndDateField = ARoot.GetAttribute("EndDateField", string.Empty);
            EstimatedHoursField = ARoot.GetAttribute("EstimatedHoursField", string.Empty);
            TimeZoneField = ARoot.GetAttribute("TimeZoneField", string.Empty);

            RecurrenceID = ARoot.GetAttribute("RecurrenceID", string.Empty);
            Recurrence = ARoot.GetAttribute("Recurrence", string.Empty);
            RecurrenceStateExpression = ARoot.GetAttribute("RecurrenceStateExpression", string.Empty);

            StartDateOrigin = ARoot.GetAttribute("StartDateOrigin", string.Empty);

            IsShowOnCalendar = ARoot.GetAttribute("IsShowOnCalendar", string.Empty);

            // Appearance:
            TitleExpression = ARoot.GetAttribute("TitleExpression", String.Empty);
            BackColorName = ARoot.GetAttribute("BackColorName", String.Empty);
            ImageName = ARoot.GetAttribute("ImageName", String.Empty);

            // FormatConditionals:
            MetaLayoutFormatConditionals.Clear();
            XmlItem metaConditionals = ARoot.GetChild("FormatConditionals");
            if (!Utils.IsNull(metaConditionals))
            {
                foreach (XmlItem v_conditional in metaConditionals.ChildItems)
                {
                    MetaLayoutFormatConditional v_metaFormatConditional = new MetaLayoutFormatConditional(DataSource);
                    v_metaFormatConditional.SetXml(v_conditional);
                    MetaLayoutFormatConditionals.Add(v_metaFormatConditional);
                }
            }

            // Related Tables:
            XmlItem relatedTables = ARoot.GetChild("CalendarRelations");
            // Unlike the conditionals, relations are replaced only when a CalendarRelations child
            // exists; otherwise the previous list is kept unchanged.
            if (!Utils.IsNull(relatedTables))
            {
                CalendarRelations = new List<MetaSourceCalendarRelation>();
                foreach (XmlItem item in relatedTables.ChildItems)
                {
                    MetaSourceCalendarRelation relation = new MetaSourceCalendarRelation();
                    // The back-reference to this calendar is set before the relation reads its
                    // XML.
                    relation.Calendar = this;
                    relation.SetXml(item);
                    CalendarRelations.Add(relation);
                }
            }
        }

        /// <summary>
        /// Returns every relation whose RelationSource is set and whose OriginalName matches
        /// sourceName by Utils.SameText. Relations without a RelationSource are skipped, and an
        /// empty list is returned when none match.
        /// </summary>
        public List<MetaSourceCalendarRelation> GetRelations(string sourceName)
        {
            return
                (from l in CalendarRelations
                 where !Utils.IsNull(l.RelationSource) && Utils.SameText(l.RelationSource.OriginalName, sourceName)
                 select l).ToList();
        }

        /// <summary>
        /// Returns the first relation matching type, source name and field alias, or null when none
        /// does.
        /// </summary>
        public MetaSourceCalendarRelation GetRelation(MetaSourceCalendarRelationType type, String sourceName, String fieldAlias)
        {
            return CalendarRelations.Where(r => r.Type == type && Utils.SameText(r.SourceName, sourceName) && Utils.SameText(r.FieldAlias, fieldAlias)).FirstOrDefault();
        }

        /// <summary>
        /// Returns the first relation whose Name matches by Utils.SameText, or null; later
        /// duplicates are ignored.
        /// </summary>
        public MetaSourceCalendarRelation GetRelationByName(String name)
        {
            return CalendarRelations.Where(l => Utils.SameText(l.Name, name)).FirstOrDefault();
        }
    }
}
