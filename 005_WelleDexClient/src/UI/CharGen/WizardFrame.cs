using System.Collections.Generic;
using System.Linq;
using Godot;
using WelleDex.Client.UI.Kit;

namespace WelleDex.Client.UI.CharGen;

/// <summary>The chrome every creation stage shares: a character summary card, a stage title and hint,
/// a stage well the stage fills, a description card, an Error band below the well, and
/// Cancel · Recommend · Back / Next along the bottom.</summary>
public sealed class WizardFrame
{
	public StepRail Rail = null!;
	public Label Caption = null!, Progress = null!, StepTitle = null!, StepHint = null!, ErrorText = null!, DescTitle = null!;
	public Bar ProgressBar = null!;
	public VBoxContainer Content = null!, Side = null!, SummaryBox = null!;
	public PanelContainer ErrorPanel = null!, SummaryCard = null!, DescCard = null!, Stage = null!;
	/// <summary>The well's selected-row description, shown in its own card.</summary>
	public RichTextLabel Desc = null!;
	public TextureRect DescIcon = null!;
	public Control DescIconFrame = null!;
	public Button Cancel = null!, Back = null!, Next = null!, Recommend = null!;

	/// <summary>Builds the chrome into <paramref name="body"/>: the caption, step rail and progress on the
	/// left; the step title and hint, the well, the error band and the buttons in the middle; the summary
	/// card, the stage well and the description card on the right. The stage well starts hidden until
	/// <see cref="SetStage"/>; <paramref name="withoutStage"/> leaves it out of the side column, for a flow
	/// with no creature preview (levelling up).</summary>
	public static WizardFrame Build(VBoxContainer body, string caption, bool withoutStage = false)
	{
		var f = new WizardFrame();
		var columns = Ui.HBox(18);
		columns.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
		body.AddChild(columns);

		// Left: caption, the rail, and the progress pinned to the bottom.
		var left = Ui.VBox(10);
		left.CustomMinimumSize = new Vector2(200, 0);
		columns.AddChild(left);
		f.Caption = Ui.Text(caption.ToUpperInvariant(), Ui.TextStyle.Caption, Palette.Accent);
		f.Caption.AddThemeFontOverride("font", Fonts.UiBold);
		left.AddChild(f.Caption);
		f.Rail = new StepRail { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		left.AddChild(f.Rail);
		f.Progress = Ui.Text("", Ui.TextStyle.Caption);
		left.AddChild(f.Progress);
		f.ProgressBar = new Bar { CustomMinimumSize = new Vector2(0, 6), ShowText = false, ShowTrail = false,
			Fill = Palette.Accent, FillTop = Palette.AccentBright };
		left.AddChild(f.ProgressBar);

		// Middle: the step's title and hint, the well, the error band and the buttons.
		var middle = Ui.VBox(10);
		middle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		columns.AddChild(middle);
		f.StepTitle = Ui.Text("", Ui.TextStyle.Heading);
		middle.AddChild(f.StepTitle);
		f.StepHint = Ui.Text("", Ui.TextStyle.Secondary);
		f.StepHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		middle.AddChild(f.StepHint);
		f.Content = Ui.VBox(10);
		f.Content.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
		middle.AddChild(f.Content);
		f.ErrorPanel = new PanelContainer { Visible = false };
		f.ErrorPanel.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Danger with { A = 0.12f }, 6, Palette.Danger with { A = 0.5f }, 1, 10, 6));
		f.ErrorText = Ui.Text("", Ui.TextStyle.Small, Palette.Danger);
		f.ErrorText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		f.ErrorPanel.AddChild(f.ErrorText);
		middle.AddChild(f.ErrorPanel);
		var buttons = Ui.HBox(8);
		middle.AddChild(buttons);
		f.Cancel = Ui.Ghost("Cancel");
		buttons.AddChild(f.Cancel);
		buttons.AddChild(Ui.Spacer());
		f.Recommend = Ui.Button("Recommend");
		buttons.AddChild(f.Recommend);
		f.Back = Ui.Button("Back");
		buttons.AddChild(f.Back);
		f.Next = Ui.Primary("Next");
		buttons.AddChild(f.Next);

