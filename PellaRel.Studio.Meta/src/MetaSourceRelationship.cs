/*
 * Converts a list of child-source entries to and from an XmlItem tree. MetaSourceRelationship
 * writes a "Relationship" element whose "ChildSources" group holds one "ChildSource" element per
 * entry. It reads that group back and throws on any other child tag. Each
 * MetaSourceRelationshipChildSource maps its name, title, two key field aliases and two skip flags
 * onto attributes of its own element.
 */
namespace PellaRel.Studio.Meta
{
    using System;
    using System.Collections;
    using PellaRel.Common;

    public class MetaSourceRelationship
    {
        public MetaSourceRelationshipChildSource[] ChildSources;

        /// <summary>
        /// Starting with an empty array lets GetXml run on a new instance and write an empty group.
        /// </summary>
        public MetaSourceRelationship()
        {
            ChildSources = new MetaSourceRelationshipChildSource[0];
        }

        public XmlItem GetXml()
        {
            var xmlItem = new XmlItem("Relationship");
            var childSourcesItem = xmlItem.Add(new XmlItem("ChildSources"));
            foreach (var childSource in this.ChildSources)
            {
                _ = childSourcesItem.Add(childSource.GetXml());
            }

            return xmlItem;
        }

        public void SetXml(XmlItem ARoot)
        {
            var childItem1 = ARoot.GetChild("ChildSources");
            // An absent ChildSources group keeps the current array; a present group replaces it,
            // in document order.
            if (!Utils.IsNull(childItem1))
            {
                var arrayList = new ArrayList();
                foreach (XmlItem childItem2 in childItem1.ChildItems)
                {
                    if (!Utils.SameStr(childItem2.Name, "ChildSource"))
                    {
                        throw new Exception(string.Format("Unexpected tag name '{0}'!", (object)childItem2.Name));
                    }

                    var childSource = new MetaSourceRelationshipChildSource();
                    childSource.SetXml(childItem2);
                    _ = arrayList.Add(childSource);
                }

                ChildSources = arrayList.ToArray(typeof(MetaSourceRelationshipChildSource)) as MetaSourceRelationshipChildSource[];
            }
        }
    }

    public class MetaSourceRelationshipChildSource
    {
        public string Name;
        public string Title = string.Empty;
        public string ForeignKeyFieldAlias;
        public string MasterKeyFieldAlias;
        public bool SkipCopy;
        public bool SkipCascadeDelete;

        /// <summary>
        /// Both flags are written with false as the third argument, the same value SetXml falls
        /// back to when reading them.
        /// </summary>
        public XmlItem GetXml()
        {
            var xmlItem = new XmlItem("ChildSource");
            _ = xmlItem.SetAttribute("Name", Name);
            _ = xmlItem.SetAttribute("Title", Title);
            _ = xmlItem.SetAttribute("ForeignKeyFieldAlias", ForeignKeyFieldAlias);
            _ = xmlItem.SetAttribute("MasterKeyFieldAlias", MasterKeyFieldAlias);
            _ = xmlItem.SetAttribute("SkipCopy", SkipCopy, false);
            _ = xmlItem.SetAttribute("SkipCascadeDelete", SkipCascadeDelete, false);
            return xmlItem;
        }

        public void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute("Name");
            // Title falls back to an empty string, matching its initializer; the flags are parsed
            // through Utils.ToBool with false as the default, so a missing attribute reads as
            // false.
            Title = ARoot.GetAttribute("Title", string.Empty);
            ForeignKeyFieldAlias = ARoot.GetAttribute("ForeignKeyFieldAlias");
            MasterKeyFieldAlias = ARoot.GetAttribute("MasterKeyFieldAlias");
            SkipCopy = Utils.ToBool(ARoot.GetAttribute("SkipCopy"), false);
            SkipCascadeDelete = Utils.ToBool(ARoot.GetAttribute("SkipCascadeDelete"), false);
        }
    }
}
