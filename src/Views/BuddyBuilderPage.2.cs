/*
 * Builds the hero page's tools that turn the buddy into real board code, track the chapter journey
 * and edit the hero's rules. OnArduinoCode fills _generatedCode from BuddySketch.Generate, and the
 * copy, share and upload handlers read that field, so the code overlay must be opened first. The
 * journey overlay is rebuilt from HeroJourney chapters on every open, and tapping a card closes it
 * and sends the child to the screen for the next missing step. The brain editor builds its sense
 * and act cards once, keeps one picked sense and one picked act, and turns each pair into a rule
 * only after checking that Body has the matching parts.
 */
using CylaRex.Models.Structures;
using CylaRex.Models.Buddy;
using CylaRex.Helpers;
using CylaRex.Services;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace CylaRex.Views;

public partial class BuddyBuilderPage
{
    /// <summary>يلقط صورة جسم البطل (7.6.5 #17) ويحفظها كملف PNG ويرجّع مساره</summary>
    private async Task<string> CaptureHeroAsync()
    {
        // Every failure, including a null capture, comes back as null, so callers must handle a
        // missing thumbnail.
        try
        {
            var shot = await RoboView.CaptureAsync();
            if (shot == null) return null;
            // CreateDirectory does nothing if the folder already exists, so calling it on every
            // capture is harmless.
            string dir = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "BuddyThumbs");
            Directory.CreateDirectory(dir);
            // The file name comes from the buddy id, so each hero keeps one thumbnail, and
            // File.Create truncates it on every new capture.
            string path = Path.Combine(dir, _buddy.Id + ".png");
            using var stream = await shot.OpenReadAsync();
            // The inner using block closes the file before the path is returned, so a reader of
            // the path sees the whole image.
            using (var fs = File.Create(path)) await stream.CopyToAsync(fs);
            return path;
        }
        catch { return null; }
    }

    /// <summary>يولّد كود الأردوينو الحقيقي من قواعد بطل الأطفال (7.6.6)</summary>
    private async void OnArduinoCode(object sender, EventArgs e)
    {
        var (code, rules) = BuddySketch.Generate(_buddy);
        // For a null code the alert asks for parts and returns, so the overlay and any earlier
        // _generatedCode stay unchanged.
        if (code == null)
        {
            await DisplayAlertAsync("لسه فاضي","ركّب مكوّنات على بطلك الأول (حساسات ولمبات وبازر…)\nوبعدين نحوّله لكود أردوينو حقيقي!","تمام");
            return;
        }
        // Copy, share and upload all read this field rather than the label, so it must hold the
        // latest sketch.
        _generatedCode = code;
        CodeLbl.Text = code;
        // The host is cleared first so reopening the overlay does not stack a second set of rule
        // rows.
        CodeRulesHost.Clear();
        if (rules.Count > 0)
        {
            CodeRulesHost.Add(new Label { Text = "قواعد بطلك — هتشتغل بجد على اللوحة:", TextColor = Theme.SilkscreenDim, FontSize = 12 });
            foreach (var r in rules) CodeRulesHost.Add(Fa.Row(r.Emoji, r.TitleAr, Color.FromArgb("#FFD54F"), 13.5, true));
        }
        else
        {
            CodeRulesHost.Add(new Label { Text = "ركّب حسّاس + مكوّن بينفّذ (لمبة/بازر/موتور)\nعشان بطلك ياخد قواعد «لو حصل كذا يعمل كذا»", TextColor = Theme.SilkscreenDim, FontSize = 12.5 });
        }
        // OnCodeUpload saves and later restores whatever label is set here, because its progress
        // messages overwrite the button text.
        CodeUploadBtn.Text = ArduinoUploadService.IsDirectUploadSupported ? "ارفعه على اللوحة" : "افتحه في Arduino IDE";
        CodeOverlay.IsVisible = true;
        SoundService.PlayPop();
    }

    private void OnCodeClose(object sender, EventArgs e) => CodeOverlay.IsVisible = false;

    private async void OnCodeCopy(object sender, EventArgs e)
    {
        await Clipboard.Default.SetTextAsync(_generatedCode);
        // The confirmation shows for 1.5 seconds and then reverts; every tap starts its own delay.
        CodeCopyBtn.Text = "اتنسخ!";
        await Task.Delay(1500);
        CodeCopyBtn.Text = "نسخ";
    }

    private async void OnCodeShare(object sender, EventArgs e)
    {
        // Any exception from sharing becomes a friendly alert instead of escaping the async void
        // handler.
        try { await ArduinoUploadService.ShareSketchAsync(_generatedCode); }
        catch { await DisplayAlertAsync("معلش", "تعذّرت المشاركة. جرّب تاني.", "تمام"); }
    }

    private async void OnCodeUpload(object sender, EventArgs e)
    {
        // The busy flag blocks a second upload while one is running, and the finally block clears
        // it even when EnsureAsync returns false early.
        if (_codeUploadBusy) return; _codeUploadBusy = true;
        string originalText = CodeUploadBtn.Text;
        CodeUploadBtn.IsEnabled = false;
        try
        {
            if (!await ArduinoSetupPage.EnsureAsync(this)) return;
            // A Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // setting the button text from upload progress is allowed.
            var progress = new Progress<string>(msg => CodeUploadBtn.Text = msg);
            var result = await ArduinoUploadService.UploadAsync(_generatedCode, progress);
            if (result.Success)
                await DisplayAlertAsync("بطلك بقى حقيقي!", "الكود اترفع على اللوحة — نفس قواعد بطلك شغالة دلوقتي على أردوينو بجد!", "يااااه!");
            else if (result.NeedsCli)
                await DisplayAlertAsync("لسه بنجهّز", "الأدوات ما خلصتش تجهيز. اضغط زر الرفع تاني وهنكمّل.", "تمام");
            else
            {
                // Details are added after a blank line only when there are any; for example, an
                // empty Details shows only Message.
                string msg = string.IsNullOrEmpty(result.Details) ? result.Message : result.Message + "\n\n" + result.Details;
                await DisplayAlertAsync("فشل الرفع", msg, "حسناً");
            }
        }
        finally
        {
            CodeUploadBtn.Text = originalText;
            CodeUploadBtn.IsEnabled = true;
            _codeUploadBusy = false;
        }
    }

    // ===== رحلة البطل (7.6.8) =====
    private void OnOpenJourney(object sender, EventArgs e)
    {
        // One completed count drives both the rank name and the "done/total" header.
        int done = HeroJourney.CompletedCount(_buddy);
        string rank = HeroJourney.RankOf(done).Nm;
        JourneyRankLbl.Text = rank + " — " + done + "/" + HeroJourney.Chapters.Length;

        // احتفال خفيف لما كبّرت 
        string seenKey = "journey_seen_" + _buddy.Id;
        // A per-buddy preference holds the highest count already celebrated. With seen 2 and done
        // 3, the celebration plays once and 3 is stored, so reopening at 3 stays silent. If done
        // later falls, seen stays higher and reaching the old count again is not celebrated.
        int seen = Preferences.Get(seenKey, 0);
        if (done > seen)
        {
            Preferences.Set(seenKey, done);
            SoundService.PlayCelebration();
            NarrationService.PlayLineAsync("journey_done", "كملت فصل جديد في رحلتي! أنا بكبر!");
        }

        JourneyHost.Clear();
        // Only the first incomplete chapter is marked as next. For done, open, done, open, chapter
        // 2 is highlighted and chapter 4 is dimmed, while later chapters can still show as done
        // out of order.
        bool unlockedNext = false;
        for (int i = 0; i < HeroJourney.Chapters.Length; i++)
        {
            var ch = HeroJourney.Chapters[i];
            var (haveComp, wired, verified, needsTrial) = HeroJourney.StatusOf(ch, _buddy);
            // A chapter is done when its part is mounted and wired; verification counts only for
            // chapters that need a trial.
            bool chapterDone = haveComp && wired && (!needsTrial || verified);
            bool isNext = !chapterDone && !unlockedNext;
            if (isNext) unlockedNext = true;

            var info = RoboCatalog.Get(ch.Type);
            string steps = "ركّبه " + (haveComp ? "(تم)" : "")
                          + "   وصّله " + (wired ? "(تم)" : "")
                          + (needsTrial ? "   جرّبه " + (verified ? "(تم)" : "") : "");

            var card = new Microsoft.Maui.Controls.Border
            {
                BackgroundColor = Color.FromArgb(chapterDone ? "#10241A" : "#0F1A2E"),
                Stroke = Color.FromArgb(chapterDone ? "#3FB950" : isNext ? "#FFB74D" : "#21304A"),
                StrokeThickness = isNext ? 2 : 1.2,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
                Padding = new Thickness(12, 9),
                Opacity = chapterDone || isNext ? 1 : 0.62,
                Content = new VerticalStackLayout { Spacing = 2,
                    Children = {
                        new Label { Text = (i + 1) + ". " + ch.Title + "  " + (chapterDone ? "— خلصته" : isNext ? "— دورك هنا" : ""),
                                    TextColor = chapterDone ? Color.FromArgb("#3FB950") : Colors.White, FontSize = 15,
                                    FontAttributes = FontAttributes.Bold },
                        new Label { Text = ch.Hook, TextColor = Theme.SilkscreenDim, FontSize = 12 },
                        new Label { Text = steps, TextColor = Color.FromArgb("#FFD54F"), FontSize = 12.5 }
                    } }
            };
            var tap = new TapGestureRecognizer();
            // The tap handler uses the status as it was when the card was drawn; a fresh status
            // appears only when the overlay is rebuilt.
            var capCh = ch; var capSt = (haveComp, wired, verified, needsTrial); // لقطة ثابتة
            tap.Tapped += async (_, _) =>
            {
                var capInfo = RoboCatalog.Get(capCh.Type);
                if (capSt.haveComp && capSt.wired && (!capSt.needsTrial || capSt.verified))
                {
                    await DisplayAlertAsync(capCh.Title, capCh.Hook + "\n\n الفصل ده مكتمل — شطارة!", "تمام");
                    return;
                }
                // The next step is the first missing one, in order: mount the part, wire it, then
                // the chapter's trial.
                string todo = !capSt.haveComp ? "ركّب " + capInfo.NameAr + " على بطلك"
                            : !capSt.wired ? "وصّله بقلب بطلك"
                            : capCh.TrialLabel;
                if (!await DisplayAlertAsync(capCh.Title, capCh.Hook + "\n\nالخطوة الجاية:\n" + todo,
                                             "يلا أعملها!", "بعدين")) return;
                JourneyOverlay.IsVisible = false;
                RefreshJourneyBtn();
                // Wiring mode is toggled only when _wiring is false. The Smoke chapter's trial
                // opens the adventure, and every other trial opens the rule editor.
                if (!capSt.haveComp) OnPickComponent(capCh.Type);
                else if (!capSt.wired) { if (!_wiring) OnToggleWiring(this, EventArgs.Empty); }
                else if (capCh.Type == MountType.Smoke) OnOpenAdventure(this, EventArgs.Empty);
                else OnOpenBrain(this, EventArgs.Empty); // افتح قواعد البطل ليجرّبه
            };
            card.GestureRecognizers.Add(tap);
            JourneyHost.Add(card);
        }
        JourneyOverlay.IsVisible = true;
        SoundService.PlayPop();
    }

    private void OnJourneyClose(object sender, EventArgs e)
    {
        JourneyOverlay.IsVisible = false;
        RefreshJourneyBtn();
    }

    /// <summary>
    /// The button shows "done/total" and is refreshed whenever the journey overlay closes or a tap
    /// routes away.
    /// </summary>
    private void RefreshJourneyBtn() =>
        JourneyBtn.Text = "رحلتك " + HeroJourney.CompletedCount(_buddy) + "/" + HeroJourney.Chapters.Length;

    // ===== مصنع أفكار البطل (7.6.7) =====

    private void OnOpenBrain(object sender, EventArgs e)
    {
        // The picker cards are built once per page instance, because building again would add
        // duplicate cards to the hosts; the rule list is rebuilt on every open.
        if (!_brainPickersBuilt) { BuildBrainPickers(); _brainPickersBuilt = true; }
        RefreshBrainRules();
        BrainOverlay.IsVisible = true;
        SoundService.PlayPop();
    }

    private void OnBrainClose(object sender, EventArgs e) => BrainOverlay.IsVisible = false;

    /// <summary>
    /// The slider value is cut to an int, so 42.7 shows "42%", and OnBrainAddRule casts the same
    /// way so the stored amount matches the label.
    /// </summary>
    private void OnBrainAmountChanged(object sender, ValueChangedEventArgs e)
        => BrainAmountVal.Text = ((int)e.NewValue) + "%";

    /// <summary>كارت بسيط لمصنع الأفكار (أيقونة واسم في صف واحد)</summary>

    private static Border MakeBrainCard(string emoji, string label)
    {
        // The platform check gives every Android device, whatever its screen size, tighter padding
        // and a smaller font.
        bool androidPhone = DeviceInfo.Platform == DevicePlatform.Android;
        return new Border
        {
            BackgroundColor = Theme.BoardDeep,
            Stroke = Theme.BoardRaised,
            StrokeThickness = 2,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Padding = androidPhone ? new Thickness(8, 6) : new Thickness(10, 8),
            Margin = new Thickness(3),
            Content = Fa.Row(emoji, label, Colors.White, androidPhone ? 12 : 13.5, true)
        };
    }

    private void BuildBrainPickers()
    {
        foreach (var sense in BuddyBrain.Senses)
        {
            // The third element is not needed here; OnBrainAddRule uses it as the catalog type of
            // the required sensor.
            var (emo, label, _) = BuddyBrain.SenseCard(sense);
            var card = MakeBrainCard(emo, label);
            var capSense = sense;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) =>
            {
                _pickedSense = capSense;
                // Each tap outlines only the tapped card and resets the others, so exactly one
                // sense is marked.
                foreach (var c in _brainSenseCards) c.Value.Stroke = Color.FromArgb(c.Key == capSense ? "#FFD54F" : "#21304A");
                SoundService.PlayPop();
            };
            card.GestureRecognizers.Add(tap);
            _brainSenseCards[sense] = card;
            BrainSenseHost.Add(card);
        }
        foreach (var act in BuddyBrain.Acts)
        {
            var (emo, label, _) = BuddyBrain.ActCard(act);
            var card = MakeBrainCard(emo, label);
            var capAct = act;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) =>
            {
                _pickedAct = capAct;
                foreach (var c in _brainActCards) c.Value.Stroke = Color.FromArgb(c.Key == capAct ? "#FFD54F" : "#21304A");
                // The amount caption follows the picked act, so the slider's meaning changes with
                // the action.
                BrainAmountLbl.Text = BuddyBrain.AmountLabel(capAct);
                SoundService.PlayPop();
            };
            card.GestureRecognizers.Add(tap);
            _brainActCards[act] = card;
            BrainActHost.Add(card);
        }
    }

    private async void OnBrainAddRule(object sender, EventArgs e)
    {
        // A rule needs both halves; either one missing stops with a prompt.
        if (_pickedSense == null || _pickedAct == null)
        {
            await DisplayAlertAsync("لسه ناقص", "اختار «لما يحصل إيه» و«يعمل إيه» — وبعدين علّمه!", "تمام");
            return;
        }
        var sense = _pickedSense.Value; var act = _pickedAct.Value;
        // القاعدة بجهاز حقيقي — بطلك لازم يكون عنده المكوّنات دي فعلاً
        if (!BuddyBrain.HasSensorFor(Body, sense))
        {
            // The sense card's third element names the part type to ask for when the hero lacks
            // that sensor.
            var need = RoboCatalog.Get(BuddyBrain.SenseCard(sense).Item3);
            await DisplayAlertAsync("محتاج " + need.NameAr, "عشان بطلك يحس بده، لازم تركّبله " + need.RealNameAr + " الأول!", "أركّبه");
            return;
        }
        if (!BuddyBrain.HasActuatorFor(Body, act))
        {
            // An act card can have no part type, and then the Motor entry is named in the prompt.
            var act2 = RoboCatalog.Get(BuddyBrain.ActCard(act).Item3 ?? MountType.Motor);
            await DisplayAlertAsync("محتاج " + act2.NameAr, "عشان بطلك يقدر «" + BuddyBrain.ActCard(act).Item2 + "» لازم تركّبله " + act2.RealNameAr + "!", "أركّبه");
            return;
        }
        // There is no duplicate check, so the same sense and act pair can be added more than once
        // with different amounts.
        _buddy.Brain.Add(new BrainRule { Sense = sense, Act = act, Amount = (int)BrainAmountSlider.Value });
        // نظّف الاختيار لقاعدة جديدة
        _pickedSense = null; _pickedAct = null;
        // The picks and outlines are reset so the next rule starts with nothing selected.
        foreach (var c in _brainSenseCards.Values) c.Stroke = Theme.BoardRaised;
        foreach (var c in _brainActCards.Values) c.Stroke = Theme.BoardRaised;
        RefreshBrainRules();
        SoundService.PlayCelebration();
    NarrationService.PlayLineAsync("brain_rule_added", "فهمت! لما يحصل ده هعملها على طول!");
    }

    private void RefreshBrainRules()
    {
        // The list is rebuilt from _buddy.Brain on every call, and it runs after each add and each
        // delete.
        BrainRulesHost.Clear();
        BrainEmptyLbl.IsVisible = _buddy.Brain.Count == 0;
        foreach (var rule in _buddy.Brain)
        {
            // Each row's buttons capture their own rule so delete and code preview act on that
            // row.
            var capRule = rule;
            // The sentence column stretches, and the two button columns size to their fixed
            // widths.
            var row = new Grid
            {
                ColumnDefinitions = {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 6
            };
            row.Add(new Label
            {
                Text = BuddyBrain.Sentence(capRule) + " (" + Theme.Digits(capRule.Amount) + "٪)",
                TextColor = Colors.White, FontSize = 13.5, FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            }, 0, 0);
            var codeBtn = new Button
            {
                Text = "</>",
                BackgroundColor = Color.FromArgb("#0E2A32"), TextColor = Color.FromArgb("#5EE8FF"),
                FontSize = 12, CornerRadius = 9, WidthRequest = 46, HeightRequest = 34, Padding = 0
            };
            // The line is built from the current Body, so it reflects the parts mounted when the
            // button is tapped.
            codeBtn.Clicked += async (_, _) =>
                await DisplayAlertAsync("السطر الحقيقي",
                    "القاعدة دي جوه الأردوينو بتبقى كده:\n\n" + BuddyBrain.ArduinoLine(capRule, Body) +
                    "\n\nلما ترفع بطلك على لوحة حقيقية، ده اللي بيتنفّذ!", "جامد!");
            row.Add(codeBtn, 1, 0);

            var del = new Button
            {
                Text = "\uF1F8", FontFamily = "FA",
                BackgroundColor = Color.FromArgb("#2A1010"), TextColor = Color.FromArgb("#FF6B6B"),
                FontSize = 12, CornerRadius = 9, WidthRequest = 40, HeightRequest = 34, Padding = 0
            };
            del.Clicked += (_, _) =>
            {
                // The captured rule is removed from the buddy's list, and the rows are rebuilt so
                // the screen matches the list.
                _buddy.Brain.Remove(capRule);
                RefreshBrainRules();
                SoundService.PlayPop();
            };
            row.Add(del, 2, 0);

            BrainRulesHost.Add(new Border
            {
                BackgroundColor = Theme.BoardDeep, Stroke = Theme.TraceLine,
                StrokeThickness = 1.2,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Padding = new Thickness(10, 8),
                Content = row
            });
        }
    }

}
