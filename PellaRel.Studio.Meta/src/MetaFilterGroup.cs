using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    /// <summary> Группа условий (часть выраджения фильтра) </summary>
    public class MetaFilterGroup : MetaFilterElement
    {
        /// <summary> Тип группы условий </summary>        
        public MetaFilterGroupType GroupType;

        /// <summary>
        /// Conditions and nested groups are kept in separate lists. Their combined order comes only
        /// from Index, through GetOrderedInnerElements.
        /// </summary>
        private List<MetaFilterCondition> Conditions;
        private List<MetaFilterGroup> InnerGroups;

        public MetaFilterGroup()
            : base()
        {
            Conditions = new List<MetaFilterCondition>();
            InnerGroups = new List<MetaFilterGroup>();
        }

        private MetaFilter parentFilter;
        public MetaFilter ParentFilter
        {
            get
            {
                return parentFilter;
            }
            // Setting the filter is pushed down to direct conditions and nested groups.
            set
            {
                parentFilter = value;
                foreach (MetaFilterCondition c in Conditions)
                    c.ParentFilter = parentFilter;
                foreach (MetaFilterGroup g in InnerGroups)
                    g.ParentFilter = parentFilter;
            }
        }

        /// <summary> Созадет и возврашает фрагмент XML описывающий группу условий </summary>
        /// <returns>Фрагмент с Xml описанием</returns>
        public XmlItem GetXml()
        {
            XmlItem result = new XmlItem("Group");
            
            result.SetAttribute("GroupType", GroupType.ToString());
            result.SetAttribute("Index", Index);

            XmlItem content = result.Add(new XmlItem("Content"));
          

            // Children are written in Index order with conditions and groups interleaved, so the
            // saved order matches the order shown.
            var items = GetOrderedInnerElements();

            foreach (MetaFilterElement item in items)
            {
                if (item is MetaFilterCondition) content.Add((item as MetaFilterCondition).GetXml());
                else content.Add((item as MetaFilterGroup).GetXml());
            }

            return result;
        }

        /// <summary> Инициализирует код на основании XML </summary>
        /// <param name="ARoot">XML описание условия</param>
        public void SetXml(XmlItem ARoot)
        {
            string indexAsString = ARoot.GetAttribute("Index", string.Empty);
            if (!Utils.IsEmpty(indexAsString))
            {
                // Convert.ToInt32 throws on a non-numeric Index. A missing Index leaves the
                // current value, 0 for a new group.
                Index = Convert.ToInt32(indexAsString);
            }

            string groupTypevalue = ARoot.GetAttribute("GroupType", string.Empty);
            if (!Utils.IsEmpty(groupTypevalue))
            {
                GroupType = (MetaFilterGroupType)Enum.Parse(typeof(MetaFilterGroupType), groupTypevalue);
            }
            else
            {
                // With no GroupType attribute the group defaults to AND.
                GroupType = MetaFilterGroupType.GroupAND;
            }

            Conditions.Clear();
            InnerGroups.Clear();

            XmlItem contents = ARoot.GetChild("Content");
            if (!Utils.IsNull(contents))
            {
                foreach (XmlItem conditionItem in contents.ChildItems)
                {
                    // Any child element not named Condition is parsed as a nested group.
                    if (Utils.SameText(conditionItem.Name, "Condition")) AddCondition(conditionItem);
                    else AddInnerGroup(conditionItem);
                }
            }
        }

        /// <summary> Добавляет условие фильтра, не входящее в группу внутренних условий</summary>
        /// <param name="ACondition">Xml описания условия</param>
        public void AddCondition(XmlItem ACondition)
        {
            MetaFilterCondition condition = new MetaFilterCondition();
            // ParentFilter is set before SetXml so the condition can resolve the filter while
            // loading.
            condition.ParentFilter = parentFilter;
            condition.SetXml(ACondition);
            Conditions.Add(condition);
        }

        /// <summary> Добавляет условие фильтра, не входящее в группу внутренних условий</summary>
        /// <param name="ACondition">Xml описания условия</param>
        public void AddCondition(MetaFilterCondition ACondition)
        {
            ACondition.ParentFilter = parentFilter;
            Conditions.Add(ACondition);
        }

        /// <summary> Добавляет группу внутренних условий</summary>
        /// <param name="AGroup">Xml описания условия</param>
        public void AddInnerGroup(XmlItem AGroup)
        {

            MetaFilterGroup group = new MetaFilterGroup();
            // If ParentFilter is assigned later, the setter passes it down to nested groups.
            group.ParentFilter = parentFilter;
            group.SetXml(AGroup);
            InnerGroups.Add(group);
        }

        /// <summary> Добавляет группу внутренних условий</summary>
        /// <param name="AGroup">группа</param>
        public void AddInnerGroup(MetaFilterGroup AGroup)
        {
            AGroup.ParentFilter = parentFilter;
            InnerGroups.Add(AGroup);
        }

        /// <summary> Возвражает упорядоченные внутренние группы и усвловия (по полю индекса) </summary>
        public List<MetaFilterElement> GetOrderedInnerElements()
        {
            // Union removes duplicates, so the same object added twice appears once. Elements with
            // equal Index keep their relative order because OrderBy is stable.
            var items = InnerGroups.Select(g => g as MetaFilterElement).Union(Conditions.Select(c => c as MetaFilterElement));
            return items.OrderBy(i => i.Index).ToList();
        }

        /// <summary> Если внутренние группы содержат группы условий или группы отсуттвуют, возращает все входящие в нее условия в виде одномерного массива </summary>
        /// <returns>Список всех условий, которые входят в данную группу вопросов</returns>
        public List<MetaFilterCondition> GetGroupConditions()
        {
            // Recursive flattening of conditions from all nesting levels. Union again drops
            // repeated references.
            var result = Conditions.Union(InnerGroups.SelectMany(gr => gr.GetGroupConditions()));
            return result.ToList<MetaFilterCondition>();
        }

        /// <summary> Возвращает человекопонятное имя для броузера </summary>
        public override string ToString()
        {
            return string.Format("Filter Group {0}", Index);
        }
    }
}
