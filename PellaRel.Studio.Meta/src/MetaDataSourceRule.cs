using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// A named rule of a data source: an expression that filter operands of type Rule call by Name,
    /// with the parameters the operand fills in. Saved as a child of the source's Rules element.
    /// </summary>
    public class MetaDataSourceRule
    {
        /// <summary> Имя правила (уникально без учета регистра) </summary>
        public string Name { get; set; }

        public MetaDataSourceRuleType Type { get; set; }

        public MetaDataSourceRuleScope Scope { get; set; }

        public MetaDataSourceRuleResultType ResultType { get; set; }

        /// <summary> Тело правила (выражение) </summary>
        public string Expression { get; set; }

        private List<MetaDataSourceRuleParam> parameters = new List<MetaDataSourceRuleParam>();
        public IEnumerable<MetaDataSourceRuleParam> Params { get { return parameters; } }

        public MetaDataSourceRule()
        {
            Name = string.Empty;
            Expression = string.Empty;
        }

        /// <summary> Возвращает параметр правила по имени или null </summary>
        public MetaDataSourceRuleParam GetParameterByName(string name)
        {
            return parameters.FirstOrDefault(p => Utils.SameText(p.Name, name));
        }

        public XmlItem GetXml()
        {
            XmlItem result = new XmlItem("Rule");

            result.SetAttribute("Name", Name);
            result.SetAttribute("Type", Type, MetaDataSourceRuleType.Value);
            result.SetAttribute("Scope", Scope, MetaDataSourceRuleScope.Single);
            result.SetAttribute("ResultType", ResultType, MetaDataSourceRuleResultType.Number);
            result.Add(new XmlItem("Expression", Expression));
            if (parameters.Count > 0)
            {
                XmlItem parametersItem = result.Add(new XmlItem("Parameters"));
                foreach (MetaDataSourceRuleParam param in parameters)
                    parametersItem.Add(param.GetXml());
            }

            return result;
        }

        /// <summary>
        /// Missing enum attributes take the first member; an unknown name makes Enum.Parse throw.
        /// </summary>
        public void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute("Name", string.Empty);
            Type = (MetaDataSourceRuleType)Enum.Parse(typeof(MetaDataSourceRuleType), ARoot.GetAttribute("Type", MetaDataSourceRuleType.Value.ToString()), true);
            Scope = (MetaDataSourceRuleScope)Enum.Parse(typeof(MetaDataSourceRuleScope), ARoot.GetAttribute("Scope", MetaDataSourceRuleScope.Single.ToString()), true);
            ResultType = (MetaDataSourceRuleResultType)Enum.Parse(typeof(MetaDataSourceRuleResultType), ARoot.GetAttribute("ResultType", MetaDataSourceRuleResultType.Number.ToString()), true);
            XmlItem expressionItem = ARoot.GetChild("Expression");
            Expression = Utils.IsNull(expressionItem) ? string.Empty : expressionItem.Value ?? string.Empty;

            parameters.Clear();
            XmlItem parametersItem = ARoot.GetChild("Parameters");
            if (!Utils.IsNull(parametersItem))
            {
                foreach (XmlItem paramItem in parametersItem.ChildItems)
                {
                    MetaDataSourceRuleParam param = new MetaDataSourceRuleParam();
                    param.SetXml(paramItem);
                    parameters.Add(param);
                }
            }
        }
    }
}
