/*
 * Flattens exceptions, including nested AggregateExceptions, into a text of one message per line,
 * logging each exception on the way. The other overloads add an optional title, pull a JSON error
 * message out of that text, or throw it as a new Exception.
 */
using log4net;
using System;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace PellaRel.Addin.Outlook.Common.Utils
{
    public static class ExceptionHelper
    {
        public static string ProcessAggregationException(this Exception exc)
        {
            return ProcessAggregationException(exc, false);
        }

        public static string ProcessAggregationException(Exception exc, bool extractJsonExceptionMessage)
        {
            string result = ProcessAggregationException(null, exc);
            if (extractJsonExceptionMessage)
            {
                // Takes the first JSON field ExceptionMessage: for text containing
                // "ExceptionMessage":"Item not found","ExceptionType" the result is Item not
                // found. Without a match the full text is kept.
                var match = Regex.Match(result, "ExceptionMessage\":\"(.+?)\",");
                if (match.Success)
                {
                    result = match.Groups[1].Value;
                }
            }

            return result;
        }

        public static string ProcessAggregationException(string title, Exception exc)
        {
            StringBuilder builder = new StringBuilder();

            if (string.IsNullOrEmpty(title) == false)
            {
                builder.AppendLine(title);
            }

            if (exc == null)
            {
                return builder.ToString();
            }

            var aggrExc = exc as AggregateException;
            if (aggrExc != null && aggrExc.InnerExceptions != null)
            {
                foreach (Exception ex in aggrExc.InnerExceptions)
                {
                    if (ex != null)
                    {
                        if (ex is AggregateException)
                        {
                            // Nested aggregates go through the extension overload, which flattens
                            // them with no title.
                            builder.AppendLine(ProcessAggregationException((ex as AggregateException)));
                        }
                        else
                        {
                            // For a wrapped exception the inner message is shown instead of the
                            // outer one, one level deep.
                            if (ex.InnerException == null)
                            {
                                log.Error(ex);
                                builder.AppendLine(ex.Message);
                            }
                            else
                            {
                                log.Error(ex);
                                builder.AppendLine(ex.InnerException.Message);
                            }
                        }
                    }
                }
            }
            else
            {
                log.Error(exc);
                builder.AppendLine(exc.Message);
            }

            // Trim drops the trailing newline left by the last AppendLine.
            return builder.ToString().Trim();
        }

        public static void RethrowAggregateException(this Exception ex)
        {
            RethrowAggregateException(null, ex);
        }

        public static void RethrowAggregateException(string title, Exception ex)
        {
            // A null exception is a no-op rather than a throw.
            if (ex == null)
            {
                return;
            }

            // The new Exception carries only the flattened text; the original exceptions are not
            // attached as inner exceptions.
            throw new Exception(ProcessAggregationException(title, ex));
        }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
