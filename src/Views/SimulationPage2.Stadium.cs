/*
 * Runs the penalty-kick training mode. A 125 ms dispatcher timer streams the LED brightness, pin
 * duties, wiring colours and an optional recorded waveform to the stadium link on each tick, and
 * polls the room's live snapshot on every second tick. Polling re-checks membership, replays card
 * resets by restarting the sketch and recording a new waveform, re-inspects the wired kit when the
 * signal serial changes, and drives the judging overlay and the button text. _sigLink is the
 * shared switch: ExitSignalMode clears it, and every await re-checks it by reference so a stale
 * poll stops.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Models.Robot;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    // ═══ وضع ضربات الاستاد · تدريب: المنطق في الأردوينو الافتراضي، وكل إشارة
    //  للكرتونة بتسجّل في سلسلة النتايج على السرفر، وكل لقطة عداد من أعداده
    //  تنزل على النسخة الأونلاين عشان شاشة الاستاد ترسم نفس الكرتونة. ═══

    void EnterSignalMode(StadiumLink link)
    {
        _sigLink = link;
        // -1 means no signal serial has been applied yet, so ticks send nothing and the first poll
        // always runs the kit inspection.
        _sigSerial = -1;
        _sigState = "";
        _sigEndShown = false;
        // A reset serial of -1 lets the first poll only record the card's current reset serial
        // instead of restarting the sketch.
        _sigCard = null; _sigCardShown = 0; _sigResetSeen = -1;
        link.ReadyCard = 0;                          // الدور الجديد — الطالب لسه ما أكّدش الجهوزية فيه
        StadiumBtnText.Text = "ضربات · تدريب";
        StadiumBtn.Stroke = (Brush)(Color)Microsoft.Maui.Controls.Application.Current!.Resources["Amber"];
        // The timer is created once and reused on later entries.
        _sigTimer ??= Dispatcher.CreateTimer();
        _sigTimer.Interval = TimeSpan.FromMilliseconds(125);
        // Removing the handler before adding it keeps a repeated entry from wiring OnSignalTick
        // twice.
        _sigTimer.Tick -= OnSignalTick;
        _sigTimer.Tick += OnSignalTick;
        _sigTimer.Start();
    }

    void ExitSignalMode(bool leaveRoom)
    {
        // The link is copied before _sigLink is cleared, so it can still be left, while in-flight
        // polls see a different reference and bail out.
        var link = _sigLink;
        _sigLink = null;
        _sigTimer?.Stop();
        // Releases any buttons that polling pressed on the student's kit, so they are not left
        // held.
        if (_sigKit is not null) _controller.SetSignalButtonsPressed(_sigKit, false);   // نفك زرار الطالب لو الغرفة اتقفلت
        _sigKit = null;
        _sigCard = null;
        _recTimer?.Stop();
        _recRows = null;
        _sigRec = null;
        ShowJudging(null);                                                              // نفك الغطاء بأي مسار خروج
        StadiumBtnText.Text = "الاستاد";
        StadiumBtn.Stroke = (Brush)(Color)Microsoft.Maui.Controls.Application.Current!.Resources["TraceLine"];
        // Leaving is fire-and-forget; the page does not wait for the server.
        if (leaveRoom && link is not null) _ = link.LeaveAsync();
    }

    /// <summary>غطاء «تحت التحكيم» شفاف مع مؤقت الدور — بيفك وحده بعد 4 دقايق حتى لو فشل المسح.</summary>
    void ShowJudging(string? cardTitle)
    {
        var on = cardTitle is not null;
        // The four-minute limit counts from the first judging call after a call without a card
        // title.
        if (!on) _judgingSince = 0;
        else if (_judgingSince == 0) _judgingSince = Environment.TickCount64;
        // Example: shown at tick T, a call at T+240001 ms turns it off even though a card title is
        // still passed.
        if (on && Environment.TickCount64 - _judgingSince > 4 * 60_000) on = false;     // حارس: دائرة ما بتفضلش مقفولة
        if (on)
        {
            JudgingOverlay.BackgroundColor = ((Color)Microsoft.Maui.Controls.Application.Current!.Resources["BoardDeep"]).WithAlpha(0.7f);
            JudgingSub.Text = (cardTitle!.Length > 0 ? $"كارت «{cardTitle}»\n" : "")
                + "ممنوع اللمس — الاستاد بيختبر الكود";
        }
        // Visibility is only assigned when it actually changes.
        if (JudgingOverlay.IsVisible != on) JudgingOverlay.IsVisible = on;
    }

    void OnSignalTick(object? sender, EventArgs e)
    {
        var link = _sigLink;
        // A tick can still fire after exit; without a link it does nothing.
        if (link is null) return;                               // رجعة قبل الإلغاء — التيك ميّت
        _sigTicks++;
        // Sending needs both an applied serial and a kit that passed inspection.
        if (_sigSerial >= 0 && _sigKit is not null)
        {
            // إشارة = الموجة اللي وصلت جوّه الدايودة + نفس الأعداد اللي بتولّع على شاشة العداد
            // الداخلية (canvas)، وفي كارت التسلسل بيتبعت تسجيل آخر موجة.
            float v = SignalKitInspector.LedBrightness(_sigKit);
            float duty = _controller.SignalPinDuty();
            // Duties in 0..1 become 0..255, e.g. 0.5 gives 128. A recorded waveform rides along on
            // every tick when small, otherwise on every fourth tick (every 500 ms).
            link.OutExtras = ((int)MathF.Round(_controller.SignalPinDuty("D10") * 255f),   // عدّاد PWM 5V (D10)
                              (int)MathF.Round(_controller.SignalPinDuty("D11") * 255f),   // عدّاد PWM 3.3V (D11)
                              _sigKit.Colors(),                                             // الألوان اللي الطالب شبكها
                              (_sigRec is not null && (_sigRecSmall || _sigTicks % 4 == 0)) ? _sigRec : null);
            // The time is milliseconds since the current serial was applied, and the LED counts as
            // lit above 0.05 brightness.
            link.SendCircuitOut(_sigSerial, (int)(Environment.TickCount64 - _sigAppliedAt),
                                v > 0.05f, v, duty);
        }
        // Polls run every 250 ms and membership checks every 24 ticks (3 s). Because 24 is even,
        // every membership tick is also a poll tick.
        if (_sigTicks % 2 == 0) _ = PollSignalAsync(link, checkMembership: _sigTicks % 24 == 0);
    }

    async Task PollSignalAsync(StadiumLink link, bool checkMembership)
    {
        // Skips a poll while another is still awaiting; the flag is cleared in finally even on
        // exceptions.
        if (_sigPolling) return;
        _sigPolling = true;
        try
        {
            if (checkMembership)
            {
                var still = await link.StillInRoomAsync();
                // Only an explicit false result ends the session here.
                if (still == false)
                {
                    // The mode may have been exited while awaiting, so a stale poll must not exit
                    // again.
                    if (!ReferenceEquals(_sigLink, link)) return;
                    ExitSignalMode(leaveRoom: false);
                    link.Close();
                    StadiumLink.ForgetRoom();
                    if (Window is not null) await DisplayAlertAsync("خرجتم من الاستاد", "المدرّب طلّع فريقكم أو قفل الغرفة.", "حسناً");
                    return;
                }
            }
            var notice = link.TakeDriverNotice();
            if (notice is not null && ReferenceEquals(_sigLink, link)) ShowToastAsync("🤝", notice, "#3FB950", 6000);
            var snap = await link.GetLiveAsync();
            // After each await, a poll that belongs to an older link stops before touching the
            // page.
            if (!ReferenceEquals(_sigLink, link) || snap is null) return;
            var sg = snap.Signal;
            // A snapshot without a signal section means the room is not in penalty mode right now.
            if (sg is null)
            {
                // المدرّب غيّر وضع الغرفة وهي لسه في اللوبي — نسيب وضع الضربات
                if (snap.State == "lobby" && await link.RefreshMetaAsync() && link.Mode != "signal"
                    && ReferenceEquals(_sigLink, link))
                {
                    ExitSignalMode(leaveRoom: true);
                    if (Window is not null) await DisplayAlertAsync("الاستاد", "المدرّب غيّر التحدي — الغرفة دي بقت للروبوتات.", "حسناً");
                }
                return;
            }

            var card = sg.Card;
            _sigCard = card;
            // إعادة تشغيل جوّه الكارت نفسه — نضغط زرّ التشغيل لوحدنا
            if (card is not null && card.ResetSerial != _sigResetSeen)
            {
                // The first reset serial seen is only recorded; a restart happens only on later
                // changes.
                var first = _sigResetSeen < 0;
                _sigResetSeen = card.ResetSerial;
                // Restarts only when the card is in its kick phase.
                if (!first && card.Phase == "kick")
                {
                    OnRun(null!, EventArgs.Empty);
                    // كارت تسلسل: نسجّل الموجة الجديدة محليّاً ونبعتها مع لقطات العدادات
                    if (card.IsSequence && card.RecordMs > 0) StartRecording(card.CardSerial, card.RecordMs);
                    // نأخّر تهيئة المدخلات شوية بعد إعادة التشغيل
                    await Task.Delay(300);
                    // The 300 ms wait can outlive the mode, so the link is checked again.
                    if (!ReferenceEquals(_sigLink, link)) return;
                    _controller.RefreshSignalInputs();
                    // Forces a fresh kit inspection on the next poll and pauses sending until
                    // then.
                    _sigSerial = -1;
                }
            }
            // موجة اتسجّلت لكارت مش هو ده؟ نمسحها عشان ما نبعتهاش بالغلط في الدور الجاي
            if (card is not null && card.Phase == "code" && _sigRec is not null
                && _sigRec["ck"]?.GetValue<long>() != card.CardSerial) _sigRec = null;
            // The card toast appears once per card serial.
            if (card is not null && card.Phase == "code" && card.CardSerial != _sigCardShown)
            {
                _sigCardShown = card.CardSerial;
                ShowToastAsync("🃏", "كارت «" + card.Title + "»: " + card.Rule, "#E0A030", 9000);
            }
            // A new signal serial triggers the technical check and applies the room's pot and
            // button values.
            if (sg.Serial != _sigSerial)
            {
                // الفحص الفني: احتياجات الكارت لو موجودة، غير كده احتياجات الغرفة
                var kr = _controller.InspectSignalKit(sg.Kind, sg.RequireResistor, card?.Needs ?? link.SignalNeeds);
                // Buttons are released when the kit fails or changes kind, so a stale press does
                // not carry over.
                if (_sigKit is not null && (!kr.Ok || kr.Kind != _sigKit.Kind)) _controller.SetSignalButtonsPressed(_sigKit, false);
                if (kr.Ok)
                {
                    if (kr.Pots.Count > 0) _controller.SetSignalPot(kr, sg.Pot);
                    if (kr.Buttons.Count > 0) _controller.SetSignalButtonsPressed(kr, sg.Pressed);   // زرار فعلياً على الدبل — مفيش تزوير
                }
                else if (!_sigKitWarned)
                {
                    _sigKitWarned = true;
                    ShowToastAsync("⚠", $"الفحص الفني: {kr.Problem}", "#E0A030", 6000);
                }
                // Clearing the flag lets a later failure warn again.
                if (kr.Ok) _sigKitWarned = false;       // لو رجعت تمام الفحص يطلع تاني لو حصل فكّ تاني
                _sigKit = kr.Ok ? kr : null;            // لو الفحص فشل الموجات بتتعطّل لحد ما الدايودة تتوصل صح
                _sigSerial = sg.Serial;
                // This timestamp is the base for the elapsed milliseconds sent on each tick.
                _sigAppliedAt = Environment.TickCount64;
            }
            var prevState = _sigState;
            _sigState = snap.State;
            // Starts the sketch on entering countdown or playing from any other state, unless it
            // is already running.
            if (snap.State is "countdown" or "playing" && prevState is not ("countdown" or "playing") && !_running) OnRun(null!, EventArgs.Empty);
            // Each new countdown re-arms the end-of-match alert.
            if (snap.State == "countdown" && prevState != "countdown") _sigEndShown = false;
            // Goals are the 'G' characters in this side's result string, e.g. "GXG" gives 2. A
            // side outside the array counts 0.
            int mine = link.Side < sg.Results.Length ? sg.Results[link.Side].Count(ch => ch == 'G') : 0;   // أهداف الفريق
            int points = card is not null && link.Side < card.Points.Length ? card.Points[link.Side] : 0; // نقاط الفريق (كروت التسلسل)
            // الجملة الصغيرة تحت عداد الاستاد — بتوجّه اللي هنا لازم يعمله دلوقتي
            string? phaseLine = card is null || snap.State != "playing" ? null
                : card.Phase switch
                {
                    "draw" => $"مستنيين الكارت · {Ar(points)} نقطة",
                    "code" => link.ReadyCard == card.CardSerial
                        ? $"جاهزين ✓ · باقي {Clock(card.SecondsLeft)}"
                        : $"{card.Title} · باقي {Clock(card.SecondsLeft)} · دوس لما تجهز",
                    "kick" => $"بيسدّد: {card.Title}",
                    "done" => $"النتيجة · {Ar(points)} نقطة",
                    _ => null,
                };
            // غطاء ممنوع اللمس: الكارت بيتسدّد أو الفريق أكّد الجهوزية
            bool judging = card is not null && snap.State == "playing" &&
                (card.Phase == "kick" || (card.Phase == "code" && link.ReadyCard == card.CardSerial));
            ShowJudging(judging ? card!.Title : null);
            // Kick is zero-based and below 0 before the first kick. Kick 2 of 5 shows as kick ٣ of
            // ٥.
            StadiumBtnText.Text = phaseLine ?? snap.State switch
            {
                "lobby" => "ضربات · تدريب",
                "countdown" => "استعداد…",
                "playing" => sg.Kick < 0 ? "الضربات هتبدأ" : $"ضربة {Ar(sg.Kick + 1)} من {Ar(sg.Kicks)} · أهداف {Ar(mine)}",
                "ended" => $"انتهت · أهداف {Ar(mine)}",
                _ => "الاستاد",
            };
            // The end alert shows once per match, and only if this page saw the countdown or
            // playing state just before.
            if (snap.State == "ended" && !_sigEndShown && prevState is "countdown" or "playing")
            {
                _sigEndShown = true;
                if (Window is not null) await DisplayAlertAsync("نهاية الضربات",
                    (string.IsNullOrEmpty(snap.Message) ? "" : snap.Message + "\n") +
                    (card is not null ? $"نقاط فريقكم {Ar(points)} · الأهداف {Ar(mine)} من {Ar(sg.Kicks)}." : $"فريقكم سجّل {Ar(mine)} من {Ar(sg.Kicks)}."), "حسناً");
            }
        }
        catch { /* الشبكة هتتعوّض في التيك الجاي */ }
        finally { _sigPolling = false; }
    }

    /// <summary>بيسجّل آخر موجة محلّياً: لقطات [ms، D9، D10، D11] كل 20ms، وبس لما القيم تتغيّر.
    /// وقت الانتهاء (أو السقف) بيتحط مع الموجة.</summary>
    void StartRecording(long cardSerial, int ms)
    {
        // Any earlier recording is dropped so it cannot be sent for the new card.
        _sigRec = null;
        _recCard = cardSerial;
        _recMs = ms;
        _recRows = new List<int[]>();
        _recWatch = Stopwatch.StartNew();
        _recTimer ??= Dispatcher.CreateTimer();
        _recTimer.Interval = TimeSpan.FromMilliseconds(20);
        _recTimer.Tick -= OnRecordTick;
        _recTimer.Tick += OnRecordTick;
        _recTimer.Start();
    }

    void OnRecordTick(object? sender, EventArgs e)
    {
        // Stops a tick that arrives after the recording finished.
        if (_recRows is null || _recWatch is null) { _recTimer?.Stop(); return; }
        int t = (int)_recWatch.ElapsedMilliseconds;
        int ph = (int)MathF.Round(_controller.SignalPinDuty("D9") * 255f);      // D9
        int p5 = (int)MathF.Round(_controller.SignalPinDuty("D10") * 255f);     // عدّاد PWM 5V (D10)
        int p3 = (int)MathF.Round(_controller.SignalPinDuty("D11") * 255f);     // عدّاد PWM 3.3V (D11)
        var last = _recRows.Count > 0 ? _recRows[^1] : null;
        // A row is added only when one of the three duties changes, with time capped at the
        // duration. A steady second therefore adds no rows after the first.
        if (last is null || last[1] != ph || last[2] != p5 || last[3] != p3) _recRows.Add(new[] { Math.Min(t, _recMs), ph, p5, p3 });
        // Recording ends at the card's duration or at 2000 rows, whichever comes first.
        if (t < _recMs && _recRows.Count < 2000) return;
        _recTimer?.Stop();
        var arr = new JsonArray();
        foreach (var r in _recRows) arr.Add(new JsonArray(r[0], r[1], r[2], r[3]));
        // Without a kit the three colours are nulls, which serialize as JSON nulls.
        var isCols = _sigKit?.Colors() ?? new string[3];
        _sigRec = new JsonObject { ["ck"] = _recCard, ["end"] = _recMs, ["t"] = arr,
                                    // ألوان الوصلات اللي الطالب شبكها
                                    ["col"] = new JsonArray(isCols.Select(c => (JsonNode?)c).ToArray()) };
        // Small means at most 150 rows.
        _sigRecSmall = _recRows.Count <= 150;   // موجة خفيفة → بتتبعت مع كل لقطة بدل كل رابع لقطة
        _recRows = null;
        _recWatch = null;
    }

    /// <summary>
    /// Negative seconds clamp to zero, and seconds pad with Arabic-Indic zero, e.g. 125 gives ٢:٠٥.
    /// </summary>
    static string Clock(int sec) => Ar(Math.Max(0, sec) / 60) + ":" + Ar(Math.Max(0, sec) % 60).PadLeft(2, '٠');
    /// <summary>
    /// Maps ASCII digits onto U+0660..U+0669 and keeps other characters such as a minus sign, e.g.
    /// 42 gives ٤٢.
    /// </summary>
    static string Ar(int n) => new string(n.ToString().Select(c => c is >= '0' and <= '9' ? (char)(0x0660 + c - '0') : c).ToArray());

    /// <summary>خروج غشيم من شاشة الاستاد — لو فيه غرفة شغالة نطلّع الفريق منها عشان ما يفضلش شبح في الترتيب.</summary>
    void LeaveStadiumOnNavigate()
    {
        // Only leaves when this page was removed from the stack, not when another page was pushed
        // on top of it.
        if (_sigLink is not null && !Navigation.NavigationStack.Contains(this))
            ExitSignalMode(leaveRoom: true);
    }

    /// <summary>
    /// Builds a page with a team bar whose capture callback is CaptureTeamWiring.
    /// </summary>
    public static SimulationPage2 ForTeam(TeamBuildSession session, Project circuit)
    {
        var page = new SimulationPage2(circuit);
        page._teamBar = new TeamBuildBar(session, page.CaptureTeamWiring);
        if (page.Content is Grid root)
        {
            // The bar spans all rows, and at least one when the grid defines none.
            Grid.SetRowSpan(page._teamBar, Math.Max(1, root.RowDefinitions.Count));
            root.Children.Add(page._teamBar);
        }
        return page;
    }

    object CaptureTeamWiring()
    {
        var circuit = new Project { Name = "team-wiring", LastModified = DateTime.Now };
        _controller.CaptureCircuit(circuit);
        // Each canvas component maps to the first engine component sharing one of its pins. Parts
        // are ordered left to right by X, and Distinct drops engine components matched by several
        // canvas items.
        var parts = _controller.Components
            .Select(cc => (cc.X, Model: _engine.Components.FirstOrDefault(ec => cc.Pins.Any(cp => ec.Pins.Contains(cp.ModelPin)))))
            .Where(t => t.Model is not null)
            .OrderBy(t => t.X)
            .Select(t => t.Model!)
            .Distinct()
            .ToList();
        // The board's canvas item is the one with a pin belonging to the Arduino model.
        var ardCanvas = _controller.Components.FirstOrDefault(cc =>
            cc.Pins.Any(p => p.ModelPin is not null && (_engine.Arduino?.Pins.Contains(p.ModelPin) ?? false)));
        var (pins, report) = TeamWiringInspector.Inspect(_engine, parts, comp =>
        {
            // The callback flags a part whose averaged pin position lies strictly inside the
            // board's pin bounding box.
            if (ardCanvas is null || ardCanvas.Pins.Count == 0) return null;
            var canvas = _controller.Components.FirstOrDefault(c => c.Pins.Any(p => comp.Pins.Contains(p.ModelPin)));
            if (canvas is null || canvas.Pins.Count == 0) return null;
            float x = canvas.Pins.Average(p => p.CanvasX);
            float y = canvas.Pins.Average(p => p.CanvasY);
            bool overBoard = x > ardCanvas.Pins.Min(p => p.CanvasX) && x < ardCanvas.Pins.Max(p => p.CanvasX)
                          && y > ardCanvas.Pins.Min(p => p.CanvasY) && y < ardCanvas.Pins.Max(p => p.CanvasY);
            return overBoard ? "(واقع فوق الأردوينو)" : null;
        });
        // The captured circuit, the pin map and the inspector's report travel together as one
        // wiring part.
        return new TeamBuildService.WiringPart { Circuit = circuit, Pins = pins, Report = report };
    }

    protected override async void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        LeaveStadiumOnNavigate();
        // A team page being removed sends its bar one last time; any failure is ignored because
        // the page is already gone.
        if (_teamBar is not null && !Navigation.NavigationStack.Contains(this))
        {
            try { await _teamBar.SendAsync(false); }
            catch { }
        }
    }

    void OnToggleWebPage(object? s, TappedEventArgs e)
    {
        // Opening the panel rebuilds it so it shows current values.
        _webPageOpen = !_webPageOpen;
        WebPagePanel.IsVisible = _webPageOpen;
        WebPageBtn.BackgroundColor = _webPageOpen ? Theme.TealSoft : Theme.BoardRaised;
        if (_webPageOpen) RebuildWebPage();
    }

    void RefreshWebPageButton()
    {
        // The panel exists only for ESP32; switching boards also closes an open panel.
        bool esp = CurrentBoard == BoardKind.Esp32;
        WebPageBtn.IsVisible = esp;
        if (!esp && _webPageOpen)
        {
            _webPageOpen = false;
            WebPagePanel.IsVisible = false;
        }
    }

    void HookWebPage()
    {
        // The engine event is subscribed once per page.
        if (_webHooked) return;
        _webHooked = true;
        _engine.WebValueShown += (label, value) =>
        {
            // Updates run on the main thread; a closed panel ignores values.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!_webPageOpen) return;
                // A known label is updated in place, while an unseen label rebuilds the whole
                // panel.
                if (_webShowLabels.TryGetValue(label, out var lbl)) { lbl.Text = value.ToString(); return; }
                RebuildWebPage();
            });
        };
    }

    /// <summary>
    /// Flattens blocks in pre-order: each block, then its children, then its else children,
    /// recursively. An if with one child and one else child yields if, child, else-child.
    /// </summary>
    static IEnumerable<CodeBlock> AllBlocks(IEnumerable<CodeBlock> blocks) =>
        blocks.SelectMany(b => new[] { b }.Concat(AllBlocks(b.Children)).Concat(AllBlocks(b.ElseChildren)));
}
