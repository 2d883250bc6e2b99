// Stand-in for the app's core assemblies: the crypto service that the key store and codec take.
namespace XChat.Core.Interfaces;

public interface ICryptoService
{
    /// <summary>ECDSA P-256 / SHA-256 over data; signature is r||s, key is SubjectPublicKeyInfo.</summary>
    bool Verify(byte[] data, byte[] signature, byte[] publicKeySpki);
    /// <summary>Signs data with a base64 PKCS#8 P-256 key, giving 64 bytes r||s.</summary>
    byte[] Sign(byte[] data, string privateKeyPkcs8);
    /// <summary>AES-256-GCM: returns nonce (12) | ciphertext | tag (16).</summary>
    byte[] Encrypt(byte[] key, byte[] plaintext);
    byte[] Decrypt(byte[] key, byte[] sealedData);
}
