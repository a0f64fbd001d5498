using System.Buffers.Binary;
using System.Text;

namespace FileServerLib.Services.Passkeys;

/// <summary>
/// A small, strict CBOR decoder (RFC 8949) — just what a WebAuthn attestation needs:
/// the attestationObject is CBOR, and it carries the credential key.
///
/// It is deliberately strict because attestationObject arrives from a browser. Every
/// length is checked against the bytes actually present, nesting is capped, and only the
/// subset a passkey uses exists: unsigned and negative integers, byte and text strings,
/// arrays, maps, and the simple values false, true and null. No tags, no floats, no
/// indefinite lengths — none is a valid encoding of anything in a passkey credential, and
/// each would be new parser surface to get wrong.
/// </summary>
internal sealed class CborReader
{
    /// <summary>A credential's CBOR is shallow. The cap is a backstop against a document
    /// that would otherwise recurse until the stack gives out.</summary>
    public const int MaxDepth = 12;

    /// <summary>
    /// The cap applies per array or map, not to the document: a map may hold 512 keys plus 512
    /// values.
    /// </summary>
    public const int MaxItems = 512;

    private readonly byte[] _data;
    private int _pos;

    /// <summary>
    /// An offset at or past the end makes the first read throw FormatException.
    /// </summary>
    public CborReader(byte[] data, int offset = 0)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _pos = offset;
    }

    /// <summary>
    /// Lets a caller decoding one item inside a larger buffer learn where that item ended.
    /// </summary>
    public int Position => _pos;

    /// <summary>Decodes exactly one item spanning the whole array.</summary>
    public static object? Decode(byte[] data)
    {
        var reader = new CborReader(data);
        var item = reader.ReadItem();
        // Only Decode insists on consuming every byte; ReadItem alone stops after one item.
        if (reader._pos != data.Length)
            throw new FormatException("CBOR: trailing bytes after the item");
        return item;
    }

    /// <summary>
    /// One item. Major types map to: unsigned/negative → long, byte string → byte[],
    /// text string → string, array → CborArray, map → CborMap, simple → bool or null.
    /// </summary>
    public object? ReadItem() => ReadItem(0);

    private object? ReadItem(int depth)
    {
        // The top item is depth 0, so a container thirteen levels below it throws.
        if (depth > MaxDepth)
            throw new FormatException("CBOR: nested too deeply");
        if (_pos >= _data.Length)
            throw new FormatException("CBOR: unexpected end");

        var initial = _data[_pos++];
        // Example: 0xA5 is major type 5 (map) with info 5, a map of five entries.
        int majorType = initial >> 5;
        int info = initial & 0x1F;

        switch (majorType)
        {
            case 0: // unsigned
            {
                ulong value = ReadArgument(info);
                // Rejected rather than cast, which would wrap a value above long.MaxValue to a
                // negative number.
                if (value > long.MaxValue)
                    throw new FormatException("CBOR: integer out of range");
                return (long)value;
            }
            case 1: // negative: -1 - n
            {
                ulong value = ReadArgument(info);
                if (value > long.MaxValue)
                    throw new FormatException("CBOR: integer out of range");
                // n = 9 decodes to -10; n = long.MaxValue decodes to long.MinValue without
                // overflow.
                return -1L - (long)value;
            }
            case 2: // byte string
            {
                int length = ReadLength(info);
                return Take(length);
            }
            case 3: // text string
            {
                int length = ReadLength(info);
                byte[] raw = Take(length);
                try
                {
                    // With throwOnInvalidBytes, malformed UTF-8 throws instead of turning silently
                    // into U+FFFD.
                    return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                        .GetString(raw);
                }
                catch (ArgumentException)
                {
                    throw new FormatException("CBOR: text is not valid UTF-8");
                }
            }
            case 4: // array
            {
                int count = ReadCount(info);
                // The count is already capped, so this preallocation is bounded.
                var items = new List<object?>(count);
                for (int i = 0; i < count; i++)
                    items.Add(ReadItem(depth + 1));
                return new CborArray(items);
            }
            case 5: // map
            {
                int count = ReadCount(info);
                var entries = new List<KeyValuePair<object, object?>>(count);
                for (int i = 0; i < count; i++)
                {
                    var key = ReadItem(depth + 1);
                    // A map keyed by CBOR values: keys here are integers (COSE) or
                    // text (the rest), and only those two occur in a passkey document.
                    if (key is not (long or string))
                        throw new FormatException("CBOR: map keys must be integers or text");
                    // A linear scan, bounded by MaxItems; boxed longs compare by value, and 1
                    // never equals "1".
                    foreach (var existing in entries)
                        if (Equals(existing.Key, key))
                            throw new FormatException("CBOR: duplicate map key");
                    entries.Add(new KeyValuePair<object, object?>(key, ReadItem(depth + 1)));
                }
                return new CborMap(entries);
            }
            case 7: // simple values
                return info switch
                {
                    20 => false,
                    21 => true,
                    22 => null, // null
                    // Floating point and the undefined value never appear in a
                    // passkey credential, and half/single/double widths are the
                    // parser surface best left closed.
                    _ => throw new FormatException("CBOR: unsupported simple value or float"),
                };
            // majorType is three bits, so only major type 6, tags, lands here.
            default: // tags
                throw new FormatException("CBOR: tags are not supported");
        }
    }

    /// <summary>The argument encoding shared by every major type: the low five bits hold
    /// the value, or name that it is in the bytes that follow.</summary>
    private ulong ReadArgument(int info)
    {
        if (info < 24) return (ulong)info;
        switch (info)
        {
            // 24 to 27 read 1, 2, 4 or 8 big-endian bytes: 0x19 0x01 0x00 gives 256.
            case 24:
                Need(1);
                return _data[_pos++];
            case 25:
                Need(2);
                ushort u16 = BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(_pos, 2));
                _pos += 2;
                return u16;
            case 26:
                Need(4);
                uint u32 = BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(_pos, 4));
                _pos += 4;
                return u32;
            case 27:
                Need(8);
                ulong u64 = BinaryPrimitives.ReadUInt64BigEndian(_data.AsSpan(_pos, 8));
                _pos += 8;
                return u64;
            default:
                // 28-30 are reserved; 31 is an indefinite length, which is not
                // supported.
                throw new FormatException("CBOR: unsupported length encoding");
        }
    }

    /// <summary>A byte or text string's length, checked against what actually remains.</summary>
    private int ReadLength(int info)
    {
        ulong length = ReadArgument(info);
        // Compared as ulong before the cast, so a 64-bit length cannot become a negative int.
        if (length > (ulong)(_data.Length - _pos))
            throw new FormatException("CBOR: length beyond the end of the data");
        return (int)length;
    }

    /// <summary>An array or map's item count, capped both by MaxItems and by what remains
    /// — each item is at least one byte, so a count past the remainder is a lie.</summary>
    private int ReadCount(int info)
    {
        ulong count = ReadArgument(info);
        // Each item needs at least one byte: ten claimed items with four bytes left fail before
        // any allocation.
        if (count > MaxItems || count > (ulong)(_data.Length - _pos))
            throw new FormatException("CBOR: too many items");
        return (int)count;
    }

    /// <summary>
    /// Called only after ReadLength has checked the length. The result is a copy, not a view of
    /// _data.
    /// </summary>
    private byte[] Take(int length)
    {
        var result = new byte[length];
        Buffer.BlockCopy(_data, _pos, result, 0, length);
        _pos += length;
        return result;
    }

    /// <summary>
    /// Written as a subtraction so _pos + count can never overflow.
    /// </summary>
    private void Need(int count)
    {
        if (_data.Length - _pos < count)
            throw new FormatException("CBOR: unexpected end");
    }
}

