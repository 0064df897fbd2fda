namespace SelleRia.Console.Services;

/// <summary>
/// Gives the console's SQL connection string, the DefaultConnection setting.
/// </summary>
public interface ISqlConnectionManager
{
    string GetConnectionString();
}
