using System.Text.Json;
using CylaRex.Controls;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    /// <summary>
    /// معمل الذكاء بيفتح من جوه المحاكي نفسه — هو المكان الطبيعي
    /// اللي الطالب بيجرّب فيه البرنامج، مش صفحة منفصلة.
    /// </summary>
    private void InitAiBridge()
    {
        // الزر بيظهر في الصندوق الرملي الحر بس، ومخفي في التحديات والفصول.
        Loaded += (_, _) => AiBridgeBtn.IsVisible = IsFreeSimulator;
    }

    /// <summary>صندوق رملي حر: مفيش تحدي ولا فصل ولا وضع قراءة ولا إرسال كود للمعلم.</summary>
    private bool IsFreeSimulator =>
        _challenge is null && _classChallenge is null &&
        _editTarget is null && _editTournament is null &&
        !_viewOnly && _codeReturn is null;

    private async void OnAiBridgeTapped(object sender, TappedEventArgs e)
    {
        // The button is hidden outside the free sandbox, but the tap handler still checks in case
        // it fires anyway.
        if (!IsFreeSimulator) return;   // الزر مخفي أصلاً؛ حاجز إضافي ضد أي فتح غلط

        if (!SubscriptionService.Instance.CanUseCaldeLix())
        {
            bool open;
            try { open = await DisplayAlertAsync("معمل الذكاء الاصطناعي", "معمل الذكاء متاح في الاشتراك الأساسي والمتقدم.", "عرض الخطط", "لاحقاً"); }
            catch { return; }
            // Handler being null means the page is detached, so no navigation is attempted.
            if (open && Handler is not null) await Navigation.PushModalAsync(new PaywallPage());
            return;
        }

        // لو فيه قاعدة شغّالة في البرنامج → المعمل يحملها عشان الطالب يجرّبها هنا.
        // ولو البرنامج مش فيه → نسأل، ولو وافق نفتح المعمل بقاعدة جاهزة "يقف تحت 20 سم".
        var rule = CaldeLix.TraditionalRule.Read(_blocks);
        if (rule is null)
        {
            bool open;
            try
            {
                open = await DisplayAlertAsync("الذكاء الاصطناعي",
                    "مالقيتش في برنامجك شرط على حساس المسافة.\n" +
                    "اكتب برنامج زي: لو المسافة أقل من 20 سم الموتور يقف، وغير كده يمشي، وجرّبه هنا الأول.\n\n" +
                    "أو افتح المعمل واكتب القاعدة هناك.",
                    "افتح المعمل", "رجوع");
            }
            catch { return; }
            if (!open || Handler is null) return;

            // The fallback rule stops below 20 and goes otherwise, matching the example shown in
            // the prompt.
            rule = new CaldeLix.TraditionalRule(null, null, 20,
                CaldeLix.RuleAction.Stop, CaldeLix.RuleAction.Go, false, ConditionOperator.Less, 0);
        }

        await Navigation.PushAsync(new CaldeLixPage(rule));
    }

    /// <summary>
    /// يقلب لوضع الكود أول ما الصفحة تظهر — مرة واحدة بس.
    /// </summary>
    public void OpenInCodeMode()
    {
        bool done = false;
        Appearing += (_, _) =>
        {
            // Appearing fires on every return to the page; the flag limits this switch to the
            // first time.
            if (done) return;
            done = true;

            // نستنى شوية بعد الظهور قبل التبديل لوضع الكود.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(500), () => _ = SetCodeModeAsync(true));
        };
    }

    /// <summary>يفتح لوحة البلوكات أول ما الصفحة تظهر — مرة واحدة بس.</summary>
    public void OpenInBlocksMode()
    {
        bool done = false;
        Appearing += (_, _) =>
        {
            if (done) return;
            done = true;
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(500), () =>
            {
                // The panel is opened only if closed, since OnToggleCodePanel toggles and would
                // otherwise close it.
                if (!_codePanelOpen) OnToggleCodePanel(null, null);
            });
        };
    }

    /// <summary>بيسأل المعلم يقفل البلوكات في التحدي ولا يسيبها مفتوحة — null لو ألغى.</summary>
    public static async Task<bool?> AskLockBlocksAsync(Page page, bool current)
    {
        string pick = await page.DisplayActionSheetAsync(
            "🔒 قفل البلوكات (المستوى المتقدم)" + (current ? " — مقفولة دلوقتي" : ""),
            "إلغاء", null,
            "✍\uFE0F اقفل البلوكات — الطالب يكتب الكود بنفسه",
            "🧩 سيب البلوكات مفتوحة");
        // The choice is matched by exact label text, so these strings must stay identical to the
        // ones passed to the action sheet.
        return pick switch
        {
            "✍\uFE0F اقفل البلوكات — الطالب يكتب الكود بنفسه" => true,
            "🧩 سيب البلوكات مفتوحة"                   => false,
            _                                           => null,
        };
    }

    /// <summary>
    /// مرة واحدة: لو تحدي الفصل بيقفل البلوكات، أو فيه تحدي شغّال في فصل الطالب
    /// بيقفلها، المحاكي يشتغل بالكود بس.
    /// </summary>
    private async Task ApplyBlocksLockOnceAsync()
    {
        if (_blocksLockChecked) return;
        _blocksLockChecked = true;
        // The flag is set before these checks, so view-only, edit-target and guided sessions are
        // never checked again either.
        if (_viewOnly || _editTarget is not null || _guided) return;

        if (_classChallenge is { } cc)
        {
            if (cc.LockBlocks) LockBlocks();
            return;
        }
        // Teachers are never locked out by their class's running challenges.
        if (ClassroomService.Instance.IsTeacher) return;

        var blocked = await OpenBlocksLockedChallengeAsync();
        // The page may have been closed while the challenges loaded; the lock and alert then do
        // nothing.
        if (blocked is null || Window is null) return;
        LockBlocks();
        await SafeAlertAsync("🔒 البلوكات مقفولة دلوقتي",
            "تحدي «" + blocked.Title + "» شغّال، ومعلمك طالب فيه كتابة الكود بنفسك.\n" +
            "عشان كده المحاكي كمان بيشتغل بالكود بس — البلوكات هترجع أول ما التحدي يخلص.",
            "حسناً");
    }

    /// <summary>تحدي في فصل الطالب بيقفل البلوكات ولسه شغّال — أو null.</summary>
    private static async Task<CircuitChallenge?> OpenBlocksLockedChallengeAsync()
    {
        var svc = ClassroomService.Instance;
        var code = svc.JoinedClassCode;
        if (string.IsNullOrEmpty(code)) return null;
        try
        {
            var all = await svc.GetCircuitChallengesAsync(code);
            var locked = all.Where(c => c.LockBlocks && !c.IsLocked).ToList();
            if (locked.Count == 0) return null;
            var deadlines = await svc.GetDeadlinesAsync(code);
            var now = ServerClock.UtcNow;
            // With a deadline, a challenge counts as running until that server-clock time; without
            // one, until this device has recorded it as passed.
            return locked.FirstOrDefault(c => deadlines.TryGetValue(c.Id, out var d)
                ? now < d : !Preferences.Get("ccpassed_" + c.Id, false));
        }
        catch (Exception ex) { CrashLogger.Write("BlocksLock/check", ex); return null; }
    }

    private void LockBlocks()
    {
        _blocksLocked = true;
        ModeBlocksIcon.Text = "\uF023";            // أيقونة قفل
        ToolTipProperties.SetText(ModeBlocksPill, "البلوكات مقفولة — اكتب الكود");
        // If already in code mode, only the visuals are refreshed so the blocks pill shows the
        // lock.
        if (_codeMode) ApplyCodeModeVisuals();
        else _ = SetCodeModeAsync(true);
    }

    // ===================================================================
    //  محوّل الوضعين — بلوكات / كود
    // ===================================================================

    private void OnModeBlocks(object? s, TappedEventArgs e)
    {
        if (_blocksLocked)
        {
            _ = DisplayAlertAsync("🔒 البلوكات مقفولة",
                "معلمك قفل البلوكات في التحدي ده — اكتب الكود بنفسك.\n" +
                "الأزرار اللي تحت المحرّر بتكتبلك الأوامر الشائعة.", "حاضر");
            return;
        }
        _ = SetCodeModeAsync(false);
    }
    private void OnModeCode(object? s, TappedEventArgs e) => _ = SetCodeModeAsync(true);

    private async Task SetCodeModeAsync(bool code)
    {
        // البلوكات المقفولة ما بترجعش.
        if (code == _codeMode || (!code && _blocksLocked)) return;
        EnsureCodeUi();

        if (code)
        {
            // أرضية كودية لو لسه ما اشتغلنا فيها،
            // ولو البلوكات اتغيّرت من آخر مزامنة، الكود يتعاد من جديد.
            string sig = BlocksSig();
            // Regenerating only when the signature differs or the text is blank keeps the user's
            // own formatting and comments when blocks were not touched since the last sync.
            if (_codeTextBlocksSig != sig || string.IsNullOrWhiteSpace(_codeText))
            {
                _codeText = string.Join("\n", SketchBody(ExportCurrent())) + "\n";
                _codeTextBlocksSig = sig;
            }
            _codeMode      = true;
            // Reset so the first block change from this code session gets its own undo snapshot.
            _codeUndoPushed = false;
            // Set before parsing so opening the editor is not counted as an edit and does not mark
            // the program dirty.
            _textLastParsed = _codeText;
            SetEditorText(_codeText);
            _lastParse = ParseNow(_codeText);
            ShowParseStatus();
        }
        else
        {
            // أي تحليل مستني يتنفذ الأول.
            FlushPendingParse();

            // الكود فيه خطأ → نسأل قبل الرجوع للبلوكات
            if (_lastParse is { Ok: false } bad)
            {
                var first = bad.Errors.OrderBy(x => x.Line).First();
                bool keep = await DisplayAlertAsync("الكود فيه خطأ",
                    $"سطر {Theme.Digits(first.Line)}: {first.Message}\n\n" +
                    "البلوكات هتفضل على آخر نسخة كانت سليمة. كلامك المكتوب مش هيضيع طالما ما عدّلتش البلوكات.",
                    "ارجع للبلوكات", "خليني أصلّح");
                // Declining keeps code mode; the blocks themselves were only ever replaced by
                // error-free parses, so they still hold the last valid version.
                if (!keep) return;
            }

            _codeMode = false;
            // The canvas is rebuilt only if a parse replaced the blocks while code mode was
            // showing.
            if (_blocksUiStale) { _blocksUiStale = false; RebuildCodeUI(); }
        }

        ApplyCodeModeVisuals();
    }

    private void ApplyCodeModeVisuals()
    {
        EnsureCodeUi();

        BlocksLayer.IsVisible  = !_codeMode;
        AddBlockBtn.IsVisible  = !_codeMode;
        BlockActionsBar.IsVisible = !_codeMode;
        CodeLayer.IsVisible    = _codeMode;
        CodeKeysBar.IsVisible  = _codeMode;

        PaintPill(ModeBlocksPill, ModeBlocksIcon, ModeBlocksLbl, !_codeMode);
        PaintPill(ModeCodePill,   ModeCodeIcon,   ModeCodeLbl,   _codeMode);

        // الدرج الضيق صغير على الكود — نوسّعه لأقصى عرض
        if (_codeMode && !_codeExpanded && CodeDrawer.WidthRequest < MaxDrawerWidth)
        {
            CodeDrawer.WidthRequest = MaxDrawerWidth;
            if (!_codePanelOpen) CodeDrawer.TranslationX = MaxDrawerWidth;
        }

        UpdateLiveTimer();
    }

    private static void PaintPill(Border pill, Label icon, Label text, bool on)
    {
        pill.BackgroundColor = on ? Theme.LedSoft : Colors.Transparent;
        icon.TextColor = text.TextColor = on ? Theme.Led : Theme.SilkscreenDim;
    }

    /// <summary>واجهة الكود بتتجهز مرة واحدة بس، أول ما نحتاجها.</summary>
    private void EnsureCodeUi()
    {
        if (_codeUiReady) return;
        _codeUiReady = true;
        CodePanelGrid.SizeChanged += (_, _) => SizeLivePane();
        ApplyLiveOpen();
        ApplyLiveFont();
        BuildCodeKeys();
    }

    // ===================================================================
    //  الحفظ والاسترجاع — _blocks فيها الحقيقة دايماً
    // ===================================================================

    /// <summary>الكود بيتحفظ بس في وضع الكود.</summary>
    private string? CodeTextForSave() => _codeMode ? NormalizeNewlines(_codeText) : null;

    private void RestoreCodeText(string? text)
    {
        // نلغي أي تحليل مستني عشان ما يكتبش فوق الكود المسترجع.
        _parseCts?.Cancel();
        // The restored text becomes the source of truth, so any earlier flag to rebuild the canvas
        // no longer applies.
        _blocksUiStale = false;

        // البلوكات مقفولة: نبدأ بالكود المولّد من البلوكات.
        if (string.IsNullOrWhiteSpace(text) && _blocksLocked)
            text = string.Join("\n", SketchBody(ExportCurrent())) + "\n";

        if (string.IsNullOrWhiteSpace(text))
        {
            _codeText = "";
            _codeTextBlocksSig = null;
            _lastParse = null;
            if (_codeMode) { _codeMode = false; ApplyCodeModeVisuals(); }
            return;
        }

        _codeText          = text;
        // Taking the signature of the current blocks means switching modes later will not
        // regenerate and overwrite the restored text.
        _codeTextBlocksSig = BlocksSig();
        _codeMode          = true;
        _textLastParsed    = text;
        SetEditorText(text);
        _lastParse = ParseNow(text);
        ShowParseStatus();
        ApplyCodeModeVisuals();
    }

    /// <summary>لقطة للبلوكات الحالية — بتتقارن وقت الرجوع من البلوكات عشان نعرف إذا اتغيّرت ولا لا.</summary>
    private string BlocksSig() =>
        JsonSerializer.Serialize(new BlocksSnapshot { Blocks = _blocks, ElseAdded = _elseAdded.OrderBy(x => x).ToList() });

    private string ExportCurrent() =>
        ArduinoExporter.Export(_blocks, _engine.IsButtonOnGround, _engine.Arduino?.IsNano == true, CircuitHardware());

    private static string NormalizeNewlines(string s) =>
        s.Replace("\r\n", "\n").Replace('\r', '\n');

    private CodeParseResult ParseNow(string text) =>
        ArduinoCodeParser.Parse(NormalizeNewlines(text), _engine.IsButtonOnGround, _engine.Arduino?.IsNano == true);

    private void ScheduleParse()
    {
        _parseCts?.Cancel();
        var cts = _parseCts = new CancellationTokenSource();
        // Each call cancels the previous pending parse, so only the last edit within a 450 ms
        // quiet window is parsed; rapid typing restarts the delay every keystroke.
        _ = Task.Delay(450, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // A newer ScheduleParse or a FlushPendingParse may have replaced or cancelled this
                // source while the callback was queued; checking both the token and reference
                // identity keeps a stale timer from parsing twice or clearing a newer pending
                // parse.
                if (cts.IsCancellationRequested || !ReferenceEquals(cts, _parseCts)) return;
                // Clearing the field marks no parse as pending, so FlushPendingParse will not run
                // it again.
                _parseCts = null;
                RunParse();
            });
        }, TaskScheduler.Default);
    }

    /// <summary>لو فيه تحليل مستني ننفذه دلوقتي — قبل ما نعتمد على _lastParse.</summary>
    private void FlushPendingParse()
    {
        // No pending parse means _lastParse already reflects _codeText, so nothing needs to run.
        if (_parseCts is null) return;
        _parseCts.Cancel();
        _parseCts = null;
        RunParse();
    }

    /// <summary>تحليل الكود في وضع الكود وتنعكس على البلوكات على طول.</summary>
    private void RunParse()
    {
        if (!_codeMode) return;

        // الكود اتغيّر → البرنامج يتعلّم إنه اتعدّل
        string nowCode = _codeText;
        if (nowCode != _textLastParsed) { _textLastParsed = nowCode; MarkDirty(); }

        var r = ParseNow(nowCode);
        _lastParse = r;
        ShowParseStatus();

        // لو الكود سليم البلوكات تتحدّث معاه
        if (r.Ok) ApplyParsed(r);
    }

    /// <summary>سطر التاريخ في الكود المولّد بيتغير كل مرة — نشيله قبل المقارنة.</summary>
    private static string StripDate(string sketch) => string.Join("\n", sketch.Split('\n').Where(l => !l.StartsWith("// Date", StringComparison.Ordinal)));

    private void ApplyParsed(CodeParseResult r)
    {
        // لو الكود المولّد ما اتغيرش مفيش داعي نلمس البلوكات
        string nowSketch = StripDate(ExportCurrent());
        string newSketch = StripDate(ArduinoExporter.Export(r.Blocks, _engine.IsButtonOnGround,
                                                                       _engine.Arduino?.IsNano == true, CircuitHardware()));
        // Comparing exported sketches rather than block lists means edits that only change
        // formatting or comments leave the blocks and undo history untouched.
        if (nowSketch == newSketch) return;

        // Only the first block change since entering code mode pushes an undo snapshot, so one
        // undo returns to the blocks as they were before typing began, not to each intermediate
        // parse.
        if (!_codeUndoPushed) { PushBlocksUndoSnapshot(); _codeUndoPushed = true; }

        _blocks.Clear();
        _blocks.AddRange(r.Blocks);
        _elseAdded.Clear();
        foreach (var k in r.ElseAdded) _elseAdded.Add(k);
        CodeBlock.ResolveMotorReferences(_blocks);
        // Refreshing the signature here lets SetCodeModeAsync(true) see the blocks as already in
        // sync with the typed text, so the user's code is not replaced by regenerated code.
        _codeTextBlocksSig = BlocksSig();          // عشان الرجوع للبلوكات ما يعيدش توليد الكود
        // The block canvas is rebuilt lazily on the way back to blocks mode rather than on every
        // successful parse.
        _blocksUiStale     = true;

        NotifyCodeModified();
    }

    /// <summary>التشغيل والحفظ ميشتغلوش لغاية ما الكود يبقى سليم.</summary>
    private bool CodeReadyToRun()
    {
        if (!_codeMode) return true;
        FlushPendingParse();
        // Outside code mode, or with no parse result or a successful one, running and saving go
        // ahead.
        if (_lastParse is not { Ok: false } bad) return true;

        var first = bad.Errors.OrderBy(x => x.Line).First();
        _ = DisplayAlertAsync("صلّح الخطأ الأول",
            $"سطر {Theme.Digits(first.Line)}: {first.Message}", "حاضر");
        SelectEditorLine(first.Line);
        return false;
    }

    // ===================================================================
    //  جسر محرّر الكود
    // ===================================================================

    private void SendToEditor(object msg)
    {
        if (!_codeWebReady) return;
        CodeWeb.SendRawMessage(JsonSerializer.Serialize(msg));
    }

    private void SetEditorText(string text)
    {
        // _codeText is updated even when the editor is not ready yet; the "ready" handler sends it
        // later.
        _codeText = text;                           // أي نسخة مُرسلة تصير حقيقة في حالة الصفحة
        SendToEditor(new { type = "set", text = NormalizeNewlines(text) });
    }

    private void OnCodeWebMessage(object? sender, HybridWebViewRawMessageReceivedEventArgs e)
    {
        string raw = e.Message;
        if (string.IsNullOrEmpty(raw)) return;
        MainThread.BeginInvokeOnMainThread(() => HandleEditorMessage(raw));
    }

    private void HandleEditorMessage(string raw)
    {
        JsonDocument parsed;
        try { parsed = JsonDocument.Parse(raw); }
        catch { return; }
        using var ownedDoc = parsed;
        JsonElement doc = parsed.RootElement;

        if (!doc.TryGetProperty("type", out var t)) return;
        switch (t.GetString())
        {
            case "ready":
                _codeWebReady = true;
                // المحرّر جاهز: نبعتله حجم الخط والنص والعلامات
                SendToEditor(new { type = "fontSize", px = _codeFontPx });
                SendToEditor(new { type = "set", text = NormalizeNewlines(_codeText) });
                SendMarks();
                break;
            case "text":
                // Text events are ignored outside code mode; _codeText is only taken from the
                // editor while the user is editing there.
                if (!_codeMode) break;                  // تبديل برمجي، مو كتابة يوزر
                _codeText = doc.GetProperty("text").GetString() ?? "";
                ScheduleParse();
                break;
            case "zoom":                                // بنط الكود + الحفظ
                ZoomCode(doc.TryGetProperty("step", out var z) ? z.GetInt32() : 0);
                break;
            case "focus":                               // المحرّر واخد التركيز ولا لا
                _codeWebFocused = doc.TryGetProperty("on", out var f) && f.GetBoolean();
                break;
        }
    }

    /// <summary>علامات أول خطأ وأول تحذير في المحرّر.</summary>
    private void SendMarks()
    {
        // A zero line means no mark; an error mark suppresses the warning mark, since warnings are
        // only taken from successful parses.
        int err = _lastParse is { Ok: false } r ? r.Errors.Min(x => x.Line) : 0;
        int warn = _lastParse is { Ok: true } ok && ok.Warnings is { Count: > 0 } ? ok.Warnings.Min(x => x.Line) : 0;
        SendToEditor(new { type = "marks", err, warn });
    }

    private void SelectEditorLine(int line) => SendToEditor(new { type = "selectLine", line });

    /// <summary>شريط حالة الكود: خطأ، أو ملاحظات للأردوينو الحقيقي، أو سليم.</summary>
    private void ShowParseStatus()
    {
        if (_lastParse is not { } r) return;
        SendMarks();
        if (!r.Ok)
        {
            var first = r.Errors.OrderBy(x => x.Line).First();
            CodeStatusIcon.Text = "\uF057";
            CodeStatusIcon.TextColor = Theme.Copper;
            CodeStatus.Stroke = Theme.Copper;
            CodeStatusLbl.Text = $"سطر {Theme.Digits(first.Line)}: {first.Message}" +
                                 (r.Errors.Count > 1 ? $"   (+{Theme.Digits(r.Errors.Count - 1)})" : "");
        }
        else if (r.Warnings.Count > 0)
        {
            var first = r.Warnings.OrderBy(x => x.Line).First();
            CodeStatusIcon.Text = "\uF071";
            CodeStatusIcon.TextColor = Theme.Amber;
            CodeStatus.Stroke = Theme.TraceLine;
            CodeStatusLbl.Text = $"شغّال في المحاكي — بس على الأردوينو الحقيقي: سطر {Theme.Digits(first.Line)}: {first.Message}" +
                                 (r.Warnings.Count > 1 ? $"   (+{Theme.Digits(r.Warnings.Count - 1)})" : "");
        }
        else
        {
            CodeStatusIcon.Text = "\uF058";
            CodeStatusIcon.TextColor = Theme.Led;
            CodeStatus.Stroke = Theme.TraceLine;
            CodeStatusLbl.Text = "الكود سليم — والبلوكات اتحدّثت معاه";
        }
    }

    private async void OnCodeStatusTapped(object? s, TappedEventArgs e)
    {
        FlushPendingParse();
        if (_lastParse is not { } r) return;

        if (!r.Ok)
        {
            SelectEditorLine(r.Errors.OrderBy(x => x.Line).First().Line);
            return;
        }
        if (r.Warnings.Count == 0) return;

        string all = string.Join("\n\n", r.Warnings.OrderBy(x => x.Line)
            .Select(w => $"• سطر {Theme.Digits(w.Line)}: {w.Message}"));
        await DisplayAlertAsync("ملاحظات للأردوينو الحقيقي",
            "الكود شغّال في المحاكي، بس اللوحة الحقيقية مش بتسامح زيه:\n\n" + all, "تمام");
        SelectEditorLine(r.Warnings.OrderBy(x => x.Line).First().Line);
    }

    // ===================================================================
    //  حجم خط الكود
    // ===================================================================

    private static int DefaultCodeFont => DeviceInfo.Idiom == DeviceIdiom.Desktop ? 14 : 12;

    private void OnCodeFontSmaller(object? s, TappedEventArgs e) => ZoomCode(-1);
    private void OnCodeFontBigger(object? s, TappedEventArgs e)  => ZoomCode(1);

    private void ZoomCode(int step)
    {
        // Step 0 resets to the device default; otherwise the size moves 2 px per tap within
        // MinCodeFont..MaxCodeFont, so for 12 px, +1 gives 14 and -1 gives 10.
        int px = step == 0
            ? DefaultCodeFont
            : Math.Clamp(_codeFontPx + 2 * Math.Sign(step), MinCodeFont, MaxCodeFont);
        // Nothing is saved or sent when the clamp leaves the size unchanged at either end.
        if (px == _codeFontPx) return;

        _codeFontPx = px;
        Preferences.Default.Set("code_font_px", px);
        SendToEditor(new { type = "fontSize", px });
        ApplyLiveFont();
    }

    /// <summary>
    /// The live pane follows the editor offset from an 11 pt base: with the 12 px phone default and
    /// 16 px chosen it shows 15, and it never goes below 8.
    /// </summary>
    private void ApplyLiveFont() => LiveCodeLbl.FontSize = Math.Max(8, 11 + _codeFontPx - DefaultCodeFont);
}
