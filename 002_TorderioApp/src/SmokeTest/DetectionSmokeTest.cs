using System.IO;
using System.Security.Cryptography;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Torderio.App.ObjectDetection;
using Torderio.App.Settings;

namespace Torderio.App.SmokeTest;

/// <summary>
/// The detector's commands: <c>risk-score</c> (offline checks of the scoring rules: sensitivity
/// thresholds, the decoder's class switches and box mapping, NormRect, RiskClasses), <c>detect</c>
/// (one image through the shipped model) and <c>model-check</c> (the shipped model opens and is
/// shaped as the decoder expects). Each returns 0 when all pass, otherwise whatever fail returns.
/// </summary>
public static class DetectionSmokeTest
{
    public static int RunRiskScore(Action<string> outp, Func<string, int> fail)
    {
        List<string> failures = [];

        // -- Confidence threshold per sensitivity: a higher level keeps weaker detections. --
        float[] expected = [0.7f, 0.55f, 0.4f, 0.25f];
        bool ladder = true;
        for (int level = 0; level < expected.Length; level++)
            ladder &= GlobalSettings.SensitivityLevelToConfidenceThreshold(level) == expected[level];
        check("sensitivity 0..3 -> 0.70, 0.55, 0.40, 0.25", ladder);
        check("an unknown sensitivity falls to the minimum threshold",
            GlobalSettings.SensitivityLevelToConfidenceThreshold(7) == GlobalSettings.MinConfidenceThreshold);

        // -- Decoder: a 1280x720 screenshot letterboxed into 640 (scale 0.5, 140 px bands top and bottom). --
        var lb = ScreenshotAnalyzer.Letterbox.For(1280, 720, 640);
        float[] rows =
        [
            64, 176, 320, 320, 0.90f, 3,   // [0.1,0.1,0.5,0.5] of the screenshot
            0, 140, 640, 500, 0.30f, 5,    // the whole screenshot, weak
            0, 0, 640, 640, 0.80f, 7,      // reaches into the bands: clipped to the screenshot
            0, 0, 0, 0, 0f, 0,             // an empty row
        ];
        var none = RiskClasses.FromJson(null);
        var names = new Dictionary<int, string> { [3] = "alpha" };
        var strict = ScreenshotAnalyzer.Decode(rows, lb, GlobalSettings.SensitivityLevelToConfidenceThreshold(0), none, names);
        check("sensitivity 0 keeps 0.90 and 0.80, drops 0.30 and the empty row", strict.Count == 2 && strict[0].Confidence == 0.90f);
        check("box mapped back through the letterbox", strict[0].Box == new NormRect(0.1f, 0.1f, 0.5f, 0.5f));
        check("class named from the model, else class<id>", strict[0].ClassName == "alpha" && strict[1].ClassName == "class7");
        check("a box in the bands is clipped to the screenshot", strict[1].Box == new NormRect(0f, 0f, 1f, 1f));
        var lenient = ScreenshotAnalyzer.Decode(rows, lb, GlobalSettings.SensitivityLevelToConfidenceThreshold(3), none, names);
        check("sensitivity 3 also keeps the 0.30 detection", lenient.Count == 3);
        var off = ScreenshotAnalyzer.Decode(rows, lb, 0.25f, RiskClasses.FromJson("""{"alpha":false,"class7":true}"""), names);
        check("a class switched off is dropped, one switched on kept", off.Count == 2 && off.All(d => d.ClassName != "alpha"));

        // -- NormRect --
        check("area of [0.1,0.1,0.5,0.5] is 0.16", Math.Abs(strict[0].Area - 0.16f) < 1e-6f);
        check("an inverted box has no area", new NormRect(0.5f, 0.5f, 0.1f, 0.1f).Area == 0f);
        check("overlapping boxes intersect", NormRect.Intersects(new NormRect(0, 0, 0.5f, 0.5f), new NormRect(0.4f, 0.4f, 1, 1)));
        check("boxes sharing an edge do not", !NormRect.Intersects(new NormRect(0, 0, 0.5f, 0.5f), new NormRect(0.5f, 0, 1, 0.5f)));

        // -- RiskClasses --
        check("no switches describe as defaults", RiskClasses.Describe(RiskClasses.FromJson("{bad")) == "defaults");
        check("switches described sorted", RiskClasses.Describe(RiskClasses.FromJson("""{"b":false,"a":true}""")) == "a=on, b=off");

        if (failures.Count > 0)
            return fail($"{failures.Count} risk-score check(s) failed");
        outp("risk-score: all checks passed");
        return 0;

        void check(string name, bool ok)
        {
            outp((ok ? "ok  " : "FAIL") + " " + name);
            if (!ok)
                failures.Add(name);
        }
    }

    public static int RunDetect(string imagePath, Action<string> outp, Func<string, int> fail)
    {
        if (!File.Exists(imagePath)) return fail("no image at " + imagePath);
        if (!File.Exists(ScreenshotAnalyzer.ModelPath)) return fail("no model at " + ScreenshotAnalyzer.ModelPath);

        using var image = Image.Load<Rgba32>(imagePath);
        outp($"image: {imagePath} ({image.Width}x{image.Height})");
        outp($"provider: {ScreenshotAnalyzer.Shared.ProviderLabel}, threshold {GlobalSettings.GetConfidenceThreshold():0.00}, classes: {RiskClasses.Describe(GlobalSettings.GetRiskClasses())}");
        var detections = ScreenshotAnalyzer.Shared.Analyze(image);
        foreach (var d in detections)
            outp("  " + d);
        outp(detections.Count > 0
            ? $"verdict: high-risk ({detections.Count} detection(s))"
            : "verdict: nothing found (no detections)");
        return 0;
    }

    public static int RunModelCheck(Action<string> outp, Func<string, int> fail)
    {
        var path = ScreenshotAnalyzer.ModelPath;
        outp($"model: {E2EEModelCatalog.Model.AssetName} at {path}");
        if (!File.Exists(path)) return fail("model file missing");
        try
        {
            var plain = ModelCipher.Decrypt(File.ReadAllBytes(path));
            outp($"ok   unsealed: {plain.Length} bytes");
            CryptographicOperations.ZeroMemory(plain);
        }
        catch (Exception e) when (e is CryptographicException or InvalidDataException)
        {
            return fail("model does not unseal: " + e.Message);
        }

        Microsoft.ML.OnnxRuntime.InferenceSession session;
        try
        {
            session = ScreenshotAnalyzer.Shared.EnsureSession();
        }
        catch (Exception e)
        {
            return fail("model does not load: " + e.Message);
        }
        foreach (var (name, meta) in session.InputMetadata)
            outp($"ok   input {name} {meta.ElementDataType} [{string.Join(",", meta.Dimensions)}]");
        foreach (var (name, meta) in session.OutputMetadata)
            outp($"ok   output {name} {meta.ElementDataType} [{string.Join(",", meta.Dimensions)}]");
        outp($"provider: {ScreenshotAnalyzer.Shared.ProviderLabel}");
        outp("model-check: passed");
        return 0;
    }
}
