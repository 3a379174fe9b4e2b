/*
 * Presents a networked creature as a skinned Godot model. Build reads appearance.2da to choose
 * between a part-based body and a single tinted model, builds a skeleton and animation library
 * from the model's clips, lays weapon-stance overlays over the idle, walk and run clips, and hands
 * the result to a CreatureAnimator. Server input arrives through ApplyUpdate, PlayAnimation and
 * Bump, and _Process turns it into the animator's ground speed and drive mode each frame. Rebuild
 * swaps the body for a new appearance, carrying over the running action and any effect
 * attachments, and waits while an equipment-draw clip has not yet reached its draw_weapon moment.
 * A drink clip shows a bottle in the right hand for one clip length, and clip events drive
 * footstep sounds and per-clip hit times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using WelleDex.Aurora.Formats;
using WelleDex.Client.Anim;
using WelleDex.Client.Audio;
using WelleDex.Client.Gameplay;
using WelleDex.Client.Gameplay.Logic;
using WelleDex.Client.Rendering;
using WelleDex.Content;
using WelleDex.Game.Combat;
using WelleDex.Net;

namespace WelleDex.Client.Views;

/// <summary>
/// A PC or creature: a skinned model driven by a creature animator.
/// </summary>
public partial class CreatureView : ObjectView
{
    /// <summary>The object a bump keeps turning towards while it plays.</summary>
    private ObjectView _bumpFace;
    /// <summary>
    /// Interpolates the creature's position while a bump plays; while it is Active, UpdatePosition
    /// takes the position from it instead of the base tween.
    /// </summary>
    private readonly BumpMotion _bump = new();

    // Look slots for a held (frozen) and a petrified creature.
    private const long HeldLook = long.MinValue + 101;
    /// <summary>
    /// Two distinct keys, so SetEffectLook can add or clear the held look and the petrified look
    /// independently; ApplyConditions passes null to clear one.
    /// </summary>
    private const long PetrifiedLook = long.MinValue + 102;
    /// <summary>
    /// The set of down flags last applied to the animator and effect looks; ApplyConditions
    /// compares each new set with it so that unchanged flags cost nothing.
    /// </summary>
    private ObjectFlags _shownConditions;
    /// <summary>
    /// False until conditions are first applied; the first application always snaps into place, and
    /// Build resets this because every new animator starts with no down pose.
    /// </summary>
    private bool _conditionsShown;

    /// <summary>
    /// The spawn message this view was created from. Rebuild writes the new appearance into it and
    /// builds from it again, and while it is null Rebuild does nothing.
    /// </summary>
    private SpawnMessage _spawn;
    /// <summary>
    /// Clip, root bone and transition of the left-hand arm pose chosen by HoldPose; null means no
    /// held pose.
    /// </summary>
    private (string Clip, string Root, float Transition)? _heldPose;
    private const string TorchPose = "torchl";
    /// <summary>
    /// The equipment slot number compared with ItemVisual.Slot to find the left-hand item.
    /// </summary>
    private const int SlotLeft = 32;
    /// <summary>
    /// Content passed to the most recent Build; ApplyConditions and ShowDrinkBottle read textures,
    /// 2DA rows and models from it later.
    /// </summary>
    private ClientContent _presentationContent;

    /// <summary>The creature's size category as a letter, read from its
    /// appearance.2da row at load.</summary>
    public string SizeLetter { get; private set; } = "M";

    /// <summary>Starts a bump from its JSON description: the start and end points,
    /// the facing, and optionally an object to keep facing and a facing for the
    /// clip choice.</summary>
    public void Bump(string json, Func<uint, ObjectView> find)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // The document is disposed when the method returns, so every value is read out of it
        // before then.
        JsonElement root = document.RootElement;
        // Each point is a JSON array of three numbers; a missing property makes GetProperty throw.
        System.Numerics.Vector3 from = ReadVector(root.GetProperty("from"));
        System.Numerics.Vector3 to = ReadVector(root.GetProperty("to"));
        float facing = root.GetProperty("facing").GetSingle();
        // The face id is resolved through find; if find returns null, UpdatePosition leaves the
        // facing alone during the bump.
        _bumpFace = root.TryGetProperty("face", out JsonElement face) ? find(face.GetUInt32()) : null;
        // The clip is chosen from the displacement and a facing. clipFacing lets that choice use a
        // different facing from the one the creature ends with.
        string clip = BumpMotion.Clip(
            to - from,
            root.TryGetProperty("clipFacing", out JsonElement clipFacing) ? clipFacing.GetSingle() : facing
        );
        // Without an animator there is no clip length, so the motion lasts a fixed 0.5 seconds.
        float duration = Animator?.BeginBump(clip) ?? 0.5f;
        // Begin is handed the position currently shown as well as from and to, converted from
        // Godot's vector type.
        _bump.Begin(new System.Numerics.Vector3(Position.X, Position.Y, Position.Z), from, to, duration);
        // The destination and facing become the targets, so that after the bump ends the base
        // tween holds the creature there.
        TargetPosition = Rendering.Convert.V(to);
        TargetFacing = facing;
    }

    /// <summary>
    /// Reads elements 0, 1 and 2 as floats. Extra elements are ignored; fewer than three throws.
    /// </summary>
    internal static System.Numerics.Vector3 ReadVector(JsonElement element) =>
        new(element[0].GetSingle(), element[1].GetSingle(), element[2].GetSingle());

    /// <summary>Keeps a running bump only while the update agrees with its
    /// destination and the creature is alive.</summary>
    private void ReconcileBump(UpdateMessage update)
    {
        // With no bump running there is nothing to reconcile.
        if (!_bump.Active)
            return;
        // The bump keeps playing only while the update lies within 0.001 units of its destination
        // (a squared distance below 1e-6) and is not dead. Anything else cancels it and ends the
        // bump clip, for example an update 0.5 units away, or a dead flag.
        if (
            System.Numerics.Vector3.DistanceSquared(update.Position, _bump.Destination) < 1e-6f
            && (update.Flags & ObjectFlags.Dead) == 0
        )
            return;
        _bump.Cancel();
        Animator?.EndBump();
    }

    private void ApplyConditions(bool immediate)
    {
        // Dead or dying clears every condition, so the death pose is never replaced by a stunned
        // or knocked-down pose.
        ObjectFlags down = (Flags & (ObjectFlags.Dead | ObjectFlags.Dying)) != 0
            ? 0
            : Flags
                & (ObjectFlags.Stunned | ObjectFlags.KnockedDown | ObjectFlags.Held
                    | ObjectFlags.Petrified | ObjectFlags.Asleep);
        // Repeated updates carrying the same conditions return here without touching the animator.
        if (_conditionsShown && down == _shownConditions)
            return;
        // Staying unconscious keeps the pose it went down in.
        if (
            _conditionsShown
            && (down & ObjectFlags.KnockedDown) != 0
            && (_shownConditions & ObjectFlags.KnockedDown) != 0
        )
            down = (down & ~ObjectFlags.Asleep) | (_shownConditions & ObjectFlags.Asleep);
        // Example: shown KnockedDown|Asleep, update brings KnockedDown alone; down becomes
        // KnockedDown|Asleep again and nothing is reapplied.
        if (_conditionsShown && down == _shownConditions)
            return;
        // The first application snaps to its pose even when the caller asked for a blended change.
        bool first = !_conditionsShown;
        _conditionsShown = true;
        _shownConditions = down;
        // Stunned wins over everything. KnockedDown together with Asleep gives the asleep pose,
        // and KnockedDown alone gives the knocked-down pose. Asleep without KnockedDown gives no
        // down pose, and Held and Petrified only change the effect looks. For example,
        // Stunned|KnockedDown shows KnockedForward.
        Animator?.SetDown(
            (down & ObjectFlags.Stunned) != 0 ? CreatureAnimator.DownKind.KnockedForward
            : (down & ObjectFlags.KnockedDown) != 0
                ? (down & ObjectFlags.Asleep) != 0
                    ? CreatureAnimator.DownKind.Asleep
                    : CreatureAnimator.DownKind.KnockedDown
            : CreatureAnimator.DownKind.None,
            immediate || first
        );
        // Held only freezes the animations; passing null when the flag is gone removes the look.
        SetEffectLook(
            HeldLook,
            (down & ObjectFlags.Held) != 0 ? new EffectLook { FreezeAnimations = true } : null
        );

        // Stone's surface: the texture progfx row 1050 names, else the default stone.
        Texture2D stoneSurface = null;
        // True when the stone texture's entry asks for a vertically flipped lookup; it is passed
        // along as SkinFlipV.
        bool flipped = false;
        // The texture is looked up only while petrified; a missing entry leaves the surface null.
        if ((down & ObjectFlags.Petrified) != 0)
        {
            TextureFactory.Entry stone = _presentationContent?.Textures.Get(PetrifySkin());
            if (stone != null)
            {
                stoneSurface = stone.Texture;
                flipped = stone.FlipV;
            }
        }
        // Petrified both freezes the animations and sets the stone surface, under its own key so
        // it can be cleared separately from Held.
        SetEffectLook(
            PetrifiedLook,
            (down & ObjectFlags.Petrified) != 0
                ? new EffectLook
                {
                    FreezeAnimations = true,
                    Skin = stoneSurface,
                    SkinFlipV = flipped,
                }
                : null
        );
    }

    /// <summary>progfx.2da row 1050's <c>Param1</c>: the texture stone takes its
    /// surface from. Absent or <c>****</c> means the default stone.</summary>
    private string PetrifySkin()
    {
        // A missing content object, table or cell yields an empty string here, which falls through
        // to the default below.
        string row = _presentationContent?.Resources.TwoDA("progfx")?.Get(1050, "Param1") ?? "";
        // For example, an empty cell or "****" gives vdu_tex_stone, and any other text is used as
        // it stands.
        return row is { Length: > 0 } && row != "****" ? row : "vdu_tex_stone";
    }

    /// <summary>
    /// True only when an animator exists and reports a down pose; a creature without an animator
    /// never counts as down.
    /// </summary>
    private bool DownForCondition => Animator?.IsDown == true;

    /// <summary>
    /// Null when Build ended with a placeholder or found no clips, and briefly during Rebuild;
    /// every use in this class checks it.
    /// </summary>
    public CreatureAnimator Animator { get; private set; }
    /// <summary>
    /// Null after a placeholder Build and during Rebuild; the drink and re-homing code checks it
    /// before use.
    /// </summary>
    public Skeleton3D Skeleton { get; private set; }

    /// <summary>The creature's current appearance, the one portraits render from once
    /// it has been equipped.</summary>
    public Appearance CurrentAppearance => _spawn?.Appearance;

    /// <summary>Rebuilds the body for a new appearance, re-expressing the animator's
    /// current action onto the new skeleton so a mid-swing rebuild holds its frame;
    /// effect attachments are re-homed by bone name. Deferred while an equipment draw
    /// is pending.</summary>
    public void Rebuild(Appearance appearance, ClientContent content)
    {
        // Views not made through Create have no spawn to rebuild from.
        if (_spawn == null)
            return;
        // While a draw clip waits for its draw_weapon moment, only the latest request is kept;
        // OnEquipmentDraw applies it later.
        if (_equipmentDrawPending)
        {
            _pendingEquipment = (appearance, content);
            return;
        }
        // The action is captured before the old animator is freed, so RestoreAction can put the
        // new animator at the same frame.
        CreatureAnimator.ActionPlayback playback = Animator?.CaptureAction();
        // Effect attachments are moved onto this view, keeping their global transforms, so freeing
        // the old skeleton does not free them.
        BoneAttachment3D[] attachments =
            Skeleton?.GetChildren().OfType<BoneAttachment3D>()
                .Where(a => a.HasMeta("effect_attachment")).ToArray()
            ?? Array.Empty<BoneAttachment3D>();
        foreach (BoneAttachment3D attachment in attachments)
            attachment.Reparent(this, true);
        // Removes the previous body: the skeleton, the animator, any top-level mesh such as the
        // placeholder, and the CreatureLight node. Removing them at once rather than only queueing
        // them means the new Skeleton and Animator are never added beside the old nodes.
        foreach (Node c in GetChildren())
            if (c is Skeleton3D or CreatureAnimator or MeshInstance3D
                || c.Name == "CreatureLight")
            {
                RemoveChild(c);
                c.QueueFree();
            }
        // Cleared so that a Build ending in a placeholder leaves no references to the freed nodes.
        Skeleton = null;
        Animator = null;
        _spawn.Appearance = appearance;
        Build(_spawn, content);
        // The new animator needs the stance (item-ready, combat or peace) applied before the
        // captured action is restored onto it.
        ApplyPresentationStance();
        Animator?.RestoreAction(playback);
        foreach (BoneAttachment3D attachment in attachments)
        {
            // Attachments are matched to the new skeleton by bone name. If the bone is gone, the
            // attached effects move onto this view and the empty attachment is freed. Otherwise
            // the attachment takes the new bone's name and index and follows that bone.
            int bone = Skeleton == null ? -1 : ModelBuilder.FindBone(Skeleton, attachment.BoneName);
            if (bone < 0)
            {
                foreach (Node child in attachment.GetChildren())
                    child.Reparent(this, true);
                attachment.QueueFree();
            }
            else
            {
                attachment.BoneName = Skeleton.GetBoneName(bone);
                attachment.BoneIdx = bone;
                attachment.Reparent(Skeleton, false);
            }
        }
        // The freshly built meshes need the active effect's alpha applied again.
        if (HasLook)
            ApplyEffectAlpha();
    }

    public static CreatureView Create(SpawnMessage spawn, ClientContent content)
    {
        // _spawn is set before Build, because Rebuild relies on it, and Init runs before Build.
        CreatureView view = new() { _spawn = spawn };
        view.Init(spawn);
        view.Build(spawn, content);
        return view;
    }

    private void Build(SpawnMessage spawn, ClientContent content)
    {
        // Kept for the conditions, drink and footstep code, which need content after Build has
        // returned.
        _presentationContent = content;
        TwoDA appearances = content.Resources.TwoDA("appearance");
        int appearanceType = spawn.Appearance.Type;

        // SIZECATEGORY maps to a letter with a default of 3: for example 1 or 2 give S, 3 gives M,
        // 4 gives L, and 5 or more give H.
        int sizeCategory = appearances.GetInt(appearanceType, "SIZECATEGORY", 3);
        SizeLetter = sizeCategory switch
        {
            <= 2 => "S",
            3 => "M",
            4 => "L",
            _ => "H",
        };
        ModelData model;
        // A MODELTYPE starting with P, in any case, is built from parts. Any other type loads the
        // model named in the RACE column, tints it with the appearance colours and adds held
        // items. Both paths pass the right-hand slot while a drink hides the weapon, and 0
        // otherwise.
        if (appearances.Get(appearanceType, "MODELTYPE").ToUpperInvariant().StartsWith("P"))
            model = PartBasedBuilder.Build(
                spawn.Appearance,
                content,
                _drinkHidesWeapon ? PartBasedBuilder.SlotRight : 0
            );
        else
        {
            ModelData baseModel = content.Models.Get(appearances.Get(appearanceType, "RACE"));
            model =
                baseModel == null
                    ? null
                    : PartBasedBuilder.WithHeldItems(
                        content.Tinter.TintModel(
                            baseModel,
                            PartBasedBuilder.Layers(spawn.Appearance.Colors, null)
                        ),
                        spawn.Appearance,
                        content,
                        _drinkHidesWeapon ? PartBasedBuilder.SlotRight : 0
                    );
        }

        // Without a model the view shows a capsule placeholder and no skeleton or animator, so
        // Animator stays null.
        if (model == null)
        {
            AddChild(Placeholder());
            return;
        }

        var geometry = model;
        // Animations may come from a model other than the geometry; that difference decides the
        // position scale below.
        ModelData animationSource = PartBasedBuilder.AnimationSource(geometry, content);
        List<(string Name, ModelAnimation Clip, bool Generic)> availableClips =
            content.Models.AllAnimations(animationSource).ToList();
        // The skinned skeleton is built with every available clip in the list handed to
        // BuildSkinned.
        Skeleton = ModelBuilder.BuildSkinned(
            geometry,
            content.Sellarenls,
            null,
            availableClips.Select(a => a.Clip).ToList()
        );
        AddChild(Skeleton);

        // Every mesh under the skeleton that casts a shadow also gets render layer bit 18 set.
        foreach (MeshInstance3D instance in Skeleton.FindChildren(
                     "*",
                     "MeshInstance3D",
                     true,
                     false
                 )
                 .OfType<MeshInstance3D>())
            if (instance.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off)
                instance.Layers |= 1u << 18;

        CreatureLight.Apply(this, CreatureLight.For(spawn.Appearance, content));
        _footstepContent = content;

        float scale = spawn.Appearance.Scale;
        // A scale of zero or less, or exactly 1, leaves the node's Scale as it was.
        if (scale > 0 && scale != 1f)
            Scale = Vector3.One * spawn.Appearance.Scale;

        // A model without clips keeps its skeleton but gets no animator, so Animator stays null.
        if (availableClips.Count == 0)
            return;

        HeadConjureFollow.Attach(Skeleton);

        AnimationLibrary library = new();
        // Clip names are matched without regard to case, like the event dictionaries.
        Dictionary<string, float> transitions = new(StringComparer.OrdinalIgnoreCase);
        // Build runs again on every Rebuild, so event times from the previous body are cleared
        // first.
        _equipmentDrawEvents.Clear();
        _hitEvents.Clear();

        foreach ((string clipName, ModelAnimation source, bool generic) in availableClips)
        {
            // Generic clips, and clips taken from another model, are scaled by the geometry's
            // AnimationScale. For example, a scale of 0.8 shrinks a generic walk's translations to
            // 80%, while the model's own clips keep scale 1.
            float animationScale = generic || geometry != animationSource
                ? geometry.AnimationScale
                : 1;
            Animation animation = ModelBuilder.BuildAnimation(
                PartBasedBuilder.WithItemTracks(geometry, clipName, source, animationScale),
                Skeleton,
                positionScale: animationScale
            );
            // Footstep, draw_weapon and hit events are gathered from each clip as it is
            // registered.
            AddFootstepEvents(animation, source);
            ReadEquipmentDrawEvent(clipName, source);
            ReadHitEvent(clipName, source);
            library.AddAnimation(clipName, animation);
            transitions[clipName] = source.Transition;
        }

        // The distances one walk or run cycle covers, defaulting to 1.6 and 3.0 when the row has
        // no value.
        float walkDistance = appearances.GetFloat(appearanceType, "WALKDIST", 1.6f);
        float runDistance = appearances.GetFloat(appearanceType, "RUNDIST", 3.0f);

        // Models with only the c-prefixed clips (cpause1, cwalk, crun) use those
        // in place of the plain ones and take no stance overlays.
        bool firstLevel = !library.HasAnimation("pause1") && library.HasAnimation("cpause1");

        // The stance is worked out even for c-prefixed models, but only full models use its
        // overlays and ready clip.
        WeaponStances.Stance stance = StanceOf(spawn.Appearance, content, geometry);
        if (!firstLevel)
        {
            ApplyOverlays(library, stance);
        }
        string pause = firstLevel ? "cpause1" : "pause1";
        string walk = firstLevel ? "cwalk" : "walk";
        string run = firstLevel ? "crun" : "run";

        // Speed is scaled to the clip length so the creature's ground speed per
        // second is honoured regardless of how long the clip is.
        float walkLength = library.HasAnimation(walk) ? (float)library.GetAnimation(walk).Length : 1f;
        // A missing clip counts as one second long.
        float runLength = library.HasAnimation(run) ? (float)library.GetAnimation(run).Length : 1f;

        Animator = new CreatureAnimator { Name = "Animator" };
        AddChild(Animator);
        // WalkSpeed is distance over clip length. For example, WALKDIST 1.6 with a 1.2 s walk clip
        // gives about 1.33 units per second, and lengths under 0.05 s are treated as 0.05. The
        // combat idle falls back from the stance's ready clip to cpause1, then to nwreadyr; the
        // upper body is rooted at torso_g when the skeleton has that bone, else at torso.
        Animator.Setup(
            library,
            Skeleton,
            new AnimationProfile
            {
                Idle = pause,
                CombatIdle = firstLevel
                    ? library.HasAnimation("creadyr")
                        ? "creadyr"
                        : ""
                    : library.HasAnimation(stance.Ready)
                        ? stance.Ready
                        : library.HasAnimation("cpause1")
                            ? "cpause1"
                            : "nwreadyr",
                CombatWalk = firstLevel ? "" : "cwalkf",
                ItemReady = (_potionReadyClip = PotionReadyClip(spawn.Appearance, content)),
                Walk = walk,
                Run = run,
                WalkSpeed = walkDistance / Math.Max(0.05f, walkLength),
                RunSpeed = runDistance / Math.Max(0.05f, runLength),
                Transitions = transitions,
                UpperBodyRoot =
                    Skeleton.FindBone("torso_g") >= 0
                        ? "torso_g"
                        : "torso",
            }
        );
        // Held pose, death and conditions are applied after Setup, so a rebuilt body starts in its
        // current state; resetting _conditionsShown makes the conditions snap in.
        HoldPose(spawn.Appearance, content, availableClips);
        Animator.SetDead(Lying, immediate: true);
        _conditionsShown = false;
        ApplyConditions(immediate: true);
    }

    /// <summary>The arm pose for a torch held in the left hand, taken from the
    /// torchl clip.</summary>
    private void HoldPose(
        Appearance a,
        ClientContent content,
        List<(string Name, ModelAnimation Clip, bool Generic)> animations
    )
    {
        // Cleared first so that a rebuild without a torch drops an earlier pose.
        _heldPose = null;
        if (Animator == null)
            return;
        TwoDA items = content.Resources.TwoDA("baseitems");
        // A torch pose needs a left-slot item whose baseitems WeaponWield is 1, and a torchl clip.
        // When no clip has that name, FirstOrDefault yields a default tuple whose Clip is null, so
        // no pose is set.
        ModelAnimation torch =
            a.Equipment.Any(e =>
                e.Slot == SlotLeft && items.GetInt(e.BaseItem, "WeaponWield", 0) == 1
            )
                ? animations
                    .FirstOrDefault(x =>
                        string.Equals(x.Name, TorchPose, StringComparison.OrdinalIgnoreCase)
                    )
                    .Clip
                : null;
        if (torch != null)
            _heldPose = (TorchPose, torch.Root, torch.Transition);
        // Applies the pose at once, or clears it when there is none.
        ApplyHeldPose();
    }

    private void ApplyHeldPose()
    {
        if (Animator == null)
            return;
        // The arm pose shows only while the creature is not dead, dying or knocked down. Otherwise
        // empty names clear it, blending over the pose's own transition or 0.25 s.
        if (_heldPose is { } pose
            && (Flags & (ObjectFlags.Dead | ObjectFlags.KnockedDown | ObjectFlags.Dying)) == 0)
            Animator.SetArmPose(pose.Clip, pose.Root, pose.Transition);
        else
            Animator.SetArmPose("", "", _heldPose?.Transition ?? 0.25f);
    }

    /// <summary>
    /// True for both the dead and the dying flag; drives the lying pose and zero ground speed.
    /// </summary>
    private bool Lying => (Flags & (ObjectFlags.Dead | ObjectFlags.Dying)) != 0;

    /// <summary>
    /// A 1.8-high capsule turned 90° about X so its length runs along Z, and lifted by half its
    /// height so its base sits at the origin.
    /// </summary>
    private static Node3D Placeholder() =>
        new MeshInstance3D
        {
            Mesh = new CapsuleMesh { Radius = 0.35f, Height = 1.8f },
            SellarenlOverride = new StandardSellarenl3D
            {
                AlbedoColor = new Color(0.8f, 0.3f, 0.9f),
            },
            Position = new Vector3(0, 0, 0.9f),
            RotationDegrees = new Vector3(90, 0, 0),
        };

    /// <summary>
    /// The bump is checked against the raw update before the base class applies it. The later steps
    /// read Flags and NetCombat after base.ApplyUpdate has run.
    /// </summary>
    public override void ApplyUpdate(UpdateMessage u)
    {
        ReconcileBump(u);
        base.ApplyUpdate(u);
        // Surface and footstep type are stored for the next OnFootstep call.
        _surface = u.Surface;
        _footstepType = u.FootstepType;
        ApplyPresentationStance();
        Animator?.SetDead(Lying);
        ApplyConditions(immediate: false);
        ApplyHeldPose();
    }

    /// <summary>
    /// Without an animator both gestures and actions are dropped.
    /// </summary>
    public override void PlayAnimation(PlayAnimationMessage m)
    {
        if (Animator == null)
            return;
        // The bottle is set up before the clip starts; ShowDrinkBottle may rebuild the body to
        // hide the weapon.
        if (m.Animation.Equals("drink", StringComparison.OrdinalIgnoreCase))
            ShowDrinkBottle();
        if (m.Gesture)
            Animator.PlayGesture(m.Animation, m.Duration);
        else
            Animator.PlayAction(m.Animation, m.Duration);
    }

    /// <summary>
    /// During a bump the bump's motion replaces the base tween entirely.
    /// </summary>
    protected override void UpdatePosition(float delta)
    {
        if (_bump.Active)
        {
            Position = Rendering.Convert.V(_bump.Step(delta));
            ObjectView target = _bumpFace;
            if (target != null && GodotObject.IsInstanceValid(target))
            {
                Vector3 toTarget = target.Position - Position;
                // The facing follows the target only while it is more than 0.01 units away in the
                // X-Y plane (squared 0.0001), which avoids an undefined angle when the two
                // overlap.
                if (toTarget.X * toTarget.X + toTarget.Y * toTarget.Y > 0.0001f)
                    TargetFacing = MathF.Atan2(toTarget.Y, toTarget.X);
            }
            // The step that finishes the bump also ends the bump clip.
            if (!_bump.Active)
                Animator?.EndBump();
        }
        else
            base.UpdatePosition(delta);
    }

    /// <summary>
    /// For example, Rotation.Z 0.0 and a target of 0.5 rad give pending 0.5, so a standing creature
    /// turns left.
    /// </summary>
    public override void _Process(double delta)
    {
        // The angle the facing yaw still has to travel to reach the tween's
        // target, sampled before the base tween applies it.
        float pending = Mathf.AngleDifference(
            Rotation.Z,
            FacingToModel(TargetFacing)
        );
        base._Process(delta);
        // Checked every frame so a pending rebuild happens once the draw clip reaches its event,
        // or once the action changes.
        UpdateEquipmentDraw();

        // A creature that is lying or held down has no ground speed.
        if (Animator != null)
            Animator.GroundSpeed = Lying || DownForCondition ? 0f : NetSpeed;
        // A creature standing still turns in place when more than 0.01 rad of yaw is still
        // pending; a positive amount turns left. Lying or held creatures keep the network mode and
        // drop the rest of a turn step.
        Animator?.SetDrive(
            (MovementMode)NetMode == MovementMode.Stand
            && Math.Abs(pending) > 0.01f
            && (Flags & (ObjectFlags.Dead | ObjectFlags.KnockedDown | ObjectFlags.Dying)) == 0
            && !DownForCondition
                ? pending > 0 ? MovementMode.TurnLeft : MovementMode.TurnRight
                : (MovementMode)NetMode,
            finishTurn: (Flags & (ObjectFlags.Dead | ObjectFlags.KnockedDown | ObjectFlags.Dying)) == 0
        );
    }

    /// <summary>
    /// Either flag selects the item-ready stance; both share the potion ready clip.
    /// </summary>
    private bool _potionReady;
    private bool _spellReady;

    /// <summary>Shows the item-ready stance while a potion is readied; false again
    /// returns to the usual stance.</summary>
    public void SetPotionReady(bool active)
    {
        _potionReady = active;
        ApplyPresentationStance();
    }

    public void SetSpellReady(bool active)
    {
        _spellReady = active;
        ApplyPresentationStance();
    }

    /// <summary>
    /// Item-ready is used only when the ready clip is named and present in the library; otherwise
    /// NetCombat chooses between combat and peace.
    /// </summary>
    private void ApplyPresentationStance()
    {
        if (Animator == null)
            return;
        Animator.Stance =
            (_potionReady || _spellReady)
                && _potionReadyClip.Length > 0
                && Animator.HasClip(_potionReadyClip)
                ? "item-ready"
                : NetCombat
                    ? "combat"
                    : "peace";
    }

    /// <summary>The item-ready clip for the current equipment: nwreadyr with an empty
    /// right hand, 1hreadyr for a one-handed weapon that fits the creature with no
    /// weapon in the left hand, else none ('').</summary>
    private string _potionReadyClip = "";

    /// <summary>
    /// For example, an empty right hand gives nwreadyr. A one-handed weapon no larger than the
    /// creature's size, with nothing in the left hand, gives 1hreadyr. A weapon in the left hand, a
    /// right-hand item that is not a weapon, a non-zero WeaponWield or an oversized weapon gives
    /// "".
    /// </summary>
    private static string PotionReadyClip(Appearance appearance, ClientContent content)
    {
        TwoDA items = content.Resources.TwoDA("baseitems");
        ItemVisual mainHand = appearance.Equipment.FirstOrDefault(e =>
            e.Slot == PartBasedBuilder.SlotRight
        );
        if (mainHand == null)
            return "nwreadyr";
        int size = content.Resources.TwoDA("appearance").GetInt(
            appearance.Type,
            "SIZECATEGORY",
            3
        );
        if (
            appearance.Equipment.Any(e =>
                e.Slot == SlotLeft
                && items.GetInt(e.BaseItem, "WeaponType", 0) > 0
            )
            || items.GetInt(mainHand.BaseItem, "WeaponType", 0) <= 0
            || items.GetInt(mainHand.BaseItem, "WeaponWield", 0) != 0
            || items.GetInt(mainHand.BaseItem, "WeaponSize", 0) > size
        )
            return "";
        return "1hreadyr";
    }

    // --- Drinking --------------------------------------------------------------------

    /// <summary>A bottle parented to the right hand while the drink clip plays, removed
    /// when the clip ends.</summary>
    private BoneAttachment3D _drinkBottle;
    /// <summary>
    /// While true, Build passes the right-hand slot to the model builders; it is set for the length
    /// of a drink and cleared when the drink's timer fires.
    /// </summary>
    private bool _drinkHidesWeapon;
    private long _drinkSerial;

    /// <summary>
    /// The drink proceeds only with content, a skeleton, an animator, a resolvable drink clip, an
    /// rhand bone and a bottle model; otherwise the clip plays without a bottle.
    /// </summary>
    private void ShowDrinkBottle()
    {
        if (_presentationContent is not { } content
            || Skeleton == null
            || Animator == null
        )
            return;
        // Resolve maps the requested name to the clip the animator actually plays.
        string clip = Animator.Resolve("drink");
        if (!Animator.HasClip(clip) || ModelBuilder.FindBone(Skeleton, "rhand") < 0)
            return;
        // The bottle is the default model of baseitems row 49.
        string model = content.Resources.TwoDA("baseitems").Get(49, "DefaultModel");
        ModelData bottleData = content.Models.Get(model);
        if (bottleData == null)
            return;
        // The bottle stays for exactly one clip length.
        double clipLength = Animator.GetAnimation(clip).Length;
        // A newer drink's serial keeps an older drink's timer from removing its bottle.
        long serial = ++_drinkSerial;
        // Any bottle from an earlier drink is removed before a new one is made.
        RemoveDrinkBottle();
        _drinkBottle = null;
        // The body is rebuilt only when the hidden-weapon state changes, so a second drink with
        // the weapon already hidden does not rebuild again.
        bool hideWeapon = CurrentAppearance?.Equipment.Any(e => e.Slot == PartBasedBuilder.SlotRight) == true;
        if (hideWeapon != _drinkHidesWeapon)
        {
            _drinkHidesWeapon = hideWeapon;
            if (CurrentAppearance is { } appearance)
                Rebuild(appearance, content);
        }
        // Looked up again because the rebuild may have replaced the skeleton.
        int bone = ModelBuilder.FindBone(Skeleton, "rhand");
        if (bone < 0)
            return;

        // Marked as an effect attachment, so a later Rebuild re-homes the bottle by bone name
        // instead of freeing it with the old skeleton.
        BoneAttachment3D attachment =
            new() { Name = "DrinkBottle", BoneName = Skeleton.GetBoneName(bone), BoneIdx = bone };
        attachment.SetMeta("effect_attachment", true);
        Skeleton.AddChild(attachment);
        _drinkBottle = attachment;
        List<(string Name, ModelAnimation Clip, bool Generic)> animationClips =
            content.Models.AllAnimations(bottleData).ToList();
        Skeleton3D bottleSkeleton = ModelBuilder.BuildSkinned(
            bottleData,
            content.Sellarenls,
            null,
            animationClips.Select(a => a.Clip).ToList()
        );
        // The bottle has its own skeleton and player. Its "default" clip is played and advanced by
        // zero so its pose is applied at once.
        attachment.AddChild(bottleSkeleton);
        AnimationLibrary library = new();
        foreach ((string name, ModelAnimation source, _) in animationClips)
            library.AddAnimation(name, ModelBuilder.BuildAnimation(source, bottleSkeleton));
        if (library.HasAnimation("default"))
        {
            AnimationPlayer bottlePlayer = new();
            attachment.AddChild(bottlePlayer);
            bottlePlayer.AddAnimationLibrary("", library);
            bottlePlayer.Play("default");
            bottlePlayer.Advance(0);
        }
        // A bottle added while an effect look is active takes that look's alpha too.
        if (HasLook)
            ApplyEffectAlpha();
        // The timer runs even while the tree is paused, and lasts at least 0.01 s.
        GetTree()
            .CreateTimer(Math.Max(0.01, clipLength), processAlways: true)
            .Timeout += () =>
        {
            // A freed view, or a newer drink's serial, leaves this bottle to the later drink.
            if (!GodotObject.IsInstanceValid(this) || serial != _drinkSerial)
                return;
            RemoveDrinkBottle();
            _drinkBottle = null;
            // A view outside the tree keeps the hidden-weapon body until a later rebuild.
            if (!_drinkHidesWeapon || !IsInsideTree())
                return;
            if (CurrentAppearance is { } appearance)
            {
                _drinkHidesWeapon = false;
                Rebuild(appearance, content);
            }
        };
    }

    /// <summary>
    /// Safe to call with no bottle: an invalid or null instance returns at once.
    /// </summary>
    private void RemoveDrinkBottle()
    {
        if (!GodotObject.IsInstanceValid(_drinkBottle))
            return;
        _drinkBottle.GetParent()?.RemoveChild(_drinkBottle);
        _drinkBottle.QueueFree();
    }

    // --- Equipment draw --------------------------------------------------------------

    /// <summary>
    /// Begins a draw/equip clip and rebuilds the body at its <c>draw_weapon</c> event. A
    /// rebuild requested meanwhile waits for that moment; a newer action, the end of the
    /// clip or a missing event time applies it right away.
    /// </summary>
    private bool _equipmentDrawPending;
    /// <summary>
    /// The animator's action version when the draw began; a different value means a newer action
    /// took over.
    /// </summary>
    private ulong _equipmentDrawVersion;
    /// <summary>
    /// The draw_weapon time within the clip, or positive infinity when the clip has no such event.
    /// </summary>
    private double _equipmentDrawAt;
    private readonly Dictionary<string, double> _equipmentDrawEvents = new(
        StringComparer.OrdinalIgnoreCase
    );
    /// <summary>
    /// The latest Rebuild request made while a draw was pending.
    /// </summary>
    private (Appearance Appearance, ClientContent Content)? _pendingEquipment;

    /// <summary>
    /// Any earlier pending draw is flushed first, so its rebuild is not lost.
    /// </summary>
    public void BeginEquipmentDraw(string clip)
    {
        OnEquipmentDraw();
        if (
            Animator == null
            || !Animator.HasClip(clip)
            || (Flags & ObjectFlags.Dead) != 0
        )
        {
            return;
        }
        Animator.PlayAction(clip, 0f);
        _equipmentDrawVersion = Animator.ActionVersion;
        // Cleared flags are never left behind here: the pending state is set only after the clip
        // has started.
        _equipmentDrawAt = _equipmentDrawEvents.GetValueOrDefault(clip, double.PositiveInfinity);
        _equipmentDrawPending = true;
    }

    /// <summary>Records a clip's earliest <c>draw_weapon</c> event time, the moment the
    /// body rebuild happens.</summary>
    private void ReadEquipmentDrawEvent(string clip, ModelAnimation source)
    {
        // Only the earliest draw_weapon time is kept; duplicates and later events are ignored.
        float[] draws = source.Events
            .Where(e => e.Event.Equals("draw_weapon", StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Time).Distinct().Order().ToArray();
        if (draws.Length > 0)
            _equipmentDrawEvents[clip] = draws[0];
    }

    /// <summary>
    /// Clears the pending flag before calling Rebuild, which would otherwise defer the request
    /// again.
    /// </summary>
    public void OnEquipmentDraw()
    {
        if (!_equipmentDrawPending)
            return;
        _equipmentDrawPending = false;
        (Appearance Appearance, ClientContent Content)? pending = _pendingEquipment;
        _pendingEquipment = null;
        if (pending is { } rebuild)
            Rebuild(rebuild.Appearance, rebuild.Content);
    }

    /// <summary>
    /// The rebuild is applied once the animator is gone, another action has replaced the draw, no
    /// action is playing, or playback has reached the event time.
    /// </summary>
    private void UpdateEquipmentDraw()
    {
        if (!_equipmentDrawPending)
            return;
        CreatureAnimator.ActionPlayback playback = Animator?.CaptureAction();
        if (
            Animator == null
            || Animator.ActionVersion != _equipmentDrawVersion
            || playback == null
            || playback.Position >= _equipmentDrawAt
        )
            OnEquipmentDraw();
    }

    // --- Footsteps -------------------------------------------------------------------

    private ClientContent _footstepContent;
    /// <summary>
    /// Surface and footstep type come from the latest update; -1 means no footstep type, which
    /// silences steps.
    /// </summary>
    private int _surface;
    private int _footstepType = -1;
    /// <summary>
    /// Millisecond tick of the last played footstep, used to space steps at least 100 ms apart.
    /// </summary>
    private ulong _lastFootstep;
    private AudioStreamPlayer3D _footstepPlayer;

    /// <summary>
    /// Raised after each footstep sound starts, with the view and the sound's resref.
    /// </summary>
    public static event Action<CreatureView, string> FootstepPlayed;

    /// <summary>
    /// Adds a method track on path "." with one key per distinct snd_footstep time, each calling
    /// OnFootstep with no arguments.
    /// </summary>
    private static void AddFootstepEvents(Animation animation, ModelAnimation source)
    {
        float[] steps = source.Events
            .Where(e => e.Event.Equals("snd_footstep", StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Time).Distinct().Order().ToArray();
        if (steps.Length == 0)
            return;
        int track = animation.AddTrack(Animation.TrackType.Method);
        animation.TrackSetPath(track, ".");
        foreach (float step in steps)
            animation.TrackInsertKey(
                track,
                step,
                new Godot.Collections.Dictionary
                {
                    ["method"] = "OnFootstep",
                    ["args"] = new Godot.Collections.Array(),
                },
                1f
            );
    }

    /// <summary>
    /// Called from the footstep method track. Dead creatures, missing content, steps less than 100
    /// ms after the last, an unmapped surface or missing rows all stay silent.
    /// </summary>
    public void OnFootstep()
    {
        ClientContent content = _footstepContent;
        if (content == null || (Flags & ObjectFlags.Dead) != 0)
            return;
        ulong now = Time.GetTicksMsec();
        if (now - _lastFootstep < 100)
            return;
        string sound = FootstepSounds.Column(
            content.Resources.TwoDA("surfacemat").Get(_surface, "Sound"),
            _surface
        );
        if (sound.Length == 0 || _footstepType < 0)
            return;
        TwoDA films = content.Resources.TwoDA("footstepsounds");
        // A random digit from 0 to 2 is appended to the column name, so each step picks one of
        // three variants.
        string resref =
            films.Get(_footstepType, sound + GD.RandRange(0, 2).ToString());
        if (resref.Length == 0 || resref == "****")
            return;
        AudioStream stream = content.Audio.Get(resref);
        if (stream == null)
            return;
        _lastFootstep = now;
        if (_footstepPlayer == null)
        {
            // Built lazily on the first audible step and reused for later steps.
            _footstepPlayer = new AudioStreamPlayer3D
            {
                Name = "Footsteps",
                Bus = "Effects3D",
                // Distance falloff is applied by hand below, with the stock
                // 20500 Hz distance lowpass.
                MaxPolyphony = 4,
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.Disabled,
                MaxDistance = 0f,
                AttenuationFilterCutoffHz = 20500f,
            };
            AddChild(_footstepPlayer);
        }
        // Without a listener the distance counts as 0.
        float listenerDistance = AudioWorld.Listener is { } listener
            ? GlobalPosition.DistanceTo(listener)
            : 0;
        // A fixed base gain scaled by the distance rule over 20 units; at or below zero nothing
        // plays.
        float footstepGain =
            0.10011f * SoundObjectRules.DistanceGain(listenerDistance, 20f);
        if (footstepGain <= 0)
            return;
        _footstepPlayer.VolumeDb = Mathf.LinearToDb(footstepGain);
        _footstepPlayer.Stream = stream;
        _footstepPlayer.Play();
        FootstepPlayed?.Invoke(this, resref);
    }

    // --- Attack hit timing --------------------------------------------------------

    /// <summary>
    /// Earliest <c>hit</c> event time per clip, read when the clips are registered. Feeds
    /// <see cref="HitTime"/>.
    /// </summary>
    private readonly Dictionary<string, float> _hitEvents = new(
        StringComparer.OrdinalIgnoreCase
    );

    /// <summary>
    /// Keeps the earliest hit time per clip; later hit events in the same clip are ignored.
    /// </summary>
    private void ReadHitEvent(string clip, ModelAnimation source)
    {
        foreach ((float time, string name) in source.Events)
            if (name.Equals("hit", StringComparison.OrdinalIgnoreCase)
                && (!_hitEvents.TryGetValue(clip, out float earliest) || time < earliest))
                _hitEvents[clip] = time;
    }

    /// <summary>
    /// <paramref name="animation"/>'s <c>hit</c> event time, else <paramref name="fallback"/>.
    /// </summary>
    public float HitTime(string animation, float fallback)
    {
        // The name goes through Resolve, so the lookup uses the clip the animator would actually
        // play.
        if (Animator == null || animation.Length == 0)
            return fallback;
        return _hitEvents.TryGetValue(Animator.Resolve(animation), out float time)
            ? time
            : fallback;
    }

    // --- Weapon stances -----------------------------------------------------------

    /// <summary>The creature's weapon stance: its right-hand weapon, and the left-hand item
    /// that makes it duelling or dual wielding.</summary>
    private static WeaponStances.Stance StanceOf(
        Appearance a,
        ClientContent content,
        ModelData model
    )
    {
        // item returns -1 for an empty slot.
        TwoDA items = content.Resources.TwoDA("baseitems");
        int size = content.Resources.TwoDA("appearance").GetInt(
            a.Type,
            "SIZECATEGORY",
            3
        );

        int item(int slot) =>
            a.Equipment.FirstOrDefault(e => e.Slot == slot)?.BaseItem ?? -1;
        int right = item(PartBasedBuilder.SlotRight);
        // The predicate marks only the right-hand item's row as animated, and only when the model
        // holds an animated item in that slot.
        return WeaponStances.For(
            items,
            size,
            right,
            item(SlotLeft),
            row => row == right
                && PartBasedBuilder.HoldsAnimatedItem(
                    model,
                    PartBasedBuilder.SlotRight
                )
        );
    }

    /// <summary>Lays a stance's overlays over the idle, walk and run clips.</summary>
    private static void ApplyOverlays(AnimationLibrary library, WeaponStances.Stance stance)
    {
        // The pause1, walk and run clips take their stance overlays in list order, so a later
        // overlay replaces the tracks an earlier one set.
        foreach ((string baseClip, string[] overlays) in new[]
        {
            ("pause1", stance.Idle),
            ("walk", stance.Walk),
            ("run", stance.Run),
        })
            foreach (string overlay in overlays)
                Overlay(library, baseClip, overlay);
    }

    /// <summary>
    /// Plays <paramref name="overlay"/>'s tracks on top of <paramref name="baseClip"/>,
    /// replacing the tracks it drives (position, rotation, scale: the ones that fight over a
    /// bone) and leaving the rest of the base clip alone.
    /// </summary>
    private static void Overlay(
        AnimationLibrary library,
        string baseClip,
        string overlay
    )
    {
        // A missing base or overlay clip leaves the library unchanged.
        if (!library.HasAnimation(baseClip) || !library.HasAnimation(overlay))
            return;
        Animation over = library.GetAnimation(overlay);
        static bool Transform(Animation g, int t) =>
            g.TrackGetType(t)
                is Animation.TrackType.Position3D
                    or Animation.TrackType.Rotation3D
                    or Animation.TrackType.Scale3D;
        // A deep copy is edited, and the finished mix replaces the base clip in the library.
        Animation mix = (Animation)library.GetAnimation(baseClip).Duplicate(true);
        HashSet<(string Path, Animation.TrackType Type)> driven = new();
        // For example, an overlay rotating the right arm removes the base clip's rotation track
        // for that bone but keeps its position track.
        for (int t = 0; t < over.GetTrackCount(); t++)
            if (Transform(over, t))
                driven.Add((over.TrackGetPath(t).ToString(), over.TrackGetType(t)));
        // Tracks are removed from the end backwards so the indices still to be checked stay valid.
        for (int t = mix.GetTrackCount() - 1; t >= 0; t--)
            if (Transform(mix, t)
                && driven.Contains((mix.TrackGetPath(t).ToString(), mix.TrackGetType(t))))
                mix.RemoveTrack(t);
        for (int t = 0; t < over.GetTrackCount(); t++)
            if (Transform(over, t))
                over.CopyTrack(t, mix);
        library.RemoveAnimation(baseClip);
        library.AddAnimation(baseClip, mix);
    }
}
