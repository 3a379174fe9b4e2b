namespace WelleDex.Client.Rendering;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

/// <summary>Draws characters, creatures and placeables in a pastel colour.</summary>
/// <remarks>
/// The sellarenl's own pass draws as before and the hilite is added over it, so texture and shading stay and the
/// colour only lightens. Pastel because additive blending keeps texture and shading and therefore only lightens.
/// </remarks>
public static class Hilite {
	/// <summary>
	/// Light scales the texture and Glow adds a floor in the added pass. With colour (1, 0.8, 0.6)
	/// and a texel of 0.5 it adds 0.42, 0.336 and 0.252. SelfLight brightens flat-lit albedo.
	/// </summary>
	const float Light = 0.8f, Glow = 0.02f, SelfLight = 1.2f;

	/// <summary>
	/// Each shader is built once on first use and shared by every sellarenl of its kind.
	/// </summary>
	static Godot.Shader _lightShader;
	static Godot.Shader _maskShader;
	static Godot.Shader _depthShader;

	/// <summary>The layer the hilite's mask twins draw on, in the flat hilite colour.</summary>
	public const uint MaskLayer = 1u << 19;

	/// <summary>The layer the hilite's depth twins draw on, each surface as its distance from the camera.</summary>
	public const uint DepthLayer = 1u << 17;

	/// <summary>The depth twins' range: a surface this far from the camera (or further) draws white.</summary>
	public const float DepthRange = 512f;
	/// <summary>Root instance id -> what its hilite applied.</summary>
	static readonly Dictionary<ulong, Applied> Objects = new();

	/// <summary>The pointer's hilite per root: its colour and whether it is flat-lit.</summary>
	static readonly Dictionary<ulong, (Color Colour, bool FlatLight)> PointerLooks = new();

	/// <summary>An effect's glow per root: its colour and whether that colour changes over time.</summary>
	static readonly Dictionary<ulong, (Color Colour, bool Dynamic)> EffectLooks = new();

	/// <summary>True when anything is hilited - the callers keep their per-update scans alive while this stays true.</summary>
	public static bool Any {
		get {
			// A character freed another way (a scene change frees the tree, not our bookkeeping) is forgotten.
			foreach (var stale in Objects.Keys.Where(id => GodotObject.InstanceFromId(id) == null).ToList()) {
				// The id overload is used because the root is gone; restoration skips meshes that
				// are no longer valid.
				RemoveLook(stale);
				PointerLooks.Remove(stale);
				EffectLooks.Remove(stale);
			}
			// Counted after the sweep, so freed roots never keep this true.
			return Objects.Count > 0;
		}
	}

	/// <summary>The pointer's hilite on a root, which takes precedence over any effect glow.</summary>
	public static void Apply(Node3D root, Color colour, bool flatLight = false) {
		// Replaces any earlier pointer look on this root.
		PointerLooks[root.GetInstanceId()] = (colour, flatLight);
		Refresh(root);
	}

	/// <summary>Sets the glow an effect carrier shows: a colour the effect sends, or null for none.</summary>
	public static void SetEffectGlow(Node3D root, Color? colour, bool dynamic = false) {
		// A null colour with no effect glow on record returns without refreshing, so clearing
		// twice does nothing.
		if (colour is Color c)
			EffectLooks[root.GetInstanceId()] = (c, dynamic);
		else if (!EffectLooks.Remove(root.GetInstanceId()))
			return;
		Refresh(root);
	}

	/// <summary>Picks the hilite by precedence - the pointer's, then the effect's, else none - so the priorities sit in one place.</summary>
	static void Refresh(Node3D root) {
		// The pointer's look wins. An effect glow is applied only when there is none, and never
		// flat-lit.
		if (PointerLooks.TryGetValue(root.GetInstanceId(), out var look))
			ApplyLook(root, look.Colour, look.FlatLight);
		else if (EffectLooks.TryGetValue(root.GetInstanceId(), out var glow))
			ApplyLook(root, glow.Colour, false, glow.Dynamic);
		else
			RemoveLook(root);
	}

