using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// A parameter of a data source rule. Filter operands copy Name and Title from it and keep
    /// their own Value.
    /// </summary>
    public class MetaDataSourceRuleParam
    {
        /// <summary> Имя параметра правила </summary>
        public string Name { get; set; }

        /// <summary> Заголовок параметра </summary>
        public string Title { get; set; }

        public XmlItem GetXml()
        {
            XmlItem result = new XmlItem("Parameter");

            result.SetAttribute("Name", Name);
            // Title is omitted when it equals Name; SetXml falls back to Name.
            if (!Utils.SameText(Name, Title))
                result.SetAttribute("Title", Title);

            return result;
        }

        public void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute("Name", string.Empty);
            Title = ARoot.GetAttribute("Title", Name);
        }
    }
}
