/*
 * Teacher-side tournament actions for the page: scheduling, publishing a draft, editing details or
 * the reference solution, deleting, opening the results dashboard, and loading the leaderboard.
 * Every action works on the shared _tournament and _level. Saves go through
 * TournamentService.Instance.PublishTournamentDetailedAsync, except deletion, which archives and
 * then clears the slot. A successful save is followed by LoadAsync, which refreshes the page.
 * LoadBoardAsync fills _board, _myPoints, _myRank, _myViolationReason and _entrants, and re-checks
 * after each await that _tournament is still the same object. Times are stored as round-trip "O"
 * UTC strings in StartUtc and EndUtc, next to DurationMinutes.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CylaRex.Views
{
    public partial class TournamentPage : global::Microsoft.Maui.Controls.ContentPage
    {
        // ===== النشر / الحذف =====
        private async void OnScheduleClicked(object sender, EventArgs e)
        {
            // The field is copied to a local so the whole flow edits one object even if
            // _tournament is replaced during the awaited dialogs.
            var t = _tournament; if (t == null) return;

            var startPick = await DisplayActionSheetAsync("🗓 امتى تبدأ البطولة؟", "إلغاء", null,
                new[] { "▶️ فورًا", "بعد ساعة", "بكرة نفس الوقت", "⏱ بعد مدة مخصّصة" });
            // A dismissed sheet gives null and the cancel button gives its own text, so both end
            // the flow before t is touched.
            if (startPick == null || startPick == "إلغاء") return;
            // The immediate option and the custom option both fall to the default of zero; the
            // custom one is overwritten just below.
            TimeSpan startDelay = startPick switch { "بعد ساعة" => TimeSpan.FromHours(1), "بكرة نفس الوقت" => TimeSpan.FromDays(1), _ => TimeSpan.Zero };
            if (startPick.StartsWith("⏱"))
            {
                var sd = await AskHoursMinutesAsync();
                // Cancelling either prompt, or entering a total of zero, aborts scheduling.
                if (sd == null || sd.Value <= TimeSpan.Zero) return;
                startDelay = sd.Value;
            }

            var dur = await DisplayActionSheetAsync("مدة البطولة", "إلغاء", null,
                new[] { "⏱ مدة مخصّصة (ساعات/دقائق)", "يوم واحد", "3 أيام", "أسبوع", "أسبوعين", "شهر" });
            if (dur == null || dur == "إلغاء") return;

            TimeSpan duration;
            // Preset labels map to days below, and any label that doesn't match falls back to 7
            // days.
            if (dur.StartsWith("⏱"))
            {
                var ts = await AskHoursMinutesAsync();
                if (ts == null || ts.Value <= TimeSpan.Zero) return;  // ساعات=0 ودقايق=0 مش صالحة
                duration = ts.Value;
            }
            else
                duration = TimeSpan.FromDays(dur switch { "يوم واحد" => 1, "3 أيام" => 3, "أسبوع" => 7, "أسبوعين" => 14, "شهر" => 30, _ => 7 });

            // ⏱ بالساعات/الدقائق لو اخترت «مدة مخصّصة»—مثلًا نص ساعة أو 45 دقيقة
            var start = DateTime.UtcNow.Add(startDelay);
            // The start is based on this device's UTC clock, not ServerClock. Example: picking one
            // hour at 10:00 UTC with 3 days gives StartUtc 11:00 and EndUtc 11:00 three days
            // later, with DurationMinutes 4320.
            t.StartUtc = start.ToString("O");
            t.EndUtc = start.Add(duration).ToString("O");
            // The int cast truncates TotalMinutes, which loses nothing because the custom prompts
            // never produce seconds.
            t.DurationMinutes = (int)duration.TotalMinutes;
            // IsDraft is not changed here, so a draft stays a draft after scheduling, as the
            // success message notes.
            if (await global::CylaRex.Services.TournamentService.Instance.PublishTournamentDetailedAsync(t, _level) == global::CylaRex.Services.TournamentService.PublishOutcome.Ok)
            {
                await DisplayAlertAsync("اتجدولت 🗓",
                    $"تبدأ: {start.ToLocalTime():dd/MM/yyyy HH:mm}\n" +
                    $"تنتهي: {start.Add(duration).ToLocalTime():dd/MM/yyyy HH:mm}" +
                    (t.IsDraft ? "\n(لسه مسودة 🧪 — انشرها للطلاب وقت ما تحب 🚀)" : ""), "تمام");
                await global::CylaRex.Services.TournamentUpdateGate.WarnTeacherAsync(this, t, _level);
                await LoadAsync();
            }
            else await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وحاول تاني.", "حسناً");
        }

        /// <summary>يسأل الساعات والدقائق ويرجع المجموع (مثلًا بدل «3 أيام بالظبط» ممكن نص ساعة).</summary>
        private async Task<TimeSpan?> AskHoursMinutesAsync()
        {
            // Cancelling either prompt returns null so callers abort.
            var h = await DisplayPromptAsync("⏱ عدد الساعات", "كام ساعة؟ (حط 0 لو عايز دقائق بس)",
                "التالي", "إلغاء", maxLength: 4, keyboard: Microsoft.Maui.Keyboard.Numeric, initialValue: "0");
            if (h == null) return null;
            var m = await DisplayPromptAsync("⏱ عدد الدقائق", "كام دقيقة؟",
                "تمام", "إلغاء", maxLength: 3, keyboard: Microsoft.Maui.Keyboard.Numeric, initialValue: "30");
            if (m == null) return null;
            // Non-numeric text becomes 0 and negatives are clamped to 0. Example: "1" and "90"
            // give TimeSpan(1, 90, 0), which is 2h30m; "0" and "0" give zero, which callers
            // reject.
            int hh = int.TryParse(h.Trim(), out var a) ? Math.Max(0, a) : 0;
            int mm = int.TryParse(m.Trim(), out var b) ? Math.Max(0, b) : 0;
            return new TimeSpan(hh, mm, 0);
        }

        /// <summary>🚀 نشر مسودة: لو وقتها فات أو مفيش وقت أصلًا ننشرها «دلوقتي» بنفس حجم المسودة (أو أسبوع)—تبدأ فورًا بدل ما تقفل بعد دقايق.</summary>
        private async void OnPublishDraftClicked(object sender, EventArgs e)
        {
            // Only drafts can be published here, and only after the teacher confirms.
            var t = _tournament; if (t == null || !t.IsDraft) return;
            if (!await DisplayAlertAsync("نشر البطولة؟",
                $"«{_tournament.Title}» هتظهر لكل الطلاب في بانر 🏆 بالرئيسية. تنشر؟", "🚀 نعم، انشر", "إلغاء")) return;
            await PublishDraftAsync();
        }

        /// <summary>ينشر المسودة الحالية: لو وقتها فات أو مفيش وقت أصلًا ننشرها «دلوقتي» (البداية = الآن) ونحافظ على مدتها (أو أسبوع) — تبدأ فورًا بدل ما تقفل بعد دقايق. الحسابات على ساعة السيرفر.</summary>
        private async Task PublishDraftAsync()
        {
            var t = _tournament; if (t == null) return;
            // The past-or-missing decision uses ServerClock rather than the device clock.
            var now = Services.ServerClock.UtcNow;              // ساعة السيرفر
            if (t.Start is null || t.Start <= now)              // وقتها فات (أو مفيش وقت) → "ابدأ فورًا" بنفس حجم المسودة أو أسبوع
            {
                // Minutes come from DurationMinutes when positive. Otherwise they are End minus
                // Start, with a missing End read as now plus 7 days and a missing Start as now,
                // and never below 60. Example: both missing gives 10080. A start still in the
                // future skips this block and keeps the stored times.
                int mins = t.DurationMinutes > 0 ? t.DurationMinutes : (int)Math.Max(60, ((t.End ?? now.AddDays(7)) - (t.Start ?? now)).TotalMinutes);
                t.StartUtc = now.ToString("O");
                t.EndUtc = now.AddMinutes(mins).ToString("O");
            }
            // The flag is cleared before saving because the saved object carries it.
            t.IsDraft = false;
            var pr = await global::CylaRex.Services.TournamentService.Instance.PublishTournamentDetailedAsync(t, _level);
            if (pr == global::CylaRex.Services.TournamentService.PublishOutcome.Ok)
            {
                await DisplayAlertAsync("انطلقت البطولة 🏆",
                    t.Start is DateTime s && s > DateTime.UtcNow
                        ? $"«{t.Title}» هتبدأ {s.ToLocalTime():dd/MM/yyyy HH:mm} — الطلاب شايفين العدّاد من دلوقتي."
                        : $"«{t.Title}» بقت متاحة لكل الطلاب من دلوقتي.", "تمام");
                await global::CylaRex.Services.TournamentUpdateGate.WarnTeacherAsync(this, t, _level);
                await LoadAsync();
            }
            else
            {
                // Any outcome other than Ok restores the draft flag, keeping the local object in
                // step with what was stored.
                t.IsDraft = true; // التنشيط ما اتحفظش فعلاً — رجّع العلم عشان الزر يفضل شغال بدل ما نوري رسالة كاذبة
                // PublishFailMessage turns the outcome and the service's last error into the alert
                // title and text.
                var (title, msg) = PublishFailMessage(pr, global::CylaRex.Services.TournamentService.Instance.LastPublishError);
                await DisplayAlertAsync(title, msg, "حسناً");
            }
        }

        /// <summary>📈 يفتح لوحة النتائج التفصيلية للمعلم.</summary>
        private async void OnViewResultsClicked(object sender, EventArgs e)
        {
            if (_tournament == null) return;
            // The dashboard receives only the id and title.
            await Navigation.PushAsync(new TournamentDashboardPage(_tournament.Id, _tournament.Title));
        }

        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            if (_tournament == null) return;
            if (!await DisplayAlertAsync("حذف البطولة؟", $"هتتشال «{_tournament.Title}» من عند كل الطلاب. (نتائجهم المسجّلة بتفضل محفوظة، ولو فيها نتائج هتتسجل في «بطولات سابقة» 🏅.)", "نعم، احذف", "إلغاء")) return;
            // Archiving runs before the slot for _level is cleared. Only the clear result decides
            // between a reload and the error alert.
            await global::CylaRex.Services.TournamentService.Instance.ArchiveTournamentAsync(_tournament); // أرشفة قبل ما نمحي السلوت
            if (await global::CylaRex.Services.TournamentService.Instance.ClearTournamentAsync(_level)) await LoadAsync();
            else await DisplayAlertAsync("تعذّر الحذف", "تحقق من الإنترنت وحاول تاني.", "حسناً");
        }

        private async void OnEditClicked(object sender, EventArgs e)
        {
            var t = _tournament;
            if (t == null) return;
            // The labels are compared as exact strings below, so any edit must change both places.
            // Cancel or dismiss matches neither and does nothing.
            var pick = await DisplayActionSheetAsync($"✏️ تعديل «{t.Title}»", "إلغاء", null,
                "📝 البيانات (الاسم، الوصف، الجائزة، النهاية)",
                "🔧 الحل (المكونات، التوصيلات، الكود)");
            // Exceptions from either edit path are written to CrashLogger instead of escaping this
            // async void handler.
            try
            {
                if (pick == "📝 البيانات (الاسم، الوصف، الجائزة، النهاية)")
                    await EditTournamentDetailsAsync(t);
                else if (pick == "🔧 الحل (المكونات، التوصيلات، الكود)")
                    await EditTournamentSolutionAsync(t);
            }
            catch (Exception ex) { global::CylaRex.Services.CrashLogger.Write("TournamentEdit", ex); }
        }

        /// <summary>يعدّل الـsolution: يختار المشروع المرجعي ويفتح المحاكي بيه للبطولة دي.</summary>
        private async Task EditTournamentSolutionAsync(global::CylaRex.Services.TournamentService.Tournament t)
        {
            var level = _level;
            // Returns whether a reference project was chosen; with none, nothing opens.
            var (hasRef, reference) = await SimulationPage2.PickEditReferenceAsync(this, t.Id);
            if (!hasRef) return;
            await Navigation.PushAsync(new SimulationPage2(reference, t, level));
        }

        /// <summary>يعدّل نصوص الإعلان (الاسم/الوصف/الجائزة/النهاية) مع الحفاظ على الـsolution والتاريخ.</summary>
        private async Task EditTournamentDetailsAsync(global::CylaRex.Services.TournamentService.Tournament t)
        {
            // A blank or cancelled title aborts. A cancelled description aborts, but an empty one
            // is allowed. The prize's cancel button means no prize and yields an empty string.
            var title = await DisplayPromptAsync("تعديل الاسم", "اسم البطولة:", "التالي", "إلغاء", maxLength: 50, initialValue: t.Title);
            if (string.IsNullOrWhiteSpace(title)) return;
            var desc = await DisplayPromptAsync("تعديل الوصف", "المطلوب من الطالب:", "التالي", "إلغاء", maxLength: 800, initialValue: t.Desc);
            if (desc == null) return;
            var prize = await DisplayPromptAsync("تعديل الجائزة", "الجائزة (اختياري):", "التالي", "بدون", maxLength: 120, initialValue: t.Prize) ?? "";
            // The keep-as-is option is passed as the sheet's destruction button, so it reaches the
            // switch below as an unmatched label.
            var durPick = await DisplayActionSheetAsync("تعديل وقت النهاية", "إلغاء", "سيبه زي ما هو",
                "ينتهي بعد يوم", "ينتهي بعد 3 أيام", "ينتهي بعد أسبوع", "ينتهي بعد أسبوعين", "ينتهي بعد شهر");

            // لو البلوكات مقفولة أو المستوى متقدم، اسأل عن قفل البلوكات
            if (t.Challenge.LockBlocks || _level == CylaRex.Models.SkillLevel.Advanced)
            {
                // All earlier answers are only held in locals, so cancelling here leaves t
                // unchanged.
                var lb = await SimulationPage2.AskLockBlocksAsync(this, t.Challenge.LockBlocks);
                if (lb == null) return; // cancel
                t.Challenge.LockBlocks = lb.Value;
            }

            t.Title = title.Trim(); t.Desc = desc.Trim(); t.Prize = prize.Trim();
            // The challenge's title and description are kept equal to the tournament's.
            t.Challenge.Title = t.Title; t.Challenge.Desc = t.Desc;
            int? days = durPick switch { "ينتهي بعد يوم" => 1, "ينتهي بعد 3 أيام" => 3, "ينتهي بعد أسبوع" => 7, "ينتهي بعد أسبوعين" => 14, "ينتهي بعد شهر" => 30, _ => null };
            // The new end is measured from the start while it is still ahead, otherwise from this
            // device's clock at the time of editing; "keep as is" or cancel leaves EndUtc untouched.
            var endBase = t.Start is DateTime st && st > DateTime.UtcNow ? st : DateTime.UtcNow;
            // Example: a start tomorrow at 12:00 with three days picked gives EndUtc three days
            // after that start and DurationMinutes 4320; StartUtc is never changed here.
            if (days.HasValue) { t.EndUtc = endBase.AddDays(days.Value).ToString("O"); t.DurationMinutes = days.Value * 24 * 60; }

            // Unlike scheduling and draft publishing, a successful edit does not call
            // WarnTeacherAsync.
            if (await global::CylaRex.Services.TournamentService.Instance.PublishTournamentDetailedAsync(t, _level) == global::CylaRex.Services.TournamentService.PublishOutcome.Ok)
                await LoadAsync();
            else await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وحاول تاني.", "حسناً");
        }

        private async Task LoadBoardAsync()
        {
            var t = _tournament; if (t == null) return;
            // Scores are requested by tournament id, start time and challenge id.
            var board = await global::CylaRex.Services.TournamentService.Instance.GetScoresAsync(t.Id, t.Start, t.Challenge.Id);
            if (!ReferenceEquals(_tournament, t)) return;                       // switched/ended tournaments while loading
            // A null result becomes an empty list so the later lookups and rendering need no null
            // checks.
            _board = board ?? new List<global::CylaRex.Services.TournamentService.TournamentScore>();
            if (t.Phase == global::CylaRex.Services.TournamentService.TournamentPhase.Ended)
            {
                var mine = _board.FirstOrDefault(s => s.IsMe);
                // -1 marks that the current user has no entry on the board.
                _myPoints = mine?.Points ?? -1;
                MyScoreLbl.Text = mine != null
                    ? $"🏁 نتيجتك النهائية في البطولة: {mine.Points} نقطة"
                    : "🏁 البطولة انتهت — تقدر تراجع التحدي وتتعلم منه، بس النتائج اتقفلت 👇";
            }
            // DisplayRanks returns a rank for each board index, and _myRank stays 0 when the user
            // is not on the board.
            _myRank = 0; var rankAt = DisplayRanks();
            for (int i = 0; i < _board.Count; i++) if (_board[i].IsMe) { _myRank = rankAt[i]; break; }
            // An empty violation string is treated as no violation.
            _myViolationReason = _board.FirstOrDefault(s => s.IsMe)?.Violation is { Length: > 0 } vv ? vv : null;
            _entrants = await global::CylaRex.Services.TournamentService.Instance.GetEntrantCountAsync(t.Id);       // total registrations
            if (!ReferenceEquals(_tournament, t)) return;                       // switched while loading the count
            // خط الأساس لمتابعة تغيّر الترتيب أثناء البطولة
            if (t.Phase == global::CylaRex.Services.TournamentService.TournamentPhase.Running && t.ShowLeaderboard)
                global::CylaRex.Services.RankWatcher.SeedBaseline(t.Id, _myRank);
            RenderBoard();
            // RenderCertificate is called with null and false after the board is drawn, and the
            // ceremony check runs last.
            RenderCertificate(null, false);
            await MaybeShowCeremonyAsync();
        }

        /// <summary>لو البطولة خلصت (ونتايجها معروضة أو المستخدم معلم) وفيه متسابقين من غير مخالفات، افتح شاشة المراسم مرة واحدة لكل بطولة.</summary>
        private async Task MaybeShowCeremonyAsync()
        {
            var t = _tournament;
            // Runs only for ended tournaments whose results are visible, or when the user is a
            // teacher.
            if (t == null || t.Phase != global::CylaRex.Services.TournamentService.TournamentPhase.Ended) return;
            if (!(t.ShowLeaderboard || global::CylaRex.Services.ClassroomService.Instance.IsTeacher)) return;
            // Violators are excluded, and with no one left there is no ceremony.
            var contenders = _board.Where(s => !s.IsViolator).ToList();
            if (contenders.Count == 0) return;
            var key = "tceremony_" + t.Id;
            if (Microsoft.Maui.Storage.Preferences.Get(key, false)) return;
            // The flag is set before showing, so a failure inside ShowCeremonyAsync still counts
            // as shown for this id on this device, and its exception is swallowed.
            Microsoft.Maui.Storage.Preferences.Set(key, true);
            try { await ShowCeremonyAsync(t, contenders); } catch { }
        }
    }
}
