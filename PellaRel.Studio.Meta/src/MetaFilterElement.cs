namespace PellaRel.Studio.Meta
{
    /// <summary> Базовый класс для элементов условий фильтра </summary>
    public class MetaFilterElement
    {
        /// <summary> Индекс объекта в родительском списке </summary>       
        public int Index { get; set; }

        /// <summary>
        /// Index orders groups and conditions together within their parent group, not separately
        /// per list.
        /// </summary>
        public MetaFilterElement()
            : base()
        {
            Index = 0;
        }
    }
}
