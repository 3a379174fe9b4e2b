using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Views;

// Classic's action queue: the action in progress at the panel's Current node, and the
// queued actions behind it from its Queue node. Clicking an entry clears it.

namespace WelleDex.Client.UI.Classic;

public partial class ClassicActionQueue : Control
{
    public ClassicContext Ctx;
    private GuiModel _panel;        // pnl_actionqueue, for its nodes
    private readonly List<GuiButton> _buttons = new();
    private string _shown = "";

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;   // only the entries take clicks
        _panel = Ctx.Assets.Model("pnl_actionqueue");
        Ctx.State.Changed += Refresh;
        TreeExiting += () => Ctx.State.Changed -= Refresh;
    }

    // The queue sits at its parent's origin, whatever the view.
    public void Place(Vector2 view) => Position = Vector2.Zero;

    private void Refresh()
    {
        var queue = Ctx.State.Queue;
        // The key covers each field that changes an entry's image or target. An unchanged queue
        // keeps its buttons instead of rebuilding them.
        var key = string.Join(",", queue.Select(q => $"{q.Id}:{q.Action}:{q.Spell}:{q.Icon}"));
        if (key == _shown) return;
        _shown = key;
        // QueueFree only frees at the end of the frame, so the old buttons linger until then.
        foreach (var b in _buttons) b.QueueFree();
        _buttons.Clear();
        // These fixed spots apply when the panel model or its node is missing.
        var current = _panel?.Node("Current") ?? new Vector2(3, 3);
        var first = _panel?.Node("Queue") ?? new Vector2(46, 3);
        for (int i = 0; i < queue.Count; i++)
        {
            var entry = queue[i];
            var b = GuiButton.Create(Ctx.Assets, "ctl_actionqueue", "", "");
            b.IconSize = new Vector2(32, 32);
            b.Icon = entry.Icon.Length > 0 ? Ctx.Assets.Texture(entry.Icon) : Icon(entry.Action, entry.Spell);
            // entry is declared inside the loop, so each button clears its own entry's Id.
            b.Pressed += () => Ctx.Session.Request("clear-actions", new { id = entry.Id });
            b.SetMeta("classic_hover", entry.Name.Length > 0
                ? entry.Name + " — cancel this action" : "Cancel this action");
            AddChild(b);
            // A slot's nextlink node is how far along the next queued slot starts.
            float step = b.Model?.Node("nextlink")?.X ?? 43;
            // Entry 0 sits at Current, and entry i ≥ 1 sits at Queue + (i − 1) × step. With a step
            // of 43, the third entry is 43px right of Queue.
            b.PlaceOrigin(i == 0 ? current : first + new Vector2((i - 1) * step, 0));
            _buttons.Add(b);
        }
    }

    // A queued action's image by its command; commands not listed fall back to
    // ir_action.
    private static readonly Dictionary<int, string> Icons = new()
    {   // COMMANDS
        [0] = "ir_moveto", [1] = "ir_pickup", [2] = "ir_drop", [3] = "ir_attack",
        [5] = "ir_open", [6] = "ir_close", [7] = "ir_dialog",
        [8] = "ir_dis_trap", [9] = "ir_rec_trap", [10] = "ir_flag_trap", [11] = "ir_examine", [12] = "ir_trap",
        [13] = "ir_picklock", [14] = "ir_lock", [15] = "ir_use", [16] = "ir_animalemp",
        [17] = "ir_rest", [18] = "ir_taunt", [19] = "ir_use", [21] = "ir_heal",
        [22] = "ir_pickpocket", [31] = "ir_cntrspell", [35] = "ir_follow", [37] = "ir_sit",
        [43] = "ir_moveto",
    };

    private Texture2D Icon(int action, int spell)
    {
        var set = Ctx.Session.Content;
        // Classic draws a spell's own entry only when its game data has given it art —
        // an empty or find-nothing name falls through to the queued action's.
        if (spell >= 0 &&
            Ctx.Casting.Info.GetValueOrDefault(spell)?.Icon is { } own && own.Length > 0 &&
            Ctx.Assets.Texture(own) is { } found) return found;
        // Actions 4 and 19 both show the casting image.
        string name = action is 4 or 19 ? "ir_cast" : Icons.GetValueOrDefault(action, "ir_action");
        // The texture loads only when the content set lists the name. A null content set shows no
        // image.
        return set?.Textures.Get(name) == null ? null : Ctx.Assets.Texture(name);
    }
}