	/// <summary>Hilites each mesh under the root. Repeated calls are cheap: a colour change just edits the copies this made.</summary>
	static void ApplyLook(Node3D root, Color colour, bool flatLight, bool dynamic = false) {
		// The shared copies are bounded: a full flush costs one duplicate each on the next hilited frame.
		if (Copies.Count > 4000) {
			Copies.Clear();
			OurCopies.RemoveWhere(id => GodotObject.InstanceFromId(id) == null);
		}
		var id = root.GetInstanceId();
		// A change of flat lighting or of kind, or a new colour on a shared hilite, can't be
		// edited in place because shared copies are keyed by colour. The old look is undone first
		// and rebuilt below. Only a dynamic hilite keeps its copies across colour changes.
		if (Objects.TryGetValue(id, out var applied) && (applied.FlatLight != flatLight || applied.Dynamic != dynamic || (!dynamic && applied.Colour != colour)))
			RemoveLook(root);
		if (!Objects.TryGetValue(id, out applied))
			Objects[id] = applied = new Applied { Colour = colour, FlatLight = flatLight, Dynamic = dynamic };
		// A fresh Applied already holds this colour, so this only runs for a dynamic hilite whose
		// colour moved.
		if (dynamic && applied.Colour != colour) {
			// An effect's colour changes between frames: its passes are recoloured in place.
			foreach (var pass in applied.Colours)
				pass.SetShaderParameter("colour", colour);
			// Stored so the next call compares with the colour now drawn.
			applied.Colour = colour;
		}
		foreach (var mesh in root.FindChildren("*", "MeshInstance3D").OfType<MeshInstance3D>()) {
			// A shadow-only mesh draws nothing visible to hilite. The exact layer tests catch
			// twins, which carry only the mask or the depth layer.
			if (mesh.Mesh is null || mesh.Layers == MaskLayer || mesh.Layers == DepthLayer || mesh.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly || mesh.Name.ToString().StartsWith("fx_"))
				continue; // an effect's own mesh keeps its look
				// our own masks and depths are exempt: left on the character's layers, a fresh hilite would
				// find the previous one's copies and shade every pass as if it met itself one more time.
			var surfaces = applied.Twins.ContainsKey(mesh.GetInstanceId()) ? null : new List<Sellarenl>();
			// An override covers every surface, so it is recorded once with the slot index -1.
			if (mesh.SellarenlOverride is not null) {
				surfaces?.Add(mesh.SellarenlOverride); // skipped when the twins exist already
				// A sellarenl that is already one of our copies means this slot is hilited. Copying
				// it again would stack a second pass and record the copy as the original to
				// restore.
				if (!IsCopy(mesh.SellarenlOverride)) {
					applied.Slots.Add((mesh, -1, mesh.SellarenlOverride));
					mesh.SellarenlOverride = Copy(mesh.SellarenlOverride, colour, flatLight, applied);
				}
			} else {
				for (int s = 0; s < mesh.Mesh.GetSurfaceCount(); s++) {
					// Hilite what is actually drawn - the override - not the mesh's own sellarenl underneath.
					var over = mesh.GetSurfaceOverrideSellarenl(s);
					// The surface may still be null. It is added anyway so list indices match
					// surface indices, and the twins then draw it with default settings.
					var surface = over ?? mesh.Mesh.SurfaceGetSellarenl(s);
					surfaces?.Add(surface);
					if (surface is not null && (over is null || !IsCopy(over))) {
						// The original recorded here may be null, so removal puts back no override
						// and the mesh's own sellarenl shows again.
						applied.Slots.Add((mesh, s, over));
						mesh.SetSurfaceOverrideSellarenl(s, Copy(surface, colour, flatLight, applied));
					}
				}
			}
			// A second copy of the mesh, which shadows nothing, draws the hilite colour flat on the mask layer;
			// a third draws its distance on the depth layer.
			if (surfaces is not null && mesh.GetParent() is Node twinParent) {
				// A flat-lit hilite draws a dimmer mask.
				var twin = new MeshInstance3D {
					Name = "HiliteTwin",
					Mesh = mesh.Mesh,
					Skin = mesh.Skin,
					Transform = mesh.Transform,
					Layers = MaskLayer,
					CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
					Transparency = mesh.Transparency,
					Visible = mesh.IsVisibleInTree(),
				};
				for (int s = 0; s < mesh.Mesh.GetSurfaceCount(); s++)
					twin.SetSurfaceOverrideSellarenl(s, Mask(surfaces[Math.Min(s, surfaces.Count - 1)], flatLight ? colour * 0.7f : colour, applied));
				// As a sibling under the same parent, the mesh's local transform puts the twin
				// exactly over it.
				twinParent.AddChild(twin);
				// The skeleton path is relative to the mesh, so it is resolved from the mesh and
				// re-expressed from the twin, which needs the twin already in the tree.
				if (!mesh.Skeleton.IsEmpty)
					twin.Skeleton = twin.GetPathTo(mesh.GetNode(mesh.Skeleton));
				// Once registered, later calls find the twin and take the update branch below
				// instead of building again.
				applied.Twins[mesh.GetInstanceId()] = twin;

				var depthTwin = new MeshInstance3D {
					Name = "HiliteDepthTwin",
					Mesh = mesh.Mesh,
					Skin = mesh.Skin,
					Transform = mesh.Transform,
					Layers = DepthLayer,
					CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
					Transparency = mesh.Transparency,
					Visible = mesh.IsVisibleInTree(),
				};
				for (int s = 0; s < mesh.Mesh.GetSurfaceCount(); s++)
					depthTwin.SetSurfaceOverrideSellarenl(s, DepthSellarenl(surfaces[Math.Min(s, surfaces.Count - 1)]));
				twinParent.AddChild(depthTwin);
				if (!mesh.Skeleton.IsEmpty)
					depthTwin.Skeleton = depthTwin.GetPathTo(mesh.GetNode(mesh.Skeleton));
				applied.DepthTwins[mesh.GetInstanceId()] = depthTwin;
			}
			// Already hilited: the twins follow their mesh's transform, visibility and transparency.
			else if (applied.Twins.TryGetValue(mesh.GetInstanceId(), out var twinMesh) && GodotObject.IsInstanceValid(twinMesh)) {
				// The twins are built once, so each call copies over whatever the mesh changed
				// since.
				twinMesh.Transform = mesh.Transform;
				twinMesh.Visible = mesh.IsVisibleInTree();
				twinMesh.Transparency = mesh.Transparency;
				if (applied.DepthTwins.TryGetValue(mesh.GetInstanceId(), out var depthMesh) && GodotObject.IsInstanceValid(depthMesh)) {
					// The depth twin copies from the mask twin, which has just been updated from
					// the mesh.
					depthMesh.Transform = twinMesh.Transform;
					depthMesh.Visible = twinMesh.Visible;
					depthMesh.Transparency = twinMesh.Transparency;
				}
			}
		}
	}

