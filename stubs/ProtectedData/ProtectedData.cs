// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI) on machines without it.
// Data is sealed with AES-GCM under a random 256-bit key kept in a per-user key file that only
// its owner can read (KeyFileVariable names another file, as another user's key would be); data
// sealed under another key fails to open with CryptographicException, as DPAPI's does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    public const string KeyFileVariable = "INTERVIEWCOPILOT_DPAPI_KEY_FILE";

    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly Lock KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), AssociatedData(optionalEntropy, scope));
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        // A wrong key or altered bytes fail the tag check with AuthenticationTagMismatchException,
        // a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, AssociatedData(optionalEntropy, scope));
        return plain;
    }

    private static byte[] AssociatedData(byte[]? entropy, DataProtectionScope scope) => [(byte)scope, .. entropy ?? []];

    private static byte[] Key()
    {
        var path = Environment.GetEnvironmentVariable(KeyFileVariable);
        if (string.IsNullOrWhiteSpace(path))
            path = IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "InterviewCopilot.StandIn", "dpapi.key");
        lock (KeyLock)
        {
            if (IO.File.Exists(path)) return IO.File.ReadAllBytes(path);
            IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(path)!);
            var key = RandomNumberGenerator.GetBytes(32);
            var options = new IO.FileStreamOptions { Mode = IO.FileMode.CreateNew, Access = IO.FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = IO.UnixFileMode.UserRead | IO.UnixFileMode.UserWrite;
            using (var file = new IO.FileStream(path, options)) file.Write(key);
            return key;
        }
    }
}
