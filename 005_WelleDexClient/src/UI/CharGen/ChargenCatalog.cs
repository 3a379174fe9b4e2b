using System.Runtime.CompilerServices;
using System.Text.Json;
using Godot;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI.CharGen;

/// <summary>One selectable choice, with the fields the panels read out of the server's catalog.
/// The server's naming is kept on the wire, so everything besides what's pinned here is
/// reached through <see cref="Raw"/>.</summary>
public sealed record ChargenEntry(int Id, string Name, string Icon, string Description, JsonElement Raw)
{
    /// <summary>
    /// Falls back when the field is absent or not a 32-bit integer, so 3.5 or a value past int
    /// range also yields the fallback.
    /// </summary>
    public int Int(string name, int fallback = 0)
        => Raw.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : fallback;

    /// <summary>
    /// Only a JSON true counts. The string "true", the number 1 and a missing field all read as
    /// false.
    /// </summary>
    public bool Bool(string name) => Raw.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.True;

    public string Str(string name)
        => Raw.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";

    /// <summary>
    /// Non-integer elements become 0 instead of being dropped, so each index still matches its
    /// position on the wire.
    /// </summary>
    public int[] Ints(string name)
        => Raw.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Array
            ? e.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var v) ? v : 0).ToArray()
            : Array.Empty<int>();

    public bool[] Bools(string name)
        => Raw.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Array
            ? e.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.True).ToArray()
            : Array.Empty<bool>();
}

/// <summary>Everything the authoring screen lists, parsed from the server's catalog JSON.
/// Raw JSON by design — each panel reads the extra fields it needs through
/// <see cref="ChargenEntry.Raw"/> or <see cref="Raw"/>.</summary>
public sealed class ChargenModel
{
    /// <summary>
    /// Each dictionary is keyed by the entry's id. A later duplicate id in the same list replaces
    /// the earlier entry.
    /// </summary>
    public readonly Dictionary<int, ChargenEntry> Races = new(), Classes = new(), Skills = new(), Feats = new(),
        Spells = new(), Packages = new(), Domains = new(), Schools = new(), Familiars = new(), Companions = new(),
        Phenotypes = new(), SoundSets = new(), MasterFeats = new();

    public readonly List<(int LawChaos, int GoodEvil, string Name)> Alignments = [];

    /// <summary>
    /// Parse always overwrites these from the required pointBuy object, or throws when that object
    /// is missing.
    /// </summary>
    public int AbilityMin = 8, AbilityMax = 18, PrimaryMin = 8;
    public int[] Cost = [];

    /// <summary>Whether the server allows custom portraits; false when it doesn't say.</summary>
    public bool CustomPortraits;

    /// <summary>The server's <c>recommended</c> flag; true when it doesn't say.</summary>
    public bool Recommended;

    /// <summary>The server's wing and tail counts; 0 when it doesn't say.</summary>
    public int Wings, Tails;

    /// <summary>
    /// Every ChargenEntry.Raw and every Raw result points into this document, so it must stay
    /// undisposed for as long as the model is in use.
    /// </summary>
    private readonly JsonDocument _doc;

    private ChargenModel(JsonDocument doc) { _doc = doc; }

