/*
 * Holds one container of the editor or ribbon layout as a string dictionary of properties, with
 * typed properties that parse to and from it, plus command and popup menu tool lists. GetXml
 * writes this state as an XmlItem element. It switches between an editor-panel form and a ribbon
 * form depending on XmlSection. SetXml reads the same shapes back, sending problems to the
 * provider's ExceptionAdjustCollector on the data source passed to the constructor. Most of the
 * state lives in Properties, so the typed getters, GetXml's generic "Properties" text block and
 * SetXml's parser all read and write the same keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PellaRel.Common;
using System.IO;
using System.Text.RegularExpressions;

namespace PellaRel.Studio.Meta
{
  /// <summary>
  /// Most settings live in the Properties dictionary under the constant keys below, and the typed
  /// properties convert those strings on every access. Fields such as SourceName and FilterName are
  /// kept outside the dictionary.
  /// </summary>
  public class MetaEditorContainer
  {
    /// <summary>
    /// Source of the ExceptionAdjustCollector that SetXml reports to and of the name, ID and path
    /// attached to attribute errors; it is also handed to each MetaPopupMenuTool that SetXml
    /// creates.
    /// </summary>
    private MetaDataSource dataSource;
    /// <summary>
    /// Keys with the "Container." prefix are editor layout settings; GetXml filters several of them
    /// out of the generic "Properties" text by prefix, because it writes them as attributes.
    /// </summary>
    public const string Container = @"Container.";
    public const string ContainerControlName = @"Container.ControlName";
    public const string ContainerVisibleRule = @"Container.VisibleRule";
    public const string ContainerIgnoreRule = @"Container.IgnoreRule";

    public const string ContainerLocationX = @"Container.Location.X";
    public const string ContainerLocationY = @"Container.Location.Y";
    public const string ContainerSizeHeight = @"Container.Height";
    public const string ContainerSizeWidth = @"Container.Width";
    public const string ContainerAnchor = @"Container.Anchor";
    public const string ContainerDock = @"Container.Dock";
    public const string ContainerAutoScroll = @"Container.AutoScroll";
    public const string ContainerTabIndex = @"Container.TabIndex";

    /// <summary>
    /// These keys have no "Container." prefix, so the same Properties key is also used as the XML
    /// attribute name in both GetXml and SetXml.
    /// </summary>
    public const string ContainerVisible = @"Visible";
    public const string ContainerEnabled = @"Enabled";
    public const string ContainerIsFirstInGroup = @"IsFirstInGroup";
    public const string ContainerRibbonToolSize = @"RibbonToolSize";
    public const string ContainerImageName = @"ImageName";
    public const string ContainerSourceName = @"SourceName";
    public const string ContainerAddGroupTitle = @"Container.AddGroupTitle";
    public const string ContainerAddToolTitle = @"Container.AddToolTitle";
    public const string ContainerAddToolImageName = @"Container.AddToolImageName";
    /// <summary>
    /// Element names of the popup menu and command child elements, shared by writing and reading so
    /// the two stay in step.
    /// </summary>
    public const string CPopupMenu = @"PopupMenu";
    public const string CMenuTools = @"MenuTools";
    public const string CCommands = @"Commands";
    public const string ContainerIsAllowInWeb = @"Container.IsAllowInWeb";
    public const string ContainerIsAllowInWebOnly = @"Container.IsAllowInWebOnly";

    /// <summary>
    /// Properties and both lists are created before any setter runs, because ID, Title and
    /// ContainerType all write through the dictionary or depend on it.
    /// </summary>
    public MetaEditorContainer(
      MetaDataSource dataSource,
      string AID, 
      string ATitle,
      MetaEditorContainer AParentContainer,
      string AContainerType)
    {
      this.dataSource = dataSource;

      Properties = new Dictionary<string, string>();
      popupMenuTools = new List<MetaPopupMenuTool>();
      Commands = new List<MetaCommand>();

      ID = AID;
      Title = ATitle;
      ParentContainer = AParentContainer;
      ContainerType = AContainerType;
      // The two embedded browser links start as null, so GetXml falls back to the plain SourceName
      // and ForeignKeyFieldAlias strings until they are set.
      EmbededBrowserDataSource = null;
      EmbededBrowserForeignKeyField = null;

      // Once these keys exist, the typed getters read the stored strings rather than their
      // fallbacks. A fresh container therefore reports size 100 x 100 at 0,0, and Anchor and Dock
      // hold the numeric value 0, not the Top|Left fallback in the Anchor getter.
      SetProperty(ContainerLocationX, "0");
      SetProperty(ContainerLocationY, "0");
      SetProperty(ContainerAnchor, "0");
      SetProperty(ContainerDock, "0");
      SetProperty(ContainerSizeHeight, "100");
      SetProperty(ContainerSizeWidth, "100");
    }
    /// <summary>
    /// Shortcut for an untitled container with empty ID and type and no parent; ContainerType is
    /// still stored, as an empty string, so its getter finds the key.
    /// </summary>
    public MetaEditorContainer(
      MetaDataSource dataSource
      ) : this(dataSource, "", "", null, "") { }

    /// <summary>
    /// Selects which XML layout GetXml writes and SetXml expects: an editor control element or a
    /// ribbon Set, Tab, Group or Tool element.
    /// </summary>
    public enum XmlSection { Editor, Ribbon }

    private string id;
    public string ID
    {
      get { return id; }
      // Every assignment to ID also overwrites CreationOrder with the same string, so anything
      // that sets CreationOrder separately must do so after ID.
      set
      {
        id = value;
        CreationOrder = value;
      }
    }
    /// <summary>
    /// Written as the "Name" attribute and returned by ToString; it stays null until assigned or
    /// read by SetXml.
    /// </summary>
    public string UniqueCode;
    public MetaEditorContainer ParentContainer;

    public string ContainerType
    {
      // Reads the dictionary by indexer instead of GetProperty, so it relies on the
      // "ContainerType" key that both constructors store.
      get
      {
        return Properties["ContainerType"];
      }
      set
      {
        SetProperty("ContainerType", value);
      }
    }
    public string Title
    {
      get
      {
        return GetProperty("Title");
      }
      set
      {
        SetProperty("Title", value);
      }
    }

    /// <summary>
    /// Set from ID by the ID setter; kept as a string.
    /// </summary>
    public String CreationOrder;
    public int OrderForRibbonBuilder;
    /// <summary>
    /// Public and mutable; SetXml's "Properties" block writes into it directly, and GetXml dumps
    /// every entry it does not filter out as a "Key = Value" line.
    /// </summary>
    public Dictionary<string, string> Properties;

    /// <summary>
    /// Used as the SourceName attribute when EmbededBrowserDataSource is null. SetXml also passes
    /// it as the source name in its error reports.
    /// </summary>
    public string SourceName;
    public string FilterName;
    /// <summary>
    /// When set, GetXml writes its OriginalName as SourceName, and that takes precedence over the
    /// SourceName string field.
    /// </summary>
    public MetaDataSource EmbededBrowserDataSource;
    public string ForeignKeyFieldAlias;
    /// <summary>
    /// When set, its Alias is written as ForeignKeyFieldAlias ahead of the ForeignKeyFieldAlias
    /// string field; SetXml only restores the string field.
    /// </summary>
    public MetaField EmbededBrowserForeignKeyField;
    public string MasterValueFieldAlias;
    public string LoadInfoText;
    public bool SuppressHeader;
    public bool SuppressFooter;
    public List<MetaCommand> Commands;

    /// <summary>
    /// Passes true as the fallback to Utils.ToBool, matching the "true" default that SetXml uses
    /// when the attribute is absent.
    /// </summary>
    public bool IsAllowInWeb
    {
      get
      {
        return Utils.ToBool(
          GetProperty(ContainerIsAllowInWeb), true);
      }

      set
      {
        SetProperty(ContainerIsAllowInWeb, Utils.ToString(value));
      }
    }

    /// <summary>
    /// Passes false as the fallback, the opposite of IsAllowInWeb, matching SetXml's "false"
    /// default.
    /// </summary>
    public bool IsAllowInWebOnly
    {
      get
      {
        return Utils.ToBool(
          GetProperty(ContainerIsAllowInWebOnly), false);
      }

      set
      {
        SetProperty(ContainerIsAllowInWebOnly, Utils.ToString(value));
      }
    }

    /// <summary>
    /// Like the other size and position getters, passes -1 as the fallback for a missing or
    /// unreadable value, and GetXml uses -1 as the default for these attributes.
    /// </summary>
    public int LocationX 
    {
      get 
      {
        return Utils.ToInt(
          GetProperty(ContainerLocationX), -1);
      } 
      set
      {
        SetProperty(ContainerLocationX, Utils.ToString(value));
      }
    }
    public int LocationY
    {
      get
      {
        return Utils.ToInt(
          GetProperty(ContainerLocationY), -1);
      }
      set
      {
        SetProperty(ContainerLocationY, Utils.ToString(value));
      }
    }

    public int SizeX
    {
      get
      {
        return Utils.ToInt(
          GetProperty(ContainerSizeWidth), -1);
      }
      set
      {
        SetProperty(ContainerSizeWidth, Utils.ToString(value));
      }
    }
    public int SizeY
    {
      get
      {
        return Utils.ToInt(
          GetProperty(ContainerSizeHeight), -1);
      }
      set
      {
        SetProperty(ContainerSizeHeight, Utils.ToString(value));
      }
    }
    /// <summary>
    /// The enum is stored as its integer value, while GetXml and SetXml use the enum name text, so
    /// the stored string is not the XML form.
    /// </summary>
    public Visual.AnchorStyles Anchor
    {
      get
      {
        return (Visual.AnchorStyles)Utils.ToInt(
          GetProperty(ContainerAnchor), (int)Visual.AnchorStyles.Top | (int)Visual.AnchorStyles.Left);
      }
      set
      {
        SetProperty(ContainerAnchor, ((int)value).ToString());
      }
    }
    /// <summary>
    /// Stored as the integer value of the enum; GetXml uses the value both to write the Dock
    /// attribute and to decide which size and position attributes to null out.
    /// </summary>
    public Visual.DockStyle Dock
    {
      get
      {
        return (Visual.DockStyle)Utils.ToInt(
          GetProperty(ContainerDock), (int)Visual.DockStyle.None);
      }
      set
      {
        SetProperty(ContainerDock, ((int)value).ToString());
      }
    }
    public bool AutoScroll
    {
      get
      {
        return Utils.ToBool(
          GetProperty(ContainerAutoScroll), false);
      }
      set
      {
        // Stores "1" or "0" rather than going through Utils.ToString, and the getter reads it back
        // with Utils.ToBool.
        SetProperty(ContainerAutoScroll, value ? "1" : "0");
      }
    }
    /// <summary>
    /// -1 acts as "not set": GetXml writes TabIndex only for values of 0 or more.
    /// </summary>
    public int TabIndex
    {
      get
      {
        return Utils.ToInt(
          GetProperty(ContainerTabIndex), -1);
      }
      set
      {
        SetProperty(ContainerTabIndex, Utils.ToString(value));
      }
    }

    /// <summary>
    /// Inserts a missing key or overwrites an existing one, so callers never need to check first.
    /// Keys use the dictionary's default ordinal comparison, so "title" and "Title" are different
    /// entries.
    /// </summary>
    public void SetProperty(String Name, String Value)
    {
      if (Properties.ContainsKey(Name)) {
        Properties[Name] = Value;
      }
      else {
        Properties.Add(Name, Value);
      }
    }
    /// <summary>
    /// Returns an empty string, never null, for a missing key, which is why the typed getters can
    /// pass the result straight to the Utils converters.
    /// </summary>
    public String GetProperty(String AName)
    {
      if (Properties.ContainsKey(AName))
        return Properties[AName];
      else
        return "";
    }

    private List<MetaPopupMenuTool> popupMenuTools;
    /// <summary>
    /// AsReadOnly wraps the live list, so later calls to BuildPopupMenuTools or SetXml show through
    /// any wrapper a caller keeps.
    /// </summary>
    public ReadOnlyCollection<MetaPopupMenuTool> PopupMenuTools
    {
      get { return popupMenuTools.AsReadOnly(); }
    }
    /// <summary>
    /// Replaces the contents rather than appending: the list is always cleared, and when
    /// Utils.IsEmpty reports menuTools as empty it stays empty.
    /// </summary>
    public void BuildPopupMenuTools(List<MetaPopupMenuTool> menuTools)
    {
      popupMenuTools.Clear();
      if (!Utils.IsEmpty(menuTools))
        popupMenuTools.AddRange(menuTools);
    }

    #region ToString
    /// <summary>
    /// Returns UniqueCode, so an instance that was never named or loaded displays as null.
    /// </summary>
    public override string ToString()
    {
      return UniqueCode;
    }
    #endregion

    #region Xml functions
    /// <summary>
    /// Builds one "Control" element (renamed to Set, Tab, Group or Tool for the ribbon). It adds
    /// attributes for the section's settings, an optional Commands child, an always-present
    /// PopupMenu/MenuTools child, an optional ServerFilter, and a "Properties" text child holding
    /// the remaining dictionary entries.
    /// </summary>
    public XmlItem GetXml(MetaDataSource source, XmlSection ASection)
    {
      // In "Inherit" override mode null is passed as the default argument of the flag and enum
      // attributes below; in other modes their usual default value is passed.
      bool bDefault = Utils.SameText(source.OverrideMode, "Inherit");

      XmlItem XControl = new XmlItem("Control");
      // The ribbon form carries its type through the element name and a "Type" attribute instead
      // of TypeName; see the switch further down.
      if (ASection != XmlSection.Ribbon) {
        XControl.SetAttribute("TypeName", ContainerType);
      }
      XControl.SetAttribute("Name", UniqueCode);
      XControl.SetAttribute("Title", Title);
      XControl.SetAttribute("IsAllowInWeb", IsAllowInWeb, bDefault ? null : (Object)(true));
      XControl.SetAttribute("IsAllowInWebOnly", IsAllowInWebOnly, bDefault ? null : (Object)(false));
      // Редактор детальной панели
      if (ASection == XmlSection.Editor) {
        // Both SourceName and ForeignKeyFieldAlias prefer the live object over the plain string,
        // and neither attribute is written when both are missing.
        if (!Utils.IsNull(EmbededBrowserDataSource))
          XControl.SetAttribute(ContainerSourceName, EmbededBrowserDataSource.OriginalName);
        else if (!Utils.IsEmpty(SourceName))
          XControl.SetAttribute(ContainerSourceName, SourceName);
        XControl.SetAttribute("FilterName", FilterName);
        if (!Utils.IsNull(EmbededBrowserForeignKeyField))
          XControl.SetAttribute("ForeignKeyFieldAlias", EmbededBrowserForeignKeyField.Alias);
        else if (!Utils.IsEmpty(ForeignKeyFieldAlias))
          XControl.SetAttribute("ForeignKeyFieldAlias", ForeignKeyFieldAlias);
        XControl.SetAttribute("MasterValueFieldAlias", MasterValueFieldAlias);
        XControl.SetAttribute("LoadInfoText", LoadInfoText);
        XControl.SetAttribute("SuppressHeader", SuppressHeader, bDefault ? null : (Object)(false));
        XControl.SetAttribute("SuppressFooter", SuppressFooter, bDefault ? null : (Object)(false));

        // Tab pages get no Location or Size attributes here and no TabIndex further down.
        if (!Utils.SameText(ContainerType, "UltraTabPageControl")) {
          XControl.SetAttribute("Location.X", LocationX, -1);
          XControl.SetAttribute("Location.Y", LocationY, -1);
          XControl.SetAttribute("Size.X", SizeX, -1);
          XControl.SetAttribute("Size.Y", SizeY, -1);
        }

        XControl.SetAttribute("Anchor", Anchor.ToString(), bDefault ? null : (Object)(Visual.AnchorStyles.Top | Visual.AnchorStyles.Left));
        XControl.SetAttribute("Dock", Dock.ToString(), bDefault ? null : (Object)(Visual.DockStyle.None));

        // A docked control is positioned by its dock, so Anchor and both Location attributes are
        // overwritten with null. For example, Dock = Left nulls Anchor, Location.X, Location.Y and
        // then Size.Y below, and keeps only Size.X.
        if (Dock != Visual.DockStyle.None) {
          XControl.SetAttribute("Anchor", null);
          XControl.SetAttribute("Location.X", null);
          XControl.SetAttribute("Location.Y", null);
        }
        // Fill, Top and Bottom docking take their width from the parent, so Size.X is dropped.
        if (Dock == Visual.DockStyle.Fill ||
            Dock == Visual.DockStyle.Top ||
            Dock == Visual.DockStyle.Bottom
            )
          XControl.SetAttribute("Size.X", null);

        // Fill, Left and Right docking take their height from the parent, so Size.Y is dropped;
        // with Fill both sizes go.
        if (Dock == Visual.DockStyle.Fill ||
            Dock == Visual.DockStyle.Left ||
            Dock == Visual.DockStyle.Right
            )
          XControl.SetAttribute("Size.Y", null);

        XControl.SetAttribute("AutoScroll", AutoScroll, false);

        if (!Utils.SameText(ContainerType, "UltraTabPageControl")) {
          if (TabIndex >= 0)
            XControl.SetAttribute("TabIndex", TabIndex);
        }
      }
      // Редактор выпадающей ленты
      if (ASection == XmlSection.Ribbon) {
        string x = "";
        // Maps the stored type to the ribbon element name and "Type" value that SetXml reverses.
        // RibbonSet, RibbonTab and RibbonGroup leave the type empty. An unlisted type keeps the
        // name "Control" and an empty type.
        switch (ContainerType) {
          case "RibbonSet":
            XControl.Name = "Set";
            break;
          case "RibbonTab":
            XControl.Name = "Tab";
            break;
          case "RibbonGroup":
            XControl.Name = "Group";
            break;
          case "ButtonTool":
            XControl.Name = "Tool";
            x = "Button";
            break;
          case "StateButtonTool":
            XControl.Name = "Tool";
            x = "StateButton";
            break;
          case "PopupMenuTool":
            XControl.Name = "Tool";
            x = CPopupMenu;
            break;
          case "ComboBoxEditControl":
            XControl.Name = "Tool";
            x = "DropDown";
            break;
          case "AdvancedFilterEditControl":
            XControl.Name = "Tool";
            x = "AdvancedFilterDropDown";
            break;
          case "TextBoxTool":
            XControl.Name = "Tool";
            x = "TextBox";
            break;
          case "ControlContainerTool":
            XControl.Name = "Tool";
            x = "ControlContainer";
            break;
        }
        // Written even when empty; SetXml then falls back to "Button" for a "Tool" element.
        XControl.SetAttribute("Type", x);
        XControl.SetAttribute(ContainerImageName, GetProperty(ContainerImageName));
        XControl.SetAttribute(ContainerRibbonToolSize, GetProperty(ContainerRibbonToolSize));
        XControl.SetAttribute(ContainerIsFirstInGroup, GetProperty(ContainerIsFirstInGroup));
        XControl.SetAttribute(ContainerSourceName, SourceName);
        if (TabIndex >= 0)
          XControl.SetAttribute("TabIndex", TabIndex);
      }

      // The Commands child is written only when there is at least one command, while the popup
      // menu block below is always written, even with no tools.
      if (Commands.Count > 0) {
        XmlItem XCommands = new XmlItem(CCommands);
        foreach (MetaCommand command in Commands) {
          XCommands.Add(command.GetXml());
        }
        XControl.Add(XCommands);
      }

      XmlItem XPopupMenu = XControl.Add(new XmlItem(CPopupMenu));
      XmlItem XMenuTools = XPopupMenu.Add(new XmlItem(CMenuTools));
      foreach (MetaPopupMenuTool menuTool in PopupMenuTools)
      {
        XMenuTools.Add(menuTool.GetXml(source));
      }

      // Written from the raw property strings, so missing keys produce empty attribute values;
      // SetXml ignores empty values on reading.
      XControl.SetAttribute(ContainerEnabled, GetProperty(ContainerEnabled));
      XControl.SetAttribute(ContainerVisible, GetProperty(ContainerVisible));

      // Spaces are trimmed before line breaks. For example, " \r\nA\r\n " becomes "\r\nA\r\n" and
      // then "A", and the indent removal then runs on that text.
      XmlItem XServerFilter = new XmlItem("ServerFilter");
      XServerFilter.Value = XmlUtils.RemoveTextIndentFromValue(
        GetProperty("BrowserLayout.ServerFilter").Trim(new Char[] { ' ' })
          .Trim(new Char[] { '\n', '\r' }));
      if (!Utils.IsEmpty(XServerFilter.Value))
        XControl.Add(XServerFilter);

      String s = "";
      // Keys already written as attributes or child elements are skipped so they are not stored
      // twice; the prefix tests ignore case.
      foreach (KeyValuePair<string, string> p in Properties) {

        // These exact-match skips are case-sensitive, unlike the prefix tests below; "Caption" and
        // "SetDataSource" are never written, here or anywhere else in this method.
        if (p.Key == "Title") continue;
        if (p.Key == "Caption") continue;
        if (p.Key == "ContainerType") continue;
        if (p.Key == "SetDataSource") continue;
        if (p.Key == "IsAllowInWeb") continue;
        if (p.Key == "IsAllowInWebOnly") continue;
        if (p.Key == ContainerEnabled) continue;
        if (p.Key == ContainerImageName) continue;
        if (p.Key == ContainerIsFirstInGroup) continue;
        if (p.Key == ContainerRibbonToolSize) continue;
        if (p.Key == ContainerSourceName) continue;
        if (p.Key == ContainerTabIndex) continue;
        if (p.Key == ContainerVisible) continue;
        if (p.Key == ContainerIsAllowInWeb) continue;
        if (p.Key == ContainerIsAllowInWebOnly) continue;
        // The Editor and Ribbon branches test the same prefixes, so layout keys and the server
        // filter are left out of the text in both sections.
        if (ASection == XmlSection.Editor)
          if (p.Key.StartsWith(ContainerLocationX, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith(ContainerLocationY, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith(ContainerSizeHeight, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith(ContainerSizeWidth, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith(ContainerAnchor, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith(ContainerDock, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith(ContainerAutoScroll, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith("BrowserLayout.ServerFilter", StringComparison.OrdinalIgnoreCase)
            )
            continue;
        if (ASection == XmlSection.Ribbon)
          if (p.Key.StartsWith(ContainerLocationX, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith(ContainerLocationY, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith(ContainerSizeHeight, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith(ContainerSizeWidth, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith(ContainerAnchor, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith(ContainerDock, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith(ContainerAutoScroll, StringComparison.OrdinalIgnoreCase) ||
            p.Key.StartsWith("BrowserLayout.ServerFilter", StringComparison.OrdinalIgnoreCase)
            )
            continue;
        string v = p.Value;
        // Line breaks in the sorted column list are folded into commas so the value fits on one
        // "Key = Value" line; "A\r\nB\nC" becomes "A, B, C".
        if (Utils.SameText(p.Key, "BrowserLayout.SortedColumns")) {
          // В виде Xml элемента "BrowserLayout.SortedColumns" 
          //   храниться в формате что неверно с точки зрения общей логики
          v = p.Value.Replace(Environment.NewLine, "\n").Replace("\r", "\n").Replace("\n", ", ");
        }
        // A separator is added before the next entry, and only when the text does not already end
        // with one. With A = "1", B = "" and C = "3" the text grows "A = 1", then "A = 1" plus a
        // line break, then "A = 1", a line break and "C = 3"; no blank line is left, though a
        // trailing break stays when the last values are empty.
        if (s.Length > 0 && !s.EndsWith(Environment.NewLine))
          s += Environment.NewLine;
        if (!Utils.IsEmpty(v))
          s += p.Key + " = " + v;
      }
      // The "Properties" child is added even when the text is empty; SetXml skips an empty one.
      XControl.Add(new XmlItem("Properties", s));
      return XControl;
    }

    /// <summary>
    /// Loads state from an element written by GetXml. Any exception thrown inside, including enum
    /// parse errors, a comparer throw during the command sort or a malformed "Properties" line, is
    /// logged and recorded, and everything assigned before it is kept.
    /// </summary>
    public void SetXml(XmlSection ASection, XmlItem ARoot)
    {
      try {
        // Броузер детальной панели
        if (ASection != XmlSection.Ribbon)
          ContainerType = ARoot.GetAttribute("TypeName");

        // Name, Title and the two web flags are read in both sections; the flags fall back to true
        // and false when absent.
        UniqueCode = ARoot.GetAttribute("Name");
        Title = ARoot.GetAttribute("Title");
        IsAllowInWeb = Utils.ToBool(ARoot.GetAttribute("IsAllowInWeb", "true"), true);
        IsAllowInWebOnly = Utils.ToBool(ARoot.GetAttribute("IsAllowInWebOnly", "false"), false);

        string s;
        XmlItem XAdjustError, XPopupMenu;
        string XAttributeValue, XDock;
        // Редактор детальной панели
        if (ASection == XmlSection.Editor) {
          SourceName = ARoot.GetAttribute(ContainerSourceName);
          FilterName = ARoot.GetAttribute("FilterName");
          ForeignKeyFieldAlias = ARoot.GetAttribute("ForeignKeyFieldAlias");
          MasterValueFieldAlias = ARoot.GetAttribute("MasterValueFieldAlias");
          LoadInfoText = ARoot.GetAttribute("LoadInfoText");
          // Utils.ToBool is called here without a fallback argument, unlike the web flags above.
          SuppressHeader = Utils.ToBool(ARoot.GetAttribute("SuppressHeader", "false"));
          SuppressFooter = Utils.ToBool(ARoot.GetAttribute("SuppressFooter", "false"));
          // A single AdjustError item is reused for every attribute check in this section, with
          // its attribute name, value and description set afresh before each RecordException call.
          XAdjustError = new XmlItem("AdjustError");
          XAdjustError.SetAttribute("ElementType", "Control");

          // An absent or empty Location.X leaves LocationX unchanged, for example the
          // constructor's 0. A text that does not parse becomes -1 and is recorded for removal but
          // still stored.
          XAttributeValue = ARoot.GetAttribute("Location.X");
          if (!Utils.IsEmpty(XAttributeValue)) {
            int locationX = Utils.ToInt(XAttributeValue, -1);
            if (locationX < 0) {
              XAdjustError.SetAttribute("ElementAttributeName", "Location.X");
              XAdjustError.SetAttribute("ElementAttributeValue", XAttributeValue);
              // The message shows the parsed number while ElementAttributeValue holds the raw
              // text, so "abc" is reported as "Wrong number value '-1' for 'Location.X'!".
              XAdjustError.SetAttribute("ProblemDescription",
                string.Format(
                  "Wrong number value '{0}' for '{1}'!",
                  locationX, "Location.X"
                ));
              dataSource.Provider.ExceptionAdjustCollector
                .RecordException(
                  dataSource.OriginalName,
                  dataSource.ID.ToString(),
                  dataSource.Path,
                  string.Format(
                    "Wrong number value '{0}' for '{1}'!",
                    locationX, "Location.X"),
                  XAdjustError,
                  ExceptionAdjuster.AdjustTypeEnum.RemoveAttribute
                );
            }
            LocationX = locationX;
          }

          XAttributeValue = ARoot.GetAttribute("Location.Y");
          if (!Utils.IsEmpty(XAttributeValue)) {
            int locationY = Utils.ToInt(XAttributeValue, -1);
            if (locationY < 0) {
              XAdjustError.SetAttribute("ElementAttributeName", "Location.Y");
              XAdjustError.SetAttribute("ElementAttributeValue", XAttributeValue);
              XAdjustError.SetAttribute("ProblemDescription",
                string.Format(
                  "Wrong number value '{0}' for '{1}'!",
                  locationY, "Location.Y"
                ));
              dataSource.Provider.ExceptionAdjustCollector
                .RecordException(
                  dataSource.OriginalName,
                  dataSource.ID.ToString(),
                  dataSource.Path,
                  string.Format(
                    "Wrong number value '{0}' for '{1}'!",
                    locationY, "Location.Y"),
                  XAdjustError,
                  ExceptionAdjuster.AdjustTypeEnum.RemoveAttribute
                );
            }
            LocationY = locationY;
          }

          XAttributeValue = ARoot.GetAttribute("Size.X");
          if (!Utils.IsEmpty(XAttributeValue)) {
            int sizeX = Utils.ToInt(XAttributeValue, -1);
            if (sizeX < 0) {
              XAdjustError.SetAttribute("ElementAttributeName", "Size.X");
              XAdjustError.SetAttribute("ElementAttributeValue", XAttributeValue);
              XAdjustError.SetAttribute("ProblemDescription",
                string.Format(
                  "Wrong number value '{0}' for '{1}'!",
                  sizeX, "Size.X"
                ));
              dataSource.Provider.ExceptionAdjustCollector
                .RecordException(
                  dataSource.OriginalName,
                  dataSource.ID.ToString(),
                  dataSource.Path,
                  string.Format(
                    "Wrong number value '{0}' for '{1}'!",
                    sizeX, "Size.X"),
                  XAdjustError,
                  ExceptionAdjuster.AdjustTypeEnum.RemoveAttribute
                );
            }
            SizeX = sizeX;
          }
          else {
            // Unlike Location.X, Location.Y and Size.Y, a missing Size.X resets SizeX to -1
            // instead of keeping the earlier value.
            SizeX = -1;
          }

          // A missing Size.Y keeps the earlier value, such as the constructor's 100.
          XAttributeValue = ARoot.GetAttribute("Size.Y");
          if (!Utils.IsEmpty(XAttributeValue)) {
            int sizeY = Utils.ToInt(XAttributeValue, -1);
            if (sizeY < 0) {
              XAdjustError.SetAttribute("ElementAttributeName", "Size.Y");
              XAdjustError.SetAttribute("ElementAttributeValue", XAttributeValue);
              XAdjustError.SetAttribute("ProblemDescription",
                string.Format(
                  "Wrong number value '{0}' for '{1}'!",
                  sizeY, "Size.Y"
                ));
              dataSource.Provider.ExceptionAdjustCollector
                .RecordException(
                  dataSource.OriginalName,
                  dataSource.ID.ToString(),
                  dataSource.Path,
                  string.Format(
                    "Wrong number value '{0}' for '{1}'!",
                    sizeY, "Size.Y"),
                  XAdjustError,
                  ExceptionAdjuster.AdjustTypeEnum.RemoveAttribute
                );
            }
            SizeY = sizeY;
          }

          // Enum.Parse accepts comma-separated flag names such as "Top, Left" and throws on an
          // unknown name, which ends the whole load through the outer catch.
          s = ARoot.GetAttribute("Anchor", 
            (Visual.AnchorStyles.Top | Visual.AnchorStyles.Left).ToString());
          Anchor = (Visual.AnchorStyles)Enum.Parse(typeof(Visual.AnchorStyles), s);

          XDock = ARoot.GetAttribute("Dock", Visual.DockStyle.None.ToString());
          Dock = (Visual.DockStyle)Enum.Parse(typeof(Visual.DockStyle), XDock);
          // AutoScroll becomes true only when the text matches "true"; any other text, including
          // "1", gives false.
          AutoScroll = Utils.SameText(ARoot.GetAttribute("AutoScroll", "false"), "true");

          XAttributeValue = ARoot.GetAttribute("TabIndex");
          if (!Utils.IsEmpty(XAttributeValue)) {
            int tabIndex = Utils.ToInt(XAttributeValue, -1);
            if (tabIndex < 0) {
              XAdjustError.SetAttribute("ElementAttributeName", "TabIndex");
              XAdjustError.SetAttribute("ElementAttributeValue", XAttributeValue);
              XAdjustError.SetAttribute("ProblemDescription",
                string.Format(
                  "Wrong number value '{0}' for '{1}'!",
                  tabIndex, "TabIndex"
                ));
              dataSource.Provider.ExceptionAdjustCollector
                .RecordException(
                  dataSource.OriginalName,
                  dataSource.ID.ToString(),
                  dataSource.Path,
                  string.Format(
                    "Wrong number value '{0}' for '{1}'!",
                    tabIndex, "TabIndex"),
                  XAdjustError,
                  ExceptionAdjuster.AdjustTypeEnum.RemoveAttribute
                );
            }
            TabIndex = tabIndex;
          }
        }
        // Редактор выпадающей ленты
        if (ASection == XmlSection.Ribbon) {
          string XControlType;
          // "Button" is the default when the "Type" attribute is absent, which matches the empty
          // type GetXml writes for unlisted tools only if the attribute is omitted.
          XControlType = ARoot.GetAttribute("Type", "Button");

          SourceName = ARoot.GetAttribute(ContainerSourceName);
          // Reverses the mapping in GetXml. An unknown element name, or a "Tool" with an unknown
          // type, leaves ContainerType as it was before the call.
          switch (ARoot.Name) {
            case "Set":
              ContainerType = "RibbonSet";
              break;
            case "Tab":
              ContainerType = "RibbonTab";
              break;
            case "Group":
              ContainerType = "RibbonGroup";
              break;
            case "Tool":
              switch (XControlType) {
                case "Button":
                  ContainerType = "ButtonTool";
                  break;
                case "StateButton":
                  ContainerType = "StateButtonTool";
                  break;
                case CPopupMenu:
                  ContainerType = "PopupMenuTool";
                  break;
                case "DropDown":
                  ContainerType = "ComboBoxEditControl";
                  break;
                case "AdvancedFilterDropDown":
                  ContainerType = "AdvancedFilterEditControl";
                  break;
                case "TextBox":
                  ContainerType = "TextBoxTool";
                  break;
                case "ControlContainer":
                  ContainerType = "ControlContainerTool";
                  break;
              }
              break;
          }
          // The ribbon error item is tagged with the resolved ContainerType instead of "Control".
          XAdjustError = new XmlItem("AdjustError");
          XAdjustError.SetAttribute("ElementType", ContainerType);

          // These ribbon properties are copied only when present and non-empty, so missing
          // attributes never erase values already in the dictionary.
          if (!Utils.IsEmpty(ARoot.GetAttribute(ContainerImageName)))
            SetProperty(ContainerImageName, ARoot.GetAttribute(ContainerImageName));
          if (!Utils.IsEmpty(ARoot.GetAttribute(ContainerRibbonToolSize)))
            SetProperty(ContainerRibbonToolSize, ARoot.GetAttribute(ContainerRibbonToolSize));
          if (!Utils.IsEmpty(ARoot.GetAttribute(ContainerIsFirstInGroup)))
            SetProperty(ContainerIsFirstInGroup, ARoot.GetAttribute(ContainerIsFirstInGroup));
          XAttributeValue = ARoot.GetAttribute("TabIndex");
          if (!Utils.IsEmpty(XAttributeValue)) {
            int tabIndex = Utils.ToInt(XAttributeValue, -1);
            if (tabIndex < 0) {
              XAdjustError.SetAttribute("ElementAttributeName", "TabIndex");
              XAdjustError.SetAttribute("ElementAttributeValue", XAttributeValue);
              XAdjustError.SetAttribute("ProblemDescription",
                string.Format(
                  "Wrong number value '{0}' for '{1}'!",
                  tabIndex, "TabIndex"
                ));
              dataSource.Provider.ExceptionAdjustCollector
                .RecordException(
                  dataSource.OriginalName,
                  dataSource.ID.ToString(),
                  dataSource.Path,
                  string.Format(
                    "Wrong number value '{0}' for '{1}'!",
                    tabIndex, "TabIndex"),
                  XAdjustError,
                  ExceptionAdjuster.AdjustTypeEnum.RemoveAttribute
                );
            } 
            TabIndex = tabIndex;
          }
        }

        // Загрузка команд
        Commands = new List<MetaCommand>();
        // The command list is replaced before reading, so commands from an earlier load do not
        // survive. A command that fails to parse is recorded and skipped, and the rest still load.
        XmlItem xCommands = ARoot.GetChild("Commands");
        if (xCommands != null) {
          foreach (XmlItem xI in xCommands.ChildItems) {
            MetaCommand command = new MetaCommand();
            try {
              command.SetXml(xI);
            } catch (Exception XException) {
              dataSource.Provider.ExceptionAdjustCollector
                .RecordException(SourceName, string.Empty, string.Empty,
                  Log.GetExceptionMessage(XException, true), "", ExceptionAdjuster.AdjustTypeEnum.None);
              continue;
            }
            Commands.Add(command);
          }
          // Commands are ordered by Index except under a "MenuTool" element. The comparer treats a
          // duplicate name, or a duplicate Index with the same IsCustom value, as an error.
          if (Commands.Count > 1 && ARoot.Name != "MenuTool") {
            Commands.Sort(
              delegate(MetaCommand c1, MetaCommand c2) {
                // ReferenceEquals guards these checks because the sort may compare an element with
                // itself. A throw here surfaces from List.Sort as an exception caught by the outer
                // handler, so later parts of the load are skipped.
                if (!ReferenceEquals(c1, c2) && Utils.SameText(c1.Name, c2.Name))
                  throw new Exception(
                    String.Format(
                      "The two commands with the same name \"{0}\" are found in the tool \"{1}\"." + Environment.NewLine +
                      "Section: {2}",
                      c1.Name, ARoot.GetAttribute("Name"),
                      ASection
                    ));
                // On an Index tie, IsCustom decides the order: false sorts before true, so a
                // built-in command at Index 3 precedes a custom command at Index 3.
                if (!ReferenceEquals(c1, c2) && c1.Index == c2.Index)
                  if (c1.IsCustom != c2.IsCustom)
                    return Comparer.Default.Compare(c1.IsCustom, c2.IsCustom);
                  else
                    throw new Exception(
                      String.Format(
                        "The two commands \"{0}\" and \"{1}\" with the same index {2} are found in the tool \"{3}\"." + Environment.NewLine +
                        "Section: {4}",
                        c1.Name, c2.Name, c1.Index, ARoot.GetAttribute("Name"),
                        ASection));
                return Comparer.Default.Compare(c1.Index, c2.Index);
              }
              );
          }
        }
        // Menu tools are rebuilt from scratch. A tool whose name matches an already added one is
        // recorded and dropped, so the first occurrence wins.
        popupMenuTools.Clear();
        XPopupMenu = ARoot.GetChild(CPopupMenu);
        if (XPopupMenu != null) {
          XmlItem XMenuTools = XPopupMenu.GetChild(CMenuTools);
          if (XMenuTools != null) {
            foreach (XmlItem xMenuTool in XMenuTools.ChildItems) {
              MetaPopupMenuTool menuTool = new MetaPopupMenuTool(dataSource);

              // Not wrapped in its own try block, so a tool that fails to parse aborts the rest of
              // the load through the outer catch.
              menuTool.SetXml(xMenuTool);
              if (popupMenuTools.SingleOrDefault(mt => Utils.SameText(mt.Name, menuTool.Name)) != null) {
                dataSource.Provider.ExceptionAdjustCollector
                  .RecordException(SourceName, string.Empty, string.Empty,
                    string.Format("The MenuTool '{0}' is duplicated!", menuTool.Name),
                    ARoot,
                    ExceptionAdjuster.AdjustTypeEnum.None);
                continue;
              }
              popupMenuTools.Add(menuTool);
            }
          }
        }

        // Enabled and Visible are stored only when the attribute has a value, keeping any earlier
        // setting otherwise.
        XAttributeValue = ARoot.GetAttribute(ContainerEnabled);
        if (!Utils.IsEmpty(XAttributeValue))
          SetProperty(ContainerEnabled, XAttributeValue);
        XAttributeValue = ARoot.GetAttribute(ContainerVisible);
        if (!Utils.IsEmpty(XAttributeValue))
          SetProperty(ContainerVisible, XAttributeValue);

        // The raw element value is stored. The trimming and indent removal happen only in GetXml.
        XmlItem XServerFilter = ARoot.GetChild("ServerFilter");
        if (XServerFilter != null)
          SetProperty("BrowserLayout.ServerFilter", XServerFilter.Value);

        XmlItem XProperties = ARoot.GetChild("Properties");
        if (XProperties != null && !Utils.IsEmpty(XProperties.Value)) {
          // Windows and old Mac line breaks are normalised to "\n" before splitting, and empty
          // lines are removed; a line holding only spaces is kept and then fails the "=" check.
          string[] XLines = XProperties.Value.Replace(Environment.NewLine, "\n").Replace("\r", "\n").Split(new Char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
          foreach (string XLine in XLines) {
            // The line is split at the first "=" only, so "Caption = Hello = x" gives the key
            // "Caption" and the value "Hello = x".
            string[] XParts = XLine.Split(new Char[] { '=' }, 2);
            if (XParts.Length < 2)
              throw new Exception("Each line in 'Properties' tag value should have format 'Key = Value'!");
            // Written through the indexer after the typed values above, so a key repeated here
            // overwrites what the attributes set.
            this.Properties[XParts[0].Trim()] = XParts[1].Trim();
          }
        }
      } catch (Exception XException) {
        // The failure is both logged and recorded against SourceName, which may still hold the
        // value from before the call if the failure came first.
        Log.LogException(XException);

        dataSource.Provider.ExceptionAdjustCollector
          .RecordException(SourceName, string.Empty, string.Empty,
            Log.GetExceptionMessage(XException, true), "", ExceptionAdjuster.AdjustTypeEnum.None);
      }
    }
    #endregion
  }
}
