#region using

using System.Collections.Generic;
using PellaRel.Common;

#endregion

namespace PellaRel.Studio.Meta {
  /// <summary>
  /// Параметры экспортируемого дочернего грида
  /// </summary>
  public class MetaBrowserExport {
    
    /// <summary>
    /// Имя источника данных для экспорта
    /// </summary>
    public string TargetSource;
    
    /// <summary>
    /// Имя элемента интерфейса, на который помещается экспортируемый браузер
    /// </summary>
    public string TargetTabControlName;

    /// <summary>
    /// Алиас поля, из которого берётся ID для экспорта
    /// </summary>
    public string MasterValueFieldAlias;
    
    /// <summary>
    /// Имя вкладки для контрола, на который помещается экспортируемый браузер (имеет смысл только для TabControl)
    /// </summary>
    public string ExportedTabPageTitle;
    
    /// <summary>
    /// Имя связанного поля с признаком активности экспорта (ForeignKeyFieldAlias - имя поля из словаря связанных полей)
    /// </summary>
    public string ForeignKeyFieldAlias;
    
    /// <summary>
    /// Копия исходного xml, как он был прочитан
    /// </summary>
    public XmlItem OriginalXml;

    /// <summary>
    /// Обработчик события изменения
    /// </summary>
    public ChangedLayoutEventHandler OnChanged;

    /// <summary>
    /// Уникальное имя экспорта с учётом наследования
    /// </summary>
    public string Name = string.Empty;

    /// <summary>
    /// This list is not created by the constructor, so it stays null until assigned elsewhere.
    /// </summary>
    public List<MetaLayoutEntry> MetaLayoutEntries;

    /// <summary> Конструктор </summary>
    public MetaBrowserExport(MetaDataSource source) {
      // Source is kept so the export stays tied to the data source that owns it. It is not saved
      // to XML.
      this.Source = source;
    }

    /// <summary> Создаёт и возвращает фрагмента XML с информацией об экспорте </summary>
    /// <returns>Фрагмент с XML описанием экспорта</returns>      
    public XmlItem GetXml() {
      XmlItem result;

      result = new XmlItem("Export");
      result.SetAttribute("Name", Name);
      result.SetAttribute("TargetSource", TargetSource);
      result.SetAttribute("TargetTabControlName", TargetTabControlName);
      result.SetAttribute("MasterValueFieldAlias", MasterValueFieldAlias);
      result.SetAttribute("ExportedTabPageTitle", ExportedTabPageTitle);
      result.SetAttribute("ForeignKeyFieldAlias", ForeignKeyFieldAlias);

      return result;
    }

    /// <summary> Инициализирует код на основании XML </summary>
    /// <param name="ARoot">XML описание экспорта</param>
    public void SetXml(XmlItem ARoot) {
      Name = ARoot.GetAttribute("Name");
      TargetSource = ARoot.GetAttribute("TargetSource");
      TargetTabControlName = ARoot.GetAttribute("TargetTabControlName");
      MasterValueFieldAlias = ARoot.GetAttribute("MasterValueFieldAlias");
      ExportedTabPageTitle = ARoot.GetAttribute("ExportedTabPageTitle");
      ForeignKeyFieldAlias = ARoot.GetAttribute("ForeignKeyFieldAlias");

      // This assignment is immediately replaced by the clone on the next line.
      OriginalXml = new XmlItem("Export");
      // Keeps a copy of the element exactly as it was read, so later changes can be compared
      // against the loaded state.
      OriginalXml = ARoot.GetClone(true, false);
    }

    #region Private&internal

    /// <summary>
    ///  Источник данныы
    /// </summary>
    public MetaDataSource Source;

    #endregion

  }
}
