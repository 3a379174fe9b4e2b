using System.Numerics;

namespace WelleDex.Client.Views.WorldFx.Logic;

// One animated object's pose: scale, rotation, translation and animation speed.
public readonly record struct VisualPose(
	float Scale,
	float RotateX, float RotateY, float RotateZ,
	float TranslateX, float TranslateY, float TranslateZ,
	float AnimationSpeed = 1f ) {

	/// <summary>
	/// Uses the default AnimationSpeed of 1.
	/// </summary>
	public static readonly VisualPose Identity = new( 1f, 0f, 0f, 0f, 0f, 0f, 0f );

	/// <summary>
	/// AnimationSpeed is ignored here, so a pose that only changes speed still counts as identity.
	/// Comparisons are exact.
	/// </summary>
	public bool IsIdentity => Scale == 1f && RotateX == 0f && RotateY == 0f && RotateZ == 0f
		&& TranslateX == 0f && TranslateY == 0f && TranslateZ == 0f;

	// Rotations are degrees, euler angles XYZ: scale, then rotate X, Y, Z, then translate.
	public Matrix4x4 Matrix() =>
		Matrix4x4.CreateScale( Scale )
		* Matrix4x4.CreateRotationX( RotateX * float.Pi / 180f )
		* Matrix4x4.CreateRotationY( RotateY * float.Pi / 180f )
		* Matrix4x4.CreateRotationZ( RotateZ * float.Pi / 180f )
		* Matrix4x4.CreateTranslation( TranslateX, TranslateY, TranslateZ );
}
