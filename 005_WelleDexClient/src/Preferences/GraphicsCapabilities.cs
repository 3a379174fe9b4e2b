/*
 * Option sets for graphics settings: window, shadows, filtering, anti-aliasing, upscaling and
 * MSAA, plus eight compass directions clockwise from N.
 */
using Godot;

namespace WelleDex.Client.Preferences;

public enum WindowMode { Windowed, Borderless, Fullscreen }

public enum ShadowQuality { Off, Low, Medium, High, Ultra }

public enum TextureFiltering { Bilinear, Aniso2, Aniso4, Aniso8, Aniso16 }

public enum PostAntiAlias { Off, Fxaa, Smaa, Taa }

public enum Upscaler { Bilinear, Fsr1, Fsr2 }

public enum Msaa { Off, X2, X4, X8 }

public enum RadialDirection { N, NE, E, SE, S, SW, W, NW }
