/*
 * Edits the selected hero part or component, duplicates, deletes and recolours it, and runs a live
 * mode where the built hero walks, drains and recharges a battery, and reacts to touch. Every
 * editor handler reads RoboView.SelectedId through SelPart and SelComp, writes into Body, then
 * invalidates RoboView. OnPlayToggle flips _playing, calls EnterLiveMode or ExitLiveMode, and lets
 * ApplyView derive the visible controls. While live, OnLiveTick first handles a dizzy or poke
 * reaction, then UpdateBattery, then the sleepy state, then walking, and OnLiveFinger starts
 * pokes. Energy is kept per buddy id in Preferences: it is loaded on entering live mode and saved
 * on leaving it or when the page disappears.
 */
using CylaRex.Canvas.Buddy;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>
/// صانع البطل — the hero-builder screen: build a hero from parts and
/// components, bring it to life, and save it into the album (BuddyStore)
/// with its name and thumbnail.
/// </summary>
public partial class BuddyBuilderPage
{
    // ───── Selection ─────

    private void OnDepthChanged(object? sender, ValueChangedEventArgs e)
    {
        // While _suppress is set, slider changes are ignored, so nothing is written back into the
        // model.
        if (_suppress) return;
        var p = SelPart;
        // A part takes the raw slider value as D. A component reads it as a percentage, so a
        // slider at 150 gives SclY 1.5 and the label "150%".
        if (p != null) { p.D = (float)e.NewValue; DepthValLbl.Text = $"{(int)e.NewValue}"; }
        else
        {
            var c = SelComp;
            // With nothing selected the handler returns before invalidating, so the view is not
            // redrawn.
            if (c == null) return;
            c.SclY = (float)(e.NewValue / 100.0);
            DepthValLbl.Text = $"{(int)e.NewValue}%";
        }
        RoboView.Invalidate();
    }

    /// <summary>
    /// Three bands by Y: -4 or below gives the first word, 4 or above the second, and anything
    /// between the third. For example, y = -5 gives the first word and y = 0 the third.
    /// </summary>
    private static string InsertWord(float y)
        => y <= -4f ? "بارز" : y >= 4f ? "خلف" : "غاطس";

