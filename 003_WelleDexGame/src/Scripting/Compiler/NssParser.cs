/*
 * Parses NWScript-style source into top-level declaration nodes, or a single expression, by
 * recursive descent over the tokens from NssLexer. A cursor moves forward as each rule accepts
 * tokens. TopLevel reads declarations, Block and Statement read function bodies, and expressions
 * go down from Assignment through Conditional, the binary levels, Unary and Postfix to Primary.
 * Include directives are handled by nested parsers that share the engine type names, the include
 * callback and the included-file set, and their declarations are spliced in where the include
 * appeared. Syntax errors throw NssCompileException with the offending token's file and line.
 */
using System.Numerics;
using WelleDex.Aurora.Resources;

namespace WelleDex.Game.Scripting.Compiler;

/// <summary>Recursive-descent parser.</summary>
public sealed class NssParser
{
    /// <summary>
    /// Declarations in source order, with the declarations of included files inserted at their
    /// include points.
    /// </summary>
    public readonly List<Node> Decls = [];

    private readonly List<Token> _t;
    private int _p;
    private readonly HashSet<string> _engineTypes;
    private readonly Func<string, string?> _include;
    /// <summary>
    /// Shared with nested parsers and compared without regard to case, so each file is parsed at
    /// most once per Parse call.
    /// </summary>
    private readonly HashSet<string> _included;

    private NssParser(List<Token> tokens, HashSet<string> engineTypes, Func<string, string?> include,
        HashSet<string> included) =>
        (_t, _engineTypes, _include, _included) = (tokens, engineTypes, include, included);

    public static List<Node> Parse(string source, string file, IEnumerable<string> engineTypes,
        Func<string, string?> include)
    {
        var et = new HashSet<string>(engineTypes, StringComparer.Ordinal);
        // Seeding the set with the root file turns an include of that same file into a no-op.
        var incl = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { file };
        var p = new NssParser(NssLexer.Tokenize(source, file, et), et, include, incl);
        p.TopLevel();
        return p.Decls;
    }

    public static Expr ParseExpression(string text, IEnumerable<string> engineTypes)
    {
        var et = new HashSet<string>(engineTypes, StringComparer.Ordinal);
        var p = new NssParser(NssLexer.Tokenize(text, "nwscript", et), et, _ => null, []);
        return p.Expression();
    }

    private Token Cur => _t[_p];
    /// <summary>
    /// Lookahead past the end is clamped to the last token; Cur is not clamped.
    /// </summary>
    private Token Peek(int n = 1) => _t[Math.Min(_p + n, _t.Count - 1)];

    /// <summary>
    /// Only keyword and operator tokens match, so an identifier or string whose text is "if" never
    /// does.
    /// </summary>
    private bool Is(string text) => Cur.Kind is TokenKind.Keyword or TokenKind.Operator && Cur.Text == text;
    private bool Accept(string text)
    {
        if (!Is(text))
        {
            return false;
        }

        _p++;
        return true;
    }

    private NssCompileException Error(string message, Token? at = null)
    {
        var t = at ?? Cur;
        return new NssCompileException(t.File, t.Line, message);
    }

    private void Expect(string text, string message)
    {
        if (!Accept(text))
        {
            throw Error(message);
        }
    }

    /// <summary>
    /// Engine type names count only when the lexer, which was given the same names, marked them as
    /// keywords.
    /// </summary>
    private bool IsTypeStart() => Cur.Kind == TokenKind.Keyword && (Cur.Text is "int" or "float" or "string" or "object" or "vector" or "void" or "struct" or "action"
                                  || _engineTypes.Contains(Cur.Text));

    private TypeRef ParseType()
    {
        // The token is captured before it is consumed, so the plain-type path can use its text.
        var name = Cur;
        if (Accept("struct"))
        {
            if (Cur.Kind != TokenKind.Identifier)
            {
                throw Error("UNDEFINED STRUCTURE");
            }

            // A struct type is recorded as "struct" plus its name; whether that struct exists is
            // not checked here.
            return new TypeRef("struct", _t[_p++].Text);
        }

        if (!IsTypeStart())
        {
            throw Error("VARIABLE DEFINED WITHOUT TYPE");
        }

        _p++;
        return new TypeRef(name.Text);
    }

