/*
 * Draws the module's fullscreen post-process sellarenl over the 3D view and, when that sellarenl
 * reads depth, feeds it a copy of the scene depth buffer. PostProcess rebuilds a fullscreen
 * ColorRect whenever session content changes. If the sellarenl's metadata asks for depth, it
 * installs a DepthCopy compositor effect on the camera and binds a 1x1 placeholder. On the render
 * thread, DepthCopy compiles a compute shader on first use and copies depth into an R32 float
 * texture each frame. PostProcess polls DepthCopy's volatile ready flag from _Process and swaps
 * the real texture in once. Release hands GPU resource freeing to the render thread.
 */
using Godot;
using WelleDex.Client.Gameplay;

namespace WelleDex.Client.Rendering.Shaders;

/// <summary>The module's fullscreen post pass (<c>fsfbpostpr</c>): drawn over the whole 3D view on
/// a layer below the HUD, with the pass' depth bound when the shader reads it.</summary>
public partial class PostProcess : CanvasLayer
{
    public required ClientSession Session;
    public required Camera3D Camera;

    /// <summary>
    /// Set to true on this layer in _Ready; public so other code can test for it.
    /// </summary>
    public const string SceneLayerMeta = "ow_scene_layer";

    ColorRect _rect;
    ShaderSellarenl _sellarenl;
    DepthCopy _depth;
    Texture2Drd _depthTexture;
    /// <summary>
    /// Whether the real depth texture has replaced the placeholder; reset on every rebuild that
    /// needs depth.
    /// </summary>
    bool _depthBound;

    public override void _Ready()
    {
        // A negative layer draws below the default canvas (layer 0), so higher HUD layers stay on
        // top.
        Layer = -1;
        Name = "PostProcess";
        SetMeta(SceneLayerMeta, true);
        // These subscriptions are undone in _ExitTree, and Rebuild begins with Clear, so repeated
        // ContentChanged events never stack passes.
        Session.ContentChanged += Rebuild;
        Session.ModuleCleared += Clear;
    }

    public override void _ExitTree()
    {
        Session.ContentChanged -= Rebuild;
        Session.ModuleCleared -= Clear;
        Clear();
    }

    void Rebuild()
    {
        // Frees the old rect and depth copier before the new ones are built.
        Clear();
        // Missing content, a missing shader set or no post-process all leave the layer empty.
        _sellarenl = Session.Content?.Sellarenls.Shaders?.PostProcess();
        if (_sellarenl == null) return;

        // Ignoring the mouse keeps this fullscreen rect from swallowing input meant for the scene.
        _rect = new ColorRect { Name = "Pass", Sellarenl = _sellarenl, MouseFilter = Control.MouseFilterEnum.Ignore, Color = Colors.White };
        _rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_rect);

        // The module's posteffect layout binds the pass depth as a plain texture. A
        // DepthCopy effect copies the render thread's depth into a texture every frame, and
        // the uniform is bound once the copier reports ready (until then a 1x1 placeholder).
        if (_sellarenl.GetMeta("ow_reads_depth", false).AsBool())
        {
            _depthTexture = new Texture2Drd();
            _depth = new DepthCopy { Target = _depthTexture };
            var blank = Image.CreateEmpty(1, 1, false, Image.Format.Rgbaf);
            blank.SetPixel(0, 0, new Color(0, 0, 0, 1));
            _sellarenl.SetShaderParameter("ow_fb_depth_tex", ImageTexture.CreateFromImage(blank));
            _depthBound = false;
            // Replaces any compositor already on the camera; Clear later sets it back to null.
            Camera.Compositor = new Compositor { CompositorEffects = new() { _depth } };
        }
        GD.Print("[shaders] post-process pass: the module's fsfbpostpr" + (_depth != null ? " (with depth)" : ""));
    }

    void Clear()
    {
        _rect?.QueueFree();
        _rect = null;
        // The camera may already be freed on exit. The compositor is reset only when this class
        // installed one.
        if (_depth != null && GodotObject.IsInstanceValid(Camera)) Camera.Compositor = null;
        _depth?.Release();
        _depth = null;
        _depthTexture = null;
        _sellarenl = null;
    }

    public override void _Process(double delta)
    {
        if (_rect == null) return;
        // The pass belongs to a module on screen.
        _rect.Visible = Session.Area != null && GodotObject.IsInstanceValid(Session.Area);
        // A one-time swap. Ready is set on the render thread and read here.
        if (_depth != null && !_depthBound && _depth.Ready && _sellarenl != null)
        {
            _sellarenl.SetShaderParameter("ow_fb_depth_tex", _depthTexture);
            _depthBound = true;
        }
    }
}

/// <summary>A compute pass that copies the scene depth buffer into a storage texture, so the
/// fullscreen pass can bind it as a plain texture. Runs after transparent.</summary>
[GlobalClass]
public partial class DepthCopy : CompositorEffect
{
    public Texture2Drd Target;
    public bool Ready => _ready;

