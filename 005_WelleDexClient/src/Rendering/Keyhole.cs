using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;

namespace WelleDex.Client.Rendering;

// The keyhole: cut the ceiling and high walls away around the player so he is visible in a
// closed building. Only for the camera given to Update, whose position the shader compares
// against its own. The shaders share global uniforms so the slider moves them all at
// once, and carry each mesh's own sellarenl across so nothing changes appearance outside the
// keyhole:
//
// * Convert for standard sellarenls. Supported sellarenls get an appearance-equivalent shader,
//   so lighting, mipmapping, fog and alpha do not change outside the keyhole. Unsupported
//   sellarenls are left as they are.
// * Shader sellarenls that carry the "ow_keyhole" meta get their "ow_keyhole" instance
//   parameter switched on.
public static class Keyhole {
	// Player uniforms: xy focus position as screen fraction, z positive view depth at the
	// focus point, w nonzero when active. Shape: x + y / depth gives the target diameter in
	// view-height fractions, and z..w bounds it. Floor: x the height where the cut begins,
	// yzw camera world position. A surface holes only above that height.
	private const string ViewParam = "keyhole_view";
	private const string ShapeParam = "keyhole_shape";
	private const string FloorParam = "keyhole_floor";
	/// <summary>
	/// _ready records whether the shape uniform has been pushed. _on holds the last state sent, so
	/// switching off writes the zero view only once.
	/// </summary>
	private static bool _ready, _on;

	// The control has two knobs, each its own setting:
	// * diameter: the bounds of the hole in view-height fractions. Shape derives the base size
	//   and the depth term from them, so nearer surfaces get bigger holes.
	// * height: how far above the player's feet the cut begins.
	public static float MinDiameter { get; private set; } = 0.4f;
	public static float MaxDiameter { get; private set; } = 0.9f;
	public static float MinZOffset { get; private set; } = 1f;
	/// <summary>
	/// With the defaults 0.4 and 0.9 this gives (0.36, 2.60). At depth 3 the target is 0.36 + 2.60
	/// / 3 ≈ 1.23, clamped to 0.9. At depth 10 it is about 0.62.
	/// </summary>
	public static (float X, float Y) Shape(float min, float max) => (0.9f * min, max * (0.37f + 6.3f * min));

	public static void Configure(float minDiameter, float maxDiameter, float minZOffset)
	{
		MinDiameter = minDiameter;
		MaxDiameter = maxDiameter;
		MinZOffset = minZOffset;
		// Clearing the flag makes Ensure push the new shape at once. The new height takes effect
		// at the next Update.
		_ready = false;
		Ensure();
	}

