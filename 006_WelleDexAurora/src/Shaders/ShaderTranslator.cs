/*
 * Translates a vertex and a fragment shader of the game into one Godot shader program. Translate
 * loads each stage as a Unit. The Unit preprocesses the source with the shared defines, sorts its
 * top-level tokens into structs, uniforms, constants, state and functions, and swaps installed
 * functions for override text. An Emitter merges both units' uniforms and varyings. It builds the
 * fragment Stage before the vertex Stage, so the vertex stage knows which varyings to pass, then
 * wraps both in header, declarations and helpers. Each Stage moves the globals it touches into a
 * struct passed to every function as ow.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace WelleDex.Aurora.Shaders;

/// <summary>Translates a vertex and fragment shader pair of the game into one program in the Godot
/// shading language: their preprocessor, their structures, global state, functions and <c>main</c>
/// routines.</summary>
public sealed class ShaderTranslator
{
    /// <summary>
    /// Load rejects a unit whose function list is longer than this, counting the override
    /// functions, and reports it as a problem of that shader.
    /// </summary>
    private const int MaxFunctions = 4000;

    /// <summary>
    /// Cache of looked-up sources keyed case-insensitively, so "Foo.h" and "foo.h" share one entry.
    /// The flag tells whether the text came from the installed headers rather than the module.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Text, bool Installed)> _sources = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A module's own shader sources, which win over the installed ones.</summary>
    public Func<string, string?> ModuleSource { get; init; } = _ => null;

    /// <summary>The shader headers installed with the game.</summary>
    public Func<string, string?> InstalledSource { get; init; } = _ => null;

    /// <summary>
    /// The module's text is tried first and the installed text second. A name neither knows is
    /// cached as (null, false), so later lookups don't ask the two delegates again. Under
    /// concurrent calls GetOrAdd may run the factory more than once, but only one result is stored.
    /// </summary>
    private (string Text, bool Installed) Source(string name) => _sources.GetOrAdd(name, n => ModuleSource(n) is { } text ? (text, false) : InstalledSource(n) is { } text2 ? (text2, true) : (null, false));

    /// <summary>The source an <c>#include</c> of <paramref name="name"/> finds.</summary>
    public string? Resolve(string name) => Source(name).Text;

    /// <summary>Whether <paramref name="name"/> is a header installed with the game.</summary>
    public bool IsInstalled(string name) => Source(name).Installed;

    /// <summary>Shader language #defines applied to both stages before preprocessing.</summary>
    public static readonly IReadOnlyDictionary<string, string> Predefined = new Dictionary<string, string>
    {
        ["WELLEDEX"] = "1",
        ["SHADER_QUALITY_MODE"] = "2",
        ["FRAGMENT_LIGHTING"] = "1",
        ["GAMMA_CORRECTION"] = "1",
        ["KEYHOLING_ENABLED"] = "1",
        ["MAX_NUM_LIGHTS"] = "8",
        ["MAX_NUM_BONES"] = "64",
        ["SHADER_DEBUG_MODE"] = "0",
        // SHADER_TYPE is decided by the stage being built.
    };

    /// <summary>
    /// Type names that Rewrite and ForInitializers treat as starting a declaration, together with
    /// the unit's own struct names.
    /// </summary>
    internal static readonly HashSet<string> BuiltinTypes = new(StringComparer.Ordinal)
    {
        "void", "bool", "int", "uint", "float", "double", "vec2", "vec3", "vec4", "ivec2", "ivec3", "ivec4",
        "uvec2", "uvec3", "uvec4", "bvec2", "bvec3", "bvec4", "mat2", "mat3", "mat4", "mat2x2", "mat2x3", "mat2x4",
        "mat3x2", "mat3x3", "mat3x4", "mat4x2", "mat4x3", "mat4x4", "sampler2D", "samplerCube", "sampler3D",
        "sampler2DArray", "isampler2D", "usampler2D", "sampler2DShadow"
    };

    /// <summary>
    /// Precision qualifiers, dropped from struct fields, parameters, declarations and function
    /// bodies, so the output carries none.
    /// </summary>
    internal static readonly HashSet<string> Precision = new(StringComparer.Ordinal) { "highp", "mediump", "lowp" };

    /// <summary>
    /// Leading words ParseDeclaration collects before the type. The collected set decides the
    /// storage class, and a precision word here is collected and ignored.
    /// </summary>
    private static readonly HashSet<string> StorageQualifiers = new(StringComparer.Ordinal)
    {
        "uniform", "attribute", "varying", "const", "in", "out", "inout", "flat", "smooth", "noperspective",
        "centroid", "invariant", "highp", "mediump", "lowp",
    };

    /// <summary>Identifiers GDShader reserves and that identifiers taken from a program therefore can't keep.</summary>
    internal static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "ow", "global", "instance", "render_mode", "shader_type", "stencil_mode", "group_uniforms",
        "source_color", "uint", "uvec2", "uvec3", "uvec4", "switch", "case", "default",
        // The shading language's own predefined state, which must not be taken as a program's.
        "PI", "TAU", "E", "TIME", "VERTEX", "NORMAL", "TANGENT", "BINORMAL", "UV", "UV2", "COLOR",
        "ALBEDO", "ALPHA", "EMISSION", "ROUGHNESS", "METALLIC", "SPECULAR", "POSITION", "MODEL_MATRIX",
        "VIEW_MATRIX", "PROJECTION_MATRIX", "INV_VIEW_MATRIX", "INV_PROJECTION_MATRIX", "VIEWPORT_SIZE",
        "FRAGCOORD", "SCREEN_UV", "FRONT_FACING", "POINT_SIZE", "LIGHT", "ATTENUATION", "DEPTH", "AO",
        "RIM", "CLEARCOAT", "ANISOTROPY", "SSS_STRENGTH", "BACKLIGHT", "OUTPUT_IS_SRGB",
        "CAMERA_POSITION_WORLD", "NODE_POSITION_WORLD", "VERTEX_ID", "INSTANCE_ID", "DIFFUSE_LIGHT",
        "SPECULAR_LIGHT", "MODELVIEW_MATRIX", "NORMAL_MAP", "NORMAL_MAP_DEPTH",
    };

    /// <summary>GLSL's older texture functions and the names GDShader gives them.</summary>
    internal static readonly Dictionary<string, string> BuiltinRenames = new(StringComparer.Ordinal)
    {
        ["texture2D"] = "texture",
        ["texture2DLod"] = "textureLod",
        ["texture2DProj"] = "textureProj",
        ["texture2DProjLod"] = "textureProjLod",
        ["texture2DGradEXT"] = "textureGrad",
        ["textureCube"] = "texture",
        ["textureCubeLod"] = "textureLod",
        ["texture2DLodEXT"] = "textureLod",
        ["textureCubeLodEXT"] = "textureLod",
    };

    /// <summary>GLSL's built-in variables, which become state fields of these types.</summary>
    internal static readonly Dictionary<string, string> GlVariables = new(StringComparer.Ordinal)
    {
        ["gl_Position"] = "vec4",
        ["gl_PointSize"] = "float",
        ["gl_FragColor"] = "vec4",
        ["gl_FragDepth"] = "float",
        ["gl_FragCoord"] = "vec4",
        ["gl_FrontFacing"] = "bool",
    };

    /// <summary>
    /// A uniform whose name the shading language reserves gets the ow_u_ prefix: TIME becomes
    /// ow_u_TIME while color stays color. Rewrite and Emit both call this, so a declaration and its
    /// uses agree.
    /// </summary>
    public static string UniformName(string name) => Reserved.Contains(name) ? "ow_u_" + name : name;

    /// <summary>Translates a vertex shader and a fragment shader into one GDShader program. Problems
    /// are reported and leave the code empty.</summary>
    public ShaderTranslation Translate(string vertexShader, string fragmentShader, ShaderOptions options = null)
    {
        // A null options argument falls back to a default ShaderOptions.
        options ??= new ShaderOptions();
        // The result keeps both shader names whether or not translation succeeds.
        var result = new ShaderTranslation { VertexShader = vertexShader, FragmentShader = fragmentShader };
        try
        {
            // Both stages are loaded before either is checked, so a missing vertex shader and a
            // missing fragment shader are reported together. Stage numbers 1 and 2 select vertex
            // and fragment behaviour everywhere below.
            var vs = Unit.Load(this, vertexShader, 1, result);
            var fs = Unit.Load(this, fragmentShader, 2, result);
            // Emitting needs both units and a result with no recorded problem, because both units
            // write their problems into the same result.
            if (vs == null || fs == null || !result.Ok) return result;
            // The Emitter fills the result's flags, notes, parameters and globals while it builds
            // the code.
            result.Code = new Emitter(vs, fs, options, result).Emit();
        }
        catch (TranslationException e)
        {
            // A TranslationException carries a message already worded for the report, so it's
            // recorded as it stands.
            result.Problems.Add(e.Message);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any other failure, except running out of memory, is recorded by its exception type
            // name only.
            result.Problems.Add($"can't be translated ({e.GetType().Name})");
        }
        // Whenever the result isn't Ok, Code is set empty, even if the Emitter had already
        // returned text.
        if (!result.Ok) result.Code = "";
        return result;
    }

    /// <summary>
    /// Tokens classifies these: Ident for text starting with a letter or underscore, Number for
    /// text starting with a digit or with a dot followed by more, and Punct for everything else.
    /// </summary>
    internal enum Kind { Ident, Number, Punct }

    /// <summary>
    /// An empty File means no file marker preceded the token. The checks for the program's own
    /// files require a non-empty File, so such tokens count as neither the program's nor installed.
    /// </summary>
    internal readonly record struct Tok(string Text, Kind Kind, string File = "")
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// Raised for problems already worded for the report. Translate and Load turn its message into
    /// a problem instead of letting it escape.
    /// </summary>
    internal sealed class TranslationException : Exception
    {
        public TranslationException(string message) : base(message) { }
    }

    /// <summary>Tokenizes shader text, whitespace left out; each token remembers the file it came from.</summary>
    internal static List<ShaderTranslator.Tok> Tokens(string text, string file = "") => ShaderPreprocessor.Lex(text)
        .Where(t => !char.IsWhiteSpace(t[0]))
        .Select(t => new ShaderTranslator.Tok(t, char.IsAsciiLetter(t[0]) || t[0] == '_' ? ShaderTranslator.Kind.Ident : char.IsAsciiDigit(t[0]) || t[0] == '.' && t.Length > 1 ? ShaderTranslator.Kind.Number : ShaderTranslator.Kind.Punct, file))
        .ToList();

    /// <summary>Tokenizes a preprocessed program, whose file boundaries the preprocessor has marked.</summary>
    internal static List<ShaderTranslator.Tok> MarkedTokens(string text)
    {
        var result = new List<ShaderTranslator.Tok>();
        var file = "";
        var current = new StringBuilder();
        foreach (var line in text.Split('\n'))
        {
            // Text is gathered line by line and tokenized under the file named by the previous
            // marker, so "a;\n@@file x.h\nb;" gives a and ; an empty File and b the File "x.h".
            // Text before the first marker gets an empty File.
            if (line.StartsWith("@@file ", StringComparison.Ordinal))
            {
                result.AddRange(Tokens(current.ToString(), file));
                current.Clear();
                file = line.Substring("@@file ".Length).Trim();
            }
            else current.Append(line).Append('\n');
        }
        // The text after the last marker still has to be flushed.
        result.AddRange(Tokens(current.ToString(), file));
        return result;
    }

    /// <summary>
    /// Concatenates token texts, adding a space only where NeedsSpace asks for one, so the tokens a
    /// b ( c , d ) become "a b(c, d)".
    /// </summary>
    internal static string Join(IEnumerable<ShaderTranslator.Tok> tokens)
    {
        var builder = new StringBuilder();
        ShaderTranslator.Tok? previous = null;
        foreach (var token in tokens)
        {
            if (previous is { } p && NeedsSpace(p, token)) builder.Append(' ');
            builder.Append(token.Text);
            previous = token;
        }
        return builder.ToString();
    }

    /// <summary>
    /// No space goes before a dot, comma, semicolon or closing bracket, and none after a dot, an
    /// opening bracket, ! or ~. An identifier or number followed by (, [, ++ or -- also stays
    /// tight. Everything else is separated, so x then ++ joins as x++, while + then ( gives "+ (".
    /// </summary>
    private static bool NeedsSpace(ShaderTranslator.Tok a, ShaderTranslator.Tok b)
    {
        if (b.Text is "." or "," or ";" or ")" or "]") return false;
        if (a.Text is "." or "(" or "[" or "!" or "~") return false;
        if (b.Text is "(" or "[" or "++" or "--" && a.Kind != ShaderTranslator.Kind.Punct) return false;
        return true;
    }

    /// <summary>A function body with one statement per line and the braces indented,
    /// instead of one long line; the game's shader doesn't depend on the layout, but a body dumped
    /// as one line is unreadable when it's examined for a bug.</summary>
    internal static string Body(List<ShaderTranslator.Tok> tokens)
    {
        // Output starts with one tab because the caller writes the enclosing braces. A break
        // follows each semicolon outside parentheses, keeping a for header on one line, and each
        // brace, and a closing brace is outdented before it. For a = 1; if (b) { c; } the lines
        // are "a = 1;", "if(b) {", "c;" at two tabs and "}". The depth never drops below 1.
        var builder = new StringBuilder("\t");
        var parens = 0;
        var depth = 1;
        ShaderTranslator.Tok? previous = null;
        foreach (var token in tokens)
        {
            if (token.Text == "}") depth = Math.Max(1, depth - 1);
            if (previous is { } p)
            {
                if (p.Text == ";" && parens == 0 || p.Text is "{" or "}" || token.Text == "}") builder.Append('\n').Append('\t', depth);
                else if (NeedsSpace(p, token)) builder.Append(' ');
            }
            builder.Append(token.Text);
            if (token.Text == "(") parens++;
            else if (token.Text == ")") parens--;
            else if (token.Text == "{") depth++;
            previous = token;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Storage is uniform, attribute, varying, output, const or global, as ParseDeclaration
    /// decides. Array holds the joined bracket suffix such as "[4]", and Init is null when no =
    /// initializer follows.
    /// </summary>
    internal sealed record Variable(string Name, string Type, string Array, List<ShaderTranslator.Tok> Init, string Storage, string Interpolation);
    /// <summary>
    /// Qualifier is in, out, inout or empty. Array is the joined text of whatever follows the name.
    /// </summary>
    internal sealed record Param(string Qualifier, string Type, string Name, string Array);
    /// <summary>
    /// As ParseFunction fills it, ReturnType holds the words before the function's name, empty when
    /// there are none, and Body holds the tokens between the outer braces.
    /// </summary>
    internal sealed record Function(string ReturnType, string Name, List<ShaderTranslator.Param> Params, List<ShaderTranslator.Tok> Body);

    /// <summary>
    /// One preprocessed stage, split into its declarations. Load creates and fills it: it parses,
    /// then adds overrides, then sets the write flags from the same tokens.
    /// </summary>
    internal sealed class Unit
    {
        public required string Name;
        /// <summary>
        /// 1 for the vertex stage, 2 for the fragment stage.
        /// </summary>
        public required int Stage;
        /// <summary>
        /// Tells whether a file name is a header installed with the game. Used to separate the
        /// program's own tokens from those of the headers.
        /// </summary>
        public required Func<string, bool> Installed;
        /// <summary>
        /// Set when the program's own files mention fSpecularity, fRoughness, fMetallicness or
        /// SpecularColor anywhere. It decides the specular render mode and whether SPECULAR is
        /// written.
        /// </summary>
        public bool SetsSellarenl;
        /// <summary>
        /// Set when the vertex program's own files mention gl_Position. Only then does the vertex
        /// entry point set POSITION, and PlacesVertex depends on it.
        /// </summary>
        public bool WritesPosition;
        /// <summary>
        /// Set when the fragment program's own files mention gl_FragDepth. Only then is DEPTH
        /// written.
        /// </summary>
        public bool WritesDepth;
        /// <summary>
        /// Set when the vertex program's own files assign to vPos, as WritesVertexPosition finds.
        /// It turns the mesh-space renaming off.
        /// </summary>
        public bool WritesVertex;

        /// <summary>
        /// Prefix for the stage's functions and constants, so both stages fit in one output program
        /// without clashes: main becomes vs_main and fs_main.
        /// </summary>
        public string Prefix => Stage == 1 ? "vs_" : "fs_";

        /// <summary>
        /// Reads an object-like macro as an integer. With LIGHTING defined as 1 it gives 1, while a
        /// missing macro or a body that isn't a whole number gives 0.
        /// </summary>
        public int Switch(string name) => Macros.TryGetValue(name, out var body) && int.TryParse(body, out var value) ? value : 0;

        public static Unit? Load(ShaderTranslator t, string name, int stage, ShaderTranslation result)
        {
            // An empty name is reported for its stage rather than looked up.
            if (name.Length == 0)
            {
                result.Problems.Add($"no {(stage == 1 ? "vertex" : "fragment")} shader named");
                return null;
            }
            var source = t.Resolve(name);
            if (source == null)
            {
                result.Problems.Add($"shader {name} not found");
                return null;
            }
            // FileMarkers puts @@file lines into the preprocessed text, which MarkedTokens turns
            // into each token's File.
            var pp = new ShaderPreprocessor { Resolve = t.Resolve, FileMarkers = true };
            // The shared defines go in first, then the stage's SHADER_TYPE, which is 1 or 2 as
            // elsewhere.
            foreach (var (key, value) in Predefined) pp.Define(key, value);
            pp.Define("SHADER_TYPE", stage.ToString());
            var text = pp.Process(source, name);
            // Unknown directives are only noted; every other preprocessor problem becomes a
            // problem of the translation.
            foreach (var problem in pp.Problems)
                if (problem.Contains("unknown directive")) result.Notes.Add(problem);
                else result.Problems.Add(problem);
            // Included files are collected across both stages, each listed once, compared
            // case-insensitively.
            foreach (var include in pp.Included)
                if (!result.Includes.Contains(include, StringComparer.OrdinalIgnoreCase)) result.Includes.Add(include);
            // Any problem so far, including one recorded by the other stage, stops this stage
            // before parsing.
            if (!result.Ok) return null;

            var unit = new Unit { Name = name, Stage = stage, Installed = t.IsInstalled };
            // Only object-like macros are kept, each body concatenated into one string, which is
            // the form Switch reads.
            foreach (var (key, macro) in pp.Macros)
                if (macro.Parameters == null) unit.Macros[key] = string.Concat(macro.Body);

            try
            {
                var tokens = ShaderTranslator.MarkedTokens(text);
                // The order matters. Parse records which installed functions to replace,
                // AddOverrides parses their replacements, and the write checks then scan the same
                // token list.
                unit.Parse(tokens);
                unit.AddOverrides(pp);
                unit.WritesVertex = stage == 1 && WritesVertexPosition(tokens, t.IsInstalled);
                // Only tokens from the program's own files count. A name that appears only in an
                // installed header, or in text without a file marker, doesn't set the flag.
                unit.SetsSellarenl = tokens.Any(x => x.Text is "fSpecularity" or "fRoughness" or "fMetallicness" or "SpecularColor" && x.File.Length > 0 && !t.IsInstalled(x.File));
                unit.WritesPosition = stage == 1 && tokens.Any(x => x.Text == "gl_Position" && x.File.Length > 0 && !t.IsInstalled(x.File));
                unit.WritesDepth = stage == 2 && tokens.Any(x => x.Text == "gl_FragDepth" && x.File.Length > 0 && !t.IsInstalled(x.File));
                if (unit.WritesVertex) result.Notes.Add($"{name}: writes vPos, so vPos, m_mv and m_mvp are the model's");
                // The count includes override functions, since AddOverrides has already run.
                if (unit.Functions.Count > MaxFunctions) throw new TranslationException($"more than {MaxFunctions} functions");
            }
            catch (TranslationException e)
            {
                // Parse problems are prefixed with the shader's name, so the two stages can be
                // told apart in the report.
                result.Problems.Add($"{name}: {e.Message}");
                return null;
            }

            // A unit without main gives Stage no entry function to call.
            if (!unit.FunctionNames.Contains("main"))
            {
                result.Problems.Add($"{name}: no main()");
                return null;
            }
            return unit;
        }

        /// <summary>
        /// Walks the top-level tokens. Semicolons, precision statements and layout groups are
        /// skipped, and structs go to ParseStruct. Anything else runs to the first ; or { outside
        /// parentheses and brackets. With a ; it is a declaration; with a { it is a function, whose
        /// header and body are passed on separately.
        /// </summary>
        private void Parse(List<ShaderTranslator.Tok> tokens)
        {
            var i = 0;
            while (i < tokens.Count)
            {
                var token = tokens[i];
                if (token.Text == ";") { i++; continue; }
                if (token.Text == "precision") { i = Skip(tokens, i, ";") + 1; continue; }
                // Skips layout and its parenthesised list. The declaration after it is parsed on
                // the next pass like any other.
                if (token.Text == "layout") { i = Close(tokens, i + 1) + 1; continue; }
                if (token.Text == "struct") { i = ParseStruct(tokens, i); continue; }

                // A declaration runs to a ";" at depth zero; a function also has a body in braces.
                var depth = 0;
                var j = i;
                // Counting parentheses and brackets keeps a ; inside an array size or argument
                // list from ending the declaration early.
                while (j < tokens.Count && !(depth == 0 && tokens[j].Text is ";" or "{"))
                {
                    if (tokens[j].Text is "(" or "[") depth++;
                    else if (tokens[j].Text is ")" or "]") depth--;
                    j++;
                }
                // Running off the end means a declaration with no ; or a function header with no
                // body.
                if (j >= tokens.Count) throw new TranslationException($"unexpected end after '{token.Text}'");
                if (tokens[j].Text == "{")
                {
                    var close = Close(tokens, j);
                    // The body excludes the outer braces, and parsing resumes after the closing
                    // one.
                    ParseFunction(tokens.GetRange(i, j - i), tokens.GetRange(j + 1, close - j - 1));
                    i = close + 1;
                }
                else
                {
                    ParseDeclaration(tokens.GetRange(i, j - i));
                    i = j + 1;
                }
            }
        }

        /// <summary>
        /// Returns the index of the first token equal to until at or after i, or the list's length
        /// when there is none.
        /// </summary>
        private static int Skip(List<ShaderTranslator.Tok> tokens, int i, string until)
        {
            while (i < tokens.Count && tokens[i].Text != until) i++;
            return i;
        }

        /// <summary>
        /// Given the index of an opening (, [, or any other token treated as {, returns the index
        /// of the matching closing token, counting only that pair's nesting. An unmatched opening
        /// throws; the Stage version returns -1 instead.
        /// </summary>
        private static int Close(List<ShaderTranslator.Tok> tokens, int open)
        {
            var open1 = tokens[open].Text;
            var close = open1 switch { "(" => ")", "[" => "]", _ => "}" };
            var depth = 0;
            for (var i = open; i < tokens.Count; i++)
            {
                if (tokens[i].Text == open1) depth++;
                else if (tokens[i].Text == close && --depth == 0) return i;
            }
            throw new TranslationException($"unclosed '{open1}'");
        }

        /// <summary>
        /// Expects struct at i, the name next and { after that. Each field is kept as joined text
        /// without precision words. The whole definition is stored as one string, which Emit
        /// deduplicates by exact text across stages.
        /// </summary>
        private int ParseStruct(List<ShaderTranslator.Tok> tokens, int i)
        {
            if (i + 1 >= tokens.Count) throw new TranslationException("struct without a name");
            var name = tokens[i + 1].Text;
            var body = i + 2;
            if (body >= tokens.Count || tokens[body].Text != "{") throw new TranslationException("struct without a body");
            var close = Close(tokens, body);
            var fields = new StringBuilder();
            foreach (var field in ShaderTranslator.Unit.Split(tokens.GetRange(body + 1, close - body - 1), ";"))
            {
                // Precision qualifiers aren't part of GDShader.
                var kept = field.Where(x => !ShaderTranslator.Precision.Contains(x.Text)).ToList();
                if (kept.Count > 0) fields.Append('\t').Append(ShaderTranslator.Join(kept)).Append(";\n");
            }
            StructNames.Add(name);
            Structs.Add($"struct {name} {{\n{fields}}};");
            // When names follow the closing brace, as in struct S {...} a, b;, those variables are
            // declared with S as their type. The returned index points past the ;, or past the end
            // of the list when there is no ;.
            var end = Skip(tokens, close, ";");
            if (end > close + 1)
            {
                // A declaration made of the structure itself: "struct x {...} a, b;"
                var declaration = new List<ShaderTranslator.Tok> { new(name, ShaderTranslator.Kind.Ident) };
                declaration.AddRange(tokens.GetRange(close + 1, end - close - 1));
                ParseDeclaration(declaration);
            }
            return end + 1;
        }

        /// <summary>
        /// Reads leading qualifiers, one type word and the comma-separated declarators. A
        /// declaration made only of qualifiers declares nothing.
        /// </summary>
        private void ParseDeclaration(List<ShaderTranslator.Tok> decl)
        {
            var qualifiers = new HashSet<string>(StringComparer.Ordinal);
            var i = 0;
            while (i < decl.Count && ShaderTranslator.StorageQualifiers.Contains(decl[i].Text)) qualifiers.Add(decl[i++].Text);
            if (i >= decl.Count) return;
            var type = decl[i++].Text;
            while (i < decl.Count && ShaderTranslator.Precision.Contains(decl[i].Text)) i++;
            // For float f(float x); rest starts with f (, so the prototype is dropped; functions
            // are taken from their definitions only.
            var rest = decl.GetRange(i, decl.Count - i);
            // A prototype, which the translated shader doesn't need.
            if (rest.Count >= 2 && rest[0].Kind == ShaderTranslator.Kind.Ident && rest[1].Text == "(") return;

            // uniform outranks everything. in is an attribute in the vertex stage and a varying in
            // the fragment stage. out is a varying in the vertex stage and a fragment output in
            // the fragment stage. A declaration with none of these words is global.
            string storage;
            if (qualifiers.Contains("uniform")) storage = "uniform";
            else if (qualifiers.Contains("attribute") || qualifiers.Contains("in") && Stage == 1) storage = "attribute";
            else if (qualifiers.Contains("varying") || qualifiers.Contains("out") && Stage == 1 || qualifiers.Contains("in") && Stage == 2) storage = "varying";
            else if (qualifiers.Contains("out")) storage = "output";
            else if (qualifiers.Contains("const")) storage = "const";
            else storage = "global";
            var interpolation = qualifiers.Contains("flat") ? "flat" : "";

            foreach (var item in Split(rest, ","))
            {
                // Each declarator must start with its name, so uniform vec4 a[2], b = x splits
                // into a [2] and b = x.
                if (item.Count == 0 || item[0].Kind != ShaderTranslator.Kind.Ident) throw new TranslationException($"can't read the declaration of {type}");
                var name = item[0].Text;
                var j = 1;
                var array = "";
                // Several bracket groups are joined into one string, so float m[2][3] gives the
                // Array "[2][3]".
                while (j < item.Count && item[j].Text == "[")
                {
                    var end = Close(item, j);
                    array += ShaderTranslator.Join(item.GetRange(j, end - j + 1));
                    j = end + 1;
                }
                List<ShaderTranslator.Tok>? init = null;
                // The initializer is everything after =, kept as tokens so Stage can rewrite it
                // later.
                if (j < item.Count && item[j].Text == "=") init = item.GetRange(j + 1, item.Count - j - 1);
                var variable = new ShaderTranslator.Variable(name, type, array, init, storage, interpolation);
                switch (storage)
                {
                    case "uniform": Uniforms.Add(variable); break;
                    case "const": Consts.Add(variable); break;
                    // Fragment outputs keep just the name; StateName maps every one of them onto
                    // gl_FragColor.
                    case "output": FragmentOutputs.Add(name); break;
                    // Attributes, varyings and globals go into State. A later declaration of a
                    // name already there is ignored and the first is kept.
                    default: if (!State.Any(s => s.Name == name)) State.Add(variable); break;
                }
            }
        }

        /// <summary>
        /// The token right before the first ( is the function's name, held in returnType. The words
        /// before it, minus precision, inline and const, are held in storage and become the
        /// Function's ReturnType. A parameter list that is empty or just void gives no parameters.
        /// </summary>
        private void ParseFunction(List<ShaderTranslator.Tok> header, List<ShaderTranslator.Tok> body)
        {
            var open = header.FindIndex(x => x.Text == "(");
            if (open < 1) throw new TranslationException($"can't read the function '{ShaderTranslator.Join(header)}'");
            var close = Close(header, open);
            var returnType = header[open - 1].Text;
            var storage = ShaderTranslator.Join(header.GetRange(0, open - 1).Where(x => !ShaderTranslator.Precision.Contains(x.Text) && x.Text is not ("inline" or "const")));
            var parameters = new List<ShaderTranslator.Param>();
            var signature = header.GetRange(open + 1, close - open - 1);
            if (signature.Count > 0 && !(signature.Count == 1 && signature[0].Text == "void"))
            {
                foreach (var parameter in Split(signature, ","))
                {
                    // A direction qualifier stays with the parameter; precision and const are dropped.
                    var part = parameter.Where(x => !ShaderTranslator.Precision.Contains(x.Text) && x.Text != "const").ToList();
                    // A leading in, out or inout stays with the parameter. The next word is the
                    // type, the one after it the name, and anything further the array suffix. A
                    // parameter without a name is called ow_unnamed plus its position, so float
                    // f(float) gets ow_unnamed0.
                    var qualifier = part.Count > 0 && IsDirection(part[0].Text) ? part[0].Text : "";
                    if (qualifier.Length > 0) part.RemoveAt(0);
                    if (part.Count < 1) throw new TranslationException($"{returnType}: can't read a parameter");
                    var type = part[0].Text;
                    var name = part.Count > 1 ? part[1].Text : "ow_unnamed" + parameters.Count;
                    var array = part.Count > 2 ? ShaderTranslator.Join(part.Skip(2)) : "";
                    parameters.Add(new ShaderTranslator.Param(qualifier, type, name, array));
                }

                static bool IsDirection(string s) => s is "in" or "out" or "inout";
            }

            // An installed header's function that the translation overrides is replaced by the
            // translation's own version.
            if (ShaderOverrides.Functions.ContainsKey(returnType) && header[0].File.Length > 0 && Installed(header[0].File) && !_overriding)
            {
                // The installed function is only recorded for AddOverrides and never becomes a
                // Function. While AddOverrides parses the replacements, _overriding keeps them
                // from being replaced in turn.
                _replaced.Add(returnType);
                return;
            }
            // FunctionNames holds each name once, overloads included. Rewrite uses it to spot
            // calls to the unit's own functions.
            FunctionNames.Add(returnType);
            Functions.Add(new ShaderTranslator.Function(storage, returnType, parameters, body));
        }

        /// <summary>
        /// Names of installed functions that ParseFunction skipped; AddOverrides parses their
        /// ShaderOverrides text in their place.
        /// </summary>
        private readonly HashSet<string> _replaced = new(StringComparer.Ordinal);

        /// <summary>
        /// Runs after Parse has filled _replaced. The replacement texts are preprocessed with the
        /// program's macros, so they see the same configuration, and an include in them finds no
        /// source. They are then parsed under the file name WelleDex. Any preprocessing problem
        /// throws and fails the stage.
        /// </summary>
        public void AddOverrides(ShaderPreprocessor pp)
        {
            if (_replaced.Count == 0) return;
            var header = new ShaderPreprocessor { Resolve = _ => null };
            foreach (var (name, macro) in pp.Macros) header.Macros[name] = macro;
            var text = header.Process(string.Join("\n", _replaced.Select(n => ShaderOverrides.Functions[n])), "WelleDex");
            if (header.Problems.Count > 0) throw new TranslationException(string.Join("; ", header.Problems));
            var start = Functions.Count;
            _overriding = true;
            Parse(ShaderTranslator.Tokens(text, "WelleDex"));
            _overriding = false;
            // Walking backwards lets RemoveAt drop a replacement without shifting the ones still
            // to check. Only functions added by this call are candidates, and a match needs the
            // same name and the same parameter types and arrays.
            for (var i = Functions.Count - 1; i >= start; i--)
                // A replacement identical with the program's own is that program stating the translation's
                // convention already; keeping both would declare one function twice.
                if (Functions.Take(start).Any(f => f.Name == Functions[i].Name && Sig(f) == Sig(Functions[i]))) Functions.RemoveAt(i);
        }

        /// <summary>
        /// True only during the Parse call inside AddOverrides.
        /// </summary>
        private bool _overriding;

        /// <summary>Whether the shader's own files assign to <c>vPos</c>.</summary>
        private static bool WritesVertexPosition(List<ShaderTranslator.Tok> tokens, Func<string, bool> installed)
        {
            // Looks at each vPos from the program's own files that isn't a member after a dot. A
            // prefix ++ or -- counts at once. Otherwise the member selections and index brackets
            // after the name are stepped over, and the next token decides. vPos.xy = p and vPos[0]
            // += d count; p = vPos.xyz doesn't.
            for (var i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Text != "vPos" || tokens[i].File.Length == 0 || installed(tokens[i].File)) continue;
                if (i > 0 && tokens[i - 1].Text == ".") continue;
                // A prefix increment counts.
                if (i > 0 && tokens[i - 1].Text is "++" or "--") return true;
                var j = i + 1;
                while (j < tokens.Count)
                {
                    // A dot skips its member name, and a bracket skips its whole balanced index.
                    if (tokens[j].Text == "." && j + 1 < tokens.Count) j += 2;
                    else if (tokens[j].Text == "[")
                    {
                        var depth = 0;
                        for (; j < tokens.Count; j++)
                        {
                            if (tokens[j].Text == "[") depth++;
                            else if (tokens[j].Text == "]" && --depth == 0) break;
                        }
                        j++;
                    }
                    else break;
                }
                if (j < tokens.Count && tokens[j].Text is "=" or "+=" or "-=" or "*=" or "/=" or "++" or "--") return true;
            }
            return false;
        }

        /// <summary>Splits tokens on one punctuation text at depth zero, dropping a trailing empty piece.</summary>
        public static List<List<ShaderTranslator.Tok>> Split(List<ShaderTranslator.Tok> tokens, string separator)
        {
            // Starts with one empty piece, so a list with no separator comes back as one piece,
            // and an empty list as none once the trailing empty piece is dropped. Brackets of all
            // three kinds shield separators, so f(a, b), c splits into f(a, b) and c. An empty
            // piece in the middle, as from a,,b, is kept.
            var result = new List<List<ShaderTranslator.Tok>> { new() };
            var depth = 0;
            foreach (var token in tokens)
            {
                if (token.Text is "(" or "[" or "{") depth++;
                else if (token.Text is ")" or "]" or "}") depth--;
                else if (depth == 0 && token.Text == separator) { result.Add(new List<ShaderTranslator.Tok>()); continue; }
                result[^1].Add(token);
            }
            if (result[^1].Count == 0) result.RemoveAt(result.Count - 1);
            return result;
        }

        /// <summary>
        /// Object-like macros by name, with their bodies as text, as Load stores them.
        /// </summary>
        public readonly Dictionary<string, string> Macros = new();
        /// <summary>
        /// Struct definitions as complete source text; StructNames holds just the names, for
        /// IsType.
        /// </summary>
        public readonly List<string> Structs = new();
        public readonly HashSet<string> StructNames = new(StringComparer.Ordinal);
        public readonly List<ShaderTranslator.Variable> Uniforms = new();
        public readonly List<ShaderTranslator.Variable> Consts = new();
        /// <summary>
        /// Attributes, varyings and globals of the stage, one entry per name.
        /// </summary>
        public readonly List<ShaderTranslator.Variable> State = new();
        public readonly List<ShaderTranslator.Function> Functions = new();
        public readonly HashSet<string> FunctionNames = new(StringComparer.Ordinal);
        /// <summary>
        /// Names declared as fragment outputs.
        /// </summary>
        public readonly HashSet<string> FragmentOutputs = new(StringComparer.Ordinal);

        /// <summary>
        /// Parameter types with their arrays, joined by commas, such as float,vec3[2]. Qualifiers
        /// and names don't count.
        /// </summary>
        internal static string Sig(ShaderTranslator.Function f) => string.Join(",", f.Params.Select(p => p.Type + p.Array));
    }

    /// <summary>
    /// Combines the two units into the final program text. Emit fills the merged uniform and
    /// varying tables that the Stage builders consult through this object. It also records flags,
    /// globals and parameters in the result.
    /// </summary>
    private sealed class Emitter
    {
        private ShaderTranslator.Unit _vs, _fs;
        private ShaderOptions _options;
        private ShaderTranslation _result;
        /// <summary>
        /// Varyings merged from both units by name, with the first declaration's array and the
        /// interpolation Emit settles on.
        /// </summary>
        private readonly Dictionary<string, (string Type, string Array, string Interpolation)> _varyings;
        /// <summary>
        /// Uniforms merged from both units, one per name, with builtin engine uniforms left out.
        /// </summary>
        private readonly Dictionary<string, ShaderTranslator.Variable> _uniforms;
        /// <summary>
        /// _used holds the varyings the fragment stage reads, and _usedUniforms the uniforms some
        /// rewritten code refers to. _topLevel holds every merged uniform name, which local names
        /// must avoid.
        /// </summary>
        private readonly HashSet<string> _used, _usedUniforms, _topLevel;

        /// <summary>
        /// The uniform treated as the main texture when reads are encoded to sRGB.
        /// </summary>
        private const string MainTexture = "texUnit0";

        /// <summary>Whether every use of the main texture is the sampler of a texture read or query,
        /// so the stages encode what those reads return.</summary>
        public bool DecodedMain;

        public Emitter(ShaderTranslator.Unit vs, ShaderTranslator.Unit fs, ShaderOptions options, ShaderTranslation result)
        {
            _vs = vs;
            _fs = fs;
            _options = options;
            _result = result;
            _varyings = new(StringComparer.Ordinal);
            _uniforms = new(StringComparer.Ordinal);
            _used = new(StringComparer.Ordinal);
            _usedUniforms = new(StringComparer.Ordinal);
            _topLevel = new(StringComparer.Ordinal);
        }

        /// <summary>Encodes a linear colour as sRGB.</summary>
        private const string EncodeFunction = """
vec4 ow_encoded(vec4 c)
{
    vec3 l = max(c.rgb, vec3(0.0));
    return vec4(mix(1.055 * pow(l, vec3(1.0 / 2.4)) - vec3(0.055), l * 12.92, lessThan(l, vec3(0.0031308))), c.a);
}
""";

        /// <summary>
        /// Set by a Stage when it renames a vec2 or vec3 constructor; Emit then appends the helper
        /// overloads.
        /// </summary>
        public bool VectorCasts;

        /// <summary>
        /// One overload for each argument type the helpers accept. Scalars are broadcast, bools
        /// become 1.0 or 0.0, and larger vectors are cut to their first components, so ow_vec3 of a
        /// vec4 gives its xyz.
        /// </summary>
        const string VectorCastCode = """
vec2 ow_vec2(float v) { return vec2(v); }
vec2 ow_vec2(int v) { return vec2(float(v)); }
vec2 ow_vec2(bool v) { return vec2(v ? 1.0 : 0.0); }
vec2 ow_vec2(vec2 v) { return v; }
vec2 ow_vec2(vec3 v) { return v.xy; }
vec2 ow_vec2(vec4 v) { return v.xy; }
vec2 ow_vec2(ivec2 v) { return vec2(v); }
vec2 ow_vec2(ivec3 v) { return vec2(v.xy); }
vec2 ow_vec2(ivec4 v) { return vec2(v.xy); }
vec2 ow_vec2(uint v) { return vec2(float(v)); }
vec2 ow_vec2(uvec2 v) { return vec2(v); }
vec2 ow_vec2(bvec2 v) { return vec2(v); }
vec3 ow_vec3(float v) { return vec3(v); }
vec3 ow_vec3(int v) { return vec3(float(v)); }
vec3 ow_vec3(bool v) { return vec3(v ? 1.0 : 0.0); }
vec3 ow_vec3(vec3 v) { return v; }
vec3 ow_vec3(vec4 v) { return v.xyz; }
vec3 ow_vec3(ivec3 v) { return vec3(v); }
vec3 ow_vec3(ivec4 v) { return vec3(v.xyz); }
vec3 ow_vec3(uint v) { return vec3(float(v)); }
vec3 ow_vec3(uvec3 v) { return vec3(v); }
vec3 ow_vec3(uvec4 v) { return vec3(v.xyz); }
vec3 ow_vec3(bvec3 v) { return vec3(v); }
vec3 ow_vec3(bvec4 v) { return vec3(v.xyz); }

""";

        public string Emit()
        {
            // The fragment unit's macros decide lighting, fog and keyholing. FogDisabled turns fog
            // off even when the macro asks for it, and a post-process turns all three off.
            _result.Lit = _fs.Switch("LIGHTING") == 1;
            _result.Fog = _fs.Switch("FOG") == 1 && !_options.FogDisabled;
            _result.Keyholing = _fs.Switch("KEYHOLING") == 1;
            // PlacesVertex needs the vertex program's own files to mention gl_Position and the
            // pass not to be a post-process.
            _result.PlacesVertex = _vs.WritesPosition && !_options.PostProcess;
            if (_options.PostProcess) _result.Keyholing = _result.Fog = _result.Lit = false;

            // Vertex uniforms are merged first, so on a duplicate the vertex declaration is the
            // one kept.
            foreach (var u in _vs.Uniforms.Concat(_fs.Uniforms)) AddUniform(u);
            foreach (var u in _vs.State.Concat(_fs.State))
            {
                if (u.Storage != "varying") continue;
                // A varying declared in both stages must have the same type in each; a mismatch
                // fails the translation.
                if (_varyings.TryGetValue(u.Name, out var v))
                {
                    if (v.Type != u.Type) throw new TranslationException($"varying {u.Name} is {v.Type} in one stage and {u.Type} in the other");
                }
                else
                {
                    // Varyings whose types start with i or u, such as int, ivec2, uint or uvec3,
                    // are made flat, as integer varyings must be. Other varyings are flat only
                    // where they were declared so.
                    var integer = u.Type.StartsWith('i') || u.Type.StartsWith('u') || u.Type == "int";
                    _varyings[u.Name] = (u.Type, u.Array, integer ? "flat" : u.Interpolation);
                }
            }
            // Every merged uniform, used or not, is a name a local variable must not take.
            foreach (var g in _uniforms.Keys) _topLevel.Add(g);

            // Encoding needs both stages to use texUnit0 only as a sampling argument; a stage that
            // never uses it passes.
            DecodedMain = DecodesMainTexture(_vs) && DecodesMainTexture(_fs);
            // The fragment stage is built first, so _used knows which varyings it reads before the
            // vertex stage decides which ones to write.
            var fragment = new Stage(this, _fs, _options, _result);
            var fragmentCode = fragment.Build();
            // Whatever the fragment stage reads of a varying, the vertex stage must also fill in.
            foreach (var name in _varyings.Keys.ToList()) if (fragment.HasField(name)) _used.Add(name);
            // Building the stages marks uniforms as used and sets VectorCasts, ReadsColor and
            // ReadsDepth, so the declarations below can only be written after both builds.
            var vertexCode = new Stage(this, _vs, _options, _result).Build();

            var builder = new StringBuilder();
            builder.Append("// Translated by WelleDex from ").Append(_vs.Name).Append(" and ").Append(_fs.Name).Append(".\n");
            // A post-process becomes a canvas_item shader with a fixed render mode; the spatial
            // modes below are still collected but never written.
            if (_options.PostProcess)
            {
                builder.Append("shader_type canvas_item;\n");
                builder.Append("render_mode unshaded, blend_disabled;\n\n");
            }
            else builder.Append("shader_type spatial;\n");
            // In spatial mode skip_vertex_transform is always listed, and the vertex entry point
            // sets VERTEX and NORMAL itself. DepthDrawNever wins over DepthDrawAlways when both
            // are set.
            var modes = new List<string> { "skip_vertex_transform" };
            modes.Add(_options.Additive ? "blend_add" : "blend_mix");
            modes.Add(_options.DepthDrawNever ? "depth_draw_never" : _options.DepthDrawAlways ? "depth_draw_always" : "depth_draw_opaque");
            modes.Add(_options.CullDisabled ? "cull_disabled" : "cull_back");
            if (_result.Lit)
            {
                modes.Add("diffuse_lambert");
                // Specular is on only when the program's own files set one of the sellarenl values.
                modes.Add(_fs.SetsSellarenl ? "specular_schlick_ggx" : "specular_disabled");
            }
            else modes.Add("unshaded");
            if (!_result.Fog) modes.Add("fog_disabled");
            if (!_options.PostProcess) builder.Append("render_mode ").Append(string.Join(", ", modes)).Append(";\n\n");

            // Both are declared in every translation. ow_self_illumination scales ALBEDO into
            // EMISSION for lit draws that aren't emissive.
            builder.Append("uniform float ow_ok;\n");
            builder.Append("uniform vec3 ow_self_illumination = vec3(0.0);\n");

            var seenStructs = new HashSet<string>(StringComparer.Ordinal);
            // Struct texts identical in both stages are written once; two different texts are both
            // written.
            foreach (var declaration in _vs.Structs.Concat(_fs.Structs))
                if (seenStructs.Add(declaration)) builder.Append(declaration).Append('\n');
            // Constants get their stage prefix, and constants inside their array size or
            // initializer are renamed the same way. A vertex and a fragment constant of one name
            // therefore become vs_N and fs_N.
            foreach (var unit in new[] { _vs, _fs })
                foreach (var constant in unit.Consts)
                    builder.Append("const ").Append(constant.Type).Append(' ').Append(unit.Prefix).Append(constant.Name).Append(ConstArray(unit, constant.Array)).Append(constant.Init is { } init ? " = " + ShaderTranslator.Join(RenameConsts(unit, init)) : "").Append(";\n");
            // Only uniforms some rewritten code refers to are declared.
            foreach (var u in _uniforms.Values.Where(x => _usedUniforms.Contains(x.Name)))
            {
                var engine = EngineNames.Find(u.Name);
                // An engine uniform from the Global source becomes a global uniform of the
                // engine's type. It is listed in Globals instead of Parameters.
                if (engine?.Source == EngineSource.Global)
                {
                    builder.Append("global uniform ").Append(engine.Type).Append(' ').Append(u.Name).Append(";\n");
                    _result.Globals.Add(u.Name);
                    continue;
                }
                var type = engine?.Type ?? u.Type;
                // An array size is renamed with the constants of the unit that declared the
                // uniform.
                var array = u.Array.Length > 0 ? ConstArray(_vs.Uniforms.Contains(u) ? _vs : _fs, u.Array) : "";
                builder.Append("uniform ").Append(type).Append(' ').Append(UniformName(u.Name)).Append(array);
                // The main texture gets source_color together with the engine hint when its reads
                // are encoded.
                if (u.Name == MainTexture && DecodedMain) builder.Append(" : source_color, ").Append(engine!.Hint);
                else if (engine?.Hint is { } h) builder.Append(" : ").Append(h);
                else if (type == "sampler2D") builder.Append(" : filter_linear_mipmap, repeat_enable");
                if (engine?.Default is { } d && array.Length == 0) builder.Append(" = ").Append(d);
                builder.Append(";\n");
                // The slot is the array length when that is a plain number: "[4]" gives 4, while
                // no array or a size such as "[vs_N]" gives 0.
                var slot = array.Length > 2 && int.TryParse(array[1..^1], out var n) ? n : 0;
                _result.Parameters.Add(new ShaderParameter(UniformName(u.Name), type, slot, engine != null));
            }
            // Only varyings the fragment stage reads are declared, each as ow_v_ plus its name.
            foreach (var (name, (type, array, interpolation)) in _varyings.Where(v => _used.Contains(v.Key)))
                builder.Append("varying ").Append(interpolation.Length > 0 ? interpolation + " " : "").Append(type).Append(" ow_v_").Append(name).Append(array).Append(";\n");
            if (DecodedMain) builder.Append('\n').Append(EncodeFunction).Append('\n');
            // A post-process also gets the engine's view, projection and size values as global
            // uniforms.
            if (_options.PostProcess)
            {
                foreach (var name in new[] { "ow_pp_view", "ow_pp_view_inv", "ow_pp_proj", "ow_pp_proj_inv", "ow_pp_size" })
                {
                    builder.Append("global uniform ").Append(EngineNames.Find(name).Type).Append(' ').Append(name).Append(";\n");
                    _result.Globals.Add(name);
                }
            }
            // Programs read the frame through texFBColor and texFBDepth.
            if (_result.ReadsColor || _result.ReadsDepth) builder.Append('\n').Append(FramebufferCode(_options.PostProcess, _result.ReadsColor, _result.ReadsDepth));
            // The options' Declarations are inserted as raw shader text.
            if (_options.Declarations.Length > 0) builder.Append('\n').Append(_options.Declarations).Append('\n');
            if (VectorCasts) builder.Append('\n').Append(VectorCastCode);
            // The vertex stage text comes before the fragment's. Each carries its own state
            // struct, functions and entry function.
            builder.Append('\n').Append(vertexCode).Append('\n').Append(fragmentCode);
            return builder.ToString();
        }

        /// <summary>The functions through which a program reads the frame's colour and depth; a bias
        /// argument is ignored.</summary>
        private static string FramebufferCode(bool post, bool color, bool depth)
        {
            // The coordinate's y is flipped before sampling, and every read uses mip level 0.
            // Outside a post-process the colour is clamped and encoded to sRGB, so 0.5 reads back
            // as about 0.735; a post-process returns it unchanged. Alpha is always 1.
            var code = new StringBuilder();
            if (color)
            {
                code.Append("uniform sampler2D ow_fb_color_tex : hint_screen_texture, filter_linear, repeat_disable;\n");
                code.Append("vec4 ow_fb_color(vec2 uv) {\n");
                code.Append("\tvec4 c = textureLod(ow_fb_color_tex, vec2(uv.x, 1.0 - uv.y), 0.0);\n");
                if (post) code.Append("\treturn vec4(c.rgb, 1.0);\n");
                else
                {
                    code.Append("\tvec3 l = clamp(c.rgb, vec3(0.0), vec3(1.0));\n");
                    code.Append("\treturn vec4(mix(1.055 * pow(l, vec3(1.0 / 2.4)) - 0.055, l * 12.92, lessThan(l, vec3(0.0031308))), 1.0);\n");
                }
                code.Append("}\n");
                // The bias overload lets a three-argument read still resolve once the sampler
                // argument is removed.
                code.Append("vec4 ow_fb_color(vec2 uv, float bias) { return ow_fb_color(uv); }\n");
            }
            if (depth)
            {
                // Depth is returned as 1 minus the stored value, in all four components, so a
                // stored 0.0 reads as 1.0.
                code.Append(post ? "uniform sampler2D ow_fb_depth_tex : filter_nearest, repeat_disable;\n" : "uniform sampler2D ow_fb_depth_tex : hint_depth_texture, filter_nearest, repeat_disable;\n");
                code.Append("vec4 ow_fb_depth(vec2 uv) { return vec4(1.0 - textureLod(ow_fb_depth_tex, vec2(uv.x, 1.0 - uv.y), 0.0).r); }\n");
                code.Append("vec4 ow_fb_depth(vec2 uv, float bias) { return ow_fb_depth(uv); }\n");
            }
            return code.ToString();
        }

        private void AddUniform(ShaderTranslator.Variable u)
        {
            // Builtin uniforms become ordinary state, whichever header a program declares them in.
            var engine = EngineNames.Find(u.Name);
            if (engine is { Source: EngineSource.Builtin }) return;
            // A later declaration of a name already merged is dropped. The types must agree unless
            // EngineNames knows the name, in which case Emit writes the engine's type anyway.
            if (_uniforms.TryGetValue(u.Name, out var existing))
            {
                if (EngineNames.Find(u.Name) == null && existing.Type != u.Type) throw new TranslationException($"uniform {u.Name} is {existing.Type} in one stage and {u.Type} in the other");
            }
            else _uniforms[u.Name] = u;
        }

        /// <summary>Whether every use of the main texture in a unit is the sampler argument of a
        /// texture read or query.</summary>
        private static bool DecodesMainTexture(ShaderTranslator.Unit unit)
        {
            // Only function bodies are scanned, so the uniform declaration itself doesn't count,
            // and a stage that never uses texUnit0 returns true. texture(texUnit0, uv) and
            // textureSize(texUnit0, 0) pass. Passing texUnit0 to one of the program's own
            // functions fails.
            foreach (var function in unit.Functions)
            {
                for (var i = 0; i < function.Body.Count; i++)
                {
                    if (function.Body[i].Text != MainTexture) continue;
                    if (!(i >= 2 && function.Body[i - 1].Text == "(" && (Sampling.Contains(function.Body[i - 2].Text) || function.Body[i - 2].Text is "textureSize" or "textureQueryLevels"))) return false;
                }
            }
            return true;
        }

        /// <summary>The functions through which a program can read a texture, each taking a sampler first.</summary>
        internal static readonly HashSet<string> Sampling = new(StringComparer.Ordinal)
        {
            "texture", "texture2D", "textureLod", "texture2DLod", "texture2DLodEXT", "textureGrad", "texture2DGradEXT",
            "textureProj", "texture2DProj", "textureProjLod", "texture2DProjLod", "textureOffset", "textureLodOffset",
            "textureGradOffset", "texelFetch", "texelFetchOffset",
        };

        /// <summary>Marks a use of a uniform; returns whether the shader declares it at all.</summary>
        public bool UseUniform(string name)
        {
            // Rewrite calls this for each identifier that reaches the uniform check. Marking here
            // is what makes Emit declare the uniform.
            if (!_uniforms.ContainsKey(name)) return false;
            _usedUniforms.Add(name);
            return true;
        }

        /// <summary>
        /// Stage.Collides uses this, so a local named like any uniform gets renamed.
        /// </summary>
        public bool IsTopLevel(string name) => _topLevel.Contains(name);
        /// <summary>
        /// All merged varyings, which the fragment Stage copies into its state.
        /// </summary>
        public IReadOnlyDictionary<string, (string Type, string Array, string Interpolation)> Varyings => _varyings;

        /// <summary>The varyings both stages use, which pass between them.</summary>
        public IEnumerable<KeyValuePair<string, (string Type, string Array, string Interpolation)>> Passed => _varyings.Where(v => _used.Contains(v.Key));

        public static string UniformName(string name) => ShaderTranslator.UniformName(name);

        /// <summary>An array's size, with the unit's constants renamed; empty when it has none.</summary>
        static string ConstArray(ShaderTranslator.Unit unit, string array) => array.Length == 0 ? "" : ShaderTranslator.Join(RenameConsts(unit, ShaderTranslator.Tokens(array)));

        /// <summary>
        /// Only identifiers matching one of the unit's own constants change. In the vertex unit,
        /// [N] becomes [vs_N] when N is one of its constants.
        /// </summary>
        private static List<ShaderTranslator.Tok> RenameConsts(ShaderTranslator.Unit unit, List<ShaderTranslator.Tok> tokens) =>
            // A constant of a program takes its stage's prefix.
            tokens.Select(t => t.Kind == ShaderTranslator.Kind.Ident && unit.Consts.Any(c => c.Name == t.Text) ? t with { Text = unit.Prefix + t.Text } : t).ToList();
    }

    /// <summary>
    /// Builds one stage's code: its state struct, the program's functions renamed and rewritten,
    /// and the vertex or fragment entry function. _fields grows while code is rewritten, and the
    /// struct is written from it only at the end.
    /// </summary>
    private sealed class Stage
    {
        private readonly ShaderTranslator.Emitter _emitter;
        private readonly ShaderTranslator.Unit _unit;
        private readonly ShaderOptions _options;
        private readonly ShaderTranslation _result;
        /// <summary>
        /// State fields by name with type and array. A field exists only for names some rewritten
        /// code uses, in the order they were first met.
        /// </summary>
        private readonly Dictionary<string, (string Type, string Array)> _fields;
        /// <summary>
        /// The unit's declared state by name, for StateName and MeshSpaceName.
        /// </summary>
        private readonly Dictionary<string, ShaderTranslator.Variable> _state;
        private readonly HashSet<string> _consts;
        /// <summary>
        /// Uniforms the engine provides as builtins, which this stage turns into state fields
        /// seeded in the entry function.
        /// </summary>
        private readonly HashSet<string> _builtinUniforms;
        /// <summary>
        /// Numbers the ow_for counters that ForInitializers adds within this stage.
        /// </summary>
        private int _forCounters;

        /// <summary>Flips Y and maps the program's clip-space depth onto Godot's reversed [0, 1] range.</summary>
        private const string Flip = "mat4(vec4(1.0, 0.0, 0.0, 0.0), vec4(0.0, -1.0, 0.0, 0.0), vec4(0.0, 0.0, -0.5, 0.0), vec4(0.0, 0.0, 0.5, 1.0))";

        public Stage(ShaderTranslator.Emitter emitter, ShaderTranslator.Unit unit, ShaderOptions options, ShaderTranslation result)
        {
            _emitter = emitter;
            _unit = unit;
            _options = options;
            _result = result;
            _fields = new(StringComparer.Ordinal);
            _state = new(StringComparer.Ordinal);
            _consts = new(StringComparer.Ordinal);
            _builtinUniforms = new(StringComparer.Ordinal);
        }

        /// <summary>The struct type that carries the stage's state through its functions.</summary>
        private string StateType => _unit.Stage == 1 ? "OW_VS" : "OW_FS";

        public string Build()
        {
            // The tables are filled first, because Rewrite consults them for every identifier.
            foreach (var s in _unit.State) _state[s.Name] = s;
            foreach (var c in _unit.Consts) _consts.Add(c.Name);
            foreach (var u in _unit.Uniforms)
            {
                var engine = EngineNames.Find(u.Name);
                if (engine is { Source: EngineSource.Builtin }) _builtinUniforms.Add(u.Name);
            }

            var functions = new StringBuilder();
            // Only functions reachable from main or from a global initializer are written, callees
            // first.
            foreach (var function in Ordered())
            {
                // Per-function naming scope: every declared name is renamed when it must not collide.
                var scopes = new Scopes();
                scopes.Push();
                // Every function takes the state struct as its first, inout parameter, so a write
                // through ow in a callee is seen by its caller.
                var parameters = new List<string> { "inout " + StateType + " ow" };
                foreach (var p in function.Params)
                {
                    // Parameters are declared in the function's outermost scope. A parameter named
                    // like a uniform or one of the program's functions gets the ow_l_ prefix in
                    // the signature and in the body alike.
                    var name = scopes.Declare(p.Name, this);
                    parameters.Add((p.Qualifier.Length > 0 ? p.Qualifier + " " : "") + p.Type + " " + name + p.Array);
                }
                // An empty ReturnType means no word preceded the name, and void is written.
                var returnType = function.ReturnType.Length > 0 ? function.ReturnType : "void";
                functions.Append(returnType).Append(' ').Append(_unit.Prefix).Append(function.Name).Append('(').Append(string.Join(", ", parameters)).Append(")\n{\n");
                var body = function.Body;
                // Reads of the main texture are encoded where they're made.
                if (_emitter.DecodedMain) body = EncodeMainSamples(body);
                functions.Append(ShaderTranslator.Body(Rewrite(body, scopes))).Append("\n}\n\n");
            }

            // Global initializers run in the entry point, before the program's main.
            var initializers = new StringBuilder();
            // Each initializer is rewritten in a fresh scope and assigned to its field. A global
            // without an initializer gets a field only when some code uses it.
            foreach (var state in _unit.State.Where(v => v.Init != null && v.Storage == "global"))
            {
                var scopes = new Scopes();
                scopes.Push();
                initializers.Append("\tow.").Append(state.Name).Append(" = ").Append(ShaderTranslator.Join(Rewrite(state.Init!, scopes))).Append(";\n");
                Field(state.Name, state.Type, state.Array);
            }

            var main = new StringBuilder();
            // The entry function declares the state struct as a local named ow and passes it to
            // the program's main.
            main.Append(_unit.Stage == 1 ? "void vertex()\n{\n" : "void fragment()\n{\n");
            main.Append("\t").Append(StateType).Append(" ow;\n");
            // Builtin engine names among the fields are seeded from the engine, from the
            // post-process table in a post-process. A name with nothing to seed it from is left
            // unset and noted.
            foreach (var (name, (type, array)) in _fields.ToList())
            {
                // Builtins the shader doesn't write are seeded from what Godot already computed for
                // that pixel/vertex, which is what the game's shaders read those globals for.
                var engine = EngineNames.Find(name);
                if (engine is { Source: EngineSource.Builtin })
                {
                    var seeded = _options.PostProcess ? EngineNames.PostProcessBuiltin(name, _unit.Stage) : _unit.Stage == 1 ? engine.Vertex : engine.Fragment;
                    if (seeded != null) main.Append("\tow.").Append(name).Append(" = ").Append(seeded).Append(";\n");
                    else _result.Notes.Add($"{_unit.Name}: {name} is not available in this stage");
                }
            }
            if (_unit.Stage == 1)
            {
                if (!_options.PostProcess)
                {
                    // View-space position, normal and texture coordinates are filled from Godot's
                    // inputs only when the program uses those names.
                    if (_fields.ContainsKey("vPosView")) main.Append("\tow.vPosView = (MODELVIEW_MATRIX * vec4(VERTEX, 1.0)).xyz;\n");
                    if (_fields.ContainsKey("vVertexNormal")) main.Append("\tow.vVertexNormal = normalize(MODELVIEW_NORMAL_MATRIX * NORMAL);\n");
                    if (_fields.ContainsKey("vVertexTexCoords")) main.Append("\tow.vVertexTexCoords = UV;\n");
                }
            }
            else
            {
                // In the fragment stage each varying the program uses is copied in from its ow_v_
                // varying.
                foreach (var (name, _) in _emitter.Varyings)
                    if (_fields.ContainsKey(name)) main.Append("\tow.").Append(name).Append(" = ow_v_").Append(name).Append(";\n");
                // gl_FragColor starts white. gl_FragDepth starts at 1 - FRAGCOORD.z, or 0 in a
                // post-process.
                if (_fields.ContainsKey("gl_FragColor")) main.Append("\tow.gl_FragColor = vec4(1.0);\n");
                if (_fields.ContainsKey("gl_FragDepth")) main.Append(_options.PostProcess ? "\tow.gl_FragDepth = 0.0;\n" : "\tow.gl_FragDepth = 1.0 - FRAGCOORD.z;\n");
            }
            // Initializers run after the seeding, so they can read seeded builtins and varyings,
            // and before the program's main.
            main.Append(initializers);
            main.Append('\t').Append(_unit.Prefix).Append("main(ow);\n");
            // After main returns, the vertex stage moves its results into Godot's outputs and the
            // ow_v_ varyings. A passed varying it never set gets its Zero, such as vec3(0.0). An
            // array, or a type with no zero such as a struct or a bvec, is left unwritten.
            if (_unit.Stage == 1)
            {
                if (!_options.PostProcess)
                {
                    // Without the variable the platform's own transform has been skipped, so the
                    // definition must do everything Godot's default one would have.
                    main.Append(_fields.ContainsKey("vPosView") ? "\tVERTEX = ow.vPosView;\n" : "\tVERTEX = (MODELVIEW_MATRIX * vec4(VERTEX, 1.0)).xyz;\n");
                    // With vPosView used, VERTEX and NORMAL take what the program left in those
                    // fields. Otherwise they are transformed to view space here.
                    main.Append(_fields.ContainsKey("vVertexNormal") ? "\tNORMAL = normalize(ow.vVertexNormal);\n" : "\tNORMAL = normalize(MODELVIEW_NORMAL_MATRIX * NORMAL);\n");
                    // Flip turns the program's clip position into Godot's: y changes sign and z' =
                    // -0.5 z + 0.5 w. With w = 1, a z of -1 gives depth 1 and a z of 1 gives 0.
                    if (_unit.WritesPosition && _fields.ContainsKey("gl_Position")) main.Append("\tPOSITION = ").Append(Flip).Append(" * ow.gl_Position;\n");
                }
                // Varyings the fragment stage reads are passed on, zero where this stage doesn't set them.
                foreach (var (name, (type, array, _)) in _emitter.Passed)
                    if (_fields.ContainsKey(name)) main.Append("\tow_v_").Append(name).Append(" = ow.").Append(name).Append(";\n");
                    else if (array.Length == 0 && Zero(type) is { } zero) main.Append("\tow_v_").Append(name).Append(" = ").Append(zero).Append(";\n");
            }
            else if (_options.PostProcess)
            {
                // A post-process writes the clamped colour with alpha 1, or white when the program
                // never writes a colour.
                main.Append(_fields.ContainsKey("gl_FragColor") ? "\tCOLOR = vec4(clamp(ow.gl_FragColor.rgb, vec3(0.0), vec3(1.0)), 1.0);\n" : "\tCOLOR = vec4(1.0);\n");
            }
            else
            {
                main.Append(_fields.ContainsKey("gl_FragColor") ? "\tvec4 ow_color = ow.gl_FragColor;\n" : "\tvec4 ow_color = vec4(1.0);\n");
                // The colour is decoded from sRGB into ALBEDO.
                main.Append("\tvec3 ow_srgb = max(ow_color.rgb, vec3(0.0));\n");
                // ALBEDO is the program's sRGB colour decoded to linear, with negatives clamped to
                // 0. A value of 0.5 becomes about 0.214, and values under 0.04045 are divided by
                // 12.92.
                main.Append("\tALBEDO = mix(pow((ow_srgb + vec3(0.055)) / vec3(1.055), vec3(2.4)), ow_srgb / vec3(12.92), lessThan(ow_srgb, vec3(0.04045)));\n");
                if (_result.Lit)
                {
                    // Each lighting output is written only when a field of the matching name
                    // exists, which happens once any code reads or writes it.
                    if (_fields.ContainsKey("vFragmentNormal")) main.Append("\tNORMAL = normalize(ow.vFragmentNormal);\n");
                    if (_fields.ContainsKey("fRoughness")) main.Append("\tROUGHNESS = clamp(ow.fRoughness, 0.0, 1.0);\n");
                    // SPECULAR is the square root of fSpecularity over 0.16, clamped: 0.04 gives
                    // 0.25 and then 0.5, and 0.16 or more gives 1.
                    if (_unit.SetsSellarenl && _fields.ContainsKey("fSpecularity")) main.Append("\tSPECULAR = sqrt(clamp(ow.fSpecularity / 0.16, 0.0, 1.0));\n");
                    if (_fields.ContainsKey("fMetallicness")) main.Append("\tMETALLIC = clamp(ow.fMetallicness, 0.0, 1.0);\n");
                    // An emissive draw moves the whole colour into EMISSION and sets ALBEDO to
                    // black.
                    if (_options.Emissive)
                        main.Append("\tEMISSION = ALBEDO;\n\tALBEDO = vec3(0.0);\n");
                    else main.Append("\tEMISSION = ALBEDO * ow_self_illumination;\n");
                }
                // Transparent and additive draws take their alpha from the colour.
                if (_options.Transparent || _options.Additive) main.Append("\tALPHA = clamp(ow_color.a, 0.0, 1.0);\n");
                // DEPTH is flipped to Godot's direction, so a program depth of 0.25 becomes 0.75.
                if (_unit.WritesDepth && _fields.ContainsKey("gl_FragDepth")) main.Append("\tDEPTH = 1.0 - clamp(ow.gl_FragDepth, 0.0, 1.0);\n");
                // FragmentEnd is appended as raw text at the end of fragment().
                if (_options.FragmentEnd.Length > 0) main.Append(_options.FragmentEnd).Append('\n');
            }
            main.Append("}\n");

            // GDShader structures can't be empty, and declarations have to precede the functions.
            var result = new StringBuilder();
            result.Append("struct ").Append(StateType).Append(" {\n");
            // A stage that uses no state still gets one placeholder field.
            if (_fields.Count == 0) result.Append("\tfloat ow_unused;\n");
            foreach (var (name, (type, array)) in _fields) result.Append('\t').Append(type).Append(' ').Append(name).Append(array).Append(";\n");
            result.Append("};\n\n");
            // The struct comes first, then the functions in dependency order, then the entry
            // function that calls them.
            result.Append(functions).Append(main);
            return result.ToString();
        }

        /// <summary>Wraps each read of the main texture in <c>ow_encoded</c>.</summary>
        private static List<ShaderTranslator.Tok> EncodeMainSamples(List<ShaderTranslator.Tok> body)
        {
            // texture(texUnit0, uv) becomes ow_encoded(texture(texUnit0, uv)). The wrapper name
            // and ( go in before the call, and the depth of the call's ( is pushed. When the ) at
            // that depth arrives, an extra ) closes the wrapper. Member calls after a dot, calls
            // whose first argument isn't texUnit0, and queries such as textureSize are left alone.
            var result = new List<ShaderTranslator.Tok>(body.Count + 8);
            var openings = new Stack<int>();
            var depth = 0;
            for (var i = 0; i < body.Count; i++)
            {
                var token = body[i];
                if (token.Kind == ShaderTranslator.Kind.Ident && Emitter.Sampling.Contains(token.Text) && i + 2 < body.Count && body[i + 1].Text == "(" && body[i + 2].Text == "texUnit0" && (i == 0 || body[i - 1].Text != "."))
                {
                    result.Add(new("ow_encoded", ShaderTranslator.Kind.Ident, token.File));
                    result.Add(new("(", ShaderTranslator.Kind.Punct, token.File));
                    result.Add(token);
                    // The call's own ( is copied and counted here, since the continue skips the
                    // counting below.
                    result.Add(body[++i]);
                    openings.Push(++depth);
                    continue;
                }
                result.Add(token);
                if (token.Text == "(") depth++;
                else if (token.Text == ")")
                {
                    if (openings.Count > 0 && openings.Peek() == depth)
                    {
                        openings.Pop();
                        result.Add(new(")", ShaderTranslator.Kind.Punct, token.File));
                    }
                    depth--;
                }
            }
            return result;
        }

        /// <summary>The zero of a state type, or null where there's none to write.</summary>
        private static string? Zero(string type) => type switch
        {
            "float" => "0.0",
            "int" => "0",
            "bool" => "false",
            "ivec2" or "ivec3" or "ivec4" => type + "(0)",
            "vec2" or "vec3" or "vec4" or "mat2" or "mat3" or "mat4" => type + "(0.0)",
            _ => null,
        };

        /// <summary>
        /// A name keeps the type of its first registration.
        /// </summary>
        private void Field(string name, string type, string array) => _fields.TryAdd(name, (type, array));
        public bool HasField(string name) => _fields.ContainsKey(name);

        /// <summary>
        /// A local collides with any merged uniform or any function name of this unit, and then
        /// gets the ow_l_ prefix.
        /// </summary>
        public bool Collides(string name) => _emitter.IsTopLevel(name) || _unit.FunctionNames.Contains(name);

        /// <summary>Functions in dependency order, so GDShader sees every function before its caller.</summary>
        private IEnumerable<ShaderTranslator.Function> Ordered()
        {
            // Overloads share one entry, so all overloads of a name are written together once that
            // name is reached.
            var byName = _unit.Functions.GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.ToList());
            var done = new HashSet<string>(StringComparer.Ordinal);
            var visiting = new HashSet<string>(StringComparer.Ordinal);
            var order = new List<ShaderTranslator.Function>();
            // Functions called from global initializers are roots as well as main.
            void Visit(string name)
            {
                // A name already being visited is a recursive call, so it returns at once and a
                // cycle can't loop. done keeps each name from being written twice.
                if (done.Contains(name) || !visiting.Add(name)) return;
                // A call is an identifier followed by ( that names a function of the unit and
                // isn't a member after a dot.
                foreach (var function in byName[name])
                    for (var i = 0; i + 1 < function.Body.Count; i++)
                        if (function.Body[i].Kind == ShaderTranslator.Kind.Ident && function.Body[i + 1].Text == "(" && byName.ContainsKey(function.Body[i].Text) && (i == 0 || function.Body[i - 1].Text != "."))
                            Visit(function.Body[i].Text);
                visiting.Remove(name);
                done.Add(name);
                // Adding a name only after its callees puts every callee before its callers;
                // functions no root reaches are left out.
                order.AddRange(byName[name]);
            }
            // Functions called from global initializers are visited before main.
            foreach (var state in _unit.State.Where(v => v.Init != null && v.Storage == "global")) for (var i = 0; i < state.Init!.Count; i++) if (state.Init[i].Kind == ShaderTranslator.Kind.Ident && i + 1 < state.Init.Count && state.Init[i + 1].Text == "(" && byName.ContainsKey(state.Init[i].Text)) Visit(state.Init[i].Text);
            Visit("main");
            return order;
        }

        /// <summary>
        /// A type is a built-in GLSL type or one of the unit's struct names.
        /// </summary>
        private bool IsType(string name) => ShaderTranslator.BuiltinTypes.Contains(name) || _unit.StructNames.Contains(name);

        /// <summary>Rewrites a function body: scoping, calls to the program's own functions, the
        /// stage's state carrier and uniform renaming.</summary>
        private List<ShaderTranslator.Tok> Rewrite(List<ShaderTranslator.Tok> body, Scopes scope)
        {
            // Each identifier is tested in a fixed order: member, declaration start, precision or
            // const, name being declared, local in scope, own function call, mesh-space name,
            // state name, gl_FragData, frame read, constant, uniform and renamed builtin. Any
            // other gl_ name fails the stage. The result then passes through MatrixColumns,
            // VectorCasts and ForInitializers in that order.
            var result = new List<ShaderTranslator.Tok>(body.Count + 16);
            var parens = 0;
            // Paren depth at which a declaration's type is expected to be followed by its name, which
            // tells a declaration ("vec4 a") apart from an expression ("vec4(x)") that looks the same.
            var declaration = -1;
            // Whether the next identifier is a name being declared.
            var expectName = false;
            for (var i = 0; i < body.Count; i++)
            {
                var token = body[i];
                var next = i + 1 < body.Count ? body[i + 1].Text : null;
                var prev = i > 0 ? body[i - 1].Text : null;
                switch (token.Text)
                {
                    case "{": scope.Push(); result.Add(token); continue;
                    case "}": scope.Pop(); result.Add(token); continue;
                    case "(": parens++; result.Add(token); continue;
                    // Closing the parenthesis that held a declaration, such as a for header's,
                    // ends it.
                    case ")": parens--; if (declaration > parens) declaration = -1; result.Add(token); continue;
                    case ";": declaration = -1; expectName = false; result.Add(token); continue;
                    // A comma at the declaration's own depth introduces another name, as in float
                    // a, b. A comma inside a call's arguments doesn't.
                    case "," when declaration == parens: expectName = true; result.Add(token); continue;
                }
                if (token.Kind != ShaderTranslator.Kind.Ident) { result.Add(token); continue; }

                if (prev == ".") { result.Add(token); continue; } // A member.
                // vec4 a starts a declaration, while vec4(x) doesn't, because ( isn't an
                // identifier. A precision word after the type isn't taken for the name.
                if (IsType(token.Text) && next != null && i + 1 < body.Count && body[i + 1].Kind == ShaderTranslator.Kind.Ident && !ShaderTranslator.Precision.Contains(next))
                {
                    result.Add(token);
                    declaration = parens;
                    expectName = true;
                    continue;
                }
                // Precision words are dropped, and const is kept.
                if (ShaderTranslator.Precision.Contains(token.Text) || token.Text == "const") { if (token.Text == "const") result.Add(token); continue; }

                // A name being declared is renamed where it would collide.
                if (expectName)
                {
                    expectName = false;
                    // The declared name enters the innermost scope, renamed when it is reserved,
                    // collides or starts with ow_. Later uses find it through scope.Find.
                    result.Add(token with { Text = scope.Declare(token.Text, this) });
                    continue;
                }
                // Locals and parameters are looked up before anything global, so they shadow
                // uniforms, state and functions of the same name.
                if (scope.Find(token.Text) is { } renamed) { result.Add(token with { Text = renamed }); continue; }

                if (next == "(" && _unit.FunctionNames.Contains(token.Text))
                {
                    // In the vertex stage f(a) becomes vs_f(ow, a) and f() becomes vs_f(ow). The
                    // call's own ( is consumed here and counted, so its closing ) balances.
                    result.Add(token with { Text = _unit.Prefix + token.Text });
                    result.Add(new("(", ShaderTranslator.Kind.Punct));
                    result.Add(new("ow", ShaderTranslator.Kind.Ident));
                    if (i + 2 < body.Count && body[i + 2].Text != ")") result.Add(new(",", ShaderTranslator.Kind.Punct));
                    parens++;
                    i++;
                    continue;
                }

                // The token becomes a field under the engine's mesh-space name, and the result's
                // MeshSpace flag is set.
                if (MeshSpaceName(token) is { } mesh)
                {
                    // The model's own vertex coordinates, normal and tangents, where the game
                    // transforms them in its vertex stage.
                    Field(mesh, EngineNames.Find(mesh)!.Type, "");
                    _result.MeshSpace = true;
                    result.Add(new("ow", ShaderTranslator.Kind.Ident));
                    result.Add(new(".", ShaderTranslator.Kind.Punct));
                    result.Add(token with { Text = mesh });
                    continue;
                }

                // A declared attribute, varying or global, a builtin uniform, a fragment output or
                // a GL variable becomes a member of ow, so a varying vNormal becomes ow.vNormal.
                if (StateName(token.Text) is { } state)
                {
                    result.Add(new("ow", ShaderTranslator.Kind.Ident));
                    result.Add(new(".", ShaderTranslator.Kind.Punct));
                    result.Add(token with { Text = state });
                    continue;
                }

                if (token.Text == "gl_FragData" && next == "[")
                {
                    // gl_FragData[n] is the colour output.
                    var end = i + 1;
                    while (end < body.Count && body[end].Text != "]") end++;
                    // Everything through the closing bracket is dropped, so gl_FragData[0] and
                    // gl_FragData[1] both name ow.gl_FragColor.
                    Field("gl_FragColor", "vec4", "");
                    result.Add(new("ow", ShaderTranslator.Kind.Ident));
                    result.Add(new(".", ShaderTranslator.Kind.Punct));
                    result.Add(new("gl_FragColor", ShaderTranslator.Kind.Ident));
                    i = end;
                    continue;
                }

                // Matches reads whose sampler is a single token followed by a comma, so
                // texture2D(texFBColor, uv) becomes ow_fb_color(uv). The sampler token is skipped,
                // so it isn't marked here as a used uniform.
                if (next == "(" && i + 3 < body.Count && body[i + 3].Text == "," && FramebufferRead(token.Text, body[i + 2].Text) is { } fb)
                {
                    // A read of the frame's colour or depth goes through the frame functions,
                    // without the sampler argument.
                    result.Add(token with { Text = fb });
                    result.Add(new("(", ShaderTranslator.Kind.Punct));
                    parens++;
                    i += 3;
                    continue;
                }

                // Constants are checked first, then uniforms, then old builtin names; UseUniform
                // both checks and marks.
                if (_consts.Contains(token.Text)) { result.Add(token with { Text = _unit.Prefix + token.Text }); continue; }
                if (_emitter.UseUniform(token.Text)) { result.Add(token with { Text = ShaderTranslator.UniformName(token.Text) }); continue; }
                if (ShaderTranslator.BuiltinRenames.TryGetValue(token.Text, out var renamedBuiltin)) { result.Add(token with { Text = renamedBuiltin }); continue; }
                // Any gl_ name nothing above handled, such as gl_FragData without an index, fails
                // the stage with a problem naming it.
                if (token.Text.StartsWith("gl_", StringComparison.Ordinal)) throw new ShaderTranslator.TranslationException($"{_unit.Name}: {token.Text} is not supported");
                result.Add(token);
            }
            return ForInitializers(VectorCasts(MatrixColumns(result)));
        }

        /// <summary>GDShader's for loops must declare their variable: an initializer that isn't a
        /// declaration is moved into a block before the loop, which declares a counter of its own.</summary>
        private List<ShaderTranslator.Tok> ForInitializers(List<ShaderTranslator.Tok> tokens)
        {
            // Finds the first ; at depth zero in each for header. A header whose initializer
            // starts with a type, or is a const declaration, is left alone. Otherwise for (i = 0;
            // i < 4; i++) x += i; becomes { i = 0; for (int ow_for0 = 0; i < 4; i++) x += i; },
            // where the counter is only declared. An empty initializer gives the block without the
            // leading statement.
            for (var i = 0; i + 1 < tokens.Count; i++)
            {
                if (tokens[i].Text != "for" || tokens[i + 1].Text != "(") continue;
                var semicolon = -1;
                var depth = 0;
                for (var j = i + 2; j < tokens.Count; j++)
                {
                    if (tokens[j].Text is "(" or "[") depth++;
                    else if (tokens[j].Text is ")" or "]") depth--;
                    else if (depth == 0 && tokens[j].Text == ";") { semicolon = j; break; }
                }
                if (semicolon < 0 || semicolon > i + 2 && IsType(tokens[i + 2].Text) || tokens[i + 2].Text == "const" && semicolon > i + 3) continue;
                // The loop's body is either a block or a single statement.
                var close = Close(tokens, i + 1);
                if (close < 0) continue;
                // The loop ends at the closing brace of a block body, or at the last token of a
                // single statement.
                var end = close + 1 < tokens.Count && tokens[close + 1].Text == "{" ? Close(tokens, close + 1) : StatementEnd(tokens, close + 1);
                if (end < 0) continue;
                var declaration = tokens.GetRange(i + 2, semicolon - i - 2);
                var counter = "ow_for" + _forCounters++;
                var wrapped = new List<ShaderTranslator.Tok> { new("{", ShaderTranslator.Kind.Punct) };
                if (declaration.Count > 0)
                {
                    wrapped.AddRange(declaration);
                    wrapped.Add(new(";", ShaderTranslator.Kind.Punct));
                }
                wrapped.Add(tokens[i]); wrapped.Add(tokens[i + 1]);
                wrapped.AddRange(new ShaderTranslator.Tok[] { new("int", ShaderTranslator.Kind.Ident), new(counter, ShaderTranslator.Kind.Ident), new("=", ShaderTranslator.Kind.Punct), new("0", ShaderTranslator.Kind.Number) });
                wrapped.AddRange(tokens.GetRange(semicolon, end - semicolon + 1));
                wrapped.Add(new("}", ShaderTranslator.Kind.Punct));
                tokens.RemoveRange(i, end - i + 1);
                tokens.InsertRange(i, wrapped);
                // Moves past the moved statement, so the rebuilt for isn't examined again.
                i += declaration.Count + 2;
            }
            return tokens;
        }

        /// <summary>Whether the tokens at a position belong to a const statement.</summary>
        private static bool InConstStatement(List<ShaderTranslator.Tok> tokens, int at)
        {
            // Walks back to the start of the statement, marked by the previous ;, { or }. In const
            // vec3 k = vec3(x); the vec3 call is inside a const statement.
            for (var i = at - 1; i >= 0; i--)
            {
                if (tokens[i].Text is ";" or "{" or "}") return false;
                if (tokens[i].Text == "const") return true;
            }
            return false;
        }

        /// <summary>Single-argument <c>vec2</c> and <c>vec3</c> constructors become the <c>ow_</c>
        /// helpers, which also take larger vectors as GLSL does; literal arguments and const
        /// statements keep the constructor.</summary>
        private List<ShaderTranslator.Tok> VectorCasts(List<ShaderTranslator.Tok> tokens)
        {
            for (var i = 0; i + 1 < tokens.Count; i++)
            {
                // vec3(color) becomes ow_vec3(color). vec3(1.0), vec2(-0.5 * 2.0), vec3(a, b, c)
                // and member uses after a dot keep the constructor. Renaming sets VectorCasts on
                // the Emitter, so the helper overloads get written.
                if (tokens[i].Text is not ("vec2" or "vec3") || tokens[i + 1].Text != "(" || i > 0 && tokens[i - 1].Text == ".") continue;
                var close = Close(tokens, i + 1);
                // An unmatched ( stops the pass.
                if (close < 0) break;
                var argument = tokens.GetRange(i + 2, close - i - 2);
                if (ShaderTranslator.Unit.Split(argument, ",").Count != 1 || argument.All(x => x.Kind == ShaderTranslator.Kind.Number || x.Text is "-" or "+" or "*" or "/" or "(" or ")")) continue;
                if (InConstStatement(tokens, i)) continue;
                tokens[i] = tokens[i] with { Text = "ow_" + tokens[i].Text };
                _emitter.VectorCasts = true;
            }
            return tokens;
        }

        /// <summary>The index of the closing token of an opening one.</summary>
        private static int Close(List<ShaderTranslator.Tok> tokens, int open)
        {
            var openText = tokens[open].Text;
            var closeText = openText switch { "(" => ")", "[" => "]", _ => "}" };
            var depth = 0;
            for (var i = open; i < tokens.Count; i++)
            {
                if (tokens[i].Text == openText) depth++;
                else if (tokens[i].Text == closeText && --depth == 0) return i;
            }
            return -1;
        }

        /// <summary>The last token of the statement starting at <paramref name="start"/>.</summary>
        private static int StatementEnd(List<ShaderTranslator.Tok> tokens, int start)
        {
            // Returns the index of the statement's ;, or of the } that closes a block opened
            // inside it, as in if (a) { b; }. A closing token below the starting depth, or the
            // list running out, gives -1.
            var depth = 0;
            for (var i = start; i < tokens.Count; i++)
            {
                if (tokens[i].Text is "(" or "[" or "{") depth++;
                else if (tokens[i].Text is ")" or "]" or "}")
                {
                    if (--depth < 0) return -1;
                    if (depth == 0 && tokens[i].Text == "}") return i;
                }
                else if (depth == 0 && tokens[i].Text == ";") return i;
            }
            return -1;
        }

        /// <summary>Groups the scalars of a matrix constructor into column vectors.</summary>
        private static List<ShaderTranslator.Tok> MatrixColumns(List<ShaderTranslator.Tok> tokens)
        {
            // Rewrites a constructor with exactly n×n arguments, grouping them column by column:
            // mat2(a, b, c, d) becomes mat2(vec2(a, b), vec2(c, d)). Any other count, such as
            // columns already or a single scalar, is left alone.
            for (var i = 0; i + 1 < tokens.Count; i++)
            {
                var n = tokens[i].Text switch { "mat2" => 2, "mat3" => 3, "mat4" => 4, _ => 0 };
                if (n == 0 || tokens[i + 1].Text != "(") continue;

                // The argument list ends at its matching parenthesis.
                var depth = 0;
                var end = -1;
                for (var j = i + 1; j < tokens.Count; j++)
                {
                    if (tokens[j].Text is "(" or "[" or "{") depth++;
                    else if (tokens[j].Text is ")" or "]" or "}" && --depth == 0) { end = j; break; }
                }
                // An unmatched ( stops the pass.
                if (end < 0) break;
                var arguments = ShaderTranslator.Unit.Split(tokens.GetRange(i + 2, end - i - 2), ",");
                // Already columns, or not a matrix of scalars.
                if (arguments.Count != n * n) continue;

                var replacement = new List<ShaderTranslator.Tok> { tokens[i], new("(", ShaderTranslator.Kind.Punct) };
                for (var column = 0; column < n; column++)
                {
                    if (column > 0) replacement.Add(new(",", ShaderTranslator.Kind.Punct));
                    replacement.Add(new("vec" + n, ShaderTranslator.Kind.Ident));
                    replacement.Add(new("(", ShaderTranslator.Kind.Punct));
                    for (var row = 0; row < n; row++)
                    {
                        if (row > 0) replacement.Add(new(",", ShaderTranslator.Kind.Punct));
                        replacement.AddRange(arguments[column * n + row]);
                    }
                    replacement.Add(new(")", ShaderTranslator.Kind.Punct));
                }
                replacement.Add(new(")", ShaderTranslator.Kind.Punct));
                tokens.RemoveRange(i, end - i + 1);
                tokens.InsertRange(i, replacement);
            }
            return tokens;
        }

        /// <summary>The engine function reading a colour or depth attachment, or null when the read is
        /// something else.</summary>
        private string? FramebufferRead(string function, string sampler)
        {
            // Only texFBColor and texFBDepth count, and only when this unit declares them as
            // uniforms. The flag set here tells Emit to append the matching frame functions.
            if (function is not ("texture2D" or "texture" or "texture2DLod" or "textureLod" or "texture2DLodEXT") || sampler is not ("texFBColor" or "texFBDepth") || !_unit.Uniforms.Any(u => u.Name == sampler)) return null;
            if (sampler == "texFBColor") { _result.ReadsColor = true; return "ow_fb_color"; }
            _result.ReadsDepth = true; return "ow_fb_depth";
        }

        /// <summary>The model-space name of a vertex input or builtin uniform that the program's own
        /// vertex stage reads, where it doesn't write <c>vPos</c> itself.</summary>
        private string? MeshSpaceName(ShaderTranslator.Tok t)
        {
            // Answers only for tokens from the vertex program's own files whose names
            // EngineNames.MeshSpace maps. It is off when the program writes vPos itself or in a
            // post-process. vPos then maps only when declared as an attribute, and any other name
            // only when it's a builtin engine uniform of this unit.
            if (_unit.Stage != 1 || t.File.Length == 0 || _unit.Installed(t.File) || EngineNames.MeshSpace(t.Text) is not { } name) return null;
            if (_unit.WritesVertex || _options.PostProcess) return null;
            if (t.Text == "vPos") return _state.TryGetValue("vPos", out var vPos) && vPos.Storage == "attribute" ? name : null;
            return _builtinUniforms.Contains(t.Text) ? name : null;
        }

        private string? StateName(string name)
        {
            // Once a field exists its name is returned at once, so the attribute note below is
            // added only on the first use.
            if (_fields.ContainsKey(name)) return name;
            if (_state.TryGetValue(name, out var s))
            {
                // An attribute the model doesn't supply is noted and left zero.
                if (s.Storage == "attribute" && EngineNames.Find(name) is not { Source: EngineSource.Builtin }) _result.Notes.Add($"{_unit.Name}: attribute {name} is not provided (zero)");
                Field(name, s.Type, s.Array);
                return name;
            }
            if (_builtinUniforms.Contains(name))
            {
                var engine = EngineNames.Find(name)!;
                Field(name, engine.Type, "");
                return name;
            }
            // Every fragment output and gl_FragColor share the one field gl_FragColor.
            if (_unit.FragmentOutputs.Contains(name) || name == "gl_FragColor")
            {
                Field("gl_FragColor", "vec4", "");
                return "gl_FragColor";
            }
            // Other GL built-ins get a field of their listed type, such as a float for
            // gl_PointSize.
            if (ShaderTranslator.GlVariables.TryGetValue(name, out var glType))
            {
                Field(name, glType, "");
                return name;
            }
            return null;
        }

        private sealed class Scopes
        {
            /// <summary>
            /// A stack of maps, each from a declared name to the name written out.
            /// </summary>
            private readonly List<Dictionary<string, string>> _stack = new();
            public void Push() => _stack.Add(new(StringComparer.Ordinal));
            /// <summary>
            /// The outermost map, which holds the parameters, is never popped, so an extra } can't
            /// empty the stack.
            /// </summary>
            public void Pop() { if (_stack.Count > 1) _stack.RemoveAt(_stack.Count - 1); }
            public string? Find(string name)
            {
                // Searches from the innermost scope outward, so an inner declaration shadows an
                // outer one.
                for (var i = _stack.Count - 1; i >= 0; i--) if (_stack[i].TryGetValue(name, out var renamed)) return renamed;
                return null;
            }
            public string Declare(string name, Stage stage)
            {
                // TIME, a name like a uniform or program function, and any name starting with ow_
                // become ow_l_ plus the name, so a local ow_v_x can't clash with a generated
                // varying. Declaring a name again in the same scope replaces its entry.
                var renamed = ShaderTranslator.Reserved.Contains(name) || stage.Collides(name) || name.StartsWith("ow_", StringComparison.Ordinal) ? "ow_l_" + name : name;
                _stack[^1][name] = renamed;
                return renamed;
            }
        }
    }
}
