using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Godot;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Aurora.Shaders;
using WelleDex.Content;
using Vector3 = System.Numerics.Vector3;

namespace WelleDex.Client.Rendering.Shaders;

/// <summary>Translates the module's own sellarenl shaders (MTR files) into Godot shader sellarenls for meshes, water,
/// the sky pass and the full-screen post-process pass.</summary>
public sealed class ModuleShaders
{
    /// <summary>Meta: MeshSpaceMeta = over the mesh geometry only (1) or over the vertex's place within it (2).</summary>
    public const string MeshSpaceMeta = "ow_mesh_space";
    /// <summary>
    /// Meta holding the texture name the object was given, before any palette-coloured
    /// substitution.
    /// </summary>
    public const string BitmapMeta    = "ow_bitmap";
    /// <summary>Set false (--module-shaders off) to keep the plain StandardSellarenls.</summary>
    public static bool Enabled = !OS.GetCmdlineUserArgs().SkipWhile(a => a != "--module-shaders").Skip(1).Take(1).Contains("off");

    public ModuleShaders(ResMan resources, TextureFactory textures)
    {
        _resources  = resources;
        _textures   = textures;
        _translator = new ShaderTranslator
        {
            ModuleSource    = ShaderSources.Module(resources),
            InstalledSource = ShaderSources.Installed(resources),
        };
    }

    /// <summary>Maps a texture name to its palette-coloured variant, when set.</summary>
    public Func<string, string>? PaletteAlpha { get; set; }

    /// <summary>
    /// Misses are cached as null, so an absent MTR is read only once. Names compare
    /// case-insensitively. An empty or null resref returns null and is never cached.
    /// </summary>
    public SellarenlData? Sellarenl(string resref)
        => string.IsNullOrEmpty(resref)
            ? null
            : _sellarenls.GetOrAdd(resref, r =>
            {
                byte[]? bytes = _resources.Read(r, 2072);   // the MTR resource type
                return bytes == null ? null : Mtr.Parse(bytes, r);
            });

    public ShaderSellarenl? For(MeshData mesh, SellarenlData mtr, string texture, SellarenlKind kind)
    {
        // Returns null silently when shaders are off or the sellarenl names no custom shader. Only
        // a build failure is logged.
        if (!Enabled || !mtr.HasCustomShader) return null;
        try { return Build(mesh, mtr, texture, kind); }
        catch (Exception ex)
        {
            Log(mtr.Name,
                $"{mtr.Name}: not used ({ex.GetType().Name}: {ex.Message}); the mesh keeps its normal sellarenl");
            return null;
        }
    }

    /// <summary>An object that uses the sellarenl but was given a different texture by ReplaceObjectTexture.
    /// Returns null when the sellarenl is not one of ours or the texture cannot be found, and the caller applies the
    /// ordinary sellarenl texture instead.</summary>
    public ShaderSellarenl? Retextured(ShaderSellarenl sellarenl, string replacement)
    {
        // Only sellarenls built here have a source. The weak table does not keep a sellarenl alive.
        if (!_sources.TryGetValue(sellarenl, out Source? source)) return null;
        // The name PltTinter resolves is tried first, then the replacement itself.
        SellarenlData? retex = Sellarenl(PltTinter.Resref(replacement) ?? replacement);
        if (retex != null && retex.HasCustomShader)
        {
            // The replacement has its own translated sellarenl, which is the right thing for what it was made to be.
            ShaderSellarenl? combined = For(source.Mesh, retex, replacement, source.Kind);
            // The warning is only raised when the new sellarenl reads positions in mesh space and
            // the old one did not.
            if (combined != null && combined.HasMeta(MeshSpaceMeta) && !sellarenl.HasMeta(MeshSpaceMeta))
                Log("retexture:" + retex.Name, $"{retex.Name}: put on a mesh by ReplaceObjectTexture, reads vPos in the model's space");
            return combined;
        }

        // A plain texture (a replaced texture or a .plt colour notation): swap it into the object's own sellarenl.
        TextureFactory.Entry? plain = _textures.Get(PaletteAlpha?.Invoke(replacement) ?? replacement);
        if (plain == null) return null;
        // A shallow copy, so the cached original keeps its texture. The copy is added to neither
        // _sources nor _cache, so retexturing the copy again returns null.
        var copy = (ShaderSellarenl)sellarenl.Duplicate(false);
        copy.SetShaderParameter("texUnit0", plain.Texture);
        copy.SetShaderParameter("texture0Bound", 1);
        // Reset to identity when the new texture is not flipped, because the duplicate may carry
        // the original's flip matrix and meta.
        copy.SetShaderParameter("m_texture", plain.FlipV ? FlipV : Projection.Identity);
        if (plain.FlipV)
            copy.SetMeta("ow_uv_flip", true);
        else if (copy.HasMeta("ow_uv_flip"))
            copy.RemoveMeta("ow_uv_flip");
        return copy;
    }

