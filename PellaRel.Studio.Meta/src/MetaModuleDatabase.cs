/*
 * Serializes a module's database part as a Database element holding FieldTypes and Tables lists,
 * with each item handling its own element through GetXml and SetXml.
 */
using System;
using System.Collections;

using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    public class MetaModuleDatabase
    {
        public MetaFieldType[] FieldTypes;
        public MetaTable[] Tables;
        /// <summary>
        /// Both arrays must be non-null, because enumerating a null array throws.
        /// </summary>
        public XmlItem GetXml()
        {
            XmlItem XResult = new XmlItem("Database");

            XmlItem XFieldTypes = XResult.Add(new XmlItem("FieldTypes"));
            foreach (MetaFieldType fieldType in FieldTypes)
            {
                XFieldTypes.Add(fieldType.GetXml());
            }

            XmlItem XTables = XResult.Add(new XmlItem("Tables"));
            foreach (MetaTable table in Tables)
            {
                XTables.Add(table.GetXml());
            }

            return XResult;
        }

        /// <summary>
        /// Each list is read only when its element exists, and it then replaces the whole array; an
        /// absent list keeps the previous array. A child with an unexpected tag name throws before
        /// the array being built is assigned, but FieldTypes will already have been replaced if the
        /// failure comes while reading Tables.
        /// </summary>
        public void SetXml(XmlItem ARoot)
        {
            XmlItem XFieldTypes = ARoot.GetChild("FieldTypes");
            if (!Utils.IsNull(XFieldTypes))
            {
                ArrayList LFieldTypes = new ArrayList();
                foreach (XmlItem XFieldType in XFieldTypes.ChildItems)
                {
                    if (!Utils.SameStr(XFieldType.Name, "FieldType"))
                        throw new Exception(String.Format("Unexpected tag name '{0}'!", XFieldType.Name));
                    MetaFieldType LFieldType = new MetaFieldType();
                    LFieldType.SetXml(XFieldType);
                    LFieldTypes.Add(LFieldType);
                }
                FieldTypes = LFieldTypes.ToArray(typeof(MetaFieldType)) as MetaFieldType[];
            }

            XmlItem XTables = ARoot.GetChild("Tables");
            if (!Utils.IsNull(XTables))
            {
                ArrayList LTables = new ArrayList();
                foreach (XmlItem XTable in XTables.ChildItems)
                {
                    if (!Utils.SameStr(XTable.Name, "Table"))
                        throw new Exception(String.Format("Unexpected tag name '{0}'!", XTable.Name));
                    MetaTable LTable = new MetaTable();
                    LTable.SetXml(XTable);
                    LTables.Add(LTable);
                }
                Tables = LTables.ToArray(typeof(MetaTable)) as MetaTable[];
            }
        }
    }
}