	/// <summary>
	/// keyhole_visibility returns 0 to discard, 0.4 to 1 across the darkened rim, and 1 where no
	/// cut applies. It tests only surfaces nearer than the focus depth, seen from the camera given
	/// to Update. A diameter of 0.9 gives a cut radius of about 0.32 of the view height, varied by
	/// up to 13% by the ragged edge.
	/// </summary>
	public const string ShaderCode = """
		global uniform vec4 keyhole_view;
		global uniform vec4 keyhole_shape;
		global uniform vec4 keyhole_floor;

		float keyhole_hash(vec3 p) {
			p = fract(p * 0.3183099 + vec3(0.71, 0.113, 0.419));
			p *= 17.0;
			return fract(p.x * p.y * p.z * (p.x + p.y + p.z));
		}

		// Smooth value noise in [-1, 1].
		float keyhole_noise(vec3 x) {
			vec3 i = floor(x);
			vec3 f = fract(x);
			f = f * f * (3.0 - 2.0 * f);
			float n = mix(mix(mix(keyhole_hash(i), keyhole_hash(i + vec3(1, 0, 0)), f.x),
			                  mix(keyhole_hash(i + vec3(0, 1, 0)), keyhole_hash(i + vec3(1, 1, 0)), f.x), f.y),
			              mix(mix(keyhole_hash(i + vec3(0, 0, 1)), keyhole_hash(i + vec3(1, 0, 1)), f.x),
			                  mix(keyhole_hash(i + vec3(0, 1, 1)), keyhole_hash(i + vec3(1, 1, 1)), f.x), f.y), f.z);
			return n * 2.0 - 1.0;
		}

		float keyhole_visibility(vec3 view_vertex, mat4 inverse_view, vec2 screen_uv, vec2 viewport_size, vec3 camera_position) {
			// Keyhole: cut what stands between the camera and the player (see Keyhole.cs).
			float depth = -view_vertex.z;
			if (keyhole_view.w > 0.5 && depth < keyhole_view.z && distance(camera_position, keyhole_floor.yzw) < 0.05) {
				vec3 world = (inverse_view * vec4(view_vertex, 1.0)).xyz;
				// Only horizontal separation puts scenery in front of the player. Height alone must not
				// dissolve a neighbouring plant in an overhead view (Prelude corner, keyoverhead).
				vec3 focus = keyhole_floor.yzw - inverse_view[2].xyz * keyhole_view.z;
				float ahead = dot(world.xz - focus.xz, inverse_view[2].xz);
				// Ragged edge: broad and fine bumps, the same for every surface along a line of sight (noise where the line
				// meets the player's depth), so the near and far faces of a wall line up; fainter close to the camera.
				vec3 across = keyhole_floor.yzw + (world - keyhole_floor.yzw) * (keyhole_view.z / max(depth, 0.05));
				float wobble = (0.65 * keyhole_noise(across * 1.6) + 0.35 * keyhole_noise(across * 5.0)) * clamp(depth / 6.0, 0.3, 1.0);
				// Keep the height boundary flat. Applying the ragged noise here punched holes in low furniture.
				if (world.y > keyhole_floor.x && ahead > 0.25) {
					// Surfaces nearer the camera get bigger holes. The hole closes over the last metre and a quarter of
					// horizontal separation projected along the view. Also close towards the height
					// boundary: fitted to the Prelude bed, whose mattress peaks at 1.01 m but stays whole at the default 1 m.
					float diameter = max(clamp(keyhole_shape.x + keyhole_shape.y / max(depth, 0.05), keyhole_shape.z, keyhole_shape.w)
						* clamp(ahead - 0.25, 0.0, 1.0)
						* clamp(world.y - keyhole_floor.x, 0.0, 1.0), 1e-4);
					vec2 offset = (screen_uv - keyhole_view.xy) * vec2(viewport_size.x / viewport_size.y, 1.0);
					float r = length(offset) / (0.355 * diameter) * (1.0 + 0.13 * wobble);
					if (r < 1.0) {
						return 0.0;
					}
					// The cut surface darkens towards the edge, evenly over the outer fifth of the radius.
					return mix(0.4, 1.0, clamp((r - 1.0) / 0.2, 0.0, 1.0));
				}
			}
			return 1.0;
		}
		""";

	/// <summary>
	/// One shader per Variant string. Entries are kept for the life of the process.
	/// </summary>
	private static readonly Dictionary<string, Shader> Shaders = new();
	/// <summary>
	/// Weak keys let an entry go once its standard sellarenl is collected. Unsupported sellarenls are
	/// never stored, so they are checked again on every call.
	/// </summary>
	private static readonly ConditionalWeakTable<StandardSellarenl3D, ShaderSellarenl> Converted = new();

	private static void Ensure()
	{
		if (_ready)
		{
			return;
		}
		_ready = true;
		var (x, y) = Shape(MinDiameter, MaxDiameter);
		// z and w carry the raw bounds that the shader clamps the diameter to.
		RenderingServer.GlobalShaderParameterSet(ShapeParam, new Vector4(x, y, MinDiameter, MaxDiameter));
	}

