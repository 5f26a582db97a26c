namespace Torderio.App.DataSync;

/// <summary>What one row's upload attempt came to; Status is the HTTP status when there was one.</summary>
public sealed record UploadOutcome(UploadOutcomeKind Kind, int? Status = null)
{
    public static UploadOutcome Uploaded { get; } = new(UploadOutcomeKind.Uploaded);
    public static UploadOutcome NoAnswer { get; } = new(UploadOutcomeKind.NoAnswer);
}
