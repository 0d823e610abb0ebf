using System;
using System.Xml;
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Атрибутивный формат / Представление
    /// </summary>
    public enum MetaType
    {
        #region General
        /// <summary>
        /// [нтип] - общий формат (нет типа)
        /// </summary>
        [DataFormat(MetaDataFormat.General)]
        None = 0,
        #endregion
        #region Reference
        /// <summary>
        /// [нтип] - ключ (общий формат 128-битного поля)
        /// </summary>
        [DataFormat(MetaDataFormat.Reference)]
        Key = 1,
        /// <summary>
        /// [нтип] - ключ типа ссылка
        /// </summary>
        [DataFormat(MetaDataFormat.Reference)]
        Reference = 2,
        /// <summary>
        /// [нтип] - ключ типа расширение
        /// </summary>
        [DataFormat(MetaDataFormat.Reference)]
        Extension = 3,
        /// <summary>
        /// [нтип] - ключ типа вложение
        /// </summary>
        [DataFormat(MetaDataFormat.Reference)]
        Inclusion = 4,
        #endregion
        #region Composite
        /// <summary>
        /// [нтип] - адресная структура
        /// </summary>
        [DataFormat(MetaDataFormat.Composite)]
        Address = 5,
        /// <summary>
        /// [нтип] - маска повторения (регулярности событий)
        /// </summary>
        [DataFormat(MetaDataFormat.Composite)]
        Recurrence = 6,
        #endregion
        #region Textual
        /// <summary>
        /// [нтип] - строка символов (ограниченная по длине)
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Text = 7,
        /// <summary>
        /// [нтип] - код некоторого справочника (ограниченная по длине)
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Code = 8,
        /// <summary>
        /// [нтип] - название (ограниченная по длине)
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Name = 9,
        /// <summary>
        /// [нтип] - описание (ограниченная по длине)
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Description = 10,
        /// <summary>
        /// [нтип] - адрес электронной почты
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Email = 11,
        /// <summary>
        /// [нтип] - веб-адрес (ссылка в сети интернет)
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Website = 12,
        /// <summary>
        /// [нтип] - номер факсимильной связи
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Fax = 13,
        /// <summary>
        /// [нтип] - номер мобильной связи
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Mobile = 14,
        /// <summary>
        /// [нтип] - номер телефонной связи
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Phone = 15,
        /// <summary>
        /// [нтип] - многострочный тескстовый формат
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Multiline = 16,
        /// <summary>
        /// [нтип] - структурированный тескстовый формат
        /// </summary>
        [DataFormat(MetaDataFormat.Structured)]
        Xml = 17,
        /// <summary>
        /// [нтип] - гипер-текстовый (обозначения аутентичности)
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        HTML = 18,
        /// <summary>
        /// [нтип] - сценарий (последовательность инструкций и макрокоманд)
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Script = 19,
        /// <summary>
        /// [нтип] - шаблон вставки (заполнения)
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Placeholder = 20,
        /// <summary>
        /// [нтип] - имя источника
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        SourceName = 21,
        /// <summary>
        /// [нтип] - guid-значение
        /// </summary>
        [DataFormat(MetaDataFormat.Structured)]
        Guid = 22,
        /// <summary>
        /// [нтип] - тег
        /// </summary>
        [DataFormat(MetaDataFormat.Textual)]
        Tag = 23,
        #endregion
        #region Numeric
        /// <summary>
        /// [нтип] - целочисленный формат (4 байтное значение со знаком)
        /// </summary>
        [DataFormat(MetaDataFormat.Numeric)]
        Integer = 24,
        /// <summary>
        /// [нтип] - вещественный формат
        /// </summary>
        [DataFormat(MetaDataFormat.Numeric)]
        Real = 25,
        /// <summary>
        /// [нтип] - общий числовой формат
        /// </summary>
        [DataFormat(MetaDataFormat.Numeric)]
        Number = 26,
        /// <summary>
        /// [нтип] - десятичный числовой формат
        /// </summary>
        [DataFormat(MetaDataFormat.Numeric)]
        Decimal = 27,
        /// <summary>
        /// [нтип] - денежный числовой формат
        /// </summary>
        [DataFormat(MetaDataFormat.Numeric)]
        Money = 28,
        /// <summary>
        /// [нтип] - процентный числовой формат (ставочный)
        /// </summary>
        [DataFormat(MetaDataFormat.Numeric)]
        Rate = 29,
        #endregion
        #region DateTime
        /// <summary>
        /// [нтип] - календарный формат времени
        /// </summary>
        [DataFormat(MetaDataFormat.DateTime)]
        Date = 30,
        /// <summary>
        /// [нтип] - полная дата/время
        /// </summary>
        [DataFormat(MetaDataFormat.DateTime)]
        DateTime = 31,
        /// <summary>
        /// [нтип] - время (часы, минуты, секунды) - цикл повторения в сутках
        /// </summary>
        [DataFormat(MetaDataFormat.DateTime)]
        Time = 32,
        #endregion
        #region Logical
        /// <summary>
        /// [нтип] - логический формат (индикатор истинности или ложности)
        /// </summary>
        [DataFormat(MetaDataFormat.Logical)]
        Boolean = 33,
        #endregion
        #region Blob
        /// <summary>
        /// [нтип] - бинарные большие данные (информация некоторого формата)
        /// </summary>
        [DataFormat(MetaDataFormat.Blob)]
        Binary = 34,
        /// <summary>
        /// [нтип] - бинарные большие данные изображения
        /// </summary>
        [DataFormat(MetaDataFormat.Blob)]
        Image = 35,
        /// <summary>
        /// [нтип] - бинарные большие данные значка
        /// </summary>
        [DataFormat(MetaDataFormat.Blob)]
        Icon = 36,
        #endregion
        #region Structured
        /// <summary>
        /// [нтип] - стректура Workflow в формате Xaml кода
        /// </summary>
        [DataFormat(MetaDataFormat.Structured)]
        WorkflowXaml = 37,
        #endregion
    }
}
