using System;
using System.Collections.Generic;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Параметры поисковой панели.
    /// </summary>
    public class MetaSourceSearcher
    {
        #region Constants

        /// <summary>
        /// Префикс наименования параметров базового поиска.
        /// </summary>
        public const string SearchPanel = "SearchPanel.";
        /// <summary>
        /// Высота поискового поля.
        /// </summary>
        public const string SearchPanelSizeHeight = "SearchPanel.Size.Height";

        /// <summary>
        /// Префикс наименования параметров базового поиска.
        /// </summary>
        public const string BasicSearch = "BasicSearch.";
        /// <summary>
        /// Координата X верхнего левого угла поискового поля.
        /// </summary>
        public const string BasicSearchLocationX = "BasicSearch.Location.X";
        /// <summary>
        /// Координата Y верхнего левого угла поискового поля.
        /// </summary>
        public const string BasicSearchLocationY = "BasicSearch.Location.Y";
        /// <summary>
        /// Высота поискового поля.
        /// </summary>
        public const string BasicSearchSizeHeight = "BasicSearch.Size.Height";
        /// <summary>
        /// Ширина поискового поля.
        /// </summary>
        public const string BasicSearchSizeWidth = "BasicSearch.Size.Width";

        /// <summary>
        /// Префикс наименования параметров сложного поиска.
        /// </summary>
        public const string AdvancedSearch = "AdvancedSearch.";
        /// <summary>
        /// Координата X верхнего левого угла поискового поля.
        /// </summary>
        public const string AdvancedSearchLocationX = "AdvancedSearch.Location.X";
        /// <summary>
        /// Координата Y верхнего левого угла поискового поля.
        /// </summary>
        public const string AdvancedSearchLocationY = "AdvancedSearch.Location.Y";
        /// <summary>
        /// Высота поискового поля.
        /// </summary>
        public const string AdvancedSearchSizeHeight = "AdvancedSearch.Size.Height";
        /// <summary>
        /// Ширина поискового поля.
        /// </summary>
        public const string AdvancedSearchSizeWidth = "AdvancedSearch.Size.Width";

        #endregion

        /// <summary>
        /// Сущность, которой принадлежит этот набор параметров.
        /// </summary>
        public MetaDataSource DataSource;
        /// <summary>
        /// Все контейнеры для распознания и подготовки.
        /// </summary>
        public List<MetaEditorContainer> Containers;
        /// <summary>
        /// Все поля для распознания и подготовки.
        /// </summary>
        public List<MetaField> Fields;
        /// <summary>
        /// Флаг, указывющий, что необходимо распознать поля для базового поиска или сложного поиска.
        /// </summary>
        public bool IsAdvanced;

        /// <summary>
        /// Создает новый набор страметров поисковой панелиы для сущности.
        /// </summary>
        /// <param name="dataSource">Сущность, которой принадлежит этот набор.</param>
        public MetaSourceSearcher(MetaDataSource dataSource)
        {
            DataSource = dataSource;
            Containers = new List<MetaEditorContainer>();
            Fields = new List<MetaField>();
            IsAdvanced = false;
        }

        /// <summary>
        /// Возвращает XML-элемент с параметрами поисковой панели.
        /// </summary>
        /// <returns>XML-элемент с параметрами поисковой панели.</returns>
        public XmlItem GetXml()
        {
            // Fields are ordered by a key built from BasicSearch X, BasicSearch Y and ID, each
            // padded to five digits, so string order matches numeric order; for example X "12", Y
            // "3", ID "7" gives "00012:00003:00007". The basic-search location is used for both
            // basic and advanced output.
            SortedList<string, MetaField> orderedFields = new SortedList<string, MetaField>();
            foreach (MetaField field in this.Fields)
            {
                // SortedList.Add throws on a duplicate key, so two fields with the same position
                // and ID cannot both be listed. A value longer than five characters is not padded
                // and breaks the numeric order.
                orderedFields.Add(field.GetProperty(BasicSearchLocationX).PadLeft(5, '0') + ":" + field.GetProperty(BasicSearchLocationY).PadLeft(5, '0') + ":" + field.ID.PadLeft(5, '0'), field);
            }

            // IsAdvanced chooses the root element name and the MetaField section written for every
            // field; the ordering is the same in both branches.
            if (IsAdvanced)
            {
                XmlItem result = new XmlItem("AdvancedSeacher");
                XmlItem xmlControls = result.Add(new XmlItem("Controls"));
                ICollection<MetaField> fieldsForSort = orderedFields.Values;
                foreach (MetaField field in fieldsForSort)
                {
                    xmlControls.Add(field.GetXml(MetaField.XmlSection.AdvancedSearcher));
                }
                return result;
            }
            else
            {
                XmlItem result = new XmlItem("Searcher");
                XmlItem xmlControls = result.Add(new XmlItem("Controls"));
                ICollection<MetaField> fieldsForSort = orderedFields.Values;
                foreach (MetaField field in fieldsForSort)
                {
                    xmlControls.Add(field.GetXml(MetaField.XmlSection.BasicSearcher));
                }
                return result;
            }
        }
        /// <summary>
        /// Устанавливает XML-элемент Searcher как набор параметров поисковой панели.
        /// </summary>
        /// <param name="ARoot">XML-элемент виде Searcher.</param>
        public void SetXml(XmlItem ARoot)
        {
            // Without a Controls child nothing is read, and Fields keeps whatever it already held.
            XmlItem xmlControls = ARoot.GetChild("Controls");
            if (xmlControls != null)
            {
                foreach (XmlItem xmlControl in xmlControls.ChildItems)
                {
                    // A missing FieldAlias stops the whole load with an exception instead of being
                    // recorded and skipped.
                    string fieldAlias = xmlControl.GetAttribute("FieldAlias");
                    if (Utils.IsEmpty(fieldAlias))
                    {
                        throw new Exception("'FieldAlias' attribute is required for 'Control' tag.");
                    }
                    // The lookup result is used without a null check, so an alias that does not
                    // match a field of the entity ends the load on the next call.
                    MetaField field = DataSource.GetFieldByAlias(fieldAlias);
                    if (this.IsAdvanced)
                    {
                        field.SetXml(MetaField.XmlSection.AdvancedSearcher, xmlControl);
                    }
                    else
                    {
                        field.SetXml(MetaField.XmlSection.BasicSearcher, xmlControl);
                    }
                    // Fields is appended on every call without clearing or checking for
                    // duplicates, so loading twice lists a field twice.
                    Fields.Add(field);
                }
            }
        }
    }
}
