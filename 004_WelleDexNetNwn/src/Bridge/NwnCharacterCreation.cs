using System.Diagnostics;
using System.Text.Json;
using WelleDex.Aurora.Formats;
using WelleDex.Game;
using WelleDex.Game.Progression;
using static WelleDex.Net.Nwn.Messages.LoginMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// Character creation for the client: answers its requests from the game's rules, builds and
/// validates a new character, sends it to the server and reports what the server said.
/// </summary>
public sealed class NwnCharacterCreation(NwnRules rules, Action<NwnMessage> send)
{
    // The largest character file sent to the server.
    public const int MaxFileBytes = 4051;
    /// <summary>
    /// Past this, ToClient stops waiting, so a later answer from the server is not reported.
    /// </summary>
    private static readonly TimeSpan AnswerTime = TimeSpan.FromSeconds(30);

    // Fields dropped from a file that is too large, when they hold only an empty or zero value.
    private static readonly string[] Defaulted =
    [
        "Description", "Conversation", "Subrace", "Deity", "MClassLevUpIn",
        "SkillPoints", "Experience",
        "RefSaveThrow", "WillSaveThrow", "FortSaveThrow",
        "Color_Skin", "Color_Hair", "Color_Tattoo1", "Color_Tattoo2", "Tail_New", "Wings_New",
        "BodyPart_Neck", "BodyPart_Torso", "BodyPart_Belt", "BodyPart_Pelvis",
        "BodyPart_LShoul", "BodyPart_LBicep", "BodyPart_LFArm", "BodyPart_LHand", "BodyPart_LThigh", "BodyPart_LShin", "BodyPart_LFoot",
        "BodyPart_RShoul", "BodyPart_RBicep", "BodyPart_RFArm", "BodyPart_RHand", "BodyPart_RThigh", "BodyPart_RShin", "ArmorPart_RFoot",
    ];

    /// <summary>
    /// True for every kind starting "chargen-", even one that is unknown, unparseable or gets no
    /// answer; false for all others.
    /// </summary>
    public bool FromClient(string kind, string json)
    {
        if (!kind.StartsWith("chargen-", StringComparison.Ordinal))
            return false;

        // Without a world from the game there is nothing to decide against; the module is an
        // input, not a world, and the bridge has no other source of the rules.
        if (rules.World is not { } world)
            return true;

        JsonElement data;
        try
        {
            // An empty body becomes a default element, for which Int gives -1 and Str gives "" for
            // every field. Malformed JSON is dropped without an answer.
            data = json.Length > 0 ? JsonDocument.Parse(json).RootElement : default;
        }
        catch (JsonException)
        {
            return true;
        }

        try
        {
            switch (kind)
            {
                case "chargen-data":
                    rules.Notify(kind, ChargenData.Static(world));
                    break;
                case "chargen-portraits":
                    rules.Notify(kind, ChargenData.Portraits(world, Int(data, "race"), Int(data, "gender")));
                    break;
                case "chargen-describe":
                    rules.Notify(kind, ChargenData.Describe(world, Str(data, "kind"), Int(data, "id")));
                    break;
                case "chargen-associate":
                    rules.Notify(kind, ChargenRequests.AssociateSheet(world, data));
                    break;
                case "chargen-validate":
                    // The validation answer goes out as "chargen-plan", not under the request's
                    // kind.
                    rules.Notify("chargen-plan", ChargenRequests.Validate(world, data));
                    break;
                case "chargen-create":
                    Create(world, data);
                    break;
            }
        }
        catch (Exception e) when (e is InvalidOperationException or KeyNotFoundException or FormatException
                                       or IndexOutOfRangeException or ArgumentException)
        {
            // Only creation reports these failures to the player; other requests go unanswered,
            // and other exception types propagate.
            if (kind == "chargen-create")
                Refused(e.Message);
        }

        return true;
    }

