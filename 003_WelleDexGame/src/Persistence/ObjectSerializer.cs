using System;
using System.IO;
using System.Linq;
using System.Numerics;
using WelleDex.Aurora.Formats;
using WelleDex.Game.Areas;
using WelleDex.Game.Nwnx;
using WelleDex.Game.Objects;
using WelleDex.Game.Rules;
using WelleDex.Game.WorldObjects;

namespace WelleDex.Game.Persistence;

/// <summary>
/// Converts game objects into NWN-format GFF structures, the file body of an
/// INVENTORY.res entry (.uti, .utc, .utp, .utd, .utw, .utt, .utm, .ute, .uts or .caf).
/// The reverse reads an entry's bytes back into the object.
///
/// Items, creatures, placeables, doors, sounds and encounters are written from a copy
/// of the object's template with every value rewritten from the runtime model, so
/// anything the runtime model doesn't capture survives verbatim.
/// </summary>
public static partial class ObjectSerializer
{
    /// <summary>
    /// Struct type every top-level struct written here carries; list entries and sub-structs use
    /// their own numbers.
    /// </summary>
    private const uint RootStruct = uint.MaxValue;

    /// <summary>Has a GFF representation; what an IndexedForms section may contain.</summary>
    public static bool CanSerialize(GameObject o) => o is Item or Creature or Placeable
        or Door or Waypoint or Trigger or Store or Encounter or Sound or Area;

    /// <summary>Serializable and stored as an instance of its own; areas aren't instanced.</summary>
    public static bool CanStore(GameObject o) => CanSerialize(o) && o is not Area;

    /// <summary>The INVENTORY file-type field of the object's own file; "" for a type with none.</summary>
    public static string FileType(GameObject o) => o switch
    {
        Item => "UTI ",
        Creature c => c.IsPC ? "BIC " : "UTC ",
        Placeable => "UTP ",
        Door => "UTD ",
        Waypoint => "UTW ",
        Trigger => "UTT ",
        Store => "UTM ",
        Encounter => "UTE ",
        Sound => "UTS ",
        Area => "CAF ",
        _ => "",
    };

    /// <summary>An item always carries its object state; other objects only when
    /// <paramref name="saveObjectState"/> asks for it.</summary>
    public static GffStruct? Serialize(World world, GameObject o, bool saveObjectState = false)
    {
        // A type outside CanSerialize gives null here, so ToBytes never reaches FileType's ""
        // case.
        GffStruct? s = o switch
        {
            Item it => ItemGff(world, it, RootStruct, true),
            Creature c => CreatureGff(world, c, RootStruct, c.IsPC, true),
            Placeable p => PlaceableGff(world, p, true),
            Door d => DoorGff(world, d),
            Waypoint w => WaypointGff(world, w),
            Trigger tr => TriggerGff(world, tr),
            Store st => StoreGff(world, st),
            Encounter e => EncounterGff(world, e),
            Sound snd => SoundGff(world, snd),
            Area a => AreaCaf(world, a),
            _ => null,
        };
        // Areas skip the object-state step: their locals travel in the GIT that AreaCaf builds.
        if (s == null || o is Area) return s;
        // Items always carry object state. Other objects have it stripped from the template copy,
        // so state cloned from the template is not saved as their own.
        if (o is Item || saveObjectState) ObjectStateGff.Write(world, o, s);
        else ObjectStateGff.Strip(s);
        return s;
    }

    public static byte[]? ToBytes(World world, GameObject o, bool saveObjectState = false)
    {
        GffStruct? s = Serialize(world, o, saveObjectState);
        // Null passes straight through, so an unserializable object yields no bytes rather than an
        // empty file.
        return s == null ? null : Gff.Write(s, FileType(o));
    }

    /// <summary>Builds the object (registered with the world) from its saved bytes;
    /// null for data that doesn't read as a GFF file.</summary>
    public static GameObject? FromBytes(World world, byte[] data, Location at, GameObject? owner, bool loadObjectState = false)
    {
        if (data.Length < 56) return null;              // smaller than a valid file's headers
        GffStruct head;
        string type;
        // Only these three exceptions mean the data isn't a readable GFF and give null; any other
        // exception propagates.
        try { head = Gff.Read(data, out type); }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or InvalidDataException) { return null; }
        return Deserialize(world, head, type, at, owner, loadObjectState, false);
    }

    /// <summary>
    /// Builds the object a GFF body describes, by the file type it was stored under ("UTI ",
    /// "UTC ", "BIC ", "UTP ", "UTD ", "UTW ", "UTT ", "UTM ", "UTE ", "UTS " or "CAF "): an item
    /// goes to <paramref name="owner"/> when one takes it, anything else is placed at
    /// <paramref name="at"/>. A <paramref name="limbo"/> load keeps an object that has no area.
    /// The reverse of <see cref="Serialize"/>: an item always reads its object state back, other
    /// objects only when <paramref name="loadObjectState"/> asks for it. Null for an unknown type
    /// or an object that cannot be placed.
    /// </summary>
    public static GameObject? Deserialize(World world, GffStruct head, string type, Location at, GameObject? owner,
        bool loadObjectState, bool limbo)
    {
        string kind = type.Trim().ToUpperInvariant();
        // Areas carry their locals in the GIT and read their objects' state themselves.
        if (kind == "CAF") return DeserializeArea(world, head);
        GameObject? o = DeserializeObject(world, head, kind, at, owner, loadObjectState, limbo);
        if (o != null && (o is Item || loadObjectState)) ObjectStateGff.Read(world, o, head);
        return o;
    }
}
