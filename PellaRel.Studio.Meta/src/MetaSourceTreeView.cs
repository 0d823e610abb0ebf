using System.Collections.Generic;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Параметры компонента для просмотра дерева.
    /// </summary>
    public class MetaSourceTreeView
    {
        #region Constants

        /// <summary>
        /// Префикс наименования параметров компонента для просмотра дерева.
        /// </summary>
        public const string TreeView = "TreeView.";
        /// <summary>
        /// Key for the tree node name setting, under the TreeView prefix.
        /// </summary>
        public const string TreeViewNodeName = "TreeView.NodeName";
        /// <summary>
        /// Key for the parent identifier setting of the tree.
        /// </summary>
        public const string TreeViewParentId = "TreeView.ParentId";
        /// <summary>
        /// Заголовок дерева.
        /// </summary>
        public const string TreeViewTitle = "TreeView.TreeViewTitle";
        /// <summary>
        /// Key for the flag that says whether all child nodes are shown.
        /// </summary>
        public const string TreeViewShowAllChildren = "TreeView.ShowAllChildren";
        /// <summary>
        /// Key for the tree's data-source setting; the key text ends in DataSourceTreeView, not in
        /// the constant's name.
        /// </summary>
        public const string TreeViewDataSource = "TreeView.DataSourceTreeView";
        /// <summary>
        /// Key for the tree's filter field setting.
        /// </summary>
        public const string TreeViewFilterField = "TreeView.FilterField";

        #endregion

        /// <summary>
        /// Сущность, которой принадлежит этот набор параметров.
        /// </summary>
        public MetaDataSource DataSource;
        /// <summary>
        /// Все поля для распознания и подготовки.
        /// </summary>
        public List<MetaField> Fields;

        /// <summary>
        /// Создает новый набор страметров  компонента для просмотра дерева для сущности.
        /// </summary>
        /// <param name="dataSource">Сущность, которой принадлежит этот набор.</param>
        public MetaSourceTreeView(MetaDataSource dataSource)
        {
            DataSource = dataSource;
            Fields = new List<MetaField>();
        }

        /// <summary>
        /// Возвращает XML-элемент с параметрами компонента для просмотра дерева.
        /// </summary>
        /// <returns>XML-элемент с параметрами компонента для просмотра дерева.</returns>
        public XmlItem GetXml()
        {
            XmlItem result = new XmlItem("TreeView");

            XmlItem xmlControls = result.Add(new XmlItem("Columns"));
            // Columns are written in the order of Fields, with no sorting.
            foreach (MetaField field in this.Fields)
            {
                // Each field writes its own TreeView section; only GetXml is defined here, so
                // Fields is filled from elsewhere.
                xmlControls.Add(field.GetXml(MetaField.XmlSection.TreeView));   
            }

            return result;
        }
    }
}
