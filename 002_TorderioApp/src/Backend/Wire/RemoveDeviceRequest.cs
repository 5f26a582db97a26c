namespace Torderio.App.Backend.Wire;

/// <summary>Body for devices_remove_v2. AccountId identifies the account the device is removed from.</summary>
public sealed class RemoveDeviceRequest
{
    /// <summary>
    /// Empty by default, so an unset id is sent as an empty string rather than omitted.
    /// </summary>
    public string AccountId { get; set; } = "";
}
