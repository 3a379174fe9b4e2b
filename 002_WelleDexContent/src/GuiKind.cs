namespace WelleDex.Content;

/// <summary>
/// The kind of a GUI element.
/// </summary>
public enum GuiKind
{
    /// <summary>
    /// Values are explicit and skip 4 and 7, so new kinds need their own numbers.
    /// </summary>
    Custom = 0,
    Button = 1,
    CheckBox = 2,
    Panel = 3,
    Label = 5,
    Slider = 6,
    ListBox = 8,
    TextButton = 9,
}

/// <summary>
/// The kind of model an entity uses.
/// </summary>
public enum ModelClassification
{
    Other = 0,
    Effect = 1,
    Tile = 2,
    Character = 3,
    Door = 4,
    Item = 5,
    Gui = 6,
}
