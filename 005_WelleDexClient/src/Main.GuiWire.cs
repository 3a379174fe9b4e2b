using System;
using System.Text.Json;
using WelleDex.Net;

namespace WelleDex.Client;

public partial class Main
{
    /// <summary>
    /// The module's GUI commands as the GUI capture writes them, after <see cref="Tag"/>:
    /// <c>dis &lt;panel&gt; [pc]</c> disables a panel (only for the controlled character with
    /// <c>pc</c>) and <c>pop &lt;panel&gt;</c> forces one open, read into the same
    /// <c>gui-disable</c> and <c>gui-panel</c> notices the bridge makes of those server messages.
    /// </summary>
    private static class GuiWireMessage
    {
        public const string Tag = "gui";

        /// <summary>The notice for one tagged line, or null for a command that has none.</summary>
        public static NotifyMessage? Parse(string line, uint controlled)
        {
            var part = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (part.Length < 3 || !int.TryParse(part[2], out int panel)) return null;
            return part[1] switch
            {
                "dis" => new NotifyMessage
                {
                    Kind = "gui-disable",
                    Json = part.Length > 3 && part[3] == "pc"
                        ? JsonSerializer.Serialize(new { panel, disabled = true, target = controlled })
                        : JsonSerializer.Serialize(new { panel, disabled = true }),
                },
                "pop" => new NotifyMessage { Kind = "gui-panel", Json = JsonSerializer.Serialize(new { panel }) },
                _ => null,
            };
        }
    }
}
