/*
 * Gives the teacher-only controls of the tournament page: editing the current season's start, end
 * and champion-announcement marks, crediting an archived tournament into the season, toggling
 * leaderboard visibility and season-point eligibility, opening the ceremony studio, and running a
 * rehearsal of the live challenge. Each handler works on the page's shared `_tournament`,
 * `_season`, `_board`, `_entrants` and `_level` state and ends with a single service write. It
 * changes local state and redraws through RenderBoard, RefreshTeacherPanel or LoadSeasonAsync only
 * after that write reports success. A rehearsal is a two-step flow: OnTestPlayClicked sets
 * `_rehearsing` and starts a service-side rehearsal, and ShowRehearsalReportIfAnyAsync later
 * consumes that flag once to show the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using CylaRex.Services;
using static CylaRex.Services.TournamentService;

using CylaRex.Models;

namespace CylaRex.Views
{
    public partial class TournamentPage
    {
        // ── Season schedule dates ──
        // Change any of the three marks; they're plain fields on the season doc.
        private async Task EditSeasonAsync()
        {
            // With no season loaded there is nothing to edit; the season object is edited in
            // place, so `_season` itself changes while the prompts run.
            if (_season == null) return;
            var s = _season;
            // Snapshot of the three ISO strings taken before any prompt, so Restore can undo
            // partial edits on every early exit.
            var (oldStart, oldEnd, oldAnnounce) = (s.StartUtc, s.EndUtc, s.AnnounceUtc);
            void Restore() { s.StartUtc = oldStart; s.EndUtc = oldEnd; s.AnnounceUtc = oldAnnounce; }

            // Each of the three prompts offers "keep as is", which falls through every branch and
            // leaves that field untouched.
            var startChoice = await DisplayActionSheetAsync(
                $"🗓 بداية الموسم (حالياً: {FmtDay(s.Start)})", "إلغاء", null,
                "سيبها زي ما هي", "من دلوقتي", "✏️ تاريخ مخصص");
            // A null choice (sheet dismissed) is treated like the cancel button.
            if (startChoice == null || startChoice == "إلغاء") { Restore(); return; }
            // "From now" stores the current instant in round-trip ("o") format, not the start of
            // today.
            if (startChoice == "من دلوقتي") s.StartUtc = DateTime.UtcNow.ToString("o");
            else if (startChoice == "✏️ تاريخ مخصص")
            {
                // Free date entry — the fixed options can't reach an arbitrary day.
                var d1 = await PromptDateAsync("بداية الموسم", s.Start);
                if (d1 is null) { Restore(); return; }
                // The parsed date is marked Local, so local midnight is converted to UTC; in a
                // UTC+2 zone the stored start is 22:00 UTC on the previous calendar day.
                s.StartUtc = d1.Value.Date.ToUniversalTime().ToString("o");
            }

            var endChoice = await DisplayActionSheetAsync(
                $"🏁 نهاية الموسم (حالياً: {FmtDay(s.End)})", "إلغاء", null,
                "سيبها زي ما هي", "بعد شهر من اليوم", "بعد شهرين من اليوم", "✏️ تاريخ مخصص");
            // Cancelling here also undoes a start already changed by the first prompt.
            if (endChoice == null || endChoice == "إلغاء") { Restore(); return; }
            // AddMonths keeps the time of day and clamps to the month's last day when the target
            // month is shorter.
            if (endChoice == "بعد شهر من اليوم") s.EndUtc = DateTime.UtcNow.AddMonths(1).ToString("o");
            else if (endChoice == "بعد شهرين من اليوم") s.EndUtc = DateTime.UtcNow.AddMonths(2).ToString("o");
            else if (endChoice == "✏️ تاريخ مخصص")
            {
                var d2 = await PromptDateAsync("نهاية الموسم", s.End);
                // Cancelling the date prompt aborts the whole edit, not just this mark.
                if (d2 is null) { Restore(); return; }
                // Date-only input means "on that day" — run to the end of it.
                s.EndUtc = d2.Value.Date.AddHours(23).AddMinutes(59).ToUniversalTime().ToString("o");
            }

            // ── sanity guard: an end before the start is never legal ──
            // Refuse to save an impossible combination.
            if (s.Start is DateTime a && s.End is DateTime b && b <= a)
            {
                // Only runs when both Start and End parse to dates; equal instants are rejected
                // too, because the test is b <= a.
                await DisplayAlertAsync("مواعيد غير منطقية",
                    "نهاية الموسم لازم تكون بعد بدايته — مفيش حاجة اتحفظت.", "حسناً");
                Restore();
                return;
            }

            // The announcement mark is chosen after the start/end check and is not compared
            // against them.
            var announceChoice = await DisplayActionSheetAsync(
                $"🏆 إعلان البطل (حالياً: {FmtDay(s.Announce)})", "إلغاء", null,
                "سيبها زي ما هي", "يوم النهاية نفسه", "بعد النهاية بيوم", "✏️ تاريخ مخصص");
            if (announceChoice == null || announceChoice == "إلغاء") { Restore(); return; }
            // Copies the end string verbatim, so the announcement matches the end instant exactly,
            // including a 23:59 custom end.
            if (announceChoice == "يوم النهاية نفسه") s.AnnounceUtc = s.EndUtc;
            else if (announceChoice == "بعد النهاية بيوم")
                s.AnnounceUtc = (s.End ?? DateTime.UtcNow).AddDays(1).ToString("o");
            else if (announceChoice == "✏️ تاريخ مخصص")
            {
                // Free date like the other two marks.
                var d = await PromptDateAsync("إعلان البطل", s.Announce);
                if (d is null) { Restore(); return; }
                // Same end-of-day rule as a custom end: 23:59 local time on the typed day,
                // converted to UTC.
                s.AnnounceUtc = d.Value.Date.AddHours(23).AddMinutes(59).ToUniversalTime().ToString("o");
            }

            // All three marks are saved in a single call at the end. A cancel at any earlier
            // prompt returns before this point, so nothing is written, and the earlier values are
            // put back on s.
            var ok = await SeasonService.Instance.UpdateSeasonMetaAsync(s, _level);
            // On a failed write, the in-memory season goes back to its snapshot so the page never
            // shows dates the server did not accept.
            if (!ok)
            {
                await DisplayAlertAsync("تعذّر الحفظ", "تأكّد من الاتصال وحاول تاني.", "حسناً");
                Restore();
                return;
            }
            // Reloads the season from the service before the summary, so the summary's s (the
            // object that was sent) is shown after the page state is refreshed.
            await LoadSeasonAsync();
            await DisplayAlertAsync("✅ اتحدثت مواعيد الموسم",
                $"🗓 البداية: {FmtDay(s.Start)}\n🏁 النهاية: {FmtDay(s.End)}\n🏆 إعلان البطل: {FmtDay(s.Announce)}",
                "تمام");
        }

        /// <summary>Ask for a date as text and parse it.
        /// Accepts dd/MM/yyyy and d/M/yyyy. Returns null
        /// if the teacher cancels or the text is unreadable (a clear message
        /// is shown in the unreadable case).</summary>
        private async Task<DateTime?> PromptDateAsync(string what, DateTime? current)
        {
            // The field is pre-filled with the current mark, or today if there is none, as local
            // dd/MM/yyyy; ten characters is exactly that format's length.
            var txt = await DisplayPromptAsync(
                "✏️ " + what,
                "اكتب التاريخ بصيغة يوم/شهر/سنة:",
                "حفظ",
                "إلغاء",
                maxLength: 10,
                initialValue: (current ?? DateTime.Now).ToLocalTime().ToString("dd/MM/yyyy"));
            // Cancel or blank text returns null without any message, unlike unreadable text below.
            if (string.IsNullOrWhiteSpace(txt)) return null;
            // Four-digit years only; a two-digit year would have to be guessed.
            if (!DateTime.TryParseExact(txt.Trim(),
                    new[] { "dd/MM/yyyy", "d/M/yyyy" },
                    null, System.Globalization.DateTimeStyles.None, out var d))
            {
                // With no format provider, '/' in the formats means the current culture's date
                // separator; "5/8/2026" matches the second format, while text like "2026-08-05"
                // fails both and lands here.
                await DisplayAlertAsync("صيغة غير صحيحة",
                    "اكتب التاريخ زي: 25/08/2026 — مفيش حاجة اتحفظت.", "حسناً");
                // Null here means the same as a cancel to callers: they restore and stop.
                return null;
            }
            // The typed day is a local calendar day.
            return DateTime.SpecifyKind(d, DateTimeKind.Local);
        }

        // ── Credit a past tournament into the running season ──
        // For a tournament that happened before a season was opened — the
        // archive keeps its board. The season service records the credit so
        // it can't double-count.
        private async Task CreditPastTournamentAsync()
        {
            // Only archived tournaments are offered; the live one is not in this list.
            var archive = await TournamentService.Instance.GetArchiveAsync();
            if (archive == null || archive.Count == 0)
            {
                await DisplayAlertAsync("➕ احتساب بطولة سابقة",
                    "مفيش بطولات مؤرشفة لسه — البطولات بتتأرشف عند حذفها أو استبدالها.",
                    "حسناً");
                return;
            }

            // Each label is title, local month of the end if known, and participant count; the
            // label text itself is what maps the choice back to the archive entry.
            var options = archive.Select((a, i) =>
                $"{a.Title}" +
                (a.End is DateTime e ? " — " + ArabicMonth(e.ToLocalTime()) : "") +
                $" ({a.Participants} مشارك)")
                .ToArray();
            var picked = await DisplayActionSheetAsync(
                "اختر البطولة اللي هتتحسب في الموسم", "إلغاء", null, options);
            // A cancel or dismissed sheet gives a value not among the labels, so IndexOf returns
            // -1 and the method exits silently.
            var idx = Array.IndexOf(options, picked);
            if (idx < 0) return;

            // Options were built from archive in order, so the label index is also the archive
            // index.
            var chosen = archive[idx];

            // Rehearsal tournaments are published with NoSeasonPoints set —
            // their results never count toward a season.
            if (chosen.NoSeasonPoints)
            {
                // Rejected before any service call, so no season state is touched.
                await DisplayAlertAsync("بطولة بروفة 🧪",
                    $"«{chosen.Title}» اتنشرت كبروفة — نتايجها للتدريب بس ومابتتحسبش في الموسم.",
                    "تمام");
                return;
            }

            // Fast path: report an already-credited tournament without reading
            // its board again.
            if (await SeasonService.Instance.IsTournamentCreditedAsync(chosen.Id, _level))
            {
                // This check saves the board read; CreditTournamentAsync still reports
                // AlreadyCredited on its own if a credit lands between the two calls.
                await DisplayAlertAsync("متحسبة بالفعل ✅",
                    $"نقاط «{chosen.Title}» متضافة للموسم قبل كده — مفيش احتساب مرتين.",
                    "تمام");
                return;
            }

            // An empty board is treated like a read failure; nothing is credited from it.
            var board = await TournamentService.Instance.GetScoresAsync(chosen.Id);
            if (board == null || board.Count == 0)
            {
                await DisplayAlertAsync("تعذّر القراءة", "مقدرتش أقرا نتائج البطولة دي — تأكّد من الاتصال وحاول تاني.", "حسناً");
                return;
            }

            // The first attempt never allows late credit. A SeasonEnded status leads to a single
            // retry with allowAfterSeasonEnd set, but only if the teacher confirms.
            var result = await SeasonService.Instance.CreditTournamentAsync(
                chosen.Id, board, _level, allowAfterSeasonEnd: false);

            // SeasonEnded means the season's end has passed; result.Detail is shown to the teacher
            // as that end day.
            if (result.Status == SeasonService.CreditStatus.SeasonEnded)
            {
                // The current season is fetched again to get its window, and is not taken from
                // `_season`.
                var season = await SeasonService.Instance.GetCurrentSeasonAsync(_level);
                // True only when the season has both bounds, the tournament has an end, and that
                // end lies inside the season inclusive of both edges; a missing date on either
                // side gives false.
                var ended = season?.Start is DateTime ss
                    && season.End is DateTime se
                    && chosen.End is DateTime ce
                    && ce >= ss && ce <= se;
                // A tournament that ended outside the season window is refused outright, with no
                // late-credit offer.
                if (!ended)
                {
                    await DisplayAlertAsync("الموسم قافل",
                        $"«{season?.Title}» انتهى يوم {result.Detail}، و«{chosen.Title}» برّه مدته.\n\n" +
                        $"أنهِ الموسم وأعلن البطل، وافتح موسم جديد تتحسب فيه البطولات الجاية.",
                        "تمام");
                    return;
                }
                // The two-button alert returns true for the first button, so only an explicit
                // "credit late" confirmation continues.
                if (!await DisplayAlertAsync("الموسم قافل — احتساب متأخر؟",
                        $"«{season!.Title}» انتهى يوم {result.Detail}، لكن «{chosen.Title}» اتلعبت جوّه مدة الموسم فعلاً.\n\n" +
                        $"لو حسبتها دلوقتي جدول الموسم هيتغيّر والطلاب هيشوفوا ترتيب جديد.",
                        "احسبها متأخر", "سيبها"))
                    return;
                // The retry's result replaces the first one and goes through the same success and
                // error handling below.
                result = await SeasonService.Instance.CreditTournamentAsync(
                    chosen.Id, board, _level, allowAfterSeasonEnd: true);
            }

            // On success the season is reloaded so the standings include the credited points.
            if (result.Ok)
            {
                await LoadSeasonAsync();
                // The count excludes violators, matching the players the message says were added.
                await DisplayAlertAsync("✅ اتحسبت!",
                    $"نقاط {board.Count(s => !s.IsViolator)} لاعب من «{chosen.Title}» اتضافت لجدول الموسم.",
                    "تمام");
                return;
            }

            // Maps each non-success status to a title and message; any other status uses the
            // service's Detail text, or a generic connection hint when Detail is blank.
            var (title, msg) = result.Status switch
            {
                SeasonService.CreditStatus.NoSeason =>
                    ("مفيش موسم مفتوح", "افتح موسم الأول من زرار الموسم، وبعدين احسب البطولة."),
                SeasonService.CreditStatus.AlreadyCredited =>
                    ("متحسبة بالفعل ✅", "نقاط البطولة دي متضافة للموسم قبل كده."),
                SeasonService.CreditStatus.EmptyBoard =>
                    ("مفيش نتايج", "البطولة دي مفيهاش نتايج تتحسب (أو كل المشاركين مستبعدين)."),
                SeasonService.CreditStatus.ReadFailed =>
                    ("مقدرتش أقرا الجدول", "ماحسبتش حاجة عشان ما أخربش جدول الموسم. اتأكد من الاتصال وجرّب تاني."),
                SeasonService.CreditStatus.WriteRejected =>
                    ("فيربيس رفض الكتابة", "الرد:\n" + result.Detail + "\n\nغالبًا قاعدة seasons ناقصة في القواعد."),
                _ => ("تعذّر الاحتساب",
                    string.IsNullOrWhiteSpace(result.Detail) ? "اتأكد من الاتصال وحاول تاني." : result.Detail),
            };
            // One alert covers every failure path that reaches this point.
            await DisplayAlertAsync(title, msg, "حسناً");
        }

        /// <summary>
        /// Sets each teacher button's visibility from two facts: whether a tournament exists and
        /// whether it is still a draft.
        /// </summary>
        private void RefreshTeacherPanel()
        {
            // Students never see the panel, and nothing below runs for them.
            var isTeacher = ClassroomService.Instance.IsTeacher;
            TeacherPanel.IsVisible = isTeacher;
            if (!isTeacher) return;

            var has    = _tournament != null;
            var isDraft = _tournament?.IsDraft == true;
            // Drafts get rehearsal, schedule, publish, edit, delete and season-point toggle;
            // results, leaderboard toggle and ceremony appear only once published.
            CreateBtn.IsVisible          = true; // Can always create
            TestBtn.IsVisible            = has;
            ScheduleBtn.IsVisible        = has;
            PublishDraftBtn.IsVisible    = isDraft;
            // The rehearsal report button needs both a tournament and a stored report from an
            // earlier rehearsal.
            RehearsalReportBtn.IsVisible = has && !string.IsNullOrEmpty(_lastRehearsalReport);
            EditBtn.IsVisible            = has;
            DeleteBtn.IsVisible          = has;
            ResultsBtn.IsVisible         = has && !isDraft;
            ToggleBoardBtn.IsVisible     = has && !isDraft; // Only for published tournaments
            ToggleFriendlyBtn.IsVisible  = has;             // Both draft and published
            CeremonyBtn.IsVisible        = has && !isDraft;
            // Both toggle labels are refreshed here because they depend on flags of the current
            // tournament.
            UpdateToggleBoardBtn();
            UpdateToggleFriendlyBtn();

            // Draft hint shows the scheduled start, published hint shows the end, both in local
            // time; a missing date shows a dash.
            TeacherHintLbl.Text = has
                ? (isDraft
                    ? "🧪 مسودة — الطلاب مش شايفينها. جرّب التحدي بنفسك بالبروفة، ولما تطمئن اضغط «🚀 نشر للطلاب»." +
                      "\n🗓 البداية المجدولة: " + (_tournament!.Start?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "—")
                    : "البطولة منشورة ✅ — أي معلم يقدر يديرها." +
                      "\n🗓 تنتهي: " + (_tournament!.End?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "—"))
                : "مفيش بطولة منشورة. اضغط «➕ أنشئ بطولة» عشان تبني الحل النموذجي في المحاكي ثم تنشره (🎓 ← «بطولة عامة»).";
        }

        /// <summary>
        /// The label names the action: a visible board offers "hide", a hidden one offers "show".
        /// </summary>
        private void UpdateToggleBoardBtn()
        {
            // With no tournament the label keeps its last text; the button is hidden by
            // RefreshTeacherPanel anyway.
            if (_tournament == null) return;
            ToggleBoardBtn.Text = _tournament.ShowLeaderboard
                ? "🙈 إخفاء الترتيب عن الطلاب"
                : "👁 إظهار الترتيب للطلاب";
        }

        /// <summary>
        /// The three reasons a publish can end: there is no network at all, the network
        /// is there but Firebase said no, or an unexpected error. Each gets its own message.
        /// </summary>
        private static (string title, string msg) PublishFailMessage(PublishOutcome outcome, string detail)
        {
            // Rejected includes the server's detail and names the tournaments/current path;
            // NoNetwork gives troubleshooting steps and no detail.
            switch (outcome)
            {
                case PublishOutcome.NoNetwork:
                    return ("مفيش اتصال 📡",
                            "الجهاز مش قادر يوصل للسيرفر، فالبطولة ما اتبعتتش.\n\n" +
                            "• اتأكد إن الواي فاي أو البيانات شغّالة وفيها إنترنت فعلاً\n" +
                            "• لو على واي فاي مدرسة، جرّب بيانات الموبايل\n" +
                            "• اقفل الـVPN لو شغّال\n\n" +
                            "شغلك محفوظ — اضغط نشر تاني بعد ما النت يرجع.");
                case PublishOutcome.Rejected:
                    return ("الخادم رفض النشر 🚫",
                            "الاتصال وصل بس الكتابة اترفضت — يعني قاعدة Firebase على " +
                            "tournaments/current مش سامحة بالكتابة.\n\n" +
                            "تفاصيل: " + detail);
                // Any outcome besides the two named ones, including ones added to the enum later,
                // lands here.
                default:
                    return ("تعذّر النشر", "حصل خطأ غير متوقّع أثناء الإرسال. حاول تاني.\n\nتفاصيل: " + detail);
            }
        }

        /// <summary>
        /// With no tournament the method leaves the label unchanged.
        /// </summary>
        private void UpdateToggleFriendlyBtn()
        {
            if (_tournament == null) return;
            // The button names the ACTION it performs.
            ToggleFriendlyBtn.Text = _tournament.NoSeasonPoints
                ? "🏆 اجعلها بطولة رسمية (نقاطها تتحسب)"
                : "🧪 اجعلها بروفة (بدون نقاط موسم)";
        }

        /// <summary>
        /// Flips the tournament's season-point exemption on the server first.
        /// </summary>
        private async void OnToggleFriendlyClicked(object sender, EventArgs e)
        {
            if (_tournament == null) return;
            // NoSeasonPoints true means a rehearsal tournament whose results
            // CreditPastTournamentAsync refuses to count.
            bool newFriendly = !_tournament.NoSeasonPoints;
            var ok = await TournamentService.Instance.SetNoSeasonPointsAsync(newFriendly, _level);
            // A failed write leaves the local flag and label as they were, so the UI never claims
            // a state the server lacks.
            if (!ok)
            {
                await DisplayAlertAsync("تعذّر الحفظ", "تأكّد من الاتصال وحاول تاني", "حسناً");
                return;
            }
            // Local state changes only after the server confirmed, then label and board follow.
            _tournament.NoSeasonPoints = newFriendly;
            UpdateToggleFriendlyBtn();
            // Re-render so the board reflects the change at once.
            RenderBoard();
            await DisplayAlertAsync(newFriendly ? "بقت بروفة 🧪" : "بقت رسمية 🏆",
                newFriendly
                    ? "الطلاب هيلعبوا عادي والترتيب هيشتغل، لكن نقاطها **مش هتتضاف** لجدول الموسم."
                    : "نقاط البطولة دي هتتحسب في جدول الموسم زي أي بطولة رسمية.",
                "تمام");
        }

        /// <summary>
        /// Same write-then-update order as the season-point toggle, for leaderboard visibility.
        /// </summary>
        private async void OnToggleBoardVisibilityClicked(object sender, EventArgs e)
        {
            if (_tournament == null) return;
            // The new value is the negation of the local flag, so a stale local copy flips
            // relative to what this page last knew.
            bool newVisible = !_tournament.ShowLeaderboard;
            var ok = await TournamentService.Instance.SetLeaderboardVisibleAsync(newVisible, _level);
            if (!ok)
            {
                await DisplayAlertAsync("تعذّر الحفظ", "تأكّد من الاتصال وحاول تاني", "حسناً");
                return;
            }

            // The local flag is set only after the server confirmed the write.
            _tournament.ShowLeaderboard = newVisible;
            UpdateToggleBoardBtn();
            // The season-point label is refreshed as well, though only the visibility changed.
            UpdateToggleFriendlyBtn();

            // Re-render board immediately so teacher sees the change
            RenderBoard();

            // Hiding keeps the board from students until the teacher shows it again.
            await DisplayAlertAsync(newVisible ? "الترتيب ظاهر ✅" : "الترتيب مخفي 🤫",
                newVisible ? "الطلاب دلوقتي يقدروا يشوفوا الترتيب."
                           : "الترتيب اتخفى عن الطلاب لحد ما تعلنه — للتشويق! 🎬",
                "تمام");
        }

        /// <summary>
        /// Checks the teacher role again, independent of the panel's visibility.
        /// </summary>
        private async void OnCeremonyStudioClicked(object sender, EventArgs e)
        {
            if (_tournament == null || !ClassroomService.Instance.IsTeacher) return;
            // Rule violators are kept off the ceremony.
            var live = _board.Where(s => !s.IsViolator).ToList();
            // A board holding only violators counts as empty.
            if (live.Count == 0)
            {
                await DisplayAlertAsync("🎬 حفل النتائج",
                    "مفيش نتائج على اللوحة لسه — الحفل محتاج متسابق واحد على الأقل.", "تمام");
                return;
            }
            // The ceremony gets the filtered list, while entrants are passed unfiltered.
            await Navigation.PushAsync(new CeremonyStudioPage(_tournament, live, _entrants));
        }

        // ── Teacher actions ──

        private async void OnCreateClicked(object sender, EventArgs e)
        {
            // Creating starts in the simulator with no challenge; publishing happens from there.
            await Navigation.PushAsync(new SimulationPage2());
        }

        /// <summary>
        /// Lets the teacher play the live challenge as a student would, without writing any
        /// results.
        /// </summary>
        private async void OnTestPlayClicked(object sender, EventArgs e)
        {
            var t = _tournament;
            // Does nothing unless a tournament is loaded and the user is a teacher.
            if (t == null || !ClassroomService.Instance.IsTeacher) return;

            // Rebuild the published challenge exactly as the student receives it —
            // every field is copied explicitly.
            var c = t.Challenge;
            // Each collection is copied into a new one, so edits the simulator makes to the
            // rehearsal cannot reach the published challenge; the per-gamepad and per-input maps
            // also get new inner lists.
            var rehearsal = new CircuitChallenge
            {
                Id = "rehearsal_" + t.Id,            // unique, so grades/runs never stick
                Title = c.Title,
                Desc = c.Desc,
                Hint = c.Hint,
                Difficulty = c.Difficulty,
                MaxGrade = c.MaxGrade,
                AssistantHelpLimit = c.AssistantHelpLimit,
                LockBlocks = c.LockBlocks,
                RequiredComponents = new Dictionary<string, int>(c.RequiredComponents),
                RequiredBlocks = new Dictionary<string, int>(c.RequiredBlocks),
                ExpectedBehavior = new List<string>(c.ExpectedBehavior),
                ExpectedBehaviorActive = new List<string>(c.ExpectedBehaviorActive),
                ExpectedTimings = new List<int>(c.ExpectedTimings),
                ExpectedBehaviorByGamepad = c.ExpectedBehaviorByGamepad
                    .ToDictionary(kv => kv.Key, kv => new List<string>(kv.Value)),
                ExpectedInputChannels = new List<string>(c.ExpectedInputChannels),
                ExpectedBehaviorByInputs = c.ExpectedBehaviorByInputs
                    .ToDictionary(kv => kv.Key, kv => new List<string>(kv.Value)),
                TraceVersion = c.TraceVersion,
                TournamentId = t.Id,                 // keeps the score gate active, same as live
                IsTestRun = true,                     // ← ZERO LEADERBOARD WRITES
            };

            // The teacher is told about the report before leaving, since it only appears on return
            // to this page.
            await DisplayAlertAsync("🧪 بروفة المعلم",
                "هتشوف التحدي بنفس تجربة الطالب بالظبط (تقييم + دبجر + بونص)،\n" +
                "من غير ما يتسجل أي شيء في الترتيب أو عند الطلاب.\n\n" +
                "💡 جرّب حلول غلط متعمدة (وصلة ناقصة / ترتيب معكوس) عشان تشوف رسايل " +
                "الدبجر اللي هتظهر للطلاب — ولما ترجع هتلاقي سجل بروفتك هنا.",
                "يلا بينا");
            // The service starts collecting rehearsal data under the rehearsal id before the
            // simulator opens; BuildRehearsalReport later reads it back.
            TournamentService.Instance.BeginRehearsal(rehearsal.Id);
            // The flag tells ShowRehearsalReportIfAnyAsync, on return, that a rehearsal was
            // started from this page.
            _rehearsing = true;
            await Navigation.PushAsync(new SimulationPage2(rehearsal));
        }

        // ── Rehearsal report ──
        private async Task ShowRehearsalReportIfAnyAsync()
        {
            // The flag is cleared before the report is built, so the report is offered at most
            // once per rehearsal even if building yields nothing.
            if (!_rehearsing) return;
            _rehearsing = false;
            var report = TournamentService.Instance.BuildRehearsalReport();
            // A null report keeps any earlier stored report and shows nothing.
            if (report == null) return;

            // Stored so the report button can show it again later.
            _lastRehearsalReport = report;
            RehearsalReportBtn.IsVisible = _tournament != null;

            // If it's a draft, offer to publish right after rehearsal
            if (_tournament?.IsDraft == true)
            {
                // For a draft the report comes with a publish offer; "publish now" calls
                // PublishDraftAsync straight away.
                var goPublish = await DisplayAlertAsync(
                    "🧪 سجل البروفة", _lastRehearsalReport + "\n\nتنشر البطولة للطلاب دلوقتي؟ (أو خد وقتك وجدولها 🗓)",
                    "🚀 انشر الآن", "لسه");
                if (goPublish) await PublishDraftAsync();
            }
            else
            {
                await DisplayAlertAsync("🧪 سجل البروفة", _lastRehearsalReport,
                    "تمام");
            }
        }

        /// <summary>
        /// Shows the last stored report again; without one the click does nothing.
        /// </summary>
        private async void OnRehearsalReportClicked(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_lastRehearsalReport)) return;
            await DisplayAlertAsync("🧪 سجل آخر بروفة", _lastRehearsalReport, "تمام");
        }
    }
}
