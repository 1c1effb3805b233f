// Stand-in for SQL Server (see Program.cs): the databases, one SQLite file each, and a session
// that runs T-SQL batches on them: IF, BEGIN ... END and EXEC are run here, each other statement
// by SQLite after Translator has rewritten it.
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>What one statement gives back: rows with their columns, or the count of rows it changed.</summary>
class Result
{
    public string[] Names;
    public string[] DeclaredTypes;
    public List<object[]> Rows;
    public int Count;
    public bool IsQuery => Names != null;
}

class Engine
{
    /// <summary>One statement runs at a time, so that sessions never meet a locked SQLite file.</summary>
    public readonly object Gate = new object();

    public Engine(string folder, IEnumerable<string> databases, string schemaFile)
    {
        Directory.CreateDirectory(folder);
        foreach (string db in databases) Files[db] = Path.GetFullPath(Path.Combine(folder, db + ".db"));
        DefaultDatabase = databases.First();
        TSqlScript schema = Session.Parse(File.ReadAllText(schemaFile));
        List<TSqlStatement> tables = new List<TSqlStatement>();
        foreach (TSqlStatement statement in schema.Batches.SelectMany(b => b.Statements))
        {
            if (statement is CreateProcedureStatement procedure) Procedures[procedure.ProcedureReference.Name.BaseIdentifier.Value] = procedure.StatementList.Statements;
            else tables.Add(statement);
        }
        foreach (string db in databases)
        {
            if (File.Exists(Files[db])) continue;
            using Session session = new Session(this, db);
            session.Execute(tables, db, new Dictionary<string, object>(), new List<Result>());
        }
    }

    public Dictionary<string, string> Files { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, IList<TSqlStatement>> Procedures { get; } = new Dictionary<string, IList<TSqlStatement>>(StringComparer.OrdinalIgnoreCase);
    public string DefaultDatabase { get; }
}

class Session : IDisposable
{
    private readonly Engine engine;
    private readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
    private readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public Session(Engine engine, string database)
    {
        this.engine = engine;
        Database = database;
        connection.Open();
        connection.CreateFunction("tsql_getdate", () => Translator.Canonical(DateTime.Now), false);
        connection.CreateFunction<object, object, object>("tsql_add", (a, b) => Arithmetic(a, b, 1), true);
        connection.CreateFunction<object, object, object>("tsql_sub", (a, b) => Arithmetic(a, b, -1), true);
        connection.CreateFunction<string, long?, string>("tsql_right", (s, n) => s == null || n == null ? null : s.Length <= n ? s : s.Substring(s.Length - (int)n), true);
        connection.CreateFunction<object, object>("tsql_datetime", v => AsDate(v) is DateTime d ? Translator.Canonical(d) : v, true);
        connection.CreateFunction<object, long, long, object>("tsql_convert", ConvertStyle, true);
    }

    public string Database { get; }

    public static TSqlScript Parse(string sql)
    {
        TSqlFragment script = new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors);
        if (errors.Count > 0) throw new SqlError(102, errors[0].Message);
        return (TSqlScript)script;
    }

    /// <summary>Runs the batch and returns what each statement gives back, in order.</summary>
    public List<Result> Run(string sql, Dictionary<string, object> parameters)
    {
        List<Result> results = new List<Result>();
        // The whole batch holds the engine's gate, so batches from different connections run one
        // after another rather than concurrently as they would on SQL Server.
        lock (engine.Gate)
        {
            foreach (TSqlBatch batch in Parse(sql).Batches) Execute(batch.Statements, Database, parameters, results);
        }
        return results;
    }

    public void Execute(IEnumerable<TSqlStatement> statements, string db, Dictionary<string, object> parameters, List<Result> results)
    {
        foreach (TSqlStatement statement in statements)
        {
            Translator t = new Translator(db);
            switch (statement)
            {
                case IfStatement branch:
                    string test = "SELECT CASE WHEN " + t.Bool(branch.Predicate) + " THEN 1 ELSE 0 END";
                    TSqlStatement next = (long)Query(t, test, parameters).Rows[0][0] == 1 ? branch.ThenStatement : branch.ElseStatement;
                    if (next != null) Execute(new[] { next }, db, parameters, results);
                    break;
                case BeginEndBlockStatement block:
                    Execute(block.StatementList.Statements, db, parameters, results);
                    break;
                case ExecuteStatement exec when exec.ExecuteSpecification.ExecutableEntity is ExecutableProcedureReference procedure:
                    SchemaObjectName name = procedure.ProcedureReference.ProcedureReference.Name;
                    if (!engine.Procedures.TryGetValue(name.BaseIdentifier.Value, out IList<TSqlStatement> body))
                    {
                        throw new SqlError(2812, $"Could not find stored procedure '{name.BaseIdentifier.Value}'.");
                    }
                    // The body runs with the batch's own parameter values and ignores any
                    // arguments written after EXEC, whereas SQL Server binds those arguments to
                    // the procedure's declared parameters. A database prefix on the procedure name
                    // switches the database the body runs in.
                    Execute(body, name.DatabaseIdentifier?.Value ?? db, parameters, results);
                    break;
                // SET options such as SET NOCOUNT ON are accepted and ignored, unlike SQL Server,
                // where they change how the session behaves.
                case PredicateSetStatement:
                    break;
                case SelectStatement select:
                    results.Add(Query(t, t.Query(select.QueryExpression), parameters));
                    break;
                case InsertStatement insert:
                    results.Add(NonQuery(t, t.Insert(insert), parameters));
                    break;
                case UpdateStatement update:
                    results.Add(NonQuery(t, t.Update(update), parameters));
                    break;
                case DeleteStatement delete:
                    results.Add(NonQuery(t, t.Delete(delete), parameters));
                    break;
                case CreateTableStatement create:
                    NonQuery(t, t.CreateTable(create), parameters);
                    break;
                case AlterTableAddTableElementStatement alter:
                    foreach (string sql in t.AlterTableAdd(alter)) NonQuery(t, sql, parameters);
                    break;
                // Any other statement, such as DECLARE, WHILE or RETURN, raises an error here,
                // where SQL Server would run it.
                default:
                    throw Translator.Unsupported(statement);
            }
        }
    }

