/*
 * Runs a headless check of CreatureAnimator action timing: it builds a one-bone skeleton and a
 * clip library, drives the animator by hand, and throws on the first failed expectation. Each
 * action has a generation from ActionVersion, and RetimeAction or SetCreatureCastRelease calls
 * that quote a stale generation must leave the current action alone. The process exits with code 0
 * after every check passes, or 1 with the exception printed.
 */
using System;using Godot;using WelleDex.Client.Anim;namespace WelleDex.Client.Diagnostics;
public partial class CastTimingProbe:Node3D{
int _checks;
/// <summary>
/// Counts only passed checks; the first false condition throws with its label, which _Ready
/// catches.
/// </summary>
void Check(bool condition,string label){if(!condition)throw new InvalidOperationException(label);_checks++;}
public override void _Ready(){try{
 var skeleton=new Skeleton3D{Name="Skeleton"};skeleton.AddBone("torso_g");AddChild(skeleton);
 // Every clip lasts 1 second except castself at 0.5, so the cast intro ends well before its 1.5
 // second hold.
 var library=new AnimationLibrary();foreach(var name in new[]{"pause1","walk","run","castself","castselflp",
  "worship","ccastout","ccastoutlp"})library.AddAnimation(name,new Animation{Length=name=="castself"?0.5f:1});
 var animator=new CreatureAnimator();
 // The animator's own processing is switched off below, so each Step runs the timing update first
 // and then advances the mixer by the same time.
 void Step(double seconds){((Node)animator)._Process(seconds);((AnimationMixer)animator).Advance(seconds);}
 AddChild(animator);animator.Setup(library,skeleton,new AnimationProfile());((Node)animator).SetProcess(false);
 animator.PlayAction("castself",1.5f);var generation=animator.ActionVersion;
 Step(0.25);var original=animator.CaptureAction();
 animator.RetimeAction(generation,2);var extended=animator.CaptureAction();
 Check(extended.Clip=="castself"&&extended.CastLoop=="castselflp","intro and pending recovery retained");
 Check(extended.Position==original.Position&&extended.UntilCastLoop==original.UntilCastLoop,"intro phase is not restarted");
 Check(Math.Abs(extended.Remaining-2)<0.001&&animator.ActionVersion==generation,"deadline extends without a new action");
 // 0.25 + 0.3 = 0.55 seconds passes the 0.5 second intro, so recovery begins at the intro's own
 // end even after the retime.
 Step(0.3);Check(animator.CaptureAction().Clip=="castselflp","original intro boundary enters recovery");
 Step(0.2);var recovering=animator.CaptureAction();
 // At 0.75 seconds, a 0.4 deadline keeps recovery alive after 0.2 more and ends it after 0.41.
 animator.RetimeAction(generation,0.4f);var shortened=animator.CaptureAction();
 Check(shortened.Clip==recovering.Clip&&shortened.Position==recovering.Position,"shortening preserves recovery phase");
 Check(animator.ActionVersion==generation,"recovery retime retains generation");Step(0.2);
 Check(animator.CaptureAction()!=null,"shortened recovery remains before deadline");Step(0.21);
 Check(animator.CaptureAction()==null,"shortened recovery ends at deadline");
 animator.RetimeAction(generation,10);Check(animator.CaptureAction()==null,"late update cannot resurrect ended action");
 animator.PlayAction("worship",2);var live=animator.CaptureAction();
 // The ended cast's generation no longer matches, so this retime must not touch worship.
 animator.RetimeAction(generation,.01f);
 Check(animator.CaptureAction()==live,"old cast cannot shorten replacement action");
 var live2=animator.ActionVersion;animator.RetimeAction(live2,float.NaN);
 animator.RetimeAction(live2,float.PositiveInfinity);Check(animator.CaptureAction()==live,"nonfinite updates are ignored");
 // A zero deadline ends the action and bumps ActionVersion, so live2 is stale for the next retime.
 animator.RetimeAction(live2,0);Check(animator.CaptureAction()==null&&animator.ActionVersion!=live2,"zero deadline ends and invalidates current action");
 animator.RetimeAction(live2,2);Check(animator.CaptureAction()==null,"zero-ended action stays ended");
 // A creature's intro length may exceed the replacement's full hold. The
 // exact resolved hold and explicit release still bound finite recovery.
 foreach(var introLength in new[]{1.0f,2.0f}){
  library.GetAnimation("ccastout").Length=introLength;
  animator.PlayAction("castout",4);var cast=animator.ActionVersion;
  animator.SetCreatureCastRelease(cast,0.5f);
  Step(.3);Check(animator.CaptureAction().Clip=="ccastout","resolved creature intro precedes release");
  // 0.3 + 0.25 = 0.55 seconds passes the 0.5 release, leaving about 3.45 of the 4 second hold
  // whatever the intro length.
  Step(.25);var recovery=animator.CaptureAction();
  Check(recovery.Clip=="ccastoutlp"&&recovery.Remaining>3.4,
   "creature recovery follows release, not replacement clip length");
  Step(1.1);Check(animator.CaptureAction().Clip=="ccastoutlp","creature release does not repeat during recovery");
  animator.StopAction(false);animator.SetCreatureCastRelease(cast,0);
  Check(animator.CaptureAction()==null,"late release cannot restore stopped creature action");
 }
 animator.PlayAction("castout",4);var preResolved=animator.ActionVersion;
 animator.SetCreatureCastRelease(preResolved,0.5f);Step(.2);
 animator.PlayAction("worship",2);animator.SetCreatureCastRelease(preResolved,0);
 Step(.5);Check(animator.CaptureAction().Clip=="worship",
  "cancelled creature intro cannot replace the next action with recovery");
 // Action loops must terminate as well.
 foreach(var cycling in new[]{"getlow","getlowlp"})library.AddAnimation(cycling,new(){Length=cycling=="getlow"?.5f:1});
 // getlow lasts 0.5 seconds, so after 0.65 the pose has moved on to the linear loop getlowlp.
 animator.PlayAction("getlow",1.5f);Step(.05);Step(.6);
 var holding=animator.CaptureAction();
 Check(holding.Clip=="getlowlp"&&holding.Loop==Animation.LoopModeEnum.Linear,
  "drop bend holds the looping low pose");
 var rebuilt=new CreatureAnimator();AddChild(rebuilt);rebuilt.Setup(library,skeleton,new AnimationProfile());
 ((Node)rebuilt).SetProcess(false);rebuilt.RestoreAction(holding with{Remaining=.01});
 void StepRebuilt(double seconds){((Node)rebuilt)._Process(seconds);((AnimationMixer)rebuilt).Advance(seconds);}
 StepRebuilt(.05);for(int i=0;i<4;i++)StepRebuilt(.25);
 Check(!rebuilt.IsActionPlaying&&rebuilt.CaptureAction()==null,
  "restored loop whose deadline passed before it started still ends");
 GD.Print($"[cast-timing] PASS {_checks} checks");GetTree().Quit(0);
}catch(Exception ex){GD.PrintErr("[cast-timing] FAIL "+ex);GetTree().Quit(1);}}}