		// Right: the summary card, the stage well and the description card.
		f.Side = Ui.VBox(10);
		f.Side.CustomMinimumSize = new Vector2(320, 0);
		columns.AddChild(f.Side);
		f.SummaryCard = new PanelContainer();
		f.SummaryCard.AddThemeStyleboxOverride("panel", Styles.Card());
		f.SummaryBox = Ui.VBox(6);
		f.SummaryCard.AddChild(f.SummaryBox);
		f.Side.AddChild(f.SummaryCard);
		f.Stage = new PanelContainer { Visible = false, ClipContents = true };
		f.Stage.AddThemeStyleboxOverride("panel", Styles.Inset(0));
		if (!withoutStage) f.Side.AddChild(f.Stage);
		f.DescCard = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		f.DescCard.AddThemeStyleboxOverride("panel", Styles.Card());
		f.Side.AddChild(f.DescCard);
		var desc = Ui.VBox(8);
		f.DescCard.AddChild(desc);
		var head = Ui.HBox(10);
		desc.AddChild(head);
		f.DescIconFrame = new PanelContainer { Visible = false, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
		f.DescIconFrame.AddThemeStyleboxOverride("panel", Styles.Box(Palette.Bg0, 6, Palette.AccentDim, 1, 2));
		f.DescIcon = new TextureRect { CustomMinimumSize = new Vector2(40, 40),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
		f.DescIconFrame.AddChild(f.DescIcon);
		head.AddChild(f.DescIconFrame);
		f.DescTitle = Ui.Text("", Ui.TextStyle.Title);
		f.DescTitle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		f.DescTitle.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		f.DescTitle.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		head.AddChild(f.DescTitle);
		f.Desc = new RichTextLabel { BbcodeEnabled = true, ScrollActive = true, FitContent = false,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		Ui.Style(f.Desc, Ui.TextStyle.Small);
		desc.AddChild(f.Desc);
		return f;
	}

	/// <summary>The selected-row description: a title up top, the text scrolled back to its first line,
	/// and an icon that shows only when there is one.</summary>
	public void SetDescription(string title, string text, Texture2D? icon)
	{
		DescTitle.Text = NwnText.Strip(title);
		Desc.Text = NwnText.Strip(text);
		// Without this, a long earlier description would keep its scroll offset and the new text
		// could open partway down.
		Desc.ScrollToLine(0);
		DescIcon.Texture = icon;
		DescIconFrame.Visible = icon is not null;
	}

	/// <summary>Sizes the stage well: at <paramref name="height"/> normally; when
	/// <paramref name="expanded"/>, the well and the summary card take the spare height and the
	/// description card hides.</summary>
	public void SetStage(float height, bool expanded)
	{
		Stage.Visible = true;
		// When expanded, the minimum height drops to zero so that ExpandFill sizes the well
		// instead of the fixed height.
		Stage.CustomMinimumSize = new Vector2(0, expanded ? 0 : height);
		Stage.SizeFlagsVertical = expanded ? Control.SizeFlags.ExpandFill : Control.SizeFlags.Fill;
		SummaryCard.SizeFlagsVertical = expanded
			? Control.SizeFlags.ExpandFill
			: Control.SizeFlags.Fill;
		DescCard.Visible = !expanded;
	}

	/// <summary>Up to five distinct non-empty errors, one per line, in the band below the well; the band
	/// hides when there are none.</summary>
	public void ShowErrors(IEnumerable<string> errors)
	{
		// Empty strings are dropped before the cap, so they never use up one of the five lines;
		// for example ["a", "", "a", "b"] shows "a" and "b".
		var lines = errors.Where(e => e.Length > 0).Distinct().Take(5).ToList();
		ErrorText.Text = string.Join("\n", lines);
		ErrorPanel.Visible = lines.Count > 0;
	}

	/// <summary>Paints the step rail and the progress, then the current step's title and hint; the hint
	/// hides when empty.</summary>
	public void SetSteps(IReadOnlyList<StepRail.Entry> entries, int currentIndex, string title, string hint)
	{
		Rail.Set(entries);
		// currentIndex is zero-based, so index 2 of 6 entries reads "Step 3 of 6".
		Progress.Text = $"Step {currentIndex + 1} of {entries.Count}";
		ProgressBar.Set(currentIndex + 1, entries.Count, 0);
		StepTitle.Text = title;
		StepHint.Text = hint;
		StepHint.Visible = hint.Length > 0;
	}

	/// <summary>A Grid well: a vertically scrolling container holding a padded GridContainer with a fixed
	/// number of columns and the given gap between cards.</summary>
	public static (ScrollContainer Scroll, GridContainer Grid) CardGrid(int columns, int gap = 10)
	{
		var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		var grid = new GridContainer { Columns = columns, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		grid.AddThemeConstantOverride("h_separation", gap);
		grid.AddThemeConstantOverride("v_separation", gap);
		// The cast below expects Ui.Pad to put the grid directly inside a MarginContainer; that
		// wrapper is set to expand so the grid can take the scroll's full width.
		scroll.AddChild(Ui.Pad(grid, 2, 2, 12, 2));
		((MarginContainer)grid.GetParent()).SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		return (scroll, grid);
	}
}
