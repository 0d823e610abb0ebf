/*
 * Holds one suggestion as source name, object ID and object name, set only in the constructor;
 * Suggester.GetSuggestions builds one per query row from the source_name, object_id and
 * object_name columns.
 */
using PellaRel.Common;

namespace PellaRel.Studio.Meta.Helpers.Suggestions
{
    /// <summary>
    /// Пример
    /// </summary>
    public class Suggestion
    {
        #region Properties

        public string SourceName { get; private set; }

        public string ObjectID { get; private set; }

        public string ObjectName { get; private set; }

        #endregion

        #region Constructors

        public Suggestion(string sourceName, string objectID, string objectName)
        {
            this.SourceName = sourceName;
            this.ObjectID = objectID;
            this.ObjectName = objectName;
        }
        #endregion
    }
}
