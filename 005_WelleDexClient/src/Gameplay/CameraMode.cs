/*
 * Camera behaviours to choose from: chase, top-down or driving view.
 */
namespace WelleDex.Client.Gameplay;

public enum CameraMode
{
	Chase,
	TopDown,
	Driving,
}
