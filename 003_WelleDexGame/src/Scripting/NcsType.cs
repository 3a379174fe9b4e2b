namespace WelleDex.Game.Scripting;

/// <summary>
/// The type byte after an NCS opcode: a single operand type for CONST/RSADD, or the pair of
/// operand types for binary opcodes. Engine structures count up from 0x10 (single) and 0x30
/// (pairs). The decoder spells them in upper case, the IL compiler in PascalCase.
/// </summary>
public enum NcsType : byte
{
    INTEGER = 3, Int = INTEGER,
    FLOAT = 4, Float = FLOAT,
    STRING = 5, Str = STRING,
    OBJECT = 6, Obj = OBJECT,
    /// <summary>The first engine structure; the n-th is <c>ENGINE0 + n</c>.</summary>
    ENGINE0 = 0x10, Engine0 = ENGINE0,
    INTINT = 0x20, IntInt = INTINT,
    FLOATFLOAT = 0x21, FloatFloat = FLOATFLOAT,
    OBJECTOBJECT = 0x22, ObjObj = OBJECTOBJECT,
    STRINGSTRING = 0x23, StrStr = STRINGSTRING,
    STRUCTSTRUCT = 0x24, StructStruct = STRUCTSTRUCT,
    INTFLOAT = 0x25, IntFloat = INTFLOAT,
    FLOATINT = 0x26, FloatInt = FLOATINT,
    /// <summary>The first pair of engine structures; the n-th is <c>ENGINEENGINE0 + n</c>.</summary>
    ENGINEENGINE0 = 0x30, EngineEngine0 = ENGINEENGINE0,
    VECTORVECTOR = 0x3A, VectorVector = VECTORVECTOR,
    VECTORFLOAT = 0x3B, VectorFloat = VECTORFLOAT,
    FLOATVECTOR = 0x3C, FloatVector = FLOATVECTOR,
}
