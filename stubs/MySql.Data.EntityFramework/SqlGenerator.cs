// Stand-in for the SQL generation of MySQL Connector/NET's EF6 provider (MySql.Data.EntityFramework), which no
// registry here serves: turns EF6 command trees into one MySqlCommand of MySQL/MariaDB SQL, every value a
// parameter and every identifier in backticks. Each relational operator is merged into the SELECT being built
// while SQL allows it, else that SELECT becomes a derived table; rows are kept as records of column SQL.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;

namespace MySql.Data.EntityFramework
{
    internal sealed class SqlGenerator
    {
        // The value of an entity or row: its members by name, in member order; the leaves are SQL text.
        private sealed class Rec : List<KeyValuePair<string, object>>
        {
            public object this[string name] => this.First(f => f.Key == name).Value;
            public void Add(string name, object value) => Add(new KeyValuePair<string, object>(name, value));
        }

        // One SELECT under construction. Plain: only a FROM (a table, join or derived table), Row its columns.
        private sealed class Select
        {
            public string From, Limit, Offset;
            public readonly List<string> Where = new List<string>();
            public List<string> GroupBy, OrderBy;
            public bool Distinct, Plain = true, Join;
            public object Row;
            public bool Paged => Limit != null || Offset != null;
        }

        private static readonly Dictionary<string, string> Functions = new Dictionary<string, string>
        {
            { "ToLower", "LOWER" }, { "ToUpper", "UPPER" }, { "Trim", "TRIM" }, { "LTrim", "LTRIM" }, { "RTrim", "RTRIM" },
            { "Length", "CHAR_LENGTH" }, { "IndexOf", "LOCATE" }, { "Substring", "SUBSTRING" }, { "Concat", "CONCAT" },
            { "Replace", "REPLACE" }, { "Reverse", "REVERSE" }, { "Left", "LEFT" }, { "Right", "RIGHT" },
            { "Year", "YEAR" }, { "Month", "MONTH" }, { "Day", "DAYOFMONTH" }, { "DayOfYear", "DAYOFYEAR" },
            { "Hour", "HOUR" }, { "Minute", "MINUTE" }, { "Second", "SECOND" }, { "TruncateTime", "DATE" },
            { "CurrentDateTime", "NOW" }, { "CurrentUtcDateTime", "UTC_TIMESTAMP" }, { "NewGuid", "UUID" },
            { "Abs", "ABS" }, { "Ceiling", "CEILING" }, { "Floor", "FLOOR" }, { "Round", "ROUND" }, { "Power", "POW" },
            { "Truncate", "TRUNCATE" }, { "Count", "COUNT" }, { "BigCount", "COUNT" }, { "Max", "MAX" }, { "Min", "MIN" },
            { "Sum", "SUM" }, { "Avg", "AVG" },
        };

        private readonly MySqlCommand command = new MySqlCommand();
        private readonly Dictionary<string, object> vars = new Dictionary<string, object>();
        private readonly Dictionary<DbExpression, string> constants = new Dictionary<DbExpression, string>();
        private int aliases;

        public static MySqlCommand CreateCommand(DbCommandTree tree)
        {
            var gen = new SqlGenerator();
            var command = gen.command;
            foreach (var p in tree.Parameters) command.Parameters.Add(Parameter(p.Key, p.Value, null));
            switch (tree)
            {
                case DbQueryCommandTree q: command.CommandText = gen.Render(gen.Relation(q.Query)); break;
                case DbInsertCommandTree i: command.CommandText = gen.Insert(i); break;
                case DbUpdateCommandTree u: command.CommandText = gen.Update(u); break;
                case DbDeleteCommandTree d:
                    command.CommandText = "DELETE FROM " + gen.Target(d.Target) + " WHERE " + gen.Sql(d.Predicate);
                    break;
                case DbFunctionCommandTree f:
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = f.EdmFunction.StoreFunctionNameAttribute ?? f.EdmFunction.Name;
                    break;
                default: throw new NotSupportedException("The MySQL provider cannot run a " + tree.GetType().Name + ".");
            }
            return command;
        }

