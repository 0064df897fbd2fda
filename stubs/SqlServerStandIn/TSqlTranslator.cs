// Stands in for SQL Server's T-SQL language: rewrites a T-SQL batch into MariaDB SQL that does the same.
// A T-SQL schema (dbo, config, ...) is a MariaDB database of the same name. IF/ELSE and BEGIN...END become
// MariaDB "BEGIN NOT ATOMIC ... END" blocks in the same command text, so @parameters reach every statement.
using System.Collections.Concurrent;
using System.Text;

namespace Microsoft.Data.SqlClient;

/// <summary>The MariaDB text of a batch; NoCount is true when the batch said SET NOCOUNT ON.</summary>
internal sealed record Translation(string Sql, bool NoCount);

/// <summary>A T-SQL stored procedure as written: its parameters (with their defaults) and its body.</summary>
internal sealed record TSqlProcedure(string Schema, string Name, List<(string Name, List<Node>? Default)> Parameters, List<Node> Body);

internal abstract record Statement;
internal sealed record SimpleStatement(List<Node> Nodes) : Statement;
internal sealed record BlockStatement(List<Statement> Body) : Statement;
internal sealed record IfStatement(List<Node> Condition, Statement Then, Statement? Else) : Statement;

internal sealed class TSqlTranslator
{
    /// <summary>Holds the T-SQL helper functions the translation calls (CONVERT to bit/int/bigint, COUNT).</summary>
    public const string HelperDatabase = "tsql_standin";

    public static readonly string HelperSql = $"""
        CREATE DATABASE IF NOT EXISTS {HelperDatabase} CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
        CREATE FUNCTION IF NOT EXISTS {HelperDatabase}.to_bit(x DOUBLE) RETURNS TINYINT(1) DETERMINISTIC NO SQL RETURN x <> 0;
        CREATE FUNCTION IF NOT EXISTS {HelperDatabase}.to_int(x DECIMAL(65,10)) RETURNS INT DETERMINISTIC NO SQL RETURN TRUNCATE(x, 0);
        CREATE FUNCTION IF NOT EXISTS {HelperDatabase}.to_bigint(x DECIMAL(65,10)) RETURNS BIGINT DETERMINISTIC NO SQL RETURN TRUNCATE(x, 0);
        """;

    private static readonly ConcurrentDictionary<string, Translation> Cache = new();

