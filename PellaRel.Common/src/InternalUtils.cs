/*
 * Formats SQL operations and their timings for the log. LogSQLOperation strips the first content
 * line's indentation from a query and renders its parameters as a T-SQL DECLARE block. It writes
 * both to the log and returns the text to execute, optionally prefixed by SET NOCOUNT ON and
 * followed by the DECLARE block inside a comment. LogSQLTiming turns an elapsed TimeSpan into a
 * rounded unit string, the raw span and a slowness marker.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Security.Cryptography;

namespace PellaRel.Common
{
	public static class InternalUtils
	{
        // For debugging purposes. If this flag is True and the parameter "shouldAddParametersAsCommentIntoQuery"
        // passed to "LogSQLOperation" is True as well, then the parameter declarations are appended
        // to the returned query as a comment:
        // =====
        // query...
        // /*
        // --*-----
        // -- SQL Parameters:
        // DECLARE  @param1 INT = 100
        // , @param2 VARCHAR(MAX) = 'ABC'
        // --*-----
        // */
        public static bool ShouldAddParametersAsCommentIntoQuery = false;

        /// <summary>
        /// Passes false as the per-call flag, so queries sent through this overload never carry the
        /// parameter comment, whatever the static flag says.
        /// </summary>
        public static string LogSQLOperation(string query, DbParameterCollection parameters, string logFilePrefix = "") {
            return LogSQLOperation(query, parameters, false, true, logFilePrefix);
        }

		/// <summary>
		/// Logging failures never reach the caller: any exception is logged and a query is still
		/// returned. The returned text is meant for execution, not the log text.
		/// </summary>
		public static string LogSQLOperation(string query, DbParameterCollection parameters, bool shouldAddParametersAsCommentIntoQuery, bool addSetNoCount = true, string logFilePrefix = "") {
			string resultQuery = null;

            try{
                StringBuilder sb = new StringBuilder("-------");

                if (addSetNoCount) {
                    sb.AppendFormat("{0}{1}", Environment.NewLine, "SET NOCOUNT ON;");
                }

                //-- Remove indentation from the beginning of each line because it affects the query. WAS:
                //-- UPDATE PROCESSES
                //-- SET PARENT_INSTANCE_ID=@PARENT_INSTANCE_ID
                //-- WHERE INSTANCE_ID=@INSTANCE_ID
                // BECAME
                //UPDATE PROCESSES
                //SET PARENT_INSTANCE_ID=@PARENT_INSTANCE_ID
                //WHERE INSTANCE_ID=@INSTANCE_ID
                string[] ar = query.Split('\n');
                // Stays -1 until the first line holding a non-whitespace character; that line's
                // leading whitespace count then serves for it and every later line, while blank
                // lines before it are untouched.
                int indent = -1;
                for (int i = 0; i < ar.Length; i++) {
                    if (indent < 0) {
                        // Example: '    UPDATE P' is 12 long and 8 after TrimStart, so 4; an
                        // all-space line gives localIndent equal to its length and is skipped.
                        int localIndent = ar[i].Length - ar[i].TrimStart().Length;
                        if (localIndent < ar[i].Length) {
                            indent = localIndent;
                        }
                    }
                    // Lines no longer than the indent stay as they are; a line whose first indent
                    // characters hold text loses only its leading whitespace.
                    if (indent > 0 && indent < ar[i].Length) {
                        if (ar[i].Substring(0, indent).TrimStart().Length == 0) {
                            ar[i] = ar[i].Substring(indent);
                        } else {
                            ar[i] = ar[i].TrimStart();
                        }
                    }
                }
                if (indent > 0) {
                    // Split on '\n' leaves any '\r' at the end of each element, so rejoining with
                    // '\n' restores \r\n line ends.
                    query = string.Join("\n", ar);
                }
                // --------------

                {
                    StringBuilder sbParams = new StringBuilder();
                    // parameters: DECLARE @<param1 name> <type> = <param1 value>, @<param2 name> <type> = <param2 value>...
                    if (!Utils.IsNull(parameters)) {
                        foreach (DbParameter p in parameters) {
                            // The first parameter opens with DECLARE and later ones start a new
                            // line with a leading comma, giving the layout shown in the header
                            // comment.
                            sbParams.Append((sbParams.Length == 0) ? "DECLARE " : Environment.NewLine + ",");
                            StringBuilder sbParam = new StringBuilder();
                            // Names lacking '@' get one; the leading space produces the double
                            // space after DECLARE.
                            sbParam.AppendFormat("{0}{1}", (p.ParameterName.StartsWith("@")) ? " " : " @", p.ParameterName);
                            sbParam.AppendFormat(" {0}", DataTypeUtils.ToSqlDbType(p.DbType).ToString().ToUpper());

                            string sqlTypeName = sbParam.ToString();
                            // The test runs on the whole ' @name TYPE' text, which ends with the
                            // type: VARCHAR, NVARCHAR, BINARY and VARBINARY get (MAX), CHAR and
                            // NCHAR get (4000), other types no length.
                            if (sqlTypeName.EndsWith("VARCHAR") || sqlTypeName.EndsWith("BINARY")) {
                                sbParam.Append("(MAX)");
                            } else if (sqlTypeName.EndsWith("CHAR")) {
                                sbParam.Append("(4000)");
                            }

                            // Null or DBNull values get no initializer, so the variable is
                            // declared without a value.
                            if (!Utils.IsDbNull(p.Value)) {
                                sbParam.Append(" = ");
                                switch (p.DbType) {
                                    case DbType.Binary:
                                        // Binary values are declared as NULL; their text appears
                                        // only in the trailing line comment.
                                        sbParam.AppendFormat("{0}{1}", "NULL --[Binary Data] ", Utils.ToString(p.Value));
                                        break;

                                    case DbType.AnsiString:
                                    case DbType.AnsiStringFixedLength:
                                    case DbType.String:
                                    case DbType.StringFixedLength:
                                    case DbType.Xml: //- Xml is always string, at least in MS SQL
                                    case DbType.Guid:
                                        // Wrapped in single quotes exactly as Utils.ToString
                                        // renders the value.
                                        sbParam.AppendFormat("'{0}'", Utils.ToString(p.Value));
                                        break;

                                    case DbType.Date:
                                    case DbType.Time:
                                    case DbType.DateTime:
                                    case DbType.DateTime2:
                                    case DbType.DateTimeOffset:
                                        sbParam.AppendFormat("'{0}'", Utils.DateTimeToStrForSql(p.Value));
                                        break;

                                    case DbType.Boolean:
                                    case DbType.Byte:
                                    case DbType.Currency:
                                    case DbType.Decimal:
                                    case DbType.Double:
                                    case DbType.Int16:
                                    case DbType.Int32:
                                    case DbType.Int64:
                                    case DbType.Object:
                                    case DbType.SByte:
                                    case DbType.Single:
                                    case DbType.UInt16:
                                    case DbType.UInt32:
                                    case DbType.UInt64:
                                    case DbType.VarNumeric:
                                    // Numbers, Object and any unlisted type are written unquoted.
                                    default:
                                        sbParam.Append(Utils.ToString(p.Value));
                                        break;
                                }
                            }
                            sbParams.Append(sbParam);
                        }
                    }
                    if (!Utils.IsEmpty(sbParams)) {
                        // sb is:
                        //- --*-----
                        //- -- SQL Parameters:
                        //- DECLARE @param1 INT = 100
                        //- , @param2 VARCHAR(MAX) = 'ABC'
                        //- --*-----

                        sb.AppendFormat("{0}{1}", Environment.NewLine, "--*-----");
                        sb.AppendFormat("{0}{1}", Environment.NewLine, "-- SQL Parameters:");
                        // Trim drops the leading space of the first entry and any trailing
                        // whitespace.
                        sb.AppendFormat("{0}{1}", Environment.NewLine, sbParams.ToString().Trim());
                        sb.AppendFormat("{0}{1}", Environment.NewLine, "--*-----");

                        // Both the static switch and the argument must be true.
                        if ((ShouldAddParametersAsCommentIntoQuery && shouldAddParametersAsCommentIntoQuery)) {
                            resultQuery = string.Format("{0}\r\n/*\r\n--*-----\r\n-- SQL Parameters:\r\n{1}\r\n--*-----\r\n*/\r\n", query, sbParams.Replace("/*", "/~").Replace("*/", "~/"));
                        }
                    }

                    sb.AppendFormat("{0}{1}", Environment.NewLine, "-- SQL Operation:");
                    sb.AppendFormat("{0}{1}", Environment.NewLine, "--*-----");
                    sb.AppendFormat("{0}{1}", Environment.NewLine, query.Trim());
                    sb.AppendFormat("{0}{1}", Environment.NewLine, "--*-----");

                    Log.LogMessage(sb.ToString(), logFilePrefix);
                }
			} catch (Exception ex) {
                Log.LogException(ex, logFilePrefix);
			}

            // The SET NOCOUNT ON prefix goes into the returned text as well as the log. If an
            // exception came after the indentation step, the de-indented query is what is
            // returned.
            return (addSetNoCount ? "SET NOCOUNT ON;" + Environment.NewLine : string.Empty) + ((resultQuery == null) ? query : resultQuery);
		}

        public static void LogSQLTiming(TimeSpan time, int code, string logFilePrefix = "") {
            string timingStr;
            // Each unit is used only when the total strictly exceeds one of it: exactly 1 ms
            // prints '< 1ms' and exactly 1 second prints '1000 ms'.
            if (time.TotalMilliseconds > 1) {
                if (time.TotalSeconds > 1) {
                    if (time.TotalMinutes > 1) {
                        if (time.TotalHours > 1) {
                            // Math.Round with digits rounds midpoints to the even digit by
                            // default.
                            timingStr = string.Format("{0} h", Math.Round(time.TotalHours, 1));
                        } else {
                            timingStr = string.Format("{0} min", Math.Round(time.TotalMinutes, 1));
                        }
                    } else {
                        timingStr = string.Format("{0} sec", Math.Round(time.TotalSeconds, 1));
                    }
                } else {
                    timingStr = string.Format("{0} ms", Math.Round(time.TotalMilliseconds));
                }
            } else {
                timingStr = "< 1ms";
            }

            // The span's default text, e.g. 1.5 seconds gives ' (00:00:01.5000000)'.
            string timingSpanStr = string.Format(" ({0})", time);

            string metaStr;
            // Markers use >= thresholds, so exactly 1 second shows '1000 ms' yet is marked SLOW;
            // 1.5 seconds logs '1.5 sec. (00:00:01.5000000) (SLOW)'.
            if (time.TotalSeconds >= 10) {
                metaStr = " (SLOWEST)";
            } else if (time.TotalSeconds >= 1) {
                metaStr = " (SLOW)";
            } else {
                metaStr = "";
            }

            Log.LogMessage(string.Format("SQL Execution Time(Query ID = {0}): ", code) + timingStr + "." + timingSpanStr + metaStr, logFilePrefix);
        }
	}
}