        private static MySqlParameter Parameter(string name, TypeUsage type, object value)
        {
            var p = new MySqlParameter { ParameterName = name };
            var kind = Kind(type);
            if (kind != null) p.DbType = DbTypes[kind.Value];
            if (value is Enum) value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            if (value != null) p.Value = value;
            return p;
        }

        private static readonly Dictionary<PrimitiveTypeKind, DbType> DbTypes = new Dictionary<PrimitiveTypeKind, DbType>
        {
            { PrimitiveTypeKind.Binary, DbType.Binary }, { PrimitiveTypeKind.Boolean, DbType.Boolean }, { PrimitiveTypeKind.Byte, DbType.Byte }, { PrimitiveTypeKind.DateTime, DbType.DateTime },
            { PrimitiveTypeKind.Decimal, DbType.Decimal }, { PrimitiveTypeKind.Double, DbType.Double },
            { PrimitiveTypeKind.Guid, DbType.Guid }, { PrimitiveTypeKind.Single, DbType.Single },
            { PrimitiveTypeKind.SByte, DbType.SByte }, { PrimitiveTypeKind.Int16, DbType.Int16 },
            { PrimitiveTypeKind.Int32, DbType.Int32 }, { PrimitiveTypeKind.Int64, DbType.Int64 },
            { PrimitiveTypeKind.String, DbType.String }, { PrimitiveTypeKind.Time, DbType.Time },
            { PrimitiveTypeKind.DateTimeOffset, DbType.DateTimeOffset },
        };

        internal static PrimitiveTypeKind? Kind(TypeUsage type) =>
            type.EdmType is PrimitiveType p ? p.PrimitiveTypeKind
            : type.EdmType is EnumType e ? e.UnderlyingType.PrimitiveTypeKind : (PrimitiveTypeKind?)null;

        private static string Quote(string name) => "`" + name.Replace("`", "``") + "`";

        private string Alias(string kind) => Quote(kind + ++aliases);

        private T With<T>(string name, object row, Func<T> f)
        {
            var had = vars.TryGetValue(name, out var old);
            vars[name] = row;
            try { return f(); }
            finally { if (had) vars[name] = old; else vars.Remove(name); }
        }

        // ---- relational operators -------------------------------------------------------------------

