// Stand-in for System.Security.Cryptography.ProtectedData (the Windows DPAPI package, which throws
// off Windows), compiled into Linux builds only. Real authenticated encryption: AES-256-GCM with a
// random key kept in one key file per scope in the app's own folders (CurrentUser:
// BrandSettings.LocalAppDataDirectory, LocalMachine: BrandSettings.ProgramDataDirectory, so a
// dev-stage run keeps them in the folders it was given), the optional entropy bound in as
// associated data, so a wrong entropy or another scope's key fails to unprotect as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object Gate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not a protected blob.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] Key(DataProtectionScope scope)
    {
        var folder = scope == DataProtectionScope.LocalMachine
            ? Torderio.App.Brand.BrandSettings.ProgramDataDirectory
            : Torderio.App.Brand.BrandSettings.LocalAppDataDirectory;
        var path = IO.Path.Combine(folder, ".dpapi-standin", scope + ".key");
        lock (Gate)
        {
            if (IO.File.Exists(path)) return IO.File.ReadAllBytes(path);
            IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(path)!);
            var key = RandomNumberGenerator.GetBytes(32);
            IO.File.WriteAllBytes(path, key);
            if (!OperatingSystem.IsWindows())
                IO.File.SetUnixFileMode(path, IO.UnixFileMode.UserRead | IO.UnixFileMode.UserWrite);
            return key;
        }
    }
}
