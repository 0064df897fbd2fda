// Stands in for Microsoft.Data.SqlClient.SqlDataReader (SQL Server): reads MariaDB rows through MySqlConnector.
using System.Collections;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace Microsoft.Data.SqlClient;

public sealed class SqlDataReader : DbDataReader
{
    private readonly MySqlDataReader _inner;

    internal SqlDataReader(MySqlDataReader inner)
    {
        _inner = inner;
    }

    public override int Depth => _inner.Depth;
    public override int FieldCount => _inner.FieldCount;
    public override bool HasRows => _inner.HasRows;
    public override bool IsClosed => _inner.IsClosed;
    public override int RecordsAffected => _inner.RecordsAffected;
    public override int VisibleFieldCount => _inner.VisibleFieldCount;
    public override object this[int ordinal] => Bit(_inner[ordinal]);
    public override object this[string name] => Bit(_inner[name]);

    /// <summary>
    /// Converts any numeric value, so a nonzero int column reads as true, where SqlClient throws
    /// InvalidCastException for a column that is not bit.
    /// </summary>
    public override bool GetBoolean(int ordinal) => Convert.ToBoolean(_inner.GetValue(ordinal));
    public override byte GetByte(int ordinal) => _inner.GetByte(ordinal);
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
    public override char GetChar(int ordinal) => _inner.GetChar(ordinal);
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
    /// <summary>
    /// Gives MariaDB's type name as MySqlConnector reports it, such as VARCHAR for an nvarchar
    /// column, not the SQL Server name SqlClient gives.
    /// </summary>
    public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);
    public override DateTime GetDateTime(int ordinal) => _inner.GetDateTime(ordinal);
    public override decimal GetDecimal(int ordinal) => _inner.GetDecimal(ordinal);
    public override double GetDouble(int ordinal) => _inner.GetDouble(ordinal);
    public override Type GetFieldType(int ordinal) => IsBit(ordinal) ? typeof(bool) : _inner.GetFieldType(ordinal);
    public override float GetFloat(int ordinal) => _inner.GetFloat(ordinal);
    public override Guid GetGuid(int ordinal) => _inner.GetGuid(ordinal);
    public override short GetInt16(int ordinal) => _inner.GetInt16(ordinal);
    public override int GetInt32(int ordinal) => _inner.GetInt32(ordinal);
    public override long GetInt64(int ordinal) => _inner.GetInt64(ordinal);
    public override string GetName(int ordinal) => _inner.GetName(ordinal);
    public override int GetOrdinal(string name) => _inner.GetOrdinal(name);
    public override string GetString(int ordinal) => _inner.GetString(ordinal);
    public override object GetValue(int ordinal) => Bit(_inner.GetValue(ordinal));
    public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);

    public override int GetValues(object[] values)
    {
        var count = _inner.GetValues(values);
        for (var i = 0; i < count; i++) values[i] = Bit(values[i]);
        return count;
    }

    public override T GetFieldValue<T>(int ordinal) =>
        typeof(T) == typeof(bool) && IsBit(ordinal) ? (T)(object)GetBoolean(ordinal) : _inner.GetFieldValue<T>(ordinal);
    public override DataTable? GetSchemaTable() => _inner.GetSchemaTable();
    public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);

    public override Task<bool> IsDBNullAsync(int ordinal, CancellationToken cancellationToken) => _inner.IsDBNullAsync(ordinal, cancellationToken);
    public override Task<T> GetFieldValueAsync<T>(int ordinal, CancellationToken cancellationToken) => Task.FromResult(GetFieldValue<T>(ordinal));

    // Errors of later statements in a batch surface while reading: they come out as SqlException too.
    public override bool Read() => Wrap(() => _inner.Read());
    public override bool NextResult() => Wrap(() => _inner.NextResult());
    public override Task<bool> ReadAsync(CancellationToken cancellationToken) => WrapAsync(() => _inner.ReadAsync(cancellationToken));
    public override Task<bool> NextResultAsync(CancellationToken cancellationToken) => WrapAsync(() => _inner.NextResultAsync(cancellationToken));
    public override void Close() => Wrap(() => { _inner.Close(); return true; });
    public override Task CloseAsync() => WrapAsync(async () => { await _inner.CloseAsync(); return true; });

    protected override void Dispose(bool disposing)
    {
        if (disposing) Wrap(() => { _inner.Dispose(); return true; });
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await WrapAsync(async () => { await _inner.DisposeAsync(); return true; });
        GC.SuppressFinalize(this);
    }

    // A bit is TINYINT(1), which MySqlConnector reads as bool. MariaDB drops the (1) of a computed bit when it sorts
    // through a temporary table; T-SQL tinyint is TINYINT UNSIGNED, so a signed TINYINT can only be such a bit.
    private bool IsBit(int ordinal) => _inner.GetFieldType(ordinal) == typeof(sbyte);
    private static object Bit(object value) => value is sbyte b ? b != 0 : value;

    private static T Wrap<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch (MySqlException e)
        {
            throw SqlException.From(e);
        }
    }

    private static async Task<T> WrapAsync<T>(Func<Task<T>> action)
    {
        try
        {
            return await action();
        }
        catch (MySqlException e)
        {
            throw SqlException.From(e);
        }
    }
}
