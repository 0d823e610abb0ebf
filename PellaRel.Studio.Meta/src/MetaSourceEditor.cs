using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Параметры редактора записи.
    /// </summary>
    public class MetaSourceEditor
    {
        #region Constants

        /// <summary>
        /// Префикс наименования параметров редактора записи.
        /// </summary>
        public const string EditorLayout = "EditorLayout.";
        /// <summary>
        /// Ширина формы редактирования записи.
        /// </summary>
        public const string EditorLayoutWidth = "EditorLayout.Width";
        /// <summary>
        /// Высота формы редактирования записи.
        /// </summary>
        public const string EditorLayoutHeight = "EditorLayout.Height";
        /// <summary>
        /// Минимальная ширина формы редактирования записи.
        /// </summary>
        public const string EditorLayoutMinWidth = "EditorLayout.MinWidth";
        /// <summary>
        /// Минимальная высота формы редактирования записи.
        /// </summary>
        public const string EditorLayoutMinHeight = "EditorLayout.MinHeight";
        /// <summary>
        /// Использовать ли авто-прокрутку для формы редактирования записи.
        /// </summary>
        public const string EditorLayoutAutoScroll = "EditorLayout.AutoScroll";
        /// <summary>
        /// отступ авто-прокрутки формы редактирования записи.
        /// </summary>
        public const string EditorLayoutAutoScrollMarginWidth = "EditorLayout.AutoScrollMarginWidth";
        /// <summary>
        /// Высота авто-прокрутки формы редактирования записи.
        /// </summary>
        public const string EditorLayoutAutoScrollMarginHeight = "EditorLayout.AutoScrollMarginHeight";
        /// <summary>
        /// Использовать ли двойную буфферизацию для авто-прокрутки формы редактирования записи.
        /// </summary>
        public const string EditorLayoutUseDoubleBuffering = "EditorLayout.UseDoubleBuffering";
        /// <summary>
        /// Сущность которую необходимо открыть при использовании кнопки "Дополнительно".
        /// </summary>
        public const string EditorLayoutEnvironment = "EditorLayout.Environment";
        /// <summary>
        /// Разрешено ли редактировать запись.
        /// </summary>
        public const string EditorLayoutAllowEditData = "EditorLayout.AllowEditData";
        /// <summary>
        /// Разрешено ли использовать кнопку "Сохранить и добавить".
        /// </summary>
        public const string EditorLayoutAllowSaveAndNewData = "EditorLayout.AllowSaveAndNewData";
        /// <summary>
        /// Заголовок редактора записи.
        /// </summary>
        public const string EditorLayoutTitle = "EditorLayout.Title";

        /// <summary>
        /// Префикс параметров элемента управления,
        /// отвечающего за отображение родительских и дочерних элементов.
        /// </summary>
        public const string EditControl = "EditControl.";
        /// <summary>
        /// Заголовок контролла.
        /// </summary>
        public const string EditControlCaption = "EditControl.Caption";
        /// <summary>
        /// Ширина заголовка контролла.
        /// </summary>
        public const string EditControlCaptionWidth = "EditControl.CaptionWidth";
        /// <summary>
        /// Ширина описания контролла.
        /// </summary>
        public const string EditControlDescriptionWidth = "EditControl.DescriptionWidth";
        /// <summary>
        /// Координата X верхнего левого угла элемента управления.
        /// </summary>
        public const string EditControlLocationX = "EditControl.Location.X";
        /// <summary>
        /// Координата Y верхнего левого угла элемента управления.
        /// </summary>
        public const string EditControlLocationY = "EditControl.Location.Y";
        /// <summary>
        /// Высота элемента управления.
        /// </summary>
        public const string EditControlSizeHeight = "EditControl.Size.Height";
        /// <summary>
        /// Ширина элемента управления.
        /// </summary>
        public const string EditControlSizeWidth = "EditControl.Size.Width";
        /// <summary>
        /// Доковая панель, на которой размещается элемент управления.
        /// </summary>
        public const string EditControlDock = "EditControl.Dock";
        /// <summary>
        /// Якорение элемснта управления.
        /// </summary>
        public const string EditControlAnchor = "EditControl.Anchor";
        /// <summary>
        /// Полседовательность табуляции.
        /// </summary>
        public const string EditControlTabIndex = "EditControl.TabIndex";
        /// <summary>
        /// Список узлов дерева, которые развернуты по-сумолчанию.
        /// </summary>
        public const string EditControlExpandedNodes = "EditControl.TreeView.ExpandedNodes";
        /// <summary>
        /// Список узлов деерва, которые выбраны по-умолчанию.
        /// </summary>
        public const string EditControlCheckedNodes = "EditControl.TreeView.CheckedNodes";
        public const string EditControlPlacehodlerMergeStartPoints = "EditControl.Placeholder.MergeStartPoints";

        /// <summary>
        /// Обычная строка в списке должна начинаться с этой строки чтобы не попасть в список для выгрузки через OLAP-браузер.
        /// </summary>
        public const string BrowserExportLabel = "BrowserExportSpecialLabel_BEX_";

        #endregion

        /// <summary>
        /// Сущность, которой принадлежит этот набор параметров.
        /// </summary>
        public MetaDataSource DataSource;
        /// <summary>
        /// Все распознанные и подготовленные контейнеры
        /// элемента управления, отвечающего за отображение дочерних и родительских элементов.
        /// </summary>
        public List<MetaEditorContainer> Containers;
        /// <summary>
        /// Все распознанные и подготовленные системные элементы управления в элементе управления, отвечающего
        /// за отображение дочерних и родительских элементов.
        /// </summary>
        public List<MetaEditorControl> Controls;
        /// <summary>
        /// Все распознанные и подготовленные доступные для редактирования (не системные
        /// и не вычисляемые) поля сущности.
        /// </summary>
        public List<MetaField> Fields;
        /// <summary>
        /// Все распознанные и подготовленные скрытые поля сущности.
        /// </summary>
        public List<MetaField> HiddenFields;
        /// <summary>
        /// Кэш для быстрой загрузки имен бизнес-правил.
        /// </summary>
        public PreLoaderCache PreLoaderCache { get; private set; }

        private string allowEditDataRule;
        /// <summary>
        /// Бизнес-правило, которое выполняется при открытии редактора записи.
        /// </summary>
        public string AllowEditDataRule { get { return allowEditDataRule; } set { allowEditDataRule = value; } }

        /// <summary>
        /// Создает новый набор страметров редактора записи для сущности.
        /// </summary>
        /// <param name="dataSource">Сущность, которой принадлежит этот набор.</param>
        public MetaSourceEditor(MetaDataSource dataSource)
        {
            DataSource = dataSource;
            Containers = new List<MetaEditorContainer>();
            Controls = new List<MetaEditorControl>();
            Fields = new List<MetaField>();
            HiddenFields = new List<MetaField>();
        }

        /// <summary>
        /// Возвращает контейнер из набора контейнеров по идентификатору.
        /// </summary>
        /// <param name="AID">Идентификатор контейнера.</param>
        /// <returns>Если нет контейнера с таким идентификатором, то возвращает null.</returns>
        public MetaEditorContainer GetContainerByID(string AID)
        {
            foreach (MetaEditorContainer container in Containers)
            {
                if (container.ID == AID) { return container; }
            }
            return null;
        }
        /// <summary>
        /// Возвращает контролл из набора контейнеров по имени.
        /// </summary>
        /// <param name="AName">Имя контролла.</param>
        /// <returns>Если нет контролла с заданным именем, то возвращает null.</returns>
        public MetaEditorContainer GetContainerByName(string AName)
        {
            foreach (MetaEditorContainer container in Containers)
            {
                if (container.UniqueCode == AName) { return container; }
            }
            return null;
        }
        /// <summary>
        /// Возвращает контролл из набора системных контроллов по идентификатору.
        /// </summary>
        /// <param name="AID">Идентификатор контролла.</param>
        /// <returns>Если нет контролла с заданным идентификатором, то возвращает null.</returns>
        public MetaEditorControl GetControlByID(string AID)
        {
            foreach (MetaEditorControl control in Controls)
            {
                if (control.ID == AID) { return control; }
            }
            return null;
        }
        /// <summary>
        /// Возвращает контролл из набора системных контроллов по имени.
        /// </summary>
        /// <param name="AName">Имя контролла.</param>
        /// <returns>Если нет контролла с заданным именем, то возвращает null.</returns>
        public MetaEditorControl GetControlByName(string AName)
        {
            foreach (MetaEditorControl control in Controls)
            {
                if (control.Name == AName) { return control; }
            }
            return null;
        }

        /// <summary>
        /// Возвраает поле НК с заданным именем контролла.
        /// </summary>
        /// <param name="AName">Имя контролла.</param>
        /// <returns>Если нет поля с заданным именем контролла, то возвращает null.</returns>
        public MetaField GetFieldByControlName(string AName)
        {
            foreach (MetaField field in Fields)
            {
                if (field.Editor.ControlName == AName) { return field; }
            }
            return null;
        }
        /// <summary>
        /// Возвраает поле НК с заданным оригинальным именем контролла.
        /// </summary>
        /// <param name="AName">Имя контролла.</param>
        /// <returns>Если нет поля с заданным оригинальнм именем контролла, то возвращает null.</returns>
        public MetaField GetFieldByOriginalControlName(string AName)
        {
            foreach (MetaField field in Fields)
            {
                if (field.Editor.OriginalControlName == AName) { return field; }
            }
            return null;
        }

        /// <summary>
        /// Возвращает поле НК сущности с заданным псевдонимом из набера полей.
        /// </summary>
        /// <param name="AAlias">Псевдоним поля.</param>
        /// <returns>Если полей с такми псевдонимом нет, то возвращает null.</returns>
        public MetaField GetFieldByAlias(string AAlias)
        {
            foreach (MetaField field in Fields)
            {
                if (field.Alias == AAlias) { return field; }
            }
            return null;
        }

        /// <summary>
        /// Возвращает XML-элемент с параметрами редактора записи.
        /// </summary>
        /// <returns>XML-элемент с параметрами редактора записи.</returns>
        public XmlItem GetXml()
        {
            XmlItem result = new XmlItem("Editor");
            result.SetAttribute("Size.X", DataSource.OriginalProperties[EditorLayoutWidth], -1);
            result.SetAttribute("Size.Y", DataSource.OriginalProperties[EditorLayoutHeight], -1);
            result.SetAttribute("MinSize.X", DataSource.OriginalProperties[EditorLayoutMinWidth], -1);
            result.SetAttribute("MinSize.Y", DataSource.OriginalProperties[EditorLayoutMinHeight], -1);
            result.SetAttribute("AutoScroll", DataSource.OriginalProperties[EditorLayoutAutoScroll], false);
            result.SetAttribute("AutoScroll.Margin.X", DataSource.OriginalProperties[EditorLayoutAutoScrollMarginWidth], -1);
            result.SetAttribute("AutoScroll.Margin.Y", DataSource.OriginalProperties[EditorLayoutAutoScrollMarginHeight], -1);
            result.SetAttribute("Title", DataSource.OriginalProperties[EditorLayoutTitle], DataSource.Title);
            result.SetAttribute("UseDoubleBuffering", DataSource.OriginalProperties[EditorLayoutUseDoubleBuffering].ToLower(), true);
            result.SetAttribute("Environment", DataSource.OriginalProperties[EditorLayoutEnvironment]);
            result.SetAttribute("AllowEditData", DataSource.OriginalProperties[EditorLayoutAllowEditData], true);
            result.SetAttribute("AllowSaveAndNewData", DataSource.OriginalProperties[EditorLayoutAllowSaveAndNewData], true);
            result.SetAttribute("AllowEditData", AllowEditDataRule);

            ArrayList aliases = new ArrayList();
            foreach (MetaField field in HiddenFields) { aliases.Add(field.Alias); }
            String hiddenFields = string.Join(", ", (string[])aliases.ToArray(typeof(string)));
            result.SetAttribute("HiddenFields", hiddenFields);

            XmlItem xmlControls = result.Add(new XmlItem("Controls"));
            SortedList<string, XmlItem> ordredMontainers = new SortedList<string, XmlItem>();

            #region add Editor/Controls/*Presentation

            Dictionary<int, MetaEditorContainer> sortedContainers = new Dictionary<int, MetaEditorContainer>();
            foreach (MetaEditorContainer container in Containers)
            {
                if (!container.UniqueCode.Contains(BrowserExportLabel))
                {
                    if (container.ContainerType == "RibbonSet")
                    { continue; }
                    if (container.ContainerType == "RibbonTab")
                    { continue; }
                    if (container.ContainerType == "RibbonGroup")
                    { continue; }
                    if (container.ContainerType == "ButtonTool")
                    { continue; }
                    if (container.ContainerType == "StateButtonTool")
                    { continue; }
                    if (container.ContainerType == "PopupMenuTool")
                    { continue; }
                    if (container.ContainerType == "ComboBoxEditControl")
                    { continue; }
                    if (container.ContainerType == "AdvancedFilterEditControl")
                    { continue; }
                    if (container.ContainerType == "TextBoxTool")
                    { continue; }
                    if (container.ContainerType == "ControlContainerTool")
                    { continue; }

                    sortedContainers.Add(Utils.ToInt(container.CreationOrder), container);
                }
            }

            ICollection<MetaEditorContainer> sortedEditorContainers = sortedContainers.Values;
            foreach (MetaEditorContainer container in sortedEditorContainers)
            {
                XmlItem ordredMontainer = container.GetXml(this.DataSource, MetaEditorContainer.XmlSection.Editor);
                string ParentControlName = "";
                if (!Utils.IsNull(container.ParentContainer))
                {
                    ParentControlName = container.ParentContainer.UniqueCode;
                }
                if (ordredMontainers.ContainsKey(ParentControlName))
                {
                    ordredMontainers[ParentControlName].Add(ordredMontainer);
                }
                else
                {
                    xmlControls.Add(ordredMontainer);
                }
                XmlItem ordredMontainerChildren = ordredMontainer.Add(new XmlItem("Controls"));
                if (!ordredMontainers.ContainsKey(ordredMontainer.GetAttribute("Name")))
                {
                    ordredMontainers.Add(ordredMontainer.GetAttribute("Name"), ordredMontainerChildren);
                }
            }

            #endregion
            #region add Editor/Controls/*Editor

            SortedList<string, MetaField> orderedFields = new SortedList<string, MetaField>();
            foreach (MetaField field in Fields)
            {
                orderedFields.Add(field.GetProperty(EditControlTabIndex).PadLeft(5, '0') + ":" + field.ID.PadLeft(5, '0'), field);
            }
            ICollection<MetaField> fields = orderedFields.Values;
            foreach (MetaField field in fields)
            {
                if (field.Editor.IsEditorField)
                {
                    if (!Utils.IsEmpty(field.Editor.EditControlClassName))
                    {
                        if ((!Utils.SameText(field.Editor.EditControlClassName, "Default"))
                            && (!Utils.SameText(field.Editor.EditControlClassName, "Hidden")))
                        {
                            XmlItem orderedField = field.GetXml(MetaField.XmlSection.Editor);
                            string ParentControlName = "";
                            if (!Utils.IsNull(field.Editor.Container))
                            {
                                ParentControlName = field.Editor.Container.UniqueCode;
                            }
                            if (ordredMontainers.ContainsKey(ParentControlName))
                            {
                                ordredMontainers[ParentControlName].Add(orderedField);
                            }
                            else
                            {
                                xmlControls.Add(orderedField);
                            }
                        }
                    }
                }
            }

            #endregion
            #region add Editor/Controls/*Control

            foreach (MetaEditorControl control in Controls)
            {
                XmlItem orderedControl = control.GetXml();
                string ParentControlName = control.GetProperty("ParentControlName") ?? string.Empty;
                if (ordredMontainers.ContainsKey(ParentControlName))
                {
                    ordredMontainers[ParentControlName].Add(orderedControl);
                }
                else
                {
                    xmlControls.Add(orderedControl);
                }
                XmlItem orderedControlChildren = orderedControl.Add(new XmlItem("Controls"));
                if (!ordredMontainers.ContainsKey(orderedControl.GetAttribute("Name")))
                {
                    ordredMontainers.Add(orderedControl.GetAttribute("Name"), orderedControlChildren);
                }
            }

            #endregion

            return result;
        }
        /// <summary>
        /// Устанавливает XML-коллекцию дочерних элементов как коллекцию дочерних контейнеров или дочерних полей.
        /// </summary>
        /// <param name="AControls">XML-элемент с дочерними элементами.</param>
        /// <param name="AParentControlName">Имя контейнера, который является прородителем для дочерних элементов.</param>
        public void SetXml(XmlItem AControls, string AParentControlName)
        {
            foreach (XmlItem xmlControl in AControls.ChildItems)
            {
                string xmlControlType = xmlControl.GetAttribute("TypeName");
                if (Utils.IsEmpty(xmlControlType))
                {
                    DataSource.Provider.ExceptionAdjustCollector.RecordException(
                        DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path, "'TypeName' attribute is required for 'Control' tag.",
                        xmlControl, ExceptionAdjuster.AdjustTypeEnum.RemoveEditElement);
                    continue;
                }
                string xmlControlName = xmlControl.GetAttribute("Name");
                if (Utils.IsEmpty(xmlControlName))
                {
                    DataSource.Provider.ExceptionAdjustCollector.RecordException(
                        DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path, "'Name' attribute is required for 'Control' tag.",
                        xmlControl, ExceptionAdjuster.AdjustTypeEnum.None);
                    continue;
                }
                if (
                    (xmlControlType.EndsWith("EditControl"))
                    || (xmlControlType.Equals("TreeViewComboBoxControl"))
                    || (xmlControlType.Equals("TreeViewDropDownControl"))
                    )
                {
                    string fieldAlias = xmlControl.GetAttribute("FieldAlias");
                    switch (xmlControlType)
                    {
                        case "FileAttachmentEditControl":
                            fieldAlias = xmlControl.GetAttribute("FileNameFieldAlias", fieldAlias);
                            break;
                        case "ActivityPeriodEditControl":
                            fieldAlias = xmlControl.GetAttribute("DateFromExpressionFieldAlias", fieldAlias);
                            break;
                        case "CreditCardInfoEditControl":
                            fieldAlias = xmlControl.GetAttribute("CardNumberFieldAlias", fieldAlias);
                            break;                        
                    }
                    if ((Utils.IsEmpty(fieldAlias)) && (DataSource.Provider != null))
                    {
                        DataSource.Provider.ExceptionAdjustCollector.RecordException(
                            DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                            string.Format("'FieldAlias' attribute is required for 'Control' tag.\n\nControl.Name: '{1}'.\nControl.TypeName: '{2}'.",
                                fieldAlias, xmlControlName, xmlControlType),
                            xmlControl, ExceptionAdjuster.AdjustTypeEnum.None);
                    }
                    MetaField field = DataSource.GetFieldByAlias(fieldAlias);
                    if (Utils.IsNull(field))
                    {
                        if (DataSource.Provider != null)
                        {
                            string problemDescription = string.Format("Field with alias '{0}' is not found!\n\nControl.Name: '{1}'.\nControl.TypeName: '{2}'.", fieldAlias, xmlControlName, xmlControlType);
                            XmlItem xmlError = new XmlItem("AdjustError");
                            xmlError.SetAttribute("ElementType", xmlControl.Name);
                            xmlError.SetAttribute("ElementAttributeName", "Name");
                            xmlError.SetAttribute("ElementAttributeValue", xmlControlName);
                            xmlError.SetAttribute("ProblemDescription", problemDescription);

                            DataSource.Provider.ExceptionAdjustCollector.RecordException(
                                DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path, problemDescription, xmlError, ExceptionAdjuster.AdjustTypeEnum.RemoveAnyElement);
                        }
                    }
                    else
                    {
                        field.Editor.Container = this.GetContainerByName(AParentControlName);
                        field.SetXml(MetaField.XmlSection.Editor, xmlControl);
                        if (!this.Fields.Contains(field))
                        {
                            this.Fields.Add(field);
                        }
                    }
                }
                else
                {
                    XmlItem xmlChildControls = xmlControl.GetChild("Controls");
                    if ((xmlControlType.EndsWith("Presentation"))
                        || (xmlControlType.Equals("PanelControl"))
                        || (xmlControlType.Equals("Splitter"))
                        || (xmlControlType.Equals("SplitterControl"))
                        || (xmlControlType.Equals("UltraGroupBox"))
                        || (xmlControlType.Equals("GroupBoxControl"))
                        || (xmlControlType.Equals("UltraTabPageControl"))
                        || (xmlChildControls != null))
                    {
                        MetaEditorContainer container = new MetaEditorContainer(DataSource);
                        container.ParentContainer = GetContainerByName(AParentControlName);
                        container.SetXml(MetaEditorContainer.XmlSection.Editor, xmlControl);
                        container.ID = DataSource.Provider.GenerateNewObjectId().ToString();
                        DataSource.Editor.Containers.Add(container);

                        if (null != xmlChildControls)
                        {
                            SetXml(xmlChildControls, xmlControlName);
                        }
                    }
                    else
                    {
                        MetaEditorControl control = new MetaEditorControl(DataSource);
                        control.SetProperty("ParentControlName", AParentControlName);
                        control.ParentControl = GetControlByName(AParentControlName);
                        control.SetXml(xmlControl);
                        control.ID = DataSource.Provider.GenerateNewObjectId().ToString();

                        foreach (NameValue nameValue in xmlControl.Attributes)
                        {
                            if (nameValue.Name.EndsWith("FieldAlias"))
                            {
                                if (!Utils.SameText(nameValue.Name, "ForeignKeyFieldAlias"))
                                {
                                    string fieldAlias = nameValue.Value;
                                    if (!Utils.IsEmpty(fieldAlias))
                                    {
                                        MetaField field = DataSource.GetFieldByAlias(fieldAlias);
                                        if (Utils.IsEmpty(field))
                                        {
                                            DataSource.Provider.ExceptionAdjustCollector.RecordException(
                                                DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                                                string.Format("Field is not found!\nDataSource: '{0}'.\nAttributeName: '{1}'.\nAttributeValue: '{2}'.",
                                                    DataSource.OriginalName, nameValue.Name, nameValue.Value),
                                                xmlControl, ExceptionAdjuster.AdjustTypeEnum.None);
                                        }
                                        else
                                        {
                                            field.Editor.IsEditorField = true;
                                            if (!Utils.IsEmpty(field.SourceNameFieldAlias))
                                            {
                                                MetaField foreignField = DataSource.GetFieldByAlias(field.SourceNameFieldAlias);
                                                if (Utils.IsEmpty(foreignField))
                                                {
                                                    DataSource.Provider.ExceptionAdjustCollector.RecordException(
                                                        DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                                                        string.Format("Satellite field is not found!\nDataSource: '{0}'.\nMainFieldAlias: '{1}'.\nSourceNameFieldAlias: '{2}'.",
                                                            DataSource.OriginalName, field.Alias, field.SourceNameFieldAlias),
                                                        xmlControl, ExceptionAdjuster.AdjustTypeEnum.None);
                                                }
                                                else
                                                {
                                                    foreignField.Editor.IsEditorField = true;
                                                }
                                            }
                                            
                                        }
                                    }
                                }
                            }
                        }

                        foreach (KeyValuePair<string, string> pair in control.Properties)
                        {
                            if (pair.Key.EndsWith("FieldAlias"))
                            {
                                if (!Utils.SameText(pair.Key, "ForeignKeyFieldAlias"))
                                {
                                    string fieldAlias = pair.Value;
                                    if (!Utils.IsEmpty(fieldAlias))
                                    {
                                        MetaField field = DataSource.GetFieldByAlias(fieldAlias);
                                        if (!Utils.IsEmpty(field))
                                        {
                                            field.Editor.IsEditorField = true;
                                            if (!Utils.IsEmpty(field.SourceNameFieldAlias))
                                            {
                                                MetaField foreignField = DataSource.GetFieldByAlias(field.SourceNameFieldAlias);
                                                if (Utils.IsEmpty(foreignField))
                                                {
                                                    DataSource.Provider.ExceptionAdjustCollector.RecordException(
                                                        DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                                                        string.Format("Satellite field is not found!\nDataSource: '{0}'.\nMainFieldAlias: '{1}'.\nSourceNameFieldAlias: '{2}'.",
                                                            DataSource.OriginalName, field.Alias, field.SourceNameFieldAlias),
                                                        xmlControl, ExceptionAdjuster.AdjustTypeEnum.None);
                                                }
                                                else
                                                {
                                                    foreignField.Editor.IsEditorField = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        this.Controls.Add(control);
                    }
                }
            }
        }
        /// <summary>
        /// Устанавливает XML-элемент Editor как набор параметров редактора записи.
        /// </summary>
        /// <param name="ARoot">XML-элемент виде Editor.</param>
        public void SetXml(XmlItem ARoot)
        {
            DataSource.OriginalProperties[EditorLayoutWidth] = ARoot.GetAttribute("Size.X");
            DataSource.OriginalProperties[EditorLayoutHeight] = ARoot.GetAttribute("Size.Y");
            DataSource.OriginalProperties[EditorLayoutMinWidth] = ARoot.GetAttribute("MinSize.X");
            DataSource.OriginalProperties[EditorLayoutMinHeight] = ARoot.GetAttribute("MinSize.Y");
            DataSource.OriginalProperties[EditorLayoutAutoScroll] = ARoot.GetAttribute("AutoScroll");
            DataSource.OriginalProperties[EditorLayoutAutoScrollMarginWidth] = ARoot.GetAttribute("AutoScroll.Margin.X");
            DataSource.OriginalProperties[EditorLayoutAutoScrollMarginHeight] = ARoot.GetAttribute("AutoScroll.Margin.Y");
            DataSource.OriginalProperties[EditorLayoutTitle] = ARoot.GetAttribute("Title", DataSource.Title);
            DataSource.OriginalProperties[EditorLayoutUseDoubleBuffering] = ARoot.GetAttribute("UseDoubleBuffering", "true").ToLower();
            DataSource.OriginalProperties[EditorLayoutEnvironment] = ARoot.GetAttribute("Environment", string.Empty);
            allowEditDataRule = ARoot.GetAttribute("AllowEditData", "true");
            DataSource.OriginalProperties[EditorLayoutAllowEditData] = ARoot.GetAttribute("AllowEditData", "true");
            DataSource.OriginalProperties[EditorLayoutAllowSaveAndNewData] = ARoot.GetAttribute("AllowSaveAndNewData", "true");

            bool noHiddenFieldsException = false;
            string xmlHiddenFields = ARoot.GetAttribute("HiddenFields", "");
            string[] HiddenFields = xmlHiddenFields.Split(new char[] { ',' });
            foreach (string item in HiddenFields)
            {
                string alias = item.Trim();
                if (!Utils.IsEmpty(alias))
                {
                    MetaField metaField = DataSource.GetFieldByAlias(alias);
                    if (Utils.IsEmpty(metaField))
                    {
                        if (!noHiddenFieldsException)
                        {
                            DataSource.Provider.ExceptionAdjustCollector.RecordException(
                                DataSource.OriginalName, DataSource.ID.ToString(), DataSource.Path,
                                string.Format("Field with alias '{0}' is not found!\n\nHiddenFields: '{1}'.", alias, xmlHiddenFields),
                                DataSource, ExceptionAdjuster.AdjustTypeEnum.ModifyHiddenFields);
                            noHiddenFieldsException = true;
                        }
                    }
                    else
                    {
                        metaField.Editor.IsEditorField = true;
                        metaField.Editor.EditControlClassName = "Hidden";

                        this.HiddenFields.Add(metaField);
                    }
                }
            }
            
            XmlItem xmlControls = ARoot.GetChild("Controls");
            if (xmlControls != null)
            {
                PreLoaderCache = new PreLoaderCache(PreLoaderCache.GetConsolidatableQueriesFromTheEditorXML(xmlControls.Render()));
                SetXml(xmlControls, null);
            }
        }

        /// <summary>
        /// Сортирует кжнтейнеры в порядке их создания.
        /// </summary>
        public void SortContainers()
        {
            List<MetaEditorContainer> TMP = new List<MetaEditorContainer>();
            for (int i = 0; i < this.Containers.Count; i++)
            {
                if (!Utils.IsEmpty(this.Containers[i].CreationOrder))
                {
                    TMP.Add(this.Containers[i]);
                }
                else
                {
                    this.Containers[i].CreationOrder = i.ToString();
                }
            }
            for (int i = 0; i < TMP.Count; i++)
            {
                this.Containers.Remove(TMP[i]);
            }
            TMP.Sort(new MetaEditorContainerComparer());
            for (int i = 0; i < TMP.Count; i++)
            {
                this.Containers.Add(TMP[i]);
            }

            //
            // Упорядочивание UltraTab'ов
            //
            int tabIndex = -1;
            List<MetaEditorContainer> tabContainers = new List<MetaEditorContainer>();
            do
            {
                tabIndex = -1;
                int index = 0;
                TMP.Clear();
                MetaEditorContainer currentTab = null;
                for (int i = 0; i < Containers.Count; i++)
                {
                    if (Utils.SameText(Containers[i].ContainerType, "UltraTabPageControl"))
                    {
                        //
                        // Обработка текущего UltraTabControl'а.
                        //
                        if ((tabIndex == -1) && (!tabContainers.Contains(Containers[i].ParentContainer)))
                        {
                            currentTab = Containers[i].ParentContainer;
                            tabContainers.Add(currentTab);
                            tabIndex = i;
                        }
                        //
                        // Упорядочивание страниц.
                        //
                        if ((tabIndex != -1)
                            && (currentTab != null)
                            && (currentTab == Containers[i].ParentContainer))
                        {
                            if (!Containers[i].Properties.ContainsKey("VisibleIndex"))
                            {
                                Containers[i].SetProperty("VisibleIndex", index++.ToString());
                            }

                            if (Containers[i].ParentContainer == currentTab)
                            {
                                TMP.Add(Containers[i]);
                            }
                        }
                    }
                }
                if (TMP.Count > 1)
                {
                    for (int i = 0; i < TMP.Count; i++)
                    {
                        this.Containers.Remove(TMP[i]);
                    }
                    TMP.Sort(new UltraTabPageControlComparer());
                    for (int i = 0; i < TMP.Count; i++)
                    {
                        this.Containers.Insert(tabIndex + i, TMP[i]);
                    }
                }
                else if(TMP.Count == 0)
                {
                    tabIndex = -1;
                }
            }
            while (tabIndex != -1);

            //
            // Конечное упорядочивание контейнеров.
            //
            for (int i = 0; i < Containers.Count; i++)
            {
                this.Containers[i].CreationOrder = i.ToString();
            }
        }

        #region Nested type: MetaEditorContainerComparer

        /// <summary>
        /// Класс для сравнения контейнеров по порядку их создания.
        /// </summary>
        public class MetaEditorContainerComparer : IComparer<MetaEditorContainer>
        {
            public int Compare(MetaEditorContainer x, MetaEditorContainer y)
            {
                int result = 0;
                if ((!Utils.IsNull(x.CreationOrder)) && (!Utils.IsNull(y.CreationOrder)))
                {
                    int leftArg = 0;
                    int rightArg = 0;
                    try
                    {
                        leftArg = int.Parse(x.CreationOrder);
                        rightArg = int.Parse(y.CreationOrder);
                        if (leftArg > rightArg)
                        {
                            result = 1;
                        }
                        else if (leftArg == rightArg)
                        {
                            result = 0;
                        }
                        else
                        {
                            result = -1;
                        }
                    }
                    catch { result = 0; }
                }
                return result;
            }
        }

        #endregion
        #region Nested type: UltraTabPageControlComparer

        /// <summary>
        /// Класс для сравнения страниц UltraTabPageControl по порядку их фозиций.
        /// </summary>
        public class UltraTabPageControlComparer : IComparer<MetaEditorContainer>
        {
            public int Compare(MetaEditorContainer x, MetaEditorContainer y)
            {
                int result = 0;
                if ((!Utils.IsNull(x.Properties["VisibleIndex"])) && (!Utils.IsNull(x.Properties["VisibleIndex"])))
                {
                    try
                    {
                        int leftArg = int.Parse(x.Properties["VisibleIndex"]);
                        int rightArg = int.Parse(y.Properties["VisibleIndex"]);
                        if (leftArg > rightArg)
                        {
                            result = 1;
                        }
                        else if (leftArg == rightArg)
                        {
                            result = 0;
                        }
                        else
                        {
                            result = -1;
                        }
                    }
                    catch
                    {
                        result = 0;
                    }
                }
                return result;
            }
        }

        #endregion
    }
}
