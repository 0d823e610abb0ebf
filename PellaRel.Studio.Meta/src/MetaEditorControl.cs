/*
 * Holds the layout and behaviour settings of one editor control belonging to a MetaDataSource, and
 * converts them to and from a "Control" XmlItem. Most settings live as strings in the Properties
 * dictionary, and the typed properties convert them through Utils, falling back to values such as
 * -1 or Top|Left when a key is absent. GetXml writes the well-known settings as attributes and
 * every other dictionary entry as a "Key = Value" line in a Properties child. SetXml reads the
 * same shape back and reports negative numbers and malformed property lines to the data source's
 * ExceptionAdjustCollector. Properties is created in the constructor, and every accessor depends
 * on it.
 */
using System;
using System.Collections.Generic;
using PellaRel.Common;
using static PellaRel.Studio.Meta.Visual;
using PellaRel.Studio.Meta;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Properties of the editor control in a data source
    /// </summary>
    public class MetaEditorControl
    {
        /// <summary>
        /// GetXml reads its OverrideMode, and SetXml reports every problem through its Provider, so
        /// both methods dereference it.
        /// </summary>
        public MetaDataSource DataSource;
        public const string Control = "";
        /// <summary>
        /// Some of these names serve both as Properties keys and as XML attribute names (location,
        /// anchor, dock, tab index). The size keys are stored as Size.Width and Size.Height but are
        /// written to XML as Size.X and Size.Y.
        /// </summary>
        public const string ControlName = "Name";
        public const string ControlLocationX = "Location.X";
        public const string ControlLocationY = "Location.Y";
        public const string ControlSizeX = "Size.Width";
        public const string ControlSizeY = "Size.Height";
        public const string ControlAnchor = "Anchor";
        public const string ControlDock = "Dock";
        public const string ControlVisibleRule = "VisibleRule";
        public const string ControlIgnoreRule = "IgnoreRule";
        public const string ControlPageIndex = "PageIndex";
        public const string ControlTabIndex = "TabIndex";
        public string ID;
        public string Name;
        public string Title;
        public string TypeName;
        /// <summary>
        /// Stored under the key "TitleWidth" but serialized as the "Title.Width" attribute; -1
        /// means unset.
        /// </summary>
        public int TitleWidth
        {
            get { return Utils.ToInt(GetProperty("TitleWidth"), -1); }
            set { SetProperty("TitleWidth", Utils.ToString(value)); }
        }
        /// <summary>
        /// When the key is absent this is true; once the key is set, the stored text decides
        /// through Utils.ToBool. The key is not filtered out in GetXml, so it also appears in the
        /// Properties text.
        /// </summary>
        public bool IsAllowInWeb
        {
            get { return !Properties.ContainsKey("IsAllowInWeb") || (Utils.ToBool(GetProperty("IsAllowInWeb"))); }
            set { SetProperty("IsAllowInWeb", Utils.ToString(value)); }
        }
        /// <summary>
        /// When the key is absent this is false, the opposite of the IsAllowInWeb default.
        /// </summary>
        public bool IsAlwaysEditable
        {
            get { return Properties.ContainsKey("IsAlwaysEditable") && Utils.ToBool(GetProperty("IsAlwaysEditable")); }
            set { SetProperty("IsAlwaysEditable", Utils.ToString(value)); }
        }
        public int OrderNo;
        /// <summary>
        /// GetXml writes only this control's Name, as the "Parent" attribute.
        /// </summary>
        public MetaEditorControl ParentControl;
        /// <summary>
        /// Position, size and tab index all use -1 to mean unset. GetXml and SetXml treat a
        /// negative value as not present or as an error.
        /// </summary>
        public int LocationX
        {
            get { return Utils.ToInt(GetProperty(ControlLocationX), -1); }
            set { SetProperty(ControlLocationX, Utils.ToString(value)); }
        }
        public int LocationY
        {
            get { return Utils.ToInt(GetProperty(ControlLocationY), -1); }
            set { SetProperty(ControlLocationY, Utils.ToString(value)); }
        }
        public int SizeX
        {
            get { return Utils.ToInt(GetProperty(ControlSizeX), -1); }
            set { SetProperty(ControlSizeX, Utils.ToString(value)); }
        }
        public int SizeY
        {
            get { return Utils.ToInt(GetProperty(ControlSizeY), -1); }
            set { SetProperty(ControlSizeY, Utils.ToString(value)); }
        }
        /// <summary>
        /// Stored as the integer text of the flag value. GetXml writes the enum name text instead
        /// (Top|Left becomes "Top, Left"), and SetXml accepts that form through Enum.Parse.
        /// </summary>
        public AnchorStyles Anchor
        {
            get { return (AnchorStyles)Utils.ToInt(GetProperty(ControlAnchor), (int)(AnchorStyles.Top | AnchorStyles.Left)); }
            set { SetProperty(ControlAnchor, ((int)value).ToString()); }
        }
        public DockStyle Dock
        {
            get { return (DockStyle)Utils.ToInt(GetProperty(ControlDock), (int)DockStyle.None); }
            set { SetProperty(ControlDock, ((int)value).ToString()); }
        }
        public int TabIndex
        {
            get { return Utils.ToInt(GetProperty(ControlTabIndex), -1); }
            set { SetProperty(ControlTabIndex, Utils.ToString(value)); }
        }
        /// <summary>
        /// Stored as "1" or "0" rather than through Utils.ToString. Setting false still leaves the
        /// key present, with the value "0".
        /// </summary>
        public bool IsRequired
        {
            get { return Utils.ToBool(GetProperty("IsRequired"), false); }
            set { SetProperty("IsRequired", value ? "1" : "0"); }
        }
        public bool IsReadOnly
        {
            get { return Utils.ToBool(GetProperty("IsReadOnly"), false); }
            set { SetProperty("IsReadOnly", value ? "1" : "0"); }
        }
        public bool IsVisible
        {
            // Kept under the key "EditControl.Visible" and true when absent. There is no dedicated
            // attribute for it, so it reaches XML only through the Properties text.
            get { return Utils.ToBool(GetProperty("EditControl.Visible"), true); }
            set { SetProperty("EditControl.Visible", value ? "1" : "0"); }
        }
        public DependentDefaultValues DependentDefaultValues = new DependentDefaultValues();
        public MetaFieldValuesFilters ValuesFilters = new MetaFieldValuesFilters();
        /// <summary>
        /// Holds every setting not kept in a dedicated field. It is public, so outside code can
        /// read or replace it directly.
        /// </summary>
        public Dictionary<string, string> Properties;

        /// <summary>
        /// Always adds or overwrites, even with an empty string; nothing in this class removes a
        /// key.
        /// </summary>
        public void SetProperty(string Name, string Value)
        {
            if (Properties.ContainsKey(Name))
                Properties[Name] = Value;
            else
                Properties.Add(Name, Value);
        }

        public string GetProperty(string AName)
        {
            if (Properties.ContainsKey(AName))
            {
                return Properties[AName];
            }
            return "";
        }

        public MetaEditorControl(MetaDataSource dataSource)
        {
            DataSource = dataSource;
            Properties = new Dictionary<string, string>();
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// lDetailed is set when the data source's OverrideMode matches "Inherit". In that case the
        /// IsRequired, IsReadOnly, Anchor and Dock calls below pass null instead of their usual
        /// default value.
        /// </summary>
        public XmlItem GetXml()
        {
            bool lDetailed = Utils.SameText(DataSource.OverrideMode, "Inherit");
            XmlItem lEditorControl = new XmlItem("Control");
            lEditorControl.SetAttribute("TypeName", TypeName);
            lEditorControl.SetAttribute(ControlName, Name);
            lEditorControl.SetAttribute("IsAllowInWeb", IsAllowInWeb, true);
            lEditorControl.SetAttribute("IsAlwaysEditable", IsAlwaysEditable, false);
            // The FieldName property travels as the "FieldAlias" attribute, and SetXml maps it
            // back.
            string lFieldAlias = this.GetProperty("FieldName");
            lEditorControl.SetAttribute("FieldAlias", lFieldAlias);
            lEditorControl.SetAttribute("Title", Title);
            lEditorControl.SetAttribute("IsRequired", IsRequired, lDetailed ? null : (object)false);
            lEditorControl.SetAttribute("IsReadOnly", IsReadOnly, lDetailed ? null : (object)false);
            // Title width is written only when it is zero or more, so the -1 that SetXml stores
            // for a missing attribute produces no attribute.
            int titleWidth = Utils.ToInt(this.GetProperty("TitleWidth"), -1);
            if (titleWidth >= 0)
            {
                lEditorControl.SetAttribute("Title.Width", titleWidth);
            }
            lEditorControl.SetAttribute(ControlLocationX, LocationX, -1);
            lEditorControl.SetAttribute(ControlLocationY, LocationY, -1);
            lEditorControl.SetAttribute("Size.X", SizeX, -1);
            lEditorControl.SetAttribute("Size.Y", SizeY, -1);
            lEditorControl.SetAttribute(ControlAnchor, Anchor.ToString(), lDetailed ? null : (object)(AnchorStyles.Top | AnchorStyles.Left));
            lEditorControl.SetAttribute(ControlDock, Dock.ToString(), lDetailed ? null : (object)DockStyle.None);
            // For any dock other than None, the anchor and location attributes just written are
            // overwritten with null again.
            if (Dock != DockStyle.None)
            {
                lEditorControl.SetAttribute(ControlAnchor, null);
                lEditorControl.SetAttribute(ControlLocationX, null);
                lEditorControl.SetAttribute(ControlLocationY, null);
            }
            // The size along the docked edge is nulled as well. For example, Top nulls Size.X and
            // keeps Size.Y, Left nulls Size.Y and keeps Size.X, and Fill nulls both.
            if (Dock == DockStyle.Fill || Dock == DockStyle.Top || Dock == DockStyle.Bottom)
            {
                lEditorControl.SetAttribute("Size.X", null);
            }
            if (Dock == DockStyle.Fill || Dock == DockStyle.Left || Dock == DockStyle.Right)
            {
                lEditorControl.SetAttribute("Size.Y", null);
            }
            if (TabIndex >= 0)
            {
                lEditorControl.SetAttribute(ControlTabIndex, TabIndex);
            }
            // Only the parent's Name is written, so the parent must have its Name set for the link
            // to be meaningful.
            if (!Utils.IsNull(ParentControl))
            {
                lEditorControl.SetAttribute("Parent", ParentControl.Name);
            }
            // Skips keys that already travel as attributes. The check matches by prefix and
            // ignores case, so a key such as "DockPadding" is also dropped because it starts with
            // "Dock".
            string lProperties = "";
            foreach (KeyValuePair<string, string> lProperty in Properties)
            {
                if ((!lProperty.Key.StartsWith("ParentControlName", StringComparison.OrdinalIgnoreCase)) 
                    && (!lProperty.Key.StartsWith("FieldName", StringComparison.OrdinalIgnoreCase))
                    && (!lProperty.Key.StartsWith(ControlLocationX, StringComparison.OrdinalIgnoreCase))
                    && (!lProperty.Key.StartsWith(ControlLocationY, StringComparison.OrdinalIgnoreCase))
                    && (!lProperty.Key.StartsWith(ControlSizeX, StringComparison.OrdinalIgnoreCase))
                    && (!lProperty.Key.StartsWith(ControlSizeY, StringComparison.OrdinalIgnoreCase))
                    && (!lProperty.Key.StartsWith("TitleWidth", StringComparison.OrdinalIgnoreCase))
                    && (!lProperty.Key.StartsWith(ControlTabIndex, StringComparison.OrdinalIgnoreCase))
                    && (!lProperty.Key.StartsWith(ControlAnchor, StringComparison.OrdinalIgnoreCase))
                    && (!lProperty.Key.StartsWith(ControlDock, StringComparison.OrdinalIgnoreCase)))
                {
                    // Keys starting with IsRequired or IsReadOnly are dropped unless they end in
                    // "Rule". For example, "IsRequiredRule" is kept, while "IsReadOnly" is left
                    // out because it is already an attribute.
                    if ((lProperty.Key.EndsWith("Rule", StringComparison.OrdinalIgnoreCase)) 
                        || ((!lProperty.Key.StartsWith("IsRequired", StringComparison.OrdinalIgnoreCase)) 
                        && (!lProperty.Key.StartsWith("IsReadOnly", StringComparison.OrdinalIgnoreCase))))
                    {
                        // Lines are joined with Environment.NewLine; SetXml splits on any of CR,
                        // LF or CRLF, so the text reads back on any platform.
                        if (lProperties.Length > 0)
                        {
                            lProperties += Environment.NewLine;
                        }
                        lProperties += lProperty.Key + " = " + lProperty.Value;
                    }
                }
            }
            // The Properties child is added even when the text is empty.
            lEditorControl.Add(new XmlItem("Properties", lProperties));
            // The dependent defaults and value filters each build their own child element, which
            // is attached only when it is not null.
            XmlItem lDependentDefaults = this.DependentDefaultValues.GetXml();
            if (lDependentDefaults != null)
            {
                lEditorControl.Add(lDependentDefaults);
            }
            XmlItem lValuesFilters = ValuesFilters.GetXml();
            if (!Utils.IsNull(lValuesFilters))
            {
                lEditorControl.Add(lValuesFilters);
            }
            return lEditorControl;
        }

        /// <summary>
        /// Every step runs inside one try block. If one step throws, the rest are skipped, but
        /// fields assigned before the failure keep their new values. Existing Properties entries
        /// are not cleared, so values read here merge with them.
        /// </summary>
        public void SetXml(XmlItem ARoot)
        {
            try
            {
                TypeName = ARoot.GetAttribute("TypeName");
                Name = ARoot.GetAttribute(ControlName);
                Title = ARoot.GetAttribute("Title");
                // A missing attribute counts as "true", which matches the IsAllowInWeb default
                // used by GetXml.
                IsAllowInWeb = Utils.ToBool(ARoot.GetAttribute("IsAllowInWeb", "true"));
                IsAlwaysEditable = Utils.ToBool(ARoot.GetAttribute("IsAlwaysEditable", "false"));
                // An empty alias leaves any existing FieldName entry as it is.
                string lFieldName = ARoot.GetAttribute("FieldAlias");
                if (!Utils.IsEmpty(lFieldName))
                {
                    SetProperty("FieldName", lFieldName);
                }
                // Only text matching "true" sets the flag; any other value, or a missing
                // attribute, gives false.
                IsRequired = Utils.SameText(ARoot.GetAttribute("IsRequired", "false"), "true");
                IsReadOnly = Utils.SameText(ARoot.GetAttribute("IsReadOnly", "false"), "true");
                // This single AdjustError item is reused by every numeric check below. Each check
                // sets its three attributes just before passing the item to RecordException.
                XmlItem lAdjustError = new XmlItem("AdjustError");
                lAdjustError.SetAttribute("ElementType", "Control");
                // For example, "-5" gives -5. That value is recorded with a RemoveAttribute
                // adjustment and is still stored, and GetXml later omits it because it is
                // negative.
                string lTitleWidthAttr = ARoot.GetAttribute("Title.Width");
                if (!Utils.IsEmpty(lTitleWidthAttr))
                {
                    int lTitleWidthNumVal = Utils.ToInt(lTitleWidthAttr, -1);
                    if (lTitleWidthNumVal < 0)
                    {
                        lAdjustError.SetAttribute("ElementAttributeName", "Title.Width");
                        lAdjustError.SetAttribute("ElementAttributeValue", lTitleWidthAttr);
                        lAdjustError.SetAttribute("ProblemDescription", string.Format("Wrong number value '{0}' for '{1}'!", lTitleWidthNumVal, "Title.Width"));
                        DataSource.Provider.ExceptionAdjustCollector.RecordException(DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                            string.Format("Wrong number value '{0}' for '{1}'!", lTitleWidthNumVal, "Title.Width"),
                            lAdjustError, ExceptionAdjuster.AdjustTypeEnum.RemoveAttribute);
                    }
                    this.TitleWidth = lTitleWidthNumVal;
                }
                else
                {
                    // When the attribute is missing, -1 is stored explicitly, so the TitleWidth
                    // key exists afterwards. The location, size and tab index attributes below
                    // leave the current value unchanged when they are missing.
                    this.TitleWidth = -1;
                }
                // lTitleWidthAttr is reused here to hold the raw text of each following attribute,
                // not only the title width.
                lTitleWidthAttr = ARoot.GetAttribute(ControlLocationX);
                if (!Utils.IsEmpty(lTitleWidthAttr))
                {
                    int lLocationXNumVal = Utils.ToInt(lTitleWidthAttr, -1);
                    if (lLocationXNumVal < 0)
                    {
                        lAdjustError.SetAttribute("ElementAttributeName", ControlLocationX);
                        lAdjustError.SetAttribute("ElementAttributeValue", lTitleWidthAttr);
                        lAdjustError.SetAttribute("ProblemDescription", string.Format("Wrong number value '{0}' for '{1}'!", lLocationXNumVal, ControlLocationX));
                        DataSource.Provider.ExceptionAdjustCollector.RecordException(DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                            string.Format("Wrong number value '{0}' for '{1}'!", lLocationXNumVal, ControlLocationX),
                            lAdjustError, ExceptionAdjuster.AdjustTypeEnum.RemoveAttribute);
                    }
                    this.LocationX = lLocationXNumVal;
                }
                lTitleWidthAttr = ARoot.GetAttribute(ControlLocationY);
                if (!Utils.IsEmpty(lTitleWidthAttr))
                {
                    int lLocationYNumVal = Utils.ToInt(lTitleWidthAttr, -1);
                    if (lLocationYNumVal < 0)
                    {
                        lAdjustError.SetAttribute("ElementAttributeName", ControlLocationY);
                        lAdjustError.SetAttribute("ElementAttributeValue", lTitleWidthAttr);
                        lAdjustError.SetAttribute("ProblemDescription", string.Format("Wrong number value '{0}' for '{1}'!", lLocationYNumVal, ControlLocationY));
                        DataSource.Provider.ExceptionAdjustCollector.RecordException(DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                            string.Format("Wrong number value '{0}' for '{1}'!", lLocationYNumVal, ControlLocationY),
                            lAdjustError, ExceptionAdjuster.AdjustTypeEnum.RemoveAttribute);
                    }
                    this.LocationY = lLocationYNumVal;
                }
                // The XML name is Size.X, but the value is stored under the Size.Width key through
                // SizeX; Size.Y maps to Size.Height in the same way.
                lTitleWidthAttr = ARoot.GetAttribute("Size.X");
                if (!Utils.IsEmpty(lTitleWidthAttr))
                {
                    int lSizeXNumVal = Utils.ToInt(lTitleWidthAttr, -1);
                    if (lSizeXNumVal < 0)
                    {
                        lAdjustError.SetAttribute("ElementAttributeName", "Size.X");
                        lAdjustError.SetAttribute("ElementAttributeValue", lTitleWidthAttr);
                        lAdjustError.SetAttribute("ProblemDescription", string.Format("Wrong number value '{0}' for '{1}'!", lSizeXNumVal, "Size.X"));
                        DataSource.Provider.ExceptionAdjustCollector.RecordException(DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                            string.Format("Wrong number value '{0}' for '{1}'!", lSizeXNumVal, "Size.X"),
                            lAdjustError, ExceptionAdjuster.AdjustTypeEnum.RemoveAttribute);
                    }
                    this.SizeX = lSizeXNumVal;
                }
                lTitleWidthAttr = ARoot.GetAttribute("Size.Y");
                if (!Utils.IsEmpty(lTitleWidthAttr))
                {
                    int lSizeYNumVal = Utils.ToInt(lTitleWidthAttr, -1);
                    if (lSizeYNumVal < 0)
                    {
                        lAdjustError.SetAttribute("ElementAttributeName", "Size.Y");
                        lAdjustError.SetAttribute("ElementAttributeValue", lTitleWidthAttr);
                        lAdjustError.SetAttribute("ProblemDescription", string.Format("Wrong number value '{0}' for '{1}'!", lSizeYNumVal, "Size.Y"));
                        DataSource.Provider.ExceptionAdjustCollector.RecordException(DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                            string.Format("Wrong number value '{0}' for '{1}'!", lSizeYNumVal, "Size.Y"),
                            lAdjustError, ExceptionAdjuster.AdjustTypeEnum.RemoveAttribute);
                    }
                    this.SizeY = lSizeYNumVal;
                }
                // Enum.Parse accepts comma-separated names or a number. An unknown name throws and
                // is caught below, which also skips the dock, tab index, Properties text,
                // dependent defaults and filters.
                string lAnchor = ARoot.GetAttribute(ControlAnchor, (AnchorStyles.Top | AnchorStyles.Left).ToString());
                Anchor = (AnchorStyles)Enum.Parse(typeof(AnchorStyles), lAnchor);
                string lDock = ARoot.GetAttribute(ControlDock, DockStyle.None.ToString());
                Dock = (DockStyle)Enum.Parse(typeof(DockStyle), lDock);
                lTitleWidthAttr = ARoot.GetAttribute(ControlTabIndex);
                if (!Utils.IsEmpty(lTitleWidthAttr))
                {
                    int lTabIndexNumVal = Utils.ToInt(lTitleWidthAttr, -1);
                    if (lTabIndexNumVal < 0)
                    {
                        lAdjustError.SetAttribute("ElementAttributeName", ControlTabIndex);
                        lAdjustError.SetAttribute("ElementAttributeValue", lTitleWidthAttr);
                        lAdjustError.SetAttribute("ProblemDescription", string.Format("Wrong number value '{0}' for '{1}'!", lTabIndexNumVal, ControlTabIndex));
                        DataSource.Provider.ExceptionAdjustCollector.RecordException(DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                            string.Format("Wrong number value '{0}' for '{1}'!", lTabIndexNumVal, ControlTabIndex),
                            lAdjustError, ExceptionAdjuster.AdjustTypeEnum.RemoveAttribute);
                    }
                    this.TabIndex = lTabIndexNumVal;
                }
                XmlItem lPropertiesItem = ARoot.GetChild("Properties");
                if ((!Utils.IsNull(lPropertiesItem)) && (!Utils.IsEmpty(lPropertiesItem.Value)))
                {
                    // Line endings are first reduced to LF so that CRLF and bare CR both split
                    // correctly. Blank lines are dropped, but a line containing only spaces is
                    // kept.
                    string[] lProperties = lPropertiesItem.Value.Replace("\r\n", "\n").Replace("\r", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string lProperty in lProperties)
                    {
                        // The text is split at the first '=' only, so values may contain '='. For
                        // example, "VisibleRule = a=b" gives the key "VisibleRule" and the value
                        // "a=b".
                        string[] lNameValue = lProperty.Split(new[] { '=' }, 2);
                        // A line without '=', including a line of only spaces, is reported with no
                        // adjustment and then skipped.
                        if (lNameValue.Length < 2)
                        {
                            DataSource.Provider.ExceptionAdjustCollector.RecordException(DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                                "Each line in 'Properties' tag value should have format 'Key = Value'!",
                                lProperty, ExceptionAdjuster.AdjustTypeEnum.None);
                            continue;
                        }
                        // Assigning through the indexer means that a later line with the same
                        // trimmed key overwrites an earlier one.
                        Properties[lNameValue[0].Trim()] = lNameValue[1].Trim();
                    }
                }
                // Both child collections read from the same root element that was passed in, not
                // from the Properties child.
                DependentDefaultValues.SetXml(ARoot);
                ValuesFilters.SetXml(ARoot);
            }
            catch (Exception E)
            {
                // The exception message is recorded with an empty element and no adjustment, so a
                // malformed control does not stop the caller.
                DataSource.Provider.ExceptionAdjustCollector.RecordException(DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                    E.Message, "", ExceptionAdjuster.AdjustTypeEnum.None);
            }
        }
    }
}
