/*
 * Records a multiplayer test run as three JSON-lines files in Directory, and carries out scripted
 * inputs that the server sends as notifications. _Ready opens the files and subscribes to session
 * events. From then on, chat, animation and most notifications go to the event log, and _Process
 * writes a snapshot of creatures and doors at most every 0.2 seconds. Notifications also build up
 * state that a checkpoint reads: visual effects tracked by effect id, chat and floating text since
 * the last checkpoint, and the latest party and player-list payloads. "mp-checkpoint" writes that
 * state, "mp-do" runs an input verb, and "mp-done" quits after a second.
 */
using System.Globalization;
using System.Text.Json;
using Godot;
using WelleDex.Client.Anim;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.UI;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.Gameplay;

public partial class MultiplayerTrace : Node
{
    public ClientSession Session = null!;
    public Interaction Interaction = null!;
    public WelleDex.Client.Views.EffectPlayer Effects = null!;
    public string Directory = "";
    StreamWriter? _samples, _checkpoints, _events;
    /// <summary>
    /// Maps a server effect id to the object it was applied to and its visualeffects row, so
    /// checkpoints can list effects per object; entries are added on "vfx" and dropped on
    /// "effect-removed".
    /// </summary>
    readonly Dictionary<long, (uint Object, int Vfx)> _vfx = new();
    /// <summary>
    /// Chat and float-text entries received since the last checkpoint; Checkpoint copies them into
    /// its record and then clears both lists.
    /// </summary>
    readonly List<object> _chatSince = new(), _floatSince = new();
    /// <summary>
    /// Engine time, in seconds, at which the next sample may be written; its initial 0 means the
    /// first frame with an area is sampled at once.
    /// </summary>
    double _nextSample;
    /// <summary>Off when the run is driven by hand - automatic captures are dropped before the
    /// view is ready, which a person does not notice but a screenshot does.</summary>
    public bool Screenshots = true;
    /// <summary>
    /// Latest party and player-list payloads, cloned because the JsonDocument they are read from is
    /// disposed when OnNotify returns.
    /// </summary>
    JsonElement? _party, _playerList;
    public HudState Hud = null!;
    /// <summary>
    /// Invoked by the "quit" verb and one second after "mp-done"; when null, both do nothing.
    /// </summary>
    public Action? Quit;
    /// <summary>
    /// Wall-clock milliseconds since the Unix epoch, used as t in every file, so lines from the
    /// three logs can be ordered against one another.
    /// </summary>
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public override void _Ready()
    {
        // Creates the folder and any missing parents; the writers below then replace any files of
        // the same name left by an earlier run.
        System.IO.Directory.CreateDirectory(this.Directory);
        // AutoFlush pushes each line out as it is written, so a process that is killed still
        // leaves whole lines behind.
        _samples = new(Path.Combine(this.Directory, "samples.jsonl")) { AutoFlush = true };
        _checkpoints = new(Path.Combine(this.Directory, "checkpoints.jsonl")) { AutoFlush = true };
        _events = new(Path.Combine(this.Directory, "events.jsonl")) { AutoFlush = true };
        Session.ChatReceived += OnChat;
        Session.NotifyReceived += OnNotify;
        Session.AnimationReceived += OnAnimation;
        Session.AreaLoading += area => Event(new { type = "load-area", area.ResRef });
    }

    public override void _ExitTree()
    {
        _samples?.Dispose(); _checkpoints?.Dispose(); _events?.Dispose();
    }

    /// <summary>
    /// Every event line has the shape {"t":…, "e":{…}}, and anonymous property names become the
    /// JSON keys exactly as written.
    /// </summary>
    void Event(object data) => _events!.WriteLine(JsonSerializer.Serialize(new { t = Now, e = data }));

    void OnChat(ChatMessage m)
    {
        // The same stripped object is kept for the next checkpoint and logged now.
        var since = new { channel = m.Channel.ToString(), speaker = m.Speaker,
            speakerName = NwnText.Strip(m.SpeakerName), text = NwnText.Strip(m.Text) };
        _chatSince.Add(since);
        Event(new { type = "chat", since.channel, since.speaker, since.speakerName, since.text });
    }
    void OnAnimation(PlayAnimationMessage m) => Event(new { type = "animation",
        m.ObjectId, m.Animation, m.Gesture, m.Duration });

