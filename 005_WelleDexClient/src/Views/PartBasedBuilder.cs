using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using WelleDex.Content;
using WelleDex.Aurora.Models;
using WelleDex.Client.Rendering;
using WelleDex.Net;

namespace WelleDex.Client.Views;

public static class PartBasedBuilder
{
    /// <summary>
    /// Order matters: index i reads both Appearance.BodyParts[i] and the chest's ArmorParts[i], so
    /// the 19 entries cover indices 0 to 18. ArmorParts[19] is the robe, and GroundItem reads index
    /// 2 as the chest.
    /// </summary>
    private static readonly (string Dir, string Bone)[] Parts =
    [
        ("head", "head_g"), ("neck", "neck_g"), ("chest", "torso_g"), ("pelvis", "pelvis_g"), ("belt", "belt_g"),
        ("shor", "Rshoulder_g"), ("shol", "Lshoulder_g"), ("bicepr", "Rbicep_g"), ("bicepl", "Lbicep_g"),
        ("forer", "rforearm_g"), ("forel", "lforearm_g"), ("handr", "rhand_g"), ("handl", "lhand_g"),
        ("legr", "rthigh_g"), ("legl", "lthigh_g"), ("shinr", "rshin_g"), ("shinl", "lshin_g"),
        ("footr", "rfoot_g"), ("footl", "lfoot_g"),
    ];

    /// <summary>
    /// Slots are bit flags and are tested against hiddenEquipmentSlots with a bitwise AND.
    /// </summary>
    private const int SlotHead = 0x0001, SlotChest = 0x0002;
    private const int SlotCloak = 0x0040;
    // Hand slots: the right hand and the left hand.
    public const int SlotRight = 0x0010, SlotLeft = 0x0020;

    // The model shown when nothing else fits an item on the ground: the bag.
    public const string DefaultGroundModel = "it_bag";

