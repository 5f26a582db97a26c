using System.Text.Json.Serialization;

namespace Torderio.App.Backend.Wire;

/// <summary>Body for devices_reject_addition.</summary>
public sealed class EnrollmentRejectRequest
{
    // The wire name must stay lowercase "email".
    [JsonPropertyName("email")] public string Email { get; set; } = "";
}
