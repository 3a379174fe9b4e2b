namespace WelleDex.Game.Scripting;

using WelleDex.Aurora;

/// <summary>
/// A loaded .ncs file: the 13-byte "NCS V1.0" + size header followed by a byte-code
/// stream of NWScript instructions. The whole stream is decoded once here, up front,
/// into a flat instruction list; byte offsets are mapped to instruction indices through
/// <see cref="IndexAt"/>.
/// </summary>
public sealed class NcsProgram
{
    /// <summary>
    /// Code and every instruction offset start this many bytes into the file, so file byte 20 is
    /// code offset 7.
    /// </summary>
    public const int HeaderSize = 13;
    public readonly string Name;
    public readonly byte[] Code;
    public readonly NcsInstruction[] Instructions;
    private readonly int[] _indexAt;

    /// <summary>Counts VM entries for JIT promotion. Not thread-safe: a lost increment
    /// only delays compilation by a run.</summary>
    public int Runs;
    /// <summary>A compiled form of this program (see <see cref="NcsCompiler"/>), used by
    /// <see cref="ScriptVM.Run(WelleDex.Game.Scripting.NcsProgram, uint)"/> in place of the
    /// interpreter once it is set. <c>null</c> runs the interpreter.</summary>
    public Action<ScriptThread, int>? Compiled;
    /// <summary>Set when <see cref="NcsCompiler"/> bails on this program; it then always interprets.</summary>
    public bool CompileFailed;
    internal int[] ReturnSites = Array.Empty<int>();
    /// <summary>A background compile is in flight; it is requested at most once.</summary>
    public bool CompileQueued;

    public NcsProgram(string name, byte[] file)
    {
        Name = name;
        // Only the 8-byte signature is compared; the other five header bytes are skipped unread.
        if (file.Length < HeaderSize || System.Text.Encoding.ASCII.GetString(file, 0, 8) != "NCS V1.0")
            throw new InvalidDataException($"{name}: not an NCS V1.0 file");
        // Jump targets, IndexAt and ResumeIp all count from the start of this array, not from the
        // start of the file.
        Code = file.AsSpan(HeaderSize).ToArray();
        Instructions = Decode(Code, name);
        // -1 marks offsets that do not start an instruction; the extra slot at Code.Length is
        // never filled, so IndexAt rejects it too.
        _indexAt = new int[Code.Length + 1];
        Array.Fill(_indexAt, -1);
        // Every Size is at least 2 and ip only grows, so each offset is written at most once.
        for (var i = 0; i < Instructions.Length; i++) _indexAt[Instructions[i].Offset] = i;
    }

    /// <summary>Maps a byte offset straight into <see cref="Instructions"/>; every
    /// branch/call target and the entry point is an exact instruction start, so an offset that
    /// is not one is a malformed script.</summary>
    public int IndexAt(int offset)
    {
        if (offset < 0 || offset >= _indexAt.Length || _indexAt[offset] < 0)
            throw new ScriptException($"{Name}: no instruction at {offset}");
        return _indexAt[offset];
    }