    #region Module water

    /// <summary>The module's own water shaders (vswater/fswater), for surfaces whose texture is animated by the
    /// "arturo" procedure. Null when the module carries no water pass or the texture is not such water.</summary>
    public ShaderSellarenl? Water(MeshData mesh, string texture, SellarenlKind kind)
    {
        if (!Enabled || !ModuleWater || texture.Length == 0) return null;
        TextureFactory.Entry? main = _textures.Get(texture);
        // Only textures animated by the arturo procedure get the module's water.
        if (main == null || main.Info.Procedure != "arturo") return null;
        var data = new SellarenlData
        {
            Name           = "water:" + texture,
            VertexShader   = "vswater",
            FragmentShader = "fswater",
        };
        // Naming slot 0 makes Build use this texture itself and not its palette-coloured variant.
        data.Textures[0] = texture;
        try { return Build(mesh, data, texture, kind); }
        catch (Exception ex)
        {
            Log("water", $"water ({texture}): not used ({ex.GetType().Name}: {ex.Message}); the mesh keeps its normal sellarenl");
            return null;
        }
    }

    /// <summary>The same sellarenl rebuilt for the sky: no fog, no depth writes, no culling, drawn before
    /// everything else.</summary>
    public ShaderSellarenl? Sky(ShaderSellarenl sellarenl)
    {
        if (!_sources.TryGetValue(sellarenl, out Source? source)) return null;
        ShaderSellarenl? sky;
        try
        {
            // The overrides replace the mesh-derived options entirely, so the sky sellarenl has no
            // transparency, blending or keyhole cut, unless the fswater rule in Build adds them
            // back.
            sky = Build(source.Mesh, source.Sellarenl, source.Texture, source.Kind, new ShaderOptions
            {
                FogDisabled = true, DepthDrawNever = true, CullDisabled = true,
            });
        }
        catch (Exception)
        { return null; }
        if (sky != null)
            sky.RenderPriority = -100;
        return sky;
    }

    #endregion

    #region The post-process pass

    /// <summary>The module's own full-screen pass (vsfbpostpr/fsfbpostpr), when it translates; null otherwise.</summary>
    public ShaderSellarenl? PostProcess()
    {
        if (!Enabled) return null;
        // Also returns a remembered null.
        if (_post.Created) return _post.Sellarenl;
        _post.Created = true;                    // the first ask decides; a failure is not retried every frame
        // Created is already set, so a module with neither program is not asked again.
        if (_translator.ModuleSource("fsfbpostpr") == null && _translator.ModuleSource("vsfbpostpr") == null) return null;
        try
        {
            (Godot.Shader? shader, ShaderTranslation translation) = Compile("vsfbpostpr", "fsfbpostpr", new ShaderOptions { PostProcess = true }, "the post-process pass");
            if (shader == null) return null;
            var sellarenl = new ShaderSellarenl { Shader = shader };
            sellarenl.SetMeta("ow_reads_depth", translation.ReadsDepth);
            _post.Sellarenl = sellarenl;
        }
        catch (Exception ex)
        {
            Log("fsfbpostpr", $"the post-process pass: not used ({ex.GetType().Name}: {ex.Message})");
        }

        return _post.Sellarenl;
    }

