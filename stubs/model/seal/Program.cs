// Part of the stand-in for the detector weights: seals <plain.onnx> into <out.onnx.enc> with the
// app's ModelCipher.Encrypt, as the app expects the model to rest.
using Torderio.App.ObjectDetection;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: seal <plain.onnx> <out.onnx.enc>");
    return 1;
}
File.WriteAllBytes(args[1], ModelCipher.Encrypt(File.ReadAllBytes(args[0])));
Console.WriteLine($"sealed {args[0]} -> {args[1]}");
return 0;
