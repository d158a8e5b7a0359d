using System.Runtime.InteropServices;
using Microsoft.Maui.Controls.Shapes;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>
/// The Explorer activities, and the reading voice they all share so a child who
/// cannot read can still follow along.
/// </summary>
public partial class CaldeLixPage
{
	// ========================================================================
	//  Activity 4 — Reward and Punishment
	// ========================================================================

	/// <summary>Puts the world back and puts the robot on the start.</summary>
	/// <param name="say">What the host says about what just happened.</param>
	void RewardReset(string say)
	{
		(int r, int c) = RewardLab.Start;
		// PointF takes x then y, so the column goes first and the row second, here and in every
		// slide call.
		_rlScene.Robot = new PointF(c, r);
		_rlScene.Reached = false;
		ExRewardTreeHost.IsVisible = false;
		ExRewardSayLbl.Text = say;
		ExRewardView.Invalidate();
		ExTriesView.Invalidate();
	}

	void OnExRewardForget(object? s, TappedEventArgs e)
	{
		if (_busy) return;
		_rl.Forget();
		// Forgetting also clears the tries graph, so the next run starts a fresh history.
		_rlTries.Bumps.Clear();
		RewardReset("نسيت كل حاجة.\nدوس حاول.");
	}

	async void OnExRewardTry(object? s, TappedEventArgs e)
	{
		if (_busy) return;
		SetBusy(true);
		try
		{
			await ScrollToAsync(ExRewardCard);
			RewardReset("بحاول…");

			List<(int r, int c, int m)> path = new();
			(int r, int c) = RewardLab.Start;
			int bumps = 0;
			int step = 0;

			// Bumps count as steps too, so a try ends after 24 moves of either kind even if the
			// robot never reaches the goal.
			while ((r, c) != RewardLab.Goal && step < 24)
			{
				int move = _rl.Choose(r, c);
				ShowRewardTree(r, c, move);
				await Task.Delay(900);

				(int, int)? to = RewardLab.Target(r, c, move);
				if (to == null)
				{
					// The move is off the board: the robot nudges, comes back,
					// and remembers the bump.
					await SlideRobotAsync(c, r, move == 0 ? c : c + 0.3f,
						move == 0 ? r - 0.3f : r, 180);
					// Slides back from wherever the nudge left the robot, not from the cell, so
					// the return starts exactly where the first slide ended and there is no jump.
					await SlideRobotAsync(_rlScene.Robot.X, _rlScene.Robot.Y, c, r, 180);
					_rl.Bump(r, c, move);
					bumps++;
					ExRewardSayLbl.Text = "آخ! اصطدمت.\nمش هعمل كده تاني هنا.";
					ExRewardView.Invalidate();
					await Task.Delay(700);
				}
				else
				{
					path.Add((r, c, move));
					await SlideRobotAsync(c, r, to.Value.Item2, to.Value.Item1, 380);
					(r, c) = to.Value;
					ExRewardSayLbl.Text = "بحاول…";
				}
				step++;
			}

			if ((r, c) == RewardLab.Goal)
			{
				// Only the moves that really happened go into the path. Bumps were already stored
				// one by one through Bump, so they are not rewarded.
				_rl.Reward(path);
				_rlScene.Reached = true;
				SoundService.PlayGentle();
				// The star is earned only on a run with no bumps at all.
				if (bumps == 0) EarnExplorerStar(3);
				ExRewardSayLbl.Text = bumps == 0
					? "وصلت من غير ما أصطدم!\nاتعلّمت لوحدي."
					: "وصلت!\nوافتكرت كل مرة اصطدمت فيها.";
			}

			// History is recorded whether or not the robot arrived: the graph
			// is about the tries, not about success.
			_rlTries.Bumps.Add(bumps);
			ExRewardTreeHost.IsVisible = false;
			ExRewardView.Invalidate();
			ExTriesView.Invalidate();
		}
		catch (Exception ex) { CrashLogger.Write("CaldeLixPage.OnExRewardTry", ex); }
		finally { SetBusy(false); }
	}

