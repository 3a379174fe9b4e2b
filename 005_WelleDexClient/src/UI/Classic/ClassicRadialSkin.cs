using System.Linq;
using Godot;
using WelleDex.Client.UI.Classic.Sheets;

namespace WelleDex.Client.UI.Classic
{
    /// <summary>The radial layout on the classic skin: the `gui_ra_*` parts, 8 slots, each on a disc
    /// at a hook around the centre.</summary>
    public sealed class ClassicRadialSkin : RadialMenu.ISkin
    {
        private readonly ClassicContext _ctx;
        private GuiModel _menu, _disc, _bigDisc, _ring, _more, _portrait, _band;

        /// <summary>Eight like the layout's nodes.</summary>
        public int Slots => 8;

        private ClassicRadialSkin(ClassicContext ctx) => _ctx = ctx;

        /// <summary>Install on every RadialMenu under hud (called again as the hud fills).</summary>
        public static ClassicRadialSkin Install(ClassicContext ctx)
        {
            // A single skin instance is shared by every menu found now; calling Install again
            // reaches menus added since, each time with a fresh instance.
            var skin = new ClassicRadialSkin(ctx);
            foreach (var m in ctx.Hud.GetChildren(false).OfType<RadialMenu>())
                m.Skin = skin;
            return skin;
        }

        public void Selected() => ClassicSounds.Play(_ctx.Assets, "gui_radial_slect");

        public bool Prompt(string message, string text, System.Action<string> ok)
        {
            var p = ClassicPopup.Edit(_ctx.Hud, _ctx.Assets, message, text,
                line => { ClassicSounds.Play(_ctx.Assets, "gui_quick_add"); ok(line); }, null, 1024);
            if (p == null) return false;
            // The OK button is silenced because the confirm callback already plays the quick-add
            // sound, so confirming plays one sound, not two.
            if (p.Panel.Get<GuiButton>("OkButton") is { } ok2) ok2.ClickSound = "";
            if (p.Panel.GetChildren(false).OfType<LineEdit>().FirstOrDefault() is { } edit)
                ClassicQuickbarText.FitToWidth(edit);
            return true;
        }

        public bool Describe(BarSlot slot, SlotLook look) =>
            ClassicDescription.Show(_ctx, slot, look);

        private void Load()
        {
            // Models are fetched on the first draw rather than at install.
            if (_menu != null) return;
            var a = _ctx.Assets;
            _menu = a.Model("gui_ra_menu");
            _disc = a.Model("gui_ra_circle56");
            _bigDisc = a.Model("gui_ra_circle112");
            _ring = a.Model("gui_ra_clearring");
            _more = a.Model("gui_ra_more");
            _portrait = a.Model("gui_ra_portrait");
            _band = a.Model("gui_radialband");
        }

        // The node's own transform gives each slot's hook; without the layout, a circle of radius 100.
        private Vector2 Hook(int i) => _menu?.Node($"{i}hook")
            ?? new Vector2(Mathf.Sin(i * Mathf.Tau / Slots), -Mathf.Cos(i * Mathf.Tau / Slots)) * 100f;