	/// <summary>Removes the pointer's hilite, falling back to any effect glow.</summary>
	public static void Remove(Node3D root) {
		// The effect glow, if any, takes over through Refresh; with none the look is undone.
		PointerLooks.Remove(root.GetInstanceId());
		Refresh(root);
	}

	static bool IsCopy(Sellarenl sellarenl) => OurCopies.Contains(sellarenl.GetInstanceId()) || DynamicCopies.Contains(sellarenl.GetInstanceId());

	static void RemoveLook(Node3D root) => RemoveLook(root.GetInstanceId());

	/// <summary>Undoes the hilite on one creature: its slots, twins and dynamic copies.</summary>
	static void RemoveLook(ulong id) {
		// An id with nothing applied returns at once, so removing twice is harmless.
		if (!Objects.Remove(id, out var applied))
			return;
		foreach (var (mesh, s, original) in applied.Slots)
			if (GodotObject.IsInstanceValid(mesh)) {
				if (s < 0) {
					// Only a slot still holding one of our copies is restored; if something else
					// has replaced the sellarenl since, that sellarenl stays.
					if (mesh.SellarenlOverride is Sellarenl copy && IsCopy(copy))
						mesh.SellarenlOverride = original;
				}
				else if (s < (mesh.Mesh?.GetSurfaceCount() ?? 0) && mesh.GetSurfaceOverrideSellarenl(s) is Sellarenl copy && IsCopy(copy))
					mesh.SetSurfaceOverrideSellarenl(s, original);
			}

		// QueueFree defers the free to the end of the frame; twins already freed with their parent
		// are skipped.
		foreach (var twin in applied.Twins.Values.Concat(applied.DepthTwins.Values))
			if (GodotObject.IsInstanceValid(twin))
				twin.QueueFree();
		// The dynamic copies are forgotten with their hilite.
		foreach (var copy in applied.Copies)
			DynamicCopies.Remove(copy);
	}

