/*
 * Runs a tap-driven results ceremony for a tournament, staged like a broadcast. Each tap on the
 * stage or the Next button calls Advance, which awaits the reveal for the current phase, then
 * moves to the next phase and updates the button and hint text. The stages are a stats panel, then
 * runner chips from the lowest shown rank upward, then the third, second and first place cards,
 * then a final board. All of these are drawn into one Scene container, which each step either
 * clears or inserts into. Tied ranks are worked out once in the constructor, and both the podium
 * and the board read them. Stats are requested when the page is built and awaited later with a
 * time limit, and confetti is stepped by a dispatcher timer and painted on a GraphicsView.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using CylaRex.Helpers;
using CylaRex.Services;
using static CylaRex.Services.TournamentService;

namespace CylaRex.Views;

/// <summary>
/// حفل نتائج البطولة بنمط بث تليفزيوني — للتسجيل والتوثيق:
/// «اضغط للاستمرار» وعدّاد تنازلي وكشف منظّم حتى الفائز مع المؤثرات الصوتية
/// وانفجار كونفيتي.
/// الكشف شريط أرقام البطولة يظهر واحد واحد، بعدها المتسابقين من الـ15 للـ4،
/// وبعدهم منصة التتويج: 🥉 ثم 🥈 ثم 🥇.
/// </summary>
public partial class CeremonyStudioPage : ContentPage
{
    /// <summary>
    /// Advance walks these phases in declaration order; Replay is handled by the default branch,
    /// which returns to Intro.
    /// </summary>
    private enum Phase { Intro, Stats, Runners, Third, Second, Champion, Board, Replay }

    private static readonly Color Gold = Theme.Amber;
    private static readonly Color Silver = Theme.Silkscreen;
    private static readonly Color Bronze = Theme.Copper;
    private static readonly Color Dim = Theme.SilkscreenDim;

    /// <summary>كونفيتي مرسوم على GraphicsView، مشغّول من مؤقّت الواجهة.</summary>
    private sealed class ConfettiDrawable : IDrawable
    {
        /// <summary>
        /// Copper is listed twice, so it is picked about twice as often as each of the other
        /// colors.
        /// </summary>
        private static readonly Color[] Palette = { Theme.Amber, Theme.Led, Theme.SilkscreenDim, Theme.Copper, Theme.Copper, Theme.Teal };
        private sealed class Particle
        {
            public float X, Y, Vx, Vy, Rot, VRot, Size;
            public Color Color = Colors.White;
        }
        private readonly List<Particle> _particles = new();
        private readonly Random _rng = new();

        /// <summary>
        /// Appends count particles above the top edge, with Y between -10 and -130 and X anywhere
        /// across width. Each gets a drift of ±30 px/s, a fall speed of 90–250 px/s, a spin of
        /// ±240°/s and a size of 5–12. Because particles are appended, a second burst adds to any
        /// that are still falling.
        /// </summary>
        public void Burst(float width, int count)
        {
            for (int i = 0; i < count; i++)
            {
                _particles.Add(new Particle
                {
                    X = (float)_rng.NextDouble() * width,
                    Y = -10 - (float)_rng.NextDouble() * 120,
                    Vx = ((float)_rng.NextDouble() - 0.5f) * 60,
                    Vy = 90 + (float)_rng.NextDouble() * 160,
                    Rot = (float)_rng.NextDouble() * 360,
                    VRot = ((float)_rng.NextDouble() - 0.5f) * 480,
                    Size = 5 + (float)_rng.NextDouble() * 7,
                    Color = Palette[_rng.Next(Palette.Length)]
                });
            }
        }

        /// <summary>
        /// Advances one fixed 0.033 s step, matching the 33 ms timer, rather than measured elapsed
        /// time; gravity adds 1.98 px/s to Vy each step. Walking backward lets RemoveAt drop
        /// particles more than 20 px below height without skipping their neighbour. Returning false
        /// once the list is empty is what stops the timer.
        /// </summary>
        public bool Update(float height)
        {
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.X += p.Vx * 0.033f;
                p.Y += p.Vy * 0.033f;
                p.Vy += 1.98f;
                p.Rot += p.VRot * 0.033f;
                if (p.Y > height + 20) _particles.RemoveAt(i);
            }
            return _particles.Count > 0;
        }

        public void Draw(ICanvas canvas, RectF rect)
        {
            foreach (var p in _particles)
            {
                canvas.SaveState();
                canvas.Translate(p.X, p.Y);
                canvas.Rotate(p.Rot);
                canvas.FillColor = p.Color;
                // The rectangle is offset by half its width and 0.3 of its size, so it is centred
                // on the translated origin and spins about its own centre; SaveState and
                // RestoreState keep the transforms from piling up across particles.
                canvas.FillRectangle(-p.Size / 2, -p.Size * 0.3f, p.Size, p.Size * 0.6f);
                canvas.RestoreState();
            }
        }
    }

    private readonly Tournament _t;
    private readonly List<TournamentScore> _ranked;
    private readonly int _entrants;
    private readonly int[] _ranks; // الرتبة لكل عنصر من _ranked (مع المراكز المشتركة)
    /// <summary>
    /// Caps both the runner chips and the final board to the first 15 list entries.
    /// </summary>
    private const int MaxShown = 15;

    private Phase _phase = Phase.Intro;
    /// <summary>
    /// Set for the whole of one Advance step, so taps during an animation are dropped rather than
    /// queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set when the page disappears and cleared when it appears; the countdown and the champion
    /// reveal check it between awaits so they can stop early.
    /// </summary>
    private bool _closed;
    private FlexLayout? _statsFlex;   // شريط الإحصائيات اللي بيتجمّع قدّام الطلاب
    private int _statIdx;
    private FlexLayout? _runnersFlex; // قائمة الـ15 للـ4 اللي بتكبر واحد واحد
    private int _runnerIdx;
    /// <summary>
    /// A runner is any entry ranked above 3, and the bounds check makes this false once the
    /// countdown index reaches -1. Example: with ranks 1,1,3,3,5, indices 2 and 3 are not runners,
    /// so only rank 5 gets a chip before the podium.
    /// </summary>
    private bool IsRunner(int i) => i >= 0 && i < _ranks.Length && _ranks[i] > 3;
    private readonly ConfettiDrawable _confetti = new();
    private readonly Task<TournamentStats?> _statsTask; // الإحصائيات بتتجاب من أول ما الصفحة تتفتح
    /// <summary>
    /// Rebuilt by each pass through the stats scene; Advance compares _statIdx against its count to
    /// decide when the Stats phase ends.
    /// </summary>
    private List<(string Emoji, string Value, string Label)> _statTiles = new List<(string Emoji, string Value, string Label)>();
    /// <summary>
    /// Created lazily on the first confetti burst and reused after that.
    /// </summary>
    private IDispatcherTimer? _confettiTimer;

    public CeremonyStudioPage(Tournament t, List<TournamentScore> ranked, int entrants)
    {
        InitializeComponent();
        _t = t;
        _ranked = ranked;
        // The entrant count is raised to at least the number of ranked entries, so 10 entrants
        // with 12 ranked entries becomes 12.
        _entrants = Math.Max(entrants, ranked.Count);

        // رتب المتسابقين مع المتعادلين (1,1,3,4) على طول القائمة
        _ranks = new int[ranked.Count];
        int last = 0;
        for (int i = 0; i < ranked.Count; i++)
        {
            int sr = ranked[i].SharedRank;
            // A SharedRank above zero is taken as the rank itself, so tied entries repeat it; zero
            // means the entry's list position. Example SharedRank 1,1,0,0 gives ranks 1,1,3,4, so
            // a later untied entry follows the list position, not the last rank.
            last = sr > 0 ? sr : i + 1;
            _ranks[i] = last;
        }

        TitleLbl.Text = "🏆 بطولة «" + t.Title + "» — حفل النتائج";
        ConfettiView.Drawable = _confetti;
        // Starting the request here lets it run during the intro and the countdown, before
        // PrepareStatsSceneAsync waits on it.
        _statsTask = TournamentService.Instance.GetTournamentStatsAsync(t.Id);
        ShowIntro();
    }

    // نبضة إشارة البث المباشر
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _closed = false;
        // Fades LiveDot from 1 down to 0.15 and back over 1300 ms; the repeat callback always
        // returns true, so the pulse loops until OnDisappearing aborts it.
        var pulse = new Animation();
        pulse.Add(0, 0.5, new Animation(v => LiveDot.Opacity = v, 1.0, 0.15));
        pulse.Add(0.5, 1.0, new Animation(v => LiveDot.Opacity = v, 0.15, 1.0));
        pulse.Commit(this, "livePulse", 16, 1300, Easing.Linear, null, () => true);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _closed = true;
        this.AbortAnimation("livePulse");
        // Stops confetti ticks once the page is gone; BurstConfetti starts the timer again on the
        // next burst.
        _confettiTimer?.Stop();
    }

    private async void OnExitClicked(object? sender, EventArgs e)
    {
        // Any exception from PopAsync is swallowed, so repeated exit taps can't crash the page.
        try { await Navigation.PopAsync(); } catch { /* navigation race */ }
    }

    private void OnStageTapped(object? sender, TappedEventArgs e) => Advance();
    private void OnNextClicked(object? sender, EventArgs e) => Advance();

    /// <summary>
    /// The phase changes only after the awaited reveal has finished. If a reveal throws, the catch
    /// swallows the exception and _phase is left as it was, so the next tap tries the same step
    /// again.
    /// </summary>
    private async void Advance()
    {
        if (_busy || _closed) return;
        _busy = true;
        try
        {
            switch (_phase)
            {
                case Phase.Intro:
                    // If the page closes mid-countdown, the countdown returns early, but the stats
                    // scene is still prepared and the phase still moves on.
                    await RunCountdownAsync();
                    await PrepareStatsSceneAsync();
                    _phase = Phase.Stats;
                    SetControls("⏭ التالي", "كل ضغطة = رقم جديد 📊");
                    break;

                case Phase.Stats:
                    await RevealNextStatAsync();
                    // Both branches of PrepareStatsSceneAsync add at least one tile, so the first
                    // tap in this phase always reveals something.
                    if (_statIdx >= _statTiles.Count)
                    {
                        _phase = Phase.Runners;
                        SetControls("⏭ التالي", "التالي: الأوائل 15 : 1 ⬆");
                    }
                    break;

                case Phase.Runners:
                    await RevealNextRunnerAsync();
                    // After each chip this checks whether the next index is still a runner.
                    // Example with ranks 1–5: the first tap shows rank 5 and the hint names rank
                    // 4; the second tap shows rank 4, and index 2 (rank 3) sends the flow to
                    // Third. With three or fewer entries, a single tap shows the podium heading
                    // and moves straight on.
                    if (_ranked.Count <= 3 || !IsRunner(_runnerIdx))
                    {
                        _phase = Phase.Third;
                        SetControls("⏭ التالي", "التالي: 🥉 المركز الثالث");
                    }
                    else
                    {
                        SetControls("⏭ التالي", $"التالي: المركز {_ranks[_runnerIdx]}");
                    }
                    break;

                case Phase.Third:
                    // With too few entries the card is skipped, but the phase still moves on, so
                    // short lists keep the same number of taps.
                    if (_ranked.Count >= 3) await RevealPodiumAsync(2);
                    _phase = Phase.Second;
                    SetControls("⏭ التالي", "التالي: 🥈 المركز الثاني");
                    break;

                case Phase.Second:
                    if (_ranked.Count >= 2) await RevealPodiumAsync(1);
                    _phase = Phase.Champion;
                    SetControls("⏭ التالي", "لحظة الحسم… 🥇");
                    break;

                case Phase.Champion:
                    await RevealChampionAsync();
                    _phase = Phase.Board;
                    SetControls("⏭ التالي", "التالي: قائمة الأوائل 15 : 1");
                    break;

                case Phase.Board:
                    // Replay lands in the default branch on the next tap and restarts from the
                    // intro.
                    ShowFinalBoard();
                    _phase = Phase.Replay;
                    SetControls("🔁 من الأول", "شكراً للمتابعة — قصّ البث هنا 🎬");
                    break;

                default:
                    _phase = Phase.Intro;
                    ShowIntro();
                    break;
            }
        }
        catch { /* أي خطأ في الرسوم ما يكسرش الحفل */ }
        finally { _busy = false; }
    }

    private void SetControls(string btn, string hint)
    {
        NextBtn.Text = btn;
        HintLbl.Text = hint;
    }

    private void ClearScene()
    {
        // Cancelling animations before removing the children stops pending scale and fade tasks on
        // views that are no longer shown.
        foreach (var child in Scene.Children.OfType<View>())
            child.CancelAnimations();
        Scene.Children.Clear();
    }

    private void ShowIntro()
    {
        // Clearing these references makes a replay rebuild the stats and runner layouts.
        // _runnerIdx is not reset here because it is set again whenever _runnersFlex is rebuilt.
        _statsFlex = null;
        _runnersFlex = null;
        _statIdx = 0;
        ClearScene();
        Scene.Children.Add(BigLabel("🏆", 56));
        Scene.Children.Add(BigLabel("حفل نتائج بطولة\n«" + _t.Title + "»", 26, Colors.White, bold: true));
        Scene.Children.Add(BigLabel($"{_entrants} متسابق شاركوا في التحدي", 15, Dim));
        Scene.Children.Add(BigLabel("جهّز جمهورك… وابدأ العرض لما تكون على الهواء", 13, Theme.Amber));
        SetControls("▶ ابدأ العرض", "");
    }

    private async Task RunCountdownAsync()
    {
        ClearScene();
        var num = BigLabel("3", 110, Gold, bold: true);
        Scene.Children.Add(num);
        // Each digit scales from 0.3 to 1.10 while fading in, holds for 430 ms, then fades out in
        // 140 ms, about 1 s per digit.
        foreach (var digit in new[] { "3", "2", "1" })
        {
            // Closing skips the remaining digits and returns before the final clear, so the number
            // label stays in the scene.
            if (_closed) return;
            num.Text = digit;
            num.Scale = 0.3;
            num.Opacity = 0;
            SoundService.PlayPop();
            await Task.WhenAll(
                num.ScaleToAsync(1.10, 420, Easing.CubicOut),
                num.FadeToAsync(1, 280));
            await Task.Delay(430);
            await num.FadeToAsync(0, 140);
        }
        num.CancelAnimations();
        ClearScene();
    }

    private async Task PrepareStatsSceneAsync()
    {
        ClearScene();
        Scene.Children.Add(BigLabel("📊 البطولة في أرقام", 22, Colors.White, bold: true));

        // نستنى الإحصائيات من الخدمة لحد 3 ثواني عشان الأرقام تبقى اللي
        // متسجّل فعلاً (التقييمات/تصحيحات الأخطاء…)؛ لو اتأخرت أو فشلت
        // نكمّل بأرقام النتايج من غير ما نوقف الحفل.
        TournamentStats? st = null;
        try
        {
            // Whichever finishes first decides. If the stats win, reading Result does not block,
            // and a faulted task throws into the empty catch and leaves st null. If the 3 s delay
            // wins, the counts from the results list are used, while the request keeps running and
            // a replay may find it finished.
            var done = await Task.WhenAny(_statsTask, Task.Delay(3000));
            if (done == _statsTask) st = _statsTask.Result;
        }
        catch { }

        _statTiles = new List<(string Emoji, string Value, string Label)>();
        if (st != null)
        {
            _statTiles.Add(("👥", $"{st.Participants}", "متسابق شارك"));
            _statTiles.Add(("🤖", $"{st.Evaluations}", "تقييم من Braralin AI"));
            _statTiles.Add(("⭐", $"{st.SuccessRatePct}%", "نسبة النجاح"));
            // Remote stats give four to six tiles: participants, evaluations and success rate
            // always, errors fixed only above zero, and fastest solve only when present.
            if (st.ErrorsFixed > 0) _statTiles.Add(("🛠", $"{st.ErrorsFixed}", "خطأ اتكتشف واتصلّح"));
            if (st.FastestSolve is TimeSpan f)
                _statTiles.Add(("⚡", $"{(int)f.TotalMinutes}:{f.Seconds:00}", "أسرع حل"));
            // The last tile shows perfect solves when there are any, otherwise the top score.
            _statTiles.Add(st.PerfectSolves > 0
                ? ("🎯", $"{st.PerfectSolves}", "حلول متكاملة")
                : ("🏆", $"{st.TopScore}", "أعلى نتيجة"));
        }
        else
        {
            _statTiles.Add(("👥", $"{_entrants}", "متسابق شارك"));
            _statTiles.Add(("🏁", $"{_ranked.Count}", "وصلوا للوحة النتائج"));
            // This takes the first list entry's points as the top score, relying on the list being
            // in rank order.
            if (_ranked.Count > 0) _statTiles.Add(("🏆", $"{_ranked[0].Points}", "أعلى نتيجة"));
        }

        _statIdx = 0;
        _statsFlex = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.Center, AlignItems = FlexAlignItems.Center, MaximumWidthRequest = 660 };
        Scene.Children.Add(_statsFlex);
    }

    private async Task RevealNextStatAsync()
    {
        // Taps after the last tile do nothing here.
        if (_statsFlex == null || _statIdx >= _statTiles.Count) return;
        var (emoji, value, label) = _statTiles[_statIdx];
        // The index is advanced before the animation, so Advance's count check after the await
        // already sees this tile as shown.
        _statIdx++;

        var card = new Border
        {
            BackgroundColor = Theme.BoardSurface,
            Stroke = Theme.TraceLine,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Padding = new Thickness(18, 10),
            Margin = new Thickness(5),
            MinimumWidthRequest = 150,
            Content = new VerticalStackLayout
            {
                Spacing = 1,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    BigLabel(emoji, 22),
                    BigLabel(value, 26, Gold, bold: true),
                    BigLabel(label, 12, Dim)
                }
            },
            Opacity = 0,
            Scale = 0.6
        };
        _statsFlex.Children.Add(card);
        SoundService.PlayPop();
        await Task.WhenAll(card.ScaleToAsync(1, 260, Easing.CubicOut), card.FadeToAsync(1, 200));

        // The closing line is added once, right after the last card.
        if (_statIdx >= _statTiles.Count)
            Scene.Children.Add(BigLabel("كل رقم وراه طالب جرّب وغلط واتعلّم وصحّح 💪", 13, Theme.Amber));
    }

    // --- مرحلة الأوائل 15 : 1 (من تحت لفوق) ---
    private async Task RevealNextRunnerAsync()
    {
        // أول مرة: ابدأ من أسفل القائمة (المركز 15 → 4). الـ3 الأوائل على المنصة بس.
        if (_runnersFlex == null)
        {
            ClearScene();
            // With three or fewer entries only the heading is shown and _runnersFlex stays null;
            // Advance moves to Third on this same tap.
            if (_ranked.Count <= 3)
            {
                Scene.Children.Add(BigLabel("ودلوقت… منصة التتويج 🏆", 20, Gold, bold: true));
                return;
            }
            Scene.Children.Add(BigLabel("الأوائل — من 15 لـ 1 ⬆", 16, Dim, bold: true));
            _runnersFlex = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.Center, AlignItems = FlexAlignItems.Center, MaximumWidthRequest = 640 };
            Scene.Children.Add(_runnersFlex);
            // Starts at the last shown entry. For 20 entries that is index 14, whose displayed
            // rank comes from _ranks and can be below 15 when there are ties.
            _runnerIdx = Math.Min(_ranked.Count, MaxShown) - 1; // آخر مركز معروض
        }

        // نظهر اللي _runnerIdx عليه وننزله واحد (من أسفل القائمة للأعلى)
        if (!IsRunner(_runnerIdx)) return;
        var s = _ranked[_runnerIdx];
        var chip = new Border
        {
            BackgroundColor = Theme.BoardSurface,
            Stroke = Theme.TraceLine,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(12, 6),
            Margin = new Thickness(4),
            Content = new Label
            {
                Text = $"{_ranks[_runnerIdx]}. {DisplayName(s)} — {s.Points}",
                TextColor = Theme.Silkscreen,
                FontSize = 13
            },
            Opacity = 0,
            Scale = 0.6
        };
        // The index is decremented before the await, so Advance's IsRunner check looks at the
        // entry that comes next.
        _runnerIdx--;
        _runnersFlex.Children.Add(chip);
        SoundService.PlayPop();
        await Task.WhenAll(chip.ScaleToAsync(1, 220, Easing.CubicOut), chip.FadeToAsync(1, 180));
    }

    /// <summary>
    /// index is zero-based into the ranks. Each card is inserted at the top of the current scene,
    /// which still holds the runner chips, so 🥉 ends up below 🥈 and the champion above both.
    /// </summary>
    private async Task RevealPodiumAsync(int index)
    {
        var card = PodiumCard(index, big: false);
        Scene.Children.Insert(0, card);
        SoundService.PlayPop();
        card.Scale = 0.5;
        card.Opacity = 0;
        await Task.WhenAll(
            card.ScaleToAsync(1.0, 450, Easing.SpringOut),
            card.FadeToAsync(1, 300));
    }

    private async Task RevealChampionAsync()
    {
        if (_ranked.Count == 0) return;
        var tease = BigLabel("🥇 والمركز الأول هو…", 24, Gold, bold: true);
        Scene.Children.Insert(0, tease);
        SoundService.PlayDrumRoll();
        // Two pulses of 900 ms each, about 1.8 s, play over the drum roll before the winner
        // appears.
        for (int i = 0; i < 2 && !_closed; i++)
        {
            await tease.ScaleToAsync(1.12, 450, Easing.SinInOut);
            await tease.ScaleToAsync(1.0, 450, Easing.SinInOut);
        }
        // Returning here leaves the teaser label in the scene; the card and confetti are skipped.
        if (_closed) return;
        tease.CancelAnimations();
        Scene.Children.Remove(tease);

        var card = PodiumCard(0, big: true);
        Scene.Children.Insert(0, card);
        SoundService.PlayCelebration();
        BurstConfetti();
        card.Scale = 0.4;
        card.Opacity = 0;
        await Task.WhenAll(
            card.ScaleToAsync(1.0, 550, Easing.SpringOut),
            card.FadeToAsync(1, 350));
    }

    private void ShowFinalBoard()
    {
        ClearScene();
        Scene.Children.Add(BigLabel("📋 الأوائل 15 : 1", 20, Colors.White, bold: true));
        var grid = new VerticalStackLayout { Spacing = 5, MinimumWidthRequest = 420 };
        int shown = Math.Min(_ranked.Count, MaxShown);
        for (int i = 0; i < shown; i++)
        {
            var s = _ranked[i];
            // Medals come from _ranks, so tied entries share a medal; ranks above 3 are shown as a
            // number followed by a dot.
            var medal = _ranks[i] switch { 1 => "🥇", 2 => "🥈", 3 => "🥉", _ => $"{_ranks[i]}." };
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(40),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                Padding = new Thickness(12, 6)
            };
            row.Add(new Label { Text = medal, TextColor = Gold, FontSize = 14, FontAttributes = FontAttributes.Bold }, 0);
            row.Add(new Label { Text = DisplayName(s), TextColor = Colors.White, FontSize = 14, LineBreakMode = LineBreakMode.TailTruncation }, 1);
            row.Add(new Label { Text = $"{s.Points} نقطة", TextColor = Theme.Led, FontSize = 13, FontAttributes = FontAttributes.Bold }, 2);
            grid.Children.Add(new Border
            {
                BackgroundColor = Theme.BoardSurface,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Content = row
            });
        }
        Scene.Children.Add(grid);
        // Entries beyond the cap are summarised as a count, so 22 entries shows "+ 7".
        if (_ranked.Count > shown)
            Scene.Children.Add(BigLabel($"+ {_ranked.Count - shown} بطل مشارك من المبدعين 💪", 13, Dim));
        Scene.Children.Add(BigLabel("مبروك لكل الأبطال 💪 كل مشارك كسب خبرة جديدة", 14, Dim));
        Scene.Children.Add(BigLabel("🚀 حمّل ArdSim من Google Play وشارك في البطولة الجاية", 15, Theme.Teal, bold: true));
    }

    /// <summary>
    /// A blank or whitespace name falls back to a generic player label.
    /// </summary>
    private static string DisplayName(TournamentScore s)
        => string.IsNullOrWhiteSpace(s.Name) ? "لاعب" : s.Name;

    /// <summary>
    /// Builds a centred label, white unless a color is given; every stage line in the ceremony is
    /// built with this helper.
    /// </summary>
    private static Label BigLabel(string text, double size, Color? color = null, bool bold = false)
        => new()
        {
            Text = text,
            TextColor = color ?? Colors.White,
            FontSize = size,
            FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };

    private Border PodiumCard(int index, bool big)
    {
        // ممكن يكون أكتر من متسابق في المركز نفسه (1,1,3,4) — نعرضهم كلهم معاً
        var winners = Enumerable.Range(0, _ranked.Count)
            .Where(i => _ranks[i] == index + 1)
            .Select(i => _ranked[i])
            .ToList();
        if (winners.Count == 0) winners.Add(_ranked[index]);

        var entry = winners[0];
        // Index 0 gets the crown and gold, 1 gets silver, and any other index gets bronze.
        var (medal, color) = index switch
        {
            0 => ("👑", Gold),
            1 => ("🥈", Silver),
            _ => ("🥉", Bronze)
        };
        var stack = new VerticalStackLayout { Spacing = 2, HorizontalOptions = LayoutOptions.Center };
        stack.Add(BigLabel(medal, big ? 44 : 26));
        if (winners.Count > 1)
        {
            // تعادل: نعرض كل الأسماء متساويين في المركز نفسه
            stack.Add(BigLabel("مركز مشترك 🤝", 13, Dim));
            foreach (var w in winners)
                stack.Add(BigLabel(DisplayName(w), big ? 26 : 18, Colors.White, bold: true));
        }
        else
        {
            stack.Add(BigLabel(DisplayName(entry), big ? 32 : 20, Colors.White, bold: true));
        }
        stack.Add(BigLabel($"{entry.Points} نقطة", big ? 20 : 15, color, bold: true));
        if (big)
            stack.Add(BigLabel("بطل بطولة «" + _t.Title + "» 🏆", 14, Dim));
        // The award chip is shown only for a single entry that has no SharedRank and a non-blank
        // Award; it uses the BonusChip part from TournamentPage.SplitAwardBonus.
        if (winners.Count == 1 && !string.IsNullOrWhiteSpace(entry.Award) && entry.SharedRank == 0)
            stack.Add(BigLabel("🌟 " + TournamentPage.SplitAwardBonus(entry.Award).BonusChip, 13, Gold));

        return new Border
        {
            Stroke = color,
            StrokeThickness = big ? 2 : 1.2,
            StrokeShape = new RoundRectangle { CornerRadius = 18 },
            BackgroundColor = Color.FromArgb(big ? "#332C18" : "#071638"),
            Padding = new Thickness(big ? 40 : 26, big ? 20 : 12),
            HorizontalOptions = LayoutOptions.Center,
            Content = stack
        };
    }

    private void BurstConfetti()
    {
        // A floor of 300 keeps the confetti spread out when the stage has not been measured yet;
        // each burst adds 110 particles.
        _confetti.Burst((float)Math.Max(StageArea.Width, 300), 110);
        if (_confettiTimer == null)
        {
            _confettiTimer = Dispatcher.CreateTimer();
            _confettiTimer.Interval = TimeSpan.FromMilliseconds(33);
            // Each tick steps the particles, stops the timer once all have fallen out, and
            // invalidates the view so Draw repaints.
            _confettiTimer.Tick += (_, _) =>
            {
                if (!_confetti.Update((float)Math.Max(StageArea.Height, 300)))
                    _confettiTimer.Stop();
                ConfettiView.Invalidate();
            };
        }
        // Start runs on every burst, which restarts a timer that stopped when the previous
        // confetti finished.
        _confettiTimer.Start();
    }
}
