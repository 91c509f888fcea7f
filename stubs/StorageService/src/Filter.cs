// Stand-in for the Windows Azure storage service: the $filter expressions of table queries
// (comparisons eq ne gt ge lt le of properties and literals, joined by and, or, not).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace StorageService
{
    public class Filter
    {
        private readonly List<string> _tokens = new List<string>();
        private int _position;

        private Filter(string text)
        {
            for (var i = 0; i < text.Length;)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '(' || c == ')') { _tokens.Add(c.ToString()); i++; continue; }
                var start = i;
                if (c == '\'')
                    i = EndOfQuoted(text, i);
                else
                {
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '(' && text[i] != ')' && text[i] != '\'') i++;
                    if (i < text.Length && text[i] == '\'') // a typed literal: datetime'...', guid'...', X'...'
                        i = EndOfQuoted(text, i);
                }
                _tokens.Add(text.Substring(start, i - start));
            }
        }

        private static int EndOfQuoted(string text, int i)
        {
            for (i++; i < text.Length; i++)
                if (text[i] == '\'')
                {
                    if (i + 1 < text.Length && text[i + 1] == '\'') i++;
                    else return i + 1;
                }
            throw new ServiceException(400, "InvalidInput", "An unterminated literal in the filter.");
        }

        /// <summary>
        /// Any number of comparisons is accepted here, unlike the Table service, which permits at
        /// most 15 discrete comparisons in one $filter.
        /// </summary>
        public static Func<Entity, bool> Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return e => true;
            var filter = new Filter(text);
            var result = filter.Or();
            if (filter._position != filter._tokens.Count)
                throw new ServiceException(400, "InvalidInput", "Unexpected text in the filter: " + filter._tokens[filter._position]);
            return result;
        }

        private string Peek { get { return _position < _tokens.Count ? _tokens[_position] : null; } }

        private string Next()
        {
            if (_position >= _tokens.Count)
                throw new ServiceException(400, "InvalidInput", "The filter ends too early.");
            return _tokens[_position++];
        }

        private Func<Entity, bool> Or()
        {
            var left = And();
            while (Peek == "or") { Next(); var l = left; var r = And(); left = e => l(e) || r(e); }
            return left;
        }

        private Func<Entity, bool> And()
        {
            var left = Unary();
            while (Peek == "and") { Next(); var l = left; var r = Unary(); left = e => l(e) && r(e); }
            return left;
        }

        private Func<Entity, bool> Unary()
        {
            if (Peek == "not") { Next(); var inner = Unary(); return e => !inner(e); }
            if (Peek == "(")
            {
                Next();
                var inner = Or();
                if (Next() != ")")
                    throw new ServiceException(400, "InvalidInput", "A missing ')' in the filter.");
                return inner;
            }
            var left = Operand();
            var op = Next();
            var right = Operand();
            return e => Compare(left(e), op, right(e));
        }

        private Func<Entity, object> Operand()
        {
            var token = Next();
            var literal = Literal(token);
            if (literal != null || token == "null")
                return e => literal;
            return e => Value(e, token);
        }

        /// <summary>
        /// A property's value as a typed object; null when the entity lacks it.
        /// </summary>
        public static object Value(Entity entity, string name)
        {
            if (name == "PartitionKey") return entity.PartitionKey;
            if (name == "RowKey") return entity.RowKey;
            if (name == "Timestamp") return entity.Timestamp;
            Property property;
            return entity.Properties.TryGetValue(name, out property) ? Typed(property.Type, property.Value) : null;
        }

        public static object Typed(string type, string value)
        {
            if (value == null) return null;
            switch (type)
            {
                case "Edm.Int32": return (long)int.Parse(value, CultureInfo.InvariantCulture);
                case "Edm.Int64": return long.Parse(value, CultureInfo.InvariantCulture);
                case "Edm.Double": return XmlConvert.ToDouble(value);
                case "Edm.Boolean": return XmlConvert.ToBoolean(value.ToLowerInvariant());
                case "Edm.DateTime": return XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Utc);
                case "Edm.Guid": return new Guid(value);
                case "Edm.Binary": return Convert.ToBase64String(Convert.FromBase64String(value));
                default: return value;
            }
        }

        private static object Literal(string token)
        {
            if (token.StartsWith("'")) return Unquote(token);
            if (token == "true" || token == "false") return token == "true";
            if (token.StartsWith("datetime'")) return XmlConvert.ToDateTime(Unquote(token.Substring(8)), XmlDateTimeSerializationMode.Utc);
            if (token.StartsWith("guid'")) return new Guid(Unquote(token.Substring(4)));
            if (token.StartsWith("X'") || token.StartsWith("binary'"))
            {
                var hex = Unquote(token.Substring(token.IndexOf('\'')));
                var bytes = new byte[hex.Length / 2];
                for (var i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
                return Convert.ToBase64String(bytes);
            }
            if (token.Length > 0 && (char.IsDigit(token[0]) || token[0] == '-' || token[0] == '.'))
            {
                var number = token.TrimEnd('L', 'l', 'D', 'd', 'M', 'm');
                long integer;
                if (!number.Contains(".") && !number.Contains("E") && !number.Contains("e") && long.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
                    return integer;
                return double.Parse(number, CultureInfo.InvariantCulture);
            }
            return null;
        }

        private static string Unquote(string quoted)
        {
            return quoted.Substring(1, quoted.Length - 2).Replace("''", "'");
        }

        private static bool Compare(object left, string op, object right)
        {
            if (left == null || right == null)
                return op == "eq" ? left == right : op == "ne" && left != right;

            int order;
            if (left is long && right is double) order = ((double)(long)left).CompareTo(right);
            else if (left is double && right is long) order = ((double)left).CompareTo((double)(long)right);
            else if (left.GetType() != right.GetType()) return op == "ne";
            else if (left is string) order = string.CompareOrdinal((string)left, (string)right);
            else order = ((IComparable)left).CompareTo(right);

            switch (op)
            {
                case "eq": return order == 0;
                case "ne": return order != 0;
                case "gt": return order > 0;
                case "ge": return order >= 0;
                case "lt": return order < 0;
                case "le": return order <= 0;
                default: throw new ServiceException(400, "InvalidInput", "Unknown operator in the filter: " + op);
            }
        }
    }
}
