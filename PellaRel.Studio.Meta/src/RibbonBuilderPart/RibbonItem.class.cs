using System.Collections.Concurrent;
using PellaRel.Common;

namespace PellaRel.Studio.Meta.RibbonBuilderPart
{
    /// <summary>
    /// Базовый класс для элементов ленты
    /// </summary>
    class RibbonItem
    {
        /// <summary>  
        /// Description           Уникальный идентификатор
        /// </summary>
        public string UniqueCode { get; set; }
    }
}