    /// <summary>
    /// Volatile because the render thread writes these and the main thread reads them.
    /// </summary>
    volatile bool _ready;
    volatile bool _released;
    RenderingDevice _rd;
    Rid _shader, _pipeline, _sampler, _output;
    /// <summary>
    /// Size of the current output; starts at zero, so the first frame always allocates.
    /// </summary>
    Vector2I _size;

    /// <summary>
    /// Each invocation copies the red channel of one depth texel into the output. The bounds test
    /// drops the extra invocations made by rounding the dispatch up to whole 8x8 groups.
    /// </summary>
    const string Code = """
        #version 450
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(set = 0, binding = 0) uniform sampler2D depth_in;
        layout(r32f, set = 0, binding = 1) uniform restrict writeonly image2D depth_out;
        void main() {
            ivec2 p = ivec2(gl_GlobalInvocationID.xy);
            ivec2 size = imageSize(depth_out);
            if (p.x >= size.x || p.y >= size.y) return;
            imageStore(depth_out, p, vec4(texelFetch(depth_in, p, 0).r, 0.0, 0.0, 1.0));
        }
        """;

    public DepthCopy()
    {
        EffectCallbackType = EffectCallbackTypeEnum.PostTransparent;
        // Requests the resolved depth, so GetDepthLayer gives a single-sample buffer to sample.
        AccessResolvedDepth = true;
    }

    bool Init()
    {
        // Runs only once: after a failed compile _pipeline stays invalid, and every later call
        // returns false without recompiling.
        if (_rd != null) return _pipeline.IsValid;
        _rd = RenderingServer.GetRenderingDevice();
        if (_rd == null) return false;
        var source = new RDShaderSource { Language = RenderingDevice.ShaderLanguage.Glsl, SourceCompute = Code };
        var spirv = _rd.ShaderCompileSpirVFromSource(source);
        if (spirv.CompileErrorCompute.Length > 0)
        {
            GD.PushWarning("[shaders] depth copy: " + spirv.CompileErrorCompute);
            return false;
        }
        _shader = _rd.ShaderCreateFromSpirV(spirv);
        _pipeline = _rd.ComputePipelineCreate(_shader);
        _sampler = _rd.SamplerCreate(new RDSamplerState { MinFilter = RenderingDevice.SamplerFilter.Nearest, MagFilter = RenderingDevice.SamplerFilter.Nearest });
        return _pipeline.IsValid;
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        if (_released || Target == null || !Init()) return;
        if (renderData.GetRenderSceneBuffers() is not RenderSceneBuffersRD buffers) return;
        var src = buffers.GetInternalSize();
        if (src.X <= 0 || src.Y <= 0) return;

        // Reallocates when the internal size changes, e.g. from 1920x1080 to 1280x720.
        if (src != _size || !_output.IsValid)
        {
            var previous = _output;
            var format = new RDTextureFormat
            {
                Format = RenderingDevice.DataFormat.R32Sfloat,
                Width = (uint)src.X,
                Height = (uint)src.Y,
                UsageBits = RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.StorageBit
            };
            _output = _rd.TextureCreate(format, new RDTextureView());
            _size = src;
            // Target is repointed before the old texture is freed, so it never refers to a freed
            // RID.
            Target.TextureRdRid = _output;
            if (previous.IsValid) _rd.FreeRid(previous);
        }

        var depth = buffers.GetDepthLayer(0);
        if (!depth.IsValid) return;
        var source = new RDUniform { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 0 };
        source.AddId(_sampler);
        source.AddId(depth);
        var target = new RDUniform { UniformType = RenderingDevice.UniformType.Image, Binding = 1 };
        target.AddId(_output);
        var set = UniformSetCacheRD.GetCache(_shader, 0, new Godot.Collections.Array<RDUniform> { source, target });
        var list = _rd.ComputeListBegin();
        _rd.ComputeListBindComputePipeline(list, _pipeline);
        _rd.ComputeListBindUniformSet(list, set, 0);
        // Width 1921 gives (1921+7)/8 = 241 groups, covering 1928 columns; the shader skips the 7
        // extra.
        _rd.ComputeListDispatch(list, (uint)((src.X + 7) / 8), (uint)((src.Y + 7) / 8), 1);
        _rd.ComputeListEnd();
        // Ready becomes true only after a dispatch, so the sellarenl switches to Target only once
        // it holds copied depth.
        _ready = true;
    }

    public void Release()
    {
        // Setting this first makes later render callbacks return immediately.
        _released = true;
        Enabled = false;
        var rd = _rd;
        if (rd == null) return;
        if (Target != null && _output.IsValid) Target.TextureRdRid = default;
        var rids = new[] { _output, _pipeline, _sampler, _shader };
        // The RIDs are captured and freed on the render thread, where _RenderCallback uses them.
        _rd = null;
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            foreach (var rid in rids)
                if (rid.IsValid) rd.FreeRid(rid);
        }));
    }
}
