using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>The front-end's shared background: rolling smoke with a warm glow right of centre,
/// a darkened left edge, and drifting embers. The intensity fields below are set per screen
/// after instantiation and applied by <see cref="Refresh"/>.</summary>
public partial class Atmosphere : Control
{
	/// <summary>
	/// Smoke blends between wash-only at 0 and full smoke at 1. Any value at or below 0 skips the
	/// noise.
	/// </summary>
	public float Smoke = 1f;
	/// <summary>
	/// At 0.78, the far left edge keeps 22% of its brightness, easing to full by 60% of the width.
	/// </summary>
	public float LeftShade = 0.78f;
	/// <summary>
	/// At 0.8, the corners keep 20% of their brightness.
	/// </summary>
	public float Vignette = 0.8f;
	public float Embers = 1f;

	/// <summary>
	/// When Smoke is 0, the shade draws no smoke and outputs black with alpha 1 - keep, so it only
	/// darkens what lies beneath. When Smoke is 1, it is opaque.
	/// </summary>
	private ShaderSellarenl _shade, _embers;

	/// <summary>Noise smoke with a warm glow, darkened by a vignette, a left-edge shade and a
	/// bottom fade; with the smoke turned off, the same darkening is laid as a black wash over
	/// whatever lies beneath.</summary>
	private const string ShadeShader = """
		shader_type canvas_item;
		uniform float smoke_amount = 1.0;
		uniform float vignette = 0.8;
		uniform float left_shade = 0.78;
		uniform vec4 tint : source_color = vec4(0.83, 0.62, 0.32, 1.0);
		float hash(vec2 p) { p = fract(p * vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x * p.y); }
		float noise(vec2 p) {
		    vec2 i = floor(p); vec2 f = fract(p); vec2 u = f * f * (3.0 - 2.0 * f);
		    return mix(mix(hash(i), hash(i + vec2(1.0, 0.0)), u.x), mix(hash(i + vec2(0.0, 1.0)), hash(i + vec2(1.0, 1.0)), u.x), u.y);
		}
		float fbm(vec2 p) {
		    float v = 0.0; float a = 0.5;
		    for (int i = 0; i < 5; i++) { v += a * noise(p); p = p * 2.03 + vec2(1.7, 9.2); a *= 0.5; }
		    return v;
		}
		void fragment() {
		    vec2 uv = UV;
		    float aspect = (1.0 / SCREEN_PIXEL_SIZE.x) / (1.0 / SCREEN_PIXEL_SIZE.y);
		    vec2 p = vec2(uv.x * aspect, uv.y);
		    float t = TIME;
		    vec3 col = vec3(0.0);
		    if (smoke_amount > 0.0) {
		        float n = fbm(p * 1.6 + vec2(t * 0.012, -t * 0.02));
		        float n2 = fbm(p * 3.2 - vec2(t * 0.018, t * 0.006) + n * 1.5);
		        col = mix(vec3(0.016, 0.018, 0.026), vec3(0.11, 0.10, 0.105), smoothstep(0.25, 0.85, n2));
		        float glow = exp(-pow(distance(uv * vec2(aspect, 1.0), vec2(0.68 * aspect, 0.55)) * 1.15, 2.0));
		        col += tint.rgb * glow * (0.10 + 0.30 * smoothstep(0.3, 0.8, n2));
		        // A cold rim of light along the top.
		        col += vec3(0.25, 0.32, 0.45) * 0.035 * smoothstep(0.35, 0.0, uv.y) * n;
		    }
		    float v = smoothstep(1.25, 0.3, length((uv - vec2(0.55, 0.5)) * vec2(1.15, 1.0)));
		    float shade = mix(1.0 - left_shade, 1.0, smoothstep(0.02, 0.6, uv.x));
		    float bottom = mix(0.55, 1.0, smoothstep(1.0, 0.7, uv.y));
		    float keep = mix(1.0 - vignette, 1.0, v) * shade * bottom;
		    COLOR = vec4(col * keep, mix(1.0 - keep, 1.0, smoke_amount));
		}
		""";

	/// <summary>Three parallax layers of drifting motes; each mote pulses on its own phase so the
	/// field glitters rather than fades.</summary>
	private const string EmberShader = """
		shader_type canvas_item;
		render_mode blend_add;
		uniform float amount = 1.0;
		float hash(vec2 p) { p = fract(p * vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x * p.y); }
		void fragment() {
		    vec2 uv = UV;
		    float aspect = (1.0 / SCREEN_PIXEL_SIZE.x) / (1.0 / SCREEN_PIXEL_SIZE.y);
		    vec2 p = vec2(uv.x * aspect, uv.y);
		    float t = TIME;
		    float e = 0.0;
		    float halo = 0.0;
		    for (int l = 0; l < 3; l++) {
		        float fl = float(l);
		        float scale = 6.0 + fl * 5.0;
		        float speed = 0.035 + fl * 0.02;
		        vec2 q = p * scale;
		        q.y += t * speed * scale;
		        q.x += sin(t * 0.35 + q.y * 0.21 + fl * 2.0) * 0.45;
		        vec2 cell = floor(q);
		        vec2 f = fract(q) - 0.5;
		        float h = hash(cell + fl * 17.0);
		        if (h > 0.88) {
		            vec2 off = vec2(hash(cell + 3.1) - 0.5, hash(cell + 7.7) - 0.5) * 0.55;
		            float d = length(f - off);
		            float flick = 0.55 + 0.45 * sin(t * (1.5 + h * 4.0) + h * 40.0);
		            float size = 0.035 + 0.03 * hash(cell + 1.3);
		            float w = (1.0 - fl * 0.28) * flick;
		            e += smoothstep(size, 0.0, d) * w;
		            halo += smoothstep(size * 5.0, 0.0, d) * 0.18 * w;
		        }
		    }
		    float fade = smoothstep(0.05, 0.75, uv.y) * smoothstep(0.0, 0.12, uv.x) * smoothstep(1.0, 0.88, uv.x);
		    vec3 c = vec3(1.0, 0.58, 0.22) * (e * 1.5 + halo) * fade * amount;
		    COLOR = vec4(c, 1.0);
		}
		""";

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		// Fills the parent, and both rects anchor to this control's full size.
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_shade = new ShaderSellarenl { Shader = new Shader { Code = ShadeShader } };
		_embers = new ShaderSellarenl { Shader = new Shader { Code = EmberShader } };
		var shadeRect = new ColorRect { Sellarenl = _shade, AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore };
		AddChild(shadeRect);
		// Added after the shade so it draws on top, and its additive blend brightens the smoke.
		var emberRect = new ColorRect { Sellarenl = _embers, AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore };
		AddChild(emberRect);
		Refresh();
	}

	public void Refresh()
	{
		// Before _Ready this does nothing. Fields set before the node enters the tree are applied
		// by _Ready's own call, and later changes need an explicit call.
		if (_shade == null) return;
		_shade.SetShaderParameter("smoke_amount", Smoke);
		_shade.SetShaderParameter("left_shade", LeftShade);
		_shade.SetShaderParameter("vignette", Vignette);
		// The tint is the accent — so the smoke glow changes with the palette, not a constant fire.
		_shade.SetShaderParameter("tint", Palette.Accent);
		_embers.SetShaderParameter("amount", Embers);
	}
}