    private void TopLevel()
    {
        while (Cur.Kind != TokenKind.End)
        {
            if (Cur.Kind == TokenKind.Include)
            {
                var name = Cur.Text;
                var at = Cur;
                _p++;
                if (name.Equals("nwscript", StringComparison.OrdinalIgnoreCase) || !_included.Add(name))
                {
                    continue; // built-in library, or already included
                }

                var text = _include(name) ?? throw new NssCompileException(at.File, at.Line, "FILE NOT FOUND");
                // The nested parser tokenizes under the included file's name, so its errors report
                // that file.
                var sub = new NssParser(NssLexer.Tokenize(text, name, _engineTypes), _engineTypes, _include, _included);
                sub.TopLevel();
                Decls.AddRange(sub.Decls);
                continue;
            }

            if (Cur.Kind == TokenKind.Define)
            {
                _p++;
                continue;
            }

            if (Accept(";"))
            {
                continue;
            }

            var start = Cur;
            // const is consumed before the struct check, so `const struct S {` still becomes a
            // struct definition.
            var isConst = Accept("const");
            // Looking ahead to the brace tells a definition `struct S {` apart from a variable
            // `struct S x;`.
            if (Is("struct") && Peek().Kind == TokenKind.Identifier && Peek(2).Text == "{")
            {
                var name = Peek();
                // Skips the keyword and the name and leaves the cursor on the brace that
                // StructBody expects.
                _p += 2;
                Decls.Add(StructBody(start, name));
                continue;
            }

            var type = ParseType();
            if (Cur.Kind != TokenKind.Identifier)
            {
                throw Error("FUNCTION DEFINITION MISSING NAME");
            }

            var id = Cur;
            // An identifier followed by an opening parenthesis starts a function; otherwise a
            // global variable list begins at this identifier.
            if (Peek().Text == "(" && Peek().Kind == TokenKind.Operator)
            {
                _p += 2;
                var ps = Params();
                // A semicolon makes a prototype with a null body; otherwise a body block must
                // follow.
                if (Accept(";"))
                {
                    Decls.Add(new FunctionDecl(start.Line, start.File, type, id.Text, ps, null));
                }
                else
                {
                    if (!Is("{"))
                    {
                        throw Error("NO SEMICOLON AFTER EXPRESSION");
                    }

                    Decls.Add(new FunctionDecl(start.Line, start.File, type, id.Text, ps, Block()));
                }
            }
            else
            {
                // Only global variable lists keep the const flag.
                Decls.Add(new GlobalDecl(start.Line, start.File, VarList(start, type, isConst)));
            }
        }
    }

    private StructDecl StructBody(Token start, Token name)
    {
        Expect("{", "NO LEFT BRACE ON STRUCTURE");
        var fields = new List<(TypeRef, string)>();
        // Example: `struct P { int a, b; float c; };` gives fields int a, int b and float c.
        while (!Accept("}"))
        {
            var t = ParseType();
            do
            {
                if (Cur.Kind != TokenKind.Identifier)
                {
                    throw Error("BAD VARIABLE NAME");
                }

                fields.Add((t, _t[_p++].Text));
            } while (Accept(","));

            Expect(";", "NO SEMICOLON AFTER EXPRESSION");
        }

        Expect(";", "NO SEMICOLON AFTER STRUCTURE");
        return new StructDecl(start.Line, start.File, name.Text, fields);
    }

    private List<Param> Params()
    {
        var ps = new List<Param>();
        // Example: `()` and `(void)` both give an empty list; `(int a, float b = 1.0)` gives two
        // parameters, the second with a default expression.
        if (Accept(")"))
        {
            return ps;
        }

        do
        {
            // void counts as an empty list only directly before `)`; `void x` goes on to
            // ParseType.
            if (Is("void") && Peek().Text == ")")
            {
                _p++;
                break;
            }

            var t = ParseType();
            if (Cur.Kind != TokenKind.Identifier)
            {
                throw Error("MALFORMED PARAMETER LIST");
            }

            var name = _t[_p++].Text;
            var def = Accept("=") ? Expression() : null;
            ps.Add(new Param(t, name, def));
        } while (Accept(","));
        Expect(")", "MALFORMED PARAMETER LIST");
        return ps;
    }

