/*
 * Runs the simulation page's circuit-and-code workshop: every constructor chains into the project
 * constructor, which hooks the canvas controller and engine events and then loads either the given
 * project or a default circuit with two starter blocks. The other constructors set a mode on top
 * of that: a challenge banner, guided steps, editing a solution or tournament, view-only, or a
 * code-return callback. A dialogue answer marks the choices, adds the reply and a close button,
 * and can record the result. Recorded answers go into _pendingDialogueNotes and are drained as
 * text by TakeDialogueNotes. In a team session, a bar overlays the page and pulls wiring snapshots
 * from CaptureTeamWiring.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics.Text;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2 : global::Microsoft.Maui.Controls.ContentPage
{
    /// <summary>Marks the answered choices, shows the reply and a button that closes the sheet.</summary>
    private void OnDialogueAnswered(DialogueQuestion q, DialogueChoice picked, string pin,
                                    List<(Border card, Label tmain, DialogueChoice ch)> rows,
                                    VerticalStackLayout body, Action onAnswered, bool record)
    {
        // Each row loses its tap handlers, so a second pick cannot run this again. A picked wrong
        // choice is dimmed less (0.55) than the other wrong choices (0.4), so it stays readable.
        foreach (var (card, tmain, ch) in rows)
        {
            card.GestureRecognizers.Clear();
            if (ch.IsCorrect)
            {
                card.Stroke = (Brush)Color.FromArgb("#5FE3A6");
                tmain.TextColor = Color.FromArgb("#5FE3A6");
                if (ch == picked) card.BackgroundColor = Color.FromArgb("#10352B");
            }
            else
            {
                card.Opacity = ch == picked ? 0.55 : 0.4;
                if (ch == picked) tmain.TextColor = Color.FromArgb("#A9B8D6");
            }
        }
        // The reply text goes through ErrorDialogueBank.Render together with pin, the same way the
        // choice texts do in NoteDialogueAnswer.
        body.Children.Add(new Label
        {
            Text = ErrorDialogueBank.Render(picked.ReplyAr, pin),
            TextColor = Color.FromArgb("#EAF0FA"), FontFamily = "Tajawal", FontSize = 13,
            LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(0, 4, 0, 0)
        });
        var btn = new Button
        {
            Text = "تمام — ورّيني التفاصيل", HeightRequest = 38, CornerRadius = 10,
            FontFamily = "TajawalBold", FontSize = BlkFont, TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#4BE6EC"), Margin = new Thickness(0, 6, 0, 0)
        };
        // The sheet is removed before onAnswered runs, so the callback sees the page without the
        // sheet.
        btn.Clicked += (_, _) => { HideDialogueSheet(); onAnswered(); };
        body.Children.Add(btn);
        // With record false, the answer only changes the sheet; nothing is sent to the mastery
        // service or added to the notes.
        if (record)
        {
            // The task is discarded, so the button appears at once and any failure of the call is
            // not observed here.
            _ = SkillMasteryService.Instance.ObserveDialogueAnswerAsync(q.SkillId, picked.IsCorrect);
            NoteDialogueAnswer(q, picked, pin);
        }
    }

    private void NoteDialogueAnswer(DialogueQuestion q, DialogueChoice picked, string pin)
    {
        try
        {
            // Falls back to the raw RuleId when the catalog has no title for it.
            var rule = DialogueCatalog.RuleTitles.TryGetValue(q.RuleId, out var t) ? t.Item1 : q.RuleId;
            // A wrong answer also names the text of the correct choice.
            var line = $"🤖 سؤال Braralin عن «{rule}» — اختار: " +
                       $"«{ErrorDialogueBank.Render(picked.TextAr, pin)}» " +
                       (picked.IsCorrect ? "✅" : $"❌ (الصح: «{ErrorDialogueBank.Render(q.Correct.TextAr, pin)}»)");
            // Any exception while building the line is logged and the note is dropped, so
            // answering never throws from here.
            _pendingDialogueNotes.Add(line);
        }
        catch (Exception ex) { CrashLogger.Write("NoteDialogueAnswer", ex); }
    }

    /// <summary>Returns the captured dialogue answers as one text block and clears them.</summary>
    private string TakeDialogueNotes()
    {
        // Returns an empty string when there is nothing, so callers can append the result without
        // checking.
        if (_pendingDialogueNotes.Count == 0) return "";
        // Two notes "a" and "b" give "a\nb\n", and the list is emptied after joining so each note
        // is taken only once.
        var joined = string.Join("\n", _pendingDialogueNotes) + "\n";
        _pendingDialogueNotes.Clear();
        return joined;
    }

    private void HideDialogueSheet()
    {
        // A second call finds _dlgSheet null and returns, so hiding twice does no harm.
        if (_dlgSheet == null) return;
        // Content is cast to Grid; if the cast or the removal fails, the error is logged and the
        // field is still cleared.
        try { ((Grid)Content).Children.Remove(_dlgSheet); } catch (Exception ex) { CrashLogger.Write("HideDialogueSheet", ex); }
        _dlgSheet = null;
    }

    /// <summary>فتح نسخة الورشة الخاصّة بجلسة فريق قائمة.</summary>
    public static SimulationPage2 ForTeam(TeamBuildSession session, Project circuit)
    {
        var p = new SimulationPage2(circuit);
        // The bar keeps CaptureTeamWiring as its snapshot source, so every send captures the
        // current canvas.
        p._teamBar = new TeamBuildBar(session, p.CaptureTeamWiring);
        if (p.Content is Grid root)
        {
            // The span covers every root row, and at least one when the grid defines none. Because
            // the bar is added last, it draws over the earlier children in those cells.
            Grid.SetRowSpan(p._teamBar, Math.Max(1, root.RowDefinitions.Count));
            root.Children.Add(p._teamBar);
        }
        return p;
    }

    /// <summary>لقطة الأسلاك المرسلة لمشاهدي الفريق: الدائرة + خريطة الأرجل + تقرير الفحص.</summary>
    private object CaptureTeamWiring()
    {
        var snap = new Project { Name = "team-wiring", LastModified = DateTime.Now };
        // Each canvas part is matched to the first engine component that shares one of its model
        // pins. Parts with no match are dropped, and Distinct removes an engine component that
        // more than one part matched.
        _controller.CaptureCircuit(snap);
        // عناصر المحرّك المقابلة لكل قطعة على اللوحة، بترتيب موقعها الأفقي.
        var ordered = _controller.Components
            .Select(cc => (x: cc.X, comp: _engine.Components.FirstOrDefault(ec =>
                cc.Pins.Any(cp => ec.Pins.Contains(cp.ModelPin)))))
            .Where(t => t.comp != null).OrderBy(t => t.x).Select(t => t.comp!).Distinct().ToList();
        // This is the canvas part that owns any Arduino pin; it is null when the engine has no
        // Arduino.
        var ardCanvas = _controller.Components.FirstOrDefault(cc =>
            cc.Pins.Any(p => p.ModelPin != null && (_engine.Arduino?.Pins.Contains(p.ModelPin) ?? false)));
        // The callback gives each component an optional note that Inspect uses alongside its pin
        // map and fresh report.
        var (map, fresh) = TeamWiringInspector.Inspect(_engine, ordered, comp =>
        {
            if (ardCanvas == null || ardCanvas.Pins.Count == 0) return null;
            var cc = _controller.Components.FirstOrDefault(c =>
                c.Pins.Any(p => comp.Pins.Contains(p.ModelPin)));
            if (cc == null || cc.Pins.Count == 0) return null;
            // The part's centre is the mean of its pin positions; pins at x 10 and 30 give cx 20.
            float cx = cc.Pins.Average(p => p.CanvasX);
            float cy = cc.Pins.Average(p => p.CanvasY);
            // The test is strict against the Arduino pins' bounding box. With those pins spanning
            // x 0..100 and y 0..50, a centre at (20,25) is inside, so the note is returned.
            bool overArduino = cx > ardCanvas.Pins.Min(p => p.CanvasX) && cx < ardCanvas.Pins.Max(p => p.CanvasX)
                               && cy > ardCanvas.Pins.Min(p => p.CanvasY) && cy < ardCanvas.Pins.Max(p => p.CanvasY);
            return overArduino ? "(واقع فوق الأردوينو)" : null;
        });
        return new TeamBuildService.WiringPart { Circuit = snap, Pins = map, Report = fresh };
    }

    /// <summary>عند خروج الصفحة من مكدّس التنقّل في جلسة فريق تُرسل اللقطة الأخيرة.</summary>
    protected override async void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        // Sends only when the page has left the stack, not when another page is pushed over it;
        // send errors are swallowed because this is async void.
        if (_teamBar != null
            && !Navigation.NavigationStack.Contains(this))
        {
            try { await _teamBar.SendAsync(false); } catch { }
        }
    }

    private double DrawerWidth => CodeDrawer.WidthRequest;

    public SimulationPage2()
        : this((Project?)null)
    { }

    /// <summary>Levels pass their <see cref="CylaRex.Models.Robot.Challenge"/>; the challenge banner is mounted.</summary>
    public SimulationPage2(CylaRex.Models.Robot.Challenge challenge) : this((Project?)null)
    {
        // The field is set after the chained constructor has built the page, so the banner is
        // mounted onto a finished layout.
        _challenge = challenge;
        InjectChallengeBanner();
    }

    // تحدّي الفصل: تُعرض لافتة التحدّي.
    public SimulationPage2(CylaRex.Models.CircuitChallenge classChallenge) : this((Project?)null)
    {
        _classChallenge = classChallenge;
        InjectClassChallengeBanner();
    }

    // تحدّي الفصل الموجَّه: الخطوات تظهر واحدة واحدة.
    public SimulationPage2(CylaRex.Models.CircuitChallenge classChallenge, bool guided) : this((Project?)null)
    {
        _classChallenge = classChallenge;
        // Guided mode needs the request, existing steps and no tournament id; otherwise the
        // ordinary challenge banner is shown.
        if (guided && classChallenge.HasGuidedSteps && classChallenge.TournamentId == null)
        {
            _guided = true;
            // The null-forgiving operator relies on HasGuidedSteps having been checked just above.
            _guidedSteps = classChallenge.GuidedSteps!;
            InjectGuidedBanner();
        }
        else
            InjectClassChallengeBanner();
    }

    // تعديل حلّ تحدّي الفصل.
    public SimulationPage2(Project reference, CircuitChallenge editTarget, string? classCode) : this(reference)
    {
        _editTarget = editTarget;
        _editClassCode = classCode;
        ProjectNameLabel.Text = "✏️ حل تحدي «" + editTarget.Title + "»";
        // In edit mode the teacher button turns into a save button.
        TeacherChallengeBtn.Text = "💾";
        ToolTipProperties.SetText(TeacherChallengeBtn, "حفظ التعديلات على حل التحدي");
    }

    // حلّ بطولة.
    public SimulationPage2(Project reference, TournamentService.Tournament tournament, SkillLevel level) : this(reference)
    {
        _editTarget = tournament.Challenge;
        _editTournament = tournament;
        _editLevel = level;
        ProjectNameLabel.Text = "✏️ حل بطولة «" + tournament.Title + "»";
        TeacherChallengeBtn.Text = "💾";
        ToolTipProperties.SetText(TeacherChallengeBtn, "حفظ التعديلات على حل البطولة");
    }

    // عرض فقط: حلّ طالب مفتوح للاطّلاع.
    public SimulationPage2(Project studentSolution, string viewTitle) : this(studentSolution)
    {
        // This flag marks the page as view-only.
        _viewOnly = true;
        ProjectNameLabel.Text = "👁 " + viewTitle;
    }

    // Generated circuit with a code→blocks callback.
    public SimulationPage2(Project generatedCircuit, string title,
        Action<List<CodeBlock>, List<string>> onCodeReturn) : this(generatedCircuit)
    {
        _codeReturn = onCodeReturn;
        ProjectNameLabel.Text = "🧩 " + title;
    }

    public SimulationPage2(Project? project)
    {
        // Dirty tracking is off while loading, so restoring a project does not count as a change.
        // MarkDirty is subscribed only after it is turned back on.
        _suppressDirty = true;
        InitializeComponent();
        InitAiBridge();
        _controller = new CanvasController(_engine);
        _controller.DeleteRequested += pinId => cdb(pinId);
        _controller.PinChoiceRequested += OnPinChoiceRequested;
        CircuitCanvas.Attach(_controller);
        CircuitCanvas.PinTouched += OnCanvasPinTouched;
        _controller.TextPlacementRequested += OnTextPlacementRequested;
        _engine.SerialDataSent += OnSerialDataReceived;
        _engine.PwmOutOfRange += OnPwmOutOfRange;
        OscView.Drawable = _oscDrawable;
        BuildOscPinButtons();
        // Removing the handler before adding it keeps a single subscription.
        if (_engine.Arduino != null) _engine.Arduino.PinStateChanged -= OnArduinoPinStateChanged;
        if (_engine.Arduino != null) _engine.Arduino.PinStateChanged += OnArduinoPinStateChanged;
        _controller.WireTopologyChanged += OnWireTopologyChanged;
        _controller.UndoRedoStateChanged += UpdateUndoRedoButtons;
        _controller.ComponentListChanged += OnComponentListChanged;
        UpdateUndoRedoButtons();
        ThemeBtn.Text = CanvasThemePalette.Icon(_controller.Theme);
        BackgroundColor = CanvasThemePalette.Background(_controller.Theme);
        SizeChanged += cdc;
        UpdateBlocksUndoRedoButtons();

        if (project != null)
        {
            _currentProject = project;
            _controller.RestoreCircuit(project);
            RestoreCodeBlocks(project);
            NoteEditor.Text = project.Notes ?? "";
        }
        else
        {
            // A new page gets the default circuit plus WhenRun and Forever blocks with Order 0 and
            // 1.
            SetupDefaultCircuit();
            _blocks.Add(new CodeBlock { BlockType = CodeBlockType.WhenRun, Order = 0 });
            _blocks.Add(new CodeBlock { BlockType = CodeBlockType.Forever, Order = 1 });
            RebuildCodeUI();
        }

        DynamicBlocks.SizeChanged += OnDynamicBlocksSizeChanged;
        _suppressDirty = false;
        _controller.WireTopologyChanged += MarkDirty;
        // Only teachers see the challenge button, even in the edit constructors that relabel it.
        TeacherChallengeBtn.IsVisible = ClassroomService.Instance.IsTeacher;
        ApplyPinChoiceButtonLook();
        FloatCtrlStack.IsVisible = true;
    }

    public List<CodeBlock> GetCodeBlocks()
    {
        // Deep copy to ensure complete isolation from manipulation
        var json = System.Text.Json.JsonSerializer.Serialize(_blocks);
        // The JSON round trip keeps only serialized properties; a null result becomes an empty
        // list.
        return System.Text.Json.JsonSerializer.Deserialize<List<CodeBlock>>(json) ?? new List<CodeBlock>();
    }
}
