/*
 * Runs a guided review that has a student rebuild a reference circuit step by step, and holds two
 * small page helpers. The step list is built from a component-type count: each type other than the
 * board gets a placement step and a wiring step, and a final step covers the code. Wiring steps
 * store the pin pairs found by tracing the reference circuit through resistors and breadboards.
 * Each press of the check button grades the current step against the canvas, the engine or the
 * challenge traces, then shows and speaks the result through the mascot. The banner labels,
 * buttons, _guidedSteps and _guidedIndex are shared state, so InjectGuidedBanner must run before
 * any step is shown.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Text.RegularExpressions;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;
using Components = CylaRex.Models.Components;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    /// <summary>
    /// Emits two steps per non-board type in the dictionary's enumeration order, then one code
    /// step. For example, {ArduinoComponent:1, LED:2, Resistor:1} yields LED add, LED wire,
    /// Resistor add, Resistor wire and code, which is five steps.
    /// </summary>
    private List<GuidedStep> BuildSuggestedGuidedSteps(Dictionary<string, int> comps)
    {
        // The board is already on the canvas, so no step asks the student to add one.
        var steps = new List<GuidedStep>();
        foreach (var (comp, count) in comps)
        {
            if (comp == "ArduinoComponent") continue;
            string n = FriendlyName(comp);
            steps.Add(new GuidedStep
            {
                Kind  = "component",
                Target = comp,
                Count  = count,
                Instruction = count > 1 ? $"أضف {count}× {n} على اللوحة" : $"أضف {n} على اللوحة"
            });
            // Wiring step: compared against how the reference circuit wires this component.
            var expected = CaptureReferenceWiring(comp);
            // The expected wiring reflects whatever circuit is on the canvas when this runs. If
            // that type is absent there, the map is empty and WiringMatches later passes the step
            // without checking.
            steps.Add(new GuidedStep
            {
                Kind  = "wiring",
                Target = comp,
                Count  = count,
                ExpectedWiring = expected,
                Instruction = count > 1
                    ? $"وصّل كل {n} زي الحل الصحيح"
                    : $"وصّل {n} زي الحل الصحيح"
            });
        }
        // The code step is always appended, so even an empty dictionary produces a one-step
        // review.
        steps.Add(new GuidedStep
        {
            Kind = "code",
            Instruction = "اكتب كود التحدي وشغّله"
        });
        return steps;
    }

    /// <summary>
    /// Returns a pin's class for loose matching, or an empty string for pins that are not board
    /// header pins. PWM is tested first, so a PWM-capable pin is always classed "pwm" rather than
    /// "digital".
    /// </summary>
    private static string PinClassOf(string name)
    {
        if (Components.ArduinoUno.PwmPinNames.Contains(name))       return "pwm";
        if (Components.ArduinoUno.MegaDigitalPinNames.Contains(name)) return "digital";
        if (Components.ArduinoUno.MegaAnalogPinNames.Contains(name))  return "analog";
        // Ground is matched here by a name prefix, while SatisfiesExpected checks the pin's Type
        // when ground is expected.
        if (name.StartsWith("GND"))                                return "ground";
        if (name == "5V" || name == "3.3V" || name == "VIN" || name == "IOREF") return "power";
        return "";
    }

    /// <summary>
    /// Breadth-first walk from one pin. For example, an LED anode wired to resistor PinA continues
    /// from PinB to D9, and D9 is returned as a terminal.
    /// </summary>
    private List<Pin> EffectiveEndpoints(Pin start)
    {
        // Follow wires, passing through resistors and breadboards, and collect
        // the pins reached on the other side.
        var owner = new Dictionary<Pin, Component>();
        foreach (var c in _engine.Components)
            foreach (var p in c.Pins) owner[p] = c;
        var visited = new HashSet<Pin> { start };
        var queue = new Queue<Pin>(); queue.Enqueue(start);
        var terminals = new List<Pin>();
        while (queue.Count > 0)
        {
            var p = queue.Dequeue();
            foreach (var conn in p.Connections)
            {
                var other = ReferenceEquals(conn.SourcePin, p) ? conn.TargetPin : conn.SourcePin;
                // The visited set stops wire loops and shared breadboard rows from being walked
                // twice, and keeps each terminal unique.
                if (!visited.Add(other)) continue;
                var ownerComp = owner.GetValueOrDefault(other);
                if (ownerComp is Components.Resistor r)
                {
                    // Crossing to the resistor's far pin makes a pin behind a series resistor
                    // count as directly reached. Enqueuing the near pin as well also follows other
                    // wires attached to that same resistor lead.
                    var far = ReferenceEquals(other, r.PinA) ? r.PinB : r.PinA;
                    if (visited.Add(far)) queue.Enqueue(far);
                    queue.Enqueue(other);
                    continue;
                }
                // Breadboard rows are passed through, not treated as endpoints.
                if (ownerComp is Components.MiniBreadboard)
                {
                    queue.Enqueue(other);
                    continue;
                }
                // Pins of any other component stop the walk: they are recorded but not expanded.
                terminals.Add(other);
            }
        }
        return terminals;
    }

    /// <summary>
    /// Builds a map from pin name to expected partner pin name for the first canvas component of
    /// the type. It returns an empty map when no such component, or no matching engine component,
    /// exists.
    /// </summary>
    private Dictionary<string, string> CaptureReferenceWiring(string typeName)
    {
        var wiring = new Dictionary<string, string>();
        var canvasComp = _controller.Components.FirstOrDefault(c => c.GetType().Name == typeName);
        if (canvasComp == null) return wiring;
        // A canvas component is paired with the engine component that owns one of its model pins.
        // The same lookup appears in WiringMatches.
        var engineComp = _engine.Components.FirstOrDefault(ec => canvasComp.Pins.Any(cp => ec.Pins.Contains(cp.ModelPin)));
        if (engineComp == null) return wiring;
        foreach (var pin in engineComp.Pins)
        {
            // Only the first pin with a given name is recorded, and unnamed pins are ignored.
            if (string.IsNullOrEmpty(pin.Name) || wiring.ContainsKey(pin.Name)) continue;
            var ends = EffectiveEndpoints(pin);
            if (ends.Count == 0) continue;
            // A board pin with a known class is preferred over other endpoints, because only those
            // allow class matching in SatisfiesExpected. Otherwise the first endpoint reached is
            // used.
            var best = ends.FirstOrDefault(p => PinClassOf(p.Name) != "") ?? ends[0];
            wiring[pin.Name] = best.Name;
        }
        return wiring;
    }

    /// <summary>
    /// Builds the banner once, creates the shared labels and buttons, and inserts the banner as a
    /// new grid row directly below the top row.
    /// </summary>
    private void InjectGuidedBanner()
    {
        double blkRadius = 0;
        var banner = new Border
        {
            Padding = new Thickness(10, 3),
            StrokeThickness = 1,
            Stroke = Color.FromArgb("#1F6FEB"),
            Margin = new Thickness(0),
        };
        banner.FlowDirection = FlowDirection.RightToLeft;
        // A zero radius gives the banner square corners.
        banner.StrokeShape = new RoundRectangle { CornerRadius = blkRadius };
        banner.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
            GradientStops = {
                new GradientStop(Color.FromArgb("#0A1B3D"), 0.0f),
                new GradientStop(Color.FromArgb("#08111F"), 1.0f),
            }
        };

        _guidedProgressLbl = new Label
        {
            Text = "", TextColor = Theme.SilkscreenDim, FontSize = 10,
            LineBreakMode = LineBreakMode.NoWrap, VerticalOptions = LayoutOptions.Center
        };
        _guidedInstrLbl = new Label
        {
            Text = "", TextColor = Colors.White, FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.NoWrap, VerticalOptions = LayoutOptions.Center
        };
        _guidedFeedbackLbl = new Label
        {
            Text = "", TextColor = Theme.SilkscreenDim, FontSize = 11,
            LineBreakMode = LineBreakMode.NoWrap, VerticalOptions = LayoutOptions.Center
        };
        _guidedCheckBtn = new Button
        {
            Text = "تأكّد ✓", TextColor = Colors.White, FontSize = BlkFont,
            FontAttributes = FontAttributes.Bold, CornerRadius = 14,
            BackgroundColor = Color.FromArgb("#1F6FEB"),
            Padding = new Thickness(BlkFont, 0), HeightRequest = BlkBtn,
            VerticalOptions = LayoutOptions.Center
        };
        _guidedCheckBtn.Clicked += OnGuidedCheck;
        _guidedNextBtn = new Button
        {
            Text = "التالي ▶", TextColor = Colors.White, FontSize = BlkFont,
            FontAttributes = FontAttributes.Bold, CornerRadius = 14,
            BackgroundColor = Color.FromArgb("#2EA043"),
            Padding = new Thickness(BlkFont, 0), HeightRequest = BlkBtn,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        _guidedNextBtn.Clicked += OnGuidedNext;
        _guidedSkipBtn = new Button
        {
            Text = "تخطّي ⏭", TextColor = Theme.SilkscreenDim, FontSize = BlkFont,
            CornerRadius = 14, BackgroundColor = Theme.BoardSurface,
            Padding = new Thickness(10, 0), HeightRequest = BlkBtn,
            VerticalOptions = LayoutOptions.Center
        };
        // Skip reuses the Next handler, so skipping on the last step also ends the review.
        _guidedSkipBtn.Clicked += (_, _) => OnGuidedNext(null!, EventArgs.Empty);
        var h = new HorizontalStackLayout
        {
            Spacing = 10, VerticalOptions = LayoutOptions.Center,
            Children = { new Label { Text = "🚶", FontSize = BlkBtnFnt, VerticalOptions = LayoutOptions.Center },
                         _guidedProgressLbl, _guidedInstrLbl,
                         _guidedCheckBtn, _guidedNextBtn, _guidedSkipBtn,
                         _guidedFeedbackLbl }
        };
        // The labels do not wrap, so a long instruction stays on one line and scrolls horizontally
        // instead.
        banner.Content = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = h
        };

        // Content must be a Grid, or the cast throws. Children already at row 1 or below move down
        // one row: a child at row 1 moves to row 2, and row 0 stays where it is.
        var outerGrid = (Grid)Content;
        outerGrid.RowDefinitions.Insert(1, new RowDefinition(GridLength.Auto));
        foreach (var child in outerGrid.Children.ToList())
        {
            if (child is BindableObject bo && (int)bo.GetValue(Grid.RowProperty) >= 1)
                bo.SetValue(Grid.RowProperty, (int)bo.GetValue(Grid.RowProperty) + 1);
        }
        banner.SetValue(Grid.RowProperty, 1);
        outerGrid.Children.Add(banner);

        // Show the first step.
        ShowGuidedStep(0, speak: false);
    }

    /// <summary>
    /// Fire-and-forget: shows the text in the mascot's bubble and keeps the presenting flag set for
    /// the given seconds. A newer tip cancels the older tip's timer.
    /// </summary>
    private async void PresentGuidedSpeech(string text, float seconds = 4f)
    {
        try
        {
            if (!_controller.IsMascotActive)
            {
                // First tip: bring the mascot up.
                OnToggleMascot(this, EventArgs.Empty);
            }
            if (_mascotPaused)
            {
                // Resume a paused mascot so the tip is seen.
                OnMascotPause(null, EventArgs.Empty);
            }
            _mascotPresenting = true;
            PinMascotToViewportCenter();
            ShowMascotSpeech(text);
            // Cancel the timer of any earlier tip still showing.
            _guidedPresentCts?.Cancel();
            var cts = new CancellationTokenSource();
            _guidedPresentCts = cts;
            // A cancelled wait returns without clearing the flag, because the newer tip now owns
            // it and will clear it when its own delay ends.
            try { await Task.Delay((int)(seconds * 1000), cts.Token); }
            catch (TaskCanceledException) { return; }
            if (!cts.IsCancellationRequested)
                _mascotPresenting = false;
        }
        catch { _mascotPresenting = false; }
    }

    /// <summary>
    /// Greets the student once the banner exists and speaks the current step's instruction with a
    /// longer six-second display.
    /// </summary>
    private async Task RunGuidedIntroAsync()
    {
        // Short delay so the banner is laid out before speech.
        try
        {
            await Task.Delay(900);
            // Guards against an empty step list, in which case only the greeting is spoken.
            var first = _guidedIndex < _guidedSteps.Count ? _guidedSteps[_guidedIndex] : null;
            string txt = first != null
                ? $"أهلاً! أنا Braralin 👋 هنراجع خطوة بخطوة.\n👉 {first.Instruction}"
                : "أهلاً! أنا Braralin 👋";
            PresentGuidedSpeech(txt, 6f);
        }
        catch { }
    }

    /// <summary>
    /// Indices out of range are ignored. Each step starts with Check and Skip visible and Next
    /// hidden until the check passes.
    /// </summary>
    private void ShowGuidedStep(int i, bool speak = true)
    {
        if (i < 0 || i >= _guidedSteps.Count) return;
        _guidedIndex = i;
        var step = _guidedSteps[i];
        // The step number shown is one-based: index 1 of five steps reads as step 2 of 5.
        _guidedProgressLbl!.Text = $"· خطوة {i + 1} من {_guidedSteps.Count}";
        _guidedInstrLbl!.Text = $"👉 {step.Instruction}";
        _guidedFeedbackLbl!.Text = "نفّذ ثم اضغط «تأكّد ✓»";
        _guidedFeedbackLbl.TextColor = Theme.SilkscreenDim;
        _guidedCheckBtn!.IsVisible = true;
        _guidedNextBtn!.IsVisible = false;
        _guidedSkipBtn!.IsVisible = true;
        if (speak) PresentGuidedSpeech(step.Instruction);
    }

    /// <summary>
    /// Grades the current step by its kind and sets the feedback colour. On success it swaps the
    /// Check button for Next.
    /// </summary>
    private void OnGuidedCheck(object? sender, EventArgs e)
    {
        if (_guidedIndex >= _guidedSteps.Count) return;
        var step = _guidedSteps[_guidedIndex];
        bool done;
        string feedbackText;
        switch (step.Kind)
        {
            case "wiring":
                done = WiringMatches(step);
                feedbackText = done
                    ? $"أحسنت! ✅ {FriendlyName(step.Target)} متوصّلة صح."
                    : $"التوصيل لسه مش مظبوط ❌ راجع أطراف {FriendlyName(step.Target)} وجرّب تاني.";
                break;
            case "code":
                done = CodeMatchesReference();
                feedbackText = done
                    ? $"ممتاز! ✅ الكود بيعمل المطلوب."
                    : $"الكود لسه مش بيعمل المطلوب ❌ راجع البلوكات وجرّب تاني.";
                break;
            default: // "component"
                // A count of zero or less still requires one instance. With Count 3 and one
                // placed, the feedback reports one placed and two remaining.
                var required = Math.Max(1, step.Count);
                int present = _controller.Components.Count(c => c.GetType().Name == step.Target);
                done = present >= required;
                {
                    // Feedback distinguishes "some placed, more needed" from "none placed yet".
                    var detail = CylaRex.Canvas.SyvoRioRobot.ExplainComponentType(step.Target);
                    feedbackText = done
                        ? $"أحسنت! ✅ ده {FriendlyName(step.Target)}." + (detail != null ? "\n" + detail : "")
                        : present > 0
                            ? $"كويس، حطيت {present} ✋ فاضل {required - present} كمان من {FriendlyName(step.Target)}."
                            : $"لسه مضفتش {FriendlyName(step.Target)} ❌ دوّر عليه في المكوّنات وضيفه.";
                }
                break;
        }
        {
            _guidedFeedbackLbl!.Text = feedbackText;
            _guidedFeedbackLbl.TextColor = Color.FromArgb(done ? "#3FB950" : "#F85149");
            // Speak the feedback aloud too so it works without reading.
            PresentGuidedSpeech(feedbackText, done ? 6f : 4f);
            // On failure, Check stays visible so the student can retry after changing the circuit.
            if (!done) return;

            _guidedCheckBtn!.IsVisible = false;
            // On the last step, the Next button is relabelled as a finish button, and OnGuidedNext
            // then shows the completion state.
            bool isLast = _guidedIndex >= _guidedSteps.Count - 1;
            _guidedNextBtn!.Text = isLast ? "خلّصت 🎉" : "التالي ▶";
            _guidedNextBtn.IsVisible = true;
        }
    }

    /// <summary>
    /// Past the last step, this shows a completion message and hides every button. Otherwise it
    /// advances and speaks the next instruction.
    /// </summary>
    private void OnGuidedNext(object? sender, EventArgs e)
    {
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
        ShowGuidedStep(_guidedIndex + 1, speak: true);
    }

    /// <summary>
    /// An exact name match always passes. Otherwise, a class derived from the expected name lets
    /// any pin of that class pass, so a circuit wired to D6 instead of D9 can still satisfy a PWM
    /// expectation.
    /// </summary>
    private static bool SatisfiesExpected(Pin actual, string expectedName)
    {
        if (actual.Name == expectedName) return true;
        return PinClassOf(expectedName) switch
        {
            "pwm"     => Components.ArduinoUno.PwmPinNames.Contains(actual.Name),
            "digital" => Components.ArduinoUno.MegaDigitalPinNames.Contains(actual.Name),
            "analog"  => Components.ArduinoUno.MegaAnalogPinNames.Contains(actual.Name),
            "ground"  => actual.Type == PinType.Ground,
            "power"   => actual.Type == PinType.Power,
            _         => false
        };
    }

    /// <summary>
    /// Every placed instance of the target type must satisfy every expected pin pair. One missing
    /// pin or one unmatched pair fails the whole step.
    /// </summary>
    private bool WiringMatches(GuidedStep step)
    {
        // An empty expectation, such as a type absent from the reference, always passes.
        if (step.ExpectedWiring.Count == 0) return true;
        var comps = new List<Component>();
        foreach (var canvasComp in _controller.Components)
        {
            if (canvasComp.GetType().Name != step.Target) continue;
            var engineComp = _engine.Components.FirstOrDefault(ec => canvasComp.Pins.Any(cp => ec.Pins.Contains(cp.ModelPin)));
            if (engineComp != null) comps.Add(engineComp);
        }
        if (comps.Count == 0) return false; // component still missing entirely
        foreach (var comp in comps)
        foreach (var (pinName, expectedOther) in step.ExpectedWiring)
        {
            var ownPin = comp.Pins.FirstOrDefault(p => p.Name == pinName);
            if (ownPin == null) return false;
            var ends = EffectiveEndpoints(ownPin);
            if (!ends.Any(ep => SatisfiesExpected(ep, expectedOther))) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns false when no challenge is loaded and true when it defines no expected behaviour.
    /// Otherwise it compares traced block behaviour with the expected traces, and the TraceVersion
    /// value chooses which trace options are used.
    /// </summary>
    private bool CodeMatchesReference()
    {
        var challenge = _classChallenge;
        if (challenge == null) return false;
        if (challenge.ExpectedBehavior.Count == 0) return true; // nothing to grade against

        // For example, TraceVersion 3 enables the first trace option but not the motor option,
        // while version 5 or higher enables both.
        bool detTrace = challenge.TraceVersion >= 1;
        bool motorTrace = challenge.TraceVersion >= 5;
        List<string> Expand(List<string> expected) => ExpandTraceGrammar(expected);

        if (challenge.TraceVersion >= 6)
        {
            // Graded across input scenarios.
            var none = InputScenarioGrader.NoOverrides;
            var idleTrace = TraceBlocks(false, true, true, null, none);
            // The active trace is built only when there is an active expectation and no per-input
            // expectations. Otherwise null is passed to the scenario grader.
            var activeTrace = challenge.ExpectedBehaviorByInputs.Count == 0 && challenge.ExpectedBehaviorActive.Count > 0
                ? TraceBlocks(true, true, true, null, none)
                : null;
            var gamepadTraces = challenge.ExpectedBehaviorByGamepad
                .Select(kv => (Expand(kv.Value), TraceBlocks(false, true, true, kv.Key, none)))
                .ToList();
            return GradeAcrossScenarios(challenge, idleTrace, activeTrace, gamepadTraces).Match;
        }
        // Older challenges need the static, active and per-gamepad comparisons all to match. A
        // missing active expectation counts as a match.
        var actual = TraceBlocks(false, detTrace, motorTrace, null, null);
        bool staticMatch = CircuitChallengeEvaluator.CompareBehavior(
            Expand(challenge.ExpectedBehavior), actual).Match;
        bool activeMatch = challenge.ExpectedBehaviorActive.Count == 0 ||
            CircuitChallengeEvaluator.CompareBehavior(
                Expand(challenge.ExpectedBehaviorActive), TraceBlocks(true, true, motorTrace, null, null)).Match;
        bool gamepadMatch = challenge.ExpectedBehaviorByGamepad.All(kv =>
            CircuitChallengeEvaluator.CompareBehavior(
                Expand(kv.Value), TraceBlocks(false, detTrace, motorTrace, kv.Key, null)).Match);
        return staticMatch && activeMatch && gamepadMatch;
    }

    // Publish gate: when the reference drives no output at all, the check could
    // never tell a real solution from an empty workspace.
    private async Task<bool> ConfirmReferenceIsGradableAsync(ReferenceTrace reference)
    {
        // Returns true straight away when an output is driven. Otherwise the result is the
        // teacher's choice: true for the publish-anyway button and false for back.
        if (reference.DrivesAnyOutput)
            return true;
        // A warning, not a hard block: the teacher may still publish.
        return await DisplayAlertAsync(
            "⚠️ حلّك مابيشغّلش أي مخرج",
            "جرّبنا حلّك مع كل تركيبات المدخلات (الأزرار والحساسات)، ومفيش ولا مخرج اشتغل في أي حالة.\n\nكده التصحيح مش هيقدر يفرّق بين حلّك وبين كود فاضي، وأي طالب هياخد الدرجة من غير ما يكتب ولا بلوك.\n\n💡 راجع الشروط في الكود — غالبًا الحالات اللي بتشغّل المخارج مستحيل تتحقق.",
            "انشر برضه",
            "رجوع");
    }

    /// <summary>
    /// Places the starting board of a blank circuit: the preferred board once when
    /// the flag is set, otherwise an Uno.
    /// </summary>
    private void SetupDefaultCircuit()
    {
        var kind = _nextBlankUsesPreferredBoard ? PreferredBoard() : Components.BoardKind.Uno;
        // Clearing the flag is what limits the preferred board to one blank circuit. Later blank
        // circuits get an Uno until the flag is set again.
        _nextBlankUsesPreferredBoard = false;
        _controller.AddArduino(300f, 200f, kind);
    }

    private void OnSelectMode(object? s, TappedEventArgs e)
    {
        // The Select tool is highlighted and the Wire tool is dimmed, so the toolbar shows which
        // mode is active.
        _controller.SetMode(InteractionMode.Select);
        ToolSelect.BackgroundColor = Color.FromArgb("#1565C0");
        ToolWire.BackgroundColor = Theme.BoardRaised;
    }
}
