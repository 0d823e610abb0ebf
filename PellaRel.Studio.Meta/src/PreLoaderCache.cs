/*
 * Gathers SQL texts to run together in one batch. The static methods collect them either from
 * [%SQL(...)%] placeholders in editor XML or from an editor instance's field values and controls,
 * formatted with caller-supplied templates. An instance seeds a trimmed, de-duplicated set and
 * wraps it, plus any extra queries, into one [%SQLBATCH(...)SQLBATCH_END%] string with one
 * SQLBATCHITEM marker per query. ParseConsolidatedSQLQuery reads the item texts back out of such a
 * string.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;

using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
  public class PreLoaderCache
  {
    /// <summary>
    /// Matches runs of [% ... %] blocks, nested or not, using balancing groups: Begin pushes at
    /// each [% and End-Begin pops at each %]. The final conditional fails the match if any [% is
    /// left unclosed. The lookbehind skips a block that directly follows DefaultValueExpression=".
    /// Group 2 (End) holds the text between a [% and its %], for example SQL(select 1).
    /// </summary>
    private static Regex placeholderRegex = new Regex(@"(?x)
(?:
  (?:(?<!DefaultValueExpression=""))
  (?:(?'Begin'\[%).+?)+
  (?:(?'End-Begin'%\]).+?)+
)+
(?(Begin)(?!))
");

    private const string sqlPlaceholder = "SQL";

    private const string sqlBatchStartPlaceholder = "SQLBATCH";
    private const string sqlBatchEndPlaceholder = "SQLBATCH_END";
    private const string sqlBatchItemStartPlaceholder = "SQLBATCHITEM";
    private const string sqlBatchItemEndPlaceholder = "SQLBATCHITEM_END";
    /// <summary>
    /// (?s) lets an item's SQL span several lines. The lazy capture stops at the first
    /// )SQLBATCHITEM_END%].
    /// </summary>
    private readonly static Regex sqlBatchItemExtractor = new Regex(@"(?s)(?:\[%" + sqlBatchItemStartPlaceholder + @"\()(.+?)(?:\)" + sqlBatchItemEndPlaceholder + @"%\])");

    /// <summary>
    /// Only the keys are used, as a set of trimmed SQL texts; every value is null.
    /// </summary>
    private Dictionary<string, Object> sqlPlaceholders { get; set; }

    public PreLoaderCache(List<string> consolidatableQueries)
    {
      sqlPlaceholders = new Dictionary<string, Object>();

      consolidatableQueries.ForEach(item =>
      {
        AddPlaceholder(item);
      });
    }

    /// <summary>
    /// Does not change the cached set. Example: cache {A} and additional [" B ", "A", "B"] give
    /// additional {B}, so the result is [%SQLBATCH( followed by the A item and the B item on
    /// separate lines, each wrapped as [%SQLBATCHITEM(...)SQLBATCHITEM_END%], then )SQLBATCH_END%].
    /// </summary>
    public string GetConsolidatedSQLQueryAsPlaceholder(List<string> additionalConsolidatableQueries)
    {
      Dictionary<string, Object> additionalQueriesList = new Dictionary<string, object>();
      additionalConsolidatableQueries.ForEach(item =>
      {
        item = item.Trim();
        if (!sqlPlaceholders.ContainsKey(item) && !additionalQueriesList.ContainsKey(item))
        {
          additionalQueriesList.Add(item, null);
        }
      });

      return string.Format("[%{0}(\r\n{1}\r\n){2}%]", sqlBatchStartPlaceholder, 
              string.Join("\r\n", sqlPlaceholders.Keys.Union(additionalQueriesList.Keys).Select(sqlText => 
                        string.Format(@"[%{0}({1}){2}%]", sqlBatchItemStartPlaceholder, sqlText, sqlBatchItemEndPlaceholder)).ToArray()),
              sqlBatchEndPlaceholder);
    }

    /// <summary>
    /// Trimming before the duplicate check merges " A" and "A" into one entry.
    /// </summary>
    public void AddPlaceholder(string placeholder)
    {
      placeholder = placeholder.Trim();
      if (!sqlPlaceholders.ContainsKey(placeholder))
      {
        sqlPlaceholders.Add(placeholder, null);
      }
    }

    /// <summary>
    /// Queries that mention MASTER_RECORD_ID_VALUE, SELECTED(ID) or Master.ObjectID are excluded,
    /// and repeats are dropped while first-seen order is kept. Errors are logged, and whatever was
    /// gathered so far is returned.
    /// </summary>
    public static List<string> GetConsolidatableQueriesFromTheEditorXML(string editorXMLSection)
    {
      List<string> result = new List<string>();
      Dictionary<string, Object> dicPlaceholders = new Dictionary<string, Object>();

      try
      {
        string[] placeholders = ExtractPlaceholders(editorXMLSection, sqlPlaceholder);

        foreach (var placeholder in placeholders)
        {
          if (!placeholder.Contains("MASTER_RECORD_ID_VALUE") && !placeholder.Contains("SELECTED(ID)") && !placeholder.Contains("Master.ObjectID") &&
            !dicPlaceholders.ContainsKey(placeholder))
          {
            dicPlaceholders.Add(placeholder, null);
            result.Add(placeholder);
          }
        }
      }
      catch (Exception ex)
      {
        Log.LogException(ex);
      }

      return result;
    }

    /// <summary>
    /// Only selector fields using SelectorEditControl or DashletSelectorEditControl add a
    /// descriptor query. Empty values are skipped, and so is 0 on reference-format fields.
    /// </summary>
    public static List<string> GetConsolidatableQueriesFromTheEditorInstance(MetaSourceEditor editor, string objectId, string descriptorSQLTemplate, 
                                                                                  string addressControlSingleSQLTemplate, string addressControlMultipleSQLTemplate, 
                                                                                  string mapAddressControlSQLTemplate, Func<MetaField, object> valueResolver)
    { 
      List<string> result = new List<string>();

      foreach (MetaField field in editor.Fields.Where(f => f.SelectorDataSource != null && (Utils.SameText(f.Editor.EditControlClassName, "SelectorEditControl") || Utils.SameText(f.Editor.EditControlClassName, "DashletSelectorEditControl"))))
      {
        var fieldValue = valueResolver(field);
        if (!Utils.IsEmpty(fieldValue))
        {
          if(MetaUtils.GetDataFormat(field.Type) != MetaDataFormat.Reference || Utils.ToInt(fieldValue) != 0)
          {
            // For example, a selector source ID of 12 and a field value of 345 fill {0}=12 and
            // {1}=345 in the template.
            string sqlText = string.Format(descriptorSQLTemplate, field.SelectorDataSource.ID, fieldValue);
            result.Add(sqlText);
          }
        }
      }

      if (!Utils.IsEmpty(objectId))
      {
        // A control is visited only if a template for its type is set, so an empty template turns
        // off that control kind.
        foreach (MetaEditorControl c in editor.Controls.Where(c => (((!Utils.IsEmpty(addressControlMultipleSQLTemplate) || !Utils.IsEmpty(addressControlSingleSQLTemplate)) && c.TypeName == "AddressControl") || (!Utils.IsEmpty(mapAddressControlSQLTemplate) && c.TypeName == "GoogleMapAddressControl"))))
        {
          if (c.TypeName == "AddressControl")
          {
            string fieldName = c.GetProperty("FieldName");
            // An AddressControl with no FieldName uses the multiple template with the source name,
            // objectId and a literal 1. With a FieldName, it uses the single template with that
            // field's resolved value, and skips an empty value.
            if (Utils.IsEmpty(fieldName) && !Utils.IsEmpty(addressControlMultipleSQLTemplate))
            {
              string sqlText = string.Format(addressControlMultipleSQLTemplate, editor.DataSource.Name, objectId, 1);
              result.Add(sqlText);
            }
            else if (!Utils.IsEmpty(fieldName) && !Utils.IsEmpty(addressControlSingleSQLTemplate))
            {
              string fieldValue = Utils.ToString(valueResolver(editor.GetFieldByAlias(fieldName)));
              if (!Utils.IsEmpty(fieldValue))
              {
                string sqlText = string.Format(addressControlSingleSQLTemplate, fieldValue);
                result.Add(sqlText);
              }
            }
          }
          else if (c.TypeName == "GoogleMapAddressControl")
          {
            string fieldAlias = c.GetProperty("FieldAlias");
            if (!Utils.IsEmpty(fieldAlias))
            {
              string fieldValue = Utils.ToString(valueResolver(editor.GetFieldByAlias(fieldAlias)));
              if (!Utils.IsEmpty(fieldValue))
              {
                string sqlText = string.Format(mapAddressControlSQLTemplate, fieldValue);
                result.Add(sqlText);
              }
            }
          }
        }
      }

      return result;
    }

    private static string[] ExtractPlaceholders(string sqlText, string placeholderName)
    {
      string[] result = new string[0];

      try
      {
        MatchCollection phs = placeholderRegex.Matches(sqlText);
        // The greedy (.+) runs to the last closing parenthesis, so any parentheses inside the SQL
        // stay in the captured text.
        Regex placeholderValueExtractor = new Regex(string.Format(@"{0}\((.+)\)", placeholderName));
        if (phs.Count > 0)
        {
          // Only blocks that start with "[%SQL(" are kept; "[%SQLBATCH(" does not match this
          // prefix. The inner SQL is XML-unescaped, and any text that contains [%IGNORE( is
          // dropped.
          result = phs.Cast<Match>()
                      .Where(m => m.Value.Trim().StartsWith(string.Format("[%{0}(", placeholderName)))
                      .Select(m => XmlUtils.UnEscapeValue(placeholderValueExtractor.Match(m.Groups[2].Value).Groups[1].Value.Trim()))
                      .Where(s => !s.Contains("[%IGNORE("))
                      .ToArray();
        }
      }
      catch (Exception ex)
      {
        Log.LogException(ex);
      }

      return result;
    }

    /// <summary>
    /// Empty input returns an empty array. Each item's text is trimmed, and items keep their order
    /// in the string.
    /// </summary>
    public static string[] ParseConsolidatedSQLQuery(string consolidatedSQLQuery)
    {
      List<string> result = new List<string>();
      if (!Utils.IsEmpty(consolidatedSQLQuery))
      {
        result.AddRange(sqlBatchItemExtractor.Matches(consolidatedSQLQuery)
                                                .Cast<Match>()
                                                .Where(m => m.Groups.Count == 2)
                                                .Select(m => m.Groups[1].Value.Trim()));
      }
      return result.ToArray();
    }
  }
}
