// Stand-in for the app's core assemblies: an in-memory key store for one session.
using XChat.Core.Interfaces;
using XChat.Core.Models;

namespace XChat.Core.Crypto;

public sealed class KeyStore
{
    private readonly Dictionary<(string ConversationId, long Version), ConversationKey> _conversationKeys = new();
    private readonly Dictionary<string, IdentityKeys> _identityKeys = new();
    private readonly Dictionary<(string UserId, long Version), UserPublicKey> _userPublicKeys = new();

    /// <summary>The stand-in keeps keys in process memory only, so it needs no crypto of its own.</summary>
    public KeyStore(ICryptoService crypto) { }

    public Task SaveConversationKeyAsync(ConversationKey key)
    {
        _conversationKeys[(key.ConversationId, key.Version)] = key;
        return Task.CompletedTask;
    }

    public Task SaveIdentityKeysAsync(string userId, IdentityKeys keys)
    {
        _identityKeys[userId] = keys;
        return Task.CompletedTask;
    }

    public Task CacheUserPublicKeyAsync(UserPublicKey key)
    {
        _userPublicKeys[(key.UserId, key.Version)] = key;
        return Task.CompletedTask;
    }

    public Task ClearAllAsync()
    {
        _conversationKeys.Clear();
        _identityKeys.Clear();
        _userPublicKeys.Clear();
        return Task.CompletedTask;
    }

    internal ConversationKey? GetConversationKey(string conversationId, long version) =>
        _conversationKeys.GetValueOrDefault((conversationId, version));

    internal ConversationKey? GetLatestConversationKey(string conversationId) =>
        _conversationKeys.Values.Where(k => k.ConversationId == conversationId).MaxBy(k => k.Version);

    internal IdentityKeys? GetIdentityKeys(string userId) => _identityKeys.GetValueOrDefault(userId);
}
