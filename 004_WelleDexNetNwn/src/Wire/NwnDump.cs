using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using WelleDex.Net.Nwn.Messages;

namespace WelleDex.Net.Nwn.Wire;

#pragma warning disable IDE0305

/// <summary>JSON dump of a decoded wire value. Structs become tagged objects; unknown values
/// fall back to <c>ToString</c>.</summary>
public static class NwnDump
{
    /// <summary>
    /// Arm order matters: byte[] must come before IList to dump as hex, and integers go through
    /// decimal so every long and ulong stays exact. A Gui entry with Op 0 gets no suffix.
    /// </summary>
    public static JsonNode? ToJson(object? v) => v switch
    {
        null => null,
        NwnTagged t => ToJson(t.Value),
        GameObjUpdateMessages.ObjListGuiEntry gui => Typed($"Gui{gui.Element}{(gui.Op == 0 ? "" : gui.Op.ToString())}", gui.Value),
        NwnLocString ls => ls.IsStrRef
            ? new JsonObject { ["strref"] = ls.StrRef, ["gender"] = ls.Gender }
            : new JsonObject { ["text"] = ls.Text },
        Enum e => JsonValue.Create(e.ToString()),
        bool b => b,
        string s => s,
        byte[] b => Convert.ToHexString(b),
        float f => f,
        double d => d,
        byte or sbyte or short or ushort or int or uint or long or ulong => JsonValue.Create(Convert.ToDecimal(v)),
        ITuple tp => new JsonArray([.. Enumerable.Range(0, tp.Length).Select(i => ToJson(tp[i]))]),
        IList list => new JsonArray([.. list.Cast<object?>().Select(ToJson)]),
        INwnStruct s => Typed(s.GetType().Name, s),
        _ => JsonValue.Create(v.ToString()),
    };

    /// <summary>A struct as a JSON object: <c>$</c> is the type name, then one entry per
    /// <see cref="NwnFieldAttribute"/> property.</summary>
    private static JsonObject Typed(string type, object value)
    {
        // "$" goes in first, so a field named "$" would replace it.
        var o = new JsonObject { ["$"] = type };
        foreach (var prop in value.GetType().GetProperties())
        {
            var attr = prop.GetCustomAttribute<NwnFieldAttribute>();
            // Properties without the attribute are left out of the dump.
            if (attr != null) o[attr.Name] = ToJson(prop.GetValue(value));
        }
        return o;
    }
}
