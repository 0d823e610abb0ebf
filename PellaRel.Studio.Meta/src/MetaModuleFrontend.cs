/*
 * Converts a module's source and binary entry lists to and from an XmlItem tree, following the
 * same pattern as the dependencies class. GetXml writes a "Frontend" element holding "Sources" and
 * "Binaries" groups, built from each entry's own GetXml. SetXml rebuilds an array only for a group
 * that is present under the root. It throws on the first child whose tag is not "Source" or
 * "Binary" respectively, and by then Sources may already have been replaced.
 */
namespace PellaRel.Studio.Meta
{
    using System;
    using System.Collections;
    using PellaRel.Common;

    public class MetaModuleFrontend
    {
        public MetaModuleSource[] Sources;
        public MetaModuleBinary[] Binaries;

        /// <summary>
        /// Both arrays must be non-null, since they are enumerated without a check.
        /// </summary>
        public XmlItem GetXml()
        {
            var item = new XmlItem("Frontend");

            var sourcesItem = item.Add(new XmlItem("Sources"));
            foreach (var source in this.Sources)
            {
                _ = sourcesItem.Add(source.GetXml());
            }

            var binariesItem = item.Add(new XmlItem("Binaries"));
            foreach (var binary in this.Binaries)
            {
                _ = binariesItem.Add(binary.GetXml());
            }

            return item;
        }

        public void SetXml(XmlItem ARoot)
        {
            var item1 = ARoot.GetChild("Sources");
            if (!Utils.IsNull(item1))
            {
                var arrayList = new ArrayList();
                foreach (XmlItem childItem in item1.ChildItems)
                {
                    if (!Utils.SameStr(childItem.Name, "Source"))
                    {
                        throw new Exception(string.Format("Unexpected tag name '{0}'!", (object)childItem.Name));
                    }

                    var metaModuleSource = new MetaModuleSource();
                    metaModuleSource.SetXml(childItem);
                    _ = arrayList.Add(metaModuleSource);
                }

                this.Sources = arrayList.ToArray(typeof(MetaModuleSource)) as MetaModuleSource[];
            }

            // An absent Binaries group keeps the current array; a present but empty one yields a
            // zero-length array.
            var item2 = ARoot.GetChild("Binaries");
            if (!Utils.IsNull(item2))
            {
                var arrayList = new ArrayList();
                foreach (XmlItem childItem in item2.ChildItems)
                {
                    if (!Utils.SameStr(childItem.Name, "Binary"))
                    {
                        throw new Exception(string.Format("Unexpected tag name '{0}'!", (object)childItem.Name));
                    }

                    var metaModuleBinary = new MetaModuleBinary();
                    metaModuleBinary.SetXml(childItem);
                    _ = arrayList.Add(metaModuleBinary);
                }

                // The order of the children in the XML becomes the order in the array.
                this.Binaries = arrayList.ToArray(typeof(MetaModuleBinary)) as MetaModuleBinary[];
            }
        }
    }
}
