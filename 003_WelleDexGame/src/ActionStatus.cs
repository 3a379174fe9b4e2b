/*
 * Three outcomes for an action: in progress, done or failed.
 */
namespace WelleDex.Game;

public enum ActionStatus
{
    InProgress = 0,
    Done = 1,
    Failed = 2,
}