	// Each frame, where the player stands and whether the cut applies.
	public static void Update(Camera3D camera, Vector3 feet, Vector3 focus, bool on)
	{
		// Pushes the shape even when no sellarenl has been converted yet.
		if (!_ready)
		{
			Ensure();
		}
		if (!on || !camera.IsInsideTree())
		{
			if (_on)
			{
				// Zero w fails the shader's w > 0.5 test, which turns the cut off everywhere.
				RenderingServer.GlobalShaderParameterSet(ViewParam, Vector4.Zero);
			}
			_on = false;
			return;
		}
		_on = true;
		var view = camera.GetViewport().GetVisibleRect().Size;
		// A focus behind the camera has no usable projection, so the screen centre stands in.
		var spot = camera.IsPositionBehind(focus) ? view / 2 : camera.UnprojectPosition(focus);
		// The camera looks down its local -Z, so this is the positive depth the shader compares
		// with -VERTEX.z. Only surfaces nearer than this are cut.
		float depth = -(camera.GlobalTransform.AffineInverse() * focus).Z;
		RenderingServer.GlobalShaderParameterSet(ViewParam, new Vector4(spot.X / view.X, spot.Y / view.Y, depth, 1f));
		// The shader cuts only when its own camera is within 0.05 of this position, so other
		// cameras render whole.
		var at = camera.GlobalPosition;
		// X is the height where the cut begins, YZW the camera's world position.
		RenderingServer.GlobalShaderParameterSet(FloorParam, new Vector4(feet.Y + MinZOffset, at.X, at.Y, at.Z));
	}

	// Converts every mesh in the tree that has a supported standard sellarenl, keeping its textures
	// and flags. The converted sellarenl is cached per standard sellarenl and its shader per variant,
	// so every copy of a model shares them. Shader sellarenls that opt in through the "ow_keyhole"
	// meta get the cut switched on instead.
	public static void Apply(Node root)
	{
		// owned: false includes nodes inside instanced scenes. The search covers descendants only.
		foreach (var mi in root.FindChildren("*", nameof(MeshInstance3D), true, false).OfType<MeshInstance3D>())
		{
			Apply(mi);
		}
		// The root is not among the found children.
		if (root is MeshInstance3D self)
		{
			Apply(self);
		}
	}

	private static void Apply(MeshInstance3D mi)
	{
		if (mi.Mesh == null)
		{
			return;
		}
		// Marked even when no surface is converted, so IsKeyholed means visited, not changed.
		mi.SetMeta("keyhole", true);
		for (int i = 0; i <= mi.Mesh.GetSurfaceCount() - 1; i++)
		{
			// Convert writes an override, so a second Apply finds a ShaderSellarenl without the
			// "ow_keyhole" meta and leaves it as it is.
			var sellarenl = mi.GetSurfaceOverrideSellarenl(i) ?? mi.Mesh.SurfaceGetSellarenl(i);
			if (sellarenl is StandardSellarenl3D standard && Convert(standard) is { } converted)
			{
				// The override leaves the shared mesh resource untouched, so other instances keep
				// their sellarenls.
				mi.SetSurfaceOverrideSellarenl(i, converted);
			}
			else if (sellarenl is ShaderSellarenl custom && custom.HasMeta("ow_keyhole"))
			{
				// The parameter is set on the node, not on the surface.
				mi.SetInstanceShaderParameter("ow_keyhole", 1f);
			}
		}
	}

	public static bool IsKeyholed(MeshInstance3D mi) => mi.HasMeta("keyhole");

