// Stands in for Microsoft.Data.SqlClient.SqlCommand (SQL Server): translates the T-SQL and runs it on MariaDB.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using MySqlConnector;

namespace Microsoft.Data.SqlClient;

public sealed class SqlCommand : DbCommand
{
    private string _commandText = "";
    private MySqlCommand? _inner;

    public SqlCommand()
    {
    }

    public SqlCommand(string cmdText)
    {
        CommandText = cmdText;
    }

    public SqlCommand(string cmdText, SqlConnection connection)
    {
        CommandText = cmdText;
        Connection = connection;
    }

    public SqlCommand(string cmdText, SqlConnection connection, DbTransaction? transaction)
        : this(cmdText, connection)
    {
        DbTransaction = transaction;
    }

    [AllowNull] public override string CommandText { get => _commandText; set => _commandText = value ?? ""; }
    public override int CommandTimeout { get; set; } = 30;
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    public new SqlConnection? Connection { get; set; }
    public new SqlParameterCollection Parameters { get; } = new();

    protected override DbConnection? DbConnection { get => Connection; set => Connection = (SqlConnection?)value; }
    protected override DbParameterCollection DbParameterCollection => Parameters;

    /// <summary>A transaction from <see cref="SqlConnection"/>.BeginTransaction (MySqlConnector's own).</summary>
    protected override DbTransaction? DbTransaction { get; set; }

    public override void Cancel() => _inner?.Cancel();
    /// <summary>
    /// Does nothing here; SqlClient's Prepare creates a prepared version of the command on the
    /// server.
    /// </summary>
    public override void Prepare() { }
    public new SqlParameter CreateParameter() => new();
    protected override DbParameter CreateDbParameter() => CreateParameter();

    public override int ExecuteNonQuery() => ExecuteNonQueryAsync(CancellationToken.None).GetAwaiter().GetResult();
    public override object? ExecuteScalar() => ExecuteScalarAsync(CancellationToken.None).GetAwaiter().GetResult();
    public new SqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
    public new SqlDataReader ExecuteReader(CommandBehavior behavior) => ExecuteReaderAsync(behavior, CancellationToken.None).GetAwaiter().GetResult();
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

    public new Task<SqlDataReader> ExecuteReaderAsync() => ExecuteReaderAsync(CommandBehavior.Default, CancellationToken.None);
    public new Task<SqlDataReader> ExecuteReaderAsync(CancellationToken cancellationToken) => ExecuteReaderAsync(CommandBehavior.Default, cancellationToken);

    public new Task<SqlDataReader> ExecuteReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken) =>
        RunAsync(async (command, _) => new SqlDataReader(await command.ExecuteReaderAsync(behavior, cancellationToken)), cancellationToken);

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken) =>
        await ExecuteReaderAsync(behavior, cancellationToken);

    /// <summary>After SET NOCOUNT ON, as on SQL Server, the count is -1.</summary>
    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) =>
        RunAsync(async (command, noCount) =>
        {
            var count = await command.ExecuteNonQueryAsync(cancellationToken);
            return noCount ? -1 : count;
        }, cancellationToken);

    public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken) =>
        RunAsync((command, _) => command.ExecuteScalarAsync(cancellationToken), cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner?.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        if (_inner != null) await _inner.DisposeAsync();
        GC.SuppressFinalize(this);
    }

    private async Task<T> RunAsync<T>(Func<MySqlCommand, bool, Task<T>> run, CancellationToken cancellationToken)
    {
        var connection = Connection ?? throw new InvalidOperationException("The command has no connection.");
        try
        {
            // Text is rewritten by TSqlTranslator before it reaches MariaDB, and a stored
            // procedure is not called on the server but read back and run as a translated batch,
            // where SqlClient sends the text as written and calls the procedure by RPC.
            var translation = CommandType switch
            {
                CommandType.Text => TSqlTranslator.Translate(CommandText),
                CommandType.StoredProcedure => await ProcedureCallAsync(connection, cancellationToken),
                _ => throw new NotSupportedException($"CommandType {CommandType} is not supported."),
            };

            if (_inner != null) await _inner.DisposeAsync();
            _inner = new MySqlCommand(translation.Sql, connection.Inner, DbTransaction as MySqlTransaction) { CommandTimeout = CommandTimeout };
            foreach (SqlParameter parameter in Parameters)
            {
                // Output, InputOutput and ReturnValue parameters throw here, where SqlClient
                // supports all of them.
                if (parameter.Direction != ParameterDirection.Input) throw new NotSupportedException("Only input parameters are supported.");
                if (parameter.Value is null)
                    throw new SqlException($"The parameterized query expects the parameter '@{parameter.BareName}', which was not supplied.", 8178);
                // Only name and value are passed: SqlDbType, DbType and Size are not sent, so
                // MariaDB types the value from its CLR type, where SqlClient declares the
                // parameter with the type and length that were set.
                _inner.Parameters.AddWithValue("@" + parameter.BareName, parameter.Value);
            }

            return await run(_inner, translation.NoCount);
        }
        catch (MySqlException e)
        {
            throw SqlException.From(e);
        }
        catch (NotSupportedException e)
        {
            throw SqlException.NotSupported(e);
        }
    }

    /// <summary>
    /// Reads the procedure's T-SQL back from its MariaDB stub and translates its body as a batch: the call's
    /// parameters by name, declared defaults for the rest.
    /// </summary>
    private async Task<Translation> ProcedureCallAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        var parts = CommandText.Replace("[", "").Replace("]", "").Split('.');
        var (schema, name) = parts.Length == 1 ? ("dbo", parts[0]) : (parts[^2], parts[^1]);

        await using var lookup = new MySqlCommand(
            "SELECT ROUTINE_COMMENT FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = @schema AND ROUTINE_NAME = @name AND ROUTINE_TYPE = 'PROCEDURE'",
            connection.Inner,
            DbTransaction as MySqlTransaction);
        lookup.Parameters.AddWithValue("@schema", schema.Trim());
        lookup.Parameters.AddWithValue("@name", name.Trim());
        if (await lookup.ExecuteScalarAsync(cancellationToken) is not string { Length: > 0 } text)
            throw new SqlException($"Could not find stored procedure '{CommandText}'.", 2812);

        var procedure = TSqlTranslator.ReadProcedure(text);
        foreach (SqlParameter parameter in Parameters)
        {
            if (!procedure.Parameters.Any(p => SqlParameterCollection.SameName(p.Name, parameter.BareName)))
                throw new SqlException($"Procedure or function {procedure.Name} has too many arguments specified.", 8144);
        }

        var defaults = new Dictionary<string, List<Node>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (parameterName, defaultValue) in procedure.Parameters.Where(p => !Parameters.Contains(p.Name)))
        {
            defaults[parameterName] = defaultValue
                ?? throw new SqlException($"Procedure or function '{procedure.Name}' expects parameter '@{parameterName}', which was not supplied.", 201);
        }

        return TSqlTranslator.TranslateProcedureBody(procedure, defaults);
    }
}
