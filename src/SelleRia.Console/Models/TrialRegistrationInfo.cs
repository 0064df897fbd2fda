namespace SelleRia.Console.Models;

/// <summary>
/// Trial contact details stored with the licence; IsRegistered is false until a trial is registered.
/// </summary>
public sealed class TrialRegistrationInfo
{
    public bool IsRegistered { get; set; }
    public string? ContactName { get; set; }
    public string? CompanyName { get; set; }
    public string? EmailAddress { get; set; }
    public DateTime? RegisteredOn { get; set; }
}
