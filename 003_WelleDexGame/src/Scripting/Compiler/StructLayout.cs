/*
 * Describes the types the script compiler works with. A CType pairs a name with a byte size and,
 * optionally, an engine type index or a StructLayout. Built-in types are shared singletons,
 * engine-backed types are four bytes wide, and struct types take their size from their layout. A
 * StructLayout keeps its fields in order with explicit offsets. Vector is the one built-in type
 * given a layout: three floats at offsets 0, 4 and 8.
 */
using System.Collections.Generic;

namespace WelleDex.Game.Scripting.Compiler;

/// <summary>
/// A compiler type. Engine-backed types carry their engine type index; structs carry their layout.
/// </summary>
public sealed class CType
{
    public readonly string Name;
    public readonly int Size;
    public readonly int Engine = -1;                // engine type index, or -1
    public readonly StructLayout Struct;            // null if not a struct

    private CType(string name, int size, int engine = -1, StructLayout s = null)
    { Name = name; Size = size; Engine = engine; Struct = s; }

    public static readonly CType Void = new CType("void", 0);
    public static readonly CType Int = new CType("int", 4);
    public static readonly CType Float = new CType("float", 4);
    public static readonly CType String = new CType("string", 4);
    public static readonly CType Object = new CType("object", 4);
    public static readonly CType Vector = new CType("vector", 12, -1, StructLayout.VectorLayout);
    public static readonly CType Action = new CType("action", 0);

    public static CType EngineType(string name, int index) { return new CType(name, 4, index); }
    public static CType StructType(StructLayout s) { return new CType("struct " + s.Name, s.Size, -1, s); }

    /// <summary>
    /// Vector carries VectorLayout but reports false here, so only types built by StructType count
    /// as structs.
    /// </summary>
    public bool IsStruct { get { return Struct != null && this != Vector; } }
    /// <summary>
    /// Types are compared by name only, so two struct types built from separate layouts with the
    /// same name compare as the same.
    /// </summary>
    public bool Same(CType o) { return Name == o.Name; }
    public override string ToString() { return Name; }
}

public sealed class StructLayout
{
    public required string Name;
    public readonly List<(string Name, CType Type, int Offset)> Fields = new List<(string, CType, int)>();

    public int Size
    {
        get
        {
            // Size is the end of the last field, e.g. for vector 8 + 4 = 12. This holds only if
            // fields were added in offset order, and no trailing padding is counted.
            if (Fields.Count == 0) return 0;
            var last = Fields[Fields.Count - 1];
            return last.Offset + last.Type.Size;
        }
    }

    public static readonly StructLayout VectorLayout = MakeVector();
    static StructLayout MakeVector()
    {
        var v = new StructLayout { Name = "vector" };
        v.Fields.Add(("x", CType.Float, 0));
        v.Fields.Add(("y", CType.Float, 4));
        v.Fields.Add(("z", CType.Float, 8));
        return v;
    }
}
