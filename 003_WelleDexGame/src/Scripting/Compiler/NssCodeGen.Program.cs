using System.Buffers.Binary;

namespace WelleDex.Game.Scripting.Compiler;

/// The top-level driver: declarations, the globals block, the entry stub and the function bodies.
public sealed partial class NssCodeGen
{
    /// <summary>The 8-byte signature every .ncs file starts with.</summary>
    private const string Signature = "NCS V1.0";

    /// <summary>
    /// Compiles the parsed declarations of <paramref name="file"/> into a complete .ncs image
    /// (13-byte header, then the code). The entry point is <c>void main()</c>, or, unless
    /// <paramref name="mainOnly"/> is set, <c>int StartingConditional()</c> when there is no main.
    /// </summary>
    /// <remarks>
    /// Layout: a conditional script first reserves its result cell at the bottom of the stack. The
    /// globals follow, then SAVEBP makes the base pointer sit right above them, so globals are read
    /// BP-relative (and a stored state takes exactly them). The entry function is called, a
    /// conditional result is copied down into the bottom cell, the base pointer and the globals
    /// are released and the final RETN ends the script with only the result left on the stack.
    /// Function bodies follow the stub, each compiled once when first called.
    /// </remarks>
    private byte[] Program(List<Node> decls, string file, bool mainOnly)
    {
        var globals = new List<VarDeclStmt>();
        foreach (var d in decls)
        {
            switch (d)
            {
                case StructDecl s: Struct(s); break;
                case FunctionDecl f: Declare(f); break;
                case GlobalDecl g: globals.Add(g.Decl); break;
            }
        }

        bool conditional = false;
        if (!_functions.TryGetValue("main", out var entry) || entry.Body?.Body is null)
        {
            entry = null;
            if (!mainOnly && _functions.TryGetValue("StartingConditional", out var sc) && sc.Body?.Body is not null)
            {
                entry = sc;
                conditional = true;
            }
        }
        if (entry is null)
            throw new NssCompileException(file, 0, mainOnly ? "NO FUNCTION MAIN IN SCRIPT" : "NO FUNCTION MAIN OR STARTINGCONDITIONAL IN SCRIPT");
        if (conditional ? entry.Returns != CType.Int : entry.Returns != CType.Void)
            throw Error(entry.Body!, conditional ? "STARTINGCONDITIONAL MUST RETURN INT" : "MAIN MUST RETURN VOID");

        // The result cell lies below the globals block, whose positions start at 0.
        if (conditional) Op(2, 3);

        _fn = new Function { Name = "#globals", Returns = CType.Void, Params = [] };
        _sp = 0;
        _scopes.Clear(); _loops.Clear();
        _inGlobals = true;
        foreach (var g in globals) Global(g);
        _inGlobals = false;
        _globalsSize = _sp;

        Op(42, 0); _sp += 4;                                   // SAVEBP
        var returns = Call(new CallExpr(entry.Body!.Line, entry.Body.File, entry.Name, []));
        if (conditional) { CpDownSp(-4, returns.Size); MovSp(returns.Size); }
        Op(43, 0); _sp -= 4;                                   // RESTOREBP
        MovSp(_globalsSize);
        Op(32, 0);                                             // RETN

        while (_pending.TryDequeue(out var f)) FunctionBody(f);

        var image = new byte[NcsProgram.HeaderSize + _code.Count];
        System.Text.Encoding.ASCII.GetBytes(Signature, image);
        image[8] = 0x42;
        BinaryPrimitives.WriteInt32BigEndian(image.AsSpan(9), image.Length);
        _code.CopyTo(image, NcsProgram.HeaderSize);
        return image;
    }

    /// A struct definition: its fields laid out one after another.
    private void Struct(StructDecl s)
    {
        if (_structs.ContainsKey(s.Name)) throw Error(s, "STRUCTURE REDEFINED");
        var layout = new StructLayout { Name = s.Name };
        int offset = 0;
        foreach (var (typeRef, name) in s.Fields)
        {
            var type = Resolve(typeRef, s);
            if (type == CType.Void || type == CType.Action) throw Error(s, "VARIABLE DEFINED WITHOUT TYPE");
            if (layout.Fields.Any(f => f.Name == name)) throw Error(s, "VARIABLE ALREADY USED WITHIN SCOPE");
            layout.Fields.Add((name, type, offset));
            offset += type.Size;
        }
        _structs[s.Name] = layout;
    }

    /// A prototype or an implementation. A later declaration of the same function must agree with
    /// the earlier one; the implementation is kept, and a default given by either is kept.
    private void Declare(FunctionDecl d)
    {
        var returns = Resolve(d.Returns, d);
        var pars = d.Params.Select(p => (Resolve(p.Type, d), p.Name, (Expr?)p.Default)).ToList();
        if (pars.Any(p => p.Item1 == CType.Void)) throw Error(d, "VARIABLE DEFINED WITHOUT TYPE");
        if (!_functions.TryGetValue(d.Name, out var f))
        {
            _functions[d.Name] = new Function { Name = d.Name, Returns = returns, Params = pars, Body = d.Body is null ? null : d };
            return;
        }
        if (!f.Returns.Same(returns) || f.Params.Count != pars.Count || f.Params.Where((p, i) => !p.Type.Same(pars[i].Item1)).Any())
            throw Error(d, "FUNCTION IMPLEMENTATION AND DEFINITION DIFFER");
        if (d.Body is not null)
        {
            if (f.Body is not null) throw Error(d, "DUPLICATE FUNCTION IMPLEMENTATION (" + d.Name + ")");
            f.Body = d;
        }
        for (int i = 0; i < pars.Count; i++)
            if (f.Params[i].Default is null && pars[i].Item3 is not null)
                f.Params[i] = (f.Params[i].Type, f.Params[i].Name, pars[i].Item3);
    }

    /// A global declaration: each variable gets the next cell(s) of the globals block, initialized
    /// in place. Constant globals keep their initializer for case labels.
    private void Global(VarDeclStmt d)
    {
        var type = Resolve(d.Type, d);
        if (type == CType.Void || type == CType.Action) throw Error(d, "VARIABLE DEFINED WITHOUT TYPE");
        foreach (var (name, init, line) in d.Vars)
        {
            if (_globals.ContainsKey(name)) throw new NssCompileException(d.File, line, "VARIABLE ALREADY USED WITHIN SCOPE");
            int pos = _sp;
            RsAdd(type);
            _globals[name] = new Var { Type = type, Pos = pos, Global = true };
            if (init is null) continue;
            if (d.Const) _constGlobals[name] = init;
            Convert(Expression(init), type, init);
            CpDownSp(pos, type.Size);
            MovSp(type.Size);
        }
    }
}
