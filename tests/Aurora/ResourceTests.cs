/*
 * Tests resource containers on disk: ERF packages written by Erf.Write and read by ErfSource, a
 * hand-built E1.0 package with compressed entries, KEY and BIF pairs built by KeyBif and read by
 * KeyBifSource, and ResMan layering a module, its haks and the base game. Every file is saved
 * under a temporary folder owned by the test instance and deleted in Dispose.
 */
using System.Buffers.Binary;
using System.Text;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;

namespace WelleDex.Tests.Aurora;

public sealed class ResourceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("welledex-aurora-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates any missing parent folders and returns the full path of the written file.
    /// </summary>
    string Save(string relative, byte[] bytes)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// A one-column 2DA whose row 0 holds the value, so a read shows which source it came from.
    /// </summary>
    static byte[] Table(string value) => Encoding.ASCII.GetBytes($"2DA V2.0\n\nValue\n0 {value}\n");

    [Fact]
    public void ErfWrittenAndReadBack()
    {
        var description = new Dictionary<int, string> { [0] = "A test package" };
        // Three entries, one of them empty, written as a MOD with description string reference
        // 1234 and a localized description.
        var bytes = Erf.Write([new ErfEntry("Module", ResType.Ifo, [1, 2, 3]), new ErfEntry("probe", ResType.TwoDA, Table("x")), new ErfEntry("empty", ResType.Txt, [])],
            "MOD ", 1234, description, new DateTime(2002, 2, 1));
        // The words at 32 and 36 hold the build year counted from 1900 and the zero-based day of
        // the year, 102 and 31 for the given build date.
        Assert.Equal((102u, 31u), (BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(32)), BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(36))));

        using var erf = new ErfSource(Save("test.mod", bytes));

        // The file type is read back without its trailing space.
        Assert.Equal(("MOD", 1234u), (erf.FileType, erf.DescriptionStrRef));
        Assert.Equal(3, erf.Keys.Count());
        // Resrefs are found whatever their case.
        Assert.Equal([1, 2, 3], erf.Read(ResKey.Of("MODULE", ResType.Ifo)));
        Assert.Equal(Table("x"), erf.Read(ResKey.Of("probe", ResType.TwoDA)));
        Assert.Equal([], erf.Read(ResKey.Of("empty", ResType.Txt)));
        // A known name with the wrong type is not found.
        Assert.Null(erf.Read(ResKey.Of("probe", ResType.Ifo)));
    }

    [Fact]
    public void ALongResrefMakesAVersion11Package()
    {
        // A 32-character resref makes Write produce V1.1; one character more makes it throw
        // ArgumentException.
        var name = new string('r', 32);
        var bytes = Erf.Write([new ErfEntry(name, ResType.Txt, [9])], "HAK ");
        Assert.Equal("HAK V1.1", Encoding.ASCII.GetString(bytes, 0, 8));
        using var erf = new ErfSource(Save("long.hak", bytes));
        Assert.Equal([9], erf.Read(ResKey.Of(name, ResType.Txt)));
        Assert.Throws<ArgumentException>(() => Erf.Write([new ErfEntry(name + "x", ResType.Txt, [])], "ERF "));
    }

    [Theory]
    [InlineData(4, "V9.9")]
    [InlineData(24, "\x10\0\0\0")]
    public void AnErfWithABadHeaderIsRefused(int at, string patch)
    {
        // One case replaces the version at 4; the other sets the word at 24, which the E1.0 test
        // uses as the key table offset, to 16.
        var bytes = Erf.Write([new ErfEntry("a", ResType.Txt, [1])], "ERF ");
        Encoding.Latin1.GetBytes(patch).CopyTo(bytes, at);
        Assert.Throws<InvalidDataException>(() => new ErfSource(Save("bad.erf", bytes)));
    }

    [Fact]
    public void CompressedEntriesOfAnE10PackageAreUnwrapped()
    {
        // One compressed entry and one whose compressed bytes are broken.
        var data = Table("compressed");
        var good = CompressedBuffer.Wrap("XRES", data, CompressedBuffer.Zstd);
        // Dropping the last two bytes leaves a wrapped buffer that cannot be unwrapped.
        var bad = good[..^2];
        // Layout: a 160-byte header, two 44-byte key rows, two 16-byte resource rows, then the
        // payloads, so keys = 160, values = 248 and payload = 280.
        const int keys = 160, values = keys + 2 * 44, payload = values + 2 * 16;
        var b = new byte[payload + good.Length + bad.Length];
        Encoding.ASCII.GetBytes("ERF E1.0", b);
        // The entry count goes at 16, the key table offset at 24 and the resource table offset at
        // 28.
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(16), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(24), keys);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(28), values);
        var offset = payload;
        foreach (var (i, name, bytes) in new[] { (0, "good", good), (1, "bad", bad) })
        {
            Encoding.ASCII.GetBytes(name, b.AsSpan(keys + i * 44));
            // Each key row holds the name from 0, the resource id at 16 and the type at 20.
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(keys + i * 44 + 16), (uint)i);
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(keys + i * 44 + 20), ResType.TwoDA);
            // Each resource row holds the offset, the stored length, the value 1 (set on both
            // entries) at 8 and the unwrapped length at 12.
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(values + i * 16), (uint)offset);
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(values + i * 16 + 4), (uint)bytes.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(values + i * 16 + 8), 1);
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(values + i * 16 + 12), (uint)data.Length);
            bytes.CopyTo(b, offset);
            offset += bytes.Length;
        }

        using var erf = new ErfSource(Save("packed.erf", b));

        Assert.Equal(data, erf.Read(ResKey.Of("good", ResType.TwoDA)));
        // The broken entry reads as null instead of throwing.
        Assert.Null(erf.Read(ResKey.Of("bad", ResType.TwoDA)));
    }

    /// <summary>A KEY naming the BIFs, and the BIFs, each a list of (resref, type, bytes).</summary>
    void KeyBif(string keyPath, params (string Bif, (string ResRef, ushort Type, byte[] Data)[] Entries)[] bifs)
    {
        var names = bifs.Select(b => Encoding.ASCII.GetBytes(b.Bif)).ToArray();
        var keyCount = bifs.Sum(b => b.Entries.Length);
        // The KEY has a 64-byte header, a 12-byte file row per BIF, the BIF names, then 22-byte
        // key rows; three BIFs put the names at 100.
        int files = 64, nameAt = files + bifs.Length * 12, keyAt = nameAt + names.Sum(n => n.Length);
        var key = new byte[keyAt + keyCount * 22];
        Encoding.ASCII.GetBytes("KEY V1  ", key);
        BinaryPrimitives.WriteUInt32LittleEndian(key.AsSpan(8), (uint)bifs.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(key.AsSpan(12), (uint)keyCount);
        BinaryPrimitives.WriteUInt32LittleEndian(key.AsSpan(16), (uint)files);
        BinaryPrimitives.WriteUInt32LittleEndian(key.AsSpan(20), (uint)keyAt);
        var row = 0;
        for (var f = 0; f < bifs.Length; f++)
        {
            // Each file row holds the name offset at 4 and the name length at 8; the word at 0
            // stays zero.
            BinaryPrimitives.WriteUInt32LittleEndian(key.AsSpan(files + f * 12 + 4), (uint)nameAt);
            BinaryPrimitives.WriteUInt16LittleEndian(key.AsSpan(files + f * 12 + 8), (ushort)names[f].Length);
            names[f].CopyTo(key, nameAt);
            nameAt += names[f].Length;

            var entries = bifs[f].Entries;
            var table = 20;
            // Each BIF has a 20-byte header, a 16-byte row per entry, then the data.
            var bif = new byte[table + entries.Length * 16 + entries.Sum(e => e.Data.Length)];
            Encoding.ASCII.GetBytes("BIFFV1  ", bif);
            BinaryPrimitives.WriteUInt32LittleEndian(bif.AsSpan(8), (uint)entries.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(bif.AsSpan(16), (uint)table);
            var data = table + entries.Length * 16;
            for (var i = 0; i < entries.Length; i++, row++)
            {
                // The id packs the BIF index above bit 20 and the entry index below it: entry 0 of
                // BIF 1 is 0x100000.
                var id = (uint)(f << 20 | i);
                // Each key row holds the resref from 0, the type at 16 and the id at 18.
                Encoding.ASCII.GetBytes(entries[i].ResRef, key.AsSpan(keyAt + row * 22));
                BinaryPrimitives.WriteUInt16LittleEndian(key.AsSpan(keyAt + row * 22 + 16), entries[i].Type);
                BinaryPrimitives.WriteUInt32LittleEndian(key.AsSpan(keyAt + row * 22 + 18), id);
                BinaryPrimitives.WriteUInt32LittleEndian(bif.AsSpan(table + i * 16), id);
                BinaryPrimitives.WriteUInt32LittleEndian(bif.AsSpan(table + i * 16 + 4), (uint)data);
                BinaryPrimitives.WriteUInt32LittleEndian(bif.AsSpan(table + i * 16 + 8), (uint)entries[i].Data.Length);
                entries[i].Data.CopyTo(bif, data);
                data += entries[i].Data.Length;
            }
            // Names starting with ".." are listed in the KEY but no file is written for them.
            if (!bifs[f].Bif.StartsWith("..")) Save(bifs[f].Bif, bif);
        }
        Save(keyPath, key);
    }

    [Fact]
    public void KeyAndBifResourcesAreRead()
    {
        KeyBif("data/nwn_base.key",
            ("data/base.bif", [("classes", ResType.TwoDA, Table("base")), ("Shared", ResType.TwoDA, Table("first"))]),
            ("data/more.bif", [("shared", ResType.TwoDA, Table("second"))]),
            ("../outside.bif", [("escape", ResType.TwoDA, Table("no"))]));

        // BIF names in the KEY are resolved against the game root passed second.
        var source = new KeyBifSource(Path.Combine(_root, "data/nwn_base.key"), _root);

        Assert.Equal(Table("base"), source.Read(ResKey.Of("classes", ResType.TwoDA)));
        // A later row for the same name wins.
        Assert.Equal(Table("second"), source.Read(ResKey.Of("shared", ResType.TwoDA)));
        // A BIF outside the game folder is never opened.
        Assert.True(source.Contains(ResKey.Of("escape", ResType.TwoDA)));
        // The key row exists, yet the read gives null.
        Assert.Null(source.Read(ResKey.Of("escape", ResType.TwoDA)));
        // A KEY whose tag is wrong is refused when opened.
        Assert.Throws<InvalidDataException>(() => new KeyBifSource(Save("data/bad.key", Encoding.ASCII.GetBytes("NOTAKEY V1  ................")), _root));
    }

    [Fact]
    public void AModuleStacksOverItsHaksAndTheBaseGame()
    {
        // The base game has both classes and feat, and the talk table sits under lang/en/data.
        KeyBif("data/nwn_base.key", ("data/base.bif", [("classes", ResType.TwoDA, Table("base")), ("feat", ResType.TwoDA, Table("basefeat"))]));
        Save("lang/en/data/dialog.tlk", FormatTests.Tlk((1, "", "Base text")));
        var user = Path.Combine(_root, "user");
        Save("user/hak/extra.hak", Erf.Write([new ErfEntry("feat", ResType.TwoDA, Table("hakfeat"))], "HAK "));
        // The module's IFO names one hak that exists and one that does not.
        var ifo = new GffStruct().SetList("Mod_HakList", [new GffStruct(8).SetString("Mod_Hak", "extra"), new GffStruct(8).SetString("Mod_Hak", "absent")]);
        var module = Save("user/modules/test.mod", Erf.Write(
            [new ErfEntry("module", ResType.Ifo, Gff.Write(ifo, "IFO ")), new ErfEntry("classes", ResType.TwoDA, Table("module")), new ErfEntry("feat", ResType.TwoDA, Table("modfeat"))], "MOD "));

        // GamePaths takes the game root and the user folder, where haks and modules live.
        using var resources = ResMan.ForModule(new GamePaths(_root, user), module);

        Assert.Equal(["absent"], resources.MissingHaks);
        // The module's classes table replaces the base game's.
        Assert.Equal("module", resources.TwoDA("classes").Get(0, "Value"));
        // feat comes from the hak even though the module also holds one.
        Assert.Equal("hakfeat", resources.TwoDA("feat").Get(0, "Value"));
        Assert.Equal("Base text", resources.TlkString(0));
        // A missing 2DA gives the shared TwoDA.Empty instance rather than null.
        Assert.Same(TwoDA.Empty, resources.TwoDA("nothere"));
    }
}
