/*
 * PlayerInput is a Godot node that turns bound actions into messages for the session. Discrete
 * presses arrive in _UnhandledInput: the game menu is handled first, movement keys send an
 * immediate DriveInputMessage, other actions invoke callbacks or session requests, and quick-group
 * keys are tried last. _PhysicsProcess builds the continuous drive state from a scripted override,
 * the keyboard or the pointer target, and sends it when it changes or when the quarter-second
 * resend timer runs out. Both paths share _lastActive and _resend, so a press handled in
 * _UnhandledInput affects what the next physics tick sends.
 */
using WelleDex.Client.Preferences;
using WelleDex.Client.Rendering;
using WelleDex.Client.UI;
using WelleDex.Client.UI.DM;
using WelleDex.Client.UI.HudParts;
using WelleDex.Client.Views;
using WelleDex.Net;
using Godot;
using Convert = WelleDex.Client.Rendering.Convert;

namespace WelleDex.Client.Gameplay;

/// <summary>
/// Translates input into intent.
/// </summary>
public partial class PlayerInput : Node
{
    /// <summary>
    /// Gesture and Attack step through these arrays in order, wrapping back to the start with a
    /// modulo on their counters.
    /// </summary>
    private static readonly string[] Gestures = { "greeting", "salute", "tlklaugh", "drink", "taunt" };
    private static readonly string[] Attacks = { "nwslashl", "nwkickr", "1hslashr" };

    /// <summary>
    /// Session and Camera are dereferenced without null checks, so they must be assigned before
    /// input arrives. The Action callbacks are invoked with ?., so leaving one unassigned turns its
    /// key into a no-op.
    /// </summary>
    public ClientSession Session;
    public OrbitCamera Camera;
    public System.Action ToggleInventory;
    public System.Action ToggleCharacter;
    public System.Action ToggleJournal;
    public System.Action ToggleMap;
    public System.Action ToggleSpellbook;
    public bool Stealth;
    public bool Detect;
    /// <summary>
    /// When set, this overrides keyboard and pointer entirely in _PhysicsProcess, and its direction
    /// is sent camera-relative.
    /// </summary>
    public (Vector2 Direction, bool Walk)? Scripted;
    public System.Action OpenGameMenu;
    public System.Action OpenOptions;
    public System.Action OpenPlayerList;
    public System.Action OpenQuickChat;
    public System.Func<bool> KeyboardMenuOpen;
    public System.Action ToggleGui;
    public System.Action<int> CycleInventory;
    public System.Action<string> Feedback;
    public bool SinglePlayer;
    public HudState HudState;
    public Interaction Interaction;

    /// <summary>
    /// There are four groups, indexed 0 to 3. QuickGroupKey walks all of them through
    /// _groups.Count.
    /// </summary>
    private readonly QuickGroups _groups = new(4);
    private int _gesture;
    private int _attack;
    /// <summary>
    /// The last values sent by _PhysicsProcess are kept for change detection. _resend is a
    /// countdown in seconds.
    /// </summary>
    private Vector3 _lastDir;
    private bool _lastWalk;
    private double _resend;
    private float _lastTurn;
    private bool _lastMouse;
    private bool _lastActive;

    /// <summary>The keyboard move input this frame.</summary>
    public static Vector2 KeyInput { get; private set; }
    /// <summary>
    /// Blocked is static, so it is shared by every instance. It suppresses every action except
    /// game_menu and zeroes keyboard and pointer drive.
    /// </summary>
    public static bool Blocked { get; set; }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only fresh key presses (echo repeats are excluded) and mouse button presses get past
        // this check. A key release is noticed only by the change detection in _PhysicsProcess.
        if (!(e is InputEventKey { Pressed: true, Echo: false }) && !(e is InputEventMouseButton { Pressed: true })) return;

