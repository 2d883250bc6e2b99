// Stand-in for the app's core assemblies: a Thrift binary-protocol reader and writer, enough for
// the message events that the two programs read and encode.
using System.Buffers.Binary;
using System.Text;

namespace XChat.Core.Crypto;

/// <summary>Thrift binary-protocol type codes.</summary>
public enum ThriftType : byte
{
    Stop = 0, Bool = 2, Byte = 3, Double = 4, I16 = 6, I32 = 8, I64 = 10, String = 11,
    Struct = 12, Map = 13, Set = 14, List = 15
}

/// <summary>One field of a parsed struct; Value is bytes, a number, a struct or a list.</summary>
public sealed class ThriftFieldValue
{
    public short FieldId { get; init; }
    public ThriftType Type { get; init; }
    internal object Value { get; init; } = null!;

    public byte[] GetBytes() => (byte[])Value;
    public List<ThriftFieldValue> GetStruct() => (List<ThriftFieldValue>)Value;
    /// <summary>List or set elements; struct elements are List&lt;ThriftFieldValue&gt;.</summary>
    public List<object> GetList() => (List<object>)Value;
}

public static class ThriftParser
{
    /// <summary>Reads one struct from the start of data.</summary>
    public static List<ThriftFieldValue> Parse(byte[] data)
    {
        int position = 0;
        return ReadStruct(data, ref position);
    }

    private static List<ThriftFieldValue> ReadStruct(byte[] data, ref int position)
    {
        var fields = new List<ThriftFieldValue>();
        while (true)
        {
            var type = (ThriftType)Take(data, ref position, 1)[0];
            if (type == ThriftType.Stop) return fields;
            short id = BinaryPrimitives.ReadInt16BigEndian(Take(data, ref position, 2));
            fields.Add(new ThriftFieldValue { FieldId = id, Type = type, Value = ReadValue(data, ref position, type) });
        }
    }

    private static object ReadValue(byte[] data, ref int position, ThriftType type)
    {
        switch (type)
        {
            case ThriftType.Bool: return Take(data, ref position, 1)[0] != 0;
            case ThriftType.Byte: return (sbyte)Take(data, ref position, 1)[0];
            case ThriftType.Double: return BinaryPrimitives.ReadDoubleBigEndian(Take(data, ref position, 8));
            case ThriftType.I16: return BinaryPrimitives.ReadInt16BigEndian(Take(data, ref position, 2));
            case ThriftType.I32: return BinaryPrimitives.ReadInt32BigEndian(Take(data, ref position, 4));
            case ThriftType.I64: return BinaryPrimitives.ReadInt64BigEndian(Take(data, ref position, 8));
            case ThriftType.String:
                return Take(data, ref position, BinaryPrimitives.ReadInt32BigEndian(Take(data, ref position, 4))).ToArray();
            case ThriftType.Struct: return ReadStruct(data, ref position);
            case ThriftType.List:
            case ThriftType.Set:
            {
                var element = (ThriftType)Take(data, ref position, 1)[0];
                int count = BinaryPrimitives.ReadInt32BigEndian(Take(data, ref position, 4));
                var items = new List<object>();
                for (int i = 0; i < count; i++) items.Add(ReadValue(data, ref position, element));
                return items;
            }
            case ThriftType.Map:
            {
                var keyType = (ThriftType)Take(data, ref position, 1)[0];
                var valueType = (ThriftType)Take(data, ref position, 1)[0];
                int count = BinaryPrimitives.ReadInt32BigEndian(Take(data, ref position, 4));
                var pairs = new List<object>();
                for (int i = 0; i < count; i++)
                    pairs.Add(new KeyValuePair<object, object>(ReadValue(data, ref position, keyType), ReadValue(data, ref position, valueType)));
                return pairs;
            }
            default: throw new FormatException($"Unknown Thrift type {(byte)type}");
        }
    }

    private static ReadOnlySpan<byte> Take(byte[] data, ref int position, int count)
    {
        if (count < 0 || count > data.Length - position) throw new FormatException("Truncated Thrift data");
        position += count;
        return data.AsSpan(position - count, count);
    }
}

/// <summary>Writes the fields of one struct; Build appends the stop byte.</summary>
internal sealed class ThriftWriter
{
    private readonly MemoryStream _stream = new();

    private void Header(ThriftType type, short id)
    {
        _stream.WriteByte((byte)type);
        _stream.WriteByte((byte)(id >> 8));
        _stream.WriteByte((byte)id);
    }

    public ThriftWriter String(short id, string value) => Binary(id, Encoding.UTF8.GetBytes(value));

    public ThriftWriter Binary(short id, byte[] value)
    {
        Header(ThriftType.String, id);
        WriteLength(value.Length);
        _stream.Write(value);
        return this;
    }

    public ThriftWriter I64(short id, long value)
    {
        Header(ThriftType.I64, id);
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        _stream.Write(bytes);
        return this;
    }

    public ThriftWriter Struct(short id, ThriftWriter value)
    {
        Header(ThriftType.Struct, id);
        _stream.Write(value.Build());
        return this;
    }

    public ThriftWriter StructList(short id, params ThriftWriter[] items)
    {
        Header(ThriftType.List, id);
        _stream.WriteByte((byte)ThriftType.Struct);
        WriteLength(items.Length);
        foreach (var item in items) _stream.Write(item.Build());
        return this;
    }

    public byte[] Build() => [.. _stream.ToArray(), (byte)ThriftType.Stop];

    private void WriteLength(int length)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, length);
        _stream.Write(bytes);
    }
}