    private Result Query(Translator t, string sql, Dictionary<string, object> parameters)
    {
        using SqliteCommand command = Command(t, sql, parameters);
        using SqliteDataReader reader = Run(command.ExecuteReader);
        Result result = new Result { Names = new string[reader.FieldCount], DeclaredTypes = new string[reader.FieldCount], Rows = new List<object[]>() };
        for (int i = 0; i < reader.FieldCount; i++) result.Names[i] = reader.GetName(i);
        while (Run(reader.Read))
        {
            object[] row = new object[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
                if (result.Rows.Count == 0) result.DeclaredTypes[i] = reader.GetDataTypeName(i);
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            result.Rows.Add(row);
        }
        result.Count = result.Rows.Count;
        return result;
    }

    private Result NonQuery(Translator t, string sql, Dictionary<string, object> parameters)
    {
        using SqliteCommand command = Command(t, sql, parameters);
        return new Result { Count = Run(command.ExecuteNonQuery) };
    }

    private SqliteCommand Command(Translator t, string sql, Dictionary<string, object> parameters)
    {
        foreach (string db in t.Databases)
        {
            if (attached.Contains(db)) continue;
            if (!engine.Files.TryGetValue(db, out string file)) throw new SqlError(208, $"Invalid object name: database '{db}' does not exist.");
            using SqliteCommand attach = connection.CreateCommand();
            attach.CommandText = "ATTACH DATABASE @file AS " + Translator.Q(db);
            attach.Parameters.AddWithValue("@file", file);
            attach.ExecuteNonQuery();
            attached.Add(db);
        }
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (KeyValuePair<string, object> p in parameters)
        {
            if (sql.Contains(p.Key, StringComparison.OrdinalIgnoreCase)) command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
        }
        return command;
    }

    /// <summary>SQLite's errors reach the client as SQL Server errors.</summary>
    private static T Run<T>(Func<T> step)
    {
        try
        {
            return step();
        }
        catch (SqliteException ex)
        {
            // Only missing tables and columns map to SQL Server's numbers 208 and 207. Every other
            // SQLite error is reported as 50000 instead of the number SQL Server would give for
            // that error.
            throw new SqlError(ex.Message.Contains("no such table") ? 208 : ex.Message.Contains("no such column") ? 207 : 50000, ex.Message);
        }
    }

    private static bool IsNull(object v) => v == null || v is DBNull;

    private static DateTime? AsDate(object v)
    {
        if (v is not string s || !Translator.IsDateText(s)) return null;
        return DateTime.TryParse(Translator.NormalizeDate(s), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : null;
    }

    /// <summary>T-SQL's + and -: two texts join, a date moves by days, numbers add.</summary>
    private static object Arithmetic(object a, object b, int sign)
    {
        if (IsNull(a) || IsNull(b)) return null;
        if (sign > 0 && a is string sa && b is string sb) return sa + sb;
        if (AsDate(a) is DateTime date && b is long or double) return Translator.Canonical(date.AddDays(sign * System.Convert.ToDouble(b)));
        if (sign > 0 && AsDate(b) is DateTime date2 && a is long or double) return Translator.Canonical(date2.AddDays(System.Convert.ToDouble(a)));
        object x = Number(a), y = Number(b);
        if (x is long lx && y is long ly) return lx + sign * ly;
        return System.Convert.ToDouble(x, CultureInfo.InvariantCulture) + sign * System.Convert.ToDouble(y, CultureInfo.InvariantCulture);
    }

    private static object Number(object v)
    {
        if (v is not string s) return v;
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) return l;
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
        throw new InvalidOperationException($"Conversion failed when converting the value '{s}' to a number.");
    }

    /// <summary>CONVERT with a style: dates as text in that style, cut to the type's length.</summary>
    private static object ConvertStyle(object value, long style, long length)
    {
        if (IsNull(value)) return null;
        string text = System.Convert.ToString(value, CultureInfo.InvariantCulture);
        if (AsDate(value) is DateTime d)
        {
            // Only styles 23, 108, 112, 120 and 20 are formatted. Any other style falls back to
            // the canonical text, unlike SQL Server, where for example style 101 gives mm/dd/yyyy.
            text = style switch
            {
                23 => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                108 => d.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                112 => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                120 or 20 => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                _ => Translator.Canonical(d)
            };
        }
        return length > 0 && text.Length > length ? text.Substring(0, (int)length) : text;
    }

    public void Dispose()
    {
        connection.Dispose();
    }
}
