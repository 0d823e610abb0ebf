/*
 * Holds one server filter template string and stores it as the text value of a
 * ServerFilterTemplate XML element.
 */
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    public class MetaBrowserServerFilterTemplate
    {
        public string Value = string.Empty;

        public MetaBrowserServerFilterTemplate(string value)
        {
            Value = value;
        }

        public MetaBrowserServerFilterTemplate()
        {
        }

        public XmlItem GetXml()
        {
            return new XmlItem("ServerFilterTemplate") { Value = this.Value };
        }

        public void SetXml(XmlItem ARoot)
        {
            // A null element value loads as an empty string, so Value is never null after loading.
            Value = ARoot.Value ?? string.Empty;
        }
    }
}
