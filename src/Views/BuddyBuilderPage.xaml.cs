/*
 * Keeps a 3D web scene in step with the robot's body, and turns the scene's messages back into
 * edits, selections and wiring steps. A 90 ms dispatcher timer calls SyncScene. It sends a full
 * 'load' only when the serialized spec differs from _sentSpec, and a small 'select' only when the
 * selected id differs from _sentSel. While playing, SendLiveFrame streams pose and mood instead.
 * OnSceneMessage writes dragged positions straight into the shared Body that RoboView also draws.
 * PushUndo and OnUndo keep serialized body snapshots, while Snapshot compares the whole buddy
 * against _savedSnapshot to decide whether leaving needs a prompt.
 */
using System.Text;
using System.Text.Json;
using CylaRex.Helpers;
using CylaRex.Canvas.Buddy;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;
using WireKind = CylaRex.Canvas.Buddy.RoboBuilderDrawable.WireKind;

namespace CylaRex.Views;

public partial class BuddyBuilderPage : ContentPage
{
    // ─── مشهد 3D ———————————————————————————————————————————————
    // المشهد بيظهر مكان الرسم الثنائي، ومؤقّت بيزامن البطل معاه طول ما هو ظاهر.
    private void ApplyScene()
    {
        // The scene counts as shown only when 3D mode is on and a web view exists; otherwise the
        // 2D RoboView takes its place.
        var on = _is3D && _web != null;
        // If play has stopped after live frames went out, the scene is told to leave live mode
        // once, and clearing _liveSent stops that message from repeating.
        if (!_playing && _liveSent) { _liveSent = false; SendLiveOff(); }
        if (_web != null) _web.IsVisible = on;
        RoboView.IsVisible = !on;

        if (on)
        {
            // The timer is created on the first 3D show and then reused; hiding the scene only
            // stops it.
            _sceneTimer ??= CreateSceneTimer();
            if (!_sceneTimer.IsRunning) _sceneTimer.Start();
            // Syncs at once so the scene need not wait up to one 90 ms tick for the current model.
            SyncScene();
        }
        else _sceneTimer?.Stop();
    }

