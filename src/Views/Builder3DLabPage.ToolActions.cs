/*
 * Handles the page's tool actions: it builds tappable tile cards, flips scene flags and sends each
 * change to the 3D scene as a JSON command through Send, starts a new project or opens the code
 * editor, and runs the project's code. A run creates a ProjectBridge, builds input controls for
 * it, and polls its outputs on a 60 ms timer, sending only outputs that changed. The run state
 * lives in _demo, _bridge, _poll, _blink and _sent, and StopRun tears all of it down. Export
 * writes the given payloads to the cache directory and hands them to the system share sheet.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Engine;
using CylaRex.Models.Structures;
using System.Text.Json;
using System.Text.Json.Nodes;
using Path = System.IO.Path;

namespace CylaRex.Views;

public partial class Builder3DLabPage : ContentPage
{
    (Border Card, Label Glyph, Label Text) Tile(string glyph, string text,
        Microsoft.Maui.Graphics.Color accent, Microsoft.Maui.Graphics.Color soft, Action onTap)
    {
        // الدواية داخل دايرة لونها واضح — من غير كده بتضيع على الورق الأبيض.
        var g = new Label { Text = glyph, FontFamily = "FA", FontSize = 14,
            TextColor = accent,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center };
        var t = new Label { Text = text, FontSize = 13, FontFamily = "TajawalBold", TextColor = Theme.Silkscreen, VerticalOptions = LayoutOptions.Center };
        // كرت مستقل.
        var card = new Border {
            Style = (Style)Application.Current.Resources["Surface"],
            Padding = new Thickness(6, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = new HorizontalStackLayout {
                Spacing = 8,
                Children = {
                    // الدايرة صغيرة — والدواية اللي فيها هي اللي بتاخد اللون، والدايرة نفسها
                    // فاتحة أوي عشان تطلع الدواية.
                    new Border { WidthRequest = 28, HeightRequest = 28, StrokeThickness = 0,
                        StrokeShape = new RoundRectangle { CornerRadius = 8 },
                        BackgroundColor = soft,
                        Content = g },
                    t } } };
        // The Command wraps the Action, so a tap anywhere on the card runs onTap.
        card.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(onTap) });
        // With shrink at 0, the card keeps its natural width in a wrapping FlexLayout and moves to
        // the next line instead of being squeezed.
        Microsoft.Maui.Controls.FlexLayout.SetShrink(card, 0f);
        // The labels are returned along with the card so handlers such as OnLid can rewrite the
        // caption later through _tools.
        return (card, g, t);
    }

    // الضغط ليه ردّ فعله قبل أي كود — الكرت بيصغر شوية وبيخفف لمّا تضغط، زي
    // زرار حقيقي.
    static void AddPressStates(Border b)
    {
        // Normal has no setters, so leaving PointerOver or Pressed puts opacity and scale back to
        // their defaults.
        var group = new VisualStateGroup { Name = "CommonStates" };
        group.States.Add(new VisualState { Name = "Normal" });
        var over = new VisualState { Name = "PointerOver" };
        over.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.85 });
        group.States.Add(over);
        var pressed = new VisualState { Name = "Pressed" };
        pressed.Setters.Add(new Setter { Property = VisualElement.ScaleProperty, Value = 0.96 });
        group.States.Add(pressed);
        VisualStateManager.SetVisualStateGroups(b, new VisualStateGroupList { group });
    }

    void OnLid()
    {
        // Each toggle flips its flag first, so the caption offers the opposite action and the
        // command carries the new state.
        _lidOpen = !_lidOpen;
        _tools["lid"].Text.Text = _lidOpen ? "اقفل الغطا" : "افتح الغطا";
        Send(new JsonObject { ["cmd"] = "lid", ["open"] = _lidOpen });
    }

    void OnLabels()
    {
        _labelsOn = !_labelsOn;
        _tools["labels"].Text.Text = _labelsOn ? "اخفي البطاقات" : "اظهر البطاقات";
        Send(new JsonObject { ["cmd"] = "labels", ["on"] = _labelsOn });
    }

    void OnExplode()
    {
        _exploded = !_exploded;
        _tools["explode"].Text.Text = _exploded ? "جمّع" : "فكّك";
        Send(new JsonObject { ["cmd"] = "explode", ["on"] = _exploded });
    }

    async void OnNewProject()
    {
        // With no project loaded, the tap does nothing and no confirmation is shown.
        if (_project == null) return;
        bool ok = await DisplayAlertAsync("مشروع جديد", "هتبدأ من الأول بصندوق فيه أردوينو وبريدبورد وبطارية. المشروع الحالي هيتمسح.", "ابدأ", "إلغاء");
        if (!ok) return;
        // Stop any running demo or code run first, so no bridge or timer keeps driving the scene.
        if (_demo) OnDemo();
        _project = EnclosureKit.NewProject();
        // The old selection ids point at parts of the discarded project, so they are cleared and
        // the pick card is hidden.
        _selectedId = null; _selectedBodyId = null;
        PickCard.IsVisible = false;
        SyncBodyControls();
        SendProject();
        ScheduleSave();
    }

    async void OnWriteCode()
    {
        if (_project == null) return;
        if (_demo) OnDemo();
        // Only the proj element of the tuple that Build returns is passed to the simulation page.
        var proj = EnclosureCircuit.Build(_project).proj;
        // The callback writes into p, the project that was open when the editor launched, even if
        // _project has been replaced since.
        var p = _project;
        await Navigation.PushAsync(new SimulationPage2(proj, "كود «" + p.Name + "»",
            (blocks, elseAdded) =>
            {
                // الكود بقى جزء من المشروع — بيتحفظ معاه، وبيرجع أول ما تفتح الأداة.
                p.CodeBlocks = blocks; p.ElseAdded = elseAdded;
                ScheduleSave();
                // The caption update is posted to the main thread because the callback is not
                // guaranteed to run on it.
                MainThread.BeginInvokeOnMainThread(() => RefreshCodeTool());
            }));
    }

    void RefreshCodeTool()
    {
        // A project holding only a WhenRun block counts as having no code, and a null project
        // gives false through == true.
        bool has = _project?.CodeBlocks.Any(b => b.BlockType != CodeBlockType.WhenRun) == true;
        if (_tools.TryGetValue("code", out var c))
            c.Text.Text = has ? "عدّل الكود" : "اكتب الكود";
    }

    async void OnDemo()
    {
        if (_project == null) return;
        _demo = !_demo;
        PaintRunButton();
        Send(new JsonObject { ["cmd"] = "demo", ["on"] = _demo });
        // Turning the run off tears everything down and skips the start path.
        if (!_demo) { StopRun(); return; }
        if (!_project.CodeBlocks.Any(b => b.BlockType != CodeBlockType.WhenRun))
        {
            // من غير كود — بس بيلمع على كل خرج كأنه كود موجود.
            ShowRunHint("مفيش كود لسه — ده تشغيل تجريبي. دوس «اكتب الكود» عشان تبرمج مشروعك.");
            (_blink ??= CreateBlink()).Start();
            return;
        }
        // Each run gets a fresh bridge, and _sent is cleared so the first poll sends every output,
        // not just changes.
        _bridge = new ProjectBridge(_project);
        BuildRunInputs();
        _sent.Clear();
        // The poll timer and its Tick handler are created only once, so restarting a run never
        // attaches a second handler.
        if (_poll == null)
        {
            _poll = Dispatcher.CreateTimer();
            _poll.Interval = TimeSpan.FromMilliseconds(60);
            _poll.Tick += (_, _) => PushOutputs();
        }
        _poll.Start();
        // Checking the local copy against _bridge after the await drops a finished run that was
        // stopped (_bridge null) or replaced by a newer run, so it shows no stale hint.
        var bridge = _bridge;
        await bridge.RunAsync();
        // كل الأكواد بترجع في الآخر — ده الشعور اللي بيربكهم: "ليه ما اشتغلش؟".
        // نرسل الحالة النهائية زي ما هي، ونقول ليه.
        if (ReferenceEquals(_bridge, bridge) && _demo)
        {
            // A last push catches output changes made after the final 60 ms tick.
            PushOutputs();
            ShowRunHint("الكود خلص. لو عايزه يفضل شغال حطّه جوّه «كرر للأبد».");
        }
    }

    void OnFloatRun(object sender, TappedEventArgs e) => OnDemo();

    void PaintRunButton()
    {
        FloatRunGlyph.Text = _demo ? "\uF04D" : "\uF04B";         // stop / play
        FloatRunGlyph.TextColor = _demo ? Theme.Copper : Theme.Led;
        FloatRun.Stroke = _demo ? Theme.Copper : Theme.Led;
        FloatRun.BackgroundColor = _demo ? Theme.CopperSoft : Theme.LedSoft;
    }

    IDispatcherTimer CreateBlink()
    {
        var t = Dispatcher.CreateTimer();
        t.Interval = TimeSpan.FromMilliseconds(500);
        // Each 500 ms tick flips every output part, so one full on-off cycle takes one second.
        t.Tick += (_, _) => { _blinkOn = !_blinkOn; SetOutputs(_blinkOn); };
        return t;
    }

    void StopRun()
    {
        // Nulling _bridge makes PushOutputs a no-op and marks any awaiting OnDemo run as stale.
        _blink?.Stop(); _blinkOn = false; _poll?.Stop();
        _bridge?.Stop(); _bridge = null;
        RunInputs.IsVisible = false; RunInputs.Clear();
        SetOutputs(false);
    }

    void PushOutputs()
    {
        if (_bridge == null) return;
        foreach (var (id, s) in _bridge.ReadOutputs(true))
        {
            // Compared with the last sent state, not the last read: with 0.50 sent, a reading of
            // 0.51 is skipped but 0.53 is sent, so slow drift still goes out once it crosses 0.02.
            if (_sent.TryGetValue(id, out var prev) && prev.On == s.On &&
                Math.Abs(prev.Level - s.Level) < 0.02f) continue;
            _sent[id] = s;
            Send(new JsonObject { ["cmd"] = "state", ["id"] = id, ["on"] = s.On, ["level"] = s.Level });
        }
    }

    void ShowRunHint(string text)
    {
        RunInputs.Clear();
        RunInputs.Add(new Label { Text = text, Style = (Style)Application.Current.Resources["BodyText"],
            FontSize = 12, TextColor = Theme.SilkscreenDim });
        RunInputs.IsVisible = true;
    }

    // أدوات التشغيل بقت دلايل فوق نفس الشاشة — بدل الشاشة البيضا بالعناوين.
    // الزر والكرت تحت مباشرة والحقل المنزلق شريط أفقي واحد (المسافة قليلة).
    void BuildRunInputs()
    {
        // Returns with an empty panel when there is no project or bridge.
        RunInputs.Clear();
        if (_project == null || _bridge == null) return;
        RunInputs.Add(new Label { Text = "INPUTS", Style = (Style)Application.Current.Resources["SilkLabel"] });
        // الحقول الجانبية بالتساوي، والحقل المنزلق شريط كامل تحتها.
        var side = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
        foreach (var part in _project.Parts)
        {
            switch (part.Type)
            {
                case "button":
                    var (card, _g, _t) = Tile("\uF25A", "اضغط الزرار " + part.Pins["SIG"],
                        Theme.Led, Theme.LedSoft, async () => await PressAsync(part.Id));
                    side.Add(card);
                    break;
                case "ultrasonic":
                    var lbl = new Label { Style = (Style)Application.Current.Resources["BodyText"],
                        FontSize = 12, VerticalOptions = LayoutOptions.Center, WidthRequest = 120 };
                    var sld = new Slider { Minimum = 2, Maximum = 200, Value = 200,
                        MinimumTrackColor = Theme.Led, ThumbColor = Theme.Led };
                    sld.ValueChanged += (_, e) => { _bridge.SetDistance(part.Id, (int)e.NewValue); lbl.Text = "مسافة الصدى: " + Theme.Digits((long)e.NewValue) + " سم"; };
                    // ValueChanged does not fire for the starting value, so the bridge and label
                    // are set to 200 cm by hand.
                    _bridge.SetDistance(part.Id, 200); lbl.Text = "مسافة الصدى: " + Theme.Digits(200L) + " سم";
                    var row = new Microsoft.Maui.Controls.Grid { ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
                    row.Add(lbl, 0, 0);
                    row.Add(sld, 1, 0);
                    RunInputs.Add(row);
                    break;
            }
        }
        if (side.Children.Count > 0) RunInputs.Add(side);
        // The INPUTS header is always the first child, so the panel shows only if at least one
        // slider row or the button row was added.
        RunInputs.IsVisible = RunInputs.Children.Count > 1;
    }

    // زرار الرقابة بيضغط عشان الأردوينو — الضغط اللي جوّه الواجهة ميفرقش.
    async Task PressAsync(string id)
    {
        // A press holds the button for 1200 ms in both the bridge and the scene, then releases it.
        // The ?. guards against a run stopped during the delay.
        _bridge?.SetButton(id, true);
        Send(new JsonObject { ["cmd"] = "state", ["id"] = id, ["on"] = true });
        await Task.Delay(1200);
        _bridge?.SetButton(id, false);
        Send(new JsonObject { ["cmd"] = "state", ["id"] = id, ["on"] = false });
    }

    void SetOutputs(bool on)
    {
        // With no project, the loop runs over an empty list, and only led, buzzer, motor and servo
        // parts are switched.
        foreach (var part in _project?.Parts ?? new())
            if (part.Type is "led" or "buzzer" or "motor" or "servo")
                Send(new JsonObject { ["cmd"] = "state", ["id"] = part.Id, ["on"] = on });
    }

    // المشاركات بقت ليزر و3D في آن واحد — واحد للتقطيع وواحد للطباعة. الخطأ بيفضل
    // جوّه الصفحة.
    async Task ShareExportAsync(string? svg, string? stlBase64, bool roundPrint,
        string? robotStlBase64 = null)
    {
        try
        {
            var files = new List<Microsoft.Maui.ApplicationModel.DataTransfer.ShareFile>();
            if (svg != null)
            {
                // Fixed file names mean each export overwrites the previous one in the cache.
                string path = Path.Combine(FileSystem.CacheDirectory, "ardsim_laser_cut.svg");
                await File.WriteAllTextAsync(path, svg);
                files.Add(new(path, "image/svg+xml"));
            }
            if (stlBase64 != null)
            {
                string path = Path.Combine(FileSystem.CacheDirectory, "ardsim_3d_print.stl");
                // Invalid base64 throws here and ends in the error alert below.
                await File.WriteAllBytesAsync(path, Convert.FromBase64String(stlBase64));
                files.Add(new(path, "model/stl"));
            }
            if (robotStlBase64 != null)
            {
                string path = Path.Combine(FileSystem.CacheDirectory, "ardsim_robot_parts.stl");
                await File.WriteAllBytesAsync(path, Convert.FromBase64String(robotStlBase64));
                files.Add(new(path, "model/stl"));
            }
            // Returning here leaves _robotHolesSkipped unchanged, so the count carries over to the
            // next export.
            if (files.Count == 0) return;

            // Read and reset together, so the skipped-hole warning appears once per export and
            // only when robot parts are included.
            int skipped = _robotHolesSkipped;
            _robotHolesSkipped = 0;
            if (robotStlBase64 != null && skipped > 0)
                await DisplayAlertAsync("ملاحظة قبل الطباعة",
                    "فيه " + Theme.Digits((long)skipped) + " فتحة على حرف الصدر المطبوع (قريبة من الجنب أو الرقبة أو الوسط) ماتنفعش تتعمل في القشرة المدوّرة — حرّك القطعة دي لنص الوش، أو اخرمها بإيدك بعد الطباعة.",
                    "تمام");
            if (roundPrint)
                await DisplayAlertAsync("ملاحظة قبل الطباعة", "الأسطوانة المطبوعة بتطلع من غير فتحات المكوّنات اللي على حيطتها الدايرية — اخرمها بعد الطباعة بالمقاسات اللي في المشروع.", "تمام");

            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(new Microsoft.Maui.ApplicationModel.DataTransfer.ShareMultipleFilesRequest
            {
                Title = files.Count > 1 ? "ملفات تصنيع المشروع (ليزر + طباعة 3D)" : "ملف تصنيع المشروع",
                Files = files
            });
        }
        catch (Exception ex)
        {
            // Any failure, whether writing, decoding or sharing, ends as an alert with the
            // exception message instead of leaving the page.
            await DisplayAlertAsync("تعذّر التصدير", ex.Message, "تمام");
        }
    }
}