    /// <summary>
    /// Returns null when the appearance row has no race, or when neither the phenotype's body model
    /// nor phenotype 0 exists.
    /// </summary>
    public static ModelData Build(Appearance a, ClientContent content, int hiddenEquipmentSlots = 0)
    {
        var appearance2da = content.Resources.TwoDA("appearance");
        string race = appearance2da.Get(a.Type, "RACE").ToLowerInvariant();
        if (race.Length == 0)
        {
            return null;
        }
        // Example: gender 1, race "h", phenotype 2 gives "pfh2". Any gender other than 1 uses 'm'.
        string prefix = "p" + (a.Gender == 1 ? 'f' : 'm') + race + a.Phenotype;
        var model = content.Models.Get(prefix) ?? content.Models.Get("p" + (a.Gender == 1 ? 'f' : 'm') + race + "0");
        if (model is null)
        {
            return null;
        }
        // The prefix is taken from the model actually found, so a phenotype-0 fallback also picks
        // phenotype-0 part models.
        prefix = model.Name.ToLowerInvariant();

        var tinter = content.Tinter;
        // Only the body's skeleton is kept. Its own meshes are dropped, and every visible mesh
        // comes from the parts attached below.
        var result = PltTinter.ShallowCopy(model);
        foreach (var part in result.Parts)
        {
            part.Mesh = null;
        }
        // Fewer than four creature colours are replaced by four zeros.
        byte[] creatureColors = a.Colors.Length >= 4 ? a.Colors : new byte[4];
        var chest = a.Equipment.FirstOrDefault(e => e.Slot == SlotChest);
        byte[] layers = Layers(creatureColors, chest?.Colors);

        // A helm replaces the head: if one carries a model, the bare one goes, otherwise it keeps it.
        var hidden = new HashSet<string>();
        // A helm in a hidden slot leaves the bare head in place.
        var head = a.Equipment.FirstOrDefault(e => e.Slot == SlotHead && (e.Slot & hiddenEquipmentSlots) == 0);
        if (head is not null)
        {
            string itemClass = content.Resources.TwoDA("baseitems").Get(head.BaseItem, "ItemClass").ToLowerInvariant();
            // With no model parts, variant 1 is used; e.g. class "helm", variant 3 looks for
            // "helm_003".
            int variant = head.ModelParts.Length > 0 ? head.ModelParts[0] : 1;
            if (content.Models.Get($"{itemClass}_{variant:000}") is not null)
            {
                hidden.Add("head");
            }
        }

        // A robe covers parts of the body; the parts it hides are left out.
        int robe = chest is not null && chest.ArmorParts.Length > 19 ? chest.ArmorParts[19] : 0;
        if (robe > 0)
        {
            var parts2da = content.Resources.TwoDA("parts_robe");
            foreach (var (dir, _) in Parts)
            {
                // The column is built from the part's name, e.g. "chest" reads HIDECHEST; a
                // non-zero value hides the part.
                if (parts2da.GetInt(robe, $"HIDE{dir.ToUpperInvariant()}") != 0)
                {
                    hidden.Add(dir);
                }
            }
            var robeModel = content.Models.Get($"{prefix}_robe{robe:000}");
            if (robeModel is not null)
            {
                AttachSkinned(result, robeModel, tinter, layers, $"{prefix}_robe{robe:000}");
            }
        }
        for (int i = 0; i < Parts.Length; i++)
        {
            var (dir, bone) = Parts[i];
            if (hidden.Contains(dir))
            {
                continue;
            }
            int variant = i < a.BodyParts.Length ? a.BodyParts[i] : 1;
            // An armour part overrides the body part, except on the head (index 0), with no chest,
            // past the chest's array, or where the armour part is 0. A result of 0 leaves the part
            // out.
            int item = i == 0 || chest is null || i >= chest.ArmorParts.Length || chest.ArmorParts[i] == 0
                ? variant : chest.ArmorParts[i];
            if (item == 0)
            {
                continue;
            }
            string partModel = $"{prefix}_{dir}{item:000}";
            // A missing variant falls back to the part's first one.
            var part = content.Models.Get(partModel);
            // Variant 001 is tried only when a different variant was asked for and is missing.
            if (part is null && item != 1 && content.Models.Get($"{prefix}_{dir}001") is { } baseModel)
            {
                partModel = $"{prefix}_{dir}001";
                part = baseModel;
            }
            if (part is null)
            {
                continue;
            }
            // The head gets the creature's colours only, never the chest item's.
            byte[] partLayers = i == 0 ? Layers(creatureColors, null) : layers;
            AttachRigid(result, part, bone, tinter, partLayers, partModel, texture: PartTexture(partModel, tinter));
        }

        // Wings and tail, on their own bones, when the body model has them.
        foreach (var (table, id, bone) in new[] { ("wingmodel", a.Wings, "wings"), ("tailmodel", a.Tail, "tail") })
        {
            if (id <= 0)
            {
                continue;
            }
            string resref = content.Resources.TwoDA(table).Get(id, "MODEL");
            var mdl = content.Models.Get(resref);
            // Without the bone on the body, the wing or tail would land on the root, so it is left
            // out.
            if (mdl is not null && result.FindPart(bone) >= 0)
            {
                AttachRigid(result, mdl, bone, tinter, Layers(creatureColors, null), resref);
            }
        }
        // Held items, the helm and the cloak, unless their slot is hidden.
        foreach (var item in a.Equipment)
        {
            if ((item.Slot & hiddenEquipmentSlots) != 0)
            {
                continue;
            }
            switch (item.Slot)
            {
                case SlotRight:
                case SlotLeft:
                    AttachHeld(result, item, content, creatureColors);
                    break;
                case SlotHead:
                    // The helm's scale comes from the appearance row's gender column, defaulting
                    // to 1.
                    AttachItem(result, item, content, "head_g", creatureColors, appearance2da.GetFloat(a.Type, a.Gender == 1 ? "HELMET_SCALE_F" : "HELMET_SCALE_M", 1f));
                    break;
                case SlotCloak:
                    int cloak = item.ModelParts.Length > 0 ? item.ModelParts[0] : 1;
                    var cloakModel = content.Models.Get($"{prefix}_cloak_{cloak:000}");
                    if (cloakModel is not null)
                    {
                        AttachSkinned(result, cloakModel, tinter, Layers(creatureColors, item.Colors), $"{prefix}_cloak_{cloak:000}");
                    }
                    break;
            }
        }
        return result;
    }

