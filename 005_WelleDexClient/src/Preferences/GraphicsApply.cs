using System;
using System.Collections.Generic;
using System.Linq;

using Godot;

using Environment = Godot.Environment;

namespace WelleDex.Client.Preferences;

/// <summary>
/// Applies graphics settings to the root viewport, the rendering server, the OS
/// window and every registered area environment. Re-applied on every settings
/// change, and a freshly registered environment takes the current settings.
/// </summary>
public static class GraphicsApply {
	public static readonly Vector2I DefaultWindow = new( 1600, 900 );

	private static readonly List<(WeakReference<Environment> Env, WeakReference<DirectionalLight3D>? Sun)> Environments = [];
	// Last applied settings; a newly registered environment takes them.
	private static GraphicsSettings _current = new();
	// The gamma curve texture is rebuilt only when gamma itself changes.
	private static (float Gamma, Texture2D Curve)? _gammaCache;

	/// <param name="window">Whether the OS window itself should be (re)applied: in-world
	/// reapplication must never move or resize the window just because graphics settings changed.</param>
	public static void Apply( Window root, GraphicsSettings g, bool window = false ) {
		_current = g;
		if ( window ) {
			ApplyWindow( g );
		}

		DisplayServer.WindowSetVsyncMode( g.VSync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled );
		Engine.MaxFps = g.FrameCap;

		// A render scale within 0.001 of 1 counts as native and uses bilinear. FSR1 applies only
		// when downscaling; FSR1 above 1 and other upscalers fall back to bilinear.
		root.Scaling3DMode = g.RenderScale is >= 0.999f and <= 1.001f
			? Viewport.Scaling3DModeEnum.Bilinear
			: g.Upscaler switch {
				Upscaler.Fsr1 when g.RenderScale < 1 => Viewport.Scaling3DModeEnum.Fsr,
				Upscaler.Fsr2 => Viewport.Scaling3DModeEnum.Fsr2,
				_ => Viewport.Scaling3DModeEnum.Bilinear,
			};
		// The scale is set even when bilinear is chosen.
		root.Scaling3DScale = g.RenderScale;
		root.FsrSharpness = g.Sharpness;
		root.Msaa3D = g.Msaa switch {
			Msaa.X2 => Viewport.Msaa.Msaa2X,
			Msaa.X4 => Viewport.Msaa.Msaa4X,
			Msaa.X8 => Viewport.Msaa.Msaa8X,
			_ => Viewport.Msaa.Disabled,
		};
		root.ScreenSpaceAA = g.PostAntiAlias switch {
			PostAntiAlias.Fxaa => Viewport.ScreenSpaceAAEnum.Fxaa,
			PostAntiAlias.Smaa => Viewport.ScreenSpaceAAEnum.Smaa,
			_ => Viewport.ScreenSpaceAAEnum.Disabled,
		};
		// TAA stays off under FSR2, which does its own temporal accumulation.
		root.UseTaa = g.PostAntiAlias == PostAntiAlias.Taa
			&& root.Scaling3DMode != Viewport.Scaling3DModeEnum.Fsr2;
		root.AnisotropicFilteringLevel = g.TextureFiltering switch {
			TextureFiltering.Bilinear => Viewport.AnisotropicFiltering.Disabled,
			TextureFiltering.Aniso2 => Viewport.AnisotropicFiltering.Anisotropy2X,
			TextureFiltering.Aniso4 => Viewport.AnisotropicFiltering.Anisotropy4X,
			TextureFiltering.Aniso8 => Viewport.AnisotropicFiltering.Anisotropy8X,
			_ => Viewport.AnisotropicFiltering.Anisotropy16X,
		};

		// Shadows: atlas sizes and soft-shadow filter quality, server-wide.
		var (atlas, quality, posAtlas) = g.Shadows switch {
			ShadowQuality.Low => (1024, RenderingServer.ShadowQuality.Hard, 1024),
			ShadowQuality.Medium => (2048, RenderingServer.ShadowQuality.SoftLow, 2048),
			ShadowQuality.High => (4096, RenderingServer.ShadowQuality.SoftMedium, 4096),
			ShadowQuality.Ultra => (8192, RenderingServer.ShadowQuality.SoftHigh, 8192),
			_ => (1024, RenderingServer.ShadowQuality.Hard, 1024),
		};
		// True requests the 16-bit shadow atlas format.
		RenderingServer.DirectionalShadowAtlasSetSize( atlas, true );
		RenderingServer.DirectionalSoftShadowFilterSetQuality( quality );
		RenderingServer.PositionalSoftShadowFilterSetQuality( quality );
		root.PositionalShadowAtlasSize = posAtlas;

		// Walks backwards so RemoveAt does not skip the next entry.
		for ( var i = Environments.Count - 1; i >= 0; i-- ) {
			// Entries whose environment is gone are dropped.
			if ( !Environments[i].Env.TryGetTarget( out var env ) ) {
				Environments.RemoveAt( i );
				continue;
			}

			DirectionalLight3D? sun = null;
			// Sun stays null when none was registered or it has been collected.
			Environments[i].Sun?.TryGetTarget( out sun );
			ApplyEnvironment( env, sun, g );
		}
	}

	// --- window ----------------------------------------------------------

