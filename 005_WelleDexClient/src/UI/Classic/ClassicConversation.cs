using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// The conversation box driven by the session's dialog messages. It shows the current line with the
/// speaker's portrait and name, and the numbered replies below it. Clicking a reply sends it. The box
/// closes when the conversation ends or the dialog is hidden.
/// </summary>
public partial class ClassicConversation : Control
{
    public ClassicContext Ctx = null!;

    /// <summary>The conversation box's minimum height, whatever text is in it.</summary>
    public const float MinHeight = 254;
    private ClassicAssets Assets => Ctx.Assets;
    private static float LinePitch => Settings.Current.Interface.HighResolutionFont ? 16 : 14;

    private DialogMessage? _m;
    private Texture2D? _portrait;

    // The box and portrait rects are the bounds of meshes in the `pnl_dialog` model. The name, entry and
    // reply positions come from its nodes. The wrap widths come from the `ctl_dialog_entry`/`ctl_dialog_reply` rests.
    private Rect2 _box;
    private Rect2 _portraitRect;
    private Rect2 _nameRect;
    private Vector2 _entryAt;
    private Vector2 _repliesAt;
    private float _entryWidth;          // entry text's wrap width (text1.x - text0.x)
    private float _repliesWidth;         // reply text's wrap width (text1.x - text0.x)
    private float _indexLeft;            // index's left edge: repliesAt.x + indextext0.x - text0.x
    private float _indexRight;           // index's right edge: repliesAt.x + indextext1.x - text0.x
    private Color _fill = new(0, 0, 0, 0.65f), _edge = new(1, 1, 1, 0.65f);

    public static readonly Color NameColor = Color.FromHtml("66b2ffff");
    public static readonly Color ReplyColor = Color.FromHtml("66b2ffff");
    /// <summary>Spoken text, white.</summary>
    public static readonly Color TextColor = Colors.White;

    private ClassicText _font = null!, _replyFont = null!, _nameFont = null!;
    // Glyph layers drawn over this window.
    private Control _textLayer = null!, _nameLayer = null!;
    // Laid out for the current dialogue: the speaker and the (wrapped) spoken text, plus the id,
    // vertical span and wrapped text of each reply. _entryLines is how many lines the spoken text wraps to.
    private List<ClassicText.Piece> _name = new(), _entry = [];
    private readonly List<(int Id, float Top, float Bottom, List<ClassicText.Piece> T)> _replies = [];
    private float _entryLines;
    private int _hover = -1;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        Measure();
        _textLayer = _font.CreateLayer(this, DrawText);
        _nameLayer = _nameFont.CreateLayer(this, ci =>
        {
            if (_m == null) return;
            // Centres the name line in the name rect, one pixel lower. A rect from 13 to 33 with a
            // 16-pixel line gives 13 + 2 + 1 = 16.
            float speakerY = MathF.Round(_nameRect.Position.Y + (_nameRect.Size.Y - _nameFont.LineHeight) / 2) + 1;
            _nameFont.Draw(ci, new Vector2(_nameRect.Position.X, speakerY), _name);
        });

        Ctx.Session.DialogReceived += OnStep;
        // Unsubscribes so the session no longer calls into a node that has left the tree.
        TreeExiting += () =>
        {
            Ctx.Session.DialogReceived -= OnStep;
            ClassicWindow.CloseConversation(this);
        };
        Ctx.Dialog.VisibilityChanged += OnDialogVisibility;
        TreeExiting += () => Ctx.Dialog.VisibilityChanged -= OnDialogVisibility;

