// Stands in for DpapiKeyProtector (Windows DPAPI): AES-GCM under a random 32-byte key kept in a file.
using System.Security.Cryptography;

namespace SylaNor.ResponseService.Stubs;

/// <summary>Protects keys with AES-256-GCM under a key created in, or read from, the given file.</summary>
public sealed class FileKeyProtector : IKeyProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _key;

    public FileKeyProtector(string keyFilePath)
    {
        if (!File.Exists(keyFilePath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyFilePath))!);
            // Unlike Windows DPAPI, which derives its key from the user or machine account, this
            // stub creates its own 32-byte key in the given file.
            File.WriteAllBytes(keyFilePath, RandomNumberGenerator.GetBytes(32));
        }
        _key = File.ReadAllBytes(keyFilePath);
        if (_key.Length != 32) throw new CryptographicException("The protector key file must hold 32 bytes.");
    }

    public string ProtectorId => "file-aes-gcm-v1";

    public byte[] Protect(ReadOnlySpan<byte> key)
    {
        var output = new byte[NonceSize + TagSize + key.Length];
        RandomNumberGenerator.Fill(output.AsSpan(0, NonceSize));
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(output.AsSpan(0, NonceSize), key, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return output;
    }

    public byte[] Unprotect(ReadOnlySpan<byte> protectedKey)
    {
        if (protectedKey.Length < NonceSize + TagSize) throw new CryptographicException("The protected key is too short.");
        var output = new byte[protectedKey.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key, TagSize);
        aes.Decrypt(protectedKey[..NonceSize], protectedKey[(NonceSize + TagSize)..], protectedKey.Slice(NonceSize, TagSize), output);
        return output;
    }
}
