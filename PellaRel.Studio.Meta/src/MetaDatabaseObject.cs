using System;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// A named database object whose body text is stored as the element's text content rather than
    /// as an attribute.
    /// </summary>
    public class MetaDatabaseObject
    {
        /// <summary> Имя информационного объекта </summary>        
        public string Name { get; set; }

        /// <summary> Тип информационного объекта </summary>        
        public string Type { get; set; }

        /// <summary> Тело информационного объекта </summary>        
        public string BodyText { get; set; }

        public MetaDatabaseObject() : base()
        {
        }

        /// <summary> Создает и возвращает фрагмента XML с информацией о таблице </summary>
        /// <returns>Фрагмент с XML описанием таблицы</returns>      
        public XmlItem GetXml()
        {
            XmlItem result = new XmlItem("DatabaseObject");

            result.SetAttribute("Name", Name);
            result.SetAttribute("Type", Type);
            result.Value = BodyText;

            return result;
        }

        /// <summary> Инициализирует код на основании XML </summary>
        /// <param name="ARoot">XML описание таблицы</param>
        public void SetXml(XmlItem ARoot)
        {
            Name = ARoot.GetAttribute("Name");
            Type = ARoot.GetAttribute("Type");
            // An element with no text loads as an empty body, never null.
            BodyText = ARoot.Value ?? string.Empty;
        }
    }
}