    /// <summary>Parses the catalog. Each entry list is turned into <see cref="ChargenEntry"/>
    /// values keyed by id; everything else the server sends stays reachable through
    /// <see cref="Raw"/>.</summary>
    public static ChargenModel Parse(string json)
    {
        var doc = JsonDocument.Parse(json);
        var m = new ChargenModel(doc);
        var root = doc.RootElement;

        void Fill(string name, Dictionary<int, ChargenEntry> into)
        {
            // An absent list leaves the dictionary empty. A list that is present but not an array
            // throws, and so does an entry without an integer id.
            if (!root.TryGetProperty(name, out var list)) return;
            foreach (var e in list.EnumerateArray())
            {
                int id = e.GetProperty("id").GetInt32();
                into[id] = new ChargenEntry(id, S(e, "name"), S(e, "icon"), S(e, "description"), e);
            }
        }

        Fill("races", m.Races);
        Fill("classes", m.Classes);
        Fill("skills", m.Skills);
        Fill("feats", m.Feats);
        Fill("spells", m.Spells);
        Fill("packages", m.Packages);
        Fill("domains", m.Domains);
        Fill("schools", m.Schools);
        Fill("familiars", m.Familiars);
        Fill("companions", m.Companions);
        Fill("phenotypes", m.Phenotypes);
        Fill("soundsets", m.SoundSets);
        Fill("masterfeats", m.MasterFeats);

        // alignments and pointBuy are required, and GetProperty throws when either is missing.
        foreach (var e in root.GetProperty("alignments").EnumerateArray())
            m.Alignments.Add((e.GetProperty("lawChaos").GetInt32(), e.GetProperty("goodEvil").GetInt32(),
                S(e, "name")));

        var pb = root.GetProperty("pointBuy");
        m.AbilityMin = pb.GetProperty("min").GetInt32();
        m.AbilityMax = pb.GetProperty("max").GetInt32();
        m.PrimaryMin = pb.GetProperty("primaryMin").GetInt32();
        m.Cost = pb.GetProperty("cost").EnumerateArray().Select(x => x.GetInt32()).ToArray();
        m.CustomPortraits = root.TryGetProperty("customPortraits", out var cp) && cp.ValueKind == JsonValueKind.True;
        // Absent means true. Present but anything other than true means false.
        m.Recommended = !root.TryGetProperty("recommended", out var rc) || rc.ValueKind == JsonValueKind.True;
        // A field that is present but not an integer throws, unlike the absent case.
        m.Wings = root.TryGetProperty("wings", out var w) ? w.GetInt32() : 0;
        m.Tails = root.TryGetProperty("tails", out var t) ? t.GetInt32() : 0;
        return m;
    }

    /// <summary>A table the server sent raw (for example <c>classData</c>), as the panels list it.</summary>
    public JsonElement? Raw(string name)
        => _doc.RootElement.TryGetProperty(name, out var e) ? e : null;

