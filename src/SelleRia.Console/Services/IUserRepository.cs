/*
 * Declares the user-account contract: credential checks, listing users, creating and updating
 * accounts with a role and active flag, and counting active admins.
 */
using SelleRia.Console.Models;

namespace SelleRia.Console.Services;

public interface IUserRepository
{
    /// <summary>
    /// A null result means no user is returned for these credentials.
    /// </summary>
    Task<AppUser?> ValidateLoginAsync(string userName, string password, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AppUser>> GetUsersAsync(
        CancellationToken cancellationToken = default);

    Task CreateUserAsync(
        string userName,
        string displayName,
        string password,
        string roleName,
        bool isActive,
        string? createdBy,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The new password is nullable, so an update can leave it unset.
    /// </summary>
    Task UpdateUserAsync(
        int appUserId,
        string displayName,
        string roleName,
        bool isActive,
        string? newPassword,
        string? updatedBy,
        CancellationToken cancellationToken = default);

    Task<int> GetActiveAdminCountAsync(
        CancellationToken cancellationToken = default);
}
