namespace Torderio.App.Utils;

/// <summary>Unix-millisecond timestamps taken from <see cref="TrustedTime"/>.</summary>
public static class Timestamper
{
    public static long GetTimestamp() => new DateTimeOffset(TrustedTime.Now, TimeSpan.Zero).ToUnixTimeMilliseconds();
}