        private Select Relation(DbExpression e)
        {
            switch (e)
            {
                case DbScanExpression scan:
                {
                    var alias = Alias("Extent");
                    return new Select { From = Table(scan.Target) + " AS " + alias, Row = Columns(scan.Target, alias + ".") };
                }
                case DbFilterExpression f:
                {
                    var s = Input(f.Input.Expression, x => x.GroupBy != null || x.Distinct || x.Paged);
                    s.Where.Add(With(f.Input.VariableName, s.Row, () => Sql(f.Predicate)));
                    s.Plain = false;
                    return s;
                }
                case DbProjectExpression p:
                {
                    var s = Input(p.Input.Expression, x => x.Distinct);
                    s.Row = With(p.Input.VariableName, s.Row, () => Value(p.Projection));
                    s.Plain = false;
                    return s;
                }
                case DbSortExpression o:
                {
                    var s = Input(o.Input.Expression, x => x.Distinct || x.Paged);
                    s.OrderBy = With(o.Input.VariableName, s.Row, () => Order(o.SortOrder));
                    s.Plain = false;
                    return s;
                }
                case DbSkipExpression k:
                {
                    var s = Input(k.Input.Expression, x => x.Distinct || x.Paged);
                    s.OrderBy = With(k.Input.VariableName, s.Row, () => Order(k.SortOrder));
                    s.Offset = Sql(k.Count);
                    s.Plain = false;
                    return s;
                }
                case DbLimitExpression l:
                {
                    var s = Input(l.Argument, x => x.Limit != null);
                    s.Limit = Sql(l.Limit);
                    s.Plain = false;
                    return s;
                }
                case DbDistinctExpression d:
                {
                    var s = Input(d.Argument, x => x.Paged || x.OrderBy != null);
                    s.Distinct = true;
                    s.Plain = false;
                    return s;
                }
                case DbGroupByExpression g: return GroupBy(g);
                case DbJoinExpression j:
                {
                    if (j.ExpressionKind == DbExpressionKind.FullOuterJoin)
                        throw new NotSupportedException("MySQL has no FULL OUTER JOIN.");
                    var left = FromItem(j.Left.Expression);
                    var right = FromItem(j.Right.Expression);
                    var on = With(j.Left.VariableName, left.Row, () => With(j.Right.VariableName, right.Row, () => Sql(j.JoinCondition)));
                    var kind = j.ExpressionKind == DbExpressionKind.InnerJoin ? " INNER JOIN " : " LEFT OUTER JOIN ";
                    return new Select
                    {
                        From = left.From + kind + right.From + " ON " + on, Join = true,
                        Row = new Rec { { j.Left.VariableName, left.Row }, { j.Right.VariableName, right.Row } },
                    };
                }
                case DbCrossJoinExpression c:
                {
                    var row = new Rec();
                    var from = c.Inputs.Select(b => { var s = FromItem(b.Expression); row.Add(b.VariableName, s.Row); return s.From; }).ToList();
                    return new Select { From = string.Join(" CROSS JOIN ", from), Row = row, Join = true };
                }
                case DbUnionAllExpression _:
                case DbIntersectExpression _:
                case DbExceptExpression _:
                {
                    var b = (DbBinaryExpression)e;
                    var left = Relation(b.Left);
                    var names = Names(left.Row);
                    var op = e is DbUnionAllExpression ? " UNION ALL " : e is DbIntersectExpression ? " INTERSECT " : " EXCEPT ";
                    var alias = Alias("UnionAll");
                    return new Select
                    {
                        From = "((" + Render(left, names) + ")" + op + "(" + Render(Relation(b.Right), names) + ")) AS " + alias,
                        Row = Rebase(left.Row, alias + ".", new Queue<string>(names)),
                    };
                }
                case DbNewInstanceExpression n when n.Arguments.Count == 1:
                    return new Select { From = "(SELECT 1 AS `X`) AS " + Alias("SingleRowTable"), Row = Value(n.Arguments[0]), Plain = false };
                case DbApplyExpression _:
                    throw new NotSupportedException("MariaDB has neither APPLY nor LATERAL; this query needs another LINQ form.");
                default:
                    throw new NotSupportedException("The MySQL provider cannot translate " + e.ExpressionKind + ".");
            }
        }

        private Select Input(DbExpression e, Func<Select, bool> mustWrap)
        {
            var s = Relation(e);
            return mustWrap(s) ? Wrap(s) : s;
        }

        private Select FromItem(DbExpression e)
        {
            var s = Relation(e);
            if (!s.Plain) s = Wrap(s);
            if (s.Join) s.From = "(" + s.From + ")";
            return s;
        }

        private Select Wrap(Select s)
        {
            var names = Names(s.Row);
            var alias = Alias("Project");
            return new Select { From = "(" + Render(s, names) + ") AS " + alias, Row = Rebase(s.Row, alias + ".", new Queue<string>(names)) };
        }

        private Select GroupBy(DbGroupByExpression g)
        {
            var s = Input(g.Input.Expression, x => x.GroupBy != null || x.Distinct || x.Paged);
            var names = ((RowType)((CollectionType)g.ResultType.EdmType).TypeUsage.EdmType).Properties;
            var row = new Rec();
            s.GroupBy = new List<string>();
            With(g.Input.VariableName, s.Row, () => With(g.Input.GroupVariableName, s.Row, () =>
            {
                foreach (var key in g.Keys)
                {
                    var sql = Sql(key);
                    if (!IsConstant(key)) s.GroupBy.Add(sql);
                    row.Add(names[row.Count].Name, sql);
                }
                foreach (DbFunctionAggregate a in g.Aggregates)
                    row.Add(names[row.Count].Name, Functions[a.Function.Name] + "(" + (a.Distinct ? "DISTINCT " : "")
                        + string.Join(", ", a.Arguments.Select(Sql)) + ")");
                return 0;
            }));
            if (s.GroupBy.Count == 0 && g.Keys.Count > 0) s.GroupBy.Add("NULL");
            s.Row = row;
            s.OrderBy = null;
            s.Plain = false;
            return s;
        }

        private List<string> Order(IList<DbSortClause> keys) =>
            keys.Where(k => !IsConstant(k.Expression)).Select(k => Sql(k.Expression) + (k.Ascending ? " ASC" : " DESC")).ToList();

