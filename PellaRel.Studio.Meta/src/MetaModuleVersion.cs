/*
 * Holds a module name and version and maps them onto a "Module" element's Name and Version
 * attributes.
 */
namespace PellaRel.Studio.Meta
{
    using PellaRel.Common;

    public class MetaModuleVersion
    {
        public string Name;

        public string Version;

        public XmlItem GetXml()
        {
            var xmlItem = new XmlItem("Module");
            _ = xmlItem.SetAttribute("Name", Name);
            _ = xmlItem.SetAttribute("Version", Version);
            return xmlItem;
        }

        public void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute("Name");
            // Version is read with an explicit empty-string fallback; Name uses the overload
            // without one.
            Version = ARoot.GetAttribute("Version", "");
        }
    }
}
