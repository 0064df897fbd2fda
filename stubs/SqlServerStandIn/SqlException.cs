// Stands in for Microsoft.Data.SqlClient.SqlException (SQL Server): carries MariaDB's error message unchanged.
using System.Data.Common;
using MySqlConnector;

namespace Microsoft.Data.SqlClient;

public sealed class SqlException : DbException
{
    internal SqlException(string message, int number, Exception? innerException = null)
        : base(message, innerException)
    {
        Number = number;
    }

    /// <summary>SQL Server's number for duplicate keys (2627) and deadlocks (1205); otherwise MariaDB's, or THROW's.</summary>
    public int Number { get; }

    internal static SqlException From(MySqlException e) => new(e.Message, e.Number switch
    {
        1062 => 2627,
        1213 => 1205,
        _ => e.Number,
    }, e);

    internal static SqlException NotSupported(NotSupportedException e) =>
        new($"The SQL Server stand-in cannot run this T-SQL: {e.Message}", 102, e);
}
