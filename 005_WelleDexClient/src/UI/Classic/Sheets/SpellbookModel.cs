/*
 * Holds the parsed spellbook of the controlled character and raises Changed when a session
 * notification brings different JSON for it. Callers read classes, levels and spell info through
 * the JSON helpers and send memorize, cast and refresh requests through the session.
 */
using System.Text.Json;
using WelleDex.Net;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.Classic.Sheets;

/// <summary>Pushes readiness/cast changes to an open spellbook as they happen rather than by polling.</summary>
public sealed class SpellbookModel
{
    public readonly ClassicContext Ctx;
    public JsonDocument? Doc;
    /// <summary>
    /// Maps spell id to stripped name and icon; each push adds or overwrites entries but never
    /// removes any.
    /// </summary>
    public readonly Dictionary<int, (string Name, string Icon)> Info = [];
    public int ClassIndex;
    public int Level;
    public event System.Action? Changed;
    private string _lastJson = "";

    // Listen rather than wait for the next poll.
    public SpellbookModel(ClassicContext ctx)
    {
        Ctx = ctx;
        ctx.Session.NotifyReceived += OnNotify;
    }

    // Stop listening once the sheet is gone.
    public void Dispose() => Ctx.Session.NotifyReceived -= OnNotify;

    private void OnNotify(NotifyMessage m)
    {
        if (m.Kind != "spellbook" || m.Subject != Ctx.Session.ControlledId) return;
        if (m.Json == _lastJson) return;             // unchanged since the last push or poll
        _lastJson = m.Json;
        // The old document is disposed before it is replaced, so JsonElements taken from it
        // earlier must not be used afterwards.
        Doc?.Dispose();
        Doc = JsonDocument.Parse(m.Json);
        foreach (JsonElement i in Doc.RootElement.GetProperty("info").EnumerateArray())
            Info[I(i, "spell")] = (NwnText.Strip(S(i, "name")), S(i, "icon"));
        // Keeps the selection in range when the class list changes: with two classes an index of 3
        // becomes 1, and with none it becomes 0.
        ClassIndex = Math.Clamp(ClassIndex, 0, Math.Max(0, Classes.Count - 1));
        // If the selected level is absent from the current class, the first listed level is
        // chosen, or 0 when the class lists none.
        if (Class is { } cur && !Levels(cur).Any(l => I(l, "level") == Level))
            Level = Levels(cur).Select(l => I(l, "level")).DefaultIfEmpty().First();
        Changed?.Invoke();
    }

    public void Request() => Ctx.Session.Request("spellbook", null);

    public List<JsonElement> Classes => Doc?.RootElement.GetProperty("classes").EnumerateArray().ToList() ?? [];
    public JsonElement? Class => Classes.Count > 0 ? Classes[Math.Clamp(ClassIndex, 0, Classes.Count - 1)] : null;
    public static List<JsonElement> Levels(JsonElement cls) => cls.GetProperty("levels").EnumerateArray().ToList();
    public static bool Memorizes(JsonElement cls) => cls.TryGetProperty("memorizes", out JsonElement m) && m.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Missing or non-integer values yield fallback; S likewise yields an empty string.
    /// </summary>
    public static int I(JsonElement e, string name, int fallback = 0) => e.TryGetProperty(name, out JsonElement v) && v.TryGetInt32(out int x) ? x : fallback;
    public static string S(JsonElement e, string name) => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    public void Memorize(int classId, int level, int slot, int spell, int meta = 0)
    {
        // A negative spell id plays the erase sound and any other the memorize sound; the request
        // is sent either way.
        ClassicSounds.Play(Ctx.Assets, spell >= 0 ? "gui_spell_mem" : "gui_spell_erase");
        Ctx.Session.Request("spell-memorize", new { @class = classId, level, slot, spell, meta });
    }
    public void Cast(int spell, int classId, int meta = 0)
    {
        Ctx.Casting.Cast(spell, classId, meta);
        // One short refresh after casting
        Ctx.Hud.GetTree().CreateTimer(2.5).Timeout += Request;
    }

    /// <summary>
    /// Level 0 uses the cantrip icon and 7 and up share one icon; other levels use their number, so
    /// 3 gives ir_level3.
    /// </summary>
    public static string LevelIcon(int level) => level switch { 0 => "ir_cantrips", >= 7 => "ir_level789", _ => $"ir_level{level}" };
    /// <summary>
    /// Levels are clamped to 0..9 before being added to the base string reference, so 12 reads the
    /// same entry as 9.
    /// </summary>
    public string LevelName(int level) => Ctx.Assets.Tlk((uint)(68674 + Math.Clamp(level, 0, 9)));
}
