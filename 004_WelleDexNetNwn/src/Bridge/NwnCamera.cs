using System.Text.Json.Nodes;
using static WelleDex.Net.Nwn.Messages.CameraMessages;
using WelleDex.Net.Nwn.Wire;

namespace WelleDex.Net.Nwn.Bridge;

/// <summary>
/// The server's camera messages, passed on to the client as notifications.
/// </summary>
public static class NwnCamera
{
    /// <summary>
    /// Both ids are compared and sent as raw ids; only the attach case uses them.
    /// </summary>
    private const uint Self = 0x7FFFFFFF;
    private const uint InvalidObject = 0x7F000000;

    /// <summary>Whether the message was a camera message; if so it has been sent to the client.</summary>
    public static bool ToClient(NwnMessage message, uint player, Action<byte[]> emit)
    {
        // Only the cases below are handled; any other message emits nothing and returns false.
        switch (message)
        {
        // Each of the four fields may be absent. Degrees never returns a negative, so a direction
        // of -1 cannot be mistaken for a real facing.
        case CameraChangeLocation move:
            // A distance of -1 changes nothing — the client's own convention, here too.
            Camera(new JsonObject
            {
                ["op"] = "facing",
                // The plugin says radians; the client faces in degrees.
                ["direction"] = move.Angle is float radians ? Degrees(radians) : -1,
                ["distance"] = move.Distance ?? -1,
                ["pitch"] = move.Pitch ?? -1,
                ["transition"] = move.SmoothTranslation ?? 0,
            });
            return true;

        case CameraSetMode mode:
            Camera(new JsonObject { ["op"] = "mode", ["mode"] = (int)mode.Mode });
            return true;

        // Store goes out as its own notification kind, not as a camera op, unlike restore.
        case CameraStore:
            Notify(emit, player, "camera-store", new JsonObject());
            return true;

        case CameraRestore:
            Camera(new JsonObject { ["op"] = "restore" });
            return true;

        case CameraSetHeight height:
            Camera(new JsonObject { ["op"] = "height", ["height"] = height.Height });
            return true;

        case CameraLockPitch pitch:
            Notify(emit, player, "camera-lock", new JsonObject { ["which"] = "pitch", ["locked"] = pitch.Lock });
            return true;

        case CameraLockDist distance:
            Notify(emit, player, "camera-lock", new JsonObject { ["which"] = "distance", ["locked"] = distance.Lock });
            return true;

        // Yaw is sent as "direction", the same name the facing op uses.
        case CameraLockYaw yaw:
            Notify(emit, player, "camera-lock", new JsonObject { ["which"] = "direction", ["locked"] = yaw.Lock });
            return true;

        case CameraSetLimits limits:
            Camera(new JsonObject
            {
                ["op"] = "limits",
                ["minPitch"] = limits.MinPitch,
                ["maxPitch"] = limits.MaxPitch,
                ["minDistance"] = limits.MinDist,
                ["maxDistance"] = limits.MaxDist,
            });
            return true;

        case CameraSetFlags flags:
            Camera(new JsonObject { ["op"] = "flags", ["flags"] = flags.Flags });
            return true;

        case CameraAttach attach:
            // The player's own character, by either name, goes out as no object.
            Camera(new JsonObject
            {
                ["op"] = "attach",
                ["target"] = attach.Target == Self || attach.Target == player ? InvalidObject : attach.Target,
                ["findClearView"] = attach.FindClearView,
            });
            return true;
        }

        return false;

        void Camera(JsonObject json)
            => Notify(emit, player, "camera", json);
    }

    // The plugin's facings are radians; the client's are degrees.
    private static float Degrees(float radians)
    {
        // C#'s % keeps the sign of the dividend, so a negative result is lifted into 0–360: -π/2
        // gives -90, then 270; 5π/2 gives 450 % 360 = 90.
        var degrees = radians * (180 / MathF.PI) % 360;
        return degrees < 0 ? degrees + 360 : degrees;
    }

    /// <summary>
    /// Every notification names the player as its subject and carries the JSON as a string.
    /// </summary>
    private static void Notify(Action<byte[]> emit, uint player, string kind, JsonObject json)
        => emit(new NotifyMessage { Kind = kind, Subject = player, Json = json.ToJsonString() }.Write());
}
