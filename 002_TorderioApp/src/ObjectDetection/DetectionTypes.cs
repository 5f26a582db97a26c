namespace Torderio.App.ObjectDetection;

/// <summary>
/// A single detected object's bounding box, expressed as edge coordinates normalized to 0–1 of the source image's width/height.
/// </summary>
public readonly record struct NormRect(float Left, float Top, float Right, float Bottom)
{
    /// <summary>
    /// Negative when the box is inverted; Area treats that as 0.
    /// </summary>
    public float Width => Right - Left;

    public float Height => Bottom - Top;

    /// <summary>Total area in normalized (0–1) image space; 0 for an empty or inverted box.</summary>
    public float Area => Width > 0 && Height > 0 ? Width * Height : 0f;

    /// <summary>Strict-interior overlap test — shared edges do not count as intersection.</summary>
    public static bool Intersects(in NormRect a, in NormRect b) =>
        a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

    /// <summary>
    /// Invariant culture keeps the decimal point a '.', whatever the user's locale; three decimals,
    /// e.g. [0.100,0.250,0.500,0.750].
    /// </summary>
    public override string ToString() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"[{Left:F3},{Top:F3},{Right:F3},{Bottom:F3}]");
}

/// <summary>
/// A single detected object — class id + display name + normalized box + model confidence.
/// </summary>
public sealed record Detection(int ClassId, string ClassName, NormRect Box, float Confidence)
{
    /// <summary>
    /// Normalized like the box, so 0.25 means a quarter of the image.
    /// </summary>
    public float Area => Box.Area;

    public override string ToString() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{ClassName} {Confidence:F3} {Box}");
}
