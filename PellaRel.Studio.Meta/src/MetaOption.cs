/*
 * Holds an option's name, title, description and type name, and maps each field one-to-one onto
 * the attribute of the same name on an "Option" element.
 */
namespace PellaRel.Studio.Meta
{
    using PellaRel.Common;

    public class MetaOption
    {
        public string Name;

        public string Title;

        public string Description;

        public string TypeName;

        public XmlItem GetXml()
        {
            var xmlItem = new XmlItem("Option");
            _ = xmlItem.SetAttribute("Name", Name);
            _ = xmlItem.SetAttribute("Title", Title);
            _ = xmlItem.SetAttribute("Description", Description);
            _ = xmlItem.SetAttribute("TypeName", TypeName);
            return xmlItem;
        }

        /// <summary>
        /// Reads all four attributes with no fallback values and no check of the element's tag
        /// name.
        /// </summary>
        public void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute("Name");
            Title = ARoot.GetAttribute("Title");
            Description = ARoot.GetAttribute("Description");
            TypeName = ARoot.GetAttribute("TypeName");
        }
    }
}