	private static void ApplyWindow( GraphicsSettings g ) {
		var screen = DisplayServer.WindowGetCurrentScreen();
		switch ( g.WindowMode ) {
		case WindowMode.Borderless:
			DisplayServer.WindowSetMode( DisplayServer.WindowMode.Fullscreen );
			return;
		case WindowMode.Fullscreen:
			DisplayServer.WindowSetMode( DisplayServer.WindowMode.ExclusiveFullscreen );
			return;
		}

		// Leave any fullscreen mode first so the size below applies to a normal window.
		if ( DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed ) {
			DisplayServer.WindowSetMode( DisplayServer.WindowMode.Windowed );
		}

		// The chosen size (or the default), clamped to the usable area; only a size
		// change resizes and centers the window.
		var usable = DisplayServer.ScreenGetUsableRect( screen );
		// A zero or negative width or height means no choice was saved.
		var desired = g.Width > 0 && g.Height > 0
			? new Vector2I( g.Width, g.Height )
			: DefaultWindow;
		// Example: 1920x1080 on a usable area of 1920x1040 gives 1920x1040.
		var size = new Vector2I( Math.Min( desired.X, usable.Size.X ), Math.Min( desired.Y, usable.Size.Y ) );
		// An unchanged size returns here, so a window the user has moved keeps its position.
		if ( DisplayServer.WindowGetSize() == size ) {
			return;
		}

		DisplayServer.WindowSetSize( size );
		// Example: usable area at (0,0) sized 1920x1040, window 1600x900, position (160,70).
		DisplayServer.WindowSetPosition( usable.Position + ( usable.Size - size ) / 2 );
	}

	public static List<Vector2I> Resolutions() {
		var screen = DisplayServer.ScreenGetSize( DisplayServer.WindowGetCurrentScreen() );
		var ratios = new[] {
			new Vector2I( 1280, 720 ),
			new Vector2I( 1366, 768 ),
			new Vector2I( 1600, 900 ),
			new Vector2I( 1920, 1080 ),
			new Vector2I( 2560, 1440 ),
			new Vector2I( 3200, 1800 ),
			new Vector2I( 3840, 2160 ),
			new Vector2I( 1280, 800 ),
			new Vector2I( 1440, 900 ),
			new Vector2I( 1680, 1050 ),
			new Vector2I( 1920, 1200 ),
			new Vector2I( 2560, 1600 ),
			new Vector2I( 2560, 1080 ),
			new Vector2I( 3440, 1440 ),
		};
		// Only presets that fit the screen, largest pixel count first.
		var list = ratios.Where( r => r.X <= screen.X && r.Y <= screen.Y ).Distinct().OrderByDescending( r => r.X * r.Y ).ToList();
		if ( list.Count == 0 ) {
			// A screen smaller than every preset offers its own size.
			list.Add( screen );
		}

		return list;
	}

	// --- environment -----------------------------------------------------

	public static void RegisterEnvironment( Environment env, DirectionalLight3D? sun ) {
		// Weak references keep this list from holding environments or suns alive; entries are
		// pruned on the next Apply.
		Environments.Add( new( new WeakReference<Environment>( env ), sun is null ? null : new WeakReference<DirectionalLight3D>( sun ) ) );
		// Born with the current settings.
		ApplyEnvironment( env, sun, _current );
	}

	private static void ApplyEnvironment( Environment env, DirectionalLight3D? sun, GraphicsSettings g ) {
		env.SsaoEnabled = g.Ssao;
		env.GlowEnabled = g.Glow;
		// Glow values are written only when glow is on; turning it off leaves them as they were.
		if ( g.Glow ) {
			env.GlowIntensity = 0.55f;
			env.GlowStrength = 0.9f;
			env.GlowBloom = 0.02f;
			env.GlowHdrThreshold = 0.95f;
			env.GlowBlendMode = Environment.GlowBlendModeEnum.Softlight;
		}
		env.TonemapExposure = g.Brightness;

		// Gamma: the environment-adjustment color curve.
		env.AdjustmentEnabled = true;
		env.AdjustmentColorCorrection = GammaCurve( g.Gamma );

		// Sun shadows follow the setting, unless the area turned them off.
		if ( sun is not null && GodotObject.IsInstanceValid( sun ) ) {
			// A sun without the meta counts as the area allowing shadows.
			sun.ShadowEnabled = g.Shadows is not ShadowQuality.Off
				&& (!sun.HasMeta( AreaShadowsMeta ) || sun.GetMeta( AreaShadowsMeta ).AsBool());
		}
	}

	/// <summary>Meta flag on the sun: whether the area has shadows on.</summary>
	public const string AreaShadowsMeta = "area_shadows";

	/// <summary>Whether the shadow setting is on.</summary>
	public static bool ShadowsOn => _current.Shadows is not ShadowQuality.Off;

	private static Texture2D GammaCurve( float gamma ) {
		// One cached curve; gammas within 0.001 reuse it.
		if ( _gammaCache is { } cached && MathF.Abs( cached.Gamma - gamma ) < 0.001f ) {
			return cached.Curve;
		}
		// A 1024-entry monochrome curve: out = sRGB-decode(in) ^ (1/gamma).
		var img = Image.CreateEmpty( 1024, 1, false, Image.Format.Rgbf );
		for ( var i = 0; i < 1024; i++ ) {
			// Dividing by 1023 maps the last entry to exactly 1.0.
			var x = i / 1023f;
			var lin = x <= 0.04045f ? x / 12.92f : MathF.Pow( ( x + 0.055f ) / 1.055f, 2.4f );
			// Example: input 0.5 decodes to about 0.214; gamma 1 leaves 0.214, gamma 2.2 gives
			// about 0.50.
			var y = MathF.Pow( lin, 1f / gamma );
			img.SetPixel( i, 0, new Color( y, y, y, 1f ) );
		}
		var tex = ImageTexture.CreateFromImage( img );
		_gammaCache = ( gamma, tex );
		return tex;
	}
}
