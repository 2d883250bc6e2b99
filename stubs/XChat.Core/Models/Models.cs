// Stand-in for the app's core assemblies: the models that the codec and key store exchange.
namespace XChat.Core.Models;

public enum MessageType { Text, System }

public enum MessageEventType { Message, System }

public sealed class Message
{
    public string MessageId { get; set; } = "";
    public string ConversationId { get; set; } = "";
    public string SenderId { get; set; } = "";
    public string? Text { get; set; }
    public long KeyVersion { get; set; }
    public MessageEventType EventType { get; set; }
    public MessageType Type { get; set; }
    public List<string>? Media { get; set; }
    public bool IsDeleted { get; set; }
}

public sealed class ConversationKey
{
    public string ConversationId { get; set; } = "";
    public long Version { get; set; }
    /// <summary>Base64 of the 32-byte AES-256 key.</summary>
    public string Key { get; set; } = "";
}

/// <summary>PrivateKey is base64 PKCS#8, PublicKey base64 SubjectPublicKeyInfo.</summary>
public sealed class KeyPair
{
    public string PrivateKey { get; set; } = "";
    public string PublicKey { get; set; } = "";
}

public sealed class IdentityKeys
{
    public long Version { get; set; }
    public KeyPair EncryptionKeyPair { get; set; } = new();
    public KeyPair SigningKeyPair { get; set; } = new();
}

public sealed class UserPublicKey
{
    public string UserId { get; set; } = "";
    public long Version { get; set; }
    public string PublicKey { get; set; } = "";
    public string SigningPublicKey { get; set; } = "";
    public string? IdentityPublicKeySignature { get; set; }
}
