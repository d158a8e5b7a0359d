/*
 * Handles a paid help request in a live tournament: it reads the challenge's help count, stops
 * once three are used, asks the learner to confirm the cost, records the spend, and then validates
 * the current solution in help mode. ShowPaidHelp shows a list of issues in the debugger and the
 * error overlay. The _validatingChallenge flag blocks a second run while one is still going.
 */
using CylaRex.Canvas;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    private async void OnClassHelp(object? sender, EventArgs e)
    {
        // Ignores repeat clicks while a check is running, and the finally block clears the flag on
        // every exit.
        if (_validatingChallenge) return;
        if (!IsLiveTournament || _classChallenge is not { TournamentId: { } tid }) return; // guarded by UI but defensive
        // Keeps the challenge so a switch to another one during the confirmation dialog can be
        // caught.
        var cc = _classChallenge;
        _validatingChallenge = true;
        try
        {
            int used = await TournamentService.Instance.HelpsUsedAsync(cc.Id, tid);
            if (_helpBtn != null) _helpBtn.Text = HelpButtonText(used);

            // For example, with one help used, two remain; with three used, the learner is turned
            // away.
            int remaining = 3 - used;
            if (remaining <= 0)
            {
                await SafeAlertAsync("🆘 المساعدة خلصت",
                    $"استخدمت الـ{3} مساعدات المسموحة. كمّل بنفسك — إنت قدها! 💪",
                    "تمام"); return;
            }
            if (!await SafeAlertAsync("⚠️ تحذير — المساعدة بخصم",
                $"كل مساعدة بتخصم {2} درجة من نتيجتك في البطولة، حتى لو سلّمت قبلها.\n" +
                $"فاضل لك {remaining} من {3}.\n\n" +
                "المساعد هيوريك الأخطاء في حلّك الحالي بس — من غير درجة.",
                $"أيوه، اخصم {2} ووريني", "لأ", false)) return;
            if (_classChallenge != cc) return; // navigated away while the dialog was open

            // Takes the stored count back so the button shows the help just spent.
            used = await TournamentService.Instance.SpendHelpAsync(cc.Id, tid, used);
            if (_helpBtn != null) _helpBtn.Text = HelpButtonText(used);

            await ValidateClassChallengeAsync(helpOnly: true);
        }
        finally { _validatingChallenge = false; }
    }

    /// <summary>
    /// Graded-course help: shows every issue found; if none are found it
    /// still points at the board so the paid help never dead-ends on
    /// "no errors found".
    /// </summary>
    private void ShowPaidHelp(List<DebugIssue> issues, params string[] cols)
    {
        if (issues.Count == 0)
        {
            // Finds the board by runtime type name; if there is no board, the list stays empty.
            var board = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");
            if (board != null) issues.Add(new DebugIssue
            {
                Target = board, IsError = false,
                ExplanationAr = "🔎 المساعد مالقاش أخطاء في التركيب أو التوصيل\n" +
                                 "راجع المطلوب في وصف التحدي وقارنه بسلوك الكود.",
            });
        }
        RunDebuggerForChallenge(issues);
        ShowClassErrorOverlay("🆘 المساعدة — راجع النقط دي وصلّحها", cols);
    }
}