	/// <summary>Slides the robot smoothly from one point to another, so the child SEES it move.</summary>
	async Task SlideRobotAsync(float x0, float y0, float x1, float y1, int ms)
	{
		// Roughly one frame per 16 ms: 380 ms gives 23 frames and 180 ms gives 11. The floor of 1
		// keeps a very short slide from dividing by zero.
		int frames = Math.Max(1, ms / 16);
		for (int i = 1; i <= frames; i++)
		{
			// Counting starts at 1, so the last frame lands on t = 1 and the robot ends exactly on
			// the target.
			float t = (float)i / frames;
			// Ease-in-out curve: t = 0.25 becomes 0.156, 0.5 stays 0.5, and 0.75 becomes 0.844.
			// Motion starts and stops gently.
			t = t * t * (3 - 2 * t);
			_rlScene.Robot = new PointF(x0 + (x1 - x0) * t, y0 + (y1 - y0) * t);
			ExRewardView.Invalidate();
			await Task.Delay(16);
		}
	}

	void ShowRewardTree(int r, int c, int move)
	{
		_rlR = r; _rlC = c;

		// What the robot remembers about this cell decides what it says.
		int up = _rl.Marks[r, c, 0];
		int right = _rl.Marks[r, c, 1];
		string say = up == right
			? up == 0
				? "لسه ما جرّبتش هنا، هجرّب."
				: "الاتنين زي بعض هنا، هجرّب واحد."
			: up > right
				? "فاكر إن فوق أحسن هنا."
				: "فاكر إن يمين أحسن هنا.";

		ExRewardTreeHost.IsVisible = true;
		// Move 1 lights the right branch and move 0 lights the up branch.
		_rlTree.Set("فوق ولا يمين؟", "فوق", "يمين", say, move == 1);
	}

	void DrawRewardQuestion(ICanvas cv, RectF box)
	{
		Color ink = Token("Silkscreen");
		float size = Math.Min(box.Height * 0.55f, box.Width * 0.3f);
		float gx = box.Center.X - size * 0.3f, gy = box.Center.Y + size * 0.2f;

		// The robot, looking straight ahead, so the child can imagine themselves
		// in it.
		cv.StrokeColor = ink; cv.StrokeSize = 2f;
		cv.DrawRoundedRectangle(gx - size / 2, gy - size / 2, size, size, size * 0.2f);
		cv.FillColor = ink;
		cv.FillCircle(gx - size * 0.18f, gy - size * 0.12f, size * 0.08f);
		cv.FillCircle(gx + size * 0.18f, gy - size * 0.12f, size * 0.08f);

		// The two ways it can go: up and right.
		DrawUpArrow(cv, gx, gy - size * 0.95f, size * 0.35f, ink);
		KidTreeDrawable.Arrow(cv, gx + size * 1.05f, gy, size * 0.35f, true, ink);
	}

	static void DrawUpArrow(ICanvas cv, float x, float y, float len, Color ink)
	{
		cv.StrokeColor = ink; cv.StrokeSize = 3f;
		cv.StrokeLineCap = LineCap.Round;
		cv.DrawLine(x, y + len, x, y - len);
		cv.DrawLine(x, y - len, x - len * 0.6f, y - len * 0.3f);
		cv.DrawLine(x, y - len, x + len * 0.6f, y - len * 0.3f);
	}

	void SetExRewardBusy(bool busy)
	{
		foreach (View b in new View[] { ExRewardTryBtn, ExRewardForgetBtn })
			b.IsEnabled = !busy;
	}

	// ========================================================================
	//  Activity 3 — Toy Sorter
	// ========================================================================

	void InitExplorerSort()
	{
		ExSortView.Drawable = _sortScene;

		// The sorter's decision tree, drawn with the toys themselves.
		_sortTree = new KidTreeView(150);
		_sortTree.Tree.Root = DrawSortQuestion;
		_sortTree.Tree.Leaf = DrawSortAnswer;
		ExSortTreeHost.Content = _sortTree;

		// One dot per thing to teach.
		for (int i = 0; i < SortLab.Teach.Count; i++)
		{
			var dot = new Border { WidthRequest = 18, HeightRequest = 18,
				StrokeShape = new RoundRectangle { CornerRadius = 9 }, StrokeThickness = 2 };
			_sortDots.Add(dot);
			ExSortDots.Children.Add(dot);
		}
		SortStart("علّمني أرتّب!");
	}

