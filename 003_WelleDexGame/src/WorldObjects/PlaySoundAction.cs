using WelleDex.Game.Objects;


namespace WelleDex.Game.WorldObjects;


/// <summary>
/// Plays a sound (and optional string reference) attached to the
/// owner.
/// </summary>
public sealed class PlaySoundAction : GameAction
{
    public string Sound = "";
    public int StrRef = -1;

    public override ActionStatus Step(World world, GameObject owner, float dt)
    {
        SoundService.Play(world, owner, Sound, StrRef);
        // The sound plays in a single step, and the action always completes in that step.
        return ActionStatus.Done;
    }
}