    static NcsInstruction[] Decode(byte[] code, string name)
    {
        // Only a starting capacity: 400 code bytes reserve 100 slots, and the list grows past that
        // as needed.
        var list = new List<NcsInstruction>(code.Length / 4);
        int ip = 0;
        while (ip < code.Length)
        {
            // Read the fixed two-byte instruction prefix before decoding: a file whose
            // code segment ends mid-instruction is malformed content, not a VM bug.
            if (ip + 2 > code.Length) break;
            byte op = code[ip], ty = code[ip + 1];
            NcsInstruction ins;
            // Reads past the end of code throw ArgumentOutOfRangeException (span reads, string
            // decode) or IndexOutOfRangeException (code[ip + 4]); both are reported as a truncated
            // instruction at ip.
            try { ins = Decode(code, ip, op, ty, name); }
            catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException)
            { throw new InvalidDataException($"{name}: truncated instruction at {ip}"); }
            // An instruction whose end lies past the code segment is truncated as well.
            if (ins.Next > code.Length)
                throw new InvalidDataException($"{name}: truncated instruction at {ip}");
            list.Add(ins);
            // Every Size is at least 2 (4 plus the length for strings), so the loop always moves
            // forward and ends.
            ip += ins.Size;
        }
        return list.ToArray();
    }

    static NcsInstruction Decode(byte[] code, int ip, byte op, byte type, string name)
    {
        // Size counts the 2-byte opcode/type prefix plus operands, all big-endian; unknown opcodes
        // decode as bare 2-byte instructions. Jump operands are stored as absolute offsets, e.g. a
        // JMP at 40 with operand -12 targets 28.
        return op switch
        {
            // CPDOWNSP/CPTOPSP/CPDOWNBP/CPTOPBP: stack off (32 signed), size (16).
            (byte)NcsOp.CPDOWNSP or (byte)NcsOp.CPTOPSP or (byte)NcsOp.CPDOWNBP or (byte)NcsOp.CPTOPBP =>
                new NcsInstruction(ip, 8, op, type, ReadI(ip + 2), ReadI16(ip + 6)),
            // RSADD: no operands
            (byte)NcsOp.RSADD => new NcsInstruction(ip, 2, op, type),
            (byte)NcsOp.CONST => type switch
            {
                (byte)NcsType.INTEGER => new NcsInstruction(ip, 6, op, type, ReadI(ip + 2)),
                (byte)NcsType.FLOAT => new NcsInstruction(ip, 6, op, type, ReadI(ip + 2)),
                // STRING: 16-bit length followed by the text; Size covers both.
                (byte)NcsType.STRING or 23 =>
                    new NcsInstruction(ip, 4 + ReadU16(ip + 2), op, type, 0, 0, 0, Text.Windows1252.GetString(code, ip + 4, ReadU16(ip + 2))),
                (byte)NcsType.OBJECT => new NcsInstruction(ip, 6, op, type, ReadI(ip + 2)),
                >= 16 => new NcsInstruction(ip, 6, op, type, ReadI(ip + 2)),
                _ => throw new InvalidDataException($"{name}: bad CONST type {type} at {ip}")
            },
            // ACTION: routine number (16), argument count (8)
            (byte)NcsOp.ACTION => new NcsInstruction(ip, 5, op, type, ReadU16(ip + 2), code[ip + 4]),
            // EQUAL/NEQUAL: struct compares carry a 16-bit size
            (byte)NcsOp.EQUAL or (byte)NcsOp.NEQUAL =>
                type == (byte)NcsType.STRUCTSTRUCT
                    ? new NcsInstruction(ip, 4, op, type, ReadI16(ip + 2))
                    : new NcsInstruction(ip, 2, op, type),
            // MOVSP, DECISP/INCISP, DECIBP/INCIBP (int32 operand)
            (byte)NcsOp.MOVSP or (byte)NcsOp.DECISP or (byte)NcsOp.INCISP or
            (byte)NcsOp.DECIBP or (byte)NcsOp.INCIBP =>
                new NcsInstruction(ip, 6, op, type, ReadI(ip + 2)),
            // JMP/JSR/JZ/JNZ — relative offset (32 signed), resolved against ip
            (byte)NcsOp.JMP or (byte)NcsOp.JSR or (byte)NcsOp.JZ or (byte)NcsOp.JNZ =>
                new NcsInstruction(ip, 6, op, type, ip + ReadI(ip + 2)),
            // DESTRUCT — three 16-bit operands
            (byte)NcsOp.DESTRUCT => new NcsInstruction(ip, 8, op, type, ReadI16(ip + 2), ReadI16(ip + 4), ReadI16(ip + 6)),
            // STORE_STATE — two 32-bit sizes; the third operand is the offset 16 bytes on
            (byte)NcsOp.STORE_STATE =>
                new NcsInstruction(ip, 10, op, type, ReadI(ip + 2), ReadI(ip + 6), ip + 16),
            _ => new NcsInstruction(ip, 2, op, type)
        };

        // A span shorter than the read, or an 'at' past the end, throws
        // ArgumentOutOfRangeException, which Decode turns into a truncation error.
        int ReadI(int at) => System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(code.AsSpan(at));
        short ReadI16(int at) => System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(code.AsSpan(at));
        ushort ReadU16(int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(code.AsSpan(at));
    }
}
