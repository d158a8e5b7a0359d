/*
 * Shows the tournament screen for the current level and role: the active tournament with its
 * challenge, the user's own result, the archive of past tournaments, class-team standings, the
 * season league, a shareable rank card and the teacher's season controls. LoadAsync drives the
 * page. It fetches the tournament, starts the archive and season loads alongside, then either
 * resets to an empty state or fills the labels, reads the user's points, submits a score while the
 * tournament runs, flushes queued offline work and finally loads the board. Fields such as
 * _tournament, _board, _myPoints, _myRank, _entrants, _season and _seasonBoard carry state from
 * the loaders to the renderers and click handlers. LoadSeasonAsync always ends in RenderSeason,
 * and the season handler reloads through it after each change.
 */
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class TournamentPage : ContentPage
{
    /// <summary>
    /// Rebuilds the whole tournament view from fresh service calls; it first settles the level,
    /// because the tournament fetch and the season load both read _level.
    /// </summary>
    private async Task LoadAsync()
    {
        // ⚡️ المستوى أولاً — البطولة والتشكيل تخصصا: المبتدئ باليد والافتراضي بالمبرمج.
        SetupLevelUi();

        // Which tournament comes back depends on both the teacher flag and _level; the result is
        // kept in _tournament so the click handlers and team standings read the same instance,
        // while t is the local alias used below.
        _tournament = await TournamentService.Instance.GetActiveTournamentAsync(
            ClassroomService.Instance.IsTeacher, _level);
        var t = _tournament;
        bool has = t is not null;

        // The challenge card and countdown appear only when a tournament exists, so a missing
        // tournament leaves no way to start a challenge.
        ChallengeCard.IsVisible = has;             // الزر نفسه بوّابة — مفيش «اضغط مرتين»
        CountdownBorder.IsVisible = has;
        // Both loads are started without awaiting, so the archive and season sections fill in even
        // when there is no active tournament and do not hold up the rest of this method.
        LoadArchiveAsync();                        // السجل مستقل عن وجود بطولة حالية
        LoadSeasonAsync();                         // 🏁 دوري الموسم

        // Empty state: _myPoints goes back to -1, which marks no successful submission, and _board
        // becomes an empty list, so the team standings and the share card see no entries; the
        // teacher panel is still refreshed before returning.
        if (!has)
        {
            TitleLbl.Text = "🏆 لا توجد بطولة حالياً";
            DescLbl.Text = ClassroomService.Instance.IsTeacher
                ? "أنشئ بطولة جديدة من زر «➕ أنشئ بطولة» بالأسفل."
                : "ترقّب بطولة قادمة قريباً! 🚀";
            PrizeLbl.Text = "";
            MyScoreLbl.Text = "";
            _myPoints = -1;
            CertSection.IsVisible = false;
            _board = new();
            BoardList.Children.Clear();
            BoardEmptyLbl.IsVisible = false;
            RefreshTeacherPanel();
            return;
        }

        // A rehearsal tournament (NoSeasonPoints) gets a marker before its title, and its own
        // description is followed by a blank line only when it is not blank, then by the rehearsal
        // note.
        TitleLbl.Text = t.NoSeasonPoints ? "🧪 " + t.Title : t.Title;
        DescLbl.Text = t.NoSeasonPoints
            ? (string.IsNullOrWhiteSpace(t.Desc) ? "" : t.Desc + Environment.NewLine + Environment.NewLine)
              + "🧪 دي بطولة بروفة — العب واتمرّن براحتك، النتايج والترتيب هيشتغلوا عادي لكن نقاطها مش هتتضاف لجدول الموسم."
            : t.Desc;
        PrizeLbl.Text = string.IsNullOrWhiteSpace(t.Prize) ? "" : "🎁 الجائزة: " + t.Prize;
        ChallengeTitleLbl.Text = t.Challenge.Title;
        ChallengeDescLbl.Text = t.Challenge.Desc;

        // 🤫 مراقبة: محتوى التحدي مالوش أي مساحة ظاهرة (لا توست ولا سطر بعد الضغط):
        // الطالب مش بيعرف حتى يبدأ. في المعاينة والبطولة الخلّصانة بس بيظهر.
        bool peek = ClassroomService.Instance.IsTeacher || t.Phase == TournamentService.TournamentPhase.Ended;
        ChallengeDescLbl.IsVisible = peek;
        if (!peek)
        {
            DescLbl.Text = "📜 تفاصيل التحدي بتظهر أول ما تدخله — ومن ساعتها الخروج من غير تسليم بيتحسب محاولة."
                + (t.NoSeasonPoints ? Environment.NewLine + Environment.NewLine
                    + "🧪 دي بطولة بروفة — نقاطها مش هتتضاف لجدول الموسم." : "");
        }

        // 🤫 محاولة سابقة قُفلت نسختها بالقسر (اقفل/كراش/برّه run): اتحسبت وقت وقفلها
        if (t.Phase == TournamentService.TournamentPhase.Running && TournamentGuard.WasInside(t.Id))
        {
            // If the guard still marks this tournament as entered while it is running, the earlier
            // session closed without a submission, so that exit is recorded now against the
            // challenge with the reason text.
            TournamentGuard.RecordExit(t.Challenge, "قفل التطبيق أو الشاشة أثناء التحدي من غير تسليم");
        }

        UpdateCountdown();

        // هل سلّم حل ناجح؟
        int? mine = await TournamentService.Instance.PointsForSubmissionAsync(t.Challenge.Id, t.Id);
        _myPoints = mine ?? -1;
        // Teachers see the numeric score, while students only see a confirmation that their grade
        // appears after the tournament ends.
        string myScoreText = ClassroomService.Instance.IsTeacher
            ? $"✅ نتيجتك الحالية: {_myPoints} نقطة"
            : "✅ سلّمت حل ناجح — درجتك بتظهر بعد انتهاء البطولة";
        // A score is submitted only for a published, running tournament with a successful
        // submission, and only once EnsurePlayerNameAsync returns true; if it returns false, the
        // label is still shown but nothing is sent.
        if (_myPoints >= 0 && !t.IsDraft && t.Phase == TournamentService.TournamentPhase.Running)
        {
            // لاعب أنهى التحدي ونجح: يشارك تلقائيًا ويظهر ترتيبه (بس خلال المدة)
            MyScoreLbl.Text = myScoreText;
            if (await EnsurePlayerNameAsync())
            {
                await TournamentService.Instance.SubmitScoreAsync(
                    t.Id, _myPoints, TournamentService.LocalTimeFor(t.Challenge.Id));
            }
        }
        else
        {
            // Drafts and ended tournaments show no line here; in any other phase the user sees
            // either their score text or a prompt to start, for example the prompt when the
            // tournament is running with _myPoints at -1.
            MyScoreLbl.Text = t.IsDraft ? "" : t.Phase == TournamentService.TournamentPhase.Ended ? "" :
                (_myPoints >= 0 ? myScoreText : "لسه ما حليتش التحدي — اضغط ابدأ التحدي 👇");
        }

        // These three calls are not awaited; they flush attempts and class data queued offline and
        // sync progress notifications in the background.
        TournamentService.Instance.FlushPendingAttemptsAsync();   // محاولات متسجّلة أوفلاين
        ClassroomService.Instance.FlushPendingAsync();             // تشكيل فاضل لما يفتح النت
        TournamentNotifier.SyncAsync(t);                            // 🔔 إشعار تقدّم المستخدم لو حل التحدي برّه البرنامج
        // 📈 يراقب ترتيبه في الخلفية بعد ما يفتح التطبيق (بيحكي لما ينزل أو يطلع — ولو حسّن درجته تطلعله توست بالمركز الجديد)
        RankWatcher.SyncBackgroundWatch(!t.IsDraft && t.Phase == TournamentService.TournamentPhase.Running);

        RefreshTeacherPanel();
        // The board is loaded last and awaited, after the score submission above, so a fresh score
        // can already be part of it.
        await LoadBoardAsync();
    }

    /// <summary>سجل آخر البطولات: البطل وحجم المشاركة لكل بطولة متأرشفة.</summary>
    private async Task LoadArchiveAsync()
    {
        // A null archive and an empty list both fail the { Count: > 0 } pattern, so either one
        // hides the section after the old rows are cleared.
        var archive = await TournamentService.Instance.GetArchiveAsync();
        ArchiveList.Children.Clear();
        ArchiveSection.IsVisible = archive is { Count: > 0 };
        if (archive is not { Count: > 0 }) return;

        foreach (var a in archive)
        {
            var stack = new VerticalStackLayout { Spacing = 3 };
            // The month label is built from the end time converted to local time; an archived
            // entry without an End gets no suffix.
            string when = a.End is { } end ? " — " + ArabicMonth(end.ToLocalTime()) : "";
            stack.Children.Add(new Label
            {
                Text = "🏆 " + a.Title + when, TextColor = Colors.White, FontSize = 13.5,
                FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation
            });
            var medals = new[] { "🥇", "🥈", "🥉" };
            // Take(3) keeps the index inside the three-medal array; two champions produce "🥇 A
            // (40)   🥈 B (35)", while none produce an empty string and the champions label is
            // skipped.
            string champs = string.Join("   ", a.Champions.Take(3).Select((c, i) => $"{medals[i]} {c.Name} ({c.Points})"));
            if (champs.Length > 0)
            {
                stack.Children.Add(new Label
                {
                    Text = champs, TextColor = Theme.Amber, FontSize = 12,
                    LineBreakMode = LineBreakMode.TailTruncation
                });
            }
            stack.Children.Add(new Label
            {
                Text = $"👥 {a.Participants} مشارك" + (string.IsNullOrWhiteSpace(a.Prize) ? "" : "  ·  🎁 " + a.Prize),
                TextColor = Theme.SilkscreenDim, FontSize = 11
            });
            ArchiveList.Children.Add(new Border
            {
                StrokeThickness = 1, Stroke = Theme.TraceLine,
                BackgroundColor = Theme.BoardSurface,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Padding = new Thickness(14, 10), Content = stack
            });
        }
    }

    /// <summary>صورة شهادة المركز بتصميم docs/rank-design — تتبعت بتتولّد لما الطالب يدوس الزر (من غير ما تتحط في الشاشة — بتتصوّر خارجها).</summary>
    private async void OnShareRankClicked(object sender, EventArgs e)
    {
        var t = _tournament;
        // _myRank must be positive, which also keeps medals[_myRank - 1] below from indexing out
        // of range.
        if (t is null || _myRank <= 0) return;  // مفيش كارت ⇒ مفيش زر (احتياط)
        var medals = new[] { "🥇", "🥈", "🥉" };
        // Only entries not flagged as violators count as eligible.
        int eligible = _board.Count(s => !s.IsViolator);
        string name = TournamentService.Instance.PlayerName;
        RankCardTitleLbl.Text = $"🏆 بطولة ArdSim — {t.Title}";
        // المركز: أول الثلاثة بميدالية بدل الرقم (مهما كانت المشاركة)
        RankCardRankLbl.Text = _myRank <= 3 ? $"{medals[_myRank - 1]} المركز {_myRank}" : $"🏅 المركز {_myRank}";
        // The larger of the two counts is shown; with _entrants 12 and 15 eligible board entries
        // the card reads 15 participants.
        RankCardOfLbl.Text = $"من {Math.Max(_entrants, eligible)} مشارك";
        // A blank player name falls back to a generic champion name, and points are appended only
        // when a successful submission exists.
        RankCardNameLbl.Text = ((string.IsNullOrWhiteSpace(name) ? "بطل ArdSim" : name)
                                + (_myPoints >= 0 ? $" — {_myPoints} نقطة" : ""));
        RankCardCtaLbl.Text = t.End is { } end
            ? $"⏳ البطولة مستمرة حتى {end.ToLocalTime():dd/MM HH:mm} — إلحقني قبل ما تخلص!"
            : "⏳ البطولة شغالة دلوقتي — إلحقني!";
        RankShareSection.IsVisible = true;      // لازم ظاهر عشان يترسم ويتصوّر
        try
        {
            // The card is captured while it is visible and then shared; the finally block hides it
            // again even if the capture or the share throws.
            var shot = await CaptureCardAsync(RankCard);
            await ShareScreenshotAsync(shot, "مركزي في بطولة ArdSim", "ArdSim_my_rank");
        }
        finally
        {
            RankShareSection.IsVisible = false;     // برّه الشاشة على طول — المستخدم ميشوفوش غيرها
        }
    }

    /// <summary>ترتيب الفصول (بطولة الفصول): فصلك مميز. بيظهر بس لما تكون في ٢ فصول على الأقل.</summary>
    private void RenderTeams()
    {
        TeamList.Children.Clear();
        // 🔒 النتائج لسه مقفولة للطلاب ⇒ الترتيب بيفضل مقفول معاها (الأستاذ شايفه دايمًا)
        var teams = _tournament is { ShowLeaderboard: false } && !ClassroomService.Instance.IsTeacher
            ? new List<TournamentService.TeamStanding>()
            : TournamentService.ComputeTeamStandings(_board);
        // Fewer than two teams hides the section, so a single class never shows a ranking.
        TeamSection.IsVisible = teams.Count >= 2;
        if (teams.Count < 2) return;            // فصل واحد ⇒ لا يوجد ترتيب فصول
        // A missing class code becomes an empty string, so no team is marked as the user's unless
        // its code is also empty.
        string mine = ClassroomService.Instance.JoinedClassCode ?? "";
        var medals = new[] { "🥇", "🥈", "🥉" };
        // At most eight teams are drawn, even when more have standings.
        for (int i = 0; i < teams.Count && i < 8; i++)
        {
            var tm = teams[i];
            bool isMine = tm.Code == mine;
            var g = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(34), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 8,
            };
            // The first column shows a medal for places 1 to 3 and the number i + 1 from there on.
            g.Add(new Label
            {
                Text = i < 3 ? medals[i] : $"{i + 1}",
                TextColor = Theme.Amber, FontSize = i < 3 ? 16 : 13, FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center
            }, 0, 0);
            g.Add(new Label
            {
                Text = $"🏫 {tm.Name}" + (isMine ? "  ⭐ فصلك" : ""),
                TextColor = Colors.White, FontSize = 13.5, FontAttributes = isMine ? FontAttributes.Bold : FontAttributes.None,
                VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation
            }, 1, 0);
            g.Add(new Label
            {
                Text = $"{tm.Pts} نقطة · 👥 {tm.Solvers}",
                TextColor = Theme.SilkscreenDim, FontSize = 12, FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            }, 2, 0);
            TeamList.Children.Add(new Border
            {
                StrokeThickness = 1, Stroke = isMine ? Theme.Amber : Theme.TraceLine,
                BackgroundColor = isMine ? Theme.AmberSoft : Theme.BoardSurface,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                Padding = new Thickness(12, 8), Content = g
            });
        }
    }

    /// <summary>🏁 دوري الموسم — جدول التراكمي المتجدد + كارت مركز الطالب + لوحة الأستاذ.</summary>
    private async Task LoadSeasonAsync()
    {
        // With no current season the standings are not fetched at all; a null standings result is
        // replaced with an empty list, so RenderSeason never sees null.
        _season = await SeasonService.Instance.GetCurrentSeasonAsync(_level);
        _seasonBoard = _season is null
            ? new List<SeasonService.SeasonStanding>() : await SeasonService.Instance.GetStandingsAsync(_level) ?? new();
        RenderSeason();
    }

    /// <summary>يرسم كارت الموسم: مركز الطالب + أول 10 — كل البطولات لها ثقل واحد في جدول واحد.</summary>
    private void RenderSeason()
    {
        SeasonList.Children.Clear();
        SeasonSection.IsVisible = _season is not null;
        if (_season is null) return;

        SeasonTitleLbl.Text = "🏆 دوري الموسم — " + _season.Title;
        // window stays empty without an End date; an ended season shows the announcement date only
        // while it is still in the future by ServerClock, otherwise a waiting message; an open
        // season shows its end date plus FmtDay of the announcement.
        string window = _season.End is { } e
            ? (_season.Ended
                ? (_season.Announce is { } a && a > ServerClock.UtcNow ? $"الموسم انتهى 🏁 — إعلان البطل: {a.ToLocalTime():dd/MM/yyyy}" : "الموسم انتهى 🏁 — في انتظار إعلان البطل")
                : $"ينتهي: {e.ToLocalTime():dd/MM/yyyy} · 🏆 إعلان البطل: {FmtDay(_season.Announce)}")
            : "";
        // The date window is added on its own line only when there is one.
        SeasonMetaLbl.Text = "نقاطك بتتجمع من كل بطولة — العب كل البطولات وكن بطل الموسم! 🔥" + (window.Length > 0 ? "\n🗓 " + window : "");

        // The device id is how the user's own row is found; FindIndex returns -1 when absent,
        // which hides the chip, and index 4 of 30 reads as place 5 of 30.
        string myDev = FirebaseService.GetOrCreateDeviceId();
        int my = _seasonBoard.FindIndex(s => s.DeviceId == myDev);
        SeasonMyChip.IsVisible = my >= 0;
        if (my >= 0)
        {
            var s = _seasonBoard[my];
            SeasonMyChipLbl.Text = $"📍 مركزك بالموسم: {my + 1} من {_seasonBoard.Count} · {s.Pts} نقطة ({s.T} بطولة)";
        }

        // For an empty table, my is -1 so the chip is already hidden; only the placeholder label
        // is added.
        if (_seasonBoard.Count == 0)
        {
            SeasonList.Children.Add(new Label
            {
                Text = "الجدول لسه فاضي — نقاط أول بطولة بتتحسب أول ما تتأرشف. 🚀",
                TextColor = Theme.SilkscreenDim, FontSize = 12
            });
            return;
        }

        var medals = new[] { "🥇", "🥈", "🥉" };
        // Only the top ten rows are drawn; a table of 14 adds a closing line announcing the 4
        // remaining.
        int shown = Math.Min(10, _seasonBoard.Count);
        for (int i = 0; i < shown; i++)
        {
            var s = _seasonBoard[i];
            // The user's own row is bolded and drawn with the amber border and background.
            bool isMe = s.DeviceId == myDev;
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(34), new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };
            row.Add(new Label
            {
                Text = i < 3 ? medals[i] : $"{i + 1}", FontSize = i < 3 ? 16d : 13d,
                TextColor = Theme.Amber, FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center
            }, 0, 0);
            row.Add(new Label
            {
                Text = s.Name, TextColor = Colors.White, FontSize = 13.5,
                FontAttributes = isMe ? FontAttributes.Bold : FontAttributes.None,
                VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation
            }, 1, 0);
            row.Add(new Label
            {
                Text = $"{s.Pts} نقطة · 🏁 {s.T}", TextColor = Theme.SilkscreenDim, FontSize = 12,
                FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center
            }, 2, 0);
            SeasonList.Children.Add(new Border
            {
                StrokeThickness = 1,
                Stroke = isMe ? Theme.Amber : Theme.TraceLine,
                BackgroundColor = isMe ? Theme.AmberSoft : Theme.BoardSurface,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                Padding = new Thickness(12, 8),
                Content = row
            });
        }
        if (_seasonBoard.Count > 10)
        {
            SeasonList.Children.Add(new Label
            {
                Text = $"✨ و{_seasonBoard.Count - 10} بطل آخر في السباق",
                TextColor = Theme.SilkscreenDim, FontSize = 11.5, HorizontalOptions = LayoutOptions.Center
            });
        }
    }

    /// <summary>🏁 لوحة الأستاذ: افتتاح الموسم / تعديل مواعيده / حساب بطولة فات / إعلان البطل.</summary>
    private async void OnSeasonClicked(object sender, EventArgs e)
    {
        // Season actions are teacher-only; any other user's tap does nothing.
        if (!ClassroomService.Instance.IsTeacher) return;

        // Opening a season asks for a title of at most 60 characters and then a duration;
        // cancelling either dialog, or any unmatched choice, maps to 0 months and stops before
        // anything is created.
        if (_season is null) // لا يوجد موسم مفتوح لهذا المستوى ⇒ نفتتح واحد
        {
            string title = await DisplayPromptAsync(
                "🏁 موسم جديد", "اسم الموسم (هيظهر للطلاب فوق الجدول):",
                "متابعة", "إلغاء", initialValue: "موسم " + ArabicMonth(DateTime.Now), maxLength: 60);
            if (string.IsNullOrWhiteSpace(title)) return;
            string dur = await DisplayActionSheetAsync("مدة الموسم", "إلغاء", null,
                "شهر", "شهرين", "3 شهور", "الترم (4 شهور)");
            int months = dur switch { "شهر" => 1, "شهرين" => 2, "3 شهور" => 3, "الترم (4 شهور)" => 4, _ => 0 };
            if (months == 0) return;
            // The end date is the current UTC time plus the chosen months, for example three
            // months ahead for "3 شهور"; a false result shows a connection alert and stops.
            if (!await SeasonService.Instance.CreateSeasonAsync(title, DateTime.UtcNow.AddMonths(months), _level))
            { await DisplayAlertAsync("تعذّر الإنشاء", "تأكّد من الاتصال وحاول تاني.", "حسناً"); return; }
            await LoadSeasonAsync();
            await DisplayAlertAsync("🏁 الموسم بدأ!",
                $"«{title}» مفتوح. من دلوقتي كل بطولة بتتأرشف بتضيف نقاطها للجدول تلقائياً.\n\n" +
                "نقاط المركز: 🥇25 · 🥈20 · 🥉16 · ④13 · ⑤11 · ⑥-⑩ 8 · ⑪-⑳ 5 · والمشاركة 3.", "تمام");
            return;
        }

        // موسم مفتوح ⇒ أستوديو التحكم
        string sel = await DisplayActionSheetAsync(
            "🏁 " + _season.Title, "إلغاء", null,
            "➕ احتساب بطولة سابقة", "✏️ تعديل مواعيد الموسم", "🏆 إنهاء الموسم وإعلان البطل", "🔄 تحديث الجدول");
        if (sel == "🔄 تحديث الجدول") { await LoadSeasonAsync(); return; }
        if (sel == "➕ احتساب بطولة سابقة") { await CreditPastTournamentAsync(); return; }
        if (sel == "✏️ تعديل مواعيد الموسم") { await EditSeasonAsync(); return; }
        if (sel != "🏆 إنهاء الموسم وإعلان البطل") return;

        // The season is ended only after a two-button confirmation returns true.
        if (!await DisplayAlertAsync("إنهاء الموسم؟",
            "الجدول الحالي هيتأرشف نهائياً ويبدأ من الصفر للموسم الجاي. متأكد؟", "🏆 نعم، أعلن البطل", "إلغاء")) return;
        // A null result means ending failed; otherwise Item1 is the closed season and Item2 its
        // standings, from which the top three are announced.
        var done = await SeasonService.Instance.EndSeasonAsync(_level);
        if (done is null)
        { await DisplayAlertAsync("تعذّر الإنهاء", "تأكّد من الاتصال وحاول تاني.", "حسناً"); return; }
        var medals = new[] { "🥇", "🥈", "🥉" };
        // Take(3) keeps the medal index in range; with no standings the joined text is empty and
        // the alert says the season closed without participants.
        var winners = string.Join("\n", done.Value.Item2.Take(3).Select((s, i) => $"{medals[i]} {s.Name} — {s.Pts} نقطة ({s.T} بطولة)"));
        await DisplayAlertAsync("🎉 أبطال " + done.Value.Item1.Title,
            winners.Length > 0 ? winners : "الموسم اتقفل من غير مشاركين.", "تحيا الأبطال! 👏");
        // The season is reloaded after the announcement so the section reflects whatever season
        // the service now reports for this level.
        await LoadSeasonAsync();
    }

    /// <summary>
    /// Converts a UTC time to local and formats it as day/month/year; a null value yields a dash.
    /// </summary>
    private static string FmtDay(DateTime? utc) => utc?.ToLocalTime().ToString("dd/MM/yyyy") ?? "—";
}
