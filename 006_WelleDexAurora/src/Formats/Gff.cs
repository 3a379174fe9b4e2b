/*
 * Holds a GFF tree in memory as GffStruct nodes whose GffField values carry typed data, and
 * converts it to and from the binary layout. Gff.Read hands the buffer to a Reader, which takes
 * the section offsets from the header and then recursively decodes struct 0 through the field,
 * list and index tables. Along the way it checks the bounds of each span, caps the nesting depth
 * and spends a work budget. Gff.Write walks the tree once through a Writer, which appends struct,
 * field, label and index records plus a data blob as it recurses; Build then computes the section
 * offsets and serializes everything after a 56-byte header. LocString models localized text, with
 * a fallback chain through a TalkTable.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace WelleDex.Aurora.Formats;

/// <summary>A possibly translated string: <c>StrRef</c> into dialog.tlk, or <c>{language:gender, text}</c>
/// substrings where the language id is <c>language * 2 + gender</c>.</summary>
public sealed class LocString
{
    /// <summary>
    /// -1 means no talk-table reference; Resolve consults the table only for non-negative values.
    /// </summary>
    public int StrRef = -1;
    /// <summary>
    /// Keyed by language id. Because the dictionary is sorted, FirstString yields the entry with
    /// the lowest id, and the writer emits substrings in ascending id order.
    /// </summary>
    public readonly SortedDictionary<int, string> Strings = [];

    public LocString() { }
    /// <summary>
    /// Stores the text under id 0, which is language 0 with gender 0.
    /// </summary>
    public LocString(string text) { Strings[0] = text; }

    /// <summary>The first substring regardless of language.</summary>
    public string FirstString => Strings.Count > 0 ? Strings.First().Value : "";

    /// <summary>
    /// Falls back in three steps: the gender-0 substring for the language, then the talk-table
    /// entry, then the lowest-id substring or an empty string. An empty string at any step counts
    /// as missing. Example: language 3 looks up key 6; if that is absent and StrRef is 12 with a
    /// table given, tlk.Get(12) is used when it is nonempty.
    /// </summary>
    public string Resolve(TalkTable? tlk, int language = 0)
    {
        if (Strings.TryGetValue(language * 2, out var s) && s.Length > 0) return s;
        if (StrRef >= 0 && tlk is not null) { var t = tlk.Get((uint)StrRef); if (t.Length > 0) return t; }
        return FirstString;
    }

    /// <summary>
    /// Copies the StrRef and every substring into a new dictionary, so edits to the copy's Strings
    /// don't reach the original.
    /// </summary>
    public LocString Clone() { var l = new LocString { StrRef = StrRef }; foreach (var (k, v) in Strings) l.Strings[k] = v; return l; }
}

/// <summary>A decoded GFF field: the value's runtime type is fixed by <see cref="Type"/>
/// (int / uint / float / string / LocString / byte[] / GffStruct / List&lt;GffStruct&gt; /
/// Quaternion / Vector3).</summary>
public sealed class GffField(string label, GffType type, object value)
{
    public string Label = label;
    public GffType Type = type;
    /// <summary>
    /// Mutable so that GffStruct.Set can retype and replace a field in place. The writer casts
    /// Value according to Type, so the two must agree.
    /// </summary>
    public object Value = value;
}

/// <summary>One struct of a GFF tree plus typed accessors and builder setters.</summary>
public sealed class GffStruct(uint structType = 0)
{
    /// <summary>
    /// Written and read back as the first word of the struct's 12-byte record; nothing here
    /// interprets it.
    /// </summary>
    public uint StructType = structType;
    /// <summary>
    /// Keeps the order in which fields were added or read. Duplicate labels are possible, and
    /// lookups return the first match.
    /// </summary>
    public readonly List<GffField> Fields = [];

    /// <summary>Exact (case-sensitive) lookup first, then case-insensitive, so an exact match
    /// always wins over a label that differs only in casing.</summary>
    public GffField? Field(string label)
    {
        foreach (var f in Fields) if (string.Equals(f.Label, label, StringComparison.Ordinal)) return f;
        foreach (var f in Fields) if (string.Equals(f.Label, label, StringComparison.OrdinalIgnoreCase)) return f;
        return null;
    }
    public bool Has(string label) => Field(label) is not null;
    public object? this[string label] => Field(label)?.Value;

    /// <summary>
    /// Widens any integer type and truncates float or double toward zero; a missing field or a
    /// non-numeric value returns fallback.
    /// </summary>
    public long GetInt(string label, long fallback = 0) => Field(label)?.Value switch
    {
        byte v => v, sbyte v => v, ushort v => v, short v => v, uint v => v, int v => v, ulong v => (long)v, long v => v,
        float v => (long)v, double v => (long)v, _ => fallback
    };
    /// <summary>
    /// Accepts float, double and the narrower integer types; long, ulong, sbyte and every other
    /// value type return fallback.
    /// </summary>
    public float GetFloat(string label, float fallback = 0) => Field(label)?.Value switch
    {
        float v => v, double v => (float)v, byte v => v, short v => v, int v => v, uint v => v, ushort v => v,
        _ => fallback
    };
    /// <summary>First string of a LocString or plain string value.</summary>
    public string GetString(string label, string fallback = "") => Field(label)?.Value switch
    {
        string s => s, LocString l => l.FirstString, _ => fallback,
    };
    /// <summary>
    /// A plain string is wrapped as substring 0. A missing field yields a fresh empty LocString
    /// that is not attached to this struct, so editing it changes nothing here.
    /// </summary>
    public LocString GetLocString(string label) =>
        Field(label)?.Value is LocString l ? l : (Field(label)?.Value is string s ? new LocString(s) : new LocString());
    /// <summary>
    /// When the field is missing or is not a list, a new empty list is returned, and adding to that
    /// list doesn't add a field.
    /// </summary>
    public List<GffStruct> GetList(string label) => Field(label)?.Value as List<GffStruct> ?? [];
    public GffStruct? GetStruct(string label) => Field(label)?.Value as GffStruct;
    public Vector3 GetVector(string label) => Field(label)?.Value is Vector3 v ? v : Vector3.Zero;
    public byte[] GetBytes(string label) => Field(label)?.Value as byte[] ?? [];

    /// <summary>
    /// Reuses Field's lookup, so setting "tag" when "Tag" exists overwrites that field in place and
    /// keeps its label and position; otherwise a field is appended. Returns this so that setters
    /// chain.
    /// </summary>
    public GffStruct Set(string label, GffType type, object value)
    {
        var f = Field(label);
        if (f is null) Fields.Add(new(label, type, value));
        else { f.Type = type; f.Value = value; }
        return this;
    }
    public GffStruct SetByte(string label, int v) => Set(label, GffType.Byte, (byte)v);
    public GffStruct SetWord(string label, int v) => Set(label, GffType.Word, (ushort)v);
    public GffStruct SetShort(string label, int v) => Set(label, GffType.Short, (short)v);
    public GffStruct SetDWord(string label, uint v) => Set(label, GffType.DWord, v);
    public GffStruct SetInt(string label, int v) => Set(label, GffType.Int, v);
    public GffStruct SetFloat(string label, float v) => Set(label, GffType.Float, v);
    public GffStruct SetString(string label, string v) => Set(label, GffType.ExoString, v);
    public GffStruct SetResRef(string label, string v) => Set(label, GffType.ResRef, v);
    public GffStruct SetLocString(string label, LocString v) => Set(label, GffType.LocString, v);
    public GffStruct SetList(string label, List<GffStruct> v) => Set(label, GffType.List, v);
    public GffStruct SetStruct(string label, GffStruct v) => Set(label, GffType.Struct, v);

    /// <summary>
    /// Matches labels exactly with ==, unlike Field, and removes every field carrying that label.
    /// </summary>
    public bool Remove(string label) => Fields.RemoveAll(f => f.Label == label) > 0;

    /// <summary>
    /// Recursively copies nested structs, lists, LocStrings and byte arrays; other values, such as
    /// boxed numbers, vectors and strings, are shared as they are.
    /// </summary>
    public GffStruct DeepClone()
    {
        var c = new GffStruct(StructType);
        foreach (var f in Fields)
        {
            object v = f.Value switch
            {
                GffStruct s => s.DeepClone(),
                List<GffStruct> l => l.Select(x => x.DeepClone()).ToList(),
                LocString s => s.Clone(),
                byte[] b => (byte[])b.Clone(),
                var x => x,
            };
            c.Fields.Add(new(f.Label, f.Type, v));
        }
        return c;
    }
}

/// <summary>KotOR / Aurora GFF (V3.2) reader and writer. Top-level reads are bounds-validated (a
/// malformed file throws rather than reading wild memory); nesting is depth-capped; and the
/// reader spends a budget proportional to content size so hostile cross-references cannot make
/// the shared structs/fields/lists tables expand exponentially in memory.</summary>
public static class Gff
{
    /// <summary>The file type of a character file (.bic).</summary>
    public const string BicType = "BIC ";

    /// <summary>
    /// Discards the four-character file type read from the header.
    /// </summary>
    public static GffStruct Read(byte[] buf) => Read(buf, out _);

    /// <summary>
    /// Buffers shorter than the 56-byte header return an empty struct instead of throwing, and
    /// fileType is still filled when at least four bytes exist. Larger buffers start decoding at
    /// struct index 0, the root.
    /// </summary>
    public static GffStruct Read(byte[] buf, out string fileType)
    {
        fileType = buf.Length >= 4 ? Encoding.ASCII.GetString(buf, 0, 4) : "";
        if (buf.Length < 56) return new();
        return new Reader(buf).ReadStruct(0);
    }

    private sealed class Reader
    {
        /// <summary>
        /// Counted in nested Struct fields and lists, not in plain fields; exceeding it throws.
        /// </summary>
        private const int MaxDepth = 256;

        private readonly byte[] _b;
        /// <summary>
        /// Section start offsets taken from the header's six offset/count pairs. The counts are
        /// never read, so table accesses are bounded only by the buffer length.
        /// </summary>
        private readonly long _structs, _fields, _labels, _data, _indices, _lists;
        private int _budget;
        public Reader(byte[] b)
        {
            _b = b;
            _structs = U(8); _fields = U(16); _labels = U(24); _data = U(32); _indices = U(40); _lists = U(48);
            // Each struct/field reference costs 12 bytes of reachable content, so a budget
            // proportional to the file size bounds total work.
            _budget = b.Length / 12 + 1;
        }

        /// <summary>
        /// Every read goes through here. Once o + size fits inside the buffer, both values fit in
        /// int, so the casts can't wrap.
        /// </summary>
        private ReadOnlySpan<byte> At(long o, long size)
        {
            if (o < 0 || size < 0 || o + size > _b.Length)
                throw new InvalidDataException($"GFF: {size} bytes at {o} out of range");
            return _b.AsSpan((int)o, (int)size);
        }
        // All _b indexing is long arithmetic: the section offsets come straight off disk as
        // unsigned values, so int sums could wrap negative and index before the array.
        private uint U(long o) => BinaryPrimitives.ReadUInt32LittleEndian(At(o, 4));
        private float F(long o) => BinaryPrimitives.ReadSingleLittleEndian(At(o, 4));
        private string Str(long o, long size) => Bin.Text.GetString(At(o, size));

        /// <summary>
        /// Each ReadStruct and ReadField call consumes one unit. A struct referenced from several
        /// places is decoded again on each visit, so reuse drains the budget; a 1200-byte file
        /// allows 101 calls before this throws.
        /// </summary>
        private void Spend()
        {
            if (--_budget < 0) throw new InvalidDataException("GFF: struct or field references repeat");
        }

        /// <summary>
        /// A struct record is 12 bytes: the type, then either a field index (when count is 1) or a
        /// byte offset into the field-indices section, then the field count. A count of 0 reads no
        /// fields, whatever the second word holds.
        /// </summary>
        public GffStruct ReadStruct(uint index, int depth = 0)
        {
            if (depth > MaxDepth) throw new InvalidDataException("GFF: structs nested too deeply");
            Spend();
            long s = _structs + index * 12L;
            var st = new GffStruct(U(s));
            uint dataOfs = U(s + 4), count = U(s + 8);
            if (count == 1) ReadField(dataOfs, st, depth);
            else if (count > 1)
            {
                // Validates the whole index block before the loop, so a huge count fails at once
                // instead of after partial work.
                At(_indices + dataOfs, count * 4L);
                for (uint i = 0; i < count; i++) ReadField(U(_indices + dataOfs + i * 4L), st, depth);
            }
            return st;
        }

        /// <summary>
        /// A field record is 12 bytes: type, label index, and a 4-byte word. That word holds the
        /// value itself for types up to 32 bits, a struct index, a list offset, or an offset into
        /// the data section for the remaining types.
        /// </summary>
        private void ReadField(uint index, GffStruct into, int depth)
        {
            Spend();
            long fo = _fields + index * 12L;
            var type = (GffType)U(fo);
            long labelOfs = _labels + U(fo + 4) * 16L;
            // Labels sit in 16-byte slots; an offset beyond int range gives an empty label instead
            // of being read.
            string label = labelOfs <= int.MaxValue ? Bin.FixedString(_b, (int)labelOfs, 16) : "";
            long rawOfs = fo + 8;
            ReadOnlySpan<byte> raw = At(rawOfs, 4);
            // Computed for every type but dereferenced only by the data-section cases, so an
            // inline value with a large word doesn't throw here.
            long p = _data + U(rawOfs);
            // Data layouts: ExoString and Void carry a 4-byte length prefix, ResRef a 1-byte one,
            // and LocString starts with a 4-byte size. An unknown type decodes to a boxed int 0
            // but keeps its type code.
            object value = type switch
            {
                GffType.Byte => raw[0],
                GffType.Char => (sbyte)raw[0],
                GffType.Word => BinaryPrimitives.ReadUInt16LittleEndian(raw),
                GffType.Short => BinaryPrimitives.ReadInt16LittleEndian(raw),
                GffType.DWord => BinaryPrimitives.ReadUInt32LittleEndian(raw),
                GffType.Int => BinaryPrimitives.ReadInt32LittleEndian(raw),
                GffType.Float => BinaryPrimitives.ReadSingleLittleEndian(raw),
                GffType.DWord64 => BinaryPrimitives.ReadUInt64LittleEndian(At(p, 8)),
                GffType.Int64 => BinaryPrimitives.ReadInt64LittleEndian(At(p, 8)),
                GffType.Double => BinaryPrimitives.ReadDoubleLittleEndian(At(p, 8)),
                GffType.ExoString => Str(p + 4, U(p)),
                GffType.ResRef => Str(p + 1, At(p, 1)[0]),
                GffType.LocString => ReadLoc(p),
                GffType.Void => At(p + 4, U(p)).ToArray(),
                GffType.Struct => ReadStruct(BinaryPrimitives.ReadUInt32LittleEndian(raw), depth + 1),
                GffType.List => ReadList(_lists + BinaryPrimitives.ReadUInt32LittleEndian(raw), depth + 1),
                GffType.Orientation => new Quaternion(F(p), F(p + 4), F(p + 8), F(p + 12)),
                GffType.Vector => new Vector3(F(p), F(p + 4), F(p + 8)),
                _ => 0
            };
            into.Fields.Add(new(label, type, value));
        }

        /// <summary>
        /// After the skipped 4-byte total size come the StrRef, the substring count, and then for
        /// each substring a language id, a byte length and the bytes. A repeated language id keeps
        /// the last text. Substring reads are bounds-checked but not budgeted.
        /// </summary>
        private LocString ReadLoc(long off)
        {
            var l = new LocString { StrRef = (int)U(off + 4) };
            uint count = U(off + 8);
            long p = off + 12;
            for (uint i = 0; i < count; i++)
            {
                int lang = (int)U(p); uint len = U(p + 4);
                l.Strings[lang] = Str(p + 8, len);
                p += 8 + len;
            }
            return l;
        }

        /// <summary>
        /// A list entry is a count followed by that many struct indices. Checking the block before
        /// allocating keeps the list capacity within the buffer's size.
        /// </summary>
        private List<GffStruct> ReadList(long p, int depth)
        {
            uint count = U(p);
            At(p + 4, count * 4L);
            var list = new List<GffStruct>((int)count);
            for (uint i = 0; i < count; i++) list.Add(ReadStruct(U(p + 4 + i * 4L), depth));
            return list;
        }
    }

    /// <summary>
    /// Writes root as struct 0; the header's file type is padded or cut to four characters.
    /// </summary>
    public static byte[] Write(GffStruct root, string fileType)
    {
        var w = new Writer();
        w.AddStruct(root);
        return w.Build(fileType);
    }

    /// <summary>Lays out the shared section model: struct 0 is the root, field data is appended
    /// as we go, and writes a tight canonical layout (no padding / trailing space).</summary>
    private sealed class Writer
    {
        /// <summary>
        /// uint.MaxValue in the middle word marks a struct with no fields.
        /// </summary>
        private readonly List<(uint Type, uint Id, uint Data)> _structs = [];   // (type, field data offset or index, count)
        /// <summary>
        /// Field records: type, label index, and the inline value or an offset or index, in the
        /// form Reader expects.
        /// </summary>
        private readonly List<(uint Type, uint Label, uint Data)> _fields = [];
        private readonly List<string> _labels = [];
        /// <summary>
        /// Maps a label, after truncation, to its slot so repeated labels share one 16-byte entry;
        /// matching is case-sensitive.
        /// </summary>
        private readonly Dictionary<string, int> _labelIndex = [];
        private readonly MemoryStream _data = new();
        private readonly List<uint> _fieldIndices = [];
        /// <summary>
        /// Each list is stored as its count followed by its struct indices.
        /// </summary>
        private readonly List<uint> _listIndices = [];

        /// <summary>
        /// Nested structs reached through fields receive later indices than their parent. Field
        /// indices are gathered locally and appended to _fieldIndices only after every field is
        /// added, so the indices that nested structs append don't interleave with this struct's
        /// block. Example: fields 3, 4 and 5 with _fieldIndices already holding 2 entries give the
        /// record (type, 8, 3).
        /// </summary>
        public int AddStruct(GffStruct s)
        {
            int index = _structs.Count;
            _structs.Add(default);   // reserve slot so nested structs/lists keep stable ordering
            var fieldIdx = new List<uint>(s.Fields.Count);
            foreach (var f in s.Fields) fieldIdx.Add((uint)AddField(f));
            (uint type, uint id, uint count) rec;
            if (fieldIdx.Count == 1) rec = (s.StructType, fieldIdx[0], 1);
            else
            {
                uint start = (uint)(_fieldIndices.Count * 4);
                _fieldIndices.AddRange(fieldIdx);
                rec = (s.StructType, fieldIdx.Count == 0 ? uint.MaxValue : start, (uint)fieldIdx.Count);
            }
            _structs[index] = rec;
            return index;
        }

        /// <summary>
        /// Labels over 16 characters are cut to 16 before deduplication, so two long labels sharing
        /// that prefix collapse into one slot.
        /// </summary>
        private int Label(string label)
        {
            if (label.Length > 16) label = label[..16];
            if (_labelIndex.TryGetValue(label, out int i)) return i;
            i = _labels.Count; _labels.Add(label); _labelIndex[label] = i; return i;
        }

        /// <summary>
        /// Reserves the field's slot before any recursion so its index is fixed, then fills the
        /// slot once the raw word is known. Integer types store their bit pattern in raw: a Short
        /// of -1 becomes 0x0000FFFF.
        /// </summary>
        private int AddField(GffField f)
        {
            int index = _fields.Count;
            _fields.Add(default);
            uint raw = 0;
            switch (f.Type)
            {
                case GffType.Byte: raw = Convert.ToByte(f.Value); break;
                case GffType.Char: raw = (byte)Convert.ToSByte(f.Value); break;
                case GffType.Word: raw = Convert.ToUInt16(f.Value); break;
                case GffType.Short: raw = (ushort)Convert.ToInt16(f.Value); break;
                case GffType.DWord: raw = Convert.ToUInt32(f.Value); break;
                case GffType.Int: raw = (uint)Convert.ToInt32(f.Value); break;
                case GffType.Float: raw = BitConverter.SingleToUInt32Bits(Convert.ToSingle(f.Value)); break;
                case GffType.DWord64: raw = Data(b => b.Write(Convert.ToUInt64(f.Value))); break;
                case GffType.Int64: raw = Data(b => b.Write(Convert.ToInt64(f.Value))); break;
                case GffType.Double: raw = Data(b => b.Write(Convert.ToDouble(f.Value))); break;
                case GffType.ExoString: raw = Data(b => { var s = Bin.Text.GetBytes((string)f.Value); b.Write(s.Length); b.Write(s); }); break;
                case GffType.ResRef: raw = Data(b => { var s = Bin.Text.GetBytes((string)f.Value); int len = Math.Min(s.Length, 255); b.Write((byte)len); b.Write(s, 0, len); }); break;
                case GffType.LocString: raw = Data(b =>
                {
                    var l = (LocString)f.Value;
                    var subs = l.Strings.Select(kv => (kv.Key, Bytes: Bin.Text.GetBytes(kv.Value))).ToList();
                    int size = 8 + subs.Sum(p => 8 + p.Bytes.Length);
                    b.Write(size); b.Write(l.StrRef); b.Write(subs.Count);
                    foreach (var (k, v) in subs) { b.Write(k); b.Write(v.Length); b.Write(v); }
                }); break;
                case GffType.Void: raw = Data(b => { var d = (byte[])f.Value; b.Write(d.Length); b.Write(d); }); break;
                case GffType.Orientation: raw = Data(b => { var q = (Quaternion)f.Value; b.Write(q.X); b.Write(q.Y); b.Write(q.Z); b.Write(q.W); }); break;
                case GffType.Vector: raw = Data(b => { var v = (Vector3)f.Value; b.Write(v.X); b.Write(v.Y); b.Write(v.Z); }); break;
                case GffType.Struct: raw = (uint)AddStruct((GffStruct)f.Value); break;
                case GffType.List:
                    var list = (List<GffStruct>)f.Value;
                    int start = _listIndices.Count;
                    raw = (uint)(start * 4);
                    _listIndices.Add((uint)list.Count);
                    // Placeholders keep this list's count and entries contiguous, because the
                    // structs added below may append their own lists after this block.
                    for (int i = 0; i < list.Count; i++) _listIndices.Add(0);
                    for (int i = 0; i < list.Count; i++) _listIndices[start + 1 + i] = (uint)AddStruct(list[i]);
                    break;
            }
            _fields[index] = ((uint)f.Type, (uint)Label(f.Label), raw);
            return index;
        }

        /// <summary>
        /// Appends to the shared data blob and returns the offset where the write began.
        /// BinaryWriter is little-endian, matching the reader.
        /// </summary>
        private uint Data(Action<BinaryWriter> write)
        {
            int at = (int)_data.Length;
            using var bw = new BinaryWriter(_data, Encoding.ASCII, leaveOpen: true);
            write(bw);
            return (uint)at;
        }

        /// <summary>
        /// Sections follow the header back to back in this order: structs, fields, labels, data,
        /// field indices, list indices. Each local offset variable holds the start of the section
        /// in that position, so labelsOfs is where the fields begin. Example: one struct with two
        /// fields and two labels puts the fields at 68, the labels at 92 and the data at 124.
        /// </summary>
        public byte[] Build(string fileType)
        {
            var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            int typeOfs = 56;
            int labelsOfs = typeOfs + _structs.Count * 12;
            int fieldsOfs = labelsOfs + _fields.Count * 12;
            int labelsOfs2 = fieldsOfs + _labels.Count * 16;
            int dataOfs = labelsOfs2 + (int)_data.Length;
            int indicesOfs = dataOfs + _fieldIndices.Count * 4;

            // Header: the four-character type, the version, then six offset/count pairs. The
            // counts for the data and both index sections are byte sizes.
            w.Write(Encoding.ASCII.GetBytes(fileType.PadRight(4)[..4]));
            w.Write(Encoding.ASCII.GetBytes("V3.2"));
            w.Write(typeOfs); w.Write(_structs.Count);
            w.Write(labelsOfs); w.Write(_fields.Count);
            w.Write(fieldsOfs); w.Write(_labels.Count);
            w.Write(labelsOfs2); w.Write((int)_data.Length);
            w.Write(dataOfs); w.Write(_fieldIndices.Count * 4);
            w.Write(indicesOfs); w.Write(_listIndices.Count * 4);

            foreach (var (t, a, c) in _structs) { w.Write(t); w.Write(a); w.Write(c); }
            foreach (var (t, l, d) in _fields) { w.Write(t); w.Write(l); w.Write(d); }
            // Each label is zero-padded to 16 bytes and encoded as ASCII.
            foreach (var l in _labels) { var b = new byte[16]; Encoding.ASCII.GetBytes(l, 0, Math.Min(16, l.Length), b, 0); w.Write(b); }
            w.Write(_data.ToArray());
            foreach (var i in _fieldIndices) w.Write(i);
            foreach (var i in _listIndices) w.Write(i);
            return ms.ToArray();
        }
    }
}
