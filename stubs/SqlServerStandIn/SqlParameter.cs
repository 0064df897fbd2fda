// Stands in for Microsoft.Data.SqlClient.SqlParameter and SqlParameterCollection (SQL Server command parameters).
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Data.SqlClient;

public sealed class SqlParameter : DbParameter
{
    private string _parameterName = "";
    private string _sourceColumn = "";

    public SqlParameter()
    {
    }

    public SqlParameter(string parameterName, object? value)
    {
        ParameterName = parameterName;
        Value = value;
    }

    public SqlParameter(string parameterName, SqlDbType dbType)
    {
        ParameterName = parameterName;
        SqlDbType = dbType;
    }

    /// <summary>Recorded only: MariaDB takes the type from the value.</summary>
    public SqlDbType SqlDbType { get; set; } = SqlDbType.NVarChar;
    public override DbType DbType { get; set; } = DbType.String;
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public override bool IsNullable { get; set; }
    [AllowNull] public override string ParameterName { get => _parameterName; set => _parameterName = value ?? ""; }
    public override int Size { get; set; }
    [AllowNull] public override string SourceColumn { get => _sourceColumn; set => _sourceColumn = value ?? ""; }
    public override bool SourceColumnNullMapping { get; set; }
    public override object? Value { get; set; }

    public override void ResetDbType() => DbType = DbType.String;

    /// <summary>The name without its '@', as the batch and a procedure's declaration know it.</summary>
    internal string BareName => ParameterName.TrimStart('@');
}

public sealed class SqlParameterCollection : DbParameterCollection
{
    private readonly List<SqlParameter> _items = new();

    public override int Count => _items.Count;
    public override object SyncRoot => _items;

    public new SqlParameter this[int index] { get => _items[index]; set => _items[index] = value; }
    public new SqlParameter this[string parameterName] { get => _items[IndexOfOrThrow(parameterName)]; set => _items[IndexOfOrThrow(parameterName)] = value; }

    public SqlParameter Add(SqlParameter value)
    {
        // Accepts null and a parameter already in another collection; SqlClient throws
        // ArgumentNullException for null and ArgumentException for a parameter that belongs to
        // another collection.
        _items.Add(value);
        return value;
    }

    public SqlParameter Add(string parameterName, SqlDbType sqlDbType) => Add(new SqlParameter(parameterName, sqlDbType));

    public SqlParameter AddWithValue(string parameterName, object? value) => Add(new SqlParameter(parameterName, value));

    public override int Add(object value)
    {
        _items.Add(Cast(value));
        return _items.Count - 1;
    }

    public override void AddRange(Array values)
    {
        foreach (var value in values) Add(value!);
    }

    public override void Clear() => _items.Clear();
    public override bool Contains(object value) => value is SqlParameter p && _items.Contains(p);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => _items.GetEnumerator();
    public override int IndexOf(object value) => value is SqlParameter p ? _items.IndexOf(p) : -1;
    public override int IndexOf(string parameterName) => _items.FindIndex(p => SameName(p.ParameterName, parameterName));
    public override void Insert(int index, object value) => _items.Insert(index, Cast(value));
    /// <summary>
    /// A parameter not in the list is ignored here, where SqlClient's Remove throws
    /// ArgumentException.
    /// </summary>
    public override void Remove(object value) => _items.Remove(Cast(value));
    public override void RemoveAt(int index) => _items.RemoveAt(index);
    public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOfOrThrow(parameterName));

    protected override DbParameter GetParameter(int index) => _items[index];
    protected override DbParameter GetParameter(string parameterName) => _items[IndexOfOrThrow(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => _items[index] = Cast(value);
    protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOfOrThrow(parameterName)] = Cast(value);

    internal static bool SameName(string a, string b) =>
        string.Equals(a.TrimStart('@'), b.TrimStart('@'), StringComparison.OrdinalIgnoreCase);

    private int IndexOfOrThrow(string parameterName)
    {
        var index = IndexOf(parameterName);
        return index >= 0 ? index : throw new IndexOutOfRangeException($"No parameter named '{parameterName}'.");
    }

    private static SqlParameter Cast(object value) =>
        value as SqlParameter ?? throw new InvalidCastException("Only SqlParameter objects can be added.");
}