/// <summary>A decoded CBOR array.</summary>
internal sealed class CborArray
{
    public CborArray(List<object?> items) => Items = items;
    public List<object?> Items { get; }
}

/// <summary>A decoded CBOR map, keyed by text or integer.</summary>
internal sealed class CborMap
{
    private readonly List<KeyValuePair<object, object?>> _entries;

    public CborMap(List<KeyValuePair<object, object?>> entries) => _entries = entries;

    public int Count => _entries.Count;

    /// <summary>
    /// Matches text keys only, by ordinal comparison; the decoder leaves no duplicates, so the
    /// first match is the only one.
    /// </summary>
    public bool TryGet(string key, out object? value)
    {
        foreach (var entry in _entries)
            if (entry.Key is string s && string.Equals(s, key, StringComparison.Ordinal))
            {
                value = entry.Value;
                return true;
            }
        value = null;
        return false;
    }

    public bool TryGet(long key, out object? value)
    {
        foreach (var entry in _entries)
            if (entry.Key is long l && l == key)
            {
                value = entry.Value;
                return true;
            }
        value = null;
        return false;
    }

    /// <summary>
    /// Null both when the key is absent and when its value has another type.
    /// </summary>
    public string? GetText(string key) => TryGet(key, out var value) ? value as string : null;

    public byte[]? GetBytes(string key) => TryGet(key, out var value) ? value as byte[] : null;

    public CborMap? GetMap(string key) => TryGet(key, out var value) ? value as CborMap : null;

    public long? GetInt(long key) => TryGet(key, out var value) && value is long l ? l : null;

    public byte[]? GetBytes(long key) => TryGet(key, out var value) ? value as byte[] : null;
}