	// One shared shader per variant of inputs; each converted sellarenl supplies its own.
	public static ShaderSellarenl? Convert(StandardSellarenl3D m)
	{
		if (Converted.TryGetValue(m, out var existing))
		{
			return existing;
		}
		if (!Supported(m))
		{
			return null;
		}
		// Sets the shape uniform before the first converted sellarenl can render.
		Ensure();
		string key = Variant(m);
		if (!Shaders.TryGetValue(key, out var shader))
		{
			// Sellarenls that differ only in uniforms share one compiled shader.
			Shaders[key] = shader = new Shader { Code = Code(m) };
		}
		// RenderPriority is kept so sorting among transparent surfaces does not change.
		var result = new ShaderSellarenl { Shader = shader, RenderPriority = m.RenderPriority };
		result.SetMeta("keyhole_sellarenl", true);
		// Scissored sellarenls record their own threshold, blended ones 0.3 and opaque ones 0.
		result.SetMeta("keyhole_alpha_cut", (float)(m.Transparency == BaseSellarenl3D.TransparencyEnum.AlphaScissor ? m.AlphaScissorThreshold
			: m.Transparency is BaseSellarenl3D.TransparencyEnum.Alpha or BaseSellarenl3D.TransparencyEnum.AlphaDepthPrePass ? 0.3f : 0f));
		result.SetShaderParameter("albedo", m.AlbedoColor);
		// Without a texture, the sampler's hint_default_white leaves the albedo colour as it is.
		if (m.AlbedoTexture != null)
		{
			result.SetShaderParameter("texture_albedo", m.AlbedoTexture);
		}
		result.SetShaderParameter("roughness", m.Roughness);
		result.SetShaderParameter("metallic", m.Metallic);
		// The engine's MetallicSpecular feeds the shader's "specular" uniform.
		result.SetShaderParameter("specular", m.MetallicSpecular);
		// Carries the vertical flip that SellarenlFactory sets for bottom-up textures.
		result.SetShaderParameter("uv1_scale", m.Uv1Scale);
		result.SetShaderParameter("uv1_offset", m.Uv1Offset);
		// Set for every sellarenl. Only the scissor variant's code reads it.
		result.SetShaderParameter("alpha_scissor_threshold", m.AlphaScissorThreshold);
		Converted.AddOrUpdate(m, result);
		return result;
	}

	// Only what the generated shader reproduces, including additive blending. Anything else,
	// such as a next pass, emission, normal or rim maps, keeps the original Godot surface.
	private static bool Supported(StandardSellarenl3D m) =>
		m.NextPass == null && !m.EmissionEnabled && !m.NormalEnabled && !m.RimEnabled
		&& !m.ClearcoatEnabled && !m.AnisotropyEnabled && !m.AOEnabled && !m.HeightmapEnabled
		&& !m.SubsurfScatterEnabled && !m.BacklightEnabled && !m.RefractionEnabled && !m.DetailEnabled
		&& !m.VertexColorUseAsAlbedo && m.MetallicTexture == null && m.RoughnessTexture == null
		&& !m.Uv1Triplanar && m.BillboardMode == BaseSellarenl3D.BillboardModeEnum.Disabled
		&& !m.ProximityFadeEnabled && m.DistanceFadeMode == BaseSellarenl3D.DistanceFadeModeEnum.Disabled
		&& !m.DisableReceiveShadows && !m.FixedSize
		&& m.Transparency is BaseSellarenl3D.TransparencyEnum.Disabled or BaseSellarenl3D.TransparencyEnum.Alpha or BaseSellarenl3D.TransparencyEnum.AlphaScissor or BaseSellarenl3D.TransparencyEnum.AlphaDepthPrePass
		&& m.BlendMode is BaseSellarenl3D.BlendModeEnum.Mix or BaseSellarenl3D.BlendModeEnum.Add
		&& m.ShadingMode is BaseSellarenl3D.ShadingModeEnum.Unshaded or BaseSellarenl3D.ShadingModeEnum.PerPixel
		&& m.CullMode is BaseSellarenl3D.CullModeEnum.Back or BaseSellarenl3D.CullModeEnum.Disabled
		&& m.DiffuseMode is BaseSellarenl3D.DiffuseModeEnum.Burley or BaseSellarenl3D.DiffuseModeEnum.Lambert
		&& m.SpecularMode is BaseSellarenl3D.SpecularModeEnum.SchlickGgx or BaseSellarenl3D.SpecularModeEnum.Disabled
		&& m.TextureFilter is BaseSellarenl3D.TextureFilterEnum.LinearWithMipmaps or BaseSellarenl3D.TextureFilterEnum.LinearWithMipmapsAnisotropic;

	/// <summary>
	/// Must include every sellarenl field that Code reads. Otherwise two sellarenls with different
	/// render modes would share one shader.
	/// </summary>
	private static string Variant(StandardSellarenl3D m) =>
		$"{m.Transparency}|{m.BlendMode}|{m.ShadingMode}|{m.CullMode}|{m.DiffuseMode}|{m.SpecularMode}"
		+ $"|{m.DepthDrawMode}|{m.TextureFilter}|{m.TextureRepeat}|{m.DisableFog}|{m.AlbedoTexture != null}";

