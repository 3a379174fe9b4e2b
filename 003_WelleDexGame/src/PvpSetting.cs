/*
 * Three PvpSetting levels, None, Party and Full, numbered 0 to 2.
 */
namespace WelleDex.Game;

public enum PvpSetting
{
    None = 0,
    Party = 1,
    Full = 2,
}
