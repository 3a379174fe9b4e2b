using System;
using Godot;
using static Godot.Control;
using WelleDex.Net;
using static WelleDex.Client.UI.Kit.Palette;
using static WelleDex.Client.UI.Kit.Ui;

namespace WelleDex.Client.UI.FrontEnd;

/// <summary>
/// Fullscreen modal shown when a connection fails or drops. The reason comes from the connection itself (net
/// layer text); the client never names a transport. Opaque chrome-style backdrop.
/// </summary>
public partial class ConnectionFailureScreen : CanvasLayer
{
	/// <summary>The failed connection being displayed.</summary>
	public IConnection? Connection;

	/// <summary>Invoked when the player backs out; the owner resets to the main menu.</summary>
	public Action? Back;

	public bool Showing { get; private set; }

	/// <summary>
	/// Drawn above canvas layers with lower numbers.
	/// </summary>
	public override void _Ready() => Layer = 70;

	public override void _Process(double delta)
	{
		// Builds the notice once, and only after the connection reports a failure reason. Showing
		// is never reset.
		if (Showing || Connection is not IConnectionStatus { FailureReason: { } reason } status) return;
		Showing = true;
		GD.Print($"[client] connection failed: {reason}");

		// Stop keeps clicks from reaching the UI underneath.
		var backdrop = new ColorRect { Color = Bg0, MouseFilter = MouseFilterEnum.Stop };
		backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(backdrop);

		var center = new CenterContainer();
		center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		backdrop.AddChild(center);

		var card = new PanelContainer { ThemeTypeVariation = "CardPanel", CustomMinimumSize = new Vector2(640, 0) };
		center.AddChild(card);
		var vbox = VBox(32);
		card.AddChild(vbox);

		vbox.AddChild(Text(status.Joined ? "Disconnected from server" : "Unable to join server", TextStyle.Title, Accent));
		var reasonLabel = Text(reason, TextStyle.Body);
		reasonLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		reasonLabel.CustomMinimumSize = new Vector2(600, 0);
		vbox.AddChild(reasonLabel);

		var backButton = Primary("Back to the main menu", () => Back?.Invoke());
		backButton.TooltipText = "Leave this connection and return to the main menu.";
		vbox.AddChild(backButton);
	}

	public override void _UnhandledInput(InputEvent e)
	{
		// Cancel acts as Back only while the notice is up. It is consumed so nothing else handles
		// it.
		if (!Showing || !e.IsActionPressed("ui_cancel")) return;
		GetViewport().SetInputAsHandled();
		Back?.Invoke();
	}
}
