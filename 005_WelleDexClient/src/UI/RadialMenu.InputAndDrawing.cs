using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Preferences;
using WelleDex.Client.UI.Classic;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI;

/// <summary>
/// The radial: a ring of entries around a target or a spot on the ground. Clicking a wedge runs
/// it or opens its own ring; right-click or the centre goes back a ring, and a click outside the
/// ring closes it. A wedge that holds a slot can be dragged onto the action bar.
/// </summary>
public partial class RadialMenu : Control
{
    private void TileActionsReceived(NotifyMessage message)
    {
        // Only the ground-point opening that is still shown answers here. Replies of another kind,
        // for another controlled subject, or arriving once the ring is closed or aimed at a target
        // are dropped.
        if (message.Kind != "tile-actions" || !IsOpen || _ground is not { } point
            || message.Subject != Session.ControlledId) return;
        using var json = System.Text.Json.JsonDocument.Parse(message.Json);
        // Close bumps _tileQuery, so an answer to an earlier opening no longer matches and is
        // ignored rather than filling the current ring.
        if (json.RootElement.GetProperty("query").GetInt32() != _tileQuery) return;
        // The area is read once, when the answer lands, and baked into each action. A click later
        // still names the area the entries came from.
        var answeredArea = Session.Area?.Info.AreaId;
        // A fresh fixed ring per answer, so entries from an earlier answer never linger in slots
        // this one leaves empty.
        _tileActions = FixedRing();
        foreach (var entry in json.RootElement.GetProperty("entries").EnumerateArray())
        {
            var id = entry.GetProperty("id").GetInt32();
            // Ids 1 to 8 map to slots 0 to 7; anything else has no slot and is skipped.
            if (id < 1 || id > 8) continue;
            _tileActions[id - 1] = Icon(new RadialEntry
            {
                Label = entry.GetProperty("name").GetString() ?? "",
                Glyph = "cog",
                Act = () => Session.Request("tile-action", new { id, area = answeredArea, position = new[] { point.X, point.Y, point.Z } })
            }, entry.GetProperty("icon").GetString() ?? "");
        }
        Rebuild();
    }

    private void CloseForArea(LoadAreaMessage a) => Close();
    private void CloseForDialog(DialogMessage m) { if (!m.Ended) Close(); }

    public void Close()
    {
        // Closing twice does nothing, so a later drag end or area load can't bump the query or
        // clear state again.
        if (!Visible) return;
        // Kill the running open animation, or it keeps fading the hidden ring back in.
        _tween?.Kill();
        Visible = false;
        _openingRelease = false;
        _target = null; _ground = null;
        _custom = false; _rootEntry = null; _assign = null;
        // Invalidates any tile-actions reply still in flight for this opening.
        _tileQuery++;
        _tileActions = new();
        ClearInventoryContext();
        _stack.Clear();
    }

    private void Push(RadialEntry entry)
    {
        _stack.Add(new Ring { Title = entry.Label, Build = entry.Open, Parent = entry });
        RecenterPointer();
        // The pointer was just put over the centre, so the hover starts as the centre (back), not
        // a wedge.
        _hover = -2;
        Rebuild(); Animate(0.93f);
    }

    private void Back()
    {
        // On the root ring, going back means closing.
        if (_stack.Count <= 1) { Close(); return; }
        _stack.RemoveAt(_stack.Count - 1);
        RecenterPointer();
        _hover = -2;
        Rebuild(); Animate(1.05f);
    }

