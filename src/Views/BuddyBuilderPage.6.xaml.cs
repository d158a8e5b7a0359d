/*
 * Drives the builder page's 3D stage through a web view. It pushes the body to the stage as a JSON
 * spec, and the current selection, only when they change. While playing it streams rounded pose
 * frames, and it turns the stage's JSON messages back into edits on the same body the 2D RoboView
 * draws. A 90 ms dispatcher timer polls SyncScene, and _sentSpec and _sentSel remember what the
 * stage last received so unchanged state is never resent. The page also keeps a capped stack of
 * body snapshots for undo, runs the wiring mini-game that checks each wire against the socket it
 * lands on, and compares a whole-buddy snapshot with the saved one before leaving.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaRex.Canvas.Buddy;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;
using Microsoft.Maui.Dispatching;

namespace CylaRex.Views;

public partial class BuddyBuilderPage
{
    // ── 3D STAGE mode ──────────────────────────────────────────────────
    private string _sentSpec = "";

    /// <summary>
    /// Shows either the web stage or the 2D RoboView, never both, and runs the sync timer only
    /// while the web stage is visible. Leaving play turns the stage's live stream off once, guarded
    /// by _liveSent so the off message is not repeated on every call.
    /// </summary>
    private void ApplyScene()
    {
        var showWeb = _is3D && _web is not null;
        // no longer playing → stop the live stream
        if (!_playing && _liveSent) { _liveSent = false; SendLiveOff(); }

        if (_web is not null) _web.IsVisible = showWeb;
        RoboView.IsVisible = !showWeb;

        if (showWeb)
        {
            // The timer is created on first show and reused afterwards, so repeated ApplyScene
            // calls only restart or stop the same instance.
            _sceneTimer ??= CreateSceneTimer();
            if (!_sceneTimer.IsRunning) _sceneTimer.Start();
            // Syncs at once instead of waiting up to 90 ms for the first tick.
            SyncScene();
        }
        else
        {
            _sceneTimer?.Stop();
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Re-attach the web view when the page comes back.
        if (_is3D && !_playing) ApplyScene();
    }

    private IDispatcherTimer CreateSceneTimer()
    {
        var t = Dispatcher.CreateTimer();
        // 90 ms gives about 11 polls a second. Each poll serializes the spec but sends only on a
        // difference, so a shorter interval costs CPU, not messages.
        t.Interval = TimeSpan.FromMilliseconds(90);
        t.Tick += (_, _) => SyncScene();
        return t;
    }

    /// <summary>
    /// The scene only sees a new spec/selection when the preview state
    /// actually CHANGED — never per frame.
    /// </summary>
    private void SyncScene()
    {
        // Nothing is sent before the stage reports ready; the "ready" handler clears _sentSpec and
        // calls this again, so the first full load happens then.
        if (!_webReady || _web is null) return;
        var spec = HeroScene.ToSpec(Body);
        var json = spec.ToJsonString();
        // The change test is a plain string compare of the serialized spec. Any body edit that
        // alters the spec JSON triggers exactly one "load", and edits that leave it identical send
        // nothing.
        if (json != _sentSpec)
        {
            _sentSpec = json;
            _web.SendRawMessage(new JsonObject { ["cmd"] = "load", ["hero"] = spec }.ToJsonString());
            _sentSel = null; // a rebuilt stage drops the selection → re-send below
        }
        // Selection travels separately, so picking a different part costs a small "select" message
        // rather than a reload; a null id goes out as JSON null.
        var sel = RoboView.SelectedId;
        if (sel != _sentSel)
        {
            _sentSel = sel;
            _web.SendRawMessage(new JsonObject { ["cmd"] = "select", ["id"] = sel }.ToJsonString());
        }
    }

    /// <summary>Resume the scene renderer after a play; drop the live stream.</summary>
    private void SendLiveOff()
    {
        // A fixed message string; if the stage is not ready, nothing is sent.
        if (_webReady) _web?.SendRawMessage("{\"cmd\":\"live\",\"on\":false}");
    }

    /// <summary>
    /// Per-tick live data: the pose state the 2D runs, sent through so the
    /// 3D stage animates along with it. Values rounded: this is the hot path.
    /// </summary>
    private void SendLiveFrame()
    {
        // A frame is dropped silently unless the page is in 3D, playing, and the stage is ready.
        if (!_is3D || !_playing || !_webReady || _web is null) return;
        var anim = RoboView.Anim;
        // Collects the ids of components whose Active flag is set, in Body order, so the stage can
        // light the same components the 2D run does.
        var active = new JsonArray();
        foreach (var comp in Body.Components)
        {
            if (comp.Active) active.Add(comp.Id);
        }
        var frame = new JsonObject
        {
            ["cmd"] = "live",
            ["on"] = true,
            ["x"] = Math.Round(anim.LiveX, 2),
            ["lean"] = Math.Round(anim.LiveLean, 3),
            ["squash"] = Math.Round(anim.LiveSquash, 3),
            ["dizzy"] = Math.Round(anim.LiveDizzy, 2),
            ["dark"] = anim.Darkness,
            ["lamp"] = anim.HeroLightOn,
            ["charging"] = anim.Charging,
            ["mood"] = LiveMood(anim),
            ["active"] = active,
        };
        _web.SendRawMessage(frame.ToJsonString());
        // Records that live frames went out, so ApplyScene knows to send the off message once play
        // stops.
        _liveSent = true;
    }

    /// <summary>
    /// Picks one mood by priority: dizziness above 0.02, then a running poke timer, then charging,
    /// then low energy or sleepiness, then energy alone. With nothing else set, energy 20 gives
    /// "sad", energy 4 gives "sleepy" and energy 31 gives "happy".
    /// </summary>
    private string LiveMood(RoboBuilderDrawable anim)
    {
        if (anim.LiveDizzy > 0.02f) return "dizzy";
        if (_pokeT > 0f) return "laugh";
        if (anim.Charging) return "love";
        if (_energy <= 5f || _sleepy) return "sleepy";
        return _energy <= 30f ? "sad" : "happy";
    }

    /// <summary>
    /// Treats each part as a box, centred on X with width W and standing on Z with height H. It
    /// checks every other part's four faces for the smallest gap and moves p flush against the
    /// winner. Returns true only if p actually moved by more than 0.05 on some axis.
    /// </summary>
    private bool Magnet(StructurePart p)
    {
        // Magnetic call-in: find the nearest neighbour face within a
        // 2.5 gap budget.
        StructurePart? best = null;
        // The smallest gap across all candidates wins. Because the comparisons are strict, a tie
        // keeps the candidate found first.
        float bestGap = float.MaxValue;
        (float bx, float bz) at = default;
        foreach (var o in Body.Parts)
        {
            if (o == p || o.Role == "mouth") continue; // mouth bites, never auto-snaps
            // For example, X = 10 and W = 4 give pl = 8 and pr = 12.
            float pl = p.X - p.W / 2, pr = p.X + p.W / 2;
            float ol = o.X - o.W / 2, or2 = o.X + o.W / 2;
            float pb = p.Z, pt = p.Z + p.H;
            float ob = o.Z, ot = o.Z + o.H;
            bool overlapX = pr > ol && pl < or2;
            bool overlapZ = pt > ob && pb < ot;
            if (overlapZ)
            {
                // Horizontal neighbour (same height band): want p's side face
                // against o's side face.
                float gapL = pl - or2;  // p just right of o
                float gapR = ol - pr;   // p just left of o
                // A gap from -0.01 to 2.5 qualifies, and the small negative allowance lets a part
                // that touches or barely overlaps still snap. Example: o spans 0..6 and p spans
                // 7..11. Then gapL = 1, so p's centre moves to 6 + 2 = 8 and its Z stays the same.
                if (gapL is >= -0.01f and <= 2.5f && gapL < bestGap)
                {
                    best = o; bestGap = gapL;
                    at = (or2 + p.W / 2, p.Z); // centre pushed flush
                }
                if (gapR is >= -0.01f and <= 2.5f && gapR < bestGap)
                {
                    best = o; bestGap = gapR;
                    at = (ol - p.W / 2, p.Z);
                }
            }
            // Vertical neighbour (stacked faces): above / below.
            if (overlapX)
            {
                float below = pb - ot;   // p just above o
                float above = ob - pt;   // p just below o
                // If the centres are within 1.5 on X, the stacked part is also centred over its
                // neighbour; otherwise it keeps its own X.
                float cx = MathF.Abs(p.X - o.X) < 1.5f ? o.X : p.X;
                // Here "below" puts p's bottom on o's top (ot), and "above" puts p's top on o's
                // bottom (ob - p.H).
                if (below is >= -0.01f and <= 2.5f && below < bestGap)
                { best = o; bestGap = below; at = (cx, ot); }
                if (above is >= -0.01f and <= 2.5f && above < bestGap)
                { best = o; bestGap = above; at = (cx, ob - p.H); }
            }
        }
        if (best is null) return false;
        // Computed before the writes below, so it compares the old position with the new one.
        bool snapped = MathF.Abs(p.X - at.bx) > 0.05f
                    || MathF.Abs(p.Z - at.bz) > 0.05f
                    || MathF.Abs(p.Y - best.Y) > 0.05f;
        p.X = at.bx;
        p.Z = at.bz;
        p.Y = best.Y; // keep both parts exactly on the same level
        return snapped;
    }

    private void SendWiring(bool on)
    {
        // Only sent in 3D with a ready stage. If the stage is not ready, the "ready" handler
        // resends wiring when _wiring is set.
        if (!_is3D || !_webReady) return;
        _web?.SendRawMessage(new JsonObject { ["cmd"] = "wiring", ["on"] = on }.ToJsonString());
    }

    /// <summary>
    /// Returns a string property's value, or null when the property is missing or not a string, so
    /// an unknown or malformed type simply matches no case.
    /// </summary>
    private static string? Str(JsonElement m, string name)
        => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>3D stage messages → the builder's own selection brain.</summary>
    private void OnSceneMessage(string raw)
    {
        JsonElement m;
        // Unparseable JSON is ignored. The root is cloned because the JsonDocument is disposed
        // when the using ends, and m must outlive it.
        try { using var doc = JsonDocument.Parse(raw); m = doc.RootElement.Clone(); } catch { return; }
        switch (Str(m, "type"))
        {
            // Ready can arrive again after the stage restarts. Clearing _sentSpec forces a fresh
            // load even if the body is unchanged, and since a load resets _sentSel, the selection
            // follows too.
            case "ready":
                _webReady = true;
                _sentSpec = "";
                SyncScene();
                if (_wiring) SendWiring(true); // resurrected stage → rebuild highlights
                break;
            case "pick":
            {
                var id = Str(m, "id");
                RoboView.SelectedId = id; // its own firing path refreshes chrome
                // Marking the id as already sent stops the next SyncScene from echoing a "select"
                // back for a pick the stage made itself.
                _sentSel = id;
                OnSelectionChanged(id, Str(m, "kind") == "part");
                break;
            }
            case "finger":
            {
                // WEB → BODY: the 3D pan writes straight onto the same
                // animation state the 2D finger uses — one body, two stages.
                (float x, float z)? spot = m.TryGetProperty("on", out var on) && on.GetBoolean()
                    ? ((float)m.GetProperty("wx").GetDouble(), (float)m.GetProperty("wz").GetDouble())
                    : null;
                // A null spot, when "on" is missing or false, clears the finger on the shared
                // animation state.
                RoboView.Anim.Finger = spot;
                if (_playing) OnLiveFinger(spot);
                break;
            }
            case "wireGrab":
            {
                // Wire messages are ignored outside the wiring game.
                if (!_wiring) break;
                var c = Body.Components.FirstOrDefault(x => x.Id == Str(m, "id"));
                // Routes the stage grab through the same handler as the 2D grab, passing the next
                // wire the component still needs, which is null when it is fully wired.
                if (c is not null) OnWireGrabbed(c.Id, RoboBuilderDrawable.NextNeededWire(c));
                break;
            }
            case "wireDrop":
            {
                if (!_wiring) break;
                var c = Body.Components.FirstOrDefault(x => x.Id == Str(m, "id"));
                if (c is null) break;
                var need = RoboBuilderDrawable.NextNeededWire(c);
                if (need is null) break;
                // The socket string must name a WireKind member; any other value drops the
                // message.
                if (!Enum.TryParse(Str(m, "socket"), out RoboBuilderDrawable.WireKind socket)) break;
                OnWireDropped(c.Id, need.Value, socket);
                break;
            }
            case "dragStart":
                // Takes one undo snapshot per drag, before any "moved", so undo returns to the
                // body as it was before the drag. PushUndo itself skips duplicates.
                PushUndo();
                break;
            case "moved":
            {
                var id = Str(m, "id")!;
                float x = (float)m.GetProperty("x").GetDouble();
                float y = (float)m.GetProperty("y").GetDouble();
                float z = (float)m.GetProperty("z").GetDouble();
                bool part = false, snapped = false;
                // The id is looked up among parts first, then components; an id matching neither
                // leaves the case before any refresh.
                var p = Body.Parts.FirstOrDefault(q => q.Id == id);
                if (p is not null)
                {
                    p.X = x; p.Y = y; p.Z = z;
                    part = true;
                    // A template slot within 3 beats the magnet. Mouths never magnet-snap, though
                    // they may still drop into a slot.
                    var slot = BuddyTemplates.SnapSlot(Body, p, 3f);
                    if (slot is not null)
                    {
                        // Within reach of a slot → snap straight into it.
                        p.X = slot.X; p.Y = slot.Y; p.Z = slot.Z;
                        p.RotZ = slot.RotZ; p.TiltX = slot.TiltX; p.TurnY = slot.TurnY;
                        snapped = true;
                        SoundService.PlayPop();
                    }
                    else if (p.Role != "mouth" && Magnet(p))
                    {
                        // Magnetic call-in: a part released a hair off a
                        // neighbour face slides home and clicks in — a
                        // wobbling wall looks sloppy in 3D.
                        snapped = true;
                        SoundService.PlayPop();
                    }
                }
                else
                {
                    var c = Body.Components.FirstOrDefault(q => q.Id == id);
                    if (c is null) break;
                    c.X = x; c.Y = y; c.Z = z;
                    // Yaw and pitch are optional and only components take them; a part's rotation
                    // changes only when a slot sets it.
                    if (m.TryGetProperty("yaw", out var yaw)) c.Yaw = (float)yaw.GetDouble();
                    if (m.TryGetProperty("pitch", out var pitch)) c.Pitch = (float)pitch.GetDouble();
                }
                // The stage already shows where it was dropped; only a snap
                // needs a reload so the 3D part moves to its new spot.
                if (!snapped) _sentSpec = HeroScene.ToSpec(Body).ToJsonString();
                RefreshChrome();
                if (RoboView.SelectedId == id)
                    OnSelectionChanged(id, part); // reseed the steppers from the result
                break;
            }
            case "error":
                // A device whose WebGL won't start never sends "ready" — detect
                // it once, quietly switch to the default view, don't keep
                // failing on every Play.
                if (!_webReady)
                {
                    // Handled only before ready; an error after the stage has started is ignored
                    // here.
                    _webFailed = true;
                    _is3D = false;
                    Mode3DBtn.Text = "3D";
                    ApplyView();
                    // The alert is not awaited, so the message handler returns at once.
                    _ = DisplayAlertAsync("العرض 3D",
                        "جهازك مش بيدعم العرض ده، هنكمل بالعرض العادي.", "تمام");
                }
                break;
        }
    }
    /// <summary>
    /// The serialized whole buddy at the last save point; ConfirmLeaveAsync compares against it.
    /// </summary>
    private string _savedSnapshot = "";
    /// <summary>
    /// Holds serialized Body snapshots only, with the newest last, capped at UndoMax by dropping
    /// the oldest.
    /// </summary>
    private readonly List<string> _undoStack = new();

    // Shorthand the split partials keep reaching for.
    private ProjectStructure Body => _buddy.Body;
    private readonly List<(string role, Button btn)> _colorBtns = new();
    private readonly List<(string key, Border chip)> _mouthChips = new();
    private int _walkDir = 1; // live: -1 flips the hero to face left
    private float _energy = 100f;
    private string _generatedCode = "";
    private readonly Dictionary<BrainSense, Border> _brainSenseCards = new();
    private readonly Dictionary<BrainAct, Border> _brainActCards = new();
    private float _brainSpeed = 1f;

    /// <summary>Open with an existing buddy, or pass null for a fresh one.</summary>
    public BuddyBuilderPage(BuddyConfig? buddy = null)
    {
        InitializeComponent();
        // A null argument starts a fresh config.
        _buddy = buddy ?? new BuddyConfig();
        RoboView.Structure = Body;
        NameEntry.Text = _buddy.Name;
        // The 2D view's events go to the same handlers the stage messages call, so both stages
        // share one edit path.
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
        // Offer starter bodies only the first time someone opens the
        // builder with nothing in it — never over an existing buddy.
        if (buddy == null && Body.Parts.Count == 0 && Body.Components.Count == 0)
            TemplateOverlay.IsVisible = true;
        RefreshJourneyBtn();
        // Taken after all setup, so an untouched page counts as unchanged when leaving.
        _savedSnapshot = Snapshot();
        // 3D is the default: open straight into the hero stage; if it can't
        // start at all, 2D is right there underneath.
        _is3D = true;
        Toggle3DScene();
        // The button names the mode it switches to, not the current one.
        Mode3DBtn.Text = "2D";
        ApplyView();
    }

    private string Snapshot() => JsonSerializer.Serialize(_buddy);
    private string BodySnapshot() => JsonSerializer.Serialize(Body);

    /// <summary>
    /// Called at the start of an edit; an identical consecutive snapshot is not pushed twice.
    /// </summary>
    private void PushUndo()
    {
        var snap = BodySnapshot();
        if (_undoStack.Count > 0 && _undoStack[^1] == snap) return;
        _undoStack.Add(snap);
        if (_undoStack.Count > UndoMax) _undoStack.RemoveAt(0);
        RefreshUndoBtn();
    }

    private void OnUndo(object sender, EventArgs e)
    {
        // First drops entries equal to the current body, which edits that changed nothing leave
        // behind, then restores the newest different one. Example: stack [A, B, B] with the
        // current body B drops both B entries, restores A and leaves the stack empty.
        var now = BodySnapshot();
        while (_undoStack.Count > 0 && _undoStack[^1] == now) _undoStack.RemoveAt(_undoStack.Count - 1);
        if (_undoStack.Count == 0) { RefreshUndoBtn(); return; }
        var back = JsonSerializer.Deserialize<ProjectStructure>(_undoStack[^1]);
        _undoStack.RemoveAt(_undoStack.Count - 1);
        if (back is null) { RefreshUndoBtn(); return; }
        // The body object is replaced, so RoboView needs the new reference. Selection is cleared
        // because the selected id may not exist in the restored body.
        _buddy.Body = back;
        RoboView.Structure = back;
        RoboView.SelectedId = null;
        SoundService.PlayPop();
        RefreshUndoBtn();
        RefreshToolsChrome();
        RefreshChrome();
    }

    /// <summary>
    /// Hidden while playing or wiring, even with entries on the stack.
    /// </summary>
    private void RefreshUndoBtn()
        => UndoBtn.IsVisible = _undoStack.Count > 0 && !_playing && !_wiring;

    // ── Wiring mini-game ─────────────────────────────────────────────
    private async void OnToggleWiring(object? sender, EventArgs e)
    {
        // The same button enters and leaves the game.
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
        RoboView.Anim.PanX = 0; // stand still so the wires stay put
        RoboView.WiringMode = true;
        SendWiring(true);
        WireBtn.Text = "تم";
        WireBtn.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#13351C");
        WireBtn.TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#3FB950");
        // Sticky, so the legend stays until another tip replaces it.
        ShowWiringTip(WiringLegend, sticky: true);
        RefreshUndoBtn();
        SoundService.PlayPop();
    }

    private void ExitWiring()
    {
        _wiring = false;
        RoboView.WiringMode = false;
        SendWiring(false);
        WireBtn.Text = "وصّل";
        WireBtn.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#3A1030");
        WireBtn.TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#FF8AB3");
        WiringHintBar.IsVisible = false;
        // Back in the builder, the journey button returns.
        JourneyBtn.IsVisible = true;
        RefreshJourneyBtn();
        RefreshUndoBtn();
    }

    private void ShowWiringTip(string text, bool sticky = false)
    {
        // Each tip bumps a sequence number. A delayed revert applies only if no newer tip has
        // appeared and wiring is still on, so a quick second tip is not overwritten by the first
        // tip's timer.
        int seq = ++_wireTipSeq;
        WiringHintLbl.Text = text;
        WiringHintBar.IsVisible = true;
        if (sticky) return;
        // Temporary tips give way back to the legend after a beat.
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(3.5), () =>
        {
            if (seq == _wireTipSeq && _wiring) WiringHintLbl.Text = WiringLegend;
        });
    }

    private void OnWireGrabbed(string compId, RoboBuilderDrawable.WireKind? need)
    {
        var comp = Body.Components.FirstOrDefault(x => x.Id == compId);
        if (comp == null) return;
        var info = RoboCatalog.Get(comp.Type);
        // A null need means every wire the component needs is already connected.
        if (need == null) { ShowWiringTip($"{info.NameAr} متوصّل بالكامل — شطارة!"); NarrationService.PlayLineAsync("wire_already", "متوصّل خلاص!"); return; }
        string msg = need switch
        {
            RoboBuilderDrawable.WireKind.Power => $"{info.NameAr} جعان!\nوصّل سلكه بمقبس الأكل +",
            RoboBuilderDrawable.WireKind.Ground => "الكهربا عايزة ترجع للقلب!\nوصّل السلك بمقبس الرجوع −",
            _ => "عايز يبعت إحساسه للقلب!\nوصّل السلك بمقبس الإحساس",
        };
        ShowWiringTip(msg, sticky: true);
        NarrationService.PlayLineAsync(need switch
        {
            RoboBuilderDrawable.WireKind.Power => "wire_need_power",
            RoboBuilderDrawable.WireKind.Ground => "wire_need_ground",
            _ => "wire_need_signal",
        },
            "وصّل السلك بالمقبس الصح!");
    }

    private void OnWireDropped(string compId, RoboBuilderDrawable.WireKind need,
        RoboBuilderDrawable.WireKind socket)
    {
        var comp = Body.Components.FirstOrDefault(x => x.Id == compId);
        if (comp == null) return;
        var info = RoboCatalog.Get(comp.Type);
        // A wrong socket counts as a polarity mistake when both kinds are power or ground, meaning
        // + and − were swapped. Otherwise a signal wire went to a power socket or the reverse, and
        // the message is chosen to match.
        if (need != socket)
        {
            SoundService.PlayCollision();
            bool polarity = need != RoboBuilderDrawable.WireKind.Signal
                && socket != RoboBuilderDrawable.WireKind.Signal;
            ShowWiringTip(polarity
                    ? "عطس البطل! القطبية بالعكس —\nالأكل على + والرجوع على −"
                    : need == RoboBuilderDrawable.WireKind.Signal
                        ? "ده مقبس كهربا! سلك الإحساس\nمكانه المقبس الأصفر"
                        : "المقبس الأصفر للإحساس بس —\nالكهربا على + أو −");
            NarrationService.PlayLineAsync(polarity ? "wire_wrong_polarity"
                : need == RoboBuilderDrawable.WireKind.Signal ? "wire_wrong_signal" : "wire_wrong_socket",
                "المقبس ده مش مكانه — جرّب تاني!");
            return;
        }
        // A correct drop sets one flag per wire kind, and signal takes the default branch.
        switch (need)
        {
            case RoboBuilderDrawable.WireKind.Power: comp.WiredPower = true; break;
            case RoboBuilderDrawable.WireKind.Ground: comp.WiredGround = true; break;
            default: comp.WiredSignal = true; break;
        }
        if (comp.FullyWired)
        {
            SoundService.PlayBloop();
            // The celebration plays only once every component is fully wired.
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
            string done = need == RoboBuilderDrawable.WireKind.Power ? $"الأكل وصل لـ{info.NameAr}! فاضل سلكين — دوس عليه تاني"
                : need == RoboBuilderDrawable.WireKind.Ground ? "الرجوع اتوصل! فاضل سلك الإحساس — دوس عليه تاني"
                : "الإحساس وصل! القلب بقى يسمع " + info.NameAr;
            ShowWiringTip(done);
            NarrationService.PlayLineAsync(need == RoboBuilderDrawable.WireKind.Power ? "wire_ok_power" : "wire_ok_ground", "السلك وصل! كمّل الباقي");
        }
        // Redraws the 2D view so the new wire state shows.
        RoboView.Invalidate();
    }

    private async Task<bool> ConfirmLeaveAsync()
    {
        // Returns true to leave. An unchanged buddy leaves at once, the save choice awaits the
        // save first, and cancelling or dismissing the sheet returns false.
        if (Snapshot() == _savedSnapshot) return true;
        var c = await DisplayActionSheetAsync("بطلك اتغيّر ولسه ما اتحفظش!",
            "إلغاء", "اخرج من غير حفظ", "احفظ واخرج");
        if (c == "احفظ واخرج") { await SaveBuddyCoreAsync(); return true; }
        return c == "اخرج من غير حفظ";
    }
}
