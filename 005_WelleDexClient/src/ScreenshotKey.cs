using System.IO;
using Godot;
using WelleDex.Client.Preferences;

namespace WelleDex.Client;

// One shot of the current frame to `user://screenshots/`, read through the
// same binding router as the rebindable actions.
public partial class ScreenshotKey : Node
{
    public override void _UnhandledInput(InputEvent e)
    {
        if (!InputBindings.Pressed(e, "screenshot"))
        {
            return;
        }

        // The press is marked handled first, so no other node acts on it.
        GetViewport().SetInputAsHandled();
        Image image = GetViewport().GetTexture().GetImage();
        string dir = ProjectSettings.GlobalizePath("user://screenshots");
        Directory.CreateDirectory(dir);
        // Names have one-second resolution, so a second shot in the same second overwrites the
        // first.
        string path = Path.Combine(dir, $"welledex_{System.DateTime.Now:yyyyMMdd_HHmmss}.png");
        image.SavePng(path);
        GD.Print("[client] screenshot saved to " + path);
    }
}
