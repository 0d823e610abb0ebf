/*
 * Describes a named field type (length limits, format, default value, browser and editor
 * visibility) and round-trips it through an XmlItem element named "FieldType". GetXml and SetXml
 * use the same attribute names and matching fallbacks: Title falls back to Name, and the three
 * numeric limits fall back to -1 on both sides.
 */
using PellaRel.Common;
using System.Data.SqlClient;



namespace PellaRel.Studio.Meta
{
    public class MetaFieldType
    {
        public string Name;
        public string Title;
        /// <summary>
        /// -1 marks a limit as unset; SetXml passes -1 as the fallback when reading these
        /// attributes.
        /// </summary>
        public int MaxLength = -1;
        public int DecimalLength = -1;
        public int DecimalFraction = -1;
        public string Format;
        public string Default;
        public bool HideFromBrowser;
        public bool HideFromEditor;

        public XmlItem GetXml()
        {
            var ret = new XmlItem("FieldType");
            ret.SetAttribute("Name", Name);
            // Name is given as the fallback for Title, mirroring how SetXml reads it.
            ret.SetAttribute("Title", Title, Name);
            ret.SetAttribute("MaxLength", MaxLength);
            ret.SetAttribute("DecimalLength", DecimalLength);
            ret.SetAttribute("DecimalFraction", DecimalFraction);
            ret.SetAttribute("Format", Format);
            ret.SetAttribute("Default", Default);
            // Both flags are written with false as the default; SetXml reads a missing flag as
            // false.
            ret.SetAttribute("HideFromBrowser", HideFromBrowser, false);
            ret.SetAttribute("HideFromEditor", HideFromEditor, false);
            return ret;
        }

        public void SetXml(XmlItem ARoot)
        {
            // Name is read first because Title's fallback uses it: an element with Name="Amount"
            // and no Title attribute yields Title "Amount".
            Name = ARoot.GetAttribute("Name");
            Title = ARoot.GetAttribute("Title", Name);
            MaxLength = Utils.ToInt(ARoot.GetAttribute("MaxLength"), -1);
            DecimalLength = Utils.ToInt(ARoot.GetAttribute("DecimalLength"), -1);
            DecimalFraction = Utils.ToInt(ARoot.GetAttribute("DecimalFraction"), -1);
            Format = ARoot.GetAttribute("Format", string.Empty);
            Default = ARoot.GetAttribute("Default", string.Empty);
            // Two fallbacks apply: a missing attribute yields the text "false", and ToBool is also
            // passed false for any text it cannot turn into a bool.
            HideFromBrowser = Utils.ToBool(ARoot.GetAttribute("HideFromBrowser", "false"), false);
            HideFromEditor = Utils.ToBool(ARoot.GetAttribute("HideFromEditor", "false"), false);
        }
    }
}
