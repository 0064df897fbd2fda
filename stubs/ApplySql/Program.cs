// Stands in for sqlcmd (SQL Server's script runner): applies every *.sql of a folder, in name order, each split
// into batches on lines that hold only GO, through the SQL Server stand-in.
// Usage: ApplySql "<connection string>" <folder>
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: ApplySql \"<connection string>\" <folder>");
    return 2;
}

if (!Directory.Exists(args[1]))
{
    Console.Error.WriteLine($"No such folder: {args[1]}");
    return 2;
}

var files = Directory.GetFiles(args[1], "*.sql").OrderBy(Path.GetFileName, StringComparer.Ordinal).ToList();

await using var connection = new SqlConnection(args[0]);
await connection.OpenAsync();

foreach (var file in files)
{
    var batches = Regex.Split(File.ReadAllText(file), @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
    for (var i = 0; i < batches.Length; i++)
    {
        if (string.IsNullOrWhiteSpace(batches[i])) continue;
        try
        {
            await using var command = new SqlCommand(batches[i], connection);
            await command.ExecuteNonQueryAsync();
        }
        catch (SqlException e)
        {
            Console.Error.WriteLine($"{Path.GetFileName(file)}, batch {i + 1}: {e.Message}");
            return 1;
        }
    }

    Console.WriteLine($"Applied {Path.GetFileName(file)} ({batches.Count(b => !string.IsNullOrWhiteSpace(b))} batches).");
}

return 0;
