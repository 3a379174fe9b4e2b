using System.Text.Json;
using Godot;
using FileAccess = Godot.FileAccess;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI.FrontEnd;
using WelleDex.Client.UI.Kit;
using WelleDex.Client.Views;
using WelleDex.Net;
using static Godot.Control;

namespace WelleDex.Client.UI.HudParts;

/// <summary>The NWN cursor sheet, resolved to art textures and shown when the pointer rests over a
/// world object, the walkmesh, or while a spell is armed.</summary>
public partial class Cursors : Node
{
    /// <summary>The retrowave stand-in: a brass-on-ink NWN-style gauntlet (its hotspot the
    /// fingertip at (3,2)), used when OriginalCursors is off or the original art is missing.</summary>
    private const string Outline = "#0b0c10";
    private static string Brass => Palette.Hex(Palette.AccentBright);

    public static Texture2D Pointer() => Svg($"""
        <svg xmlns='http://www.w3.org/2000/svg' width='32' height='32'><path d='M3 2 L3 24 L9 18.5 L13 28 L17 26.3 L13 17 L21 17 Z' fill='{Brass}' stroke='{Outline}' stroke-width='1.6' stroke-linejoin='round'/><path d='M5.2 6.5 L5.2 19 L9.4 15 L16 15 Z' fill='#ffffff' fill-opacity='0.25'/></svg>
        """);

    /// <summary>Original mode: the NWN arrow; stand-in mode: the gauntlet.</summary>
    public static void InstallPointer()
    {
        if (Settings.Current.Interface.OriginalCursors)
        {
            var arrow = Original.Texture(FrontEndContent.Base, Original.Default);
            if (arrow is not null)
            {
                Input.SetCustomMouseCursor(arrow, hotspot: Original.Hotspot(Original.Default, arrow));
                // PointingHand gets the same arrow, so hovering buttons doesn't switch to the
                // system hand.
                Input.SetCustomMouseCursor(arrow, Input.CursorShape.PointingHand, Original.Hotspot(Original.Default, arrow));
                return;
            }
        }
        Input.SetCustomMouseCursor(Pointer(), hotspot: new Vector2(3, 2));
        // Null returns PointingHand to the system shape.
        Input.SetCustomMouseCursor(null, Input.CursorShape.PointingHand);
    }

    /// <summary>A context badge on the default pointer: the action icon composited onto a round
    /// brass chip, lower-right of the tip.</summary>
    private Texture2D Badge(string icon, Color? tint = null)
    {
        var img = new Image();
        img.LoadSvgFromString($"""<svg xmlns='http://www.w3.org/2000/svg' width='32' height='32'><path d='M3 2 L3 20 L8 15.5 L11 22 L14 20.6 L11 14 L17.5 14 Z' fill='{Brass}' stroke='{Outline}' stroke-width='1.5' stroke-linejoin='round'/></svg>""");
        var path = "res://Assets/Icons/" + icon + ".svg";
        if (FileAccess.FileExists(path))
        {
            var glyph = new Image();
            var chip = new Image();
            chip.LoadSvgFromString($"""<svg xmlns='http://www.w3.org/2000/svg' width='18' height='18'><circle cx='9' cy='9' r='8.4' fill='{Outline}' fill-opacity='0.85' stroke='{Brass}' stroke-width='1'/></svg>""");
            // The 18-pixel chip at (14,14) reaches the 32-pixel canvas edge.
            img.BlendRect(chip, new Rect2I(0, 0, 18, 18), new Vector2I(14, 14));
            if (glyph.LoadSvgFromString(FileAccess.GetFileAsString(path), 0.0234375f) == Error.Ok)
            {
                // Only alpha is kept from the glyph, so every icon is drawn flat in one ink
                // colour.
                var ink = tint ?? Palette.Text;
                for (var y = 0; y < glyph.GetHeight(); y++)
                    for (var x = 0; x < glyph.GetWidth(); x++)
                    {
                        var o = glyph.GetPixel(x, y);
                        glyph.SetPixel(x, y, new Color(ink.R, ink.G, ink.B, o.A));
                    }
                img.BlendRect(glyph, new Rect2I(0, 0, glyph.GetWidth(), glyph.GetHeight()), new Vector2I(17, 17));
            }
        }
        return ImageTexture.CreateFromImage(img);
    }