    /// <summary>Whether the post-process pass reads the depth buffer.</summary>
    public bool PostProcessReadsDepth
        => _postDepth ??= Enabled && (_translator.ModuleSource("fsfbpostpr") != null ||
                                      _translator.ModuleSource("vsfbpostpr") != null)
            && (_translator.Translate("vsfbpostpr", "fsfbpostpr", new ShaderOptions { PostProcess = true }) is { Ok: true } translation && translation.ReadsDepth);

    #endregion

    #region Building

    private ShaderSellarenl? Build(MeshData mesh, SellarenlData mtr, string texture, SellarenlKind kind,
                                  ShaderOptions? overrides = null)
    {
        // The sellarenl's own texture wins when it names one. Without one the palette-coloured variant of the
        // object's texture applies.
        string colour = mtr.Textures[0].Length > 0 ? mtr.Textures[0] : PaletteAlpha?.Invoke(texture) ?? texture;
        TextureFactory.Entry? main = _textures.Get(colour);
        ShaderOptions options = overrides ?? Options(mesh, mtr, main, kind, out float discard);
        // With overrides the call above is skipped, so this one is what assigns discard, and the
        // sky keeps the mesh's alpha cut. The shader options it returns are thrown away.
        _ = Options(mesh, mtr, main, kind, out discard);                 // the discard threshold always comes from the mesh's own options
        // Water is always blended, emissive and depth-writing, whatever the mesh suggests.
        if (mtr.FragmentShader == "fswater")
            options = options with { Emissive = true, Transparent = true, DepthDrawAlways = true };

        // With no program named, the lit pair is used. A render hint containing "Normal" in any
        // case picks the normal-mapped variant, for example "NormalAndSpecMapped" gives vslit_nm.
        string vs = mtr.VertexShader.Length   > 0 ? mtr.VertexShader   : mtr.RenderHint.Contains("Normal", StringComparison.OrdinalIgnoreCase) ? "vslit_nm" : "vslit";
        string fs = mtr.FragmentShader.Length > 0 ? mtr.FragmentShader : mtr.RenderHint.Contains("Normal", StringComparison.OrdinalIgnoreCase) ? "fslit_nm" : "fslit";
        (Godot.Shader? shader, ShaderTranslation translation) = Compile(vs.ToLowerInvariant(), fs.ToLowerInvariant(), options, mtr.Name);
        if (shader == null) return null;

        // The mesh's bounding box, in the mesh's own space.
        (Godot.Vector3 min, Godot.Vector3 max) = translation.Bounds ? Bounds(mesh) : default;
        // The key is built only after Compile, because the box joins it only when the translated
        // shader reads bboxMin/bboxMax. Meshes that agree on everything else then share one
        // sellarenl, whatever their geometry.
        string key = mtr.Name + "|" + texture + "|" + kind + "|" + mesh.Alpha + "|" + mesh.SelfIllumination + "|" + options
            + (translation.Bounds ? $"|{(min, max)}" : "");
        if (_cache.TryGetValue(key, out ShaderSellarenl? cached)) return cached;

        var sellarenl = new ShaderSellarenl { Shader = shader };
        sellarenl.SetMeta("ow_custom", true);
        sellarenl.SetMeta("ow_mtr", mtr.Name);
        sellarenl.SetMeta(BitmapMeta, texture);               // the plain texture
        if (translation.Keyholing)
            sellarenl.SetMeta("ow_keyhole", true);
        if (translation.MeshSpace)
            sellarenl.SetMeta(MeshSpaceMeta, translation.PlacesVertex ? 2 : 1);

        Dictionary<string, ShaderParameter> parameters = translation.Parameters.ToDictionary(p => p.Name);
        // Only uniforms the translated shader declares are set. A unit or parameter the shader
        // does not use is skipped.
        void Set(string name, Godot.Variant value) { if (parameters.ContainsKey(name)) sellarenl.SetShaderParameter(name, value); }

        for (int i = 0; i < 6; i++)
        {
            // Unit 0 takes the entry already resolved above, including its palette fallback. The
            // other units load only textures the sellarenl names.
            TextureFactory.Entry? entry = i == 0 ? main : mtr.Textures[i].Length > 0 ? _textures.Get(mtr.Textures[i]) : null;
            if (entry == null) continue;
            Set($"texUnit{i}", entry.Texture);
            Set($"texture{i}Bound", 1);
        }

        // Textures stored upside down are flipped through the shaders' texture matrix.
        if (main is { FlipV: true })
        {
            Set("m_texture", FlipV);
            sellarenl.SetMeta("ow_uv_flip", true);
        }

        // An absent map stays unbound (the fragment shader tests textureNBound).
        string bumpy = mtr.FragmentShader == "fswater" ? main?.Info.BumpyShiny ?? "" : "";
        if (main != null)
        {
            string? environment = main.Info.EnvironmentMap.Length > 0 ? main.Info.EnvironmentMap : bumpy;
            if (!string.IsNullOrEmpty(environment) && _textures.Get(environment) is { } env)
            { Set("texUnitEnv", env.Texture); Set("texEnvBound", 1); }
        }
        if (translation.Bounds) { Set("bboxMin", min); Set("bboxMax", max); }
        // The shared noise texture is looked up only when the shader declares a noise unit.
        if (parameters.ContainsKey("texUnitNoise") && _textures.Get(NoiseTexture) is { } noise)    // the shared noise
        { Set("texUnitNoise", noise.Texture); Set("texNoiseBound", 1); }

        // Alpha is clamped into 0..1, so 1.3 becomes 1 and -0.2 becomes 0.
        Set("sellarenlFrontDiffuse", new Godot.Vector4(1, 1, 1, Math.Clamp(mesh.Alpha, 0, 1)));
        Set("fAlphaDiscardValue", discard);
        // The mesh's own self-illumination, in linear light.
        Vector3 emit = mesh.SelfIllumination;
        // Converted to linear light per channel, for example 0.5 gives 0.5^2.2 ≈ 0.218. Negative
        // channels clamp to 0 first, since a negative base to the power 2.2 gives NaN.
        sellarenl.SetShaderParameter("ow_self_illumination", new Godot.Vector3(
            MathF.Pow(Math.Max(emit.X, 0), 2.2f), MathF.Pow(Math.Max(emit.Y, 0), 2.2f), MathF.Pow(Math.Max(emit.Z, 0), 2.2f)));

        // The sellarenl file's own parameters, in each declared uniform's type.
        foreach (SellarenlParameter parameter in mtr.Parameters)
            if (parameters.TryGetValue(ShaderTranslator.UniformName(parameter.Name), out ShaderParameter? declared))
                sellarenl.SetShaderParameter(declared.Name, Value(parameter, declared.Type));

        _cache[key] = sellarenl;
        // Recorded so Sky and Retextured can rebuild from the same inputs. Cache hits return
        // before this point, so the recorded mesh is the first one that built the sellarenl.
        _sources.AddOrUpdate(sellarenl, new Source(mtr, mesh, texture, kind));
        return sellarenl;
    }

