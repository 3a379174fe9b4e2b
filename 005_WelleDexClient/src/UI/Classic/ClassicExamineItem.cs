/*
 * Fills and shows an item-examine panel from session notifications. Build loads the layout, wires
 * the close and identify buttons, and subscribes OnNotify to the session, dropping the
 * subscription when the node leaves the tree. OnNotify keeps only examine messages whose kind is
 * item, hides the general examine view and hands the JSON to Show. Show records the item id,
 * rebuilds the icon and text lines, then opens or refreshes the window. The button handler reads
 * the _item that Show last stored, so Identify always targets the item currently shown.
 */
using System;
using System.Linq;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// pnl_exam_item shown for an examine reply of kind `item`: the item name,
/// its picture, type/damage/AC/weight/value lines, the properties or an
/// unidentified note, the requirements and the description, every line in
/// galahad14. CloseButton closes the panel, IdentifyButton identifies the item.
/// </summary>
public partial class ClassicExamineItem : ClassicWindow
{
    public ClassicItems Items;

    private GuiLabel      _name;
    private GuiList       _text;
    private GuiButton     _identify;
    private ClassicItemArt.ItemPicture _icon;
    private uint    _item;
    private Vector2 _iconCentre;
    private bool    _identified = true;

    protected override GuiPanel Build()
    {
        Anchor = LayoutPreset.Center;
        GuiPanel p = GuiPanel.FromLayout(Assets, "examine_item")
                     ?? GuiPanel.FromModel(Assets, "pnl_exam_item");
        _name     = p.Get<GuiLabel>("Name");
        // Widens the label so its left margin is mirrored on the right: a 300-wide panel with the
        // label at x 20 gives a width of 260.
        if (_name is not null)
            _name.Size = new Vector2(p.Size.X - _name.Position.X * 2, _name.Size.Y);
                _text     = p.Get<GuiList>("Description");
        _text?.UseClassicScrollBar();
        _identify = p.Get<GuiButton>("IdentifyButton");
        _icon     = new ClassicItemArt.ItemPicture
        {
            Assets = Assets, MouseFilter = MouseFilterEnum.Ignore, Name = "Icon",
        };
        p.AddChild(_icon);
        // Uses the layout's Icon node as the centre point, falling back to (57, 130).
        _iconCentre = p.Node("Icon") ?? new Vector2(57, 130);
        p.ButtonPressed += tag =>
        {
            if (tag is "CloseButton") { Close(); return; }
            // The store is checked again here even though Show already disables the button when
            // identifying isn't possible.
            if (tag is "IdentifyButton"
                && Items.Store.CanIdentify(_item)) Items.Store.Identify(_item);
        };
        Ctx.Session.NotifyReceived += OnNotify;
        // Unsubscribing on exit keeps the session from calling back into a panel that has left the
        // tree.
        TreeExiting += () => Ctx.Session.NotifyReceived -= OnNotify;
        return p;
    }

    /// <summary>Which item is showing.</summary>
    public uint ItemId => _item;

    private void OnNotify(WelleDex.Net.NotifyMessage m)
    {
        if (m.Kind != "examine") return;
        using System.Text.Json.JsonDocument doc =
            System.Text.Json.JsonDocument.Parse(m.Json);
        System.Text.Json.JsonElement d = doc.RootElement;
        // A missing kind reads as an empty string, so the message is ignored.
        if ((d.TryGetProperty("kind", out var k) ? k.GetString() : "") != "item")
            return;
        Ctx.Examine.Visible = false;
        Show(d);
    }

    private void Show(System.Text.Json.JsonElement d)
    {
        // A reply without an object field leaves the id at 0.
        _item = d.TryGetProperty("object", out var o) ? o.GetUInt32() : 0;
        string name = d.GetProperty("name").GetString() ?? "";
        string[] icon = d.GetProperty("icon").EnumerateArray()
            .Select(i => i.GetString() ?? "").ToArray();
        ItemInfo info = d.TryGetProperty("info", out var inf)
            ? ItemInfo.From(inf) : null;
        // Only an explicit false marks the item unidentified; a missing flag counts as identified.
        _identified = !d.TryGetProperty("identified", out var idv)
                      || idv.GetBoolean();
        var entry = new ItemEntry(_item, NwnText.Strip(name), 0, 1, icon, -1, 0,
                                  _identified) { Info = info, RawName = name };
        if (_name is not null) _name.Text = entry.Name;
        _icon.Item = entry;
        _icon.Size = ClassicItemArt.IconSize(Assets, entry);
        // Centres the icon on _iconCentre: a 64x128 icon around (57, 130) lands at (25, 66).
        _icon.Position = (_iconCentre - _icon.Size / 2).Round();
        _icon.QueueRedraw();
        if (_text is not null)
        {
            _text.Clear();
            if (info is not null)
            {
                if (info.Type.Length > 0) Line(info.Type);
                if (info.Damage.Length > 0)
                    Line(("Damage: " + info.Damage + " "
                          + info.DamageType).TrimEnd());
                if (info.AC >= 0)    Line("Armor Class: " + info.AC);
                Line("Weight: " + ItemText.Weight(info.Weight)
                                  .Replace(" lb", "") + " lbs.");
                // A negative AC or Value means the line is skipped; N0 adds group separators, so
                // 12500 shows as 12,500.
                if (info.Value >= 0) Line(
                    $"Value: {info.Value:N0} gp");
                // Unidentified items hide their properties. Otherwise bad properties show red and
                // the rest blue.
                if (!_identified)
                    Line("Unidentified", new(0.6f, 0.7f, 1f, 1));
                else if (info.Properties.Count > 0)
                {
                    Line("");
                    Line("Properties:");
                    foreach (ItemLine l in info.Properties)
                        Line(l.Text, l.Bad ? new(1f, 0.4f, 0.35f, 1)
                                           : new(0.55f, 0.65f, 1f, 1));
                }
                // Met requirements use the default colour, and unmet ones use red.
                foreach (ItemLine l in info.Requirements)
                    Line(l.Text,
                         l.Met ? (Color?)null : new(1f, 0.4f, 0.35f, 1));
            }
            string desc = (d.GetProperty("description").GetString()
                           ?? "").Trim();
            if (desc.Length > 0)
            {
                Line("");
                // Carriage returns are dropped so each description line becomes its own list
                // entry.
                foreach (string ln in NwnText.Strip(desc)
                             .Replace("\r", "").Split('\n')) Line(ln);
            }
        }
        if (_identify is not null)
            _identify.Disabled = _identified
                                 || !Items.Store.CanIdentify(_item);
        if (Visible) Refresh();
        else Open();
    }

    /// <summary>
    /// Callers only reach this inside the _text null check, since _text is used without one.
    /// </summary>
    private void Line(string s, Color? c = null) =>
        _text.AddText(s, null, "fnt_galahad14", c, true);
}
