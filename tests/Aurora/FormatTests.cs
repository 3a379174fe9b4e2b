/*
 * Tests the format readers and writers: a GFF round trip across every field type, GFF header
 * bounds, 2DA parsing and lookups, talk tables, the compressed buffer wrapper and its failure
 * cases, and the ASCII model reader. Tlk builds talk table bytes by hand and is also used by
 * ResourceTests.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Models;
using WelleDex.Content;

namespace WelleDex.Tests.Aurora;

public class FormatTests
{
    [Fact]
    public void GffWrittenAndReadBackKeepsEveryFieldType()
    {
        // A localized string with a string reference and two language slots, one holding non-ASCII
        // text.
        var loc = new LocString { StrRef = 12 };
        loc.Strings[0] = "Sword";
        loc.Strings[3] = "Épée";
        // Each value sits at or near its type's range limit, so truncation or sign errors would
        // show.
        var root = new GffStruct(0xFFFFFFFF)
            .SetByte("B", 200).Set("C", GffType.Char, (sbyte)-5).SetWord("W", 60000).SetShort("S", -1234)
            .SetDWord("D", 4_000_000_000).SetInt("I", -7).Set("Q", GffType.DWord64, ulong.MaxValue)
            .Set("L", GffType.Int64, long.MinValue).SetFloat("F", 1.5f).Set("Dbl", GffType.Double, Math.PI)
            .SetString("Str", "crème brûlée").SetResRef("R", "nw_it_gold001").SetLocString("Loc", loc)
            .Set("V", GffType.Void, new byte[] { 1, 2, 3 })
            .SetStruct("St", new GffStruct(7).SetString("Tag", "inner"))
            .SetList("List", [new GffStruct(1).SetInt("N", 1), new GffStruct(2)])
            .Set("O", GffType.Orientation, new Quaternion(0, 0, 0.6f, 0.8f))
            .Set("Vec", GffType.Vector, new Vector3(1, 2, 3))
            .SetInt("ALabelLongerThan16", 5);

        // The three-character type "UTI" comes back padded to four characters.
        var back = Gff.Read(Gff.Write(root, "UTI"), out var fileType);

        Assert.Equal("UTI ", fileType);
        Assert.Equal(0xFFFFFFFF, back.StructType);
        // Loc, St and List are left out of this loop and checked piece by piece below.
        foreach (var label in new[] { "B", "C", "W", "S", "D", "I", "Q", "L", "F", "Dbl", "Str", "R", "V", "O", "Vec" })
            Assert.Equal(root[label], back[label]);
        Assert.Equal(12, back.GetLocString("Loc").StrRef);
        Assert.Equal(loc.Strings, back.GetLocString("Loc").Strings);
        Assert.Equal((7u, "inner"), (back.GetStruct("St")!.StructType, back.GetStruct("St")!.GetString("Tag")));
        // The second list struct has no N field, so GetInt gives 0 for it.
        Assert.Equal([(1u, 1L), (2u, 0L)], back.GetList("List").Select(s => (s.StructType, s.GetInt("N"))));
        // Labels hold 16 characters.
        Assert.Equal(5, back.GetInt("ALabelLongerThan"));
    }

    [Fact]
    public void AGffWhoseTablesPointOutsideTheFileIsRefused()
    {
        // A 40-byte prefix reads as a struct with no fields rather than failing.
        var bytes = Gff.Write(new GffStruct().SetInt("A", 1).SetInt("B", 2), "GFF ");
        Assert.Empty(Gff.Read(bytes[..40]).Fields);
        // Overwrites the header word at offset 8 with a value far past the end of the file, which
        // Read must refuse.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8), 0xFFFFFF00);
        Assert.Throws<InvalidDataException>(() => Gff.Read(bytes));
    }

    [Fact]
    public void TwoDACellsAreFoundByRowAndColumn()
    {
        // The table has a DEFAULT line, a header row with leading spaces, a short row 1, and row
        // indices 0, 1 and 3, so index 2 is skipped.
        var table = TwoDA.Parse(Encoding.ASCII.GetBytes(
            "2DA V2.0\r\n\r\nDEFAULT: 5\r\n   Label  Cost  Name\r\n0  Gold  0x1F  \"Gold Piece\"\r\n1  ****  abc\r\n3  Gem  -2.7  Gem\r\n"));

        Assert.Equal(["Label", "Cost", "Name"], table.Columns);
        // RowCount follows the highest index: with rows 0, 1 and 3 it is 4.
        Assert.Equal(4, table.RowCount);
        // Column names match whatever their case, and the quoted cell keeps its inner space.
        Assert.Equal("Gold Piece", table.Get(0, "name"));
        // "0x1F" parses as hex to 31, and "-2.7" in row 3 gives -2.
        Assert.Equal(31, table.GetInt(0, "Cost"));
        Assert.Equal(-2, table.GetInt(3, "Cost"));
        // Row 1's Cost cell is "abc", which does not parse, so the given default -1 is returned.
        Assert.Equal(-1, table.GetInt(1, "Cost", -1));
        // "****" counts as an empty cell.
        Assert.True(table.IsEmpty(1, "Label"));
        // Row 2 has no line and a missing column gives "" in the same way.
        Assert.Equal("", table.Get(2, "Label"));
        Assert.Equal("", table.Get(0, "Missing"));
        // Find matches the value whatever its case and returns the row index.
        Assert.Equal(3, table.Find("Label", "gem"));
    }

    /// <summary>A talk table of (flags, sound, text) entries.</summary>
    internal static byte[] Tlk(params (uint Flags, string Sound, string Text)[] entries)
    {
        // Texts are encoded as Windows-1252, so "Adiós" takes one byte per character.
        var text = entries.Select(e => WelleDex.Aurora.Text.Windows1252.GetBytes(e.Text)).ToArray();
        // String data starts after a 20-byte header and one 40-byte record per entry; three
        // entries put it at 140.
        var strings = 20 + entries.Length * 40;
        var b = new byte[strings + text.Sum(t => t.Length)];
        // The tag fills the first eight bytes, the entry count goes at 12 and the string data
        // offset at 16.
        Encoding.ASCII.GetBytes("TLK V3.0", b);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(12), (uint)entries.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(16), (uint)strings);
        var offset = 0;
        for (var i = 0; i < entries.Length; i++)
        {
            // Each record holds flags at 0, the sound name from 4, the text offset relative to the
            // string data at 28 and the text length at 32; the second record of three starts at
            // 60.
            var rec = 20 + i * 40;
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(rec), entries[i].Flags);
            Encoding.ASCII.GetBytes(entries[i].Sound, b.AsSpan(rec + 4));
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(rec + 28), (uint)offset);
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(rec + 32), (uint)text[i].Length);
            text[i].CopyTo(b, strings + offset);
            offset += text[i].Length;
        }
        return b;
    }

    [Fact]
    public void TalkTableResolvesBaseAndCustomReferences()
    {
        // The second base entry has flags 0 and reads as empty, and the second table is the custom
        // one.
        var talk = new TalkTable(Tlk((1, "vs_hello", "Hello"), (0, "", "hidden"), (1, "", "Adiós")), Tlk((1, "", "Custom")));

        Assert.Equal("Hello", talk.Get(0));
        Assert.Equal("vs_hello", talk.Sound(0));
        Assert.Equal("", talk.Get(1));
        Assert.Equal("Adiós", talk.Get(2));
        // Adding CustomFlag to index 0 selects the custom table's first entry.
        Assert.Equal("Custom", talk.Get(TalkTable.CustomFlag));
        Assert.Equal("", talk.Get(99));
        // Indexes past either table, up to uint.MaxValue, give "" instead of throwing.
        Assert.Equal("", talk.Get(uint.MaxValue));
        // An override replaces the text of index 0 for later lookups.
        talk.SetOverride(0, "Hi");
        Assert.Equal("Hi", talk.Get(0));
        // A table without its tag reads as empty.
        Assert.Equal("", new TalkTable(new byte[40]).Get(0));
    }

    [Fact]
    public void CompressedBufferRoundTrip()
    {
        // Repeated text, so Zstd makes the wrapped buffer smaller than its input.
        var data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("SQLite format 3 ", 200)));
        var wrapped = CompressedBuffer.Wrap("SQL3", data, CompressedBuffer.Zstd);

        Assert.True(wrapped.Length < data.Length);
        Assert.Equal("SQL3", Encoding.ASCII.GetString(wrapped, 0, 4));
        Assert.Equal(data, CompressedBuffer.Unwrap("SQL3", wrapped));
        Assert.Equal(data, CompressedBuffer.Unwrap("CPDB", CompressedBuffer.Wrap("CPDB", data, CompressedBuffer.None)));
        // An empty payload round-trips to an empty array.
        Assert.Empty(CompressedBuffer.Unwrap("XRES", CompressedBuffer.Wrap("XRES", [], CompressedBuffer.Zstd)));
    }

    /// <summary>
    /// Each case spoils one part of a wrapped buffer: the tag at 0, the header cut to 12 bytes, the
    /// version at 4, the algorithm at 8, the stated size at 12, or two payload bytes near the end.
    /// </summary>
    public static TheoryData<string, Func<byte[], byte[]>> BadBuffers => new()
    {
        { "wrong magic", b => { b[0] = (byte)'X'; return b; } },
        { "short header", b => b[..12] },
        { "unknown version", b => { b[4] = 9; return b; } },
        { "unknown algorithm", b => { b[8] = 7; return b; } },
        { "size too large", b => { b[12]++; return b; } },
        { "corrupt payload", b => { b[^3] ^= 0xFF; b[^2] ^= 0xFF; return b; } },
    };

    [Theory]
    [MemberData(nameof(BadBuffers))]
    public void ABadCompressedBufferIsInvalidData(string fault, Func<byte[], byte[]> spoil)
    {
        // Repeated text so Zstd has something to compress.
        var wrapped = CompressedBuffer.Wrap("SQL3", Encoding.ASCII.GetBytes("a database image, a database image"), CompressedBuffer.Zstd);
        Assert.Throws<InvalidDataException>(() => CompressedBuffer.Unwrap("SQL3", spoil(wrapped)));
    }

    [Fact]
    public void AsciiModelIsRead()
    {
        const string mdl = """
            # a chest with a lid and sparks
            newmodel chest
            setsupermodel chest NULL
            classification Tile
            beginmodelgeom chest
            node dummy chest
              parent NULL
            endnode
            node trimesh lid
              parent chest
              position 0 0 1
              bitmap wood01
              verts 3
                0 0 0
                1 0 0
                0 1 0
              tverts 3
                0 0 0
                1 0 0
                0 1 0
              faces 1
                0 1 2 1 0 1 2 4
            endnode
            node emitter sparks
              parent lid
              update Explosion
              texture fxpa_spark
              birthrate 20
              lifeExp 2.5
              grav 9.8
              randvel 0.5
              bounce_co 0.3
              particleRot 90
              sizeMid 0.2
              colorStart 1 0.5 0
            endnode
            endmodelgeom chest
            newanim open chest
              length 1.0
              transtime 0.5
              event 0.5 snd_open
              node trimesh lid
                parent chest
                positionkey 2
                  0 0 0 1
                  1 0 0 2
              endnode
            doneanim open chest
            donemodel chest
            """;

        var model = MdlAsciiReader.Read(Encoding.ASCII.GetBytes(mdl));

        // A supermodel of NULL reads as an empty name.
        Assert.Equal(("chest", "", ModelClassification.Tile), (model.Name, model.Supermodel, model.Classification));
        Assert.Equal(["chest", "lid", "sparks"], model.Parts.Select(p => p.Name));
        // Parents are part indices, with -1 for the root.
        Assert.Equal([-1, 0, 1], model.Parts.Select(p => p.Parent));
        var mesh = model.Parts[1].Mesh!;
        Assert.Equal(new Vector3(0, 0, 1), model.Parts[1].Position);
        Assert.Equal("wood01", mesh.Texture);
        // The winding is turned, so face 0 1 2 emits corners 0, 2, 1.
        Assert.Equal([Vector3.Zero, Vector3.UnitY, Vector3.UnitX], mesh.Vertices);
        Assert.Equal([0, 1, 2], mesh.Indices);
        // The tverts (0,0), (1,0) and (0,1) come back as (0,1), (0,0) and (1,1): the order follows
        // the turned winding 0, 2, 1 and V is flipped to 1 - v.
        Assert.Equal([new Vector2(0, 1), new Vector2(0, 0), new Vector2(1, 1)], mesh.Uvs);
        Assert.All(mesh.Normals, n => Assert.Equal(Vector3.UnitZ, n));
        // The last number of the face row becomes its surface value.
        Assert.Equal([4], mesh.FaceSurfaces);

        var emitter = model.Parts[2].Emitter!;
        Assert.Equal(("Explosion", "fxpa_spark"), (emitter.Update, emitter.Texture));
        Assert.Equal(20f, emitter.Get(EmitterParam.BirthRate));
        Assert.Equal(2.5f, emitter.Get(EmitterParam.LifeExp));
        Assert.Equal(9.8f, emitter.Get(EmitterParam.Grav));
        Assert.Equal(0.5f, emitter.Get(EmitterParam.RandVel));
        Assert.Equal(0.3f, emitter.Get(EmitterParam.BounceCo));
        Assert.Equal(90f, emitter.Get(EmitterParam.ParticleRot));
        Assert.Equal(0.2f, emitter.Get(EmitterParam.SizeMid));
        // Index 1 reads the second component of the colorStart row.
        Assert.Equal(0.5f, emitter.Get(EmitterParam.ColorStart, 1));

        // Animations are keyed by upper-cased name, so "open" is found as "OPEN".
        var open = model.Animations["OPEN"];
        Assert.Equal((1f, 0.5f), (open.Length, open.Transition));
        Assert.Equal([(0.5f, "snd_open")], open.Events);
        // Each positionkey row is a time followed by x, y and z; the track keeps the positions.
        Assert.Equal([new Vector3(0, 0, 1), new Vector3(0, 0, 2)], open.Tracks["lid"].Positions);
    }

    [Fact]
    public void AnAsciiModelRowMissingItsValueIsInvalidData() =>
        Assert.Throws<InvalidDataException>(() => MdlAsciiReader.Read(Encoding.ASCII.GetBytes("newmodel m\nnewanim a m\nlength\ndoneanim a m\n")));
}