	/// <summary>Starts (or starts over at a new way of sorting).</summary>
	void SortStart(string lead)
	{
		_sortExamples.Clear();
		_sortBrain = null;
		_sortTrying = null;
		_sortTries = 0;
		_sortScene.LeftBasket.Clear();
		_sortScene.RightBasket.Clear();

		// The things to teach, in a new order each time.
		_sortTeachQueue.Clear();
		_sortTeachQueue.AddRange(SortLab.Teach);
		// Shuffles the list in place through a span over its storage. The list must not grow or
		// shrink while the span is in use.
		Random.Shared.Shuffle(CollectionsMarshal.AsSpan(_sortTeachQueue));
		_sortTryQueue.Clear();

		ExSortOtherBtn.IsVisible = false;
		SortAsk(lead);
	}

	bool SortTeaching => _sortExamples.Count < SortLab.Teach.Count;

	void SortAsk(string? lead = null)
	{
		ExSortTeachRow.IsVisible = ExSortDots.IsVisible = SortTeaching;
		ExSortRunBtn.IsVisible = !SortTeaching;
		ExSortJudgeRow.IsVisible = false;

		// Nothing is on its way and no path is lit until there is something to show.
		_sortScene.ToRight = null; _sortScene.T = 0; _sortScene.LitRight = null;
		ShowSortBrain(null, null);

		if (SortTeaching)
		{
			// The number of examples so far is also the index of the next toy to teach in the
			// shuffled queue.
			_sortScene.Current = _sortTeachQueue[_sortExamples.Count];
			ExSortSayLbl.Text = (lead == null ? "" : lead + "\n") + "دي تروح فين؟";
		}
		else
		{
			_sortScene.Current = null;
			ExSortSayLbl.Text = lead == null ? "دوري أنا!\nدوس جرّب" : lead + "\nدوس جرّب";
		}
		RefreshSort();
	}

	void OnExSortLeft(object? s, TappedEventArgs e) => SortTeach(false);
	void OnExSortRight(object? s, TappedEventArgs e) => SortTeach(true);

	async void SortTeach(bool right)
	{
		if (_busy || !SortTeaching) return;
		var toy = _sortScene.Current;
		if (toy == null) return;

		SetBusy(true);
		try
		{
			ExSortSayLbl.Text = "فهمت!";
			await ScrollToAsync(ExSortCard);
			await SlideToyAsync(toy, right);
			_sortExamples.Add((toy, right));
			RefreshSort();

			// The sorter learns only once every teaching toy has an answer. Before that, the brain
			// stays null and Run does nothing.
			if (!SortTeaching)
				_sortBrain = SortLab.Learn(_sortExamples);

			await Task.Delay(300);
		}
		catch (Exception ex) { CrashLogger.Write("CaldeLixPage.SortTeach", ex); }
		finally { SetBusy(false); }

		// Runs after the finally block, once busy is off. It runs even when the teaching step
		// failed, so the screen always moves on to the next question.
		SortAsk();
	}

	async void OnExSortRun(object? s, TappedEventArgs e)
	{
		if (_busy || _sortBrain == null) return;

		// Things not taught with come first. Once each of them has been tried,
		// later tries pick from all of them again.
		if (_sortTryQueue.Count == 0)
		{
			// The pool is refilled only when the queue is empty. While fewer tries than unseen
			// toys have been judged, only unseen toys are drawn. After that, every toy is drawn.
			var pool = _sortTries < SortLab.Unseen.Count
				? SortLab.Unseen.ToList()
				: SortLab.All.ToList();
			Random.Shared.Shuffle(CollectionsMarshal.AsSpan(pool));
			_sortTryQueue.AddRange(pool);
		}
		_sortTrying = _sortTryQueue[0];
		_sortTryQueue.RemoveAt(0);
		_sortGuessRight = SortLab.GoesRight(_sortBrain, _sortTrying);

		SetBusy(true);
		try
		{
			await ScrollToAsync(ExSortCard);
			ExSortRunBtn.IsVisible = false;
			_sortScene.Current = _sortTrying;
			_sortScene.ToRight = null; _sortScene.T = 0; _sortScene.LitRight = null;

			ExSortSayLbl.Text = "أفكّر…";
			ExSortView.Invalidate();
			await Task.Delay(700);

			// The way of sorting so far draws the path it takes with THIS toy,
			// so the next move is one it already made in the picture.
			ShowSortBrain(_sortTrying, _sortGuessRight);
			await SlideToyAsync(_sortTrying, _sortGuessRight);

			ExSortJudgeRow.IsVisible = true;
			ExSortSayLbl.Text = "حطّيتها هنا.\nصح؟";
		}
		catch (Exception ex) { CrashLogger.Write("CaldeLixPage.OnExSortRun", ex); }
		finally { SetBusy(false); }
	}

