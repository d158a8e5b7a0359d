using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using CylaRex.Canvas.Buddy;
using CylaRex.Helpers;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;
using System.Text;

namespace CylaRex.Views;

public partial class BuddyAdventurePage : ContentPage
{
    private void ShowSuccess()
    {
        if (_mission == null) { return; }
        // Cleared before either branch so the story path, which returns early, also leaves the win
        // state reset.
        _won = false;
        A.LiveJump = 0f;
        BuildMissionList();

        // Story mode: this result opens the kid's own storybook instead of the
        // plain stars card, with their Buddy's name as the hero.
        if (_storyChar is { } sc && _storyProblem is { } sp)
        {
            StoryMaker.MarkDone(sc, sp);
            // An empty or blank Buddy name falls back to a default hero word.
            var who = string.IsNullOrWhiteSpace(_buddy.Name) ? "بطلي" : _buddy.Name;
            // The kid's own completed story is saved so they can open it again.
            _ = StoryLibrary.Instance.SaveAsync(new SavedStory
            {
                HeroName = who, CharKind = sc, ProblemKind = sp,
                Text = _mission.SuccessText,
            });
            OpenStoryBook(who, sc, sp, fromAlbum: false);
            return;
        }

        // A mistake-free, instant build is worth all three stars; each miss /
        // slowdown costs one, but never below 1 for finishing — and when a star
        // is missing, the tip for earning it is shown.
        bool clean = _failCount == 0;
        bool fast = _runTicks <= FastTicks;
        // Finishing always earns 1; a first try and a run within FastTicks add one each. Example:
        // one earlier failure but fast gives 1+0+1 = 2 stars.
        int earned = 1 + (clean ? 1 : 0) + (fast ? 1 : 0);
        Adventure.SetStars(_mission.Id, earned);

        var effort = new StringBuilder("المهمة نجحت!");
        if (clean) effort.Append("\n من أول محاولة!");
        if (fast) effort.Append("\n بسرعة الصاروخ!");
        // When both bonuses are missing, the hint asks for a first-try solve rather than a faster
        // finish.
        if (earned < 3)
            effort.Append(!clean
                ? "\n عاوز النجمة التالتة؟ حلّها من أول مرة!"
                : "\n عاوز النجمة التالتة؟ خلّص أسرع!");

        _storyIsResult = true;
        StoryEmoji.Text = Fa.Of("🏆");
        StoryTitle.Text = "المهمة اتمّت! خدت " + StarsWord(earned);
        StoryText.Text = $"{_mission.SuccessText}\n\n{effort}";
        StoryBtn.Text = "مغامرة تانية";
        StoryOverlay.IsVisible = true;
    }

    /// <summary>
    /// Any value other than 1 or 2 reads as three stars.
    /// </summary>
    private static string StarsWord(int n) => n switch
    {
        1 => "نجمة واحدة",
        2 => "نجمتين",
        _ => "تلات نجوم",
    };

    /// <summary>A mistake: stop the run, switch the sensor and every component OFF
    /// on the picture, and show the story card with the retry button. The
    /// narrator reads the message aloud.</summary>
    private void Fail(string message)
    {
        // Once the run has ended, a late mistake must not count toward _failCount or replace the
        // result card.
        if (_ended) { return; }
        // This count decides the first-try star in ShowSuccess.
        _failCount++;
        _running = false;
        SensorChip.IsVisible = false;
        foreach (var m in Body.Components) { m.Active = false; }
        A.HeroLightOn = false;
        A.Spraying = false;
        _storyIsResult = false;
        StoryEmoji.Text = Fa.Of("😅");
        StoryTitle.Text = "مش المرة دي… فكّر تاني!";
        StoryText.Text = message;
        StoryBtn.Text = "جرّب بطاقة تانية";
        StoryOverlay.IsVisible = true;
        _ = NarrationService.SpeakAsync(message);
    }

    /// <summary>A floating tip — one at a time; a newer tip keeps an older
    /// tip's timer from hiding it.</summary>
    private void ShowTip(string text, int seconds = 4)
    {
        // Each call takes a fresh sequence number; a delayed hide only acts if no newer tip was
        // shown since, so an old timer cannot hide a newer tip early.
        int seq = ++_tipSeq;
        StageTipLbl.Text = text;
        StageTipLbl.IsVisible = true;
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(seconds), () =>
        { if (seq == _tipSeq) { StageTipLbl.IsVisible = false; } });
    }
}
