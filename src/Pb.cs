/*
 * Encodes and decodes protobuf wire-format messages by hand. A builder instance appends tag/value
 * pairs to an in-memory stream through chained calls, and ToArray returns the bytes. Read produces
 * a separate reader instance that parses a byte array into a map from field number to every value
 * seen, in order. Single-value accessors return the first occurrence, or a default when the field
 * is absent. Parsing stops quietly at a truncated field or an unknown wire type, keeping the
 * fields already read.
 */
namespace EdgeOS.App;

/// <summary>
/// Minimal protobuf (proto3): varint, længde-prefixede felter og gentagne felter.
/// Bevidst ingen codegen: beskederne bygges og læses i hånden.
/// </summary>
internal sealed class Pb
{
    private readonly MemoryStream _s = new();
    private readonly Dictionary<int, List<object>> _fields = new();

    // byggeren
    public Pb() { }

    public Pb VInt(int field, ulong value) { Tag(field, 0); WriteVarint(value); return this; }
    public Pb RepEnum(int field, ulong[] values) { foreach (var v in values) { Tag(field, 0); WriteVarint(v); } return this; }
    /// <summary>
    /// Wire type 2 writes the byte count as a varint, followed by the raw bytes.
    /// </summary>
    public Pb Bytes(int field, byte[] value) { Tag(field, 2); WriteVarint((ulong)value.Length); _s.Write(value); return this; }
    public Pb Str(int field, string value) => Bytes(field, System.Text.Encoding.UTF8.GetBytes(value));
    /// <summary>
    /// The nested message is built in its own Pb and then embedded as a length-delimited field.
    /// </summary>
    public Pb Msg(int field, Action<Pb> build) { var sub = new Pb(); build(sub); return Bytes(field, sub.ToArray()); }
    public byte[] ToArray() => _s.ToArray();

    /// <summary>
    /// For example, field 1 with wire type 2 gives (1&lt;&lt;3)|2 = 10, written as the byte 0x0A.
    /// </summary>
    private void Tag(int field, int wire) => WriteVarint((ulong)((field << 3) | wire));
    /// <summary>
    /// Writes seven bits per byte, lowest first, with the high bit set on every byte except the
    /// last. For example, 300 is written as 0xAC 0x02.
    /// </summary>
    private void WriteVarint(ulong v)
    { while (v >= 0x80) { _s.WriteByte((byte)(v | 0x80)); v >>= 7; } _s.WriteByte((byte)v); }

    // læseren
    private Pb(bool _) { }

    public static Pb Read(byte[] data)
    {
        var m = new Pb(true);
        int i = 0;
        while (i < data.Length)
        {
            ulong tag = ReadVarint(data, ref i);
            int field = (int)(tag >> 3), wire = (int)(tag & 7);
            object val;
            switch (wire)
            {
                case 0: val = ReadVarint(data, ref i); break;
                case 2:
                {
                    ulong raw = ReadVarint(data, ref i);
                    // The check is done as ulong before the cast to int, so an oversized length
                    // cannot wrap negative.
                    if (raw > (ulong)(data.Length - i)) return m; // afkortet felt: behold det der er læst
                    int len = (int)raw;
                    val = data.AsSpan(i, len).ToArray(); i += len;
                    break;
                }
                // Fixed 64-bit (wire type 1) and 32-bit (wire type 5) values are kept as raw
                // bytes.
                case 1:
                    if (data.Length - i < 8) return m;
                    val = data.AsSpan(i, 8).ToArray(); i += 8; break;
                case 5:
                    if (data.Length - i < 4) return m;
                    val = data.AsSpan(i, 4).ToArray(); i += 4; break;
                default: return m; // ukendt wire type: stop og behold de felter der allerede er læst
            }
            // A list only exists once a value is added to it, so l[0] in the accessors below is
            // always present.
            if (!m._fields.TryGetValue(field, out var list)) m._fields[field] = list = new();
            list.Add(val); // gentagen = alle beholdes
        }
        return m;
    }

    public bool Has(int field) => _fields.ContainsKey(field);
    public byte[]? Field(int field)
        => _fields.TryGetValue(field, out var l) && l[0] is byte[] b ? b : null;
    public ulong VInt(int field)
        => _fields.TryGetValue(field, out var l) && l[0] is ulong v ? v : 0;
    public string Str(int field)
        => _fields.TryGetValue(field, out var l) && l[0] is byte[] b ? System.Text.Encoding.UTF8.GetString(b) : "";
    public byte[]? Bytes(int field) => Field(field);
    public IEnumerable<byte[]> Repeated(int field)
        => _fields.TryGetValue(field, out var l) ? l.OfType<byte[]>() : [];
    /// <summary>Gentagne varint-felter, eller et pakket felt (begge forekommer).</summary>
    public IEnumerable<ulong> RepeatedVarint(int field)
    {
        if (!_fields.TryGetValue(field, out var l)) yield break;
        foreach (var o in l)
        {
            // A byte[] value is decoded as a packed run of varints.
            if (o is ulong u) yield return u;
            else if (o is byte[] packed)
                for (int i = 0; i < packed.Length;) yield return ReadVarint(packed, ref i);
        }
    }

    private static ulong ReadVarint(byte[] d, ref int i)
    {
        ulong v = 0; int shift = 0;
        // Decoding 0xAC 0x02 gives 0x2C | (2<<7) = 300. Input that runs out mid-varint returns the
        // bits gathered so far.
        while (i < d.Length) { byte b = d[i++]; v |= (ulong)(b & 0x7F) << shift; if ((b & 0x80) == 0) break; shift += 7; }
        return v;
    }
}
