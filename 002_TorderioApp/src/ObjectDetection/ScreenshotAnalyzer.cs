using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Torderio.App.Logging;
using Torderio.App.Settings;

namespace Torderio.App.ObjectDetection;

/// <summary>
/// Finds risky objects in a screenshot with the shipped detector (<see cref="E2EEModelCatalog.Model"/>).
/// The sealed model is opened with <see cref="ModelCipher"/> into memory only and run by ONNX Runtime
/// on the CPU. The screenshot is letterboxed into the model's square input (RGB, 0–1, grey padding);
/// the model answers rows of <c>x1, y1, x2, y2, score, class</c> in input pixels, duplicates already
/// suppressed. A row becomes a <see cref="Detection"/> when its score reaches the confidence threshold
/// the account's sensitivity set, and its class is not switched off in the account's
/// <see cref="RiskClasses"/>.
/// </summary>
public sealed class ScreenshotAnalyzer
{
    public static ScreenshotAnalyzer Shared { get; } = new();

    public static string ModelPath =>
        Path.Combine(AppContext.BaseDirectory, "models", E2EEModelCatalog.Model.AssetName);

    /// <summary>Values per output row: x1, y1, x2, y2, score, class.</summary>
    internal const int RowValues = 6;

    /// <summary>The letterbox padding, the grey the model was trained with.</summary>
    private const float PadValue = 114f / 255f;

    private readonly object _gate = new();
    private InferenceSession? _session;
    private string _inputName = "";
    private int _inputSize;
    /// <summary>Class names from the model's <c>names</c> metadata; a class without one is <c>class&lt;id&gt;</c>.</summary>
    private Dictionary<int, string> _names = new();

    private ScreenshotAnalyzer()
    {
    }

    /// <summary>Only the CPU provider is used, on every machine.</summary>
    public string ProviderLabel => "CPU";

    /// <summary>
    /// Detections in <paramref name="image"/>, best first. Throws when the model is missing
    /// (FileNotFoundException), tampered (CryptographicException) or not shaped as decoded here.
    /// </summary>
    public IReadOnlyList<Detection> Analyze(Image<Rgba32> image)
    {
        var session = EnsureSession();
        var lb = Letterbox.For(image.Width, image.Height, _inputSize);
        var input = ToInput(image, lb);
        using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(_inputName, input) });
        var output = results[0].AsEnumerable<float>().ToArray();
        return Decode(output, lb, GlobalSettings.GetConfidenceThreshold(), GlobalSettings.GetRiskClasses(), _names);
    }

    /// <summary>The open session, loading the model on first use.</summary>
    internal InferenceSession EnsureSession()
    {
        lock (_gate)
        {
            if (_session is not null) return _session;

            var plain = ModelCipher.Decrypt(File.ReadAllBytes(ModelPath));
            InferenceSession session;
            try
            {
                session = new InferenceSession(plain);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }

            var (inputName, input) = session.InputMetadata.First();
            var output = session.OutputMetadata.First().Value;
            int[] inputDims = input.Dimensions, outputDims = output.Dimensions;
            if (inputDims.Length != 4 || inputDims[1] != 3 || inputDims[2] <= 0 || inputDims[2] != inputDims[3] || outputDims.Length != 3 || outputDims[2] != RowValues)
            {
                session.Dispose();
                throw new InvalidDataException(
                    $"model input [{string.Join(",", inputDims)}] / output [{string.Join(",", outputDims)}] is not [1,3,S,S] / [1,N,{RowValues}]");
            }

            _names = new();
            if (session.ModelMetadata.CustomMetadataMap.TryGetValue("names", out var names))
            {
                // Written as a dict, e.g. {0: 'person', 1: 'car'}.
                foreach (Match m in Regex.Matches(names, @"(\d+)\s*:\s*'([^']*)'"))
                    _names[int.Parse(m.Groups[1].Value)] = m.Groups[2].Value;
            }
            _inputName = inputName;
            _inputSize = inputDims[2];
            _session = session;
            AppLogger.Info($"ScreenshotAnalyzer: model loaded ({_inputSize}px input, {_names.Count} class names, provider {ProviderLabel})");
            return session;
        }
    }

    /// <summary>
    /// How a <see cref="Width"/>×<see cref="Height"/> image sits in the model's square input: scaled
    /// by <see cref="Scale"/> to fit, centred between grey bands.
    /// </summary>
    internal readonly record struct Letterbox(int Width, int Height, int Size, float Scale, int ScaledWidth, int ScaledHeight)
    {
        public static Letterbox For(int width, int height, int size)
        {
            var scale = Math.Min((float)size / width, (float)size / height);
            return new Letterbox(width, height, size, scale,
                Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
        }

        public int PadX => (Size - ScaledWidth) / 2;
        public int PadY => (Size - ScaledHeight) / 2;
    }

    /// <summary>NCHW float RGB in 0–1, padded grey around the scaled image.</summary>
    private static DenseTensor<float> ToInput(Image<Rgba32> image, Letterbox lb)
    {
        var tensor = new DenseTensor<float>(new[] { 1, 3, lb.Size, lb.Size });
        var data = tensor.Buffer.Span;
        data.Fill(PadValue);
        var plane = lb.Size * lb.Size;

        using var scaled = image.Clone(c => c.Resize(lb.ScaledWidth, lb.ScaledHeight));
        scaled.ProcessPixelRows(rows =>
        {
            var span = tensor.Buffer.Span;
            for (int y = 0; y < rows.Height; y++)
            {
                var row = rows.GetRowSpan(y);
                var at = (y + lb.PadY) * lb.Size + lb.PadX;
                for (int x = 0; x < row.Length; x++)
                {
                    span[at + x] = row[x].R / 255f;
                    span[plane + at + x] = row[x].G / 255f;
                    span[2 * plane + at + x] = row[x].B / 255f;
                }
            }
        });
        return tensor;
    }

    /// <summary>
    /// Output rows to detections on the source image: rows under <paramref name="threshold"/> and
    /// classes switched off in <paramref name="classes"/> are dropped; boxes are mapped back through
    /// the letterbox and clipped to the image.
    /// </summary>
    internal static List<Detection> Decode(ReadOnlySpan<float> output, Letterbox lb, float threshold,
        IReadOnlyDictionary<string, bool> classes, IReadOnlyDictionary<int, string> names)
    {
        var found = new List<Detection>();
        for (int r = 0; r + RowValues <= output.Length; r += RowValues)
        {
            var row = output.Slice(r, RowValues);
            var score = row[4];
            if (score < threshold) continue;

            var id = (int)MathF.Round(row[5]);
            var name = names.TryGetValue(id, out var n) ? n : $"class{id}";
            if (classes.TryGetValue(name, out var on) && !on) continue;

            var box = new NormRect(
                X(row[0]), Y(row[1]), X(row[2]), Y(row[3]));
            found.Add(new Detection(id, name, box, score));
        }
        found.Sort((a, b) => b.Confidence.CompareTo(a.Confidence));
        return found;

        float X(float v) => Math.Clamp((v - lb.PadX) / lb.Scale / lb.Width, 0f, 1f);
        float Y(float v) => Math.Clamp((v - lb.PadY) / lb.Scale / lb.Height, 0f, 1f);
    }
}