    // A shield goes on the off-hand arm, every other right/left hand item in the hand.
    private static bool IsShield(int baseItem, ClientContent content)
        => content.Resources.TwoDA("baseitems").GetInt(baseItem, "BaseAC", 0) > 0;

    // Adds the items a creature holds to an already built model.
    public static ModelData WithHeldItems(ModelData model, Appearance a, ClientContent content, int hiddenEquipmentSlots = 0)
    {
        // Returns the same instance when nothing is held; otherwise held items go onto a shallow
        // copy.
        var held = a.Equipment.Where(e => e.Slot is SlotRight or SlotLeft && (e.Slot & hiddenEquipmentSlots) == 0).ToList();
        if (held.Count == 0)
        {
            return model;
        }
        var result = PltTinter.ShallowCopy(model);
        byte[] creatureColors = a.Colors.Length >= 4 ? a.Colors : new byte[4];
        foreach (var item in held)
        {
            AttachHeld(result, item, content, creatureColors);
        }
        return result;
    }

    // An item a hand holds: the right hand, the left forearm for a shield, otherwise the left hand.
    private static void AttachHeld(ModelData model, ItemVisual item, ClientContent content, byte[] creatureColors)
        => AttachItem(model, item, content,
            item.Slot == SlotRight ? "rhand" : IsShield(item.BaseItem, content) ? "lforearm" : "lhand",
            creatureColors);

    // The part's own texture when it is a palette; otherwise the same name with the `h0` prefix,
    // when that one is a palette; otherwise none.
    public static string PartTexture(string partModel, PltTinter tinter)
        => tinter.IsPalette(partModel) ? partModel :
           partModel.IndexOf('_') is 4 && partModel[0] is 'P' or 'p'
           && tinter.IsPalette(partModel.Substring(0, 2) + "h0" + partModel.Substring(4)) ? partModel.Substring(0, 2) + "h0" + partModel.Substring(4) : null;

    // A part's emitter with the item's `equip` clip applied: the clip's keys, sampled at its end,
    // override the emitter's own settings. Without such keys the emitter stays as it is.
    private static EmitterData Equipped(ModelData item, ModelPart part)
    {
        var emitter = part.Emitter;
        if (emitter is null)
        {
            return null;
        }
        if (!item.Animations.TryGetValue("equip", out var equip) || !equip.Tracks.TryGetValue(part.Name, out var track)
            || track.EmitterKeys.Count == 0)
        {
            return emitter;
        }
        var equipped = emitter.Clone();
        foreach (var (param, keys) in track.EmitterKeys)
        {
            // Sampled at the clip's length, so the emitter takes the clip's final values. At most
            // three components are set.
            for (int i = 0; i < keys.Width && i < 3; i++)
            {
                equipped.Set(param, keys.Sample(equip.Length, i), i);
            }
        }
        return equipped;
    }

    // One place for the layer map: layers 0/1 and 8/9 are the creature's, layers 2-7 the item's.
    public static byte[] Layers(byte[] creature, byte[] item)
    {
        static byte At(byte[] colors, int i) => colors is not null && i < colors.Length ? colors[i] : (byte)0;
        // The result always holds 10 bytes, and missing entries read as 0. Example: item colours
        // [a,b,c,d,e,f] give layers 2 to 7 as e,f,a,b,c,d.
        return [creature.Length > 0 ? creature[0] : (byte)0, creature.Length > 1 ? creature[1] : (byte)0,
                At(item, 4), At(item, 5), At(item, 0), At(item, 1), At(item, 2), At(item, 3),
                creature.Length > 2 ? creature[2] : (byte)0, creature.Length > 3 ? creature[3] : (byte)0];
    }