        // The height limit and panel position depend on the viewport, so the layout is rebuilt on
        // resize.
        GetViewport().SizeChanged += () => { if (_m != null) Build(); };
    }

    private void Measure()
    {
        _font = ClassicText.For(Assets, null, 0);
        _replyFont = Settings.Current.Interface.HighResolutionFont ? ClassicText.For(Assets, null, 14) : _font;
        _nameFont = ClassicText.For(Assets, "fnt_maintext", 16);
        GuiModel? panel = Assets.Model("pnl_dialog");
        var posed = panel?.Rest;
        // The box is the bounds of the panel's Plane12 mesh, at least MinHeight tall.
        var box = Bounds("Plane12") ?? new Rect2(5, 4, 350, 16);
        _box = new Rect2(box.Position, new Vector2(box.Size.X, MinHeight));
        _portraitRect = Bounds("portraitback") ?? new Rect2(8, 7, 64, 100);
        Vector2 name0 = Node("name0", new Vector2(76, 13)), name1 = Node("name1", new Vector2(353, 33));
        _nameRect = new Rect2(name0, Vector2.Zero).Expand(name1);
        _entryAt = Node("entrytext", new Vector2(76, 35));
        if (!Settings.Current.Interface.HighResolutionFont) _entryAt.Y--;
        var entryModel = Assets.Model("ctl_dialog_entry")?.Rest;
        _entryWidth = entryModel?.Node("text1") is { } et1 && entryModel.Node("text0") is { } et0
            ? et1.X - et0.X : 261;
        _repliesAt = Node("repliestext", new Vector2(26, 112));
        if (!Settings.Current.Interface.HighResolutionFont) _repliesAt.Y--;
        var replyModel = Assets.Model("ctl_dialog_reply")?.Rest;
        _repliesWidth = replyModel?.Node("text1") is { } rt1 && replyModel.Node("text0") is { } rt0
            ? rt1.X - rt0.X : 311;
        // The index column, placed relative to the reply text's left edge.
        float indexLeft = replyModel?.Node("indextext0")?.X ?? -20, indexRight = replyModel?.Node("indextext1")?.X ?? -4;
        float textLeft = replyModel?.Node("text0")?.X ?? 0;
        // With repliesAt.X 26, indextext0 -20 and text0 0, the index column starts at 6 and ends
        // at 22.
        _indexLeft = _repliesAt.X + (indexLeft - textLeft);
        _indexRight = _repliesAt.X + (indexRight - textLeft);
        // The box's fill and edge are sampled from the panel's texture at the left edge of its UVs, halfway down.
        var panelMesh = posed?.Meshes.FirstOrDefault(x => x.Node.Equals("Plane12", StringComparison.OrdinalIgnoreCase));
        if (panelMesh != null && Assets.Texture(panelMesh.Texture) is { } panelTex && panelTex.GetImage() is { } panelImg)
        {
            // GetPixel cannot read a compressed image, so it is decompressed first.
            if (panelImg.IsCompressed()) panelImg.Decompress();
            // x is kept at 1 or more so the edge sample at x - 1 stays inside the image. A UV
            // minimum of 0 gives x 0, clamped to 1, and the edge is read from column 0.
            int x = Math.Clamp((int)MathF.Round(panelMesh.Uvs.Min(p => p.X) * panelImg.GetWidth()), 1, panelImg.GetWidth() - 1);
            int y = panelImg.GetHeight() / 2;
            _fill = panelImg.GetPixel(x, y);             // the panel's own fill, inside the rim
            _edge = panelImg.GetPixel(x - 1, y);         // and its outline, just outside it
        }

        Rect2? Bounds(string node)
        {
            var mesh = posed?.Meshes.FirstOrDefault(x => x.Node.Equals(node, StringComparison.OrdinalIgnoreCase));
            if (mesh == null) return null;
            var rect = new Rect2(mesh.Points[0], Vector2.Zero);
            foreach (Vector2 point in mesh.Points) rect = rect.Expand(point);
            return rect;
        }

        Vector2 Node(string name, Vector2 fallback) => posed?.Node(name) ?? fallback;
    }

    private void OnStep(DialogMessage m)
    {
        if (m.Ended) { Close(); return; }
        // The window is opened only for the first step. Later steps replace the content of the
        // open conversation.
        if (_m == null) ClassicWindow.OpenConversation(this);
        _m = m;
        _portrait = Portrait(m);
        // The reply list is rebuilt, so an old hover index could point at a different reply.
        _hover = -1;
        Build();
        Visible = true;
        // As the last child it draws above its siblings.
        GetParent()?.MoveChild(this, -1);
    }

    /// <summary>Closes the conversation when the dialog is hidden.</summary>
    private void OnDialogVisibility()
    {
        if (!Ctx.Dialog.Visible) Close();
    }

    public void Close()
    {
        _m = null;
        Visible = false;
        ClassicWindow.CloseConversation(this);
    }

    private void Build()
    {
        if (_m is not { } m) return;
        (_name, _) = _nameFont.Layout(ClassicText.Runs(NwnText.Strip(m.SpeakerName), NameColor), float.MaxValue);
        (_entry, int lines) = _font.Layout(ClassicText.Runs(m.Text.Trim(), TextColor), _entryWidth);
        _entryLines = lines;
        float textBottom = _entryAt.Y + lines * LinePitch;
        // Replies start at the model's position, or 4 pixels below the last spoken line if that is
        // lower. Five lines at pitch 14 from y 35 end at 105, and 109 < 112, so they start at 112.
        float y = Math.Max(_repliesAt.Y, textBottom + 4);
        _replies.Clear();
        foreach ((int id, string inline) in m.Replies)
        {
            var (layout, rows) = _replyFont.Layout(ClassicText.Runs(inline.Trim(), ReplyColor), _repliesWidth);
            // An empty reply still takes one line, so it keeps a row that can be hovered and
            // clicked.
            float height = Math.Max(1, rows) * LinePitch;
            _replies.Add((id, y, y + height, layout));
            y += height;
        }
        // The box grows with the replies, up to the viewport's height less 160 for the bar below.
        float viewportHeight = GetViewportRect().Size.Y;
        // The upper bound is raised to at least MinHeight because Math.Clamp throws when min
        // exceeds max. With a 300-pixel viewport and the box at y 4, 300 - 4 - 160 = 136, so both
        // bounds become 254.
        float visibleHeight = Math.Clamp(y + 8 - _box.Position.Y, MinHeight, Math.Max(MinHeight, viewportHeight - _box.Position.Y - 160));
        _box = new Rect2(_box.Position, new Vector2(_box.Size.X, visibleHeight));
        Position = ClassicWindow.PanelPosition(this, 360);
        // The control spans from its origin to the box's far corner, which includes the box's
        // offset.
        Size = _box.End;
        QueueRedraw();
    }

    private Texture2D? Portrait(DialogMessage m)
    {
        if (Ctx.Session.Objects.GetValueOrDefault(m.Speaker) is not { Portrait.Length: > 0 } objectView
            || Ctx.Session.Content is not { } content) return null;
        // The first suffix with a texture wins.
        foreach (string suffix in new[] { "m", "l", "h", "s" })
        {
            if (content.Textures.Get(objectView.Portrait + suffix) is not TextureFactory.Entry entry) continue;
            // Only the top 100/128 of the portrait is shown (taken from the bottom when the texture is flipped).
            Vector2 size = entry.Texture.GetSize();
            // A 256-pixel-tall texture keeps 200 rows. When flipped, the region starts at 256 -
            // 200 = 56.
            float crop = size.Y * 100f / 128f;
            return new AtlasTexture { Atlas = entry.Texture, Region = new Rect2(0, entry.FlipV ? size.Y - crop : 0, size.X, crop) };
        }
        return null;
    }

    public override void _Draw()
    {
        if (_m == null) return;
        DrawRect(_box.Grow(-1), _fill, true);
        DrawRect(_box, _edge, false, 1);
        if (_portrait != null) DrawTextureRect(_portrait, _portraitRect, false);
        // The glyph layers are redrawn with the window, so hover changes reach the text.
        _textLayer.QueueRedraw();
        _nameLayer.QueueRedraw();
    }

    /// <summary>Spoken text and numbered replies, drawn into the <see cref="_textLayer"/> glyph layer,
    /// which <see cref="_Draw"/> redraws.</summary>
    private void DrawText(Godot.CanvasItem ci)
    {
        if (_m == null) return;
        _font.Draw(ci, _entryAt, _entry, null, LinePitch);
        for (int i = 0; i < _replies.Count; i++)
        {
            var (_, top, _, layout) = _replies[i];
            Color? tint = i == _hover ? new Color(1.35f, 1.25f, 1.10f, 1) : (Color?)null;
            string index = (i + 1) + ".";
            // Every index ends at _indexRight, so "10." and "1." line up on their right edge.
            float indexWidth = _replyFont.Measure(index);   // right-aligned
            var (indexLayout, _) = _replyFont.Layout(ClassicText.Runs(index, ReplyColor), float.MaxValue);
            _replyFont.Draw(ci, new Vector2(_indexRight - indexWidth, top), indexLayout, tint, LinePitch);
            _replyFont.Draw(ci, new Vector2(_repliesAt.X, top), layout, tint, LinePitch);
        }
    }

    /// <summary>Index of the reply at window-local <paramref name="p"/>, or -1. Only the reply's own lines
    /// count, from the index's left edge to the box's right edge.</summary>
    private int ReplyAt(Vector2 p)
    {
        for (int i = 0; i < _replies.Count; i++)
            if (p.Y >= _replies[i].Top && p.Y < _replies[i].Bottom && p.X >= _indexLeft && p.X < _box.End.X) return i;
        return -1;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion motion)
        {
            int hover = ReplyAt(motion.Position);
            if (hover != _hover) { _hover = hover; QueueRedraw(); }
        }
        else if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } button)
        {
            int reply = ReplyAt(button.Position);
            if (reply >= 0) Choose(reply);
            // Left clicks inside the box are consumed even when they miss a reply.
            AcceptEvent();
        }
    }

    public override void _Notification(int what)
    {
        // No motion event arrives once the mouse has left, so the highlight is cleared here.
        if (what == NotificationMouseExit && _hover >= 0) { _hover = -1; QueueRedraw(); }
    }

    /// <summary>Sends reply <paramref name="i"/> through the dialog's reply callback.</summary>
    public void Choose(int i)
    {
        // Casting to uint turns any negative index into a huge value, so one comparison rejects
        // both -1 and indexes past the end.
        if ((uint)i >= (uint)_replies.Count) return;
        Ctx.Dialog.Reply?.Invoke(_replies[i].Id);
    }

    /// <summary>The global position of the centre of reply <paramref name="i"/>'s text, or null.</summary>
    public Vector2? ReplyPosition(int i)
        => (uint)i < (uint)_replies.Count
            ? GetGlobalTransform() * new Vector2((_repliesAt.X + _box.End.X) / 2, (_replies[i].Top + _replies[i].Bottom) / 2)
            : null;
}
