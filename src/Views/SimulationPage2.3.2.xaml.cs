/*
 * Lets a player in a live tournament spend one of three helps on a class challenge and shows the
 * resulting issues. OnClassHelp reads the help count from TournamentService, asks for
 * confirmation, records the spend and runs a self-check validation. ShowPaidHelp passes issues to
 * the debugger and error overlay. The _validatingChallenge flag makes a second tap during the
 * awaits a no-op.
 */
using CylaRex.Canvas;
using CylaRex.Models;
using CylaRex.Services;
using CylaRex.Views.Components;
using Size = System.Drawing.Size;
using PointF = System.Drawing.PointF;
using Point = System.Drawing.Point;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using System.Text.Json;
namespace CylaRex.Views;
public partial class SimulationPage2 : ContentPage
{
    private async void OnClassHelp(object sender, EventArgs e)
    {
        // The flag is cleared only in the finally block, so re-entry while any await is pending
        // returns immediately.
        if (_validatingChallenge) return;
        if (!IsLiveTournament || _classChallenge is not { TournamentId: string tid } cc) return;
        _validatingChallenge = true;
        try
        {
            int used = await TournamentService.Instance.HelpsUsedAsync(cc.Id, tid);
            if (_helpBtn != null)
                _helpBtn.Text = HelpButtonText(used);
            // For example, used = 1 gives left = 2, while used of 3 or more gives zero or less and
            // ends here.
            int left = 3 - used;
            if (left <= 0)
            {
                await SafeAlertAsync("🆘 المساعدة خلصت",
                    "استخدمت الـ3 مساعدات المسموحة. كمّل بنفسك — إنت قدها! 💪", "تمام");
                return;
            }
            if (!await SafeAlertAsync("⚠️ تحذير — المساعدة بخصم",
                    "كل مساعدة بتخصم 2 درجة من نتيجتك في البطولة، حتى لو سلّمت قبلها.\n" +
                    $"فاضل لك {left} من 3.\n\n" +
                    "المساعد هيوريك الأخطاء في حلّك الحالي بس — من غير درجة.",
                    "أيوه، اخصم 2 ووريني", "لأ", false)) return;
            // The challenge may have been replaced while the confirmation was open, and spending
            // then would charge the wrong challenge.
            if (_classChallenge != cc) return;
            // The button text uses the count the service returns, not used + 1.
            used = await TournamentService.Instance.SpendHelpAsync(cc.Id, tid, used);
            if (_helpBtn != null)
                _helpBtn.Text = HelpButtonText(used);
            await ValidateClassChallengeAsync(selfCheck: true);
        }
        finally { _validatingChallenge = false; }
    }
    private void ShowPaidHelp(List<DebugIssue> issues, params string[] cols)
    {
        // An empty list gets a non-error entry on the first component whose runtime type name is
        // ArduinoComponent, modifying the caller's list in place.
        if (issues.Count == 0)
        {
            // No auto-detected error — surface the board for a hint
            var ard = _controller.Components.FirstOrDefault(c =>
                c.GetType().Name == "ArduinoComponent");
            if (ard != null)
                issues.Add(new DebugIssue
                {
                    Target = ard,
                    ExplanationAr = "🔎 المساعد مالقاش أخطاء في التركيب أو التوصيل\n" +
                                    "راجع المطلوب في وصف التحدي وقارنه بسلوك الكود.",
                    IsError = false,
                });
        }
        RunDebuggerForChallenge(issues);
        ShowClassErrorOverlay("🆘 المساعدة — راجع النقط دي وصلّحها", cols);
    }
}
