// Stand-in for the app's core assemblies: encodes text messages as Thrift message-create events,
// signed by the sender and optionally sealed under the conversation key, and decodes such events.
using System.Security.Cryptography;
using System.Text;
using XChat.Core.Interfaces;
using XChat.Core.Models;

namespace XChat.Core.Crypto;

public static class XChatSignatureVersion
{
    public const string CurrentText = "1";
}

public sealed class EncodedMessage
{
    public string MessageId { get; init; } = "";
    public string ConversationId { get; init; } = "";
    /// <summary>Base64 of the event struct.</summary>
    public string EncodedMessageCreateEvent { get; init; } = "";
    /// <summary>Base64 of the signature struct that the server adds to the event as field 9.</summary>
    public string EncodedMessageEventSignature { get; init; } = "";
}

/// <summary>
/// Event struct: 2 messageId, 3 senderId, 4 conversationId, 7 body {1 create}, 8 i32 event type
/// (1 system). Create struct: 100 the content struct {1 text} in plain, or 101 its AES-256-GCM
/// sealing with 103 the key version.
/// </summary>
public sealed class MessageCrypto(ICryptoService crypto, KeyStore store)
{
    private const int SystemEventType = 1;

    public string ExtractConversationIdFromEvent(string encodedEvent) =>
        Encoding.UTF8.GetString(Field(ThriftParser.Parse(Convert.FromBase64String(encodedEvent)), 4)!.GetBytes());

    public Task<EncodedMessage> EncodeUnencryptedMessageAsync(string conversationId, Message message, string userId) =>
        Task.FromResult(Encode(conversationId, message, userId, content => new ThriftWriter().Binary(100, content)));

    public Task<EncodedMessage> EncryptAndEncodeMessageAsync(string conversationId, Message message, string userId)
    {
        var key = store.GetLatestConversationKey(conversationId)
            ?? throw new InvalidOperationException("No conversation key for " + conversationId);
        return Task.FromResult(Encode(conversationId, message, userId, content =>
            new ThriftWriter().Binary(101, crypto.Encrypt(Convert.FromBase64String(key.Key), content)).I64(103, key.Version)));
    }

    /// <summary>Returns null when the event is sealed under a key that is missing or does not open it.</summary>
    public Task<Message?> DecryptEncodedMessageEventAsync(string conversationId, string encodedEvent)
    {
        var fields = ThriftParser.Parse(Convert.FromBase64String(encodedEvent));
        var create = Field(Field(fields, 7)!.GetStruct(), 1)!.GetStruct();
        var message = new Message
        {
            MessageId = Text(fields, 2), SenderId = Text(fields, 3), ConversationId = Text(fields, 4),
        };
        byte[] content;
        if (Field(create, 101) is { } sealedContent)
        {
            message.KeyVersion = (long)Field(create, 103)!.Value;
            var key = store.GetConversationKey(conversationId, message.KeyVersion);
            if (key == null) return Task.FromResult<Message?>(null);
            try { content = crypto.Decrypt(Convert.FromBase64String(key.Key), sealedContent.GetBytes()); }
            catch (CryptographicException) { return Task.FromResult<Message?>(null); }
        }
        else content = Field(create, 100)!.GetBytes();
        message.Text = Text(ThriftParser.Parse(content), 1);
        if (Field(fields, 8) is { Value: SystemEventType })
        {
            message.EventType = MessageEventType.System;
            message.Type = MessageType.System;
        }
        return Task.FromResult<Message?>(message);
    }

    private EncodedMessage Encode(string conversationId, Message message, string userId,
        Func<byte[], ThriftWriter> create)
    {
        var identity = store.GetIdentityKeys(userId)
            ?? throw new InvalidOperationException("No identity keys for " + userId);
        var createStruct = create(new ThriftWriter().String(1, message.Text ?? "").Build());
        var createFields = ThriftParser.Parse(createStruct.Build());
        var payload = (Field(createFields, 100) ?? Field(createFields, 101))!.GetBytes();
        var eventStruct = new ThriftWriter()
            .String(2, message.MessageId).String(3, userId).String(4, conversationId)
            .Struct(7, new ThriftWriter().Struct(1, createStruct));
        var signed = string.Join(",", "MessageCreateEvent", message.MessageId, userId, conversationId, "", Url64(payload));
        var signature = crypto.Sign(Encoding.UTF8.GetBytes(signed), identity.SigningKeyPair.PrivateKey);
        var version = identity.Version.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var signatureStruct = new ThriftWriter()
            .String(1, Url64(signature)).String(2, version).String(3, XChatSignatureVersion.CurrentText)
            .StructList(5, new ThriftWriter().String(1, userId).String(2, version));
        return new EncodedMessage
        {
            MessageId = message.MessageId,
            ConversationId = conversationId,
            EncodedMessageCreateEvent = Convert.ToBase64String(eventStruct.Build()),
            EncodedMessageEventSignature = Convert.ToBase64String(signatureStruct.Build()),
        };
    }

    private static ThriftFieldValue? Field(List<ThriftFieldValue> fields, short id) => fields.FirstOrDefault(f => f.FieldId == id);

    private static string Text(List<ThriftFieldValue> fields, short id) =>
        Field(fields, id) is { } field ? Encoding.UTF8.GetString(field.GetBytes()) : "";

    private static string Url64(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