	void OnExSortYes(object? s, TappedEventArgs e)
	{
		if (_busy || _sortTrying == null) return;
		// A confirmed guess also becomes an example, so the example count grows past the teaching
		// count once trying starts.
		_sortExamples.Add((_sortTrying, _sortGuessRight));
		_sortTrying = null;
		_sortTries++;
		SoundService.PlayGentle();
		SortAfterTry("شاطر! زيّك بالظبط.");
	}

	async void OnExSortNo(object? s, TappedEventArgs e)
	{
		if (_busy || _sortTrying == null) return;
		Thing toy = _sortTrying;
		bool right = !_sortGuessRight;
		_sortExamples.Add((toy, right));
		_sortTrying = null;
		_sortTries++;

		SetBusy(true);
		try
		{
			ExSortJudgeRow.IsVisible = false;
			ExSortSayLbl.Text = "شكرًا! اتعلّمت.";
			(_sortGuessRight ? _sortScene.RightBasket : _sortScene.LeftBasket).Remove(toy);

			// The child's answer is what counts, and the way of sorting now draws
			// the way THIS toy goes.
			_sortBrain = SortLab.Learn(_sortExamples);
			ShowSortBrain(toy, right);
			await SlideToyAsync(toy, right);
			await Task.Delay(300);
		}
		catch (Exception ex) { CrashLogger.Write("CaldeLixPage.OnExSortNo", ex); }
		finally { SetBusy(false); }

		SortAfterTry("شكرًا! اتعلّمت.");
	}

	void SortAfterTry(string lead)
	{
		// From this try on, the other-way button shows and the star is earned again after every
		// try.
		if (_sortTries >= SortLab.Unseen.Count)
		{
			ExSortOtherBtn.IsVisible = true;
			EarnExplorerStar(2);
		}
		SortAsk(lead);
	}

	async Task SlideToyAsync(Thing toy, bool right)
	{
		_sortScene.Current = toy;
		_sortScene.ToRight = right;
		_sortScene.LitRight = null;
		// Across a frame at a time, so the child watches it travel rather than jump.
		for (int i = 0; i <= 60; i++)
		{
			_sortScene.T = i / 60.0;
			ExSortView.Invalidate();
			await Task.Delay(16);
		}
		(right ? _sortScene.RightBasket : _sortScene.LeftBasket).Add(toy);
		_sortScene.Current = null;
		_sortScene.LitRight = right;
		ExSortView.Invalidate();
	}

	/// <summary>Shows the way of sorting as a drawn tree.</summary>
	/// <param name="toy">
	/// What is being decided right now, or null to show the whole rule at once.
	/// </param>
	void ShowSortBrain(Thing? toy, bool? right)
	{
		// There is a rule to show only once teaching is over.
		_sortRule = _sortBrain == null || SortTeaching ? null : SortLab.Rule(_sortBrain);

		ExSortTreeHost.IsVisible = _sortRule != null;
		_sortDeciding = toy;
		if (_sortRule is not SortRule r) return;

		string won = SortLab.GroupAr(r.Feature, r.TrueGoesRight);   // the YES side of the tree
		string lost = SortLab.GroupAr(r.Feature, !r.TrueGoesRight); // the NO side

		string say = toy == null
			? $"فهمت طريقتك: {won} يمين، و{lost} شمال."
			: "دي من " + SortLab.GroupAr(r.Feature, SortLab.Has(toy, r.Feature)) + "، فمشيت في الفرع ده.";

		// Yes goes right, No goes left: the tree's own rule, so the child is
		// reading exactly the path the sorter is walking down.
		_sortTree.Set(SortLab.QuestionAr(r.Feature), lost, won, say,
			toy == null ? null : right);
	}

