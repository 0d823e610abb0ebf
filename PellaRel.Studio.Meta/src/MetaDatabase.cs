using System.Collections.Generic;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Holds the database objects belonging to one data source, saved as children of a Database
    /// element.
    /// </summary>
    public class MetaDatabase
    {
        /// <summary>Источник данных, которому принадлежит база данных. </summary>    
        public MetaDataSource Source;

        /// <summary> Список информационных объектов (хдля хранения и выполнения) </summary>        
        public List<MetaDatabaseObject> DatabaseObjects;

        public MetaDatabase(MetaDataSource source)
        {
            Source = source;
            DatabaseObjects = new List<MetaDatabaseObject>();
        }

        /// <summary> Создает и возвращает фрагмента XML с информацией о базе данных </summary>
        /// <returns>Фрагмент с XML описанием базы данных</returns>      
        public XmlItem GetXml()
        {
            XmlItem result = new XmlItem("Database");

            foreach (var obj in DatabaseObjects)
                result.Add(obj.GetXml());

            return result;
        }

        /// <summary> Инициализирует код на основании XML </summary>
        /// <param name="ARoot">XML описание базы данных</param>
        public void SetXml(XmlItem ARoot)
        {

            // A data source without a Database element loads with no objects.
            if (ARoot == null)
                return;

            // Objects are appended to the existing list, which is not cleared first. Elements with
            // any other name are skipped.
            foreach (XmlItem objItem in ARoot.ChildItems)
            {
                if (Utils.SameText(objItem.Name, "DatabaseObject"))
                {
                    MetaDatabaseObject obj = new MetaDatabaseObject();
                    obj.SetXml(objItem);
                    DatabaseObjects.Add(obj);
                }
            }
        }
    }
}
