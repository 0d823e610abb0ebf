/*
 * Evaluates expression strings at run time by one of two routes. Text starting with the C# hint is
 * compiled into a throwaway assembly whose Eval method is invoked once. Anything else goes to one
 * JScript .NET evaluator object, built from an embedded source in the static constructor and
 * shared by all callers under a lock. Failed statements are logged, and their own text is
 * returned, with the SQL hint stripped when Utils classifies them as SQL. Failed SQL statements
 * are remembered so later calls skip evaluation, and some inner exceptions trigger one evaluator
 * rebuild and a retry.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using Microsoft.JScript;
using Microsoft.CSharp;
using PellaRel.Common;

namespace PellaRel.Common
{
   public class Evaluator
   {
      /// <summary>
      /// A statement that starts with this text is sent to CSharpEvaluator instead of JScript;
      /// being a comment, it compiles harmlessly as part of the generated method body.
      /// </summary>
      public static string CSharpHint = "/* C# */";
      /// <summary>
      /// Removed from the text returned for failed SQL expressions; failures of statements starting
      /// with a comment opener like this one are not logged as warnings.
      /// </summary>
      public static string SQLHint = "/* SQL */";

      /// <summary>
      /// The JScript evaluator instance and its type, replaced together by CreateJSriptEvaluator at
      /// type load and on each rebuild.
      /// </summary>
      private static object evaluator = null;
      private static Type evaluatorType = null;
      /// <summary>
      /// Held for the whole JScript evaluation, so the shared evaluator, its rebuild and
      /// expressionsWithWarnings are used by one thread at a time.
      /// </summary>
      private static object evaluatorLocker = new object();
      /// <summary>
      /// JScript .NET source compiled into the evaluator: Eval passes the statement to JScript
      /// eval, and the class also defines helpers. Tax values are fractions, so SumExcTax(110, 0.1,
      /// true) gives 100. For 200 and 150, GetMarginPercent gives (200-150)/200*100 = 25 and
      /// GetMarkupPercent gives (200-150)/150*100 = 33.333.
      /// GetSellPriceFromCostAndMarginPercent(75, 25) gives 75/0.75 = 100. Round rounds midpoints
      /// away from zero, IsBetween swaps reversed bounds and returns 1 or 0, and ToDate turns
      /// hyphens into slashes before parsing.
      /// </summary>
      private static readonly string jscriptSource 
         = @"
            import System;
            import System.Collections;
            import System.IO;
            import System.Text;
            import System.Xml;
            import System.Text.RegularExpressions;
            import PellaRel.Common;

            package Evaluator
            {

               class Evaluator
               {
                  public function Eval(AExpr : String) : Object
                  {
                      return eval(AExpr);
                  }
                  //--------------------------------------------------------------------------
                  public function IsEmpty(AValue : Object, ADefault : Object) : boolean
                  {
                      if (AValue != ADefault)
                      {
                         return Utils.IsEmpty(AValue);
                      }
                      return true;
                  }
                  //--------------------------------------------------------------------------
                  public function NVL(AExpr : Object, AValue : Object) : Object
                  {
                      return Utils.NVL(AExpr, AValue);
                  }
                  //--------------------------------------------------------------------------
                  public function UnderscoredToCamelCase(AValue : String): String
                  {
                      return Utils.UnderscoredToCamelCase(AValue);
                  }
                  //--------------------------------------------------------------------------
                  public function SumIncTax(AValue : decimal, ATaxValue : decimal, APriceIncTax : boolean) : decimal
                  {
                     if(APriceIncTax == true)
                     {
                        return AValue;
                     }
                     return AValue + AValue*ATaxValue;
                  }
                  //--------------------------------------------------------------------------
                  public function SumExcTax(AValue : decimal, ATaxValue : decimal, APriceIncTax : boolean) : decimal
                  {
                     if(APriceIncTax == true)
                     {
                        return AValue/(1+ATaxValue);
                     }
                     return AValue;
                  }
                  //--------------------------------------------------------------------------
                  public function Min(AValue1 : decimal, AValue2 : decimal) : decimal
                  {
                     return System.Math.Min(AValue1,AValue2);
                  }
                  //--------------------------------------------------------------------------
                  public function Max(AValue1 : decimal, AValue2 : decimal) : decimal
                  {
                     return System.Math.Max(AValue1,AValue2);
                  }
                  //--------------------------------------------------------------------------
                  public function Round(AValue : decimal, digit : int) : decimal
                  {
                     return System.Math.Round(AValue,digit, MidpointRounding.AwayFromZero);
                  }
                  //--------------------------------------------------------------------------
                  // Convert an odbc date str (YYYY-MM-DD HH:MM:SS) to jscript date
                  public function ToDate(odbcDateStr :String) : Date
                  {
                    return new Date(odbcDateStr.replace(new RegExp(""-"", ""g""), ""/""));
                  }
                  //--------------------------------------------------------------------------
                  public function IsBetween(AValue : decimal, AMin : decimal, AMax : decimal) : int
                  {
                     if(AMax < AMin)
                     {
                        var temp = AMax;
                        AMax = AMin;
                        AMin = temp;
                     }
                     if((AMin <= AValue) && (AValue <= AMax))
                     {
                        return 1;
                     }
                     return 0;
                  }
                  //--------------------------------------------------------------------------
                  public function GetMarginPercent(AValue1 : decimal, ATaxValue1 : decimal, APriceIncTax1 : boolean,
                                                  AValue2 : decimal, ATaxValue2 : decimal, APriceIncTax2 : boolean) : decimal
                  {
                     AValue1 = SumExcTax(AValue1, ATaxValue1, APriceIncTax1);
                     if(AValue1 == 0)
                     {
                        return 0;
                     }
                     AValue2 = SumExcTax(AValue2, ATaxValue2, APriceIncTax2);
                     return Round((AValue1 - AValue2)/AValue1*100, 3);
                  }
                  //--------------------------------------------------------------------------
                  public function GetMarkupPercent(AValue1 : decimal, ATaxValue1 : decimal, APriceIncTax1 : boolean,
                                                  AValue2 : decimal, ATaxValue2 : decimal, APriceIncTax2 : boolean) : decimal
                  {
                     AValue2 = SumExcTax(AValue2, ATaxValue2, APriceIncTax2);    
                     if(AValue2 == 0)
                     {
                        return 0;
                     }
                     AValue1 = SumExcTax(AValue1, ATaxValue1, APriceIncTax1);  
                     return Round((AValue1 - AValue2)/AValue2*100, 3);
                  }
                  //--------------------------------------------------------------------------
                  public function GetMarginAmount(AValue1 : decimal, ATaxValue1 : decimal, APriceIncTax1 : boolean,
                                                  AValue2 : decimal, ATaxValue2 : decimal, APriceIncTax2 : boolean) : decimal
                  {
                      AValue1 = SumExcTax(AValue1, ATaxValue1, APriceIncTax1);
                      AValue2 = SumExcTax(AValue2, ATaxValue2, APriceIncTax2);
                      return Round(AValue1 - AValue2, 2);
                  }
                  //--------------------------------------------------------------------------
                  public function GetSellPriceFromCostAndMarginPercent(cost: decimal, marginPercent : decimal) : decimal
                  {
                     if (
                          (cost == 0)
                       || (marginPercent == 100)
                     )
                     {
                        return 0;
                     }

                     if (marginPercent == 0)
                     {
                        return cost;
                     }

                     return Round(cost / (1 - marginPercent / 100), 2)
                  }
                  //--------------------------------------------------------------------------
                  public function InArray(AArray: Object[], AElement: Object)
                  {
                     for (var i = 0; i < AArray.length; i++) 
                     { 
                        if (AArray[i] == AElement) return true; 
                     } 
    
                     return false;
                  }
               }
            }";
      /// <summary>
      /// Corrected statements that failed as SQL expressions; once listed, EvalToObject returns
      /// them hint-stripped without calling the evaluator. Read and written only inside
      /// evaluatorLocker.
      /// </summary>
      private static List<string> expressionsWithWarnings = new List<string>();

      static Evaluator()
      {
         // Building here makes the evaluator exist before the first EvalToObject call; a compile
         // error in the embedded source surfaces as a TypeInitializationException on first use of
         // the class.
         CreateJSriptEvaluator();
      }

      /// <summary>
      /// Each call compiles the statement as the body of Eval() in a new class, so the statement
      /// must supply its own return. The class name carries a fresh GUID, so repeated calls in one
      /// process get distinct type names.
      /// </summary>
      public static object CSharpEvaluator(string statement)
      {
         CSharpCodeProvider provider = new CSharpCodeProvider();
         CompilerParameters options = new CompilerParameters();
         options.GenerateInMemory = true;
         options.CompilerOptions = "/t:library";

         options.ReferencedAssemblies.Add("System.dll");
         options.ReferencedAssemblies.Add("System.Data.dll");
         options.ReferencedAssemblies.Add("System.Xml.dll");

         // The output path is a fresh temp file, deleted right after compilation.
         options.OutputAssembly = Path.GetTempFileName();

         options.TempFiles = new TempFileCollection(Path.GetTempPath(), false);

         // Adds the assembly that called this method as a reference, so generated code can use its
         // types.
         options.ReferencedAssemblies.Add(Assembly.GetCallingAssembly().Location);

         Guid guid = Guid.NewGuid();
         string source
            = @"using System.Web;
using System.Data;
using System.Collections;
using PellaRel.Common;
namespace PellaRel.CSharp
{
   public class CSharpEvaluator" + guid.ToString("N") + @"
   {
       public object Eval()
       {
          //--------------------------------------------------------------------------
" + statement + @";
          //--------------------------------------------------------------------------
       }
   }
}";


         // Invoke compilation
         CompilerResults cr = provider.CompileAssemblyFromSource(options, source);
         provider.Dispose();
         File.Delete(options.OutputAssembly);

         // The exception text carries the full generated source between markers, followed by each
         // compiler error on its own line.
         if (cr.Errors.Count > 0)
         {
            // Display compilation errors
            string sourceText = "Compile Error:" + Environment.NewLine
               + "<<<<<<" + Environment.NewLine + source + Environment.NewLine
               + ">>>>>>" + Environment.NewLine;

            foreach (CompilerError ce in cr.Errors)
            {
               sourceText = Utils.IncString(sourceText, ce.ToString(), Environment.NewLine);
            }

            throw new Exception(sourceText);
         }

         // Get the class and create an instance of it
         Assembly a = cr.CompiledAssembly;
         // The type is found by the same GUID-suffixed name written into the source.
         Type type = a.GetType(String.Format("PellaRel.CSharp.CSharpEvaluator{0}", guid.ToString("N")));
         object evaluator = Activator.CreateInstance(type);
         object result = type.InvokeMember("Eval",
                                            BindingFlags.InvokeMethod,
                                            null, evaluator, new Object[] { });
         return result;
      }

      public static object EvalToObject(string statement)
      {
         return EvalToObject(statement, false);
      }

      /// <summary>
      /// recompiled marks the retry made after rebuilding the evaluator and stops a second rebuild;
      /// testJSException, when given, is called with the exception for failures of non-SQL
      /// statements.
      /// </summary>
      static public object EvalToObject(string statement, bool recompiled, EventHandler testJSException = null)
      {
         if (statement.StartsWith(CSharpHint))
         {
            return CSharpEvaluator(statement);
         }

         // Both loggers capture the statement variable, so they report the text after
         // CorrectStatement has changed it.
         EventHandler logJSException = new EventHandler((jsException, args) => 
         {
            string message = string.Format("Error in JS evaluator. Statement: {0}. Error: {1}",
                                            statement, 
                                            (jsException as Exception).InnerException != null 
                                               ? (jsException as Exception).InnerException.Message
                                               : (jsException as Exception).Message);

            Log.LogMessage(message, Log.LogLevel.llDebug);

            return;
         });

         EventHandler logSQLException = new EventHandler((jsException, args)=>
         {
            string message = string.Format("Warning in JS evaluator. Statement: {0}. Warning: {1}",
                                            statement,
                                            (jsException as Exception).InnerException != null
                                               ? (jsException as Exception).InnerException.Message
                                               : (jsException as Exception).Message);

            Log.LogMessage(message, Log.LogLevel.llDebug);

            return;
         });


         lock(evaluatorLocker)
         {
            try
            {
                // Example: x == True becomes x == true, and NULL becomes null, matching JScript's
                // lowercase literals.
                statement = CorrectStatement(statement);

                // A cached failure short-circuits here, so the statement is not evaluated again.
                if (expressionsWithWarnings.Contains(statement))
                {
		            return statement.Replace(SQLHint, String.Empty).Trim();
                }

                object jsResult = evaluatorType.InvokeMember("Eval",
                                                BindingFlags.InvokeMethod,
                                                null, evaluator, new Object[] { statement });

                // JScript string concatenation can yield a ConcatString object rather than a
                // String; it is converted so callers get a plain string.
                if (!Utils.IsNull(jsResult) && Utils.SameText(jsResult.GetType().ToString(), "Microsoft.JScript.ConcatString"))
                {
                   jsResult = Utils.ToString(jsResult);
                }

                return jsResult;
            }
            catch (TargetInvocationException e)
            {
                // InvokeMember wraps exceptions thrown inside the JScript Eval in
                // TargetInvocationException. Non-SQL failures are logged as errors, while SQL ones
                // are cached and logged as warnings.
                if (!Utils.ValueIsSQLExpression(statement))
                {
                    logJSException(e, null);
                   
                   if (!Utils.IsNull(testJSException))
                   {
                      testJSException(e, null);
                   }
                }
                else
                {
                    expressionsWithWarnings.Add(statement);
                    if (!statement.StartsWith("/*"))
                    {
                        logSQLException(e, null);
                    }
                }

                if (!Utils.IsNull(e.InnerException))
                {
                    // A null reference or invalid cast inside the evaluator leads to rebuilding it
                    // and retrying once. The retry passes recompiled as true and no test callback,
                    // and a statement just cached as SQL returns straight from the cache.
                    if ((e.InnerException is NullReferenceException) || (e.InnerException is InvalidCastException))
                    {
                        if (!recompiled)
                        {
                            Log.LogException(e, "");
                            Log.LogMessage("<<RELOAD RECOMPILED VERSION>>", Log.LogLevel.llPanic);
                            CreateJSriptEvaluator();
                            return EvalToObject(statement, true);
                        }
                    }
                }
                // Otherwise the failed statement itself is the result: unchanged for non-SQL text,
                // hint-stripped and trimmed for SQL text.
                if (!Utils.ValueIsSQLExpression(statement))
                {
                    return statement;
                }

                return statement.Replace(SQLHint, String.Empty).Trim();
            }
            catch (Exception e)
            {
                // Any other exception takes the same logging and caching path, without a rebuild.
                if (!Utils.ValueIsSQLExpression(statement))
                {
                    logJSException(e, null);
                    return statement;
                }

                expressionsWithWarnings.Add(statement);
                if (!statement.StartsWith("/*"))
                {
                    logSQLException(e, null);
                }

                string sqlResult = Regex.Replace(statement.Replace(SQLHint, String.Empty), @"/\* *\*/", String.Empty).Trim();

                return sqlResult;
            }
        }
      }

      /// <summary>
      /// Lowercases the words True, False and NULL, in any letter case, only when they stand alone
      /// as tokens. A token must follow a space, quote, =, (, :, ? or line start, and precede a
      /// space, quote, =, ?, ;, :, ) or line end. So IF(a = TRUE) becomes IF(a = true), but
      /// Trueness is left alone. Then backslash runs inside quotes are collapsed to a pair.
      /// </summary>
      public static string CorrectStatement(string statement)
      {
         string pattern = @"(?m)(?<=[ '""=(:?]|^)(True|False|NULL)(?=[ '""=?;:)]|$)";

         statement = Regex.Replace(statement, pattern, m => m.Value.ToLower(), RegexOptions.IgnoreCase);
         if(_doubleSlash.IsMatch(statement))
         {
            statement = _doubleSlash.Replace(statement, @"\\");
         }
         return statement;
      }

      /// <summary>
      /// Compiles the embedded JScript source in memory and replaces the shared evaluator and its
      /// type; compile errors are thrown with every error message appended.
      /// </summary>
      private static void CreateJSriptEvaluator()
      {
         using (JScriptCodeProvider provider = new JScriptCodeProvider())
         {
            CompilerParameters options = new CompilerParameters();
            options.GenerateInMemory = true;
            options.CompilerOptions = "/t:library";
            options.ReferencedAssemblies.Add("System.dll");
            options.ReferencedAssemblies.Add("System.Data.dll");
            options.ReferencedAssemblies.Add("System.Xml.dll");
            // Referenced because the JScript source imports PellaRel.Common and calls Utils.
            options.ReferencedAssemblies.Add(Assembly.GetCallingAssembly().Location);

            CompilerResults cr = provider.CompileAssemblyFromSource(options, jscriptSource);
            if (cr.Errors.Count > 0)
            {
               string sourceText = "Compile Error:" + Environment.NewLine
                                       + "<<<<<<" + Environment.NewLine
                                       + "Embedded JavaSript" + Environment.NewLine
                                       + ">>>>>>" + Environment.NewLine;

               foreach (CompilerError ce in cr.Errors)
               {
                  sourceText = Utils.IncString(sourceText, ce.ToString(), Environment.NewLine);
               }
               throw new Exception(sourceText);
            }
            evaluatorType = cr.CompiledAssembly.GetType("Evaluator.Evaluator");
            evaluator = Activator.CreateInstance(evaluatorType);
         }
      }

      /// <summary>
      /// Matches a run of backslashes that has a single or double quote before and after it, with
      /// no other backslash in between. CorrectStatement replaces each run with exactly two
      /// backslashes, so 'C:\temp' becomes 'C:\\temp' and 'a\\\\b' becomes 'a\\b'.
      /// </summary>
      private static Regex _doubleSlash = new Regex(@"(?<=['][^\\]*?)\\+(?=[^\\]*?['])|(?<=[""][^\\]*?)\\+(?=[^\\]*?[""])");
   }
}