	/// <summary>The question of the way of sorting, drawn with toys.</summary>
	void DrawSortQuestion(ICanvas cv, RectF box)
	{
		if (_sortRule is not SortRule rule) return;
		var ink = Token("Silkscreen");
		float size = Math.Min(box.Height * 0.8f, box.Width * 0.42f);

		// One toy at a time while the sorter is deciding, so the picture is the
		// thing it is deciding on.
		if (_sortDeciding is Thing one)
		{
			SortSceneDrawable.DrawToy(cv, one, box.Center.X, box.Center.Y,
				Math.Min(box.Height * 0.85f, box.Width * 0.6f), ink);
			return;
		}

		// Otherwise one example from each group, side by side.
		Thing with = SortLab.Examples(rule.Feature, !rule.TrueGoesRight)[0];
		Thing without = SortLab.Examples(rule.Feature, rule.TrueGoesRight)[0];
		SortSceneDrawable.DrawToy(cv, with, box.X + box.Width * 0.27f, box.Center.Y, size, ink);
		SortSceneDrawable.DrawToy(cv, without, box.X + box.Width * 0.73f, box.Center.Y, size, ink);
	}

	void DrawSortAnswer(ICanvas cv, RectF box, bool right, Color ink)
	{
		if (_sortRule is not SortRule rule) return;
		// The group that goes this way is drawn under its own branch.
		var ex = SortLab.Examples(rule.Feature, right == rule.TrueGoesRight);
		float size = Math.Min(box.Height * 0.8f, box.Width / 4.2f);
		float cy = box.Center.Y;
		// Two toys, and the path arrow past the far one, so the arrow never sits
		// on top of one.
		float near = box.X + box.Width * (right ? 0.22f : 0.45f);
		float far = box.X + box.Width * (right ? 0.52f : 0.75f);
		SortSceneDrawable.DrawToy(cv, ex[0], near, cy, size, ink);
		SortSceneDrawable.DrawToy(cv, ex[1], far, cy, size, ink);
		KidTreeDrawable.Arrow(cv, box.X + box.Width * (right ? 0.86f : 0.14f), cy,
			Math.Min(12f, box.Width * 0.08f), right, ink);
	}

	void OnExSortAgain(object? s, TappedEventArgs e)
	{
		if (_busy) return;
		SortStart("علّمني أرتّب!");
	}

	void OnExSortOther(object? s, TappedEventArgs e)
	{
		if (_busy) return;
		SortStart("رتّبهم بطريقة تانية!");
	}

	void RefreshSort()
	{
		for (int i = 0; i < _sortDots.Count; i++)
		{
			// The cap keeps the dots honest once confirmed and corrected tries push the example
			// count past the number of dots.
			bool done = i < Math.Min(_sortExamples.Count, SortLab.Teach.Count);
			_sortDots[i].Stroke = Token(done ? "Copper" : "TraceLine");
			_sortDots[i].BackgroundColor = Token(done ? "Copper" : "BoardSurface");
		}
		ExSortView.Invalidate();
	}

	void SetExSortBusy(bool busy)
	{
		foreach (View b in new View[] {
			ExSortLeftBtn, ExSortRightBtn, ExSortRunBtn, ExSortYesBtn, ExSortNoBtn,
			ExSortAgainBtn, ExSortOtherBtn })
			b.IsEnabled = !busy;
	}

	// ========================================================================
	//  The reading voice — for the child who cannot read yet
	// ========================================================================

	// In the order the activities appear in the panel, so the index the voice
	// speaks and the card the panel shows always match.
	Label[] ExplorerSayLabels =>
		new[] { ExplorerSayLbl, ExDrawSayLbl, ExSortSayLbl, ExRewardSayLbl };

	View[] ExplorerCards =>
		new View[] { ExplorerSceneCard, ExDrawCard, ExSortCard, ExRewardCard };

