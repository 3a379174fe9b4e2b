/*
 * Holds the radial menu's state: a stack of rings, each with its entries, title, page and entry
 * builder, plus the shown entries, tile actions, a hover index and a pluggable skin.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace WelleDex.Client.UI;

public partial class RadialMenu : Control {
    /// <summary>What the ring shows right now.</summary>
    public IReadOnlyList<RadialEntry> Preview { get; private set; } = Array.Empty<RadialEntry>();
    public interface ISkin {
        int Slots { get; }
        void Draw(Control canvas, RadialMenu menu);
        void Selected() { }
        /// <summary>
        /// Skins that don't override Prompt or Describe get false from them.
        /// </summary>
        bool Prompt(string message, string text, Action<string> ok) => false;
        bool Describe(BarSlot slot, SlotLook look) => false;
    }

    /// <summary>
    /// Throws on the first failed check, so checks lists only passing names.
    /// </summary>
    private static void Check(bool pass, string name, List<string> checks) {
        if (!pass) throw new InvalidOperationException(name);
        checks.Add(name);
    }

    private sealed class Ring {
        public List<RadialEntry> Entries = new();
        public required string Title;
        public int Page;
        public required Func<List<RadialEntry>> Build;
        public RadialEntry Parent;
    }

    private readonly List<Ring> _stack = new();
    private List<RadialEntry> _shown = new();
    private List<RadialEntry> _tileActions = new();
    /// <summary>
    /// Starts at -1, which is not a valid list index.
    /// </summary>
    private int _hover = -1;
}
