/*
 * Shows a centred rest-timer panel on the HUD while the PlayerFx under the main node reports an
 * active rest. The panel has a bar filled to that rest progress and a cancel button that sends a
 * "clear-actions" request to the session. Attach builds the panel and switches PlayerFx into
 * classic rest mode; Detach switches it back and frees the panel. Each frame while a rest runs,
 * the panel re-centres and redraws its fill.
 */
using System.Linq;
using Godot;
using WelleDex.Client.UI.Classic.Sheets;

namespace WelleDex.Client.UI.Classic;

/// <summary>The classic rest timer: the pnl_plrtimedevnt panel with its
/// title, a fill bar and a cancel button.</summary>
public partial class ClassicRest : Control {
    public static ClassicRest Current { get; private set; }
    public ClassicContext Ctx;
    public PlayerFx Fx;
    public GuiPanel Panel { get; private set; }

    public float Progress => Fx.RestProgress;

    RestFill _fill;

    /// <summary>
    /// Without a PlayerFx child nothing is added, and Current keeps its previous value.
    /// </summary>
    public static void Attach(ClassicContext ctx) {
        var fx = ctx.Main.GetChildren()
            .OfType<PlayerFx>().FirstOrDefault();
        if (fx == null) return;
        var r = new ClassicRest { Ctx = ctx, Fx = fx, Name = "ClassicRest" };
        ctx.Hud.AddChild(r);
        Current = r;
        fx.UseClassicRest(true);
        }

    public static void Detach() {
        if (Current is { } r && GodotObject.IsInstanceValid(r)) {
            // Fx may already be freed, so it is checked before classic rest mode is turned off.
            if (GodotObject.IsInstanceValid(r.Fx)) r.Fx.UseClassicRest(false);
            r.QueueFree();
            }
        Current = null;
        }

    public override void _Ready() {
        MouseFilter = MouseFilterEnum.Ignore;
        Panel = GuiPanel.FromModel(Ctx.Assets, "pnl_plrtimedevnt");
        AddChild(Panel);
        Size = Panel.Size;
        // The fixed 3,3 122x34 box is used when the model lacks the text nodes.
        var text = SheetKit.NodeBox(Panel.Frame, "text0", "text1") ?? new Rect2(3, 3, 122, 34);
        SheetKit.Text(Panel, Ctx.Assets, text, Ctx.Assets.Tlk(66925),
            "fnt_galahad14", null, 0.5f, 0.5f);
        var cancel = GuiButton.Create(Ctx.Assets, "ctl_btn_x", "", "");
        cancel.PlaceOrigin(Panel.Node("CancelButton") ?? new Vector2(109, 58));
        cancel.SetMeta("classic_hover", "Cancel rest");
        cancel.Pressed += () => Ctx.Session.Request("clear-actions", null);
        Panel.AddChild(cancel);
        Panel.Register("CancelButton", cancel);
        var top = Panel.Node("Status") ?? new Vector2(4, 42);   // the bar's box
        // The bar runs from the Status point to the cancel button's left edge and is 3 pixels
        // shorter than the button.
        _fill = new RestFill { Assets = Ctx.Assets, Position = top,
            Size = new Vector2(cancel.Position.X - top.X, cancel.Size.Y - 3),
            MouseFilter = MouseFilterEnum.Ignore };
        Panel.AddChild(_fill);
        Visible = Fx.RestActive;
        Place();
        }

    void Place() {
        // Puts the model origin at the viewport centre on whole pixels; a 1280x720 viewport with
        // origin (64,40) gives (576,320).
        Position = (GetViewportRect().Size / 2 - Panel.ModelOrigin).Round();
        }

    /// <summary>The rest bar's fill: the bar model's texture, cut to its UV
    /// box and drawn across <see cref="Fraction"/> of the width.</summary>
    partial class RestFill : Control {
        public ClassicAssets Assets;
        public float Fraction;

        public override void _Draw() {
            if (Fraction <= 0) return;
            var mesh = Assets.Model("ctl_timedevntbar")?.Rest.Meshes
                .FirstOrDefault();
            if (mesh == null) return;
            var tex = Assets.Texture(mesh.Texture);
            if (tex == null) return;
            // The UV bounding box over all vertices picks the texture region; UVs (0,0.5) to
            // (1,0.75) on a 256x64 texture give source (0,32) size 256x16.
            var min = mesh.Uvs.Aggregate(new Vector2(float.MaxValue, float.MaxValue), (a, b) => a.Min(b));
            var max = mesh.Uvs.Aggregate(new Vector2(float.MinValue, float.MinValue), (a, b) => a.Max(b));
            var src = new Rect2(min * tex.GetSize(), (max - min) * tex.GetSize());
            DrawTextureRectRegion(tex, new Rect2(Vector2.Zero,
                new Vector2(Size.X * Fraction, Size.Y)), src);
            }
        }

    /// <summary>
    /// Hidden panels skip re-centring and redrawing until a rest starts.
    /// </summary>
    public override void _Process(double delta) {
        Visible = Fx.RestActive;
        if (!Visible) return;
        Place();
        _fill.Fraction = Fx.RestProgress;
        _fill.QueueRedraw();
        }
    }
