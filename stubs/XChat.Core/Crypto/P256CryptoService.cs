// Stand-in for the app's core assemblies: ECDSA P-256 signatures and AES-256-GCM sealing.
using System.Security.Cryptography;
using XChat.Core.Interfaces;

namespace XChat.Core.Crypto;

public sealed class P256CryptoService : ICryptoService
{
    private const int NonceSize = 12, TagSize = 16;

    public bool Verify(byte[] data, byte[] signature, byte[] publicKeySpki)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
    }

    public byte[] Sign(byte[] data, string privateKeyPkcs8)
    {
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8), out _);
        return key.SignData(data, HashAlgorithmName.SHA256);
    }

    public byte[] Encrypt(byte[] key, byte[] plaintext)
    {
        var sealedData = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, sealedData.AsSpan(NonceSize, plaintext.Length), sealedData.AsSpan(NonceSize + plaintext.Length));
        return sealedData;
    }

    public byte[] Decrypt(byte[] key, byte[] sealedData)
    {
        if (sealedData.Length < NonceSize + TagSize) throw new CryptographicException("Sealed data too short");
        var plaintext = new byte[sealedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(sealedData.AsSpan(0, NonceSize), sealedData.AsSpan(NonceSize, plaintext.Length), sealedData.AsSpan(sealedData.Length - TagSize), plaintext);
        return plaintext;
    }
}