    // رجوع من صفحة تانية: لازم المشهد يرجع يشتغل ويتزامن مع البطل.
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Skipped while playing, so a running play session's scene is left as it is.
        if (_is3D && !_playing) ApplyScene();
    }

    private IDispatcherTimer CreateSceneTimer()
    {
        var t = Dispatcher.CreateTimer();
        // Most ticks end after two comparisons because neither the spec nor the selection changed.
        t.Interval = TimeSpan.FromMilliseconds(90);
        t.Tick += (_, _) => SyncScene();
        return t;
    }

    // الموديل بيتبعت للمشهد ('load') بس لما مواصفته تتغيّر، والتمييز بيتبعت لوحده.
    private void SyncScene()
    {
        // Nothing is sent before the scene reports 'ready'. The 'ready' handler then clears
        // _sentSpec so the first real sync always loads.
        if (!_webReady || _web == null) return;
        var spec = CylaRex.Models.Buddy.HeroScene.ToSpec(Body);
        var json = spec.ToJsonString();
        // Comparing serialized JSON means any change in the spec triggers a full reload, while an
        // unchanged body costs only the serialization.
        if (json != _sentSpec)
        {
            _sentSpec = json;
            _web.SendRawMessage(new System.Text.Json.Nodes.JsonObject
            {
                ["cmd"] = "load",
                ["hero"] = spec
            }.ToJsonString());
            _sentSel = null;                 // الموديل إتجدد فالتمييز راح معاه
        }
        // Selection is tracked apart from the model, so clicking parts sends only 'select'. A null
        // id is sent too, which clears the highlight in the scene.
        var sel = RoboView.SelectedId;
        if (sel != _sentSel)
        {
            _sentSel = sel;
            // مجرد تمييز = رسالة صغيرة — الموديل ما بيترجعش يتبني من الأول.
            _web.SendRawMessage(new System.Text.Json.Nodes.JsonObject
            {
                ["cmd"] = "select",
                ["id"] = sel
            }.ToJsonString());
        }
    }

    private void SendLiveOff()
    {
        if (_webReady) _web?.SendRawMessage("{\"cmd\":\"live\",\"on\":false}");
    }

    // الحركة بتروح مباشرة للمشهد: تكوين السكنات + المزاج + قائمة الأعضاء الشغالين.
    // الموديل نفسه ما بيتجددش.
    private void SendLiveFrame()
    {
        // Live frames go out only in 3D, while playing, and after 'ready'.
        if (!_is3D || !_playing || !_webReady || _web == null) return;
        var d = RoboView.Anim;
        // Rebuilt every frame from the components whose Active flag is set right now, so the scene
        // always gets the full current list.
        var active = new System.Text.Json.Nodes.JsonArray();
        foreach (var c in Body.Components)
            if (c.Active) active.Add(c.Id);
        var f = new System.Text.Json.Nodes.JsonObject
        {
            ["cmd"] = "live",
            ["on"] = true,
            ["x"] = Math.Round(d.LiveX, 2),
            ["lean"] = Math.Round(d.LiveLean, 3),
            ["squash"] = Math.Round(d.LiveSquash, 3),
            ["dizzy"] = Math.Round(d.LiveDizzy, 2),
            ["dark"] = d.Darkness,
            ["lamp"] = d.HeroLightOn,
            ["charging"] = d.Charging,
            ["mood"] = LiveMood(d),
            ["active"] = active
        };
        _web.SendRawMessage(f.ToJsonString());
        // Marks the scene as being in live mode, so ApplyScene knows to switch it off after play
        // ends.
        _liveSent = true;
    }

    private string LiveMood(RoboBuilderDrawable d)
    {
        // Checks run in priority order and the first match wins: dizziness above 0.02, then a
        // running poke, then charging, then energy at or below 5 or sleepiness, then energy split
        // at 30. Example: energy 20 with no dizziness, poke or charging gives "sad"; energy 5
        // gives "sleepy".
        if (d.LiveDizzy > 0.02f) return "dizzy";
        if (_pokeT > 0) return "laugh";
        if (d.Charging) return "love";
        if (_energy <= 5 || _sleepy) return "sleepy";
        return _energy <= 30 ? "sad" : "happy";
    }

    // ─── المغناطيس: المفصل بيلصق في أقرب جزء قريب منه ——————————————
    private bool Magnet(CylaRex.Models.Structures.StructurePart p)
    {
        // Looks for the other part whose facing edge is closest, within 2.5 units (an overlap of
        // up to 0.01 also counts), and moves p flush against it.
        CylaRex.Models.Structures.StructurePart? best = null;
        float bestGap = float.MaxValue;
        (float x, float z) snap = default;

        foreach (var o in Body.Parts)
        {
            // A part never snaps to itself or to a mouth.
            if (o == p || o.Role == "mouth") continue;
            // Box edges: left and right come from centre X plus or minus half the width, bottom is
            // Z, and top is Z + H.
            float pl = p.X - p.W / 2, pr = p.X + p.W / 2, pb = p.Z, pt = p.Z + p.H;
            float ol = o.X - o.W / 2, orr = o.X + o.W / 2, ob = o.Z, ot = o.Z + o.H;
            // Side-by-side gaps count only when the boxes share some height, and stacked gaps only
            // when they share some width.
            bool zOverlap = pt > ob && pb < ot, xOverlap = pr > ol && pl < orr;

            if (zOverlap)
            {
                // gapR is the distance from o's right edge to p's left edge. Example: o spans x
                // 0..4 and p spans 5..7, so gapR = 1 and p moves to X = 4 + 2/2 = 5, putting its
                // left edge at 4.
                float gapR = pl - orr, gapL = ol - pr;
                if (gapR >= -0.01f && gapR <= 2.5f && gapR < bestGap)
                { best = o; bestGap = gapR; snap = (orr + p.W / 2, p.Z); }
                if (gapL >= -0.01f && gapL <= 2.5f && gapL < bestGap)
                { best = o; bestGap = gapL; snap = (ol - p.W / 2, p.Z); }
            }
            if (xOverlap)
            {
                float gapUp = pb - ot, gapDown = ob - pt;
                // When stacking, centres less than 1.5 units apart are aligned to o's X; otherwise
                // p keeps its own X.
                float sx = MathF.Abs(p.X - o.X) < 1.5f ? o.X : p.X;
                if (gapUp >= -0.01f && gapUp <= 2.5f && gapUp < bestGap)
                { best = o; bestGap = gapUp; snap = (sx, ot); }
                if (gapDown >= -0.01f && gapDown <= 2.5f && gapDown < bestGap)
                { best = o; bestGap = gapDown; snap = (sx, ob - p.H); }
            }
        }
        // With no candidate, p is left untouched and nothing is reported.
        if (best == null) return false;
        // p also takes the target's depth Y. The result tells whether any axis jumped by more than
        // 0.05, so the caller plays a pop only for a visible snap.
        bool moved = MathF.Abs(p.X - snap.x) > 0.05f || MathF.Abs(p.Z - snap.z) > 0.05f
                     || MathF.Abs(p.Y - best.Y) > 0.05f;
        p.X = snap.x; p.Z = snap.z; p.Y = best.Y;
        return moved;
    }

    // بيقول للمشهد يظهر أو يخفي الأسلاك.
    private void SendWiring(bool on)
    {
        // Sent only in 3D after 'ready'; the 'ready' handler re-sends it if wiring mode is already
        // on.
        if (_is3D && _webReady)
            _web?.SendRawMessage(new System.Text.Json.Nodes.JsonObject
            {
                ["cmd"] = "wiring",
                ["on"] = on
            }.ToJsonString());
    }

    /// <summary>
    /// Returns the property only when it is a string; a missing property or any other kind gives
    /// null.
    /// </summary>
    private static string? Str(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // رسايل المشهد: جاهز، اختيار، إصبع، أسلاك، سحب وتحريك، أو عطل.
    private void OnSceneMessage(string raw)
    {
        JsonElement m;
        // Text that is not valid JSON is dropped without any effect.
        try { using var doc = JsonDocument.Parse(raw); m = doc.RootElement.Clone(); }
        catch { return; }

        switch (Str(m, "type"))
        {
            case "ready":
                _webReady = true;
                if (AppThemes.IsLight) _web?.SendRawMessage("{\"cmd\":\"theme\",\"light\":true}");
                // A freshly ready scene holds no model, so clearing _sentSpec forces SyncScene to
                // send a full 'load'.
                _sentSpec = "";
                SyncScene();
                if (_wiring) SendWiring(true);
                break;

            case "pick":
            {
                var id = Str(m, "id");
                RoboView.SelectedId = id;
                // Recording the scene's own pick as already sent stops SyncScene from echoing a
                // 'select' back.
                _sentSel = id;
                OnSelectionChanged(id, Str(m, "kind") == "part");
                break;
            }

            case "finger":
            {
                (float, float)? finger = m.TryGetProperty("on", out var on) && on.GetBoolean()
                    ? ((float)m.GetProperty("wx").GetDouble(), (float)m.GetProperty("wz").GetDouble())
                    : null;
                RoboView.Anim.Finger = finger;
                // The finger also drives live behaviour, but only during play.
                if (_playing) OnLiveFinger(finger);
                break;
            }

            case "wireGrab":
            {
                // Wire grabs and drops from the scene are ignored outside wiring mode.
                if (!_wiring) break;
                var comp = Body.Components.FirstOrDefault(c => c.Id == Str(m, "id"));
                if (comp != null) OnWireGrabbed(comp.Id, RoboBuilderDrawable.NextNeededWire(comp));
                break;
            }

            case "wireDrop":
            {
                if (!_wiring) break;
                var comp = Body.Components.FirstOrDefault(c => c.Id == Str(m, "id"));
                if (comp == null) break;
                // NextNeededWire gives null when nothing is left to connect, and then the drop
                // does nothing.
                if (RoboBuilderDrawable.NextNeededWire(comp) is not { } need) break;
                // The socket name must match a WireKind member exactly, or the drop is ignored.
                if (!Enum.TryParse(Str(m, "socket"), out WireKind socket)) break;
                OnWireDropped(comp.Id, need, socket);
                break;
            }

            case "dragStart":
                // One snapshot at drag start lets a whole drag be undone as a single step.
                PushUndo();
                break;

            case "moved":
            {
                var id = Str(m, "id");
                float x = (float)m.GetProperty("x").GetDouble();
                float y = (float)m.GetProperty("y").GetDouble();
                float z = (float)m.GetProperty("z").GetDouble();
                bool isPart = false, snapped = false;
                var part = Body.Parts.FirstOrDefault(p => p.Id == id);
                if (part != null)
                {
                    part.X = x; part.Y = y; part.Z = z;
                    isPart = true;
                    // A template slot within 3 units wins and copies the full pose, rotations
                    // included. Only without a slot does Magnet try nearby parts.
                    var slot = BuddyTemplates.SnapSlot(Body, part, 3f);
                    if (slot != null)
                    {
                        part.X = slot.X; part.Y = slot.Y; part.Z = slot.Z;
                        part.RotZ = slot.RotZ; part.TiltX = slot.TiltX; part.TurnY = slot.TurnY;
                        snapped = true;
                        SoundService.PlayPop();
                    }
                    else if (part.Role != "mouth" && Magnet(part))
                    {
                        snapped = true;
                        SoundService.PlayPop();
                    }
                }
                else
                {
                    var comp = Body.Components.FirstOrDefault(c => c.Id == id);
                    if (comp == null) break;
                    comp.X = x; comp.Y = y; comp.Z = z;
                    if (m.TryGetProperty("yaw", out var yaw)) comp.Yaw = (float)yaw.GetDouble();
                    if (m.TryGetProperty("pitch", out var pitch)) comp.Pitch = (float)pitch.GetDouble();
                }
                // المشهد هو اللي حرّك الحتة — ما نبعتلوش الموديل تاني إلا لو لزقناها في مكان جديد
                if (!snapped) _sentSpec = HeroScene.ToSpec(Body).ToJsonString();
                RefreshChrome();
                // Refreshes the edit panel when the moved piece is the selected one.
                if (RoboView.SelectedId == id) OnSelectionChanged(id, isPart);
                break;
            }

            case "error":
                // Errors count only before 'ready'. Such an error marks the web view as failed,
                // switches back to 2D and tells the user.
                if (!_webReady)
                {
                    _webFailed = true;
                    _is3D = false;
                    Mode3DBtn.Text = "3D";
                    ApplyView();
                    _ = DisplayAlertAsync("العرض 3D", "جهازك مش بيدعم العرض ده، هنكمل بالعرض العادي.", "تمام");
                }
                break;
        }
    }

    /// <summary>
    /// Read through _buddy each time, so it follows the new object that undo puts into _buddy.Body.
    /// </summary>
    private ProjectStructure Body => _buddy.Body;

    private string _sentSpec = "";                           // آخر مواصفة اتبعتت للمشهد
    private string _savedSnapshot = "";                       // حالة البطل آخر حفظ (لتحذير الخروج بلا حفظ)
    private readonly List<string> _undoStack = new();         // لقطات الجسم قبل كل تغيير
    private readonly List<(string hex, Button btn)> _colorBtns = new();
    private readonly List<(string key, Border card)> _mouthChips = new();
    private int _walkDir = 1;
    /// <summary>
    /// Starts full; LiveMood reads it against the thresholds 5 and 30.
    /// </summary>
    private float _energy = 100f;
    private string _generatedCode = "";                      // الكود المولّد من البازل
    private readonly Dictionary<BrainSense, Border> _brainSenseCards = new();
    private readonly Dictionary<BrainAct, Border> _brainActCards = new();
    /// <summary>
    /// Starts at 1.
    /// </summary>
    private float _brainSpeed = 1f;

    // بطل احتياطي لو الصفحة فتحت من غير بطل محمّل
    public BuddyBuilderPage(BuddyConfig? buddy = null)
    {
        InitializeComponent();
        _buddy = buddy ?? new BuddyConfig();

        RoboView.Structure = Body;                 // نفس الكائن — التعديل بيفضل متزامن
        NameEntry.Text = _buddy.Name;

        // Canvas edits, drag starts and wiring gestures from the 2D view go through the same
        // handlers as the scene's messages.
        RoboView.SelectionChanged += OnSelectionChanged;
        RoboView.StructureChanged += RefreshChrome;
        RoboView.EditBegan += PushUndo;
        RoboView.WireDropped += OnWireDropped;
        RoboView.WireGrabbed += OnWireGrabbed;
        RoboView.LiveTick += OnLiveTick;
        RoboView.LiveFinger += OnLiveFinger;

        BuildBlockPalette();
        BuildComponentPalette();
        BuildColors();
        BuildMouths();
        BuildTemplateChooser();

        RefreshChrome();
        // بطل جديد من الصفر → شاشة اختيار القالب (الجسم الناقص الأول)
        if (buddy == null && Body.Parts.Count == 0 && Body.Components.Count == 0)
            TemplateOverlay.IsVisible = true;
        RefreshJourneyBtn();
        // Taken after all setup, so a freshly opened page counts as unchanged.
        _savedSnapshot = Snapshot();

        // البطل بيفتح في الـ3D افتراضياً — العرض الثنائي تشغيل يدوي ('2D' فوق).
        _is3D = true;
        Toggle3DScene();
        Mode3DBtn.Text = "2D";
        ApplyView();
    }

    // لقطة من البطل كله — للمقارنة بآخر حفظ.
    private string Snapshot() => JsonSerializer.Serialize(_buddy);

    /// <summary>
    /// Covers only the body, so undo restores parts and components but not the name or other buddy
    /// fields.
    /// </summary>
    private string BodySnapshot() => JsonSerializer.Serialize(Body);

    // قبل أي تغيير في الجسم: خد لقطة عشان الرجوع — وما تتكررش نفس اللقطة اللي فوق
    private void PushUndo()
    {
        var snap = BodySnapshot();
        // A snapshot identical to the top of the stack is not pushed twice.
        if (_undoStack.Count > 0 && _undoStack[^1] == snap) return;
        _undoStack.Add(snap);
        // Past UndoMax entries, the oldest is dropped, so the history stays bounded.
        if (_undoStack.Count > UndoMax) _undoStack.RemoveAt(0);
        RefreshUndoBtn();
    }

    private void OnUndo(object sender, EventArgs e)
    {
        // اللقطات اللي زي الحالة الحالية بالظبط مش رجوع فعلي — نشيلها الأول
        var current = BodySnapshot();
        // Entries equal to the current state are popped first, for example one pushed at a drag
        // start that moved nothing. This way each undo visibly changes the body.
        while (_undoStack.Count > 0 && _undoStack[^1] == current)
            _undoStack.RemoveAt(_undoStack.Count - 1);
        if (_undoStack.Count == 0) { RefreshUndoBtn(); return; }
        // The entry is removed only after it is read; if it cannot be deserialized, it is still
        // gone.
        var prev = JsonSerializer.Deserialize<ProjectStructure>(_undoStack[^1]);
        _undoStack.RemoveAt(_undoStack.Count - 1);
        if (prev == null) { RefreshUndoBtn(); return; }
        // The restored body is a new object, so both _buddy and RoboView get it and keep sharing
        // one instance.
        _buddy.Body = prev;
        RoboView.Structure = prev;
        RoboView.SelectedId = null;
        SoundService.PlayPop();
        RefreshUndoBtn();
        RefreshToolsChrome();
        RefreshChrome();
    }

    /// <summary>
    /// Undo is hidden during play and wiring, and also when the history is empty.
    /// </summary>
    private void RefreshUndoBtn() => UndoBtn.IsVisible = _undoStack.Count > 0 && !_playing && !_wiring;

    // ===================================================================
    // 10b) التوصيل — وضع منفصل لنشر الأسلاك بين الأدوات وقلب البطل
    // ===================================================================
    // بيدخل/يخرج من وضع التوصيل — لازم يكون فيه عضو متركّب الأول.
    private async void OnToggleWiring(object? sender, EventArgs e)
    {
        // لو مفيش أعضاء نحذّره قبل ما يلاقي وضع التوصيل فاضي من غير ما يعرف ليه.
        if (_wiring) { ExitWiring(); return; }
        if (Body.Components.Count == 0)
        {
            await DisplayAlertAsync("لسه مفيش أعضاء",
                "ركّب مكوّنات على بطلك الأول (عيون، لمبة، بازر…)\nوبعدين وصّلهم بقلبه عشان يشتغلوا!", "تمام");
            return;
        }
        _wiring = true;
        RoboView.SelectedId = null;
        EditPanel.IsVisible = false;
        ToolsToggleBtn.IsVisible = false;
        FloatToolsStack.IsVisible = false;
        FloatPlayBtn.IsVisible = false;
        JourneyBtn.IsVisible = false;
        // Resets horizontal panning so the whole robot is in view while wiring.
        RoboView.Anim.PanX = 0;
        RoboView.WiringMode = true;
        SendWiring(true);
        WireBtn.Text = "تم";
        WireBtn.BackgroundColor = Color.FromArgb("#13351C");
        WireBtn.TextColor = Color.FromArgb("#3FB950");
        ShowWiringTip(WiringLegend, sticky: true);
        RefreshUndoBtn();
        SoundService.PlayPop();
    }

    // بيخرج من وضع التوصيل ويرجع زرار الجلسة.
    private void ExitWiring()
    {
        _wiring = false;
        RoboView.WiringMode = false;
        SendWiring(false);
        WireBtn.Text = "وصّل";
        WireBtn.BackgroundColor = Color.FromArgb("#3A1030");
        WireBtn.TextColor = Color.FromArgb("#FF8AB3");
        WiringHintBar.IsVisible = false;
        JourneyBtn.IsVisible = true;
        RefreshJourneyBtn();
        RefreshUndoBtn();
    }

    private void ShowWiringTip(string text, bool sticky = false)
    {
        // Each tip raises the sequence number. A delayed reset from an older tip then sees a
        // mismatch and leaves the newer text alone.
        int seq = ++_wireTipSeq;
        WiringHintLbl.Text = text;
        WiringHintBar.IsVisible = true;
        if (sticky) return;
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(3.5), () =>
        {
            // After 3.5 s, a non-sticky tip falls back to the legend, but only if wiring mode is
            // still on.
            if (seq == _wireTipSeq && _wiring) WiringHintLbl.Text = WiringLegend;
        });
    }

    // الإصبع مسك العضو — رسالة مرئية + نطق بالسلك اللي لسه ناقصه.
    private void OnWireGrabbed(string compId, WireKind? need)
    {
        var m = Body.Components.FirstOrDefault(x => x.Id == compId);
        if (m == null) return;
        var info = RoboCatalog.Get(m.Type);
        // A null need means every wire of this component is already connected.
        if (need == null)
        {
            ShowWiringTip($"{info.NameAr} متوصّل بالكامل — شطارة!", sticky: false);
            NarrationService.PlayLineAsync("wire_already", "متوصّل خلاص!");
            return;
        }
        string what = need switch
        {
            WireKind.Power => $"{info.NameAr} جعان!\nوصّل سلكه بمقبس الأكل +",
            WireKind.Ground => "الكهربا عايزة ترجع للقلب!\nوصّل السلك بمقبس الرجوع −",
            _ => "عايز يبعت إحساسه للقلب!\nوصّل السلك بمقبس الإحساس"
        };
        ShowWiringTip(what, sticky: true);
        NarrationService.PlayLineAsync(need switch
        {
            WireKind.Power => "wire_need_power",
            WireKind.Ground => "wire_need_ground",
            _ => "wire_need_signal"
        }, "وصّل السلك بالمقبس الصح!");
    }

    private void OnWireDropped(string compId, WireKind need, WireKind socket)
    {
        var m = Body.Components.FirstOrDefault(x => x.Id == compId);
        if (m == null) return;
        var info = RoboCatalog.Get(m.Type);

        // السلك اترمى على مقبس غلط — عطسة + شرح
        if (need != socket)
        {
            SoundService.PlayCollision();   // صوت صدمة — الإصبع بيحس إنه غلط
            // Polarity counts as flipped only when both sides are power or ground, such as a power
            // wire dropped on the ground socket. Otherwise one side is the signal socket.
            bool flipped = need != WireKind.Signal && socket != WireKind.Signal;
            ShowWiringTip(
                flipped ? "عطس البطل! القطبية بالعكس —\nالأكل على + والرجوع على −"
                    : need == WireKind.Signal ? "ده مقبس كهربا! سلك الإحساس\nمكانه المقبس الأصفر"
                    : "المقبس الأصفر للإحساس بس —\nالكهربا على + أو −",
                sticky: false);
            NarrationService.PlayLineAsync(
                flipped ? "wire_wrong_polarity" : need == WireKind.Signal ? "wire_wrong_signal" : "wire_wrong_socket",
                "المقبس ده مش مكانه — جرّب تاني!");
            return;
        }

        // Only the needed wire is marked, so each correct drop advances one step, and the next
        // grab asks NextNeededWire for the following wire.
        switch (need)
        {
            case WireKind.Power: m.WiredPower = true; break;
            case WireKind.Ground: m.WiredGround = true; break;
            default: m.WiredSignal = true; break;
        }

        // Checked after marking, so the last correct wire completes the component right away.
        if (m.FullyWired)
        {
            SoundService.PlayBloop();
            // The celebration plays only when this drop completes the last component still
            // unwired.
            bool allDone = Body.Components.All(x => x.FullyWired);
            if (allDone)
            {
                SoundService.PlayCelebration();
                ShowWiringTip("قلب بطلك وصّل الكهربا لكل جسمه!\nبطلك بقى كهربائي ماهر", sticky: true);
                NarrationService.PlayLineAsync("wire_all_done", "قلبي وصّل الكهربا لكل جسمي! أنا جاهز!");
            }
            else
            {
                ShowWiringTip($"{info.NameAr} اشتغل! حس بالكهربا");
                NarrationService.PlayLineAsync("wire_comp_done", "حسيت بالكهربا! شكراً!");
            }
        }
        else
        {
            SoundService.PlaySnap();
            string step = need switch
            {
                WireKind.Power => $"الأكل وصل لـ{info.NameAr}! فاضل سلكين — دوس عليه تاني",
                WireKind.Ground => $"الرجوع اتوصل! فاضل سلك الإحساس — دوس عليه تاني",
                _ => $"الإحساس وصل! القلب بقى يسمع {info.NameAr}"
            };
            ShowWiringTip(step);
            NarrationService.PlayLineAsync(need switch
            {
                WireKind.Power => "wire_ok_power",
                WireKind.Ground => "wire_ok_ground",
                _ => "wire_ok_ground"
            }, "السلك وصل! كمّل الباقي");
        }
        // Redraws the 2D canvas so the new wire shows at once.
        RoboView.Invalidate();
    }

    // بيسأل قبل الخروج لو البطل اتغيّر وما اتحفظش.
    private async Task<bool> ConfirmLeaveAsync()
    {
        // Compares the whole serialized buddy with the last saved state; if nothing differs,
        // leaving goes ahead without asking.
        if (Snapshot() == _savedSnapshot) return true;
        var choice = await DisplayActionSheetAsync("بطلك اتغيّر ولسه ما اتحفظش!", "إلغاء",
            "اخرج من غير حفظ", "احفظ واخرج");
        // Saving happens before leaving; cancelling or dismissing the sheet returns false and
        // keeps the page open.
        if (choice == "احفظ واخرج") { await SaveBuddyCoreAsync(); return true; }
        return choice == "اخرج من غير حفظ";
    }
}
