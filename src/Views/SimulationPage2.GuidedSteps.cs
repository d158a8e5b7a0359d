/*
 * Runs a guided review on the simulation page. It builds a list of steps from a tally of component
 * types: add each type, wire it like the reference, and finally write the code. It records how the
 * reference circuit on the canvas is wired and adds a banner row to the page grid. It then checks
 * the learner's work one step at a time, with the mascot speaking feedback. Wiring checks follow
 * connections through resistors and breadboards to the pins they actually reach, then compare
 * those pins by exact name or by pin class. InjectGuidedBanner must run before ShowGuidedStep,
 * OnGuidedCheck or OnGuidedNext, because those dereference the banner fields with the
 * null-forgiving operator.
 */
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    /// <summary>
    /// Each non-Arduino type adds a component step and a wiring step, and one code step closes the
    /// list. For example, {"ArduinoComponent":1, "Led":2} yields three steps: add 2 LEDs, wire
    /// them, write code.
    /// </summary>
    private List<GuidedStep> BuildSuggestedGuidedSteps(Dictionary<string, int> comps)
    {
        var steps = new List<GuidedStep>();
        foreach (var (type, count) in comps)
        {
            // The board itself gets no step, and its count is ignored.
            if (type == "ArduinoComponent") continue;
            string n = FriendlyName(type);
            steps.Add(new GuidedStep { Kind = "component", Target = type, Count = count,
                Instruction = count > 1 ? $"أضف {count}× {n} على اللوحة" : "أضف " + n + " على اللوحة" });
            // The wiring is captured now, from whatever is on the canvas at call time. If no
            // component of this type is present the dictionary is empty, and WiringMatches then
            // passes the step automatically.
            var wiring = CaptureReferenceWiring(type);
            steps.Add(new GuidedStep { Kind = "wiring", Target = type, Count = count, ExpectedWiring = wiring,
                Instruction = count > 1 ? "وصّل كل " + n + " زي الحل الصحيح" : "وصّل " + n + " زي الحل الصحيح" });
        }
        steps.Add(new GuidedStep { Kind = "code", Instruction = "اكتب كود التحدي وشغّله" });
        return steps;
    }

    /// <summary>
    /// Order matters: PWM is tested before digital, so a name in both sets counts as "pwm". Any
    /// name starting with "GND" counts as ground. An empty string means the name has no class.
    /// </summary>
    private static string PinClassOf(string name)
        => Models.Components.ArduinoUno.PwmPinNames.Contains(name) ? "pwm"
         : Models.Components.ArduinoUno.DigitalPinNames.Contains(name) ? "digital"
         : Models.Components.ArduinoUno.NanoAnalogPinNames.Contains(name) ? "analog"
         : name.StartsWith("GND") ? "ground"
         : name == "5V" || name == "3.3V" || name == "VIN" || name == "IOREF" ? "power"
         : "";

    /// <summary>
    /// Breadth-first walk from start over pin connections. Resistors are treated as transparent:
    /// reaching one leg continues from the other leg. Breadboard pins are expanded further. Any
    /// other pin is a terminal endpoint, collected but not walked past. For example, LED anode →
    /// resistor PinA, resistor PinB → board pin 9 gives [pin 9]. The start pin is never in the
    /// result.
    /// </summary>
    private List<Pin> EffectiveEndpoints(Pin start)
    {
        var pinOwner = new Dictionary<Pin, Component>();
        // The owner map is rebuilt on every call, so the walk reflects the engine's current
        // components.
        foreach (var c in _engine.Components) foreach (var p in c.Pins) pinOwner[p] = c;
        var visited = new HashSet<Pin> { start };
        var queue = new Queue<Pin>();
        var result = new List<Pin>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var p = queue.Dequeue();
            foreach (var conn in p.Connections)
            {
                var other = conn.SourcePin == p ? conn.TargetPin : conn.SourcePin;
                // A pin already seen is skipped, which stops cycles and keeps each endpoint from
                // appearing twice.
                if (!visited.Add(other)) continue;
                var owner = pinOwner.GetValueOrDefault(other);
                if (owner is Models.Components.Resistor r)
                {
                    // The far leg continues the walk. The near leg is also queued so that other
                    // wires on that same leg are followed.
                    var through = r.PinA == other ? r.PinB : r.PinA;
                    if (visited.Add(through)) queue.Enqueue(through);
                    queue.Enqueue(other);
                    continue;
                }
                // Breadboard pins are not endpoints; queuing them follows whatever connects onward
                // from them.
                if (owner is Models.Components.MiniBreadboard)
                {
                    queue.Enqueue(other);
                    continue;
                }
                // The walk stops here, so wires beyond this component's pin are not followed.
                result.Add(other);
            }
        }
        return result;
    }

    /// <summary>
    /// Maps each named pin of the first canvas component of this type to one pin it effectively
    /// reaches. The engine component is the one whose pins include any canvas pin's model pin. If a
    /// pin name repeats, only its first occurrence is kept. Pins that reach nothing are left out.
    /// </summary>
    private Dictionary<string, string> CaptureReferenceWiring(string typeName)
    {
        var wiring = new Dictionary<string, string>();
        var canvasComp = _controller.Components.FirstOrDefault(c => c.GetType().Name == typeName);
        if (canvasComp == null) return wiring;
        var eng = _engine.Components.FirstOrDefault(ec => canvasComp.Pins.Any(cp => ec.Pins.Contains(cp.ModelPin)));
        if (eng == null) return wiring;
        foreach (var p in eng.Pins)
        {
            if (string.IsNullOrEmpty(p.Name) || wiring.ContainsKey(p.Name)) continue;
            var eps = EffectiveEndpoints(p);
            if (eps.Count == 0) continue;
            // A pin with a known class is preferred, so an endpoint list like [LED leg, GND]
            // records GND. Otherwise the first endpoint is used.
            var chosen = eps.FirstOrDefault(s => PinClassOf(s.Name) != "") ?? eps[0];
            wiring[p.Name] = chosen.Name;
        }
        return wiring;
    }

    /// <summary>
    /// Builds the guided banner and places it in grid row 1. Every existing child at row 1 or below
    /// moves down one row. It then shows step 0 without speech. Content must be a Grid or the cast
    /// throws, and each call inserts another row.
    /// </summary>
    private void InjectGuidedBanner()
    {
        var bar = new Border
        {
            Padding = new Thickness(10, 3, 10, 3),
            StrokeThickness = 1,
            Stroke = Color.FromArgb("#1F6FEB"),
            Margin = new Thickness(0)
        };
        bar.FlowDirection = FlowDirection.RightToLeft;
        bar.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 0 };
        bar.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
            GradientStops = { new GradientStop(Color.FromArgb("#0A1B3D"), 0f),
                              new GradientStop(Color.FromArgb("#08111F"), 1f) }
        };

        _guidedProgressLbl = new Label { Text = "", TextColor = Theme.SilkscreenDim, FontSize = 10,
            LineBreakMode = LineBreakMode.NoWrap, VerticalOptions = LayoutOptions.Center };
        _guidedInstrLbl = new Label { Text = "", TextColor = Colors.White, FontSize = 13, FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.NoWrap, VerticalOptions = LayoutOptions.Center };
        _guidedFeedbackLbl = new Label { Text = "", TextColor = Theme.SilkscreenDim, FontSize = 11,
            LineBreakMode = LineBreakMode.NoWrap, VerticalOptions = LayoutOptions.Center };
        _guidedCheckBtn = new Button { Text = "تأكّد ✓", TextColor = Colors.White, FontSize = BlkFont,
            FontAttributes = FontAttributes.Bold, CornerRadius = 14,
            BackgroundColor = Color.FromArgb("#1F6FEB"), Padding = new Thickness(BlkFont, 0),
            HeightRequest = BlkBtn, VerticalOptions = LayoutOptions.Center };
        _guidedCheckBtn.Clicked += OnGuidedCheck;
        _guidedNextBtn = new Button { Text = "التالي ▶", TextColor = Colors.White, FontSize = BlkFont,
            FontAttributes = FontAttributes.Bold, CornerRadius = 14,
            BackgroundColor = Color.FromArgb("#2EA043"), Padding = new Thickness(BlkFont, 0),
            HeightRequest = BlkBtn, VerticalOptions = LayoutOptions.Center, IsVisible = false };
        _guidedNextBtn.Clicked += OnGuidedNext;
        _guidedSkipBtn = new Button { Text = "تخطّي ⏭", TextColor = Theme.SilkscreenDim, FontSize = BlkFont,
            CornerRadius = 14, BackgroundColor = Theme.BoardSurface, Padding = new Thickness(10,0),
            HeightRequest = BlkBtn, VerticalOptions = LayoutOptions.Center };
        // Skip calls the Next handler directly, so it advances without any check. On the last step
        // it finishes the review.
        _guidedSkipBtn.Clicked += (_, _) => OnGuidedNext(null!, EventArgs.Empty);

        var inner = new HorizontalStackLayout { Spacing = 10, VerticalOptions = LayoutOptions.Center,
            Children = { new Label { Text = "🚶", FontSize = BlkBtnFnt, VerticalOptions = LayoutOptions.Center },
                         _guidedProgressLbl, _guidedInstrLbl, _guidedCheckBtn, _guidedNextBtn, _guidedSkipBtn, _guidedFeedbackLbl } };
        // Labels never wrap, so long instructions scroll sideways instead.
        bar.Content = new ScrollView { Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = inner };

        var root = (Grid)Content!;
        root.RowDefinitions.Insert(1, new RowDefinition(GridLength.Auto));
        // Only rows from 1 down shift; row 0 stays above the banner.
        foreach (var view in root.Children.ToList())
            if (view is BindableObject bo && (int)bo.GetValue(Grid.RowProperty) >= 1)
                bo.SetValue(Grid.RowProperty, (int)bo.GetValue(Grid.RowProperty) + 1);
        bar.SetValue(Grid.RowProperty, 1);
        root.Children.Add(bar);

        ShowGuidedStep(0, speak: false);
    }

    /// <summary>
    /// Shows text in the mascot's bubble for a set number of seconds. If the mascot is off it is
    /// switched on, and if paused it is unpaused. A newer call cancels the older timer, which then
    /// returns early, so only the latest presentation clears _mascotPresenting. Any exception
    /// resets the flag.
    /// </summary>
    private async void PresentGuidedSpeech(string text, float seconds = 4f)
    {
        try
        {
            if (!_controller.IsMascotActive) OnToggleMascot(this, EventArgs.Empty);
            if (_mascotPaused) OnMascotPause(null!, EventArgs.Empty);
            _mascotPresenting = true;
            PinMascotToViewportCenter();
            ShowMascotSpeech(text);
            _guidedPresentCts?.Cancel();
            var cts = new CancellationTokenSource();
            _guidedPresentCts = cts;
            try { await Task.Delay((int)(seconds * 1000), cts.Token); }
            catch (TaskCanceledException) { return; }
            // A cancelled token here means a newer presentation owns the flag, so it is left set.
            if (!cts.IsCancellationRequested) _mascotPresenting = false;
        }
        catch { _mascotPresenting = false; }
    }

    /// <summary>
    /// After 900 ms the mascot greets the learner for 6 seconds, adding the current step's
    /// instruction when the index is still within range.
    /// </summary>
    private async Task RunGuidedIntroAsync()
    {
        try
        {
            await Task.Delay(900);
            var cur = _guidedIndex < _guidedSteps.Count ? _guidedSteps[_guidedIndex] : null;
            PresentGuidedSpeech(cur == null ? "أهلاً! أنا Braralin 👋"
                : "أهلاً! أنا Braralin 👋 هنراجع خطوة بخطوة.\n👉 " + cur.Instruction, 6f);
        }
        catch { }
    }


    /// <summary>
    /// An index outside the list is ignored. Otherwise the banner resets to the "check" state:
    /// Check and Skip are visible and Next is hidden.
    /// </summary>
    private void ShowGuidedStep(int i, bool speak = true)
    {
        if (i < 0 || i >= _guidedSteps.Count) return;
        _guidedIndex = i;
        var step = _guidedSteps[i];
        _guidedProgressLbl!.Text = $"· خطوة {i + 1} من {_guidedSteps.Count}";
        _guidedInstrLbl!.Text = "👉 " + step.Instruction;
        _guidedFeedbackLbl!.Text = "نفّذ ثم اضغط «تأكّد ✓»";
        _guidedFeedbackLbl!.TextColor = Theme.SilkscreenDim;
        _guidedCheckBtn!.IsVisible = true;
        _guidedNextBtn!.IsVisible = false;
        _guidedSkipBtn!.IsVisible = true;
        if (speak) PresentGuidedSpeech(step.Instruction, 4f);
    }

    private void OnGuidedCheck(object sender, EventArgs e)
    {
        // Once the index is past the list end there is nothing to check.
        if (_guidedIndex >= _guidedSteps.Count) return;
        var step = _guidedSteps[_guidedIndex];
        bool done; string msg;
        // Any kind other than "wiring" or "code" is treated as a component-count step.
        switch (step.Kind)
        {
            case "wiring":
                done = WiringMatches(step);
                msg = done ? "أحسنت! ✅ " + FriendlyName(step.Target) + " متوصّلة صح."
                           : "التوصيل لسه مش مظبوط ❌ راجع أطراف " + FriendlyName(step.Target) + " وجرّب تاني.";
                break;
            case "code":
                done = CodeMatchesReference();
                msg = done ? "ممتاز! ✅ الكود بيعمل المطلوب."
                           : "الكود لسه مش بيعمل المطلوب ❌ راجع البلوكات وجرّب تاني.";
                break;
            default:
                // A count of zero or below still requires one component. For example, need 2 with
                // 1 placed reports that 1 more is needed.
                int need = Math.Max(1, step.Count);
                int have = _controller.Components.Count(c => c.GetType().Name == step.Target);
                done = have >= need;
                // On success an explanation of the component type is appended, but only when one
                // is returned.
                string del = done && SyvoRioRobot.ExplainComponentType(step.Target) is { } expl
                    ? "\n" + expl : "";
                msg = done ? "أحسنت! ✅ ده " + FriendlyName(step.Target) + "." + del
                        : have > 0
                          ? $"كويس، حطيت {have} ✋ فاضل {need - have} كمان من {FriendlyName(step.Target)}."
                          : "لسه مضفتش " + FriendlyName(step.Target) + " ❌ دوّر عليه في المكوّنات وضيفه.";
                break;
        }
        _guidedFeedbackLbl!.Text = msg;
        _guidedFeedbackLbl!.TextColor = Color.FromArgb(done ? "#3FB950" : "#F85149");
        PresentGuidedSpeech(msg, done ? 6f : 4f);
        // A passed step swaps Check for Next, which is labelled as the finish button on the last
        // step.
        if (done)
        {
            _guidedCheckBtn!.IsVisible = false;
            bool isLast = _guidedIndex >= _guidedSteps.Count - 1;
            _guidedNextBtn!.Text = isLast ? "خلّصت 🎉" : "التالي ▶";
            _guidedNextBtn!.IsVisible = true;
        }
    }

    private void OnGuidedNext(object sender, EventArgs e)
    {
        // On the last step all buttons are hidden and a completion message is shown. _guidedIndex
        // stays where it is.
        if (_guidedIndex >= _guidedSteps.Count - 1)
        {
            _guidedProgressLbl!.Text = "· تمام ✅";
            _guidedInstrLbl!.Text = "🎉 خلّصت المراجعة الموجّهة! تقدر دلوقتي تشغّل التحدي وتتأكد بنفسك.";
            _guidedFeedbackLbl!.Text = "";
            _guidedCheckBtn!.IsVisible = false;
            _guidedNextBtn!.IsVisible = false;
            _guidedSkipBtn!.IsVisible = false;
            PresentGuidedSpeech("برافو عليك! خلّصت المراجعة 🎉👏", 5f);
            return;
        }
        ShowGuidedStep(_guidedIndex + 1);
    }

    /// <summary>
    /// The pin passes if its name matches exactly, or if it belongs to the expected name's class.
    /// Ground and power are judged by pin type, not by name. An expected name with no class must
    /// match exactly.
    /// </summary>
    private static bool SatisfiesExpected(Pin actual, string expectedName)
    {
        if (actual.Name == expectedName) return true;
        return PinClassOf(expectedName) switch
        {
            "pwm" => Models.Components.ArduinoUno.PwmPinNames.Contains(actual.Name),
            "digital" => Models.Components.ArduinoUno.DigitalPinNames.Contains(actual.Name),
            "analog" => Models.Components.ArduinoUno.NanoAnalogPinNames.Contains(actual.Name),
            "ground" => actual.Type == PinType.Ground,
            "power" => actual.Type == PinType.Power,
            _ => false,
        };
    }

    /// <summary>
    /// Every placed component of the target type must reach the expected class for every recorded
    /// pin. With two LEDs, one wired and one not, the result is false. It also fails if none are
    /// placed or a recorded pin name is missing.
    /// </summary>
    private bool WiringMatches(GuidedStep step)
    {
        if (step.ExpectedWiring.Count == 0) return true;
        var engComps = new List<Component>();
        foreach (var canvasComp in _controller.Components)
        {
            if (canvasComp.GetType().Name != step.Target) continue;
            var eng = _engine.Components.FirstOrDefault(ec => canvasComp.Pins.Any(cp => ec.Pins.Contains(cp.ModelPin)));
            if (eng != null) engComps.Add(eng);
        }
        if (engComps.Count == 0) return false;
        foreach (var comp in engComps)
            foreach (var (pinName, expectedOther) in step.ExpectedWiring)
            {
                var pin = comp.Pins.FirstOrDefault(p => p.Name == pinName);
                if (pin == null) return false;
                var eps = EffectiveEndpoints(pin);
                if (!eps.Any(ep => SatisfiesExpected(ep, expectedOther))) return false;
            }
        return true;
    }
    /// <summary>
    /// With no challenge the result is false, and with no expected behaviour it is true. A
    /// TraceVersion of 1 or more turns on the detTrace flag, 5 or more turns on motorTrace, and 6
    /// or more switches to scenario grading.
    /// </summary>
    private bool CodeMatchesReference()
    {
        var challenge = _classChallenge;
        if (challenge == null) return false;
        bool detTrace = challenge.TraceVersion >= 1;
        bool motorTrace = challenge.TraceVersion >= 5;
        if (challenge.ExpectedBehavior.Count == 0) return true;
        // Scenario grading builds a passive trace and one trace per gamepad key. It builds an
        // active trace only when there are no per-input expectations and active expectations
        // exist; otherwise it passes null.
        if (challenge.TraceVersion >= 6)
        {
            var none = InputScenarioGrader.NoOverrides;
            var passive = TraceBlocks(false, true, true, null, none);
            var active = challenge.ExpectedBehaviorByInputs.Count == 0 && challenge.ExpectedBehaviorActive.Count > 0
                ? TraceBlocks(true, true, true, null, none) : null;
            var gamepad = challenge.ExpectedBehaviorByGamepad
                .Select(kv => (kv.Value, TraceBlocks(false, true, true, kv.Key, none))).ToList();
            return GradeAcrossScenarios(challenge, passive, active, gamepad).Match;
        }
        // Older versions compare the passive, active and gamepad traces separately, and all three
        // must match.
        var trace = TraceBlocks(false, detTrace, motorTrace, null, null);
        bool passiveMatch = CircuitChallengeEvaluator.CompareBehavior(challenge.ExpectedBehavior, trace).Match;
        bool activeMatch = challenge.ExpectedBehaviorActive.Count == 0
            || CircuitChallengeEvaluator.CompareBehavior(
                challenge.ExpectedBehaviorActive,
                TraceBlocks(inputsActive: true, true, motorTrace)).Match;
        bool gamepadMatch = challenge.ExpectedBehaviorByGamepad.All(kv =>
            CircuitChallengeEvaluator.CompareBehavior(
                kv.Value,
                TraceBlocks(inputsActive: false, detTrace, motorTrace, kv.Key is "A" or "B" ? kv.Key : null)).Match);
        return passiveMatch && activeMatch && gamepadMatch;
    }
    /// <summary>
    /// A reference that drives an output returns true at once. Otherwise the user is warned that
    /// grading could not tell the solution apart from empty code. The result is true only if the
    /// accept button ("publish anyway") is chosen.
    /// </summary>
    private async Task<bool> ConfirmReferenceIsGradableAsync(ReferenceTrace reference)
    {
        if (reference.DrivesAnyOutput)
            return true;
        return await DisplayAlertAsync(
            "⚠️ حلّك مابيشغّلش أي مخرج",
            "جرّبنا حلّك مع كل تركيبات المدخلات (الأزرار والحساسات)، ومفيش ولا مخرج اشتغل في أي حالة.\n\nكده التصحيح مش هيقدر يفرّق بين حلّك وبين كود فاضي، وأي طالب هياخد الدرجة من غير ما يكتب ولا بلوك.\n\n💡 راجع الشروط في الكود — غالبًا الحالات اللي بتشغّل المخارج مستحيل تتحقق.",
            "انشر برضه", "رجوع");
    }

    // ══════════════════════════════════════════════════════════
    //  Setup
    // ══════════════════════════════════════════════════════════
    private void SetupDefaultCircuit()
    {
        // The default circuit is a single board placed at (300, 200).
        _controller.AddArduino(300f, 200f, false);
    }

    // ══════════════════════════════════════════════════════════
    //  أدوات الشريط الجانبي
    // ══════════════════════════════════════════════════════════
    private void OnSelectMode(object s, TappedEventArgs e)
    {
        // The Select tool is highlighted and the Wire tool reset, so only one tool appears active.
        _controller.SetMode(InteractionMode.Select);
        ToolSelect.BackgroundColor = Color.FromArgb("#1565C0");
        ToolWire.BackgroundColor   = Theme.BoardRaised;
    }
}