    /// <summary>
    /// Clears the hover a ring is inheriting, where the pointer can be put back over the centre.
    /// A nested ring opens around the same spot, so a wedge that was under the pointer a frame
    /// earlier can still be hovered — and with no motion to move it on, a click lands there and
    /// runs whatever the reused wedge does. Warping the cursor needs a live window; where the
    /// pointer is overridden, the recorded pointer is set instead.
    /// </summary>
    private void RecenterPointer()
    {
        _pointer = _centre;
        if (Interaction.PointerOverride.HasValue)
            Interaction.PointerOverride = _centre;
        else if (DisplayServer.WindowIsFocused(0) && !OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--capture", StringComparison.Ordinal) || a.StartsWith("--visual", StringComparison.Ordinal)))
            // Skipped under the captures, so the captured frame's hover doesn't depend on where
            // the OS cursor ends up.
            GetViewport().WarpMouse(_centre);
    }

    private void Rebuild()
    {
        if (_stack.Count == 0) return;
        Ring top = _stack[^1];
        top.Entries = top.Build();
        if (_assign != null && _stack.Count > 1) ForAssigning(top.Entries);
        int pages = PageCount(top);
        // Entries are rebuilt each time and can shrink, so the kept page is pulled back into
        // range. PageCount is always at least 1.
        top.Page = Math.Clamp(top.Page, 0, pages - 1);
        if (pages <= 1) _shown = top.Entries;
        else
        {
            // One wedge per page is kept for "More". With eight per ring, each page shows seven
            // entries plus "More".
            int per = (int)MaxPerRing - 1;
            _shown = top.Entries.Skip(top.Page * per).Take(per).ToList();
            // "More" wraps from the last page to the first. Choose leaves the ring open for it,
            // because this action rebuilds the ring in place.
            _shown.Add(new RadialEntry { Label = "More", Detail = $"Page {top.Page + 1} of {pages}", Glyph = "menu", Act = () => { top.Page = (top.Page + 1) % pages; _hover = -1; Rebuild(); Animate(0.97f); } });
        }
        RefreshPreview();
        UpdateShader();
        _overlay.QueueRedraw();
    }
    private void RefreshPreview()
    {
        List<RadialEntry> submenu;
        if (_hover < 0 || _hover >= _shown.Count) submenu = new();
        else submenu = _shown[_hover].Open?.Invoke() ?? new();
        Preview = submenu;
    }

    /// <summary>
    /// A single page while everything fits; otherwise pages of MaxPerRing - 1. Ten entries with
    /// eight per ring give ceil(10 / 7) = 2 pages.
    /// </summary>
    private int PageCount(Ring r) => r.Entries.Count <= MaxPerRing ? 1 : (int)Math.Ceiling(r.Entries.Count / (MaxPerRing - 1));

    // ---- Motion ---------------------------------------------------------

    private void Animate(float fromScale)
    {
        _tween?.Kill();
        _ring.PivotOffset = _ring.Size / 2;
        _ring.Scale = new Vector2(fromScale, fromScale);
        _ring.Modulate = new Color(1, 1, 1, 0);
        _overlay.Modulate = new Color(1, 1, 1, 0);
        _tween = CreateTween().SetParallel(true).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        _tween.TweenProperty(_ring, "scale", Vector2.One, 0.15);
        _tween.TweenProperty(_ring, "modulate:a", 1f, 0.12);
        _tween.TweenProperty(_overlay, "modulate:a", 1f, 0.14);
    }

    // ---- Pointer --------------------------------------------------------

    public override void _Process(double delta)
    {
        if (!Visible) return;
        // Close as soon as whatever the ring was opened for is gone: the controlled creature, a
        // freed target, an item that is no longer valid or is in another area, an area change in
        // progress, or a switch to another controlled id.
        if (Session.Controlled == null || (_target == null && !_ground.HasValue && _inventoryItem == null
            && !_custom) || (_target != null && !GodotObject.IsInstanceValid(_target))
            || _inventoryItem != null && (_inventoryValid?.Invoke() != true || Session.Area != _inventoryArea || Session.PendingArea != null)
            || _foreignItem != null && _foreignValid?.Invoke() != true || Session.ControlledId != _controlledAtOpen)
        { Close(); return; }
        _ring.Position = _centre - _ring.Size / 2;
    }

    /// <summary>
    /// Which wedge is under the pointer, or -2 for the centre (back), or -1 for outside (cancel).
    /// Only the slots that actually have an entry count.
    /// </summary>
    private int HitTest(Vector2 p)
    {
        Vector2 d = p - _centre;
        float dist = d.Length();
        // Two pixels of slack around the centre disc still count as back.
        if (dist < CentreR + 2) return -2;
        // Up to 40 px past the outer edge still picks a wedge, so a slightly loose click isn't
        // read as cancel.
        if (dist < CentreR + 2 || dist > Outer + 40 || _shown.Count == 0) return -1;
        // Angle measured clockwise from straight up (screen y grows downward), matching where the
        // wedges are drawn.
        float angle = Mathf.Atan2(d.X, -d.Y);
        if (angle < 0) angle += Mathf.Tau;
        float step = Mathf.Tau / Wedges;
        // Half a step is added so wedge i is centred on i * step, and the modulo folds the last
        // half-wedge back to 0. With 8 wedges, 350° gives floor(372.5 / 45) = 8, then 8 % 8 = 0.
        int index = (int)Mathf.Floor((angle + step / 2) / step) % Wedges;
        if (index >= _shown.Count || _shown[index].Hidden) return -1;
        return index;
    }

    private void BeginPointerSelection(Vector2 at)
    {
        _openingRelease = true;
        _openPoint = at;
    }

    public override void _Input(InputEvent input)
    {
        // Clicks pass through unless the menu owns them: open, or being opened and held — the
        // press that comes with releasing. Letting the press in would close what that press
        // only just opened.
        if (!IsOpen || input is not (InputEventMouseMotion or InputEventMouseButton)) return;
        if (!PointerOwned && input is InputEventMouseButton fromOutside && fromOutside.ButtonIndex == MouseButton.Left) return;
        // While the button is still down there is nothing to choose yet, and acting on motion
        // alone is what made the release past the ring cancel the very press that opened it.
        if (!PointerOwned && input is InputEventMouseMotion && !_openingRelease) return;
        // The right release that ends a custom, non-item opening is handled here but left
        // unmarked, so it still reaches other handlers.
        bool cancelledRelease = _openingRelease && _custom && !ItemContext && input is InputEventMouseButton released
            && released.ButtonIndex == MouseButton.Right && !released.Pressed;
        HandlePointer(input);
        if (cancelledRelease) return;
        GetViewport().SetInputAsHandled();
    }

    public override void _GuiInput(InputEvent input)
    {
        HandlePointer(input);
    }

    /// <summary>
    /// Mouse behaviour, the same whichever way the event arrived.
    /// </summary>
    private void HandlePointer(InputEvent input)
    {
        if (input is InputEventMouseMotion m)
        {
            _pointer = m.Position;
            int wedge = HitTest(m.Position);
            if (wedge != _hover)
            {
                _hover = wedge;
                RefreshPreview();
                _mat.SetShaderParameter("hovered", wedge);
            }
            _overlay.QueueRedraw();
            return;
        }
        if (input is not InputEventMouseButton b) return;
        if (b.ButtonIndex == MouseButton.Right)
        {
            if (b.Pressed)
            {
                // A right press goes back a ring; only the release that follows the opening picks.
                _openingRelease = false;
                Back(); return;
            }
            if (!_openingRelease) return;
            _openingRelease = false;
            int opening = HitTest(b.Position);
            // A release more than 2 px from where the ring opened picks the wedge under it. A
            // release in place leaves the ring open for a click.
            if (opening >= 0 && b.Position.DistanceTo(_openPoint) > 2) Choose(_shown[opening]);
            return;
        }
        if (b.Pressed || b.ButtonIndex != MouseButton.Left) return;
        int clicked = HitTest(b.Position);
        // -1 is outside the ring and closes it; -2 is the centre and goes back.
        if (clicked == -1) { Close(); return; }
        if (clicked == -2)
        {
            Back();
            return;
        }
        Choose(_shown[clicked]);
    }

    private void Choose(RadialEntry entry)
    {
        if (entry.Disabled || entry.Hidden) return;
        // An entry's own sound wins; a slot being put on the bar sounds like the bar.
        string sound = entry.Sound ?? (_assign != null && entry.Slot != null && entry.Open == null ? "gui_quick_add" : null);
        if (sound != null && Session.Content is { } content)
            ClassicSounds.Play(ClassicAssets.For(content), sound);
        else if (Skin != null) Skin.Selected();
        else if (Session.Content is { } fallback)
            ClassicSounds.Play(ClassicAssets.For(fallback), "gui_radial_slect");
        // An entry with its own ring opens it instead of acting.
        if (entry.Open != null) { Push(entry); return; }
        Action act = entry.Act;
        // Closing clears the assignment, so it is held here first.
        Action<BarSlot> assign = _assign;
        // While assigning, a slot entry puts a clone of its slot on the bar in place of its own
        // action.
        if (assign != null && entry.Slot is { } chosen) act = () => assign(chosen.Clone());
        if (entry.Label != "More") Close();
        // Runs after Close, so the action sees the ring already torn down.
        act?.Invoke();
    }

    /// <summary>
    /// Picks the entry whose label matches — the same action a click on it takes. False when
    /// nothing shown wears the label or it is disabled.
    /// </summary>
    public bool Choose(string label)
    {
        RadialEntry entry = _shown.FirstOrDefault(x => x.Label == label);
        if (entry == null || entry.Disabled) return false;
        Choose(entry);
        return true;
    }

    /// <summary>
    /// The open ring's labels in order.
    /// </summary>
    public IReadOnlyList<string> Labels => _shown.Select(e => e.Label).ToList();

    /// <summary>
    /// Where a wedge's icon sits on screen, or null when no wedge wears the label.
    /// </summary>
    public Vector2? WedgePoint(string label)
    {
        int index = _shown.FindIndex(e => e.Label == label);
        if (index < 0) return null;
        float angle = index * Mathf.Tau / Wedges;
        float radius = 108f;
        return _centre + new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle)) * radius;
    }

    /// <summary>
    /// Holds the open ring's highlight on whichever wedge a capture wants, without saying it is
    /// real *input* behind it.
    /// </summary>
    public void CaptureHover(int index)
    {
        // An index past the shown wedges falls back to -1, outside.
        _hover = index < _shown.Count ? index : -1;
        RefreshPreview();
        _mat.SetShaderParameter("hovered", _hover);
        _overlay.QueueRedraw();
    }

    /// <summary>
    /// The keys that drive the open ring: Escape closes, Backspace or the back binding goes back a
    /// ring, the radial direction bindings pick by direction and the number keys pick directly.
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!Visible || e is not InputEventKey key || !key.Pressed) return;
        if (key.Keycode == Key.Escape) { Close(); GetViewport().SetInputAsHandled(); return; }
        if (key.Keycode == Key.Backspace || InputBindings.Pressed(e, "radial_back")) { Back(); GetViewport().SetInputAsHandled(); return; }
        if (NumpadDirection(e) is { } direction)
        {
            int index = RadialNav.Wedge(Wedges, _shown.Count, direction);
            if (index >= 0) Choose(_shown[index]);
            GetViewport().SetInputAsHandled();
            return;
        }
        // Key1 to Key9 are consecutive, so the difference is a 0-based wedge index. Only the first
        // nine wedges can be reached this way.
        if (key.Keycode is >= Key.Key1 and <= Key.Key9 && key.Keycode - Key.Key1 < _shown.Count)
        { Choose(_shown[(int)(key.Keycode - Key.Key1)]); GetViewport().SetInputAsHandled(); }
    }

    private static RadialDirection? NumpadDirection(InputEvent e)
    {
        // The first direction whose binding matches wins.
        foreach (var (direction, _, _) in ActionCatalog.RadialKeys)
            if (InputBindings.Pressed(e, ActionCatalog.Radial(direction))) return direction;
        return null;
    }

    // ---- Drag out to the bar -------------------------------------------

    public override Variant _GetDragData(Vector2 atPosition)
    {
        int wedge = HitTest(atPosition);
        // The centre and the outside carry nothing to drag.
        if (wedge < 0) return default;
        BarSlot slot = _shown[wedge].Slot;
        if (slot == null) return default;
        _dragging = true;
        // The ring stops taking the mouse and fades to 12%, so the drop lands on the bar beneath
        // it.
        MouseFilter = MouseFilterEnum.Ignore;
        _ring.Modulate = _overlay.Modulate = new Color(1, 1, 1, 0.12f);
        SetDragPreview(SlotPreview.Centered(_user.Look(slot), Session.Content));
        return slot.ToDrag();
    }

    public override void _Notification(int what)
    {
        // The drag ending anywhere — including onto nothing at all — closes the ring; it has to,
        // or the overlay is left faded and the mouse filter off.
        if (what == NotificationDragEnd && _dragging) { _dragging = false; Close(); }
    }

    // ---- Drawing --------------------------------------------------------

    /// <summary>How many wedges the ring is divided into: the skin's count, or at least six.</summary>
    private int Wedges => Skin == null ? Math.Max(6, _shown.Count) : Skin.Slots;

    private void UpdateShader()
    {
        int slots = Wedges;
        float[] isDisabled = new float[MaskSize], isActive = new float[MaskSize];
        // Only the first MaskSize entries reach the shader masks.
        for (int i = 0; i < Math.Min(MaskSize, _shown.Count); i++)
        {
            isDisabled[i] = _shown[i].Disabled || _shown[i].Hidden ? 1 : 0;
            isActive[i] = _shown[i].Active ? 1 : 0;
        }
        // "count" is the number of wedges drawn; "used" is how many hold an entry.
        _mat.SetShaderParameter("count", slots);
        _mat.SetShaderParameter("used", _shown.Count);
        _mat.SetShaderParameter("hovered", _hover);
        _mat.SetShaderParameter("size_px", _ring.Size.X);
        _mat.SetShaderParameter("inner_px", Inner);
        _mat.SetShaderParameter("outer_px", Outer);
        _mat.SetShaderParameter("centre_px", CentreR);
        _mat.SetShaderParameter("disabled_mask", isDisabled);
        _mat.SetShaderParameter("active_mask", isActive);
        _mat.SetShaderParameter("glass", Styles.GlassEnabled ? 1f : 0f);
        _mat.SetShaderParameter("fill", Palette.Bg2 with { A = 0.86f });
        _mat.SetShaderParameter("fill_hover", Palette.Bg4 with { A = 0.95f });
        _mat.SetShaderParameter("fill_active", Palette.AccentDim with { A = 0.55f });
        _mat.SetShaderParameter("edge", Palette.LineStrong);
        _mat.SetShaderParameter("edge_hover", Palette.Accent);
        _mat.SetShaderParameter("centre_edge", Palette.AccentDim);
    }

    private void DrawOverlay()
    {
        Control o = _overlay;
        if (Skin != null) { Skin.Draw(o, this); return; }
        int count = _shown.Count;
        if (count == 0) return;
        // No pointer line until the pointer has moved off the centre.
        if (_pointer.DistanceTo(_centre) > 2)
            o.DrawLine(_centre, _pointer, Colors.White, 1f, antialiased: true);
        float angleStep = Mathf.Tau / Wedges;
        float wedgeLength = 110f;
        // Arc length at the icon radius. With 12 wedges, 0.524 × 110 ≈ 57.6 px, so the tile is
        // 28.8 px; wider wedges clamp to 42.
        float wedgeWidth = angleStep * wedgeLength;
        float tile = Math.Clamp(wedgeWidth * 0.5f, 26, 42);
        ClientContent content = Session.Content;
        Font labelFont = Fonts.UiMedium;

        float angle;
        for (int i = 0; i < count; i++)
        {
            RadialEntry e = _shown[i];
            if (e.Hidden) continue;
            angle = i * angleStep;
            Vector2 dir = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
            Vector2 tip = _centre + dir * (wedgeLength - 7);
            Rect2 cell = new(tip - new Vector2(tile, tile) / 2, new Vector2(tile, tile));
            bool hovered = i == _hover;
            // The edge brightens and the whole disc grows a little on hover.
            if (hovered) cell = cell.Grow(2);
            Color tint = _shown[i].Disabled ? new Color(0.5f, 0.48f, 0.46f, 0.8f) : Colors.White;
            SlotLook look = _shown[i].Look ?? new(_shown[i].Label, [], _shown[i].Glyph, -1, _shown[i].Active, !_shown[i].Disabled);
            // The dark backing box is drawn only when at least one icon resolves to a texture.
            if (look.Icons.Any(i => i.Length > 0 && content?.Textures.Get(i) != null))
                o.DrawStyleBox(Styles.Box(new Color(0, 0, 0, 0.45f), 5, hovered ? Palette.Accent : Palette.Line, 1), cell.Grow(2));
            SlotArt.DrawIcon(o, content, look, cell, tint, _shown[i].Disabled ? Palette.TextMuted : hovered ? Palette.AccentBright : Palette.Accent);
            if (look.Uses >= 0) SlotArt.DrawBadge(o, look.Uses.ToString(), cell.Grow(3), look.Uses == 0 ? Palette.Danger : Palette.Text, 11);
            if (_shown[i].Open != null)
                DrawChevron(o, _centre + dir * (Outer - 9f), angle, hovered ? Palette.AccentBright : Palette.AccentDim);
            if (_shown[i].Active) o.DrawCircle(cell.Position + new Vector2(cell.Size.X - 1, 1), 3.5f, Palette.Success);

            string label = Fit(labelFont, _shown[i].Label, wedgeWidth - 10, 11);
            Vector2 ext = labelFont.GetStringSize(label, HorizontalAlignment.Left, -1, 11);
            Vector2 pos = new(tip.X - ext.X / 2, cell.End.Y + 12);
            o.DrawStringOutline(labelFont, pos, label, fontSize: 11, size: 3, modulate: new Color(0, 0, 0, 0.7f));
            o.DrawString(labelFont, pos, label, fontSize: 11, modulate: _shown[i].Disabled ? Palette.TextMuted : hovered ? Palette.AccentBright : Palette.TextSecondary);
        }

        RadialMenu.Ring depthRing = _stack.Count > 0 ? _stack[^1] : null;
        string centreTitle = depthRing?.Title ?? "", centreDetail;
        Color centreTextColor = Palette.TextMuted;
        if (_hover >= 0 && _hover < count)
        {
            RadialEntry e = _shown[_hover];
            centreTitle = e.Label;
            centreDetail = e.Detail.Length > 0 ? e.Detail : e.Open != null ? "Open" : "";
            if (e.Disabled) centreTextColor = Palette.Danger;
            else if (e.Active) centreTextColor = Palette.Success;
        }
        else centreDetail = _stack.Count > 1 ? "Back" : "Close";
        // On the root ring with no wedge hovered, the target item's art takes the place of the
        // title.
        if (_stack.Count == 1 && _hover < 0 && content != null && TargetItemArt is { } art)
        {
            Rect2 icon = new(_centre + new Vector2(-32, -42), new Vector2(64, 64));
            ClassicItemArt.DrawIcon(o, ClassicAssets.For(content), art, icon, Colors.White);
            if (ClassicItemArt.CountOf(art) > 1) SlotArt.DrawBadge(o, art.Stack.ToString(), icon, null, 12);
        }
        else DrawCentred(o, Fonts.UiBold, centreTitle, _centre + new Vector2(0, -2), 13, Palette.Text, 90, 2);
        DrawCentred(o, Fonts.UiMedium, centreDetail, _centre + new Vector2(0, 26), 10, _hover == -2 ? Palette.AccentBright : centreTextColor, 90, 1);

        string breadcrumb = string.Join("  ›  ", _stack.Select(s => s.Title));
        Font crumbFont = Fonts.Display;
        Vector2 crumbSize = crumbFont.GetStringSize(breadcrumb, HorizontalAlignment.Left, -1, 15);
        Vector2 crumbPos = new(_centre.X - crumbSize.X / 2, _centre.Y - Outer - 26);
        o.DrawStringOutline(crumbFont, crumbPos, breadcrumb, fontSize: 15, size: 5, modulate: new Color(0, 0, 0, 0.75f));
        o.DrawString(crumbFont, crumbPos, breadcrumb, fontSize: 15, modulate: Palette.AccentBright);

        // The hint follows the mode: item context, assigning to a slot, slots that can be dragged,
        // or a plain ring.
        string hint = ItemContext ? "Release over a command or click to choose"
            : _assign != null ? "Click to put it on the slot · right-click to go back"
            : _shown.Any(x => x.Slot != null) ? "Click to use · drag onto the action bar · right-click to go back"
            : "Click to choose · right-click to go back";
        Font hintFont = Fonts.Ui;
        Vector2 hintSize = hintFont.GetStringSize(hint, HorizontalAlignment.Left, -1, 11);
        Vector2 hintPos = new(_centre.X - hintSize.X / 2, _centre.Y + Outer + 38);
        o.DrawStyleBox(Styles.Box(Palette.Bg0 with { A = 0.72f }, 11, Palette.Line, 1), new Rect2(hintPos + new Vector2(-12, -15), new Vector2(hintSize.X + 24, 22)));
        o.DrawString(hintFont, hintPos, hint, fontSize: 11, modulate: Palette.TextSecondary);
    }

    private static void DrawChevron(Control o, Vector2 at, float angle, Color color)
    {
        Vector2 outward = new(Mathf.Sin(angle), -Mathf.Cos(angle));
        Vector2 across = new(-outward.Y, outward.X);
        o.DrawPolyline(new[] { at - outward * 2.5f + across * 4, at + outward * 2.5f, at - outward * 2.5f - across * 4 }, color, 1.6f, antialiased: true);
    }
}
