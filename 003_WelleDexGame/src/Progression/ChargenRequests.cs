using System.Text.Json;
using System.Text.Json.Nodes;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Objects;
using WelleDex.Game.Persistence;
using WelleDex.Game.Requests;
using WelleDex.Game.Rules;
using WelleDex.Net;

namespace WelleDex.Game.Progression;

/// <summary>
/// The character-generation requests. They arrive before login, from the
/// connection thread, and once you're in the world for the data, the
/// descriptions and the associate previews.
/// </summary>
public static class ChargenRequests
{
    /// <summary>
    /// An empty body leaves data as the default element, whose ValueKind is Undefined. Malformed
    /// JSON drops the request with no reply, and a kind with no case below is ignored the same way.
    /// </summary>
    public static void HandlePreLogin(GameServer server, PlayerSession s, string kind, string json)
    {
        JsonElement data;
        try { data = json.Length == 0 ? default : JsonDocument.Parse(json).RootElement; }
        catch (JsonException) { return; }

        World world = server.World;
        void Send(string k, object payload)
            => s.Send(new NotifyMessage { Kind = k, Subject = 0x7F000000u, Json = JsonSerializer.Serialize(payload, JsonSerializerOptions.Web) }.Write(), true);
        try
        {
            switch (kind)
            {
                case "chargen-data":
                    Send("chargen-data", ChargenData.Static(world));
                    break;
                case "chargen-portraits":
                    Send("chargen-portraits", ChargenData.Portraits(world, Int(data, "race"), Int(data, "gender")));
                    break;
                case "chargen-describe":
                    Send("chargen-describe", ChargenData.Describe(world, Str(data, "kind"), Int(data, "id")));
                    break;
                case "chargen-validate":
                    Send("chargen-plan", Validate(world, data));
                    break;
                case "chargen-create":
                    Create(server, s, data, Send);
                    break;
                case "chargen-associate":
                    Send("chargen-associate", AssociateSheet(world, data));
                    break;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or FormatException or IndexOutOfRangeException or ArgumentException)
        {
            // Only these exception types are logged and swallowed; any other propagates to the
            // caller. A request that fails here gets no reply.
            world.Scripts?.Log($"[chargen] {kind} from {s.PlayerName}: {ex.Message}");
        }
    }

    /// <summary>
    /// The dialogue's live sheet: the full plan for the pick, which criteria are
    /// unmet, and the point-buy spent and available - without touching the character.
    /// "auto" asks for the server's complete suggestion for the level, which then
    /// replaces the pick.
    /// </summary>
    public static object Validate(World w, JsonElement data)
    {
        // The pick may come wrapped in "character" or as the top-level object itself.
        NewCharacter n = NewCharacter.FromJson(data.ValueKind == JsonValueKind.Object && data.TryGetProperty("character", out JsonElement c) ? c : data);
        LevelChoice? suggested = null;
        // The suggestion needs a race and an existing class. It replaces n.Level before
        // validation, so the plan, errors and sheet all describe the suggestion rather than the
        // pick.
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("auto", out JsonElement auto)
            && auto.ValueKind == JsonValueKind.True && n.Race >= 0 && ProgressionRules.ClassExists(w, n.Level.Class))
        {
            suggested = PackageBuilder.Complete(w, Blank(w, n), n.Level, true, true, true, true);
            n.Level = suggested;
        }
        CharacterBuildResult r = CharacterFactory.Validate(w, n);
        var errors = CharacterFactory.IdentityErrors(w, n);
        // The sheet is built only when "sheet" is literally true; any other value leaves it null.
        bool withSheet = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("sheet", out JsonElement sh) && sh.ValueKind == JsonValueKind.True;
        return new
        {
            plan = ChargenData.Plan(w, r.Plan, suggested),
            identity = errors.Select(e => new { code = e.Code, message = e.Message }).ToArray(),
            pointsSpent = ProgressionRules.PointBuyTotal(w, n.Abilities),
            pointsBudget = n.Race >= 0 ? ProgressionRules.PointBuyBudget(w, n.Race) : 0,
            sheet = withSheet ? PreviewSheet(w, n) : null,
        };
    }

