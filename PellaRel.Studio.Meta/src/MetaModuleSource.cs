/*
 * Holds one named source entry, writes it as a "Source" element with Name and FileName attributes,
 * and reads the same two attributes back in SetXml.
 */
namespace PellaRel.Studio.Meta
{
    using PellaRel.Common;

    public class MetaModuleSource
    {
        public string Name;

        public string FileName;

        public XmlItem GetXml()
        {
            var xmlItem = new XmlItem("Source");
            _ = xmlItem.SetAttribute("Name", Name);
            _ = xmlItem.SetAttribute("FileName", FileName);
            return xmlItem;
        }

        public void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute("Name");
            FileName = ARoot.GetAttribute("FileName");
        }
    }
}
