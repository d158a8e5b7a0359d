/*
 * Partial page logic for the buddy builder, covering both editing the selected piece and running
 * the live mode. In build mode, slider and button handlers find the selected piece through
 * RoboView.SelectedId, change that part or component in Body, and call RoboView.Invalidate to
 * redraw. The play toggle switches to live mode through EnterLiveMode. After that, OnLiveTick and
 * OnLiveFinger drive the shared RoboView.Anim state, and UpdateBattery reads and drains _energy.
 * Leaving live mode, or leaving the page, stops the hero code and saves energy under a per-buddy
 * preference key. Saving the buddy takes a snapshot image and stores a Clone of the buddy.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using CylaRex.Canvas.Buddy;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;
using CylaRex.ViewModels;

namespace CylaRex.Views;

/// <summary>
/// B.2 — builder لبطل الفتى ده.
/// يضيف جزء (مستطيل/كرة) أو قطعة جاهزة، يظبط لونها وحجمها وموضعها (سحب/بنط)،
/// يتكلم اسمه بصوت عربي، وحفظه في ألبوم "أبطالي" (كاتالوج + لقطة).
/// </summary>
public partial class BuddyBuilderPage : ContentPage
{
    // ===== تحكم في القطعة =====
    void OnDepthChanged(object sender, ValueChangedEventArgs e)
    {
        // _suppress short-circuits every slider handler here, so slider values set while it is on
        // are never written back to the model.
        if (_suppress) return;
        var p = SelPart;
        // The same slider means two things. For a part it is a raw depth D. For a component it is
        // a Y scale in percent, so 150 becomes SclY 1.5 and shows as "150%".
        if (p != null) { p.D = (float)e.NewValue; DepthValLbl.Text = $"{(int)e.NewValue}"; }
        else if (SelComp is { } c) { c.SclY = (float)(e.NewValue / 100.0); DepthValLbl.Text = $"{(int)e.NewValue}%"; }
        else return;
        RoboView.Invalidate();
    }
    /// <summary>كلمة عربية تشرح إلى أين ينزلق العنصر</summary>
    static string InsertWord(float y) => y <= -4f ? "بارز" : (y >= 4f ? "خلف" : "غاطس");
    void OnInsertChanged(object sender, ValueChangedEventArgs e)
    {
        if (_suppress) return;
        var v = (float)e.NewValue;
        var p = SelPart;
        if (p != null) p.Y = v;
        else if (SelComp is { } c) c.Y = v;
        else return;
        InsertValLbl.Text = InsertWord(v);
        RoboView.Invalidate();
    }
    void OnRotateChanged(object sender, ValueChangedEventArgs e)
    {
        if (_suppress) return;
        // The slider is in degrees and the model stores radians. For example, 90 becomes about
        // 1.5708.
        float rad = (float)(e.NewValue * Math.PI / 180.0);
        var p = SelPart;
        // Parts are checked before components. With nothing selected, the label and redraw still
        // happen but no model changes.
        if (p != null) p.RotZ = rad;
        else if (SelComp is { } c) c.Rot = rad;
        RotValLbl.Text = $"{(int)e.NewValue}°";
        RoboView.Invalidate();
    }
    /// <summary>
    /// Converts radians to whole degrees in the range -180 to 180. A second +360 % 360 is needed
    /// because C# % keeps the sign of the dividend. For example, 3π/2 gives 270 + 180 = 450, then
    /// 90, then 90, then -180, which is -90.
    /// </summary>
    static int Deg180(float rad) => (int)MathF.Round(((rad * 180f / MathF.PI + 180f) % 360f + 360f) % 360f - 180f);
    void OnTiltChanged(object sender, ValueChangedEventArgs e)
    {
        // Tilt and turn apply only to structure parts. A selected component is left unchanged.
        if (_suppress || SelPart is not { } p) return;
        p.TiltX = (float)(e.NewValue * Math.PI / 180.0);
        TiltValLbl.Text = $"{(int)e.NewValue}°";
        RoboView.Invalidate();
    }
    void OnTurnChanged(object sender, ValueChangedEventArgs e)
    {
        if (_suppress || SelPart is not { } p) return;
        p.TurnY = (float)(e.NewValue * Math.PI / 180.0);
        TurnValLbl.Text = $"{(int)e.NewValue}°";
        RoboView.Invalidate();
    }

    /// <summary>
    /// Parts and components share one SelectedId space. Both lookups run each time, and they return
    /// null when nothing matches.
    /// </summary>
    StructurePart? SelPart => Body.Parts.FirstOrDefault(p => p.Id == RoboView.SelectedId);
    MountedComponent? SelComp => Body.Components.FirstOrDefault(c => c.Id == RoboView.SelectedId);

    /// <summary>تكرار العنصر اللي عليه التحديد مع إزاحة بسيطة.</summary>
    void OnDuplicate(object sender, EventArgs e)
    {
        if (RoboView.SelectedId == null) return;
        // The undo state is pushed before the copy is added, so undo returns to the body without
        // the copy.
        PushUndo();
        if (SelPart is { } p)
        {
            // The copy is shifted 4 units along X so it does not sit exactly on top of the
            // original. It takes every other visible property from the original.
            var c = new StructurePart { Type = p.Type, X = p.X + 4, Y = p.Y, Z = p.Z, W = p.W, D = p.D, H = p.H,
                RotZ = p.RotZ, ColorHex = p.ColorHex, Role = p.Role, Variant = p.Variant, TiltX = p.TiltX, TurnY = p.TurnY };
            Body.Parts.Add(c);
            RoboView.SelectedId = c.Id;
            OnSelectionChanged(c.Id, true);
        }
        else if (SelComp is { } m)
        {
            // AddComponent builds the component for the type. After that, position X, Y and Z,
            // rotation, yaw, pitch and scales are copied over, and X is shifted by 4.
            var c = Body.AddComponent(m.Type);
            c.X = m.X + 4; c.Y = m.Y; c.Z = m.Z; c.Rot = m.Rot; c.Yaw = m.Yaw; c.Pitch = m.Pitch; c.Scale = m.Scale; c.SclX = m.SclX; c.SclY = m.SclY; c.SclZ = m.SclZ;
            RoboView.SelectedId = c.Id;
            OnSelectionChanged(c.Id, false);
        }
        else return;
        RefreshChrome();
    }

    /// <summary>
    /// Colour applies only to parts. Picking a colour with a component or nothing selected does
    /// nothing.
    /// </summary>
    void OnPickColor(string hex)
    {
        var p = SelPart;
        if (p == null) return;
        p.ColorHex = hex;
        HighlightColor(hex);
        RoboView.Invalidate();
    }

    void HighlightColor(string hex)
    {
        // Exact string match on hex. Only the button whose key equals the picked hex gets a white
        // border, and all others are cleared.
        foreach (var (h, b) in _colorBtns)
            b.BorderColor = h == hex ? Colors.White : Colors.Transparent;
    }

    void OnDeleteSelected(object sender, EventArgs e)
    {
        var id = RoboView.SelectedId;
        if (id == null) return;
        PushUndo();
        // The id is removed from both lists because the selected item could be either a part or a
        // component.
        Body.Parts.RemoveAll(p => p.Id == id);
        Body.Components.RemoveAll(c => c.Id == id);
        RoboView.SelectedId = null;
        EditPanel.IsVisible = false;
        ToolsToggleBtn.IsVisible = false;
        // PanX is reset to 0 together with hiding the edit panel, in the same way as the play
        // toggle.
        RoboView.Anim.PanX = 0f;
        RefreshChrome();
    }

    void RefreshChrome()
    {
        // The body counts as empty only when it has no parts and no components. In that case the
        // hint shows and the count label is blank.
        bool empty = Body.Parts.Count == 0 && Body.Components.Count == 0;
        EmptyHint.IsVisible = empty;
        InfoLbl.Text = empty ? "" : $"القطع: {Body.Parts.Count} · المكوّنات: {Body.Components.Count}";
        RoboView.Invalidate();
    }

    void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        // A null text becomes an empty string. Buddy and body always get the same name.
        _buddy.Name = e.NewTextValue ?? "";
        Body.Name = _buddy.Name;
    }

    // ===== عرض 3D / الحيّ =====
    void OnToggle3D(object sender, EventArgs e)
    {
        // Wiring mode is exited before the view switches, and the same happens when entering play.
        if (_wiring) ExitWiring();
        _is3D = !_is3D;
        Toggle3DScene();
        Mode3DBtn.Text = _is3D ? "2D" : "3D";
        ApplyView();
    }

    async void OnPlayToggle(object sender, EventArgs e)
    {
        // Only entering live mode is blocked for an empty body. Leaving live mode is always
        // allowed.
        if (!_playing && Body.Parts.Count == 0 && Body.Components.Count == 0)
        {
            await DisplayAlertAsync("لسه فاضي", "ابنِ جسم بطلك الأول", "تمام");
            return;
        }
        if (_wiring) ExitWiring();
        // Selection, edit panel and pan are cleared on both transitions. After that, Enter or Exit
        // runs before ApplyView shows the matching bars.
        _playing = !_playing;
        PlayBtn.Text = _playing ? "ابني" : "أحيِه!";
        PlayBtn.BackgroundColor = Color.FromArgb(_playing ? "#2E1E0E" : "#0E2E14");
        PlayBtn.TextColor = Color.FromArgb(_playing ? "#FFB74D" : "#3FB950");
        FloatPlayBtn.Text = _playing ? "\uF7D9" : "\uE2CA";
        FloatPlayBtn.BackgroundColor = Color.FromArgb(_playing ? "#B35900" : "#1F8B3B");
        EditPanel.IsVisible = false;
        ToolsToggleBtn.IsVisible = false;
        RoboView.Anim.PanX = 0f;
        RoboView.SelectedId = null;
        if (_playing) EnterLiveMode(); else ExitLiveMode();
        ApplyView();
    }

    /// <summary>
    /// ApplyView is the single place where build-only buttons and bars are switched against play
    /// state. Callers flip _playing or _is3D first and then call this.
    /// </summary>
    void ApplyView()
    {
        ApplyScene();
        BuildBar.IsVisible = !_playing;
        PlayBar.IsVisible = _playing;
        Mode3DBtn.IsVisible = !_playing;
        WireBtn.IsVisible = !_playing;
        JourneyBtn.IsVisible = !_playing;
        RefreshJourneyBtn();
        RefreshUndoBtn();
        Orbit3DHint.IsVisible = _is3D && !_playing;
        EmptyHint.IsVisible = !_playing && Body.Parts.Count == 0 && Body.Components.Count == 0;
        RoboView.Simulating = _playing;
        RoboView.Live = _playing;
        RoboView.Invalidate();
    }

    /// <summary>
    /// Each of these scans Body.Components on every call. Motor counts Servo or Motor, and lamp
    /// counts Led, Matrix or Lamp.
    /// </summary>
    bool HasMotor => Body.Components.Any(c => c.Type is MountType.Servo or MountType.Motor);
    bool HasEyes => Body.Components.Any(c => c.Type == MountType.Ultrasonic);
    bool HasBuzzer => Body.Components.Any(c => c.Type == MountType.Buzzer);
    bool HasLightSensor => Body.Components.Any(c => c.Type == MountType.Light);
    bool HasLamp => Body.Components.Any(c => c.Type is MountType.Led or MountType.Matrix or MountType.Lamp);

    // ===== طاقة البطل — ب يموت من الجوع وخلّي إيدك عليه يتشحن =====
    void LoadEnergy()
    {
        // The key is per buddy Id, and a missing value defaults to 100. Clamping to 10–100 means a
        // buddy saved almost empty starts at 10. For example, a stored 3 loads as 10.
        _energy = Math.Clamp(Preferences.Get("buddy_energy_" + _buddy.Id, 100f), 10f, 100f);
        // Every warning flag is reset, so each live session can warn and celebrate again.
        _drained = _lowWarned = _emptyWarned = _chargeCelebrated = false;
        UpdateBatteryLabel(false);
    }
    void SaveEnergy() => Preferences.Set("buddy_energy_" + _buddy.Id, _energy);
    void UpdateBatteryLabel(bool charging)
    {
        int v = (int)_energy;
        BatteryLbl.Text = $"{v}%";
        // The icon and colour thresholds compare against the 30% low warning level. Red applies only at
        // 15 or below, and the charging colour overrides all of them.
        BatteryIcon.Text = charging ? "\uF0E7" : (v <= 30 ? "\uF244" : "\uF240");
        BatteryLbl.TextColor = Color.FromArgb(charging ? "#7CFC00" : v <= 15 ? "#FF6B6B" : v <= 30 ? "#FFB74D" : "#3FB950");
    }
    /// <summary>يقرأ الشحن من إيد الطفل ويعرض حالة البطارية — يرجع true لو البطل نام من الجوع.</summary>
    bool UpdateBattery(RoboBuilderDrawable a, float heroHalf)
    {
        // Charging requires a finger whose x lies within heroHalf + 8 of the hero's LiveX, and the
        // battery must be below 99.5. Only the horizontal distance is checked.
        bool charging = a.Finger is var f && f.HasValue && MathF.Abs(f.Value.Item1 - a.LiveX) < heroHalf + 8f && _energy < 99.5f;
        a.Charging = charging;
        if (charging)
        {
            // Charging adds 0.55 per tick and is capped at 100. For example, going from 30 to 60
            // takes about 55 ticks.
            _energy = MathF.Min(100f, _energy + 0.55f);
            // The celebration fires once, only after a low or empty warning and once energy passes
            // 60. It then clears both warnings so they can fire again later.
            if (_energy > 60f && !_chargeCelebrated && (_lowWarned || _emptyWarned))
            {
                _chargeCelebrated = true;
                _lowWarned = _emptyWarned = false;
                SoundService.PlayCelebration();
                ShowLiveTip("اتشحن بحبك! رجعله نشاطه كله");
                NarrationService.PlayLineAsync("battery_charged", "ياااي! اتشحنت! شكراً يا صاحبي!");
            }
        }
        else if (!_sleepy)
        {
            // Drain grows with the number of active actuators. With 2 of them, each tick removes
            // 0.010 + 0.012 = 0.022, so going from 100 to 30 takes about 3,180 ticks. A sleepy
            // hero does not drain.
            int actuators = Body.Components.Count(c => c.Active && MountTypes.IsActuator(c.Type));
            _energy = MathF.Max(0f, _energy - (0.010f + 0.006f * actuators));   // بطيء: يعيش بنشاطه في أغلب اللعب
        }
        // تحذيرات عربية متدرجة
        if (_energy <= 30f && !_lowWarned)
        {
            // The low warning and _chargeCelebrated reset each other, so the low warning and the
            // charge celebration alternate instead of repeating.
            _lowWarned = true;
            _chargeCelebrated = false;
            ShowLiveTip("بطارية بطلك بتخلص — اللمبة والموتور بياكلوا منها\nزي الروبوت الحقيقي! خلّي إيدك عليه يتشحن");
            NarrationService.PlayLineAsync("battery_low", "أنا جعان كهربا! اشحني!");
        }
        // The hero sleeps at 5 and wakes only at 20 or above. This gap keeps small charge steps
        // around 5 from toggling it on and off.
        if (_energy <= 5f && !_drained)
        {
            _drained = true;
            foreach (var c in Body.Components) c.Active = false;   // البطل نام من الجوع
            if (!_emptyWarned) { _emptyWarned = true; ShowLiveTip("بطلك نام من الجوع! خلّي إيدك عليه يتشحن"); NarrationService.PlayLineAsync("battery_empty", "مفيش طاقة… نمت!"); }
        }
        else if (_drained && _energy >= 20f)
        {
            _drained = false;
            // On waking, only actuators are reactivated, which matches EnterLiveMode. Everything
            // else stays off.
            foreach (var c in Body.Components) c.Active = MountTypes.IsActuator(c.Type);
            SoundService.PlayBloop();
        }
        UpdateBatteryLabel(charging);
        return _drained;
    }

    /// <summary>تحيّة الطفل لبطله مرة واحدة في الجلسة — بترحيب مختلف لو غاب يومين أو أكتر.</summary>
    void GreetChildOnce()
    {
        // _greetedThisSession is a field, so the greeting plays once per page instance, no matter
        // how many times live mode is entered.
        if (_greetedThisSession) return;
        _greetedThisSession = true;
        var name = string.IsNullOrWhiteSpace(_buddy.Name) ? "بطلك" : _buddy.Name;
        var user = AuthService.Instance.CurrentUsername ?? "";
        var callUser = string.IsNullOrWhiteSpace(user) ? "" : " يا " + user;
        // The previous visit is read before the current time is stored. A first visit gives
        // MinValue, and that never counts as missed.
        var last = Preferences.Get("buddy_last_visit", DateTime.MinValue);
        Preferences.Set("buddy_last_visit", DateTime.UtcNow);
        // Missed means at least two full days have passed in UTC. For example, 47 hours gets the
        // normal greeting.
        bool missed = last != DateTime.MinValue && (DateTime.UtcNow - last).TotalDays >= 2;
        NarrationService.SpeakAsync(missed
            ? $"وحشتني{callUser}! أنا {name}. تعالى نلعب مع بعض!"
            : $"أهلاً{callUser}! أنا {name}. العب معايا!");
    }

    void EnterLiveMode()
    {
        var a = RoboView.Anim;
        // The live animation state starts neutral, walking to the right, with no dizziness, poke
        // or cooldown, and the one-time tips are re-armed.
        a.LiveX = 0f; a.LiveSquash = 1f; a.LiveLean = 0f; a.LiveDizzy = 0f;
        _walkDir = 1; _dizzyT = 0f; _pokeT = 0f; _pokeCooldown = 0f;
        _bumpTipShown = _eyesTipShown = false;
        LoadEnergy();
        GreetChildOnce();
        // Energy is loaded before components are turned on. Only actuators start active.
        foreach (var c in Body.Components) c.Active = MountTypes.IsActuator(c.Type);   // كل المحرّكات تشتغل مع البطل
        PlayHint.Text = HasMotor ? (HasEyes ? "بطلك عايش وشايف! المسه واتفرّج عليه" : "بطلك عايش وبيمشي! بس… هو شايف؟") : "بطلك عايش! المسه بإيدك — وضيفله موتور يمشي";
        LiveTipLbl.IsVisible = false;
        SoundService.PlayCelebration();
        StartHeroCode();
        // بطل النوم: لو الدنيا ليل وعنده حساس نور بيكتشف الضلمة — ولمّا بيبقى عنده لمبة بيضّيها لوحده!
        _sleepy = false;
        a.Darkness = 0f; a.HeroLightOn = false;
        int hr = DateTime.Now.Hour;
        // Night is local hours 19 to 5 inclusive. Darkness is set to half.
        if (hr >= 19 || hr < 6)
        {
            a.Darkness = 0.5f;
            if (HasLightSensor && HasLamp)
            {
                a.HeroLightOn = true;
                ShowLiveTip("الدنيا ليل بجد! حساس النور حس بالضلمة\nولمبة بطلك نوّرت لوحدها");
                // The narration waits 4.5 seconds, which is longer than the 4-second lifetime of
                // the tip shown just before it.
                Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(4.5), () => NarrationService.PlayLineAsync("night_lamp", "الدنيا ليل! بس حساس النور حس بالضلمة ولمبتي نورت لوحدها!"));
            }
            else
            {
                // _sleepy stops both movement and drain in later ticks until live mode is
                // re-entered.
                _sleepy = true;
                ShowLiveTip("بطلك نعسان — الدنيا ليل بجد!\nضيفله حساس نور و لمبة يصحى بيهم بالليل");
                Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(4.5), () => NarrationService.PlayLineAsync("night_sleepy", "أنا نعسان، الدنيا ضلمة. ضيفلي حساس نور ولمبة عشان أصحى بالليل"));
            }
        }
    }

    void ExitLiveMode()
    {
        StopHeroCode();
        // All components are turned off and all animation values are reset so build mode draws the
        // body at rest. Energy is then saved under the buddy's key.
        foreach (var c in Body.Components) c.Active = false;
        RoboView.Anim.LiveX = 0f;
        RoboView.Anim.LiveSquash = 1f;
        RoboView.Anim.LiveLean = 0f;
        RoboView.Anim.LiveDizzy = 0f;
        RoboView.Anim.Darkness = 0f;
        RoboView.Anim.HeroLightOn = false;
        RoboView.Anim.Charging = false;
        _sleepy = false;
        SaveEnergy();
    }

    /// <summary>
    /// Each tick runs at most one behaviour, in this priority: dizzy, poke, out of energy, sleepy,
    /// then normal walking. An earlier branch returns, so during dizziness or a poke the battery
    /// neither charges nor drains.
    /// </summary>
    void OnLiveTick()
    {
        var a = RoboView.Anim;
        // The half width is the largest |X| + W/2 over all parts, with a minimum of 4, or 6 when
        // there are no parts. For example, a part at X = 3 with W = 10 gives 8, so limit = 18.
        float bodyHalf = Body.Parts.Count > 0 ? Math.Max(4f, Body.Parts.Max(p => MathF.Abs(p.X) + p.W / 2f)) : 6f;
        float limit = 26f - bodyHalf;   // حدّ أمان تقريبي للتجول

        // The cooldown and timers all step by 0.05 per tick. For example, the 0.8 cooldown lasts
        // 16 ticks.
        if (_pokeCooldown > 0) _pokeCooldown -= 0.05f;
        // الدوخة بعد العائق
        if (_dizzyT > 0)
        {
            _dizzyT -= 0.05f;
            a.LiveDizzy = Math.Clamp(_dizzyT, 0f, 1f);
            a.LiveLean = 0.1f * MathF.Sin(_dizzyT * 12f);
            // Dizziness of 1.5 lasts 30 ticks. When it ends, the walk direction flips so the hero
            // heads away from what it hit.
            if (_dizzyT <= 0) { _walkDir = -_walkDir; a.LiveLean = 0; }
            return;
        }
        // قرص من الطفل
        if (_pokeT > 0)
        {
            _pokeT -= 0.05f;
            // The squash follows one half sine over the 0.45 poke. It is 1 at both ends and peaks
            // at 1.28 when _pokeT = 0.225.
            a.LiveSquash = 1f + 0.28f * MathF.Sin(_pokeT / 0.45f * MathF.PI);
            if (_pokeT <= 0) a.LiveSquash = 1f;
            return;
        }

        // البطارية — لو البطل نام من الجوع مفيش منطق يشتغل لحد ما الطفل يشحنه
        if (UpdateBattery(a, bodyHalf))
        {
            a.LiveSquash = 0.94f + 0.02f * MathF.Sin(a.AnimPhase * MathF.PI * 1.2f);   // نفس نايم
            a.LiveLean = 0.05f;
            return;
        }

        // نايم ليل، من غير حساس نور ولمبة — بيتنفّس بس لحد ما الطفل يوصّلهم
        if (_sleepy)
        {
            a.LiveSquash = 1f + 0.05f * MathF.Sin(a.AnimPhase * MathF.PI * 1.2f);
            a.LiveLean = 0.03f * MathF.Sin(a.AnimPhase * MathF.PI * 0.6f);
            return;
        }

        // تنفّس حي بسيط
        a.LiveSquash = 1f + 0.035f * MathF.Sin(a.AnimPhase * MathF.PI * 4f);

        // The speed is reset to 1 before each brain step, and ApplyHeroCode or ApplyBrainRules may
        // change it. Hero code is used whenever _heroBridge is set.
        _brainSpeed = 1f;
        bool moving = _heroBridge != null ? ApplyHeroCode(a, limit) : ApplyBrainRules(a, limit);
        if (HasMotor && moving)
        {
            // The step is 0.45 × direction × speed per tick. For example, at speed 1 and limit 18,
            // reaching the edge from the centre takes 40 ticks.
            a.LiveX += 0.45f * _walkDir * _brainSpeed;
            a.WheelSpin += 0.55f * _walkDir;
            a.LiveLean = 0.05f * _walkDir;
            // وصل الحدّ؟
            bool atLimit = MathF.Abs(a.LiveX) >= limit;
            // Outward means the hero is moving away from the centre and is more than 1 unit out.
            // This keeps the hero from turning again straight after it has turned.
            bool movingOut = MathF.Sign(a.LiveX) == _walkDir && MathF.Abs(a.LiveX) > 1f;
            // ألتراسونيك موجود؟ بيحسّ قبل الحائط ولفّ قبله
            if (HasEyes && movingOut && MathF.Abs(a.LiveX) > limit - 9f)
            {
                _walkDir = -_walkDir;
                // أول ما يحسّ: لفّة سريعة بإشارة صوت عشان الطفل يربط
                if (!_eyesTipShown)
                {
                    _eyesTipShown = true;
                    ShowLiveTip("شاف العائق ولفّ قبله — دي شطارة عين الألتراسونيك!");
                    SoundService.PlayBloop();
                }
            }
            else if (atLimit)
            {
                // Without eyes, the hero is clamped to the limit, then dizziness starts and a
                // collision sound plays. The tip is shown only once per session.
                a.LiveX = MathF.Sign(a.LiveX) * limit;
                _dizzyT = 1.5f;
                SoundService.PlayCollision();
                if (!_bumpTipShown)
                {
                    _bumpTipShown = true;
                    ShowLiveTip("بطلك خبط في العائق! ضيفله ألتراسونيك يبقى ليه عيون يشوف بيها");
                }
            }
        }
        else a.LiveLean = 0f;
    }

    void OnLiveFinger((float x, float y)? finger)
    {
        // Null means no touch. Touches during the cooldown are ignored.
        if (finger == null || _pokeCooldown > 0) return;
        var a = RoboView.Anim;
        // The hit centre is the average part X shifted by LiveX, and the average part mid-height,
        // or 8 with no parts. A touch counts as a poke inside a radius of 12.
        float bodyCx = (Body.Parts.Count > 0 ? Body.Parts.Average(p => p.X) : 0f) + a.LiveX;
        float cz = Body.Parts.Count > 0 ? Body.Parts.Average(p => p.Z + p.H / 2f) : 8f;
        float dx = finger.Value.x - bodyCx, dz = finger.Value.y - cz;
        if (dx * dx + dz * dz < 12f * 12f)
        {
            _pokeT = 0.45f;
            _pokeCooldown = 0.8f;
            // A buzzer on the body changes the poke sound.
            if (HasBuzzer) SoundService.PlayBloop(); else SoundService.PlayPop();
        }
    }

    /// <summary>يفتح صفحة مغامرة البطل.</summary>
    async void OnOpenAdventure(object sender, EventArgs e)
    {
        // لو البطل في الوضع الحيّ نرجعه لوضع البناء الأول
        if (_playing) OnPlayToggle(sender, e);
        await Navigation.PushAsync(new BuddyAdventurePage(_buddy));
    }

    void ShowLiveTip(string text)
    {
        // Each tip takes a new sequence number. A timer hides the label only if no newer tip was
        // shown within its 4 seconds.
        int seq = ++_tipSeq;
        LiveTipLbl.Text = text;
        LiveTipLbl.IsVisible = true;
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(4), () => { if (seq == _tipSeq) LiveTipLbl.IsVisible = false; });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        RoboView.StopTimers();
        _sceneTimer?.Stop();
        StopHeroCode();
        NarrationService.Stop();
        // Closing the page while live does not go through ExitLiveMode, so energy is saved here
        // instead.
        if (_playing) SaveEnergy();   // نحفظ طاقة البطل لما بتقفل الصفحة
    }

    async void OnBackClicked(object sender, EventArgs e)
    {
        if (await ConfirmLeaveAsync())
            await Navigation.PopAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        // لو فيه شاشة متفتحة نرجع منها الأول بدل ما نبهدل صنعته
        if (GalleryOverlay.IsVisible) { GalleryOverlay.IsVisible = false; return true; }
        if (ShareOverlay.IsVisible) { ShareOverlay.IsVisible = false; return true; }
        if (CodeOverlay.IsVisible) { CodeOverlay.IsVisible = false; return true; }
        if (BrainOverlay.IsVisible) { BrainOverlay.IsVisible = false; return true; }
        if (JourneyOverlay.IsVisible) { JourneyOverlay.IsVisible = false; RefreshJourneyBtn(); return true; }
        if (LessonOverlay.IsVisible) { LessonOverlay.IsVisible = false; _pendingComp = null; return true; }
        if (TemplateOverlay.IsVisible) { TemplateOverlay.IsVisible = false; return true; }
        // The override must return synchronously, so the confirm and pop run dispatched. Returning
        // true always means the system back never pops the page directly.
        Dispatcher.Dispatch(async () => { if (await ConfirmLeaveAsync()) await Navigation.PopAsync(); });
        return true;
    }

    async void OnSaveBuddy(object sender, EventArgs e)
    {
        await SaveBuddyCoreAsync();
        await DisplayAlertAsync("تم", $"اتحفظ {_buddy.Name} في ألبوم أبطالك", "تمام");
    }

    async Task SaveBuddyCoreAsync()
    {
        var name = NameEntry.Text?.Trim();
        // The trimmed name is used, and an empty or null name becomes the default. The entry,
        // buddy and body are all set to the final name.
        _buddy.Name = string.IsNullOrEmpty(name) ? "بطلي" : name;
        NameEntry.Text = _buddy.Name;
        Body.Name = _buddy.Name;                 // الجسم له نفس اسم البطل
        var shot = await CaptureHeroAsync();     // لقطة للبطل
        // If no snapshot image comes back, the previous thumbnail is kept.
        _buddy.ThumbPath = shot ?? _buddy.ThumbPath;
        await BuddyStore.Instance.SaveAsync(_buddy.Clone());
        // The snapshot is taken after the store completes, so it reflects exactly what was saved.
        _savedSnapshot = Snapshot();
    }
}
