// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): AdvancedSearch
// results and their tables. The DASL filter is parsed and applied to each item of the scope:
// ("schema name" op 'value') joined by AND, OR, NOT and parentheses, with =, <>, <, >, <=, >=,
// LIKE, ci_startswith, ci_phrasematch and IS [NOT] NULL. Dates in a filter are local time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public class Search
    {
        private readonly Application application;
        internal readonly List<MailboxItem> Results = new List<MailboxItem>();

        internal Search(Application application, string scope, string filter, bool searchSubFolders, string tag)
        {
            this.application = application;
            Scope = scope;
            Filter = filter;
            SearchSubFolders = searchSubFolders;
            Tag = tag;
        }

        public Application Application => application;
        public object Parent => application;
        public string Scope { get; }

        /// <summary>The filter as given ("" when none was).</summary>
        public string Filter { get; }
        public bool SearchSubFolders { get; }
        public string Tag { get; }

        public Table GetTable() => new Table(this, Results);

        /// <summary>Stops the search: raises AdvancedSearchStopped.</summary>
        public void Stop() => application.RaiseAdvancedSearchStopped(this);

        internal void Collect(MAPIFolder folder, Func<MailboxItem, bool> condition)
        {
            Results.AddRange(folder.Items.List.Cast<MailboxItem>().Where(condition));
            if (SearchSubFolders)
                foreach (var sub in folder.Folders.List)
                    Collect(sub, condition);
        }
    }

    /// <summary>The rows of a search; a column is a schema name (value in UTC for dates) or a property name of the item.</summary>
    public class Table
    {
        private readonly List<MailboxItem> rows;
        private int position;

        internal Table(object parent, List<MailboxItem> rows)
        {
            Parent = parent;
            this.rows = rows;
            Columns = new Columns(this);
            foreach (var name in new[] { "EntryID", "Subject", "CreationTime", "LastModificationTime", "MessageClass" })
                Columns.Add(name);
        }

        public object Parent { get; }
        public Columns Columns { get; }
        public bool EndOfTable => position >= rows.Count;

        /// <summary>The next rows (at most MaxRows) as object[row, column], in the order of the columns.</summary>
        public object GetArray(int MaxRows)
        {
            var count = Math.Min(MaxRows, rows.Count - position);
            var array = new object[count, Columns.Count];
            for (var r = 0; r < count; r++, position++)
                for (var c = 0; c < Columns.Count; c++)
                    array[r, c] = Value(rows[position], Columns.List[c].Name);
            return array;
        }

        private static object Value(MailboxItem item, string column)
        {
            if (column.Contains(":"))
            {
                try { return item.PropertyAccessor.GetProperty(column); }
                catch (COMException) { return null; }
            }
            var property = item.GetType().GetProperty(column);
            return property?.GetValue(item);
        }
    }

    public class Columns : OlCollection<Column>
    {
        internal Columns(Table table) : base(table)
        {
        }

        public Column Add(string Name)
        {
            var column = new Column(this, Name);
            List.Add(column);
            return column;
        }

        public void RemoveAll() => List.Clear();
    }

    public class Column
    {
        internal Column(Columns parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        public object Parent { get; }
        public string Name { get; }
    }

    //-------------------------------------------------------------------------

    /// <summary>Turns a DASL filter into a test on items.</summary>
    internal class DaslFilter
    {
        private readonly List<string> tokens = new List<string>();
        private int next;

        public static Func<MailboxItem, bool> Parse(string filter)
        {
            filter = (filter ?? "").Trim();
            if (filter.StartsWith("@SQL=", StringComparison.OrdinalIgnoreCase))
                filter = filter.Substring(5).Trim();
            if (filter.Length == 0)
                return item => true;
            var parser = new DaslFilter(filter);
            var test = parser.Or();
            if (parser.next < parser.tokens.Count)
                throw parser.Error();
            return test;
        }

        private DaslFilter(string text)
        {
            for (var i = 0; i < text.Length;)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                int end;
                if (c == '"' || c == '\'')
                {
                    // Quoted name or value; a doubled quote stands for itself.
                    end = i + 1;
                    while (true)
                    {
                        if (end >= text.Length)
                            throw new COMException("Unterminated quote in the filter: " + text);
                        if (text[end] == c && (end + 1 >= text.Length || text[end + 1] != c))
                            break;
                        end += text[end] == c ? 2 : 1;
                    }
                    end++;
                }
                else if (c == '(' || c == ')')
                    end = i + 1;
                else if ("<>=".IndexOf(c) >= 0)
                    end = i + (i + 1 < text.Length && "<>=".IndexOf(text[i + 1]) >= 0 ? 2 : 1);
                else
                {
                    end = i;
                    while (end < text.Length && !char.IsWhiteSpace(text[end]) && "()<>=\"'".IndexOf(text[end]) < 0)
                        end++;
                }
                tokens.Add(text.Substring(i, end - i));
                i = end;
            }
        }

        private string Peek => next < tokens.Count ? tokens[next] : null;

        private bool Accept(string word)
        {
            if (!string.Equals(Peek, word, StringComparison.OrdinalIgnoreCase))
                return false;
            next++;
            return true;
        }

        private Exception Error() => new COMException("Cannot parse the filter at '" + (Peek ?? "the end") + "'.");

        private Func<MailboxItem, bool> Or()
        {
            var left = And();
            while (Accept("OR"))
            {
                var l = left;
                var r = And();
                left = item => l(item) || r(item);
            }
            return left;
        }

        private Func<MailboxItem, bool> And()
        {
            var left = Not();
            while (Accept("AND"))
            {
                var l = left;
                var r = Not();
                left = item => l(item) && r(item);
            }
            return left;
        }

        private Func<MailboxItem, bool> Not()
        {
            if (Accept("NOT"))
            {
                var inner = Not();
                return item => !inner(item);
            }
            if (Accept("("))
            {
                var inner = Or();
                if (!Accept(")"))
                    throw Error();
                return inner;
            }
            return Comparison();
        }

        private Func<MailboxItem, bool> Comparison()
        {
            var name = Peek;
            if (name == null || !name.StartsWith("\""))
                throw Error();
            next++;
            name = Unquote(name);
            if (Accept("IS"))
            {
                var negate = Accept("NOT");
                if (!Accept("NULL"))
                    throw Error();
                return item => (Read(item, name) == null) != negate;
            }
            var op = Peek?.ToLowerInvariant();
            if (op == null || !new[] { "=", "<>", "<", ">", "<=", ">=", "like", "ci_startswith", "ci_phrasematch" }.Contains(op))
                throw Error();
            next++;
            var literal = Peek;
            if (literal == null)
                throw Error();
            next++;
            var text = literal.StartsWith("'") ? Unquote(literal) : literal;
            return item => Compare(Read(item, name), op, text);
        }

        private static string Unquote(string token)
        {
            var quote = token[0].ToString();
            return token.Substring(1, token.Length - 2).Replace(quote + quote, quote);
        }

        private static object Read(MailboxItem item, string name)
        {
            try { return item.PropertyAccessor.GetProperty(name); }
            catch (COMException) { return null; }
        }

        private static bool Compare(object value, string op, string text)
        {
            if (value == null)
                return false;
            var values = value as string[];
            if (values != null)
                return op == "<>" ? !values.Any(v => Compare(v, "=", text)) : values.Any(v => Compare(v, op, text));
            int order;
            if (value is DateTime)
            {
                var date = (DateTime)value;
                if (date.Kind == DateTimeKind.Utc)
                    date = date.ToLocalTime();
                order = date.CompareTo(DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal));
            }
            else if (value is bool || value is int || value is long || value is double || value is Enum)
                order = Convert.ToDouble(value).CompareTo(text.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1
                    : text.Equals("false", StringComparison.OrdinalIgnoreCase) ? 0 : double.Parse(text, CultureInfo.InvariantCulture));
            else
            {
                var s = value is byte[] ? Schema.BytesToHex((byte[])value) : value.ToString();
                switch (op)
                {
                    case "like":
                        return System.Text.RegularExpressions.Regex.IsMatch(s, "^" + System.Text.RegularExpressions.Regex.Escape(text).Replace("%", ".*").Replace("_", ".") + "$",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                    case "ci_startswith":
                        return s.StartsWith(text, StringComparison.OrdinalIgnoreCase);
                    case "ci_phrasematch":
                        // Any substring matches here, so 'cat' finds "catalog". Outlook's
                        // ci_phrasematch matches whole words or phrases in the property.
                        return s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                order = string.Compare(s, text, StringComparison.OrdinalIgnoreCase);
            }
            switch (op)
            {
                case "=": return order == 0;
                case "<>": return order != 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                case ">=": return order >= 0;
            }
            return false;
        }
    }
}
