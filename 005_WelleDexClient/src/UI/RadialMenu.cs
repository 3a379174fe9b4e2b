/*
 * Shows a ring of wedges around a screen point, offering actions on a world object, a ground
 * point, a quickbar slot or a caller-supplied root entry. Open, OpenGround and OpenMenu each reset
 * the shared state, push one root Ring onto _stack whose Build delegate produces that ring's
 * entries, clamp the centre inside the viewport, then call Rebuild and Animate. _Ready creates a
 * shader-drawn ColorRect for the disc and an overlay Control for labels, then installs the open
 * and close methods as delegates on Casting.Interaction. It also subscribes to session and
 * ability-book events that close or rebuild the menu. OpenQuickbar goes through OpenMenu, then
 * stores the assign callback and rebuilds so the wedges capture it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Client.Views.WorldFx;
using WelleDex.Net;
using Godot;

namespace WelleDex.Client.UI
{
    public partial class RadialMenu : Control
    {
        // --- Geometry.

        private const float Inner    = 60f;
        /// <summary>
        /// Ring radii in pixels. They equal the shader's inner_px, outer_px and centre_px defaults.
        /// </summary>
        private const float Outer    = 156f;
        private const float CentreR  = 52f;

        /// <summary>
        /// Setting a skin hides the shader ring, which stays visible only while Skin is null, and
        /// asks the overlay to redraw. The null checks let the setter run before _Ready has created
        /// _ring and _overlay.
        /// </summary>
        public ISkin Skin
        {
            get => _skin;
            set
            {
                _skin = value;
                if (_ring != null) _ring.Visible = value == null;
                _overlay?.QueueRedraw();
            }
        }
        private ISkin _skin;

        /// <summary>
        /// Equals the length of the shader's disabled_mask and active_mask arrays, 24 wedges each.
        /// </summary>
        private const int MaskSize = 24;

        /// <summary>
        /// _Ready dereferences Session and Casting, so both must be assigned before the node enters
        /// the tree.
        /// </summary>
        public ClientSession Session;
        public SpellCasting Casting;
        public System.Action<uint> Examine;
        private AbilityBook _book;
        private AbilityUser _user;
        private ObjectView _target;
        /// <summary>
        /// World point the ground menu was opened on; null for every other kind of menu. IsOpen
        /// counts it as one of the four ways the menu can be open.
        /// </summary>
        private System.Numerics.Vector3? _ground;
        private Vector2 _centre;
        private Vector2 _pointer;
        /// <summary>
        /// Raised by one on each ground open and sent with its tile-actions request, so each
        /// request carries a new number.
        /// </summary>
        private int _tileQuery;
        private ColorRect _ring;
        private ShaderSellarenl _mat;
        private Control _overlay;
        private Tween _tween;
        private bool _dragging, _openingRelease;
        private Vector2 _openPoint;
        /// <summary>
        /// Controlled object id recorded at every open.
        /// </summary>
        private uint _controlledAtOpen;
        private bool _custom;
        private RadialEntry _rootEntry;
        private Action<BarSlot> _assign;
        /// <summary>
        /// Wedges per ring: the skin's slot count when a skin is set, otherwise 10.
        /// </summary>
        private float MaxPerRing => Skin?.Slots ?? 10;
        private const int MinWedges = 6;
        /// <summary>
        /// Each pixel is placed in polar form inside a size_px square, with the angle measured
        /// clockwise from straight up. The wedge index rounds the angle to the nearest of count
        /// segments, so wedge 0 is centred on the top. With count 8, seg is 45°, and a pixel at 30°
        /// gives floor((30+22.5)/45) = 1, which is wedge 1. lateral is the pixel's distance from
        /// the wedge's side edge, which gap_px trims. A hovered value of -2 lights the centre disc.
        /// Wedges at or beyond used are drawn faded as empty.
        /// </summary>
        private const string RingShader = """
shader_type canvas_item;
uniform sampler2D screen_tex : hint_screen_texture, filter_linear_mipmap;
uniform float size_px = 368.0;
uniform float inner_px = 60.0;
uniform float outer_px = 156.0;
uniform float centre_px = 52.0;
uniform int count = 8;
uniform int hovered = -1;
uniform int used = 8;
uniform float gap_px = 3.0;
uniform float glass = 1.0;
uniform vec4 fill : source_color = vec4(0.09, 0.1, 0.13, 0.86);
uniform vec4 fill_hover : source_color = vec4(0.17, 0.19, 0.25, 0.95);
uniform vec4 fill_active : source_color = vec4(0.55, 0.42, 0.21, 0.55);
uniform vec4 edge : source_color = vec4(1.0, 1.0, 1.0, 0.14);
uniform vec4 edge_hover : source_color = vec4(0.83, 0.65, 0.34, 1.0);
uniform vec4 centre_edge : source_color = vec4(0.55, 0.42, 0.21, 1.0);
uniform float disabled_mask[24];
uniform float active_mask[24];

void fragment() {
    vec2 p = (UV - 0.5) * size_px;
    float r = length(p);
    float ang = atan(p.x, -p.y);
    if (ang < 0.0) ang += TAU;
    float n = float(max(count, 1));
    float seg = TAU / n;
    float idxf = floor((ang + seg * 0.5) / seg);
    int idx = int(mod(idxf, n));
    float local = ang - idxf * seg;
    float lateral = (seg * 0.5 - abs(local)) * r;
    if (count <= 1) lateral = 1000.0;

    vec3 behind = vec3(0.0);
    if (glass > 0.5) {
        behind = textureLod(screen_tex, SCREEN_UV, 3.0).rgb;
        float l = dot(behind, vec3(0.299, 0.587, 0.114));
        behind = mix(vec3(l), behind, 0.6) * 0.5;
    }

    float ring = smoothstep(inner_px - 0.75, inner_px + 0.75, r) * (1.0 - smoothstep(outer_px - 0.75, outer_px + 0.75, r));
    float wedge = ring * smoothstep(gap_px * 0.5 - 0.75, gap_px * 0.5 + 0.75, lateral);
    bool hov = idx == hovered;
    float dis = disabled_mask[idx];
    float act = active_mask[idx];
    vec4 f = hov ? fill_hover : mix(fill, fill_active, act);
    bool empty = idx >= used;
    if (empty) f.a *= 0.45;
    vec3 wc = mix(behind, f.rgb, glass > 0.5 ? f.a : (empty ? 0.6 : 1.0));
    wc *= 1.0 - 0.3 * dis;
    // Hairline round each wedge; a brass rim on the outside edge of the hovered one.
    float d_edge = min(min(r - inner_px, outer_px - r), lateral - gap_px * 0.5);
    vec4 ec = hov ? edge_hover : edge;
    if (empty) ec.a *= 0.5;
    wc = mix(wc, ec.rgb, (1.0 - smoothstep(0.5, 1.5, d_edge)) * ec.a);
    if (hov) wc = mix(wc, edge_hover.rgb, (1.0 - smoothstep(2.5, 3.5, outer_px - r)) * 0.9);
    // Lighter towards the outside for a little depth.
    wc += vec3(0.025) * clamp((r - inner_px) / (outer_px - inner_px), 0.0, 1.0);

    float centre = 1.0 - smoothstep(centre_px - 0.75, centre_px + 0.75, r);
    vec4 cf = hovered == -2 ? fill_hover : fill;
    vec3 cc = mix(behind, cf.rgb, glass > 0.5 ? 0.94 : 1.0);
    cc = mix(cc, centre_edge.rgb, 1.0 - smoothstep(0.6, 1.8, centre_px - r));
    if (hovered == -2) cc = mix(cc, edge_hover.rgb, 1.0 - smoothstep(1.5, 2.8, centre_px - r));

    // Soft shadow outside the ring; a dark band between the centre disc and the ring.
    float shadow = (1.0 - smoothstep(outer_px - 6.0, outer_px + 24.0, r)) * 0.5;
    shadow = max(shadow, (1.0 - smoothstep(inner_px - 1.0, inner_px + 1.0, r)) * 0.72);
    vec4 col = vec4(0.0, 0.0, 0.0, shadow * (1.0 - wedge));
    col = mix(col, vec4(wc, 1.0), wedge);
    col = mix(col, vec4(cc, 1.0), centre);
    COLOR = col;
}
""";

        // Set when the menu opens on an inventory panel slot.
        private ItemEntry _inventoryItem;
        private AreaView _inventoryArea;
        private Func<bool> _inventoryValid;
        private InventoryPanel _inventoryData;
        private Action<ItemEntry> _inventoryDrop;
        private Action<ItemEntry> _inventorySplit;
        private Action<ItemEntry> _inventoryOpenBag;
        private Action<ItemEntry> _inventorySell;
        private Func<ItemEntry, bool> _inventoryCanSell;
        // An item in a container you are looking at.
        private ItemEntry _foreignItem;
        /// <summary>
        /// Checked alongside _foreignItem, the item in a container being viewed.
        /// </summary>
        private Func<bool> _foreignValid;

        /// <summary>
        /// True for an item context or a custom menu opened through OpenMenu.
        /// </summary>
        private bool PointerOwned => ItemContext || _custom;

        /// <summary>The door action the menu offers: close when the door is open, open when it is
        /// unlocked, unlock when it is locked; none for anything that is not a door.</summary>
        internal static ActionKind DoorMenuAction(ObjectView target)
        {
            if (target.Kind != ObjectKind.Door) return ActionKind.None;
            // The open flag is checked before the locked flag, so an open door that is also
            // flagged locked yields CloseDoor.
            if ((target.Flags & ObjectFlags.Open) != 0) return ActionKind.CloseDoor;
            return (target.Flags & ObjectFlags.Locked) == 0 ? ActionKind.OpenDoor : ActionKind.UnlockDoor;
        }
        /// <summary>
        /// Shorthand for the interaction object held by Casting.
        /// </summary>
        private Interaction Interaction => Casting.Interaction;

        public override void _Ready()
        {
            (_book, _user) = AbilityServices.For(Session, Casting);
            // The ??= keeps any Examine handler the user already has, and only fills it when
            // empty.
            _user.Examine ??= Examine;
            SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            MouseFilter = MouseFilterEnum.Stop;
            // The menu captures mouse input while shown, but starts hidden until one of the open
            // methods runs.
            Visible = false;

            _mat = new ShaderSellarenl { Shader = new Shader { Code = RingShader } };
            // 368px covers the ring and its shadow; larger than that spends fragment time on area
            // that can only ever be transparent.
            _ring = new ColorRect { Sellarenl = _mat, MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(368, 368) };
            // Mirrors the Skin setter for a skin assigned before _Ready.
            _ring.Visible = Skin == null;
            AddChild(_ring);

            // Labels on top of the disc.
            _overlay = new Control { MouseFilter = MouseFilterEnum.Ignore };
            _overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            // Labels are drawn by DrawOverlay whenever the overlay is queued for redraw.
            _overlay.Draw += DrawOverlay;
            AddChild(_overlay);

            // These handlers are overwritten, except GroundMenu, which uses ??= so a ground
            // handler that is already installed wins.
            Interaction.OpenRadial = Open;
            Interaction.GroundMenu ??= OpenGround;
            Interaction.OpenMenu = OpenMenu;
            Interaction.QuickbarMenu = OpenQuickbar;
            Interaction.TrapMenu = OpenTrap;
            Interaction.CloseRadial = Close;
            Interaction.RadialOpen = () => Visible;
            // A dialog or area load closes the menu, and notifications are routed to the
            // tile-action handler.
            Session.DialogReceived += CloseForDialog;
            Session.AreaLoading += CloseForArea;
            Session.AreaLoaded += Close;
            Session.NotifyReceived += TileActionsReceived;
            // Unsubscribing on tree exit stops the session from calling into a node that has left
            // the tree.
            TreeExiting += () =>
            {
                Session.DialogReceived -= CloseForDialog;
                Session.AreaLoading -= CloseForArea;
                Session.AreaLoaded -= Close;
                Session.NotifyReceived -= TileActionsReceived;
            };
            TreeExiting += ClearInventoryContext;
            // Book changes rebuild the wedges only while the menu is open.
            _book.Changed += () => { if (IsOpen) Rebuild(); };
            _book.TargetFactsArrived += id =>
            {
                // Facts match the target object's id or, when there is no target, the inventory
                // item's id.
                if (IsOpen && (_target?.ObjectId ?? _inventoryItem?.Id) == id) Rebuild();
            };
        }

        public void Open(ObjectView target, Vector2 at)
        {
            // Drops any inventory context first, so IsOpen for this menu rests on _target.
            ClearInventoryContext();
            BeginPointerSelection(at);
            _target = target;
            _ground = null;
            _controlledAtOpen = Session.ControlledId;
            _stack.Clear();
            // True when the menu is opened on the controlled object itself.
            bool self = target.ObjectId == Session.ControlledId;
            _stack.Add(new Ring { Title = Name(target), Build = () => Root(target, self) });
            // Keeps the ring on screen: 190 px from each side, 216 px from the top and 286 px from
            // the bottom. For a 1280x720 viewport, at (100,700) clamps to (190,434). Math.Max
            // stops min exceeding max on a small viewport, where Math.Clamp would throw.
            var size = GetViewportRect().Size;
            float margin = 190;
            _centre = new Vector2(Math.Clamp(at.X, margin, Math.Max(margin, size.X - margin)),
                Math.Clamp(at.Y, margin + 26, Math.Max(margin + 26, size.Y - margin - 96)));
            _pointer = at;
            // The pointer is moved only when clamping shifted the centre.
            if (_centre != at) RecenterPointer();
            Preview = Array.Empty<RadialEntry>();
            // Loads the book's facts for the target before the first build.
            _book.Refresh(target.ObjectId);
            // Only ask for the spell book while it is still empty.
            if (Session.Content != null && _book.Spells.Count == 0) Session.Request("spellbook", null);
            // No wedge is hovered and no drag is in progress at open.
            _hover = -1;
            _dragging = false;
            MouseFilter = MouseFilterEnum.Stop;
            Visible = true;
            Rebuild();
            Animate(0.86f);
        }

        public void OpenGround(Vector2 at, System.Numerics.Vector3 point)
        {
            ClearInventoryContext();
            BeginPointerSelection(at);
            _target = null;
            _ground = point;
            _controlledAtOpen = Session.ControlledId;
            _stack.Clear();
            // The ground ring's entries come from GroundRoot.
            _stack.Add(new Ring { Title = "Ground", Build = GroundRoot });
            // GuiPanels.Current may be null, in which case no panel is told about the ground
            // point.
            GuiPanels.Current?.GroundRadialOpened(point);
            // A fresh empty list, so tile actions from an earlier ground open are not shown before
            // the new reply.
            _tileActions = new List<RadialEntry>();
            // The area id is null when no area is loaded.
            Session.Request("tile-actions", new
            {
                query = ++_tileQuery, area = Session.Area?.Info.AreaId,
                position = new[] { point.X, point.Y, point.Z },
            });
            var size = GetViewportRect().Size;
            float margin = 190;
            _centre = new Vector2(Math.Clamp(at.X, margin, Math.Max(margin, size.X - margin)),
                Math.Clamp(at.Y, margin + 26, Math.Max(margin + 26, size.Y - margin - 96)));
            _pointer = at;
            if (_centre != at) RecenterPointer();
            Preview = Array.Empty<RadialEntry>();
            // Refreshes with 0, since no object is targeted.
            _book.Refresh(0);
            if (Session.Content != null && _book.Spells.Count == 0) Session.Request("spellbook", null);
            _hover = -1;
            _dragging = false;
            MouseFilter = MouseFilterEnum.Stop;
            Visible = true;
            Rebuild();
            Animate(0.86f);
        }

        /// <summary>Open a ring whose root is already chosen rather than derived from a target.</summary>
        public void OpenMenu(RadialEntry root, Vector2 at, Func<List<RadialEntry>> build)
        {
            // Closes whatever was open, whereas Open and OpenGround only clear the inventory
            // context.
            Close();
            BeginPointerSelection(at);
            _target = null;
            _ground = null;
            // Marks the menu as custom, which keeps IsOpen and PointerOwned true without a target.
            _custom = true;
            _rootEntry = root;
            _controlledAtOpen = Session.ControlledId;
            _stack.Clear();
            _stack.Add(new Ring { Title = root.Label, Build = build });
            var size = GetViewportRect().Size;
            // Without a skin the same asymmetric margins as Open apply. A skin uses a symmetric
            // 154 px margin on every side.
            if (Skin == null)
            {
                float margin = 190;
                _centre = new Vector2(Math.Clamp(at.X, margin, Math.Max(margin, size.X - margin)),
                    Math.Clamp(at.Y, margin + 26, Math.Max(margin + 26, size.Y - margin - 96)));
            }
            else
            {
                float half = 154;
                _centre = new Vector2(Math.Clamp(at.X, half, Math.Max(half, size.X - half)),
                    Math.Clamp(at.Y, half, Math.Max(half, size.Y - half)));
            }
            _pointer = at;
            if (_centre != at) RecenterPointer();
            Preview = Array.Empty<RadialEntry>();
            _hover = -1;
            _dragging = false;
            MouseFilter = MouseFilterEnum.Stop;
            Visible = true;
            Rebuild();
            Animate(0.86f);
        }

        /// <summary>True while the open ring assigns to a quickbar slot.</summary>
        public bool Assigning => _assign != null;

        /// <summary>Open the menu for quickbar slot <paramref name="current"/>; <paramref name="assign"/>
        /// receives the chosen slot, or null to empty it.</summary>
        public void OpenQuickbar(Vector2 at, BarSlot current, Action<BarSlot> assign)
        {
            // Does nothing while no object is controlled.
            if (Session.Controlled == null) return;
            RadialEntry root;
            if (current == null)
            {
                // An empty slot gets a hidden placeholder root.
                root = new RadialEntry { Label = "Empty slot", Hidden = true };
            }
            else
            {
                var look = _user.Look(current);
                // Only a macro root carries its slot.
                root = new RadialEntry { Label = look.Name, Look = look, Glyph = look.Glyph, Slot = current.Kind == "macro" ? current : null };
            }
            BarSlot slot = current;
            // An empty slot opens the assign categories, and a filled slot opens its own actions
            // ring.
            OpenMenu(root, at, slot == null ? QuickbarAssignRoot : () => QuickbarSlotRing(slot));
            _assign = assign;
            // The first ring was built inside OpenMenu, before _assign was set; build it again so
            // its wedges hold the callback.
            Rebuild();
            // The spell book is requested only while it is still empty.
            _book.Refresh(0);
            if (Session.Content != null && _book.Spells.Count == 0) Session.Request("spellbook", null);
        }

        private List<RadialEntry> QuickbarSlotRing(BarSlot slot)
        {
            var look = _user.Look(slot);
            // Captures _assign when the ring is built. OpenQuickbar rebuilds after setting it, so
            // the value is the live callback.
            Action<BarSlot> assign = _assign;
            if (slot.Kind == "macro")
            {
                // A macro slot offers four wedges, at positions 2, 3, 4 and 6: edit label,
                // execute, empty and edit command.
                return FixedRing(
                    (2, Icon(new RadialEntry { Label = Tlk(6903, "Edit Label"), Glyph = "talk",
                        Act = () => EditMacro(slot, MacroField.Label, assign) }, "ir_blank")),
                    (3, Icon(new RadialEntry { Label = Tlk(6629, "Execute Command"), Glyph = "talk",
                        Act = () => _user.Use(slot, null, null) }, "ir_cast")),
                    (4, Icon(new RadialEntry { Label = Tlk(1389, "Empty Quickslot"), Glyph = "cancel", Sound = "gui_quick_erase",
                        Act = () => assign?.Invoke(null) }, "ir_emptyqs")),
                    (6, Icon(new RadialEntry { Label = Tlk(6902, "Edit Command"), Glyph = "talk",
                        Act = () => EditMacro(slot, MacroField.Command, assign) }, "ir_blank")));
            }
            // Any other slot offers use at position 3, disabled when the look is not usable, and
            // empty at position 4.
            var ring = FixedRing(
                (3, new RadialEntry { Label = "Use : " + look.Name, Look = look, Glyph = look.Glyph,
                    Disabled = !look.Usable, Act = () => _user.Use(slot, null, null) }),
                (4, Icon(new RadialEntry { Label = Tlk(1389, "Empty Quickslot"), Glyph = "cancel", Sound = "gui_quick_erase",
                    Act = () => assign?.Invoke(null) }, "ir_emptyqs")));
            // Examine for an item; a description for a spell, feat or skill.
            if (slot.Kind == "item" && slot.Item != 0)
            {
                var item = (uint)slot.Item;
                // Adds examine at wedge 0 for an item slot that holds a nonzero item id.
                ring[0] = Icon(new RadialEntry { Label = "Examine", Glyph = "eye",
                    Act = () => Examine?.Invoke(item) }, "ir_examine");
            }
            else if ((slot.Kind == "spell" || slot.Kind == "feat" || slot.Kind == "skill") && slot.Arg != "form")
                ring[0] = Icon(new RadialEntry { Label = "Examine", Glyph = "eye",
                    Act = () => Describe(slot, look) }, "ir_examine");
            return ring;
        }

        private void EditMacro(BarSlot current, MacroField field, Action<BarSlot> assign)
        {
            // Without a callback there is nowhere to store the edit.
            if (assign == null) return;
            // A null slot, or missing fields, edit as empty strings.
            string label = current?.Name ?? "", text = current?.Text ?? "";
            // The skin draws its own word input; the window editor is the no-skin path.
            if (Skin is { } skin)
            {
                string prompt = Tlk(6679, "Enter Label"), input = Tlk(6628, "Input Command");
                // Editing the label keeps the old command, and editing the command keeps the old
                // label. Any other field chains two prompts, label then command. Each prompt
                // starts with an empty field.
                bool started = field switch
                {
                    MacroField.Label => skin.Prompt(prompt, "",
                        word => assign(new BarSlot { Kind = "macro", Name = word, Text = text })),
                    MacroField.Command => skin.Prompt(input, "",
                        command => assign(new BarSlot { Kind = "macro", Name = label, Text = command })),
                    _ => skin.Prompt(prompt, "",
                        l => skin.Prompt(input, "",
                            command => assign(new BarSlot { Kind = "macro", Name = l, Text = command }))),
                };
                // When the skin did not start a prompt, control falls through to the window
                // editor.
                if (started) return;
            }
            MacroEditor.Show(this, label, text, (l, command) => assign(new BarSlot
                { Kind = "macro", Name = l, Text = command }));
        }

        /// <summary>The description page of the ability wedge. The skin owns its own window; the
        /// plain ring borrows the existing one.</summary>
        private void Describe(BarSlot slot, SlotLook look)
        {
            // Comparing with true treats a null Skin the same as a skin that declined to describe
            // the slot.
            if (Skin?.Describe(slot, look) == true) return;
            DescriptionWindow.Show(this, Session, slot, look);
        }

        /// <summary>The ring for an empty quickbar slot: the categories of what can be assigned to it.</summary>
        private List<RadialEntry> QuickbarAssignRoot()
        {
            // Wraps each category's builder so its entries are prepared for assigning before they
            // are shown.
            RadialEntry category(uint strref, string fallback, string glyph, string icon, Func<List<RadialEntry>> build) => Icon(
                Category(Tlk(strref, fallback), glyph, () =>
                {
                    var entries = build();
                    ForAssigning(entries);
                    return entries;
                }), icon);
            // All eight positions, 0 to 7, are filled.
            return FixedRing(
                (0, Icon(new RadialEntry { Label = Tlk(1159, "Custom Text Macro"), Glyph = "talk",
                    Sound = "gui_quick_add", Act = AssignCustomMacro }, "ir_textmacro")),
                (1, category(1158, "Assign Spell", "magic", "ir_cast", SpellAssignRing)),
                (2, SlotEntry(new BarSlot { Kind = "command", Arg = "attack" }, null, null)),
                (3, category(1156, "Assign Special Attacks", "combat", "ir_xattack", SpecialAttackAssignRing)),
                (4, category(67564, "Assign Other Actions", "cog", "ir_action", QuickbarOtherActions)),
                (5, category(1157, "Assign Command", "command", "ir_command", QuickbarCommands)),
                (6, category(1155, "Assign Special Abilities", "feat", "ir_xability", FeatAssignRing)),
                (7, Icon(Category("Emote", "emote", Emotes), "ir_emotes")));
        }

        /// <summary>Prepares a category's entries for assigning: only entries that carry a quickbar
        /// slot can be picked, and a crafting entry assigns the craft command.</summary>
        private static void ForAssigning(List<RadialEntry> entries)
        {
            foreach (var entry in entries)
            {
                // Hidden entries and entries that open a submenu are left unchanged.
                if (entry.Hidden || entry.Open != null) continue;
                // An existing slot is kept. Otherwise a look whose icons include ir_craft assigns
                // the craft command, and anything else gets no slot.
                entry.Slot ??= entry.Look is { } look && look.Icons.Contains("ir_craft")
                    ? new BarSlot { Kind = "command", Arg = "craft" }
                    : null;
                // An entry without a slot cannot be assigned, so it is disabled.
                entry.Disabled = entry.Slot == null;
            }
        }

        /// <summary>The other-actions quickslot category: examine, talk and barter always; animal
        /// empathy, pick pocket and open lock only when the book holds the skill.</summary>
        private List<RadialEntry> QuickbarOtherActions()
        {
            RadialEntry action(string arg, uint strref, string fallback, string icon) => Icon(
                SlotEntry(new BarSlot { Kind = "command", Arg = arg }, null, Tlk(strref, fallback)),
                icon);
            var ring = FixedRing(
                (0, action("examine", 67566, "Assign Examine", "ir_examine")),
                (2, action("talk", 67565, "Assign Talk To", "ir_dialog")),
                (7, action("barter", 67569, "Assign Barter", "ir_barter")));
            // Skill actions only for skills the book holds.
            foreach (var (skill, slot, strref, fallback, icon) in new[]
            {
                (id: 0,  slot: 4, strref: 67567u, fallback: "Assign Animal Empathy", icon: ""),
                (id: 13, slot: 5, strref: 67568u, fallback: "Assign Pick Pocket", icon: ""),
                (id: 9,  slot: 6, strref: 68656u, fallback: "Assign Open Lock", icon: "ir_picklock"),
            })
            {
                // The wedge stays empty when the book lacks the skill.
                if (_book.Skill(skill) == null) continue;
                var skillAction = SlotEntry(new BarSlot { Kind = "skill", Id = skill }, null, Tlk(strref, fallback));
                // An empty icon leaves the entry without an Icon wrapper.
                ring[slot] = icon.Length > 0 ? Icon(skillAction, icon) : skillAction;
            }
            return ring;
        }

        /// <summary>The command quickslot category: attack nearest, follow, stand your ground, guard
        /// me and heal me.</summary>
        private List<RadialEntry> QuickbarCommands()
        {
            // Fills wedges 2 to 6 only.
            RadialEntry command(string arg, uint strref, string fallback, string icon) => Icon(
                SlotEntry(new BarSlot { Kind = "command", Arg = arg }, null, Tlk(strref, fallback)),
                icon);
            return FixedRing(
                (2, command("attacknearest", 5345, "Attack Nearest", "ir_attacknearest")),
                (3, command("follow", 682, "Follow", "ir_follow")),
                (4, command("standground", 1477, "Stand Your Ground", "ir_standgrnd")),
                (5, command("guardme", 1474, "Guard Me", "ir_guard")),
                (6, command("healme", 1483, "Heal Me", "ir_healme")));
        }

        /// <summary>
        /// Visible alone is not enough: one of a target, a ground point, an inventory item or a
        /// custom root must also be set.
        /// </summary>
        public bool IsOpen => Visible && (_target != null || _ground != null || _inventoryItem != null || _custom);
        public IReadOnlyList<RadialEntry> Shown => _shown;
        public int Hovered => _hover;
        public Vector2 Centre => _centre;
        public Vector2 Pointer => _pointer;
        public bool IsSelf => _target?.ObjectId == Session.ControlledId;
        /// <summary>
        /// A nested ring reports the entry it was opened from. A root ring reports _rootEntry, and
        /// an empty stack reports null.
        /// </summary>
        public RadialEntry ParentEntry => _stack.Count > 1 ? _stack[^1].Parent : _stack.Count == 1 ? _rootEntry : null;
        public ObjectView Target => _target;
        /// <summary>Icon resrefs of the target item; empty when the target is not an item or its
        /// facts carry none.</summary>
        public string[] TargetItemIcons => _target?.Kind == ObjectKind.Item && Facts is { } facts
            && facts.TryGetProperty("itemIcon", out var icons) && icons.ValueKind == System.Text.Json.JsonValueKind.Array
                ? icons.EnumerateArray().Select(icon => icon.GetString() ?? "").ToArray()
                : Array.Empty<string>();
        /// <summary>The item the menu is about: the inventory or container item it was opened on,
        /// else the target item built from its facts; null otherwise.</summary>
        public ItemEntry TargetItemArt
        {
            get
            {
                // An inventory item wins over a container item, and either wins over the target.
                ItemEntry carried = _inventoryItem ?? _foreignItem;
                if (carried != null) return carried;
                var icons = TargetItemIcons;
                // Returns null unless the target is an item whose facts list at least one icon.
                if (icons == null || icons.Length == 0 || Facts is not { } facts || _target == null) return null;
                // A missing key gives the fallback. JsonElement.GetInt32 throws when a key is
                // present but not an integer.
                int Number(string key, int fallback) => facts.TryGetProperty(key, out var value) ? value.GetInt32() : fallback;
                // With absent facts the base defaults to -1, the stack to 1 and the size to 1x1.
                return new ItemEntry(_target.ObjectId, _target.DisplayName, Number("itemBase", -1),
                    Number("itemStack", 1), icons, -1, 0, true)
                {
                    Info = new ItemInfo { Width = Number("itemWidth", 1), Height = Number("itemHeight", 1) },
                };
            }
        }
        /// <summary>The target's portrait resref, from the object or else from its facts; empty when
        /// there is none.</summary>
        public string TargetPortrait => _target?.Portrait is { Length: > 0 } portrait ? portrait : (Facts is { } facts
            && facts.TryGetProperty("portrait", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String
                ? p.GetString() : "") ?? "";
        /// <summary>
        /// Ring titles listed from the root ring to the innermost ring.
        /// </summary>
        public IReadOnlyList<string> Path => _stack.Select(x => x.Title).ToList();
    }
}
