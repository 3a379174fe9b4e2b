namespace WelleDex.Game;

/// <summary>Per-frame simulation step.</summary>
public interface IWorldSystem
{
    /// <summary>
    /// Called once per frame with the elapsed time.
    /// </summary>
    void Step(float dt);
    /// <summary>Steps run in ascending order. Default 0.</summary>
    public int Order => 0;
}
