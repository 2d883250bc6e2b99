using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

/// <summary>Starts the built programs and writes the Thrift and AES-GCM bytes that a server would.</summary>
static class Programs
{
#if DEBUG
    const string Configuration = "Debug";
#else
    const string Configuration = "Release";
#endif
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "Parts.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
    public static string Output(string project) => Path.Combine(Root, project, "bin", Configuration, "net10.0");
    public static string Core => Output("stubs/XChat.Core");

    public static Process Start(string project, string dll, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false), WorkingDirectory = Path.GetTempPath() };
        info.ArgumentList.Add(Path.Combine(Output(project), dll));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    public static byte[] Str(short id, string value) => Bin(id, Encoding.UTF8.GetBytes(value));
    public static byte[] Bin(short id, byte[] value) => [11, .. Be(id), .. Be(value.Length), .. value];
    public static byte[] I32(short id, int value) => [8, .. Be(id), .. Be(value)];
    public static byte[] I64(short id, long value) => [10, .. Be(id), .. Be((int)(value >> 32)), .. Be((int)value)];
    public static byte[] Struct(short id, params byte[][] fields) => [12, .. Be(id), .. Fields(fields)];
    public static byte[] Fields(params byte[][] fields) => [.. fields.SelectMany(f => f), 0];
    static byte[] Be(short v) => [(byte)(v >> 8), (byte)v];
    static byte[] Be(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    /// <summary>An encrypted event: the content struct under AES-256-GCM as nonce, ciphertext, tag.</summary>
    public static string Encrypted(byte[] key, string messageId, string sender, string conversation, long version, byte[] content, bool system)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var sealedContent = new byte[content.Length]; var tag = new byte[16];
        using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, content, sealedContent, tag);
        var create = Struct(1, Bin(101, [.. nonce, .. sealedContent, .. tag]), I64(103, version));
        var fields = new List<byte[]> { Str(2, messageId), Str(3, sender), Str(4, conversation), Struct(7, create) };
        if (system) fields.Add(I32(8, 1));
        return Convert.ToBase64String(Fields([.. fields]));
    }

    /// <summary>What the server does to an encoded event: adds its timestamp (6) and signature block (9).</summary>
    public static string Merge(string encodedEvent, string encodedSignature, string timestamp = "1700000000000")
    {
        var bytes = Convert.FromBase64String(encodedEvent);
        var signature = Convert.FromBase64String(encodedSignature);
        return Convert.ToBase64String([.. bytes[..^1], .. Str(6, timestamp), 12, 0, 9, .. signature, 0]);
    }
}