    private VarDeclStmt VarList(Token start, TypeRef type, bool isConst)
    {
        // Example: `int a = 1, b;` gives a with initializer 1 and b with none, both of the same
        // type, each with its own line.
        var decls = new List<(string Name, Expr? Init, int Line)>();
        do
        {
            if (Cur.Kind != TokenKind.Identifier)
            {
                throw Error("BAD VARIABLE NAME");
            }

            var id = _t[_p++];
            var init = Accept("=") ? Expression() : null;
            decls.Add((id.Text, init, id.Line));
        } while (Accept(","));

        Expect(";", "NO SEMICOLON AFTER EXPRESSION");
        return new VarDeclStmt(start.Line, start.File, type, decls, isConst);
    }

    private BlockStmt Block()
    {
        var start = Cur;
        Expect("{", "NO LEFT BRACE ON STATEMENT");
        var body = new List<Stmt>();
        while (!Is("}"))
        {
            // Reaching End inside a block means a brace was never closed.
            if (Cur.Kind == TokenKind.End)
            {
                throw Error("UNEXPECTED END COMPOUND STATEMENT");
            }

            body.Add(Statement());
        }

        _p++;
        return new BlockStmt(start.Line, start.File, body);
    }

    private Stmt Statement()
    {
        var start = Cur;
        if (Is("{"))
        {
            return Block();
        }

        if (Accept(";"))
        {
            return new EmptyStmt(start.Line, start.File);
        }

        // A leading const or type keyword makes the statement a declaration.
        if (Is("const") || IsTypeStart())
        {
            var isConst = Accept("const");
            var t = ParseType();
            return VarList(start, t, isConst);
        }

        if (Accept("if"))
        {
            Expect("(", "NO LEFT BRACKET ON EXPRESSION");
            var cond = Expression();
            Expect(")", "NO RIGHT BRACKET ON EXPRESSION");
            var then = Statement();
            // Taking the else right after the inner statement ties it to the nearest if: `if (a)
            // if (b) x; else y;` puts y under the inner if.
            var els = Accept("else") ? Statement() : null;
            return new IfStmt(start.Line, start.File, cond, then, els);
        }

        if (Accept("while"))
        {
            Expect("(", "NO LEFT BRACKET ON EXPRESSION");
            var cond = Expression();
            Expect(")", "NO RIGHT BRACKET ON EXPRESSION");
            return new WhileStmt(start.Line, start.File, cond, Statement());
        }

        if (Accept("do"))
        {
            var body = Statement();
            Expect("while", "NO WHILE AFTER DO KEYWORD");
            Expect("(", "NO LEFT BRACKET ON EXPRESSION");
            var cond = Expression();
            Expect(")", "NO RIGHT BRACKET ON EXPRESSION");
            Expect(";", "NO SEMICOLON AFTER EXPRESSION");
            return new DoStmt(start.Line, start.File, body, cond);
        }

        if (Accept("for"))
        {
            Expect("(", "NO LEFT BRACKET ON EXPRESSION");
            // Each clause is optional and is an expression, never a declaration; `for (;;)` gives
            // three nulls.
            var init = Is(";") ? null : Expression();
            Expect(";", "NO SEMICOLON AFTER EXPRESSION");
            var cond = Is(";") ? null : Expression();
            Expect(";", "NO SEMICOLON AFTER EXPRESSION");
            var step = Is(")") ? null : Expression();
            Expect(")", "NO RIGHT BRACKET ON EXPRESSION");
            return new ForStmt(start.Line, start.File, init, cond, step, Statement());
        }

        if (Accept("switch"))
        {
            Expect("(", "NO LEFT BRACKET ON EXPRESSION");
            var cond = Expression();
            Expect(")", "NO RIGHT BRACKET ON EXPRESSION");
            // The body is an ordinary block, so case and default come through as label statements
            // in its flat list.
            var body = Block();
            return new SwitchStmt(start.Line, start.File, cond, body.Body);
        }

        // A case label is accepted wherever a statement is; it holds only its label expression.
        if (Accept("case"))
        {
            var label = Expression();
            Expect(":", "NO COLON AFTER CASE LABEL");
            return new CaseStmt(start.Line, start.File, label);
        }

        if (Accept("default"))
        {
            Expect(":", "NO COLON AFTER DEFAULT LABEL");
            // default is a case label with a null expression.
            return new CaseStmt(start.Line, start.File, null);
        }

        if (Accept("break"))
        {
            Expect(";", "NO SEMICOLON AFTER EXPRESSION");
            return new BreakStmt(start.Line, start.File);
        }

        if (Accept("continue"))
        {
            Expect(";", "NO SEMICOLON AFTER EXPRESSION");
            return new ContinueStmt(start.Line, start.File);
        }

        if (Accept("return"))
        {
            var value = Is(";") ? null : Expression();
            Expect(";", "NO SEMICOLON AFTER EXPRESSION");
            return new ReturnStmt(start.Line, start.File, value);
        }

        if (Is("else"))
        {
            // An if consumes its own else, so an else that reaches this point has no if before it.
            throw Error("ELSE WITHOUT CORRESPONDING IF");
        }

        var expr = Expression();
        Expect(";", "NO SEMICOLON AFTER EXPRESSION");
        return new ExprStmt(start.Line, start.File, expr);
    }

