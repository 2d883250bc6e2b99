/*
 * Loads the app's core assemblies from the directory given as the only argument, then reads one
 * JSON request from standard input and prints one JSON verdict line. Run validates the fields and
 * stores the key in a fresh KeyStore that MessageCrypto reads. It checks the event's outer
 * conversation id before decrypting, then requires a bodiless, undeleted system event bound to the
 * requested ids and key version. Any exception prints decode_failed, and every path except a wrong
 * argument count exits 0.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using XChat.Core.Crypto;
using XChat.Core.Models;

internal class CoreSystemClassifier
{
    private static int Main(string[] args)
    {
        if (args.Length != 1) return 2;
        var dir = Path.GetFullPath(args[0]);
        // Resolving is raised only after default probing fails; it then loads a DLL named after
        // the requested assembly from dir, or returns null.
        AssemblyLoadContext.Default.Resolving += (ctx, name) =>
        {
            var candidate = Path.Combine(dir, name.Name + ".dll");
            return File.Exists(candidate) ? ctx.LoadFromAssemblyPath(candidate) : null;
        };
        try { Run(); return 0; }
        catch { Console.WriteLine("{\"classified\":false,\"reason\":\"decode_failed\"}"); return 0; }
    }

    /// <summary>
    /// Accepts exactly two distinct unsigned 64-bit ids split on ':' or '-', returning them joined
    /// by '-': "12:34" and "12-34" both give "12-34", while "12:12" or "12:34-56" throw.
    /// </summary>
    private static string ConversationScope(string value)
    {
        var parts = value.Split(new[] { ':', '-' });
        if (parts.Length != 2 || parts[0] == parts[1] ||
            !ulong.TryParse(parts[0], out _) || !ulong.TryParse(parts[1], out _))
            throw new ArgumentException();
        return parts[0] + "-" + parts[1];
    }

    private static void Run()
    {
        using var doc = JsonDocument.Parse(Console.In.ReadToEnd());
        var root = doc.RootElement;
        var conversationId = root.GetProperty("conversationId").GetString()!;
        var encoded = root.GetProperty("encodedEvent").GetString()!;
        var messageId = root.GetProperty("messageId").GetString()!;
        var senderId = root.GetProperty("senderId").GetString()!;
        var keyVersion = root.GetProperty("conversationKeyVersion").GetInt64();
        var key = Convert.FromBase64String(root.GetProperty("conversationKey").GetString()!);
        if (key.Length != 32 || encoded.Length == 0 || encoded.Length > 8 * 1024 * 1024 ||
            keyVersion <= 0 || messageId.Length == 0 || senderId.Length == 0)
            throw new ArgumentException();

        var scope = ConversationScope(conversationId);
        var participants = scope.Split('-');
        // The sender must be one of the two conversation participants.
        if (senderId != participants[0] && senderId != participants[1]) throw new ArgumentException();

        var crypto = new P256CryptoService();
        var keys = new KeyStore(crypto);
        keys.SaveConversationKeyAsync(new ConversationKey {
            ConversationId = conversationId,
            Version = keyVersion,
            Key = Convert.ToBase64String(key)
        }).GetAwaiter().GetResult();
        Array.Clear(key, 0, key.Length);

        var service = new MessageCrypto(crypto, keys);
        // The outer id is compared first, so a mismatched event yields reason "scope" without
        // being decrypted.
        var outerScope = ConversationScope(service.ExtractConversationIdFromEvent(encoded));
        if (outerScope != scope) { Console.WriteLine("{\"classified\":false,\"reason\":\"scope\"}"); return; }

        var decoded = service.DecryptEncodedMessageEventAsync(conversationId, encoded).GetAwaiter().GetResult();
        var ok = decoded != null &&
            ConversationScope(decoded.ConversationId) == scope &&
            decoded.MessageId == messageId &&
            decoded.SenderId == senderId &&
            decoded.KeyVersion == keyVersion &&
            decoded.EventType == MessageEventType.System &&
            decoded.Type == MessageType.System &&
            string.IsNullOrEmpty(decoded.Text) &&
            (decoded.Media == null || decoded.Media.Count == 0) &&
            !decoded.IsDeleted;
        Console.WriteLine(ok ? "{\"classified\":true,\"kind\":\"system_no_body\"}"
                             : "{\"classified\":false,\"reason\":\"not_system_or_unbound\"}");
    }
}
