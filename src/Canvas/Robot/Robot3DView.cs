/*
 * Hosts a HybridWebView page and exchanges JSON with it: C# sends objects keyed by "cmd", and the
 * page answers with objects keyed by "type". Until the page posts "ready", Send drops everything.
 * The robot, arena and highlight specs are cached, though, and on "ready" they are replayed right
 * after the mode. Poses are throttled to one per 33 ms, with a single delayed send that carries
 * the newest skipped pose. A snapshot request waits on a TaskCompletionSource that the page's
 * "snapshot" reply completes. Incoming messages are handed to the main thread before they are
 * handled.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaRex.Models.Robot;
using CylaRex.Services;

namespace CylaRex.Canvas.Robot;

/// <summary>The Three.js-driven 3D canvas: the editable robot model, the playground, and (in
/// simulation) the pose feed. HybridRoot "builder3d" serves the page robot.html.</summary>
public sealed class Robot3DView
{
    public HybridWebView Web { get; }

    /// <summary>
    /// Sent as the "mode" command each time the page reports ready.
    /// </summary>
    private readonly string _mode;
    private bool _ready;
    private JsonObject? _robot;
    private JsonObject? _arena;
    private JsonArray? _highlight;
    /// <summary>
    /// Holds only the newest request. A reply completes that one, and an older replaced request
    /// simply times out.
    /// </summary>
    private TaskCompletionSource<string?>? _snapshot;
    private long _lastPoseTicks;         // throttle: ≥33 ms between sent poses
    /// <summary>
    /// True while a delayed pose send is scheduled, so a burst schedules just one.
    /// </summary>
    private bool _trailingPose;
    /// <summary>The newest deferred pose; the trailing send uses it.</summary>
    private RobotState _pendingPose = default!;

    /// <summary>
    /// Raised on the main thread with the slot parsed from a "slot" message. Names that don't parse
    /// are ignored.
    /// </summary>
    public event Action<SlotPosition>? SlotTapped;

    public Robot3DView(string mode)
    {
        _mode = mode;
        Web = new HybridWebView
        {
            HybridRoot = "builder3d",
            DefaultFile = "robot.html",
            // LTR keeps the scene un-mirrored in right-to-left languages.
            FlowDirection = FlowDirection.LeftToRight,
        };
        Web.RawMessageReceived += OnRawMessage;
    }

    private void Send(JsonObject msg)
    {
        if (!_ready) return;   // the spec is re-sent when the JS posts {type:"ready"}
        // Send failures are logged and swallowed, so callers never see an exception from here.
        try { Web.SendRawMessage(msg.ToJsonString()); }
        catch (Exception ex) { CrashLogger.Write("Robot3DView.Send", ex); }
    }

    // ── model push ──────────────────────────────────────────────────────────

    public void SetRobot(RobotConfig cfg, bool editable)
    {
        // The spec is stored even when the page isn't ready, so the "ready" handler can replay it.
        _robot = RobotSpec(cfg, editable);
        // A JsonNode can have only one parent, so each message gets a deep copy and the cached
        // spec stays reusable.
        Send(new JsonObject { ["cmd"] = "robot", ["robot"] = _robot.DeepClone() });
    }

    public void SetArena(Arena arena)
    {
        _arena = ArenaSpec(arena);
        Send(new JsonObject { ["cmd"] = "arena", ["arena"] = _arena.DeepClone() });
    }

    public void Highlight(IEnumerable<SlotPosition>? slots)
    {
        // Slots are sent by name. Null clears the highlight, and the message then carries "slots":
        // null.
        _highlight = slots == null ? null : new JsonArray([.. slots.Select(p => (JsonNode)p.ToString())]);
        Send(new JsonObject { ["cmd"] = "highlight", ["slots"] = _highlight?.DeepClone() });
    }

    /// <summary>
    /// Like ResetView, this is dropped before "ready" and isn't replayed afterwards.
    /// </summary>
    public void SetFollow(bool on) => Send(new JsonObject { ["cmd"] = "follow", ["on"] = on });

    public void ResetView() => Send(new JsonObject { ["cmd"] = "resetView" });

    public void SendPose(RobotState s, bool force = false)
    {
        if (!_ready) return;
        long now = Environment.TickCount64;
        // Example: a pose sent at t=1000 sets _lastPoseTicks. A pose at 1010 is deferred and
        // schedules a send 40 ms later, a pose at 1020 replaces it, and the delayed call
        // force-sends the 1020 pose and resets the clock.
        if (!force && now - _lastPoseTicks < 33)
        {
            // The delayed call sends the newest deferred state. Later poses inside the window
            // replace it until it fires.
            _pendingPose = s;
            if (_trailingPose) return;             // coalesce: one trailing frame always follows
            _trailingPose = true;
            Web.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(40), () =>
            {
                _trailingPose = false;
                SendPose(_pendingPose, force: true);
            });
            return;
        }
        _lastPoseTicks = now;
        var ir = new JsonObject();
        // Each IR value sent is the inverse of the reading's hit flag.
        foreach (var (p, hit) in s.IrReadings) ir[p.ToString()] = !hit;
        var us = new JsonObject();
        foreach (var (p, d) in s.UltrasonicReadings) us[p.ToString()] = d;
        var msg = new JsonObject
        {
            ["cmd"] = "pose", ["x"] = s.X, ["y"] = s.Y, ["h"] = s.HeadingRad,
            ["vl"] = s.LeftWheelSpeed, ["vr"] = s.RightWheelSpeed, ["ir"] = ir, ["us"] = us,
        };
        // The "qtr" array is added only when the state has line readings.
        if (s.LineReadings is { } qtr)
            msg["qtr"] = new JsonArray([.. qtr.Select(v => (JsonNode)v)]);
        Send(msg);
    }

    /// <summary>Asks the JS side for its rendered canvas ("snapshot") → PNG bytes.
    /// Null when not ready or when the JS side doesn't answer within 2.5 s.</summary>
    public async Task<byte[]?> SnapshotAsync()
    {
        if (!_ready) return null;
        // The request is registered before the command is sent, so a fast reply still finds it.
        var tcs = _snapshot = new TaskCompletionSource<string?>();
        Send(new JsonObject { ["cmd"] = "snapshot" });
        // After 2.5 s the result is null. A late reply then completes a task that nobody awaits.
        string? dataUrl = await Task.WhenAny(tcs.Task, Task.Delay(2500)) == tcs.Task ? await tcs.Task : null;
        if (dataUrl == null) return null;
        int comma = dataUrl.IndexOf(',');   // data:image/png;base64,AAAA…
        // Without a comma the whole string is decoded. Invalid base64 yields null instead of an
        // exception.
        try { return Convert.FromBase64String(comma >= 0 ? dataUrl[(comma + 1)..] : dataUrl); }
        catch { return null; }
    }

    // ── JS → C# ─────────────────────────────────────────────────────────────

    private void OnRawMessage(object? sender, HybridWebViewRawMessageReceivedEventArgs e)
    {
        string raw = e.Message;
        if (string.IsNullOrEmpty(raw)) return;
        MainThread.BeginInvokeOnMainThread(() => Handle(raw));
    }

    private void Handle(string raw)
    {
        JsonElement el;
        // The root is cloned because the document is disposed at the end of the block. Text that
        // isn't JSON is ignored.
        try { using var doc = JsonDocument.Parse(raw); el = doc.RootElement.Clone(); }
        catch { return; }
        // Str returns null for a missing or non-string field, so such messages match no case.
        switch (Str(el, "type"))
        {
            case "ready":
                _ready = true;
                Send(new JsonObject { ["cmd"] = "mode", ["mode"] = _mode });
                if (_robot != null) Send(new JsonObject { ["cmd"] = "robot", ["robot"] = _robot.DeepClone() });
                if (_arena != null) Send(new JsonObject { ["cmd"] = "arena", ["arena"] = _arena.DeepClone() });
                if (_highlight != null) Send(new JsonObject { ["cmd"] = "highlight", ["slots"] = _highlight.DeepClone() });
                break;
            case "slot":
                if (Enum.TryParse(Str(el, "pos"), out SlotPosition pos)) SlotTapped?.Invoke(pos);
                break;
            case "snapshot":
                // A reply without a string "data" field resolves to null, which SnapshotAsync
                // turns into a null result.
                _snapshot?.TrySetResult(Str(el, "data"));
                break;
            case "error":
                CrashLogger.Write("Robot3DView.js", new Exception(Str(el, "message") ?? "error"));
                break;
        }
    }

    // ── specs ────────────────────────────────────────────────────────────────

    private static JsonObject RobotSpec(RobotConfig cfg, bool editable)
    {
        var slots = new JsonArray();
        foreach (var s in cfg.Slots)
        {
            string? label = null, pin = null, trig = null, echo = null;
            // Only sensor slots get pin values. Every other slot sends null pin, trig and echo.
            if (RobotConfig.IsSensorSlot(s.Position))
            {
                var (p, t, e) = cfg.PinsFor(s.Position);
                (pin, trig, echo) = (p, t, e);
            }
            // Labels are built only for an editable sensor slot. Unknown component types get no
            // label.
            if (editable && RobotConfig.IsSensorSlot(s.Position))
                label = s.ComponentType switch
                {
                    "IR" => $"IR · {pin}",
                    "Ultrasonic" => $"US · {trig}/{echo}",
                    "QTR8" => cfg.LineArray == "A" ? "QTR-8A" : "QTR-8RC",
                    _ => null,
                };
            slots.Add(new JsonObject
            {
                ["pos"] = s.Position.ToString(), ["type"] = s.ComponentType,
                ["fixed"] = s.IsFixed, ["label"] = label, ["pin"] = pin, ["trig"] = trig, ["echo"] = echo,
            });
        }
        return new JsonObject
        {
            ["l"] = cfg.ChassisLength, ["w"] = cfg.ChassisWidth, ["wr"] = cfg.WheelRadius,
            ["shape"] = cfg.ChassisShape, ["chassis"] = cfg.ChassisColorHex, ["wheel"] = cfg.WheelColorHex,
            ["nano"] = cfg.Nano, ["driver"] = cfg.Driver, ["editable"] = editable,
            ["slots"] = slots, ["motorPins"] = MotorPinsSpec(cfg),
        };
    }

    private static JsonObject MotorPinsSpec(RobotConfig cfg)
    {
        var (ena, in1, in2, enb, in3, in4) = cfg.MotorPins;
        return new JsonObject { ["ena"] = ena, ["in1"] = in1, ["in2"] = in2, ["enb"] = enb, ["in3"] = in3, ["in4"] = in4 };
    }

    private static JsonObject ArenaSpec(Arena a)
    {
        var lines = new JsonArray();
        foreach (var ln in a.Lines)
            lines.Add(new JsonObject { ["x1"] = ln.X1, ["y1"] = ln.Y1, ["x2"] = ln.X2, ["y2"] = ln.Y2, ["t"] = ln.Thickness, ["c"] = ln.ColorHex });
        var obstacles = new JsonArray();
        foreach (var o in a.Obstacles)
            obstacles.Add(new JsonObject { ["x"] = o.X, ["y"] = o.Y, ["w"] = o.Width, ["h"] = o.Height, ["circle"] = o.IsCircle });
        // "goal" is null when the arena has no goal zone.
        var spec = new JsonObject
        {
            ["w"] = a.Width, ["h"] = a.Height, ["lines"] = lines, ["obstacles"] = obstacles,
            ["goal"] = a.GoalZone is { } g
                ? new JsonObject { ["x"] = g.X, ["y"] = g.Y, ["w"] = g.Width, ["h"] = g.Height } : null,
            ["sx"] = a.StartX, ["sy"] = a.StartY, ["sh"] = a.StartHeadingRad,
        };
        return spec;
    }

    private static string? Str(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
