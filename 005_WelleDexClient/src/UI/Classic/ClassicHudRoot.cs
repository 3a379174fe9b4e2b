using System;
using System.Collections.Generic;
using Godot;

namespace WelleDex.Client.UI.Classic;

/// <summary>
/// The classic interface: the quickbar, the chat log, the speech bar, the
/// party bar, the compass and the action queue, over Octarine's own world.
/// Octarine's own HUD panels and chat are hidden while it is on.
/// </summary>
public partial class ClassicHudRoot:Control
	{
		public ClassicContext Ctx;
		public ClassicQuickbar Quickbar;
		public ClassicChat Chat;
		public ClassicTalkLine Talk;
		public ClassicPartyBar PartyBar;
		public ClassicCompass Compass;
		public ClassicActionQueue Queue;
		public ClassicRadialSkin Radial;
		/// <summary>
		/// Starts empty so Hide_ does nothing if it runs before _Ready has filled the list.
		/// </summary>
		Control[] _hidden=Array.Empty<Control>();
		ClassicTooltip _hover;
		Control _hoverOwner;
		/// <summary>
		/// Seconds the pointer has stayed on _hoverOwner. It goes back to zero whenever the owner
		/// changes.
		/// </summary>
		double _hoverFor;
		Vector2 _pointer;

		public override void _Ready()
			{
				MouseFilter=MouseFilterEnum.Ignore;
				SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
				var hud=Ctx.Hud;
				_hidden=new Control[] {hud.Player,hud.Queue,hud.Party,hud.Target,hud.Toasts,
						hud.AreaTitle,hud.TopRight,hud.ActionBarSlot,hud.Menu,Ctx.Chat,
						Ctx.ChatInput};
				// Hiding alone leaves the chat box processing, so it is disabled as well and
				// cannot act alongside the speech bar.
				Ctx.ChatInput.ProcessMode=ProcessModeEnum.Disabled;

				// The reused action bar reports through the classic feedback.
				Ctx.ActionBar.User.Feedback=Ctx.Feedback;

				Chat=new ClassicChat { Ctx=Ctx,Name="Chat" };
				AddChild(Chat);
				Compass=new ClassicCompass { Ctx=Ctx,Name="Compass" };
				AddChild(Compass);
				PartyBar=new ClassicPartyBar { Ctx=Ctx,Name="PartyBar" };
				AddChild(PartyBar);
				Queue=new ClassicActionQueue { Ctx=Ctx,Name="ActionQueue" };
				AddChild(Queue);
				Quickbar=new ClassicQuickbar { Ctx=Ctx,Name="Quickbar" };
				AddChild(Quickbar);
				Talk=new ClassicTalkLine { Ctx=Ctx,Name="TalkLine" };
				AddChild(Talk);
				Radial=ClassicRadialSkin.Install(Ctx);
				_hover=ClassicTooltip.Create(Ctx.Assets);
				// The tip sits on its own canvas layer so it draws over every layer numbered below
				// 12.
				var tipLayer=new CanvasLayer { Layer=12,Name="ClassicTooltip" };
				AddChild(tipLayer);
				tipLayer.AddChild(_hover);

				GetViewport().SizeChanged+=Layout;
				Layout();
				Hide_();
			}

		public void Layout()
			{
				var vp=GetViewportRect().Size;
				// Talk must be placed first, because Chat and Compass are laid out from Talk.Top.
				Talk.Place(vp);
				Quickbar.Place(vp);
				Chat.Place(vp,Talk.Top);
				Compass.Place(vp,Talk.Top);
				PartyBar.Place(vp);
				Queue.Place(vp);
			}

		void Hide_()
			{
				// Panels that have been freed are skipped. Visible is only written when a panel is
				// actually showing.
				foreach(var c in _hidden)
					if(GodotObject.IsInstanceValid(c)&&c.Visible)
						c.Visible=false;
			}

		public override void _Process(double delta)
			{
				// Octarine puts its own HUD back over the classic bar when the
				// area, the queue, or the menu changes; keep it clear of the
				// classic pieces.
				Hide_();
				// The classic HUD shows only when there is both a controlled creature and an area.
				var show=Ctx.Session.Controlled!=null&&Ctx.Session.Area!=null;
				if(Visible!=show)
					Visible=show;
				UpdateHover(delta);
			}

		/// <summary>Pointer position, for placing a tip.</summary>
		public override void _Input(InputEvent e)
			{
				// Mouse events injected with Input.ParseInputEvent land here too, so scripted
				// moves also place the tip.
				if(e is InputEventMouse m)
					_pointer=m.Position;
			}

		/// <summary>Lines currently shown on the classic tooltip.</summary>
		public string[] HoverShown=>_hover.Visible?_hover.Lines:null;
		/// <summary>The placed tip's rect and the pointer it was placed for.</summary>
		public (Rect2 rect,Vector2 pointer)? HoverPlacement=>
			_hover.Visible?(_hover.GetRect(),_pointer):null;

		void UpdateHover(double delta)
			{
				var vp=GetViewport();
				if(!Visible)
					{
						_hoverOwner=null;
						_hover.Visible=false;
						return;
					}
				// No tip is shown during a drag, over a control that gives no lines, or over an
				// owner that is hidden.
				var hit=vp.GuiIsDragging()
					?null:ClassicTooltip.LinesFor(vp.GuiGetHoveredControl());
				if(hit==null||!hit.Value.source.IsVisibleInTree())
					{
						_hoverOwner=null;
						_hover.Visible=false;
						return;
					}
				// A new owner restarts the delay and hides the previous owner's tip straight away.
				if(hit.Value.source!=_hoverOwner)
					{
						_hoverOwner=hit.Value.source;
						_hoverFor=0;
						_hover.Visible=false;
					}
				_hoverFor+=delta;
				// A tip waits for 0.4 s of steady hovering unless its lines are marked immediate.
				if(!hit.Value.instant&&_hoverFor<0.4)
					return;
				_hover.SetLines(hit.Value.lines);
				// An owner whose lines turn out empty shows no tip.
				if(_hover.Lines.Length==0)
					{
						_hover.Visible=false;
						return;
					}
				_hover.PlaceAt(_pointer,GetViewportRect().Size);
				_hover.Visible=true;
			}
	}
