using System;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Базовый класс для варианта отбора по полю типа дата/время
    /// </summary>
    public class DateTimeCustomConditionEntry : BaseCustomConditionEntry
    {
        /// <summary>
        /// Получить тип поля набора данных, для которого применительна данная замена
        /// Заменитель будет отображаться только для полей набора данных соответствующего типа
        /// </summary>
        /// <returns>DateTime type</returns>
        protected override Type GetEntryType()
        {
            // Offered only for DateTime fields.
            return typeof(DateTime);
        }
    }

}