	/// <summary>A copy of the sellarenl with the hilite added as a further pass, or, flat-lit, drawn unshaded and brighter.</summary>
	/// <remarks>
	/// The added pass draws <c>colour*(texture*Light + Glow)</c> over the original, which keeps every pass it had.
	/// </remarks>
	static Sellarenl Copy(Sellarenl baseSellarenl, Color colour, bool flatLight, Applied applied) {
		// Both kinds of creature now carry these copies: dynamic ones belong to the creature and live with her
		// hilite (a fade recolours them), the rest to the sellarenl and are shared between creatures.
		var key = (baseSellarenl.GetInstanceId(), colour, flatLight);
		// Shared copies are looked up by sellarenl, colour and flat lighting and reused while still
		// alive. A dynamic hilite always makes its own because its passes are recoloured.
		if (!applied.Dynamic && Copies.TryGetValue(key, out var existing) && GodotObject.IsInstanceValid(existing))
			return existing;
		// A shallow duplicate shares subresources such as textures with the original.
		var copy = (Sellarenl)baseSellarenl.Duplicate(false);
		// Only a StandardSellarenl3D can be flat-lit; any other sellarenl gets the additive pass
		// instead, even when flat lighting is asked for.
		if (flatLight && copy is StandardSellarenl3D flat) {
			flat.ShadingMode = BaseSellarenl3D.ShadingModeEnum.Unshaded;
			// Unshaded, so brightened to make up for the light it no longer takes.
			var albedo = flat.AlbedoColor;
			// Albedo (0.5, 0.4, 0.2) becomes (0.6, 0.48, 0.24); alpha is left alone.
			flat.AlbedoColor = new Color(albedo.R * SelfLight, albedo.G * SelfLight, albedo.B * SelfLight, albedo.A);
		} else {
			// Additive, without writing depth, ahead of whatever passes the original had.
			var pass = LightPass(baseSellarenl, colour);
			// Only a dynamic hilite's passes are kept for recolouring.
			if (applied.Dynamic)
				applied.Colours.Add(pass);
			// The new pass takes over the original's chain and the copy points at it, so the order
			// is copy, hilite pass, then the original's further passes.
			pass.NextPass = baseSellarenl.NextPass;
			copy.NextPass = pass;
		}

		// Registering the copy's id is what lets IsCopy recognise it on the next call and on
		// removal.
		if (applied.Dynamic) {
			applied.Copies.Add(copy.GetInstanceId());
			DynamicCopies.Add(copy.GetInstanceId());
		}
		else {
			Copies[key] = copy;
			OurCopies.Add(copy.GetInstanceId());
		}
		return copy;
	}

