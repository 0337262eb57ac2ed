// Stand-in for Kendo.Mvc (Telerik UI for ASP.NET MVC), which is commercial and not served here:
// the sort and filter descriptors of a grid request, read from the wire format the Kendo grid posts
// (sort=Name-asc~Age-desc, filter=(Name~contains~'abc'~or~Name~eq~'x')~and~Age~gt~3) and turned into
// LINQ expressions that both LINQ to Objects and Entity Framework run.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace Kendo.Mvc
{
    public class SortDescriptor
    {
        public string Member { get; set; }

        public ListSortDirection SortDirection { get; set; }
    }

    public interface IFilterDescriptor
    {
        /// <summary>The boolean test of one item; instance is the item.</summary>
        Expression CreateFilterExpression(Expression instance);
    }

    /// <summary>
    /// Kendo's FilterOperator also has IsContainedIn, between Contains and DoesNotContain, and this
    /// stub does not. The parser's test filterOperator &lt; FilterOperator.IsNull depends on this
    /// enum's own order, so a new member must go in the right group: before IsNull if it needs a
    /// value, from IsNull on if the value is optional.
    /// </summary>
    public enum FilterOperator
    {
        IsLessThan, IsLessThanOrEqualTo, IsEqualTo, IsNotEqualTo, IsGreaterThanOrEqualTo, IsGreaterThan,
        StartsWith, EndsWith, Contains, DoesNotContain,
        IsNull, IsNotNull, IsEmpty, IsNotEmpty, IsNullOrEmpty, IsNotNullOrEmpty
    }

    public enum FilterCompositionLogicalOperator { And, Or }

    public class CompositeFilterDescriptor : IFilterDescriptor
    {
        public FilterCompositionLogicalOperator LogicalOperator { get; set; }

        public IList<IFilterDescriptor> FilterDescriptors { get; set; } = new List<IFilterDescriptor>();

        public Expression CreateFilterExpression(Expression instance)
        {
            var parts = FilterDescriptors.Select(f => f.CreateFilterExpression(instance));
            return LogicalOperator == FilterCompositionLogicalOperator.And
                ? parts.Aggregate(Expression.AndAlso)
                : parts.Aggregate(Expression.OrElse);
        }
    }

    /// <summary>
    /// One test of a member against a value. Text is compared without regard to case (ToLower on
    /// both sides, which Entity Framework turns into LOWER); the value is converted to the member's
    /// type and read from a field, so Entity Framework sends it as a parameter.
    /// </summary>
    public class FilterDescriptor : IFilterDescriptor
    {
        public string Member { get; set; }

        public FilterOperator Operator { get; set; }

        public object Value { get; set; }

        public Expression CreateFilterExpression(Expression instance)
        {
            Expression member = Member.Split('.').Aggregate(instance, Expression.PropertyOrField);
            Type type = member.Type;
            Expression isNull = !type.IsValueType || Nullable.GetUnderlyingType(type) != null
                ? Expression.Equal(member, Expression.Constant(null, type))
                : (Expression)Expression.Constant(false);
            Expression isEmpty = type == typeof(string) ? Expression.Equal(member, Expression.Constant("")) : (Expression)Expression.Constant(false);

            switch (Operator)
            {
                case FilterOperator.IsNull: return isNull;
                case FilterOperator.IsNotNull: return Expression.Not(isNull);
                case FilterOperator.IsEmpty: return isEmpty;
                case FilterOperator.IsNotEmpty: return Expression.Not(isEmpty);
                case FilterOperator.IsNullOrEmpty: return Expression.OrElse(isNull, isEmpty);
                case FilterOperator.IsNotNullOrEmpty: return Expression.Not(Expression.OrElse(isNull, isEmpty));
            }
            if (Value == null && (Operator == FilterOperator.IsEqualTo || Operator == FilterOperator.IsNotEqualTo))
            {
                return Operator == FilterOperator.IsEqualTo ? isNull : Expression.Not(isNull);
            }
            return type == typeof(string) ? TextTest(member, isNull) : ValueTest(member);
        }

        private Expression TextTest(Expression member, Expression isNull)
        {
            var lower = Expression.Call(member, "ToLower", Type.EmptyTypes);
            var value = Parameter(Convert.ToString(Value, CultureInfo.InvariantCulture).ToLower(), typeof(string));
            Expression compare = Expression.Call(typeof(string), "Compare", Type.EmptyTypes, lower, value);
            Expression zero = Expression.Constant(0);
            Expression test;
            switch (Operator)
            {
                case FilterOperator.StartsWith: test = Expression.Call(lower, "StartsWith", Type.EmptyTypes, value); break;
                case FilterOperator.EndsWith: test = Expression.Call(lower, "EndsWith", Type.EmptyTypes, value); break;
                case FilterOperator.Contains:
                case FilterOperator.DoesNotContain: test = Expression.Call(lower, "Contains", Type.EmptyTypes, value); break;
                case FilterOperator.IsEqualTo:
                case FilterOperator.IsNotEqualTo: test = Expression.Equal(lower, value); break;
                case FilterOperator.IsLessThan: test = Expression.LessThan(compare, zero); break;
                case FilterOperator.IsLessThanOrEqualTo: test = Expression.LessThanOrEqual(compare, zero); break;
                case FilterOperator.IsGreaterThan: test = Expression.GreaterThan(compare, zero); break;
                default: test = Expression.GreaterThanOrEqual(compare, zero); break;
            }
            test = Expression.AndAlso(Expression.Not(isNull), test);
            return Operator == FilterOperator.DoesNotContain || Operator == FilterOperator.IsNotEqualTo ? Expression.Not(test) : test;
        }

        private Expression ValueTest(Expression member)
        {
            Type type = member.Type;
            Type plain = Nullable.GetUnderlyingType(type) ?? type;
            Expression value = Parameter(ConvertTo(Value, plain), type);
            if (plain.IsEnum)
            {
                // Expression trees compare enums through their underlying number, as C# does.
                Type number = Enum.GetUnderlyingType(plain);
                number = type == plain ? number : typeof(Nullable<>).MakeGenericType(number);
                member = Expression.Convert(member, number);
                value = Expression.Convert(value, number);
            }
            switch (Operator)
            {
                case FilterOperator.IsEqualTo: return Expression.Equal(member, value);
                case FilterOperator.IsNotEqualTo: return Expression.NotEqual(member, value);
                case FilterOperator.IsLessThan: return Expression.LessThan(member, value);
                case FilterOperator.IsLessThanOrEqualTo: return Expression.LessThanOrEqual(member, value);
                case FilterOperator.IsGreaterThan: return Expression.GreaterThan(member, value);
                case FilterOperator.IsGreaterThanOrEqualTo: return Expression.GreaterThanOrEqual(member, value);
            }
            throw new NotSupportedException($"Filter '{Operator}' needs a text member; '{Member}' is {type.Name}.");
        }

        private static object ConvertTo(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            if (type.IsEnum)
            {
                return value is string name
                    ? Enum.Parse(type, name, true)
                    : Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
            }
            if (type == typeof(Guid)) return Guid.Parse(value.ToString());
            if (type == typeof(DateTimeOffset)) return new DateTimeOffset(Convert.ToDateTime(value, CultureInfo.InvariantCulture));
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>The value as a field read, the form a C# closure gives.</summary>
        private static Expression Parameter(object value, Type type)
        {
            var holder = Activator.CreateInstance(typeof(ValueHolder<>).MakeGenericType(type), value);
            return Expression.Field(Expression.Constant(holder), "Value");
        }

        private class ValueHolder<T>
        {
            public readonly T Value;

            public ValueHolder(T value) { Value = value; }
        }
    }

    /// <summary>Reads the sort and filter fields of a grid request.</summary>
    internal static class DescriptorParser
    {
        private static readonly Dictionary<string, FilterOperator> Operators = new Dictionary<string, FilterOperator>(StringComparer.OrdinalIgnoreCase)
        {
            ["eq"] = FilterOperator.IsEqualTo, ["neq"] = FilterOperator.IsNotEqualTo,
            ["lt"] = FilterOperator.IsLessThan, ["lte"] = FilterOperator.IsLessThanOrEqualTo,
            ["gt"] = FilterOperator.IsGreaterThan, ["gte"] = FilterOperator.IsGreaterThanOrEqualTo,
            ["startswith"] = FilterOperator.StartsWith, ["endswith"] = FilterOperator.EndsWith,
            ["contains"] = FilterOperator.Contains, ["doesnotcontain"] = FilterOperator.DoesNotContain,
            ["isnull"] = FilterOperator.IsNull, ["isnotnull"] = FilterOperator.IsNotNull,
            ["isempty"] = FilterOperator.IsEmpty, ["isnotempty"] = FilterOperator.IsNotEmpty,
            ["isnullorempty"] = FilterOperator.IsNullOrEmpty, ["isnotnullorempty"] = FilterOperator.IsNotNullOrEmpty,
        };

        /// <summary>"Name-asc~Age-desc".</summary>
        public static IList<SortDescriptor> ParseSorts(string text)
        {
            return (text ?? "").Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries).Select(s =>
            {
                int dash = s.LastIndexOf('-');
                return new SortDescriptor
                {
                    Member = dash < 0 ? s : s.Substring(0, dash),
                    SortDirection = dash >= 0 && s.Substring(dash + 1) == "desc" ? ListSortDirection.Descending : ListSortDirection.Ascending
                };
            }).ToList();
        }

        /// <summary>
        /// "Name~contains~'abc'~and~Age~gt~3": tests are member~operator~value, joined by ~and~ / ~or~
        /// (and binds first), grouped in parentheses. Values: 'text' ('' is a quote), numbers,
        /// true/false, null, datetime'yyyy-MM-ddTHH-mm-ss'.
        /// </summary>
        public static IList<IFilterDescriptor> ParseFilters(string text)
        {
            var filters = new List<IFilterDescriptor>();
            if (!string.IsNullOrEmpty(text))
            {
                var tokens = new Tokens(text);
                filters.Add(tokens.Either());
            }
            return filters;
        }

        private class Tokens
        {
            private readonly string _text;
            private int _pos;

            public Tokens(string text) { _text = text; }

            public IFilterDescriptor Either() => Join("or", All, FilterCompositionLogicalOperator.Or);

            private IFilterDescriptor All() => Join("and", Test, FilterCompositionLogicalOperator.And);

            private IFilterDescriptor Join(string word, Func<IFilterDescriptor> next, FilterCompositionLogicalOperator logic)
            {
                var parts = new List<IFilterDescriptor> { next() };
                while (PeekWord() == word)
                {
                    ReadWord();
                    parts.Add(next());
                }
                return parts.Count == 1 ? parts[0] : new CompositeFilterDescriptor { LogicalOperator = logic, FilterDescriptors = parts };
            }

            private IFilterDescriptor Test()
            {
                SkipTilde();
                if (_pos < _text.Length && _text[_pos] == '(')
                {
                    _pos++;
                    var inner = Either();
                    SkipTilde();
                    if (_pos >= _text.Length || _text[_pos] != ')') throw new FormatException("Missing ')' in filter: " + _text);
                    _pos++;
                    return inner;
                }
                string member = ReadWord();
                string op = ReadWord();
                if (!Operators.TryGetValue(op, out var filterOperator)) throw new FormatException($"Unknown filter operator '{op}'.");
                var filter = new FilterDescriptor { Member = member, Operator = filterOperator };
                // The null and empty tests may come with or without a value.
                bool needsValue = filterOperator < FilterOperator.IsNull;
                string next = PeekWord();
                if (needsValue || next == "null" || next == "undefined" || next == "")
                {
                    filter.Value = ReadValue();
                }
                return filter;
            }

            private void SkipTilde()
            {
                if (_pos < _text.Length && _text[_pos] == '~') _pos++;
            }

            private string PeekWord()
            {
                int pos = _pos;
                string word = ReadWord();
                _pos = pos;
                return word;
            }

            private string ReadWord()
            {
                SkipTilde();
                int start = _pos;
                while (_pos < _text.Length && "~()'".IndexOf(_text[_pos]) < 0) _pos++;
                return _text.Substring(start, _pos - start);
            }

            private object ReadValue()
            {
                string word = ReadWord();
                if (_pos < _text.Length && _text[_pos] == '\'')
                {
                    string quoted = ReadQuoted();
                    return word == "datetime" ? ParseDate(quoted) : quoted;
                }
                switch (word)
                {
                    case "null":
                    case "undefined": return null;
                    case "true": return true;
                    case "false": return false;
                }
                return decimal.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : (object)word;
            }

            private string ReadQuoted()
            {
                var text = new System.Text.StringBuilder();
                for (_pos++; _pos < _text.Length; _pos++)
                {
                    if (_text[_pos] == '\'')
                    {
                        if (_pos + 1 < _text.Length && _text[_pos + 1] == '\'') _pos++;
                        else { _pos++; break; }
                    }
                    text.Append(_text[_pos]);
                }
                return text.ToString();
            }

            private static DateTime ParseDate(string text)
            {
                return DateTime.ParseExact(text, new[] { "yyyy-MM-ddTHH-mm-ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH-mm-ss.fff", "yyyy-MM-ddTHH:mm:ss.fff" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
        }
    }
}
