namespace WelleDex.Game.Scripting;

/// <summary>
/// NCS opcodes, the first byte of every instruction. The decoder and the interpreter spell them
/// as in the byte-code listings (<c>CPDOWNSP</c>), the IL compiler in PascalCase with the operand
/// suffix (<c>CpDownSp</c>, <c>AddII</c>); both names stand for the same byte.
/// </summary>
public enum NcsOp : byte
{
    CPDOWNSP = 1, CpDownSp = CPDOWNSP,
    RSADD = 2, RsAdd = RSADD,
    CPTOPSP = 3, CpTopSp = CPTOPSP,
    CONST = 4, Const = CONST,
    ACTION = 5, Action = ACTION,
    LOGANDII = 6, LogAndII = LOGANDII,
    LOGORII = 7, LogOrII = LOGORII,
    INCORII = 8, IncOrII = INCORII,
    EXCORII = 9, ExcOrII = EXCORII,
    BOOLANDII = 10, BoolAndII = BOOLANDII,
    EQUAL = 11, EqualTT = EQUAL,
    NEQUAL = 12, NEqualTT = NEQUAL,
    GEQ = 13, GeqII = GEQ,
    GT = 14, GtII = GT,
    LT = 15, LtII = LT,
    LEQ = 16, LeqII = LEQ,
    SHLEFT = 17, ShLeftII = SHLEFT,
    SHRIGHT = 18, ShRightII = SHRIGHT,
    USHRIGHT = 19, UShRightII = USHRIGHT,
    // ADD through DIV stay consecutive: the IL compiler takes op - AddII as the arithmetic kind.
    ADD = 20, AddII = ADD,
    SUB = 21, SubII = SUB,
    MUL = 22, MulII = MUL,
    DIV = 23, DivII = DIV,
    MOD = 24, ModII = MOD,
    NEG = 25, NegII = NEG,
    COMP = 26, CompII = COMP,
    MOVSP = 27, MovSp = MOVSP,
    /// <summary>An old state store the interpreter treats as a no-op.</summary>
    STORE_STATEALL = 28, NwNop = STORE_STATEALL,
    JMP = 29, Jmp = JMP,
    JSR = 30, Jsr = JSR,
    JZ = 31, Jz = JZ,
    RETN = 32, Retn = RETN,
    DESTRUCT = 33, Destruct = DESTRUCT,
    NOTI = 34, NotI = NOTI,
    DECISP = 35, DecISp = DECISP,
    INCISP = 36, IncISp = INCISP,
    JNZ = 37, Jnz = JNZ,
    CPDOWNBP = 38, CpDownBp = CPDOWNBP,
    CPTOPBP = 39, CpTopBp = CPTOPBP,
    DECIBP = 40, DecIBp = DECIBP,
    INCIBP = 41, IncIBp = INCIBP,
    SAVEBP = 42, SavebpRB = SAVEBP,
    RESTOREBP = 43, RestorebpRB = RESTOREBP,
    STORE_STATE = 44, StorestateRBII = STORE_STATE,
    NOP = 45, Nop = NOP,
    /// <summary>A second no-op byte the interpreter accepts.</summary>
    NOP2 = 66, Nop2 = NOP2,
}
