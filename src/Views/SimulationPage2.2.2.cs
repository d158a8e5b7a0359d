/*
 * Builds the banner for a teacher-set challenge, grades the student's circuit against that
 * challenge's expected behaviour, and runs a per-challenge work clock. The clock keeps its state
 * in Preferences under keys tied to the challenge id: a started flag, a stopped flag and the
 * banked seconds. `_workSessionStart` marks the start of the current session that is not yet
 * banked, and `DateTime.MinValue` means no session is open. `BankWorkTime` folds a session into
 * the stored total, while `UpdateTimerChip` shows the stored total plus the live session without
 * saving it. The banner, the timer chip and the intro blocker are all added by hand to the page's
 * root Grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using CylaRex.Canvas;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
	/// <summary>
	/// When the challenge has no per-input behaviour matrix, the idle pair is graded, and the
	/// active pair too if one is given. Gamepad pairs are always appended. Scenarios are explored
	/// only when a matrix exists; otherwise an empty set is used. For each input mask, the trace
	/// callback reuses a precomputed trace if there is one. If not, it runs `TraceBlocks` with
	/// overrides derived from that mask.
	/// </summary>
	private CylaRex.Services.InputScenarioGrader.Result GradeAcrossScenarios(CircuitChallenge cc, List<string> studentIdle, List<string>? studentActive, IEnumerable<(List<string> Expected, List<string> Student)> gamepadPairs)
	{
		bool hasMatrix = cc.ExpectedBehaviorByInputs.Count > 0;
		List<(List<string>, List<string>)> list = new List<(List<string>, List<string>)>();
		if (!hasMatrix)
		{
			list.Add((cc.ExpectedBehavior, studentIdle));
			if (studentActive != null)
			{
				list.Add((cc.ExpectedBehaviorActive, studentActive));
			}
		}
		list.AddRange(gamepadPairs);
		InputScenarioGrader.ScenarioSet scenarioSet = ((!hasMatrix) ? new InputScenarioGrader.ScenarioSet() : ExploreInputScenarios());
		return InputScenarioGrader.Grade(cc.ExpectedBehaviorByInputs, cc.ExpectedInputChannels, scenarioSet.Channels, (int mask) => scenarioSet.Traces.TryGetValue(mask, out var value) ? value : TraceBlocks(idle: false, run: true, storm: true, null, InputScenarioGrader.Overrides(scenarioSet.Channels, mask)), list, (string nm) => _engine.ButtonPressedWhenActive(nm));
	}

	/// <summary>
	/// Counts components per runtime type name, and only for names in `ValidatableComponentTypes`.
	/// For example, two of one listed type and one of another give counts of 2 and 1. Unlisted
	/// types are skipped, so a canvas with none of the listed types gives an empty dictionary.
	/// </summary>
	private Dictionary<string, int> DeriveComponentRequirements()
	{
		Dictionary<string, int> dictionary = new Dictionary<string, int>();
		foreach (CanvasComponent component in _controller.Components)
		{
			string name = component.GetType().Name;
			if (ValidatableComponentTypes.Contains(name))
			{
				dictionary[name] = dictionary.GetValueOrDefault(name) + 1;
			}
		}
		return dictionary;
	}

	/// <summary>
	/// Does nothing without a class challenge. Otherwise it builds a banner row with the text, size
	/// controls, an optional hint, validate/help buttons and a collapse button, plus a hidden chip
	/// that reopens the banner.
	/// </summary>
	private void InjectClassChallengeBanner()
	{
		CircuitChallenge? cc = _classChallenge;
		if (cc == null)
		{
			return;
		}
		Border banner = new Border
		{
			Padding = new Thickness(14.0, 10.0),
			StrokeThickness = 1.0,
			Stroke = Color.FromArgb("#D29922"),
			Margin = new Thickness(0.0)
		};
		banner.StrokeShape = new RoundRectangle
		{
			CornerRadius = 0.0
		};
		LinearGradientBrush linearGradientBrush = new LinearGradientBrush
		{
			StartPoint = new Point(0.0, 0.0),
			EndPoint = new Point(1.0, 0.0)
		};
		linearGradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb("#2A2210"), 0f));
		linearGradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb("#15100A"), 1f));
		banner.Background = linearGradientBrush;
		Grid grid = new Grid
		{
			ColumnDefinitions = 
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto)
			},
			ColumnSpacing = 8.0
		};
		VerticalStackLayout verticalStackLayout = new VerticalStackLayout
		{
			Spacing = 2.0,
			VerticalOptions = LayoutOptions.Center
		};
		verticalStackLayout.Children.Add(new Label
		{
			Text = "🎓 تحدي من معلمك",
			TextColor = Color.FromArgb("#D29922"),
			FontSize = 11.0
		});
		Label titleLbl = new Label
		{
			Text = cc.Title + "  " + new string('★', cc.Difficulty),
			TextColor = Colors.White,
			FontSize = 14.0,
			FontAttributes = FontAttributes.Bold
		};
		verticalStackLayout.Children.Add(titleLbl);
		Label? descLbl = null;
		// The description is added only when it is non-empty. It sits in a ScrollView capped at
		// 180 units high, so a long text cannot push the canvas off screen.
		if (!string.IsNullOrEmpty(cc.Desc))
		{
			descLbl = new Label
			{
				Text = cc.Desc,
				TextColor = Theme.SilkscreenDim,
				LineBreakMode = LineBreakMode.WordWrap,
				FontSize = 11.0
			};
			verticalStackLayout.Children.Add(new ScrollView
			{
				Content = descLbl,
				MaximumHeightRequest = 180.0
			});
		}
		grid.Add(verticalStackLayout, 0, 0);
		// The base font sizes are captured before the saved scale (default 1.0) is applied.
		// `descBase` is 0 when there is no description label.
		double titleBase = titleLbl.FontSize;
		double descBase = descLbl?.FontSize ?? 0.0;
		ApplyChallengeTextScale(Preferences.Get("challenge_text_scale", 1.0));
		grid.Add(ChallengeTextSizeControls(ApplyChallengeTextScale), 1, 0);
		if (!string.IsNullOrEmpty(cc.Hint))
		{
			Button hintBtn = new Button
			{
				Text = "💡",
				BackgroundColor = Color.FromArgb("#33000000"),
				TextColor = Colors.White,
				FontSize = 14.0,
				CornerRadius = 15,
				WidthRequest = 36.0,
				HeightRequest = 36.0,
				Padding = new Thickness(0.0),
				VerticalOptions = LayoutOptions.Center
			};
			hintBtn.Clicked += ShowHint;
			grid.Add(hintBtn, 2, 0);
		}
		Button validateBtn = new Button
		{
			Text = "✓ تحقق وتسليم",
			TextColor = Colors.White,
			FontAttributes = FontAttributes.Bold,
			VerticalOptions = LayoutOptions.Center,
			FontSize = 13.0,
			CornerRadius = 20,
			Padding = new Thickness(16.0, 8.0)
		};
		LinearGradientBrush linearGradientBrush2 = new LinearGradientBrush
		{
			StartPoint = new Point(0.0, 0.0),
			EndPoint = new Point(1.0, 0.0)
		};
		linearGradientBrush2.GradientStops.Add(new GradientStop(Color.FromArgb("#D29922"), 0f));
		linearGradientBrush2.GradientStops.Add(new GradientStop(Color.FromArgb("#9E6A03"), 1f));
		validateBtn.Background = linearGradientBrush2;
		validateBtn.Clicked += OnValidateClassChallenge;
		// The help button appears only for a tournament challenge that is not a test run, has not
		// ended, and is not being viewed by a teacher. It then shares column 3 with the validate
		// button.
		if (cc.TournamentId != null && !cc.IsTestRun && !cc.TournamentEnded && !ClassroomService.Instance.IsTeacher)
		{
			_helpBtn = new Button
			{
				Text = HelpButtonText(TournamentService.HelpsUsed(cc.Id)),
				BackgroundColor = Color.FromArgb("#33000000"),
				TextColor = Colors.White,
				BorderColor = Color.FromArgb("#D29922"),
				BorderWidth = 1.0,
				FontAttributes = FontAttributes.Bold,
				VerticalOptions = LayoutOptions.Center,
				FontSize = 13.0,
				CornerRadius = 20,
				Padding = new Thickness(12.0, 8.0)
			};
			_helpBtn.Clicked += OnClassHelp;
			HorizontalStackLayout helpRow = new HorizontalStackLayout
			{
				Spacing = 6.0,
				VerticalOptions = LayoutOptions.Center
			};
			helpRow.Children.Add(_helpBtn);
			helpRow.Children.Add(validateBtn);
			grid.Add(helpRow, 3, 0);
		}
		else
		{
			grid.Add(validateBtn, 3, 0);
		}
		Button collapseBtn = new Button
		{
			Text = "▲",
			TextColor = Color.FromArgb("#FFD54F"),
			BackgroundColor = Color.FromArgb("#33000000"),
			FontSize = 12.0,
			Padding = new Thickness(0.0),
			WidthRequest = 30.0,
			HeightRequest = 30.0,
			CornerRadius = 15,
			VerticalOptions = LayoutOptions.Center
		};
		grid.Add(collapseBtn, 4, 0);
		banner.Content = grid;
		// This assumes the page content is a Grid; the cast throws if it is not.
		Grid pageGrid = (Grid)Content;
		// A new auto-height row is inserted at index 1, and every child at row 1 or below moves
		// down one row. The existing layout therefore stays intact below the banner, while row-0
		// children stay where they are. `ToList` takes a snapshot before the loop changes
		// children.
		pageGrid.RowDefinitions.Insert(1, new RowDefinition(GridLength.Auto));
		foreach (IView item in pageGrid.Children.ToList())
		{
			if (!(item is BindableObject bindableObject))
			{
				continue;
			}
			if (bindableObject.GetValue(Grid.RowProperty) is int num && num >= 1)
			{
				bindableObject.SetValue(Grid.RowProperty, num + 1);
			}
		}
		banner.SetValue(Grid.RowProperty, 1);
		pageGrid.Children.Add(banner);
		Button reopenChip = new Button
		{
			Text = "🎓 التحدي ▼",
			TextColor = Colors.White,
			FontSize = 11.0,
			FontAttributes = FontAttributes.Bold,
			Padding = new Thickness(10.0, 4.0),
			CornerRadius = 14,
			HorizontalOptions = LayoutOptions.End,
			VerticalOptions = LayoutOptions.Start,
			Margin = new Thickness(0.0, 6.0, 10.0, 0.0),
			IsVisible = false
		};
		reopenChip.Background = new LinearGradientBrush
		{
			StartPoint = new Point(0.0, 0.0),
			EndPoint = new Point(1.0, 0.0),
			GradientStops = 
			{
				new GradientStop(Color.FromArgb("#D29922"), 0f),
				new GradientStop(Color.FromArgb("#9E6A03"), 1f)
			}
		};
		// After the shift, row 2 is the first row under the banner, so the reopen chip floats at
		// the top of the content area.
		reopenChip.SetValue(Grid.RowProperty, 2);
		pageGrid.Children.Add(reopenChip);
		// These references let `CollapseClassBanner` toggle the banner and the chip later.
		_classBanner = banner;
		_classReopenChip = reopenChip;
		collapseBtn.Clicked += Collapse;
		reopenChip.Clicked += Reopen;
	}

	/// <summary>
	/// Returns a horizontal stack of two size buttons with steps of -1 and +1.
	/// </summary>
	private static View ChallengeTextSizeControls(Action<double> apply)
	{
		return new HorizontalStackLayout
		{
			Spacing = 4.0,
			VerticalOptions = LayoutOptions.Center,
			Children = 
			{
				MkSizeBtn("\uf010", "تصغير خط التعليمات", -1),
				MkSizeBtn("\uf00e", "تكبير خط التعليمات", 1)
			}
		};
	}

	/// <summary>
	/// Acts only once both the banner and the reopen chip exist; before that it is a no-op.
	/// </summary>
	private void CollapseClassBanner()
	{
		if (_classBanner != null && _classReopenChip != null)
		{
			_classBanner.IsVisible = false;
			_classReopenChip.IsVisible = true;
		}
	}

	/// <summary>
	/// The Preferences key under which banked work seconds are stored for a challenge.
	/// </summary>
	private static string WorkTimeKey(string ccId)
	{
		return "cctime_" + ccId;
	}

	/// <summary>
	/// The started flag persists across sessions; it is false whenever no class challenge is set.
	/// </summary>
	private bool ChallengeStarted
	{
		get
		{
			if (_classChallenge != null)
			{
				return Preferences.Get("ccstarted_" + _classChallenge.Id, defaultValue: false);
			}
			return false;
		}
	}

	private bool TimerStopped
	{
		get
		{
			if (_classChallenge != null)
			{
				return Preferences.Get("cctimerstop_" + _classChallenge.Id, defaultValue: false);
			}
			return false;
		}
	}

	/// <summary>
	/// Shows the chip whenever the challenge has started. A new session opens only when the timer
	/// is not stopped, so a stopped timer shows its frozen total.
	/// </summary>
	private void StartWorkClock()
	{
		if (_classChallenge != null && ChallengeStarted)
		{
			ShowTimerChip();
			if (!TimerStopped)
			{
				_workSessionStart = DateTime.UtcNow;
			}
		}
	}

	/// <summary>
	/// The started flag is stored first so that the check inside `StartWorkClock` passes.
	/// </summary>
	private void BeginChallengeTimer()
	{
		if (_classChallenge != null)
		{
			Preferences.Set("ccstarted_" + _classChallenge.Id, value: true);
			StartWorkClock();
		}
	}

	/// <summary>
	/// Banking comes first so the saved total includes the open session. For example, 100 stored
	/// seconds plus a 30-second session gives 130. The first-pass time is written only if absent,
	/// so later passes never overwrite it. Clearing `_workSessionStart` afterwards stops further
	/// banking or display from adding time.
	/// </summary>
	private void StopChallengeTimer()
	{
		if (_classChallenge != null && !TimerStopped)
		{
			string text = TournamentService.FirstPassTimeKey(_classChallenge.Id);
			double banked = BankWorkTime();
			if (!Preferences.ContainsKey(text))
			{
				Preferences.Set(text, banked);
			}
			Preferences.Set("cctimerstop_" + _classChallenge.Id, value: true);
			_workSessionStart = DateTime.MinValue;
			_solveTicker?.Stop();
			UpdateTimerChip();
		}
	}

	/// <summary>
	/// Clears the stopped flag, then `StartWorkClock` opens a fresh session from now.
	/// </summary>
	private void ResumeChallengeTimer()
	{
		if (_classChallenge != null)
		{
			Preferences.Set("cctimerstop_" + _classChallenge.Id, value: false);
			StartWorkClock();
		}
	}

	/// <summary>
	/// Zeroes the banked total and closes any open session before restarting the clock. The
	/// first-pass time key is left untouched.
	/// </summary>
	private void ResetChallengeTimer()
	{
		if (_classChallenge != null)
		{
			Preferences.Set(WorkTimeKey(_classChallenge.Id), 0.0);
			Preferences.Set("cctimerstop_" + _classChallenge.Id, value: false);
			_workSessionStart = DateTime.MinValue;
			StartWorkClock();
		}
	}

	/// <summary>
	/// Adds the seconds since `_workSessionStart` to the stored total and saves it. It then moves
	/// the start to now so the same seconds are never counted twice. With no open session it just
	/// returns the stored value.
	/// </summary>
	private double BankWorkTime()
	{
		if (_classChallenge == null)
		{
			return 0.0;
		}
		string text = WorkTimeKey(_classChallenge.Id);
		double num = Preferences.Get(text, 0.0);
		if (_workSessionStart != DateTime.MinValue)
		{
			num += (DateTime.UtcNow - _workSessionStart).TotalSeconds;
			Preferences.Set(text, num);
			_workSessionStart = DateTime.UtcNow;
		}
		return num;
	}

	/// <summary>
	/// The chip, label and ticker are built once and reused on later calls. The row is clamped to
	/// between 0 and 2; for example, 4 rows gives row 2 and 1 row gives row 0. `InputTransparent`
	/// lets taps reach the content beneath it.
	/// </summary>
	private void ShowTimerChip()
	{
		if (_classChallenge == null || !(Content is Grid grid))
		{
			return;
		}
		if (_timerChip == null)
		{
			_timerLbl = new Label
			{
				TextColor = Colors.White,
				FontSize = 13.0,
				FontAttributes = FontAttributes.Bold
			};
			_timerChip = new Border
			{
				BackgroundColor = Color.FromArgb("#CC10151D"),
				Stroke = Color.FromArgb("#D29922"),
				StrokeThickness = 1.0,
				StrokeShape = new RoundRectangle
				{
					CornerRadius = 14.0
				},
				Padding = new Thickness(12.0, 5.0),
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Start,
				Margin = new Thickness(10.0, 6.0, 0.0, 0.0),
				InputTransparent = true,
				Content = _timerLbl
			};
			_timerChip.SetValue(Grid.RowProperty, Math.Min(2, Math.Max(0, grid.RowDefinitions.Count - 1)));
			grid.Children.Add(_timerChip);
			_solveTicker = Dispatcher.CreateTimer();
			_solveTicker.Interval = TimeSpan.FromSeconds(1.0);
			_solveTicker.Tick += delegate
			{
				UpdateTimerChip();
			};
		}
		_timerChip.IsVisible = true;
		UpdateTimerChip();
		if (!TimerStopped)
		{
			// The ticker always exists here, because it is created together with the chip.
			_solveTicker!.Start();
		}
	}

	/// <summary>
	/// Shows the banked total plus the live session, floored at 0. Under an hour it uses mm:ss, so
	/// 125 s shows as 02:05. From an hour up it adds whole hours, so 3725 s shows as 1:02:05. A
	/// stopped timer gets a check mark and green text.
	/// </summary>
	private void UpdateTimerChip()
	{
		if (_timerLbl == null || _classChallenge == null)
		{
			return;
		}
		double num = Preferences.Get(WorkTimeKey(_classChallenge.Id), 0.0);
		if (_workSessionStart != DateTime.MinValue)
		{
			num += (DateTime.UtcNow - _workSessionStart).TotalSeconds;
		}
		TimeSpan timeSpan = TimeSpan.FromSeconds(Math.Max(0.0, num));
		string text = ((!(timeSpan.TotalHours >= 1.0)) ? $"{timeSpan.Minutes:00}:{timeSpan.Seconds:00}" : $"{(int)timeSpan.TotalHours}:{timeSpan.Minutes:00}:{timeSpan.Seconds:00}");
		_timerLbl.Text = (TimerStopped ? ("✅ ⏱ " + text) : ("⏱ " + text));
		_timerLbl.TextColor = (TimerStopped ? Color.FromArgb("#3FB950") : Colors.White);
	}

	/// <summary>
	/// Adding the blocker twice is a no-op, and removing it clears the field so it can be added
	/// again. The overlay spans every row and every column. Its empty TapGestureRecognizer takes
	/// taps so the controls underneath cannot be used.
	/// </summary>
	private void SetIntroBlocker(bool on)
	{
		if (!(Content is Grid grid))
		{
			return;
		}
		if (on)
		{
			if (_introBlocker != null)
			{
				return;
			}
			_introBlocker = new Grid
			{
				BackgroundColor = Color.FromArgb("#59000000")
			};
			_introBlocker.GestureRecognizers.Add(new TapGestureRecognizer());
			_introBlocker.Children.Add(new Border
			{
				BackgroundColor = Color.FromArgb("#CC10151D"),
				Stroke = Color.FromArgb("#D29922"),
				StrokeThickness = 1.0,
				StrokeShape = new RoundRectangle
				{
					CornerRadius = 14.0
				},
				Padding = new Thickness(14.0, 8.0),
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Start,
				Margin = new Thickness(16.0, 12.0, 16.0, 0.0),
				Content = new Label
				{
					Text = "👂 اسمع Braralin الأول — زر «▶\uFE0F ابدأ التحدي» هو اللي بيفتح البناء",
					TextColor = Colors.White,
					FontSize = 13.0,
					FontAttributes = FontAttributes.Bold,
					HorizontalTextAlignment = TextAlignment.Center
				}
			});
			Grid.SetRow(_introBlocker, 0);
			Grid.SetRowSpan(_introBlocker, Math.Max(1, grid.RowDefinitions.Count));
			if (grid.ColumnDefinitions.Count > 1)
			{
				Grid.SetColumnSpan(_introBlocker, grid.ColumnDefinitions.Count);
			}
			grid.Children.Add(_introBlocker);
		}
		else if (_introBlocker != null)
		{
			grid.Children.Remove(_introBlocker);
			_introBlocker = null;
		}
	}

	/// <summary>
	/// A re-entrancy guard means a second click during validation is ignored. The `finally` clears
	/// the flag even if validation throws.
	/// </summary>
	private async void OnValidateClassChallenge(object sender, EventArgs e)
	{
		if (_validatingChallenge)
		{
			return;
		}
		_validatingChallenge = true;
		try
		{
			await ValidateClassChallengeAsync(false);
		}
		finally
		{
			_validatingChallenge = false;
		}
	}

	/// <summary>
	/// Remaining helps are 3 minus the number used, floored at 0. One used shows 2; five used shows
	/// 0.
	/// </summary>
	private static string HelpButtonText(int used)
	{
		return $"🆘 مساعدة ({Math.Max(0, 3 - used)})";
	}
}