        // A constant or parameter would be read as a column position in ORDER BY / GROUP BY.
        private static bool IsConstant(DbExpression e) =>
            e is DbConstantExpression || e is DbNullExpression || e is DbParameterReferenceExpression;

        private string Render(Select s, List<string> names = null)
        {
            var leaves = Leaves(s.Row, "C1").ToList();
            names = names ?? Names(s.Row);
            var sql = new StringBuilder("SELECT ");
            if (s.Distinct) sql.Append("DISTINCT ");
            sql.Append(leaves.Count == 0 ? "1 AS `C1`" : string.Join(", ", leaves.Select((l, i) => l.Value + " AS " + Quote(names[i]))));
            sql.Append(" FROM ").Append(s.From);
            if (s.Where.Count > 0) sql.Append(" WHERE ").Append(string.Join(" AND ", s.Where));
            if (s.GroupBy?.Count > 0) sql.Append(" GROUP BY ").Append(string.Join(", ", s.GroupBy));
            if (s.OrderBy?.Count > 0) sql.Append(" ORDER BY ").Append(string.Join(", ", s.OrderBy));
            if (s.Paged) sql.Append(" LIMIT ").Append(s.Limit ?? "18446744073709551615");
            if (s.Offset != null) sql.Append(" OFFSET ").Append(s.Offset);
            return sql.ToString();
        }

        private static IEnumerable<KeyValuePair<string, string>> Leaves(object row, string name) =>
            row is Rec r ? r.SelectMany(f => Leaves(f.Value, f.Key)) : new[] { new KeyValuePair<string, string>(name, (string)row) };

        // Column names for a row's leaves: unique (MySQL compares them case-insensitively) and within 64 characters.
        private static List<string> Names(object row)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return Leaves(row, "C1").Select(l =>
            {
                var name = l.Key.Length > 56 ? l.Key.Substring(0, 56) : l.Key;
                var unique = name;
                for (var i = 1; !seen.Add(unique); i++) unique = name + "_" + i;
                return unique;
            }).ToList();
        }

        private static object Rebase(object row, string prefix, Queue<string> names)
        {
            if (!(row is Rec r)) return prefix + Quote(names.Dequeue());
            var rebased = new Rec();
            foreach (var f in r) rebased.Add(f.Key, Rebase(f.Value, prefix, names));
            return rebased;
        }

        private static string Table(EntitySetBase set)
        {
            var es = (EntitySet)set;
            return string.IsNullOrEmpty(es.DefiningQuery) ? Quote(es.Table ?? es.Name) : "(" + es.DefiningQuery + ")";
        }

        private static Rec Columns(EntitySetBase set, string prefix)
        {
            var row = new Rec();
            foreach (var p in ((EntityType)set.ElementType).Properties) row.Add(p.Name, prefix + Quote(p.Name));
            return row;
        }

        // ---- scalar expressions ---------------------------------------------------------------------

        private object Value(DbExpression e)
        {
            switch (e)
            {
                case DbVariableReferenceExpression v: return vars[v.VariableName];
                case DbPropertyExpression p: return ((Rec)Value(p.Instance))[p.Property.Name];
                case DbNewInstanceExpression n when !(n.ResultType.EdmType is CollectionType):
                {
                    var row = new Rec();
                    var members = ((StructuralType)n.ResultType.EdmType).Members.OfType<EdmProperty>().ToList();
                    for (var i = 0; i < n.Arguments.Count; i++) row.Add(members[i].Name, Value(n.Arguments[i]));
                    return row;
                }
                default: return Sql(e);
            }
        }