    /// <summary>
    /// The character sheet for the pick at level one, built without touching the
    /// world.
    /// </summary>
    public static object? PreviewSheet(World w, NewCharacter n)
    {
        // A race outside the racial table gives no sheet instead of failing later in Blank.
        if (n.Race < 0 || n.Race >= w.Resources.TwoDA("racialtypes").RowCount) return null;
        try
        {
            Creature pc = Blank(w, n);
            // Without a valid class the sheet shows the blank racial template with no level
            // applied.
            if (ProgressionRules.ClassExists(w, n.Level.Class))
            {
                LevelPlan plan = ProgressionRules.Plan(w, pc, n.Level, true, -1, true);
                LevelApplier.Apply(w, pc, n.Level, plan, ProgressionRules.HitDie(w, n.Level.Class));
            }
            // Hit points are set after the level is applied so the maximum includes it.
            pc.CurrentHitPoints = CreatureRules.MaxHitPoints(w, pc);
            return SheetWithSpells(w, pc);
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or IndexOutOfRangeException or ArgumentException or NullReferenceException)
        {
            // The sheet is extra; the plan itself got out.
            w.Scripts?.Log("[chargen] preview sheet: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The character sheet together with the creature's known spells across all its
    /// classes and spell levels, sorted by name.
    /// </summary>
    private static object SheetWithSpells(World world, Creature pc)
        => new
        {
            sheet = CharacterRequests.Sheet(world, pc),
            spells = pc.Classes
                .SelectMany(cc => Enumerable.Range(0, 10).SelectMany(l => cc.KnownSpells[l].Select(sp => (sp, l))))
                .Select(x => new
                {
                    id = x.sp, level = x.l, name = ProgressionRules.SpellName(world, x.sp),
                    icon = world.Resources.TwoDA("spells").Get(x.sp, "IconResRef").ToLowerInvariant(),
                })
                .OrderBy(x => x.name).ToArray(),
        };

    /// <summary>The familiar or animal companion a character choice calls (hen_familiar / hen_companion row), with the sheet of its creature template at the given level where one is found.</summary>
    public static object AssociateSheet(World w, JsonElement data)
    {
        // Any table name other than hen_companion falls back to hen_familiar, so only these two
        // tables are ever read.
        string table = Str(data, "table") == "hen_companion" ? "hen_companion" : "hen_familiar";
        int id = Int(data, "id");
        // A missing level reads as -1 and is clamped to 1, as is 0.
        int level = Math.Clamp(Int(data, "level"), 1, CreatureRules.MaxLevel);
        var t = w.Resources.TwoDA(table);
        // A negative or out-of-range id leaves baseRes empty, so the reply carries a null sheet.
        string baseRes = id is >= 0 and int row && row < t.RowCount ? t.Get(row, "BASERESREF").ToLowerInvariant() : "";
        object? sheet = null;
        if (baseRes.Length > 0)
        {
            // The level's own template first, then the first level's, then the bare base.
            foreach (string sample in new[] { baseRes + level.ToString("00"), baseRes + "01", baseRes })
            {
                var gff = w.Resources.ReadGff(sample, 2027);
                if (gff == null) continue;
                try
                {
                    Creature c = w.Creatures.FromTemplate(gff);
                    CreatureRules.EnsureInit(w, c);
                    c.CurrentHitPoints = CreatureRules.MaxHitPoints(w, c);
                    sheet = AssociateRecord(w, c);
                }
                catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or IndexOutOfRangeException or ArgumentException or NullReferenceException)
                {
                    // The sheet is extra; a failed one is left out.
                    w.Scripts?.Log("[chargen] associate sheet " + sample + ": " + ex.Message);
                }
                // The first template that reads stops the search, even if building its sheet
                // failed; later candidates are not tried.
                break;
            }
        }
        return new { table, id, level, record = sheet };
    }

    /// <summary>
    /// An associate's template as the sheet view shows it: without equipment, at
    /// medium size, with a fixed armour class of 9 and fixed saves.
    /// </summary>
    public static object AssociateRecord(World w, Creature c)
    {
        // This changes the creature it is given: the equipment is emptied and the size is
        // overwritten.
        c.Equipment.Clear();
        c.Size = 3;
        JsonNode tree = JsonSerializer.SerializeToNode(SheetWithSpells(w, c))!;
        if (tree["sheet"] is JsonObject sheet)
        {
            // These values replace the computed ones after serialization, so they hold whatever
            // the template carries.
            sheet["ac"] = 9;
            sheet["acParts"] = new JsonObject { ["armour"] = 0, ["shield"] = 0, ["dex"] = -1, ["size"] = 0, ["natural"] = 0, ["deflection"] = 0, ["dodge"] = 0, ["penalty"] = 0 };
            sheet["saves"] = new JsonObject { ["fortitude"] = -1, ["reflex"] = -1, ["will"] = -1 };
            sheet["baseSaves"] = new JsonObject { ["fortitude"] = 0, ["reflex"] = 0, ["will"] = 0 };
            sheet["spellResistance"] = 0;
        }
        return tree;
    }

    public static Creature Blank(World w, NewCharacter n)
        => w.Creatures.FromTemplate(CharacterFactory.BlankTemplate(w, n));

    private static void Create(GameServer server, PlayerSession s, JsonElement data,
        Action<string, object> reply)
    {
        World world = server.World;
        ProgressionSystem progression = world.System<ProgressionSystem>();
        // A session already in the world gets no reply.
        if (s.Creature != null) return;   // already playing
        if (!progression.AllowCharacterCreation || !server.Options.CharacterSelection)
        {
            reply("chargen-result", new
            {
                ok = false,
                errors = new[] { new { field = "server", message = "This server does not allow new characters." } },
            });
            return;
        }

        NewCharacter n = NewCharacter.FromJson(data.ValueKind == JsonValueKind.Object
            && data.TryGetProperty("character", out JsonElement c) ? c : data);
        CharacterBuildResult result = CharacterFactory.Build(world, n, true);
        if (!result.Ok)
        {
            reply("chargen-result", new
            {
                ok = false,
                errors = result.Errors.Select(e => new { field = e.Code, message = e.Message }).ToArray(),
            });
            return;
        }

        string saved = "";
        GffStruct bic = result.Bic!;
        // The creature is read back from the written bytes, so it shares no structure with bic,
        // which the local vault saves next.
        Creature pc = world.Creatures.FromTemplate(Gff.Read(Gff.Write(bic, "BIC ")));
        try
        {
            if (server.Options.Vault == VaultMode.Local)
                saved = CharacterFactory.SaveToLocalVault(world, bic);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[server] saving {s.PlayerName}'s new character failed: {ex.Message}");
        }
        // The reply goes out even when the save failed; the log carries the reason.
        reply("chargen-result", new { ok = true, name = Path.GetFileNameWithoutExtension(saved), full_name = n.FullName });
        // Entering follows the reply, and the server-vault export follows entering because it
        // works from the live creature.
        server.EnterWithNewCharacter(s, pc);
        if (server.Options.Vault == VaultMode.Server)
        {
            try { saved = ServerVault.Export(world, pc); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine($"[server] saving {s.PlayerName}'s new character failed: {ex.Message}");
            }
        }
        Console.WriteLine($"[server] {s.PlayerName} created {n.FullName} ({ProgressionRules.ClassName(world, n.Level.Class)})" + (saved.Length > 0 ? $" -> {saved}" : ""));
    }

    /// <summary>The in-game route for the character-generation data.</summary>
    [ClientRequest("chargen-data")]
    private static void DataInGame(Request r)
        => r.World.Output?.Notify("chargen-data", r.Player, ChargenData.Static(r.World), r.Player);

    /// <summary>The in-game route for the familiar / animal companion preview - the same preview the pre-login form gets.</summary>
    [ClientRequest("chargen-associate")]
    private static void AssociateInGame(Request r)
        => r.World.Output?.Notify("chargen-associate", r.Player, AssociateSheet(r.World, r.Data), r.Player);

    [ClientRequest("chargen-describe")]
    private static void DescribeInGame(Request r)
        => r.World.Output?.Notify("chargen-describe", r.Player, ChargenData.Describe(r.World, r.Str("kind"), r.Int("id", 0)), r.Player);

    /// <summary>
    /// A missing field reads as -1.
    /// </summary>
    private static int Int(JsonElement e, string name) => LevelChoice.Int(e, name, -1);
    private static string Str(JsonElement e, string name) => LevelChoice.Str(e, name);
}