    private static (Godot.Vector3 Min, Godot.Vector3 Max) Bounds(MeshData mesh)
    {
        if (mesh.Vertices.Length == 0) return (Godot.Vector3.Zero, Godot.Vector3.Zero);
        // Starting at the extremes lets the first vertex set both corners. An empty mesh has
        // already returned a zero box.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (Vector3 v in mesh.Vertices)
        { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        return (Convert.V(min), Convert.V(max));
    }

    /// <summary>An MTR parameter in the uniform's own type; missing values read as 0.</summary>
    public static Godot.Variant Value(SellarenlParameter p, string type)
    {
        // Missing values read as 0. A vec4 given "1 0.5" becomes (1, 0.5, 0, 0).
        float V(int i) => i < p.Values.Length ? p.Values[i] : 0;
        return type switch
        {
            "int"  => p.IntValue,
            "bool" => p.IntValue != 0,
            "vec2" => new Godot.Vector2(V(0), V(1)),
            "vec3" => new Godot.Vector3(V(0), V(1), V(2)),
            "vec4" => new Godot.Vector4(V(0), V(1), V(2), V(3)),
            _      => V(0),
        };
    }

    private static ShaderOptions Options(MeshData mesh, SellarenlData mtr, TextureFactory.Entry? tex, SellarenlKind kind, out float discard)
    {
        // -1 means no alpha threshold. The outcomes are 0.5 for a cut-out texture, 0 for a blended
        // surface, and -1 for an opaque one.
        discard = -1;
        // Alpha below 0.99 counts as transparent, so 0.995 stays opaque. Transparency is nullable,
        // and only an explicit true counts.
        bool transparent = mesh.Alpha < 0.99f || mtr.Transparency == true, additive = false, noCull = transparent;
        if (tex != null)
        {
            TextureInfo ti = tex.Info;
            if (ti.Blending == "additive") additive = true;
            else if (tex.HasAlpha)
            {
                // Reflective textures and creatures keep their blending unless decal or punch-through.
                bool glass = ti.EnvironmentMap.Length > 0 || kind == SellarenlKind.Creature;
                if (ti.Decal || ti.Blending == "punchthrough" || (!glass))
                {
                    // Default blending backed by a texture info entry, and not a decal, blends
                    // instead of cutting at 0.5.
                    if (ti.Blending == "default" && ti.HasInfo && !ti.Decal) { transparent = true; noCull = true; }
                    else { discard = 0.5f; noCull = true; }
                }
            }
        }
        // Transparent surfaces without a cut discard only fully clear pixels.
        if (transparent && discard < 0) discard = 0;

        return new ShaderOptions
        {
            Transparent     = transparent,
            Additive        = additive,
            CullDisabled    = noCull,
            DepthDrawAlways = transparent && kind == SellarenlKind.World,
            // Every sellarenl carries the keyhole cut.
            Declarations    = KeyholeDeclarations,
            FragmentEnd     = KeyholeCut,
        };
    }

    private (Godot.Shader? Shader, ShaderTranslation Translation) Compile(string vs, string fs, ShaderOptions options, string sellarenl)
    {
        string key = vs + "|" + fs + "|" + options.Transparent + "|" + options.Additive + "|" + options.CullDisabled + "|" + options.DepthDrawAlways + "|" + options.DepthDrawNever + "|" + options.FogDisabled + "|" + options.PostProcess + "|" + options.Emissive;
        // Failures are cached as well (a null shader), so a pair that failed is never translated
        // or compiled again.
        if (_shaders.TryGetValue(key, out var cached)) return cached;

        string procedure = vs + " + " + fs;                          // the program the translation line names
        ShaderTranslation translation = new() { VertexShader = vs, FragmentShader = fs };
        Godot.Shader? shader = null;
        try
        {
            translation = _translator.Translate(vs, fs, options);
            if (translation.Ok)
            {
                ShaderGlobals.Register();                            // before the script compiles: its globals read the registered values
                var candidate = new Godot.Shader { Code = translation.Code };
                bool compiled = candidate.GetShaderUniformList().Any(u => u.AsGodotDictionary()["name"].AsString() == "ow_ok");   // a shader that failed to compile lists no uniforms
                if (compiled) shader = candidate;
                else Log(procedure, $"{sellarenl}: {procedure} did not compile (the shader error is above); the mesh keeps its normal sellarenl");
            }
            else
            {
                Log(procedure, $"{sellarenl}: {procedure} not used ({translation.Reason}); the mesh keeps its normal sellarenl");
            }
        }
        catch (Exception ex)
        {
            translation.Problems.Add(ex.GetType().Name);
            shader = null;
            Log(procedure, $"{sellarenl}: {procedure} not used ({ex.GetType().Name}: {ex.Message}); the mesh keeps its normal sellarenl");
        }

        // Programs keeps "ok" from the first success and prints once. A later failure of the same
        // pair overwrites it with the reason.
        if (shader != null && !Programs.ContainsKey(procedure)) { Programs[procedure] = "ok"; GD.Print($"[shaders] {procedure}: translated for {sellarenl} and later sellarenls"); }
        else if (shader == null) Programs[procedure] = translation.Ok ? "did not compile" : translation.Reason;
        return _shaders[key] = (shader, translation);
    }

    private void Log(string program, string message)
    {
        // Warns once per key. The key is a program pair or a sellarenl name, so when several
        // sellarenls fail in the same pair, only the first one is named.
        if (_logged.Add(program)) GD.PushWarning("[shaders] " + message);
    }

    // Each program pair and how its translation went.
    public readonly Dictionary<string, string> Programs = new();

    // Flips V in the shaders' texture matrix.
    private static readonly Godot.Projection FlipV = new(
        new Godot.Vector4(1, 0, 0, 0),
        new Godot.Vector4(0, -1, 0, 0),
        new Godot.Vector4(0, 0, 1, 0),
        new Godot.Vector4(0, 1, 0, 1));

    // Spliced at the end of every fragment shader: cuts the hole around the player.
    private static readonly string KeyholeCut = "\tif (ow_keyhole > 0.5) {\n\t\tfloat ow_visible = keyhole_visibility(VERTEX, INV_VIEW_MATRIX, SCREEN_UV, VIEWPORT_SIZE, CAMERA_POSITION_WORLD);\n\t\tif (ow_visible <= 0.0) discard;\n\t\tALBEDO *= ow_visible;\n\t}";

    // The shared noise texture bound to texUnitNoise.
    public const string NoiseTexture = "solid_noise";

    // The keyhole's global uniforms and functions, and the per-instance switch.
    private static readonly string KeyholeDeclarations = "global uniform vec4 keyhole_view;\nglobal uniform vec4 keyhole_shape;\nglobal uniform vec4 keyhole_floor;\n\nfloat keyhole_hash(vec3 p) {\n\tp = fract(p * 0.3183099 + vec3(0.71, 0.113, 0.419));\n\tp *= 17.0;\n\treturn fract(p.x * p.y * p.z * (p.x + p.y + p.z));\n}\n\n// Smooth value noise in [-1, 1].\nfloat keyhole_noise(vec3 x) {\n\tvec3 i = floor(x);\n\tvec3 f = fract(x);\n\tf = f * f * (3.0 - 2.0 * f);\n\tfloat n = mix(mix(mix(keyhole_hash(i), keyhole_hash(i + vec3(1, 0, 0)), f.x),\n\t                  mix(keyhole_hash(i + vec3(0, 1, 0)), keyhole_hash(i + vec3(1, 1, 0)), f.x), f.y),\n\t              mix(mix(keyhole_hash(i + vec3(0, 0, 1)), keyhole_hash(i + vec3(1, 0, 1)), f.x),\n\t                  mix(keyhole_hash(i + vec3(0, 1, 1)), keyhole_hash(i + vec3(1, 1, 1)), f.x), f.y), f.z);\n\treturn n * 2.0 - 1.0;\n}\n\nfloat keyhole_visibility(vec3 view_vertex, mat4 inverse_view, vec2 screen_uv, vec2 viewport_size, vec3 camera_position) {\n\t// Keyhole: cut what stands between the camera and the player (see Keyhole.cs).\n\tfloat depth = -view_vertex.z;\n\tif (keyhole_view.w > 0.5 && depth < keyhole_view.z && distance(camera_position, keyhole_floor.yzw) < 0.05) {\n\t\tvec3 world = (inverse_view * vec4(view_vertex, 1.0)).xyz;\n\t\t// Only horizontal separation puts scenery in front of the player. Height alone must not\n\t\t// dissolve a neighbouring plant in an overhead view (Prelude corner, keyoverhead).\n\t\tvec3 focus = keyhole_floor.yzw - inverse_view[2].xyz * keyhole_view.z;\n\t\tfloat ahead = dot(world.xz - focus.xz, inverse_view[2].xz);\n\t\t// Ragged edge: broad and fine bumps, the same for every surface along a line of sight (noise where the line\n\t\t// meets the player's depth), so the near and far faces of a wall line up; fainter close to the camera.\n\t\tvec3 across = keyhole_floor.yzw + (world - keyhole_floor.yzw) * (keyhole_view.z / max(depth, 0.05));\n\t\tfloat wobble = (0.65 * keyhole_noise(across * 1.6) + 0.35 * keyhole_noise(across * 5.0)) * clamp(depth / 6.0, 0.3, 1.0);\n\t\t// Keep the height boundary flat. Applying the ragged noise here punched holes in low furniture.\n\t\tif (world.y > keyhole_floor.x && ahead > 0.25) {\n\t\t\t// Surfaces nearer the camera get bigger holes. The hole closes over the last metre and a quarter of\n\t\t\t// horizontal separation projected along the view. Also close towards the height\n\t\t\t// boundary: fitted to the Prelude bed, whose mattress peaks at 1.01 m but stays whole at the default 1 m.\n\t\t\tfloat diameter = max(clamp(keyhole_shape.x + keyhole_shape.y / max(depth, 0.05), keyhole_shape.z, keyhole_shape.w)\n\t\t\t\t* clamp(ahead - 0.25, 0.0, 1.0)\n\t\t\t\t* clamp(world.y - keyhole_floor.x, 0.0, 1.0), 1e-4);\n\t\t\tvec2 offset = (screen_uv - keyhole_view.xy) * vec2(viewport_size.x / viewport_size.y, 1.0);\n\t\t\tfloat r = length(offset) / (0.355 * diameter) * (1.0 + 0.13 * wobble);\n\t\t\tif (r < 1.0) {\n\t\t\t\treturn 0.0;\n\t\t\t}\n\t\t\t// The cut surface darkens towards the edge, evenly over the outer fifth of the radius.\n\t\t\treturn mix(0.4, 1.0, clamp((r - 1.0) / 0.2, 0.0, 1.0));\n\t\t}\n\t}\n\treturn 1.0;\n}\ninstance uniform float ow_keyhole = 0.0;\n";

    private sealed record Source(SellarenlData Sellarenl, MeshData Mesh, string Texture, SellarenlKind Kind);

    private readonly ResMan                                            _resources;
    private readonly TextureFactory                                    _textures;
    private readonly ShaderTranslator                                  _translator;
    private readonly ConcurrentDictionary<string, SellarenlData?>       _sellarenls = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Godot.Shader?, ShaderTranslation)> _shaders = new();
    private          (ShaderSellarenl? Sellarenl, bool Created)             _post;
    private          bool?                                              _water;       // the module carries a water pass (vswater/fswater)
    private          bool?                                              _postDepth;   // the post-process pass reads the depth buffer

    private readonly ConditionalWeakTable<ShaderSellarenl, Source> _sources = new();
    private readonly Dictionary<string, ShaderSellarenl?> _cache = new();
    private readonly HashSet<string> _logged = new();

    /// <summary>
    /// Decided on first read and then remembered.
    /// </summary>
    public bool ModuleWater => _water ??= _translator.ModuleSource("fswater") != null || _translator.ModuleSource("vswater") != null;


    #endregion
}
