/*
 * Extracts values from property strings with regular expressions: the quoted value stored under a
 * named key, or the text of each braced segment.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PellaRel.Studio.Meta
{
    public static class MetaCommandPropertyUtils
    {
        public static string GetValue(string property, string key)
        {
            // Экранируем ключ для регулярного выражения
            key = string.Format("\"{0}\":\"([^\"]*(?:\\.[^\"]*)*)\"", Regex.Escape(key));
            // Only the first match counts. For example, {"a":"x"} with key a yields x, and when no
            // match exists the result is null.
            if (Regex.IsMatch(property, key))
                return Regex.Match(property, key).Groups[1].Value;
            return null;
        }

        /// <summary>
        /// Парсит строки "{строка1}{строка2}{строка 3}"
        /// </summary>
        public static List<string> ParseArray(string property)
        {
            // For example, "{a}{b c}" gives a and b c, while an empty "{}" is skipped because the
            // pattern needs at least one character.
            return Regex.Matches(property, "{([^}]+)}").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }
    }
}