    /// <summary>
    /// Logs the notification, then updates tracked state or runs a scripted step depending on Kind.
    /// The log line is built by hand so the payload is embedded as raw JSON rather than as a quoted
    /// string, with an empty payload written as null.
    /// </summary>
    void OnNotify(NotifyMessage m)
    {
        // Everything the client learns from the server goes in the event log too, so
        // a run can ask why something did not happen. HUD, visibility and exploration
        // updates refresh continuously - logging each would drown the file.
        if (m.Kind is not ("hud" or "creature-visibility" or "map-exploration"))
            _events!.WriteLine($"{{\"t\":{Now},\"e\":{{\"type\":\"notify\",\"kind\":{JsonSerializer.Serialize(m.Kind)},\"subject\":{m.Subject},\"data\":{(m.Json.Length > 0 ? m.Json : "null")}}}}}");
        // An empty payload parses as an empty object, so cases guarded by TryGetProperty simply do
        // not match.
        using var json = JsonDocument.Parse(m.Json.Length > 0 ? m.Json : "{}");
        var data = json.RootElement;
        switch (m.Kind)
        {
            // An id of 0 is never tracked.
            case "vfx" when data.TryGetProperty("id", out var effectId) && effectId.GetInt64() != 0:
                if (Session.Content is { } content)
                {
                    var effect = data.GetProperty("vfx").GetInt32();
                    // A row is kept only if its Type_FD column is "D" or the notification carries
                    // a nonzero duration; without loaded content nothing is tracked.
                    if (content.Resources.TwoDA("visualeffects").Get(effect, "Type_FD") == "D"
                        || (data.TryGetProperty("duration", out var duration)
                            && duration.GetSingle() != 0))
                        _vfx[effectId.GetInt64()] = (m.Subject, effect);
                }
                break;
            case "effect-removed" when data.TryGetProperty("id", out var expiredEffect):
                // Removing an id that was never tracked does nothing.
                _vfx.Remove(expiredEffect.GetInt64());
                break;
            case "float-text":
                _floatSince.Add(new { m.Subject,
                    text = NwnText.Strip(data.TryGetProperty("text", out var text)
                        ? text.GetString() ?? "" : "") });
                break;
            case "party":
                _party = data.Clone(); break;
            case "player-list":
                _playerList = data.Clone(); break;
            case "mp-checkpoint":
                // GetProperty throws if the payload has no "name"; a null name becomes an empty
                // checkpoint name.
                Checkpoint(data.GetProperty("name").GetString() ?? "");
                break;
            case "mp-do":
                // "args" must be an array; null elements become empty strings.
                Do(data.GetProperty("verb").GetString() ?? "",
                    data.GetProperty("args").EnumerateArray()
                        .Select(a => a.GetString() ?? "").ToArray());
                break;
            case "mp-done":
                Event(new { type = "done" });
                // Short delay so the driving peer's own COMPLETE lands before the window goes.
                GetTree().CreateTimer(1.0).Timeout += () => Quit?.Invoke();
                break;
        }
    }

    public override void _Process(double delta)
    {
        // Nothing is sampled before an area is loaded.
        if (Session.Area == null) return;
        // Under software rendering the whole loop costs seconds a frame, and serialising
        // an interpolated position records where the viewer saw someone rather than where
        // they are - the comparison then blames three metres of network jitter. Live
        // state, at a rate the files can afford.
        var now = Time.GetTicksMsec() / 1000.0;
        if (now < _nextSample) return;
        // The next time is set from now rather than from the missed target, so a slow frame at
        // 10.35 s with a target of 10.2 s schedules 10.55 s instead of a burst of catch-up
        // samples.
        _nextSample = now + 0.2;
        // Doors record only whether they are open. Creatures record network and rendered position,
        // facing, animation state and damage label.
        _samples!.WriteLine(JsonSerializer.Serialize(new
        {
            t = Now, controlled = Session.ControlledId,
            positions = Session.Objects.Values
                .Where(v => v.Kind is ObjectKind.Creature or ObjectKind.Door
                    && GodotObject.IsInstanceValid(v))
                .Select(v => v.Kind == ObjectKind.Door
                    ? (object)new { id = v.ObjectId, open = (v.Flags & ObjectFlags.Open) != 0 }
                    : new { id = v.ObjectId, net = V(v.NetPosition), rendered = V(v.Position),
                        facing = Deg(v.NetFacing), animation = Animation(v),
                        damage = Interaction.LabelDamage(v.ObjectId) })
                .ToList()
        }));
    }

