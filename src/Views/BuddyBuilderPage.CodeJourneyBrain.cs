/*
 * Backs three overlays on the buddy builder page plus a thumbnail capture. OnArduinoCode turns
 * _buddy into a sketch and stores it in _generatedCode, which the copy, share and upload handlers
 * then read. The journey overlay lists HeroJourney chapters with their progress, and tapping a
 * chapter leads to the page action for its next step. The brain overlay builds its sense and act
 * pickers once, keeps the two picks in _pickedSense and _pickedAct, and adds rules to _buddy.Brain
 * only when Body has the needed parts. RefreshBrainRules redraws the rule list after every change.
 */
using CylaRex.Helpers;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace CylaRex.Views;

public partial class BuddyBuilderPage : ContentPage
{
    /// <summary>
    /// Saves a PNG of RoboView to BuddyThumbs/&lt;buddy Id&gt;.png in app data and returns its
    /// path. File.Create truncates, so each buddy keeps a single thumbnail that is overwritten on
    /// every capture. A null capture, or any exception while writing, gives null instead of a path.
    /// </summary>
    private async Task<string?> CaptureHeroAsync()
    {
        try
        {
            var shot = await RoboView.CaptureAsync();
            if (shot == null) return null;
            string dir = Path.Combine(FileSystem.AppDataDirectory, "BuddyThumbs");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, _buddy.Id + ".png");
            // The await using declarations dispose fs before stream when the method leaves this
            // block, so the file is flushed and closed by the time its path is returned.
            await using var stream = await shot.OpenReadAsync(ScreenshotFormat.Png);
            await using var fs = File.Create(path);
            await stream.CopyToAsync(fs);
            return path;
        }
        catch { return null; }
    }

    private async void OnArduinoCode(object? sender, EventArgs e)
    {
        var (code, rules) = BuddySketch.Generate(_buddy);
        // A null code means there is nothing to show, so the overlay stays closed and
        // _generatedCode keeps its previous value.
        if (code == null)
        {
            await DisplayAlertAsync("لسه فاضي", "ركّب مكوّنات على بطلك الأول (حساسات ولمبات وبازر…)\nوبعدين نحوّله لكود أردوينو حقيقي!", "تمام");
            return;
        }
        _generatedCode = code;
        CodeLbl.Text = code;
        // Rows from any earlier opening are cleared first, so reopening the overlay does not stack
        // duplicate rule rows.
        CodeRulesHost.Clear();
        if (rules.Count > 0)
        {
            CodeRulesHost.Add(new Label { Text = "قواعد بطلك — هتشتغل بجد على اللوحة:", TextColor = Theme.SilkscreenDim, FontSize = 12 });
            foreach (var r in rules)
                CodeRulesHost.Add(Fa.Row(r.Emoji, r.TitleAr, Color.FromArgb("#FFD54F"), 13.5, true));
        }
        else CodeRulesHost.Add(new Label { Text = "ركّب حسّاس + مكوّن بينفّذ (لمبة/بازر/موتور)\nعشان بطلك ياخد قواعد «لو حصل كذا يعمل كذا»", TextColor = Theme.SilkscreenDim, FontSize = 12.5 });
        // The button label depends on whether direct upload is supported, and OnCodeUpload later
        // restores exactly this text.
        CodeUploadBtn.Text = ArduinoUploadService.IsDirectUploadSupported ? "ارفعه على اللوحة" : "افتحه في Arduino IDE";
        CodeOverlay.IsVisible = true;
        SoundService.PlayPop();
    }
    private void OnCodeClose(object? sender, EventArgs e) => CodeOverlay.IsVisible = false;
    private async void OnCodeCopy(object? sender, EventArgs e)
    {
        await Clipboard.Default.SetTextAsync(_generatedCode);
        CodeCopyBtn.Text = "اتنسخ!";
        // The confirmation text shows for 1.5 seconds and then reverts to the normal label.
        await Task.Delay(1500);
        CodeCopyBtn.Text = "نسخ";
    }
    private async void OnCodeShare(object? sender, EventArgs e)
    {
        // Any exception from sharing is caught here and shown as an alert, so it never escapes
        // this async void handler.
        try { await ArduinoUploadService.ShareSketchAsync(_generatedCode); }
        catch { await DisplayAlertAsync("معلش", "تعذّرت المشاركة. جرّب تاني.", "تمام"); }
    }
    private async void OnCodeUpload(object? sender, EventArgs e)
    {
        // The busy flag and the disabled button both block a second upload while one is running.
        // The finally block clears them even when EnsureAsync returns false or the upload throws.
        if (_codeUploadBusy) return;
        _codeUploadBusy = true;
        // The label is saved because the progress callback overwrites the button text with status
        // messages.
        string originalText = CodeUploadBtn.Text;
        CodeUploadBtn.IsEnabled = false;
        try
        {
            if (!await ArduinoSetupPage.EnsureAsync(this)) return;
            // Progress<T> captures the UI synchronization context it is created on, so the status
            // text is set on the UI thread.
            var progress = new Progress<string>(msg => CodeUploadBtn.Text = msg);
            var result = await ArduinoUploadService.UploadAsync(_generatedCode, progress);
            if (result.Success)
                await DisplayAlertAsync("بطلك بقى حقيقي!", "الكود اترفع على اللوحة — نفس قواعد بطلك شغالة دلوقتي على أردوينو بجد!", "يااااه!");
            else if (result.NeedsCli)
                await DisplayAlertAsync("لسه بنجهّز", "الأدوات ما خلصتش تجهيز. اضغط زر الرفع تاني وهنكمّل.", "تمام");
            else
            {
                // With empty Details the alert shows only Message; otherwise it shows Message, a
                // blank line, then Details.
                string text = string.IsNullOrEmpty(result.Details)
                    ? result.Message : result.Message + "\n\n" + result.Details;
                await DisplayAlertAsync("فشل الرفع", text, "حسناً");
            }
        }
        finally
        {
            CodeUploadBtn.Text = originalText;
            CodeUploadBtn.IsEnabled = true;
            _codeUploadBusy = false;
        }
    }

    private void OnOpenJourney(object? sender, EventArgs e)
    {
        int done = HeroJourney.CompletedCount(_buddy);
        var (_, rank) = HeroJourney.RankOf(done);
        JourneyRankLbl.Text = $"{rank} — {done}/{HeroJourney.Chapters.Length}";
        // احتفال لما يزيد العدد (فصل جديد خلص)
        string seenKey = "journey_seen_" + _buddy.Id;
        // The stored count is kept per buddy and defaults to 0. For example, with seen 2 and done
        // 3 the celebration plays and 3 is stored. If done later falls to 2 and rises back to 3,
        // nothing plays again, because seen only ever grows.
        int seen = Preferences.Get(seenKey, 0);
        if (done > seen)
        {
            Preferences.Set(seenKey, done);
            SoundService.PlayCelebration();
            // 🔊 جملة مميزة: الفصل الجديد — بطلك بيكبر
            _ = NarrationService.PlayLineAsync("journey_done", "كملت فصل جديد في رحلتي! أنا بكبر!");
        }
        JourneyHost.Clear();
        // Only the first incomplete chapter is marked current. For example, with chapters
        // complete, incomplete, incomplete, the second one gets the orange stroke and the third is
        // drawn at 0.62 opacity.
        bool foundCurrent = false;
        for (int i = 0; i < HeroJourney.Chapters.Length; i++)
        {
            var ch = HeroJourney.Chapters[i];
            var (componentDone, wiredDone, behaviourDone, needsTrial) = HeroJourney.StatusOf(ch, _buddy);
            // The behaviour trial counts toward completion only for chapters that report
            // needsTrial.
            bool complete = componentDone && wiredDone && (!needsTrial || behaviourDone);
            bool isCurrent = !complete && !foundCurrent;
            if (isCurrent) foundCurrent = true;
            RoboCatalog.Get(ch.Type);
            string steps = $"ركّبه {(componentDone ? "(تم)" : "")}   وصّله {(wiredDone ? "(تم)" : "")}" +
                           (needsTrial ? "   جرّبه " + (behaviourDone ? "(تم)" : "") : "");
            var row = new Border
            {
                BackgroundColor = Color.FromArgb(complete ? "#10241A" : "#0F1A2E"),
                Stroke = Color.FromArgb(complete ? "#3FB950" : (isCurrent ? "#FFB74D" : "#21304A")),
                StrokeThickness = isCurrent ? 2f : 1.2f,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
                Padding = new Thickness(12, 9),
                Opacity = complete || isCurrent ? 1 : 0.62,
                Content = new VerticalStackLayout { Spacing = 2, Children =
                {
                    new Label { Text = $"{i + 1}. {ch.Title}  {(complete ? "— خلصته" : isCurrent ? "— دورك هنا" : "")}",
                        TextColor = Color.FromArgb(complete ? "#3FB950" : "#FFFFFF"), FontSize = 15, FontAttributes = FontAttributes.Bold },
                    new Label { Text = ch.Hook, TextColor = Theme.SilkscreenDim, FontSize = 12 },
                    new Label { Text = steps, TextColor = Color.FromArgb("#FFD54F"), FontSize = 12.5 },
                } },
            };
            // The chapter and its status are copied per iteration for the tap handler. The status
            // is a snapshot taken when the overlay was built, and it is not recomputed on tap.
            var cap = ch; var capSt = (componentDone, wiredDone, behaviourDone, needsTrial);
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) =>
            {
                var capInfo = RoboCatalog.Get(cap.Type);
                if (capSt.componentDone && capSt.wiredDone && (!capSt.needsTrial || capSt.behaviourDone))
                {
                    await DisplayAlertAsync(cap.Title, cap.Hook + "\n\n الفصل ده مكتمل — شطارة!", "تمام");
                    return;
                }
                // The next step follows a fixed order: mount the component, then wire it, then the
                // chapter's TrialLabel.
                string todo = !capSt.componentDone ? $"ركّب {capInfo.NameAr} على بطلك"
                             : !capSt.wiredDone ? "وصّله بقلب بطلك"
                             : cap.TrialLabel;
                // If the user chooses to do it later, the alert returns false and nothing changes.
                if (!await DisplayAlertAsync(cap.Title, cap.Hook + "\n\n" + $"الخطوة الجاية:\n{todo}", "يلا أعملها!", "بعدين")) return;
                // The overlay is closed and the journey button refreshed before the step's page
                // action runs.
                JourneyOverlay.IsVisible = false;
                RefreshJourneyBtn();
                // Wiring is toggled only when _wiring is off, since toggling again would turn
                // wiring mode off. Wired Smoke chapters open the adventure; all other wired
                // chapters open the brain overlay.
                if (!capSt.componentDone) OnPickComponent(cap.Type);
                else if (!capSt.wiredDone) { if (!_wiring) OnToggleWiring(this, EventArgs.Empty); }
                else if (cap.Type == MountType.Smoke) { OnOpenAdventure(this, EventArgs.Empty); }
                else { OnOpenBrain(this, EventArgs.Empty); }
            };
            row.GestureRecognizers.Add(tap);
            JourneyHost.Add(row);
        }
        JourneyOverlay.IsVisible = true;
        SoundService.PlayPop();
    }
    private void OnJourneyClose(object? sender, EventArgs e)
    {
        JourneyOverlay.IsVisible = false;
        RefreshJourneyBtn();
    }
    private void RefreshJourneyBtn() =>
        JourneyBtn.Text = $"رحلتك {HeroJourney.CompletedCount(_buddy)}/{HeroJourney.Chapters.Length}";

    // ===== مخ بطلكم (قواعد «لو حصل كذا يعمل كذا») =====
    private void OnOpenBrain(object? sender, EventArgs? e)
    {
        // The flag keeps repeated openings from adding the picker cards to the hosts a second
        // time. Rules are still refreshed on every opening.
        if (!_brainPickersBuilt) { BuildBrainPickers(); _brainPickersBuilt = true; }
        RefreshBrainRules();
        BrainOverlay.IsVisible = true;
        SoundService.PlayPop();
    }
    private void OnBrainClose(object? sender, EventArgs e)
    {
        BrainOverlay.IsVisible = false;
    }
    private void OnBrainAmountChanged(object? sender, ValueChangedEventArgs e)
    {
        // The cast drops the fraction, so a slider value of 42.7 reads 42%.
        BrainAmountVal.Text = $"{(int)e.NewValue}%";
    }

    private static Border MakeBrainCard(string emoji, string label)
    {
        // On Android the cards use smaller padding and text.
        bool compact = DeviceInfo.Platform == DevicePlatform.Android; // شاشات صغيرة أكتر
        return new Border
        {
            BackgroundColor = Theme.BoardDeep,
            Stroke = Theme.BoardRaised, StrokeThickness = 2,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Padding = compact ? new Thickness(8, 6) : new Thickness(10, 8), Margin = new Thickness(3),
            Content = Fa.Row(emoji, label, Colors.White, compact ? 12 : 13.5, bold: true)
        };
    }

    private void BuildBrainPickers()
    {
        // حس بطلكم
        foreach (var sense in BuddyBrain.Senses)
        {
            var (emoji, label, _) = BuddyBrain.SenseCard(sense);
            var card = MakeBrainCard(emoji, label);
            var cap = sense;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) =>
            {
                _pickedSense = cap;
                // Every sense card is re-stroked, so only the tapped one stays highlighted.
                foreach (var (s, b) in _brainSenseCards) b.Stroke = Color.FromArgb(s == cap ? "#FFD54F" : "#21304A");
                SoundService.PlayPop();
            };
            card.GestureRecognizers.Add(tap);
            _brainSenseCards[sense] = card;
            BrainSenseHost.Add(card);
        }
        // تصرّف بطلكم
        foreach (var act in BuddyBrain.Acts)
        {
            var (emoji, label, _) = BuddyBrain.ActCard(act);
            var card = MakeBrainCard(emoji, label);
            var cap = act;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) =>
            {
                _pickedAct = cap;
                foreach (var (a, b) in _brainActCards) b.Stroke = Color.FromArgb(a == cap ? "#FFD54F" : "#21304A");
                // The amount label follows the picked act.
                BrainAmountLbl.Text = BuddyBrain.AmountLabel(cap);
                SoundService.PlayPop();
            };
            card.GestureRecognizers.Add(tap);
            _brainActCards[act] = card;
            BrainActHost.Add(card);
        }
    }

    /// <summary>ابني قاعدة بطلكم: لما يحصل كذا → يعمل كذا (باللغة العربية).</summary>
    private async void OnBrainAddRule(object? sender, EventArgs e)
    {
        // The property pattern binds each nullable pick only when it has a value, and both picks
        // are required.
        if (_pickedSense is not { } sense || _pickedAct is not { } act)
        {
            await DisplayAlertAsync("لسه ناقص", "اختار «لما يحصل إيه» و«يعمل إيه» — وبعدين علّمه!", "تمام"); return;
        }
        // لازم الحساس والعضل يكونوا موجودين فعلاً على بطلك الحالي
        if (!BuddyBrain.HasSensorFor(Body, sense))
        {
            // The third element of SenseCard is the mount type, looked up here to name the part
            // that has to be mounted.
            var missing = RoboCatalog.Get(BuddyBrain.SenseCard(sense).Item3);
            await DisplayAlertAsync("محتاج " + missing.NameAr, $"عشان بطلك يحس بده، لازم تركّبله {missing.RealNameAr} الأول!", "أركّبه"); return;
        }
        if (!BuddyBrain.HasActuatorFor(Body, act))
        {
            var (_, _, need) = BuddyBrain.ActCard(act);
            // When ActCard gives no required type, Motor is used to name the missing part.
            var missing = RoboCatalog.Get(need ?? MountType.Motor);
            await DisplayAlertAsync("محتاج " + missing.NameAr, $"عشان بطلك يقدر «{BuddyBrain.ActCard(act).Item2}» لازم تركّبله {missing.RealNameAr}!", "أركّبه"); return;
        }
        // The slider value is truncated into the rule's Amount, in the same way as the shown
        // percentage.
        _buddy.Brain.Add(new BrainRule { Sense = sense, Act = act, Amount = (int)BrainAmountSlider.Value });
        // صفّر الاختيار + افتح وسع للقاعدة الجاية
        _pickedSense = null; _pickedAct = null;
        // Clearing both picks and resetting every card stroke leaves a fresh selection for the
        // next rule.
        foreach (var b in _brainSenseCards.Values) b.Stroke = Theme.BoardRaised;
        foreach (var b in _brainActCards.Values) b.Stroke = Theme.BoardRaised;
        RefreshBrainRules();
        SoundService.PlayCelebration();
        // 🔊 جملة مميزة: بطلك عرف يعمل قاعدة جديدة بنفسه
        _ = NarrationService.PlayLineAsync("brain_rule_added", "فهمت! لما يحصل ده هعملها على طول!");
    }

    /// <summary>
    /// The whole list is rebuilt from _buddy.Brain. It runs when the overlay opens, after a rule is
    /// added and after one is deleted.
    /// </summary>
    private void RefreshBrainRules()
    {
        BrainRulesHost.Clear();
        BrainEmptyLbl.IsVisible = _buddy.Brain.Count == 0;
        foreach (var rule in _buddy.Brain)
        {
            // Each row's buttons hold their own rule through this copy.
            var cap = rule;
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection { new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto) },
                ColumnSpacing = 6
            };
            // The label sits in column 0, which takes the remaining width, and the two buttons
            // fill the auto-sized columns 1 and 2.
            row.Add(new Label
            {
                Text = BuddyBrain.Sentence(rule) + " (" + Theme.Digits(rule.Amount) + "٪)",
                TextColor = Colors.White, FontSize = 13.5, FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            });
            // شاهد الكود الحقيقي اللي هتنفذه القاعدة (UI نقي — عرض فقط)
            var codeBtn = new Button
            {
                Text = "</>", BackgroundColor = Color.FromArgb("#0E2A32"),
                TextColor = Color.FromArgb("#5EE8FF"), FontSize = 12, CornerRadius = 9,
                WidthRequest = 46, HeightRequest = 34, Padding = 0
            };
            // The Arduino line is built when the button is clicked, using the current Body.
            codeBtn.Clicked += async (_, _) => await DisplayAlertAsync("السطر الحقيقي",
                "القاعدة دي جوه الأردوينو بتبقى كده:\n\n" + BuddyBrain.ArduinoLine(cap, Body) +
                "\n\nلما ترفع بطلك على لوحة حقيقية، ده اللي بيتنفّذ!", "جامد!");
            row.Add(codeBtn, 1, 0);
            // 🗑 شيل القاعدة (أيقونة سلة — بدون نص «حذف» غامق)
            var del = new Button
            {
                Text = "\uF1F8", FontFamily = "FA", BackgroundColor = Color.FromArgb("#2A1010"),
                TextColor = Color.FromArgb("#FF6B6B"), FontSize = 12, CornerRadius = 9,
                WidthRequest = 40, HeightRequest = 34, Padding = 0
            };
            // Deleting removes this rule from the buddy's list and then rebuilds every row.
            del.Clicked += (_, _) => { _buddy.Brain.Remove(cap); RefreshBrainRules(); SoundService.PlayPop(); };
            row.Add(del, 2, 0);
            BrainRulesHost.Add(new Border
            {
                BackgroundColor = Theme.BoardDeep, Stroke = Theme.TraceLine, StrokeThickness = 1.2f,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Padding = new Thickness(10, 8), Content = row
            });
        }
    }
}
