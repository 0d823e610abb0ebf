/*
 * Static helpers for converting loosely typed values (object, string, DBNull) to and from numbers,
 * booleans and dates, plus string, token, list, crypto, date-range, HTML-to-text, reflection and
 * error-message utilities. Most conversions pass through IsEmpty and ToString, so null, DBNull and
 * empty text are handled the same way across the number, date and boolean helpers. Process-wide
 * state is kept in static fields: the date format strings read by the date parsers and formatters,
 * the key and IV arrays used by the parameterless EncryptString/DecryptString, and EntryAssembly
 * used to locate per-user data folders. Several helpers are designed as pairs: GetDataTableAsCSV
 * writes quotes as &quote; and the token readers turn them back, DictionaryToStr encrypts listed
 * keys through CheckAndEncrypt that CheckAndDecrypt reverses, and AddStackTraceToErrorMessage
 * appends a "Stack: " block that GetMessageWithoutStack strips again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using System.Linq;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Globalization;
using Microsoft.Win32;

namespace PellaRel.Common
{
    /// <summary>
    /// Declared static so that the methods whose first parameter is marked this (IsNull, IsEmpty,
    /// NVL, ToInt, ToBool, SameStr, SameText, EncryptString, UnderscoredToCamelCase) can be called
    /// as extension methods on any value, including a null receiver, because an extension call
    /// compiles to an ordinary static call.
    /// </summary>
    public static class Utils
    {
        #region Properties

        /// <summary>
        /// These format fields are public, static and writable, so assigning DateFormat changes,
        /// process-wide, how StrToDate and ToDate parse strings and how DateToStr and ToString
        /// print midnight dates.
        /// </summary>
        public static string DateFormat = "dd/MM/yyyy";
        public static string TimeFormat = "HH:mm";
        public static string DateFormatForSql = "yyyy-MM-dd";
        public static string TimeFormatForSql = "HH:mm:ss";
        public static string DateTimeFormatForSql = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Must remain a const: it is the default argument of DateTimeToStr(object, string), and C#
        /// default parameter values have to be compile-time constants.
        /// </summary>
        public const string DateTimeFormat = "dd/MM/yyyy HH:mm";

        /// <summary>
        /// Format templates for net.tcp endpoint addresses; {0} receives the authority part that
        /// follows the scheme, and the path after it is fixed.
        /// </summary>
        public const string WorkflowHostEndpointAddressTemplate = "net.tcp://{0}/PellaRel.Workflow/Proxy/WorkflowHost";
        public const string TECRMEndpointAddressTemplate = "net.tcp://{0}/PellaRel.Workflow/Proxy/TECRM";

        /// <summary>
        /// When set, GetUserDataPath reads company and product attributes from this assembly
        /// instead of Assembly.GetEntryAssembly(), which can return null in some hosts.
        /// </summary>
        public static Assembly EntryAssembly;

        /// <summary>
        /// Matches any single character that is not a digit, dot or comma; shared and compiled
        /// once, and used by AreTextsAreEqualAsNumbers to decide whether both texts look purely
        /// numeric.
        /// </summary>
        private static readonly Regex nonDigitRegex = new Regex(@"[^\d.,]", RegexOptions.Compiled);

        #endregion Properties


        #region Compare

        /// <summary>
        /// Works on a null receiver because extension methods are static calls, so value.IsNull()
        /// never throws.
        /// </summary>
        public static bool IsNull(this object value)
        {
            return value == null;
        }

        /// <summary>
        /// True for null and for DBNull.Value, the marker ADO.NET puts in empty database fields;
        /// every other value, including empty strings and zero, gives false.
        /// </summary>
        public static bool IsDbNull(object value)
        {
            return (value == null) || (value.Equals(Convert.DBNull));
        }

        /// <summary>
        /// A string can never be DBNull, so this reduces to null or zero length; whitespace-only
        /// text such as " " is not empty. A string-typed argument binds here, an object-typed one
        /// binds to the overload below.
        /// </summary>
        public static bool IsEmpty(this string value)
        {
            return IsDbNull(value) || ((value.Length == 0));
        }

        /// <summary>
        /// Empty means null, DBNull, or a value whose ToString() is null or "". So 0 and false are
        /// not empty (they print "0" and "False"), while DBNull.Value is.
        /// </summary>
        public static bool IsEmpty(this object value)
        {
            return IsDbNull(value) || IsNull(value.ToString()) || (value.ToString().Length == 0);
        }

        /// <summary>
        /// Loose equality: the second value is converted toward the type of the first before
        /// comparing, with special cases for strings, dates and byte arrays. The conversion
        /// direction makes the result asymmetric; see the branches below.
        /// </summary>
        public static bool IsEqual(object value1, object value2)
        {
            bool result = false;
            bool isValue1DBNull = IsDbNull(value1);
            bool isValue2DBNull = IsDbNull(value2);

            // Two null/DBNull values are equal and a null/DBNull against any real value is not, so
            // the branches below can assume both values exist.
            if (isValue1DBNull && isValue2DBNull)
                return true;
            else if (isValue1DBNull || isValue2DBNull)
                return false;


            Type valueType1 = value1.GetType();

            try
            {
                // The string on the left is converted into the right value's type using the
                // current culture, so IsEqual("5", 5) converts "5" to 5 and returns true; text
                // that cannot convert throws and ends in the catch as false.
                if (valueType1 == typeof(string))
                {
                    Type valueType2 = value2.GetType();
                    object tmpValue = Convert.ChangeType(value1, valueType2);
                    result = value2.Equals(tmpValue);
                }
                else if (valueType1 == typeof(DateTime))
                {
                    // Both dates have their millisecond component removed before comparing, so two
                    // values differing only below one second by whole milliseconds compare equal;
                    // a non-DateTime value2 makes the cast throw and the result false.
                    value1 = ((DateTime)value1).AddMilliseconds(-((DateTime)value1).Millisecond);
                    value2 = ((DateTime)value2).AddMilliseconds(-((DateTime)value2).Millisecond);
                    result = value1.Equals(value2);
                }
                else if (valueType1 == typeof(byte[]))
                {
                    // Content comparison; if value2 is not a byte array the as-cast yields null,
                    // SequenceEqual throws ArgumentNullException, and the catch returns false.
                    result = ((byte[])value1).SequenceEqual(value2 as byte[]);
                }
                else
                {
                    // Convert.ChangeType rounds when narrowing, so IsEqual(5, 5.4) converts 5.4 to
                    // the int 5 and returns true, whereas IsEqual(5.4, 5) widens 5 to 5.0 and
                    // returns false.
                    object tmpValue = Convert.ChangeType(value2, valueType1);
                    result = value1.Equals(tmpValue);
                }
            }
            catch   
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison; two nulls are equal, null and "" are not.
        /// </summary>
        public static bool SameStr(this string value1, string value2)
        {
            return String.Equals(value1, value2);
        }

        /// <summary>
        /// Ordinal comparison ignoring case, so "abc" and "ABC" match; culture-specific rules are
        /// not applied.
        /// </summary>
        public static bool SameText(this string value1, string value2)
        {
            return String.Equals(value1, value2, StringComparison.OrdinalIgnoreCase);
        }

        #endregion //Compare




        #region Conversion

        /// <summary>
        /// Returns Expr unless it is null, DBNull or prints as "", in which case Value is returned;
        /// 0 is kept because it prints as "0".
        /// </summary>
        public static object NVL(this object Expr, object Value)
        {
            if (!Utils.IsEmpty(Expr))
                return Expr;
            else
                return Value;
        }

        /// <summary>
        /// Same rule for strings: null or "" falls back to Value, while whitespace such as " " is
        /// kept.
        /// </summary>
        public static string NVL(string Expr, string Value)
        {
            if (!Utils.IsEmpty(Expr))
                return Expr;
            else
                return Value;
        }

        /// <summary>
        /// Parses with Int32.Parse in the current culture, so surrounding whitespace and a leading
        /// sign are accepted; "1.5", "12abc" and values beyond the Int32 range all return def
        /// instead of throwing.
        /// </summary>
        public static int StrToInt(String s, int def)
        {
            // Null or empty text returns def before any parse is attempted.
            if (String.IsNullOrEmpty(s)) return def;
            try
            {
                return Int32.Parse(s);
            }
            catch (System.ArgumentNullException)
            {
                return def;
            }
            catch (FormatException)
            {
                return def;
            }
            catch (OverflowException)
            {
                return def;
            }
            catch (Exception)
            {
                return def;
            }
        }

        public static int StrToInt(String s)
        {
            return StrToInt(s, 0);
        }

        /// <summary>
        /// Goes through Utils.ToString, so 42L gives 42, but values whose text contains a
        /// separator, such as 2.5 or a decimal stored as 5.0m, and DateTime values all fail
        /// Int32.Parse and return def.
        /// </summary>
        public static int ToInt(this object o, int def)
        {
            return StrToInt(ToString(o), def);
        }

        public static int ToInt(this object o)
        {
            // Calls with 0 as the default, so invalid input and a real zero give the same result.
            return ToInt(o, (int)0);
        }

        public static bool ToBool(this object value)
        {
            // Values that are not recognized return false.
            return ToBool(value, false);
        }

        /// <summary>
        /// Converts flags from several storage forms; def is returned only for values that are not
        /// bool, not decimal and whose text is not one of the recognized words.
        /// </summary>
        public static bool ToBool(this object value, bool def)
        {
            if (value is bool)
                return (bool)value;

            // A decimal is true only when exactly 1, so 2m and 0m both give false and never fall
            // through to def.
            if (value is decimal)
                return ((decimal)value) == 1;

            // Text is uppercased so "yes", "On" and "TRUE" match; null or DBNull prints as "" and
            // yields def, an int 1 prints "1" and yields true, and an int 2 yields def.
            switch (ToString(value).ToUpper())
            {
                case "ON":
                case "YES":
                case "1":
                case "TRUE":
                    return true;
                case "OFF":
                case "NO":
                case "0":
                case "FALSE":
                    return false;
                default:
                    return def;
            }
        }

        /// <summary>
        /// Uses "" as the default, so null and DBNull become "".
        /// </summary>
        public static string ToString(object o)
        {
            return ToString(o, "");
        }

        /// <summary>
        /// Empty values give def. A DateTime whose time is exactly midnight prints with DateFormat
        /// only; any other time prints with DateTimeFormat, which keeps hours and minutes and drops
        /// seconds.
        /// </summary>
        public static string ToString(object o, string def)
        {
            if (IsEmpty(o))
             return def;

            if (o is DateTime)
            {
                    var v = (DateTime)o;
                    // v.Date has the time zeroed, so equality means the value carries no time of
                    // day and only the date part is printed.
                    if (v.Equals(v.Date))
                        return DateToStr(v);
                    else
                        return DateTimeToStr(v);
            }
                
            // Any other value uses its own ToString(), which is culture-dependent for numbers.
            return o.ToString();
        }

        public static double ToDouble(object o)
        {
            // Returns 0 for null, empty or non-numeric input.
            return ToDouble(o, (double)0);
        }

        public static double ToDouble(object o, double def)
        {
            return ObjectToDouble( o, def, false );
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" gives 1.5 whatever the current culture's
        /// decimal separator is.
        /// </summary>
        public static double ToDoubleInvariant(object o, double def)
        {
            return ObjectToDouble(o, def, true);
        }

        private static double ObjectToDouble(object o, double def, bool isInvariant)
        {
            if ((o == null) || ((o is string) && string.IsNullOrEmpty(o.ToString())))
                return def;

            try
            {
                return isInvariant ? Convert.ToDouble(o, CultureInfo.InvariantCulture) : Convert.ToDouble(o);
            }
            catch (Exception)
            {
                return def;
            }
        }

        public static string DoubleToStr(double d)
        {
            // Prints in the current culture and then turns commas into dots, so in a culture that
            // writes 1,5 the result is "1.5"; the default format emits no group separators that
            // would collide.
            return d.ToString().Replace(",", ".");
        }

        /// <summary>
        /// Returns 0m for null, empty or non-numeric input.
        /// </summary>
        public static decimal ToDecimal(object o)
        {
            return ToDecimal(o, (decimal)0);
        }

        public static decimal ToDecimal(object o, decimal def)
        {
            return ObjectToDecimal( o, def, false );
        }

        /// <summary>
        /// Invariant parsing, so "2.75" gives 2.75m regardless of the current culture.
        /// </summary>
        public static decimal ToDecimalInvariant(object o, decimal def)
        {
            return ObjectToDecimal(o, def, true);
        }

        /// <summary>
        /// Same pattern as ObjectToDouble: null or "" returns def directly, any conversion
        /// exception returns def.
        /// </summary>
        private static decimal ObjectToDecimal(object o, decimal def, bool isInvariant)
        {
            if ((o == null) || ((o is string) && string.IsNullOrEmpty(o.ToString())))
                return def;

            try
            {
                return isInvariant ? Convert.ToDecimal(o, CultureInfo.InvariantCulture) : Convert.ToDecimal(o);
            }
            catch (Exception)
            {
                return def;
            }
        }

        public static string DecimalToStr(decimal d)
        {
            // decimal keeps its scale, so 1.50m prints "1.50" (with a dot after the replacement)
            // rather than "1.5".
            return d.ToString().Replace(",", ".");
        }

        public static string Format( string Format, object v )
        {
            // With a format, v fills placeholder {0}, as in Format("{0:N2}", 3) giving the
            // culture's rendering of 3.00; with an empty format the value is printed through
            // Utils.ToString, so dates follow DateFormat or DateTimeFormat.
            if ( !IsEmpty( Format ) )
                return string.Format( Format, v );
            else
                return ToString( v );
        }

        /// <summary>
        /// Any parse failure, including null input, returns def instead of throwing.
        /// </summary>
        public static DateTime StrToDate(string s, DateTime def)
        {
            try
            {
                return StrToDate(s);
            }
            catch
            {
                return def;
            }            
        }

        public static DateTime StrToDate(string s)
        {
            // A fresh DateTimeFormatInfo is culture-independent; setting its short date pattern to
            // DateFormat makes DateTime.Parse resolve day and month order from DateFormat instead
            // of from the machine culture.
            DateTimeFormatInfo dateFormat = new DateTimeFormatInfo();
            dateFormat.ShortDatePattern = DateFormat;

            return DateTime.Parse(s, dateFormat);
        }

        /// <summary>
        /// Same approach with a caller-supplied pattern; unlike StrToDate(s, def) it throws on
        /// unparseable text.
        /// </summary>
        public static DateTime StrToDateTime(string s, string format)
        {
            DateTimeFormatInfo dateFormat = new DateTimeFormatInfo();
            dateFormat.ShortDatePattern = format;

            return DateTime.Parse(s, dateFormat);
        }

        public static DateTime StrToDateTimeEx(string Value)
        {
            return DateTimeUtils.ParseDateTime(Value);
        }

        /// <summary>
        /// Преобразует переданное значение в формат DateTime.
        /// Если преобразование невозможно - возвращает значение по умолчанию.
        /// Важно: элемент по умолчанию может иметь и значение Null ( DBNull ).
        /// В этом случае функция возвращает значение DBNull.Value.
        /// </summary>
        /// <param name="o">Дата ( в любом виде )</param>
        /// <param name="Def">Значение по умолчанию( дата или DBNull.Value)</param>
        /// <returns></returns>
        public static object ToDate(object o, object Def)
        {
            // Если o=DateTime, то возвращаем ее
            if (!IsEmpty(o) && (o is DateTime))
                return (DateTime)o;

            // Если string - попробуем спарсить
            if (!IsEmpty(o) && (o is string))
            {
                // String input is parsed with DateFormat; a failure is swallowed so the method
                // moves on to Def. A non-empty Def is then processed recursively with a null
                // default, so a DateTime Def is returned, a string Def is parsed, and anything
                // that still fails ends as DBNull.Value.
                try
                {
                    return StrToDateTime(ToString(o), DateFormat);
                }
                catch
                {
                }
            }

            // Если есть что-то что можно конвертнуть вернем это
            if (!IsEmpty(Def))
                return ToDate(Def, null);

            // вернем пустую дату 
            return Convert.DBNull;

        }

        /// <summary>
        /// Returns a boxed DateTime or DBNull.Value, never null, so callers can store the result
        /// straight into a data row.
        /// </summary>
        public static object ToDate(object o)
        {
            return ToDate(o, null);
        }

        /// <summary>
        /// Because this overload takes a string, a string argument binds here rather than to
        /// ToDate(object, object) and the result is a plain DateTime, with def on failure.
        /// </summary>
        public static DateTime ToDate(string s, DateTime def)
        {
            return StrToDate(s, def);
        }

        public static DateTime ToDate(string s)
        {
            // Unparseable or null text yields DateTime.MinValue.
            return ToDate(s, DateTime.MinValue);
        }

        public static string DateTimeToStr(DateTime DT)
        {
            // Formats with DateTimeFormat, dropping seconds and fractions.
            return DT.ToString(DateTimeFormat);
        }

        public static string DateToStr(DateTime DT)
        {
            // Formats with the current DateFormat field, so the output changes if that field is
            // reassigned.
            return DT.ToString(DateFormat);
        }


        public static string DateTimeToStr(object DT, string format = DateTimeFormat)
        {
            // A non-empty string is first parsed with DateTime.TryParse in the current culture
            // (not DateFormat); if parsing fails DT stays a string and the check below returns "".
            if (DT is string && !Utils.IsEmpty(DT))
            {
                DateTime result;
                if (DateTime.TryParse(DT as string, out result))
                    DT = result;
            }

            // Anything that is empty or not a DateTime, including numbers and unparseable strings,
            // prints as "".
            if (IsEmpty(DT) || !(DT is DateTime))
                return "";

            return ((DateTime)DT).ToString(format);
        }

        /// <summary>
        /// Преобразование в строку для передачи SQL-серверу.
        /// В строку она преобразуется в формате yyyy-MM-dd HH:mm:ss
        /// </summary>
        /// <param name="DT"></param>
        /// <returns></returns>
        public static string DateTimeToStrForSql(object DT)
        {
            // Produces the yyyy-MM-dd HH:mm:ss text held in DateTimeFormatForSql; non-date input
            // yields "".
            return DateTimeToStr(DT, DateTimeFormatForSql);
        }

        public static string DateToStr(object DT)
        {
            // Object overload: a string date is parsed in the current culture and reprinted with
            // DateFormat; a DateTime argument binds to DateToStr(DateTime) instead.
            return DateTimeToStr(DT, DateFormat);
        }

        /// <summary>
        /// Преобразование даты в строку для передачи SQL-серверу.
        /// В строку она преобразуется в формате yyyy-MM-dd
        /// </summary>
        /// <param name="DT"></param>
        /// <returns></returns>
        public static string DateToStrForSql(object DT)
        {
            // Date-only SQL text via DateFormatForSql; time of day is discarded.
            return DateTimeToStr(DT, DateFormatForSql);
        }

        /// <summary>
        /// Parses with the current culture and prints invariantly; empty input gives "", while
        /// non-numeric text throws because nothing here catches it.
        /// </summary>
        public static string DecimalToInvariant(object value)
        {
            if (Utils.IsEmpty(value))
                return "";

            return ((decimal)Convert.ToDecimal(value)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only empty input returns def; unparseable text throws a FormatException to the caller.
        /// </summary>
        public static decimal InvariantToDecimal(string value, decimal def)
        {
            if (Utils.IsEmpty(value))
                return def;

            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        public static string PhoneToInvariantFormat(List<string> countryCodes, string phone)
        {
            string res = String.Empty;

            phone = Regex.Replace(phone, @"[^\d^x]+", "");

            phone = Regex.Replace(phone, @"[x]+", "x");

            phone = phone.Trim();

            return res;
        }

        /// <summary>
        /// Tries the invariant culture first and the current culture second, falling back to def
        /// when both throw; for example "abc" converted to int gives def, while "42" to int
        /// succeeds on the first attempt.
        /// </summary>
        public static object ConvertFromInvariant(object value, Type dest, object def)
        {
            if (Utils.IsEmpty(value))
                return def;

            object res = def;

            try
            {
                res = Convert.ChangeType(value, dest, CultureInfo.InvariantCulture);
            }
            catch
            {
                res = def;

                // попробуем по другому
                try
                {
                    res = Convert.ChangeType(value, dest, CultureInfo.CurrentCulture);
                }
                catch
                {
                    res = def;
                }
            }

            return res;
        }
        #endregion //Conversion



        #region Math
        public static decimal MoneyBankRound(decimal value)
        {
            // Math.Round without a MidpointRounding argument rounds halves to even: 2.345m becomes
            // 2.34 and 2.355m becomes 2.36.
            return Math.Round(value, 2);
        }

        public static double MoneyBankRound(double value)
        {
            // Same banker's rounding, but because double cannot represent most decimal fractions
            // exactly, a value typed as 2.345 may already lie slightly off the midpoint and round
            // either way.
            return Math.Round(value, 2);
        }

        #endregion //Math


        #region String

        /// <summary>
        /// Parses "key=value" blocks into a Dictionary&lt;string, string&gt;; keys and values are
        /// not trimmed, and a repeated key keeps its last value because of the indexer assignment.
        /// </summary>
        public static IDictionary StrToDictionary(object text)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // Singleline mode lets a value span lines; a value ends lazily just before a CRLF
            // followed by a "name=" line, or at the end. For "a=1\r\nb=2" the result is {a: "1",
            // b: "2"}, whereas a following line without '=' stays part of the previous value.
            MatchCollection matches = Regex.Matches(Utils.ToString(text), "(?s)(?:\n|^)([^=]+)=(.+?)(?=(?:\r\n[^=\n]+=|$))");
            foreach (Match match in matches)
                dic[match.Groups[1].Value] = match.Groups[2].Value;

            return dic;
        }

        public static string DictionaryToStr(IDictionary dictionary)
        {
            if (dictionary == null)
                return string.Empty;

            // Writes one "key = value" line per entry; scalar values go through CheckAndEncrypt so
            // the keys listed in EncryptedKeysForNumericValues are written encrypted. Strings are
            // excluded from the enumerable branch because string itself implements IEnumerable;
            // other enumerables print "key = [", one item per line, then "]".
            StringBuilder sb = new StringBuilder();
            foreach (DictionaryEntry entry in dictionary)
                if((entry.Value is System.Collections.IEnumerable) && !(entry.Value is string))
                {
                     sb.AppendLine(string.Format("{0} = [", entry.Key));

                     foreach(object collection_item in (entry.Value as System.Collections.IEnumerable))
                         sb.AppendLine(string.Format("{0}", collection_item));

                    sb.AppendLine("]");
                }
                else if(entry.Value is System.Collections.IDictionary)
                {
                     sb.AppendLine(string.Format("{0} = [", entry.Key));

                    foreach (DictionaryEntry dictionary_item in (entry.Value as System.Collections.IDictionary))
                        sb.AppendLine(string.Format("{0} = {1}", dictionary_item.Key, CheckAndEncrypt( Utils.ToString( dictionary_item.Key ), dictionary_item.Value )) );

                    sb.AppendLine("]");
                }
                else
                    sb.AppendLine(string.Format("{0} = {1}", entry.Key, CheckAndEncrypt(Utils.ToString(entry.Key), entry.Value)));

            return sb.ToString();
        }
        /// <summary>
        /// Метод сравнивает две строки.
        /// Если строки представляют числа, то они приводятся к десятичному типу, 
        /// после чего сравниваются.
        /// Допускается, что может быть запятая вместо точки как десятичного разделителя.
        /// </summary>
        /// <param name="text1">First text to compare</param>
        /// <param name="text2">Second text to compare</param>
        /// <returns>True - if two texts or two numbers which represented by string are equal. In other case - false.</returns>
        public static bool AreTextsAreEqualAsNumbers(string text1, string text2)
        {
            // result stays false unless one of the two comparisons below sets it; checkedAsNumbers
            // records that the numeric path was taken so the text comparison is skipped.
            bool result = false;
            bool checkedAsNumbers = false;

            if (!Utils.IsEmpty(text1) && !Utils.IsEmpty(text2))
            {
                text1 = text1.Trim();
                text2 = text2.Trim();

                Match match1 = nonDigitRegex.Match(text1);
                Match match2 = nonDigitRegex.Match(text2);

                // Both trimmed texts contain only digits, dots and commas, so they are parsed as
                // decimals in the current culture, whose separator decides whether "1.50" and
                // "1.5" compare equal; if either parse fails the result stays false without a text
                // comparison.
                if (!match1.Success && !match2.Success)
                {
                    checkedAsNumbers = true;

                    decimal decimalValue1;
                    decimal decimalValue2;

                    if (decimal.TryParse(text1, out decimalValue1) &&
                        decimal.TryParse(text2, out decimalValue2))
                    {
                        result = decimalValue1 == decimalValue2;
                    }
                }
            }

            // Reached for empty input or any other character, for instance a sign: "-1" and "-1.0"
            // are compared as text and are not equal, while "ABC" and "abc" are.
            if (!checkedAsNumbers)
                result = Utils.SameText(text1, text2);

            return result;
        }

        public static bool IsDigit(char c)
        {
            // Only ASCII 0 to 9 count; char.IsDigit would also accept digits from other scripts.
            return "0123456789".IndexOf(c) >= 0;
        }

        public static bool IsNumber(string s)
        {
            // Every ASCII digit is removed and the text is a number if nothing remains; null and
            // "" therefore count as numbers, and "12a" leaves "a" and fails.
            s = ToString(s);
            for (int i = 0; i < 10; i++)
                s = s.Replace(i.ToString(), "");

            return s.Length == 0;
        }

        public static bool IsValidEMail(string EMail)
        {
            // The pattern is not anchored with ^ or $, so the text passes when any part of it
            // looks like an address, for example surrounding spaces or words do not reject it.
            return System.Text.RegularExpressions.Regex.IsMatch(EMail, @"[_a-zA-Z0-9\-\.]+@[_a-zA-Z0-9\-]+(\.[_a-zA-Z0-9\-]+)+");
        }

        public static bool IsValidURL(string URL)
        {
            // Requires an http, https or ftp scheme and forbids ending with a dot, comma,
            // parenthesis or whitespace.
            return Regex.IsMatch(URL, @"^(http|https|ftp)\://([a-zA-Z0-9\-\.]+\.[a-zA-Z]{2,9}||localhost)(:[a-zA-Z0-9]*)?/?([a-zA-Z0-9\-\._\?\,\'/\\\+&%\$#\=~])*[^\.\,\)\(\s]$");
        }

        public static bool IsValidZIPCode(string ZIPCode)
        {
            // Accepts exactly five digits or five digits, a hyphen and four digits; anything else,
            // including surrounding spaces, fails.
            return Regex.IsMatch(ZIPCode, @"^((\d{5}-\d{4})|(\d{5}))$");
        }

        public static bool IsValidPhone(string P1, string P2, string P3, string P4)
        {
            // The three main parts joined must be exactly 10 digits and the fourth part, an
            // extension, may only add more digits; when the three main parts are all empty the
            // phone is accepted as not entered.
            string P = P1 + P2 + P3;
            return IsEmpty(P) || (IsNumber(P + P4) && (P.Length == 10));
        }

        public static bool IsValidPhone(string p)
        {
            // Strips every non-digit and requires at least 10 digits; null input makes
            // Regex.Replace throw ArgumentNullException.
            string phone = System.Text.RegularExpressions.Regex.Replace(p, @"\D", "");
            return !IsEmpty(phone) && !(phone.Length < 10);
        }

        /// <summary>
        /// Clamps instead of throwing for out-of-range start or length: ("abc", 1, 10) gives "bc",
        /// ("abc", 5, 1) gives "", and a negative len means "to the end". A negative start still
        /// throws, because both Substring calls reject it.
        /// </summary>
        public static string SafeSubstring(string s, int start, int len)
        {
            if (Utils.IsEmpty(s)) return "";
            if (len < 0) len = int.MaxValue;
            if (start >= s.Length) start = s.Length;
            if (start + len > s.Length) len = s.Length - start;

            try
            {
                return s.Substring(start, len);
            }
            catch
            {
                return s.Substring(start);
            }
        }

        /// <summary>
        /// Функция преобразовывает строку следующим образом: 
        /// "иванов иван Иванович" -> "Иванов Иван Иванович"
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string ProperCase(string s)
        {
            // Lowercases the whole text and uppercases the first letter of the text and of each
            // word after a space, so "jOHN smith" becomes "John Smith".
            if (Utils.IsEmpty(s)) return "";
            s = s.Trim().Replace("  ", " ").ToLower();
            if (Utils.IsEmpty(s)) return "";

            // i starts at 0 for the first word and then jumps to each space; stepping past the
            // space puts i on the first letter of the next word, which is replaced by its
            // uppercase form.
            for (int i = 0; i >= 0; i = s.IndexOf(" ", i + 1))
            {
                if (s[i] == ' ')
                    i++;
                char p = s[i];
                s = s.Remove(i, 1);
                s = s.Insert(i, p.ToString().ToUpper());
            }

            return s;
        }

        public static string TrimFull(string s)
        {
            // Trims and replaces double spaces with single ones in one Replace pass; null and ""
            // are returned unchanged.
            if (!Utils.IsEmpty(s))
                s = s.Trim().Replace("  ", " ");
            return s;
        }


        public static string ConvertEOL2PlatformFormat(string text)
        {
            // Normalizes every kind of line break to Environment.NewLine; null and "" are returned
            // as given.
            var result = text;

            if (Utils.IsEmpty(result))
                return result;

            // CRLF must be collapsed first: replacing lone CR before it would turn each CRLF into
            // two LF characters and double every line break.
            if (result.Contains("\r\n"))
                result = result.Replace("\r\n", "\n");

            if (result.Contains("\r"))
                result = result.Replace("\r", "\n");

            // At this point every break is a single LF, so "a\r\nb\rc\nd" ends with exactly one
            // platform newline between each letter.
            return result.Replace("\n", Environment.NewLine);
        }

        public static string RemoveEOLCharacters(string text)
        {
            if (Utils.IsEmpty(text))
                return text;

            // Each line break, whatever its form, becomes one space, so a two-line text becomes a
            // single line.
            return ConvertEOL2PlatformFormat(text).Replace(Environment.NewLine, " ");
        }

        /// <summary>
        /// "ORDER_ITEM_ID" gives "OrderItemId" with an empty separator and "Order Item Id" with "
        /// "; each underscore becomes the separator and the next character is uppercased, the
        /// others are lowercased. Null input throws.
        /// </summary>
        public static string UnderscoredToCamelCase(string underscoredText, string separator)
        {
            string retval = "";
            bool nextIsUpper = true;

            foreach (char c in underscoredText.ToCharArray())
            {
                if (c == '_')
                {
                    retval += separator;
                    nextIsUpper = true;
                }
                else
                {
                    if (nextIsUpper)
                    {
                        retval += Char.ToUpper(c).ToString();
                        nextIsUpper = false;
                    }
                    else
                    {
                        retval += Char.ToLower(c).ToString();
                    }
                }
            }

            return retval;
        }

        public static string UnderscoredToCamelCase(this string underscoredText)
        {
            return UnderscoredToCamelCase(underscoredText, "");
        }

        /// <summary>
        /// "OrderItemId" gives "ORDER_ITEM_ID": an underscore goes before each uppercase letter
        /// except at the start, so consecutive capitals are split, and "UserID" gives "USER_I_D".
        /// </summary>
        public static string CamelCaseToUnderscored(string camelCasedText)
        {
            string retval = "";

            foreach (char c in camelCasedText.ToCharArray())
            {
                if (Char.IsUpper(c))
                {
                    if (!IsEmpty(retval))
                    {
                        retval += '_';
                    }
                }

                retval += Char.ToUpper(c).ToString();
            }

            return retval;
        }

        #endregion //String


        #region List utils

        /// <summary>
        /// Создает массив объектов типа NameValue с полями text(name) и value
        /// из массива строк.
        /// Если ValueAsText==false, то из пар name1, value1, name2, value2 ...
        /// Если ValueAsText==true, то из имен и занчения равного имени - name1, name2
        /// </summary>
        public static ArrayList CreateList(bool ValueAsText, params string[] prms)
        {
            // With ValueAsText each string becomes both text and value; otherwise the strings are
            // read as text, value pairs.
            ArrayList NewList = new ArrayList();
            if (ValueAsText)
            {
                for (int i = 0; i < prms.Length; i++)
                {
                    NameValue Item = new NameValue(prms[i], prms[i]);
                    NewList.Add(Item);
                }
            }
            else
            {
                // Steps by two and reads prms[i + 1], so an odd number of strings throws
                // IndexOutOfRangeException on the last one.
                for (int i = 0; i < prms.Length; i += 2)
                {
                    NameValue Item = new NameValue(prms[i], prms[i + 1]);
                    NewList.Add(Item);
                }
            }
            return NewList;
        }

        public static ArrayList AddListValue(ArrayList List, string Text, string Value)
        {
            // The list passed in is modified and also returned, so calls can be chained.
            List.Add(new NameValue(Text, Value));
            return List;
        }

        public static ArrayList InsertListValue(int at, ArrayList List, string Text, string Value)
        {
            List.Insert(at, new NameValue(Text, Value));
            return List;
        }

        public static ArrayList AddEmptyValue(ArrayList List, string Text, string Value)
        {
            // Inserts at position 0 so the entry appears first, typically as a "no selection"
            // choice; the same list object is returned.
            List.Insert(0, new NameValue(Text, Value));
            return List;
        }

        public static ArrayList AddEmptyValue(ArrayList List, string Text)
        {
            return AddEmptyValue(List, Text, "");
        }

        /// <summary>
        /// Возвращает массив строк без повторяющихся значений
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public static string[] Distinct(string[] values)
        {
            // Keeps first occurrences in their original order using ArrayList.Contains, which
            // compares case-sensitively; a null entry ends up as "" in the result because of
            // Utils.ToString.
            ArrayList list = new ArrayList();
            for (int i = 0; i < values.Length; i++)
            {
                if (!list.Contains(values[i]))
                {
                    list.Add(values[i]);
                }
            }
            string[] result = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                result[i] = Utils.ToString(list[i]);
            }
            return result;
        }


        public static object[] List2Array(ArrayList list)
        {
            // Returns null, not an empty array, for both a null and an empty list.
            if ((list == null) || (list.Count == 0))
                return null;

            object[] result = new object[list.Count];
            for (int counter = 0; counter < list.Count; counter++)
            {
                result[counter] = list[counter];
            }

            return result;
        }

        public static object[] List2Array(Hashtable list, string[] Keys)
        {
            if ((list == null) || (Keys.Length == 0))
                return null;

            Keys = Distinct(Keys);
            // The result is sized by the number of keys in the Hashtable, not the number
            // requested; found values fill it from the front in the order of Keys, so asking for
            // one present key in a three-key table gives that value followed by two nulls.
            object[] result = new object[list.Keys.Count];
            int i = 0;
            for (int counter = 0; counter < Keys.Length; counter++)
            {
                if (list.ContainsKey(Keys[counter]))
                    result[i++] = list[Keys[counter]];
            }

            return result;
        }
        
        /// <summary>
        /// Глубокое объединение списков
        /// </summary>
        /// <param name="list1"></param>
        /// <param name="list2"></param>
        /// <returns></returns>
        public static ArrayList MergeLists(ArrayList list1, ArrayList list2)
        {
            // result refers to list1 itself, so list1 is modified in place and returned; items of
            // list2 not already present (by Equals) are appended in order.
            ArrayList result = list1;
            foreach (object o in list2)
                if (!result.Contains(o))
                    result.Add(o);
            return result;
        }

        #endregion


        #region Metadata (type based) - data functions

        public static bool IsNumberType(Type type)
        {
            // Only the listed primitive numeric types and decimal qualify; nullable types such as
            // int? and char return false.
            return type.Equals(typeof(decimal)) ||
                   type.Equals(typeof(int)) ||
                   type.Equals(typeof(Int32)) ||
                   type.Equals(typeof(UInt32)) ||
                   type.Equals(typeof(Int64)) ||
                   type.Equals(typeof(UInt64)) ||
                   type.Equals(typeof(float)) ||
                   type.Equals(typeof(double)) ||
                   type.Equals(typeof(float)) ||
                   type.Equals(typeof(byte)) ||
                   type.Equals(typeof(sbyte)) ||
                   type.Equals(typeof(Int16)) ||
                   type.Equals(typeof(UInt16));
        }

        /// <summary>
        /// Является ли тип объекта числовым типом
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static bool IsNumberType(object o)
        {
            // o.GetType() throws NullReferenceException for a null argument.
            return IsNumberType(o.GetType());
        }

        /// <summary>
        /// Является ли DateTime-типом
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool IsDateType(Type type)
        {
            return type.Equals(typeof(DateTime));
        }

        #endregion

        #region App.Config

        public static string GetSetting(string Name, string Default)
        {
            // A missing key or an empty value in appSettings both yield Default.
            return Utils.ToString(ConfigurationManager.AppSettings[Name], Default);
        }

        public static string GetSetting(string Name)
        {
            // Returns null when the key is absent from appSettings.
            return ConfigurationManager.AppSettings[Name];
        }

        public static string GetOptionFromText(string Text, string Name, string Default)
        {
            // Reads "name=value" lines: each line is split at the first '=' only, so values may
            // contain '='. The key is compared case-sensitively after trimming and the value is
            // trimmed, which also drops a trailing CR. For "Host = a\r\nPort=80" and Name "Port"
            // the result is "80"; the first matching line wins.
            string[] Options = Text.Split(new char[] { '\n' });
            foreach (string opt in Options)
            {
                string[] KV = opt.Split(new char[] { '=' }, 2);
                string k = KV[0].Trim();
                if (SameStr(k, Name))
                {
                    if (KV.Length > 1)
                        return KV[1].Trim();
                    else
                        return Default;
                }
            }

            return Default;
        }

        public static string GetOptionFromText(string Text, string Name)
        {
            return GetOptionFromText(Text, Name, "");
        }

        #endregion



        #region String utils

        /// <summary>
        /// 'пришивает' небольшую строку к большой, используя для разделения запятую.
        /// </summary>
        public static string IncString(string originalStr, string addStr)
        {
            return IncString(originalStr, addStr, ", ");
        }

        public static string IncString(string originalStr, string addStr, string separatorStr)
        {
            // Empty parts are skipped so no stray separator appears: ("a", "b") gives "a, b", ("",
            // "b") gives "b" and ("a", null) gives "a".
            if (Utils.IsEmpty(addStr)) return originalStr;
            if (Utils.IsEmpty(originalStr)) return addStr;
            return originalStr + separatorStr + addStr;
        }

        /// <summary>
        /// Выдергивает первую цельночисленную подстроку из строки и удаляет всю строку до первого пробела.
        /// </summary>
        public static string GetNToken(ref string str)
        {
            // Null or empty input returns null and leaves str unchanged.
            if (Utils.IsEmpty(str)) return null;

            int i;

            // The loop body is empty; i just advances over leading digits, allowing a '-' only in
            // the first position.
            for (i = 0; i < str.Length && (IsDigit(str[i]) || ((i == 0) && (str[i] == '-'))); i++) ;

            String s = str.Substring(0, i);
            // One more character after the number is consumed as the separator, whatever it is:
            // "123 abc" returns "123" and leaves "abc", "12a b" returns "12" and leaves " b".
            if (i == str.Length)
                str = "";
            else
                str = str.Substring(i + 1);

            return s;
        }

        /// <summary>
        /// Выдергивает первую строку до символа табуляции из строки
        /// и удаляет всю строку до этого символа
        /// </summary>
        public static string GetToken(ref string Tokens)
        {
            return GetToken(ref Tokens, '\t', '"');
        }

        public static string GetToken(ref string Tokens, char Separator, char QuoteChar)
        {
            String Result;
            string q = QuoteChar.ToString();
            Result = "";
            // Appending one separator guarantees that the last token also ends with a separator,
            // so IndexOf below finds an end for it.
            string tmp = Tokens + Separator;
            string doubleq = q + q;
            string sq = q + Separator;

            // A token starting with the quote character ends at the first quote directly followed
            // by the separator, so separators inside the quotes stay part of the token.
            if ((Tokens.StartsWith(q)) && (tmp.IndexOf(sq) >= 0))
            {
                int Pos = tmp.IndexOf(sq);
                int offs = tmp.IndexOf(doubleq);
                // When the text contains doubled quote characters and a second doubled pair occurs
                // before the end found so far, the end search restarts after that pair.
                if (offs >= 0)
                {
                    offs = tmp.IndexOf(doubleq, offs + 2);
                    if ((offs >= 0) && (offs < Pos))
                        Pos = tmp.IndexOf(sq, offs + 2); // we will find next quote!!
                }

                // For "\"a b\"\tc" Pos is 4: Result becomes "\"a b\"", Tokens advances past the
                // quote and tab to "c", and the outer quotes are then removed, leaving "a b".
                Result = SafeSubstring(Tokens, 0, Pos + 1);
                Tokens = SafeSubstring(Tokens, Result.Length + 1, Tokens.Length);
                Result = SafeSubstring(Result, 1, Result.Length - 2);
            }
            else
            {
                // Unquoted token: it ends at the first separator, which always exists in tmp.
                int Pos = tmp.IndexOf(Separator);

                int offs = tmp.IndexOf(doubleq);
                if (offs >= 0)
                {
                    offs = tmp.IndexOf(doubleq, offs + 2);
                    if ((offs >= 0) && (offs < Pos))
                        Pos = tmp.IndexOf(Separator, offs + 2); // we will find next quote!!
                }

                // For "x\ty" Result is "x" and Tokens becomes "y"; for the final "y" Tokens
                // becomes "" because SafeSubstring clamps the start past the end.
                Result = Tokens.Substring(0, Pos);
                Tokens = SafeSubstring(Tokens, Result.Length + 1, Tokens.Length);
            }

            // Escaped quotes, escaped commas and the &quote; placeholder written by
            // GetDataTableAsCSV are turned back into literal characters.
            Result = Result.Replace("\\\"", "\"").Replace("\\,", ",").Replace("&quote;", "\"");

            return Result;
        }


        public static string GetLeftToken(ref string Tokens, char[] Separators)
        {
            // Zero-length input returns "" without touching Tokens; null throws.
            if (Tokens.Length == 0) return "";
            List<char> seps = new List<char>(Separators);
            StringBuilder Result = new StringBuilder("");
            int Pos = Tokens.Length;
            for (int i = 0; i < Tokens.Length; i++)
            {
                if (seps.Contains(Tokens[i]))
                {
                    // Pos skips the separator itself, so with separators ',' and ';' the text
                    // "a,b;c" returns "a" and leaves "b;c".
                    Pos = i + 1;
                    break;
                }
                Result.Append(Tokens[i]);
            }

            // With no separator Pos stays at the end, the whole text is returned and Tokens
            // becomes "".
            Tokens = SafeSubstring(Tokens, Pos, Tokens.Length);

            return Result.ToString().Replace("\\\"", "\"").Replace("&quote;", "\"");
        }

        public static string GetRightToken(ref string Tokens, char[] Separators)
        {
            // Mirror of GetLeftToken working from the end of the text.
            if (Tokens.Length == 0) return "";
            List<char> seps = new List<char>(Separators);
            StringBuilder Result = new StringBuilder("");
            int Pos = 0;
            for (int i = Tokens.Length - 1; i >= 0; i--)
            {
                if (seps.Contains(Tokens[i]))
                {
                    Pos = i;
                    break;
                }
                Result.Insert(0, Tokens[i]);
            }

            // Tokens keeps everything before the last separator: "a,b;c" returns "c" and leaves
            // "a,b"; with no separator the whole text is returned and Tokens becomes "".
            Tokens = SafeSubstring(Tokens, 0, Pos);

            return Result.ToString().Replace("\\\"", "\"").Replace("&quote;", "\"");
        }


        /// <summary>
        /// Создает файл таблицы базы данных в формате CSV.
        /// </summary>
        /// <param name="dataTable"></param>
        /// <param name="targetFileName"></param>
        public static void GetDataTableAsCSV(System.Data.DataTable dataTable, string targetFileName)
        {
            // Writes the header row and then every data row, with every field wrapped in double
            // quotes and separated by commas; an existing file is overwritten.
            if (Utils.IsNull(dataTable))
                throw new Exception("DataTable is null.");

            // Encoding.ASCII writes '?' in place of any non-ASCII character, so text in other
            // alphabets does not survive in the file.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(targetFileName, false, System.Text.Encoding.ASCII))
            {
                StringBuilder sbLine = new StringBuilder();

                //Column Names
                foreach (System.Data.DataColumn dc in dataTable.Columns)
                {
                    if (sbLine.Length > 0)
                        sbLine.Append(",");

                    sbLine.Append("\"" + dc.ColumnName + "\"");
                }
                sw.WriteLine(sbLine);
                sbLine.Length = 0;

                //Data
                foreach (System.Data.DataRow dr in dataTable.Rows)
                {
                    foreach (System.Data.DataColumn dc in dataTable.Columns)
                    {
                        if (sbLine.Length > 0)
                            sbLine.Append(",");

                        // Values pass through Utils.ToString, so DBNull becomes "" and dates use
                        // DateFormat or DateTimeFormat; embedded double quotes are written as
                        // &quote;, which the token readers above turn back into quotes.
                        sbLine.Append(string.Format("\"{0}\"", Utils.ToString(dr[dc.ColumnName]).Replace("\"", "&quote;")));
                    }

                    sw.WriteLine(sbLine);
                    sbLine.Length = 0;
                }
            }
        }
        #endregion //String utils


        #region Crypto_Encrypt

        /// <summary>
        /// конвертирует строку в массив байт ("AABBBC" --> { 0xAA, 0xBB, 0xBC })
        /// </summary>
        /// <returns></returns>
        public static byte[] String2Byte(string data)
        {
            // Each character becomes its low 8 bits, for example 'A' becomes 0x41; characters
            // above 0xFF lose their high byte. Null is treated as empty and yields an empty array.
            if (data == null)
                data = string.Empty;

            byte[] res = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                res[i] = (byte)data[i];
            }

            return res;
        }

        /// <summary>
        /// конвертирует массив байт в шестнадцатиричную строку { 0xAA, 0xBB, 0xBC } --> "AABBBC"
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string Byte2Hex(byte[] data)
        {
            var res = "";
            for (int i = 0; i < data.Length; i++)
            {
                // Uppercase, two digits per byte: { 0x0A, 0xFF } gives "0AFF".
                res += ((byte)data[i]).ToString("X").PadLeft(2, '0');
            }

            return res;
        }

        private static void EncryptDecryptStream(Stream sourceStream, Stream targetStream, byte[] key, byte[] iv, bool encrypt)
        {
            // Triple DES with PKCS7 padding and the provider's default CBC mode; key must be 16 or
            // 24 bytes and iv 8 bytes, or CreateEncryptor/CreateDecryptor throws.
            System.Security.Cryptography.TripleDESCryptoServiceProvider des = new System.Security.Cryptography.TripleDESCryptoServiceProvider();

            des.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

            System.Security.Cryptography.ICryptoTransform pCrypt;

            if (encrypt)
                pCrypt = des.CreateEncryptor(key, iv);
            else
                pCrypt = des.CreateDecryptor(key, iv);

            // The CryptoStream writes its output into targetStream. It is not disposed here,
            // because disposing it would also close targetStream, which callers still read
            // afterwards.
            System.Security.Cryptography.CryptoStream pCryptStream = new System.Security.Cryptography.CryptoStream(targetStream, pCrypt, System.Security.Cryptography.CryptoStreamMode.Write);

            // Both streams must be seekable: targetStream is emptied and rewound, and sourceStream
            // is read from its start regardless of its current position.
            targetStream.SetLength(0);
            targetStream.Position = 0;
            sourceStream.Position = 0;

            int streamLen = (int)sourceStream.Length;
            int rdcount = 0;

            // The source is copied through a 10 KB buffer until its full length has been read or
            // Read returns nothing.
            byte[] tmp = new byte[10 * 1024];

            while (rdcount < streamLen)
            {
                int readCount = sourceStream.Read(tmp, 0, 10 * 1024);

                if (readCount <= 0)
                    break;

                pCryptStream.Write(tmp, 0, readCount);
                rdcount += readCount;
            }

            // Required to complete the last block: on encryption it adds the PKCS7 padding (5
            // input bytes become 8, 8 become 16); on decryption it checks and strips the padding,
            // and a wrong key or damaged data typically throws CryptographicException here.
            pCryptStream.FlushFinalBlock();

            targetStream.Flush();

            // Both streams are rewound so callers can read the result, and reread the input,
            // immediately.
            sourceStream.Position = 0;
            targetStream.Position = 0;
        }

        public static void EncryptStream(Stream sourceStream, Stream targetStream, byte[] key, byte[] iv)
        {
            EncryptDecryptStream(sourceStream, targetStream, key, iv, true);
        }

        public static void DecryptStream(Stream sourceStream, Stream targetStream, byte[] key, byte[] iv)
        {
            EncryptDecryptStream(sourceStream, targetStream, key, iv, false);
        }

        public static byte[] EncryptArray(byte[] data, byte[] key, byte[] iv)
        {
            byte[] result = null;

            // The input is copied into a memory stream; EncryptStream resets its position before
            // reading, so writing leaves no offset problem.
            using (MemoryStream sourceStream = new MemoryStream(data.Length))
            {
                sourceStream.Write(data, 0, data.Length);

                using (MemoryStream targetStream = new MemoryStream(data.Length))
                {
                    EncryptStream(sourceStream, targetStream, key, iv);

                    result = new byte[targetStream.Length];
                    // targetStream was rewound by EncryptDecryptStream, so this reads the whole
                    // ciphertext from the start.
                    targetStream.Read(result, 0, result.Length);
                }
            }

            return result;
        }


        public static byte[] DecryptArray(byte[] data, byte[] key, byte[] iv)
        {
            byte[] result = null;

            using (MemoryStream sourceStream = new MemoryStream(data.Length))
            {
                sourceStream.Write(data, 0, data.Length);

                using (MemoryStream targetStream = new MemoryStream(data.Length))
                {
                    DecryptStream(sourceStream, targetStream, key, iv);

                    // The array is sized from the decrypted length, which is the ciphertext length
                    // minus the removed padding.
                    result = new byte[targetStream.Length];

                    targetStream.Read(result, 0, result.Length);
                }
            }

            return result;
        }

        public static string DecryptString(string s, byte[] key, byte[] iv)
        {
            if (!Utils.IsEmpty(s))
            {
                // Expects the Base64 text produced by EncryptString; null or "" returns "", and
                // invalid Base64 throws FormatException.
                byte[] encrypted = System.Convert.FromBase64String(s);

                using (MemoryStream baStream = new MemoryStream(encrypted))
                {
                    using (MemoryStream targetStream = new MemoryStream())
                    {
                        Utils.DecryptStream(baStream, targetStream, key, iv);

                        byte[] arr = targetStream.ToArray();
                        StringBuilder res = new StringBuilder(arr.Length);
                        // Each decrypted byte becomes one char, the inverse of EncryptString's
                        // low-byte conversion, so round trips preserve only characters up to 0xFF.
                        for (int i = 0; i < arr.Length; i++)
                            res.Append((char)arr[i]);

                        return res.ToString();
                    }
                }
            }

            return "";
        }

        public static string EncryptString(this string s, byte[] key, byte[] iv)
        {
            if (!Utils.IsEmpty(s))
            {
                // Each char is truncated to its low byte before encryption; the ciphertext is
                // returned as Base64, and null or "" returns "".
                byte[] arr = new byte[s.Length];

                for (int i = 0; i < s.Length; i++)
                    arr[i] = (byte)s[i];

                using (MemoryStream baStream = new MemoryStream(arr))
                {
                    using (MemoryStream targetStream = new MemoryStream())
                    {
                        Utils.EncryptStream(baStream, targetStream, key, iv);
                        byte[] decrypted = targetStream.ToArray();

                        return System.Convert.ToBase64String(decrypted);
                    }
                }
            }

            return "";
        }

        #endregion //Crypto_Encrypt

        #region crypto

        /// <summary>
        /// 24-byte key and 8-byte IV used by the parameterless EncryptString/DecryptString
        /// overloads and therefore by the connection-string and CheckAndEncrypt helpers; their
        /// sizes match the Triple DES key and block length.
        /// </summary>
        private static byte[] m_Value0 = new byte[24] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18 };
        private static byte[] m_Value1 = new byte[8] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

        public static string DecryptString(string s)
        {
            return DecryptString(s, m_Value0, m_Value1);
        }

        public static string EncryptString(string s)
        {
            return EncryptString(s, m_Value0, m_Value1);
        }

        public static string DecryptConnectionString(string str)
        {
            // Text without the substring "Data Source" (case-sensitive) is assumed to be encrypted
            // and is decrypted; text containing it is already plain and is returned as is, so
            // calling this twice is harmless.
            if (str.IndexOf("Data Source") <= -1)
            {
                return DecryptString(str);
            }
            else
            {
               return str;
            }
        }

        public static string EncryptConnectionString(string str)
        {
            // Inverse rule: only text containing "Data Source" is encrypted, so already-encrypted
            // text passes through unchanged. Null input throws.
            if (str.IndexOf("Data Source") > -1)
            {
                return EncryptString(str);
            }
            else
            {
               return str;
            }
        }

        public static string MD5Encode(string buffer)
        {
            var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // Hashes the low byte of each character and returns uppercase hex, unlike
            // CalculateMD5Hash, which returns lowercase hex, so the two results differ in case for
            // the same bytes.
            byte[] h = md5.ComputeHash(Utils.String2Byte(buffer));

            return Utils.Byte2Hex(h);
        }

        public static string CalculateMD5Hash(string fileName)
        {
            StringBuilder builder = new StringBuilder();

            // The file is opened read-only and the stream overload computes the hash; the file is
            // closed when the using block ends.
            using (System.IO.Stream iStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                builder = new StringBuilder(CalculateMD5Hash(iStream));
            }

            return builder.ToString();
        }

        public static string CalculateMD5Hash(byte[] data)
        {
            StringBuilder builder = new StringBuilder();
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

            try
            {
                // Null data throws inside the try, so the error is logged and "" is returned
                // rather than propagated.
                using (var ms = new MemoryStream(data, 0, data.Length))
                {
                    byte[] calculatedHash = md5.ComputeHash(ms);

                    foreach (var hashByte in calculatedHash)
                        builder.Append(hashByte.ToString("x2").ToLower());
                }
            }
            catch (Exception e)
            {
                Log.LogException(e);
            }
            return builder.ToString();
        }

        public static string CalculateMD5Hash(Stream stream)
        {
            StringBuilder builder = new StringBuilder();

            // Hashes the whole stream from the start, so the stream must be seekable; its position
            // is left at the end afterwards.
            stream.Seek(0, SeekOrigin.Begin);

            using(System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
            {
                byte[] calculatedHash = md5.ComputeHash(stream);

                foreach (var hashByte in calculatedHash)
                    builder.Append(hashByte.ToString("x2").ToLower());
            }

            return builder.ToString();
        }

        public static string EncodeToBase64(string str)
        {
            // Encodes the full string as UTF-8, so any Unicode text round-trips through
            // DecodeFromBase64, unlike EncryptString.
            byte[] encbuff = System.Text.Encoding.UTF8.GetBytes(str);
            return Convert.ToBase64String(encbuff);
        }

        public static string DecodeFromBase64(string str)
        {
            byte[] decbuff = Convert.FromBase64String(str);
            return System.Text.Encoding.UTF8.GetString(decbuff);
        }

        /// <summary>
        /// Шифрует значение, если указанный ключ присутствует в списке ключей, для которых необходимо шифровать значения
        /// </summary>
        /// <param name="key">ключ</param>
        /// <param name="value">значение</param>
        /// <returns>если необходио шифровать, то шифрованное значение, иначе исходное значение</returns>
        public static string CheckAndEncrypt( string key, object value )
        {
            // шифруем только численные значения
            if( EncryptedKeysForNumericValues.FirstOrDefault( k => SameText( k, key ) ) != null )
                return EncryptString( Utils.ToString( value ) );

            // Keys that do not match EncryptedKeysForNumericValues (compared case-insensitively,
            // so "CardNumber" matches as well) are returned as plain text through Utils.ToString.
            return Utils.ToString( value );
        }

        /// <summary>
        /// Расшифрует значение, если указанный ключ присутствует в списке ключей, для которых необходимо расшифровать значения
        /// </summary>
        /// <param name="key">ключ</param>
        /// <param name="value">расшифрованное значение</param>
        /// <returns>если угаданно расшифровать, то расшифрованное значение, иначе исходное значение</returns>
        public static string CheckAndDecrypt( string key, string value )
        {
            // шифруем только численные значения
            if( EncryptedKeysForNumericValues.FirstOrDefault( k => SameText( k, key ) ) != null )
            {
                // Exceptions from DecryptString, such as text that is not Base64 or not a whole
                // number of cipher blocks, are not caught here.
                string decryptedString = DecryptString( value );
                // The decrypted text is accepted only if it parses as a long; otherwise value is
                // returned unchanged, so a value that decrypts to non-numeric text is kept in its
                // original form.
                if( long.TryParse( decryptedString, out long decryptedToLong ) )
                    return decryptedString;
            }

            return value;
        }

        /// <summary>
        /// Keys whose values CheckAndEncrypt encrypts and CheckAndDecrypt decrypts; a key added
        /// here is affected in both directions and in DictionaryToStr output.
        /// </summary>
        private static string[] EncryptedKeysForNumericValues = new string[]
        {
            "cardNumber",
            "cardCvv"
        };

        #endregion

        #region Network

        public static string ApplyIPMask(string IP, string Mask)
        {
            // Both arguments must be dotted four-part strings; fewer parts throw
            // IndexOutOfRangeException.
            string[] IPParts = IP.Split(new char[] { '.' });
            string[] MaskParts = Mask.Split(new char[] { '.' });
            IP = "";
            for (int i = 0; i < 4; i++)
            {
                // Each octet pair is parsed with StrToInt, so invalid text counts as 0, and ANDed
                // bit by bit: octet 77 with mask 255 stays 77, with mask 0 becomes 0.
                IP += ((byte)StrToInt(IPParts[i]) & (byte)StrToInt(MaskParts[i])).ToString();
                if (i != 3)
                    IP += ".";
            }

            return IP;
        }

        public static bool CheckIPNet(string IP, string Net)
        {
            // Net must be "network/dotted-mask"; the IP matches when masking it yields exactly the
            // network text. A prefix length such as "/24" splits into one part in ApplyIPMask and
            // throws, as does a Net without '/'.
            return ApplyIPMask(IP, Net.Split(new char[] { '/' })[1]).Equals(Net.Split(new char[] { '/' })[0]);
        }
        #endregion //Network


        #region Application Folders

        public static string GetAppVersion()
        {
            // GetExecutingAssembly is the assembly holding this class, so the version returned is
            // this library's, not the entry application's.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static string GetApplicationPath()
        {
            // CodeBase is a file URI of this library's assembly; removing the scheme prefix and
            // taking the directory gives its folder, and a trailing backslash is added so callers
            // can append file names.
            string Result = Assembly.GetExecutingAssembly().CodeBase.Replace("file:///", "");
            Result = Path.GetDirectoryName(Result);
            if (!Result.EndsWith("\\"))
                Result += "\\";
            return Result;
        }

        // NOTE® On WinXP the shell says that this is the SpecialFolder.CommonApplicationData
        public static string GetUserDataPath()
        {
            return GetUserDataPath(string.Empty, false);
        }

        // NOTE® On WinXP the shell says that this is the SpecialFolder.CommonApplicationData
        public static string GetUserDataPath(string defaultApplicationName, bool isUseCommonApplicationData)
        {
            // EntryAssembly takes precedence over GetEntryAssembly; when both are null only
            // defaultApplicationName can supply the folder name, and without it "" is returned.
            Assembly assembly = Utils.EntryAssembly == null ? Assembly.GetEntryAssembly() : Utils.EntryAssembly;
            string result = string.Empty;
            string resultProductName = string.Empty;

            if (Utils.IsNull(assembly))
            {
                if (Utils.IsEmpty(defaultApplicationName))
                    return result;

                resultProductName = defaultApplicationName;
            }
            else
            {
                // Indexing [0] throws IndexOutOfRangeException if the assembly lacks a company or
                // product attribute; the folder becomes company\product.
                string company = (assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0] as AssemblyCompanyAttribute).Company;
                string product = (assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0] as AssemblyProductAttribute).Product;

                resultProductName = Path.Combine( company, product );
            }

            // The product folder is placed under the roaming per-user application data folder, or
            // under the machine-wide one when isUseCommonApplicationData is true; the folder is
            // not created here.
            result = Path.Combine(Environment.GetFolderPath(isUseCommonApplicationData ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData), resultProductName);

            return result;
        }

        #endregion //Application Folders

        #region Reflection

        public static string GetInctanceProperties( object instance )
        {
            // Uses the runtime type, so properties of derived classes are listed; a null instance
            // throws.
            return GetInctanceProperties( instance, instance.GetType() );
        }

        public static string GetInctanceProperties( object instance, Type instanceType )
        {
            StringBuilder result = new StringBuilder();

            // One line per public property in the form Name = "value"; passing a base type or
            // interface as instanceType limits the list. Indexed properties or throwing getters
            // make GetValue throw and the exception propagates.
            foreach( var p in instanceType.GetProperties() )
                result.AppendLine( string.Format( "{0} = \"{1}\"", p.Name, p.GetValue( instance, null ) ) );

            return result.ToString();
        }

        /// <summary>
        /// Метод возвращает имя свойства объекта на который указывает
        /// переданное выражение
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="p"></param>
        /// <returns></returns>
        public static string GetPropertyName<TObject>(System.Linq.Expressions.Expression<Func<TObject, object>> p)
        {
            //Внешний UnaryExpression
            if (p.Body is System.Linq.Expressions.UnaryExpression)
            {
                // For value-type properties such as int, the lambda x => x.Id is compiled with a
                // boxing conversion to object, so the member access sits inside a UnaryExpression;
                // both branches return "Id" here. A body that is not a member access throws
                // NullReferenceException.
                return ((p.Body as System.Linq.Expressions.UnaryExpression).Operand as System.Linq.Expressions.MemberExpression).Member.Name;
            }
            else //или сразу MemberExpression
            {
                return (p.Body as System.Linq.Expressions.MemberExpression).Member.Name;
            }
        }

        /// <summary>
        /// Создает экземпляра типа, указанного как параметр generic
        /// </summary>
        /// <param name = "genericType">Общий тип</param>
        /// <param name = "innerType">Внутренний параметр сгенерированного объекта типа</param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static object CreateInstanceOfGenericType(Type genericType, Type innerType, params object[] args)
        {
            // genericType must be an open generic with exactly one type parameter, for example
            // typeof(List<>) with typeof(int) gives List<int>.
            Type specificType = genericType.MakeGenericType(new System.Type[] { innerType });//DataTable<User>
            // args select the constructor; a mismatch throws MissingMethodException.
            return Activator.CreateInstance(specificType, args);
        }


        /// <summary>
        /// Определяет является ли instance экземпляром указанного общего типа
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="genericType"></param>
        /// <returns></returns>
        public static bool IsInstanceOfGenericType(object instance, Type genericType)
        {
            if (instance == null)
            {
                return false;
            }

            Type type = instance.GetType();

            // Walks the base-class chain only, so an instance of a class derived from List<int>
            // matches typeof(List<>), but interfaces such as IList<> are never matched;
            // genericType must be the open definition.
            while (type != null)
            {
                if (type.IsGenericType &&
                    type.GetGenericTypeDefinition() == genericType)
                {
                    return true;
                }

                type = type.BaseType;
            }

            return false;
        }

        #endregion

        #region DateTime Round

        public static DateTime GetDayBgn(DateTime AValue)
        {
            return AValue.Date;
        }

        public static DateTime GetDayEnd(DateTime AValue)
        {
            try
            {
                // Returns the last tick of the day (23:59:59.9999999); for the final day of the
                // calendar AddDays overflows and DateTime.MaxValue is returned instead.
                return AValue.Date.AddDays(1).AddTicks(-1);
            }
            catch (System.ArgumentOutOfRangeException)
            {
                return DateTime.MaxValue;
            }
        }

        public static DateTime GetWeekBgn(DateTime AValue)
        {
            // Weeks start on Monday for the single-argument overloads.
            return GetWeekBgn(AValue, DayOfWeek.Monday);
        }

        public static DateTime GetWeekEnd(DateTime AValue)
        {
            return GetWeekEnd(AValue, DayOfWeek.Monday);
        }

        public static DateTime GetWeekBgn(DateTime AValue, DayOfWeek AFirstDay)
        {
            DateTime MonthBgn = AValue.Date;
            // Steps back one day at a time until the requested first weekday: a Wednesday with
            // Monday as first day moves back two days; the time of day is dropped.
            while (MonthBgn.DayOfWeek != AFirstDay)
                MonthBgn = MonthBgn.AddDays(-1);
            return MonthBgn;
        }

        public static DateTime GetWeekEnd(DateTime AValue, DayOfWeek AFirstDay)
        {
            DateTime MonthEnd = AValue.Date;
            while (MonthEnd.DayOfWeek != AFirstDay)
                MonthEnd = MonthEnd.AddDays(-1);
            // Last tick of the seventh day from the week start: for Monday-based weeks a Sunday
            // maps back to the preceding Monday and ends at that Sunday 23:59:59.9999999.
            return MonthEnd.AddDays(7).AddTicks(-1);
        }

        public static DateTime GetMonthStart(DateTime AValue)
        {
            // First day of the month at midnight; GetMonthBgn below computes the same value.
            DateTime MonthBgn = new DateTime(AValue.Year, AValue.Month, 1);
            return MonthBgn;
        }

        public static DateTime GetMonthBgn(DateTime AValue)
        {
            DateTime MonthBgn = new DateTime(AValue.Year, AValue.Month, 1);
            return MonthBgn;
        }

        public static DateTime GetMonthEnd(DateTime AValue)
        {
            DateTime MonthBgn = new System.DateTime(AValue.Year, AValue.Month, 1);
            // Moving to the first of the next month and back one tick gives the last tick of the
            // month, with month lengths and leap years handled by AddMonths.
            return MonthBgn.AddMonths(1).AddTicks(-1);
        }

            /// <summary>
            /// Возвращает дату начала текущего квартала.
            /// 
            /// 1 кв. - 1 янв
            /// 2 кв. - 1 апр
            /// 3 кв. - 1 июл
            /// 4 кв. - 1 окт
            /// </summary>
            /// <param name="AValue"></param>
            /// <returns></returns>
        public static DateTime GetQuarterBgn(DateTime AValue)
        {
            // Months 1 to 3, 4 to 6, 7 to 9 and 10 to 12 map to the first day of their quarter;
            // the time of day is dropped.
            switch (AValue.Month)
            {
                case 1:
                case 2:
                case 3:
                    return new System.DateTime(AValue.Year, 1, 1);

                case 4:
                case 5:
                case 6:
                    return new System.DateTime(AValue.Year, 4, 1);

                case 7:
                case 8:
                case 9:
                    return new System.DateTime(AValue.Year, 7, 1);

                case 10:
                case 11:
                case 12:
                    return new System.DateTime(AValue.Year, 10, 1);

                default:
                    // Unreachable for a valid DateTime, since Month is always 1 to 12.
                    throw new System.Exception("GetQuarterBgn");
            }
        }

        public static DateTime GetQuarterEnd(DateTime AValue)
        {
            // always last day of the last month of the quarter
            DateTime QrtBgn = GetQuarterBgn(AValue);
            // Three months after the quarter start minus one tick is the last tick of the
            // quarter's final day.
            DateTime QrtEnd = QrtBgn.AddMonths(3);
            return QrtEnd.AddTicks(-1);
        }

        /// <summary>
        /// Возвращает дату начала сезона года.
        /// 
        /// Зима       - 1 дек
        /// Весна      - 1 мар
        /// Лето       - 1 июн
        /// Ранняя осень - 1 сен
        /// </summary>
        /// <param name="AValue"></param>
        /// <returns></returns>
        public static DateTime GetSeasonBgn(DateTime AValue)
        {
            switch (AValue.Month)
            {
                case 12:
                    return new System.DateTime(AValue.Year, 12, 1);

                case 1:
                case 2:
                    // January and February belong to the season that began in December of the
                    // previous year, hence the AddYears(-1).
                    return new System.DateTime(AValue.Year, 12, 1).AddYears(-1);

                case 3:
                case 4:
                case 5:
                    return new System.DateTime(AValue.Year, 3, 1);

                case 6:
                case 7:
                case 8:
                    return new System.DateTime(AValue.Year, 6, 1);

                case 9:
                case 10:
                case 11:
                    return new System.DateTime(AValue.Year, 9, 1);

                default:
                    throw new System.Exception("GetSeasonBgn");
            }
        }


        public static System.DateTime GetSeasonEnd(System.DateTime AValue)
        {
            System.DateTime SeasonBgn = GetSeasonBgn(AValue);
            // Three months from the season start minus one tick; a December season therefore ends
            // on the last tick of February, including 29 February in leap years.
            System.DateTime SeasonEnd = SeasonBgn.AddMonths(3);
            return SeasonEnd.AddTicks(-1);
        }

        public static System.DateTime GetYearBgn(System.DateTime AValue)
        {
            System.DateTime YearBgn = new System.DateTime(AValue.Year, 1, 1);
            return YearBgn;
        }

        public static System.DateTime GetYearEnd(System.DateTime AValue)
        {
            System.DateTime YearBgn = new System.DateTime(AValue.Year, 1, 1);
            // Last tick of 31 December of the value's year.
            return YearBgn.AddYears(1).AddTicks(-1);
        }

        #endregion GetStartEndDates

        #region Text

        public static string DecreaseTextIndent(string[] lines, int indentSize)
        {
            // Each line gets "\r\n" prepended and then loses its first indentSize characters only
            // when all of them are whitespace; shorter lines and lines with text inside that
            // prefix are kept whole. A non-positive indentSize just joins the lines with CRLF.
            if (indentSize > 0)
            {
                //Декремент всех строк
                string result = "";
                foreach (string line in lines)
                {
                    result += "\r\n";
                    if (indentSize <= line.Length)
                    {
                        string startOfLine = line.Substring(0, indentSize);
                        //Декремент только пустых строк
                        if (startOfLine.TrimStart().Length == 0)
                            result += line.Substring(indentSize);
                        else
                            result += line;
                    }
                    else
                        result += line;
                }
                return result;
            }
            else
                return String.Join("\r\n", lines);
        }

        public static string RemoveTextIndent(string[] lines)
        {
            // The indent is taken from the first line containing non-whitespace; blank and
            // whitespace-only lines are skipped because their indent equals their length.
            int indentSize = -1;
            foreach (string line in lines)
            {
                if (indentSize < 0)
                {
                    int fndIndent = line.Length - line.TrimStart().Length;
                    // For "    a", "      b", "  c" the indent is 4, giving "a", "  b" and "  c",
                    // the last unchanged because it is shorter than 4 characters.
                    if (fndIndent < line.Length)
                    {
                        indentSize = fndIndent;
                        break;
                    }
                }
            }


            // With no non-blank line indentSize stays -1 and the lines are only joined.
            return DecreaseTextIndent(lines, indentSize);
        }

        /// <summary>
        /// Возвращает сообщение из аргумента message без "хвоста" стека.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static string GetMessageWithoutStack(string message)
        {
            // Tries three extraction strategies in turn, each used only if the previous ones
            // produced nothing; null or "" returns "".
            var result = new StringBuilder();

            if (String.IsNullOrEmpty(message))
                return result.ToString();

            //В начинке ошибки обычно сначала пишут Exception , а иногда и FaultException. Возникли проблемы:
            //1. Оказывается бывают строки с 2-я и более Exception. В таком случае приходится парсить дальше
            //2. :После Exception следует разделитель (", ") 
            //Пример: Exception: Значение не равно нулю.
            //Parameter name: milliseconds, следующего поиска не будет(
            //Придумали: брать из начинки все строки с типом Details  вперемешку с текстом до Fault, если таковых нет
            //или до Stack, если нет Fault. Если Details нету, то берется стандартный опыт.
            Regex exceptionRegex = new Regex(@"(?s)(?!<=Stack).+?(?=Stack:)|Details:[ ]*.+?(?=Fault|Stack:|$)");

            // Collects each text segment preceding "Stack:" and each "Details:" segment up to
            // "Fault", "Stack:" or the end; for "Error X\r\nStack: at A.B()" this keeps "Error X".
            foreach (Match m in exceptionRegex.Matches(message))
            {
                string curMessage = m.Value.Trim();
                if (!String.IsNullOrEmpty(curMessage) && !curMessage.StartsWith("Stack:"))
                    result.AppendLine(curMessage);
            }
            if (result.Length == 0)
            {
                //Если в ошибке не обнаружилось никаких Details.
                Regex exceptionWithoutSourceRegex = new Regex(@"(?s)(?<=Exception:).+?(?=InnerException|Stack|(?<![(])Source|FaultSource)");
                // Second attempt: the text after the first "Exception:" up to InnerException,
                // Stack, Source or FaultSource.
                Match m = exceptionWithoutSourceRegex.Match(message);
                if (m.Success)
                    result.Append(m.Value.Trim());
            }
            // Last resort: everything from "Stack:" to the end of the message is cut off and the
            // rest trimmed, so the "Stack: " block written by AddStackTraceToErrorMessage is
            // removed.
            if (result.Length == 0)
            {
                //Если все предыдущие ухищрения не увенчались успчехом, тупо удалем Stack
                result.Append(Regex.Replace(message, @"(?s)Stack:.+$", "").Trim());
            }

            return result.ToString();
        }

        #endregion

        #region Evaluate Expression Utils

        /// <summary>
        /// Вычисляет выражение и возвращает результат вычисления, приведенный 
        /// к типу bool
        /// </summary>
        /// <param name="statement"></param>
        /// <returns></returns>
        public static bool EvalToBool(string statement)
        {
            // The evaluated result is printed and then read by ToBool, so "True", "1", "yes" and
            // "on" give true and unrecognized text gives false.
            string Value = EvalToString(statement);
            return Utils.ToBool(Value);
        }

        /// <summary>
        /// Вычисляет выражение и возвращает результат вычисления, приведенный 
        /// к типу integer
        /// </summary>
        /// <param name="statement"></param>
        /// <returns></returns>
        public static int EvalToInteger(string statement)
        {
            // Non-integer results, including text such as "2.5", give 0 through ToInt.
            string Value = EvalToString(statement);
            return Utils.ToInt(Value);
        }

        /// <summary>
        /// Вычисляет выражение и возвращает результат вычисления, приведенный 
        /// к типу double
        /// </summary>
        /// <param name="statement"></param>
        /// <returns></returns>
        public static double EvalToDouble(string statement)
        {
            string Value = EvalToString(statement);
            return Utils.ToDouble(Value);
        }

        /// <summary>
        /// Вычисляет выражение и возвращает результат вычисления, приведенный 
        /// к типу string
        /// </summary>
        /// <param name="statement"></param>
        /// <returns></returns>
        public static string EvalToString(string statement)
        {
            // Passes through Utils.ToString, so a null result becomes "" and a DateTime is printed
            // with the date formats.
            object o = Evaluator.EvalToObject(statement);
            return Utils.ToString(o);
        }

        /// <summary>
        /// Вычисляет выражение и возвращает результат вычисления
        /// </summary>
        /// <param name="statement"></param>
        /// <returns></returns>
        public static object EvalToObject(string statement)
        {
            object o = Evaluator.EvalToObject(statement);

            // A string result equal to "null", compared case-insensitively, is turned into a real
            // null.
            if (!Utils.IsNull(o) && o.GetType() == typeof(string) && Utils.SameText( Utils.ToString( o ), "null" ))
                o = null;

            return o;
        }

        /// <summary>
        /// Проверяет, является ли значение значением "выражением"
        /// Если значение в формате "0623" или "'0623'", тогда возвращаем FALSE.
        /// Если значение в формате "getdate()", или "'aa' + 'bb'", тогда вернем TRUE.
        /// </summary>
        /// <param name="value">Проверяемое значение</param>
        /// <returns></returns>
        public static bool ValueIsExpression(string value)
        {
            // Null or empty text is never an expression.
            if (string.IsNullOrEmpty(value))
                return false;
            // Any comparison or arithmetic operator makes the value an expression, so text
            // containing '-' or '/', such as a negative number or a slash-separated date, counts
            // as one.
            if (!value.Contains("==") &&
                !value.Contains("!=") &&
                !value.Contains("<") &&
                !value.Contains(">") &&
                !value.Contains("+") &&
                !value.Contains("-") &&
                !value.Contains("*") &&
                !value.Contains("/"))
            {
                // A value containing both '?' and ':' is treated as a conditional expression.
                if (!value.Contains("?") || !value.Contains(":"))
                {
                    // With both parentheses (a call such as getdate()) or the "[%" marker the
                    // value is an expression; otherwise only a value wrapped in single quotes
                    // counts, so "0623" gives false and "'0623'" gives true.
                    if (!value.Contains("(") || !value.Contains(")"))
                        if (!value.Contains(@"[%"))
                            return value.StartsWith("'") && value.EndsWith("'");
                }
            }

            return true;
        }

        /// <summary>
        /// Проверяет, является ли значение SQL-скриптом
        /// Если значение в формате "0623" или "'0623'", тогда возвращаем FALSE.
        /// Если значение в формате "select * from tbl", или "'aa' + 'bb'", тогда вернем TRUE.
        /// </summary>
        /// <param name="value">Проверяемое значение</param>
        /// <returns></returns>
        public static bool ValueIsSQLExpression(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            value = Regex.Replace(value, @"/\* *\*/", string.Empty);
            // True when the text starts with Evaluator.SQLHint or contains a listed keyword as a
            // whole word bounded by a space, a parenthesis or a line edge, case-insensitively;
            // "black and white" matches through AND.
            return
                value.StartsWith(Evaluator.SQLHint) ||
                Regex.IsMatch(value, @"(?m)(?:[ )]|^)(SELECT|FROM|WHERE|BETWEEN|EXISTS|CAST|CASE|WHEN|THAN|OR|IN|AND|dbo[.][^(]+|ISNULL)(?:[ (]|$)", RegexOptions.IgnoreCase)
                ;
        }

        /// <summary>
        /// Проверяет, является ли выражение фильтром строк
        /// </summary>
        /// <param name="value">Проверяемое значение</param>
        /// <returns></returns>
        public static bool ValueIsRowFilterExpression(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            // Row filters may use CAST, BETWEEN, OR, IN and AND, but any query keyword such as
            // SELECT or WHERE disqualifies the text.
            value = Regex.Replace(value, @"/\* *\*/", string.Empty);
            return
                !Regex.IsMatch(value, @"(?m)(?:[ )]|^)(SELECT|FROM|WHERE|EXISTS|CASE|WHEN|THAN|dbo[.][^(]+|ISNULL)(?:[ (]|$)", RegexOptions.IgnoreCase) &&
                Regex.IsMatch(value, @"(?m)(?:[ )]|^)(CAST|BETWEEN|OR|IN|AND|)(?:[ (]|$)", RegexOptions.IgnoreCase)
                ;
        }

        #endregion Evaluate

        #region RegEx

        /// <summary>
        ///  Поиск по регулярному выражению
        /// </summary>
        /// <param name="Text">Исходный текст</param>
        /// <param name="Pattern">Регулярное выражение</param>
        /// <returns> Найденная строка в качестве результата или пустая строка если ничего не найдено</returns>
        public static string RegexSearch(string Text, string Pattern)
        {
            // The pattern is compiled per call and matched case-insensitively; only capture group
            // 1 of the first match is returned, so Text "id=42" with Pattern "id=(\d+)" gives
            // "42", and a pattern without groups gives "".
            Regex r = new Regex(Pattern, RegexOptions.IgnoreCase);
            MatchCollection mCol = r.Matches(Text);
            if (mCol.Count > 0 && mCol[0].Groups.Count > 1)
            {
                return mCol[0].Groups[1].Value;
            }
            else
            {
                return "";
            }
        }
        #endregion

        #region Cards

        /// <summary>
        /// Проверить Номер кредитной карты на валидность по алгоритму Луна
        /// </summary>
        /// <param name="Number">Номер карты</param>
        /// <returns>True если номер удовлетворяет требованиям формулы</returns>
        public static bool CreditCardLuhnCheck(string Number)
        {
            // koef alternates 1, 2, 1, ... from the rightmost digit, so every second digit from
            // the right is doubled.
            int koef = 1;
            long added = 0;
            long result = 0;

            for (int i = Number.Length - 1; i >= 0; i--)
            {
                // Utils.ToInt on a char parses its text, so a digit gives its value and any other
                // character, such as a space or dash, counts as 0 while still occupying a
                // position.
                added = Utils.ToInt(Number[i]) * koef;

                // A doubled digit of 10 or more contributes the sum of its two digits, for example
                // 8 * 2 = 16 adds 1 + 6 = 7.
                if (added >= 10)
                {
                    result += Utils.ToInt(added.ToString()[0]) + Utils.ToInt(added.ToString()[1]);
                }
                else
                {
                    result += added;
                }

                koef = (koef == 2) ? 1 : 2;
            }

            // Valid when the total is a multiple of 10: for "18", 8 * 1 = 8 and 1 * 2 = 2 give 10,
            // so it passes. An empty string sums to 0 and also passes.
            return (result % 10) == 0;
        }

        #endregion

        #region Strings & Chars

        /// <summary>
        /// Подсчет количества одинаковых символов в тексте
        /// </summary>
        /// <param name="s">Исходный текст</param>
        /// <param name="c">Символ чьи вхождения в text учитываются</param>
        /// <returns>Количество одинаковых символов в исходной строке s</returns>
        public static int CountChars(string s, char c)
        {
            // Null is treated as an empty string and yields 0.
            s = Utils.ToString(s);
            int Result = 0;
            for (int i = 0; i < s.Length; i++)
                if (s[i].Equals(c))
                    Result++;
            return Result;
        }

        /// <summary>
        /// Подсчет количества одинаковых символов в тексте
        /// </summary>
        /// <param name="s"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        public static int CountChars(StringBuilder s, char c)
        {
            // A null StringBuilder throws, unlike the string overload.
            int Result = 0;
            for (int i = 0; i < s.Length; i++)
                if (s[i].Equals(c))
                    Result++;
            return Result;
        }

        #endregion 

        #region Split

        /// <summary>
        /// Метод разбивает переданную строку, состоящую из нескольких строчек,
        /// на массив строк заданного размера
        /// </summary>
        /// <param name="multiLineText"></param>
        /// <param name="targetMaxLinesCount"></param>
        /// <returns></returns>
        public static string[] SplitMultiLineTextByLines(string multiLineText, int targetMaxLinesCount)
        {
            // The result always has exactly targetMaxLinesCount elements, pre-filled with "" so
            // unused slots are never null; a negative count throws when the array is created.
            string[] result = new string[targetMaxLinesCount];

            for (int i = 0; i < result.Length; i++)
                result[i] = String.Empty;

            if (Utils.IsEmpty(multiLineText))
                return result;

            bool isTextContainsNFChar,
                 isTextContainsCRChar,
                 isNeedReplaceCRChar = false;

            isTextContainsNFChar = multiLineText.Contains("\n");
            isTextContainsCRChar = multiLineText.Contains("\r");

            // Если строка содержит перевод строки и возврат каретки - заменим возврат каретки
            if (isTextContainsNFChar && isTextContainsCRChar)
            {
                // For CRLF text the CR characters are removed so splitting on LF yields clean
                // lines.
                multiLineText = multiLineText.Replace("\r", "");
                isNeedReplaceCRChar = true;
            }
            else
                if (!isTextContainsNFChar && isTextContainsCRChar)
                {
                    multiLineText = multiLineText.Replace("\n", "");
                    isNeedReplaceCRChar = true;
                }

            // если символ разделения строк - только перевод каретки, или и перевод каретки и новой строки
            if (isNeedReplaceCRChar)
            {
                // Only the first targetMaxLinesCount lines are kept: "a\r\nb\r\nc" with a count of
                // 2 gives ["a", "b"] and "c" is dropped.
                string[] splittedText = multiLineText.Split(new char[] { '\n' });

                for (int i = 0; (i < splittedText.Length) && (i < result.Length); i++)
                    result[i] = splittedText[i];
            }
            else
                result[0] = multiLineText;

            return result;
        }
        #endregion Split

        #region Misc

        public static int IDecode(int Val, params int[] prms)
        {
            // prms holds (match, result) pairs: IDecode(2, 1, 10, 2, 20) gives 20, and a value
            // with no match, such as 5, is returned unchanged. An odd-length list whose last
            // unpaired entry matches throws IndexOutOfRangeException.
            for (int i = 0; i < prms.Length; i += 2)
                if (prms[i] == Val)
                    return prms[i + 1];
            return Val;
        }

        /// <summary>
        /// Генерирование штрих-кода в EAN-13 формате
        /// </summary>
        /// <param name="Digits">Строка состоящая из цифр</param>
        /// <returns>12-цифр из которых 13 цифра абсолютно корректная контрольная сумма для данного набора цифр</returns>
        public static string GenerateBarcodeEAN13(string Digits)
        {
            // Input longer than 12 characters is cut to 12 and shorter input is left-padded with
            // zeros, so the check digit is always computed from exactly 12 positions.
            string s = Digits;
            if (s.Length > 12)
                s = s.Remove(12);
            else
            {
                for (int i = s.Length; i < 12; i++)
                    s = s.Insert(0, "0");
            }

            int s_odd = 0, s_even = 0;
            // Index 0, 2, 4, ... (first, third, ... digit) sums into s_even and index 1, 3, 5, ...
            // into s_odd; non-digit characters count as 0 through ToInt.
            for (int i = 0; i <= 5; ++i)
            {
                s_even += Utils.ToInt(s[i * 2]);
                s_odd += Utils.ToInt(s[i * 2 + 1]);
            }

            // The second group is weighted by 3 and the check digit brings the total up to the
            // next multiple of 10: for "123456789012", 22 * 3 + 26 = 92, so the digit is 8 and the
            // result is "1234567890128".
            int controlSum = s_odd * 3 + s_even;
            if (controlSum % 10 == 0)
            {
                controlSum = 0;
            }
            else
            {
                controlSum = 10 - controlSum % 10;

            }

            s = s.Insert(s.Length, controlSum.ToString());
            return s;
        }

        #endregion

        #region Resource utils

        public static void DisposeObject(Object disposableObject)
        {
            try
            {
                // Anything that is null or not IDisposable is ignored; exceptions thrown by
                // Dispose are logged and swallowed, so callers never see them.
                if (!Utils.IsNull(disposableObject) && disposableObject is IDisposable)
                    ((IDisposable)disposableObject).Dispose();
            }
            catch (Exception e)
            {
                Log.LogException(e);
            }
        }

        #endregion

        /// <summary>
        /// Метод проверяет доступность потоков в пуле,
        /// в случае занятости, выполнение текущего потока приостанавливается, 
        /// до момента, когда в пуле не будет освобожден хотя бы один поток.
        /// Метод нельзя использовать для проверки занятости потоков в пуле
        /// в случае если значения доступных потоков установлены, как минимум,
        /// для одного потока - равными нулю.
        /// </summary>
        public static void WaitForAvailableThreadPool()
        {
            // Blocks the calling thread with no time limit, polling every 500 ms until
            // IsThreadPoolAvailable returns true.
            int waitingTimeRemainder = 0;

            while (!IsThreadPoolAvailable())
            {
                // The counter runs 0 to 4, so the debug message is written on every fifth wait,
                // about every 2.5 seconds.
                if (waitingTimeRemainder == 4)
                {
                    Log.LogMessage("Waiting for available threads in thread-pool...", Log.LogLevel.llDebug);
                    waitingTimeRemainder = 0;
                }
                else
                    waitingTimeRemainder++;

                System.Threading.Thread.Sleep(500);//отдых 500 миллисекунд.
            }
        }

        public static bool IsThreadPoolAvailable()
        {
            int availableWorkerThreadsCount = 0;
            int availableCompltionPortCount = 0;//пакеты данных, потоки ввода/вывода

            System.Threading.ThreadPool.GetAvailableThreads(out availableWorkerThreadsCount, out availableCompltionPortCount);

            // Requires at least two free worker threads and at least two free I/O completion port
            // threads, leaving one of each in reserve.
            return (availableWorkerThreadsCount > 1) && (availableCompltionPortCount > 1);
        }

        /// <summary>
        /// Преобразует html в читабельный текст
        /// </summary>
        public static string ConverHtmlToText(string html)
        {
            // Source line breaks carry no meaning in HTML, so they are removed first; the
            // [%NEW_LINE%] marker is used for breaks the tags imply, so the later space collapsing
            // cannot erase them before they become CRLF.
            string result = html.Replace(Environment.NewLine, "");

            // Matches a whole block element including nested tags of the same name: the TagCount
            // balancing group pushes on each nested opening tag and pops on each closing tag, and
            // (?(TagCount)(?!)) rejects a match that leaves it unbalanced. Group 1 is the tag
            // name, group 2 the inner content.
            string patternBlock = @"
                    [\s]*<[\s]*({0})[^>]*>
                        (
                           (?> (?! <[\s]*(\1)[^>]*> | <[\s]*/[\s]*(\1)[^>]*> )[\s\w\W]
                              | <[\s]*(\1)[^>]*> (?<TagCount>)
                              | <[\s]*/[\s]*(\1)[^>]*>  (?<-TagCount>)
                            )*
                        )
                        (?(TagCount)(?!))
                    </(\1)>
                    ";
            int count = 0;

            MatchCollection mc;
            // Repeats until no p, table or tr block is found, because replacing an outer block
            // exposes the inner ones; p and table get a line break before and after, a tr row only
            // after.
            do
            {
                count = 0;

                mc = Regex.Matches(result, string.Format(patternBlock, @"p|table"), RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
                count += ReplaceTags(mc, ref result, "[%NEW_LINE%]{0}[%NEW_LINE%]");

                mc = Regex.Matches(result, string.Format(patternBlock, @"tr"), RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
                count += ReplaceTags(mc, ref result, "{0}[%NEW_LINE%]");
            }
            while (count > 0);



            // A link is replaced by its text followed by its href in parentheses.
            result = Regex.Replace(result, @"[\s]*<[\s]*a[^>]*href=""([^""]+)""[^>]*>([^<]*)<[\s/]*a[\s]*>[\s]*", " $2 ($1)", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            MatchCollection mimg = Regex.Matches(result, @"[\s]*<[\s]*img([^>]*)>[\s]*", RegexOptions.IgnoreCase);
            foreach (Match m in mimg)
            {
                string src = Regex.Match(m.Value, @"src[\s]*=[\s]*""([^""]+)""", RegexOptions.IgnoreCase).Groups[1].Value;
                string alt = Regex.Match(m.Value, @"alt[\s]*=[\s]*""([^""]+)""", RegexOptions.IgnoreCase).Groups[1].Value;
                // An image becomes its alt text, or "Image" when alt is missing, followed by its
                // src in parentheses.
                result = result.Replace(m.Value, string.Format("{0} ({1})", alt == "" ? "Image" : alt, src));
            }


            // Table cell tags become single spaces so cell contents stay separated on the row's
            // line.
            result = Regex.Replace(result, @"[\s]*<[\s]*/?[\s]*(td|th)[\s]*>[\s]*", " ", RegexOptions.IgnoreCase);
            // br tags become line-break markers, swallowing surrounding whitespace.
            result = Regex.Replace(result, @"[\s]*<[\s]*br[^>]*>[\s]*", "[%NEW_LINE%]", RegexOptions.IgnoreCase);


            result = Regex.Replace(result, @"[\s]*<[\s]*style[^>]*>[^<]*<[\s/]*style[][\s]*>[\s]*", @"", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            result = Regex.Replace(result, @"[\s]*<[\s]*script[^>]*>[^<]*<[\s/]*script[][\s]*>[\s]*", @"", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

            // Any remaining tag, including style and script tags that the two previous patterns
            // did not remove, is replaced by one space.
            result = Regex.Replace(result, @"[\s]*<[\s]*[^>]*>[\s]*", @" ", RegexOptions.IgnoreCase);

            result = result.Replace(@"&nbsp;", " ");
            result = result.Replace(@"&lt;", "<");
            result = result.Replace(@"&gt;", ">");
            result = result.Replace(@"&copy;", "©");
            result = result.Replace(@"&reg;", "®");
            // &amp; is decoded last so that double-encoded text such as "&amp;lt;" ends as the
            // literal "&lt;" instead of being decoded twice into "<".
            result = result.Replace(@"&amp;", "&");
            // Repeated until no double spaces remain, since one Replace pass turns three spaces
            // into two.
            while (result.Contains("  "))
                result = result.Replace("  ", " ");

            // Markers become CRLF only after space collapsing, and the final Trim removes leading
            // and trailing breaks.
            result = result.Replace("[%NEW_LINE%]", "\r\n").Trim();
            return result;
        }

        public static int ReplaceTags(MatchCollection matches, ref string html, string replacePattern)
        {
            foreach (Match m in matches)
            {
                // Replaces every occurrence of the matched text, not just the matched position,
                // with the pattern filled from group 2, the element's inner content.
                html = html.Replace(m.Value, string.Format(replacePattern, m.Groups[2].Value));
            }
            // The count tells ConverHtmlToText whether another pass is needed; zero ends its loop.
            return matches.Count;
        }

        /// <summary>
        /// Добавление к сообщению об ошибке строк из StackTrace в случае их остутствия в сообщении
        /// </summary>
        /// <param name="errorMessage">Сообщение об ошибке</param>
        /// <param name="ex">Exception</param>
        /// <returns>Полное сообщение об ошибке</returns>
        public static string AddStackTraceToErrorMessage(string errorMessage, Exception ex)
        {
            var fullErrorMessage = new StringBuilder(); //Полное сообщение об ошибке
            var outputStackTrace = new StringBuilder(); //Сообщение об ошибке

            fullErrorMessage.AppendLine(errorMessage);

            // Walks the InnerException chain, and the body acts only on the innermost exception,
            // whose trimmed stack trace is the one added to the message.
            for (var e = ex; e != null; e = e.InnerException)
            {
                //Если следующего исключения нет, нужна последняя строка для вывода в сообщение
                if (e.InnerException == null)
                {
                    //Если в строке для вывода содержится информация, нужно отделить старый stacktrace новым ---
                    if (outputStackTrace.Length > 0)
                        outputStackTrace.AppendLine("---");

                    var trimStackTrace = Utils.TrimFull(e.StackTrace);
                    if (!Utils.IsEmpty(trimStackTrace))
                        outputStackTrace.AppendLine(trimStackTrace);
                }
            }

            // The "Stack: " label is what GetMessageWithoutStack searches for to strip this block
            // again; with no trace, only the original message plus a line break is returned.
            if (outputStackTrace.Length > 0)
                fullErrorMessage.AppendLine("Stack: " + outputStackTrace);

            return fullErrorMessage.ToString();
        }

        public static bool IsObjectIDExistsInTheList(object objectId, object[] listOfObjectIds)
        {
            bool result = false;

            // A null id matches only a null or empty list; a null id with a non-empty list, or a
            // non-null id with no list, gives false.
            if (objectId == null && (listOfObjectIds == null || listOfObjectIds.Length == 0))
            {
                result = true;
            }
            else if (objectId != null && listOfObjectIds != null && listOfObjectIds.Length > 0)
            {
                string objectIdAsString = Utils.ToString(objectId);

                // Ids are compared as text ignoring case, so the int 5 matches the string "5" and
                // the Guid text matches regardless of letter case.
                result = listOfObjectIds
                    .Where(item => { return Utils.SameText(Utils.ToString(item), objectIdAsString); })
                    .FirstOrDefault() != null;
            }

            return result;
        }

        public static string CreateTECRMLink(string sourceName, int objectId)
        {
            // The int id is printed with ToString() and passed to the string overload.
            return CreateTECRMLink(sourceName, objectId.ToString());
        }

        public static string CreateTECRMLink(string sourceName, string objectID)
        {
            return string.Format("tecrm://{0}/{1}", sourceName, objectID);
        }

        public static string CreateTECRMLink(string sourceName, string objectID, string title)
        {
            // Wraps the same URI in an HTML anchor; title is inserted as given without HTML
            // encoding.
            return string.Format("<a href=\"tecrm://{0}/{1}\">{2}</a>", sourceName, objectID, title);
        }
    }
}
