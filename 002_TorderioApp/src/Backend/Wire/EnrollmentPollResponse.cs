namespace Torderio.App.Backend.Wire;

/// <summary>State of this device's E2EE admission request ("pending", "approved", "rejected").</summary>
public sealed class EnrollmentPollResponse
{
    public string? State { get; set; }
    public string? RequestId { get; set; }
}