    private static string S(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? NwnText.Strip(v.GetString() ?? "") : "";

    /// <summary>Points a score costs under the point-buy table — the client's mirror of what
    /// the server checks. The last table row covers scores above the max.</summary>
    public int CostOf(int score)
        => score > AbilityMin ? Cost[Math.Min(score - AbilityMin, Cost.Length - 1)] : 0;

    /// <summary>
    /// Unknown ids give a placeholder such as "Feat 42" instead of throwing.
    /// </summary>
    public string FeatName(int id) => Feats.TryGetValue(id, out var e) ? e.Name : $"Feat {id}";
    public string SpellName(int id) => Spells.TryGetValue(id, out var e) ? e.Name : $"Spell {id}";
    public string SkillName(int id) => Skills.TryGetValue(id, out var e) ? e.Name : $"Skill {id}";
    public string ClassName(int id) => Classes.TryGetValue(id, out var e) ? e.Name : $"Class {id}";

    /// <summary>How a modifier reads on a sheet.</summary>
    public static string Signed(int v) => v < 0 ? v.ToString() : $"+{v}";

    /// <summary>D&D modifier: (score - 10) / 2, rounded down.</summary>
    public static int Modifier(int score) => (int)Math.Floor((score - 10) / 2.0);

    //  ---------- portraits ----------

    private static readonly ConditionalWeakTable<ClientContent, Dictionary<string, Texture2D>> Cache = new();

    /// <summary>
    /// Keyed weakly on the content object, so a cache goes away with its content. Portraits and
    /// icons share one dictionary and are kept apart by the "portrait:" and "icon:" key prefixes.
    /// </summary>
    private static Dictionary<string, Texture2D> CacheFor(ClientContent content)
        => Cache.GetValue(content, _ => []);

    /// <summary>A portrait's face: the top part of the portrait texture, cached per content
    /// and size.</summary>
    public static Texture2D? Portrait(ClientContent content, string resref, string size = "m")
    {
        if (content is null || resref.Length == 0) return null;
        var cache = CacheFor(content);
        // The key holds the requested size, so a texture found through the "m" or "l" fallback is
        // cached under the size that was asked for.
        string key = "portrait:" + resref + ":" + size;
        if (cache.TryGetValue(key, out var hit)) return hit;
        Texture2D? tex = null;
        // Fall back through the sizes when the requested one is missing.
        var entry = content.Textures.Get(resref + size) ?? content.Textures.Get(resref + "m")
                    ?? content.Textures.Get(resref + "l");
        if (entry is not null)
        {
            var size0 = entry.Texture.GetSize();
            // The face is the top 100/128 of the texture.
            float faceH = size0.Y * 100f / 128f;
            // AtlasTexture shows a region of the source without copying pixels. That only works
            // when no flip is needed.
            if (!entry.FlipV)
                tex = new AtlasTexture { Atlas = entry.Texture, Region = new Rect2(0, 0, size0.X, faceH) };
            else
            {
                // Vertically-flipped textures are flipped upright first, then cropped.
                var img = entry.Texture.GetImage();
                if (img is not null)
                {
                    // Godot's Image edits such as FlipY and GetRegion need uncompressed data.
                    if (img.IsCompressed()) img.Decompress();
                    img.FlipY();
                    // The crop height is truncated: a 64-pixel-high image keeps 50 rows, and a
                    // 100-pixel one keeps 78.
                    tex = ImageTexture.CreateFromImage(
                        img.GetRegion(new Rect2I(0, 0, img.GetWidth(), (int)(img.GetHeight() * 100f / 128f))));
                }
            }
        }
        // A miss is cached as null too, so later calls return null without searching the textures
        // again.
        return cache[key] = tex;
    }

    /// <summary>An icon texture, flipped upright where needed and cached per content.</summary>
    public static Texture2D? Icon(ClientContent content, string resref)
    {
        if (content is null || resref.Length == 0) return null;
        var cache = CacheFor(content);
        if (cache.TryGetValue("icon:" + resref, out var hit)) return hit;
        Texture2D? tex = null;
        var entry = content.Textures.Get(resref);
        if (entry is not null)
        {
            // Unflipped icons are the loaded texture itself, not a copy.
            tex = entry.Texture;
            if (entry.FlipV)
            {
                var img = entry.Texture.GetImage();
                if (img is not null)
                {
                    if (img.IsCompressed()) img.Decompress();
                    img.FlipY();
                    tex = ImageTexture.CreateFromImage(img);
                }
            }
        }
        return cache["icon:" + resref] = tex;
    }

    /// <summary>The look an entry's <c>appearance</c> object describes, or null when it has
    /// none.</summary>
    public static Appearance? AssociateLook(ChargenEntry? e)
    {
        // Returns null when the entry has no appearance or when it is not a JSON object.
        if (e is null || !e.Raw.TryGetProperty("appearance", out var a) || a.ValueKind != JsonValueKind.Object)
            return null;
        int I(string n) => a.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var x) ? x : 0;
        int[] Arr(string n) => a.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var i) ? i : 0).ToArray() : [];
        // Missing or non-integer fields become 0. Negative body parts are raised to 0, and colours
        // are clamped into 0..255 before narrowing.
        return new Appearance
        {
            Type = I("type"),
            Gender = (byte)I("gender"),
            Phenotype = (byte)I("phenotype"),
            BodyParts = Arr("bodyParts").Select(x => (ushort)Math.Max(0, x)).ToArray(),
            Colors = Arr("colors").Select(x => (byte)Math.Clamp(x, 0, 255)).ToArray(),
            Tail = I("tail"),
            Wings = I("wings"),
        };
    }

    //  ---------- shared wire strings ----------

    /// <summary>Ability names in wire order (Strength=0 .. Charisma=5).</summary>
    public static readonly string[] AbilityNames =
        ["Strength", "Dexterity", "Constitution", "Intelligence", "Wisdom", "Charisma"];

    /// <summary>
    /// Same order as AbilityNames, so one wire index serves both arrays.
    /// </summary>
    public static readonly string[] AbilityShort = ["STR", "DEX", "CON", "INT", "WIS", "CHA"];
}