    private void Create(World world, JsonElement data)
    {
        // The sheet may come wrapped as {"character": …} or bare.
        var sheet = NewCharacter.FromJson(data.ValueKind == JsonValueKind.Object
                                          && data.TryGetProperty("character", out var character)
            ? character : data);
        var result = CharacterFactory.Build(world, sheet, true);
        if (!result.Ok)
        {
            rules.Notify("chargen-result", new
            {
                ok = false,
                failures = result.Errors.Select(e => new { code = e.Code, message = e.Message }).ToArray(),
            });
            return;
        }

        // A file too large to send is refused here, with a reason the player can act on.
        var bic = Compact(result.Bic!);
        // Checked after compaction, which can still leave the file over the limit.
        if (bic.Length > MaxFileBytes)
        {
            rules.Notify("chargen-result", new
            {
                ok = false,
                failures = new[]
                {
                    new { code = "size", message = "This character is too large to send to the server." },
                },
            });
            return;
        }

        // Remembered until the server answers.
        _pendingName = sheet.FullName;
        // Restart, so a second creation opens a fresh answer window.
        _sentAt.Restart();
        send(new LoginNewServerCharacter { CharacterData = bic });
    }

    // The character file as written; when it is too large, fields holding only a default are
    // dropped first, then trailing skills without rank, then the memorized spell lists.
    public static byte[] Compact(GffStruct bic)
    {
        var bytes = Gff.Write(bic, "BIC ");
        // A file within the limit is returned as first written, with bic untouched.
        if (bytes.Length <= MaxFileBytes)
            return bytes;
        // From here bic is changed in place; a listed field is dropped only when present and
        // empty.
        foreach (var name in Defaulted)
        {
            var field = bic.Fields.FirstOrDefault(f => f.Label == name);
            if (field is not null && IsEmpty(field.Value))
                bic.Remove(name);
        }

        // Trailing skills without rank, for the character and for each level taken.
        Trim(bic.GetList("SkillList"));
        foreach (var taken in bic.GetList("LvlStatList"))
            Trim(taken.GetList("SkillList"));

        bytes = Gff.Write(bic, "BIC ");
        if (bytes.Length <= MaxFileBytes)
            return bytes;

        // Last, the memorized spell lists of every class.
        foreach (var cls in bic.GetList("ClassList"))
        {
            // Circles 0 to 9, MemorizedList0 through MemorizedList9.
            for (var circle = 0; circle < 10; circle++)
                cls.Remove("MemorizedList" + circle);
        }

        // The result may still exceed MaxFileBytes; Create checks it.
        return Gff.Write(bic, "BIC ");
    }

    /// <summary>
    /// Any value of another type, such as a float, counts as not empty and is kept.
    /// </summary>
    private static bool IsEmpty(object? value) => value switch
    {
        null => true,
        byte v => v == 0,
        sbyte v => v == 0,
        ushort v => v == 0,
        short v => v == 0,
        uint v => v == 0,
        int v => v == 0,
        string v => v.Length == 0,
        LocString v => v.FirstString.Length == 0,
        _ => false,
    };

    private static void Trim(List<GffStruct> skills)
    {
        // Only from the end: a rank-0 skill before a ranked one stays, so every remaining entry
        // keeps its place in the list.
        while (skills.Count > 0 && skills[^1].GetInt("Rank") == 0)
            skills.RemoveAt(skills.Count - 1);
    }

    private string _pendingName = "";
    // When the creation request was sent.
    private readonly Stopwatch _sentAt = new();

    public bool ToClient(NwnMessage message)
    {
        // With nothing pending every message passes through. An empty FullName also leaves nothing
        // pending, so that character's answer is not reported.
        if (_pendingName.Length == 0)
            return false;

        // The deadline is checked only when a message arrives.
        if (_sentAt.Elapsed > AnswerTime)
        {
            // No answer in time; stop waiting for one.
            _pendingName = "";
            return false;
        }

        switch (message)
        {
            case LoginCharacterFail fail:
                Refused($"The server refused the character ({fail.Reason}).");
                // Refusals are consumed here.
                return true;

            case LoginDeny:
                Refused("The server refused the character.");
                return true;

            // Module information is taken as acceptance; returning false leaves the message
            // unconsumed.
            case Messages.ModuleMessages.ModuleInfo:
                // Accepted. Reported once, then back to quiet.
                rules.Notify("chargen-result", new { ok = true, message = "", name = _pendingName });
                _pendingName = "";
                return false;
        }

        return false;
    }

    private void Refused(string why)
    {
        // Cleared so the same request is never reported twice.
        _pendingName = "";
        rules.Notify("chargen-result", new
        {
            ok = false,
            failures = new[]
            {
                new { code = "server", message = why },
            },
        });
    }

    /// <summary>
    /// -1 when the element is not an object, the field is missing, or it is not a whole number
    /// within int range.
    /// </summary>
    private static int Int(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : -1;

    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
}
