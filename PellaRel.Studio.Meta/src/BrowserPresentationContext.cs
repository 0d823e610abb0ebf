using System;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    public enum BrowserPresentationBehaviour
    {
        Default,
        Selector,
        Embedded
    }

    /// <summary>
    /// Represents a contextual collection of meta information relating to 
    /// the Browser meta object. This object is used by entity data browsers,
    /// including the entity data browser and the focused list Box.
    /// </summary>
    public class BrowserPresentationContext : PresentationContext
    {
        #region Class Members

        public BrowserPresentationBehaviour Behaviour;
        public object MasterValue;
        public DataRow RecordValues;
        public MetaField ForeignKeyField; 

        /// <summary>
        /// Show only records how is marked as templates
        /// </summary>
        public bool IsShowOnlyTemplates;
        /// <summary>
        /// Флаг указывает, можно добавлять PERCENT после TOP клаузы
        /// </summary>
        public bool IsUsePercentInTopClause;

        public const string FilterGeneral = "GENERAL";
        public const string FilterEmbeded = "EMBEDED";
        public const string FilterBrowser = "BROWSER";
        public const string FilterNew = "NEW";
        public const string FilterTag = "TAG";

        /// <summary>
        /// Filters from different sources. Format: (name, filter). 
        /// Examples: (somesource, table.nnn = 1), (Sys_CurrentIdleSession, this.ID = 8) , (none, (table.n = 1 AND table.m = 2) OR (table.x = 2 AND table.y = 3))
        /// </summary>
        public NameValueCollection ServerFilters;

        /// <summary>
        /// Builds one WHERE fragment from every source group. Each group is preceded by a "-- name"
        /// SQL comment line. For example, (A, x = 1) and (B, y = 2) give "-- A", "    (x = 1)", a
        /// blank line, "-- B", "AND (y = 2)".
        /// </summary>
        public string ServerFilter
        {
            get
            {
                StringBuilder result = new StringBuilder();

                bool isFirstFilter = true;
                for (int i = 0; i < this.ServerFilters.Count; i++)
                {
                    // Multiple values under one key are joined with AND. A group that is empty
                    // after trimming is skipped, so it adds no empty "()" term and no dangling
                    // AND.
                    string currentFilter = String.Join(" AND ", this.ServerFilters.GetValues(i)).Trim();
                    if (!Utils.IsEmpty(currentFilter))
                    {
                        if (!isFirstFilter)
                        {
                            result.AppendLine();
                        }

                        result.AppendLine("-- " + this.ServerFilters.Keys[i]);
                        // Only the first emitted group is indented with four spaces instead of
                        // AND, so the text can follow a WHERE keyword directly. If every group is
                        // empty, the result is an empty string.
                        if (!isFirstFilter)
                        {
                            result.Append("AND ");
                        }
                        else
                        {
                            result.Append("    ");
                        }
                        result.Append("(" + String.Join(" AND ", this.ServerFilters.GetValues(i)) + ")");
                        isFirstFilter = false;
                    }
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Alias adjustments in ServerFilter expressions. Format: (AliasName, TableType.AliasName)
        /// </summary>
        public NameValueCollection ServerFilterExpressionFieldAdjustments;

        public MetaFilter AdvancedFilter;
        public string AdvancedFilterName = String.Empty;

        /// <summary>
        /// -1 on either field means no limit and no skip.
        /// </summary>
        public int RowsToRead = -1;
        public int RowsToSkip = -1;

        public bool SkipOrdering;
        public bool ShouldAddAllowedInScriptsColumnsInSQL = true;
        public string DefaultOrderDirection = "DESC";
        public object BrowserPresentation;
        public GetCurrentLayout GetCurrentLayout;

        /// <summary>
        /// Добавлять дополнительные параметры типа ServiceParameter (заготовка для параметризации SQL запросов)   
        /// </summary>
        public bool IncludeAdditionalParameters;
        /// <summary>
        /// Добавлять параметры из DataSource запроса   
        /// </summary>
        public bool IncludeDataSourceParameters;
        
        #endregion

        /// <summary>
        /// Both collections are always created here, so ServerFilter can enumerate them without a
        /// null check.
        /// </summary>
        public BrowserPresentationContext(BrowserPresentationBehaviour ABehaviour, params object[] AParams)
            : base(AParams)
        {
            Behaviour = ABehaviour;
            this.ServerFilters = new NameValueCollection();
            this.ServerFilterExpressionFieldAdjustments = new NameValueCollection();
        }

        /// <summary>
        /// Passing null to the params argument hands the base a null parameter array, not an array
        /// holding one null.
        /// </summary>
        public BrowserPresentationContext()
            : this(BrowserPresentationBehaviour.Default, null)
        { }
    }
}
