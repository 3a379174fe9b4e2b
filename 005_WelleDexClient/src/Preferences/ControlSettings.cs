namespace WelleDex.Client.Preferences;

/// <summary>input bindings: each action can have up to two key bindings</summary>
public sealed class ControlSettings
{
    /// <summary>action name -> up to two bindings</summary>
    public Dictionary<string, List<KeyBind>> Bindings { get; set; } = new();

    /// <summary>drops actions we no longer know and clamps each list to two non blank bindings</summary>
    internal void Normalize()
    {
        // A file may hold null for the whole map or for a single list.
        Bindings ??= new Dictionary<string, List<KeyBind>>();
        // The keys are copied first because the loop removes and replaces entries while iterating.
        foreach (var name in Bindings.Keys.ToList())
        {
            // unknown actions come from settings written by another build: dropping them loses nothing we can use
            if (ActionCatalog.Find(name) is null) { Bindings.Remove(name); }
            else { Bindings[name] = (Bindings[name] ?? []).Where(b => b is not null && !b.IsEmpty).Take(2).ToList(); }
        }
    }
}
