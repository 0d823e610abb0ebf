/*
 * Checks that the tables and columns of a metadata source exist in the database by passing XML
 * lists to the stored procedure dbo.CheckDatabaseObjects, first for tables and then for columns of
 * tables that were found. Every missing object becomes a message in errors, and the method returns
 * true only when that list is empty. Any exception is logged as critical and reported as one more
 * error instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
  public static class SourceValidatorClass
  {
    public static Boolean ValidateDataSource(MetaDataSource source, out String[] errors)
    {
      List<String> errorsList = new List<String>();

      try
      {
        using (IDatabaseConnection conn = ConnectionManager.CreateAndOpenConnectionBasedOnDefault())
        using (IDatabaseTransaction tran = conn.GetTransaction())
        {
          StringBuilder inputXml = new StringBuilder("<Tables>");
          List<String> tables = new List<String>();
          String sqlTable;

          foreach (MetaTable table in source.Tables)
          {
            // Each table name is sent once; names containing "[%CONTEXT" and function tables are
            // not checked.
            if (!tables.Contains(table.Name) && !table.Name.Contains("[%CONTEXT") && table.Type != MetaTable.TableType.Function)
            {
              tables.Add(table.Name);
              inputXml.AppendFormat("<Table Name=\"{0}\"/>", table.Name);
            }
          }

          inputXml.Append("</Tables>");

          sqlTable = "EXEC dbo.CheckDatabaseObjects @Type = 'Table', @ObjectsXML = @ObjectXML";
          DataTable resultTable = tran.GetDataTableFromQuery(sqlTable, "ObjectXML", inputXml.ToString());

          for (int ind = 0; ind < resultTable.Rows.Count; ind++)
          {
            if (!Utils.ToBool(resultTable.Rows[ind]["is_exist"]))
            {
              string item = resultTable.Rows[ind]["name"].ToString();
              // Removing a missing table from the list keeps its columns out of the column check
              // below, so one missing table yields one message; the Contains test also skips
              // returned names that were not sent.
              if (tables.Contains(item))
              {
                errorsList.Add(string.Format("Table [{0}] is missing", item.ToLower()));
                tables.Remove(item);
              }
            }
          }

          inputXml = new StringBuilder("<Columns>");

          foreach (MetaTable table in source.Tables)
          {
            if (tables.Contains(table.Name))
            {
              foreach (var column in table.Fields.Values)
              {
                // Only plain fields are checked: those with no Expression and whose alias does not
                // start with "AOD_".
                if (Utils.IsEmpty(column.Expression) && !column.Alias.StartsWith("AOD_"))
                {
                  inputXml.AppendFormat("<Column Name=\"{0}\" Parent=\"{1}\"/>", column.Name, column.Table.Name);
                }
              }
            }
          }
          
          inputXml.Append("</Columns>");

          String sqlColumn = "EXEC dbo.CheckDatabaseObjects @Type = 'Column', @ObjectsXML = @ObjectXML";

          DataTable resultColumn = tran.GetDataTableFromQuery(sqlColumn, "ObjectXML", inputXml.ToString());
          
          for (int ind = 0; ind < resultColumn.Rows.Count; ind++)
          {
            if (!Utils.ToBool(resultColumn.Rows[ind]["is_exist"]))
            {
              // Names are lowercased only in the message text.
              errorsList.Add(string.Format("Column [{0}].[{1}] is missing", resultColumn.Rows[ind]["table_name"].ToString().ToLower(), resultColumn.Rows[ind]["name"].ToString().ToLower()));
            }
          }
        }
      }
      catch (Exception ex)
      {
        PellaRel.Common.Log.LogException(ex, PellaRel.Common.Log.LogLevel.Critical, "");

        // Errors gathered before the exception are kept, and this message is appended after them.
        errorsList.Add(string.Format("Exception: {0}", ex.Message));
      }
      
      errors = errorsList.ToArray();
      
      return errors.Length == 0;
    }
  }
}
