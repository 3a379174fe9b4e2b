/*
 * Builds the bottom quickbar from a frame model and twelve slot controls, and Ctx must be set
 * before _Ready runs. _Ready also subscribes OnUsed to the bar's Used event and unsubscribes when
 * the node leaves the tree. Place centres the frame and positions each slot from the frame's slot
 * nodes, and _Process redraws every slot each frame.
 */
using System;
using System.Collections.Generic;
using Godot;
using WelleDex.Client.UI.Classic;

namespace WelleDex.Client.UI.Classic;

// The nwnclassic quickbar: one frame across the bottom with twelve slots laid over it, drawn with
// the engine's own assets.
public partial class ClassicQuickbar : Control
{
    public ClassicContext Ctx;
    public ActionBar Bar => Ctx.ActionBar;
    private readonly ClassicQuickSlot[] _slots = new ClassicQuickSlot[12];
    public IReadOnlyList<ClassicQuickSlot> Slots => _slots;
    private GuiModelView _frame;
    internal bool DropHandled;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        var assets = Ctx.Assets;
        _frame = GuiModelView.Create(assets, "pnl_quick_bar");
        AddChild(_frame);
        for (var i = 0; i < _slots.Length; i++)
        {
            var slot = new ClassicQuickSlot { Bar = this, Index = i, Name = $"Slot{i + 1:00}" };
            // The last slot uses the end-cap model, and qb_but66 is the fallback when the chosen
            // model is missing.
            slot.Model = assets.Model(i == _slots.Length - 1 ? "qb_but67end" : "qb_but67") ?? assets.Model("qb_but66");
            AddChild(slot); _slots[i] = slot;
        }
        Bar.User.Used += OnUsed;
        TreeExiting += () => Bar.User.Used -= OnUsed;
    }

    private void OnUsed(BarSlot s)
    {
        // Every slot on the current page that holds the used BarSlot flashes.
        for (var i = 0; i < _slots.Length; i++) if (Bar.Get(Bar.Page, i) == s) _slots[i].Flash();
    }

    // Centered on the view: twelve 67px slots back to back.
    public void Place(Vector2 view)
    {
        // Width is Slot12's x plus one slot; with no frame model it is 11*67+67=804.
        var frame = _frame.Model; var total = (frame?.Node("Slot12")?.X ?? 11f * 67f) + 67f;
        // On a 1280-wide view the fallback width puts the origin at x=238.
        var origin = new Vector2(MathF.Floor((view.X - total) / 2f), view.Y);
        Position = Vector2.Zero; Size = view; _frame.PlaceOrigin(origin);
        for (var i = 0; i < _slots.Length; i++) _slots[i].PlaceOrigin(origin + (frame?.Node($"Slot{i + 1:00}") ?? new Vector2(i * 67, 0)));
    }

    public override void _Process(double delta) { foreach (var s in _slots) s.QueueRedraw(); }
}
