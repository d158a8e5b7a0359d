/*
 * Drives the lab page's body and part editing: it fills the size sliders and material chips from
 * the selected body, writes slider, chip and rotation changes back into `_project`, and adds or
 * removes bodies and parts with the limits and confirmations each case needs. Almost every change
 * follows one order: mutate the model, call `SendProject` so the 3D view updates, then
 * `ScheduleSave`. The methods share `_project`, `CurrentBody`, `_selectedBodyId`, `_selectedId`
 * and the `_suppressSliders` flag. `ShowPick` builds the card for whichever part or body is
 * selected, and `ShowIssues` turns the first layout issue or warning into one message bar.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Helpers;
using CylaRex.Models.Structures;
using System.Linq;
using System.Text.Json;

namespace CylaRex.Views;

public partial class Builder3DLabPage : ContentPage
{
    /// <summary>
    /// Copies the current body into the sliders, labels and chips; it does nothing when no body is
    /// selected.
    /// </summary>
    void SyncBodyControls()
    {
        var b = CurrentBody;
        if (b == null) return;
        var cyl = b.Kind == "cylinder";
        var prof = b.Kind == "profile";
        // Setting slider values fires `OnSizeChanged`; the flag makes that handler skip these
        // writes, so merely selecting a body never resizes it, sends the project or schedules a
        // save.
        _suppressSliders = true;
        // A cylinder has no width or depth of its own, so the width slider shows and edits its
        // diameter instead.
        WSlider.Value = cyl ? b.Dia : b.W;
        DSlider.Value = b.D;
        HSlider.Value = b.H;
        _suppressSliders = false;
        // Depth only applies to boxes; for a drawn profile the side extent comes from its outline.
        DRow.IsVisible = !cyl && !prof;
        // With a single body there is nothing to choose between, so the title is blanked and
        // hidden.
        BodyTitleLbl.Text = _project.Bodies.Count > 1
            ? "بتعدّل: " + BodyName(b) + " — المس جسم تاني عشان تختاره"
            : "";
        BodyTitleLbl.IsVisible = _project.Bodies.Count > 1;
        RefreshSizeLabels();
        RefreshMaterialChips();
        // The delete tile is rebuilt on every sync because its label and closure hold this
        // particular body; the old tile is removed first so `MaterialHost` never holds two.
        if (_bodyDeleteTile != null) MaterialHost.Remove(_bodyDeleteTile);
        _bodyDeleteTile = Tile("\uF1F8", "احذف " + BodyName(b), Theme.Copper, Theme.CopperSoft,
            () => { if (_project.Bodies.Count < 2)
                {
                    DisplayAlertAsync("ده آخر جسم", "المشروع محتاج جسم واحد على الأقل يشيل الإلكترونيات — ضيف صندوق أو ارسم شكل الأول، وبعدين احذف ده.", "تمام");
                    return;
                } OnDeleteBody(b); }).Item1;
        _bodyDeleteTile.Margin = new Thickness(8, 0, 0, 6);
        MaterialHost.Add(_bodyDeleteTile);
    }

    /// <summary>
    /// Labels read the slider values rather than the body, so they follow a drag at once; the
    /// `(long)` cast truncates, e.g. 37.9 shows as 37.
    /// </summary>
    void RefreshSizeLabels()
    {
        var cyl = CurrentBody?.Kind == "cylinder";
        var prof = CurrentBody?.Kind == "profile";
        WLbl.Text = $"{(cyl ? "القطر" : "العرض")} {Theme.Digits((long)WSlider.Value)} مم";
        DLbl.Text = $"العمق {Theme.Digits((long)DSlider.Value)} مم";
        HLbl.Text = $"{(prof ? "السُمك" : "الارتفاع")} {Theme.Digits((long)HSlider.Value)} مم";
    }

    /// <summary>
    /// Writes slider positions into the current body, snapped to even millimetres.
    /// </summary>
    void OnSizeChanged(object sender, ValueChangedEventArgs e)
    {
        // Rounds to the nearest even number using .NET's default banker's rounding: 39 gives 19.5,
        // which rounds to 20, so 40; 37 gives 18.5, which rounds to 18, so 36.
        double Even(double v) => Math.Round(v / 2) * 2;
        var b = CurrentBody;
        if (b == null || _suppressSliders) return;
        // Cylinders take only the diameter, and profiles with an outline take only the width; a
        // profile whose `Outline` is null falls through to the box branch.
        if (b.Kind == "cylinder")
            b.Dia = Even(WSlider.Value);
        else if (b.Kind == "profile" && b.Outline != null)
        {
            // دمج: المرسوم بيتمدّد زي طبيعته — الأبعاد الجانبية من الرسم نفسه.
            b.W = Even(WSlider.Value);
            // The outline is replaced by the result of `ScaleTo` for the new width, so the drawn
            // shape and `W` stay in step.
            b.Outline = SketchShape.ScaleTo(b.Outline, b.W);
        }
        else
        {
            b.W = Even(WSlider.Value);
            b.D = Even(DSlider.Value);
        }
        // Height applies to every kind; for a profile it is shown as thickness.
        b.H = Even(HSlider.Value);
        RefreshSizeLabels();
        // السحب ينزل قيم كتير في الثانية — نبعت ونحفظ بعد ما السحب يهدا بس.
        if (_resizeDebounce == null)
        {
            _resizeDebounce = Dispatcher.CreateTimer();
            _resizeDebounce.Interval = TimeSpan.FromMilliseconds(140);
            _resizeDebounce.IsRepeating = false;
            _resizeDebounce.Tick += (_, _) => { SendProject(); ScheduleSave(); };
        }
        _resizeDebounce.Stop();
        _resizeDebounce.Start();
    }

    /// <summary>
    /// Builds one chip per entry in `Materials` and one round colour dot per entry in `Filaments`,
    /// keyed in `_materialChips` and `_colorChips` so `RefreshMaterialChips` can repaint them
    /// later.
    /// </summary>
    void BuildMaterialChips()
    {
        foreach (var (key, label) in Materials)
        {
            // Only the `pla` chip gets a glyph; the others are text only.
            var chip = Chip(key == "pla" ? "\uF1B2" : null, label, () => SetMaterial(key));
            chip.Margin = new Thickness(0, 0, 8, 6);
            _materialChips[key] = chip;
            MaterialHost.Add(chip);
        }
        foreach (var (hex, name) in Filaments)
        {
            var dot = new Border
            {
                WidthRequest = 30,
                HeightRequest = 30,
                Margin = new Thickness(0, 0, 8, 4),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 15 },
                StrokeThickness = 2,
                BackgroundColor = Color.FromArgb(hex),
            };
            // The filament name becomes the accessibility description, since the dot itself shows
            // only a colour.
            SemanticProperties.SetDescription(dot, name);
            var captured = hex;
            dot.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => SetColor(captured)) });
            _colorChips[hex] = dot;
            ColorHost.Add(dot);
        }
    }

    /// <summary>
    /// Material and colour changes follow the same path: update the body, repaint the chips, send
    /// the project, then save.
    /// </summary>
    void SetMaterial(string key)
    {
        var b = CurrentBody;
        if (b == null) return;
        b.Material = key;
        RefreshMaterialChips();
        SendProject();
        ScheduleSave();
    }

    void SetColor(string hex)
    {
        var b = CurrentBody;
        if (b == null) return;
        b.Color = hex;
        RefreshMaterialChips();
        SendProject();
        ScheduleSave();
    }

    /// <summary>
    /// With no body selected, the chips highlight `mdf`.
    /// </summary>
    void RefreshMaterialChips()
    {
        var b = CurrentBody;
        var active = b?.Material ?? "mdf";
        foreach (var (key, chip) in _materialChips) PaintChip(chip, key == active);
        // Filament colours only matter for printed bodies, so the colour row is shown only for
        // `pla`.
        ColorHost.IsVisible = active == "pla";
        foreach (var (hex, dot) in _colorChips)
            dot.Stroke = string.Equals(hex, b?.Color, StringComparison.OrdinalIgnoreCase)
                ? Theme.Silkscreen
                : Theme.TraceLine;
    }

    /// <summary>
    /// Adds four tiles to the bodies tab: two add a body kind directly, one opens the sketcher and
    /// one loads the robot template.
    /// </summary>
    void BuildBodiesTab()
    {
        BodiesTab.Add(Tile("\uF466", "صندوق", Theme.Copper, Theme.CopperSoft, () => OnAddBody("box")).Item1);
        BodiesTab.Add(Tile("\uF1C0", "أسطوانة", Theme.Copper, Theme.CopperSoft, () => OnAddBody("cylinder")).Item1);
        BodiesTab.Add(Tile("\uF304", "ارسم شكل", Theme.Copper, Theme.CopperSoft, OpenSketch).Item1);
        BodiesTab.Add(Tile("\uF544", "قالب روبوت", Theme.Copper, Theme.CopperSoft, OnRobotTemplate).Item1);
    }

    async void OnAddBody(string kind)
    {
        if (_project == null) return;
        // At most six bodies are allowed; the seventh add is refused here.
        if (_project.Bodies.Count >= 6)
        {
            await DisplayAlertAsync("كفاية كده", "آخرك ٦ أجسام في المشروع الواحد.", "تمام");
            return;
        }
        var b = EnclosureKit.AddBody(_project, kind);
        // The new body becomes the selection and any selected part is cleared.
        _selectedBodyId = b.Id;
        _selectedId = null;
        // When the user accepts replacing the default box, that path has already sent, synced and
        // saved, so the rest is skipped.
        if (await OfferDropDefaultBoxAsync(b)) return; // الاستبدال بيبعت المشروع لوحده
        SendProject(placeBodyId: b.Id);
        SyncBodyControls();
        ScheduleSave();
    }

    /// جسم افتراضي لسه مفيهوش حاجة — علبة الخشب اللي بيجيبها النموذج.
    EnclosureBody UntouchedDefaultBox(EnclosureBody except)
    {
        // Returns the other box only when the project has exactly two bodies, the new one and that
        // box, and the box holds nothing beyond the three starter part types; an empty box also
        // qualifies, because `All` is true on an empty list.
        if (_project == null) return null;
        var box = _project.Bodies.FirstOrDefault(x => x != except && x.Kind == "box");
        if (box == null || _project.Bodies.Count != 2) return null;
        // لازم يبقى فاضي بالظبط: ميكروكنترولر، بريدبورد وبطارية بس.
        var inside = _project.Parts.Where(p => p.Body == box.Id).Select(p => p.Type).ToList();
        return inside.All(t => t is "uno" or "breadboard" or "battery9v") ? box : null;
    }

    /// بيسأل لما تضيف جسم مفيهوش حاجة جمب العلبة الافتراضية، مش بيشيلهامن غير سؤال.
    async Task<bool> OfferDropDefaultBoxAsync(EnclosureBody fresh)
    {
        // Returns true only when the default box was actually removed; it returns false with
        // nothing changed when there is no candidate or the user declines.
        var box = UntouchedDefaultBox(fresh);
        if (box == null || _project == null) return false;
        if (!await DisplayAlertAsync("الصندوق الافتراضي", "تشيل الصندوق اللي نزل مع المشروع وتنقل الأردوينو والبريدبورد والبطارية للجسم الجديد؟",
                "أيوه شيله", "خليه")) return false;
        // Fitting runs while the old box still exists, before it is removed; the returned flag
        // decides whether the "we enlarged it" alert is shown at the end.
        var grew = EnclosureKit.FitForElectronics(_project, fresh, box);
        EnclosureKit.RemoveBody(_project, box);
        fresh.X = fresh.Z = 0; // نقعد تحت القلب: الكل في مكانه الصح جوّا علبته
        _selectedBodyId = fresh.Id;
        SendProject(resolve: true);
        SyncBodyControls();
        ScheduleSave();
        if (grew)
            await DisplayAlertAsync("كبّرنا الجسم", "الإلكترونيات ماكانتش هتدخل جوّاه، فكبّرناه على قدها. تقدر تظبط المقاس من تبويب «الجسم».", "تمام");
        return true;
    }

    /// <summary>
    /// Replaces the whole project with the robot template after the user confirms.
    /// </summary>
    async void OnRobotTemplate()
    {
        if (_project == null) return;
        if (!await DisplayAlertAsync("قالب روبوت", "هيبدأ مشروع جديد: روبوت بعجلتين — جسم خشب على مواتير فيه الإلكترونيات والدرايفر، وراس مطبوعة 3D فوقه. المشروع الحالي هيتمسح.",
                "ابدأ", "إلغاء")) return;
        // Stop any running demo or code run first, so no bridge or timer keeps driving the scene.
        if (_demo) OnDemo();
        // Selections are cleared because the old ids no longer exist in the new project.
        _project = EnclosureKit.RobotTemplate();
        _selectedId = null;
        _selectedBodyId = null;
        PickCard.IsVisible = false;
        SyncBodyControls();
        SendProject(resolve: true);
        ScheduleSave();
    }

    /// <summary>
    /// Adds one tile per entry in `EnclosureKit.Palette`, each adding its part type.
    /// </summary>
    void BuildPalette()
    {
        foreach (var kind in EnclosureKit.Palette)
            PartsTab.Add(Tile(kind.Glyph, kind.Name, Theme.Copper, Theme.CopperSoft,
                () => OnAddPart(kind.Type)).Item1);
    }

    async void OnAddPart(string type)
    {
        if (_project == null) return;
        // `CannotAdd` returns a reason to show, or null when the part may be added.
        var why = EnclosureKit.CannotAdd(_project, type);
        if (why != null)
        {
            await DisplayAlertAsync("مش هينفع دلوقتي", why, "تمام");
            return;
        }
        // Parts of an `Inner` kind get no host body; wall parts go on the current body, which is
        // null when none is selected.
        var hostId = EnclosureKit.Kind(type).Inner ? null : CurrentBody?.Id;
        if (type is "motor" or "caster")
        {
            // Wheels can't mount on a drawn profile, so they are moved to the first box or
            // cylinder, and the add is refused when none exists.
            if (CurrentBody?.Kind == "profile")
            {
                hostId = _project.Bodies.FirstOrDefault(b => b.Kind != "profile")?.Id;
                if (hostId == null)
                {
                    await DisplayAlertAsync("مش هينفع هنا", "العجل بيتركّب تحت صندوق أو أسطوانة — ضيف جسم منهم الأول.", "تمام");
                    return;
                }
            }
        }
        var p = EnclosureKit.Add(_project, type, hostId);
        // Adding a motor asks the view to re-resolve the layout.
        SendProject(p.Id, resolve: type == "motor");
        ScheduleSave();
    }

    void OnPickToggle(object sender, TappedEventArgs e)
    {
        _pickOpen = !_pickOpen;
        ApplyPickFold();
    }

    void ApplyPickFold()
    {
        PickDetails.IsVisible = _pickOpen;
        PickToggleGlyph.Text = _pickOpen ? "\uF077" : "\uF078"; // شفرون فوق / تحت
    }

    /// <summary>
    /// Part selection wins over body selection; the action row is cleared first so each call
    /// rebuilds it from scratch.
    /// </summary>
    void ShowPick(bool bodyPicked)
    {
        PickActions.Clear();
        if (Selected is { } part)
        {
            var kind = EnclosureKit.Kind(part.Type);
            PickSilk.Text = EnclosureKit.Silk(part);
            PickTitle.Text = kind.Name;
            PickBody.Text = kind.Info;
            PickHint.Text = "اسحبه بصباعك عشان تحرّكه — ممكن تنقله لوش تاني أو لجسم تاني.";
            PickActions.Add(MiniTile("\uF2F9", "لف ٩٠°", OnRotatePart));
            if (part.Type == "servo")
            {
                PickBody.Text = part.LinkLid ? "مربوط بالغطا: ذراعه متثبّتة في الغطا من جوّه، فلما يلف ٩٠ درجة الغطا بيتفتح — زي سلة الزبالة الذكية." : kind.Info;
                // The link toggle flips `LinkLid` and calls `ShowPick` again; the part is still
                // selected, so the card is rebuilt with the new label and description.
                PickActions.Add(MiniTile("\uF0C1", part.LinkLid ? "فكّه من الغطا" : "اربطه بالغطا", () =>
                {
                    part.LinkLid = !part.LinkLid;
                    SendProject();
                    ShowPick(false);
                    ScheduleSave();
                }));
            }
            PickActions.Add(MiniTile("\uF1F8", "شيله", OnDeletePart));
            ApplyPickFold();
            PickCard.IsVisible = true;
            return;
        }
        // A body is shown only when the caller says one was picked; otherwise the card is hidden.
        var b = bodyPicked ? CurrentBody : null;
        if (b == null || _project == null)
        {
            PickCard.IsVisible = false;
            return;
        }
        var cyl = b.Kind == "cylinder";
        // For example, a laser-cut box 120 by 80 by 60 reads "BOX · 120 × 80 × 60 mm · LASER";
        // `:0` rounds each size to whole millimetres.
        PickSilk.Text = (b.Kind == "profile" && b.Outline != null
            ? $"DRAWN SHAPE · {b.W:0} × {SketchShape.Height(b.Outline):0} × {b.H:0} mm"
            : cyl
                ? $"CYLINDER · Ø{b.Dia:0} × {b.H:0} mm"
                : $"BOX · {b.W:0} × {b.D:0} × {b.H:0} mm")
            + (b.Material == "pla" ? " · 3D PRINT" : cyl ? " · LIVING HINGE" : " · LASER");
        PickTitle.Text = BodyName(b);
        PickBody.Text = b.Material == "pla"
            ? "بيتطبع على طابعة 3D — بيطلع في ملف STL."
            : b.Kind == "profile"
                ? "رسمتك بقت علبة: لوحين ليزر بنفس الشكل (أرضية وغطا) وحيطة خشب بتتني حوالين حدودها. اقلبه لقدّام عشان يقف."
                : cyl ? "قرصين وحيطة خشب بتتني بفضل شقوق صغيرة بيقصّها الليزر — بتطلع في ملف القص." : "ألواح بتتقص ليزر وبتتعشّق في بعض — بتطلع في ملف القص.";
        PickHint.Text = "اسحبه بصباعك عشان تحرّكه على الطاولة — حطّه فوق جسم تاني يقعد عليه.";
        PickActions.Add(MiniTile("\uF2F9", "لفّه", () => RotateBody(b, 0, 45, 0)));
        PickActions.Add(MiniTile("\uF2EA", "اقلبه لقدّام", () => RotateBody(b, 90, 0, 0)));
        PickActions.Add(MiniTile("\uF2F1", "اقلبه على جنبه", () => RotateBody(b, 0, 0, 90)));
        // Jumps to the body tab, where the size sliders are.
        PickActions.Add(MiniTile("\uF546", "مقاساته", () => { _openTab = "body"; RefreshTabs(); }));
        // The delete action is offered only when `CanRemoveBody` allows it.
        if (EnclosureKit.CanRemoveBody(_project, b))
            PickActions.Add(MiniTile("\uF1F8", "شيله", () => OnDeleteBody(b)));
        ApplyPickFold();
        PickCard.IsVisible = true;
    }

    void OnRotatePart()
    {
        var p = Selected;
        if (p == null) return;
        // Steps through 0, 90, 180 and 270 degrees; 270 plus 90 wraps to 0.
        p.Rot = (p.Rot + 90) % 360;
        SendProject();
        ScheduleSave();
    }

    async void OnDeletePart()
    {
        var p = Selected;
        if (p == null || _project == null) return;
        // The Arduino and breadboard can't be deleted. Deleting the driver or its battery first
        // asks for confirmation, then removes every motor and every `l298n` and `battery4aa` part
        // together, whichever of the two was selected.
        switch (p.Type)
        {
            case "uno" or "breadboard":
                await DisplayAlertAsync("ده أساس المشروع", "الأردوينو والبريدبورد عليهم كل التوصيلات — مينفعش المشروع يشتغل من غيرهم. لو عايز تنقلهم، اسحبهم لمكان تاني.", "تمام");
                return;
            case "l298n" or "battery4aa":
                if (!await DisplayAlertAsync("تشيل المواتير كمان؟", "الدرايفر وبطاريته بيشغّلوا المواتير — لو شلتهم المواتير هتتشال معاهم.",
                        "شيلهم", "إلغاء")) return;
                foreach (var motor in _project.Parts.Where(x => x.Type == "motor").ToList())
                    EnclosureKit.Remove(_project, motor);
                _project.Parts.RemoveAll(x => x.Type is "l298n" or "battery4aa");
                break;
            default:
                EnclosureKit.Remove(_project, p);
                break;
        }
        _selectedId = null;
        PickCard.IsVisible = false;
        SendProject();
        ScheduleSave();
    }

    /// <summary>
    /// Adds the step to each axis modulo 360, so turning Y from 315 by 45 gives 0.
    /// </summary>
    void RotateBody(EnclosureBody b, double dx, double dy, double dz)
    {
        b.RotX = (b.RotX + dx) % 360;
        b.RotY = (b.RotY + dy) % 360;
        b.RotZ = (b.RotZ + dz) % 360;
        SendProject();
        ScheduleSave();
    }

    async void OnDeleteBody(EnclosureBody b)
    {
        if (_project == null) return;
        // Builds the confirmation text from what deletion will cause: electronics moving to
        // `heir`, and wall parts, those not of an `Inner` kind, being removed with the body.
        var heir = EnclosureKit.HeirFor(_project, b);
        var onWalls = _project.Parts.Count(p => p.Body == b.Id && !EnclosureKit.Kind(p.Type).Inner);
        var lines = new List<string>();
        if (heir != null)
            lines.Add("الإلكترونيات اللي جوّاه هتتنقل لـ«" + BodyName(heir) + "».");
        if (onWalls > 0)
            lines.Add(onWalls == 1
                ? "المكوّن اللي على حيطانه هيتشال معاه."
                : "المكوّنات اللي على حيطانه (" + Theme.Digits(onWalls) + ") هتتشال معاه.");
        var ask = string.Join(Environment.NewLine, lines);
        // When there is nothing to report, the body is deleted without asking.
        if (ask.Length > 0 && !await DisplayAlertAsync("تشيل الجسم؟", ask,
                "شيله", "إلغاء")) return;
        // The view re-resolves the layout only when an heir body received the electronics.
        var heirless = heir != null;
        EnclosureKit.RemoveBody(_project, b);
        _selectedBodyId = null;
        PickCard.IsVisible = false;
        SyncBodyControls();
        SendProject(resolve: heirless);
        ScheduleSave();
    }

    /// مشاكل الهندسة — بنعرض أول واحدة بس، والباقي رقم جمبها.
    void ShowIssues()
    {
        if (_project == null)
        {
            IssueBar.IsVisible = false;
            return;
        }
        // With no layout issues, the bar falls back to the project's warnings and shows the first
        // one, or hides when there are none.
        if (_issues.Count == 0)
        {
            var warn = EnclosureKit.Warnings(_project);
            IssueBar.IsVisible = warn.Count > 0;
            if (warn.Count > 0)
                IssueLbl.Text = warn[0];
            return;
        }
        // Each issue is a JSON element; `code` picks the message and `id` names the part, and only
        // the `lid` message reads the numeric `need` and `have` fields.
        var i = _issues[0];
        var who = PartKindName(Str(i, "id"));
        string msg = Str(i, "code") switch
        {
            "overlap" => who + " و" + PartKindName(Str(i, "other")) + " راكبين على بعض — اسحب واحد فيهم بعيد.",
            "tooBig" => who + " أكبر من الوش اللي عليه — كبّر الجسم أو انقله لوش أكبر.",
            "outside" => who + " طالع برّه حدود الرسمة — اسحبه لجوّه الشكل.",
            "lid" => $"الغطا مش هيتقفل: {who} محتاج ارتفاع جوّه {Theme.Digits(i.GetProperty("need").GetInt32())} مم، والمتاح {Theme.Digits(i.GetProperty("have").GetInt32())} مم.",
            _ => "فيه مشكلة في المشروع.",
        };
        // With three issues, the first is shown followed by a note of two more.
        if (_issues.Count > 1) msg += " (و" + Theme.Digits(_issues.Count - 1) + " تنبيه كمان)";
        IssueLbl.Text = msg;
        IssueBar.IsVisible = true;
    }

}
