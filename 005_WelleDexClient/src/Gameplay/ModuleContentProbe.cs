/*
 * Drives a ClientSession over a loopback connection through a scripted module lifecycle and checks
 * each observable effect, returning 0 when all checks pass and 1 otherwise. Messages queued on the
 * server end take effect only when the probe calls session._Process, so each batch of sends is
 * followed by explicit process calls. The script loads a first module and area, then starts a
 * cutscene, a rest and a pause. It interrupts a pending area and a partial download with new
 * Welcome messages, and checks that held areas, held notices and the old resources are discarded.
 * Only the verified replacement package should install. Passed labels are written to result.json,
 * and a failure's text to failure.txt.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Godot;
using WelleDex.Aurora.Formats;
using WelleDex.Aurora.Resources;
using WelleDex.Client.Audio;
using WelleDex.Client.UI;
using WelleDex.Client.Views;
using WelleDex.Net;
namespace WelleDex.Client.Gameplay;
// Catalogue replacement resets module presentation and discards held work.
public static class ModuleContentProbe
{
	public static async Task<int> Run(Node parent, string directory)
	{
		Directory.CreateDirectory(directory);
		var checks = new List<string>();
		// Throws on the first false condition with its label as the message, so checks holds, in
		// order, only the labels that passed, and the catch block records the failing label.
		void Check(bool value, string label)
		{
			if (!value) throw new InvalidOperationException(label);
			checks.Add(label);
		}
		var (client, server) = LoopbackConnection.CreatePair();
		// Every probe message goes from the server end to the client session through this helper.
		void Send(byte[] data) => server.Send(data, true);
		var session = new ClientSession
		{
			Connection = client,
			Paths = new GamePaths(directory, directory, "en"),
		};
		parent.AddChild(session);
		// The presentation nodes sit under a disabled parent, so their own _Process never runs,
		// and the probe advances fx by exact amounts.
		var space = new Node { ProcessMode = Node.ProcessModeEnum.Disabled };
		parent.AddChild(space);
		var hud = new CanvasLayer();
		space.AddChild(hud);
		var input = new PlayerInput { Session = session };
		space.AddChild(input);
		var interaction = new Interaction { Session = session };
		space.AddChild(interaction);
		var dialog = new DialogPanel();
		space.AddChild(dialog);
		var chat = new ChatLog();
		space.AddChild(chat);
		var fx = new PlayerFx
		{
			Session = session,
			Hud = hud,
			Input_ = input,
			Interaction = interaction,
			Dialog = dialog,
			Chat = chat,
		};
		space.AddChild(fx);
		try
		{
		var window = new UiTheme.Window { Visible = true };
		parent.AddChild(window);
		WindowStack.Activate(window);
		// Closing this window issues a request, and a later loop that drains the server fails if
		// any ClientRequest reached it during replacement.
		window.Closed += () => session.Request("old-close", null);
		session.ModuleCleared += WindowStack.CloseAll;
		int changes = 0, loaded = 0, notices = 0;
		session.ContentChanged += () => changes++;
		session.AreaLoaded += () => loaded++;
		session.NotifyReceived += _ => notices++;
		session.AreaLoading += _ => { };
		void SendReplicated(string kind, object data) => Send(new NotifyMessage
		{
			Kind = kind, Subject = 77, Json = JsonSerializer.Serialize(data)
		}.Write());

		Send(new WelcomeMessage { ModuleName = "first" }.Write());
		Send(new LoadAreaMessage { AreaId = 1, ResRef = "first" }.Write());
		// Three process passes are needed before the first area counts as loaded.
		session._Process(0);
		session._Process(0);
		session._Process(0);
		Check(loaded == 1 && session.Area is { Info.AreaId: 1 }, "initial area loads after its normal delay");
		var firstContent = session.Content!;
		var firstAudio = session.AreaAudio;
		Check(firstAudio != null && ReferenceEquals(firstAudio.Resources, firstContent.Resources),
			"initial audio uses first catalogue");
		Send(new ControlObjectMessage { ObjectId = 77 }.Write());
		SendReplicated("rest", new { state = "started", duration = 10f });
		SendReplicated("cutscene", new { enabled = true });
		session._Process(0);
		// Advances the rest clock by one second; the second call comes after pause, so RestElapsed
		// stays 1 rather than 2.
		fx._Process(1);
		SendReplicated("pause", new { state = 1 });
		session._Process(0);
		fx._Process(1);
		Check(!hud.Visible && dialog.Cutscene && !input.IsProcessing()
			&& !input.IsProcessingUnhandledInput() && interaction.Suspended
			&& !interaction.IsProcessingUnhandledInput(), "actual cutscene disables HUD and player input");
		Check(fx.RestActive && fx.RestDuration == 10 && fx.RestElapsed == 1 && fx.RestPaused,
			"actual rest advances then pause freezes its clock");
		// Reset so that only notices arriving from here on are counted.
		notices = 0;
		Send(new LoadAreaMessage { AreaId = 2, ResRef = "discarded" }.Write());
		session._Process(0);
		Check(session.PendingArea is { AreaId: 2 }, "old area pending before switch");
		Check(fx.RestActive && fx.RestPaused && dialog.Cutscene,
			"ordinary pending area does not clear within-module presentation");
		// These resets are queued but never processed before the next Welcome, so notices staying
		// at 0 later shows they were dropped with the old module.
		SendReplicated("cutscene", new { enabled = false });
		SendReplicated("pause", new { state = 0 });
		SendReplicated("rest", new { state = "cancelled" });

		var oldGuid = Guid.NewGuid();
		// The hash is of random bytes, so this download cannot complete, and only 2 of its 100
		// bytes are ever sent.
		var oldSha = Convert.ToHexString(SHA1.HashData(oldGuid.ToByteArray())).ToLowerInvariant();
		var oldFile = new ContentFile
		{
			Kind = ContentKind.ModuleResources,
			Name = "module_resources",
			Sha1 = oldSha,
			Size = 100,
		};
		Send(new WelcomeMessage { ModuleName = "interrupted", Files = [oldFile] }.Write());
		Send(new ContentChunkMessage { Sha1 = oldSha, Offset = 0, Total = 100, Data = [1, 2] }.Write());
		Send(new LoadAreaMessage { AreaId = 3, ResRef = "held_old" }.Write());
		Send(new NotifyMessage { Kind = "old-module" }.Write());
		session._Process(0);
		Check(session.ModuleName == "interrupted" && session.Content == null,
			"new Welcome interrupts pending area");
		Check(session.PendingArea == null && session.Area == null && session.ControlledId == 0,
			"old module scene and pending area cleared");
		Check(hud.Visible && !dialog.Cutscene && input.IsProcessing() && input.IsProcessingUnhandledInput()
			&& !interaction.Suspended && interaction.IsProcessingUnhandledInput(),
			"replacement restores actual player controls without held reset notices");
		Check(!fx.RestActive && !fx.RestPaused && fx.RestDuration == 0 && fx.RestElapsed == 0,
			"replacement clears paused/rest presentation and clock");
		Check(notices == 0, "old cutscene pause and rest resets really were discarded");
		Check(!window.Visible, "old-module window closes during catalogue replacement");
		while (server.TryReceive(out var received))
			Check(new MessageReader(received).Type != MessageType.ClientRequest,
				"old close callback sends no request into replacement module");
		// Freed once the close checks are done, because the finally block does not free the
		// window.
		window.Free();
		Check(session.AreaAudio == null && !GodotObject.IsInstanceValid(firstAudio),
			"old catalogue audio released");

		var replacementGuid = Guid.NewGuid().ToString("N");
		// Builds a real ERF holding one 2DA whose single row contains a fresh GUID, so the later
		// lookup can match only if this exact package was installed. Its SHA1 is taken from the
		// written bytes, so verification passes.
		var erf = Erf.Write([new ErfEntry("probe", 2017,
				Encoding.UTF8.GetBytes("2DA V2.0\n\nValue\n0 " + replacementGuid + "\n"))],
			"ERF ");
		var replacementSha = Convert.ToHexString(SHA1.HashData(erf)).ToLowerInvariant();
		var replacementFile = new ContentFile
		{
			Kind = ContentKind.ModuleResources,
			Name = "module_resources",
			Sha1 = replacementSha,
			Size = erf.Length,
		};
		// Hiding the HUD first checks that replacement does not force it visible when no cutscene
		// was active.
		hud.Visible = false;
		Send(new WelcomeMessage { ModuleName = "replacement", Files = [replacementFile] }.Write());
		// A late chunk for the old hash, arriving after the new Welcome, must not be applied.
		Send(new ContentChunkMessage { Sha1 = oldSha, Offset = 2, Total = 100, Data = [3] }.Write());
		Send(new LoadAreaMessage { AreaId = 4, ResRef = "replacement" }.Write());
		session._Process(0);
		Check(!hud.Visible, "replacement preserves a hidden HUD when no cutscene is active");
		Check(session.ModuleName == "replacement" && session.Content == null,
			"Welcome interrupts an active content download");
		Check(notices == 0 && loaded == 1, "held old notices and areas discarded");
		// Sends the whole package as a single chunk.
		Send(new ContentChunkMessage
		{
			Sha1 = replacementSha,
			Total = erf.Length,
			Data = erf,
		}.Write());
		session._Process(0);
		session._Process(0);
		session._Process(0);
		Check(session.Content!.Resources.TwoDA("probe")!.Get(0, "Value") == replacementGuid,
			"replacement module table resolves from verified package");
		Check(loaded == 2 && session.Area is { Info.AreaId: 4 }, "only replacement area is released after download");
		Check(session.AreaAudio != null && ReferenceEquals(session.AreaAudio.Resources, session.Content.Resources),
			"replacement audio uses new resources");
		// The value 2 counts one change for the first module and one for the replacement, because
		// the interrupted module never installed content.
		Check(changes == 2 && ReferenceEquals(session.Content, firstContent) == false,
			"content change notification follows verified installation only");
		// Waiting one frame lets the deferred removal of the retired resources run before their
		// sources are checked.
		await parent.ToSignal(parent.GetTree(), SceneTree.SignalName.ProcessFrame);
		Check(firstContent.Resources.Sources.Count == 0,
			"retired resource sources disposed after deferred removal frame");
		File.WriteAllText(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(new
		{
			checks,
		}, new JsonSerializerOptions { WriteIndented = true }));
		GD.Print($"[module-content] {checks.Count} checks passed");
		return 0;
		}
		catch (Exception failure)
		{
			File.WriteAllText(Path.Combine(directory, "failure.txt"), failure.ToString());
			GD.PrintErr(failure);
			return 1;
		}
		finally
		{
			// Runs on both success and failure, so the session and its presentation nodes are
			// freed either way.
			space.Free();
			session.Free();
		}
	}
}
