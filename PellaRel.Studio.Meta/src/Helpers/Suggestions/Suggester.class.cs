using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using PellaRel.Common;

namespace PellaRel.Studio.Meta.Helpers.Suggestions
{
    /// <summary>
    /// Выполняет функцию предложений
    /// </summary>
    public class Suggester
    {
        #region Fields

        private string[] trackableFieldsAliases;

        /// <summary>
        /// Captures the first argument of each [%DATA(...) macro, case-insensitively, up to a comma
        /// or ')'. "f([%DATA(Name),1)" yields "Name".
        /// </summary>
        private static readonly Regex trackableFieldsAliasesRegex = new Regex(@"(?i)\[%DATA\((?<fieldAlias>[^,)]+)");

        /// <summary>
        /// Matches only the final ')', so the extra arguments are spliced inside the function call.
        /// </summary>
        private static readonly Regex filterPlacerRegex = new Regex(@"\)$");

        #endregion Fields

        #region Properties

        public string FunctionAndArguments { get; private set; }

        public string SourceNameFieldAlias { get; private set; }

        public string ObjectIDFieldAlias { get; private set; }

        public string ObjectNameFieldAlias { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="suggestionsFunction"></param>
        public Suggester(string suggestionsFunction)
        {
            // Trimmed so that trailing whitespace does not stop the closing ')' from matching.
            this.FunctionAndArguments = suggestionsFunction.Trim();
            this.SourceNameFieldAlias = "source_name";
            this.ObjectIDFieldAlias = "object_id";
            this.ObjectNameFieldAlias = "object_name";
            // An empty array when there are no macros, so IsTrackableFieldsAlias then returns
            // false.
            this.trackableFieldsAliases = trackableFieldsAliasesRegex
                .Matches(this.FunctionAndArguments)
                .Cast<Match>()
                .Select(m => m.Groups["fieldAlias"].Value)
                .ToArray();
        }
        #endregion

        #region Public methods
        
        /// <summary>
        /// Возвращает коллекцию предложений, согласно фильтру и значениям в выпадающих списках
        /// </summary>
        /// <param name="TRN">Транзакция</param>
        /// <param name="filter">Фильтр</param>
        /// <param name="selectedSourceName">Значение в выпадающем списке источника данных</param>
        /// <param name="selectedObjectID">Значение в выпадающем списке объекта метаданных</param>
        /// <returns>Коллекция предложений</returns>
        /// <param name="placeholdersReplacer">Метод, который заменяет макроподстановки на соответствующие значения действующих параметров</param>
        public IEnumerable<Suggestion> GetSuggestions(IDatabaseTransaction TRN, string filter, string selectedSourceName, string selectedObjectID, Func<string, string> placeholdersReplacer)
        {
            List<Suggestion> list = new List<Suggestion>();

            // filter must not be null because Trim is called on it. Each row must contain all
            // three alias columns.
            list.AddRange(TRN.GetDataTableFromQuery(GetSQL(placeholdersReplacer, filter.Trim(), selectedSourceName, selectedObjectID))
                .AsEnumerable()
                .Select(dr => new Suggestion(Utils.ToString(dr[this.SourceNameFieldAlias]), Utils.ToString(dr[this.ObjectIDFieldAlias]), Utils.ToString(dr[this.ObjectNameFieldAlias])))
            );

            return list;
        }

        public bool IsTrackableFieldsAlias(string fieldAliasOfTheChangedField)
        {
            if (this.trackableFieldsAliases == null)
                return false;

            // The comparison ignores case, matching how the regex captured the aliases.
            return this.trackableFieldsAliases.FirstOrDefault(v => String.Equals(v, fieldAliasOfTheChangedField, StringComparison.OrdinalIgnoreCase)) != null;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Генератор SQL для выборки
        /// </summary>
        /// <param name="filter">Фильтр</param>
        /// <param name="selectedSourceName">Значение в выпадающем списке источника данных</param>
        /// <param name="selectedObjectID">Значение в выпадающем списке объекта метаданных</param>
        /// <returns>Строку sql</returns>
        /// <param name="placeholdersReplacer">Метод, який замінює макропідстановки на відповідні значення діючих параметрів</param>
        private string GetSQL(Func<string, string> placeholdersReplacer, string filter, string selectedSourceName, string selectedObjectID)
        {
            // Placeholders are replaced before the filter arguments are appended, so user text is
            // never macro-expanded.
            string sql = String.Format("SELECT [{0}], [{1}], [{2}] FROM {3}", this.SourceNameFieldAlias, this.ObjectIDFieldAlias, this.ObjectNameFieldAlias, placeholdersReplacer != null ? placeholdersReplacer(this.FunctionAndArguments) : this.FunctionAndArguments);
            // Appends the filter, the source name, and the object id (or NULL when empty), with
            // quotes doubled. "$" is doubled because Regex.Replace treats it as a substitution.
            // For "dbo.f(1)", filter "ab" and source "S", the result is "dbo.f(1, 'ab', 'S',
            // NULL)".
            sql = filterPlacerRegex.Replace(sql, String.Format(", '{0}', '{1}', {2})", !Utils.IsEmpty(filter) ? filter.Replace("'", "''") : "", Utils.ToString(selectedSourceName, "").Replace("'", "''"), Utils.IsEmpty(selectedObjectID) ? "NULL" : "'" + selectedObjectID.Replace("'", "''") + "'").Replace("$", "$$"));
            return sql;
        }
        #endregion
    }
}