    public Expr Expression() => Assignment();

    private Expr Assignment()
    {
        var left = Conditional();
        if (Cur.Kind == TokenKind.Operator && AssignOps.Contains(Cur.Text))
        {
            var op = _t[_p++];
            // The recursion makes assignment right-associative: `a = b += c` parses as `a = (b +=
            // c)`.
            var value = Assignment();
            return new AssignExpr(op.Line, op.File, op.Text, left, value);
        }

        return left;
    }

    private Expr Conditional()
    {
        var c = Binary(0);
        if (Is("?"))
        {
            var q = _t[_p++];
            // Both branches are read at assignment level, so `a ? b : c ? d : e` nests the second
            // conditional in the false branch.
            var a = Assignment();
            Expect(":", "NO COLON IN CONDITIONAL EXPRESSION");
            var b = Assignment();
            return new CondExpr(q.Line, q.File, c, a, b);
        }

        return c;
    }

    /// <summary>Binary operators, lowest level first.</summary>
    private static readonly string[][] Levels =
    [
        ["||"], ["&&"], ["|"], ["^"], ["&"], ["==", "!="], ["<", "<=", ">", ">="], ["<<", ">>", ">>>"],
        ["+", "-"], ["*", "/", "%"],
    ];

    /// <summary>
    /// Binary(0) handles the first and lowest entry of Levels, and each level calls the next
    /// tighter one for its operands. The loop makes every level left-associative: `1 - 2 - 3` is
    /// `(1 - 2) - 3`. `a &amp; b == c` is `a &amp; (b == c)` because equality comes after &amp; in
    /// Levels.
    /// </summary>
    private Expr Binary(int level)
    {
        if (level == Levels.Length)
        {
            return Unary();
        }

        var l = Binary(level + 1);
        while (Cur.Kind == TokenKind.Operator && Array.IndexOf(Levels[level], Cur.Text) >= 0)
        {
            var op = _t[_p++];
            var r = Binary(level + 1);
            l = new BinaryExpr(op.Line, op.File, op.Text, l, r);
        }

        return l;
    }

