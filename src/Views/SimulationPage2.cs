/*
 * Drives the simulation page's code drawer. It chooses between the Blockly-based editor and the
 * older block list, builds that editor's options from the current board's pins, and switches
 * between block mode and typed code. Blocks and text are kept in step through a signature of the
 * blocks: blocks from the editor arrive through OnBlocklyBlocks into _blocks, and typed text is
 * checked by ParseNow. SetCodeModeAsync, RestoreCodeText and LockBlocks all finish in
 * ApplyCodeModeVisuals, which must run after any change to _codeMode. The file also stores a
 * favourite and a last-used board in Preferences, gates the CaldeLix behind a subscription check,
 * and locks blocks once per page when a class challenge asks for written code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using CylaRex.CaldeLix;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Services;
using Page = Microsoft.Maui.Controls.Page;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    #region Extracted code (moved from SimulationPage2.Stadium.cs)

    /// <summary>
    /// Evaluated on each Loaded event, so the AI bridge and stadium buttons follow the page's mode
    /// when it is shown. Both are visible only when no challenge, class challenge, edit target,
    /// tournament or code return is set and the page is not view-only.
    /// </summary>
    private void InitAiBridge()
    {
        Loaded += (_, _) =>
            AiBridgeBtn.IsVisible = StadiumBtn.IsVisible = IsFreeSimulator;
    }

    // في ملفّك / كلاسك / تحدياتك ممنوع الفتح من الخارج — نفس قاعدة التحدّي الموجّه
    private bool IsFreeSimulator =>
        _challenge == null && _classChallenge == null && _editTarget == null &&
        _editTournament == null && !_viewOnly && _codeReturn == null;

    /// <summary>
    /// There are three outcomes. Users without CaldeLix access get an offer that may push PaywallPage
    /// modally. Users with access whose program yields no rule are told what to write and may still
    /// open the lab with a default rule. Otherwise the rule read from _blocks is handed to
    /// CaldeLixPage.
    /// </summary>
    private async void OnAiBridgeTapped(object sender, TappedEventArgs e)
    {
        if (!IsFreeSimulator) return;
        // النسخة المجانية مفيهاش معمل الذكاء
        if (!SubscriptionService.Instance.CanUseCaldeLix())
        {
            bool go;
            // The alert is wrapped because an exception escaping an async void handler is raised
            // on the UI context; if the alert fails, the tap simply ends.
            try
            {
                go = await DisplayAlertAsync("معمل الذكاء الاصطناعي",
                    "معمل الذكاء متاح في الاشتراك الأساسي والمتقدم.",
                    "عرض الخطط", "لاحقاً");
            }
            catch { return; }
            // Handler is checked after the await because the page may have been detached while the
            // alert was open; in that case no navigation is attempted.
            if (go && Handler != null)
                await Navigation.PushModalAsync(new PaywallPage());
            return;
        }
        // A null result from TraditionalRule.Read is what sends the tap into the explanatory
        // branch below.
        var rule = TraditionalRule.Read(_blocks);
        if (rule == null)
        {
            // مفيش شرط حساس مسافة في البرنامج — مايسبش المستخدم في الفضا:
            // وضّحله المطلوب وجرّب بنفسه هنا قبل ما يفتح المعمل
            bool go2;
            try
            {
                go2 = await DisplayAlertAsync("الذكاء الاصطناعي",
                    "مالقيتش في برنامجك شرط على حساس المسافة.\n" +
                    "اكتب برنامج زي: لو المسافة أقل من 20 سم الموتور يقف، " +
                    "وغير كده يمشي، وجرّبه هنا الأول.\n\nأو افتح المعمل " +
                    "واكتب القاعدة هناك.",
                    "افتح المعمل", "رجوع");
            }
            catch { return; }
            if (!go2 || Handler == null) return;
            // The fallback rule uses threshold 20 with the Less operator, Stop when the condition
            // holds and Go otherwise, which matches the example given in the alert text.
            rule = new TraditionalRule(null, null, 20, RuleAction.Stop, RuleAction.Go, false,
                ConditionOperator.Less, 0);
        }
        await Navigation.PushAsync(new CaldeLixPage(rule));
    }

    /// <summary>
    /// Can be called repeatedly: the editor view is created and wired only once, and every call
    /// re-syncs visibility with _useBlockly and _codeMode. _blocklyShown records which editor is
    /// displayed, so PushBlocksToBlockly can tell when this method must run first.
    /// </summary>
    private void ApplyEditorChoice()
    {
        if (_useBlockly && _blockly == null)
        {
            _blockly = new BlocklyEditorView();
            _blockly.BlocksChanged += OnBlocklyBlocks;
            _blockly.PhoneDetected += OnBlocklyPhone;
            // زر الرجوع في الأيفون — يقفل المحرّر بدل ما يخرج من الصفحة
            _blockly.BackPressed += () =>
            {
                // Reuses the toggle handler, passing tap args with a null parameter, so the back
                // button only closes an open drawer.
                if (_codePanelOpen) OnToggleCodePanel(null, new TappedEventArgs(null));
            };
            BlocklyHost.Content = _blockly;
        }
        _blocklyShown = _useBlockly;
        BlocksScroll.IsVisible = !_useBlockly;
        BlocklyHost.IsVisible = _useBlockly;
        AddBlockBtn.IsVisible = !_codeMode && !_useBlockly;
        BlockActionsBar.IsVisible = !_codeMode && !_useBlockly;
        EditorSwitchLbl.Text = _useBlockly ? "المحرّر القديم" : "المحرّر الجديد";
        // عرض اللوحة معرّض السحب في الديسكتوب — بعرضها لو متحفظ قبل كده
        if (!_gripAttached && _useBlockly)
        {
            _gripAttached = true;
            // The grip is attached once. It allows widths from 400 up to the page width minus 160
            // and is active only while Blockly is used in the non-expanded, non-phone layout.
            DrawerResizeGrip.Attach(CodeDrawer, DrawerWidthKey, 400, () => Width - 160,
                () => _useBlockly && !_codeExpanded && !_blocklyPhone);
        }
        // A saved grip width takes priority over MaxDrawerWidth. The drawer is resized only when
        // its width differs by more than one unit, and a closed drawer is translated by its new
        // width so it stays shifted out of view.
        var w = DrawerResizeGrip.Saved(DrawerWidthKey) ?? MaxDrawerWidth;
        if (_useBlockly && !_codeExpanded && !_blocklyPhone && Math.Abs(CodeDrawer.WidthRequest - w) > 1)
        {
            CodeDrawer.WidthRequest = w;
            if (!_codePanelOpen) CodeDrawer.TranslationX = w;
        }
    }

    // المحرّر الجديد على الأيفون/الضيّق: درج يملا الشاشة تقريباً
    private void OnBlocklyPhone()
    {
        // Once set, _blocklyPhone is never cleared in this code. The drawer moves to column 0 and
        // spans two columns so it can cover most of the page.
        _blocklyPhone = true;
        EditorSwitchLbl.IsVisible = false; // زرار التبديل مالوش معنى في وضع الموبايل
        Grid.SetColumn(CodeDrawer, 0);
        Grid.SetColumnSpan(CodeDrawer, 2);
        FitPhoneDrawer();
        // مقاس الصفحة ممكن يتغيّر بعدين: نرجّع نضبط العرض كل ما يتغيّر
        if (CodeDrawer.Parent is View pageView)
            pageView.SizeChanged += (_, _) => FitPhoneDrawer();
        // السكتش المباشر مبقاش بيتعرض فوق الموبايل: لو مفتوح نقفله
        if (_liveOpen) { _liveOpen = false; ApplyLiveOpen(); UpdateLiveTimer(); }
        PlaceFloatControls();
    }

    private void FitPhoneDrawer()
    {
        if (!_blocklyPhone || CodeDrawer.Parent is not View pageView ||
            pageView.Width <= 0) return;
        // Example: a page 400 wide gives a drawer of 300 (75%), or 400 when expanded. A page that
        // is not yet measured (width 0 or less) is skipped and handled later by the SizeChanged
        // hook.
        var w = _codeExpanded ? pageView.Width : Math.Round(pageView.Width * 0.75);
        CodeDrawer.WidthRequest = w;
        if (!_codePanelOpen) CodeDrawer.TranslationX = w;
    }

    // أيفون + البلوكات الجديدة: أزرار التحكم العايمة بتستخبى والمحرّر مفتوح،
    // ويظهر مكانها زرار قفل الكود
    private void PlaceFloatControls()
    {
        if (!_blocklyPhone) return;
        // The floating controls hide only while the Blockly drawer is open in block mode. In code
        // mode, or with the drawer closed, they return and the close button hides.
        bool blocklyOpen = _blocklyPhone && _useBlockly && _codePanelOpen && !_codeMode;
        FloatCtrlStack.IsVisible = !blocklyOpen;
        FloatCloseCodeBtn.IsVisible = blocklyOpen;
    }

    /// <summary>
    /// The 900 ms delay lets the page settle before switching to blocks. The switch does nothing if
    /// block mode is already active or blocks are locked, because of SetCodeModeAsync's guard.
    /// </summary>
    public void OpenBlocksSoon()
        => Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(900),
            () => _ = SetCodeModeAsync(false));

    private void OnFloatCloseCode(object s, EventArgs e)
    {
        if (_codePanelOpen) OnToggleCodePanel(null, new TappedEventArgs(null));
    }

    //  المحرّر: الجديد أو القديم
    private void OnEditorSwitch(object s, TappedEventArgs e)
    {
        // The choice is saved before the UI is rebuilt, so later page openings start with the same
        // editor.
        _useBlockly = !_useBlockly;
        Preferences.Default.Set(BlocklyPrefKey, _useBlockly);
        ApplyEditorChoice();
        RebuildCodeUI();
    }

    // لو المحرّر مش معروض أو لسه ما اتبناش نطبّق الاختيار الأول، وبعدين نحمّل البلوكات
    private void PushBlocksToBlockly()
    {
        if (_blocklyShown != _useBlockly || _blockly == null)
            ApplyEditorChoice();
        NormalizeBlockOrder(_blocks);
        // _elseAdded travels with the blocks. Options are rebuilt on every load, so a board change
        // since the previous load is reflected.
        _blockly.Load(_blocks, _elseAdded, BlocklyOptions());
    }

    private void RefreshBlocklyOptions()
    {
        // Pushes fresh board, sound and theme options into an already loaded editor without
        // reloading the blocks. It does nothing until the editor exists.
        if (_useBlockly && _blockly != null) _blockly.SetOptions(BlocklyOptions());
    }

    private void OnBlocklyBlocks(List<CodeBlock> blocks, List<string> elseAdded)
    {
        // Events are ignored while the old editor is active, so leftover Blockly state cannot
        // overwrite _blocks.
        if (!_useBlockly) return;
        // كتلة When Run أساسية لازم تفضل
        if (blocks.Count == 0 || blocks[0].BlockType != CodeBlockType.WhenRun)
            blocks.Insert(0, new CodeBlock { BlockType = CodeBlockType.WhenRun, Order = 0 });
        // تجاهل التغييرات الجاية من "تحميل" البلوكات ذاته (نفس المحتوى)
        string sig(List<CodeBlock> bs, IEnumerable<string> ea) =>
            JsonSerializer.Serialize(bs) + string.Join(",", ea.OrderBy(x => x));
        // The signature is the blocks' JSON plus the sorted else-added ids, so their order does
        // not matter; for example {b, a} and {a, b} compare equal. A match means the event only
        // echoes what Load sent and must not mark the code as modified.
        if (sig(blocks, elseAdded) == sig(_blocks, _elseAdded)) return;

        // The new contents are copied into the existing _blocks and _elseAdded lists, keeping the
        // same list instances.
        _blocks.Clear();
        _blocks.AddRange(blocks);
        _elseAdded.Clear();
        foreach (var x in elseAdded) _elseAdded.Add(x);
        CodeBlock.ResolveMotorReferences(_blocks);
        NotifyCodeModified();
    }

    // إعدادات المحرّر الجديد: دبابيس اللوحة الحالية وحدود الشاشة والصوت والثيم
    private JsonObject BlocklyOptions()
    {
        // The cast turns each pin string into a JsonNode element of the array.
        static JsonArray Plain(IEnumerable<string> pins) =>
            new JsonArray(pins.Select(p => (JsonNode)p).ToArray());
        var us = UsSensorOptions();
        var digital = BoardDigitalPins;
        // The lists overlap. readable adds line pins, ultrasonic sensor keys and the ULTRASONIC
        // token to the digital and analog inputs. cond further adds SERIAL and the gamepad names.
        // serialVals leaves out the sensor keys and SERIAL but keeps the gamepad names.
        var readable = digital.Concat(ReadableAnalogPins).Concat(LinePinNames).Concat(us.Keys)
            .Append("ULTRASONIC");
        // الشروط: الدبابيس دي + السيريال + مسمّيات الجيم باد
        var cond = digital.Concat(ReadableAnalogPins).Concat(LinePinNames).Concat(us.Keys)
            .Append("SERIAL").Append("ULTRASONIC").Concat(GamepadPinNames);
        var serialVals = digital.Concat(ReadableAnalogPins).Concat(LinePinNames)
            .Append("ULTRASONIC").Concat(GamepadPinNames);
        // outPins joins the digital pins with the board's analog I/O pins. pinMap is null except
        // on ESP32, where it maps the listed labels, for example D3 to D17 and A0 to A6.
        return new JsonObject
        {
            ["digital"] = Plain(digital),
            ["pwm"] = Plain(BoardPwmPins),
            ["outPins"] = Plain(digital.Concat(BoardAnalogIoPins)),
            ["analogIn"] = Plain(ReadableAnalogPins),
            ["readable"] = Plain(readable),
            ["cond"] = Plain(cond),
            ["serialVals"] = Plain(serialVals),
            ["lineSides"] = Plain(LineSideLabels),
            ["lcdRows"] = 4,               // الشاشة 20×4
            ["lcdCols"] = 20,
            ["sound"] = !SoundService.Muted,
            ["light"] = AppThemes.IsLight,
            ["analogMax"] = ArduinoUno.AnalogMaxFor(CurrentBoard),
            // البلوتوث المدمج في الـESP32 بس لو مفيش موديول خارجي
            ["btBuiltin"] = CurrentBoard == BoardKind.Esp32 && !HasBtModule,
            ["esp"] = CurrentBoard == BoardKind.Esp32,
            // ترجمة مسميات الدبابيس لدبابيس الـESP32
            ["pinMap"] = CurrentBoard != BoardKind.Esp32 ? null : new JsonObject
            {
                ["D3"] = "D17", ["D6"] = "D18", ["D7"] = "D19",
                ["D9"] = "D25", ["D10"] = "D26", ["D11"] = "D27",
                ["D2"] = "D16", ["A0"] = "A6",
            },
        };
    }

    //  الملف الجديد بيبدأ باللوحة المفضّلة لو فيه واحدة
    private static Project PreferredBoardForBlank()
    {
        // Always returns null; its only effect is setting the static flag
        // _nextBlankUsesPreferredBoard.
        _nextBlankUsesPreferredBoard = true;
        return null;
    }

    private static BoardKind PreferredBoard()
    {
        // المفضّلة بتغلب آخر لوحة — لو مفيش مفضّلة بتفتح آخر لوحة اتستخدمت
        try
        {
            // An empty string means no favourite. Stored tags come from Tag, so "Uno" is turned
            // back into null before ParseBoard, and any exception falls back to Uno.
            var fav = Preferences.Default.Get(FavoriteBoardKey, "");
            if (fav != "")
                return ArduinoUno.ParseBoard(fav == "Uno" ? null : fav);
            var tag = Preferences.Default.Get(LastBoardKey, "");
            // An empty or "Uno" last-board tag also passes null to ParseBoard.
            return ArduinoUno.ParseBoard(tag is { Length: > 0 } && tag != "Uno" ? tag : null);
        }
        catch { return BoardKind.Uno; }
    }

    // مفتاح اللوحة في التفضيلات وفي بطاقة الدائرة — واحد في الحالتين عشان
    // الدوائر السحابية القديمة (مفيهاش اللوحة) تفضل على الأونو
    private static string Tag(BoardKind b) => ArduinoUno.BoardTag(b) ?? "Uno";

    private static void RememberLastBoard(BoardKind b)
    {
        // A failed preference write is ignored, so remembering the board never interrupts the
        // caller.
        try { Preferences.Default.Set(LastBoardKey, Tag(b)); } catch { }
    }

    // نجمة المفضّلة: اضغط تاني نفس اللوحة يلغيها بدل ما تفضل واحدة لحد ما تختار غيرها
    private async void OnFavoriteBoardTapped(object s, TappedEventArgs e)
    {
        // The star's tap parameter carries the board tag; any non-string parameter is ignored.
        if (e.Parameter is not string tag) return;
        var b = ArduinoUno.ParseBoard(tag == "Uno" ? null : tag);
        var name = b == BoardKind.Nano ? "النانو" : b == BoardKind.Mega ? "الميجا"
            : b == BoardKind.Esp32 ? "ESP32" : "الأونو";
        // Tapping the current favourite clears it by storing an empty string, so PreferredBoard
        // falls back to the last board. Tapping another star replaces the favourite.
        bool wasFav = Preferences.Default.Get(FavoriteBoardKey, "") == tag;
        try { Preferences.Default.Set(FavoriteBoardKey, wasFav ? "" : tag); } catch { }
        RefreshFavoriteStars();
        await ShowToastAsync("⭐", wasFav
            ? "مفيش لوحة مفضّلة — الدايرة الجديدة هتبدأ بآخر لوحة استخدمتها"
            : name + " بقت اللوحة المفضّلة — أي دايرة جديدة هتبدأ بيها", "#E3B341", 3000);
    }

    private void RefreshFavoriteStars()
    {
        var fav = Preferences.Default.Get(FavoriteBoardKey, "");
        // Only the star whose tag equals the stored favourite is coloured Teal; with no favourite,
        // all four stay faint.
        foreach (var (tag, star) in new[] { ("Uno", FavUnoIcon), ("Nano", FavNanoIcon),
                                            ("Mega", FavMegaIcon), ("Esp32", FavEsp32Icon) })
            // المحددة بس هي اللي بتتلوّن
            star.TextColor = tag == fav ? Theme.Teal : Theme.SilkscreenFaint;
    }

    // فتح الصفحة في وضع الكود مباشرة — بعد ما الصفحة تظهر بنص ثانية
    public void OpenInCodeMode()
    {
        // الصفحة ممكن تظهر أكتر من مرة — نفتح الكود أول مرة بس
        bool done = false;
        // The done flag is captured per call, so each OpenInCodeMode call adds its own handler,
        // and that handler acts only on the first Appearing. The 500 ms delay lets the page finish
        // appearing first.
        Appearing += (_, _) =>
        {
            if (done) return;
            done = true;
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(500),
                () => SetCodeModeAsync(true));
        };
    }

    // فتح الصفحة ولوحة البلوكات مفتوحة
    public void OpenInBlocksMode()
    {
        bool done = false;
        Appearing += (_, _) =>
        {
            if (done) return;
            done = true;
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(500), () =>
            {
                // Checked when the delayed action runs, because the panel may have been opened
                // during the delay.
                if (_codePanelOpen) return;
                OnToggleCodePanel(null, null);
            });
        };
    }

    /// <summary>
    /// Returns true to lock, false to leave the blocks open, and null on cancel or dismissal. The
    /// switch compares exact button texts, so they must stay identical to the ones passed to the
    /// sheet.
    /// </summary>
    public static async Task<bool?> AskLockBlocksAsync(Page page, bool current)
    {
        var ans = await page.DisplayActionSheetAsync(
            "🔒 قفل البلوكات (المستوى المتقدم)" + (current ? " — مقفولة دلوقتي" : ""),
            "إلغاء", null,
            "✍\uFE0F اقفل البلوكات — الطالب يكتب الكود بنفسه",
            "🧩 سيب البلوكات مفتوحة");
        return ans switch
        {
            "✍\uFE0F اقفل البلوكات — الطالب يكتب الكود بنفسه" => true,
            "🧩 سيب البلوكات مفتوحة" => false,
            _ => null
        };
    }

    //   لو التحدي طالب كتابة الكود، البلوكات بتتقفل مرة واحدة لما الصفحة تفتح
    private async Task ApplyBlocksLockOnceAsync()
    {
        // The flag is set before any await, so a second call made during the network check returns
        // at once.
        if (_blocksLockChecked) return;
        _blocksLockChecked = true;
        // View-only, editing and guided sessions are never locked.
        if (_viewOnly || _editTarget != null || _guided) return;

        // تحدي الفصل: قفل البلوكات مصدره التحدي نفسه
        if (_classChallenge != null)
        {
            if (_classChallenge.LockBlocks) LockBlocks();
            return;
        }

        // Outside a class challenge, teachers are never locked.
        if (ClassroomService.Instance.IsTeacher) return;

        var pending = await OpenBlocksLockedChallengeAsync();
        // Window is checked because the page may have closed during the network calls.
        if (pending == null || Window == null) return;
        LockBlocks();
        await SafeAlertAsync("🔒 البلوكات مقفولة دلوقتي", $"تحدي «{pending.Title}» شغّال، " +
            "ومعلمك طالب فيه كتابة الكود بنفسك.\n" +
            "عشان كده المحاكي كمان بيشتغل بالكود بس — البلوكات هترجع أول ما التحدي يخلص.",
            "حسناً");
    }

    // أول تحدي مفتوح بيقفل البلوكات: موعده لسه ما عداش، أو من غير موعد ولسه ما اتحلّش
    private static async Task<CircuitChallenge> OpenBlocksLockedChallengeAsync()
    {
        var svc = ClassroomService.Instance;
        var code = svc.JoinedClassCode;
        if (string.IsNullOrEmpty(code)) return null;
        try
        {
            var list = await svc.GetCircuitChallengesAsync(code);
            // Only challenges with LockBlocks set and IsLocked false are candidates. If there are
            // none, deadlines are not fetched at all.
            var locked = list.Where(c => c.LockBlocks && !c.IsLocked).ToList();
            if (locked.Count == 0) return null;
            var deadlines = await svc.GetDeadlinesAsync(code);
            var now = ServerClock.UtcNow;
            // A challenge with a deadline locks until ServerClock passes it; a challenge without
            // one locks until the local ccpassed_ flag for its id is true. Example: a deadline at
            // 10:00 server time with now at 09:59 means the challenge locks.
            return locked.FirstOrDefault(c =>
                deadlines.TryGetValue(c.Id, out var due)
                    ? now < due
                    : !Preferences.Get("ccpassed_" + c.Id, false));
        }
        catch (Exception ex)
        {
            // لو الشبكة وقعت نسجّل الخطأ ونسيب البلوكات مفتوحة
            CrashLogger.Write("BlocksLock/check", ex);
            return null;
        }
    }

    /// <summary>
    /// Locking is one-way here, since nothing in this code resets _blocksLocked.
    /// </summary>
    private void LockBlocks()
    {
        _blocksLocked = true;
        ModeBlocksIcon.Text = "\uF023";   // padlock
        ToolTipProperties.SetText(ModeBlocksPill, "البلوكات مقفولة — اكتب الكود");
        // لو الكود مفتوح بالفعل نحدّث الشكل بس، وإلا ننقل لوضع الكود
        if (_codeMode) ApplyCodeModeVisuals();
        else _ = SetCodeModeAsync(true);
    }

    private void OnModeBlocks(object s, TappedEventArgs e)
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
    private void OnModeCode(object s, TappedEventArgs e) => _ = SetCodeModeAsync(true);

    private async Task SetCodeModeAsync(bool code)
    {
        // Returns early when the mode is unchanged, and refuses a switch to blocks while they are
        // locked.
        if (code == _codeMode || (!code && _blocksLocked)) return;
        EnsureCodeUi();
        if (code)
        {
            // ندخل الكود: لو البلوكات اتغيّرت من آخر دخول نطلعلك كود جديد من
            // البلوكات الحالية، لو لا بنرجع اللي كتبته
            var sig = BlocksSig();
            // The stored signature describes the blocks at the last code generation. Code is
            // regenerated only if the blocks changed since then or the text is blank; otherwise
            // the user's typed text is kept.
            if (_codeTextBlocksSig != sig || string.IsNullOrWhiteSpace(_codeText))
            {
                _codeText = string.Join("\n", SketchBody(ExportCurrent())) + "\n";
                _codeTextBlocksSig = sig;
            }
            _codeMode = true;
            _codeUndoPushed = false;       // لقطة جديدة لسلسلة التعديلات
            _textLastParsed = _codeText;   // اللي بنحمّله مش يتفسّر تاني
            SetEditorText(_codeText);
            // This initial parse result decides whether leaving code mode later prompts about
            // errors.
            _lastParse = ParseNow(_codeText);
            ShowParseStatus();
        }
        else
        {
            FlushPendingParse(); // نفسّر الكود اللي في المحرّر قبل الرجوع للبلوكات
            // الكود فيه أخطاء: نسأل قبل الرجوع للبلوكات
            if (_lastParse is { Ok: false } r)
            {
                // Errors are sorted by line so the earliest one is reported.
                var first = r.Errors.OrderBy(x => x.Line).First();
                // Choosing to fix the code returns without changing _codeMode, so the editor stays
                // in code mode.
                if (!await DisplayAlertAsync("الكود فيه خطأ",
                        $"سطر {Theme.Digits(first.Line)}: {first.Message}\n\n" +
                        "البلوكات هتفضل على آخر نسخة كانت سليمة. كلامك المكتوب مش هيضيع طالما ما عدّلتش البلوكات.",
                        "ارجع للبلوكات", "خليني أصلّح"))
                    return;
            }
            _codeMode = false;
            // لو البلوكات اتغيّرت من الكود نعيد بناء واجهتها
            if (_blocksUiStale)
            {
                _blocksUiStale = false;
                RebuildCodeUI();
            }
        }
        ApplyCodeModeVisuals();
    }

    /// <summary>
    /// Derives every visibility and pill colour from _codeMode, _useBlockly and _blocklyPhone, so
    /// calling it again is harmless.
    /// </summary>
    private void ApplyCodeModeVisuals()
    {
        EnsureCodeUi();
        BlocksLayer.IsVisible = !_codeMode;
        AddBlockBtn.IsVisible = !_codeMode && !_useBlockly;
        BlockActionsBar.IsVisible = !_codeMode && !_useBlockly;
        CodeLayer.IsVisible = _codeMode;
        CodeKeysBar.IsVisible = _codeMode;
        EditorSwitch.IsVisible = !_codeMode;
        // على الموبايل الأزرار العايمة بتتبع وضع المحرّر
        if (_blocklyPhone) PlaceFloatControls();
        PaintPill(ModeBlocksPill, ModeBlocksIcon, ModeBlocksLbl, !_codeMode);
        PaintPill(ModeCodePill, ModeCodeIcon, ModeCodeLbl, _codeMode);
        // Code mode widens a narrower drawer to MaxDrawerWidth. It never shrinks the drawer and
        // leaves the expanded and phone layouts alone.
        if (_codeMode && !_codeExpanded && !_blocklyPhone && CodeDrawer.WidthRequest < MaxDrawerWidth)
        {
            // الكود محتاج مساحة — نوسّع الدرج لأقصى عرض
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

    // الـeditor لازم يتبني بس لما نحتاجه
    private void EnsureCodeUi()
    {
        // The guard ensures the SizeChanged handler is attached, and the code keys are built, only
        // once.
        if (_codeUiReady) return;
        _codeUiReady = true;
        // نضبط مساحة السكتش المباشر لما مساحة اللوحة تتغيّر
        CodePanelGrid.SizeChanged += (_, _) => SizeLivePane();
        ApplyLiveOpen();
        ApplyLiveFont();
        BuildCodeKeys();
    }

    /// <summary>
    /// Returns null in block mode; in code mode it returns the text with its newlines normalized.
    /// </summary>
    private string CodeTextForSave()
    {
        // الكود بيتحفظ بس لو المحرّر في وضع الكود
        if (!_codeMode) return null;
        return NormalizeNewlines(_codeText);
    }

    private void RestoreCodeText(string text)
    {
        // Cancels any pending background parse so that an older result cannot arrive after the
        // restored text.
        _parseCts?.Cancel();
        _blocksUiStale = false; // محمّل من الملف: الكود هو الأساس من البداية
        // البلوكات مقفولة والملف مفيهوش كود: نولّد الكود من البلوكات بدل محرّر فاضي
        if (string.IsNullOrWhiteSpace(text) && _blocksLocked)
            text = string.Join("\n", SketchBody(ExportCurrent())) + "\n";
        // With no text, the page drops back to block mode and clears all code state.
        if (string.IsNullOrWhiteSpace(text))
        {
            _codeText = ""; _codeTextBlocksSig = null; _lastParse = null;
            if (_codeMode) { _codeMode = false; ApplyCodeModeVisuals(); }
            return;
        }
        _codeText = text;
        // Storing the current blocks' signature means a later switch into code mode keeps this
        // text rather than regenerating it, until the blocks change.
        _codeTextBlocksSig = BlocksSig(); // البلوكات الحالية هي اللي اتحمّلت مع هذا الملف
        _codeMode = true;
        _textLastParsed = text; // اللي اتحمّل مش مستنّي يتفسّر
        SetEditorText(text);
        _lastParse = ParseNow(text);
        ShowParseStatus();
        ApplyCodeModeVisuals(); // درج الكود لازم يتفتح لوحده
    }

    #endregion Extracted code
}
