#region using

using System;
using PellaRel.Common;
using System.ComponentModel;

#endregion

namespace PellaRel.Studio.Meta {
  /// <summary> Элемент списка конфигурации </summary>
  public class MetaLayoutEntry {

    /// <summary> Ключ конфигурации </summary>
    [DefaultValue("")]
    public string Key = string.Empty;
    
    /// <summary> Значение </summary>
    [DefaultValue("")]
    public string Value = string.Empty;

    /// <summary> Примечание </summary>
    [DefaultValue("")]
    public string Memo = string.Empty;

    /// <summary> Конструктор </summary>
    public MetaLayoutEntry(string key, string value) {
      this.Key = key;
      this.Value = value;
    }

    /// <summary> Конструктор </summary>
    public MetaLayoutEntry() { }

    /// <summary> Создаёт и возвращает фрагмента XML с информацией об элементе конфигурации</summary>
    /// <returns>Фрагмент с XML описанием элемента конфигурации</returns>      
    public XmlItem GetXml() {
      XmlItem result;

      result = new XmlItem("LayoutEntry");
      result.SetAttribute("Key", this.Key);
      result.SetAttribute("Value", this.Value);
      result.SetAttribute("Memo", this.Memo);

      return result;
    }

    /// <summary> Инициализирует код на основании XML </summary>
    /// <param name="ARoot">XML описание элемента конфигурации</param>
    public void SetXml(XmlItem ARoot) {
      this.Key = ARoot.GetAttribute("Key");

      // An entry without a Key keeps its previous Value and Memo.
      if (Utils.IsNull(this.Key))
        return;

      // Keys ending with BrowserColumn.ShowImmediately default to "True" when Value is missing.
      // All other keys default to empty.
      if (this.Key.EndsWith("BrowserColumn.ShowImmediately"))
        this.Value = ARoot.GetAttribute("Value", "True");
      else
        this.Value = ARoot.GetAttribute("Value", string.Empty);

      this.Memo = ARoot.GetAttribute("Memo", string.Empty);
    }
  }
}