        if (Pressed(e, "game_menu"))
        {
            // The menu opens only when there was no window to close. This branch comes before the
            // Blocked check, so it still works while input is blocked.
            if (!WindowStack.CloseTop()) OpenGameMenu?.Invoke();
        }
        else
        {
            if (Blocked) return;
            // Any one of the six movement actions rereads all of them. Holding move_forward and
            // then pressing move_right sends the direction (1,1,0). turn_left gives +1 and
            // turn_right gives -1.
            if (Pressed(e, "turn_left") || Pressed(e, "turn_right") || Pressed(e, "move_forward") || Pressed(e, "move_back") || Pressed(e, "move_left") || Pressed(e, "move_right"))
            {
                // One message carries both axes so the server applies them instantly.
                float turn = (Input.IsActionPressed("turn_left") ? 1 : 0) - (Input.IsActionPressed("turn_right") ? 1 : 0);
                Vector3 direction = new((Input.IsActionPressed("move_right") ? 1 : 0) - (Input.IsActionPressed("move_left") ? 1 : 0), (Input.IsActionPressed("move_forward") ? 1 : 0) - (Input.IsActionPressed("move_back") ? 1 : 0), 0);
                _lastActive = turn != 0 || direction != Vector3.Zero;
                Session.Send(new DriveInputMessage { Direction = Convert.N(direction), Turn = turn, Walk = WalkHeld, Active = _lastActive }.Write());
                // Zeroing the timer makes the next physics tick's decrement drop below zero, so
                // that tick sends as well.
                _resend = 0;
            }
            else if (Pressed(e, "toggle_stance")) ToggleStance();
            else if (Pressed(e, "character")) ToggleCharacter?.Invoke();
            else if (Pressed(e, "journal")) ToggleJournal?.Invoke();
            else if (Pressed(e, "map")) ToggleMap?.Invoke();
            else if (Pressed(e, "spellbook")) ToggleSpellbook?.Invoke();
            else if (Pressed(e, "rest")) Session.Request("rest");
            else if (Pressed(e, "stealth")) Session.Request("action-mode", new { mode = 1, on = !Stealth });
            else if (Pressed(e, "detect")) Session.Request("action-mode", new { mode = 0, on = !Detect });
            else if (Pressed(e, "gesture")) Gesture();
            else if (Pressed(e, "attack")) Attack();
            else if (Pressed(e, "inventory")) ToggleInventory?.Invoke();
            else if (Pressed(e, "options")) OpenOptions?.Invoke();
            else if (Pressed(e, "player_list")) OpenPlayerList?.Invoke();
            else if (Pressed(e, "toggle_gui")) ToggleGui?.Invoke();
            else if (Pressed(e, "inventory_previous")) CycleInventory?.Invoke(-1);
            else if (Pressed(e, "inventory_next")) CycleInventory?.Invoke(1);
            else if (Pressed(e, "camera_mode")) NextCameraMode();
            else if (Pressed(e, "pause")) Pause();
            else if (Pressed(e, "radial_self")) RadialOnSelf();
            else if (Pressed(e, "quick_chat")) OpenQuickChat?.Invoke();
            else if (Pressed(e, "toggle_keyhole")) Feedback?.Invoke("Keyhole dissolve is not available yet.");
            else if (!QuickGroupKey(e)) return;
        }
        // This is reached only when some branch matched. Unmatched events returned earlier and
        // keep propagating.
        GetViewport().SetInputAsHandled();

