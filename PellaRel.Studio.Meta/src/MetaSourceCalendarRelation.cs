/*
 * Holds one calendar relation: a source name, a field alias and a relation type. It resolves the
 * related data source through the calendar's provider and round-trips to a CalendarRelation XML
 * element.
 */
using System;

using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
  public class MetaSourceCalendarRelation
  {
    #region Private Properties
    public string Name = string.Empty;
    public string SourceName = string.Empty;
    public string FieldAlias = string.Empty;
    public MetaSourceCalendarRelationType Type;
    public MetaSourceCalendar Calendar;
    /// <summary>
    /// Returns null if either SourceName or FieldAlias is empty. The DataSource type returns the
    /// source named by SourceName. Any other type looks up FieldAlias in that source and returns
    /// the field's selector data source; if the field has none, it returns the source named by the
    /// field's SourceName. A missing source or field gives null.
    /// </summary>
    public MetaDataSource RelationSource
    {
      get
      {
        if (Utils.IsEmpty(SourceName) || Utils.IsEmpty(FieldAlias)) return null;
        switch (Type)
        {
          case MetaSourceCalendarRelationType.DataSource:
            return Calendar.DataSource.Provider.GetDataSource(SourceName);
          default:
            MetaDataSource src = Calendar.DataSource.Provider.GetDataSource(SourceName);
            if (Utils.IsNull(src)) return null;
            MetaField targetField = src.GetFieldByAlias(FieldAlias);
            if (Utils.IsNull(targetField)) return null;
            return Utils.IsNull(targetField.SelectorDataSource) ? Calendar.DataSource.Provider.GetDataSource(targetField.SourceName) : targetField.SelectorDataSource;
        }
      }
    }
    #endregion


    #region Methods
    public XmlItem GetXml()
    {
      XmlItem result = new XmlItem("CalendarRelation");

      result.SetAttribute("Name", Name);
      result.SetAttribute("Type", Type.ToString());
      result.SetAttribute("SourceName", SourceName);
      result.SetAttribute("FieldAlias", FieldAlias);

      return result;
    }

    public void SetXml(XmlItem ARoot)
    {
      Name = ARoot.GetAttribute("Name");
      SourceName = ARoot.GetAttribute("SourceName", string.Empty);
      FieldAlias = ARoot.GetAttribute("FieldAlias", string.Empty);
      string relType = ARoot.GetAttribute("Type");
      // If the Type attribute is not a defined name of the enum, Type keeps its current value.
      if (Enum.IsDefined(typeof(MetaSourceCalendarRelationType), relType))
      {
        Type = (MetaSourceCalendarRelationType)Enum.Parse(typeof(MetaSourceCalendarRelationType), Utils.ToString(relType));
      }
    }
    #endregion
  }
}
