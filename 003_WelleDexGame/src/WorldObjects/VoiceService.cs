using System.Runtime.CompilerServices;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Game.Objects;

namespace WelleDex.Game.WorldObjects;

/// <summary>
/// Resolves a creature's soundset to a concrete sound file and a caption — audio/voice-chat
/// section. The client streams the sound and shows the floating text; the server decides
/// <i>which</i> file from <c>voicechat.2da</c> + the creature's soundset.
/// </summary>
public static class VoiceService
{
    /// <summary>Caches parsed soundsets per resource manager; a missing or unreadable file is
    /// cached as none.</summary>
    static readonly ConditionalWeakTable<ResMan, Dictionary<string, SoundSet?>> Cache = [];
    public static SoundSet.Entry Resolve(ResMan resources, int soundset, int slot)
    {
        // The soundset row names the file; the cache is keyed by that name.
        string resref = resources.TwoDA("soundset").Get(soundset, "RESREF");
        // Keyed weakly, so a resource manager's cache goes when it does.
        var perRes = Cache.GetOrCreateValue(resources);
        // The cache is shared across callers, so it is only touched under this lock.
        lock (perRes)
        {
            if (!perRes.TryGetValue(resref, out SoundSet? set))
            {
                // The 2DA row may exist while the file does not, or the file may be broken;
                // either resolves to nothing rather than throwing out of the game loop.
                try
                {
                    byte[]? raw = resources.Read(resref, (ushort)ResType.Ssf);
                    set = raw is null ? null : SoundSet.Read(raw);
                }
                catch (InvalidDataException) { set = null; }
                
                // A missing or bad file is cached as null, so it is not read again.
                perRes[resref] = set;
            }
            // With no set or no such slot, the entry has an empty sound.
            return set?.Get(slot) ?? new("", 0xFFFFFFFF);
        }
    }

    /// <summary>Plays a soundset slot on a creature: the sound goes to the clients and, when
    /// captioned, the slot's line is spoken.</summary>
    public static void Play(World world, Creature creature, int slot, bool caption = true)
    {
        // Only slots 0 to 48 play.
        if (slot is >= 0 and <= 48 && creature.Area is not null && !creature.IsDestroyed)
        {
            var entry = Resolve(world.Resources, creature.SoundSet, slot);
            // With no sound file the caption is still spoken.
            if (entry.Sound.Length != 0)
                world.Output?.Notify("voice-chat", creature, new { Slot = slot, SoundSet = creature.SoundSet, Sound = entry.Sound });

            string text = world.Resources.Talk.Get(entry.StringRef);
            if (caption && text.Length != 0) world.Output?.Speak(creature, text, 0);
        }
    }
}
