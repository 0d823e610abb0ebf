/*
 * Converts three lists of module name-and-version entries to and from an XmlItem tree. GetXml
 * builds a "Dependencies" element with "RequiredModules", "ExtensionModules" and
 * "AlternativeModules" children, and fills each with one "Module" element per entry from
 * MetaModuleVersion.GetXml. SetXml reads the same three groups from whatever root it is given. A
 * group that is absent leaves its array untouched, and a group that is present replaces it
 * wholesale. The groups are read in that fixed order, so an unexpected child tag throws after any
 * earlier groups have already been replaced.
 */
namespace PellaRel.Studio.Meta
{
    using System;
    using System.Collections;
    using PellaRel.Common;

    public class MetaModuleDependencies
    {
        public MetaModuleVersion[] RequiredModules;
        public MetaModuleVersion[] ExtensionModules;
        public MetaModuleVersion[] AlternativeModules;

        /// <summary>
        /// Expects all three arrays to be non-null, because each loop enumerates its array
        /// directly; an empty array still yields an empty group element.
        /// </summary>
        public XmlItem GetXml()
        {
            var item = new XmlItem("Dependencies");

            var requiredModulesItem = item.Add(new XmlItem("RequiredModules"));
            foreach (var metaModuleVersion in this.RequiredModules)
            {
                _ = requiredModulesItem.Add(metaModuleVersion.GetXml());
            }

            var extensionModulesItem = item.Add(new XmlItem("ExtensionModules"));
            foreach (var metaModuleVersion in this.ExtensionModules)
            {
                _ = extensionModulesItem.Add(metaModuleVersion.GetXml());
            }

            var alternativeModulesItem = item.Add(new XmlItem("AlternativeModules"));
            foreach (var metaModuleVersion in this.AlternativeModules)
            {
                _ = alternativeModulesItem.Add(metaModuleVersion.GetXml());
            }

            return item;
        }

        /// <summary>
        /// The root's own tag name is not checked; only the three named children are looked up.
        /// </summary>
        public void SetXml(XmlItem ARoot)
        {
            var item1 = ARoot.GetChild("RequiredModules");
            if (!Utils.IsNull(item1))
            {
                var arrayList = new ArrayList();
                // Children are collected in document order into an untyped list, and the first one
                // not named "Module" stops the whole read.
                foreach (XmlItem childItem in item1.ChildItems)
                {
                    if (!Utils.SameStr(childItem.Name, "Module"))
                    {
                        throw new Exception(string.Format("Unexpected tag name '{0}'!", (object)childItem.Name));
                    }

                    var moduleVersion = new MetaModuleVersion();
                    moduleVersion.SetXml(childItem);
                    _ = arrayList.Add(moduleVersion);
                }

                // Converting through the element type gives a typed array; an empty group produces
                // a zero-length array rather than null.
                this.RequiredModules = arrayList.ToArray(typeof(MetaModuleVersion)) as MetaModuleVersion[];
            }

            var item2 = ARoot.GetChild("ExtensionModules");
            if (!Utils.IsNull(item2))
            {
                var arrayList = new ArrayList();
                foreach (XmlItem childItem in item2.ChildItems)
                {
                    if (!Utils.SameStr(childItem.Name, "Module"))
                    {
                        throw new Exception(string.Format("Unexpected tag name '{0}'!", (object)childItem.Name));
                    }

                    var moduleVersion = new MetaModuleVersion();
                    moduleVersion.SetXml(childItem);
                    _ = arrayList.Add(moduleVersion);
                }

                this.ExtensionModules = arrayList.ToArray(typeof(MetaModuleVersion)) as MetaModuleVersion[];
            }

            var item3 = ARoot.GetChild("AlternativeModules");
            if (!Utils.IsNull(item3))
            {
                var arrayList = new ArrayList();
                foreach (XmlItem childItem in item3.ChildItems)
                {
                    if (!Utils.SameStr(childItem.Name, "Module"))
                    {
                        throw new Exception(string.Format("Unexpected tag name '{0}'!", (object)childItem.Name));
                    }

                    var moduleVersion = new MetaModuleVersion();
                    moduleVersion.SetXml(childItem);
                    _ = arrayList.Add(moduleVersion);
                }

                this.AlternativeModules = arrayList.ToArray(typeof(MetaModuleVersion)) as MetaModuleVersion[];
            }
        }
    }
}