    private static Texture2D Svg(string svg)
    {
        var img = new Image();
        img.LoadSvgFromString(svg);
        return ImageTexture.CreateFromImage(img);
    }

    private enum Kind { Pointer, Talk, Attack, Use, Door, Transition, Pickup, Target, NoWalk }

    private readonly Dictionary<Kind, Texture2D> _images = new();
    private int _shown = -1;
    private TextureRect? _capturePointer;
    /// <summary>
    /// Transition only when both Open and Transition are set; any other door shows the door cursor.
    /// </summary>
    internal static int DoorCursor(ObjectFlags flags) => (flags & (ObjectFlags.Open | ObjectFlags.Transition)) != (ObjectFlags.Open | ObjectFlags.Transition) ? Original.Door : Original.Transition;

    public ClientSession Session = null!;
    public Interaction Interaction = null!;
    public HudState State = null!;

    /// <summary>When set, this cursor id is shown whatever lies under the pointer.</summary>
    public static int? InterfaceCursor;

    /// <summary>Targeting cursors: valid / invalid spot while a spell is armed.</summary>
    public static int TargetCursor = Original.Magic;
    public static int BadTargetCursor = Original.NoMagic;
    /// <summary>Which object kinds read as valid for the active cast.</summary>
    public static int TargetTypes = 0x7FFF;

    /// <summary>The cursor id shown this frame. In original mode an odd id steps to its pressed art
    /// (id + 1) while the left button is held.</summary>
    public int CurrentCursorId { get; private set; } = Original.Default;

    private readonly Dictionary<uint, int> _overrides = new();

    public override void _EnterTree() => Session.NotifyReceived += OnNotify;

    private void OnNotify(NotifyMessage m)
    {
        if (m.Kind != "mouse-cursor") return;
        using var json = JsonDocument.Parse(m.Json);
        // A missing or negative "cursor" clears the object's override. Malformed JSON or a
        // non-integer value throws out of this handler.
        var cursor = json.RootElement.TryGetProperty("cursor", out var c) ? c.GetInt32() : -1;
        if (cursor >= 0) _overrides[m.Subject] = cursor;
        else _overrides.Remove(m.Subject);
    }

    public override void _Process(double delta)
    {
        var original = Settings.Current.Interface.OriginalCursors;
        var hoveredId = Original.Default;
        var overControl = Interaction.PointerOverride is null && GetViewport().GuiGetHoveredControl() is not null;
        var hovered = overControl ? null : Interaction.Hovered;
        if (hovered is not null && hovered.ObjectId == Session.ControlledId)
            hovered = null;   // the player is never targeted for pickup/use

        // With no spell armed, the targeting settings return to their defaults, so the next cast
        // starts from Magic/NoMagic with every kind accepted.
        if (Interaction.Targeting is null)
        {
            TargetCursor = Original.Magic;
            BadTargetCursor = Original.NoMagic;
            TargetTypes = 0x7FFF;
        }
        else
            // Targeting cursor while a spell is armed: bad over a selectable object the spell can't touch.
            hoveredId = hovered is null || !Interaction.HoveredSelectable || Accepts(hovered) ? TargetCursor : BadTargetCursor;

        if (Interaction.Targeting is null)
        {
            // DriveCursor is ignored while the pointer is over a UI control.
            if (!overControl && Interaction.DriveCursor is { } driveCursor)
                hoveredId = driveCursor;
            else if (hovered is not null && _overrides.TryGetValue(hovered.ObjectId, out var overrideId))
                hoveredId = overrideId;
            else if (hovered is not null)
                hoveredId = hovered.Kind switch
                {
                    ObjectKind.Creature => (hovered.Flags & ObjectFlags.Dead) != 0 ? Original.Default
                        : Interaction.Reaction(hovered) == 2 ? Original.Attack : Original.Talk,
                    ObjectKind.Door => DoorCursor(hovered.Flags),
                    ObjectKind.Trigger => Original.Transition,
                    ObjectKind.Item => Original.Pickup,
                    ObjectKind.Placeable => Original.Use,
                    _ => Original.Default,
                };
            else if (!overControl && !Interaction.Suspended && Session.Controlled is not null && !Interaction.GroundWalkable)
                hoveredId = Original.NoWalk;   // the ground under the pointer is off the walkmesh
        }

        // Applied after targeting and hover, so it wins over both, but before the press step, so
        // an odd id still gets its pressed art.
        if (InterfaceCursor is { } interfaceCursor)
            hoveredId = interfaceCursor;

        // The pressed variant (id + 1) exists for the odd ids outside the arrow range.
        var pressable = (hoveredId & 1) == 1 && (hoveredId < 59 || hoveredId > 90 && hoveredId < 293);
        if (original && pressable && Input.IsMouseButtonPressed(MouseButton.Left))
            hoveredId++;

        // While the pointer is overridden, our sprite travels with it on a top canvas layer.
        if (Interaction.PointerOverride is { } pos)
        {
            if (_capturePointer is null)
            {
                var layer = new CanvasLayer { Layer = 200 };
                AddChild(layer);
                // Ignore keeps the sprite from becoming the hovered control; otherwise
                // GuiGetHoveredControl would report it and overControl would be true.
                _capturePointer = new TextureRect { MouseFilter = MouseFilterEnum.Ignore };
                layer.AddChild(_capturePointer);
            }
            // Always original art, from Session.Content with no front-end fallback; a missing
            // texture gives a zero-size, invisible rect.
            var tex = Original.Texture(Session.Content, hoveredId);
            _capturePointer.Texture = tex;
            _capturePointer.Size = tex?.GetSize() ?? Vector2.Zero;
            // Shifting by the hotspot puts the art's tip, or its centre for arrow frames, on the
            // overridden position.
            _capturePointer.Position = pos - (tex is null ? Vector2.Zero : Original.Hotspot(hoveredId, tex));
            _capturePointer.Visible = true;
        }
        else if (_capturePointer is not null)
            _capturePointer.Visible = false;
        CurrentCursorId = hoveredId;

        var shown = (original ? 1000 : 0) + hoveredId;
        if (shown == _shown) return;
        _shown = shown;
        Show(hoveredId, original || hoveredId is >= 59 and <= 90);
    }

