using System.Collections.Generic;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// Главный класс пользовательского заменителя условий отбора
    /// </summary>
    public class BaseMetaFilterCustomConditionReplacer
    {
        private List<BaseCustomConditionEntry> _entriesList;

        /// <summary>
        /// Список вариантов замены условий отбора пользователей в зависимости от выбранного поля
        /// </summary>
        public List<BaseCustomConditionEntry> EntriesList
        {
            get
            {
                if (_entriesList == null)
                {
                    // The result is not cached in _entriesList, so every read builds a new list;
                    // the base returns null.
                    return GetEntries();
                }
                return _entriesList;
            }
        }

        /// <summary>
        /// Получить список с вариантами замены условий отбора пользователей
        /// Реализуйте заполнение в производных классах
        /// </summary>
        /// <returns>Список с вариантами замены условий отбора пользователей</returns>
        protected virtual List<BaseCustomConditionEntry> GetEntries()
        {
            // Derived classes fill the list; the base has no entries.
            return null;
        }
    }

}