    /// <summary>
    /// A bone the model lacks resolves to part 0, the root, instead of -1.
    /// </summary>
    private static int Bone(ModelData model, string name)
        => Math.Max(0, model.FindPart(name));

    // A rigid part worn by a creature: its meshes and emitters hang from the bone, each at its rest transform.
    // scale shrinks the part's geometry and offsets.
    private static void AttachRigid(ModelData model, ModelData part, string bone,
        PltTinter tinter, byte[] layers, string fallbackTexture, string texture = null, bool equipped = false,
        float scale = 1f)
    {
        int parent = Bone(model, bone);
        // Global rest transforms flatten the part's hierarchy: every kept node hangs directly from
        // the bone, so skipped nodes still pass on their offsets.
        var globals = part.RestGlobals();
        for (int i = 0; i < part.Parts.Count; i++)
        {
            var node = part.Parts[i];
            if (node.Mesh is null && node.Emitter is null)
            {
                continue;
            }
            // Any scale in the transform is dropped here; the scale argument is applied to
            // vertices and positions instead.
            Matrix4x4.Decompose(globals[i], out _, out var rotation, out var position);
            var mesh = node.Mesh?.Clone();
            if (mesh is not null)
            {
                if (scale != 1f)
                {
                    mesh.Vertices = [.. mesh.Vertices.Select(v => v * scale)];
                }
                // A texture the tinter cannot find gives way to the given one, its name kept as the bitmap;
                // a palette texture is replaced by the given one as well.
                if (texture is not null && tinter.IsMissing(mesh.Texture))
                {
                    // An empty texture name is not copied into the bitmap.
                    if (mesh.Texture.Length > 0)
                    {
                        mesh.Bitmap = mesh.Texture;
                    }
                    mesh.Texture = texture;
                }
                else if (texture is not null && tinter.IsPalette(mesh.Texture))
                {
                    mesh.Texture = texture;
                }
                Texture(mesh, tinter, layers, fallbackTexture);
            }
            var emitter = equipped ? Equipped(part, node) : node.Emitter;
            model.Parts.Add(new ModelPart
            {
                Name = node.Name, Parent = parent,
                Position = position * scale, Rotation = rotation,
                Mesh = mesh, Emitter = emitter
            });
        }
    }

    // A skinned part keeps its model's node order, so one table maps names to the creature's parts.
    private static void AttachSkinned(ModelData model, ModelData part, PltTinter tinter, byte[] layers, string fallbackTexture)
    {
        var boneParts = new int[part.Parts.Count];
        for (int i = 0; i < part.Parts.Count; i++)
        {
            boneParts[i] = model.FindPart(part.Parts[i].Name);       // -1 where the creature has no such part
        }
        var globals = part.RestGlobals();
        for (int i = 0; i < part.Parts.Count; i++)
        {
            var node = part.Parts[i];
            // Meshes that do not render, or have no triangles, are not attached.
            if (node.Mesh is not { Render: true } || node.Mesh.Indices.Length == 0)
            {
                continue;
            }
            var mesh = node.Mesh.Clone();
            Texture(mesh, tinter, layers, fallbackTexture);
            if (mesh.IsSkinned)
            {
                // A skinned mesh's bones are remapped from the part's nodes onto the creature's parts.
                var skin = new int[mesh.BoneParts.Length];
                for (int s = 0; s < skin.Length; s++)
                {
                    // Bone indices outside the part's node range become -1, the same as nodes the
                    // creature lacks.
                    skin[s] = mesh.BoneParts[s] >= 0 && mesh.BoneParts[s] < boneParts.Length ? boneParts[mesh.BoneParts[s]] : -1;
                }
                mesh.BoneParts = skin;
                // A skinned mesh hangs from the root at its rest global transform; its bones do
                // the rest.
                Matrix4x4.Decompose(globals[i], out _, out var skinRotation, out var skinPosition);
                model.Parts.Add(new ModelPart
                {
                    Name = node.Name + "_skin", Parent = 0,
                    Position = skinPosition, Rotation = skinRotation,
                    Mesh = mesh
                });
                continue;
            }
            // Any other mesh is placed under a node the creature has.
            var (parent, local) = WorldFx.Logic.PartPlacement.RigidPlace(part, boneParts, globals, i);
            Matrix4x4.Decompose(local, out _, out var placed, out var offset);
            model.Parts.Add(new ModelPart
            {
                Name = node.Name + "_part", Parent = parent,
                Position = offset, Rotation = placed,
                Mesh = mesh
            });
        }
    }

