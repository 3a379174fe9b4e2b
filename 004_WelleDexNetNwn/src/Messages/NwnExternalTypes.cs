namespace WelleDex.Net.Nwn.Messages;

/// <summary>
/// External message types referenced by the message definitions.
/// </summary>
public static class NwnExternalTypes
{
    /// <summary>
    /// Game object type.
    /// </summary>
    public enum ObjectType : long
    {
        /// <summary>
        /// Numbering starts at 1 with no zero member, so default(ObjectType) matches no named
        /// value.
        /// </summary>
        Gui = 1,
        Tile = 2,
        Module = 3,
        Area = 4,
        Creature = 5,
        Item = 6,
        Trigger = 7,
        Projectile = 8,
        Placeable = 9,
        Door = 10,
        Areaofeffectobject = 11,
        Waypoint = 12,
        Encounter = 13,
        Store = 14,
        Portal = 15,
        Sound = 16,
    }

    /// <summary>
    /// Platform type for a remote peer (OS + CPU architecture).
    /// </summary>
    public enum Platform : long
    {
        /// <summary>
        /// Values are grouped by tens per OS, which leaves gaps. Invalid is zero and therefore the
        /// default.
        /// </summary>
        Invalid = 0,
        WindowsX86 = 1,
        WindowsX64 = 2,
        LinuxX86 = 10,
        LinuxX64 = 11,
        LinuxArm32 = 12,
        LinuxArm64 = 13,
        MacX86 = 20,
        MacX64 = 21,
        MacArm64 = 22,
        Ios = 30,
        AndroidArm32 = 40,
        AndroidArm64 = 41,
        AndroidX64 = 42,
        NintendoSwitch = 50,
        MicrosoftXboxone = 60,
        SonyPs4 = 70,
    }
}
