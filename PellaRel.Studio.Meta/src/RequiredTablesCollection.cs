/*
 * Works out which table aliases a data source's query needs, by scanning SQL text for
 * alias-qualified names and by following the data source's relations outward until no new alias
 * turns up. Aliases are kept uppercased as keys of MetaTableDictionary instances, first with a
 * null table and later bound to their MetaTable by Normalize, which also drops aliases the data
 * source does not define. FillTablesForJoins and FillTablesForServerFiltersFromJoins build the
 * join set, GetAdditionalRequiredTablesFromSQL finds what extra SQL needs beyond the stored sets,
 * and IsRequiredTable checks an alias against both sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
  /// <summary>
  /// Holds two alias sets for one data source; the static helpers work on whatever
  /// MetaTableDictionary is passed in.
  /// </summary>
  public class RequiredTablesCollection
  {
    #region Private Properties

    /// <summary>
    /// this detects table names or aliases qualified by a dot
    /// </summary>
    public static Regex TableDetector = new Regex(@"(?i)(?<=[\s(,]|^|dbo\.|\[dbo\]\.)(?!(dbo\.|\[dbo\]\.))[a-z0-9_\[\]]+(?=[.])", RegexOptions.Compiled);

    /// <summary>
    /// Aliases needed to build the joins, keyed uppercase; FillTablesForServerFiltersFromJoins also
    /// adds to this set.
    /// </summary>
    public MetaTableDictionary TablesForJoins { get; private set; }
    /// <summary>
    /// Second required set, which IsRequiredTable and GetAdditionalRequiredTablesFromSQL check
    /// alongside TablesForJoins.
    /// </summary>
    public MetaTableDictionary TablesForServerFilter { get; private set; }

    public RequiredTablesCollection()
    {
      TablesForJoins = new MetaTableDictionary();
      TablesForServerFilter = new MetaTableDictionary();
    }

    #endregion

    #region Methods
    public static void ParseFromSQL(MetaDataSource source, string sql, MetaTableDictionary metaTableDictionary)
    {
      if (!Utils.IsEmpty(sql))
      {
        // A match is a run of letters, digits, underscores or brackets followed by a dot and
        // preceded by whitespace, '(', ',', the start of the text or a dbo./[dbo]. prefix, and the
        // schema itself is excluded; for "WHERE o.Id = dbo.Cust.Id" this yields O and CUST.
        var detectedTableAliases = TableDetector.Matches(sql).Cast<System.Text.RegularExpressions.Match>()
                                                .Select(m => m.Value.ToUpper());

        foreach (string tableAlias in detectedTableAliases)
        {
          // An alias can occur many times in the SQL, and Add would throw on a repeated key.
          if (!metaTableDictionary.Aliases.ContainsKey(tableAlias))
          {
            metaTableDictionary.Aliases.Add(tableAlias.ToUpper(), null);
          }
        }
      }
    }

    public void FillTablesForJoins(MetaDataSource source, MetaDataRelation relation)
    {
      // Both ends go into the data source's own RequiredTables rather than this instance; aliases
      // already present are left untouched.
      foreach (string tableAlias in new string[] { relation.MasterTableAlias.ToUpper(), relation.DetailTableAlias.ToUpper() })
      {
        if (!source.RequiredTables.TablesForJoins.Aliases.ContainsKey(tableAlias))
        {
          source.RequiredTables.TablesForJoins.Aliases.Add(tableAlias, null);
        }
      }
    }

    public void FillTablesForServerFiltersFromJoins(MetaDataSource source)
    {
      if (source.RequiredTables.TablesForJoins.Aliases.Count == 0)
      {
        return;
      }

      //copy aliases of source.Tables.Aliases to newAliasesCopy
      MetaTableDictionary newAliases = new MetaTableDictionary();
      // Working set for the current pass: the whole join set on the first pass, afterwards only
      // the aliases queued in the pass before.
      MetaTableDictionary newAliasesCopy = new MetaTableDictionary();

      source.RequiredTables.TablesForJoins.CopyTo(newAliasesCopy);

      do
      {
        //copy all newly added elements from the previous turn to the new set and work only on them
        if (newAliases.Aliases.Count > 0)
        {
          //wipe out the newAliasCopy
          newAliasesCopy.Aliases.Clear();
          //move new aliases to the newAliasCopy (the working variable)
          newAliases.CopyTo(newAliasesCopy);
          //wipe out the transport newAliases array
          newAliases.Aliases.Clear();
          //copy full list all the known aliases from newAliasesCopy - which was filled in the previous step
          newAliasesCopy.CopyTo(source.RequiredTables.TablesForJoins);
        }

        //go through all relations in the datasource
        foreach (MetaDataRelation relation in source.Relations)
        {
          //get the master anld detail tables from the relation
          string[] mstDetTables = new string[] { relation.MasterTableAlias.ToUpper(), relation.DetailTableAlias.ToUpper() };
          // A relation counts only when it has a server filter and its master and detail are both
          // in the working set or were queued earlier in this pass; the tables its filter names
          // then become join requirements too.
          if (!Utils.IsEmpty(relation.ServerFilter))
          {
            //check if new master|detail table is present in the aliases
            if (newAliasesCopy.Aliases.ContainsKey(mstDetTables[0]) || newAliases.Aliases.ContainsKey(mstDetTables[0]))
            {
              if (newAliasesCopy.Aliases.ContainsKey(mstDetTables[1]) || newAliases.Aliases.ContainsKey(mstDetTables[1]))
              {
                MetaTableDictionary tablesFromSQLFilter = new MetaTableDictionary();
                ParseFromSQL(source, relation.ServerFilter, tablesFromSQLFilter);
                foreach (string tableAlias in tablesFromSQLFilter.Aliases.Keys)
                {
                  // Skipping aliases already required, already queued or equal to the base table
                  // means each pass queues only unseen aliases, so the loop stops once a pass
                  // finds none.
                  if (!source.RequiredTables.TablesForJoins.Aliases.ContainsKey(tableAlias) && !newAliases.Aliases.ContainsKey(tableAlias) && !Utils.SameText(source.BaseTable.Alias, tableAlias))
                  {
                    newAliases.Aliases.Add(tableAlias, null);
                  }
                }
              }
            }
          }
        }
      } while (newAliases.Aliases.Count > 0);
    }


    /// <summary>
    /// Example: base A, relations A→B and B→C, SQL "C.x". The result starts as {C}; C is the detail
    /// of B→C, so B is queued; on the next pass B's master A is the base and C is already present,
    /// so the result ends as {C, B}.
    /// </summary>
    public static MetaTableDictionary GetAdditionalRequiredTablesFromSQL(MetaDataSource dataSource, string sql)
    {
      MetaTableDictionary result = new MetaTableDictionary();

      ParseFromSQL(dataSource, sql, result);
      Normalize(dataSource, result);

      // Except compares whole alias/table pairs, so only pairs not found in either stored set are
      // kept.
      result.CopyFrom(result.Aliases.Except(dataSource.RequiredTables.TablesForJoins.Aliases).Except(dataSource.RequiredTables.TablesForServerFilter.Aliases).ToArray());

      // The custom table is always part of the result when the data source has one.
      if (!Utils.IsNull(dataSource.CustomTable))
      {
        if (!result.Aliases.ContainsKey(dataSource.CustomTable.Alias))
        {
          result.Aliases.Add(dataSource.CustomTable.Alias, dataSource.CustomTable);
        }
      }

      // With no join requirements and nothing found in the SQL, there are no relations to walk.
      if (dataSource.RequiredTables.TablesForJoins.Aliases.Count == 0 && result.Aliases.Count == 0)
      {
        return result;
      }

      MetaTableDictionary newAliases = new MetaTableDictionary();

      do
      {
        //copy all newly added elements from the previous turn to the new set and work only on them
        if (newAliases.Aliases.Count > 0)
        {
          // Aliases queued in the last pass join the result before it is scanned again.
          newAliases.CopyTo(result);
          newAliases.Aliases.Clear();
        }

        //go through required references
        foreach (string additionalRequredTableAlias in result.Aliases.Keys)
        {
          // Because && binds tighter than ||, a relation matches when the alias is its detail, or
          // its master as long as the alias is not the base table.
          var MappedRelations = from mr in dataSource.Relations
                                where Utils.SameText(mr.MasterTableAlias, additionalRequredTableAlias) && !Utils.SameText(additionalRequredTableAlias, dataSource.BaseTable.Alias) || Utils.SameText(mr.DetailTableAlias, additionalRequredTableAlias)
                                select new
                                {
                                  masterTableAlias = mr.MasterTableAlias.ToUpper(),
                                  detailTableAlias = mr.DetailTableAlias.ToUpper(),
                                  serverFilter = mr.ServerFilter
                                };

          //go throughout mapped relations
          foreach (var a in MappedRelations)
          {
            // The base table is never added, as on the other two checks below.
            if (!result.Aliases.ContainsKey(a.masterTableAlias) && !newAliases.Aliases.ContainsKey(a.masterTableAlias) && !Utils.SameText(a.masterTableAlias, dataSource.BaseTable.Alias))
            {
              newAliases.Aliases.Add(a.masterTableAlias, null);
            }

            if (!result.Aliases.ContainsKey(a.detailTableAlias) && !newAliases.Aliases.ContainsKey(a.detailTableAlias) && !Utils.SameText(a.detailTableAlias, dataSource.BaseTable.Alias))
            {
              newAliases.Aliases.Add(a.detailTableAlias, null);
            }

            // A relation's server filter may name further tables, which become required as well.
            if (!Utils.IsEmpty(a.serverFilter))
            {
              //parse all possible table aliases frrom the relation server filter
              var relationAliases = TableDetector.Matches(a.serverFilter).Cast<System.Text.RegularExpressions.Match>()
                                                      .Select(m => m.Value.ToUpper());
              foreach (var relAlias in relationAliases)
              {
                if (!result.Aliases.ContainsKey(relAlias) && !newAliases.Aliases.ContainsKey(relAlias) && !Utils.SameText(relAlias, dataSource.BaseTable.Alias))
                {
                  newAliases.Aliases.Add(relAlias, null);
                }
              }
            }
          }
        }
      } while (newAliases.Aliases.Count > 0);

      // Aliases added by the relation walk keep a null table, since only the SQL-parsed entries
      // went through Normalize.
      return result;
    }

    public void NormalizeAll(MetaDataSource source)
    {
      // Binds or drops aliases in both stored sets in place.
      Normalize(source, this.TablesForJoins);
      Normalize(source, this.TablesForServerFilter);
    }

    public static void Normalize(MetaDataSource source, MetaTableDictionary tables)
    {
      // Keys are copied first because entries are removed and reassigned inside the loop.
      string[] keys = tables.Aliases.Keys.ToArray();
      for (int i = 0; i < keys.Length; i++)
      {
        string tableAlias = keys[i];
        if (!Utils.SameText(source.BaseTable.Alias, tableAlias))
        {
          // An alias that is neither the base table, the custom table nor one of source.Tables is
          // dropped.
          if ((source.CustomTable == null || (source.CustomTable != null && !Utils.SameText(source.CustomTable.Alias, tableAlias))) && source.Tables.Where(mt => Utils.SameText(mt.Alias, tableAlias)).FirstOrDefault() == null)
          {
            tables.Aliases.Remove(tableAlias.ToUpper());
            continue;
          }
        }

        // When an alias matches more than one, the base table wins over the custom table, which
        // wins over source.Tables.
        MetaTable result = null;
        if (Utils.SameText(source.BaseTable.Alias, tableAlias))
        {
          result = source.BaseTable;
        }
        else if (source.CustomTable != null && Utils.SameText(source.CustomTable.Alias, tableAlias))
        {
          result = source.CustomTable;
        }
        else
        {
          result = source.Tables.Where(mt => Utils.SameText(mt.Alias, tableAlias)).FirstOrDefault();
        }

        if (result != null)
        {
          tables.Aliases[tableAlias.ToUpper()] = result;
        }
      }
    }

    public bool IsRequiredTable(string tableAlias)
    {
      // Keys are stored uppercase, so the lookup ignores case; a null alias throws here.
      tableAlias = tableAlias.ToUpper();
      if (TablesForJoins.Aliases.ContainsKey(tableAlias))
      {
        return true;
      }

      if (TablesForServerFilter.Aliases.ContainsKey(tableAlias))
      {
        return true;
      }

      return false;
    }
    #endregion
  }
}
