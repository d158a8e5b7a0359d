/*
 * Gathers code-analysis issues, feeds attempt and quiz results to skill mastery, shows a
 * one-at-a-time quiz sheet over the page, and runs the stadium room join and ready flow. Analysis
 * issues go to TryShowDialogueSheet, which builds a sheet for the first issue that has an unasked
 * question. Answering that sheet restyles the choices, records the result and queues a note, which
 * TakeDialogueNotes later drains. Shared page state ties this together: _dlgSheet holds the single
 * visible sheet, _askedDialogueIds and _pendingDialogueNotes track quiz history, and _sigBusy and
 * _sigLink guard the stadium tap flow.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Components;
using Button = Microsoft.Maui.Controls.Button;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    /// <summary>
    /// Concatenates code, compatibility and pin-wiring findings in that order. Because ToList runs
    /// inside the try, an exception from any analyzer, even during lazy enumeration, yields an
    /// empty list rather than a partial one.
    /// </summary>
    private List<AnalysisIssue> CollectAnalysisIssues()
    {
        try
        {
            return CodeAnalyzer.AnalyzeCode(_blocks, CurrentBoard)
                .Concat(CodeAnalyzer.AnalyzeCompatibility(_blocks, _controller.Components))
                .Concat(CodeAnalyzer.AnalyzePinWiring(_blocks, _controller.Components))
                .ToList();
        }
        catch (Exception ex)
        {
            CrashLogger.Write("CollectAnalysisIssues", ex);
            return new List<AnalysisIssue>();
        }
    }

    /// <summary>
    /// Passes one attempt result to the mastery service and logs and swallows any failure, so
    /// tracking problems never interrupt the caller. Issues may be null, as
    /// ObserveThenCelebrateAsync passes for a successful attempt.
    /// </summary>
    private async Task ObserveAttemptForMasteryAsync(CircuitChallenge cc, bool passed, IReadOnlyList<AnalysisIssue>? issues)
    {
        try
        {
            await SkillMasteryService.Instance.ObserveAttemptAsync(cc, passed, issues);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("ObserveAttemptForMastery", ex);
        }
    }

    /// <summary>
    /// The celebration is requested only after the attempt observation has completed, so it runs
    /// against the updated mastery state.
    /// </summary>
    private async Task ObserveThenCelebrateAsync(CircuitChallenge cc)
    {
        await ObserveAttemptForMasteryAsync(cc, true, null);
        await CelebrateMasteryIfAnyAsync();
    }

    /// <summary>
    /// Shows at most one celebration per call: it waits 2.6 s before the speech bubble and 3.2 s
    /// before clearing it. After each delay it checks that the page is still on the navigation
    /// stack, so a page popped meanwhile shows nothing.
    /// </summary>
    private async Task CelebrateMasteryIfAnyAsync()
    {
        try
        {
            var skillId = await SkillMasteryService.Instance.TakeCelebrationAsync();
            // No pending celebration or no display name for the skill ends the call silently.
            if (skillId == null) return;
            var name = SkillMap.NameOf(skillId);
            if (string.IsNullOrEmpty(name)) return;
            await Task.Delay(2600);
            if (!Navigation.NavigationStack.Contains(this)) return;
            ShowMascotSpeech("عاش! 🎉 " + name + " بقى مظبوط معاك خلاص.");
            await Task.Delay(3200);
            if (Navigation.NavigationStack.Contains(this)) ShowMascotSpeech(null);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("CelebrateMastery", ex);
        }
    }

    /// <summary>
    /// _weakSkillSpoken limits the weak-skill hint to once per page instance. It is set only after
    /// a skill and its name are found, so a null pick or a missing name leaves a later call free to
    /// try again.
    /// </summary>
    private async Task SpeakWeakSkillIfAnyAsync()
    {
        if (_weakSkillSpoken) return;
        try
        {
            // Loading is awaited first because PickWeakSkill is a synchronous call on the loaded
            // state.
            await SkillMasteryService.Instance.EnsureLoadedAsync();
            var skillId = SkillMasteryService.Instance.PickWeakSkill();
            if (skillId == null) return;
            var name = SkillMap.NameOf(skillId);
            if (string.IsNullOrEmpty(name)) return;
            _weakSkillSpoken = true;
            ShowMascotSpeech("واخد بالي إن «" + name + "» بيلخبطك شوية — خلّي بالك منها النهاردة 👀");
            await Task.Delay(3400);
            if (Navigation.NavigationStack.Contains(this)) ShowMascotSpeech(null);
            // The skill is marked as spoken only after the 3.4 s bubble, so an exception before
            // this point leaves it unmarked.
            await SkillMasteryService.Instance.MarkSpokenAsync(skillId);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("SpeakWeakSkill", ex);
        }
    }

    /// <summary>
    /// Walks the issues in order, skipping those without a RuleId, and shows a sheet for the first
    /// rule where Pick returns a question not yet asked. Example: [no rule, rule A where Pick gives
    /// null, rule B with a question] shows B's question. Returns true only when a sheet was built;
    /// it returns false on no match or on an exception.
    /// </summary>
    private bool TryShowDialogueSheet(IReadOnlyList<AnalysisIssue> issues, Action onAnswered, bool record = true)
    {
        try
        {
            foreach (var issue in issues)
            {
                if (string.IsNullOrEmpty(issue.RuleId)) continue;
                var question = DialogueCatalog.Instance.Pick(issue.RuleId, _askedDialogueIds);
                if (question != null)
                {
                    // The question id is added before building, so the same question is excluded
                    // from future Pick calls on this page.
                    _askedDialogueIds.Add(question.Id);
                    BuildDialogueSheet(question, issue.PinRef, onAnswered, record);
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Write("TryShowDialogueSheet", ex);
        }
        return false;
    }

    private void BuildDialogueSheet(DialogueQuestion q, string pin, Action onAnswered, bool record)
    {
        // Any existing sheet is removed first, so the root grid holds at most one sheet and
        // _dlgSheet always refers to it.
        HideDialogueSheet();
        double promptFont = 14;
        double choiceFont = 13.5;
        double maxHeight = 280;
        var sheetPadding = new Thickness(14, 11);
        var body = new VerticalStackLayout { Spacing = 6 };
        var rows = new List<(Border Row, Label Text, DialogueChoice Choice)>();
        // answered is captured by every choice handler and by the close button. The first tap sets
        // it, so further taps do nothing and closing no longer triggers the callback.
        bool answered = false;

        var caption = new Label
        {
            Text = "Braralin",
            TextColor = Color.FromArgb(Theme.Hex.SilkscreenFaint),
            FontFamily = "Mono",
            FontSize = 10
        };
        var close = new Button
        {
            Text = "✕",
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#44000000"),
            FontSize = 12,
            CornerRadius = 13,
            WidthRequest = 26,
            HeightRequest = 26,
            Padding = new Thickness(0),
            HorizontalOptions = LayoutOptions.End
        };
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        header.Add(caption, 0, 0);
        header.Add(close, 1, 0);
        body.Children.Add(header);
        // The prompt, and each choice below it, is rendered with the issue's pin reference through
        // ErrorDialogueBank.Render.
        body.Children.Add(new Label
        {
            Text = ErrorDialogueBank.Render(q.PromptAr, pin),
            TextColor = Colors.White,
            FontFamily = "Tajawal",
            FontSize = promptFont,
            LineBreakMode = LineBreakMode.WordWrap
        });

        foreach (var choice in q.Choices)
        {
            var text = new Label
            {
                Text = ErrorDialogueBank.Render(choice.TextAr, pin),
                TextColor = Color.FromArgb(Theme.Hex.Silkscreen),
                FontFamily = "Tajawal",
                FontSize = choiceFont,
                LineBreakMode = LineBreakMode.WordWrap
            };
            var row = new Border
            {
                BackgroundColor = Color.FromArgb("#660D2047"),
                Stroke = Color.FromArgb(Theme.Hex.TraceLine),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 9 },
                Padding = new Thickness(10, 8),
                MinimumHeightRequest = 40,
                Content = text
            };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) =>
            {
                if (answered) return;
                answered = true;
                OnDialogueAnswered(q, choice, pin, rows, body, onAnswered, record);
            };
            row.GestureRecognizers.Add(tap);
            // Each row keeps its border, label and choice together so OnDialogueAnswered can
            // restyle every row by the choice it holds.
            rows.Add((row, text, choice));
            body.Children.Add(row);
        }

        // Closing before answering still invokes onAnswered so the caller's continuation runs.
        // After an answer, the close button only hides the sheet, and the details button invokes
        // the callback.
        close.Clicked += (_, _) =>
        {
            HideDialogueSheet();
            if (!answered) onAnswered.Invoke();
        };

        // The sheet is laid out right to left for the Arabic text and pinned to the bottom by
        // VerticalOptions End.
        var sheet = new Border
        {
            BackgroundColor = Color.FromArgb("#E6071638"),
            Stroke = Color.FromArgb(Theme.Hex.Teal),
            StrokeThickness = 1.5,
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Padding = sheetPadding,
            Margin = new Thickness(10, 0, 10, 12),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.End,
            FlowDirection = FlowDirection.RightToLeft
        };
        sheet.Content = new ScrollView { MaximumHeightRequest = maxHeight, Content = body };
        _dlgSheet = sheet;
        // Row 0 with a span of 99 lets the sheet overlay every row of the root grid. The cast
        // below requires the page Content to be a Grid.
        Grid.SetRow(_dlgSheet, 0);
        Grid.SetRowSpan(_dlgSheet, 99);
        ((Grid)Content).Children.Add(_dlgSheet);
    }

    /// <summary>
    /// Clears the gesture recognizers on every row so the sheet becomes read-only once answered.
    /// The correct choice always gets Led-coloured stroke and text, plus a soft background if it
    /// was the one picked. Wrong choices fade to 0.4 opacity, or to 0.55 with dim text if picked. A
    /// reply and a details button are then appended below the choices.
    /// </summary>
    private void OnDialogueAnswered(DialogueQuestion q, DialogueChoice picked, string pin, List<(Border Row, Label Text, DialogueChoice Choice)> rows, VerticalStackLayout body, Action onAnswered, bool record)
    {
        foreach (var (row, text, choice) in rows)
        {
            row.GestureRecognizers.Clear();
            if (choice.IsCorrect)
            {
                row.Stroke = Color.FromArgb(Theme.Hex.Led);
                text.TextColor = Color.FromArgb(Theme.Hex.Led);
                if (ReferenceEquals(choice, picked)) row.BackgroundColor = Color.FromArgb(Theme.Hex.LedSoft);
            }
            else
            {
                row.Opacity = ReferenceEquals(choice, picked) ? 0.55 : 0.4;
                if (ReferenceEquals(choice, picked)) text.TextColor = Color.FromArgb(Theme.Hex.SilkscreenDim);
            }
        }
        body.Children.Add(new Label
        {
            Text = ErrorDialogueBank.Render(picked.ReplyAr, pin),
            TextColor = Color.FromArgb(Theme.Hex.Silkscreen),
            FontFamily = "Tajawal",
            FontSize = 13,
            LineBreakMode = LineBreakMode.WordWrap,
            Margin = new Thickness(0, 4, 0, 0)
        });
        var details = new Button
        {
            Text = "تمام — ورّيني التفاصيل",
            HeightRequest = 38,
            CornerRadius = 10,
            FontFamily = "TajawalBold",
            FontSize = 12,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb(Theme.Hex.Teal),
            Margin = new Thickness(0, 6, 0, 0)
        };
        details.Clicked += (_, _) =>
        {
            HideDialogueSheet();
            onAnswered.Invoke();
        };
        body.Children.Add(details);
        // With record false the sheet is shown without touching mastery or the pending notes.
        if (record)
        {
            // The mastery update is started without awaiting it, so the sheet's handler returns
            // immediately.
            _ = SkillMasteryService.Instance.ObserveDialogueAnswerAsync(q.SkillId, picked.IsCorrect);
            NoteDialogueAnswer(q, picked, pin);
        }
    }

    private void NoteDialogueAnswer(DialogueQuestion q, DialogueChoice picked, string pin)
    {
        try
        {
            // Uses the first item of the rule's title entry when RuleTitles has one, and otherwise
            // the raw RuleId.
            var title = DialogueCatalog.RuleTitles.TryGetValue(q.RuleId, out var ruleTitle) ? ruleTitle.Item1 : q.RuleId;
            // A wrong pick also records the correct choice's rendered text.
            var note = $"🤖 سؤال Braralin عن «{title}» — اختار: «{ErrorDialogueBank.Render(picked.TextAr, pin)}» "
                + (picked.IsCorrect ? "✅" : "❌ (الصح: «" + ErrorDialogueBank.Render(q.Correct.TextAr, pin) + "»)");
            _pendingDialogueNotes.Add(note);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("NoteDialogueAnswer", ex);
        }
    }

    /// <summary>
    /// Drains the queued notes, one per line with a trailing newline; for example, two notes a and
    /// b become "a\nb\n". Returns an empty string when nothing is queued, and clears the list so
    /// each note is returned once.
    /// </summary>
    private string TakeDialogueNotes()
    {
        if (_pendingDialogueNotes.Count == 0) return "";
        var notes = string.Join("\n", _pendingDialogueNotes) + "\n";
        _pendingDialogueNotes.Clear();
        return notes;
    }

    /// <summary>
    /// Does nothing when no sheet is shown. _dlgSheet is cleared even if removal throws, so the
    /// next build starts from a clean state.
    /// </summary>
    private void HideDialogueSheet()
    {
        if (_dlgSheet == null) return;
        try
        {
            ((Grid)Content).Children.Remove(_dlgSheet);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("HideDialogueSheet", ex);
        }
        _dlgSheet = null;
    }

    /// <summary>
    /// _sigBusy stops a second tap from starting overlapping prompts while this one is awaiting,
    /// and the flow only runs in the free simulator. The finally block clears the flag and restores
    /// the button text when no link was established.
    /// </summary>
    private async void OnStadiumTapped(object sender, TappedEventArgs e)
    {
        if (_sigBusy || !IsFreeSimulator) return;
        _sigBusy = true;
        try
        {
            // When a link already exists, the tap offers ready or exit instead of joining.
            if (_sigLink != null)
            {
                var card = _sigCard;
                // Ready is offered only while the card is in the "code" phase and its serial has
                // not already been sent as ready, so each card can be readied once.
                bool canReady = card is not null && card.Phase == "code" && _sigLink.ReadyCard != card.CardSerial;
                bool showsCard = card is not null && (card.Phase is "code" or "kick" or "done");
                // The card title and rule head the sheet in the code, kick and done phases when
                // the title is not empty; otherwise the sheet asks about leaving.
                var sheetTitle = showsCard && card!.Title.Length > 0 ? "كارت «" + card.Title + "»\n" + card.Rule : "الخروج من الاستاد؟";
                var choice = canReady
                    ? await DisplayActionSheetAsync(sheetTitle, "إلغاء", null, "✓ جاهزين — سدّدوا", "خروج", "خروج ودخول غرفة تانية")
                    : await DisplayActionSheetAsync(sheetTitle, "إلغاء", null, "خروج", "خروج ودخول غرفة تانية");
                // _sigLink is rechecked here because the action sheet was awaited before this
                // point.
                if (choice == "✓ جاهزين — سدّدوا" && card is not null && _sigLink != null)
                {
                    _sigLink.ReadyCard = card.CardSerial;
                    StadiumBtnText.Text = "جاهزين ✓ · مستنيين الاستاد";
                    ShowJudging(card.Title);
                    return;
                }
                // Cancel or a dismissed sheet leaves everything as it was.
                if (choice != "خروج" && choice != "خروج ودخول غرفة تانية") return;
                // Forgetting the room makes the next tap ask for a new code instead of offering
                // the remembered one.
                if (choice == "خروج ودخول غرفة تانية") StadiumLink.ForgetRoom();
                ExitSignalMode(true);
                return;
            }

            string? remembered = StadiumLink.RememberedRoom;
            bool freshCode = false;
            if (remembered != null)
            {
                var back = "ارجع لغرفة " + remembered;
                var other = "ادخل غرفة تانية";
                var picked = await DisplayActionSheetAsync("الاستاد", "إلغاء", null, back, other);
                if (picked == other)
                {
                    StadiumLink.ForgetRoom();
                    remembered = null;
                    // freshCode makes the code prompt start empty instead of prefilled with the
                    // saved stadium_code.
                    freshCode = true;
                }
                else if (picked != back) return;
            }

            StadiumLink? link = null;
            // On attempt 0 the remembered code is used without a prompt. If that join fails, the
            // room is forgotten, an alert is shown, and the loop prompts for a code on attempt 1.
            // Any failure on a typed code shows an alert and ends the flow.
            int attempt = 0;
            while (link == null)
            {
                var roomCode = attempt == 0 ? remembered : null;
                if (roomCode == null)
                    roomCode = await CodePromptPage.AskAsync(Navigation, "الاستاد", "اكتب كود الغرفة اللي ظاهر على شاشة الاستاد",
                        freshCode ? "" : Microsoft.Maui.Storage.Preferences.Get("stadium_code", ""));
                // A blank code, or a page that has lost its Window during the await, ends the
                // flow. Later Window checks do the same after each await.
                if (string.IsNullOrWhiteSpace(roomCode) || Window == null) return;

                StadiumBtnText.Text = "جارِ الدخول…";
                var squad = await StadiumLink.MySquadAsync();
                var team = squad?.Item2;
                if (Window == null) return;
                // Only on a first attempt with a remembered room does a missing squad team fall
                // back to the saved stadium_team preference.
                if (team == null && remembered != null && attempt == 0)
                {
                    var savedTeam = Microsoft.Maui.Storage.Preferences.Get("stadium_team", "");
                    team = !string.IsNullOrEmpty(savedTeam) ? savedTeam : null;
                }
                if (team == null)
                {
                    StadiumBtnText.Text = "الاستاد";
                    team = await DisplayPromptAsync("اسم الفريق", "الاسم ده هيظهر على لوحة النتيجة", "ادخل", "إلغاء",
                        "مثلاً: صقور الأكاديمية", 22, null, Microsoft.Maui.Storage.Preferences.Get("stadium_team", ""));
                    if (string.IsNullOrWhiteSpace(team) || Window == null) return;
                }

                StadiumBtnText.Text = "جارِ الدخول…";
                var (joined, error) = await StadiumLink.JoinAsync(roomCode, team, null, null);
                // If the page closed while joining, the new link is left rather than kept.
                if (Window == null)
                {
                    joined?.LeaveAsync();
                    return;
                }
                if (joined == null)
                {
                    StadiumBtnText.Text = "الاستاد";
                    if (attempt == 0 && remembered != null)
                    {
                        StadiumLink.ForgetRoom();
                        await DisplayAlertAsync("الغرفة اللي كنت فيها", (error ?? "تعذّر الدخول.") + "\nاكتب كود الغرفة الجديدة.", "حسناً");
                    }
                    else
                    {
                        await DisplayAlertAsync("تعذّر الدخول", error ?? "حاول تاني.", "حسناً");
                        return;
                    }
                }
                else link = joined;
                attempt++;
            }

            // Only "signal" rooms are played from the simulator; any other mode leaves the room,
            // forgets it and explains where it is played.
            if (link.Mode != "signal")
            {
                link.LeaveAsync();
                StadiumLink.ForgetRoom();
                await DisplayAlertAsync("مش ضربات جزاء", "الغرفة دي " + (link.Mode == "maze" ? "سباق متاهة" : "كرة قدم") + " — بتتلعب بالروبوت من «الساحة الحرة»، مش من المحاكي.", "حسناً");
                return;
            }

            // The room is remembered before the kit check, so a failed wiring check still leaves
            // it offered on the next tap.
            StadiumLink.RememberRoom(link.Code, link.TeamName);
            // Checks the simulated wiring against the room's signal kind, resistor requirement and
            // needed parts. A failure leaves the room and shows the problem together with KitHelp
            // wiring instructions.
            var kit = _controller.InspectSignalKit(link.SignalKind, link.SignalRequireResistor, link.SignalNeeds);
            if (!kit.Ok)
            {
                link.LeaveAsync();
                StadiumBtnText.Text = "الاستاد";
                await DisplayAlertAsync("الفحص الفني", kit.Problem + "\n\n" + KitHelp(kit.Kind, link.SignalNeeds), "حسناً");
                return;
            }
            // The kit-warning flag is reset for the new session.
            _sigKit = kit;
            _sigKitWarned = false;
            EnterSignalMode(link);
            // The intro text is chosen by kit kind: cards, pot, or otherwise the button shot.
            await DisplayAlertAsync("دخلتم ضربات الجزاء",
                kit.Kind == "cards"
                    ? "شغّلوا الكود (▶). وقت التدريب الاستاد هيضغط الزرار ويلفّ المقاومة كل شوية.\nلما الضربات تبدأ، المدرّب هيكشف كارت. عندكم مهلة تعدّلوا الكود، وبعدين دوسوا «الاستاد» ← «جاهزين». الاستاد هيعيد تشغيل الكود من الأول ويسدّد. الهدف نقطتين، واللي يجهز الأول ياخد نقطة زيادة."
                    : kit.Kind == "pot"
                        ? "شغّلوا الكود (▶). الاستاد هيلفّ المقاومة المتغيرة اللي على A0 كل شوية عشان تجرّبوا.\nلما المدرّب يبدأ، الكود هيشتغل لوحده، وكل ضربة: الاستاد بيلفّ على درجتين، ولمبة D9 لازم تنوّر بنفس النسبة في الاتنين."
                        : "شغّلوا الكود (▶). الاستاد هيضغط زرار D2 وبعدين يسيبه حر كل شوية عشان تجرّبوا.\nلما المدرّب يبدأ، الكود هيشتغل لوحده، وكل ضربة: لمبة D9 لازم تنوّر والزرار مضغوط، وتطفي لما الزرار يبقى حر.",
                "يلا بينا");
            // Any driver notice is shown once, after the intro, and only while the page still has
            // a Window.
            var notice = link.TakeDriverNotice();
            if (notice != null && Window != null)
                await DisplayAlertAsync("فريقك", notice, "حسناً");
        }
        catch (Exception ex)
        {
            CrashLogger.Write("OnStadiumTapped", ex);
        }
        finally
        {
            if (_sigLink == null) StadiumBtnText.Text = "الاستاد";
            _sigBusy = false;
        }
    }

    /// <summary>
    /// Builds help from the needs list only for the cards kind with a non-empty list; anything else
    /// uses the generic KitHelp. A button is listed for "btn" and a pot for "pot", followed by
    /// exactly one LED line: a traffic light if "D11" is present, two LEDs if only "D10" is, and
    /// otherwise one LED on D9. Example: ["pot","D10"] gives the pot part and the two-LED part.
    /// </summary>
    private static string KitHelp(string kind, string[] needs)
    {
        if (kind != "cards" || needs == null || needs.Length <= 0) return KitHelp(kind);
        var parts = new List<string>();
        if (needs.Contains("btn")) parts.Add("زرار على D2 (ورجله التانية على GND)");
        if (needs.Contains("pot")) parts.Add("مقاومة متغيرة رجلها اللي في النص على A0 والطرفين على 5V وGND");
        if (needs.Contains("D11")) parts.Add("إشارة مرور: الأحمر على D11، والأصفر على D10، والأخضر على D9");
        else if (needs.Contains("D10")) parts.Add("لمبتين: واحدة على D9 والتانية على D10");
        else parts.Add("لمبة على D9");
        return "الكروت دي محتاجة: " + string.Join("، و", parts) + ".\nكل لمبة رجلها الطويلة (+) على الطرف والقصيرة (−) على GND.";
    }

    /// <summary>
    /// Gives fixed wiring help per kind: cards, pot, and any other kind falls through to the button
    /// shot.
    /// </summary>
    private static string KitHelp(string kind)
    {
        if (kind == "cards")
            return "ضربات بالكروت: زرار على D2 (ورجله التانية على GND)، ومقاومة متغيرة رجلها اللي في النص على A0 والطرفين على 5V وGND، ولمبة على D9.\nكل ضربة كارت جديد بيكشفه المدرّب، وفيه المطلوب من اللمبة.";
        if (kind == "pot")
            return "ضربة السطوع: مقاومة متغيرة رجلها اللي في النص على A0 والطرفين على 5V وGND، ولمبة على D9.\nالاستاد هيلفّ المقاومة المتغيرة، ولمبة D9 لازم تنوّر بنفس النسبة: analogWrite(9, map(analogRead(A0), 0, 1023, 0, 255)).";
        return "ضربة الزرار: زرار على D2 (ورجله التانية على GND)، ولمبة على D9.\nالاستاد هيضغط زرار D2، ولمبة D9 لازم تنوّر وهو مضغوط وتطفي لما الزرار يبقى حر.";
    }
}
