// Stand-in for SQL Server (see Program.cs): turns the T-SQL that the project sends, as ScriptDom
// parses it, into SQLite statements. Every table is named with its database, which the session
// attaches under that name.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>An error that reaches the client as SQL Server's error of that number.</summary>
class SqlError : Exception
{
    public SqlError(int number, string message) : base(message)
    {
        Number = number;
    }

    public int Number { get; }
}

class Translator
{
    private static readonly Regex DateText = new Regex(@"^\d{4}[-/]\d{1,2}[-/]\d{1,2}( \d{1,2}:\d{2}(:\d{2}([.:]\d{1,3})?)?)?$");
    private readonly string defaultDb;

    public Translator(string defaultDb)
    {
        this.defaultDb = defaultDb;
    }

    /// <summary>The databases that the translated statements name.</summary>
    public HashSet<string> Databases { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    public static string Lit(string text) => "'" + text.Replace("'", "''") + "'";

    public static bool IsDateText(string text) => DateText.IsMatch(text);

    /// <summary>Date text, as SQL Server reads it, in the one form that the stand-in stores and compares.</summary>
    public static string NormalizeDate(string text)
    {
        if (!IsDateText(text)) return text;
        int ms = text.LastIndexOf(':');
        if (ms > 16) text = text.Substring(0, ms) + "." + text.Substring(ms + 1);
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? Canonical(d) : text;
    }

    public static string Canonical(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    public string Table(SchemaObjectName name)
    {
        // The schema part of a name is ignored, so dbo.T and T in any other schema are one table,
        // unlike SQL Server.
        string db = name.DatabaseIdentifier?.Value ?? defaultDb;
        Databases.Add(db);
        switch (name.BaseIdentifier.Value.ToLowerInvariant())
        {
            case "sysobjects":
                // sysobjects and syscolumns expose only id and name here, and id is the table's
                // name rather than the numeric object id SQL Server gives.
                return $"(SELECT name COLLATE NOCASE AS id, name COLLATE NOCASE AS name FROM {Q(db)}.sqlite_master WHERE type IN ('table', 'view'))";
            case "syscolumns":
                return $"(SELECT m.name COLLATE NOCASE AS id, c.name COLLATE NOCASE AS name FROM {Q(db)}.sqlite_master AS m JOIN pragma_table_info(m.name, {Lit(db)}) AS c WHERE m.type = 'table')";
        }
        return Q(db) + "." + Q(name.BaseIdentifier.Value);
    }

    public string Query(QueryExpression query)
    {
        string sql;
        switch (query)
        {
            case QuerySpecification spec:
                sql = Specification(spec);
                break;
            case BinaryQueryExpression binary:
                string op = binary.BinaryQueryExpressionType switch
                {
                    BinaryQueryExpressionType.Union => binary.All ? "UNION ALL" : "UNION",
                    BinaryQueryExpressionType.Except => "EXCEPT",
                    _ => "INTERSECT"
                };
                sql = Query(binary.FirstQueryExpression) + " " + op + " " + Query(binary.SecondQueryExpression);
                break;
            case QueryParenthesisExpression parenthesis:
                sql = "SELECT * FROM (" + Query(parenthesis.QueryExpression) + ")";
                break;
            default:
                throw Unsupported(query);
        }
        if (query.OrderByClause != null)
        {
            sql += " ORDER BY " + string.Join(", ", query.OrderByClause.OrderByElements.Select(o =>
                Expr(o.Expression) + (o.SortOrder == SortOrder.Descending ? " DESC" : "")));
        }
        // TOP keeps only its row count: PERCENT and WITH TIES are not applied, so TOP 10 PERCENT
        // returns 10 rows.
        if (query is QuerySpecification { TopRowFilter: not null } top) sql += " LIMIT " + Expr(top.TopRowFilter.Expression);
        return sql;
    }

    private string Specification(QuerySpecification spec)
    {
        StringBuilder sql = new StringBuilder("SELECT ");
        if (spec.UniqueRowFilter == UniqueRowFilter.Distinct) sql.Append("DISTINCT ");
        sql.Append(string.Join(", ", spec.SelectElements.Select(SelectElement)));
        if (spec.FromClause != null) sql.Append(" FROM ").Append(string.Join(", ", spec.FromClause.TableReferences.Select(TableReference)));
        if (spec.WhereClause != null) sql.Append(" WHERE ").Append(Bool(spec.WhereClause.SearchCondition));
        if (spec.GroupByClause != null)
        {
            sql.Append(" GROUP BY ").Append(string.Join(", ", spec.GroupByClause.GroupingSpecifications
                .Select(g => Expr(((ExpressionGroupingSpecification)g).Expression))));
        }
        if (spec.HavingClause != null) sql.Append(" HAVING ").Append(Bool(spec.HavingClause.SearchCondition));
        return sql.ToString();
    }

    private string SelectElement(SelectElement element)
    {
        switch (element)
        {
            case SelectStarExpression star:
                return star.Qualifier == null ? "*" : Q(star.Qualifier.Identifiers.Last().Value) + ".*";
            case SelectScalarExpression scalar:
                string expr = Expr(scalar.Expression);
                if (scalar.ColumnName != null) return expr + " AS " + Q(scalar.ColumnName.Value);
                // SQL Server gives an expression with no alias no name.
                return scalar.Expression is ColumnReferenceExpression ? expr : expr + " AS \"\"";
            default:
                throw Unsupported(element);
        }
    }

    private string TableReference(TableReference table)
    {
        switch (table)
        {
            case NamedTableReference named:
                return Table(named.SchemaObject) + (named.Alias != null ? " AS " + Q(named.Alias.Value) : "");
            case QualifiedJoin join:
                string kind = join.QualifiedJoinType switch
                {
                    QualifiedJoinType.Inner => " JOIN ",
                    QualifiedJoinType.LeftOuter => " LEFT JOIN ",
                    QualifiedJoinType.RightOuter => " RIGHT JOIN ",
                    _ => " FULL JOIN "
                };
                return TableReference(join.FirstTableReference) + kind + TableReference(join.SecondTableReference) + " ON " + Bool(join.SearchCondition);
            case QueryDerivedTable derived:
                return "(" + Query(derived.QueryExpression) + ")" + (derived.Alias != null ? " AS " + Q(derived.Alias.Value) : "");
            default:
                throw Unsupported(table);
        }
    }

    public string Bool(BooleanExpression condition)
    {
        switch (condition)
        {
            case BooleanComparisonExpression c:
                return Expr(c.FirstExpression) + " " + Comparison(c.ComparisonType) + " " + Expr(c.SecondExpression);
            case BooleanBinaryExpression b:
                return Bool(b.FirstExpression) + (b.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + Bool(b.SecondExpression);
            case BooleanNotExpression not:
                return "NOT (" + Bool(not.Expression) + ")";
            case BooleanParenthesisExpression p:
                return "(" + Bool(p.Expression) + ")";
            case BooleanIsNullExpression isNull:
                return Expr(isNull.Expression) + (isNull.IsNot ? " IS NOT NULL" : " IS NULL");
            case ExistsPredicate exists:
                return "EXISTS (" + Query(exists.Subquery.QueryExpression) + ")";
            case InPredicate inList:
                string values = inList.Subquery != null ? Query(inList.Subquery.QueryExpression) : string.Join(", ", inList.Values.Select(Expr));
                return Expr(inList.Expression) + (inList.NotDefined ? " NOT IN (" : " IN (") + values + ")";
            case LikePredicate like:
                return Expr(like.FirstExpression) + (like.NotDefined ? " NOT LIKE " : " LIKE ") + Expr(like.SecondExpression);
            case BooleanTernaryExpression between:
                return Expr(between.FirstExpression) + (between.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? " NOT BETWEEN " : " BETWEEN ")
                    + Expr(between.SecondExpression) + " AND " + Expr(between.ThirdExpression);
            default:
                throw Unsupported(condition);
        }
    }

    private static string Comparison(BooleanComparisonType type) => type switch
    {
        BooleanComparisonType.Equals => "=",
        BooleanComparisonType.GreaterThan => ">",
        BooleanComparisonType.LessThan => "<",
        BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
        BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=",
        _ => "<>"
    };

    public string Expr(ScalarExpression expression)
    {
        switch (expression)
        {
            case ColumnReferenceExpression column:
                if (column.ColumnType == ColumnType.Wildcard) return "*";
                IList<Identifier> ids = column.MultiPartIdentifier.Identifiers;
                return ids.Count == 1 ? Q(ids[0].Value) : Q(ids[ids.Count - 2].Value) + "." + Q(ids[ids.Count - 1].Value);
            case StringLiteral text:
                // Any string literal shaped like a date is rewritten, even where it is used only
                // as text: SELECT '2020-1-2' returns '2020-01-02 00:00:00.000' here, where SQL
                // Server returns the literal as written.
                return Lit(NormalizeDate(text.Value));
            case NullLiteral:
                return "NULL";
            case BinaryLiteral binary:
                return "X'" + binary.Value.Substring(2) + "'";
            case Literal number:
                return number.Value;
            case VariableReference variable:
                return variable.Name;
            case GlobalVariableExpression global when global.Name.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase):
                // last_insert_rowid() follows the last row inserted into any SQLite table on the
                // connection, while SQL Server's @@IDENTITY changes only when an identity value is
                // generated.
                return "last_insert_rowid()";
            case ParenthesisExpression p:
                return "(" + Expr(p.Expression) + ")";
            case UnaryExpression unary:
                string operand = Expr(unary.Expression);
                if (unary.UnaryExpressionType == UnaryExpressionType.Positive) return operand;
                string sign = unary.UnaryExpressionType == UnaryExpressionType.Negative ? "-" : "~";
                return unary.Expression is Literal ? sign + operand : "(" + sign + "(" + operand + "))";
            case BinaryExpression b:
                string first = Expr(b.FirstExpression), second = Expr(b.SecondExpression);
                return b.BinaryExpressionType switch
                {
                    BinaryExpressionType.Add => $"tsql_add({first}, {second})",
                    BinaryExpressionType.Subtract => $"tsql_sub({first}, {second})",
                    BinaryExpressionType.Multiply => $"({first} * {second})",
                    BinaryExpressionType.Divide => $"({first} / {second})",
                    BinaryExpressionType.Modulo => $"({first} % {second})",
                    BinaryExpressionType.BitwiseAnd => $"({first} & {second})",
                    BinaryExpressionType.BitwiseOr => $"({first} | {second})",
                    _ => throw Unsupported(b)
                };
            case FunctionCall call:
                return Function(call);
            case RightFunctionCall right:
                return $"tsql_right({Expr(right.Parameters[0])}, {Expr(right.Parameters[1])})";
            case LeftFunctionCall left:
                return $"substr({Expr(left.Parameters[0])}, 1, {Expr(left.Parameters[1])})";
            case ConvertCall convert:
                return Convert(convert.DataType, Expr(convert.Parameter), convert.Style);
            case CastCall cast:
                return Convert(cast.DataType, Expr(cast.Parameter), null);
            case ScalarSubquery subquery:
                return "(" + Query(subquery.QueryExpression) + ")";
            case CoalesceExpression coalesce:
                return "coalesce(" + string.Join(", ", coalesce.Expressions.Select(Expr)) + ")";
            case SearchedCaseExpression searched:
                return "CASE" + string.Concat(searched.WhenClauses.Select(w => " WHEN " + Bool(w.WhenExpression) + " THEN " + Expr(w.ThenExpression)))
                    + (searched.ElseExpression != null ? " ELSE " + Expr(searched.ElseExpression) : "") + " END";
            default:
                throw Unsupported(expression);
        }
    }

    private string Function(FunctionCall call)
    {
        List<string> args = call.Parameters.Select(Expr).ToList();
        switch (call.FunctionName.Value.ToLowerInvariant())
        {
            case "isnull":
                return $"ifnull({args[0]}, {args[1]})";
            case "getdate":
                return "tsql_getdate()";
            case "len":
                return $"length(rtrim({args[0]}))";
            case "substring":
                return $"substr({string.Join(", ", args)})";
        }
        string distinct = call.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
        return call.FunctionName.Value + "(" + distinct + string.Join(", ", args) + ")";
    }

    public static string TypeName(DataTypeReference type) => type switch
    {
        SqlDataTypeReference sql => sql.SqlDataTypeOption.ToString().ToLowerInvariant(),
        _ => type.Name.BaseIdentifier.Value.ToLowerInvariant()
    };

    public static bool IsText(string type) => type.Contains("char") || type.Contains("text") || type == "sysname";

    private string Convert(DataTypeReference type, string value, ScalarExpression style)
    {
        string name = TypeName(type);
        if (style != null)
        {
            string length = type is SqlDataTypeReference { Parameters.Count: > 0 } sized && sized.Parameters[0] is IntegerLiteral n ? n.Value : "-1";
            return $"tsql_convert({value}, {Expr(style)}, {length})";
        }
        // Without a style, CAST and CONVERT drop the type's length, so CAST('abcdef' AS
        // varchar(3)) gives 'abcdef' here but 'abc' in SQL Server; decimal, numeric and money
        // become floating point.
        if (IsText(name)) return $"CAST({value} AS TEXT)";
        if (name.Contains("int") || name == "bit") return $"CAST({value} AS INTEGER)";
        if (name is "decimal" or "numeric" or "float" or "real" or "money") return $"CAST({value} AS REAL)";
        if (name.Contains("date")) return $"tsql_datetime({value})";
        return value;
    }

    public string Insert(InsertStatement statement)
    {
        InsertSpecification spec = statement.InsertSpecification;
        string columns = spec.Columns.Count == 0 ? "" : " (" + string.Join(", ", spec.Columns.Select(c => Q(c.MultiPartIdentifier.Identifiers.Last().Value))) + ")";
        string source = spec.InsertSource switch
        {
            ValuesInsertSource values => " VALUES " + string.Join(", ", values.RowValues.Select(r => "(" + string.Join(", ", r.ColumnValues.Select(Expr)) + ")")),
            SelectInsertSource select => " " + Query(select.Select),
            _ => throw Unsupported(spec.InsertSource)
        };
        return "INSERT INTO " + TableReference(spec.Target) + columns + source;
    }

    public string Update(UpdateStatement statement)
    {
        UpdateSpecification spec = statement.UpdateSpecification;
        IEnumerable<string> sets = spec.SetClauses.Select(s => s is AssignmentSetClause a
            ? Q(a.Column.MultiPartIdentifier.Identifiers.Last().Value) + " = " + Expr(a.NewValue)
            : throw Unsupported(s));
        string sql = "UPDATE " + TableReference(spec.Target) + " SET " + string.Join(", ", sets);
        return spec.WhereClause == null ? sql : sql + " WHERE " + Bool(spec.WhereClause.SearchCondition);
    }

    public string Delete(DeleteStatement statement)
    {
        DeleteSpecification spec = statement.DeleteSpecification;
        string sql = "DELETE FROM " + TableReference(spec.Target);
        return spec.WhereClause == null ? sql : sql + " WHERE " + Bool(spec.WhereClause.SearchCondition);
    }

    public string CreateTable(CreateTableStatement statement)
    {
        return "CREATE TABLE " + Table(statement.SchemaObjectName) + " (" + string.Join(", ", statement.Definition.ColumnDefinitions.Select(Column)) + ")";
    }

    public IEnumerable<string> AlterTableAdd(AlterTableAddTableElementStatement statement)
    {
        string table = Table(statement.SchemaObjectName);
        return statement.Definition.ColumnDefinitions.Select(c => "ALTER TABLE " + table + " ADD COLUMN " + Column(c)).ToList();
    }

    /// <summary>A column keeps its T-SQL type name, which the result sets report; text compares without regard to case.</summary>
    private string Column(ColumnDefinition column)
    {
        string name = Q(column.ColumnIdentifier.Value);
        // An identity column numbers rows through SQLite's AUTOINCREMENT, so the seed and
        // increment of IDENTITY(seed, increment) are ignored.
        if (column.IdentityOptions != null) return name + " INTEGER PRIMARY KEY AUTOINCREMENT";
        string type = TypeName(column.DataType);
        StringBuilder sql = new StringBuilder(name + " " + type);
        if (IsText(type)) sql.Append(" COLLATE NOCASE");
        // Only NOT NULL and PRIMARY KEY column constraints are kept. UNIQUE, CHECK and FOREIGN KEY
        // on a column are dropped and not enforced, and table-level constraints are never read,
        // unlike SQL Server.
        foreach (ConstraintDefinition constraint in column.Constraints)
        {
            if (constraint is NullableConstraintDefinition { Nullable: false }) sql.Append(" NOT NULL");
            if (constraint is UniqueConstraintDefinition { IsPrimaryKey: true }) sql.Append(" PRIMARY KEY");
        }
        if (column.DefaultConstraint != null)
        {
            ScalarExpression value = column.DefaultConstraint.Expression;
            while (value is ParenthesisExpression p) value = p.Expression;
            bool constant = value is Literal || value is UnaryExpression { Expression: Literal };
            sql.Append(" DEFAULT ").Append(constant ? Expr(value) : "(" + Expr(value) + ")");
        }
        return sql.ToString();
    }

    public static SqlError Unsupported(TSqlFragment fragment)
    {
        string text = string.Concat(Enumerable.Range(fragment.FirstTokenIndex, fragment.LastTokenIndex - fragment.FirstTokenIndex + 1)
            .Select(i => fragment.ScriptTokenStream[i].Text));
        // T-SQL that SQL Server would run but this translator cannot map fails with error 102, the
        // number SQL Server uses for incorrect syntax.
        return new SqlError(102, "The SQL Server stand-in does not run: " + text);
    }
}
