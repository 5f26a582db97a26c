/*
 * Carries DevSignPk, OS, device names and account id for a device addition; DevSignPk, unlike the
 * others, has no empty-string default.
 */
namespace Torderio.App.Backend.Wire;

/// <summary>Request shape sent to devices_add_v2.</summary>
public sealed class DeviceAddRequest
{
    public string DevSignPk { get; set; } = null!;
    public string Os { get; set; } = "";
    public string DeviceMarketName { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string AccountId { get; set; } = "";
}
