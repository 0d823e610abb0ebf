/*
 * Describes one conditional formatting rule: which field and operator with an expression trigger
 * it, and the font, colours and style flags to apply, optionally to the whole row. GetXml and
 * SetXml round-trip these values as attributes of a LayoutFormatConditional element. The owning
 * source's OverrideMode changes only how the boolean attributes are written.
 */
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    public class MetaLayoutFormatConditional
    {
        private MetaDataSource source;
        public MetaDataSource Source {
            get{ return source; } }

        public bool IsApplyRow = false;
        public string FieldName = string.Empty;
        public string Operator = string.Empty;
        public string Expression = string.Empty;
        public string Font = string.Empty;

        public string TextColor = string.Empty;
        public string BackColor = string.Empty;

        public bool IsBold = false;
        public bool IsItalic = false;
        public bool IsUnderline = false;
        public bool IsStrikeOut = false;

        /// <summary>
        /// The source is fixed here and only readable afterwards. GetXml reads Source.OverrideMode,
        /// so it must be non-null before saving.
        /// </summary>
        public MetaLayoutFormatConditional(MetaDataSource Source)
        {
            source = Source;
        }

        public XmlItem GetXml()
        {
            // For an inheriting source, the boolean attributes below get a null third argument
            // instead of false.
            bool inherited = Utils.SameText(Source.OverrideMode, "Inherit");

            XmlItem result = new XmlItem("LayoutFormatConditional");

            result.SetAttribute("IsApplyRow", IsApplyRow, inherited ? (bool?)null : false);
            result.SetAttribute("FieldName", FieldName);
            result.SetAttribute("Operator", Operator);
            result.SetAttribute("Expression", Expression);
            result.SetAttribute("TextColor", TextColor);
            result.SetAttribute("Font", Font);
            result.SetAttribute("BackColor", BackColor);

            result.SetAttribute("IsBold", IsBold, inherited ? (bool?)null : false);
            result.SetAttribute("IsItalic", IsItalic, inherited ? (bool?)null : false);
            result.SetAttribute("IsUnderline", IsUnderline, inherited ? (bool?)null : false);
            result.SetAttribute("IsStrikeOut", IsStrikeOut, inherited ? (bool?)null : false);

            return result;
        }

        public void SetXml(XmlItem ARoot)
        {
            // Each boolean flag reads as false when its attribute is absent, matching the false
            // passed to GetXml for non-inheriting sources. FieldName and Operator are read without
            // an explicit default, unlike the other strings.
            IsApplyRow = Utils.ToBool(ARoot.GetAttribute("IsApplyRow", "false"));
            FieldName = ARoot.GetAttribute("FieldName");
            Operator = ARoot.GetAttribute("Operator");
            Expression = ARoot.GetAttribute("Expression", string.Empty);
            Font = ARoot.GetAttribute("Font", string.Empty);
            TextColor = ARoot.GetAttribute("TextColor", string.Empty);
            BackColor = ARoot.GetAttribute("BackColor", string.Empty);
            IsBold = Utils.ToBool(ARoot.GetAttribute("IsBold", "false"));
            IsItalic = Utils.ToBool(ARoot.GetAttribute("IsItalic", "false"));
            IsUnderline = Utils.ToBool(ARoot.GetAttribute("IsUnderline", "false"));
            IsStrikeOut = Utils.ToBool(ARoot.GetAttribute("IsStrikeOut", "false"));
        }
    }
}