    /// <summary>
    /// Rounds each axis to three decimals to keep lines short and stable.
    /// </summary>
    static float[] V(Vector3 v) => new[] { MathF.Round(v.X, 3), MathF.Round(v.Y, 3), MathF.Round(v.Z, 3) };
    /// <summary>
    /// C#'s % keeps the sign, hence adding 360 before the second modulo: -π/2 gives -90, then 270,
    /// then 270.
    /// </summary>
    static float Deg(float radians) => MathF.Round((radians * 180 / MathF.PI % 360 + 360) % 360, 1);
    /// <summary>
    /// Objects without an animator produce the same keys with empty values, so every sample line
    /// has the same fields.
    /// </summary>
    static object Animation(ObjectView v) => v is CreatureView { Animator: { } animator }
        ? new { DriveMode = animator.DriveMode.ToString(), animator.Stance,
            Clip = animator.CaptureAction()?.Clip ?? "",
            Running = animator.DriveMode is MovementMode.Run or MovementMode.RunForwardLeft or MovementMode.RunForwardRight or MovementMode.MouseRun }
        : new { DriveMode = "", Stance = "", Clip = "",
            Running = false };

    void Checkpoint(string name)
    {
        // vfx lists every tracked effect on an object, and activeVfx only those EffectPlayer is
        // still playing; both are sorted, and actors are sorted by id, so the order does not
        // depend on dictionary order.
        var effects = Effects.ActiveEffectIds.ToHashSet();
        var controlled = Session.ControlledId;
        var area = Session.Area?.Info.ResRef;
        // Non-creatures get an animation of null, a damage of -1 and a hostility of 0.
        var actors = Session.Objects.Values
            .Where(v => GodotObject.IsInstanceValid(v)
                && v.Kind is ObjectKind.Creature or ObjectKind.Placeable or ObjectKind.Door or ObjectKind.Item)
            .Select(v => new { id = v.ObjectId, kind = v.Kind.ToString().ToLowerInvariant(), tag = v.Tag,
                name = v.DisplayName,
                net = V(v.NetPosition), rendered = V(v.Position), facing = Deg(v.NetFacing),
                flags = v.Flags.ToString(), open = (v.Flags & ObjectFlags.Open) != 0,
                running = v is CreatureView { Animator.DriveMode: MovementMode.Run or MovementMode.RunForwardLeft or MovementMode.RunForwardRight or MovementMode.MouseRun },
                animation = v.Kind == ObjectKind.Creature ? Animation(v) : null,
                damage = v.Kind == ObjectKind.Creature ? Interaction.LabelDamage(v.ObjectId) : -1,
                hostility = v.Kind == ObjectKind.Creature ? Interaction.Reaction(v) : 0,
                vfx = _vfx.Where(e => e.Value.Object == v.ObjectId).Select(e => e.Value.Vfx).OrderBy(x => x).ToList(),
                activeVfx = _vfx.Where(e => e.Value.Object == v.ObjectId && effects.Contains(e.Key))
                    .Select(e => e.Value.Vfx).OrderBy(x => x).ToList() })
            .OrderBy(o => o.id).ToList();
        var party = _party; var players = _playerList;
        // An invitation counts as open if a node with either name exists anywhere under the root.
        var invitationOpen = GetTree().Root.FindChild("PartyInvitation", true, false) is not null
            || GetTree().Root.FindChild("Popup_party_invitation", true, false) is not null;
        // party3 is the party as the HUD shows it, while party is the raw server payload, so the
        // two can be compared.
        var party3 = Hud.Party.Select(p => new { p.Id, p.Name, p.Hp, p.MaxHp }).ToList();
        var self = Hud.Self is { } s ? new { s.Id, s.Hp, s.MaxHp, Xp = Hud.Xp, Gold = Hud.Gold } : null;
        var state = new
        {
            controlled, area, actors, party, players, invitationOpen, party3, self,
            chat = _chatSince.ToList(), floatText = _floatSince.ToList()
        };
        // Cleared only after ToList copied them, so each checkpoint holds exactly what arrived
        // since the one before.
        _chatSince.Clear();
        _floatSince.Clear();
        _checkpoints!.WriteLine(JsonSerializer.Serialize(new { t = Now, name, state }));
        GD.Print($"[mp] checkpoint {name}");
        // The screenshot task is not awaited, so the checkpoint line is written before the image
        // exists.
        if (Screenshots) _ = Shot(name);
    }

    async Task Shot(string name)
    {
        // Waiting for the frame to finish drawing makes the image show the state just recorded.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // JPEG: the viewport is ~5 MB as PNG and nobody diffs pixels - these are for a
        // person to look at. Lossy at high quality costs little legibility.
        GetViewport().GetTexture().GetImage().SaveJpg(Path.Combine(Directory, $"{name}.jpg"), 0.8f);
    }

