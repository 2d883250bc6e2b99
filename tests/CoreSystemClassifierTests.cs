/*
 * Runs the CoreSystemClassifier program once per case, feeds it a JSON request on standard input,
 * and compares its exit code and single trimmed output line. Each event is built as Thrift bytes
 * sealed with AES-GCM under a key drawn at random for the run. The request's key, version, sender
 * and conversation can each be made to agree or disagree with the event. Each disagreement must
 * map to one of the three reasons.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

public class CoreSystemClassifierTests
{
    /// <summary>
    /// 32 random bytes make an AES-256 key, new on every run, so no expected result depends on a
    /// fixed key.
    /// </summary>
    static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Fields with no arguments yields only the stop byte, an empty content struct that gives the
    /// system event no body.
    /// </summary>
    static readonly byte[] Empty = Programs.Fields();

    static (int Exit, string Output) Classify(string request, params string[] args)
    {
        using var process = Programs.Start("CoreSystemClassifier", "CoreSystemClassifier.dll", args.Length == 0 ? [Programs.Core] : args);
        // Closing standard input marks the end of the request so the program can finish reading
        // it.
        process.StandardInput.Write(request); process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd().Trim();
        // Output is read to its end before waiting, so a full pipe cannot stall the child process.
        process.WaitForExit();
        return (process.ExitCode, output);
    }
    static string Request(string encodedEvent, string conversationId = "12:34", string senderId = "34",
        long version = 3, byte[]? key = null) => JsonSerializer.Serialize(new {
            conversationId, encodedEvent, messageId = "m1", senderId, conversationKeyVersion = version,
            conversationKey = Convert.ToBase64String(key ?? Key) });
    static string SystemEvent(string conversation = "12-34", string sender = "34", long version = 3) =>
        Programs.Encrypted(Key, "m1", sender, conversation, version, Empty, system: true);

    const string Scope = "{\"classified\":false,\"reason\":\"scope\"}";
    const string Unbound = "{\"classified\":false,\"reason\":\"not_system_or_unbound\"}";
    const string Failed = "{\"classified\":false,\"reason\":\"decode_failed\"}";

    [Fact]
    public void BodilessSystemEvent_IsClassified() =>
        Assert.Equal((0, "{\"classified\":true,\"kind\":\"system_no_body\"}"), Classify(Request(SystemEvent())));

    [Fact]
    public void ForeignOuterConversation_IsScope() =>
        Assert.Equal(Scope, Classify(Request(SystemEvent(conversation: "12-56"))).Output);

    [Fact]
    public void TextEventOrOtherBinding_IsNotSystemOrUnbound()
    {
        var text = Programs.Encrypted(Key, "m1", "34", "12-34", 3, Programs.Fields(Programs.Str(1, "hi")), system: false);
        Assert.Equal(Unbound, Classify(Request(text)).Output);
        Assert.Equal(Unbound, Classify(Request(SystemEvent(sender: "12"), senderId: "34")).Output);
        Assert.Equal(Unbound, Classify(Request(SystemEvent(version: 4))).Output);
        // A key the event was not sealed with is reported as unbound, not as decode_failed.
        Assert.Equal(Unbound, Classify(Request(SystemEvent(), key: RandomNumberGenerator.GetBytes(32))).Output);
    }

    [Fact]
    public void BadInput_IsDecodeFailed_AndAWrongArgumentCountExits2()
    {
        Assert.Equal(Failed, Classify("{\"conversationId\":\"12-34\"}").Output);
        Assert.Equal(Failed, Classify(Request(SystemEvent(), key: new byte[16])).Output);
        Assert.Equal(Failed, Classify(Request(SystemEvent()).Replace("\"conversationKey\":\"", "\"conversationKey\":\"!")).Output);
        // The sender agrees with senderId but is neither part of the 12-34 conversation id, and
        // this case is expected to yield decode_failed.
        Assert.Equal(Failed, Classify(Request(SystemEvent(sender: "56"), senderId: "56")).Output);
        Assert.Equal((2, ""), Classify(Request(SystemEvent()), Programs.Core, "extra"));
    }
}
