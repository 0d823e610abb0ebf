namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Представляет делегата, который используется для получения текущего
    /// экземпляра объекта MetaLayout. Эта структура данных включает в
    /// себя свойства Current и DefaultParameters.
    /// </summary>
    public delegate MetaLayout GetCurrentLayout();
}