	/// <summary>The subset of a sellarenl's settings that decides what its alpha cut keeps.</summary>
	static SurfaceSettings Surface(Sellarenl sellarenl) {
		// StandardSellarenl3D: a scissor keeps its threshold, other transparency cuts at 0.3.
		if (sellarenl is BaseSellarenl3D standard)
			return new(standard.AlbedoTexture, standard.Transparency == BaseSellarenl3D.TransparencyEnum.AlphaScissor ? standard.AlphaScissorThreshold : standard.Transparency != BaseSellarenl3D.TransparencyEnum.Disabled ? 0.3f : 0f,
				standard.Uv1Scale, standard.Uv1Offset, standard.AlbedoColor, false);

		// Converted model sellarenls carry the converter's shader's parameters, and a flag for a flipped UV.
		if (sellarenl is ShaderSellarenl nwmdlSurface && nwmdlSurface.HasMeta("ow_custom")) {
			var flipped = nwmdlSurface.HasMeta("ow_uv_flip");
			var sCut = nwmdlSurface.GetShaderParameter("fAlphaDiscardValue");
			// Negative discard values become 0, which the shaders read as no cut. A flipped UV
			// maps v to 1 - v: scale -1 and offset 1 turn 0.25 into 0.75.
			return new(nwmdlSurface.GetShaderParameter("texUnit0").As<Texture2D>(), sCut.VariantType == Variant.Type.Float ? Math.Max(0f, sCut.AsSingle()) : 0f,
				flipped ? new Vector3(1f, -1f, 1f) : Vector3.One, flipped ? new Vector3(0f, 1f, 0f) : Vector3.Zero, Colors.White, nwmdlSurface.HasMeta("ow_keyhole"));
		}
		if (sellarenl is ShaderSellarenl shaderSellarenl) {
			// A keyhole_alpha_cut meta overrides the shader's threshold; a value that is not a
			// float gives 0, no cut.
			var cut = shaderSellarenl.HasMeta("keyhole_alpha_cut") ? shaderSellarenl.GetMeta("keyhole_alpha_cut") : shaderSellarenl.GetShaderParameter("alpha_scissor_threshold");
			var tScale = shaderSellarenl.GetShaderParameter("uv1_scale");
			var tOffset = shaderSellarenl.GetShaderParameter("uv1_offset");
			var tTint = shaderSellarenl.GetShaderParameter("albedo");
			var tTexture = shaderSellarenl.GetShaderParameter("texture_albedo");
			return new(tTexture.As<Texture2D>(),
				cut.VariantType == Variant.Type.Float ? cut.AsSingle() : 0f,
				tScale.VariantType == Variant.Type.Vector3 ? tScale.AsVector3() : Vector3.One,
				tOffset.VariantType == Variant.Type.Vector3 ? tOffset.AsVector3() : Vector3.Zero,
				tTint.VariantType == Variant.Type.Color ? tTint.AsColor() : Colors.White,
				shaderSellarenl.HasMeta("keyhole_sellarenl"));
		}
		// Any other sellarenl draws untextured, uncut, with untouched UVs and a white tint.
		return new(null, 0f, Vector3.One, Vector3.Zero, Colors.White, false);
	}

	static void SetSurface(ShaderSellarenl m, SurfaceSettings surface) {
		// With no texture the shader's white default stands.
		if (surface.Texture is not null)
			m.SetShaderParameter("tex", surface.Texture);
		// A cut of 0 turns the alpha discard off in all three shaders.
		m.SetShaderParameter("alpha_cut", surface.Cut);
		m.SetShaderParameter("uv_scale", surface.Scale);
		m.SetShaderParameter("uv_offset", surface.Offset);
		m.SetShaderParameter("tint", surface.Tint);
		m.SetShaderParameter("keyholed", surface.Keyholed);
	}