    // Words that start a statement; a statement without ';' ends where one of them begins (see Continues).
    private static readonly HashSet<string> StatementWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "IF", "BEGIN", "SET", "DECLARE", "RETURN", "THROW", "RAISERROR",
        "PRINT", "EXEC", "EXECUTE", "CREATE", "ALTER", "DROP", "TRUNCATE", "COMMIT", "ROLLBACK", "USE", "WHILE", "WAITFOR",
    };

    // Words after which a SELECT list ends.
    private static readonly HashSet<string> ClauseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "FROM", "INTO", "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "EXCEPT", "INTERSECT", "OFFSET", "FOR", "OPTION", "WINDOW",
    };

    // MariaDB reserved words that T-SQL lets through as plain identifiers: they are written back quoted.
    private static readonly HashSet<string> MariaDbReserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "ACCESSIBLE", "ANALYZE", "ASENSITIVE", "BEFORE", "BLOB", "BOTH", "CALL", "CHANGE", "CONDITION", "DATABASES", "DAY_HOUR",
        "DAY_MICROSECOND", "DAY_MINUTE", "DAY_SECOND", "DELAYED", "DESCRIBE", "DETERMINISTIC", "DISTINCTROW", "DIV", "DUAL",
        "EACH", "ELSEIF", "ENCLOSED", "ESCAPED", "EXPLAIN", "FALSE", "FORCE", "FULLTEXT", "GENERAL", "HIGH_PRIORITY",
        "HOUR_MICROSECOND", "HOUR_MINUTE", "HOUR_SECOND", "IGNORE", "INFILE", "INOUT", "INSENSITIVE", "INTERVAL", "ITERATE",
        "KEYS", "LEADING", "LEAVE", "LIMIT", "LINEAR", "LINES", "LOCALTIME", "LOCALTIMESTAMP", "LOCK", "LONG", "LONGBLOB",
        "LONGTEXT", "LOOP", "LOW_PRIORITY", "MATCH", "MAXVALUE", "MEDIUMBLOB", "MEDIUMINT", "MEDIUMTEXT", "MIDDLEINT",
        "MINUTE_MICROSECOND", "MINUTE_SECOND", "MOD", "MODIFIES", "NATURAL", "NO_WRITE_TO_BINLOG", "OPTIMIZE", "OPTIONALLY",
        "OUT", "OUTFILE", "PURGE", "READS", "READ_WRITE", "RECURSIVE", "REGEXP", "RELEASE", "RENAME", "REPEAT", "REPLACE",
        "REQUIRE", "RESIGNAL", "RETURNING", "RLIKE", "SCHEMAS", "SECOND_MICROSECOND", "SENSITIVE", "SEPARATOR", "SHOW",
        "SIGNAL", "SLOW", "SPATIAL", "SPECIFIC", "SQL", "SQLEXCEPTION", "SQLSTATE", "SQLWARNING", "SQL_BIG_RESULT",
        "SQL_CALC_FOUND_ROWS", "SQL_SMALL_RESULT", "SSL", "STARTING", "STRAIGHT_JOIN", "TERMINATED", "TINYBLOB", "TINYTEXT",
        "TRAILING", "TRUE", "UNDO", "UNLOCK", "UNSIGNED", "USAGE", "USING", "UTC_DATE", "UTC_TIME", "UTC_TIMESTAMP",
        "VARCHARACTER", "WRITE", "XOR", "YEAR_MONTH", "ZEROFILL",
    };

    private static readonly HashSet<string> TableHints = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOLOCK", "READUNCOMMITTED", "UPDLOCK", "ROWLOCK", "HOLDLOCK", "READPAST", "TABLOCK", "TABLOCKX", "XLOCK", "PAGLOCK",
        "SERIALIZABLE", "REPEATABLEREAD", "READCOMMITTED",
    };

    private static readonly Dictionary<string, string> DateUnits = new(StringComparer.OrdinalIgnoreCase)
    {
        ["year"] = "YEAR", ["yy"] = "YEAR", ["yyyy"] = "YEAR", ["quarter"] = "QUARTER", ["qq"] = "QUARTER", ["q"] = "QUARTER",
        ["month"] = "MONTH", ["mm"] = "MONTH", ["m"] = "MONTH", ["dayofyear"] = "DAYOFYEAR", ["dy"] = "DAYOFYEAR", ["y"] = "DAYOFYEAR",
        ["day"] = "DAY", ["dd"] = "DAY", ["d"] = "DAY", ["week"] = "WEEK", ["wk"] = "WEEK", ["ww"] = "WEEK",
        ["weekday"] = "WEEKDAY", ["dw"] = "WEEKDAY", ["w"] = "WEEKDAY", ["hour"] = "HOUR", ["hh"] = "HOUR",
        ["minute"] = "MINUTE", ["mi"] = "MINUTE", ["n"] = "MINUTE", ["second"] = "SECOND", ["ss"] = "SECOND", ["s"] = "SECOND",
        ["millisecond"] = "MILLISECOND", ["ms"] = "MILLISECOND", ["microsecond"] = "MICROSECOND", ["mcs"] = "MICROSECOND",
    };

    private readonly IReadOnlyDictionary<string, string>? _substitutions;
    private bool _noCount;

    private TSqlTranslator(IReadOnlyDictionary<string, string>? substitutions)
    {
        _substitutions = substitutions;
    }

    // ---------------------------------------------------------------- entry points

    /// <summary>Translates one batch (what SQL Server gets in one command). Throws NotSupportedException.</summary>
    public static Translation Translate(string tsql) => Cache.GetOrAdd(tsql, TranslateUncached);

    /// <summary>Reads a CREATE PROCEDURE text, as the stand-in stores it, back into its parts.</summary>
    public static TSqlProcedure ReadProcedure(string createText)
    {
        var nodes = TSqlLexer.Read(createText);
        if (ModuleKind(nodes, out _, out var nameStart) != "PROCEDURE")
            throw new NotSupportedException("The stored text is not a CREATE PROCEDURE.");
        return ParseProcedure(nodes, nameStart);
    }

    /// <summary>The body of a procedure as a batch; parameters not supplied are replaced by their defaults.</summary>
    public static Translation TranslateProcedureBody(TSqlProcedure procedure, IReadOnlyDictionary<string, List<Node>> defaults)
    {
        var rendered = defaults.ToDictionary(d => d.Key, d => new TSqlTranslator(null).Seq(d.Value), StringComparer.OrdinalIgnoreCase);
        return new TSqlTranslator(rendered).Batch(procedure.Body);
    }

    private static Translation TranslateUncached(string tsql)
    {
        var nodes = TSqlLexer.Read(tsql);
        var kind = ModuleKind(nodes, out var replace, out var nameStart);
        return kind switch
        {
            "VIEW" => new Translation(new TSqlTranslator(null).CreateView(nodes, replace, nameStart), false),
            "PROCEDURE" => new Translation(CreateProcedureStub(tsql, nodes, replace, nameStart), false),
            null => new TSqlTranslator(null).Batch(nodes),
            _ => throw new NotSupportedException($"CREATE {kind} is not supported."),
        };
    }

    // ---------------------------------------------------------------- statements and control flow

    private Translation Batch(List<Node> nodes)
    {
        // IF and BEGIN...END become MariaDB compound statements one by one; what lies between them stays plain
        // (MariaDB refuses some statements, such as DROP PROCEDURE, inside a compound statement).
        var lines = new StatementParser(nodes).ParseAll()
            .Select(s => s is SimpleStatement ? Statement(s) : "BEGIN NOT ATOMIC\n" + Statement(s) + ";\nEND")
            .Where(s => s.Length > 0)
            .ToList();
        // MariaDB stops a multi-statement command at the first statement that fails, so the rest
        // never runs; SQL Server, unless XACT_ABORT is on, goes on with the rest of the batch
        // after many statement errors, such as a duplicate key.
        return new Translation(lines.Count == 0 ? "DO 0" : string.Join(";\n", lines), _noCount);
    }

    private static string Lines(List<string> lines) =>
        lines.Count == 0 ? "DO 0;\n" : string.Concat(lines.Select(l => l + ";\n"));

    private string Statement(Statement statement) => statement switch
    {
        SimpleStatement s => Simple(s.Nodes),
        BlockStatement b => "BEGIN\n" + Lines(b.Body.Select(Statement).Where(s => s.Length > 0).ToList()) + "END",
        IfStatement f => "IF " + Seq(f.Condition) + " THEN\n" + Branch(f.Then)
            + (f.Else is null ? "" : "ELSE\n" + Branch(f.Else)) + "END IF",
        _ => throw new InvalidOperationException(),
    };

    private string Branch(Statement statement)
    {
        var body = statement is BlockStatement b ? b.Body : [statement];
        return Lines(body.Select(Statement).Where(s => s.Length > 0).ToList());
    }

    private string Simple(List<Node> n)
    {
        var lead = n[0] is Token { Kind: TokenKind.Word } first ? first.Text.ToUpperInvariant() : "";
        switch (lead)
        {
            case "SET" when At(n, 1) is Token { Kind: TokenKind.Word } option:
                // SET NOCOUNT ON, SET XACT_ABORT ON, SET ANSI_NULLS ON ...: session options with no MariaDB meaning.
                if (option.IsWord("NOCOUNT")) _noCount = IsWord(At(n, 2), "ON");
                // Dropped without effect: SET XACT_ABORT ON, which on SQL Server rolls back the
                // transaction when a statement fails, changes nothing here.
                return "";
            case "SET":
                throw new NotSupportedException("SET @variable is not supported (no T-SQL variables).");
            case "BEGIN":
                // Named or not, BEGIN TRAN becomes START TRANSACTION, which in MariaDB commits any
                // transaction already open; SQL Server nests it instead, and an inner COMMIT there
                // only lowers @@TRANCOUNT.
                return "START TRANSACTION";
            case "COMMIT":
                return "COMMIT";
            case "ROLLBACK":
                return "ROLLBACK";
            case "USE":
            case "PRINT":
                // SQL Server's USE switches the database and PRINT sends an informational message
                // to the client; here both are dropped.
                return "";
            case "THROW":
                return Throw(n);
            case "RAISERROR":
                return RaisError(n);
            case "CREATE" when IsWord(At(n, 1), "SCHEMA"):
                // IF NOT EXISTS lets a second CREATE SCHEMA of the same name succeed, where SQL
                // Server fails; an AUTHORIZATION clause is dropped.
                return $"CREATE DATABASE IF NOT EXISTS {Ident((Token)n[2])} CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci";
            case "CREATE" when IsWord(At(n, 1), "TABLE"):
                return CreateTable(n);
            case "CREATE" when n.Skip(1).TakeWhile(x => x is Token).Any(x => IsWord(x, "INDEX")):
                return CreateIndex(n);
            case "CREATE" when IsWord(At(n, 1), "VIEW") || IsWord(At(n, 1), "PROCEDURE") || IsWord(At(n, 1), "PROC") || IsWord(At(n, 1), "OR"):
                throw new NotSupportedException("CREATE VIEW and CREATE PROCEDURE must be the only statement in a batch.");
            case "ALTER" when IsWord(At(n, 1), "TABLE"):
                return AlterTable(n);
            case "DECLARE":
            case "EXEC":
            case "EXECUTE":
            case "MERGE":
            case "WHILE":
            case "RETURN":
            case "WAITFOR":
                throw new NotSupportedException($"{lead} is not supported by the SQL Server stand-in.");
            case "UPDATE" when n.Any(x => IsWord(x, "FROM")):
                throw new NotSupportedException("UPDATE ... FROM is not supported; use a subquery in WHERE.");
            case "DELETE" when n.Count(x => IsWord(x, "FROM")) > 1:
                throw new NotSupportedException("DELETE ... FROM ... FROM is not supported; use a subquery in WHERE.");
            case "DELETE" when !n.Any(x => IsWord(x, "FROM")):
                // T-SQL's "DELETE dbo.T WHERE ..." (and DELETE TOP (n) dbo.T): MariaDB wants FROM.
                var tableIndex = IsWord(At(n, 1), "TOP") ? 3 : 1;
                return Seq([.. n.Take(tableIndex), new Token(TokenKind.Word, "FROM"), .. n.Skip(tableIndex)]);
            default:
                return Seq(n);
        }
    }

    // THROW 50000, N'message', 1  ->  SIGNAL with the same number and message.
    private string Throw(List<Node> n)
    {
        var args = SplitCommas(n.GetRange(1, n.Count - 1));
        if (args.Count != 3) throw new NotSupportedException("THROW needs a number, a message and a state.");
        // SQL Server takes THROW numbers from 50000 up to int's maximum; MYSQL_ERRNO holds at most
        // 65535, so 70000, for example, is raised as 50000, and the state is not passed on.
        var number = int.TryParse(Seq(args[0]), out var value) && value is > 0 and <= 65535 ? value : 50000;
        return $"SIGNAL SQLSTATE '45000' SET MYSQL_ERRNO = {number}, MESSAGE_TEXT = {Seq(args[1])}";
    }

    // RAISERROR(N'message', severity, state): severity 10 and below only prints.
    private string RaisError(List<Node> n)
    {
        if (At(n, 1) is not Group g) throw new NotSupportedException("RAISERROR needs (message, severity, state).");
        var args = SplitCommas(g.Items);
        if (args.Count < 3) throw new NotSupportedException("RAISERROR needs (message, severity, state).");
        if (int.TryParse(Seq(args[1]), out var severity) && severity <= 10) return "";
        // Arguments after the state are not read, so placeholders such as %s or %d stay in the
        // text where SQL Server fills them in, and the severity is not kept.
        return $"SIGNAL SQLSTATE '45000' SET MYSQL_ERRNO = 50000, MESSAGE_TEXT = {Seq(args[0])}";
    }

    /// <summary>Splits a flat node list into statements: IF/ELSE, BEGIN...END blocks and simple statements.</summary>
    private sealed class StatementParser(List<Node> nodes)
    {
        private int _pos;

        public List<Statement> ParseAll()
        {
            var list = new List<Statement>();
            while (true)
            {
                SkipSemicolons();
                if (_pos >= nodes.Count) return list;
                if (IsWord(nodes[_pos], "END") || IsWord(nodes[_pos], "ELSE"))
                    throw new NotSupportedException($"Incorrect syntax near '{nodes[_pos]}'.");
                list.Add(ParseStatement());
            }
        }

        private Statement ParseStatement()
        {
            SkipSemicolons();
            if (_pos >= nodes.Count) throw new NotSupportedException("A statement was expected at the end of the batch.");

            if (IsWord(nodes[_pos], "BEGIN"))
            {
                var next = At(nodes, _pos + 1);
                if (IsWord(next, "TRY") || IsWord(next, "CATCH")) throw new NotSupportedException("BEGIN TRY/CATCH is not supported.");
                if (!IsWord(next, "TRAN") && !IsWord(next, "TRANSACTION") && !IsWord(next, "DISTRIBUTED"))
                {
                    _pos++;
                    var body = new List<Statement>();
                    while (true)
                    {
                        SkipSemicolons();
                        if (_pos >= nodes.Count) throw new NotSupportedException("BEGIN without END.");
                        if (IsWord(nodes[_pos], "END"))
                        {
                            _pos++;
                            return new BlockStatement(body);
                        }

                        body.Add(ParseStatement());
                    }
                }
            }

            if (IsWord(nodes[_pos], "IF"))
            {
                _pos++;
                var condition = new List<Node>();
                var caseDepth = 0;
                while (_pos < nodes.Count)
                {
                    var node = nodes[_pos];
                    if (IsWord(node, "CASE")) caseDepth++;
                    else if (IsWord(node, "END")) caseDepth--;
                    else if (caseDepth == 0 && node is Token { Kind: TokenKind.Word } w && StatementWords.Contains(w.Text)) break;
                    condition.Add(node);
                    _pos++;
                }

                if (condition.Count == 0) throw new NotSupportedException("IF without a condition.");
                var then = ParseStatement();
                var afterThen = _pos;
                SkipSemicolons();
                if (_pos < nodes.Count && IsWord(nodes[_pos], "ELSE"))
                {
                    _pos++;
                    return new IfStatement(condition, then, ParseStatement());
                }

                _pos = afterThen;
                return new IfStatement(condition, then, null);
            }

            return ParseSimple();
        }

        private SimpleStatement ParseSimple()
        {
            var lead = nodes[_pos] is Token { Kind: TokenKind.Word } first ? first.Text.ToUpperInvariant() : "";
            var list = new List<Node> { nodes[_pos++] };
            var caseDepth = 0;
            var seenMain = false;
            var seenSet = false;

            while (_pos < nodes.Count)
            {
                var node = nodes[_pos];
                if (node is Token t && t.IsSymbol(";"))
                {
                    _pos++;
                    break;
                }

                if (node is Token { Kind: TokenKind.Word } word)
                {
                    if (word.IsWord("END") && caseDepth == 0) break;
                    if (word.IsWord("ELSE") && caseDepth == 0) break;
                    if (word.IsWord("CASE")) caseDepth++;
                    else if (word.IsWord("END")) caseDepth--;
                    else if (caseDepth == 0 && StatementWords.Contains(word.Text) && !Continues(lead, word, list[^1], ref seenMain, ref seenSet)) break;
                    if (word.IsWord("VALUES")) seenMain = true;
                }

                list.Add(node);
                _pos++;
            }

            return new SimpleStatement(list);
        }

        // Whether a statement word continues the current statement (INSERT ... SELECT, UPDATE ... SET, UNION SELECT...).
        private static bool Continues(string lead, Token word, Node previous, ref bool seenMain, ref bool seenSet)
        {
            var w = word.Text.ToUpperInvariant();
            if (w is "UPDATE" or "DELETE" && IsWord(previous, "ON")) return true;
            if (w == "SELECT" && (IsWord(previous, "UNION") || IsWord(previous, "ALL") || IsWord(previous, "EXCEPT") || IsWord(previous, "INTERSECT"))) return true;
            if (w == "SELECT" && lead == "INSERT" && !seenMain) return seenMain = true;
            if (w is "SELECT" or "INSERT" or "UPDATE" or "DELETE" && lead == "WITH" && !seenMain) return seenMain = true;
            if (w == "SET" && lead == "UPDATE" && !seenSet) return seenSet = true;
            if (w is "ALTER" or "DROP" or "SET" or "IF" && lead == "ALTER") return true;
            if (w == "IF" && lead == "DROP") return true;
            return false;
        }

        private void SkipSemicolons()
        {
            while (_pos < nodes.Count && nodes[_pos] is Token t && t.IsSymbol(";")) _pos++;
        }
    }

    // ---------------------------------------------------------------- expressions and queries

    /// <summary>Rewrites one run of nodes (a statement, an expression or a parenthesised group's content).</summary>
    private string Seq(List<Node> n)
    {
        var output = new List<string>();
        string? limit = null;
        var selects = 0;
        var i = 0;

        while (i < n.Count)
        {
            if (IsWord(n[i], "SELECT"))
            {
                selects++;
                output.Add(((Token)n[i++]).Text);
                if (IsWord(At(n, i), "DISTINCT") || IsWord(At(n, i), "ALL")) output.Add(((Token)n[i++]).Text);
                if (IsWord(At(n, i), "TOP")) limit = Top(n, ref i, limit);
                var end = i;
                while (end < n.Count && !(n[end] is Token { Kind: TokenKind.Word } w && ClauseWords.Contains(w.Text))) end++;
                output.Add(string.Join(", ", SplitCommas(n.GetRange(i, end - i)).Select(SelectItem)));
                i = end;
            }
            else if ((IsWord(n[i], "UPDATE") || IsWord(n[i], "DELETE")) && IsWord(At(n, i + 1), "TOP"))
            {
                output.Add(((Token)n[i++]).Text);
                limit = Top(n, ref i, limit);
            }
            else
            {
                i = Element(n, i, output);
            }
        }

        if (limit != null)
        {
            if (selects > 1) throw new NotSupportedException("TOP in a query with UNION is not supported.");
            output.Add("LIMIT " + limit);
        }

        return Join(output);
    }

    // TOP (n) / TOP n: MariaDB puts the count at the end of the query as LIMIT.
    private string Top(List<Node> n, ref int i, string? limit)
    {
        i++;
        var count = At(n, i) switch
        {
            Group g => Seq(g.Items),
            Token { Kind: TokenKind.Number or TokenKind.Parameter } t => Seq([t]),
            _ => throw new NotSupportedException("TOP needs a number."),
        };
        i++;
        if (IsWord(At(n, i), "PERCENT") || (IsWord(At(n, i), "WITH") && IsWord(At(n, i + 1), "TIES")))
            throw new NotSupportedException("TOP ... PERCENT / WITH TIES is not supported.");
        if (limit != null) throw new NotSupportedException("Two TOP clauses in one query level are not supported.");
        return count;
    }

    // Alias = expr  ->  expr AS `Alias`
    private string SelectItem(List<Node> item)
    {
        if (item.Count >= 3 && IsSymbol(item[1], "=") && item[0] is Token { Kind: TokenKind.Word or TokenKind.Name or TokenKind.String } alias)
            return Seq(item.GetRange(2, item.Count - 2)) + " AS " + Quote(alias.Text);
        return Seq(item);
    }

    /// <summary>Writes the node at i (with its argument group when it is a call) and returns the next index.</summary>
    private int Element(List<Node> n, int i, List<string> output)
    {
        if (n[i] is Group group)
        {
            output.Add("(" + Seq(group.Items) + ")");
            return i + 1;
        }

        var t = (Token)n[i];
        switch (t.Kind)
        {
            case TokenKind.Word when t.IsWord("CLUSTERED") || t.IsWord("NONCLUSTERED"):
                return i + 1;
            // Table hints such as NOLOCK or UPDLOCK, and OPTION(...) query hints in the next case,
            // are dropped: reads do not see uncommitted rows and take no update locks as SQL
            // Server's hints would make them.
            case TokenKind.Word when At(n, i + 1) is Group hints && t.IsWord("WITH") && hints.Items.All(h => h is Token { Kind: TokenKind.Word } w ? TableHints.Contains(w.Text) : IsSymbol(h, ",")):
                return i + 2;
            case TokenKind.Word when At(n, i + 1) is Group && t.IsWord("OPTION"):
                return i + 2;
            case TokenKind.Word when At(n, i + 1) is Group args:
                // After a '.', as in dbo.MyFunction(...), the name is the user's own.
                return Call(t.Text, args.Items, n, i, output, generic: IsSymbol(At(n, i - 1), "."));
            case TokenKind.Word:
                output.Add(Ident(t));
                break;
            case TokenKind.Name:
                output.Add(Quote(t.Text));
                break;
            case TokenKind.String:
                output.Add(Literal(t.Text));
                break;
            case TokenKind.Parameter:
                output.Add(_substitutions != null && _substitutions.TryGetValue(t.Text.TrimStart('@'), out var value) ? value : t.Text);
                break;
            // Only a '+' next to a string literal is caught: col1 + col2 on two string columns
            // passes, and MariaDB adds them as numbers where SQL Server joins them.
            case TokenKind.Symbol when t.Text == "+" && (At(n, i - 1) is Token { Kind: TokenKind.String } || At(n, i + 1) is Token { Kind: TokenKind.String }):
                throw new NotSupportedException("'+' on strings is not supported; use CONCAT.");
            case TokenKind.SystemVariable:
                // ROW_COUNT() gives -1 after a SELECT, where @@ROWCOUNT gives the rows returned;
                // @@IDENTITY and SCOPE_IDENTITY() both become LAST_INSERT_ID(), which after a
                // multi-row insert gives the first new value, not the last, and ignores the
                // trigger-versus-scope split SQL Server makes between them.
                output.Add(t.Text.ToUpperInvariant() switch
                {
                    "@@ROWCOUNT" => "ROW_COUNT()",
                    "@@IDENTITY" => "CAST(LAST_INSERT_ID() AS DECIMAL(38,0))",
                    _ => throw new NotSupportedException($"{t.Text} is not supported."),
                });
                break;
            default:
                output.Add(t.Text);
                break;
        }

        return i + 1;
    }

    /// <summary>A function call or name(...): T-SQL functions become their MariaDB equivalents.</summary>
    private int Call(string name, List<Node> args, List<Node> n, int i, List<string> output, bool generic)
    {
        var next = i + 2;
        string Args() => Seq(args);
        List<string> Each() => SplitCommas(args).Select(Seq).ToList();

        // NEWID becomes UUID(), a time-based version 1 value in MariaDB where SQL Server's is
        // random; SYSDATETIME and SYSUTCDATETIME keep 6 fractional digits instead of 7; SCHEMA_ID,
        // like OBJECT_ID, gives 1 or NULL instead of an id.
        var sql = generic ? null : name.ToUpperInvariant() switch
        {
            "ISNULL" => $"IFNULL({Args()})",
            "SYSUTCDATETIME" => "UTC_TIMESTAMP(6)",
            "GETUTCDATE" => "UTC_TIMESTAMP(3)",
            "SYSDATETIME" => "NOW(6)",
            "GETDATE" => "NOW(3)",
            "NEWID" => "UUID()",
            "SCOPE_IDENTITY" => "CAST(LAST_INSERT_ID() AS DECIMAL(38,0))",
            "LEN" => $"CHAR_LENGTH(RTRIM({Args()}))",
            "IIF" => $"IF({Args()})",
            "CHARINDEX" => $"LOCATE({Args()})",
            "CONCAT" => $"CONCAT_WS('', {Args()})",
            "DATEADD" => DateAdd(SplitCommas(args)),
            "DATEDIFF" or "DATEDIFF_BIG" => DateDiff(SplitCommas(args)),
            "DATEPART" => DatePart(SplitCommas(args)),
            "CONVERT" => Convert(SplitCommas(args)),
            "CAST" => Cast(args),
            "COL_LENGTH" => ColLength(Each()),
            "OBJECT_ID" => ObjectId(args),
            "SCHEMA_ID" => $"(SELECT 1 FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = {Each()[0]})",
            "COUNT" or "COUNT_BIG" => CountCall(name, args, n, ref next),
            "IN" when IsWord(At(args, 0), "SELECT") && args.Any(a => IsWord(a, "TOP")) => $"IN(SELECT * FROM ({Args()}) AS tsql_in)",
            _ => null,
        };

        output.Add(sql ?? name + "(" + Args() + ")");
        return next;
    }

    // COUNT gives int in T-SQL (bigint in MariaDB); COUNT_BIG gives bigint in both.
    private string CountCall(string name, List<Node> args, List<Node> n, ref int next)
    {
        var call = "COUNT(" + Seq(args) + ")";
        if (IsWord(At(n, next), "OVER") && At(n, next + 1) is Group over)
        {
            call += " OVER(" + Seq(over.Items) + ")";
            next += 2;
        }

        return name.Equals("COUNT", StringComparison.OrdinalIgnoreCase) ? $"{HelperDatabase}.to_int({call})" : call;
    }

    private static string Unit(List<Node> unit) =>
        unit is [Token { Kind: TokenKind.Word } w] && DateUnits.TryGetValue(w.Text, out var u)
            ? u
            : throw new NotSupportedException($"Unknown date part '{string.Join(" ", unit)}'.");

    private string DateArgument(List<Node> a) =>
        a is [Token { Kind: TokenKind.String }] ? $"CAST({Seq(a)} AS DATETIME(6))" : Seq(a);

    private string DateAdd(List<List<Node>> a)
    {
        if (a.Count != 3) throw new NotSupportedException("DATEADD needs three arguments.");
        var (number, date) = (Seq(a[1]), DateArgument(a[2]));
        return Unit(a[0]) switch
        {
            "DAYOFYEAR" or "WEEKDAY" => $"TIMESTAMPADD(DAY, {number}, {date})",
            "MILLISECOND" => $"TIMESTAMPADD(MICROSECOND, ({number}) * 1000, {date})",
            var unit => $"TIMESTAMPADD({unit}, {number}, {date})",
        };
    }

    // T-SQL DATEDIFF counts the unit boundaries crossed between the two dates.
    private string DateDiff(List<List<Node>> a)
    {
        if (a.Count != 3) throw new NotSupportedException("DATEDIFF needs three arguments.");
        var (from, to) = (DateArgument(a[1]), DateArgument(a[2]));
        string Truncated(string format) =>
            $"TIMESTAMPDIFF(SECOND, DATE_FORMAT({from}, '{format}'), DATE_FORMAT({to}, '{format}'))";
        var diff = Unit(a[0]) switch
        {
            "YEAR" => $"YEAR({to}) - YEAR({from})",
            "QUARTER" => $"(YEAR({to}) * 4 + QUARTER({to})) - (YEAR({from}) * 4 + QUARTER({from}))",
            "MONTH" => $"(YEAR({to}) * 12 + MONTH({to})) - (YEAR({from}) * 12 + MONTH({from}))",
            "DAY" or "DAYOFYEAR" or "WEEKDAY" => null,
            "WEEK" => $"FLOOR(DATEDIFF({to}, '1900-01-07') / 7) - FLOOR(DATEDIFF({from}, '1900-01-07') / 7)",
            "HOUR" => Truncated("%Y-%m-%d %H:00:00") + " DIV 3600",
            "MINUTE" => Truncated("%Y-%m-%d %H:%i:00") + " DIV 60",
            "SECOND" => Truncated("%Y-%m-%d %H:%i:%s"),
            "MILLISECOND" => $"TIMESTAMPDIFF(MICROSECOND, {from}, {to}) DIV 1000",
            _ => $"TIMESTAMPDIFF(MICROSECOND, {from}, {to})",
        };
        // DATEDIFF_BIG goes through here too, so its result is an INT from to_int, not SQL
        // Server's bigint.
        return diff is null ? $"DATEDIFF({to}, {from})" : $"{HelperDatabase}.to_int({diff})";
    }

    private string DatePart(List<List<Node>> a)
    {
        if (a.Count != 2) throw new NotSupportedException("DATEPART needs two arguments.");
        var date = DateArgument(a[1]);
        // DAYOFWEEK counts 1 for Sunday and the WEEK formula starts weeks on Sunday, which matches
        // SQL Server only under its default SET DATEFIRST 7.
        return Unit(a[0]) switch
        {
            "DAY" => $"DAYOFMONTH({date})",
            "WEEKDAY" => $"DAYOFWEEK({date})",
            "WEEK" => $"FLOOR((DAYOFYEAR({date}) + DAYOFWEEK(MAKEDATE(YEAR({date}), 1)) - 2) / 7) + 1",
            "MILLISECOND" => $"FLOOR(MICROSECOND({date}) / 1000)",
            var unit => $"{unit}({date})",
        };
    }

    private string Convert(List<List<Node>> a)
    {
        if (a.Count == 3) throw new NotSupportedException("CONVERT with a style is not supported.");
        if (a.Count != 2) throw new NotSupportedException("CONVERT needs a type and a value.");
        return CastTo(a[0], Seq(a[1]));
    }

    private string Cast(List<Node> args)
    {
        var asIndex = args.FindLastIndex(x => IsWord(x, "AS"));
        if (asIndex < 1) throw new NotSupportedException("CAST needs 'value AS type'.");
        return CastTo(args.GetRange(asIndex + 1, args.Count - asIndex - 1), Seq(args.GetRange(0, asIndex)));
    }

    // Gives the value the type SQL Server would give it, as MySqlConnector reads it back (bit -> bool, int -> int...).
    private static string CastTo(List<Node> typeNodes, string value)
    {
        var (type, args) = ReadType(typeNodes);
        var length = args.Count > 0 && args[0] != "MAX" ? $"({args[0]})" : "";
        // SMALLINT and TINYINT go through to_int, so the value reads back as int and 300 converted
        // to tinyint is not rejected with SQL Server's arithmetic overflow; a character type with
        // no length is unlimited, where SQL Server's CAST and CONVERT cut it at 30 characters;
        // DATETIME2 and TIME keep at most 6 of SQL Server's 7 fractional digits.
        return type switch
        {
            "BIT" => $"{HelperDatabase}.to_bit({value})",
            "INT" or "SMALLINT" or "TINYINT" => $"{HelperDatabase}.to_int({value})",
            "BIGINT" => $"{HelperDatabase}.to_bigint({value})",
            "NVARCHAR" or "VARCHAR" or "NCHAR" or "CHAR" or "NTEXT" or "TEXT" or "SYSNAME" => $"CAST({value} AS CHAR{length})",
            "UNIQUEIDENTIFIER" => $"CAST({value} AS CHAR(36))",
            "DATETIME2" => $"CAST({value} AS DATETIME({Math.Min(args.Count > 0 ? int.Parse(args[0]) : 7, 6)}))",
            "DATETIME" => $"CAST({value} AS DATETIME(3))",
            "SMALLDATETIME" => $"CAST({value} AS DATETIME)",
            "DATE" => $"CAST({value} AS DATE)",
            "TIME" => $"CAST({value} AS TIME({Math.Min(args.Count > 0 ? int.Parse(args[0]) : 7, 6)}))",
            "DECIMAL" or "NUMERIC" => $"CAST({value} AS DECIMAL({(args.Count > 0 ? string.Join(", ", args) : "18, 0")}))",
            "MONEY" => $"CAST({value} AS DECIMAL(19, 4))",
            "FLOAT" => $"CAST({value} AS DOUBLE)",
            "REAL" => $"CAST({value} AS FLOAT)",
            "VARBINARY" or "BINARY" => $"CAST({value} AS BINARY{length})",
            _ => throw new NotSupportedException($"Conversion to {type} is not supported."),
        };
    }

    private static (string Type, List<string> Args) ReadType(List<Node> typeNodes)
    {
        if (typeNodes.Count is < 1 or > 2 || typeNodes[0] is not Token { Kind: TokenKind.Word or TokenKind.Name } name)
            throw new NotSupportedException($"Unknown data type '{string.Join(" ", typeNodes)}'.");
        var args = typeNodes.Count == 2 && typeNodes[1] is Group g
            ? SplitCommas(g.Items).Select(a => string.Join("", a).ToUpperInvariant()).ToList()
            : [];
        return (name.Text.ToUpperInvariant(), args);
    }

    // COL_LENGTH('s.t', 'c'): NULL when the column does not exist (the length itself is MariaDB's).
    private static string ColLength(List<string> a)
    {
        if (a.Count != 2) throw new NotSupportedException("COL_LENGTH needs a table and a column.");
        var (schema, table) = ObjectName(a[0]);
        // The length is MariaDB's: in a utf8mb4 table nvarchar(50) gives 200 bytes where SQL
        // Server gives 100, and INT gives its precision 10 where SQL Server gives 4 bytes.
        return "(SELECT COALESCE(CHARACTER_OCTET_LENGTH, NUMERIC_PRECISION, 8) FROM information_schema.COLUMNS"
            + $" WHERE TABLE_SCHEMA = {Literal(schema)} AND TABLE_NAME = {Literal(table)} AND COLUMN_NAME = {a[1]})";
    }

    // OBJECT_ID('s.t'[, 'U' | 'V' | 'P']): 1 when the object exists, else NULL.
    private static string ObjectId(List<Node> args)
    {
        var a = SplitCommas(args);
        if (a.Count is < 1 or > 2 || a.Any(x => x is not [Token { Kind: TokenKind.String }]))
            throw new NotSupportedException("OBJECT_ID needs a quoted name and an optional quoted type.");
        var (schema, table) = ObjectName(Literal(((Token)a[0][0]).Text));
        var type = a.Count == 2 ? ((Token)a[1][0]).Text.Trim().ToUpperInvariant() : "";
        var where = $"TABLE_SCHEMA = {Literal(schema)} AND TABLE_NAME = {Literal(table)}";
        var routine = $"(SELECT 1 FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = {Literal(schema)} AND ROUTINE_NAME = {Literal(table)} AND ROUTINE_TYPE = 'PROCEDURE')";
        return type switch
        {
            "U" => $"(SELECT 1 FROM information_schema.TABLES WHERE {where} AND TABLE_TYPE = 'BASE TABLE')",
            "V" => $"(SELECT 1 FROM information_schema.TABLES WHERE {where} AND TABLE_TYPE = 'VIEW')",
            "P" => routine,
            "" => $"COALESCE((SELECT 1 FROM information_schema.TABLES WHERE {where}), {routine})",
            _ => throw new NotSupportedException($"OBJECT_ID type '{type}' is not supported."),
        };
    }

    /// <summary>'dbo.License', '[dbo].[License]', 'License' (dbo) or 'db.dbo.License' as a literal -> (schema, table).</summary>
    private static (string Schema, string Table) ObjectName(string literal)
    {
        if (literal.Length < 2 || literal[0] != '\'') throw new NotSupportedException("A quoted object name was expected.");
        var parts = literal[1..^1].Replace("[", "").Replace("]", "").Split('.');
        return parts.Length == 1 ? ("dbo", parts[0]) : (parts[^2], parts[^1]);
    }

    // ---------------------------------------------------------------- DDL

    private string CreateTable(List<Node> n)
    {
        var groupIndex = n.FindIndex(x => x is Group);
        if (groupIndex < 0) throw new NotSupportedException("CREATE TABLE without columns.");
        var elements = new List<string>();
        var lifted = new List<string>();
        foreach (var element in SplitCommas(((Group)n[groupIndex]).Items))
        {
            if (IsTableConstraint(element))
            {
                elements.Add(Seq(element));
            }
            else
            {
                var (column, constraints) = Column(element);
                elements.Add(column);
                lifted.AddRange(constraints);
            }
        }

        // What follows the column list (ON [PRIMARY], TEXTIMAGE_ON ...) is storage placement: dropped.
        return $"CREATE TABLE {Seq(n.GetRange(2, groupIndex - 2))} ({string.Join(", ", elements.Concat(lifted))})";
    }

    private string AlterTable(List<Node> n)
    {
        var k = 2;
        while (k < n.Count && !(IsWord(n[k], "ADD") || IsWord(n[k], "ALTER") || IsWord(n[k], "DROP") || IsWord(n[k], "WITH"))) k++;
        var name = Seq(n.GetRange(2, k - 2));
        // WITH CHECK or NOCHECK is skipped, so a constraint added WITH NOCHECK is still checked
        // against existing rows, which SQL Server would leave unchecked.
        if (IsWord(At(n, k), "WITH")) k += 2;
        if (IsWord(At(n, k), "ALTER")) throw new NotSupportedException("ALTER TABLE ... ALTER COLUMN is not supported.");
        if (!IsWord(At(n, k), "ADD")) return Seq(n);

        var actions = new List<string>();
        foreach (var element in SplitCommas(n.GetRange(k + 1, n.Count - k - 1)))
        {
            if (IsWord(element[0], "CONSTRAINT") && IsWord(At(element, 2), "DEFAULT"))
            {
                // ADD CONSTRAINT DF_x DEFAULT (value) FOR column
                var forIndex = element.FindIndex(x => IsWord(x, "FOR"));
                if (forIndex < 0) throw new NotSupportedException("ADD CONSTRAINT ... DEFAULT needs FOR column.");
                actions.Add($"ALTER COLUMN {Seq(element.GetRange(forIndex + 1, element.Count - forIndex - 1))} SET DEFAULT {DefaultValue(element, 3).Sql}");
            }
            else if (IsTableConstraint(element))
            {
                actions.Add("ADD " + Seq(element));
            }
            else
            {
                var (column, constraints) = Column(element);
                actions.Add("ADD COLUMN " + column);
                actions.AddRange(constraints.Select(c => "ADD " + c));
            }
        }

        return $"ALTER TABLE {name} {string.Join(", ", actions)}";
    }

    // CREATE [UNIQUE] [NONCLUSTERED] INDEX IX ON t (columns): INCLUDE and WITH options are dropped.
    private string CreateIndex(List<Node> n)
    {
        var onIndex = n.FindIndex(x => IsWord(x, "ON"));
        var columnsIndex = onIndex < 0 ? -1 : n.FindIndex(onIndex, x => x is Group);
        if (columnsIndex < 0) throw new NotSupportedException("CREATE INDEX needs ON table (columns).");
        if (n.Skip(columnsIndex).Any(x => IsWord(x, "WHERE"))) throw new NotSupportedException("Filtered indexes are not supported.");
        return Seq(n.GetRange(0, columnsIndex + 1));
    }

    private static bool IsTableConstraint(List<Node> element) =>
        element.Count > 0 && (IsWord(element[0], "CONSTRAINT") || IsWord(element[0], "PRIMARY") || IsWord(element[0], "UNIQUE")
            || IsWord(element[0], "FOREIGN") || IsWord(element[0], "CHECK") || IsWord(element[0], "INDEX"));

    /// <summary>
    /// A column definition. MariaDB has no named inline constraints: DEFAULT and PRIMARY KEY lose their names;
    /// UNIQUE, CHECK and REFERENCES become table constraints (returned apart) that keep them.
    /// </summary>
    private (string Column, List<string> Constraints) Column(List<Node> e)
    {
        if (e.Count < 2 || e[0] is not Token { Kind: TokenKind.Word or TokenKind.Name } nameToken)
            throw new NotSupportedException($"Incorrect column definition '{string.Join(" ", e)}'.");
        if (IsWord(e[1], "AS")) throw new NotSupportedException("Computed columns are not supported.");

        var name = Quote(nameToken.Text);
        var i = At(e, 2) is Group ? 3 : 2;
        var parts = new List<string> { name, ColumnType(e.GetRange(1, i - 1)) };
        var constraints = new List<string>();
        string? constraintName = null;

        while (i < e.Count)
        {
            var named = constraintName is null ? "" : $"CONSTRAINT {Quote(constraintName)} ";
            constraintName = null;
            if (IsWord(e[i], "NOT") && IsWord(At(e, i + 1), "NULL"))
            {
                parts.Add("NOT NULL");
                i += 2;
            }
            else if (IsWord(e[i], "NULL"))
            {
                parts.Add("NULL");
                i++;
            }
            else if (IsWord(e[i], "IDENTITY"))
            {
                parts.Add("AUTO_INCREMENT");
                // IDENTITY(seed, increment) loses both numbers: AUTO_INCREMENT counts from 1 in
                // the server's step, so IDENTITY(100, 10) still starts at 1.
                i += At(e, i + 1) is Group ? 2 : 1;
            }
            else if (IsWord(e[i], "CONSTRAINT") && At(e, i + 1) is Token { Kind: TokenKind.Word or TokenKind.Name } constraint)
            {
                constraintName = constraint.Text;
                i += 2;
            }
            else if (IsWord(e[i], "DEFAULT"))
            {
                var (sql, next) = DefaultValue(e, i + 1);
                parts.Add("DEFAULT " + sql);
                i = next;
            }
            else if (IsWord(e[i], "PRIMARY") && IsWord(At(e, i + 1), "KEY"))
            {
                parts.Add("PRIMARY KEY");
                i += 2;
            }
            else if (IsWord(e[i], "UNIQUE"))
            {
                constraints.Add($"{named}UNIQUE ({name})");
                i++;
            }
            else if (IsWord(e[i], "CHECK") && At(e, i + 1) is Group check)
            {
                constraints.Add($"{named}CHECK ({Seq(check.Items)})");
                i += 2;
            }
            else if (IsWord(e[i], "FOREIGN") || IsWord(e[i], "REFERENCES"))
            {
                i += IsWord(e[i], "FOREIGN") ? 3 : 1;
                var end = i;
                while (end < e.Count && !(IsWord(e[end], "CONSTRAINT") || IsWord(e[end], "NOT") || IsWord(e[end], "NULL") || IsWord(e[end], "DEFAULT"))) end++;
                constraints.Add($"{named}FOREIGN KEY ({name}) REFERENCES {Seq(e.GetRange(i, end - i))}");
                i = end;
            }
            else if (IsWord(e[i], "CLUSTERED") || IsWord(e[i], "NONCLUSTERED") || IsWord(e[i], "ROWGUIDCOL") || IsWord(e[i], "SPARSE"))
            {
                i++;
            }
            else if (IsWord(e[i], "COLLATE"))
            {
                // The collation is dropped, so the column takes its table's default; in a database
                // made by CREATE SCHEMA here that is the case-insensitive utf8mb4_general_ci.
                i += 2;
            }
            else
            {
                throw new NotSupportedException($"Column attribute '{e[i]}' is not supported.");
            }
        }

        return (string.Join(" ", parts), constraints);
    }

    // DEFAULT (expr), DEFAULT 0, DEFAULT -1, DEFAULT N'x', DEFAULT NULL, DEFAULT SYSUTCDATETIME()
    private (string Sql, int Next) DefaultValue(List<Node> e, int i)
    {
        var length = At(e, i) switch
        {
            Group => 1,
            Token { Kind: TokenKind.Word } when At(e, i + 1) is Group => 2,
            Token t when (t.IsSymbol("-") || t.IsSymbol("+")) && At(e, i + 1) is Token => 2,
            Token => 1,
            _ => throw new NotSupportedException("DEFAULT needs a value."),
        };
        return ("(" + Seq(e.GetRange(i, length)) + ")", i + length);
    }

    private static string ColumnType(List<Node> typeNodes)
    {
        var (type, args) = ReadType(typeNodes);
        var n = args.Count > 0 && int.TryParse(args[0], out var value) ? value : -1;
        var isMax = args.Count > 0 && args[0] == "MAX";
        // NVARCHAR and VARCHAR over 1000 become TEXT, which does not hold the value to the
        // declared length as SQL Server does; MariaDB CHAR strips trailing spaces on reading,
        // where SQL Server returns NCHAR and CHAR padded; DATETIME(3) keeps every millisecond,
        // where SQL Server's datetime rounds to steps of about 3 ms.
        return type switch
        {
            "NVARCHAR" or "VARCHAR" => isMax ? "LONGTEXT" : n > 1000 ? "TEXT" : $"VARCHAR({Math.Max(n, 1)})",
            "NCHAR" or "CHAR" => $"CHAR({Math.Max(n, 1)})",
            "NTEXT" or "TEXT" or "XML" => "LONGTEXT",
            "SYSNAME" => "VARCHAR(128)",
            "BIT" => "TINYINT(1)",
            "TINYINT" => "TINYINT UNSIGNED",
            "SMALLINT" or "INT" or "BIGINT" => type,
            "DECIMAL" or "NUMERIC" => $"DECIMAL({(args.Count > 0 ? string.Join(", ", args) : "18, 0")})",
            "MONEY" => "DECIMAL(19, 4)",
            "SMALLMONEY" => "DECIMAL(10, 4)",
            "FLOAT" => n is > 0 and <= 24 ? "FLOAT" : "DOUBLE",
            "REAL" => "FLOAT",
            "DATETIME2" => $"DATETIME({Math.Min(n < 0 ? 7 : n, 6)})",
            "DATETIME" => "DATETIME(3)",
            "SMALLDATETIME" => "DATETIME",
            "DATE" => "DATE",
            "TIME" => $"TIME({Math.Min(n < 0 ? 7 : n, 6)})",
            "UNIQUEIDENTIFIER" => "CHAR(36)",
            "VARBINARY" => isMax ? "LONGBLOB" : n > 1000 ? "BLOB" : $"VARBINARY({Math.Max(n, 1)})",
            "BINARY" => $"BINARY({Math.Max(n, 1)})",
            _ => throw new NotSupportedException($"Data type {type} is not supported."),
        };
    }

    // ---------------------------------------------------------------- views and procedures

    /// <summary>"VIEW" or "PROCEDURE" when the batch creates one (T-SQL wants it alone in its batch), else null.</summary>
    private static string? ModuleKind(List<Node> n, out bool replace, out int nameStart)
    {
        var i = 0;
        replace = false;
        if (IsWord(At(n, 0), "CREATE") && IsWord(At(n, 1), "OR") && IsWord(At(n, 2), "ALTER"))
        {
            replace = true;
            i = 3;
        }
        else if (IsWord(At(n, 0), "CREATE"))
        {
            i = 1;
        }
        else if (IsWord(At(n, 0), "ALTER") && !IsWord(At(n, 1), "TABLE"))
        {
            replace = true;
            i = 1;
        }

        nameStart = i + 1;
        if (i == 0) return null;
        if (IsWord(At(n, i), "VIEW")) return "VIEW";
        if (IsWord(At(n, i), "PROC") || IsWord(At(n, i), "PROCEDURE")) return "PROCEDURE";
        if (IsWord(At(n, i), "FUNCTION") || IsWord(At(n, i), "TRIGGER")) return ((Token)n[i]).Text.ToUpperInvariant();
        return null;
    }

    private string CreateView(List<Node> n, bool replace, int nameStart)
    {
        var asIndex = n.FindIndex(nameStart, x => IsWord(x, "AS"));
        if (asIndex < 0) throw new NotSupportedException("CREATE VIEW needs AS.");
        // Options after WITH, such as SCHEMABINDING, are dropped, so MariaDB does not stop the
        // view's tables from being changed or dropped as SQL Server does for a schema-bound view.
        var header = n.GetRange(nameStart, asIndex - nameStart).TakeWhile(x => !IsWord(x, "WITH")).ToList();
        var body = n.GetRange(asIndex + 1, n.Count - asIndex - 1);
        while (body.Count > 0 && IsSymbol(body[^1], ";")) body.RemoveAt(body.Count - 1);
        return $"CREATE {(replace ? "OR REPLACE " : "")}VIEW {Seq(header)} AS {Seq(body)}";
    }

    /// <summary>
    /// MariaDB gets a stub procedure whose comment holds the T-SQL text; a CommandType.StoredProcedure call reads
    /// it back and runs the body as a batch with the call's parameters (so they never clash with column names).
    /// </summary>
    private static string CreateProcedureStub(string tsql, List<Node> n, bool replace, int nameStart)
    {
        var procedure = ParseProcedure(n, nameStart);
        new TSqlTranslator(null).Batch(procedure.Body);
        var name = $"{Quote(procedure.Schema)}.{Quote(procedure.Name)}";
        var message = Literal($"{procedure.Schema}.{procedure.Name} is T-SQL: call it through the SQL Server stand-in.");
        return $"CREATE {(replace ? "OR REPLACE " : "")}PROCEDURE {name}() COMMENT {Literal(tsql)}\n"
            + $"SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = {message}";
    }

    private static TSqlProcedure ParseProcedure(List<Node> n, int nameStart)
    {
        var i = nameStart;
        var nameParts = new List<string>();
        while (At(n, i) is Token { Kind: TokenKind.Word or TokenKind.Name } part && !part.IsWord("AS") && !part.IsWord("WITH"))
        {
            nameParts.Add(part.Text);
            i += IsSymbol(At(n, i + 1), ".") ? 2 : 1;
        }

        if (nameParts.Count == 0) throw new NotSupportedException("CREATE PROCEDURE needs a name.");
        List<Node> parameterNodes;
        if (At(n, i) is Group group)
        {
            parameterNodes = group.Items;
            i++;
        }
        else
        {
            var start = i;
            while (i < n.Count && !IsWord(n[i], "AS") && !IsWord(n[i], "WITH")) i++;
            parameterNodes = n.GetRange(start, i - start);
        }

        var asIndex = n.FindIndex(i, x => IsWord(x, "AS"));
        if (asIndex < 0) throw new NotSupportedException("CREATE PROCEDURE needs AS.");

        var parameters = new List<(string, List<Node>?)>();
        foreach (var p in SplitCommas(parameterNodes))
        {
            if (p is not [Token { Kind: TokenKind.Parameter } parameter, ..])
                throw new NotSupportedException($"Incorrect parameter '{string.Join(" ", p)}'.");
            if (p.Any(x => IsWord(x, "OUTPUT") || IsWord(x, "OUT"))) throw new NotSupportedException("OUTPUT parameters are not supported.");
            var equals = p.FindIndex(x => IsSymbol(x, "="));
            var defaultValue = equals < 0 ? null : p.GetRange(equals + 1, p.Count - equals - 1).TakeWhile(x => !IsWord(x, "READONLY")).ToList();
            parameters.Add((parameter.Text.TrimStart('@'), defaultValue));
        }

        return new TSqlProcedure(
            nameParts.Count == 1 ? "dbo" : nameParts[^2],
            nameParts[^1],
            parameters,
            n.GetRange(asIndex + 1, n.Count - asIndex - 1));
    }

    // ---------------------------------------------------------------- small helpers

    private static Node? At(List<Node> n, int i) => i >= 0 && i < n.Count ? n[i] : null;
    private static bool IsWord(Node? node, string word) => node is Token t && t.IsWord(word);
    private static bool IsSymbol(Node? node, string symbol) => node is Token t && t.IsSymbol(symbol);

    private static List<List<Node>> SplitCommas(List<Node> n)
    {
        var parts = new List<List<Node>> { new() };
        foreach (var node in n)
        {
            if (IsSymbol(node, ",")) parts.Add(new List<Node>());
            else parts[^1].Add(node);
        }

        return parts.Count == 1 && parts[0].Count == 0 ? [] : parts;
    }

    public static string Quote(string name) => "`" + name.Replace("`", "``") + "`";

    /// <summary>A MariaDB string literal: backslash is an escape character there, so it is doubled.</summary>
    public static string Literal(string value) => "'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'";

    private static string Ident(Token word) =>
        MariaDbReserved.Contains(word.Text) || word.Text.IndexOfAny(['#', '$', '@']) >= 0 ? Quote(word.Text) : word.Text;

    /// <summary>Joins pieces with single spaces, none inside "x.y", after "(" or before ")" and ",".</summary>
    private static string Join(List<string> pieces)
    {
        var text = new StringBuilder();
        foreach (var piece in pieces.Where(p => p.Length > 0))
        {
            if (text.Length > 0 && text[^1] is not ('(' or '.') && piece[0] is not (')' or ',' or '.' or ';')) text.Append(' ');
            text.Append(piece);
        }

        return text.ToString();
    }
}
