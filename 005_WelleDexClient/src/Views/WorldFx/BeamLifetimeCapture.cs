/*
 * Runs a scripted self-test of beam lifetimes against a live session. It clears the beam player,
 * records the space's existing children so that only nodes created afterwards count as beams, then
 * adds beam effects on the controlled object with different rows, ids and durations and compares
 * the effect count and render-root count after each step. Each failed Check throws, and the catch
 * prints the error and quits with code 1. When every check passes, it saves a screenshot, writes
 * checks.json with the pass count and quits with code 0.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using WelleDex.Aurora.Formats;
using WelleDex.Client.Gameplay;

#nullable disable
namespace WelleDex.Client.Views.WorldFx;

/// Exercises transport-neutral beam restart/expiry and closed native resources.
public static class BeamLifetimeCapture
{
    public static async Task Run(Node host, ClientSession session, string dir)
    {
        // Counts passed checks; the local Check increments it and the total is written to
        // checks.json.
        int checks = 0;
        try
        {
            Directory.CreateDirectory(dir);
            await Wait(3.0);
            // Single() throws unless exactly one WorldFxPlayer child exists, which ends the run
            // with exit code 1.
            BeamFx fx = host.GetChildren().OfType<WorldFxPlayer>().Single().Beams;
            fx.Clear();
            await Wait(0.1);
            // Beams() leaves these pre-existing children out, so its counts include only roots
            // created by the checks below.
            HashSet<Node> existing=((Node)session.Space).GetChildren().ToHashSet();
            ClientContent content=session.Content;
            TwoDA vfx=content.Resources.TwoDA("visualeffects"), progfx=content.Resources.TwoDA("progfx");
            // Keeps the first two visualeffects rows whose ProgFX_Duration points at a progfx row
            // with Type 7; a missing value falls back to -1, which excludes that row.
            int[] rows=Enumerable.Range(0,vfx.RowCount).Where(row=>progfx.GetInt(vfx.GetInt(row,"ProgFX_Duration",-1),"Type",-1)==7).Take(2).ToArray();
            Check(rows.Length==2,"two-installed-beam-rows");
            uint target=session.ControlledId;
            // With the default id 0 and duration 0, the later checks treat each added effect as an
            // instant beam keyed by its row.
            void Add(int row,long id=0,float duration=0)=>fx.Add(target,System.Text.Json.JsonSerializer.SerializeToElement(new{visualEffectRow=row,source=target,id,durationSeconds=duration,casterLevel=0}));
            Node3D[] Beams()=>((Node)session.Space).GetChildren().OfType<Node3D>().Where(n=>!existing.Contains(n)).ToArray();
            int AudioRoots()=>Beams().SelectMany(n=>n.GetChildren()).OfType<AudioStreamPlayer3D>().Count();
            Add(rows[0]); Node3D original=Beams().Single(); int audio=AudioRoots();
            for(int i=0;i<1000;i++) Add(rows[0]);
            Check(fx.Count==1 && Beams().Length==1,"1000-repeats-retain-one-render-root");
            Check(Beams().Single()==original && AudioRoots()==audio,"repeats-reuse-geometry-and-audio");
            Add(rows[1]); Check(fx.Count==2,"different-row-is-independent");
            // Ids 1001 and 1002 with duration -1 are kept as separate effects even though they
            // share row 0, taking the count from 2 to 4.
            Add(rows[0],1001,-1); Add(rows[0],1002,-1); Check(fx.Count==4,"retained-effect-ids-remain-independent");
            // Adding id 1001 again must replace only that effect, so the count stays at 4.
            Add(rows[0],1001,-1);
            await Wait(0.1);
            Check(fx.Count==4 && Beams().Length==4,"same-retained-id-replaces-only-itself");
            fx.Remove(1001);
            await Wait(0.1);
            Check(fx.Count==3 && Beams().Length==3,"effect-removal-leaves-instant-beam");
            // The 0.2 s beam raises the count to 4, and the 0.4 s wait must bring it back to 3.
            Add(rows[0],1003,0.2f);
            await Wait(0.4);
            Check(fx.Count==3 && Beams().Length==3,"temporary-beam-expires");
            // Waiting for FramePostDraw makes the viewport texture hold a finished frame before it
            // is saved.
            await host.ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);
            ((Texture2D)host.GetViewport().GetTexture()).GetImage().SavePng(Path.Combine(dir,"beams.png"));
            // The recipient is removed for one _Process tick so the beams see it missing, then
            // restored so later checks can target it again.
            ObjectView moved=session.Objects[target];
            session.Objects.Remove(target);
            fx._Process(0.01);
            session.Objects[target]=moved;
            await Wait(0.1);
            Check(fx.Count==0 && Beams().Length==0,"recipient-removal-frees-all-roots-and-audio");
            Add(rows[0]); Check(fx.Count==1,"removed-instant-key-can-be-added-again");
            fx.Clear();
            await Wait(0.1);
            Check(fx.Count==0 && Beams().Length==0,"area-clear-frees-roots-and-audio");
            Add(rows[0]); Check(fx.Count==1,"area-clear-resets-instant-keys");
            fx.Clear();
            File.WriteAllText(Path.Combine(dir,"checks.json"),JsonSerializer.Serialize(new{checks,ok=true}));
            GD.Print($"[beam-lifetime] COMPLETE {checks} checks");
            GD.Print("VISUAL|done|1");
            host.GetTree().Quit(0);
        }
        catch(Exception ex){GD.PrintErr(ex.ToString());host.GetTree().Quit(1);}

        // Wait suspends on a one-shot SceneTree timer, which lets frame processing and expiry run
        // in between.
        async Task Wait(double seconds){await host.ToSignal(host.GetTree().CreateTimer(seconds),SceneTreeTimer.SignalName.Timeout);}
        void Check(bool ok,string name){if(!ok)throw new InvalidOperationException(name);checks++;GD.Print($"[beam-lifetime] PASS {name}");}
    }
}