    /// <summary>A target reads as valid only for the object kinds the active cast allows.</summary>
    private static bool Accepts(ObjectView v)
    {
        var kind = v.Kind switch
        {
            ObjectKind.Creature => 1,
            ObjectKind.Item => 2,
            ObjectKind.Door => 8,
            ObjectKind.Placeable => 64,
            _ => 0,
        };
        // Kinds outside the mapping are always accepted. The default 0x7FFF covers bits 1, 2, 8
        // and 64.
        return kind == 0 || (TargetTypes & kind) != 0;
    }

    private void Show(int id, bool original)
    {
        if (original)
        {
            // Before a session has content, the front-end set supplies the art.
            var tex = Original.Texture(Session.Content ?? FrontEndContent.Base, id);
            if (tex is not null)
            {
                Input.SetCustomMouseCursor(tex, hotspot: Original.Hotspot(id, tex));
                return;
            }
        }
        var image = id switch
        {
            Original.NoWalk or Original.NoWalk + 1 => Kind.NoWalk,
            Original.Attack or Original.Attack + 1 => Kind.Attack,
            Original.Talk or Original.Talk + 1 => Kind.Talk,
            Original.Use or Original.Use + 1 => Kind.Use,
            Original.Door or Original.Door + 1 => Kind.Door,
            Original.Transition or Original.Transition + 1 => Kind.Transition,
            >= Original.Magic and <= Original.NoMagic + 1 => Kind.Target,
            Original.Pickup or Original.Pickup + 1 => Kind.Pickup,
            _ => Kind.Pointer,
        };
        Input.SetCustomMouseCursor(_images[image], hotspot: image == Kind.Target ? new Vector2(16, 16) : new Vector2(3, 2));
    }