        private string Sql(DbExpression e)
        {
            switch (e)
            {
                case DbConstantExpression c:
                    if (!constants.TryGetValue(c, out var name))
                    {
                        constants[c] = name = "@gp" + constants.Count;
                        command.Parameters.Add(Parameter(name, c.ResultType, c.Value));
                    }
                    return name;
                case DbNullExpression _: return "NULL";
                case DbParameterReferenceExpression p: return "@" + p.ParameterName;
                case DbVariableReferenceExpression _:
                case DbPropertyExpression _:
                    return Value(e) as string ?? throw new NotSupportedException("The MySQL provider cannot use a whole row as a value.");
                case DbComparisonExpression c: return "(" + Sql(c.Left) + Comparison(c.ExpressionKind) + Sql(c.Right) + ")";
                case DbAndExpression a: return "(" + Sql(a.Left) + " AND " + Sql(a.Right) + ")";
                case DbOrExpression o: return "(" + Sql(o.Left) + " OR " + Sql(o.Right) + ")";
                case DbNotExpression n: return "(NOT " + Sql(n.Argument) + ")";
                case DbIsNullExpression n: return "(" + Sql(n.Argument) + " IS NULL)";
                case DbArithmeticExpression a: return Arithmetic(a);
                case DbCaseExpression c:
                    return "(CASE" + string.Concat(c.When.Select((w, i) => " WHEN " + Sql(w) + " THEN " + Sql(c.Then[i])))
                        + " ELSE " + Sql(c.Else) + " END)";
                case DbCastExpression c:
                    return Kind(c.Argument.ResultType) == Kind(c.ResultType) ? Sql(c.Argument) : Cast(Sql(c.Argument), c.ResultType);
                case DbLikeExpression l:
                    return "(" + Sql(l.Argument) + " LIKE " + Sql(l.Pattern) + (l.Escape is DbNullExpression ? "" : " ESCAPE " + Sql(l.Escape)) + ")";
                case DbInExpression i:
                    return i.List.Count == 0 ? "(1 = 0)" : "(" + Sql(i.Item) + " IN (" + string.Join(", ", i.List.Select(Sql)) + "))";
                case DbFunctionExpression f: return Function(f);
                case DbIsEmptyExpression ie:
                {
                    var s = Relation(ie.Argument);
                    if (!s.Distinct && s.GroupBy == null) s.Row = "1";
                    return "(NOT EXISTS (" + Render(s) + "))";
                }
                case DbElementExpression el: return "(" + Render(Relation(el.Argument)) + ")";
                default: throw new NotSupportedException("The MySQL provider cannot translate " + e.ExpressionKind + ".");
            }
        }

        private static string Comparison(DbExpressionKind kind)
        {
            switch (kind)
            {
                case DbExpressionKind.Equals: return " = ";
                case DbExpressionKind.NotEquals: return " <> ";
                case DbExpressionKind.GreaterThan: return " > ";
                case DbExpressionKind.GreaterThanOrEquals: return " >= ";
                case DbExpressionKind.LessThan: return " < ";
                default: return " <= ";
            }
        }

        private string Arithmetic(DbArithmeticExpression a)
        {
            if (a.ExpressionKind == DbExpressionKind.UnaryMinus) return "(-" + Sql(a.Arguments[0]) + ")";
            var kind = Kind(a.ResultType);
            var integer = kind == PrimitiveTypeKind.Byte || kind == PrimitiveTypeKind.SByte || kind == PrimitiveTypeKind.Int16
                || kind == PrimitiveTypeKind.Int32 || kind == PrimitiveTypeKind.Int64;
            var op = a.ExpressionKind == DbExpressionKind.Plus ? " + " : a.ExpressionKind == DbExpressionKind.Minus ? " - "
                : a.ExpressionKind == DbExpressionKind.Multiply ? " * " : a.ExpressionKind == DbExpressionKind.Modulo ? " % "
                : integer ? " DIV " : " / ";
            return "(" + Sql(a.Arguments[0]) + op + Sql(a.Arguments[1]) + ")";
        }

        private static string Cast(string arg, TypeUsage type)
        {
            switch (Kind(type))
            {
                case PrimitiveTypeKind.Boolean: return "(" + arg + " <> 0)";
                case PrimitiveTypeKind.Byte: return "CAST(" + arg + " AS UNSIGNED)";
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16:
                case PrimitiveTypeKind.Int32:
                case PrimitiveTypeKind.Int64: return "CAST(" + arg + " AS SIGNED)";
                case PrimitiveTypeKind.Decimal:
                    var p = type.Facets.TryGetValue("Precision", false, out var pf) && pf.Value is byte pb ? pb : 65;
                    var s = type.Facets.TryGetValue("Scale", false, out var sf) && sf.Value is byte sb ? sb : 30;
                    return "CAST(" + arg + " AS DECIMAL(" + p + ", " + s + "))";
                case PrimitiveTypeKind.Single:
                case PrimitiveTypeKind.Double: return "CAST(" + arg + " AS DOUBLE)";
                case PrimitiveTypeKind.String: return "CAST(" + arg + " AS CHAR)";
                case PrimitiveTypeKind.DateTime: return "CAST(" + arg + " AS DATETIME)";
                case PrimitiveTypeKind.Time: return "CAST(" + arg + " AS TIME)";
                default: return arg;
            }
        }

