/*
 * Trap state: trapped flag, base type, detect and disarm DCs, and a TrapData view.
 */
namespace WelleDex.Game.Objects;

public interface ITrappable
{
    bool IsTrapped { get; set; }
    int TrapBaseType { get; set; }
    int TrapDetectDCValue { get; set; }
    int TrapDisarmDCValue { get; set; }
    TrapData Trap { get; }
}
