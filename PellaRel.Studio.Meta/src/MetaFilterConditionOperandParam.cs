/*
 * Holds one rule parameter of a filter operand: its name, title, value and whether the user is
 * asked for it. GetXml omits values that SetXml restores by default. RuleParam is not serialized
 * and is linked by the owning operand's synchronisation.
 */
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    public class MetaFilterConditionOperandParam
    {
        /// <summary> Имя параметра правила </summary>        
        public string Name { get; set; }

        /// <summary> Заголовок  параметра </summary>        
        public string Title { get; set; }

        /// <summary> Значение  параметра </summary>            
        public string Value { get; set; }

        /// <summary> Признак того, что знаечние параметра будет запрошено у пользователя</summary>       
        public bool Requested { get; set; }

        /// <summary> Параметр правила </summary>       
        public MetaDataSourceRuleParam RuleParam { get; set; }

        public MetaFilterConditionOperandParam()
        {
            Name = string.Empty;
            Title = string.Empty;
            Value = string.Empty;
            Requested = false;
            RuleParam = null;
        }

        public XmlItem GetXml()
        {
            XmlItem result = new XmlItem("Parameter");

            result.SetAttribute("Name", Name);
            // Title is omitted when it equals Name, and SetXml falls back to Name for a missing
            // Title, so the round trip restores it.
            if (!Utils.SameText(Name, Title))
            {
                result.SetAttribute("Title", Title);
            }
            // An empty Value and a false Requested are omitted, and SetXml reads them back as
            // empty and false.
            if (!Utils.IsEmpty(Value))
            {
                result.SetAttribute("Value", Value);
            }
            if (Requested)
            {
                result.SetAttribute("Requested", true);
            }

            return result;
        }

        public void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute("Name");
            Title = ARoot.GetAttribute("Title", Name);
            Value = ARoot.GetAttribute("Value", string.Empty);
            // A missing Requested attribute becomes false.
            Requested = Utils.ToBool(ARoot.GetAttribute("Requested"), false);
        }
    }
}
