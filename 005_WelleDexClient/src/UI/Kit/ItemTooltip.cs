using System.Collections.Generic;
using Godot;
using WelleDex.Client.Views;

namespace WelleDex.Client.UI.Kit;

// The tooltip for an item, read off its static item data (see ItemInfo).
//
// It is shared between two places that should agree: your own inventory and a container.
// The shared part is the header and footer; `Content` is that part, for when a caller
// wants to put it somewhere else.
//
// A `null` item info means nothing beyond the name and icon is known.
//
// The text is kept within ~`Width` px: a tooltip that wraps across the whole screen is
// unreadable.
public static class ItemTooltip
{
    // What a given container/vendor adds on top of the item itself. All fields are optional.
    public sealed class Extra
    {
        public int Price = -1;          // a price line of our own; -1 for none
        public string PriceLabel;       // ... and what it is a price *for*
        public bool PriceBad;
        public string Note;             // a warning line ("This container is locked.")
        public Color? NoteColor;
        public string Hint;             // a quiet footer line
    }

    private const int Width = 310;

    /// The whole thing, in a titled card, ready to pass to `Manager.Show`.
    public static Control Build(ItemEntry item, ClientContent content, Extra extra = null)
        => TooltipCard.Wrap(Content(item, content, extra));

    /// <summary>
    /// The header, the facts and the footer, with no panel of its own - for the cases that
    /// have one already.
    /// </summary>
    public static Control Content(ItemEntry item, ClientContent content, Extra extra = null)
    {
        // Info may be null, in which case only the header and footer can be built; the early
        // return below relies on this.
        var info = item.Info;

        var root = Ui.VBox(8);
        // The minimum width keeps the card at least Width px wide, even for a short name.
        root.CustomMinimumSize = new Vector2(Width, 0);
        // Ignore lets the mouse pass through, so the tooltip never takes input from what lies
        // under it.
        root.MouseFilter = Control.MouseFilterEnum.Ignore;

        var header = Ui.HBox(12);
        root.AddChild(header);

        var slot = new PanelContainer
        {
            CustomMinimumSize = new Vector2(54, 54),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        var slotStyle = Styles.Slot();
        var tint = ItemUi.RarityTint(item);
        // Color is a struct, so t is a copy: the 0.7 alpha changes only this border, not the tint
        // ItemUi hands out.
        if (tint is { } t)
        {
            t.A = 0.7f;
            slotStyle.BorderColor = t;
        }
        slot.AddThemeStyleboxOverride("panel", slotStyle);
        // With no content there is no icon, but the slot still takes its 54x54 so the header keeps
        // its shape.
        if (content is not null)
        {
            slot.AddChild(UiTheme.Icon(content, item.Icon, 1, 46));
        }
        header.AddChild(slot);

        var titles = Ui.VBox(2);
        titles.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        titles.Alignment = BoxContainer.AlignmentMode.Center;
        header.AddChild(titles);

        // 244 = Width 310 - the 54 px slot - the header's 12 px separation.
        titles.AddChild(ItemUi.NameLabel(item, size: 17, width: 244));

        var tags = new List<string>();
        var type = info?.Type;
        if (type is { Length: > 0 })
        {
            // Say what *kind* of armour, where we have one.
            tags.Add(info.HasArmor && info.ArmorWeight is { Length: > 0 } w && w != "Shield"
                ? w + " " + type.ToLowerInvariant()
                : type);
        }
        // A single item gets no stack tag. Example: Stack 7 with MaxStack 10 shows "Stack 7 / 10".
        // An unknown or 1 max shows "Stack 7".
        if (item.Stack > 1)
        {
            // `x301` means nothing on its own - say what the stack maxes out at.
            tags.Add(info?.MaxStack > 1 ? $"Stack {item.Stack} / {info.MaxStack}" : $"Stack {item.Stack}");
        }
        if (tags.Count > 0)
        {
            titles.AddChild(Ui.Text(string.Join("  ·  ", tags), Ui.TextStyle.Caption));
        }

        // The row is only made when at least one pill goes in it, so no empty row is added.
        if ((info?.Plot == true) || !item.Identified)
        {
            var lineage = Ui.HBox(6);
            if (info?.Plot == true)
            {
                lineage.AddChild(Tag("PLOT", Palette.Plot));
            }
            if (!item.Identified)
            {
                lineage.AddChild(Tag("UNIDENTIFIED", Palette.TextSecondary));
            }
            titles.AddChild(lineage);
        }

        if (info is null)
        {
            // Name and icon are all there is. Still worth a footer.
            AddFooter(root, item, null, extra);
            return root;
        }

        // Damage takes precedence: an item with a damage line never shows its AC. AC < 0 means no
        // armour block.
        if (info.Damage.Length > 0)
        {
            root.AddChild(Rule());
            var damage = Ui.HBox(12);
            damage.AddChild(Ui.Text(info.Damage, Ui.TextStyle.Number, Palette.Text, 24));
            var typed = Ui.VBox(0);
            typed.Alignment = BoxContainer.AlignmentMode.Center;
            typed.AddChild(Ui.Text(info.DamageType.Length > 0 ? info.DamageType + " damage" : "Damage", Ui.TextStyle.Small, Palette.Text));
            if (info.Critical.Length > 0)
            {
                typed.AddChild(Ui.Text($"Critical {info.Critical}", Ui.TextStyle.Caption, Palette.TextSecondary));
            }
            damage.AddChild(typed);
            root.AddChild(damage);
        }
        else if (info.AC >= 0)
        {
            root.AddChild(Rule());
            var armour = Ui.HBox(12);
            armour.AddChild(Ui.Text(info.AC.ToString(), Ui.TextStyle.Number, Palette.Text, 26));
            var ac = Ui.VBox(0);
            ac.Alignment = BoxContainer.AlignmentMode.Center;
            ac.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            ac.AddChild(Ui.Text("Armour Class", Ui.TextStyle.Small, Palette.Text));
            if (info.HasArmor)
            {
                var bits = new List<string>();
                // A negative MaxDex means no cap, so the item shows no line for it.
                if (info.MaxDex >= 0)
                {
                    bits.Add($"Max Dex +{info.MaxDex}");
                }
                if (info.CheckPenalty != 0)
                {
                    // Positive values get "+"; negative values get U+2212 rather than a hyphen,
                    // e.g. -6 shows "Check −6". Zero is skipped above.
                    bits.Add($"Check {info.CheckPenalty:+0;−0}");
                }
                if (info.SpellFailure > 0)
                {
                    bits.Add($"Spell failure {info.SpellFailure}%");
                }
                if (bits.Count > 0)
                {
                    var line = Ui.Text(string.Join("  ·  ", bits), Ui.TextStyle.Caption, Palette.TextSecondary);
                    line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                    line.CustomMinimumSize = new Vector2(240, 0);
                    ac.AddChild(line);
                }
            }
            armour.AddChild(ac);
            root.AddChild(armour);
        }

        // An unidentified item never lists its Properties, even when they are present.
        if (!item.Identified)
        {
            // Say it, rather than letting an empty tooltip look like a bug.
            root.AddChild(Rule());
            var unknown = Ui.Text("Its properties are unknown until it is identified.", Ui.TextStyle.ReadingItalic, Palette.TextSecondary, 16);
            unknown.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            unknown.CustomMinimumSize = new Vector2(Width, 0);
            root.AddChild(unknown);
        }
        else if (info.Properties.Count > 0)
        {
            root.AddChild(Rule());
            var lines = Ui.VBox(3);
            foreach (var line in info.Properties)
            {
                // A bad line is always Danger. Other lines are Magic only on magic items or
                // consumables.
                var colour = line.Bad
                    ? Palette.Danger
                    : ItemUi.IsMagic(item) || info.Category == "consumable" ? Palette.Magic : Palette.Text;
                lines.AddChild(Bullet(line.Text + (line.Temporary ? "  (temporary)" : ""), colour));
            }
            root.AddChild(lines);
        }

        // Negative Charges means the item has none to show. Zero charges is shown in Danger.
        if (info.Charges >= 0)
        {
            root.AddChild(Ui.Stat("Charges", info.Charges.ToString(), info.Charges == 0 ? Palette.Danger : Palette.Text));
        }

        if (info.Requirements.Count > 0)
        {
            var needs = Ui.VBox(2);
            var head = Ui.Text("REQUIRES", Ui.TextStyle.Caption, Palette.TextMuted);
            head.AddThemeFontOverride("font", Fonts.UiBold);
            needs.AddChild(head);
            foreach (var line in info.Requirements)
            {
                // Unmet requirements are drawn in Danger so they stand out from the met ones.
                var row = Ui.Text(line.Text, Ui.TextStyle.Small, line.Met ? Palette.TextSecondary : Palette.Danger);
                row.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                row.CustomMinimumSize = new Vector2(Width, 0);
                needs.AddChild(row);
            }
            root.AddChild(needs);
        }

        if (info.Stolen)
        {
            root.AddChild(Ui.Text("Stolen", Ui.TextStyle.Small, Palette.Warning));
        }
        if (info.Cursed)
        {
            root.AddChild(Ui.Text("Cursed: it cannot be dropped or sold", Ui.TextStyle.Small, Palette.Danger));
        }

        AddFooter(root, item, info, extra);
        return root;
    }

    /// <summary>The price and the per-place notes after the item's own facts.</summary>
    private static void AddFooter(VBoxContainer root, ItemEntry item, ItemInfo info, Extra extra)
    {
        root.AddChild(Rule());

        var facts = Ui.HBox(8);
        if (info != null)
        {
            facts.AddChild(Ui.Text(ItemText.Weight(info.Weight), Ui.TextStyle.Caption));
        }
        facts.AddChild(Ui.Spacer());
        // When info is null the price gets -1, the same "none" value Extra.Price uses.
        facts.AddChild(ItemUi.Price(info?.Value ?? -1, Palette.AccentBright));
        root.AddChild(facts);

        // Without extra, the footer is just the rule plus weight and price.
        if (extra is null)
        {
            return;
        }

        // The badge depends on PriceLabel, not Price. A Price with no label is never shown, and
        // PriceBad only colours a shown price.
        if (extra.PriceLabel is { } label)
        {
            // A container's asking price.
            var badge = new PanelContainer
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            badge.AddThemeStyleboxOverride("panel", Styles.Box(new Color(1, 1, 1, 0.04f), Palette.RadiusSmall, Palette.Line));
            var inner = Ui.HBox(8);
            inner.AddChild(Ui.Text(label, Ui.TextStyle.Small, Palette.Text));
            inner.AddChild(Ui.Spacer());
            if (extra.Price >= 0)
            {
                inner.AddChild(ItemUi.Price(extra.Price, extra.PriceBad ? Palette.Danger : Palette.AccentBright));
            }
            badge.AddChild(inner);
            root.AddChild(badge);
        }
        if (extra.Note is { } note)
        {
            // A null NoteColor falls back to Warning.
            var warning = Ui.Text(note, Ui.TextStyle.Caption, extra.NoteColor ?? Palette.Warning);
            warning.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            warning.CustomMinimumSize = new Vector2(Width, 0);
            root.AddChild(warning);
        }
        if (extra.Hint is { } hint)
        {
            var line = Ui.Text(hint, Ui.TextStyle.Caption, Palette.TextMuted);
            line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            line.CustomMinimumSize = new Vector2(Width, 0);
            root.AddChild(line);
        }
    }

    private static Control Rule()
        => new Divider { Color = Palette.LineStrong, Fade = Divider.FadeMode.End, CustomMinimumSize = new Vector2(0, 1) };

    /// A small bullet + a line of text for one property / modifier.
    private static Control Bullet(string text, Color color)
    {
        var row = Ui.HBox(7);
        row.MouseFilter = Control.MouseFilterEnum.Ignore;
        // `with` copies the colour, so the caller's colour keeps its alpha.
        var dot = Ui.Text("◆", Ui.TextStyle.Small, color with { A = 0.7f }, 8);
        // The bullet has to sit on the text's *first* line: a plain HBox centres it, so a
        // wrapping line pushes the dot down to the middle of its second.
        dot.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        // ShrinkBegin pins the dot's 18 px box to the row's top, and centring within that box
        // lines the dot up with the first line.
        dot.CustomMinimumSize = new Vector2(8, 18);
        dot.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(dot);
        var label = Ui.Text(text, Ui.TextStyle.Small, color);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Fixed, not `Width`: leave room for the bullet and the row's separation.
        label.CustomMinimumSize = new Vector2(Width - 15, 0);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(label);
        return row;
    }

    /// A tiny shouty pill ("PLOT", "UNIDENTIFIED"). Public so a container's row can carry one too.
    public static Control Tag(string text, Color color)
    {
        var pill = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
        };
        pill.AddThemeStyleboxOverride("panel",
            Styles.Box(color with { A = 0.12f }, 4, color with { A = 0.45f }, padX: 6, padY: 1));
        var label = Ui.Text(text, Ui.TextStyle.Caption, color, 10);
        label.AddThemeFontOverride("font", Fonts.UiBold);
        pill.AddChild(label);
        return pill;
    }
}