    // An item on a bone: its three pieces for a composite item (ModelType 2), otherwise its one model.
    // A weapon whose model animates its own nodes brings its skeleton and clips along.
    private static void AttachItem(ModelData model, ItemVisual item, ClientContent content, string bone,
        byte[] creatureColors, float scale = 1f)
    {
        var baseItems = content.Resources.TwoDA("baseitems");
        string itemClass = baseItems.Get(item.BaseItem, "ItemClass").ToLowerInvariant();
        int modelType = baseItems.GetInt(item.BaseItem, "ModelType", 0);
        // A base item without an ItemClass shows nothing.
        if (itemClass.Length == 0)
        {
            return;
        }
        byte[] layers = Layers(creatureColors, item.Colors);
        bool weapon = baseItems.GetInt(item.BaseItem, "WeaponType", 0) > 0;
        int Part(int index) => item.ModelParts.Length > index ? item.ModelParts[index] : 1;
        void Attach(ModelData part, string resref, string tag)
        {
            // Only weapons whose clips move their own nodes bring a skeleton; everything else is
            // attached rigid, with its emitters in their equipped state.
            var clips = weapon ? AnimatedClips(part, content) : null;
            if (clips is not null)
            {
                AttachAnimated(model, part, bone, content.Tinter, layers, resref, scale, tag + "_", clips);
                return;
            }
            AttachRigid(model, part, bone, content.Tinter, layers, resref, equipped: true, scale: scale);
        }
        // The tag starts with "R" or "L", and HoldsAnimatedItem tells the hands apart by that
        // first letter only.
        string hand = item.Slot == SlotRight ? "R" : "L";
        // Example: class "sword" with parts [2,1,4] looks for sword_b_002, sword_m_001 and
        // sword_t_004. Each piece that is found is attached.
        if (modelType == 2)
        {
            foreach (var (piece, variant) in new[] { ("b", Part(0)), ("m", Part(1)), ("t", Part(2)) })
            {
                if (content.Models.Get($"{itemClass}_{piece}_{variant:000}") is { } fragment)
                {
                    Attach(fragment, $"{itemClass}_{piece}_{variant:000}", hand + piece);
                }
            }
            return;
        }
        if (content.Models.Get($"{itemClass}_{Part(0):000}") is { } single)
        {
            Attach(single, $"{itemClass}_{Part(0):000}", hand);
        }
    }

    // An item's clips that move at least one of its own nodes; null when none does.
    private static Dictionary<string, ModelAnimation> AnimatedClips(ModelData part, ClientContent content)
    {
        Dictionary<string, ModelAnimation> clips = null;
        foreach (var (name, clip, _) in content.Models.AllAnimations(part))
        {
            // A clip counts only if some track names a node the item itself has and carries
            // rotation or position keys.
            if (clip.Tracks.Any(t => (t.Value.RotationTimes.Length != 0 || t.Value.PositionTimes.Length != 0)
                && part.FindPart(t.Key) >= 0))
            {
                (clips ??= new(StringComparer.OrdinalIgnoreCase))[name] = clip;
            }
        }
        return clips;
    }

