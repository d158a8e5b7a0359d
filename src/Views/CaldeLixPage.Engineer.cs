/*
 * Runs the engineer section of the page, plus the comparison table and the rule-versus-learning
 * lanes. The engineer stages are a one-neuron lesson driven by sliders and gradient steps, a graph
 * of that neuron's computation walked backward one node at a time, a 3-4-3 network trained on
 * recorded distance examples, and the think/sign stages moved in from the trainer panel. The
 * neuron and graph stages share `_lesson`, `_target` and `_wTrail`, so a change in one redraws
 * both. `_engSync` stops slider handlers from reacting to the code's own slider writes. `_busy`
 * makes most handlers return while an async run is going.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platform;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using Microsoft.Maui.Graphics;
using System.Runtime.InteropServices;


namespace CylaRex.Views;

public partial class CaldeLixPage
{
    /// <summary>
    /// Adds one three-column row to CompareRows, with the first column at 1.1 star and the others
    /// at 1 star. A header row uses the title style and 13.5 size for every cell and is followed by
    /// a 1-unit TraceLine divider.
    /// </summary>
    void AddRow(string what, string program, string ai, bool header = false)   {
        var g = new Grid { ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new(new GridLength(1.1, GridUnitType.Star)));
        g.ColumnDefinitions.Add(new(GridLength.Star));
        g.ColumnDefinitions.Add(new(GridLength.Star));
        // The style key is TileTitle for header cells and for the first column, and BodyText for
        // the rest; only non-header first-column cells get the dim colour.
        Label L(string t, int col) { var l = new Label { Text = t, Style = (Style)Microsoft.Maui.Controls.Application.Current!.Resources[header || col == 0 ? "TileTitle" : "BodyText"], FontSize = header ? 13.5:13, TextColor=Token(col==0&&!header?"SilkscreenDim":"Silkscreen") }; Microsoft.Maui.Controls.GridExtensions.Add(g, l, col, 0); return l; }
        L(what, 0); L(program, 1); L(ai, 2);
        CompareRows.Children.Add(g);
        if (header) CompareRows.Children.Add(new BoxView { HeightRequest = 1, Color = Token("TraceLine") });
    }
    // ============================================================
    // 3) مقارنة سلوك واحد بقاعدة البرجمة وبتعلّم الآلة
    // ============================================================
    void RefreshCompare(bool keepRobots = false)   {
        // The rule threshold is in centimetres while the lane uses tenths of that, so 30 cm gives
        // a boundary at 3.0, on the same scale as the start position 5 below.
        _ruleLane.Boundary = _rule.ThresholdCm / 10.0;
        // With no AI examples the boundary stays null rather than taking the model's value.
        _aiLane.Boundary = _aiEx.Count>0? _aiP.Boundary1D:null;
        _aiLane.Markers = _aiEx.Select(kv=>new FloorMarker(kv.Key,kv.Value,false)).ToList();
        // With keepRobots set, positions and decisions are left as they are.
        if (!keepRobots) {
            _ruleLane.RobotPos = 5;
            _ruleLane.Decision = null;
            // While busy, the AI robot keeps its current spot instead of jumping back to AiSpot.
            _aiLane.RobotPos = _busy? _aiLane.RobotPos: AiSpot;
            _aiLane.Decision = null;
        }
        RuleLaneView.Invalidate();
        AiLaneView.Invalidate();
    }

    // ============================================================
    // مهندس الموديل: نفس قراءات الأرقام العربية (أرقام إنجليزية في الواجهة)
    // ============================================================
    static string F2(double v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// All formatters use the invariant culture, so the text always shows Western digits and a '.'
    /// decimal point, whatever the device locale.
    /// </summary>
    static string F3(double v) => v.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
    static string F0(double v) => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    static string Pct0(double share) => $"{F0(share * 100)}%";
    /// <summary>
    /// A negative value becomes a word prefix plus the absolute value: -0.1432 becomes the word
    /// followed by 0.143.
    /// </summary>
    static string ArNum(double v) => v < 0 ? $"سالب {F3(-v)}" : F3(v);  // «−0.143» بالعربي = «سالب 0.143»

    /// <summary>
    /// Attaches every drawable, sets slider defaults, and then draws each engineer view once before
    /// showing stage 0.
    /// </summary>
    void InitEngineer()   {
        LossCurveView.Drawable = _lossCurve;
        GraphView.Drawable = _graph;
        NetView.Drawable = _netView;
        TrainTestView.Drawable = _trainTest;
        DecisionMapView.Drawable = _decisionMap;

        // The flag makes the slider handlers return while defaults are written, so those writes
        // never reach `_lesson`.
        _engSync = true;
        NeuronXSlider.Value = 1.0;
        NeuronWSlider.Value = 0.5;
        NeuronBSlider.Value = 0.0;
        NeuronEtaSlider.Value = 0.5;
        NetLeftSlider.Value = 120;
        NetFrontSlider.Value = 30;
        NetRightSlider.Value = 120;
        _engSync = false;
        // `_lesson` is set here because the suppressed handlers did not copy the slider values
        // into it.
        _lesson.W = 0.5; _lesson.B = 0.0; _lesson.LearningRate = 0.5;
        NeuronStatusLbl.Text = "اختار المطلوب y، واضغط «خطوة واحدة» وشوف النقطة بتنزل على المنحنى.";
        RefreshNeuron();
        GraphForward();
        RefreshNet("سجّل أمثلة أو ضيف 60 مثال جاهز، وبعدين درّب الشبكة.");
        ShowEngStage(0);
    }

    // ---- اختيار المرحلة ----
    void OnEngNeuronTab(object s, TappedEventArgs e) => ShowEngStage(0);
    /// <summary>
    /// The graph is rebuilt before it is shown, so it reflects the current x, w, b and target.
    /// </summary>
    void OnEngGraphTab(object s, TappedEventArgs e) { GraphForward(); ShowEngStage(1); }
    void OnEngNetTab(object s, TappedEventArgs e) => ShowEngStage(2);
    void OnEngPidTab(object s, TappedEventArgs e) => ShowEngStage(3);
    /// <summary>
    /// Does nothing while busy. The (null, null) pair for stages 0–3 is still passed to StageIntro.
    /// </summary>
    void ShowEngStage(int i)   {   // 0/1/2 = مراحل الخلية، 3 = PID، 4/5 = التفكير والإشارة
        if (_busy) return;
        if (i >= 4) PlaceSharedStages(engineer: true);
        // Visibility changes only when the shared stage actually sits in EngHost, so trainer-mode
        // visibility is left alone.
        if (ThinkStage.Parent == EngHost) ThinkStage.IsVisible = i == 4;
        if (SignStage.Parent == EngHost) SignStage.IsVisible = i == 5;
        MarkTab(EngThinkTab, i == 4); MarkTab(EngSignTab, i == 5);
        (VerticalStackLayout stage, string tab) = i switch { 4 => (ThinkStage, "think_eng"), 5 => (SignStage, "sign_eng"), _ => (null!, null!) };
        StageIntro((stage, tab));
        NeuronStage.IsVisible = i == 0; GraphStage.IsVisible = i == 1;
        NetStage.IsVisible = i == 2;    PidStage.IsVisible = i == 3;
        MarkTab(EngNeuronTab, i == 0); MarkTab(EngGraphTab, i == 1);
        MarkTab(EngNetTab, i == 2);    MarkTab(EngPidTab, i == 3);
    }

    // ---- تدريس الخلية ----
    void OnNeuronSliderChanged(object sender, ValueChangedEventArgs e)
    {
        // Rounding writes back to the sliders and raises this event again; the flag makes those
        // nested calls return. Values snap to 0.1 steps.
        if (_engSync) return;
        _engSync = true;
        NeuronXSlider.Value = Math.Round(NeuronXSlider.Value, 1);
        NeuronWSlider.Value = Math.Round(NeuronWSlider.Value, 1);
        NeuronBSlider.Value = Math.Round(NeuronBSlider.Value, 1);
        NeuronEtaSlider.Value = Math.Round(NeuronEtaSlider.Value, 1);
        _engSync = false;
        // `_lesson` takes the rounded values. The trail is cleared because earlier w points belong
        // to a curve drawn for the old x, b or rate.
        _lesson.W = NeuronWSlider.Value;
        _lesson.B = NeuronBSlider.Value;
        _lesson.LearningRate = NeuronEtaSlider.Value;
        _wTrail.Clear();
        RefreshNeuron();
        GraphForward();
    }

    void OnTarget0(object s, TappedEventArgs e) => SetTarget(0);
    void OnTarget1(object s, TappedEventArgs e) => SetTarget(1);
    /// <summary>
    /// The target buttons pass 0 or 1, and the w trail is reset for the new curve.
    /// </summary>
    void SetTarget(double y)
    {
        if (_busy) return;
        _target = y;
        _wTrail.Clear();
        RefreshNeuron();
        GraphForward();
    }

    void OnNeuronStep(object s, TappedEventArgs e)
    {
        if (_busy) return;
        NeuronStatusLbl.Text = NeuronStepOnce();
        // The flag given to the light-up animation is whether the loss after the step is below
        // 0.01.
        LightGdStepAsync(_lesson.Evaluate(NeuronXSlider.Value, _target).Loss.Data < 0.01);
    }
    /// <summary>
    /// Captures the gradient dw and the loss before stepping, records the old w in the trail,
    /// steps, re-evaluates, then syncs the sliders and redraws. The direction word assumes w moves
    /// against the sign of dw: dw = 0.2 reads as a decrease.
    /// </summary>
    string NeuronStepOnce()
    {
        double x = NeuronXSlider.Value;
        var before = _lesson.Evaluate(x, _target);
        double dw = before.W.Grad, errBefore = before.Loss.Data;
        double wBefore = _lesson.W;
        _wTrail.Add(wBefore);
        _lesson.Step(x, _target);
        var after = _lesson.Evaluate(x, _target);
        SyncNeuronSliders();
        RefreshNeuron();
        GraphForward();
        string dir = dw > 0 ? "قلّ" : dw < 0 ? "زاد" : "ما اتغيّرش";
        string wLine = Ltr($"w: {F2(wBefore)} → {F2(_lesson.W)}");
        // لما النقطة تعدّي القاع تنطّل من ناحية للتانية: هي دي نقطة التعلّم
        if (after.Loss.Data > errBefore + 1e-9)
            return "الخطوة كانت كبيرة: النقطة نطّت فوق القاع والخطأ زاد. قلّل معدّل التعلّم η.\n" + wLine;
        return $"الميل {ArNum(dw)}، فالوزن {dir}. {wLine}\n" + $"الخطأ: {Ltr($"{F3(errBefore)} → {F3(after.Loss.Data)}")}";
    }

    /// <summary>
    /// Runs 20 steps 140 ms apart, about 2.8 s in all. The stage completes only if the loss is
    /// under 0.01 after the last step. The finally block clears busy even if a step throws.
    /// </summary>
    async void OnNeuronRun(object s, TappedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        try
        {
            await ScrollToAsync(NeuronCard);
            string last = "";
            // 20 خطوة بفواصل عشان المنحنى ينزل خطوة خطوة مش كله مرة واحدة
            for (int i = 0; i < 20; i++)
            {
                last = NeuronStepOnce();
                // d4 is lit neutrally, and d5 is lit true or false by the same 0.01 loss test.
                _flowGd.Light(new (string, bool?)[] { ("d4", null), ("d5", _lesson.Evaluate(NeuronXSlider.Value, _target).Loss.Data < 0.01) });
                await Task.Delay(140);
            }
            var g = _lesson.Evaluate(NeuronXSlider.Value, _target);
            if (g.Loss.Data < 0.01) CompleteStage("e.neuron");
            NeuronStatusLbl.Text = g.Loss.Data < 0.01
                ? "بعد 20 خطوة الخطأ بقى " + Ltr(F3(g.Loss.Data)) + ": الخلية اتعلّمت المطلوب تقريبًا."
                : last;
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Sliders are clamped to their range, but `_lesson` keeps the unclamped value; the labels in
    /// RefreshNeuron read `_lesson`, so they can differ from a slider at its limit.
    /// </summary>
    void SyncNeuronSliders()
    {
        _engSync = true;
        NeuronWSlider.Value = Math.Clamp(_lesson.W, NeuronWSlider.Minimum, NeuronWSlider.Maximum);
        NeuronBSlider.Value = Math.Clamp(_lesson.B, NeuronBSlider.Minimum, NeuronBSlider.Maximum);
        _engSync = false;
    }

    /// <summary>
    /// Reads x from its slider but w and b from `_lesson`, then fills the equation text and the
    /// loss-curve drawable. The trail is copied so later Add or Clear calls don't change the list
    /// being drawn.
    /// </summary>
    void RefreshNeuron()
    {
        double x = NeuronXSlider.Value;
        var g = _lesson.Evaluate(x, _target);
        NeuronXLbl.Text = Ltr(F2(x));
        NeuronWLbl.Text = Ltr(F2(_lesson.W));
        NeuronBLbl.Text = Ltr(F2(_lesson.B));
        NeuronEtaLbl.Text = Ltr(NeuronEtaSlider.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        NeuronEqLbl.Text = Ltr($"z = {F2(x)}·{F2(_lesson.W)} + {F2(_lesson.B)} = {F3(g.Z.Data)}")
            + "\n" + Ltr($"ŷ = σ(z) = {F3(g.YHat.Data)}   L = (ŷ − y)² = {F3(g.Loss.Data)}")
            + "\n" + Ltr($"∂L/∂w = {F3(g.W.Grad)}");
        _lossCurve.X = x;
        _lossCurve.W = _lesson.W;
        _lossCurve.B = _lesson.B;
        _lossCurve.Target = _target;
        _lossCurve.Slope = g.W.Grad;
        _lossCurve.Trail = _wTrail.ToList();
        LossCurveView.Invalidate();
        // Exact equality is enough here because `_target` only ever holds 0 or 1.
        MarkTab(Target0Btn, _target == 0);
        MarkTab(Target1Btn, _target == 1);
    }

    // ---- الشبكة والحسابات ----
    void OnGraphForward(object s, TappedEventArgs e) => GraphForward();
    /// <summary>
    /// Rebuilds the graph and wipes any backward progress. Setting `_backSteps` to null makes the
    /// next BackOne start a fresh walk from L.
    /// </summary>
    void GraphForward()
    {
        _graph.Graph = _lesson.Build(NeuronXSlider.Value, _target);
        _graph.GradDone.Clear();
        _graph.Current = null;
        _backSteps = null;
        GraphStatusLbl.Text = "القيم اتحسبت من الشمال لليمين (للأمام). دلوقتي اضغط «رجوع خطوة» عشان المشتقات ترجع من الخطأ L لحد الوزن w.";
        GraphView.Invalidate();
    }

    void OnGraphBackStep(object s, TappedEventArgs e) { if (_busy || _graph.Graph == null) return; BackOne(); }
    /// <summary>
    /// Steps backward until BackOne reports the end.
    /// </summary>
    void OnGraphBackAll(object s, TappedEventArgs e) { if (_busy || _graph.Graph == null) return; while (BackOne()) { } }

    /// <summary>
    /// Creates the enumerator lazily, skips unlabelled nodes, and shows one labelled node per call
    /// while returning true. When the enumerator runs out, it completes the stage, shows dL/dw and
    /// returns false; any call after that repeats this end branch.
    /// </summary>
    bool BackOne()
    {
        var g = _graph.Graph;
        _backSteps ??= g.Loss.BackwardSteps().GetEnumerator();
        while (_backSteps.MoveNext())
        {
            var v = _backSteps.Current;
            if (v.Label.Length == 0) continue;   // ثابت، مافيهوش مشتقة تتحسب
            _graph.GradDone.Add(v);
            _graph.Current = v;
            GraphStatusLbl.Text = ExplainBack(v, g);
            GraphView.Invalidate();
            return true;
        }
        _graph.Current = null;
        CompleteStage("e.graph");
        GraphStatusLbl.Text = $"خلص الرجوع للخلف. مشتقة الخطأ بالنسبة للوزن w = {ArNum(g.W.Grad)} هي نفس المشتقة اللي في المرحلة أ، والخطوة بتطرح η مضروبة فيها من الوزن.";
        GraphView.Invalidate();
        return false;
    }

    /// <summary>
    /// Checks v against each named node of the graph in turn; a node that matches none of them
    /// falls back to its label and gradient.
    /// </summary>
    static string ExplainBack(Value v, NeuronGraph g)
    {
        string d = ArNum(v.Grad);
        if (v == g.Loss) return "البداية: مشتقة L بالنسبة لنفسها = " + Ltr("1") + ".";
        if (v == g.Diff) return $"عند (ŷ − y): مشتقة التربيع = {Ltr("2·(ŷ − y)")}، فالقيمة {d}.";
        if (v == g.YHat) return "عند ŷ: الطرح مابيغيّرش المشتقة، فهي " + d + ".";
        if (v == g.Z) return $"عند z: بنضرب في مشتقة sigmoid \u200F{Ltr("ŷ·(1 − ŷ)")}، فالقيمة {d}.";
        if (v == g.Xw) return "عند x·w: الجمع بيوصّل المشتقة زي ما هي لكل داخل فيه: " + d + ".";
        if (v == g.B) return "عند b: نفس مشتقة z لأن الجمع بيوصّلها زي ما هي: " + d + ".";
        if (v == g.W) return "عند w: الضرب بيدّي كل داخل مشتقة مضروبة في الداخل التاني (x)، فالقيمة " + d + ". دي اللي بنحتاجها للتعلّم.";
        if (v == g.X) return "عند x: مضروبة في w، فالقيمة " + d + ". (x قراءة حساس، مش بنغيّرها.)";
        return v.Label + ": " + d;
    }

    // ---- تدريس الشبكة ----
    double[] NetCm() => new[] { NetLeftSlider.Value, NetFrontSlider.Value, NetRightSlider.Value };
    /// <summary>
    /// Snaps each slider to the nearest 5 cm: 123 → 24.6 → 125. Math.Round rounds halves to even,
    /// so 122.5 → 24.5 → 120. Snapping still happens while busy, but the refresh doesn't.
    /// </summary>
    void OnNetSliderChanged(object sender, ValueChangedEventArgs e)
    {
        if (_engSync) return;
        _engSync = true;
        foreach (var sl in new[] { NetLeftSlider, NetFrontSlider, NetRightSlider })
            sl.Value = Math.Round(sl.Value / 5.0) * 5.0;
        _engSync = false;
        if (_busy) return;
        RefreshNet(null);
    }
    void OnNetAddGo(object s, TappedEventArgs e) => AddNetExample(0);
    void OnNetAddStop(object s, TappedEventArgs e) => AddNetExample(1);
    void OnNetAddTurn(object s, TappedEventArgs e) => AddNetExample(2);
    /// <summary>
    /// Label 0 is go, 1 is stop and 2 is turn, the same order used by NetActionsAr and by probs in
    /// RefreshNet.
    /// </summary>
    void AddNetExample(int label)
    {
        if (_busy) return;
        _ds.AddRaw(NetCm(), label);
        var cm = NetCm();
        RefreshNet($"اتسجّل مثال: {Ltr($"L {F0(cm[0])} · F {F0(cm[1])} · R {F0(cm[2])} cm")} ← {NetActionsAr[label]}.");
    }

    /// <summary>
    /// The seed is 100 plus a counter that rises on each press, so every batch differs but can be
    /// reproduced. The labelling rule: front &gt; 40 gives 0; otherwise both sides under 30 gives
    /// 1; otherwise 2. For example, L 12, F 20, R 25 is labelled 1.
    /// </summary>
    void OnNetSamples(object s, TappedEventArgs e)
    {
        if (_busy) return;
        var rng = new Random(100 + _sampleBatch++);
        for (int i = 0; i < 60; i++)
        {
            // rng.Next excludes its upper bound, so distances run from 5 to 199.
            double left = rng.Next(5, 200), front = rng.Next(5, 200), right = rng.Next(5, 200);
            // Every fourth sample (i = 0, 4, …, 15 of the 60) is forced into a tight spot to add
            // close-wall cases.
            if (i % 4 == 0) { left = rng.Next(5, 30); right = rng.Next(5, 30); front = rng.Next(5, 40); }
            int label = front > 40 ? 0
                : left < 30 && right < 30 ? 1 : 2;
            _ds.AddRaw(new[] { left, front, right }, label);
        }
        RefreshNet("اتضاف 60 مثال بقاعدة واحدة: الطريق فاضي قدّام ← امشي، عائق قدّام ← لف، ولو محاصر من التلات نواحي ← اقف.");
    }

    /// <summary>
    /// Clears the examples and the loss history but keeps the network's weights.
    /// </summary>
    void OnNetClear(object s, TappedEventArgs e)
    {
        if (_busy) return;
        _ds.Clear();
        _lossHistory.Clear();
        RefreshNet("الأمثلة اتمسحت.");
    }

    /// <summary>
    /// Builds a new 3-4-3 network with the next seed, keeping the dataset.
    /// </summary>
    void OnNetReset(object s, TappedEventArgs e)
    {
        if (_busy) return;
        _net = new Mlp(new[] { 3, 4, 3 }, ++_netSeed);
        _lossHistory.Clear();
        RefreshNet("شبكة جديدة بأوزان عشوائية صغيرة. لسه ما اتعلّمتش حاجة.");
    }

    async void OnNetTrain(object s, TappedEventArgs e)
    {
        if (_busy) return;
        // The split uses fraction 0.2 and a fixed seed of 7; training is refused when the test
        // part is empty.
        var (train, test) = _ds.Split(0.2, 7);
        if (test.Count == 0)
        {
            RefreshNet("محتاج 5 أمثلة على الأقل عشان نسيب منهم جزء للاختبار.");
            return;
        }

        SetBusy(true);
        try
        {
            await ScrollToAsync(NetCard);
            // The background lambda trains this local reference.
            var net = _net;
            // A baseline point is added only for a fresh history, so repeated training runs extend
            // the same curve.
            if (_lossHistory.Count == 0) _lossHistory.Add((net.Loss(train), net.Loss(test)));
            // 20 chunks of 25 full-batch steps at rate 1.0 give the 500 steps named in the
            // message. Each chunk runs off the UI thread, and the plot is updated after each
            // await.
            for (int chunk = 0; chunk < 20; chunk++)
            {
                var point = await Task.Run(() =>
                {
                    // 25 خطوة لكل دورة رسم، وكل خطوة على مجموعة التدريب كاملة،
                    // وفي الآخر الخطأ على مجموعتي التدريب والاختبار معًا.
                    for (int i = 0; i < 25; i++)
                        net.TrainStep(train, 1.0);
                    return (net.Loss(train), net.Loss(test));
                });
                _lossHistory.Add(point);
                RefreshNet(null);
                await Task.Delay(30);
            }
            double trainAcc = net.Accuracy(train), testAcc = net.Accuracy(test);
            // The stage completes when test accuracy reaches 0.7.
            if (testAcc >= 0.7) CompleteStage("e.net");
            // تشخيص بسيط يربط الأرقام بمعناها للطالب: خطأ الاختبار لو طلع في الآخر
            // بينما خطأ التدريب بينزل، فالشبكة بتحفظ الأمثلة بدل ما تتعلّم القاعدة.
            bool overfit = _lossHistory.Count > 6
                && _lossHistory[^1].Item2 > _lossHistory[^6].Item2 + 0.02
                && _lossHistory[^1].Item1 < _lossHistory[^6].Item1;
            RefreshNet(overfit
                ? "خطأ التدريب بينزل وخطأ الاختبار بيطلع: الشبكة بتحفظ أمثلتك بدل ما تتعلّم القاعدة. زوّد أمثلة متنوعة."
                : $"اتدرّبت 500 خطوة. صح في {Ltr(Pct0(trainAcc))} من أمثلة التدريب و{Ltr(Pct0(testAcc))} من أمثلة الاختبار اللي ما شافتهاش.");
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Normalises the three slider distances with the dataset's scale, predicts, and refreshes the
    /// labels, the counts, the accuracy, the loss plot and the decision map.
    /// </summary>
    void RefreshNet(string? status)
    {
        foreach (var (sl, lbl) in new[] { (NetLeftSlider, NetLeftLbl), (NetFrontSlider, NetFrontLbl), (NetRightSlider, NetRightLbl) })
            lbl.Text = Ltr($"{F0(sl.Value)} cm");
        var input = NetCm().Select(c => _ds.Normalize(c)).ToArray();
        var probs = _net.Predict(input);
        int pred = Mlp.ArgMax(probs);
        _netView.Net = _net;
        _netView.Input = input;
        NetView.Invalidate();
        NetProbLbl.Text = Ltr($"GO {F2(probs[0])} · STOP {F2(probs[1])} · TURN {F2(probs[2])}");
        if (status != null) NetStatusLbl.Text = status;
        else if (!_busy) NetStatusLbl.Text = $"الشبكة دلوقتي بتقول: {NetActionsAr[pred]} (درجة الثقة {Ltr(F2(probs[pred]))}).";
        // The split is recomputed with the same 0.2 fraction and seed as training.
        var (train, test) = _ds.Split(0.2, 7);
        NetCountLbl.Text = _ds.Count == 0 ? "لسه مفيش أمثلة." : $"{Ltr(_ds.Count.ToString())} مثال: {Ltr(train.Count.ToString())} للتدريب و{Ltr(test.Count.ToString())} للاختبار.";
        // Accuracy is shown only once there are at least 5 examples.
        NetAccLbl.Text = _ds.Count < 5 ? "" : Ltr($"train {Pct0(_net.Accuracy(train))} · test {Pct0(_net.Accuracy(test))}");
        _trainTest.Points = _lossHistory.ToList();
        TrainTestView.Invalidate();
        _decisionMap.Net = _net;
        _decisionMap.Examples = _ds.Items.ToList();
        DecisionMapView.Invalidate();
    }

    /// <summary>
    /// The exported sketch is built from the current network, the dataset's maximum range and the
    /// chosen pins.
    /// </summary>
    string NetRobotSketch() => ArduinoExporter.GenerateNetworkRobot(_net, _ds.MaxRangeCm, NetPinsView.Pins);
    async void OnNetRealUpload(object s, TappedEventArgs e) => await UploadOrShareAsync(NetRobotSketch(), NetRealUploadBtn, NetRealUploadLbl);
    async void OnNetRealCopy(object s, TappedEventArgs e) => await CopySketchAsync(NetRobotSketch(), NetRealCopyLbl);

    /// <summary>
    /// True when either shared stage currently sits in EngHost.
    /// </summary>
    bool InEngineerHost => ThinkStage.Parent == EngHost || SignStage.Parent == EngHost;

    void OnEngThinkTab(object s, TappedEventArgs e) => ShowEngStage(4);
    void OnEngSignTab(object s, TappedEventArgs e) => ShowEngStage(5);

    /// <summary>
    /// Moves the think and sign stages between the trainer panel and EngHost, and toggles the cards
    /// that belong to each mode.
    /// </summary>
    void PlaceSharedStages(bool engineer)
    {
        CloseStageIntro();
        // The home indices are captured once, on the first call (sentinel below 0) and before any
        // move, so the stages can return to their original slots.
        if (_thinkHomeIndex < 0)
        {
            _thinkHomeIndex = TrainerPanel.Children.IndexOf(ThinkStage);
            _signHomeIndex = TrainerPanel.Children.IndexOf(SignStage);
        }
        if (engineer) { Move(ThinkStage, EngHost, -1); Move(SignStage, EngHost, -1); }
        else { Move(ThinkStage, TrainerPanel, _thinkHomeIndex); Move(SignStage, TrainerPanel, _signHomeIndex); }
        ThinkTreeCard.IsVisible = ThinkDriveRow.IsVisible = SignMathCard.IsVisible = engineer;
        SignSummaryBox.IsVisible = !engineer;
        // The hint text is reset only when idle and nothing has been driven yet.
        if (!_busy && _drive.Count == 0)
            ThinkStatusLbl.Text = engineer
                ? "سوق الروبوت بالأزرار اللي تحت الممر، أو اكتب قاعدتك، أو سيبه يفكّر."
                : "اكتب قاعدتك تحت ودوس «جرّب قاعدتك».";
    }
}
