/*
 * Runs a line-based request loop over standard input and output: each JSON request ending in a
 * newline is parsed, dispatched on its op field by Handle, and answered with one JSON line that
 * echoes id, owner, account and epoch. For each (owner, account) pair it keeps an Entry holding
 * the crypto service, key store, codec, conversation key fingerprints and signer keys. A separate
 * epoch high-water mark outlives close, so older epochs stay refused. An account must succeed at
 * init before put_signing_keys, put_conversation_key, encode or decode_signed_plain, and those
 * requests must carry the init epoch. Incoming signed plain events are bounds-checked by
 * WireBound, matched against fixed field schemas, signature-verified against registered signer
 * keys, and only then decoded.
 */
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using XChat.Core.Crypto;
using XChat.Core.Interfaces;
using XChat.Core.Models;

public static class CodecWorker {
  /// <summary>
  /// Live sessions keyed by owner and account; an entry exists from a successful init until close,
  /// shutdown or end of input.
  /// </summary>
  private static readonly Dictionary<(string Owner, string Account), Entry> Entries = new();
  /// <summary>
  /// Highest epoch accepted per owner and account. Unlike Entries it is kept after close, so a
  /// closed epoch cannot be reused and a lower one fails E_STALE.
  /// </summary>
  private static readonly Dictionary<(string Owner, string Account), long> Epochs = new();
  /// <summary>
  /// No byte-order mark, and invalid bytes throw instead of being replaced, so malformed UTF-8 in
  /// event strings is rejected.
  /// </summary>
  private static readonly UTF8Encoding StrictUtf8 = new(false, true);
  /// <summary>
  /// 8 MiB cap shared by request lines, reply size and event text.
  /// </summary>
  private const int Max = 8 * 1024 * 1024;
  /// <summary>
  /// 2^53 − 1, the largest integer a double holds exactly, so an epoch survives JSON parsers that
  /// read numbers as doubles.
  /// </summary>
  private const long MaxEpoch = 9007199254740991L;
  /// <summary>
  /// Carries the error code sent to the client; any other exception reaching Finish becomes E_SDK.
  /// </summary>
  private sealed class Fault(string code) : Exception { public readonly string Code = code; }
  /// <summary>
  /// Keys maps a conversation id to its key version and the SHA-256 hex of the key, so a resent key
  /// can be compared without holding key bytes here. Signers holds registered signing keys by user
  /// and version, and SelfSigner is this account's own key from init.
  /// </summary>
  private sealed class Entry {
    public long Epoch; public string Uid; public P256CryptoService Crypto;
    public KeyStore Store; public MessageCrypto Codec;
    public Dictionary<string,(long Version,string Hex)> Keys = new(StringComparer.Ordinal);
    public Dictionary<(string User,long Version),UserPublicKey> Signers = new();
    public UserPublicKey SelfSigner;
  }
  /// <summary>
  /// Walks one Thrift binary-protocol struct without building values, so truncation, unknown type
  /// codes, nesting past 32 levels, more than 100000 values, a repeated field id in one struct, or
  /// trailing bytes all fail with E_UNSUPPORTED_EVENT before ThriftParser runs.
  /// </summary>
  private sealed class WireBound(byte[] bytes) {
    private readonly byte[] Bytes = bytes; private int P; private int Fields;
    private int Byte() {
      // Reading past the end counts as truncated input and maps to the event error code rather
      // than an index error.
      if (P == Bytes.Length) throw new Fault("E_UNSUPPORTED_EVENT");
      return Bytes[P++];
    }
    private int Number(int size) {
      if (size > Bytes.Length - P) throw new Fault("E_UNSUPPORTED_EVENT");
      // Big-endian read; for example bytes 00 00 01 00 give 256. With size 4, a first byte of 0x80
      // or more lands in the sign bit, and the negative result fails the length and count checks.
      int value = 0; for (int i = 0; i < size; i++) value = (value << 8) | Byte(); return value;
    }
    private void Skip(int type, int depth) {
      // Fields counts every value skipped across the whole buffer, so wide but shallow input is
      // capped as well as deep input.
      if (depth > 32 || ++Fields > 100000) Fail("E_UNSUPPORTED_EVENT");
      switch (type) {
        // Thrift binary type codes: 2 bool and 3 byte use one byte, 4 double and 10 i64 use eight,
        // 6 i16 uses two, and 8 i32 uses four.
        case 2: case 3: Number(1); break;
        case 4: case 10: if (Bytes.Length-P < 8) Fail("E_UNSUPPORTED_EVENT"); P += 8; break;
        case 6: Number(2); break;
        case 8: Number(4); break;
        // Type 11, binary or string, is a 4-byte length followed by that many bytes, which must
        // fit in what remains.
        case 11: { int n = Number(4); if (n < 0 || n > Bytes.Length-P) Fail("E_UNSUPPORTED_EVENT"); P += n; break; }
        case 12: Struct(depth + 1); break;
        // Types 14 set and 15 list give an element type byte and a 4-byte count, and each element
        // is skipped one level deeper.
        case 14: case 15: {
          int element = Byte(), count = Number(4);
          if (count < 0 || count > 100000) Fail("E_UNSUPPORTED_EVENT");
          for (int i = 0; i < count; i++) Skip(element, depth + 1); break;
        }
        // Type 13 map gives a key type, a value type and a count, followed by that many key/value
        // pairs.
        case 13: {
          int key = Byte(), value = Byte(), count = Number(4);
          if (count < 0 || count > 100000) Fail("E_UNSUPPORTED_EVENT");
          for (int i = 0; i < count; i++) { Skip(key, depth + 1); Skip(value, depth + 1); }
          break;
        }
        // Unknown codes fail, including 0, which is valid only as the stop byte read in Struct.
        default: Fail("E_UNSUPPORTED_EVENT"); break;
      }
    }
    private void Struct(int depth) {
      if (depth > 32) Fail("E_UNSUPPORTED_EVENT");
      // Ids are tracked per struct, so an id may repeat across nested structs but not within one.
      var seen = new HashSet<int>();
      while (true) {
        // A zero type byte is the stop marker that closes this struct.
        int type = Byte(); if (type == 0) return;
        int id = Number(2); if (!seen.Add(id)) Fail("E_UNSUPPORTED_EVENT");
        Skip(type, depth);
      }
    }
    /// <summary>
    /// Exactly one top-level struct must use up the whole buffer.
    /// </summary>
    public void Check() { Struct(0); if (P != Bytes.Length) Fail("E_UNSUPPORTED_EVENT"); }
  }
  private static void Fail(string code) { throw new Fault(code); }
  /// <summary>
  /// Reads a required string property that is non-empty, at most max UTF-16 characters and free of
  /// control characters; any other value gives E_INPUT.
  /// </summary>
  private static string Str(JsonElement x, string key, int max = 128) {
    if (!x.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String) throw new Fault("E_INPUT");
    var text = v.GetString();
    if (string.IsNullOrEmpty(text) || text.Length > max || text.Any(char.IsControl))
      throw new Fault("E_INPUT");
    return text;
  }
  /// <summary>
  /// ASCII digits only, up to 30 characters; callers still run long.TryParse, because 30 digits can
  /// exceed long.
  /// </summary>
  private static string Digits(JsonElement p, string key) {
    var v = Str(p, key, 30);
    if (v.Any(c => c is < '0' or > '9')) Fail("E_INPUT");
    return v;
  }
  /// <summary>
  /// Decodes standard base64 and requires exactly n bytes; a result of the wrong length is wiped
  /// before the failure.
  /// </summary>
  private static byte[] B64(JsonElement p, string key, int n) {
    byte[] v; try { v = Convert.FromBase64String(Str(p, key, 1024)); }
    catch (FormatException) { throw new Fault("E_INPUT"); }
    if (v.Length != n) { CryptographicOperations.ZeroMemory(v); Fail("E_INPUT"); }
    return v;
  }
  /// <summary>
  /// Accepts a P-256 public key as a 91-byte SubjectPublicKeyInfo or as a 65-byte uncompressed
  /// point (0x04, X, Y) and returns the 65-byte point. Import errors other than a Fault become
  /// E_BINDING, and the decoded input is wiped in finally.
  /// </summary>
  private static byte[] Public(JsonElement p, string name) {
    byte[] d; try { d = Convert.FromBase64String(Str(p, name, 1024)); }
    catch (FormatException) { throw new Fault("E_INPUT"); }
    try {
      using var e = ECDsa.Create();
      // The byte count read must equal the input length, so trailing bytes after the DER structure
      // are refused.
      if (d.Length == 91) { e.ImportSubjectPublicKeyInfo(d, out int read); if (read != d.Length) Fail("E_BINDING"); }
      else if (d.Length == 65 && d[0] == 4)
        e.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256,
          Q = new ECPoint { X = d.Skip(1).Take(32).ToArray(), Y = d.Skip(33).Take(32).ToArray() } });
      else throw new Fault("E_BINDING");
      var q = e.ExportParameters(false).Q;
      // Re-exporting confirms the imported key is on P-256 with 32-byte coordinates, whatever the
      // input declared.
      if (q.X.Length != 32 || q.Y.Length != 32 || e.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value) Fail("E_BINDING");
      return new byte[] { 4 }.Concat(q.X).Concat(q.Y).ToArray();
    } catch (Fault) { throw; } catch { throw new Fault("E_BINDING"); }
    finally { CryptographicOperations.ZeroMemory(d); }
  }
  /// <summary>
  /// Requires a JSON object whose property names are unique, so each later TryGetProperty has only
  /// one value it can return.
  /// </summary>
  private static void Unique(JsonElement value) {
    if (value.ValueKind != JsonValueKind.Object) Fail("E_INPUT");
    var names = new HashSet<string>(StringComparer.Ordinal);
    foreach (var p in value.EnumerateObject()) if (!names.Add(p.Name)) Fail("E_INPUT");
  }
  /// <summary>
  /// Builds a key pair from a 32-byte private scalar, requiring its public point to equal the
  /// supplied 65-byte point (compared in fixed time), else E_BINDING. The pair is returned in
  /// base64 as PKCS#8 private and SPKI public.
  /// </summary>
  private static KeyPair Pair(byte[] scalar, byte[] pub) {
    var p = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = scalar };
    using var ec = ECDsa.Create(p);
    // The point exported after import from D is the one compared with pub.
    var q = ec.ExportParameters(false).Q; byte[] point = new byte[65]; point[0] = 4;
    Buffer.BlockCopy(q.X, 0, point, 1, 32); Buffer.BlockCopy(q.Y, 0, point, 33, 32);
    if (!CryptographicOperations.FixedTimeEquals(point, pub)) Fail("E_BINDING");
    // The PKCS#8 bytes and the point buffer are zeroed once the base64 strings exist.
    var privatePkcs8 = ec.ExportPkcs8PrivateKey();
    try {
      return new KeyPair {
        PrivateKey = Convert.ToBase64String(privatePkcs8),
        PublicKey = Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()) };
    } finally { CryptographicOperations.ZeroMemory(privatePkcs8); CryptographicOperations.ZeroMemory(point); }
  }
  /// <summary>
  /// Empties the store and both in-memory maps; SelfSigner and removal from Entries are left to
  /// callers.
  /// </summary>
  private static async Task Clear(Entry e) {
    await e.Store.ClearAllAsync(); e.Keys.Clear(); e.Signers.Clear();
  }
  /// <summary>
  /// Builds an error reply, echoing id, owner and account only as strings within 64 or 128
  /// characters and epoch only within 1..MaxEpoch. A malformed request thus still gets a matchable
  /// reply without echoing oversized values; with req null, only ok and error are set.
  /// </summary>
  private static object Error(JsonElement? req, string code) {
    var response = new Dictionary<string, object?> { ["ok"]=false, ["error"]=new{code} };
    if (req is { ValueKind: JsonValueKind.Object }) {
      foreach (string n in new[] { "id", "owner", "account" })
        if (req.Value.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String && v.GetString().Length <= (n == "id" ? 64 : 128)) response[n] = v.GetString();
      if (req.Value.TryGetProperty("epoch", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out long epoch) && epoch > 0 && epoch <= MaxEpoch) response["epoch"] = epoch;
    }
    return response;
  }
  public static async Task Run() {
    XChat.Core.DebugConfig.DisableAll();
    var input = Console.OpenStandardInput(); var outStream = Console.OpenStandardOutput();
    // Console writes from libraries are discarded; replies go only through outStream, which was
    // opened before the redirect.
    Console.SetOut(TextWriter.Null); Console.SetError(TextWriter.Null);
    {
      // A store is built and cleared once before the ready line; an exception here ends Run
      // without writing ready.
      var startupCrypto = new P256CryptoService();
      var startupStore = new KeyStore(startupCrypto);
      _ = new MessageCrypto(startupCrypto, startupStore);
      await startupStore.ClearAllAsync();
    }
    await outStream.WriteAsync(Encoding.UTF8.GetBytes("{\"kind\":\"ready\",\"protocol\":1}\n"));
      await outStream.FlushAsync();
    var buffer=new byte[8192];
    // line collects one request, and oversized marks that it passed Max, after which bytes are
    // dropped up to the newline. stop ends reading after a shutdown reply.
    var line=new MemoryStream(); bool oversized=false; bool stop=false;
    // Handles one complete line: parse, dispatch, wrap the result with the echoed fields, write
    // one reply line, then wipe and reset the line buffer.
    async Task Finish() {
      // fallback starts without echo fields and is rebuilt in finally once request may be known.
      object? fallback = Error(null,"E_RESPONSE_LIMIT"); JsonDocument doc=null; JsonElement? request=null;
      object reply;
      try {
        // An oversized line gets E_INPUT_LIMIT without parsing; request stays null, so nothing is
        // echoed.
        if(oversized) throw new Fault("E_INPUT_LIMIT");
        doc=JsonDocument.Parse(line.ToArray()); request=doc.RootElement;
        var result=await Handle(doc.RootElement);
        var r=doc.RootElement;
        // Handle has already validated id, owner, account and epoch, so these reads find them.
        reply=new{id=r.GetProperty("id").GetString(),owner=r.GetProperty("owner").GetString(),account=r.GetProperty("account").GetString(),epoch=r.GetProperty("epoch").GetInt64(),ok=true,data=result};
        // Only a shutdown that succeeded stops the loop, since a failing one skips this line.
        stop=r.GetProperty("op").GetString()=="shutdown";
      } catch(Fault e) {
        reply=Error(request,e.Code);
      } catch(JsonException) {
        reply=Error(request,"E_INPUT");
      } catch {
        reply=Error(request,"E_SDK");
      } finally { fallback=Error(request,"E_RESPONSE_LIMIT"); doc?.Dispose(); }
      byte[] encoded=JsonSerializer.SerializeToUtf8Bytes(reply);
      // A reply over 8 MiB, such as one with very long decoded text, is replaced by
      // E_RESPONSE_LIMIT carrying the echo fields.
      if(encoded.Length>Max) encoded=JsonSerializer.SerializeToUtf8Bytes(fallback);
      await outStream.WriteAsync(encoded); await outStream.WriteAsync(new byte[]{10}); await outStream.FlushAsync();
      // Request bytes, which can include private scalars, are zeroed in place before the stream is
      // truncated.
      if(line.TryGetBuffer(out ArraySegment<byte> clear)) CryptographicOperations.ZeroMemory(clear.AsSpan(0,(int)line.Length)); line.SetLength(0); oversized=false;
    }
    try {
      int count;
      try {
      while(!stop && (count=await input.ReadAsync(buffer))>0) {
        // Byte 10 (newline) completes a request. After Max bytes are buffered, the next
        // non-newline byte sets oversized. Bytes that follow a shutdown newline in the same read
        // are not processed.
        for(int i=0;i<count && !stop;i++) if(buffer[i]==10) await Finish(); else if(!oversized) { if(line.Length==Max) oversized=true; else line.WriteByte(buffer[i]); }
        CryptographicOperations.ZeroMemory(buffer);
      }
      // A last line without a trailing newline is still answered at end of input.
      if(!stop && line.Length>0) await Finish();
      } finally {
      // On any exit from reading, every session's store is cleared.
      foreach(var e in Entries.Values) await Clear(e); Entries.Clear();
      CryptographicOperations.ZeroMemory(buffer);
      }
    } finally { line.Dispose(); }
  }
  /// <summary>
  /// Validates the request envelope, then dispatches on op. The epoch check comes before any op:
  /// after init at 5 and close at 5, init at 5 gives E_CLOSED, init at 4 gives E_STALE, and init at
  /// 6 succeeds.
  /// </summary>
  private static async Task<object> Handle(JsonElement request) {
    Unique(request);
    var id=Str(request,"id",64);
    var owner=Str(request,"owner");
    var account=Str(request,"account");
    var op=Str(request,"op",40);
    long epoch=0;
    if(!request.TryGetProperty("epoch",out var epochJson)||epochJson.ValueKind!=JsonValueKind.Number||!epochJson.TryGetInt64(out epoch)||epoch<1||epoch>MaxEpoch) Fail("E_INPUT");
    if(!request.TryGetProperty("payload",out var p)||p.ValueKind!=JsonValueKind.Object) Fail("E_INPUT");
    Unique(p);
    var key=(owner,account);
    Entries.TryGetValue(key,out var session); Epochs.TryGetValue(key,out long highest);
    if(epoch<highest) Fail("E_STALE");
    // shutdown clears every account, not only the one named, and leaves Epochs as they are.
    if(op=="shutdown"){ foreach(var e in Entries.Values) await Clear(e); Entries.Clear(); return new{ok=true}; }
    // close records its epoch even when no session exists, so later requests at lower epochs fail
    // E_STALE.
    if(op=="close"){ if(session!=null)await Clear(session); Entries.Remove(key); Epochs[key]=epoch; return new{ok=true}; }
    if(op=="init"){
      // A second init at the same epoch is refused; a higher epoch replaces the existing session.
      if(epoch==highest && highest!=0) Fail(session==null?"E_CLOSED":"E_ALREADY_INITIALIZED");
      string uid=Digits(p,"userId"); string ver=Digits(p,"signingKeyVersion");
      if(!long.TryParse(ver,out long version)||version<0) Fail("E_INPUT");
      // identity is 64 bytes: the first 32 are the encryption scalar and the last 32 the signing
      // scalar.
      byte[] raw=B64(p,"identity",64); byte[] encPub=null,signPub=null,enc=null,sign=null; Entry next=null;
      try {
      encPub=Public(p,"identityPublicKey");
      signPub=Public(p,"signingPublicKey");
      enc=raw.Take(32).ToArray(); sign=raw.Skip(32).ToArray();
      // Pair fails with E_BINDING unless each scalar yields the matching supplied public key.
      var identity=new IdentityKeys{Version=version,EncryptionKeyPair=Pair(enc,encPub),SigningKeyPair=Pair(sign,signPub)};
      var crypto=new P256CryptoService(); var store=new KeyStore(crypto);
      await store.SaveIdentityKeysAsync(uid,identity);
      // Up to this point the old session is untouched, so an earlier failure leaves it in place.
      next=new Entry{Epoch=epoch,Uid=uid,Crypto=crypto,Store=store,Codec=new MessageCrypto(crypto,store)};
      if(session!=null){await Clear(session);}
      var pub=new UserPublicKey{UserId=uid,Version=version,PublicKey=identity.EncryptionKeyPair.PublicKey,SigningPublicKey=identity.SigningKeyPair.PublicKey};
      // SelfSigner is kept for conflict checks in PutSigners; it is cached in the store but not
      // added to Signers.
      next.SelfSigner=pub; await store.CacheUserPublicKeyAsync(pub); Entries[key]=next; Epochs[key]=epoch;
      return new{ready=true,identityKeyPresent=true,unlocked=true};
      } catch(Exception ex) { if(next!=null)await Clear(next); ExceptionDispatchInfo.Capture(ex).Throw(); }
      finally { foreach(var buffer in new[]{raw,encPub,signPub,enc,sign}) if(buffer!=null) CryptographicOperations.ZeroMemory(buffer);}
    }
    // The remaining ops need a live session at exactly its init epoch; a higher epoch fails
    // E_SCOPE rather than replacing it.
    if(session==null) Fail(epoch==highest&&highest!=0?"E_CLOSED":"E_NOT_INITIALIZED"); if(epoch!=session.Epoch) Fail("E_SCOPE");
    if(op=="put_signing_keys") return await PutSigners(session,p);
    if(op=="decode_signed_plain") return await DecodeSignedPlain(session,p);
    // put_conversation_key and encode both need conversationId; an unknown op can fail E_INPUT
    // here or below.
    var conv=Str(p,"conversationId",256);
    if(op=="put_conversation_key") {
      // The key is stored only when verified is the literal true.
      if(!p.TryGetProperty("verified",out var verified)||verified.ValueKind!=JsonValueKind.True) Fail("E_UNVERIFIED");
      string ver=Digits(p,"conversationKeyVersion"); if(!long.TryParse(ver,out long version)||version<0) Fail("E_INPUT");
      byte[] conversationKey=B64(p,"key",32);
      try {
      // Only a fingerprint is kept in memory. With version 3 stored, sending 2 gives E_STALE_KEY,
      // 3 with a different key gives E_KEY_CONFLICT, and 3 with the same key or 4 overwrites.
      string hex=Convert.ToHexString(SHA256.HashData(conversationKey));
      if(session.Keys.TryGetValue(conv,out var prev)) {
        if(version<prev.Version) Fail("E_STALE_KEY");
        if(version==prev.Version && hex!=prev.Hex) Fail("E_KEY_CONFLICT");
      }
      await session.Store.SaveConversationKeyAsync(new ConversationKey{ConversationId=conv,Version=version,Key=Convert.ToBase64String(conversationKey)});
      session.Keys[conv]=(version,hex);
      return new{ok=true};
      } finally { CryptographicOperations.ZeroMemory(conversationKey); }
    }
    if(op!="encode") Fail("E_INPUT");
    string mode=Str(p,"mode",20),messageId=Str(p,"messageId",64);
    // messageId must be a GUID in hyphenated D format.
    if(!Guid.TryParseExact(messageId,"D",out _))Fail("E_INPUT");
    if(!p.TryGetProperty("text",out var textElement)||textElement.ValueKind!=JsonValueKind.String)Fail("E_INPUT");
    // text is not trimmed or length-limited beyond the line cap, and unlike Str it may contain
    // control characters.
    string text=textElement.GetString();if(string.IsNullOrEmpty(text))Fail("E_INPUT");
    if(mode!="plain"&&mode!="encrypted")Fail("E_MODE");
    bool hasKey=session.Keys.TryGetValue(conv,out var encKey);
    // Mode must match key state: encrypted needs a stored conversation key, and plain is refused
    // once one exists.
    if(mode=="encrypted"&&!hasKey)Fail("E_KEY_MISSING");if(mode=="plain"&&hasKey)Fail("E_MODE");
    var message=new Message{MessageId=messageId,ConversationId=conv,SenderId=session.Uid,Text=text};
    var encoded=mode=="encrypted"
      ?await session.Codec.EncryptAndEncodeMessageAsync(conv,message,session.Uid)
      :await session.Codec.EncodeUnencryptedMessageAsync(conv,message,session.Uid);
    // The codec's output must carry the requested message and conversation ids.
    if(encoded.MessageId!=messageId||encoded.ConversationId!=conv)Fail("E_SCOPE");
    var response=new Dictionary<string,object?>{
      ["messageId"]=encoded.MessageId,
      ["encodedMessageCreateEvent"]=encoded.EncodedMessageCreateEvent,
      ["encodedMessageEventSignature"]=encoded.EncodedMessageEventSignature};
    // The reported version is the one recorded here, as an invariant-culture string.
    if(mode=="encrypted")response["conversationKeyVersion"]=encKey.Version.ToString(System.Globalization.CultureInfo.InvariantCulture);
    return response;
  }
  /// <summary>
  /// Indexes a parsed struct by field id, failing on a repeated id, an id missing from schema, or a
  /// type other than the schema's Thrift code. Unknown fields are rejected, not ignored; absent
  /// fields are caught later by Required.
  /// </summary>
  private static Dictionary<int, ThriftFieldValue> Fields(IEnumerable<ThriftFieldValue> fields, Dictionary<int, int> schema) {
    var result = new Dictionary<int, ThriftFieldValue>();
    foreach (var field in fields) {
      int id = field.FieldId;
      if (result.ContainsKey(id) || !schema.TryGetValue(id, out int type) || type != (int)field.Type) Fail("E_UNSUPPORTED_EVENT");
      result.Add(id, field);
    }
    return result;
  }
  private static ThriftFieldValue Required(Dictionary<int, ThriftFieldValue> fields, int id) {
    if (!fields.TryGetValue(id, out var field)) throw new Fault("E_UNSUPPORTED_EVENT");
    return field;
  }
  /// <summary>
  /// Same rules as Str on a strict UTF-8 decode, plus no commas, because these values are joined
  /// with commas into the signed string, where a comma would move field boundaries.
  /// </summary>
  private static string Text(ThriftFieldValue f, int max = 256) {
    string v;
    try { v = StrictUtf8.GetString(f.GetBytes()); } catch { throw new Fault("E_UNSUPPORTED_EVENT"); }
    if (string.IsNullOrEmpty(v) || v.Length > max || v.Any(char.IsControl) || v.Contains(','))
      Fail("E_UNSUPPORTED_EVENT");
    return v;
  }

  /// <summary>
  /// Wraps a 65-byte point from Public as DER SubjectPublicKeyInfo, skipping the leading 0x04;
  /// signer keys are stored and compared in this form.
  /// </summary>
  private static byte[] Spki(byte[] raw) {
    using var x = ECDsa.Create(new ECParameters {
      Curve = ECCurve.NamedCurves.nistP256,
      Q = new ECPoint { X=raw.Skip(1).Take(32).ToArray(), Y=raw.Skip(33).Take(32).ToArray() }});
    return x.ExportSubjectPublicKeyInfo();
  }
  /// <summary>
  /// Base64url without padding; for example 32 bytes give 43 characters.
  /// </summary>
  private static string Url64(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  /// <summary>
  /// User and version are the lookup key, so only the key material and identity signature are
  /// compared.
  /// </summary>
  private static bool SameSigner(UserPublicKey a, UserPublicKey b) =>
    a.SigningPublicKey == b.SigningPublicKey && a.PublicKey == b.PublicKey && a.IdentityPublicKeySignature == b.IdentityPublicKeySignature;
  /// <summary>
  /// Validates every row (up to 512) against this account's own key, earlier rows and existing
  /// signers before anything is written. Repeating an existing (user, version) identically is
  /// accepted, and a differing repeat fails E_KEY_CONFLICT.
  /// </summary>
  private static async Task<object> PutSigners(Entry entry, JsonElement p) {
    if (!p.TryGetProperty("bindingVerified", out var verified) || verified.ValueKind != JsonValueKind.True) Fail("E_UNVERIFIED");
    if (!p.TryGetProperty("signingKeys", out var rows) || rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() > 512) Fail("E_INPUT");
    var pending = new Dictionary<(string UserId, long Version), UserPublicKey>();
    foreach (var row in rows.EnumerateArray()) {
      Unique(row);
      string uid = Digits(row, "userId"), ver = Digits(row, "publicKeyVersion");
      if (!long.TryParse(ver, out long version) || version < 0) Fail("E_INPUT");
      byte[] signing = Public(row, "publicKey"), identity = Public(row, "identityPublicKey");
      var pub = new UserPublicKey {
        UserId = uid, Version = version,
        SigningPublicKey = Convert.ToBase64String(Spki(signing)), PublicKey = Convert.ToBase64String(Spki(identity)),
        IdentityPublicKeySignature = Str(row, "identityPublicKeySignature", 65536) };
      // A row for this account's own user and version must carry the keys given at init.
      if (entry.SelfSigner.UserId == uid && entry.SelfSigner.Version == version &&
          (entry.SelfSigner.SigningPublicKey != pub.SigningPublicKey || entry.SelfSigner.PublicKey != pub.PublicKey)) Fail("E_KEY_CONFLICT");
      var key = (uid, version);
      if (pending.TryGetValue(key, out var duplicate) && !SameSigner(duplicate, pub)) Fail("E_KEY_CONFLICT");
      if (entry.Signers.TryGetValue(key, out var old) && !SameSigner(old, pub)) Fail("E_KEY_CONFLICT");
      pending[key] = pub;
    }
    // The cap counts distinct keys after merging: 500 stored plus 20 new with 5 overlaps is 515,
    // which is over 512.
    if (entry.Signers.Keys.Union(pending.Keys).Count() > 512) Fail("E_INPUT_LIMIT");
    foreach (var value in pending.Values) await entry.Store.CacheUserPublicKeyAsync(value);
    // Signers changes only after store caching has succeeded for every row.
    foreach (var pair in pending) entry.Signers[pair.Key] = pair.Value;
    return new{stored=true,count=pending.Count};
  }
  /// <summary>
  /// Accepts a base64 Thrift event only when its conversation joins this account and the sender,
  /// exactly one signer entry names the sender, and the signature over a comma-joined string
  /// verifies with a registered key. Only then is it decoded by the codec; the timestamp is outside
  /// the signed string.
  /// </summary>
  private static async Task<object> DecodeSignedPlain(Entry entry, JsonElement p) {
    byte[] raw; try { raw = Convert.FromBase64String(Str(p,"event",Max)); } catch (FormatException) { throw new Fault("E_INPUT"); }
    if (raw.Length == 0 || raw.Length > Max) Fail("E_INPUT_LIMIT");
    // The bounds check runs first, so ThriftParser only sees input that walks cleanly.
    new WireBound(raw).Check();
    var outer = Fields(ThriftParser.Parse(raw), new Dictionary<int,int>{
      [1]=11,[2]=11,[3]=11,[4]=11,[5]=11,[6]=11,[7]=12,[8]=8,[9]=12,[10]=11,[11]=2,[13]=11});
    string messageId=Text(Required(outer,2));
    string sender=Text(Required(outer,3),30);
    string conv=Text(Required(outer,4));
    // expectedConversationId is optional; when present it must be a string equal to the event's
    // conversation.
    if ((p.TryGetProperty("expectedConversationId", out var conversation) && (conversation.ValueKind != JsonValueKind.String || conversation.GetString() != conv)))
      Fail("E_SCOPE");
    // The conversation id is two different numeric ids joined by '-' or ':', and both this account
    // and the sender must be among them; "12-34" with account 12 and sender 34 passes, while
    // sender 56 fails E_SCOPE.
    var parties = Regex.Match(conv,"^(\\d{1,30})[-:](\\d{1,30})$");
    if (!parties.Success || parties.Groups[1].Value==parties.Groups[2].Value ||
      !new[]{parties.Groups[1].Value,parties.Groups[2].Value}.Contains(entry.Uid) ||
      !new[]{parties.Groups[1].Value,parties.Groups[2].Value}.Contains(sender)) Fail("E_SCOPE");
    var body = Fields(Required(outer,7).GetStruct(),new Dictionary<int,int>{[1]=12});
    // Fields already limits ids to 1, so a count of 1 means the create struct is present.
    if (body.Count!=1) Fail("E_UNSUPPORTED_EVENT");
    var create=Fields(Required(body,1).GetStruct(),new Dictionary<int,int>{
      [100]=11,[101]=11,[102]=2,[103]=10,[104]=10,[105]=2,[106]=8,[107]=15,
      [108]=12,[109]=2,[111]=15,[112]=6});
    // An event carrying field 101 or 112 is refused with E_MODE; only events without them are
    // handled here.
    if (create.ContainsKey(101)||create.ContainsKey(112)) Fail("E_MODE");
    byte[] encoded=Required(create,100).GetBytes();
    // Field 100 is itself a serialised struct and gets the same bounds check; its base64url form
    // is what the signature covers.
    new WireBound(encoded).Check();
    var ext = Fields(Required(outer,9).GetStruct(),new Dictionary<int,int>{
      [1]=11,[2]=11,[3]=11,[5]=15});
    // Read from field 9: 1 is the signature text, 2 the signer key version, 3 the signature
    // scheme, and 5 the list of (user, version) pairs.
    string b64=Text(Required(ext,1),128), signerVersionText=Text(Required(ext,2),30), signatureType=Text(Required(ext,3),30);
    if (signatureType != XChatSignatureVersion.CurrentText) Fail("E_UNSUPPORTED_EVENT");
    if (!long.TryParse(signerVersionText, out long signerVersion) || signerVersion<0) Fail("E_VERIFY");
    var signatures=Required(ext,5).GetList(); if(signatures.Count>512) Fail("E_INPUT_LIMIT");
    int matching=0;
    foreach (var item in signatures) {
      var pair = item as List<ThriftFieldValue>;
      if (pair == null) Fail("E_UNSUPPORTED_EVENT");
      var s=Fields(pair,new Dictionary<int,int>{[1]=11,[2]=11});
      // Exactly one pair must name the sender at the signing version; zero or two matches fail
      // E_VERIFY.
      if (Text(Required(s,1),30)==sender && Text(Required(s,2),30)==signerVersionText) matching++;
    }
    if (matching!=1) Fail("E_VERIFY");
    // The key must have been registered by put_signing_keys; SelfSigner is not consulted.
    if (!entry.Signers.TryGetValue((sender,signerVersion), out var signerKey)) Fail("E_VERIFY");
    byte[] signature; try {
      // 86 characters plus "==" decode to 64 bytes; both base64 alphabets are accepted and mapped
      // to standard.
      if (b64.Length!=86 || b64.Any(c=>!(char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_'||c=='+'||c=='/'))) Fail("E_VERIFY");
      signature=Convert.FromBase64String(b64.Replace('-','+').Replace('_','/')+"==");
    } catch(FormatException) { throw new Fault("E_VERIFY"); }
    // The signed string is MessageCreateEvent, messageId, sender, conversation, an empty field,
    // and base64url of field 100, joined by commas.
    var canonical=Encoding.UTF8.GetBytes(string.Join(",","MessageCreateEvent",messageId,sender,conv,"", Url64(encoded)));
    try{ if(!entry.Crypto.Verify(canonical,signature,Convert.FromBase64String(signerKey.SigningPublicKey))) Fail("E_VERIFY"); }
    finally { CryptographicOperations.ZeroMemory(canonical); CryptographicOperations.ZeroMemory(signature); }
    // The timestamp is checked only after verification and returned as the original string.
    string ts=Text(Required(outer,6),30);
    if (!long.TryParse(ts,out long timestamp) || timestamp<0) Fail("E_UNSUPPORTED_EVENT");
    // The whole original event goes to the codec, whose result must match the verified ids and
    // sender and be text.
    var decoded=await entry.Codec.DecryptEncodedMessageEventAsync(conv,Convert.ToBase64String(raw));
    if(decoded==null || decoded.MessageId!=messageId || decoded.ConversationId!=conv || decoded.SenderId!=sender || decoded.Text==null || decoded.Type!=MessageType.Text) Fail("E_UNSUPPORTED_EVENT");
    return new {@event=new{type="message",id=messageId,senderId=sender,conversationId=conv,createdAtMsec=ts,content=new{contentType="text",text=decoded.Text},verified=true},protocolModeProof="signed_plain",timestampProvenance="server_metadata_not_in_signature"};
  }
}
