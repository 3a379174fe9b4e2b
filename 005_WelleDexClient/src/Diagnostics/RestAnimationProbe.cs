/*
 * Builds a one-bone skeleton and a six-clip library, then drives a CreatureAnimator through
 * sitting, the seated loop, reverse rising, capture and restore, a server hold, a new action,
 * early cancellation and death, all on a manual clock. Each step depends on the action state the
 * previous step left behind, so reordering the steps changes what each check measures. Every Check
 * either counts a pass or throws. The catch prints FAIL and quits with code 1, while reaching the
 * end prints the pass count and quits with 0.
 */
using System;
using System.Linq;
using Godot;
using WelleDex.Client.Anim;
namespace WelleDex.Client.Diagnostics;

public partial class RestAnimationProbe : Node3D
{
    public override void _Ready()
    {
        var checks = 0;
        try
        {
            var skeleton = new Skeleton3D { Name = "Skeleton" };
            skeleton.AddBone("torso_g");
            AddChild(skeleton);
            var library = new AnimationLibrary();
            foreach (var clip in new[] { "pause1", "walk", "run", "sitcross", "sitcrossps", "worship" })
            {
                // Only sitcross is 1.5 s long, so the timed checks below can cross the end of its
                // entry while the seated loop is still short of its 2 s length.
                var animation = new Animation { Length = clip == "sitcross" ? 1.5f : 2.0f };
                var track = animation.AddTrack(Animation.TrackType.Position3D);
                animation.TrackSetPath(track, "Skeleton:torso_g");
                // Keys put torso_g at Y 0 to 0 for ordinary clips, 0 to 1 for sitcross and 1 to 1
                // for sitcrossps, so bone height tells seated from standing.
                animation.PositionTrackInsertKey(track, 0,
                    new Vector3(0, clip == "sitcrossps" ? 1 : 0, 0));
                animation.PositionTrackInsertKey(track, animation.Length,
                    new Vector3(0, clip is "sitcross" or "sitcrossps" ? 1 : 0, 0));
                library.AddAnimation(clip, animation);
            }
            var animator = new CreatureAnimator();
            void Step(double seconds)
            {
                // Godot eagerly advances an active process on its own clock.
                // Disable that inherited process and advance one explicit
                // fake clock so the measured values match the action state,
                // not wall-clock duration.
                animator._Process(seconds);
                animator.Advance(seconds);
            }

            AddChild(animator);
            animator.Setup(library, skeleton, new AnimationProfile());
            animator.SetProcess(false);
            animator.PlayAction("sitcross", 5f);
            Step(0.1); // Let the on-tree animation state become current.
            Step(0.5);
            var first = animator.CaptureAction();
                Check(first != null && first.Clip == "sitcross" && !first.Backward,
                "entry is forward sitcross");
            // The total is now 1.6 s, just past the 1.5 s entry, so the loop clip should have
            // taken over.
            Step(1.0);
            first = animator.CaptureAction();
            Check(first != null && first.Clip == "sitcrossps", "entry changes to seated loop");
            Step(2.0);
            first = animator.CaptureAction();
                Check(first != null && first.Clip == "sitcrossps", "seated loop never repeats entry");
            // Stopping and restoring a captured state stands in for rebuilding the actor's
            // appearance mid-action.
            var seated = animator.CaptureAction();
            animator.StopAction(false);
            animator.RestoreAction(seated);
            first = animator.CaptureAction();
            Check(first != null && first.Clip == "sitcrossps",
                "appearance rebuild preserves seated loop");
            animator.PlayAction("pause1", 0f);
            first = animator.CaptureAction();
            Check(first != null && first.Clip == "sitcross" && first.Backward,
                "idle acknowledgement starts reverse entry");
            Step(0.05);
            // Height is sampled after 0.35 s and again after a further 0.5 s of reverse play. It
            // must fall by more than 0.1, so merely labelling the state Backward is not enough.
            Step(0.3);
            var midHeight = skeleton.GetBonePosePosition(0).Y;
            Step(0.5);
            var endHeight = skeleton.GetBonePosePosition(0).Y;
            Check(midHeight > endHeight + 0.1f,
                "reverse graph actually moves from seated toward standing");
            var rising = animator.CaptureAction();
            animator.PlayAction("pause1", 0f);
            // A second idle request during the rise must leave the captured state comparing equal
            // to the one before it.
            Check(animator.CaptureAction() == rising,
                "duplicate idle does not cancel rise");
            animator.StopAction(false);
            animator.RestoreAction(rising);
            first = animator.CaptureAction();
            Check(first != null && first.Backward,
                "appearance rebuild preserves reverse direction");
            Step(0.01);
            // Only 0.01 s passes after the restore, so the bone should stay within 0.06 of the
            // height it had before the stop.
            Check(Math.Abs(skeleton.GetBonePosePosition(0).Y - endHeight) < 0.06f,
                "reverse restore preserves actual bone pose");
            Step(1.0);
            Check(animator.CaptureAction() == null, "rise completes to idle");
            animator.PlayAction("sitcross", 2f);
            Step(1.6);
            // The total is 2.1 s, past the requested 2 s duration.
            Step(0.5);
            first = animator.CaptureAction();
                Check(first != null && first.Backward, "duration expiry begins rise");
            animator.PlayAction("sitcross", 2f);
            animator.HoldSittingUntilStopped();
            Step(1.6);
            // 6.6 s is far beyond the 2 s duration, yet the hold keeps the seated loop.
            Step(5.0);
            first = animator.CaptureAction();
                Check(first != null && first.Clip == "sitcrossps",
                    "server rest hold survives elapsed client duration");
            animator.PlayAction("pause1", 0f);
            first = animator.CaptureAction();
                Check(first != null && first.Backward,
                    "server rest completion releases hold");
            animator.PlayAction("worship", 3f);
            Step(0.2);
            first = animator.CaptureAction();
            Check(first != null && first.Clip == "worship" && !first.Backward,
                "new action resets playback direction");
            animator.PlayAction("sitcross", 5f);
            Step(0.4);
            animator.PlayAction("pause1", 0f);
            first = animator.CaptureAction();
            // Only 0.4 s of entry has played, so the reverse should need less than 0.5 s rather
            // than the full 1.5 s clip.
            Check(first != null && first.Backward && first.Remaining < 0.5,
                "early cancellation reverses only elapsed entry");
            animator.SetDead(true, false);
            Check(animator.CaptureAction() == null, "death cancels seated recovery");
            GD.Print($"[rest-animation] PASS {checks} checks");
            GetTree().Quit(0);
        }
        catch (Exception exception)
        {
            GD.PrintErr($"[rest-animation] FAIL {exception}");
            GetTree().Quit(1);
        }

        // Check is a local function, so it can be called in the try block above its declaration,
        // and it updates the shared checks counter.
        void Check(bool ok, string name)
        {
            if (!ok)
            {
                throw new InvalidOperationException(name);
            }
            checks++;
        }
    }
}
