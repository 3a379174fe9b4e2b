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
