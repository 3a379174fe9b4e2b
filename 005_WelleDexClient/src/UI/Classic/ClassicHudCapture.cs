using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Net;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// A scripted walk over the classic HUD, for eyes: chat on each channel,
/// hovers over a quickbar slot and the portrait, the speech menu, typing,
/// the radial on the player and on another creature, a turned camera, the
/// action queue and a level up. It runs in a booted world and writes a PNG
/// per step.
/// </summary>
public static class ClassicHudCapture
	{
		/// <summary>
		/// shot takes the folder and a step name. wait takes seconds. quit is called on both the
		/// early exit and the normal end.
		/// </summary>
		public static async Task Run(string dir,Func<string,string,Task> shot,
				Func<double,Task> wait,Action quit)
			{
				Directory.CreateDirectory(dir);
				// Four seconds let the booted world settle before the HUD is looked up.
				await wait(4);
				var ctx=ClassicGame.Current;
				if(ctx==null||ClassicHud.Current is not ClassicHudRoot hud)
					{ GD.PrintErr("[classic-hud] the classic interface is not on (run with --ui classic)"); quit(); return; }
				var tree=hud.GetTree();
				var session=ctx.Session;

				async Task NextFrame()
					{
						await hud.ToSignal(tree,SceneTree.SignalName.ProcessFrame);
					}
				async Task MoveTo(Vector2 at)
					{
						var m=new InputEventMouseMotion();
						m.Position=at;
						m.GlobalPosition=at;
						Input.ParseInputEvent(m);
						// Two frames let the motion reach the GUI and the HUD's _Process before
						// the next step.
						await NextFrame();await NextFrame();
					}
				async Task Click(Vector2 at,MouseButton button=MouseButton.Left)
					{
						await MoveTo(at);
						var mask=button==MouseButton.Left?MouseButtonMask.Left:MouseButtonMask.Right;
						var down=new InputEventMouseButton { ButtonIndex=button,Pressed=true };
						down.Position=at;down.GlobalPosition=at;down.ButtonMask=mask;
						Input.ParseInputEvent(down);
						await NextFrame();
						var up=new InputEventMouseButton { ButtonIndex=button,Pressed=false };
						// The release carries no button mask, because no button is held once it is
						// up.
						up.Position=at;up.GlobalPosition=at;
						Input.ParseInputEvent(up);
						await NextFrame();await NextFrame();
					}
				Task PressKey(Key key,bool pressed)
					{
						Input.ParseInputEvent(new InputEventKey { Keycode=key,PhysicalKeycode=key,Pressed=pressed });
						return NextFrame();
					}
				void Say(ChatChannel ch,string text)
					=>session.Send(new ChatSendMessage { Channel=ch,Text=text }.Write(),true);

				// Every capture starts from a still HUD: the pointer parked
				// over empty ground.
				await MoveTo(new Vector2(640,300));

				await shot(dir,"h1_hud");

				// The chat channels, then a feedback line and the journal
				// asking for attention.
				Say(ChatChannel.Talk,"Hello there, this is the talk channel.");
				Say(ChatChannel.Shout,"This is a shout.");
				Say(ChatChannel.Whisper,"And a whisper.");
				Say(ChatChannel.Party,"Party chat.");
				ctx.Feedback("Feedback: a journal entry was updated.");
				ctx.Journal.SetAttention(true);
				await wait(1);
				await shot(dir,"h2_chat");

				// tooltip over a quickbar slot, and over the portrait
				var slot=hud.Quickbar.Slots[0];
				await MoveTo(slot.GetGlobalRect().GetCenter());
				// 1.2 s is longer than the HUD's 0.4 s tooltip delay, so the slot's tip is up for
				// the shot.
				await wait(1.2);await shot(dir,"h3_slot_hover");
				await MoveTo(hud.PartyBar.Portrait.GetGlobalRect().GetCenter());
				// Logs the tip lines shown, or "(none)" when no tip is visible.
				GD.Print("[classic-hud] portrait hover: "+string.Join(" | ",hud.HoverShown??new[] { "(none)" }));
				await shot(dir,"h3b_portrait_hover");
				// Parking the pointer on empty ground again lets the tip go away.
				await MoveTo(new Vector2(640,300));

				// Shift held
				await PressKey(Key.Shift,true);await wait(0.2);
				await shot(dir,"h4_bank2");
				await PressKey(Key.Shift,false);

				// the speech menu
				await Click(new Vector2(20,hud.Talk.Top+10),MouseButton.Left);
				await wait(0.3);await shot(dir,"h5_chat_modes");

				// typing into the chat (Enter opens the box, then per key)
				await Click(new Vector2(20,hud.Talk.Top+10),MouseButton.Left);
				await PressKey(Key.Enter,true);await PressKey(Key.Enter,false);
				foreach(var ch in "typing a line")
					{
						// Each key carries its character, plus a Keycode taken from the upper-case
						// letter. Godot's letter keys share the upper-case character codes, and a
						// space maps to Key.Space.
						Input.ParseInputEvent(new InputEventKey { Unicode=ch,
								Keycode=(Key)char.ToUpperInvariant(ch),Pressed=true });
						await NextFrame();
					}
				await shot(dir,"h6_typing");
				await PressKey(Key.Escape,true);await PressKey(Key.Escape,false);

				// the radial menu, on the player's own character
				var me=session.Controlled;
				if(me!=null)
					{
						// Aims one unit above the character's position, projected to the screen.
						var me2=me.GlobalPosition+Vector3.Up;
						var at=ctx.Camera.UnprojectPosition(me2);
						await Click(at,MouseButton.Right);
						await wait(0.5);await shot(dir,"h7_radial_self");
						// The radial lives under Octarine's own HUD. Its steps are skipped if none
						// is open.
						var radial=ctx.Hud.GetChildren().OfType<RadialMenu>().FirstOrDefault();
						if(radial!=null)
							{
								radial.CaptureHover(1);
								await wait(0.2);
								await shot(dir,"h7b_radial_hover");
								// the Cast Spell submenu
								radial.Choose("Cast Spell");
								await wait(0.4);
								await shot(dir,"h7c_radial_sub");
							}
						await PressKey(Key.Escape,true);await PressKey(Key.Escape,false);
						// the radial on the nearest other creature
						var other=session.Objects.Values
						        .Where(v => v.Kind==ObjectKind.Creature&&v!=me)
						        .OrderBy(v => v.GlobalPosition.DistanceTo(me.GlobalPosition))
						        .FirstOrDefault();
						if(other!=null)
							{
								var at2=ctx.Camera.UnprojectPosition(other.GlobalPosition+Vector3.Up);
								await Click(at2,MouseButton.Right);
								await wait(0.5);
								await shot(dir,"h7d_radial_other");
								await PressKey(Key.Escape,true);await PressKey(Key.Escape,false);
							}
					}

				// the camera turned a quarter
				ctx.Camera.Yaw+=MathF.PI/2;
				await wait(0.6);await shot(dir,"h8_turned");

				// an attack, for the action queue
				session.Send(new ChatSendMessage { Text="/attack" }.Write(),true);
				await wait(0.8);await shot(dir,"h10_queue");

				// clear, and then level up: the level up line and banner
				session.Request("clear-actions",new { index = -1 });
				await wait(0.5);
				session.Send(new ChatSendMessage { Text="/xp 50000" }.Write(),true);
				await wait(1);await shot(dir,"h9_levelup");

				quit();
			}
	}
