/*
 * Drags an item picked up off the ground, using an ItemDrag payload marked with source "ground".
 * Start refuses to run while another GUI drag is active, adds the carrier, plays the pickup sound
 * and forces the drag. While active, _Process cancels the drag every frame once the area or
 * controlled id changes, the inventory closes, or the item leaves the session's objects. This node
 * sends no request itself: whatever accepts the payload handles the drop, and the node frees
 * itself when the drag ends.
 */
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Views;
using WelleDex.Client.UI.Classic;

namespace WelleDex.Client.UI.Kit;

/// Visible drag carrier for an item picked up off the ground.
public partial class GroundItemCarry : Control
{
    ClientSession _session = null!;
    AreaView? _area;
    uint _owner;
    ItemDrag _drag = null!;
    Func<bool> _inventoryOpen = null!;
    bool _active;

    public static void Start(Control host, ClientSession session, ItemEntry item, Func<bool> inventoryOpen)
    {
        // Nothing starts without content and an area, or while a drag is already in progress.
        if (session.Content is not { } content || session.Area is not { } area
            || host.GetViewport().GuiIsDragging())
            return;
        var node = new GroundItemCarry
        {
            Name = "GroundItemCarry",
            MouseFilter = MouseFilterEnum.Ignore,
            _session = session,
            _area = area,
            _owner = session.ControlledId,
            _inventoryOpen = inventoryOpen,
            _active = true,
            _drag = new ItemDrag
            {
                Item = item,
                Source = "ground",
                ServerPlacementSound = true
            }
        };
        PointerCarry.Add(host, node);
        var assets = ClassicAssets.For(content);
        var preview = ClassicItemArt.DragPreview(assets, item, ClassicItemArt.IconSize(assets, item) / 2f);
        ItemDragging.PlayPickupSound(content);
        node.ForceDrag(node._drag, preview);
    }

    public override void _Process(double delta)
    {
        // These checks run only until the drag ends.
        if (!_active)
            return;
        // The item id must still be in _session.Objects, so an item removed from the world ends
        // the carry.
        if (_session.Area != _area || _session.ControlledId != _owner || !_inventoryOpen()
            || !_session.Objects.ContainsKey(_drag.Item.Id))
            GetViewport().GuiCancelDrag();
    }

    public override void _Input(InputEvent e)
    {
        ItemDragging.Observe(e);
        if (!_active)
            return;
        // Escape or a right click cancels the drag and consumes the event.
        if (e is InputEventKey { Keycode: Key.Escape, Pressed: true }
            || e is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true })
        {
            GetViewport().GuiCancelDrag();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Notification(int what)
    {
        if (what != NotificationDragEnd || !_active)
            return;
        // Cancelling or dropping both end here, and the node frees itself.
        _active = false;
        QueueFree();
    }
}
