/*
 * Holds the licence data the console exchanges and shows: an activation request and the activation
 * reply. The reply carries type, target limit, customer, expiry and activation id. A status view
 * adds days remaining, activation date and active target count.
 */
namespace SelleRia.Console.Models;

/// <summary>
/// Sent to activate a licence; ProductCode defaults to "SelleRia".
/// </summary>
public class LicenseActivationRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string InstallId { get; set; } = string.Empty;
    public string MachineFingerprint { get; set; } = string.Empty;
    public string ProductCode { get; set; } = "SelleRia";
    public string? ProductVersion { get; set; }
    public string? MachineName { get; set; }
}

public class LicenseActivationResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? LicenseType { get; set; }
    public int MaxTargets { get; set; }
    public string? CustomerName { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public Guid? ActivationId { get; set; }
}

public class LicenseStatus
{
    public string StatusText { get; set; } = string.Empty;
    /// <summary>
    /// Type defaults to "Trial" when not set.
    /// </summary>
    public string LicenseType { get; set; } = "Trial";
    public bool IsExpired { get; set; }
    public int DaysRemaining { get; set; }
    public int MaxTargets { get; set; }
    public bool IsActive { get; set; }
    public string? LicenseKey { get; set; }
    public string? CustomerName { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public DateTime? ActivatedOn { get; set; }
    public int ActiveTargetCount { get; set; }

    /// <summary>
    /// A MaxTargets of 999999 or more counts as unlimited, so 999999 shows "Unlimited" while 50
    /// shows "50".
    /// </summary>
    public bool IsUnlimited => MaxTargets >= 999999;
    public string TargetLimitText => IsUnlimited ? "Unlimited" : MaxTargets.ToString();
}
