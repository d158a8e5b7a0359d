using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Services;
using CylaRex.ViewModels;

namespace CylaRex.Views;

public partial class CaldeLixPage
{
    // What the sign brain sees in the current drawing: the winning sign plus a
    // confidence bar per sign.
    private void ShowSignGuess()
    {
        // Without a trained sign brain there is nothing to recognise, so the guess box keeps
        // whatever state it already had.
        if (_signBrain == null) return;
        Drawing drawing = PadDrawing(Sign.Right);
        // An empty drawing hides the box rather than showing a guess for no strokes.
        if (drawing.Count == 0)
        {
            SignGuessBox.IsVisible = false;
            return;
        }
        var (sign, probs) = SignLab.Recognise(_signBrain, drawing);
        SignGuessGlyph.Text = SignGlyphs[(int)sign];
        SignGuessLbl.Text = "شايفها: " + SignLab.NamesAr[(int)sign];
        // Exactly three signs are shown, so probs and both bar lists must hold at least three
        // entries.
        for (int i = 0; i < 3; i++)
        {
            _signBarViews[i].Progress = probs[i];
            // Rounds a probability to a whole percent, so 0.876 shows as "88%".
            _signBarPct[i].Text = $"{Math.Round(probs[i] * 100)}%";
        }
        SignGuessBox.IsVisible = true;
        _flowSign.Light(new (string, bool?)[] { ("g4", null), ("g5", null) });
    }

    private void SetSignBusy(bool busy)
    {
        foreach (var v in new Microsoft.Maui.Controls.View[]
        {
            StageSignTab, SignClearBtn, SignRuleModeBtn, SignRuleTryBtn,
            SignTeachRightBtn, SignTeachLeftBtn, SignTeachStopBtn,
            SignTrainBtn, SignForgetBtn,
        })
            v.IsEnabled = !busy;
    }

    // ---------------------------------------------------------------------
    //  The stage's introduction: the station's introduction story plays in
    //  place of the board's own cards when the tab is chosen and the story
    //  hasn't been marked done yet. The teacher gets the
    //  "skip" link labelled تخطّي التمهيد (للمعلم).
    // ---------------------------------------------------------------------
    private void StageIntro((Microsoft.Maui.Controls.Layout Host, string Key) target)
    {
        // The Completed handler is attached once per page; hooking it on every call would mark and
        // close the story several times.
        if (!_stageIntroHooked)
        {
            _stageIntroHooked = true;
            _stageIntro.Completed += OnStageIntroCompleted;
        }
        var (host, key) = target;
        // A missing host or key, or a story already marked done, leaves the board showing its own
        // cards.
        if (host == null || key == null || CaldeLixIntro.IsDone(key))
        {
            CloseStageIntro();
            return;
        }
        if (ReferenceEquals(_stageIntroHost, host) && _stageIntroKey == key)
            return;                                       // same tab, already on screen
        // Any story on another tab is closed first, so its hidden cards come back before this
        // host's cards are hidden.
        CloseStageIntro();
        _stageIntroHost = host;
        _stageIntroKey = key;
        foreach (var child in host.Children.OfType<Microsoft.Maui.Controls.View>())
        {
            // Each child's prior visibility is kept so closing restores it exactly, including
            // cards that were already hidden.
            _stageHidden.Add((child, child.IsVisible));
            child.IsVisible = false;                      // hidden while the story plays
        }
        // The story goes in at index 0 so it sits above the board's hidden cards.
        host.Children.Insert(0, _stageIntro);
        _stageIntro.IsVisible = true;
        _stageIntro.Load(CaldeLixIntro.For(key), false,
            ClassroomService.Instance.IsTeacher, "يلا نجرّب", "تخطّي التمهيد (للمعلم)");
    }

    // Closes the story and gives the board back its own cards. Also the safe
    // failure path: if a story can't run, the board is never left hidden.
    private void CloseStageIntro()
    {
        // Calling this with no story open does nothing, so it is safe to call repeatedly.
        if (_stageIntroHost is not { } host) return;
        host.Children.Remove(_stageIntro);
        foreach (var (child, visible) in _stageHidden) child.IsVisible = visible;
        _stageHidden.Clear();
        _stageIntroHost = null;
        _stageIntroKey = null;
    }

    // Its in-place story reached the end: close it, remember the idea as seen,
    // and scroll the board into view.
    private void OnStageIntroCompleted(object? sender, EventArgs e)
    {
        // Key and host are read before closing, because CloseStageIntro clears both fields.
        string? key = _stageIntroKey;
        if (key != null) CaldeLixIntro.MarkDone(key);
        var host = _stageIntroHost;
        CloseStageIntro();
        if (host != null) ScrollToAsync(host);
    }

}
