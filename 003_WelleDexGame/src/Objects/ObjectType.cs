/*
 * Flags enum with one bit per object kind, so kinds combine into masks; Invalid is 0 and 512 to
 * 2048 are unused.
 */
namespace WelleDex.Game.Objects;

[Flags]
public enum ObjectType
{
    Invalid = 0,
    Creature = 1,
    Item = 2,
    Trigger = 4,
    Door = 8,
    AreaOfEffect = 16,
    Waypoint = 32,
    Placeable = 64,
    Store = 128,
    Encounter = 256,
    Area = 4096,
    Module = 8192,
    Sound = 16384,
}
