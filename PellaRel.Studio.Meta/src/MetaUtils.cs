using System.Reflection;

namespace PellaRel.Studio.Meta
{
    public static class MetaUtils
    {
        /// <summary>
        /// The broad data format a MetaType member is marked with by its DataFormat attribute;
        /// General when it has none.
        /// </summary>
        public static MetaDataFormat GetDataFormat(MetaType type)
        {
            FieldInfo field = typeof(MetaType).GetField(type.ToString());
            DataFormatAttribute attribute = field == null ? null : field.GetCustomAttribute<DataFormatAttribute>();
            return attribute == null ? MetaDataFormat.General : attribute.MetaDataFormat;
        }
    }
}