    void Do(string verb, string[] args)
    {
        // Missing arguments read as empty strings.
        string Arg(int i) => i < args.Length ? args[i] : "";
        // Resolves a tag to an object id, matching case-insensitively and taking the first match;
        // otherwise the text is parsed as hex, so "1A" gives 26 when no object has that tag, and 0
        // when neither works.
        uint ObjectFor(string tag) => Session.Objects.Values
            .FirstOrDefault(v => v.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) is { } match
            ? match.ObjectId : uint.TryParse(tag, NumberStyles.HexNumber, null, out var id) ? id : 0;
        // Logged before acting, so verbs that later fail still appear.
        Event(new { type = "do", verb, args });
        switch (verb)
        {
            case "key":
                // Godot's event pump is not trustworthy under headless/software rendering -
                // a synthesised physical key can be dropped without trace. The action map is
                // what the game actually reads, so drive that directly, with the same
                // guarantee that it always releases.
                if (InputMap.HasAction(Arg(0)))
                {
                    // "tap" presses now and releases after 0.1 s; an unknown action falls through
                    // to the error below.
                    if (Arg(1) is "down" or "tap") Input.ActionPress(Arg(0));
                    if (Arg(1) == "up") Input.ActionRelease(Arg(0));
                    if (Arg(1) == "tap") GetTree().CreateTimer(0.1).Timeout += () => Input.ActionRelease(Arg(0));
                    return;
                }
                break;
            case "moveto":
                // Takes "x,y[,z]" in invariant culture, with z defaulting to 0; fewer than two
                // numbers throws. "12.5,3" runs to (12.5, 3, 0) unless the second argument is
                // "walk".
                var p = Arg(0).Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                Session.Send(new ActionRequestMessage { Action = ActionKind.MoveTo,
                    Position = new System.Numerics.Vector3(p[0], p[1], p.Length > 2 ? p[2] : 0), Run = Arg(1) != "walk" }.Write());
                return;
            case "click":
                // Stands in for a mouse press on the creature - the same unconfirmed move
                // followed by use, which is what the engine does when you click a door or NPC.
                if (Session.Objects.Values.FirstOrDefault(v => v.Tag.Equals(Arg(0), StringComparison.OrdinalIgnoreCase)) is { } target)
                {
                    // With no object of that tag, control falls through to the error below.
                    Session.Send(new ActionRequestMessage { Action = ActionKind.Use, Target = target.ObjectId }.Write());
                    return;
                }
                break;
            case "chat":
                // An unknown channel name becomes the enum's default value. The remaining
                // arguments are rejoined with '|', which puts back any '|' the text was split on.
                Session.Send(new ChatSendMessage
                {
                    Channel = Enum.TryParse(Arg(0), true, out ChatChannel c) ? c : default,
                    Text = string.Join('|', args.Skip(1)),
                }.Write());
                return;
            case "request":
                // "@tag" resolves a placed object to its id, so a specification can name
                // someone the server invents without knowing its number.
                var request = string.Join('|', args.Skip(1));
                // Replaces the quoted token, quotes included, with the bare id, so
                // {"who":"@guard"} becomes {"who":7} when guard's id is 7.
                foreach (var v in Session.Objects.Values)
                    request = request.Replace($"\"@{v.Tag}\"", v.ObjectId.ToString(),
                        StringComparison.OrdinalIgnoreCase);
                Session.Send(new ClientRequestMessage { Kind = Arg(0), Json = request }.Write());
                return;
            case "ui":
                // Uses the first PlayerListPanel found anywhere in the tree; an unrecognised
                // sub-verb still returns without printing an error.
                if (GetTree().Root.FindChildren("*", recursive: true).OfType<PlayerListPanel>()
                        .FirstOrDefault() is { } panel)
                {
                    switch (Arg(0))
                    {
                        case "invite": panel.Invite(ObjectFor(Arg(1))); break;
                        case "kick": panel.Kick(ObjectFor(Arg(1))); break;
                        case "leader": panel.Transfer(ObjectFor(Arg(1))); break;
                        case "like": panel.SetLike(ObjectFor(Arg(1)), true); break;
                        case "dislike": panel.SetLike(ObjectFor(Arg(1)), false); break;
                        // Passes "accept" or "reject" on unchanged.
                        case "accept": case "reject": panel.AnswerOpenInvitation(Arg(0)); break;
                        case "leave": panel.Leave(); break;
                        case "list": panel.Toggle(); break;
                    }
                    return;
                }
                break;
            case "portal":
                // A button the way a press sends it: only what is on screen and enabled.
                if (GetTree().Root.FindChildren("*", recursive: true)
                        .OfType<PortalPrompt>().FirstOrDefault() is { } prompt)
                {
                    prompt.Press(Arg(0));
                    return;
                }
                break;
            case "quit":
                Quit?.Invoke();
                return;
        }
        // Reached for unknown verbs, and for known verbs whose action, object, panel or prompt was
        // not found.
        GD.PrintErr($"[mp] unknown or impossible input: {verb}|{string.Join('|', args)}");
    }
}
