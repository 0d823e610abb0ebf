using System;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Базовый класс для указания как будет заменено условие пользователя,
    /// в зависимости от выбранного поля набора данных
    /// </summary>
    public abstract class BaseCustomConditionEntry
    {
        /// <summary>
        /// Тип поля набора данных, для которого применительна данная замена.
        /// Заменитель будет отображаться только для полей набора данных соответствующего типа
        /// </summary>
        public Type ApplicableDataType
        {
            // Null in the base, meaning no field type is set.
            get { return GetEntryType(); }
        }

        /// <summary>
        /// Текст замены. Текст, котоырй будет отображаться в выпадающем списке вариантов условий отбора
        /// </summary>
        public string EntryName { get; set; }

        /// <summary>
        /// Получить тип поля набора данных, для которого применительна данная замена
        /// Заменитель будет отображаться только для полей набора данных соответствующего типа
        /// </summary>
        /// <returns>Тип поля набора данных</returns>
        protected virtual Type GetEntryType()
        {
            // Derived classes name the field type; null in the base.
            return null;
        }

        /// <summary>
        /// Получить выражение SQL для заменителя пользователя и указанного поля набора данных
        /// </summary>
        /// <param name="fieldName">Имя поля набора данных</param>
        /// <returns>Строка с текстом SQL выражения</returns>
        public virtual string GetExpressionForFieldName(string FilterComparisionOperator, string fieldName)
        {
            // Empty in the base; derived classes build the SQL condition for the given operator.
            return "";
        }

    }
}
