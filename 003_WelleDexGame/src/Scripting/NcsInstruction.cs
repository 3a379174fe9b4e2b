using System.Buffers.Binary;

namespace WelleDex.Game.Scripting;

/// <summary>One decoded instruction: its byte offset, byte size, opcode and type.</summary>
/// <remarks>A, B and C hold the operands, S a string constant.</remarks>
public readonly struct NcsInstruction
{
     public readonly int Offset;
     public readonly int Size;     // total bytes including opcode + type
     public readonly byte Op;
     public readonly byte Type;
     public readonly int A, B, C;
     public readonly string? S;    // string constant

     public NcsInstruction(int offset, int size, byte op, byte type, int a = 0, int b = 0, int c = 0, string? s = null)
     {
          Offset = offset; Size = size; Op = op; Type = type; A = a; B = b; C = c; S = s;
     }

     /// <summary>
     /// The byte offset just past this instruction, which JSR pushes as its return address.
     /// </summary>
     public int Next => Offset + Size;
}
