using System.Security.Cryptography;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Torderio.App.ObjectDetection;
using Torderio.App.Settings;
using Torderio.App.SmokeTest;

namespace Torderio.Tests.ObjectDetection;

public class DetectionTests
{
    [Fact]
    public void Decoder_maps_rows_back_to_the_screenshot_and_drops_those_under_the_sensitivity_threshold()
    {
        // A 300x600 portrait in 640: scale 1.0667, 160 px grey bands left and right.
        var lb = ScreenshotAnalyzer.Letterbox.For(300, 600, 640);
        float[] output =
        [
            160, 0, 320, 320, 0.60f, 2,
            240, 320, 480, 640, 0.50f, 4,
            0, 0, 640, 640, 0.95f, 9,
        ];
        var names = new Dictionary<int, string> { [2] = "two", [4] = "four", [9] = "nine" };
        var classes = RiskClasses.FromJson("""{"nine":false}""");

        var strict = ScreenshotAnalyzer.Decode(output, lb, GlobalSettings.SensitivityLevelToConfidenceThreshold(1), classes, names);
        var d = Assert.Single(strict);
        Assert.Equal((2, "two", 0.60f), (d.ClassId, d.ClassName, d.Confidence));
        Assert.Equal(0f, d.Box.Left, 3);
        Assert.Equal(0.5f, d.Box.Right, 3);
        Assert.Equal(0.5f, d.Box.Bottom, 3);

        var lenient = ScreenshotAnalyzer.Decode(output, lb, GlobalSettings.SensitivityLevelToConfidenceThreshold(2), classes, names);
        Assert.Equal(["two", "four"], lenient.Select(x => x.ClassName));
        Assert.Equal(new NormRect(0.25f, 0.5f, 1f, 1f).ToString(), lenient[1].Box.ToString());
    }

    [Fact]
    public void ModelCipher_refuses_a_tampered_or_truncated_blob()
    {
        var sealedBlob = ModelCipher.Encrypt("model bytes"u8);
        Assert.Equal("model bytes"u8.ToArray(), ModelCipher.Decrypt(sealedBlob));

        sealedBlob[20] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => ModelCipher.Decrypt(sealedBlob));
        Assert.Throws<InvalidDataException>(() => ModelCipher.Decrypt(new byte[27]));
    }
}

[Collection("global")]
public class DetectionSmokeTests
{
    [Fact]
    public void Shipped_placeholder_model_loads_and_finds_nothing_in_a_png()
    {
        GlobalSettings.Load();
        GlobalSettings.SetConfidenceThreshold(GlobalSettings.MinConfidenceThreshold);
        var png = Path.Combine(TestEnvironment.Root, "screen.png");
        Directory.CreateDirectory(TestEnvironment.Root);
        using (var image = new Image<Rgba32>(1024, 768, new Rgba32(200, 30, 30)))
            image.SaveAsPng(png);

        var lines = new List<string>();
        int Fail(string s) { lines.Add("FAIL: " + s); return 1; }

        Assert.True(DetectionSmokeTest.RunModelCheck(lines.Add, Fail) == 0, string.Join("\n", lines));
        Assert.Contains("ok   output output0 Float [1,300,6]", lines);
        Assert.Equal(0, DetectionSmokeTest.RunDetect(png, lines.Add, Fail));
        Assert.Equal("verdict: nothing found (no detections)", lines[^1]);
        Assert.Equal(1, DetectionSmokeTest.RunDetect(png + ".missing", lines.Add, Fail));
        Assert.Equal(0, DetectionSmokeTest.RunRiskScore(lines.Add, Fail));
    }
}
