namespace Torderio.App.ObjectDetection;

/// <summary>
/// The model files the app ships. <see cref="Model"/> is the screenshot detector, sealed with
/// <see cref="ModelCipher"/> under <c>models\</c> beside the exe.
/// </summary>
public static class E2EEModelCatalog
{
    public static class Model
    {
        /// <summary>File name under <c>models\</c>; see <see cref="ScreenshotAnalyzer.ModelPath"/>.</summary>
        public const string AssetName = "Yolo26n_21class_640.onnx.enc";
    }
}