    // True when an item in the given hand brought its own skeleton with a default clip.
    public static bool HoldsAnimatedItem(ModelData model, int slot)
        => Rigs.TryGetValue(model, out var rigs) && rigs.Any(r => r.Prefix.StartsWith(slot == SlotRight ? "R" : "L") && r.Clips.ContainsKey("default"));

    // A held item's own skeleton, placed inside the hand: every node transfers under its prefixed
    // name, so the item's clips can drive it.
    private static void AttachAnimated(ModelData model, ModelData part, string bone,
        PltTinter tinter, byte[] layers, string fallbackTexture, float scale, string prefix,
        Dictionary<string, ModelAnimation> clips)
    {
        int parent = Bone(model, bone);
        var parentOf = new int[part.Parts.Count];
        var nodeName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < part.Parts.Count; i++)
        {
            var node = part.Parts[i];
            var mesh = node.Mesh?.Clone();
            if (mesh is not null)
            {
                if (scale != 1f)
                {
                    mesh.Vertices = [.. mesh.Vertices.Select(v => v * scale)];
                }
                Texture(mesh, tinter, layers, fallbackTexture);
            }
            // parentOf is filled in node order, so only an earlier parent can be looked up. A
            // root, or a node whose parent comes later, hangs from the hand bone.
            int parentIndex = node.Parent >= 0 && node.Parent < i ? parentOf[node.Parent] : parent;
            // The prefix keeps the item's node names apart from the creature's and from other
            // items', e.g. "R" + "_" + "blade" gives "R_blade".
            string name = prefix + node.Name;
            model.Parts.Add(new ModelPart
            {
                Name = name, Parent = parentIndex,
                Position = node.Position * scale, Rotation = node.Rotation,
                Mesh = mesh, Emitter = Equipped(part, node)
            });
            parentOf[i] = model.Parts.Count - 1;
            nodeName[node.Name] = name;
        }
        // The rig is stored against this model instance, so WithItemTracks and HoldsAnimatedItem
        // only see items attached to this very model.
        Rigs.GetOrCreateValue(model).Add(new ItemRig(prefix, nodeName, clips, scale));
    }

    // The animation with every attached item's own tracks added: the same clip, or its default one.
    public static ModelAnimation WithItemTracks(ModelData model, string clip, ModelAnimation anim, float positionScale)
    {
        if (!Rigs.TryGetValue(model, out var rigs) || rigs.Count == 0)
        {
            return anim;
        }
        ModelAnimation merged = null;
        foreach (var rig in rigs)
        {
            // An item without the requested clip plays its "default" clip instead. Without either,
            // it adds no tracks.
            if (!rig.Clips.TryGetValue(clip, out var add) && !rig.Clips.TryGetValue("default", out add))
            {
                continue;
            }
            // The merged clip is built only when a rig contributes, so the caller's animation is
            // never modified. Its existing track objects are shared, not copied.
            if (merged is null)
            {
                merged = new() { Name = anim.Name, Length = anim.Length, Transition = anim.Transition, Root = anim.Root };
                merged.Events.AddRange(anim.Events);
                foreach (var (tag, track) in anim.Tracks)
                {
                    merged.Tracks[tag] = track;
                }
            }
            // Item positions follow the scale the item was attached at, relative to the creature's.
            float factor = positionScale > 0 ? rig.Scale / positionScale : 1f;
            foreach (var (clipNode, track) in add.Tracks)
            {
                // Tracks for nodes the item does not have, or with neither rotation nor position
                // keys, add nothing.
                if (!rig.Nodes.TryGetValue(clipNode, out string node) || track.RotationTimes.Length == 0 && track.PositionTimes.Length == 0)
                {
                    continue;
                }
                merged.Tracks[node] = new AnimationTrack
                {
                    RotationTimes = track.RotationTimes, Rotations = track.Rotations,
                    PositionTimes = track.PositionTimes,
                    Positions = factor == 1f ? track.Positions : [.. track.Positions.Select(v => v * factor)]
                };
            }
        }
        // When no rig had a matching clip, the caller gets its own animation back.
        return merged ?? anim;
    }

    private static void Texture(MeshData mesh, PltTinter tinter, byte[] layers, string fallback)
    {
        // An empty texture name takes the fallback. A palette texture that cannot be tinted keeps
        // its palette name.
        if (mesh.Texture.Length == 0)
        {
            mesh.Texture = fallback;
        }
        if (tinter.IsPalette(mesh.Texture))
        {
            var tinted = tinter.Tint(mesh.Texture, layers);
            if (tinted is not null)
            {
                mesh.Texture = tinted;
            }
        }
    }

    // The model an actor's animations come from: the model itself.
    public static ModelData AnimationSource(ModelData model, ClientContent content) => model;

    public const float RotateOnGroundYSign = 1f;

    // Armor on the ground: a half turn about Z.
    public static readonly Quaternion ArmorOnGround = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI);

    // Models for items on the ground: the cloak, and the armor panel with its texture prefix.
    public const string GroundCloak = "gi_cloak01";
    public const string ArmorGroundModel = "gifp";
    public const string GroundArmorPrefix = "pmh0";

    // An item on the ground: its own appearance, laid down the way baseitems.2da says.
    public static ModelData GroundItem(ItemVisual item, ClientContent content)
    {
        // Unlike held items, a zero or negative model part also reads as 1 here.
        int Part(int index) => item.ModelParts.Length > index && item.ModelParts[index] > 0 ? item.ModelParts[index] : 1;
        var baseItems = content.Resources.TwoDA("baseitems");
        int type = item.BaseItem;
        string itemClass = baseItems.Get(type, "ItemClass").ToLowerInvariant();
        int modelType = baseItems.GetInt(type, "ModelType");
        var tinter = content.Tinter;
        byte[] colors = Layers(new byte[4], item.Colors);
        var result = new ModelData { Name = "grounditem", Classification = ModelClassification.Other };
        // Part 0 is the root that Pose rotates and lifts; everything else hangs from it.
        result.Parts.Add(new ModelPart { Name = "grounditem" });
        bool laid = false;

        // Armor: the panel model's torso mesh, wearing the chest texture of the armor's chest part.
        if (modelType == 3)
        {
            // Armour part 2 is the chest; e.g. 5 gives "pmh0_chest005".
            int chest = item.ArmorParts.Length > 2 && item.ArmorParts[2] > 0 ? item.ArmorParts[2] : 1;
            string texture = $"{GroundArmorPrefix}_chest{chest:000}";
            if (content.Models.Get(ArmorGroundModel) is { } panels)
            {
                int panel = panels.FindPart("torso_g");
                if (panel >= 0 && panels.Parts[panel].Mesh is { } mesh)
                {
                    mesh = mesh.Clone();
                    mesh.Texture = PartTexture(texture, tinter) ?? texture;
                    // The panel's own UVs are replaced so the chest texture covers the whole torso
                    // mesh.
                    mesh.Uvs = PanelUvs(mesh.Vertices);
                    Texture(mesh, tinter, ArmorLayers(item), texture);
                    result.Parts.Add(new ModelPart { Name = "torso_g", Parent = 0, Rotation = ArmorOnGround, Mesh = mesh });
                    laid = true;
                }
            }
        }
        // The cloak's ground model, a composite item's pieces, or the item's single model.
        else if (itemClass == "cloak")
        {
            if (content.Models.Get(GroundCloak) is { } cloak)
            {
                AttachRigid(result, cloak, "grounditem", tinter, colors, GroundCloak);
                laid = true;
            }
        }
        else if (modelType == 2)
        {
            foreach (var (side, part) in new[] { ("b", Part(0)), ("m", Part(1)), ("t", Part(2)) })
            {
                if (itemClass.Length > 0 && content.Models.Get($"{itemClass}_{side}_{part:000}") is { } fragment)
                {
                    AttachRigid(result, fragment, "grounditem", tinter, colors, $"{itemClass}_{side}_{part:000}");
                    laid = true;
                }
            }
        }
        else if (itemClass.Length > 0 && content.Models.Get($"{itemClass}_{Part(0):000}") is { } single)
        {
            AttachRigid(result, single, "grounditem", tinter, colors, $"{itemClass}_{Part(0):000}");
            laid = true;
        }

        // Nothing fitted: the class's default model from the baseitem row, then the bag
        // when even that one is missing.
        if (!laid)
        {
            string model = baseItems.Get(type, "DefaultModel");
            var found = model.Length > 0 ? content.Models.Get(model) : null;
            found ??= content.Models.Get(DefaultGroundModel);
            if (found is null)
            {
                return null;
            }
            AttachRigid(result, found, "grounditem", tinter, colors, found.Name);
            // A bag is never rotated by RotateOnGround, but a class's default model is.
            laid = !found.Name.Equals(DefaultGroundModel, StringComparison.OrdinalIgnoreCase);
        }
        Pose(result, laid ? baseItems.GetInt(type, "RotateOnGround") : 0);
        return result;
    }

    // The armor's own colours over empty creature layers.
    private static byte[] ArmorLayers(ItemVisual item)
        => Layers(new byte[4], item.Colors);

    // RotateOnGround: 1 turns the item a quarter about Y, 2 a quarter about X; any other value
    // leaves it as it is.
    public static Quaternion GroundRotation(int rotateOnGround) => rotateOnGround switch
    {
        1 => Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2f),
        2 => Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI / 2f),
        _ => Quaternion.Identity,
    };

    // UVs spanning the whole texture, computed from the vertices' extent in X and Y.
    private static Vector2[] PanelUvs(Vector3[] vertices)
    {
        float minX = vertices.Min(v => v.X), maxX = vertices.Max(v => v.X);
        float minY = vertices.Min(v => v.Y), maxY = vertices.Max(v => v.Y);
        // Example: X from -1 to 1 puts a vertex at X 0 on U 0.5. A flat axis maps every vertex to
        // 0 instead of dividing by zero.
        return [.. vertices.Select(v => new Vector2(
            (v.X - minX) / MathF.Max(maxX - minX, 0.0001f), (v.Y - minY) / MathF.Max(maxY - minY, 0.0001f)))];
    }

    private static void Pose(ModelData model, int rotateOnGround)
    {
        var rotation = GroundRotation(rotateOnGround);
        model.Parts[0].Rotation = rotation;
        // The lie turns about the model's own origin; the floor gets the lowest point back.
        model.Parts[0].Position = Vector3.Zero;
        // Globals are taken after the root's rotation is set, so the lowest point is measured as
        // the item lies.
        var globals = model.RestGlobals();
        float lowest = float.MaxValue;
        for (int i = 0; i < model.Parts.Count; i++)
        {
            var mesh = model.Parts[i].Mesh;
            // Only rendered meshes decide the height above the floor.
            if (mesh is { Render: true })
            {
                foreach (var vertex in mesh.Vertices)
                {
                    lowest = MathF.Min(lowest, Vector3.Transform(vertex, globals[i]).Z);
                }
            }
        }
        // With no rendered vertex the root stays at the origin.
        if (lowest != float.MaxValue)
        {
            // Example: a lowest point at Z -0.3 lifts the item by 0.3, so it rests on Z 0.
            model.Parts[0].Position = new Vector3(0, 0, -lowest);
        }
    }

    // A held item's own skeleton: its node names on the creature, its clips and the scale it was attached at.
    private sealed record ItemRig(string Prefix, Dictionary<string, string> Nodes, Dictionary<string, ModelAnimation> Clips, float Scale);
    /// <summary>
    /// A weak table: an entry does not keep its model alive, and a model without attached animated
    /// items has no entry.
    /// </summary>
    private static readonly ConditionalWeakTable<ModelData, List<ItemRig>> Rigs = new();
}
