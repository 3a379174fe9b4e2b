namespace WelleDex.Game.Scripting;

/// <summary>
/// marks a method as the implementation of a nwscript.nss function; a
/// method may carry several names.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class NwFuncAttribute(string name) : Attribute {
	public string Name { get; } = name;
}

/// <summary>
/// named values describing the event a script runs for: object ids
/// (uint), ints, strings and other values.
/// </summary>
public sealed class EventContext {
	public readonly Dictionary<string, object?> Values = new(StringComparer.Ordinal);

	/// <summary>
	/// a missing key, or a value that is not a uint, such as a boxed int, gives 0x7F000000.
	/// </summary>
	public uint Obj(string key) => Values.TryGetValue(key, out var v) && v is uint u ? u : 0x7F000000;
	/// <summary>
	/// a boxed uint is not an int here and gives 0.
	/// </summary>
	public int Int(string key) => Values.TryGetValue(key, out var v) && v is int i ? i : 0;
	/// <summary>
	/// null and non-string values give an empty string.
	/// </summary>
	public string Str(string key) => Values.TryGetValue(key, out var v) ? v as string ?? "" : "";

	public EventContext Set(string key, object? value) { Values[key] = value; return this; }

	/// <summary>
	/// copies a child context's values into this one, leaving out the
	/// event script types and the "param:" entries.
	/// </summary>
	public void CopyPayloadFrom(EventContext child) {
		// child values overwrite existing keys; the skipped keys keep whatever this context
		// already had.
		foreach (var (key, value) in child.Values)
			if (key is not ("EventScriptType" or "DirectEventScriptType")
				&& !key.StartsWith("param:", StringComparison.Ordinal))
				Values[key] = value;
	}

	/// <summary>
	/// a shallow copy holding all values.
	/// </summary>
	public EventContext Clone() {
		var c = new EventContext();
		foreach (var (key, value) in Values) c.Values[key] = value;
		return c;
	}
}
