/*
 * Carries a gold stack under the pointer as a Godot drag, and asks the server to drop that gold on
 * the ground where it is released. Start checks its inputs, builds the carrier node with the
 * session, area and controlled id of that moment, and forces a drag with a gold icon preview.
 * _Input cancels the drag on Escape or right click. When the drag ends, _Notification sends
 * "drop-gold" only if the drag was not cancelled, nothing changed meanwhile, no control accepted
 * the drop, and the pointer hits ground in the world.
 */
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Client.UI.Classic;
using Vector2 = Godot.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace WelleDex.Client.UI.Kit;

public partial class GoldCarry : Control
{
    ClientSession _session = null!;
    int _count;
    uint _area;
    uint _owner;
    AreaView? _sourceArea;
    Func<Vector2, Vector3?> _pickGround = null!;
    bool _active;
    bool _cancelled;

    public static void Start(Control owner, ClientSession session, int count, Func<Vector2, Vector3?> pickGround)
    {
        // A zero or negative amount, or a session with no content or area, starts nothing.
        if (count <= 0 || session.Content is not { } content || session.Area is not { } area)
            return;
        var row = content.Resources.TwoDA("baseitems");
        // This entry only feeds the drag preview art, and its icon name is lowercased.
        var item = new ItemEntry(0, "Gold", 76, count,
            new[] { row.Get(76, "DefaultIcon").ToLowerInvariant() }, -1, 0, true)
        {
            // Slot width and height default to 2 when the table gives none.
            Info = new ItemInfo
            {
                Width = row.GetInt(76, "InvSlotWidth", 2),
                Height = row.GetInt(76, "InvSlotHeight", 2)
            }
        };
        // Area and controlled id are captured here so the drop can be refused if either has
        // changed by release time.
        var node = new GoldCarry
        {
            Name = "GoldCarry", MouseFilter = MouseFilterEnum.Ignore,
            _session = session, _count = count, _active = true,
            _area = area.Info.AreaId, _sourceArea = area,
            _owner = session.ControlledId,
            _pickGround = pickGround
        };
        PointerCarry.Add(owner, node);
        var assets = ClassicAssets.For(content);
        var preview = ClassicItemArt.DragPreview(assets, item, ClassicItemArt.IconSize(assets, item) / 2f);
        // The payload is a bare RefCounted, so the drop is decided in _Notification rather than by
        // a receiving control.
        node.ForceDrag(new RefCounted(), preview);
    }

    public override void _Input(InputEvent e)
    {
        // Observe is called for every event, even after the carry has ended.
        ItemDragging.Observe(e);
        if (!_active)
            return;
        if (e is InputEventKey { Keycode: Key.Escape, Pressed: true }
            || e is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true })
        {
            // The flag is set before cancelling, so drag-end handling treats this as a cancel and
            // not as a drop.
            _cancelled = true;
            GetViewport().GuiCancelDrag();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Notification(int what)
    {
        if (what != NotificationDragEnd || !_active)
            return;
        // Clearing _active makes later drag-end notifications and input do nothing.
        _active = false;
        if (!_cancelled && _session.Area == _sourceArea
            && _session.ControlledId == _owner && !GetViewport().GuiIsDragSuccessful()
            && ItemDragging.OverWorld(this) && _pickGround(ItemDragging.Pointer(this)) is { } point)
        {
            _session.Request("drop-gold",
                new { amount = _count, area = _area, position = new[] { point.X, point.Y, point.Z } });
        }
        // The node frees itself whether or not a request was sent.
        QueueFree();
    }
}