	/// <summary>
	/// Adds the listen button and wires it.
	///
	/// Each sentence label's text change is hooked rather than every place a
	/// sentence is set, so a new sentence is read without being asked.
	/// </summary>
	void InitExplorerVoice()
	{
		var res = Application.Current!.Resources;
		_voiceOn = Preferences.Get(VoicePref, true);

		_voiceIcon = new Label { Style = (Style)res["IconGlyph"], FontSize = 20,
			VerticalOptions = LayoutOptions.Center };
		_voiceLbl = new Label { Style = (Style)res["TileTitle"], FontSize = 16,
			VerticalOptions = LayoutOptions.Center };

		var inner = new HorizontalStackLayout { Spacing = 10,
			HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
		inner.Add(_voiceIcon);
		inner.Add(_voiceLbl);

		_voiceBtn = new Border { Style = (Style)Resources["LabButton"], HeightRequest = 52,
			Padding = new Thickness(18, 0), HorizontalOptions = LayoutOptions.Start,
			Content = inner };
		var tap = new TapGestureRecognizer();
		tap.Tapped += (_, _) =>
		{
			_voiceOn = !_voiceOn;
			Preferences.Set(VoicePref, _voiceOn);
			// Stops a sentence already being read, so turning the voice off silences it at once.
			if (!_voiceOn) NarrationService.Stop();
			RefreshVoiceBtn();
			// Turning it on reads out where the child already is, rather than
			// waiting for the next sentence to change.
			if (_voiceOn) SpeakExplorerActivity(CurrentExplorerActivity());
		};
		_voiceBtn.GestureRecognizers.Add(tap);

		// At the top of the panel: the row the child sees first.
		ExplorerPanel.Children.Insert(0, _voiceBtn);
		RefreshVoiceBtn();

		// One wiring for every sentence panel on the screen.
		foreach (Label lbl in ExplorerSayLabels)
			lbl.PropertyChanged += (_, e) =>
			{
				// Each handler keeps its own label, because foreach gives every pass a fresh
				// variable.
				if (e.PropertyName == "Text") SpeakExplorerLabel(lbl);
			};
	}

	/// <summary>Keeps the button honest about what the switch is set to now.</summary>
	void RefreshVoiceBtn()
	{
		_voiceIcon.Text = _voiceOn ? ((char)0xF028).ToString() : ((char)0xF6A9).ToString();
		_voiceIcon.TextColor = Token(_voiceOn ? "Teal" : "SilkscreenDim");
		_voiceLbl.Text = _voiceOn ? "الصوت شغّال" : "الصوت مقفول";
	}

	/// <summary>Which Explorer activity is on screen, 0–3 in panel order.</summary>
	int CurrentExplorerActivity()
	{
		// The first visible card is taken as the current one. When no card is visible, the index
		// falls back to 0.
		int i = Array.FindIndex(ExplorerCards, c => c.IsVisible);
		return i < 0 ? 0 : i;
	}

	/// <summary>Speaks one activity's panel, when there is one.</summary>
	void SpeakExplorerActivity(int activity)
	{
		if (activity >= 0 && activity < ExplorerSayLabels.Length)
			SpeakExplorerLabel(ExplorerSayLabels[activity], force: true);
	}

	/// <summary>Speaks one panel's sentence, unless it is off or already said.</summary>
	void SpeakExplorerLabel(Label lbl, bool force = false)
	{
		if (!_voiceOn || !ExplorerPanel.IsVisible) return;

		// Only the panel whose OWN card is on screen speaks.
		int i = Array.IndexOf(ExplorerSayLabels, lbl);
		// The labels and cards arrays are read by the same index, so both must keep the same order
		// and length.
		if (i < 0 || !ExplorerCards[i].IsVisible) return;

		// Line breaks are read as pauses, the ellipsis not at all.
		string say = (lbl.Text ?? "").Replace("\n", "، ").Replace("…", "").Trim();
		if (say.Length == 0) return;

		// The same sentence again within a few seconds is not repeated.
		if (!force && say == _lastSpoken
			&& DateTime.UtcNow - _lastSpokenAt < TimeSpan.FromSeconds(6))
			return;

		_lastSpoken = say;
		_lastSpokenAt = DateTime.UtcNow;

		NarrationService.SpeakAsync(say);
	}

	/// <summary>Marks one Explorer activity as done.</summary>
	void EarnExplorerStar(int activity) =>
		CompleteStage(new[] { "x.stop", "x.draw", "x.sort", "x.reward" }[activity]);
}
