// Stand-in for the CRM's data service (stubs/DataService): the $filter expressions the add-in writes.
// Field eq|ne|gt|ge|lt|le value, and, or, parentheses, substringof('k', Field), startswith(Field, 'k').
// Quoted literals ('' for a quote) are unescaped once more after the query string
// was decoded, as the add-in escapes search keys twice; text and links compare ignoring case.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DataService
{
    internal class Filter
    {
        private readonly List<string> tokens = new List<string>();
        private int position;

        public Filter(string text)
        {
            for (var i = 0; i < text.Length;)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    i++;
                }
                else if ("(),".IndexOf(text[i]) >= 0)
                {
                    tokens.Add(text[i++].ToString());
                }
                else if (text[i] == '\'')
                {
                    var literal = new System.Text.StringBuilder("'");
                    for (i++; i < text.Length && (text[i] != '\'' || (i + 1 < text.Length && text[i + 1] == '\'')); i++)
                    {
                        literal.Append(text[i]);
                        i += text[i] == '\'' ? 1 : 0;
                    }

                    tokens.Add(literal.ToString());
                    i++;
                }
                else
                {
                    var start = i;
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && "(),'".IndexOf(text[i]) < 0)
                    {
                        i++;
                    }

                    tokens.Add(text.Substring(start, i - start));
                }
            }
        }

        public Func<JObject, bool> Parse()
        {
            var result = Or();
            if (position < tokens.Count)
            {
                throw new HttpError(400, "The filter has an unexpected '" + tokens[position] + "'.");
            }

            return result;
        }

        private Func<JObject, bool> Or()
        {
            var left = And();
            while (Next("or"))
            {
                var a = left;
                var b = And();
                left = r => a(r) || b(r);
            }

            return left;
        }

        private Func<JObject, bool> And()
        {
            var left = Unary();
            while (Next("and"))
            {
                var a = left;
                var b = Unary();
                left = r => a(r) && b(r);
            }

            return left;
        }

        private Func<JObject, bool> Unary()
        {
            if (Next("("))
            {
                var inner = Or();
                Expect(")");
                return inner;
            }

            var name = Take();
            if (Next("("))
            {
                var args = new List<Func<JObject, object>> { Operand() };
                while (Next(","))
                {
                    args.Add(Operand());
                }

                Expect(")");
                Func<int, JObject, string> text = (i, r) => Program.Local(Convert.ToString(args[i](r))) ?? "";
                switch (name.ToLowerInvariant())
                {
                    case "substringof": return r => text(1, r).IndexOf(text(0, r), StringComparison.OrdinalIgnoreCase) >= 0;
                    case "startswith": return r => text(0, r).StartsWith(text(1, r), StringComparison.OrdinalIgnoreCase);
                }

                throw new HttpError(400, "The filter function '" + name + "' is not supported.");
            }

            position--;
            var left = Operand();
            var op = Take().ToLowerInvariant();
            var right = Operand();
            switch (op)
            {
                case "eq": return r => Program.CompareValues(left(r), right(r)) == 0;
                case "ne": return r => Program.CompareValues(left(r), right(r)) != 0;
                case "gt": return r => Program.CompareValues(left(r), right(r)) > 0;
                case "ge": return r => Program.CompareValues(left(r), right(r)) >= 0;
                case "lt": return r => Program.CompareValues(left(r), right(r)) < 0;
                case "le": return r => Program.CompareValues(left(r), right(r)) <= 0;
            }

            throw new HttpError(400, "The filter operator '" + op + "' is not supported.");
        }

        private Func<JObject, object> Operand()
        {
            var token = Take();
            if (token.StartsWith("'"))
            {
                var literal = Uri.UnescapeDataString(token.Substring(1));
                return r => literal;
            }

            if (token == "null")
            {
                return r => null;
            }

            if (token == "true" || token == "false")
            {
                var flag = token == "true";
                return r => flag;
            }

            if (char.IsDigit(token[0]) || token[0] == '-')
            {
                return r => token;
            }

            return r => Program.Value(r, token);
        }

        private bool Next(string token)
        {
            if (position < tokens.Count && tokens[position].Equals(token, StringComparison.OrdinalIgnoreCase))
            {
                position++;
                return true;
            }

            return false;
        }

        private void Expect(string token)
        {
            if (!Next(token))
            {
                throw new HttpError(400, "The filter misses '" + token + "'.");
            }
        }

        private string Take()
        {
            if (position >= tokens.Count)
            {
                throw new HttpError(400, "The filter ends too early.");
            }

            return tokens[position++];
        }
    }
}
