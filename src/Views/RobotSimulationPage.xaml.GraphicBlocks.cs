/*
 * Builds the editor views for the map, delay, while/until, if/else-if/else, conditional and repeat
 * blocks of the robot program editor, each on a BlockShell background. Every builder lays its
 * controls out in grids and vertical stacks. Each control is bound through callbacks that write
 * straight back into the CodeBlock's properties, so edits change the model directly. The if
 * builder also edits the block structure: it adds else-if branch blocks, and it tracks the else
 * section through the page-level _elseAdded set. After those changes it calls RebuildAndNotify.
 */
using CylaRex.Engine;
using CylaRex.Models;

namespace CylaRex.Views;

public partial class RobotSimulationPage
{
	// ── map input/output ──────────────────────────────────────────────────

	View MakeMapBlock(CodeBlock block)
	{
		// The map block is two grid rows stacked vertically: source pin and input range on top,
		// output range and target pin below.
		var shell = BlockShell("#1F1A0A", block);

		// Row 1: accent · 🔀 map · [input pin picker] · from · [lo] – [hi] · ✕
		var row1 = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection
			{
				new ColumnDefinition { Width = 4 },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = 76 },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = 50 },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = 50 },
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = 30 },
			},
			ColumnSpacing = 5,
		};
		// Column 7 is a star-width spacer that stays empty, so the delete button is pushed to the
		// far right in column 8 however wide the labels are.
		row1.Add(AccentBar("#E3B341"), 0, 0);
		row1.Add(Lbl("🔀 map", "#E3B341", bold: true), 1, 0);
		row1.Add(AllPinPicker(block,
			b => b.MapSourcePin,
			(b, v) => b.MapSourcePin = v), 2, 0);
		row1.Add(Lbl("from"), 3, 0);
		// Each NumberEntry gets the current bound value plus a setter lambda, so edits land in
		// MapFromLow/MapFromHigh on the same block instance.
		row1.Add(NumberEntry(block.MapFromLow, v => block.MapFromLow = v, "#2A1F00"), 4, 0);
		row1.Add(Lbl("–"), 5, 0);
		row1.Add(NumberEntry(block.MapFromHigh, v => block.MapFromHigh = v, "#2A1F00"), 6, 0);
		row1.Add(DeleteBtn(block), 8, 0);

		// Row 2: accent · to · [lo] – [hi] · → · [output picker]
		var row2 = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection
			{
				new ColumnDefinition { Width = 4 },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = 50 },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = 50 },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = 76 },
				new ColumnDefinition { Width = GridLength.Star },
			},
			ColumnSpacing = 5,
			Margin = new Thickness(0, 1, 0, 0),
		};
		// The second row builds its accent bar by hand: a 2-wide, centred BoxView inside the
		// 4-wide column, instead of an AccentBar call.
		var accentBar2 = new BoxView { Color = Color.FromArgb("#E3B341"), WidthRequest = 2, CornerRadius = 1, HorizontalOptions = LayoutOptions.Center };
		row2.Add(accentBar2, 0, 0);
		row2.Add(Lbl("to"), 1, 0);
		row2.Add(NumberEntry(block.MapToLow, v => block.MapToLow = v, "#2A1F00"), 2, 0);
		row2.Add(Lbl("–"), 3, 0);
		row2.Add(NumberEntry(block.MapToHigh, v => block.MapToHigh = v, "#2A1F00"), 4, 0);
		row2.Add(Lbl("→"), 5, 0);
		// The target picker uses the same AllPinPicker as the source, with getter/setter lambdas
		// for MapTargetPin, so both ends can choose from the same set of pins.
		row2.Add(AllPinPicker(block,
			b => b.MapTargetPin,
			(b, v) => b.MapTargetPin = v), 6, 0);

		// Rows stacked vertically
		var content = new VerticalStackLayout { Spacing = 4 };
		// Order matters here: row1 holds the input side and must come before row2's output side
		// for the block to read as "map from … to …".
		content.Children.Add(row1);
		content.Children.Add(row2);

		shell.Content = content;
		return shell;
	}

	// ── simple: delay ─────────────────────────────────────────────────────

	View MakeDelayBlock(CodeBlock block)
	{
		var shell = BlockShell("#1F1A10", block);

		// ValueOrVarControls returns a pair of controls for the delay value plus a switch control,
		// all bound to DelayMs.
		var (delaySwitchLeft, delaySwitchRight, delayVsw) =
			ValueOrVarControls(block, block.DelayMs, v => block.DelayMs = v, "#7A3800");

		var row = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection
			{
				new ColumnDefinition { Width = 4 },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = 80 },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = 30 },
			},
			ColumnSpacing = 5,
		};
		row.Add(AccentBar("#F0883E"),      0, 0);
		row.Add(Lbl("⏱️ delay"),           1, 0);
		// Both controls of the pair go into column 2, so they share one 80-wide slot.
		row.Add(delaySwitchLeft,           2, 0);
		row.Add(delaySwitchRight,          2, 0);
		row.Add(Lbl("ms"),                 3, 0);
		row.Add(Lbl("var", "#BB86FC", bold: false), 4, 0);
		// The switch sits after the "var" label in column 5, and column 6 is a star spacer that
		// keeps the delete button at the right edge.
		row.Add(delayVsw,                  5, 0);
		row.Add(DeleteBtn(block),          7, 0);

		shell.Content = row;
		return shell;
	}

	// ── simple: while / until ─────────────────────────────────────────────

	View MakeContainerBlock(CodeBlock block, string label, string accentColor, string bgColor)
	{
		// Shared by the while and until blocks: the caller passes the label and colours, and only
		// a header and the nested child container are built.
		var shell = BlockShell(bgColor, block);

		var headerRow = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection
			{
				new ColumnDefinition { Width = 4 },
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = 30 },
			},
			ColumnSpacing = 6,
		};
		headerRow.Add(AccentBar(accentColor), 0, 0);
		headerRow.Add(Lbl(label, accentColor, bold: true), 1, 0);
		headerRow.Add(DeleteBtn(block), 2, 0);

		var stack = new VerticalStackLayout { Spacing = 6 };
		stack.Children.Add(headerRow);
		// The header must come first: BuildChildrenContainer holds the block's nested blocks and
		// is drawn under it.
		stack.Children.Add(BuildChildrenContainer(block, accentColor));

		shell.Content = stack;
		return shell;
	}

	// ── compound: if / else if / else ─────────────────────────────────────

	View MakeIfBlock(CodeBlock block)
	{
		var shell = BlockShell("#2D2410", block);

		var stack = new VerticalStackLayout { Spacing = 6 };

		// ── Main if header + children ─────────────────────────────────────
		stack.Children.Add(MakeConditionHeader(block, "❓ if", "#D29922", canDelete: true));
		stack.Children.Add(BuildChildrenContainer(block, "#D29922"));

		// ── Else-if branches ──────────────────────────────────────────────
		foreach (var branch in block.ElseIfBranches)
		{
			// A thin divider comes before each else-if branch. Each branch is its own CodeBlock
			// with its own Id, header and children.
			stack.Children.Add(new BoxView { HeightRequest = 1, Color = Color.FromArgb("#3A3020"), Margin = new Thickness(4, 2) });
			stack.Children.Add(SelectableBorder(branch.Id,
				MakeConditionHeader(branch, "❓ else if", "#B08620", canDelete: true)));
			stack.Children.Add(BuildChildrenContainer(branch, "#B08620"));
		}

		// ── + Else If / + Else toolbar ────────────────────────────────────
		var toolbar = new HorizontalStackLayout { Spacing = 5, Margin = new Thickness(BlkBtnFnt, 2, 0, 0) };

		var addElseIfBtn = new Button
		{
			Text            = "+ Else If",
			FontSize        = 10,
			HeightRequest   = 28,
			Padding         = new Thickness(8, 0),
			BackgroundColor = Colors.Transparent,
			TextColor       = Color.FromArgb("#B08620"),
			BorderColor     = Color.FromArgb("#3A3020"),
			BorderWidth     = 1,
			CornerRadius    = 6,
		};
		addElseIfBtn.Clicked += (_, _) =>
		{
			// A new branch starts as an If block on pin D2 expecting High. Order is read before
			// Add, so it is the zero-based index: with two branches it gets Order 2.
			block.ElseIfBranches.Add(new CodeBlock
			{
				BlockType      = CodeBlockType.If,
				ConditionPin   = "D2",
				ConditionState = PinState.High,
				Order          = block.ElseIfBranches.Count
			});
			// The toolbar is fixed when built, so the click handler relies on RebuildAndNotify to
			// produce a view that shows the new branch.
			RebuildAndNotify();
		};
		toolbar.Children.Add(addElseIfBtn);

		// Whether the else section shows is kept in _elseAdded by block Id, not on the block
		// itself. "+ Else" is offered only while the Id is absent.
		if (!_elseAdded.Contains(block.Id))
		{
			var addElseBtn = new Button
			{
				Text            = "+ Else",
				FontSize        = 10,
				HeightRequest   = 28,
				Padding         = new Thickness(8, 0),
				BackgroundColor = Colors.Transparent,
				TextColor       = Color.FromArgb("#8B6914"),
				BorderColor     = Color.FromArgb("#3A3020"),
				BorderWidth     = 1,
				CornerRadius    = 6,
			};
			addElseBtn.Clicked += (_, _) =>
			{
				// Adding the Id and rebuilding is enough to show the else section. ElseChildren is
				// left untouched here.
				_elseAdded.Add(block.Id);
				RebuildAndNotify();
			};
			toolbar.Children.Add(addElseBtn);
		}
		else
		{
			stack.Children.Add(new BoxView { HeightRequest = 1, Color = Color.FromArgb("#3A3020"), Margin = new Thickness(4, 2) });

			// Else section (selectable header with a remove button)
			string elseId = block.Id + "_else";

			var elseHeader = new Grid
			{
				ColumnDefinitions = new ColumnDefinitionCollection
				{
					new ColumnDefinition { Width = 4 },
					new ColumnDefinition { Width = GridLength.Star },
					new ColumnDefinition { Width = 30 },
				},
				ColumnSpacing = 6,
			};
			elseHeader.Add(AccentBar("#8B6914"), 0, 0);
			elseHeader.Add(Lbl("↪ else", "#8B6914", bold: true), 1, 0);

			var deleteElseBtn = new Button
			{
				Text            = "✕",
				BackgroundColor = Color.FromArgb("#2A1215"),
				TextColor       = Color.FromArgb("#F85149"),
				FontSize        = BlkFont,
				WidthRequest    = 30, HeightRequest = 30,
				Padding         = new Thickness(0),
				CornerRadius    = 6,
			};
			deleteElseBtn.Clicked += (_, _) =>
			{
				// Removing the else section does three things: it drops the flag, clears its
				// children and clears any selection on the made-up else Id. Any children it held
				// are lost.
				_elseAdded.Remove(block.Id);
				block.ElseChildren.Clear();
				_selectedIds.Remove(elseId);
				RebuildAndNotify();
			};
			elseHeader.Add(deleteElseBtn, 2, 0);

			stack.Children.Add(SelectableBorder(elseId, elseHeader));
			// This overload of BuildChildrenContainer takes the ElseChildren list instead of a
			// block, because the else section has no CodeBlock of its own.
			stack.Children.Add(BuildChildrenContainer(block.ElseChildren, "#8B6914"));
		}

		// The toolbar is added last, so it sits below any else section. "+ Else If" is always
		// present.
		stack.Children.Add(toolbar);
		shell.Content = stack;
		return shell;
	}

	// ── compound: conditional ─────────────────────────────────────────────

	View MakeConditionalBlock(CodeBlock block, string label, string accentColor, string bgColor)
	{
		// Generic single-branch block: a condition header and child container, styled by the
		// caller.
		var shell = BlockShell(bgColor, block);
		var stack = new VerticalStackLayout { Spacing = 6 };
		stack.Children.Add(MakeConditionHeader(block, label, accentColor, canDelete: true));
		stack.Children.Add(BuildChildrenContainer(block, accentColor));
		shell.Content = stack;
		return shell;
	}

	// ── compound: for ─────────────────────────────────────────────────────

	View MakeForBlock(CodeBlock block)
	{
		var shell = BlockShell("#2D1528", block);
		var stack = new VerticalStackLayout { Spacing = 6 };

		// Repeat count row: numeric or variable
		var (repeatSwitchLeft, repeatSwitchRight, repeatVsw) =
			ValueOrVarControls(block, block.RepeatCount, v => block.RepeatCount = v, "#6E3060");

		var headerRow = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection
			{
				new ColumnDefinition { Width = 4 },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = 60 },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = 30 },
			},
			ColumnSpacing = 6,
		};
		headerRow.Add(AccentBar("#F778BA"), 0, 0);
		headerRow.Add(Lbl("🔢 repeat", "#F778BA", bold: true), 1, 0);
		headerRow.Add(repeatSwitchLeft, 2, 0);
		headerRow.Add(repeatSwitchRight, 2, 0);
		headerRow.Add(Lbl("times"), 3, 0);
		headerRow.Add(Lbl("var", "#888", bold: false), 4, 0);
		headerRow.Add(repeatVsw, 5, 0);
		// Column 6 is a star spacer that keeps the delete button right-aligned. The loop body
		// follows under the header.
		headerRow.Add(DeleteBtn(block), 7, 0);

		stack.Children.Add(headerRow);
		stack.Children.Add(BuildChildrenContainer(block, "#F778BA"));

		shell.Content = stack;
		return shell;
	}
}