    private void OnInsertChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppress) return;
        float y = (float)e.NewValue;
        var p = SelPart;
        // SelPart is checked first, so a component is only moved when no part has the selected id.
        if (p != null) p.Y = y;
        else { var c = SelComp; if (c == null) return; c.Y = y; }
        InsertValLbl.Text = InsertWord(y);
        RoboView.Invalidate();
    }

    private void OnRotateChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppress) return;
        // Degrees become radians, so a slider at 90 gives about 1.571.
        float rad = (float)(e.NewValue * Math.PI / 180.0);
        var p = SelPart;
        if (p != null) p.RotZ = rad;
        else { var c = SelComp; if (c != null) c.Rot = rad; }
        RotValLbl.Text = $"{(int)e.NewValue}°"; RoboView.Invalidate();
    }

    private static int Deg180(float rad)
    {
        // Converts radians to whole degrees in the range -180 to 180. The second "+360, %360" step
        // fixes C#'s negative remainders. Example: 3π/2 gives 270, plus 180 is 450, mod 360 is 90,
        // and minus 180 is -90. The rounding runs last, so 179.6 becomes 180.
        return (int)MathF.Round(((rad * 180f / MathF.PI + 180f) % 360f + 360f) % 360f - 180f);
    }

    private void OnTiltChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppress) return;
        var p = SelPart;
        // Tilt applies only to parts; when a component is selected, the slider does nothing.
        if (p == null) return;
        p.TiltX = (float)(e.NewValue * Math.PI / 180.0);
        TiltValLbl.Text = $"{(int)e.NewValue}°"; RoboView.Invalidate();
    }

    private void OnTurnChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppress) return;
        var p = SelPart;
        // Like tilt, turn is stored only on parts.
        if (p == null) return;
        p.TurnY = (float)(e.NewValue * Math.PI / 180.0);
        TurnValLbl.Text = $"{(int)e.NewValue}°"; RoboView.Invalidate();
    }
    // Look up the selected part by id.
    private StructurePart? SelPart => Body.Parts.FirstOrDefault(p => p.Id == RoboView.SelectedId);
    /// <summary>
    /// Evaluated again on every access, so it always follows the current RoboView.SelectedId.
    /// </summary>
    private MountedComponent? SelComp => Body.Components.FirstOrDefault(c => c.Id == RoboView.SelectedId);

    private void OnDuplicate(object? sender, EventArgs e)
    {
        if (RoboView.SelectedId == null) return;
        // The undo point is pushed before anything changes, so undo returns to the state before
        // the duplicate.
        PushUndo();
        var p = SelPart;
        if (p != null)
        {
            // The copy sits 4 units to the right so it does not overlap the original. Id is not
            // among the copied fields.
            var np = new StructurePart
            {
                Type = p.Type, X = p.X + 4f, Y = p.Y, Z = p.Z, W = p.W, D = p.D, H = p.H,
                RotZ = p.RotZ, ColorHex = p.ColorHex, Role = p.Role, Variant = p.Variant, TiltX = p.TiltX, TurnY = p.TurnY
            };
            // The copy becomes the selection, and the true flag tells OnSelectionChanged it is a
            // part.
            Body.Parts.Add(np); RoboView.SelectedId = np.Id; OnSelectionChanged(np.Id, true);
        }
        else
        {
            var c = SelComp; if (c == null) return;
            // The new component is created through Body.AddComponent with the same type. Its pose
            // and all four scale fields are then copied, with the same 4-unit X offset.
            var nc = Body.AddComponent(c.Type);
            nc.X = c.X + 4f; nc.Y = c.Y; nc.Z = c.Z; nc.Rot = c.Rot; nc.Yaw = c.Yaw; nc.Pitch = c.Pitch; nc.Scale = c.Scale; nc.SclX = c.SclX; nc.SclY = c.SclY; nc.SclZ = c.SclZ;
            RoboView.SelectedId = nc.Id; OnSelectionChanged(nc.Id, false);
        }
        // Redraws and refreshes the part and component counts.
        RefreshChrome();
    }


    private void OnPickColor(string hex)
    {
        var p = SelPart;
        // Colour applies only to parts; a selected component is left unchanged.
        if (p == null) return;
        p.ColorHex = hex;
        HighlightColor(hex);
        RoboView.Invalidate();
    }

    private void HighlightColor(string hex)
    {
        // Only a button whose key equals hex exactly gets the white border; every other button
        // goes transparent.
        foreach (var (h, btn) in _colorBtns)
            btn.BorderColor = h == hex ? Colors.White : Colors.Transparent;
    }
    // ───── Deletion / palettes / chrome ─────

    private void OnDeleteSelected(object? sender, EventArgs e)
    {
        var id = RoboView.SelectedId;
        if (id == null) return;
        // Undo is pushed before removal so the deleted item can be restored.
        PushUndo();
        // The id is removed from both lists, so the delete works whether it named a part or a
        // component.
        Body.Parts.RemoveAll(p => p.Id == id);
        Body.Components.RemoveAll(c => c.Id == id);
        RoboView.SelectedId = null;
        EditPanel.IsVisible = false;
        ToolsToggleBtn.IsVisible = false;
        // Clearing PanX along with the selection and the edit panel undoes any pan while the item
        // was selected.
        RoboView.Anim.PanX = 0;
        RefreshChrome();
    }

    private void RefreshChrome()
    {
        // The body counts as empty only when both lists are empty; the info label is then blank
        // and the hint is shown.
        bool empty = Body.Parts.Count == 0 && Body.Components.Count == 0;
        EmptyHint.IsVisible = empty;
        InfoLbl.Text = empty ? "" : $"القطع: {Body.Parts.Count} · المكوّنات: {Body.Components.Count}";
        RoboView.Invalidate();
    }

    private void OnNameChanged(object? sender, TextChangedEventArgs e)
    {
        // A null text becomes an empty name.
        _buddy.Name = e.NewTextValue ?? "";
        Body.Name = _buddy.Name; // keeps the body name in sync
    }

    private void OnToggle3D(object? sender, EventArgs e)
    {
        // Wiring mode is exited before switching dimension; OnPlayToggle does the same before
        // toggling live mode.
        if (_wiring) ExitWiring();
        _is3D = !_is3D;
        Toggle3DScene();
        Mode3DBtn.Text = _is3D ? "2D" : "3D";
        ApplyView();
    }

    // ───── Live mode (the animated hero on the right) ─────

    private async void OnPlayToggle(object? sender, EventArgs e)
    {
        // Only starting is refused on an empty body; stopping is always allowed because the check
        // needs !_playing.
        if (!_playing && Body.Parts.Count == 0 && Body.Components.Count == 0)
        {
            await DisplayAlertAsync("لسه فاضي", "ابنِ جسم بطلك الأول", "تمام");
            return;
        }
        if (_wiring) ExitWiring();
        // Both directions hide the edit panel, clear PanX and drop the selection, so nothing stays
        // selected while the hero moves.
        _playing = !_playing;
        PlayBtn.Text = _playing ? "ابني" : "أحيِه!";
        PlayBtn.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(_playing ? "#2E1E0E" : "#0E2E14");
        PlayBtn.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(_playing ? "#FFB74D" : "#3FB950");
        FloatPlayBtn.Text = _playing ? "\uF7D9" : "\uE2CA";
        FloatPlayBtn.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(_playing ? "#B35900" : "#1F8B3B");
        EditPanel.IsVisible = false;
        ToolsToggleBtn.IsVisible = false;
        RoboView.Anim.PanX = 0;
        RoboView.SelectedId = null;
        // The flag is flipped before this call, so EnterLiveMode and ExitLiveMode run with
        // _playing already updated.
        if (_playing) EnterLiveMode(); else ExitLiveMode();
        ApplyView();
    }

    private void ApplyView()
    {
        // Every toggle ends here; the bars, buttons and hints are all derived from _playing and
        // _is3D.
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

    // Component capabilities.
    private bool HasMotor => Body.Components.Any(c => c.Type is MountType.Servo or MountType.Motor);
    /// <summary>
    /// Each capability is worked out again from the component list on every read, so it tracks
    /// adding and deleting components.
    /// </summary>
    private bool HasEyes => Body.Components.Any(c => c.Type == MountType.Ultrasonic);
    private bool HasBuzzer => Body.Components.Any(c => c.Type == MountType.Buzzer);
    private bool HasLightSensor => Body.Components.Any(c => c.Type == MountType.Light);
    private bool HasLamp => Body.Components.Any(c => c.Type is MountType.Led or MountType.RgbLed or MountType.Lamp);

    // ───── Energy & care: the hero lives off its battery ─────

    private void LoadEnergy()
    {
        // The stored level is clamped to 10–100, so a hero saved at 0 resumes at 10 rather than
        // drained. All warning flags reset on each load.
        _energy = Math.Clamp(Microsoft.Maui.Storage.Preferences.Get("buddy_energy_" + _buddy.Id, 100f), 10f, 100f);
        _drained = _lowWarned = _emptyWarned = _chargeCelebrated = false;
        UpdateBatteryLabel(false);
    }

    private void SaveEnergy() => Microsoft.Maui.Storage.Preferences.Set("buddy_energy_" + _buddy.Id, _energy);

    private void UpdateBatteryLabel(bool charging)
    {
        // Truncating means 30.9% shows as 30 and already gets the low icon.
        int pct = (int)_energy;
        BatteryLbl.Text = $"{pct}%";
        // The icon and colour thresholds compare against the 30% low warning level.
        BatteryIcon.Text = charging ? "\uF0E7" : pct <= 30 ? "\uF244" : "\uF240";
        // Colour bands: one for charging, one at 15% or less, one at 30% or less, and one above
        // that.
        BatteryLbl.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(
            charging ? "#7CFC00" : pct <= 15 ? "#FF6B6B" : pct <= 30 ? "#FFB74D" : "#3FB950");
    }

    /// <summary>
    /// The battery budget every heartbeat: draining scales with the components
    /// that are actually awake (with a warning before empty), touching
    /// the hero — any finger within its body — charges it back to full, and an
    /// empty battery switches everything off + the hero just sits there.
    /// Returns true while drained.
    /// </summary>
    private bool UpdateBattery(RoboBuilderDrawable a, float heroHalf)
    {
        // Only the horizontal distance counts. For example, with heroHalf 10 and LiveX 5, a finger
        // at any X from -13 to 23 charges the hero.
        bool touching = a.Finger is { } f && MathF.Abs(f.X - a.LiveX) < heroHalf + 8f;
        // Charging stops at 99.5, so a nearly full hero does not show the charging state.
        bool charging = touching && _energy < 99.5f;
        a.Charging = charging;
        if (charging)
        {
            // Charging adds 0.55 per tick, so going from 5% to past 60% takes about 100 ticks.
            _energy = MathF.Min(100f, _energy + 0.55f);

            // “التنبيه يساعده” — when a child who was warned shows up and feeds
            // the hero again, the hero celebrates them.
            if (_energy > 60f && !_chargeCelebrated && (_lowWarned || _emptyWarned))
            {
                _chargeCelebrated = true;
                _lowWarned = _emptyWarned = false;
                CylaRex.Services.SoundService.PlayCelebration();
                ShowLiveTip("اتشحن بحبك! رجعله نشاطه كله");
                _ = CylaRex.Services.NarrationService.PlayLineAsync("battery_charged",
                    "ياااي! اتشحنت! شكراً يا صاحبي!");
            }
        }
        else if (!_sleepy)
        {
            // The drain is 0.010 plus 0.006 per active actuator. With two active it is 0.022 per
            // tick, about 3,180 ticks from 100 to 30. A sleepy or charging hero does not drain.
            int active = Body.Components.Count(c => c.Active && MountTypes.IsActuator(c.Type));
            _energy = MathF.Max(0f, _energy - (0.010f + 0.006f * active));
        }

        // ~30%: the hero just tells its owner — no obstacles, no failure screen.
        if (_energy <= 30f && !_lowWarned)
        {
            _lowWarned = true;
            _chargeCelebrated = false; // a later recharge may celebrate again
            ShowLiveTip("بطارية بطلك بتخلص — اللمبة والموتور بياكلوا منها\nزي الروبوت الحقيقي! خلّي إيدك عليه يتشحن");
            _ = CylaRex.Services.NarrationService.PlayLineAsync("battery_low", "أنا جعان كهربا! اشحني!");
        }
        // Drained state has hysteresis: it starts at 5% or less but ends only at 20% or more.
        // Recharging from 5 therefore takes about 28 ticks of touching.
        if (_energy <= 5f && !_drained)
        {
            _drained = true;
            foreach (var c in Body.Components) c.Active = false; // fans, lamps, buzzer — all power-hungry
            if (!_emptyWarned)
            {
                _emptyWarned = true;
                ShowLiveTip("بطلك نام من الجوع! خلّي إيدك عليه يتشحن");
                _ = CylaRex.Services.NarrationService.PlayLineAsync("battery_empty", "مفيش طاقة… نمت!");
            }
        }
        else if (_drained && _energy >= 20f)
        {
            _drained = false;
            // On waking, only actuator types switch back on, matching what EnterLiveMode powers.
            foreach (var c in Body.Components) c.Active = MountTypes.IsActuator(c.Type);
            CylaRex.Services.SoundService.PlayBloop();
        }
        UpdateBatteryLabel(charging);
        // OnLiveTick parks the hero whenever this returns true.
        return _drained;
    }

    // ───── Living behaviour: eyes see, walls stop it, pokes make it react ─────

    /// <summary>
    /// Greets the child once per session — a warmer welcome after two or more
    /// days away.
    /// </summary>
    private void GreetChildOnce()
    {
        // Only the first call speaks while _greetedThisSession stays set.
        if (_greetedThisSession) return;
        _greetedThisSession = true;
        string hero = string.IsNullOrWhiteSpace(_buddy.Name) ? "بطلك" : _buddy.Name;
        string user = CylaRex.Services.AuthService.Instance.CurrentUsername ?? "";
        string call = string.IsNullOrWhiteSpace(user) ? "" : " يا " + user;
        // The last visit is read and then overwritten at once. With no stored value, the default
        // DateTime.MinValue gives the plain greeting, and two or more days since a recorded visit
        // gives the warmer one.
        DateTime lastVisit = Microsoft.Maui.Storage.Preferences.Get("buddy_last_visit", DateTime.MinValue);
        Microsoft.Maui.Storage.Preferences.Set("buddy_last_visit", DateTime.UtcNow);
        bool missed = lastVisit != DateTime.MinValue && (DateTime.UtcNow - lastVisit).TotalDays >= 2.0;
        _ = CylaRex.Services.NarrationService.SpeakAsync(missed
            ? $"وحشتني{call}! أنا {hero}. تعالى نلعب مع بعض!"
            : $"أهلاً{call}! أنا {hero}. العب معايا!");
    }

    private void EnterLiveMode()
    {
        var a = RoboView.Anim;
        // The position, squash, lean, dizziness and walking direction reset, so every live session
        // starts centred and walking in direction 1.
        a.LiveX = 0; a.LiveSquash = 1; a.LiveLean = 0; a.LiveDizzy = 0;
        _walkDir = 1; _dizzyT = _pokeT = _pokeCooldown = 0;
        _eyesTipShown = _bumpTipShown = false;
        LoadEnergy(); // ← the hero's battery from wherever it left off
        GreetChildOnce();
        // Only actuators are switched on; ExitLiveMode switches every component off again.
        foreach (var c in Body.Components) c.Active = MountTypes.IsActuator(c.Type); // fans power on
        PlayHint.Text = HasMotor
            ? (HasEyes ? "بطلك عايش وشايف! المسه واتفرّج عليه" : "بطلك عايش وبيمشي! بس… هو شايف؟")
            : "بطلك عايش! المسه بإيدك — وضيفله موتور يمشي";
        LiveTipLbl.IsVisible = false;
        CylaRex.Services.SoundService.PlayCelebration();
        StartHeroCode();
        // _sleepy and the light state are reset after StartHeroCode and before the night check,
        // which may set them again.
        _sleepy = false;
        a.Darkness = 0f;
        a.HeroLightOn = false;

        // حساس النور: في الضلمة يعرف إن الدنيا ليل.
        {
            // Uses local time: 19:00 through 05:59 counts as night, so hour 5 is night and hour 6
            // is day.
            int hour = DateTime.Now.Hour;
            bool night = hour >= 19 || hour < 6;
            if (night)
            {
                a.Darkness = 0.5f;
                // The lamp path needs both a light sensor and some lamp-type component; otherwise
                // the hero is sleepy, and OnLiveTick neither drains nor moves it.
                if (HasLightSensor && HasLamp)
                {
                    a.HeroLightOn = true; // the lamp notices the dark
                    ShowLiveTip("الدنيا ليل بجد! حساس النور حس بالضلمة\nولمبة بطلك نوّرت لوحدها");
                    // The narration is delayed 4.5 s, just after the 4 s tip has hidden.
                    Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(4.5), () =>
                        _ = CylaRex.Services.NarrationService.PlayLineAsync("night_lamp",
                            "الدنيا ليل! بس حساس النور حس بالضلمة ولمبتي نورت لوحدها!"));
                }
                else
                {
                    _sleepy = true; // no eyes for the light → it just sits
                    ShowLiveTip("بطلك نعسان — الدنيا ليل بجد!\nضيفله حساس نور و لمبة يصحى بيهم بالليل");
                    Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(4.5), () =>
                        _ = CylaRex.Services.NarrationService.PlayLineAsync("night_sleepy",
                            "أنا نعسان، الدنيا ضلمة. ضيفلي حساس نور ولمبة عشان أصحى بالليل"));
                }
            }
        }
    }

    private void ExitLiveMode()
    {
        // Undoes EnterLiveMode's changes and stores the battery level for the next session.
        StopHeroCode();
        foreach (var c in Body.Components) c.Active = false; // fans power off
        RoboView.Anim.LiveX = 0; RoboView.Anim.LiveSquash = 1; RoboView.Anim.LiveLean = 0; RoboView.Anim.LiveDizzy = 0;
        RoboView.Anim.Darkness = 0f;
        RoboView.Anim.HeroLightOn = false;
        RoboView.Anim.Charging = false;
        _sleepy = false;
        SaveEnergy();
    }

    /// <summary>One 50 ms heartbeat: poke recovery, forward walk, obstacle logic.</summary>
    private void OnLiveTick()
    {
        var a = RoboView.Anim;
        // heroHalf is the part extent farthest from the centre, at least 4, or 6 with no parts.
        // For example, a part at X = 3 with W = 10 gives 8, so travel is 18.
        float heroHalf = Body.Parts.Count > 0 ? Math.Max(4, Body.Parts.Max(p => MathF.Abs(p.X) + p.W / 2)) : 6;
        float travel = 26f - heroHalf;

        // ----- a poke wins over everything briefly -----
        if (_pokeCooldown > 0) _pokeCooldown -= 0.05f;
        // A dizzy spell blocks everything else, battery included: 1.5 s takes 30 ticks with a sine
        // wobble, and the direction reverses when it ends.
        if (_dizzyT > 0)
        {
            _dizzyT -= 0.05f;
            a.LiveDizzy = Math.Clamp(_dizzyT, 0f, 1f);
            a.LiveLean = 0.1f * MathF.Sin(_dizzyT * 12f);
            if (_dizzyT <= 0f)
            {
                _walkDir = -_walkDir; // turn around after hitting the wall
                a.LiveLean = 0f;
            }
            return;
        }
        // The squash follows half a sine over 0.45 s and peaks at 1.28 halfway, when _pokeT is
        // 0.225.
        if (_pokeT > 0)
        {
            _pokeT -= 0.05f;
            a.LiveSquash = 1f + 0.28f * MathF.Sin((_pokeT / 0.45f) * MathF.PI);
            if (_pokeT <= 0f) a.LiveSquash = 1f;
            return;
        }

        // ----- energy & care -----
        if (UpdateBattery(a, heroHalf))
        {
            // ran dry: parked in place, switched off, sleepy
            a.LiveSquash = 0.94f + 0.02f * MathF.Sin(a.AnimPhase * MathF.PI * 1.2f);
            a.LiveLean = 0.05f;
            return;
        }
        if (_sleepy) // sleeping through the night — nothing drains at all
        {
            a.LiveSquash = 1f + 0.05f * MathF.Sin(a.AnimPhase * MathF.PI * 1.2f);
            a.LiveLean = 0.03f * MathF.Sin(a.AnimPhase * MathF.PI * 0.6f);
            return;
        }

        // ----- healthy idle breathing -----
        a.LiveSquash = 1f + 0.035f * MathF.Sin(a.AnimPhase * MathF.PI * 4f);

        // _brainSpeed resets to 1 every tick before the hero code or brain rules may change it.
        // Either one returns whether the hero should move.
        _brainSpeed = 1f;
        bool moved = _heroBridge != null ? ApplyHeroCode(a, travel) : ApplyBrainRules(a, travel);

        // Walking needs both a motor and a true result from the hero code or brain rules;
        // otherwise the lean clears.
        if (HasMotor && moved)
        {
            a.LiveX += 0.45f * _walkDir * _brainSpeed;
            a.WheelSpin += 0.55f * _walkDir;
            a.LiveLean = 0.05f * _walkDir;

            // True when the hero is moving outward from the centre on either side and is more than
            // 1 unit out.
            bool goingRight = MathF.Sign(a.LiveX) == _walkDir && Math.Abs(a.LiveX) > 1f;

            // With eyes, the hero turns 9 units before the limit. With travel 18, it turns once
            // |LiveX| passes 9 while moving outward.
            if (HasEyes && goingRight && Math.Abs(a.LiveX) > travel - 9f)
            {
                // eyes spotted the wall — the brain turns it around (no crash at all)
                _walkDir = -_walkDir;
                if (!_eyesTipShown)
                {
                    _eyesTipShown = true;
                    ShowLiveTip("شاف العائق ولفّ قبله — دي شطارة عين الألتراسونيك!");
                    CylaRex.Services.SoundService.PlayBloop();
                }
            }
            else if (Math.Abs(a.LiveX) >= travel)
            {
                // Without eyes it is clamped to the wall and the 1.5 s dizzy spell starts, which
                // ends in a turn.
                a.LiveX = MathF.Sign(a.LiveX) * travel;
                _dizzyT = 1.5f; // bump reaction — turns around after the spin
                CylaRex.Services.SoundService.PlayCollision();
                if (!_bumpTipShown)
                {
                    _bumpTipShown = true;
                    ShowLiveTip("بطلك خبط في العائق! ضيفله ألتراسونيك يبقى ليه عيون يشوف بيها");
                }
            }
        }
        else
        {
            a.LiveLean = 0f;
        }
    }

    /// <summary>
    /// Touching the hero makes it react: it squashes, and a buzzer gives the
    /// hero its voice.
    /// </summary>
    private void OnLiveFinger((float X, float Y)? finger)
    {
        // A null finger and the 0.8 s cooldown both stop a new poke.
        if (finger is not { } f || _pokeCooldown > 0) return;
        var a = RoboView.Anim;
        // The hit test uses the average part position shifted by LiveX, with a radius of 12
        // compared squared. For example, dx 6 and dz 9 give 117, which is under 144, so it hits.
        float cx = (Body.Parts.Count > 0 ? Body.Parts.Average(p => p.X) : 0f) + a.LiveX;
        float cz = Body.Parts.Count > 0 ? Body.Parts.Average(p => p.Z + p.H / 2f) : 8f;
        float dx = f.X - cx, dz = f.Y - cz;
        if (dx * dx + dz * dz < 12f * 12f)
        {
            _pokeT = 0.45f;
            // The 0.8 s cooldown outlasts the 0.45 s squash, so a poke cannot restart midway.
            _pokeCooldown = 0.8f;
            if (HasBuzzer) CylaRex.Services.SoundService.PlayBloop();
            else CylaRex.Services.SoundService.PlayPop();
        }
    }

    // ───── Buddy adventure ─────

    private async void OnOpenAdventure(object? sender, EventArgs e)
    {
        // The stopping path of OnPlayToggle has no await, so live mode has fully exited and saved
        // its energy before the push.
        if (_playing) OnPlayToggle(sender, e); // stop the live mode first
        await Navigation.PushAsync(new BuddyAdventurePage(_buddy));
    }

    private void ShowLiveTip(string text)
    {
        // Only the newest tip may hide the label. For example, with tip 1 at 0 s and tip 2 at 3 s,
        // tip 1's callback at 4 s sees a newer sequence and does nothing.
        int seq = ++_tipSeq;
        LiveTipLbl.Text = text;
        LiveTipLbl.IsVisible = true;
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(4), () =>
        {
            if (seq == _tipSeq) LiveTipLbl.IsVisible = false;
        });
    }

    // ───── Save / capture / camera helpers ─────

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        RoboView.StopTimers();
        _sceneTimer?.Stop();
        StopHeroCode();
        NarrationService.Stop();
        // When not playing, ExitLiveMode has already saved, so saving is needed only while live.
        if (_playing) SaveEnergy(); // don't lose the hero's battery if they back out while playing
    }

    /// <summary>
    /// Asks before leaving, then returns to the caller page.
    /// </summary>
    private async void OnBackClicked(object? sender, EventArgs e)
    {
        if (!await ConfirmLeaveAsync()) return;
        await Navigation.PopAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        // Back closes one overlay per press in this fixed order and consumes the press each time.
        if (GalleryOverlay.IsVisible) { GalleryOverlay.IsVisible = false; return true; }
        if (ShareOverlay.IsVisible) { ShareOverlay.IsVisible = false; return true; }
        if (CodeOverlay.IsVisible) { CodeOverlay.IsVisible = false; return true; }
        if (BrainOverlay.IsVisible) { BrainOverlay.IsVisible = false; return true; }
        if (JourneyOverlay.IsVisible) { JourneyOverlay.IsVisible = false; RefreshJourneyBtn(); return true; }
        // Closing the lesson also drops _pendingComp.
        if (LessonOverlay.IsVisible) { LessonOverlay.IsVisible = false; _pendingComp = null; return true; }
        if (TemplateOverlay.IsVisible) { TemplateOverlay.IsVisible = false; return true; } // back closes the gallery, not the page
        // The confirmation is async but this override must return at once, so it is dispatched and
        // true is returned. The system never pops the page by itself.
        Dispatcher.Dispatch(async () =>
        {
            if (!await ConfirmLeaveAsync()) return;
            await Navigation.PopAsync();
        });
        return true;
    }

    private async void OnSaveBuddy(object? sender, EventArgs e)
    {
        // The alert shows the name after the save has normalised it.
        await SaveBuddyCoreAsync();
        await DisplayAlertAsync("تم", "اتحفظ " + _buddy.Name + " في ألبوم أبطالك", "تمام");
    }

    /// <summary>
    /// Takes the name from the entry, captures the thumbnail, and writes the
    /// buddy to the album (BuddyStore).
    /// </summary>
    private async System.Threading.Tasks.Task SaveBuddyCoreAsync()
    {
        var newName = NameEntry.Text?.Trim();
        // A blank or whitespace-only entry becomes the default name, which is then written back to
        // the entry and to Body.
        _buddy.Name = string.IsNullOrEmpty(newName) ? "بطلي" : newName;
        NameEntry.Text = _buddy.Name;
        Body.Name = _buddy.Name;
        var buddy = _buddy;
        string? thumb = await CaptureHeroAsync(); // refresh on every save — keeps the album card honest
        // If capture returns null, the previous thumbnail path is kept.
        buddy.ThumbPath = thumb ?? _buddy.ThumbPath;
        await BuddyStore.Instance.SaveAsync(_buddy.Clone());
        // The snapshot updates only after the store write completes, so if SaveAsync throws it
        // keeps its older value.
        _savedSnapshot = Snapshot();
    }
}
