namespace WelleDex.Client.UI.Classic
{
    /// <summary>A control whose info line the chrome should restate itself.
    /// The engine keeps this text per frame (<c>HoverInfoSet</c> runs each frame its panel is shown),
    /// and an ability's own grid restates it after the chat has faded; a one-shot line does not stay.</summary>
    public interface IClassicHover
    {
        /// <summary>
        /// These lines are read again each frame the panel is shown, so they must reflect the
        /// current state.
        /// </summary>
        string[] HoverLines();

        /// <summary>No delay before showing: the grid spells out its own tip after a cell behind the
        /// pointer for 0.25s (SimpleControl.cs:322), which an info line need not copy.</summary>
        bool HoverInstant => false;
    }
}