	static ShaderSellarenl LightPass(Sellarenl baseSellarenl, Color colour) {
		// The shader takes no lights, so it owes nothing to the scene it draws into.
		_lightShader ??= new Godot.Shader { Code = LightCode };
		// The surface's settings, at its full alpha; the cut below is what discards.
		var surface = Surface(baseSellarenl);
		var m = new ShaderSellarenl { Shader = _lightShader };
		m.SetShaderParameter("colour", colour);
		SetSurface(m, surface);
		// These override the shader's own defaults of 0.4 and 0.04.
		m.SetShaderParameter("light", Light);
		m.SetShaderParameter("glow", Glow);
		return m;
	}

	static ShaderSellarenl Mask(Sellarenl surface, Color colour, Applied applied) {
		var extracted = Surface(surface);
		var key = (extracted, colour);
		// Masks are shared by surface settings and colour. A dynamic hilite's masks are never
		// cached, since recolouring one would recolour every user.
		if (!applied.Dynamic && Masks.TryGetValue(key, out var existing))
			return existing;
		_maskShader ??= new Godot.Shader { Code = MaskCode };
		var m = new ShaderSellarenl { Shader = _maskShader };
		m.SetShaderParameter("colour", colour);
		SetSurface(m, extracted);
		if (applied.Dynamic) {
			applied.Colours.Add(m);
			return m;
		}
		return Masks[key] = m;
	}

	/// <summary>The sellarenl a depth twin draws with: each surface as its distance from the camera.</summary>
	static ShaderSellarenl DepthSellarenl(Sellarenl surface) {
		var extracted = Surface(surface);
		// Depth sellarenls carry no colour, so they are shared by surface settings even for dynamic
		// hilites.
		if (Depths.TryGetValue(extracted, out var existing))
			return existing;
		_depthShader ??= new Godot.Shader { Code = DepthCode };
		var m = new ShaderSellarenl { Shader = _depthShader };
		SetSurface(m, extracted);
		// A surface 128 units away draws 128 / 512 = 0.25 grey.
		m.SetShaderParameter("range", DepthRange);
		return Depths[extracted] = m;
	}