        public void Draw(Control canvas, RadialMenu menu)
        {
            Load();
            var a = _ctx.Assets;
            var content = _ctx.Session.Content;
            var font = a.Font(ClassicChatStyle.FontName);

            // Rounded so the centre art and the discs land on whole pixels.
            var centre = menu.Centre.Round();
            // The target's own portrait in the middle under the root's radial; self keeps a clear hub,
            // and an item on the pointer is that one's art instead.
            if (menu.Path.Count == 1 && menu.TargetItemArt is { } art)
            {
                // Item art is tested first, so an item on the pointer wins over the portrait.
                var size = ClassicItemArt.IconSize(a, art);
                var rect = new Rect2((centre - size / 2f).Round(), size);
                ClassicItemArt.DrawIcon(canvas, a, art, rect, Colors.White);
                ClassicItemArt.DrawCount(canvas, a, ClassicItemArt.CountOf(art), rect);
            }
            else if (menu.Path.Count == 1 && !menu.IsSelf
                     && menu.TargetPortrait is { } ptp && ptp.Length > 0
                     && a.Texture(ptp + "m") is { } portrait)
            {
                var size = _portrait?.Bounds.Size ?? new Vector2(64, 100);
                // Only the top 0.781 of the texture's height is sampled, e.g. 100 of 128 rows.
                var uv = new Rect2(0, 0, portrait.GetWidth(), portrait.GetHeight() * 0.781f);
                var rect = new Rect2(centre - size / 2f, size);
                // A backdrop behind the face, one pixel larger all round, and the face tinted when hovered.
                canvas.DrawRect(rect.Grow(1), Colors.Black);
                canvas.DrawTextureRectRegion(portrait, rect, uv, menu.Hovered == -2 ? GuiDraw.Hilite : Colors.White);
            }
            if (menu.Path.Count == 1 && menu.ParentEntry is { Hidden: false } && _bigDisc != null)
                GuiDraw.Model(canvas, a, _bigDisc.Rest, centre, Colors.White);
            // The band goes down before the entries so the slots sit over it.
            DrawBand(canvas, centre, menu.Pointer);

            // The back entry in the centre, at the slots' own size.
            var up = menu.ParentEntry;
            if (up is { Hidden: false })
                DrawEntry(canvas, up, centre, 32f, false);

            var shown = menu.Shown;
            // At most Slots entries are drawn; any beyond the eighth are never shown.
            for (int i = 0; i < shown.Count && i < Slots; i++)
            {
                var at = centre + Hook(i);
                var e = shown[i];
                bool hover = i == menu.Hovered;
                // The match is on the exact label "More" with no sub-level and no look of its own;
                // such an entry gets the more piece instead of a disc.
                if (e.Label == "More" && e.Open == null && e.Look == null && _more != null)
                    GuiDraw.Model(canvas, a, _more.Rest, at, hover ? GuiDraw.Hilite : Colors.White);
                else if (!e.Hidden)
                {
                    DrawEntry(canvas, e, at, 32f, hover);
                    // A sub-level is marked by the `gui_ra_more` piece, turned to the slot's angle at its
                    // `submenu` node, or further out along the hook without the layout.
                    if (e.Open != null && _more != null)
                    {
                        // The rotation is 45 degrees per slot (Tau / 8); the transform must be
                        // reset right after, or every later draw would inherit it.
                        canvas.DrawSetTransform(centre + (_menu?.Node($"{i}submenu") ?? Hook(i) * 1.55f),
                            i * Mathf.Tau / Slots);
                        GuiDraw.Model(canvas, a, _more.Rest, Vector2.Zero, Colors.White);
                        canvas.DrawSetTransform(Vector2.Zero, 0);
                    }
                    // The hovered entry's preview: its children in small circles around it.
                    if (hover && menu.Preview.Count > 0)
                        for (int k = 0; k < System.Math.Min(8, menu.Preview.Count); k++)
                        {
                            var p = menu.Preview[k];
                            if (p.Hidden) continue;
                            // Children sit at 0.3 of the hook, e.g. 30px out on the fallback
                            // circle of 100.
                            var at2 = at + Hook(k) * 0.3f;
                            canvas.DrawArc(at2, 10.5f, 0, Mathf.Tau, 24, Colors.White, 1, true);
                            DrawEntry(canvas, p, at2, 18, false, disc: false);
                        }
                }
            }

            // The hovered entry's own name, out along its hook and kept on screen.
            if (menu.Hovered is >= 0 && menu.Hovered < shown.Count && !shown[menu.Hovered].Hidden)
            {
                var label = shown[menu.Hovered].Label;
                var along = Hook(menu.Hovered).Normalized();
                var pos = centre + Hook(menu.Hovered) * 1.65f;
                // Entries to the left (x below -0.2) end the text at the point, those to the right
                // start there, and near-vertical ones centre it. Hook 0 is (0, -100), so its label
                // is centred.
                pos.X -= along.X < -0.2f ? font.Measure(label) : along.X > 0.2f ? 0 : font.Measure(label) / 2f;
                pos.Y -= font.Height / 2f;
                var vp = canvas.GetViewportRect().Size;
                // The Max keeps the upper bound at least 2, as Math.Clamp throws when max is below
                // min, e.g. a label wider than the viewport.
                pos.X = System.Math.Clamp(pos.X, 2, System.Math.Max(2, vp.X - font.Measure(label) - 3));
                pos.Y = System.Math.Clamp(pos.Y, 2, System.Math.Max(2, vp.Y - font.Height - 3));
                Shadowed(canvas, font, pos, label, Colors.Yellow);
            }
        }

