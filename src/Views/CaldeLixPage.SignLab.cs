/*
 * Keeps the child's wall examples and sign drawings in Preferences as JSON and restores them, and
 * runs the sign lab. In the lab an 8x8 pad works in two modes: drawing, where labelled drawings
 * are collected, or picking cells for a hand-made "right arrow" rule. The rule is scored against
 * the fixed drawings in SignLab.OtherKids, and a model is trained on the child's drawings and
 * scored against the same set. Most handlers return early while _busy is set, and TrainSignAsync
 * sets it for the whole background training. _signBrain stays null until training succeeds; while
 * it is null the pad makes no guesses and new examples don't trigger retraining.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Media;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Services;

namespace CylaRex.Views;
///////////////////////////////////////رسم وتدريب الإشارة//////////////////////////////////

public partial class CaldeLixPage
{
    /// <summary>يفتح رسالة الختام للمستوى الحالي، ومعاها زر تخطّي للمعلم.</summary>
    private void OpenOutro()
    {
        // Returns while a message or training run is still active, so a second outro can't start
        // over it.
        if (_busy) return; // مفيش فتح جديد والرسالة/التدريب لسه شغّالين
        _endBtn.IsVisible = false;
        _endIntro.IsVisible = true;
        // The text key is "outro_" plus the level's key. The first flag is true only on the
        // Explorer level, and the teacher flag plus the two captions go to the intro view.
        _endIntro.Load(CaldeLixIntro.For($"outro_{CaldeLixIntro.KeyOf(_endLevel)}"), _endLevel == CaldeLixLevel.Explorer, ClassroomService.Instance.IsTeacher, "خلّصت!", "تخطّي الختام (للمعلم)");
        ScrollToAsync(_endIntro);
    }

    // الشغل بيتسجّل في Preferences ويترجع لما الصفحة تتفتح تاني.
    private void SaveWork()
    {
        try
        {
            // Wall rows become [distance, 1 or 0 for stop], the wall weights become [Weights[0],
            // Bias], and each drawing becomes one '1'/'0' character per cell followed by its label
            // number. For example, a drawing whose label number is 2 ends in "2".
            var s = new SavedWork(
                Examples.Select(x => new[] { x.Distance, x.Stop ? 1 : 0 }).ToList(),
                new[] { _p.Weights[0], _p.Bias },
                _signExamples.Select(d => new string(d.Cells.Select(c => c ? '1' : '0').ToArray()) + (int)d.Label).ToList());
            // Any failure is only logged, so the value saved earlier stays in Preferences.
            Preferences.Set(WorkPref, JsonSerializer.Serialize(s));
        }
        catch (Exception ex) { CrashLogger.Write("CaldeLixPage.SaveWork", ex); }
    }

    private void RestoreWork()
    {
        try
        {
            var raw = Preferences.Get(WorkPref, "");
            // An empty string means nothing has been saved yet.
            if (raw.Length == 0) return;
            var s = JsonSerializer.Deserialize<SavedWork>(raw);
            if (s == null) return;

            // Wall data is restored only into an empty list, so restoring again adds no duplicate
            // rows.
            if (s.Wall is { Count: > 0 } w && Examples.Count == 0)
            {
                // Rows that don't have exactly two numbers are skipped silently.
                foreach (var e in w.Where(e => e.Length == 2)) Examples.Add(new AiExampleRow(e[0], e[1] == 1));
                // Weights are restored only when exactly two numbers were saved, the weight first
                // and then the bias.
                if (s.WallWeights is { Length: 2 } ws) { _p.Weights[0] = ws[0]; _p.Bias = ws[1]; }
                StatusLbl.Text = "أمثلتك من المرة اللي فاتت رجعت، والروبوت فاكر اللي اتعلّمه.";
                Refresh();
            }

            if (s.Signs is { Count: > 0 } sg && _signExamples.Count == 0)
            {
                // Only 65-character entries whose last character is '0'-'2' are kept. In the first
                // 64, any character other than '1' reads as an empty cell.
                foreach (var e in sg.Where(e => e.Length == 65 && e[64] is >= '0' and <= '2'))
                    _signExamples.Add(new Drawing(e.Take(64).Select(c => c == '1').ToArray(), (Sign)(e[64] - '0')));
                UpdateSignCounts();
                // The trained model is not saved, so _signBrain stays null and the child must
                // train again.
                SignStatusLbl.Text = "رسوماتك من المرة اللي فاتت رجعت. دوس «درّبه» عشان يتعلّم منها تاني.";
            }
        }
        catch (Exception ex) { CrashLogger.Write("CaldeLixPage.RestoreWork", ex); }
    }
    // ---------- الإشارات ----------

    private void InitSign()
    {
        SignPad.Drawable = _signPad;
        SignRuleGallery.Drawable = _signRuleGallery;
        SignAiGallery.Drawable = _signAiGallery;
        SignExamplesView.Drawable = _signExamplesGallery;
        SignW0.Drawable = _signWeights[0];
        SignW1.Drawable = _signWeights[1];
        SignW2.Drawable = _signWeights[2];

        // معرض الشرح والنتيجة فيهم رسومات أطفال تانيين، ثابتة ومعروف جوابها.
        _signRuleGallery.Drawings = _signAiGallery.Drawings = SignLab.OtherKids;
        foreach (var g in new[] { SignRuleGallery, SignAiGallery })
        {
            var gallery = g;
            gallery.SizeChanged += (_, _) =>
            {
                // Width is 0 before the first layout, so the height is set only once a real width
                // is known.
                if (gallery.Width > 0) gallery.HeightRequest = SignGalleryDrawable.HeightFor((float)gallery.Width, SignLab.OtherKids.Count);
            };
        }
        // رسوماتك كلها في شبكة واحدة، وارتفاعها بيتظبط على عددها.
        SignExamplesView.SizeChanged += (_, _) => FitSignExamples();

        // المساحة ما بتتعرفش إلا أول ما الكارت يرسمها، فارتفاع اللوحة بيتظبط بعد ما نعرف العرض.
        SignPad.SizeChanged += (_, _) => { if (SignPad.Width > 0) SignPad.HeightRequest = Math.Min(SignPad.Width, 320); };

        // One row per sign, where index i matches SignLab.NamesAr, _signBarViews and _signBarPct.
        // The columns are a 74-wide name, a star-sized bar and a 46-wide percent. Left-to-right
        // flow keeps the bars filling from the left on this right-to-left page.
        for (var i = 0; i < 3; i++)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition(74));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(46));
            row.Add(new Label { Text = SignLab.NamesAr[i], Style = (Style)Application.Current.Resources["BodyText"], FontSize = 13, VerticalOptions = LayoutOptions.Center }, 0, 0);
            _signBarViews[i] = new ProgressBar { ProgressColor = Token("Teal"), BackgroundColor = Token("BoardRaised"), VerticalOptions = LayoutOptions.Center, FlowDirection = FlowDirection.LeftToRight };
            row.Add(_signBarViews[i], 1, 0);
            _signBarPct[i] = new Label { FontFamily = "Mono", FontSize = 12.5, TextColor = Token("Silkscreen"), FlowDirection = FlowDirection.LeftToRight, HorizontalTextAlignment = TextAlignment.End, VerticalOptions = LayoutOptions.Center };
            row.Add(_signBarPct[i], 2, 0);
            SignBars.Children.Add(row);
        }
        // يبدأ بوضع الرسم
        SetSignMode(ruleMode: false);
        // Run after SetSignMode so the counts label and examples gallery show the restored
        // drawings.
        UpdateSignCounts();
    }

    private void SetSignMode(bool ruleMode)
    {
        _signRuleMode = ruleMode;
        // The pad gets the picked set only in rule mode, so picked cells are highlighted only
        // there.
        _signPad.Picked = ruleMode ? _signPicked : null;
        SignModeLbl.Text = ruleMode ? "دوس على المربعات اللي لازم تبقى ملوّنة في أي سهم يمين" : "ارسم إشارة بصباعك: سهم يمين، أو سهم شمال، أو علامة قف (×)";
        MarkTab(SignRuleModeBtn, ruleMode);
        SignTeachRow.IsVisible = SignTeachHint.IsVisible = !ruleMode;
        SignPad.Invalidate();
    }

    private void OnSignPadStart(object? _, TouchEventArgs e)
    {
        // CellAt gives a negative index for touches outside the grid.
        if (_busy || e.Touches.Length == 0) return;
        var cell = _signPad.CellAt(e.Touches[0]);
        if (cell < 0) return;
        if (_signRuleMode)
        {
            // Toggles the cell: Remove returns false when it wasn't picked, so it gets added.
            if (!_signPicked.Remove(cell)) _signPicked.Add(cell);
            SignPad.Invalidate();
            return;
        }
        // The first cell decides the whole stroke. Starting on a filled cell sets _signErasing, so
        // dragging then clears cells, and starting on an empty cell fills them.
        _signErasing = _signPad.Cells[cell];
        _signPad.Cells[cell] = !_signErasing;
        SignPad.Invalidate();
    }
    private void OnSignPadDrag(object? _, TouchEventArgs e)
    {
        // Rule mode reacts only to taps; dragging would toggle the same cells again and again.
        if (_busy || _signRuleMode) return;
        foreach (var t in e.Touches)
        {
            var cell = _signPad.CellAt(t);
            if (cell >= 0) _signPad.Cells[cell] = !_signErasing;
        }
        SignPad.Invalidate();
    }
    private void OnSignPadEnd(object? _, TouchEventArgs e)
    {
        // Guessing needs a trained brain, so before training a finished stroke does nothing.
        if (_signRuleMode || _signBrain == null) return;
        ShowSignGuess();
    }

    private void OnSignClear(object? _, TappedEventArgs e)
    {
        if (_busy) return;
        if (_signRuleMode) _signPicked.Clear();
        else Array.Clear(_signPad.Cells);
        SignGuessBox.IsVisible = false;
        SignPad.Invalidate();
    }

    /// <summary>
    /// The cells are cloned because the pad array is cleared right after an example is stored.
    /// </summary>
    private Drawing PadDrawing(Sign label) => new((bool[])_signPad.Cells.Clone(), label);

    /// <summary>يقلب بين وضع القاعدة بالمربعات ووضع الرسم.</summary>
    private void OnSignRuleMode(object? _, TappedEventArgs e)
    {
        if (_busy) return;
        SetSignMode(!_signRuleMode);
        if (_signRuleMode) ScrollToAsync(SignPadCard);
    }

    private void OnSignRuleTry(object? _, TappedEventArgs e)
    {
        if (_busy) return;
        if (_signPicked.Count == 0)
        {
            SetSignMode(true);
            SignStatusLbl.Text = "اختار المربعات الأول: دوس عليها في اللوحة.";
            ScrollToAsync(SignPadCard);
            return;
        }
        var others = SignLab.OtherKids;
        // The score's right-arrow hit count is kept in _signRuleRights so ShowSignBrain can
        // compare the rule with the model.
        var score = SignLab.ScorePixelRule(_signPicked, others);
        _signRuleRights = score.RightsFound;
        // علامة صح على الرسمة اللي القاعدة حكمت عليها صح، و× على اللي غلطت فيها.
        _signRuleGallery.Marks = others.Select(d => _signPicked.All(i => SignLab.Center(d).Cells[i]) != (d.Label == Sign.Right) ? GalleryMark.Wrong : GalleryMark.Right).ToList();
        SignRuleResult.IsVisible = true;
        SignRuleGallery.Invalidate();
        SignRuleResultLbl.Text = $"قاعدتك عرفت {score.RightsFound} من {score.RightsTotal} سهم يمين" +
            (score.FalseAlarms == 0 ? "، وما غلطتش في الإشارات التانية."
                : $"، وقالت على {score.FalseAlarms} رسمة تانية إنها سهم يمين وهي مش كده.");
        SignRuleTruthLbl.Text = $"مش ذنبك. جرّبنا كل القواعد اللي فيها 3 مربعات أو أقل، وأحسنها عرفت {8} بس من {score.RightsTotal} وغلطت في {2}. " +
            @"كل طفل بيرسم بطريقته: أكبر، أصغر، أتخن، في مكان تاني. مفيش مربعات ثابتة تنفع للكل. (قبل الاختبار بنحط كل رسمة في نص الشبكة، ونفس المساعدة دي بنديها للذكاء الاصطناعي.)";
        // Back to drawing mode, so the teach buttons show again under the result.
        SetSignMode(ruleMode: false);
    }

    private void OnSignTeachRight(object? _, TappedEventArgs e) => SignTeach(Sign.Right);
    private void OnSignTeachLeft(object? _, TappedEventArgs e) => SignTeach(Sign.Left);
    private void OnSignTeachStop(object? _, TappedEventArgs e) => SignTeach(Sign.Stop);

    private void SignTeach(Sign label)
    {
        if (_busy) return;
        if (_signRuleMode) SetSignMode(false);   // وضع القواعد بالمربعات كان لازم يترفع هنا وإلا زر التدريب بالرسم مش هيشتغل
        // An empty pad would store a blank example, so it is refused with a hint.
        if (!_signPad.Cells.Any(c => c)) { SignStatusLbl.Text = "ارسم الإشارة على اللوحة الأول، وبعدين قوله هي إيه."; ScrollToAsync(SignPadCard); return; }
        // Stored before the pad is cleared; PadDrawing clones the cells, so clearing doesn't touch
        // the example.
        _signExamples.Add(PadDrawing(label));
        Array.Clear(_signPad.Cells);
        SignGuessBox.IsVisible = false;
        SignPad.Invalidate();
        UpdateSignCounts();
        // لو الذكاء اتدرّب قبل كده، يتدرّب تاني على طول عشان يضم الرسمة الجديدة
        if (_signBrain != null)
        {
            _flowSign.Light(("g5", false));
            // The task isn't awaited. TrainSignAsync sets _busy itself and returns at once if
            // training is already running.
            TrainSignAsync($"اتعلّم من رسمتك الجديدة ({SignLab.NamesAr[(int)label]}). ارسم تاني وشوف.");
        }
        else SignStatusLbl.Text = $"اتسجّلت: {SignLab.NamesAr[(int)label]}. ارسم اللي بعدها.";
    }

    private void UpdateSignCounts()
    {
        // Local counter of the stored drawings with label s.
        int Count(Sign s) => _signExamples.Count(d => d.Label == s);
        SignCountsLbl.Text = $"أمثلتك: سهم يمين {Count(Sign.Right)} · سهم شمال {Count(Sign.Left)} · قف {Count(Sign.Stop)}";
        // A copy is given to the gallery, so later changes to _signExamples don't show until this
        // runs again.
        _signExamplesGallery.Drawings = _signExamples.ToList();
        FitSignExamples();
        SignExamplesView.Invalidate();
    }

    /// <summary>يظبط ارتفاع معرض الأمثلة على عددها، عشان أمثلة الطفل كلها تفضل باينة.</summary>
    private void FitSignExamples()
    {
        if (SignExamplesView.Width <= 0) return;
        // Zero height hides the gallery when there are no examples.
        SignExamplesView.HeightRequest = _signExamples.Count == 0
            ? 0
            : SignGalleryDrawable.HeightFor((float)SignExamplesView.Width, _signExamples.Count);
    }

    private void OnSignForget(object? _, TappedEventArgs e)
    {
        if (_busy) return;
        _signExamples.Clear();
        // Clearing the brain stops pad guesses and automatic retraining until the next training
        // run.
        _signBrain = null;
        SignResultCard.IsVisible = SignGuessBox.IsVisible = false;
        UpdateSignCounts();
        SignStatusLbl.Text = "الأمثلة اتمسحت، والذكاء الاصطناعي نسي كل حاجة.";
    }

    private async void OnSignTrain(object? _, TappedEventArgs e)
    {
        if (_busy) return;
        await TrainSignAsync("اتعلّم! ارسم أي إشارة على اللوحة وشوف هيقول إيه. لو غلط، دوس على الاسم الصح تحت اللوحة وهو يتعلّم منها.");
    }

    private async Task TrainSignAsync(string doneText)
    {
        if (_busy) return;
        // Every Sign value needs at least one example. With two right arrows and one left, Stop is
        // missing, so it is named and the method returns before _busy is set.
        var missing = Enum.GetValues<Sign>().Where(s => _signExamples.All(d => d.Label != s)).ToList();
        if (missing.Count > 0) { SignStatusLbl.Text = "لسه ما علّمتوش: " + string.Join("، ", missing.Select(m => SignLab.NamesAr[(int)m])) + ". ارسم كل إشارة مرة على الأقل."; return; }
        // From here every handler that checks _busy is blocked until the finally block clears it.
        SetBusy(true);
        try
        {
            var examples = _signExamples.ToList();   // نسخة ثابتة من الأمثلة للتدريب في الخلفية
            SignStatusLbl.Text = "بيتعلّم من رسوماتك…";
            var (brain, correct, augCount, lossLeft) = await Task.Run(() =>
            {
                // The model trains on the copied list for 300 steps, the number quoted in
                // SignMathLbl. The loss is measured on the augmented set built from the same
                // examples.
                var b = SignLab.Train(examples, 300, 0.5);
                var aug = SignLab.Augment(examples);
                return (b, SignLab.CountCorrect(b, SignLab.OtherKids), aug.Count, b.Loss(aug));
            });
            // Assigned after the await, back on the calling context, so later handlers see the new
            // model.
            _signBrain = brain;
            // بنوري الطفل الأرقام: عدد أمثلة التدريب بعد التوسيط والتحريك، والخطأ، وعدد الأوزان.
            SignMathLbl.Text = $"{examples.Count} رسمة بتوعك بقوا {augCount} مثال تدريب بعد التوسيط والتحريك. " +
                $"بعد 300 خطوة تدرّج، متوسط الخطأ على الأمثلة دي بقى {F3(lossLeft)}. عدد الأوزان: {brain.ParameterCount}.";
            ShowSignBrain(correct, examples.Count);
            SignStatusLbl.Text = doneText;
            // An unfinished drawing left on the pad gets guessed by the new model straight away.
            if (_signPad.Cells.Any(c => c)) ShowSignGuess();   // لو في رسمة على اللوحة، يخمّنها على طول

            SoundService.PlayGentle();   // نغمة هادية عند التدريب
            // The sign stage counts as done only after training succeeds; an exception skips this
            // line.
            CompleteStage(SharedStage("sign"));
        }
        catch (Exception ex) { CrashLogger.Write("CaldeLixPage.TrainSignAsync", ex); }
        finally { SetBusy(false); }
    }

    private void ShowSignBrain(int correct, int exampleCount)
    {
        if (_signBrain == null) return;
        var others = SignLab.OtherKids;

        // رسومات أطفال ما الذكاء شافهاش ومعروف جوابها الصح، فالعلامة تتحسب عليها.
        _signAiGallery.Marks = others.Select(d => SignLab.Recognise(_signBrain, d).Guess == d.Label ? GalleryMark.Right : GalleryMark.Wrong).ToList();
        SignAiGallery.Invalidate();

        // Training needs every label, so each group has at least one drawing. The hint to add more
        // appears when any sign has fewer than 3.
        var smallest = _signExamples.GroupBy(d => d.Label).Min(g => g.Count());
        SignAiResultLbl.Text = $"عرف {correct} من {others.Count} رسمة لأطفال ما شافهمش قبل كده، بعد ما اتعلّم من {exampleCount} رسمة بتوعك بس." +
            (smallest < 3 ? " لو ضفت أمثلة أكتر لكل إشارة وبأشكال مختلفة، هيبقى أشطر." : "");

        // The largest first-layer weight sets the colour scale for all three weight pictures.
        // DefaultIfEmpty covers an empty layer, and the 1e-6 floor keeps the scale positive when
        // every weight is zero or below, e.g. a maximum of -0.2 gives 1e-6.
        var scale = _signBrain.W[0].SelectMany(w => w).DefaultIfEmpty(1).Max();
        // Row i of the first layer holds the pixel weights for sign i.
        for (var i = 0; i < 3; i++) { _signWeights[i].Weights = _signBrain.W[0][i]; _signWeights[i].Scale = Math.Max(scale, 1e-6); }
        SignW0.Invalidate(); SignW1.Invalidate(); SignW2.Invalidate();

        var n = _signBrain.ParameterCount;
        var rights = others.Count(d => d.Label == Sign.Right);
        var rightsOk = others.Count(d => d.Label == Sign.Right && SignLab.Recognise(_signBrain, d).Guess == Sign.Right);
        // The rule comparison is added only when _signRuleRights is zero or more, so it appears
        // only when a rule score has been stored.
        SignInsightLbl.Text = (_signRuleRights >= 0 ? $"في الأسهم اليمين: قاعدتك عرفت {_signRuleRights} من {rights}، وهو عرف {rightsOk} من {rights}، وكمان بيفرّق بين الشمال والقف. " : "") +
            $"قاعدته {n} رقم: 64 رقم لكل إشارة زي الصور اللي فوق، وكمان 3 أرقام زيادة. مستحيل حد يكتبها بإيده، بس هو لقاها لوحده من الأمثلة. " +
            "وده بالظبط اللي بيخلّي الموبايل يعرف وشّك، والعربية تقرا إشارات المرور: قواعد محدش يقدر يكتبها، اتعلّمت من أمثلة.";
        SignResultCard.IsVisible = true;
    }
}