        private string Function(DbFunctionExpression f)
        {
            var fn = f.Function;
            var args = f.Arguments.Select(Sql).ToList();
            if (fn.NamespaceName != "Edm")
                return (fn.StoreFunctionNameAttribute ?? fn.Name) + (fn.NiladicFunctionAttribute ? "" : "(" + string.Join(", ", args) + ")");
            if (fn.Name == "Millisecond") return "(MICROSECOND(" + args[0] + ") DIV 1000)";
            // Canonical functions absent from Functions throw here, among them the date arithmetic
            // ones such as AddDays and DiffDays, which Connector/NET's generator translates.
            if (!Functions.TryGetValue(fn.Name, out var name))
                throw new NotSupportedException("The MySQL provider cannot translate the function " + fn.FullName + ".");
            return name + "(" + string.Join(", ", args) + ")";
        }

        // ---- INSERT / UPDATE / DELETE ---------------------------------------------------------------

        private EntitySetBase targetSet;

        private string Target(DbExpressionBinding target)
        {
            targetSet = ((DbScanExpression)target.Expression).Target;
            vars[target.VariableName] = Columns(targetSet, "");
            return Table(targetSet);
        }

        private string Insert(DbInsertCommandTree t)
        {
            var table = Target(t.Target);
            var sets = t.SetClauses.Cast<DbSetClause>().ToList();
            var sql = "INSERT INTO " + table + " (" + string.Join(", ", sets.Select(c => Sql(c.Property)))
                + ") VALUES (" + string.Join(", ", sets.Select(c => Sql(c.Value))) + ")";
            if (t.Returning == null) return sql;
            // The row just written: by the key values given, else by the key MySQL generated.
            var keys = targetSet.ElementType.KeyMembers.Select(k => Quote(k.Name) + " = "
                + (sets.FirstOrDefault(c => ((DbPropertyExpression)c.Property).Property.Name == k.Name) is DbSetClause set
                    ? Sql(set.Value) : "LAST_INSERT_ID()"));
            return sql + ";\n" + Returning(t.Returning, table, keys);
        }

        private string Update(DbUpdateCommandTree t)
        {
            var table = Target(t.Target);
            var sets = t.SetClauses.Cast<DbSetClause>().Select(c => Sql(c.Property) + " = " + Sql(c.Value)).ToList();
            if (sets.Count == 0) sets.Add(Quote(targetSet.ElementType.KeyMembers[0].Name) + " = " + Quote(targetSet.ElementType.KeyMembers[0].Name));
            var sql = "UPDATE " + table + " SET " + string.Join(", ", sets) + " WHERE " + Sql(t.Predicate);
            return t.Returning == null ? sql : sql + ";\n" + Returning(t.Returning, table, KeyTests(t.Predicate));
        }

        // The key comparisons among the ANDed tests of an update's predicate (the others check original values).
        private IEnumerable<string> KeyTests(DbExpression predicate) =>
            predicate is DbAndExpression a ? KeyTests(a.Left).Concat(KeyTests(a.Right))
            : predicate is DbComparisonExpression c && c.Left is DbPropertyExpression p && targetSet.ElementType.KeyMembers.Contains(p.Property.Name)
                ? new[] { Sql(c) } : Enumerable.Empty<string>();

        private string Returning(DbExpression returning, string table, IEnumerable<string> keys) =>
            "SELECT " + string.Join(", ", Leaves(Value(returning), "C1").Select(l => l.Value + " AS " + Quote(l.Key)))
            + " FROM " + table + " WHERE ROW_COUNT() > 0 AND " + string.Join(" AND ", keys);
    }
}
