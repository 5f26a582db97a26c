using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using Windows.Storage.Streams;
using ImageSharpRectangle = SixLabors.ImageSharp.Rectangle;
using OcrEngine = Windows.Media.Ocr.OcrEngine;
using OcrLine = Windows.Media.Ocr.OcrLine;
using OcrResult = Windows.Media.Ocr.OcrResult;
using SoftwareBitmap = Windows.Graphics.Imaging.SoftwareBitmap;

namespace Torderio.App.Ocr;

/// <summary>
/// On-device OCR-based redaction.
///
/// Windows ships an OCR engine in-box — the <c>Windows.Media.Ocr</c> WinRT API,
/// backed by the OS's language packs (<c>OcrEngine.TryCreateFromUserProfileLanguages</c>)
/// — so <b>no runtime model download is needed</b>. When no language pack covers
/// any of the user's profile languages, every entry point here no-ops, so the
/// caller keeps the uncensored image.
///
/// Draws every OCR word box in solid black, in place, over the screenshot.
///
/// <b>Should not run on the UI thread.</b> <see cref="RedactInPlaceAsync"/> runs
/// OCR and marshals pixels through a WinRT <c>SoftwareBitmap</c> copy.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WindowsOcrRedactor
{
    /// <summary>Pixels of padding added around each OCR word's reported box.</summary>
    private const int RectInflatePx = 4;

    // One instance shared for the whole process lifetime.
    public static WindowsOcrRedactor Shared { get; } = new();

    /// <summary>
    /// Guards only the engine creation; the fast-path reads of _engine and _initFailed outside the
    /// lock are rechecked inside it.
    /// </summary>
    private readonly object _gate = new();
    private OcrEngine? _engine;
    /// <summary>
    /// Once set, stays true for the process lifetime, so a missing language pack is never retried.
    /// </summary>
    private bool _initFailed;

    private WindowsOcrRedactor()
    {
    }

    /// <summary>
    /// Draws every detected OCR word's box in solid black over <paramref name="image"/>, in place. No-op (just logs) when
    /// the OCR engine is unavailable or recognition errors or finds no words — the caller proceeds with the original, uncensored image.
    /// </summary>
    public async Task RedactInPlaceAsync(SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> image)
    {
        // Null means OCR is unavailable; the image is left exactly as passed in.
        OcrEngine? engine = EnsureEngine();
        if (engine is null)
        {
            return;
        }
        SoftwareBitmap? bitmap = null;
        try
        {
            // The OCR engine takes a SoftwareBitmap, not ImageSharp pixels, so the screenshot is
            // copied across first.
            bitmap = await ToSoftwareBitmapAsync(image).ConfigureAwait(false);
            OcrResult result = await engine.RecognizeAsync(bitmap);
            // Collected before any drawing, so recognition runs on the untouched image and
            // painting starts only after all words are known.
            List<ImageSharpRectangle> rects = new();
            foreach (OcrLine line in result.Lines)
            {
                foreach (Windows.Media.Ocr.OcrWord word in line.Words)
                {
                    // BoundingRect is in the bitmap's pixel space, which matches the ImageSharp
                    // image because the conversion keeps dimensions.
                    var r = word.BoundingRect;
                    // Floor the origin and ceil the size so fractional boxes round outward, then
                    // grow by 4 px each side: a box at X 10.6, width 20.2 becomes X 6, width 29.
                    rects.Add(new ImageSharpRectangle(
                        (int)Math.Floor(r.X) - RectInflatePx,
                        (int)Math.Floor(r.Y) - RectInflatePx,
                        (int)Math.Ceiling(r.Width) + RectInflatePx * 2,
                        (int)Math.Ceiling(r.Height) + RectInflatePx * 2));
                }
            }
            // With no words found the image is not touched at all.
            if (rects.Count > 0)
            {
                DrawBlackRects(image, rects);
            }
        }
        catch (Exception e)
        {
            // Any failure, in conversion or recognition, is swallowed after logging; the caller
            // gets no exception and continues with the unredacted image.
            Logging.AppLogger.Warning($"WindowsOcrRedactor: redaction failed ({e.Message}); image unredacted");
        }
        finally
        {
            // The bitmap holds a native pixel copy, so it is released on every path, including
            // failure.
            bitmap?.Dispose();
        }
    }

    /// <summary>
    /// Converts the already-decoded ImageSharp screenshot to a WinRT <see cref="SoftwareBitmap"/> for the OCR engine — a BMP
    /// round-trip into an in-memory stream exposed as an <c>IRandomAccessStream</c> via
    /// <c>WindowsRuntimeStreamExtensions.AsRandomAccessStream</c>, decoded as premultiplied BGRA8.
    /// </summary>
    private static async Task<SoftwareBitmap> ToSoftwareBitmapAsync(
        SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> source)
    {
        using MemoryStream ms = new();
        // BMP is lossless, so the decoded pixels match the source exactly.
        await source.SaveAsBmpAsync(ms, new SixLabors.ImageSharp.Formats.Bmp.BmpEncoder()).ConfigureAwait(false);
        // Rewind after writing; otherwise the decoder would start reading at the end of the
        // stream.
        ms.Position = 0;
        using IRandomAccessStream randomAccessStream = ms.AsRandomAccessStream();
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(randomAccessStream);
        return await decoder.GetSoftwareBitmapAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
    }

    /// <summary>
    /// Fills every pixel covered by the given rects with solid opaque black, clipped to the image bounds, using ImageSharp's
    /// <c>ProcessPixelRows</c> row accessor to write the pixels in place.
    /// </summary>
    private static void DrawBlackRects(SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> image, List<ImageSharpRectangle> rects)
    {
        var black = new SixLabors.ImageSharp.PixelFormats.Rgba32(0, 0, 0, 255);
        image.ProcessPixelRows(accessor =>
        {
            int imgWidth = accessor.Width;
            int imgHeight = accessor.Height;
            foreach (var r in rects)
            {
                // Padding can push boxes past the edges, so each rect is clipped to the image; an
                // X of -4 starts at 0.
                int y0 = Math.Max(0, r.Y);
                int y1 = Math.Min(imgHeight, r.Y + r.Height);
                int x0 = Math.Max(0, r.X);
                int x1 = Math.Min(imgWidth, r.X + r.Width);
                // Rects that are wholly outside the image, or empty after clipping, are skipped.
                if (x0 >= x1 || y0 >= y1)
                {
                    continue;
                }
                for (int y = y0; y < y1; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = x0; x < x1; x++)
                    {
                        row[x] = black;
                    }
                }
            }
        });
    }

    /// <summary>Lazily initializes the OCR engine once, from whatever language packs the OS profile has installed. <c>null</c> if init was already attempted and failed (no usable language pack) — don't retry every call.</summary>
    private OcrEngine? EnsureEngine()
    {
        if (_engine is not null)
        {
            return _engine;
        }
        if (_initFailed)
        {
            return null;
        }
        lock (_gate)
        {
            if (_engine is not null)
            {
                return _engine;
            }
            if (_initFailed)
            {
                return null;
            }
            try
            {
                // Returns null rather than throwing when no profile language has a recognizer.
                _engine = OcrEngine.TryCreateFromUserProfileLanguages();
                if (_engine is null)
                {
                    Logging.AppLogger.Warning("WindowsOcrRedactor: no usable OCR language packs — text redaction disabled");
                    _initFailed = true;
                    return null;
                }
                // Reached once per process; later calls return through the fast path.
                Logging.AppLogger.Info($"WindowsOcrRedactor: initialized for language '{_engine.RecognizerLanguage.LanguageTag}'");
                return _engine;
            }
            catch (Exception e)
            {
                Logging.AppLogger.Error($"WindowsOcrRedactor: init failed: {e.Message}");
                _initFailed = true;
                return null;
            }
        }
    }
}