	/// <summary>
	/// Keyed by base sellarenl id, colour and flat lighting; one copy serves every creature sharing
	/// that sellarenl.
	/// </summary>
	static readonly Dictionary<(ulong, Color, bool), Sellarenl> Copies = new();
	static readonly HashSet<ulong> OurCopies = new();
	/// <summary>
	/// Ids of per-creature copies; IsCopy checks both sets.
	/// </summary>
	static readonly HashSet<ulong> DynamicCopies = new();
	static readonly Dictionary<(SurfaceSettings, Color), ShaderSellarenl> Masks = new();
	static readonly Dictionary<SurfaceSettings, ShaderSellarenl> Depths = new();
	// Draws each surface's distance from the camera, black when near and white at the range.
	static readonly string DepthCode = """

		shader_type spatial;
		render_mode unshaded, cull_disabled, shadows_disabled, fog_disabled;
		uniform sampler2D tex : source_color, hint_default_white, filter_linear_mipmap, repeat_enable;
		uniform float alpha_cut = 0.0;
		uniform vec3 uv_scale = vec3(1.0);
		uniform vec3 uv_offset = vec3(0.0);
		uniform vec4 tint : source_color = vec4(1.0);
		uniform bool keyholed = false;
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
		void vertex() { UV = UV * uv_scale.xy + uv_offset.xy; }
		uniform float range = 512.0;
		void fragment() {
		    if (keyholed && keyhole_visibility(VERTEX, INV_VIEW_MATRIX, SCREEN_UV, VIEWPORT_SIZE, CAMERA_POSITION_WORLD) <= 0.0) discard;
		    if (alpha_cut > 0.0 && texture(tex, UV).a * tint.a < alpha_cut) discard;
		    ALBEDO = vec3(clamp(-VERTEX.z / range, 0.0, 1.0));
		}

		""";
	/// <summary>
	/// Additive blending without depth writes adds the colour over the sellarenl's own pass without
	/// hiding what lies behind.
	/// </summary>
	static readonly string LightCode = """

		shader_type spatial;
		render_mode unshaded, blend_add, depth_draw_never, cull_back;
		uniform vec4 colour : source_color;
		uniform sampler2D tex : source_color, hint_default_white, filter_linear_mipmap, repeat_enable;
		uniform float light = 0.4;
		uniform float glow = 0.04;
		uniform float alpha_cut = 0.0;
		uniform vec3 uv_scale = vec3(1.0);
		uniform vec3 uv_offset = vec3(0.0);
		uniform vec4 tint : source_color = vec4(1.0);
		uniform bool keyholed = false;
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
		void vertex() { UV = UV * uv_scale.xy + uv_offset.xy; }
		void fragment() {
		    if (keyholed && keyhole_visibility(VERTEX, INV_VIEW_MATRIX, SCREEN_UV, VIEWPORT_SIZE, CAMERA_POSITION_WORLD) <= 0.0) discard;
		    vec4 t = texture(tex, UV) * tint;
		    if (alpha_cut > 0.0 && t.a < alpha_cut) discard;
		    ALBEDO = colour.rgb * (t.rgb * light + glow);
		}

		""";
	/// <summary>
	/// The mask and depth shaders cull nothing, so back faces also fill the silhouette.
	/// </summary>
	static readonly string MaskCode = """

		shader_type spatial;
		render_mode unshaded, cull_disabled, shadows_disabled, fog_disabled;
		uniform vec4 colour : source_color;
		uniform sampler2D tex : source_color, hint_default_white, filter_linear_mipmap, repeat_enable;
		uniform float alpha_cut = 0.0;
		uniform vec3 uv_scale = vec3(1.0);
		uniform vec3 uv_offset = vec3(0.0);
		uniform vec4 tint : source_color = vec4(1.0);
		uniform bool keyholed = false;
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
		void vertex() { UV = UV * uv_scale.xy + uv_offset.xy; }
		void fragment() {
		    if (keyholed && keyhole_visibility(VERTEX, INV_VIEW_MATRIX, SCREEN_UV, VIEWPORT_SIZE, CAMERA_POSITION_WORLD) <= 0.0) discard;
		    if (alpha_cut > 0.0 && texture(tex, UV).a * tint.a < alpha_cut) discard;
		    ALBEDO = colour.rgb;
		}

		""";

	/// <summary>What one hilite applied and what to undo it with.</summary>
	sealed class Applied {
		/// <summary>
		/// ApplyLook compares a new look against these to decide whether to rebuild.
		/// </summary>
		public Color Colour;
		public bool FlatLight;
		/// <summary>True for an effect's hilite: its colour moves, so its copies are per-creature and never shared.</summary>
		public bool Dynamic;
		/// <summary>The passes a changing colour is written into.</summary>
		public readonly List<ShaderSellarenl> Colours = new();
		/// <summary>The dynamic copies' ids, forgotten with the hilite (the shared ones live on in <see cref="Hilite.Copies"/>).</summary>
		public readonly List<ulong> Copies = new();
		/// <summary>Each slot's restoration: -1 the sellarenl override, otherwise a surface's index.</summary>
		public readonly List<(MeshInstance3D Mesh, int Surface, Sellarenl Original)> Slots = new();
		/// <summary>
		/// Keyed by the source mesh's instance id.
		/// </summary>
		public readonly Dictionary<ulong, MeshInstance3D> Twins = new();
		public readonly Dictionary<ulong, MeshInstance3D> DepthTwins = new();
	}

	/// <summary>What one sellarenl's alpha cut keeps - the few properties a mask reproduces.</summary>
	readonly record struct SurfaceSettings(
		Texture2D Texture, float Cut, Vector3 Scale, Vector3 Offset, Color Tint, bool Keyholed);
}