        static bool Pressed(InputEvent ev, string action) => InputBindings.Pressed(ev, action);
    }

    /// Walk unless the binding says otherwise.
    public static bool WalkHeld => Input.IsActionPressed("walk") != Settings.Current.Gameplay.AlwaysWalk;

    /// Walk unless the binding modifiers decide otherwise for an input with its own modifier state.
    public static bool WalkAtPointer(InputEventWithModifiers pointer) =>
        InputBindings.HeldAtPointer("walk", pointer) != Settings.Current.Gameplay.AlwaysWalk;

    public void ToggleStance() => Session.Send(new ActionRequestMessage { Action = ActionKind.ToggleStance }.Write());

    /// <summary>
    /// With four gestures, the fifth press returns to the first.
    /// </summary>
    public void Gesture() => Session.Send(new ActionRequestMessage { Action = ActionKind.Emote, Argument = Gestures[_gesture++ % Gestures.Length] }.Write());

    private void Pause() => Session.Request("pause");

    private void NextCameraMode()
    {
        // The new mode is saved to settings before it is applied to the camera and announced.
        var next = CameraModes.Next(Camera.Mode);
        Settings.Update(s => s.Gameplay.CameraMode = (int)next);
        Camera.Mode = next;
        Feedback?.Invoke(CameraModes.Name(next));
    }

    /// Context actions on your controlled character.
    private void RadialOnSelf()
    {
        // This needs both a controlled character and an OpenRadial handler. Pressing again while
        // the radial is open closes it instead.
        if (Session.Controlled is { } self && Interaction?.OpenRadial is { } opened)
        {
            if (Interaction.RadialOpen?.Invoke() == true) { Interaction.CloseRadial?.Invoke(); return; }
            // A point behind the camera cannot be unprojected meaningfully, so the screen centre
            // is used instead. Otherwise the point 1.2 units above the character is used.
            var screen = Camera.IsPositionBehind(self.GlobalPosition)
                ? GetViewport().GetVisibleRect().Size / 2
                : Camera.UnprojectPosition(self.GlobalPosition + Vector3.Up * 1.2f);
            opened(self, screen);
        }
    }

    /// Quick groups: set from the selection, or select the first member that still exists.
    private bool QuickGroupKey(InputEvent e)
    {
        for (int k = 0; k < _groups.Count; k++)
        {
            if (InputBindings.Pressed(e, ActionCatalog.QuickGroupSet(k)))
            {
                // A group stores only the single current selection. An id of 0 means nothing was
                // selected, and the message reports the group as cleared.
                uint chosen = HudState?.Selected ?? 0;
                _groups.Set(k, [chosen]);
                Feedback?.Invoke(chosen != 0 ? $"Quick group {k + 1} set." : $"Quick group {k + 1} cleared (nothing was selected).");
                return true;
            }
            if (InputBindings.Pressed(e, ActionCatalog.QuickGroupPick(k)))
            {
                // Ids whose objects are no longer in Session.Objects are filtered out, and the
                // first survivor is selected.
                var chosen = _groups.Pick(k, id => Session.Objects.ContainsKey(id));
                if (chosen.Count > 0) HudState?.Select(chosen[0]);
                return true;
            }
        }
        // Returning false makes _UnhandledInput return without marking the event handled.
        return false;
    }

    public void Attack() => Session.Send(new ActionRequestMessage { Action = ActionKind.Attack, Argument = Attacks[_attack++ % Attacks.Length] }.Write());

    public override void _PhysicsProcess(double delta)
    {
        // The field is copied once so that every check below sees the same value.
        var scripted = Scripted;                 // the story's hand on the stick until it lets go
        Vector2 input;
        bool walk;
        float turn = 0;
        if (scripted is { } s)
        {
            input = s.Direction;
            walk = s.Walk;
        }
        else if (ChatInput.Typing || Blocked || (KeyboardMenuOpen?.Invoke() ?? false))
        {
            // Zero movement with turn left at 0 reads as inactive, so the character stops while
            // the player types or a menu is open.
            input = Vector2.Zero;
            walk = false;
        }
        else
        {
            input = new Vector2((Input.IsActionPressed("move_right") ? 1 : 0) - (Input.IsActionPressed("move_left") ? 1 : 0), (Input.IsActionPressed("move_forward") ? 1 : 0) - (Input.IsActionPressed("move_back") ? 1 : 0));
            walk = WalkHeld;
            turn = (Input.IsActionPressed("turn_left") ? 1 : 0) - (Input.IsActionPressed("turn_right") ? 1 : 0);
        }
        // KeyInput reflects only the player's own keys, and it is zero while a script drives.
        KeyInput = scripted is not null ? Vector2.Zero : input;
        if (scripted is not null)
        {
            // Inputs shorter than about 0.1 count as none. Otherwise the normalized input is
            // mapped through the camera and then into area space.
            Vector3 sdir = input.LengthSquared() > 0.01f ? CameraRelative(input.Normalized()) : Vector3.Zero;
            // This is sent unreliably every tick with no change detection, and the _last fields
            // are not updated.
            Session.Send(new MoveInputMessage { Direction = Convert.N(sdir), Walk = walk }.Write(), reliable: false);
            return;
        }
        // Pointer travel, overridden by an explicit keyboard move.
        bool mouse = input == Vector2.Zero && turn == 0 && Interaction?.MouseDriveTarget is not null
            && !Blocked && !ChatInput.Typing && KeyboardMenuOpen?.Invoke() != true;
        // The pointer target is used directly as the direction, and its own walk flag replaces the
        // keyboard one.
        Vector3 direction = mouse ? Interaction!.MouseDriveTarget!.Value : new Vector3(input.X, input.Y, 0);
        if (mouse) walk = Interaction!.MouseDriveWalk;
        bool active = mouse || input != Vector2.Zero || turn != 0;

        // Changes go out at once; otherwise the input is resent every quarter second.
        _resend -= delta;

        // The threshold of 0.0004 is a squared distance of 0.02. Turning (0,1,0) into (1,1,0)
        // gives a squared distance of 1, so it sends. The periodic resend covers lost unreliable
        // packets.
        if (direction.DistanceSquaredTo(_lastDir) > 0.0004f || walk != _lastWalk || turn != _lastTurn || mouse != _lastMouse || active != _lastActive || _resend <= 0)
        {
            // Only start and stop transitions go reliably, so the server cannot miss a change in
            // activity.
            Session.Send(new DriveInputMessage { Direction = Convert.N(direction), Walk = walk, Turn = turn, Mouse = mouse, Active = active }.Write(),
                reliable: active != _lastActive);
            _lastDir = direction; _lastWalk = walk; _lastTurn = turn; _lastMouse = mouse; _lastActive = active;
            _resend = 0.25;
        }
    }

    private Vector3 CameraRelative(Vector2 input)
    {
        // Camera forward and right are flattened to the horizontal plane before they are combined,
        // so camera pitch does not shorten movement.
        Vector3 forward = -Camera.GlobalTransform.Basis.Z;
        forward.Y = 0;
        Vector3 right = Camera.GlobalTransform.Basis.X;
        right.Y = 0;
        Vector3 world = forward.Normalized() * input.Y + right.Normalized() * input.X;

        // The server integrates relative to the entered area's yaw.
        Vector3 local = Session.Space.GlobalTransform.Basis.Inverse() * world;
        // The local Z component is dropped and the result renormalized, leaving a unit direction
        // in the area's X/Y plane.
        return new Vector3(local.X, local.Y, 0).Normalized();
    }
}
