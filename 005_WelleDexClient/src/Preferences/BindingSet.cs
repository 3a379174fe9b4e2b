namespace WelleDex.Client.Preferences;

/// <summary>Face of the bind configuration. Reads fall back to the catalog defaults.</summary>
public sealed class BindingSet {
  private readonly ControlSettings _controls;

  public BindingSet(ControlSettings controls) => _controls = controls;

  /// <summary>
  /// A stored list exists only where it differs from the defaults. An empty stored list means the
  /// action was deliberately unbound and does not fall back to defaults.
  /// </summary>
  public IReadOnlyList<KeyBind> Get(string action) => _controls.Bindings.TryGetValue(action, out var list)
    ? list
    : ActionCatalog.Find(action)?.Defaults ?? [];

  public KeyBind? Get(string action, int slot) => slot < Get(action).Count ? Get(action)[slot] : null;

  public bool IsCustom(string action) => _controls.Bindings.ContainsKey(action);

  /// <summary>
  /// Uses record equality, so the modifiers must match as well as the key.
  /// </summary>
  public string? Owner(KeyBind bind, string? except = null) =>
    ActionCatalog.All.FirstOrDefault(a => a.Id != except && Get(a.Id).Contains(bind))?.Id;

  /// <summary>
  /// Binds a key to an action. The key is taken away from whoever had it -
  /// no key has two owners. Returns the IDs of the actions that lost it,
  /// or null if the action doesn't exist or can't be rebound, the slot is out
  /// of range, or the key belongs to an action that can't be rebound.
  /// </summary>
  public List<string>? Assign(string action, int slot, KeyBind bind) {
    var def = ActionCatalog.Find(action);
    if (def is null || !def.Rebindable || slot < 0 || slot >= ActionCatalog.SlotsPerAction) return null;

    var displaced = new List<string>();
    if (bind is { IsEmpty: false }) {
      var owner = Owner(bind, except: action);
      // A row that may not be changed doesn't lose its binding to somebody
      // else either.
      if (owner is not null && ActionCatalog.Find(owner) is { Rebindable: false }) return null;
      foreach (var other in ActionCatalog.All) {
        if (other.Id == action) continue;
        if (!Get(other.Id).Contains(bind)) continue;
        Set(other.Id, Get(other.Id).Where(b => b != bind).ToList());
        displaced.Add(other.Id);
      }
    }

    var list = Get(action).ToList();
    while (list.Count <= slot) list.Add(new KeyBind());
    list.Remove(bind);
    if (slot < list.Count) list[slot] = bind ?? new KeyBind();
    else list.Add(bind ?? new KeyBind());
    // Empty entries are dropped, so slots compact. For example, [W] with W assigned to slot 1
    // becomes [empty, W], which ends up as [W].
    Set(action, list.Where(b => !b.IsEmpty).ToList());
    return displaced;
  }

  /// <summary>
  /// Keeps only differences from the defaults. A list equal to the defaults removes the override,
  /// so IsCustom becomes false.
  /// </summary>
  void Set(string action, List<KeyBind> binds) {
    var defaults = ActionCatalog.Find(action)?.Defaults ?? [];
    if (binds.SequenceEqual(defaults)) _controls.Bindings.Remove(action);
    else _controls.Bindings[action] = binds;
  }

  public void Reset(string action) => _controls.Bindings.Remove(action);
  public void ResetAll() => _controls.Bindings.Clear();

  /// <summary>Pairs of actions sharing a key.</summary>
  public List<(string First, string Second, KeyBind Bind)> Conflicts() {
    var result = new List<(string, string, KeyBind)>();
    var all = ActionCatalog.All;
    for (int i = 0; i < all.Count; i++)
      foreach (var bind in Get(all[i].Id))
        for (int j = i + 1; j < all.Count; j++)
          if (Get(all[j].Id).Contains(bind)) result.Add((all[i].Id, all[j].Id, bind));
    return result;
  }
}
