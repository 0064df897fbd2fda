/*
 * Describes an application user account with its role and active flag. It records who created or
 * updated it and when, and the time of the last login.
 */
namespace SelleRia.Console.Models;

public sealed class AppUser
{
    public int AppUserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Role defaults to "Viewer" when not set.
    /// </summary>
    public string RoleName { get; set; } = "Viewer";
    public bool IsActive { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public string? UpdatedBy { get; set; }
    public DateTime? LastLoginAtUtc { get; set; }
}
