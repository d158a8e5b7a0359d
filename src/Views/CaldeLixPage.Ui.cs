/*
 * Builds the explanatory flowcharts for each lesson stage and places them in the page, switches
 * between the five tabbed stages, and builds the line-follower's decision table. InitFlows creates
 * one AiFlowView per topic and inserts each after an anchor card, plus a Mini view after some
 * status labels. Step ids such as "d1" are what later Light calls refer to. ShowStage and
 * ChooseAction both do nothing while _busy is set. Table choices are stored in _table, turned into
 * one training set per motor by MotorData, and read back through the two motor cells in Decide and
 * LineMistakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CylaRex.Views;

public partial class CaldeLixPage
{
    // GRAPH: flows — build once, place in the stage that owns each one
    void InitFlows()
    {
        // Each FlowStep id is the key later passed to Light, as LightGdStepAsync does with d1–d5,
        // so ids must stay unique within a flow and match every caller that lights them; Ask steps
        // also carry the Yes and No branch labels.
        _flowWall = new AiFlowView(
            "الخلية بتتعلّم إزاي",
            new[]
            {
                new FlowStep("a1", FlowKind.Start, "خد مثال من أمثلتك"),
                new FlowStep("a2", FlowKind.Step,  "احسب: الأهمية × المسافة + الميل", "sum = w × d + b"),
                new FlowStep("a3", FlowKind.Ask,   "المجموع أكبر من صفر؟", Yes: "تخمينها «اقف»", No: "تخمينها «امشي»"),
                new FlowStep("a4", FlowKind.Ask,   "التخمين زي المثال؟", Yes: "مفيش تغيير", No: "صلّح الأهمية والميل"),
                new FlowStep("a5", FlowKind.Ask,   "خلصت كل الأمثلة؟", Yes: "عدّ الأخطاء", No: "المثال اللي بعده ↩ 1"),
                new FlowStep("a6", FlowKind.Ask,   "ولا غلطة في الجولة؟", Yes: "اتعلّم!", No: "جولة جديدة ↩ 1"),
            },
            "وانت بتدرّب أو بتجرّب، المربع المنوّر = الخطوة اللي بتحصل دلوقتي، والإجابة المنوّرة = الطريق اللي خده.");

        _flowLine = new AiFlowView(
            "متتبّع الخط بيقرر إزاي",
            new[]
            {
                new FlowStep("l1", FlowKind.Start, "اقرا الحساسين: شمال ويمين (1 = شايف الخط)"),
                new FlowStep("l2", FlowKind.Step, "خلية الموتور الشمال", "wL·L + wR·R + b"),
                new FlowStep("l3", FlowKind.Step, "خلية الموتور اليمين", "wL·L + wR·R + b"),
                new FlowStep("l4", FlowKind.Ask,  "مجموع كل خلية أكبر من صفر؟", Yes: "الموتور يدور", No: "الموتور يقف"),
                new FlowStep("l5", FlowKind.End,  "الفرق بين الموتورين = اللفة ↩ اقرا تاني"),
            },
            "كل موتور ليه خلية لوحده، والاتنين بيشوفوا الحساسين.");

        _flowRules = new AiFlowView(
            "الروبوت بيقرا قاعدتك إزاي",
            new[]
            {
                new FlowStep("r1", FlowKind.Start, "اقرا 3 حساسات: شمال، قدّام، يمين"),
                new FlowStep("r2", FlowKind.Ask,   "السطر 1 بينطبق؟", Yes: "نفّذ فعله", No: "السطر اللي بعده"),
                new FlowStep("r3", FlowKind.Ask,   "أي سطر بعده بينطبق؟", Yes: "نفّذ فعل أول واحد", No: "«وغير كده»"),
                new FlowStep("r4", FlowKind.End,   "اتحرّك نص لحظة ↩ اقرا تاني"),
            },
            "أول سطر ينطبق من فوق هو اللي بيتنفّذ، فترتيب السطور بيفرق.");

        _flowEvolve = new AiFlowView(
            "التطوّر بيشتغل إزاي",
            new[]
            {
                new FlowStep("v1", FlowKind.Start, "جيل: 50 روبوت بقواعد مختلفة"),
                new FlowStep("v2", FlowKind.Step,  "كل روبوت يسوق التلات ممرات"),
                new FlowStep("v3", FlowKind.Step,  "رتّبهم: مين وصل أبعد"),
                new FlowStep("v4", FlowKind.Ask,   "الأحسن عدّى التلات ممرات؟", Yes: "دي قاعدته!", No: "نسخ بتغيير صغير ↩ 2"),
            },
            "وانت بتدوس «سيبه يفكّر»، المربع المنوّر = الجيل فين دلوقتي.");

        _flowSign = new AiFlowView(
            "قارئ الإشارات بيقرر إزاي",
            new[]
            {
                new FlowStep("g1", FlowKind.Start, "الرسمة على شبكة 8 × 8"),
                new FlowStep("g2", FlowKind.Step,  "حطّها في نص الشبكة: 64 رقم (ملوّن = 1)"),
                new FlowStep("g3", FlowKind.Step,  "درجة لكل إشارة: وزن لكل مربع", "z = Σ w·x + b"),
                new FlowStep("g4", FlowKind.Step,  "حوّل الدرجات لاحتمالات (softmax)"),
                new FlowStep("g5", FlowKind.Ask,   "الأكبر هو الإجابة. طلعت صح؟",
                             Yes: "ارسم تاني", No: "دوس الاسم الصح ↩ يتدرّب"),
            },
            "لما ترسم أو تصحّح، المربع المنوّر = اللي بيحصل.");

        _flowGd = new AiFlowView(
            "خطوة التدرّج",
            new[]
            {
                new FlowStep("d1", FlowKind.Step, "خمّن",                              "ŷ = σ(x·w + b)"),
                new FlowStep("d2", FlowKind.Step, "قيس الغلط",                         "L = (ŷ − y)²"),
                new FlowStep("d3", FlowKind.Step, "احسب الميل: لو زوّدنا w، الغلط يزيد ولا يقل؟", "∂L/∂w"),
                new FlowStep("d4", FlowKind.Step, "خطوة عكس الميل، حجمها η",            "w ← w − η · ∂L/∂w"),
                new FlowStep("d5", FlowKind.Ask,  "الغلط صغير كفاية؟", Yes: "اتعلّم", No: "كرّر ↩ 1"),
            },
            "كل «خطوة واحدة» = لفّة كاملة هنا. زي النزول من جبل في ضباب.");

        _flowNet = new AiFlowView(
            "الشبكة من الحساس للقرار",
            new[]
            {
                new FlowStep("n1", FlowKind.Start, "3 حساسات، كل قراءة تتحوّل لرقم من 0 لـ 1"),
                new FlowStep("n2", FlowKind.Step,  "طبقة مخفية: 4 خلايا",   "h = tanh(W1·x + b1)"),
                new FlowStep("n3", FlowKind.Step,  "طبقة المخرجات: 3 درجات", "z = W2·h + b2"),
                new FlowStep("n4", FlowKind.Step,  "احتمالات (softmax): امشي، اقف، لف"),
                new FlowStep("n5", FlowKind.End,   "الأكبر = الفعل"),
            },
            "التدريب بيظبط الأوزان على 80% من الأمثلة، والاختبار على 20% بيقول: حفظ ولا فهم؟");

        _flowPid = new AiFlowView(
            "دورة PID",
            new[]
            {
                new FlowStep("p1", FlowKind.Start, "8 حساسات تقرا مكان الخط"),
                new FlowStep("p2", FlowKind.Step,  "الخطأ e: الخط بعيد عن النص قد إيه"),
                new FlowStep("p3", FlowKind.Step,  "على قد البُعد (P) + الميل المستمر (I) + فرملة (D)", "Kp·e + Ki·Σe + Kd·Δe"),
                new FlowStep("p4", FlowKind.Step,  "موتور يسرّع وموتور يبطّأ على قد التصحيح"),
                new FlowStep("p5", FlowKind.End,   "كرّر بسرعة ↩ 1"),
            },
            "ده قانون تحكّم ثابت، مش تعلّم من أمثلة.");

        // Each flow lands directly after its anchor card in its stage, and ThinkStage receives two
        // flows, one after the rules card and one after the scene card.
        Insert(WallStage, SceneCard, _flowWall);
        Insert(LineStage, LineSceneCard, _flowLine);
        Insert(ThinkStage, ThinkRulesCard, _flowRules);
        Insert(ThinkStage, ThinkSceneCard, _flowEvolve);
        Insert(SignStage, SignPadCard, _flowSign);
        Insert(NeuronStage, NeuronCard, _flowGd);
        Insert(NetStage, NetCard, _flowNet);
        // This inline insert differs from Insert: if PidSceneCard is missing, IndexOf gives -1, so
        // the flow goes to index 0 rather than the end.
        PidStage.Children.Insert(PidStage.Children.IndexOf(PidSceneCard) + 1, _flowPid);
        // Only the wall, evolve and sign flows get a Mini copy, placed right after their stage's
        // status label.
        After(StatusLbl, _flowWall.Mini);
        After(ThinkStatusLbl, _flowEvolve.Mini);
        After(SignStatusLbl, _flowSign.Mini);
    }

    static void After(View anchor, View v)
    {
        // If the anchor is not inside a Layout, nothing is inserted and the mini view is never
        // shown.
        if (anchor.Parent is not Layout l)
            return;
        l.Children.Insert(l.Children.IndexOf(anchor) + 1, v);
    }

    static void Insert(Layout stage, View after, View flow)
    {
        var i = stage.Children.IndexOf(after);
        // Example: anchor at index 2 puts the flow at 3, while an anchor not found (-1) appends
        // the flow at position Count.
        stage.Children.Insert(i < 0 ? stage.Children.Count : i + 1, flow);
    }

    /// <summary>
    /// Lights d1 to d4 in turn with no branch, 90 ms apart (about 360 ms), then lights d5 with done
    /// choosing its Yes or No branch.
    /// </summary>
    async Task LightGdStepAsync(bool done)
    {
        foreach (var id in new[] { "d1", "d2", "d3", "d4" })
        {
            _flowGd.Light((id, (bool?)null));
            await Task.Delay(90);
        }
        _flowGd.Light(("d5", (bool?)done));
    }

    // ---------------- Stages ----------------
    void OnStageWall(object? s, TappedEventArgs e) => ShowStage(0);
    void OnStageLine(object? s, TappedEventArgs e) => ShowStage(1);
    void OnStageCompare(object? s, TappedEventArgs e) => ShowStage(2);
    void OnStageThink(object? s, TappedEventArgs e) => ShowStage(3);
    void OnStageSign(object? s, TappedEventArgs e) => ShowStage(4);

    /// <summary>
    /// Tab taps are ignored while _busy is set, so the visible stage cannot change during a running
    /// operation; indices 0 to 4 map to wall, line, compare, think and sign.
    /// </summary>
    void ShowStage(int stage)
    {
        if (_busy)
            return;
        PlaceSharedStages(engineer: false);
        WallStage.IsVisible = stage == 0;
        LineStage.IsVisible = stage == 1;
        CompareStage.IsVisible = stage == 2;
        ThinkStage.IsVisible = stage == 3;
        SignStage.IsVisible = stage == 4;
        MarkTab(StageWallTab, stage == 0);
        MarkTab(StageLineTab, stage == 1);
        MarkTab(StageCompareTab, stage == 2);
        MarkTab(StageThinkTab, stage == 3);
        MarkTab(StageSignTab, stage == 4);
        // Only stages 2 to 4 have an intro, and stages 0 and 1 fall to the default arm, so
        // StageIntro receives a null layout and a null key.
        var (overlay, key) = stage switch
        {
            2 => (CompareStage, "compare"),
            3 => (ThinkStage, "think"),
            4 => (SignStage, "sign"),
            _ => (null!, (string?)null),
        };
        StageIntro(((Layout)overlay, key));
    }

    /// <summary>
    /// A selected tab gets a Teal stroke 2 units thick on TealSoft, and every other tab gets a
    /// 1-unit TraceLine stroke on BoardSurface.
    /// </summary>
    static void MarkTab(Border b, bool selected)
    {
        b.Stroke = Token(selected ? "Teal" : "TraceLine");
        b.StrokeThickness = selected ? 2 : 1;
        b.BackgroundColor = Token(selected ? "TealSoft" : "BoardSurface");
    }

    /// <summary>
    /// Falls back to gray when there is no current Application, the key is absent, or the resource
    /// is not a Color.
    /// </summary>
    static Color Token(string key)
        => Application.Current?.Resources.TryGetValue(key, out var c) == true && c is Color col
            ? col : Colors.Gray;

    // ---------------- Stage 2: line follower ----------------
    void InitLineStage()
    {
        // The wall tab is marked selected, matching stage 0 as the starting view, and the robot is
        // drawn at the track's start pose before the first refresh.
        LineView.Drawable = _lineScene;
        LineChartView.Drawable = _lineChart;
        BuildCaseRows();
        PlaceRobotAtStart();
        MarkTab(StageWallTab, true);
        MarkTab(StageLineTab, false);
        MarkTab(StageCompareTab, false);
        MarkTab(StageThinkTab, false);
        MarkTab(StageSignTab, false);
        LineStatusLbl.Text = "املا جدول القرارات تحت، وبعدين درّب الموتورين وجرّبه على الخط.";
        RefreshLine();
    }

    LineRobot PoseFor(int ci) => LineFollowerRun.PoseForCase(_track, ci);

    /// <summary>
    /// The sensor reading is recomputed from the pose on every call, so the scene's sensor display
    /// follows the robot as it moves; Invalidate triggers the redraw.
    /// </summary>
    void ShowRobot(LineRobot r)
    {
        _lineScene.RobotX = r.X;
        _lineScene.RobotY = r.Y;
        _lineScene.Heading = r.Heading;
        _lineScene.Reading = r.Read(_track);
        LineView.Invalidate();
    }

    /// <summary>
    /// Example with durationMs = 1000: frames = 30, the first pause is min(250, 333) = 250 ms, and
    /// then 20 steps of 1/30 s run about 33 ms apart, roughly 910 ms in all. With durationMs = 60,
    /// frames = 1 and 1 × 2 / 3 = 0, so the robot is shown but never moves. Cancelling ct ends the
    /// animation with an exception thrown from Task.Delay.
    /// </summary>
    async Task AnimateCaseAsync(int ci, int durationMs, CancellationToken ct)
    {
        var r = PoseFor(ci);
        ShowRobot(r);
        HighlightCase(ci);
        // Motor speeds come from Decide, which uses the trained cells' predictions and not the
        // table entry, so the animation shows what the cells learned.
        var (l, rgt) = LineActions.Motors(Decide(Cases[ci]));
        // الواحد شايف الحساس قبل ما يلف، مش بعده — فنوقف شوية قبل ما ندوّر.
        var frames = Math.Max(1, durationMs / 33);
        await Task.Delay(Math.Min(250, durationMs / 3), ct);
        for (var f = 0; f < frames * 2 / 3; f++)
        {
            r.Step(l, rgt, 1f / 30f);
            ShowRobot(r);
            await Task.Delay(33, ct);
        }
    }

    void PlaceRobotAtStart()
    {
        // A fresh run is created only to read its initial robot pose and sensor reading.
        var run = new LineFollowerRun(_track);
        _lineScene.RobotX = run.Robot.X;
        _lineScene.RobotY = run.Robot.Y;
        _lineScene.Heading = run.Robot.Heading;
        _lineScene.Reading = run.Robot.Read(_track);
    }

    /// <summary>
    /// Rebuilds every case card from scratch, and _caseUi is cleared in step, so entry c always
    /// describes case c.
    /// </summary>
    void BuildCaseRows()
    {
        CaseRows.Children.Clear();
        _caseUi.Clear();
        for (var c = 0; c < Cases.Length; c++)
        {
            // Copying c gives each tap handler its own index; capturing c directly would make
            // every handler see the final value Cases.Length.
            var caseIndex = c;
            var title = new Label { Text = CaseTitles[c], Style = (Style)Application.Current!.Resources["TileTitle"], FontSize = 14.5 };
            var status = new Label { Style = (Style)Application.Current!.Resources["BodyText"], FontSize = 12 };
            // Left-to-right flow keeps the left sensor dot (Cases[c][0]) on the left even when the
            // page lays out right to left.
            var sensors = new HorizontalStackLayout
            {
                Spacing = 6,
                FlowDirection = FlowDirection.LeftToRight,
                VerticalOptions = LayoutOptions.Center,
                Children = { SensorDot(Cases[c][0] == 1), SensorDot(Cases[c][1] == 1) },
            };
            var top = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
            };
            top.Add(new VerticalStackLayout { Spacing = 1, Children = { title, status } }, 0, 0);
            top.Add(sensors, 1, 0);
            var choiceRow = new Grid { ColumnSpacing = 6 };
            var choices = new Border[ActionChoices.Length];
            for (var i = 0; i < ActionChoices.Length; i++)
            {
                // One star column per action gives every choice button equal width.
                choiceRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                var (action, glyph, name) = ActionChoices[i];
                Border choice = new()
                {
                    Style = (Style)Resources["LabButton"],
                    HeightRequest = 44,
                    Padding = new Thickness(4, 0),
                    Content = new VerticalStackLayout
                    {
                        Spacing = 0,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        Children =
                        {
                            new Label { Text = glyph, Style = (Style)Application.Current!.Resources["IconGlyph"], FontSize = 13, TextColor = Token("Silkscreen") },
                            new Label { Text = name, Style = (Style)Application.Current!.Resources["BodyText"], FontSize = 11.5, TextColor = Token("Silkscreen"), HorizontalTextAlignment = TextAlignment.Center },
                        },
                    },
                };
                var tap = new TapGestureRecognizer();
                tap.Tapped += (_, _) => ChooseAction(caseIndex, action);
                choice.GestureRecognizers.Add(tap);
                choices[i] = choice;
                choiceRow.Add(choice, i, 0);
            }
            var card = new Border
            {
                Style = (Style)Application.Current!.Resources["Surface"],
                Padding = new Thickness(12, 10),
                Content = new VerticalStackLayout { Spacing = 8, Children = { top, choiceRow } },
            };
            CaseRows.Children.Add(card);
            // Each entry stores the card, its status label and its choice borders in ActionChoices
            // order.
            _caseUi.Add((card, status, choices));
        }
    }

    /// <summary>
    /// A corner radius of half the 14-unit size makes a circle, filled when the sensor sees the
    /// line and outlined otherwise.
    /// </summary>
    static Border SensorDot(bool onLine)
        => new()
        {
            WidthRequest = 14,
            HeightRequest = 14,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 7 },
            Stroke = Token("Silkscreen"),
            StrokeThickness = 1.5,
            BackgroundColor = onLine ? Token("Silkscreen") : Colors.Transparent,
        };

    void ChooseAction(int caseIndex, LineAction action)
    {
        if (_busy)
            return;
        // تكرار نفس الاختيار بيشيله.
        _table[caseIndex] = _table[caseIndex] == action ? null : action;
        _lineFocus = caseIndex;
        LineStatusLbl.Text = _table[caseIndex] is { } a
            ? $"اتسجّل: لما {CaseTitles[caseIndex]}، الروبوت {ActionText(a)}."
            : $"اتشال المثال: {CaseTitles[caseIndex]}.";
        RefreshLine();
    }

    static string ActionText(LineAction a) => a switch
    {
        LineAction.Forward => "يمشي قدّام",
        LineAction.TurnLeft => "يلف شمال",
        LineAction.TurnRight => "يلف يمين",
        _ => "يقف",
    };

    /// <summary>
    /// Scans only indices 0 to 3, returning the cases that have an action; for example, {Forward,
    /// null, TurnLeft, null} gives [0, 2].
    /// </summary>
    int[] FilledCases() => Enumerable.Range(0, 4).Where(i => _table[i] != null).ToArray();

    /// <summary>
    /// Each filled case becomes one example whose input is that case's sensor pair and whose label
    /// is the chosen action's left or right motor value, so both motors train on the same inputs
    /// with different targets; an empty table gives an empty list.
    /// </summary>
    List<BinaryExample> MotorData(bool left)
        => FilledCases()
            .Select(i =>
            {
                var (l, r) = LineActions.Motors(_table[i]!.Value);
                return new BinaryExample(Cases[i], left ? l : r);
            })
            .ToList();

    LineAction Decide(int[] reading)
        => LineActions.FromMotors(_leftMotor.Predict(reading), _rightMotor.Predict(reading));

    /// <summary>
    /// Mistakes are counted per motor and summed, so a case that both cells get wrong counts twice,
    /// and the total can reach twice the number of filled cases.
    /// </summary>
    int LineMistakes()
        => _leftMotor.CountMistakes(MotorData(true)) + _rightMotor.CountMistakes(MotorData(false));
}
