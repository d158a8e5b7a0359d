/*
 * Loads the saved enclosure project, or a fresh one, and sends it as a JSON "load" spec to a
 * hybrid web view that draws it. JSON messages coming back from the view (picks, part and body
 * moves, design issues, exports, delete key, errors) update the model and the side panel on the
 * main thread. Outgoing messages are dropped until the view reports "ready", so the load path and
 * the ready handler share _ready and _spreadDone to make sure the project reaches the view and is
 * spread at most once. Edits from the view trigger a debounced save, and the page also saves when
 * it disappears.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models.Structures;
using CylaRex.Services;
using Microsoft.Maui.Controls.Shapes;

namespace CylaRex.Views;

// شاشة باني المشاريع 3D: هيكل الجهاز بضغطة واحدة.
// شاشة واحدة فيها العرض + الصندوق + شريط الأجزاء + لوحة التعديل.
public partial class Builder3DLabPage : ContentPage
{
    /// <summary>
    /// Stays null until LoadProjectAsync finishes, so every use checks for null first.
    /// </summary>
    EnclosureProject _project;
    readonly bool _spreadOnLoad;
    /// <summary>
    /// _ready turns true only on the view's "ready" message, and Send drops everything before that.
    /// </summary>
    bool _ready, _lidOpen, _exploded, _demo, _blinkOn;
    // أثناء ضبط المنزلقات بالكود لازم يوقف الإرسال، وإلا كل تحديث
    // للعرض هيرجع يغيّر المنزلقات ويدخل في حلقة.
    bool _suppressSliders;
    bool _landscape;
    /// <summary>
    /// True once a load has actually reached the view; the ready handler reads it to decide whether
    /// parts still need spreading.
    /// </summary>
    bool _spreadDone;
    string _selectedId;
    // الجسم اللي محدّد حالياً (والأجزاء اللي عليه).
    string _selectedBodyId;
    /// <summary>
    /// Null means no tab row is open; SelectTab toggles between a key and null.
    /// </summary>
    string _openTab = "body";
    int _robotHolesSkipped;
    // مشاكل التصميم اللي بيبعتها العرض.
    List<JsonElement> _issues = new();
    IDispatcherTimer _blink, _resizeDebounce, _saveDebounce;
    // رموز الخامات والألوان والتبويبات.
    readonly Dictionary<string, Border> _materialChips = new(), _colorChips = new(), _tabs = new();
    // أدوات الشريط — كل واحدة زر يفتح لوحتها.
    readonly Dictionary<string, (Label Glyph, Label Text)> _tools = new();
    Border _sketchCreate, _bodyDeleteTile;

    PointF _dragStart;
    bool _isPickingPhoto;
    List<double[]> _sketchResult;
    ProjectBridge _bridge;
    IDispatcherTimer _poll;
    bool _pickOpen = true;
    string _sketchTool = "free";
    readonly List<PointF> _linePts = new();
    readonly Dictionary<string, Border> _toolChips = new();
    // كل شكل اترسم، مقفول ولا مفتوح.
    readonly List<(List<PointF> Pts, bool Closed)> _shapes = new();
    // إظهار/إخفاء رموز الخانات.
    bool _labelsOn = true;
    // اخر قيمة اترسلت لكل خانة.
    readonly Dictionary<string, (bool On, float Level)> _sent = new();
    readonly CylaRex.Canvas.Project.SketchDrawable _sketch = new();

    /// <summary>
    /// Looked up again on each read, so it is null when nothing is picked, the id no longer exists,
    /// or the project is not loaded yet.
    /// </summary>
    EnclosurePart Selected => _project?.Parts.FirstOrDefault(p => p.Id == _selectedId);

    /// <summary>
    /// Falls back to the first body when the selected id matches none (for example after that body
    /// was deleted). It is null only with no project or no bodies.
    /// </summary>
    EnclosureBody CurrentBody =>
        _project?.Bodies.FirstOrDefault(b => b.Id == _selectedBodyId) ?? _project?.Bodies.FirstOrDefault();

    string BodyName(EnclosureBody b)
    {
        // IndexOf plus one gives a 1-based number: the third body becomes 3, shown as the kind
        // name followed by that digit.
        var n = _project!.Bodies.IndexOf(b) + 1;
        var kind = b.Kind == "cylinder" ? "أسطوانة"
            : b.Kind == "profile" ? "شكل"
            : "صندوق";
        // بأرقام عربية مش لاتينية.
        return kind + " " + Theme.Digits(n);
    }

    /// <summary>
    /// The parameterless form opens the project without spreading parts.
    /// </summary>
    public Builder3DLabPage() : this(false) { }

    public Builder3DLabPage(bool spreadPartsOnLoad)
    {
        _spreadOnLoad = spreadPartsOnLoad;
        InitializeComponent();
        StatsLbl.IsVisible = false;   // التشخيص بتاع الهندسة، مش بتاع الساحر.

        BuildTabs();
        BuildMaterialChips();
        BuildBodiesTab();
        BuildPalette();
        BuildTools();
        BuildSketchUi();
        SizeChanged += (_, _) => ApplyOrientation();
        // Not awaited, so the constructor returns while the project is still loading.
        LoadProjectAsync();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!SubscriptionService.Instance.CanUseProjectBuilder())
        {
            await SubscriptionService.Instance.ShowUpgradePromptAsync(
                Navigation, "باني المشاريع 3D");
            // Pops only if this page is still on top, so a page pushed by the upgrade prompt is
            // not the one removed.
            if (Navigation.NavigationStack.LastOrDefault() == (Page)this)
                await Navigation.PopAsync();
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _blink?.Stop();
        // A running demo is switched off in the view too, so it does not keep going after the page
        // is gone.
        if (_demo) { _demo = false; StopRun(); PaintRunButton(); Send(new JsonObject { ["cmd"]="demo", ["on"]=false }); }
        if (_project != null) _ = EnclosureStore.SaveAsync(_project);
    }

    async void OnBackTapped(object? s, TappedEventArgs e) =>
        await Navigation.PopAsync();

    async Task LoadProjectAsync()
    {
        // A missing saved project falls back to a new one, and migration runs before it becomes
        // visible to the handlers.
        var p = await EnclosureStore.LoadAsync() ?? EnclosureKit.NewProject();
        p.Migrate();
        _project = p;

        // ضبط الأدوات وإرسال المشروع للعرض في أول دورة تالية على الخيط الرئيسي.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            SyncBodyControls();
            SendProject(resolve: _spreadOnLoad);
            // If the view was not ready, Send dropped the load; leaving _spreadDone false lets the
            // ready handler resend it with spreading still pending.
            _spreadDone = _ready;
            RefreshCodeTool();
        });
    }

    // لوحة العرض: جنب الرسمة في الشاشة العريضة، تحت الرسمة في الشاشة الطولية.
    void ApplyOrientation()
    {
        // Desktop is never treated as wide, so it always uses the stacked layout; Width > 0 skips
        // the zero size seen before the first layout pass.
        var wide = Width > Height && Width > 0 && DeviceInfo.Idiom != DeviceIdiom.Desktop;
        // Rebuilding the layout on every size change is skipped unless the orientation flipped,
        // though the panel size still follows the window; the width check forces the first layout to run.
        if (wide == _landscape && PanelScroll.Width > 0)
        {
            // A width of 800 gives 288; a width of 600 gives 216, which is raised to 260.
            if (wide) PanelScroll.WidthRequest = Math.Clamp(Width * 0.36, 260, 340);
            else PanelScroll.MaximumHeightRequest = Math.Max(150, Height * 0.34);
            return;
        }
        _landscape = wide;

        if (wide)
        {
            Grid.SetRow(PanelScroll, 1);
            Grid.SetColumn(PanelScroll, 1); Grid.SetColumnSpan(PanelScroll, 1);
            PanelScroll.WidthRequest = Math.Clamp(Width * 0.36, 260, 340);
            PanelScroll.MaximumHeightRequest = double.PositiveInfinity;
        }
        else
        {
            Grid.SetRow(PanelScroll, 2);
            Grid.SetColumn(PanelScroll, 0); Grid.SetColumnSpan(PanelScroll, 2);
            // -1 clears the fixed width so the panel spans both columns.
            PanelScroll.WidthRequest = -1;
            PanelScroll.MaximumHeightRequest = Math.Max(150, Height * 0.34);
        }

        // المنزلقات: ثلث لكل واحد على الديسكتوب، صف كامل غير كده.
        var three = DeviceInfo.Idiom == DeviceIdiom.Desktop && !wide;
        foreach (var r in new View[] { WRow, DRow, HRow })
        {
            // With a relative basis of 0.3333 the three rows share one line; with a basis of 1
            // each takes a full line.
            FlexLayout.SetBasis(r, new Microsoft.Maui.Layouts.FlexBasis(three ? 0.3333f : 1f, true));
            r.Margin = three ? new Thickness(0, 0, 14, 0) : new Thickness(0);
        }
    }

    // ------------------------------------------------------- جسر الرسمة -----

    void Send(JsonObject msg)
    {
        // Messages sent before the view is ready are lost rather than queued.
        if (!_ready) return;
        Web.SendRawMessage(msg.ToJsonString());
    }

    void SendProject(string? placeId = null, string? placeBodyId = null, bool resolve = false)
    {
        if (_project == null) return;
        var spec = EnclosureKit.ToSpec(_project, placeId, placeBodyId, resolve);
        Send(new JsonObject { ["cmd"] = "load", ["spec"] = spec });
        ShowIssues();
    }

    // ------------------------------------------------------- الرسائل واردة -----

    void OnRawMessage(object? s, HybridWebViewRawMessageReceivedEventArgs e)
    {
        var raw = e.Message; if (string.IsNullOrEmpty(raw)) return;
        // Handling is moved to the main thread because every case touches UI or the shared model.
        MainThread.BeginInvokeOnMainThread(() => HandleMessage(raw));
    }

    /// <summary>
    /// Returns null when the property is missing or is not a string, so callers can use ??
    /// fallbacks.
    /// </summary>
    static string Str(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    void HandleMessage(string raw)
    {
        JsonElement m;
        // Malformed JSON is ignored. Clone is needed because the document is disposed when the
        // using scope ends.
        try { using var doc = JsonDocument.Parse(raw); m = doc.RootElement.Clone(); } catch { return; }
        switch (m.GetProperty("type").GetString())
        {
            case "ready":
                _ready = true;
                // Sends without resolve once the first load has reached the view, so part positions
                // arrive exactly as saved; only the constructor flag asks for spreading on the first load.
                SendProject(resolve: _spreadOnLoad && !_spreadDone);   // refine=false: المواضع من الملف كما هي
                _spreadDone = _project != null;
                break;

            case "stats":
                // The label shows frames per second, pixel ratio and GPU name, and turns amber
                // below 30 FPS.
                var f = m.GetProperty("fps").GetInt32();
                StatsLbl.Text = $"{f} FPS · {m.GetProperty("dpr").GetDouble():0.##}x\n{Str(m, "gpu")}";
                StatsLbl.TextColor = f >= 30 ? Theme.Led : Theme.Amber;
                break;

            case "pick":
                // A button pick is forwarded to the bridge, and the code below still updates the
                // selection from the same message.
                if (_bridge != null && Str(m, "kind") == "button")
                {
                    var bid = Str(m, "id");
                    if (bid != null) PressAsync(bid);
                }
                // قطعة → تحديد القطعة والجسم بتاعها.
                // فراغ أو جسم → يرجع لتحديد الجسم.
                _selectedId = Str(m, "id");
                if (_selectedId != null)
                {
                    // If the picked id matches no part, the previous body stays selected.
                    _selectedBodyId = Selected?.Body ?? _selectedBodyId;
                }
                else if (Str(m, "body") is { } bodyId)
                {
                    _selectedBodyId = bodyId;
                }
                // True only for an empty-part pick that named a body, meaning a body was selected
                // on its own.
                ShowPick(_selectedId == null && Str(m, "body") != null);
                SyncBodyControls();
                break;

            case "moved":
                var p = _project?.Parts.FirstOrDefault(x => x.Id == Str(m, "id"));
                if (p == null) break;
                // Body and face keep their old values when the message omits them; u and v must be
                // present.
                p.Body = Str(m, "body") ?? p.Body;
                p.Face = Str(m, "face") ?? p.Face;
                p.U = m.GetProperty("u").GetDouble();
                p.V = m.GetProperty("v").GetDouble();
                // Drags send many "moved" messages, so saving is debounced instead of writing on
                // each one.
                ScheduleSave();
                break;

            case "bodyMoved":
                var b = _project?.Bodies.FirstOrDefault(bb => bb.Id == Str(m, "id"));
                if (b == null) break;
                b.X = m.GetProperty("x").GetDouble();
                b.Y = m.GetProperty("y").GetDouble();
                b.Z = m.GetProperty("z").GetDouble();
                ScheduleSave();
                break;

            case "robotHolesSkipped":
                _robotHolesSkipped = m.GetProperty("count").GetInt32();
                break;

            case "issues":
                // Replaces the whole list instead of merging it, so each message is the full
                // current set.
                _issues = m.GetProperty("items").EnumerateArray().ToList();
                ShowIssues();
                break;

            case "export":
                // roundPrint counts as false when the property is absent.
                _ = ShareExportAsync(Str(m, "svg"), Str(m, "stl"),
                    m.TryGetProperty("roundPrint", out var rp) && rp.GetBoolean(), Str(m, "robotStl"));
                break;

            case "traced":
                OnTraced(m);
                break;

            case "deleteKey":
                // While the sketch overlay is open the key is ignored. Otherwise a selected part
                // is deleted first, and a body only when the pick card is showing and removal is
                // allowed.
                if (SketchOverlay.IsVisible) break;
                if (Selected != null) { OnDeletePart(); break; }
                if (!PickCard.IsVisible) break;
                var body = CurrentBody;
                if (body != null && _project != null && EnclosureKit.CanRemoveBody(_project, body))
                    OnDeleteBody(body);
                break;

            case "svgBlocked":
                DisplayAlertAsync("صلّح المشروع الأول",
                    "فيه مكوّنات راكبة على بعض أو أكبر من مكانها — الفتحات هتبوّظ القطع لو اتقصّت أو اتطبعت كده.", "تمام");
                break;

            case "error":
                ErrorLbl.Text = Str(m, "message");
                ErrorLbl.IsVisible = true;
                break;
        }
    }

    void ScheduleSave()
    {
        // The timer is created once, on first use, and reused afterwards.
        if (_saveDebounce == null)
        {
            _saveDebounce = Dispatcher.CreateTimer();
            _saveDebounce.Interval = TimeSpan.FromMilliseconds(600);
            _saveDebounce.IsRepeating = false;
            _saveDebounce.Tick += (_, _) => { if (_project != null) _ = EnclosureStore.SaveAsync(_project); };
        }
        // Restarting on each call means a burst of moves ends in a single save 600 ms after the
        // last one.
        _saveDebounce.Stop(); _saveDebounce.Start();
    }

    // --------------------------------------------------------- شارات -------

    void BuildTabs()
    {
        // These keys must match the values RefreshTabs compares _openTab with.
        var its = new (string Key, string Glyph, string Text)[]
        {
            ("body",   "\uF546", "الجسم"),
            ("bodies", "\uF1B2", "أضف جسم"),
            ("parts",  "\uF067", "المكوّنات"),
        };
        foreach (var (key, glyph, text) in its)
        {
            var chip = Chip(glyph, text, () => SelectTab(key));
            chip.Margin = new Thickness(0, 0, 8, 6);
            _tabs[key] = chip;
            TabHost.Add(chip);
        }
        RefreshTabs();
    }

    void SelectTab(string key)
    {
        // With "body" open, tapping "body" closes all rows, while tapping "parts" switches to
        // parts.
        _openTab = _openTab == key ? null : key;   // توجل: اضغط تاني يقفل الصف
        RefreshTabs();
    }

    void RefreshTabs()
    {
        BodyTab.IsVisible = _openTab == "body";
        BodiesTab.IsVisible = _openTab == "bodies";
        PartsTab.IsVisible = _openTab == "parts";
        // Paints each chip on or off, so exactly the open tab is highlighted, or none when
        // _openTab is null.
        foreach (var (key, chip) in _tabs) PaintChip(chip, key == _openTab);
    }

    // شارة: رمز اختياري + نص، والضغط عليها ينفّذ onTap.
    Border Chip(string? glyph, string text, Action onTap)
    {
        var row = new HorizontalStackLayout { Spacing = 6 };
        // The glyph label is added only when a glyph is given, so text-only chips have a single
        // label.
        if (glyph != null) row.Add(new Label { Text = glyph, FontFamily = "FA", FontSize = 12, VerticalOptions = LayoutOptions.Center });
        row.Add(new Label { Text = text, FontSize = 13, FontFamily = "TajawalBold", VerticalOptions = LayoutOptions.Center });
        var chip = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            StrokeThickness = 1,
            Padding = new Thickness(12, 6),
            Content = row,
            GestureRecognizers = { new TapGestureRecognizer { Command = new Command(onTap) } },
        };
        AddPressStates(chip);
        return chip;
    }

    static void PaintChip(Border chip, bool on)
    {
        chip.BackgroundColor = on ? Theme.CopperSoft : Theme.BoardRaised;
        chip.Stroke = on ? Theme.Copper : Theme.TraceLine;
        if (chip.Content is HorizontalStackLayout row)
            foreach (var l in row.Children.OfType<Label>()) l.TextColor = on ? Theme.Copper : Theme.SilkscreenDim;
    }

}
