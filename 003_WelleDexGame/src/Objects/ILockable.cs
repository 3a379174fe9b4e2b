/*
 * Lock state: locked flag, key requirement and tag, unlock and lock DCs, and a LockData view.
 */
namespace WelleDex.Game.Objects;

public interface ILockable
{
    bool IsLocked { get; set; }
    bool KeyRequiredFlag { get; set; }
    string LockKeyTag { get; set; }
    int UnlockDC { get; set; }
    int LockDC { get; set; }
    LockData Lock { get; }
}
