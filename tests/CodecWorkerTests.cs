/*
 * Runs CodecWorker as a child process and checks its line protocol: one JSON request written per
 * line to standard input, one JSON reply read per line from standard output, after a first ready
 * line. Worker owns the process, numbers requests and wraps each payload in an envelope with
 * owner, account and epoch. The static builders make init, signing-key, conversation-key and
 * encode payloads from two P-256 key pairs created once and shared by all tests. The tests cover
 * startup, the epoch rules, key storage, the encode modes, signed decoding, close and shutdown,
 * and malformed lines.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

/// <summary>The worker as a child process, one request line and one reply line at a time.</summary>
sealed class Worker : IDisposable
{
    /// <summary>
    /// The field initializer starts the process before the constructor body runs, so Ready can read
    /// the first output line.
    /// </summary>
    public readonly Process Process = Programs.Start("CodecWorker", "CodecWorker.dll", Programs.Core);
    public readonly string? Ready;
    /// <summary>
    /// Request counter; Send pre-increments it, so the first request of a worker has id "1" and
    /// every Send, failed or not, uses up one id.
    /// </summary>
    int next;
    public Worker() => Ready = Process.StandardOutput.ReadLine();

    /// <summary>
    /// Blocks until exactly one reply line arrives; if the worker has closed its output, ReadLine
    /// gives null and the parse fails.
    /// </summary>
    public JsonNode Line(string line)
    {
        Process.StandardInput.Write(line + "\n"); Process.StandardInput.Flush();
        return JsonNode.Parse(Process.StandardOutput.ReadLine()!)!;
    }
    /// <summary>
    /// Every request uses owner "o" and account "12"; epoch is 1 unless a test passes another.
    /// </summary>
    public JsonNode Send(string op, object payload, long epoch = 1) =>
        Line(JsonSerializer.Serialize(new { id = (++next).ToString(), owner = "o", account = "12", epoch, op, payload }));
    /// <summary>
    /// Null when the reply carries no error code.
    /// </summary>
    public static string? Code(JsonNode reply) => (string?)reply["error"]?["code"];
    /// <summary>
    /// Kills the worker only if it is still running, so tests that shut it down themselves still
    /// dispose cleanly.
    /// </summary>
    public void Dispose() { if (!Process.HasExited) Process.Kill(); Process.Dispose(); }
}

public class CodecWorkerTests
{
    static string B64(byte[] value) => Convert.ToBase64String(value);
    static (byte[] Scalar, byte[] Point) NewKey()
    {
        // ExportParameters(true) includes the private scalar D; the public point is built as 0x04
        // followed by X and Y, the uncompressed form, 65 bytes for P-256.
        var p = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportParameters(true);
        return (p.D!, [4, .. p.Q.X!, .. p.Q.Y!]);
    }
    /// <summary>
    /// Created once for the class, so every test's init and signer rows share the same encryption
    /// and signing keys.
    /// </summary>
    static readonly (byte[] Scalar, byte[] Point) Enc = NewKey(), Sign = NewKey();
    /// <summary>
    /// identity is the encryption scalar followed by the signing scalar; passing another
    /// signingPublicKey gives a public key that does not match that private scalar, which the init
    /// test expects to be refused with E_BINDING.
    /// </summary>
    static object Init(byte[]? signingPublicKey = null) => new {
        userId = "12", signingKeyVersion = "1", identity = B64([.. Enc.Scalar, .. Sign.Scalar]),
        identityPublicKey = B64(Enc.Point), signingPublicKey = B64(signingPublicKey ?? Sign.Point) };
    static object Signer(string userId, byte[] signing) => new {
        userId, publicKeyVersion = "1", publicKey = B64(signing), identityPublicKey = B64(Enc.Point), identityPublicKeySignature = "sig" };
    static object Signers(params object[] signingKeys) => new { bindingVerified = true, signingKeys };
    /// <summary>
    /// The key is 32 copies of value, so the same version with a different value is a different
    /// key.
    /// </summary>
    static object Key(string version, byte value, bool verified = true) => new {
        conversationId = "12-34", verified, conversationKeyVersion = version, key = B64(Enumerable.Repeat(value, 32).ToArray()) };
    /// <summary>
    /// Each call takes a fresh GUID as message id.
    /// </summary>
    static object Encode(string mode, string conversationId = "12-34") => new {
        conversationId, mode, messageId = Guid.NewGuid().ToString(), text = "hello" };

    static Worker Started()
    {
        var worker = new Worker();
        Assert.True((bool)worker.Send("init", Init())["ok"]!);
        return worker;
    }

    [Fact]
    public void StartsWithReadyLine_AndRefusesARelativePath()
    {
        using var worker = new Worker();
        Assert.Equal("{\"kind\":\"ready\",\"protocol\":1}", worker.Ready);
        // A relative core path must give no output at all and exit code 2.
        using var relative = Programs.Start("CodecWorker", "CodecWorker.dll", "core");
        Assert.Equal("", relative.StandardOutput.ReadToEnd());
        relative.WaitForExit();
        Assert.Equal(2, relative.ExitCode);
    }

    [Fact]
    public void FolderWithoutTheCoreOrMissing_GivesStartupError()
    {
        var empty = Directory.CreateTempSubdirectory().FullName;
        // An empty folder and a folder that does not exist must both give the E_STARTUP line and
        // exit code 1.
        foreach (var folder in new[] { empty, Path.Combine(empty, "missing") })
        {
            using var process = Programs.Start("CodecWorker", "CodecWorker.dll", folder);
            Assert.Equal("{\"kind\":\"error\",\"protocol\":1,\"error\":{\"code\":\"E_STARTUP\"}}", process.StandardOutput.ReadLine());
            process.WaitForExit();
            Assert.Equal(1, process.ExitCode);
        }
    }

    [Fact]
    public void Init_EchoesTheRequestAndIsReady()
    {
        using var worker = new Worker();
        // The refused init still takes id "1", so the accepted one that follows is "2", and its
        // reply echoes epoch 3.
        Assert.Equal("E_BINDING", Worker.Code(worker.Send("init", Init(NewKey().Point), epoch: 3)));
        var reply = worker.Send("init", Init(), epoch: 3);
        Assert.Equal("2", (string?)reply["id"]);
        Assert.Equal(3, (long)reply["epoch"]!);
        Assert.True((bool)reply["data"]!["ready"]!);
    }

    [Fact]
    public void Epochs_RefuseRepeatedStaleAndClosed()
    {
        using var worker = Started();
        // Init at the same epoch is refused, a higher epoch starts over, and a lower one is stale;
        // encode at epoch 3, never initialised, is out of scope; once epoch 2 is closed, init at
        // that epoch is refused.
        Assert.Equal("E_ALREADY_INITIALIZED", Worker.Code(worker.Send("init", Init())));
        Assert.True((bool)worker.Send("init", Init(), epoch: 2)["ok"]!);
        Assert.Equal("E_STALE", Worker.Code(worker.Send("init", Init(), epoch: 1)));
        Assert.Equal("E_SCOPE", Worker.Code(worker.Send("encode", Encode("plain"), epoch: 3)));
        worker.Send("close", new { }, epoch: 2);
        Assert.Equal("E_CLOSED", Worker.Code(worker.Send("init", Init(), epoch: 2)));
    }

    [Fact]
    public void PutSigningKeys_StoresRowsAndRefusesConflicts()
    {
        using var worker = Started();
        // Two users may share the same signing point; a new point for a user already stored
        // conflicts, whichever of the two it is.
        var reply = worker.Send("put_signing_keys", Signers(Signer("12", Sign.Point), Signer("34", Sign.Point)));
        Assert.Equal(2, (int)reply["data"]!["count"]!);
        Assert.Equal("E_UNVERIFIED", Worker.Code(worker.Send("put_signing_keys", new { bindingVerified = false, signingKeys = Array.Empty<object>() })));
        Assert.Equal("E_KEY_CONFLICT", Worker.Code(worker.Send("put_signing_keys", Signers(Signer("12", NewKey().Point)))));
        Assert.Equal("E_KEY_CONFLICT", Worker.Code(worker.Send("put_signing_keys", Signers(Signer("34", NewKey().Point)))));
        // Range(100, 511) gives 511 signer rows, which the worker must refuse as over its input
        // limit.
        var many = Enumerable.Range(100, 511).Select(i => Signer(i.ToString(), Sign.Point)).ToArray();
        Assert.Equal("E_INPUT_LIMIT", Worker.Code(worker.Send("put_signing_keys", Signers(many))));
    }

    [Fact]
    public void PutConversationKey_KeepsVersionsInOrder()
    {
        using var worker = Started();
        // After version 3 is stored, an unverified key, the lower version 2 and version 3 with
        // other bytes are all refused, while version 3 with the same bytes is accepted again.
        Assert.True((bool)worker.Send("put_conversation_key", Key("3", 1))["ok"]!);
        Assert.Equal("E_UNVERIFIED", Worker.Code(worker.Send("put_conversation_key", Key("4", 1, verified: false))));
        Assert.Equal("E_STALE_KEY", Worker.Code(worker.Send("put_conversation_key", Key("2", 1))));
        Assert.Equal("E_KEY_CONFLICT", Worker.Code(worker.Send("put_conversation_key", Key("3", 2))));
        Assert.True((bool)worker.Send("put_conversation_key", Key("3", 1))["ok"]!);
    }

    [Fact]
    public void Encode_PlainAndEncrypted()
    {
        using var worker = Started();
        // Encrypted mode fails with no key stored, an unknown mode fails on its own, and plain
        // mode works without a key and reports no key version.
        Assert.Equal("E_KEY_MISSING", Worker.Code(worker.Send("encode", Encode("encrypted"))));
        Assert.Equal("E_MODE", Worker.Code(worker.Send("encode", Encode("sealed"))));
        var plain = worker.Send("encode", Encode("plain"))["data"]!;
        Assert.NotEmpty((string)plain["encodedMessageEventSignature"]!);
        Assert.Null(plain["conversationKeyVersion"]);
        worker.Send("put_conversation_key", Key("3", 1));
        // Once the conversation has a key, plain mode is refused and only encrypted mode is
        // accepted, reporting the stored version "3".
        Assert.Equal("E_MODE", Worker.Code(worker.Send("encode", Encode("plain"))));
        var encrypted = worker.Send("encode", Encode("encrypted"))["data"]!;
        Assert.Equal("3", (string?)encrypted["conversationKeyVersion"]);
        Assert.NotEmpty((string)encrypted["encodedMessageCreateEvent"]!);
    }

    /// <summary>
    /// Encodes one message and joins its event and signature through Programs.Merge into the single
    /// event that decode_signed_plain takes.
    /// </summary>
    static string Merged(Worker worker, string mode = "plain", string conversation = "12-34")
    {
        var data = worker.Send("encode", Encode(mode, conversation))["data"]!;
        return Programs.Merge((string)data["encodedMessageCreateEvent"]!, (string)data["encodedMessageEventSignature"]!);
    }

    [Fact]
    public void DecodeSignedPlain_VerifiesTheServersEvent()
    {
        using var worker = Started();
        worker.Send("put_signing_keys", Signers(Signer("12", Sign.Point)));
        // The signing key for user "12" has to be stored first, or verification fails as in the
        // next test.
        var reply = worker.Send("decode_signed_plain", new { @event = Merged(worker), expectedConversationId = "12-34" });
        var decoded = reply["data"]!["event"]!;
        Assert.Equal("hello", (string?)decoded["content"]!["text"]);
        Assert.True((bool)decoded["verified"]!);
        Assert.Equal("1700000000000", (string?)decoded["createdAtMsec"]);
    }

    [Fact]
    public void DecodeSignedPlain_RefusesWhatDoesNotVerify()
    {
        using var worker = Started();
        // Encoded before any signing key is stored, so the signer is unknown to the worker.
        var unknownSigner = Merged(worker);
        Assert.Equal("E_VERIFY", Worker.Code(worker.Send("decode_signed_plain", new { @event = unknownSigner })));
        worker.Send("put_signing_keys", Signers(Signer("12", Sign.Point)));
        var changed = Convert.FromBase64String(Merged(worker));
        // Alters one byte of the merged event; decoding must then fail verification.
        changed[Array.IndexOf(changed, (byte)'h')] = (byte)'j';
        Assert.Equal("E_VERIFY", Worker.Code(worker.Send("decode_signed_plain", new { @event = B64(changed) })));
        // An event for another conversation, and an expected conversation id that does not match
        // the event, are both out of scope.
        Assert.Equal("E_SCOPE", Worker.Code(worker.Send("decode_signed_plain", new { @event = Merged(worker, conversation: "56-78") })));
        Assert.Equal("E_SCOPE", Worker.Code(worker.Send("decode_signed_plain", new { @event = Merged(worker), expectedConversationId = "12-56" })));
        Assert.Equal("E_UNSUPPORTED_EVENT", Worker.Code(worker.Send("decode_signed_plain", new { @event = B64([11, 0, 2, 0, 0, 0, 9]) })));
        worker.Send("put_conversation_key", Key("3", 1));
        // decode_signed_plain refuses an event that was encoded in encrypted mode.
        Assert.Equal("E_MODE", Worker.Code(worker.Send("decode_signed_plain", new { @event = Merged(worker, "encrypted") })));
    }

    [Fact]
    public void CloseAndShutdown_EndSessionsAndTheLoop()
    {
        using var worker = new Worker();
        // Init goes straight to epoch 2; after close, encode at that epoch is refused and init at
        // the lower epoch 1 is stale.
        worker.Send("init", Init(), epoch: 2);
        Assert.True((bool)worker.Send("close", new { }, epoch: 2)["ok"]!);
        Assert.Equal("E_CLOSED", Worker.Code(worker.Send("encode", Encode("plain"), epoch: 2)));
        Assert.Equal("E_STALE", Worker.Code(worker.Send("init", Init(), epoch: 1)));
        Assert.True((bool)worker.Send("shutdown", new { }, epoch: 2)["ok"]!);
        // After shutdown the worker writes nothing more: standard output ends and the process
        // exits with code 0.
        Assert.Null(worker.Process.StandardOutput.ReadLine());
        worker.Process.WaitForExit();
        Assert.Equal(0, worker.Process.ExitCode);
    }

    [Fact]
    public void BadLines_AreAnsweredAndTheLoopGoesOn()
    {
        using var worker = Started();
        Assert.Equal("E_INPUT", Worker.Code(worker.Line("not json")));
        // One line longer than 8 MiB (8 * 1024 * 1024 + 1 characters) is refused on its length,
        // and an unknown op is refused as bad input.
        Assert.Equal("E_INPUT_LIMIT", Worker.Code(worker.Line(new string('x', 8 * 1024 * 1024 + 1))));
        Assert.Equal("E_INPUT", Worker.Code(worker.Send("rename", new { conversationId = "12-34" })));
        // The worker still answers a good request after the bad lines, so a bad line does not end
        // the loop.
        Assert.True((bool)worker.Send("encode", Encode("plain"))["ok"]!);
    }
}
