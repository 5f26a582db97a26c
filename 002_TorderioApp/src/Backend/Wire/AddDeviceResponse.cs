namespace Torderio.App.Backend.Wire;

/// <summary>Response of the device addition: granted, pending approval, or rejected.</summary>
public sealed class AddDeviceResponse
{
    /// <summary>
    /// Three separate flags; the shown code does not enforce that exactly one is set.
    /// </summary>
    public bool Rejected { get; set; }
    public bool Pending { get; set; }
    public bool Granted { get; set; }
}
