// Stands in for Microsoft.Data.SqlClient.SqlConnection (SQL Server): a MySqlConnector connection to MariaDB.
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using MySqlConnector;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection : DbConnection
{
    private static readonly ConcurrentDictionary<string, bool> HelpersCreated = new();

    private string _connectionString = "";
    private string _mariaDbConnectionString = "";
    private MySqlConnection _inner = new();

    public SqlConnection()
    {
    }

    public SqlConnection(string connectionString)
    {
        ConnectionString = connectionString;
    }

    internal MySqlConnection Inner => _inner;

    /// <summary>The SQL Server connection string as given; MariaDB gets <see cref="ToMariaDb"/> of it.</summary>
    [AllowNull]
    public override string ConnectionString
    {
        get => _connectionString;
        set
        {
            _connectionString = value ?? "";
            _mariaDbConnectionString = ToMariaDb(_connectionString);
            // Setting the string while open disposes the open MariaDB connection and starts a
            // closed one, where SqlClient throws InvalidOperationException while the connection is
            // open.
            _inner.Dispose();
            _inner = new MySqlConnection(_mariaDbConnectionString);
        }
    }

    public override string Database => _inner.Database;
    public override string DataSource => _inner.DataSource;
    public override string ServerVersion => _inner.ServerVersion;
    public override ConnectionState State => _inner.State;

    public new SqlCommand CreateCommand() => new() { Connection = this };
    protected override DbCommand CreateDbCommand() => CreateCommand();

    public override void Open() => OpenAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _inner.OpenAsync(cancellationToken);
            if (!HelpersCreated.ContainsKey(_mariaDbConnectionString))
            {
                await using var command = new MySqlCommand(TSqlTranslator.HelperSql, _inner);
                await command.ExecuteNonQueryAsync(cancellationToken);
                HelpersCreated[_mariaDbConnectionString] = true;
            }
        }
        catch (MySqlException e)
        {
            throw SqlException.From(e);
        }
    }

    public override void Close() => _inner.Close();
    public override Task CloseAsync() => _inner.CloseAsync();

    /// <summary>
    /// Always throws here; SqlClient's ChangeDatabase switches the open connection to the named
    /// database.
    /// </summary>
    public override void ChangeDatabase(string databaseName) =>
        throw new NotSupportedException("The SQL Server stand-in always works in the database dbo.");

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => _inner.BeginTransaction(isolationLevel);

    protected override async ValueTask<DbTransaction> BeginDbTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken) =>
        await _inner.BeginTransactionAsync(isolationLevel, cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await _inner.DisposeAsync();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Keeps what MySqlConnector also understands (server, user, password, timeouts, pooling), drops the rest
    /// (TrustServerCertificate, Encrypt, Integrated Security...) and always opens the database dbo.
    /// </summary>
    internal static string ToMariaDb(string connectionString)
    {
        var source = new DbConnectionStringBuilder { ConnectionString = connectionString };
        var target = new MySqlConnectionStringBuilder();
        foreach (string key in source.Keys)
        {
            var value = source[key]?.ToString() ?? "";
            switch (key.Replace(" ", "").ToLowerInvariant())
            {
                // Database and Initial Catalog are ignored and dbo is set below, so the connection
                // never opens the catalog the string names, as SqlClient would.
                case "database" or "initialcatalog":
                    continue;
                case "server" or "datasource" or "address" or "addr" or "networkaddress":
                    // "tcp:host,1433" or "host\instance": the host only; a MariaDB port goes in Port=.
                    var host = value.Replace("tcp:", "", StringComparison.OrdinalIgnoreCase).Split(',', '\\')[0].Trim();
                    target.Server = host is "." or "(local)" or "" ? "127.0.0.1" : host;
                    continue;
            }

            try
            {
                target[key] = value;
            }
            catch (ArgumentException)
            {
                // A SQL Server-only keyword.
            }
        }

        target.Database = "dbo";
        return target.ConnectionString;
    }
}
