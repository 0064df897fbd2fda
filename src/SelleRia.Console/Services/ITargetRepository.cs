/*
 * Declares the contract for listing every target endpoint and for inserting or updating one from
 * its name, host, port, role and active flag.
 */
using SelleRia.Console.Models;

namespace SelleRia.Console.Services;

public interface ITargetRepository
{
    Task<IReadOnlyList<TargetEndpoint>> GetTargetsAsync(CancellationToken cancellationToken = default);
    Task UpsertTargetAsync(
        string targetName,
        string hostName,
        int portNumber,
        string targetRole,
        bool isActive,
        CancellationToken cancellationToken = default);
}