    /// <summary>Writes the loaded cursor set as a PNG sheet to <paramref name="path"/>.</summary>
    public void SaveSheet(string path)
    {
        // Our stand-ins on the first row, the original art on the second (present ones only).
        var stand = _images.Count;
        var standIds = new[] { Original.Default, 2, Original.Walk, Original.NoWalk, Original.Attack, 8, Original.Talk,
            Original.Transition, Original.Door, Original.Use, Original.Magic, Original.NoMagic, 47, Original.Pickup, 59, 75 };
        var columns = Math.Max(stand, standIds.Length);
        var sheet = Image.CreateEmpty(64 * columns, 128, false, Image.Format.Rgba8);
        void Put(Texture2D tex, int column, int row)
        {
            var image = tex.GetImage();
            image.Resize(64, 64, Image.Interpolation.Nearest);
            sheet.BlendRect(image, new Rect2I(0, 0, 64, 64), new Vector2I(column * 64, row * 64));
        }
        sheet.Fill(new Color(0.35f, 0.4f, 0.35f));
        var i = 0;
        foreach (var tex in _images.Values) Put(tex, i++, 0);
        i = 0;
        foreach (var id in standIds)
        {
            var tex = Original.Texture(Session.Content ?? FrontEndContent.Base, id);
            if (tex is not null) Put(tex, i, 1);
            // The column advances even when art is missing, so row 1 stays aligned with standIds.
            i++;
        }
        sheet.SavePng(path);
    }

    public override void _ExitTree()
    {
        Session.NotifyReceived -= OnNotify;
        // Leaving the tree restores the base pointer, so no context cursor is left installed.
        InstallPointer();
    }

    /// <summary>The original NWN cursor art, looked up by cursor id and scaled with the interface.</summary>
    public static class Original
    {
        public const int Default = 1, Walk = 3, NoWalk = 5, Attack = 7;
        public const int Talk = 11, Transition = 21, Door = 23;
        public const int Use = 25, Magic = 29, NoMagic = 31, Pickup = 91;
        private static readonly string[] Stems =
        [
            "default","walk","nowalk","attack","noatck","talk","notalk","follow","examine","noexam","trans","door","use","nouse",
            "magic","nomagic","disarm","nodisarm","action","noaction","lock","nolock","pushpin","create","nocreat","kill","nokill","heal","noheal",
        ];

        /// <summary>The art's resref for a cursor id, null outside the sheet.</summary>
        public static string? ResRef(int id) => id switch
        {
            <= 0 => null,
            <= 58 => "gui_mp_" + Stems[(id - 1) / 2] + ((id & 1) == 1 ? "u" : "d"),
            <= 74 => $"gui_mp_arrun{id - 59:00}",
            <= 90 => $"gui_mp_arwalk{id - 75:00}",
            > 292 => null,
            Pickup => "gui_mp_pickupu",
            Pickup + 1 => "gui_mp_pickupd",
            _ => $"gui_mp_custom{(id - Pickup - 2) / 2:00}" + ((id & 1) == 1 ? "u" : "d"),
        };

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ClientContent, Dictionary<int, Texture2D?>> Cache = new();

        public static Texture2D? Texture(ClientContent? content, int id)
        {
            var res = content is null ? null : ResRef(id);
            if (content is null || res is null) return null;
            // The cache lives only as long as its content object. Misses are stored as null, so
            // missing art is looked up once.
            var cache = Cache.GetValue(content, _ => new());
            if (cache.TryGetValue(id, out var cached)) return cached;
            Texture2D? tex = null;
            if (content.Textures.Get(res) is { } entry && entry.Texture.GetImage() is { } image)
            {
                // The image must be decompressed before Convert and Resize can work on its pixels.
                if (image.IsCompressed()) image.Decompress();
                image.ClearMipmaps();
                if (entry.FlipV) image.FlipY();
                image.Convert(Image.Format.Rgba8);
                // With scale 1.5, a 32×32 cursor becomes 48 wide and 32*48/32 = 48 high, so the
                // aspect ratio is kept.
                var native = (int)MathF.Round(image.GetWidth() * Scale);
                if (native != image.GetWidth()) image.Resize(native, native * image.GetHeight() / image.GetWidth());
                tex = ImageTexture.CreateFromImage(image);
            }
            return cache[id] = tex;
        }

        private static float Scale =>
            Math.Clamp(Settings.Current.Interface.EffectiveScale((Engine.GetMainLoop() as SceneTree)?.Root.Size.Y ?? 1080), 1f, 2f);

        /// <summary>
        /// Arrow frames are centred; every other cursor points from its top-left pixel.
        /// </summary>
        public static Vector2 Hotspot(int id, Texture2D tex) => id is >= 59 and <= 90 ? tex.GetSize() / 2 : Vector2.Zero;
    }
}