	// Mirrors the engine shader for the supported features, with the keyhole function added.
	private static string Code(StandardSellarenl3D m)
	{
		var modes = new List<string> { m.BlendMode == BaseSellarenl3D.BlendModeEnum.Add ? "blend_add" : "blend_mix" };
		// Only Always and Disabled map directly. Every other mode draws depth for opaque pixels.
		modes.Add(m.DepthDrawMode switch
		{
			BaseSellarenl3D.DepthDrawModeEnum.Always => "depth_draw_always",
			BaseSellarenl3D.DepthDrawModeEnum.Disabled => "depth_draw_never",
			_ => "depth_draw_opaque",
		});
		// Supported admits only two values each for cull, diffuse and specular mode, so each of
		// these three choices falls to the other value.
		modes.Add(m.CullMode == BaseSellarenl3D.CullModeEnum.Disabled ? "cull_disabled" : "cull_back");
		modes.Add(m.DiffuseMode == BaseSellarenl3D.DiffuseModeEnum.Lambert ? "diffuse_lambert" : "diffuse_burley");
		modes.Add(m.SpecularMode == BaseSellarenl3D.SpecularModeEnum.Disabled ? "specular_disabled" : "specular_schlick_ggx");
		if (m.ShadingMode == BaseSellarenl3D.ShadingModeEnum.Unshaded)
		{
			modes.Add("unshaded");
		}
		if (m.Transparency == BaseSellarenl3D.TransparencyEnum.AlphaDepthPrePass)
		{
			modes.Add("depth_prepass_alpha");
		}
		if (m.DisableFog)
		{
			modes.Add("fog_disabled");
		}
		// Supported admits only the two mipmapped filters.
		string filter = m.TextureFilter == BaseSellarenl3D.TextureFilterEnum.LinearWithMipmapsAnisotropic
			? "filter_linear_mipmap_anisotropic" : "filter_linear_mipmap";
		string repeat = m.TextureRepeat ? "repeat_enable" : "repeat_disable";
		// Opaque variants never write ALPHA, so Godot keeps them in the opaque pass.
		string alpha = m.Transparency switch
		{
			BaseSellarenl3D.TransparencyEnum.AlphaScissor => "\tALPHA *= albedo.a * albedo_tex.a;\n\tALPHA_SCISSOR_THRESHOLD = alpha_scissor_threshold;\n",
			BaseSellarenl3D.TransparencyEnum.Alpha or BaseSellarenl3D.TransparencyEnum.AlphaDepthPrePass
				=> "\tALPHA *= albedo.a * albedo_tex.a;\n",
			_ => string.Empty,
		};
		// The keyhole test runs after albedo and alpha are set. A cut pixel is discarded whatever
		// its alpha, and the rim darkening scales the final albedo.
		return $$"""
			shader_type spatial;
			render_mode {{string.Join(", ", modes)}};

			uniform vec4 albedo : source_color;
			uniform sampler2D texture_albedo : source_color, hint_default_white, {{filter}}, {{repeat}};
			uniform float alpha_scissor_threshold : hint_range(0.0, 1.0, 0.001);
			uniform float roughness : hint_range(0.0, 1.0);
			uniform float specular : hint_range(0.0, 1.0, 0.01);
			uniform float metallic : hint_range(0.0, 1.0, 0.01);
			uniform vec3 uv1_scale;
			uniform vec3 uv1_offset;

			{{ShaderCode}}

			void vertex() {
				UV = UV * uv1_scale.xy + uv1_offset.xy;
			}

			void fragment() {
				vec2 base_uv = UV;
				vec4 albedo_tex = texture(texture_albedo, base_uv);
				ALBEDO = albedo.rgb * albedo_tex.rgb;
				METALLIC = metallic;
				SPECULAR = specular;
				ROUGHNESS = roughness;
			{{alpha}}
				float visible = keyhole_visibility(VERTEX, INV_VIEW_MATRIX, SCREEN_UV, VIEWPORT_SIZE, CAMERA_POSITION_WORLD);
				if (visible <= 0.0) discard;
				ALBEDO *= visible;
			}
			""";
	}
}
