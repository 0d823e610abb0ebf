/*
 * Describes one operand of a filter condition, which is either a plain Value or a Rule with named
 * parameters. Assigning a different Rule calls SyncRuleParameters, which aligns Params with the
 * rule's parameter definitions. GetXml and SetXml round-trip Value, Type and the parameter list,
 * but SetXml leaves Rule unset. Loaded parameters therefore have no RuleParam link until a rule is
 * assigned or SyncRuleParameters is called. IsValid checks either the parameters or Value,
 * depending on Type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
  public  class MetaFilterConditionOperand
    {
        public string Value { get; set; }

         /// <summary>
         /// A new operand is a plain value until SetXml or a caller changes Type.
         /// </summary>
         public MetaFilterConditionOperandType Type = MetaFilterConditionOperandType.Value;
         public List<MetaFilterConditionOperandParam> Params;

         private MetaDataSourceRule originalRule;
         public MetaDataSourceRule Rule
         {
             get
             {
                 return originalRule;
             }
             set
             {
                 // The comparison is by reference, so reassigning the same rule does not resync.
                 // After SetXml reloads Params under an unchanged rule, call SyncRuleParameters
                 // directly to relink RuleParam.
                 if (!ReferenceEquals(value, originalRule))
                 {
                     originalRule = value;
                     SyncRuleParameters();
                 }
             }
         }

         private MetaField originalField;
         public MetaField Field
         {
             get
             {
                 return originalField;
             }
             set
             {
                 if (!ReferenceEquals(value, originalField))
                 {
                     // Unlike Rule, changing Field has no side effects.
                     originalField = value;
                 }
             }
         }

         public MetaFilterConditionOperand()
            : base()
         {
             this.Value = string.Empty;
             this.Params = new List<MetaFilterConditionOperandParam>();
             this.originalRule = null;
             this.originalField = null;
         }

        public XmlItem GetXml()
        {
            return GetXml("Operand");
        }

        public XmlItem GetXml(string itemName)
        {
            var result = new XmlItem(itemName);

            result.SetAttribute("Value", Value);
            result.SetAttribute("Type", Type.ToString());

            // The Parameters child is written only when there is at least one parameter.
            if (Params.Count > 0)
            {
                XmlItem parametersItem = result.Add(new XmlItem("Parameters"));
                foreach(var param in Params)
                {
                    parametersItem.Add(param.GetXml());
                }
            }

            return result;
        }

        public void SetXml(XmlItem ARoot)
        {
            Value = ARoot.GetAttribute("Value");

            string operandTypeValue = ARoot.GetAttribute("Type");
            // A missing Type attribute keeps the current Type. Enum.Parse throws on a name that is
            // not a member of MetaFilterConditionOperandType.
            if (!Utils.IsEmpty(operandTypeValue))
            {
                Type = (MetaFilterConditionOperandType)Enum.Parse(typeof(MetaFilterConditionOperandType), operandTypeValue);
            }

            // Params is cleared for every type, and parameters are read back only for Rule
            // operands. A Parameters child under a Value operand is ignored.
            Params.Clear();
            if (Type == MetaFilterConditionOperandType.Rule)
            {
                XmlItem paramsItem = ARoot.GetChild("Parameters");
                if (!Utils.IsNull(paramsItem))
                {
                    foreach (XmlItem param in paramsItem.ChildItems)
                    {
                        MetaFilterConditionOperandParam filterOperandPArm = new MetaFilterConditionOperandParam();
                        filterOperandPArm.SetXml(param);
                        Params.Add(filterOperandPArm);
                    }
                }
            }
        }

        public bool IsValid()
        {
            // A Rule operand with zero parameters is valid. A parameter fails only when its Value
            // is empty and it is not Requested, so an empty Value with Requested true still
            // passes.
            if (Type == MetaFilterConditionOperandType.Rule)
            {
                foreach (MetaFilterConditionOperandParam param in Params)
                {
                    if (Utils.IsEmpty(param.Value) && (!param.Requested))
                    {
                        return false;
                    }
                }
                return true;
            }

            // A non-rule operand needs a non-empty Value.
            return !Utils.IsEmpty(Value);
        }

        public void SyncRuleParameters()
        {
            if (Utils.IsNull(Rule))
            {
                Params.Clear();
            }
            else
            {
                 // Iterating backwards lets RemoveAt drop entries without skipping the next one.
                 // Parameters found in the rule are relinked, and the rest are removed.
                 for (int i = Params.Count - 1; i >= 0; i--)
                 {
                     MetaDataSourceRuleParam paramDef = Rule.GetParameterByName(Params[i].Name);

                     if (!Utils.IsNull(paramDef))
                     {
                         Params[i].RuleParam = paramDef;
                     }
                     else
                     {
                         Params.RemoveAt(i);
                     }
                 }

                // Appends a parameter for each rule parameter not yet present, in rule order and
                // with an empty Value. For example, Params {A, X} with a rule {A, B} becomes {A,
                // B}. The loop enumerates Rule.Params, not Params, so adding inside it is allowed.
                foreach (var paramDef in Rule.Params.Where(p => Utils.IsNull(GetParameterByName(p.Name))))
                {
                    MetaFilterConditionOperandParam paramOperandParam = new MetaFilterConditionOperandParam();
                    paramOperandParam.RuleParam = paramDef;
                    paramOperandParam.Name = paramDef.Name;
                    paramOperandParam.Title = paramDef.Title;
                    Params.Add(paramOperandParam);
                }
            }
        }

        public void Clear()
        {
            Value = string.Empty;
            Type = MetaFilterConditionOperandType.Value;
            Params.Clear();
            // Setting Rule to null runs SyncRuleParameters only if a rule was set, which clears
            // Params again.
            Rule = null;
            Field = null;
        }

        /// <summary> Возвращает парметр правила по имени </summary>
        /// <param name="name">переданный параметр</param>
        public MetaFilterConditionOperandParam GetParameterByName(string name)
        {
            // Returns the first parameter with a matching name, or null if there is none.
            return Params.Where(p => Utils.SameText(p.Name, name)).FirstOrDefault();
        }
    }
}
