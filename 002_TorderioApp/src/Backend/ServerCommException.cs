namespace Torderio.App.Backend;

/// <summary>
/// A failed exchange with the backend: what stopped it (<see cref="Kind"/>), the HTTP status when
/// there was one, and the underlying exception kept as <see cref="Exception.InnerException"/>.
/// </summary>
public sealed class ServerCommException : Exception
{
    public ServerCommErrorKind Kind { get; }
    public int? Status { get; }

    public ServerCommException(ServerCommErrorKind kind, string? message = null, int? status = null, Exception? inner = null)
        : base(message ?? kind.ToString(), inner)
    {
        Kind = kind;
        Status = status ?? (int?)(inner as HttpRequestException)?.StatusCode;
    }

    public static ServerCommException FailedToGetPresignedUrls(Exception inner) =>
        new(ServerCommErrorKind.FailedToGetPresignedUrls, $"Could not get presigned URLs: {inner.Message}", inner: inner);

    public static ServerCommException UploadFailed(int status) =>
        new(ServerCommErrorKind.UploadFailed, $"Upload failed with HTTP {status}", status);

    public static ServerCommException InvalidImageData(string reason) =>
        new(ServerCommErrorKind.InvalidImageData, $"Invalid image data: {reason}");
}