    private Expr Unary()
    {
        var op = Cur;
        if (Cur.Kind == TokenKind.Operator && Cur.Text is "-" or "!" or "~" or "+")
        {
            _p++;
            var e = Unary();
            // Unary plus adds no node; prefix operators nest, so `-!x` negates `!x`.
            return op.Text == "+" ? e : new UnaryExpr(op.Line, op.File, op.Text, e);
        }

        if (Cur.Kind == TokenKind.Operator && Cur.Text is "++" or "--")
        {
            _p++;
            return new IncDecExpr(op.Line, op.File, op.Text, Unary(), Prefix: true);
        }

        return Postfix();
    }

    private Expr Postfix()
    {
        // Member access and postfix increments chain left to right: `a.b.c++` increments member c
        // of member b of a.
        var e = Primary();
        while (true)
        {
            // The token is captured before it is consumed, so the node gets the operator's
            // position and text.
            var t = Cur;
            if (Accept("."))
            {
                if (Cur.Kind != TokenKind.Identifier)
                {
                    throw Error("UNDEFINED FIELD IN STRUCTURE");
                }

                e = new MemberExpr(t.Line, t.File, e, _t[_p++].Text);
            }
            else if (Cur.Kind == TokenKind.Operator && Cur.Text is "++" or "--")
            {
                _p++;
                e = new IncDecExpr(t.Line, t.File, t.Text, e, Prefix: false);
            }
            else
            {
                return e;
            }
        }
    }

    private Expr Primary()
    {
        var t = Cur;
        switch (t.Kind)
        {
            case TokenKind.Int:
                _p++;
                return new IntLit(t.Line, t.File, t.IntValue);
            case TokenKind.Float:
                _p++;
                return new FloatLit(t.Line, t.File, t.FloatValue);
            case TokenKind.String:
                _p++;
                return new StringLit(t.Line, t.File, t.Text);

            case TokenKind.Identifier:
                _p++;
                // These two names become object literals, true for self and false for invalid,
                // rather than name references.
                if (t.Text == "OBJECT_SELF")
                {
                    return new ObjectLit(t.Line, t.File, true);
                }

                if (t.Text == "OBJECT_INVALID")
                {
                    return new ObjectLit(t.Line, t.File, false);
                }

                // A name followed by a parenthesis is a call, and each argument is a full
                // assignment expression.
                if (Accept("("))
                {
                    var args = new List<Expr>();
                    if (!Accept(")"))
                    {
                        do
                        {
                            args.Add(Assignment());
                        } while (Accept(","));

                        Expect(")", "NO RIGHT BRACKET ON EXPRESSION");
                    }

                    return new CallExpr(t.Line, t.File, t.Text, args);
                }

                return new NameExpr(t.Line, t.File, t.Text);

            case TokenKind.Operator:
                if (t.Text == "(")
                {
                    _p++;
                    // Parentheses only group and add no node of their own.
                    var e = Expression();
                    Expect(")", "NO RIGHT BRACKET ON EXPRESSION");
                    return e;
                }

                if (t.Text == "[")
                {
                    // a vector literal: [x,y,z]; missing components are zero
                    _p++;
                    // Example: `[]` gives (0,0,0), `[1]` gives (1,0,0) and `[1,2]` gives (1,2,0);
                    // components can be left off only at the end.
                    var x = Is("]") ? new FloatLit(t.Line, t.File, 0) : Expression();
                    Expr y = new FloatLit(t.Line, t.File, 0), z = new FloatLit(t.Line, t.File, 0);
                    if (Accept(","))
                    {
                        y = Expression();
                        if (Accept(","))
                        {
                            z = Expression();
                        }
                    }

                    Expect("]", "NO RIGHT BRACKET ON VECTOR");
                    return new VectorLit(t.Line, t.File, x, y, z);
                }

                break;
            case TokenKind.End:
                throw Error("UNEXPECTED END OF FILE");
        }

        // Any token that cannot start an expression, including an operator other than `(` or `[`,
        // ends up here.
        throw Error("NO SEMICOLON AFTER EXPRESSION");
    }

    /// <summary>
    /// Assignment checks for these after parsing its left side; the compound forms mirror the
    /// arithmetic, bitwise and shift operators in Levels.
    /// </summary>
    private static readonly HashSet<string> AssignOps =
        ["=", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "<<=", ">>=", ">>>="];
}