        private void DrawEntry(Control canvas, RadialEntry e, Vector2 at, float size, bool hover, bool disc = true)
        {
            var content = _ctx.Session.Content;
            if (disc && _disc != null) GuiDraw.Model(canvas, _ctx.Assets, _disc.Rest, at, Colors.White);
            // A macro row is a black square plate: no art of its own to ask for.
            if (e.Slot?.Kind == "macro")
            {
                canvas.DrawRect(new Rect2((at - Vector2.One * 16).Round(), Vector2.One * 32), Colors.Black);
                return;
            }
            var look = e.Look ?? new SlotLook(e.Label, System.Array.Empty<string>(),
                e.Glyph, -1, e.Active, !e.Disabled, "", "");
            var arts = ClassicIcons.For(content, look, e.Slot);
            if (arts.Length == 0 && ClassicIcons.ForGlyph(content, e.Glyph) is { } glyph) arts = new[] { glyph };
            // A disabled entry is dimmed.
            var modulate = e.Disabled ? new Color(0.4f, 0.4f, 0.4f) : hover ? GuiDraw.Hilite : Colors.White;
            ClassicIcons.Draw(canvas, content, look, arts, new Rect2(at - Vector2.One * size / 2f, Vector2.One * size), modulate);
            // The ring: white on hover, green on a setting that is on.
            if (disc && (hover || e.Active) && _ring != null)
                GuiDraw.Model(canvas, _ctx.Assets, _ring.Rest, at, hover ? Colors.White : new Color(0.5f, 1f, 0.5f));
        }

        // The pointer's own band: the rubber band mesh stretched from the centre to the pointer along
        // its uv, the other meshes placed at the pointer and turned towards it.
        private void DrawBand(Control canvas, Vector2 centre, Vector2 pointer)
        {
            var delta = pointer - centre;
            // Under 2px the direction would come from a near-zero vector, so no band is drawn.
            if (delta.LengthSquared() < 4f || _band == null) return;
            var dir = delta.Normalized();
            var side = dir.Orthogonal();
            foreach (var mesh in _band.Rest.Meshes)
            {
                if (_ctx.Assets.Texture(mesh.Texture) is not { } tex) continue;
                Vector2[] points;
                if (mesh.Node.Equals("RubberBand", System.StringComparison.OrdinalIgnoreCase))
                {
                    // The uv's x, rescaled to 0..1, sets how far along centre-to-pointer a vertex
                    // sits: with u from 0.25 to 0.75, a vertex at 0.5 lands halfway.
                    float u0 = mesh.Uvs.Min(p => p.X), u1 = mesh.Uvs.Max(p => p.X);
                    points = mesh.Points.Select((p, i) =>
                        centre + delta * ((mesh.Uvs[i].X - u0) / (u1 - u0)) + side * p.Y).ToArray();
                }
                else points = mesh.Points.Select(p => pointer + dir * p.X + side * p.Y).ToArray();
                RenderingServer.CanvasItemAddTriangleArray(canvas.GetCanvasItem(),
                    mesh.Indices, points, points.Select(_ => Colors.White).ToArray(), mesh.Uvs, null, null, tex.GetRid());
            }
        }

        private static void Shadowed(CanvasItem ci, GuiFont font, Vector2 at, string text, Color color)
        {
            // The text and its 1px shadow are both rounded, and the shadow is drawn first so the
            // text stays on top.
            at = at.Round();
            font.Draw(ci, at + new Vector2(1, 1), text, Colors.Black);
            font.Draw(ci, at, text, color);
        }
    }
}
