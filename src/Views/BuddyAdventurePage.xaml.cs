/*
 * Hosts a buddy robot's adventure on a 2D drawable stage and lays a 3D HybridWebView scene over
 * the same spot. The stage's LiveTick event drives the page: on each tick the current animation
 * state is packed into JSON and posted to the scene. Messages from the scene are handled on the
 * main thread. A "ready" message hides the 2D stage and sends the robot body. A "finger" message
 * updates a touch point. An "error" that comes before "ready" brings back the 2D stage. Page
 * fields track the mission, the story pickers, the book pages and the win state.
 */
using CylaRex.Canvas.Buddy;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;
using System.Text.Json;
using System.Text.Json.Nodes;
using HybridWebView = Microsoft.Maui.Controls.HybridWebView;

namespace CylaRex.Views;

public partial class BuddyAdventurePage : ContentPage
{
    /// <summary>المشهد الحقيقي 3D. لو فشل التحميل نرجع للخريط 2D.</summary>
    HybridWebView? _web;
    /// <summary>
    /// Frames are sent only when _webReady is true and _webFailed is false, so nothing reaches the
    /// scene before it loads or after it has fallen back to 2D.
    /// </summary>
    bool _webReady, _webFailed;
    ProjectStructure Body => _buddy.Body;
    RoboBuilderDrawable A => StageView.Anim;

    public BuddyAdventurePage(BuddyConfig buddy)
    {
        InitializeComponent();
        // This must come before the next line, because Body reads _buddy.
        _buddy = buddy;
        StageView.Structure = Body;
        StageView.LiveTick += OnTick;
        Init3D();
        BuildMissionList();
        BuildStoryMaker();
    }

    /// <summary>يرسل للمشهد الحقيقي شكل جسم الروبوت + الحركة كل فريم.</summary>
    void Init3D()
    {
        _web = new HybridWebView { HybridRoot = "builder3d", DefaultFile = "hero.html" };
        _web.FlowDirection = FlowDirection.LeftToRight;
        // Messages may arrive off the UI thread, so they are moved to the main thread. Empty
        // messages are dropped.
        _web.RawMessageReceived += (_, e) =>
        {
            var raw = e.Message;
            if (!string.IsNullOrEmpty(raw))
                MainThread.BeginInvokeOnMainThread(() => OnSceneMessage(raw));
        };
        // This cast throws if StageView's parent is not a Grid. The web view goes in right after
        // StageView, so the Grid draws it on top.
        var host = (Grid)StageView.Parent!;
        host.Children.Insert(host.Children.IndexOf(StageView) + 1, _web);
        // This hooks in on every tick, but SendStageFrame returns early until the scene reports
        // ready.
        StageView.LiveTick += SendStageFrame;
    }

    /// <summary>رسالة المشهد: جاهز / استشعار الإصبع.</summary>
    void OnSceneMessage(string raw)
    {
        JsonElement j;
        // Clone is needed because the document is disposed when the try block ends. Malformed JSON
        // is ignored.
        try { using var doc = JsonDocument.Parse(raw); j = doc.RootElement.Clone(); }
        catch { return; }
        // A message with no "type" property gives null, which matches no case.
        switch (j.TryGetProperty("type", out var t) ? t.GetString() : null)
        {
            case "ready":
                _webReady = true;
                StageView.IsVisible = false;
                _web!.SendRawMessage(new JsonObject
                {
                    ["cmd"] = "load",
                    ["hero"] = HeroScene.ToSpec(Body),
                }.ToJsonString());
                // One frame is pushed straight after the load, so the scene shows the current pose
                // without waiting for a tick.
                SendStageFrame();
                break;
            case "finger":
                // The finger point is set only when "on" is present and true, using wx and wz as
                // floats. Otherwise it is cleared to null.
                A.Finger = j.TryGetProperty("on", out var on) && on.GetBoolean()
                    ? ((float)j.GetProperty("wx").GetDouble(), (float)j.GetProperty("wz").GetDouble())
                    : null;
                break;
            case "error":
                // An error after ready is ignored. Only a scene that never loaded falls back to
                // 2D.
                if (!_webReady)
                {
                    // الخريط 2D أفضل من 3D خالي.
                    _webFailed = true;
                    if (_web != null) _web.IsVisible = false;
                    StageView.IsVisible = true;
                }
                break;
        }
    }

    /// <summary>فريم حي للمشهد: الأجزاء الشغالة + عناصر المغامرة + حركة البطل.</summary>
    void SendStageFrame()
    {
        if (!_webReady || _webFailed || _web == null) return;

        // A null position stays JSON null. Any other value is rounded to two decimals, for example
        // 3.14159 becomes 3.14.
        static JsonNode? Pos(float? v) => v is float f ? JsonValue.Create(Math.Round(f, 2)) : null;

        var active = new JsonArray();
        foreach (var c in Body.Components)
            if (c.Active) active.Add(c.Id);

        var crates = new JsonArray();
        // Each obstacle is sent as an [x, w, h] array.
        foreach (var (x, w, h) in A.Obstacles)
            crates.Add(new JsonArray(Math.Round(x, 2), Math.Round(w, 2), Math.Round(h, 2)));

        var adv = new JsonObject
        {
            ["crates"] = crates,
            ["cat"] = Pos(A.CatX),
            ["home"] = Pos(A.HomeX),
            ["thief"] = Pos(A.ThiefX),
            ["grandpa"] = Pos(A.GrandpaX),
            ["plant"] = Pos(A.PlantX),
            ["chick"] = Pos(A.ChickX),
            ["teddy"] = Pos(A.TeddyX),
            ["fire"] = A.FireX is float fx
                ? new JsonArray(Math.Round(fx, 2), Math.Round(A.FireGrow, 3))
                : null,
            ["spray"] = A.Spraying,
        };

        _web.SendRawMessage(new JsonObject
        {
            ["cmd"] = "live",
            ["on"] = true,
            ["x"] = Math.Round(A.LiveX, 2),
            ["jump"] = Math.Round(A.LiveJump, 2),
            ["lean"] = Math.Round(A.LiveLean, 3),
            ["squash"] = Math.Round(A.LiveSquash, 3),
            ["dizzy"] = Math.Round(A.LiveDizzy, 2),
            ["dark"] = A.Darkness,
            ["lamp"] = A.HeroLightOn,
            ["charging"] = false,
            ["mood"] = A.LiveDizzy > 0.02f ? "dizzy" : _won ? "laugh" : "happy",
            ["active"] = active,
            ["adv"] = adv,
        }.ToJsonString());
    }

    int _walkDir = 1;

    const float WalkSpeed = 0.34f;
    const float SenseRange = 10f;
    const float JumpTime = 1.1f;
    const float JumpHeight = 9f;
    const float JumpMax = 20f;
    const float JumpCharge = 0.85f;
    const float JumpFall = 1.5f;

    // موهبة القفز: ربعة تشحن بالضغط وتنطلق أعلى لو انضغطت بقوة
    float _jumpHeld;
    bool _wasPressing;
    /// <summary>
    /// This starts equal to JumpHeight.
    /// </summary>
    float _jumpHeight = 9f;

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        StageView.StopTimers();
        NarrationService.Stop();
        // Recording is stopped only if one is in progress. Playback is stopped either way.
        if (VoiceRecorderService.IsRecording) VoiceRecorderService.StopAsync();
        VoiceRecorderService.StopPlayback();
    }

    async void OnBackClicked(object? sender, EventArgs e)
    {
        // Narration is stopped before leaving the page so it does not keep playing.
        NarrationService.Stop();
        await Navigation.PopAsync();
    }
    #region مهمة واحدة (المغامرة)
    readonly BuddyConfig _buddy;
    Adventure.Mission? _mission;
    ActKind? _pickedAct;
    bool _running, _ended;
    float _dizzyT, _jumpT, _fearT;
    int _tipSeq;
    bool _storyIsResult;
    int _failCount;
    int _runTicks;
    const int FastTicks = 400;
    /// <summary>
    /// Each of these checks scans Body.Components every time it is read.
    /// </summary>
    bool HasUltrasonic => Body.Components.Any(c => c.Type == MountType.Ultrasonic);
    bool HasLightSensor => Body.Components.Any(c => c.Type == MountType.Light);
    bool HasSmokeSensor => Body.Components.Any(c => c.Type == MountType.Smoke);
    /// <summary>
    /// Any component whose type is in Adventure.LightTypes counts as a lamp.
    /// </summary>
    bool HasLamp => Body.Components.Any(c => Adventure.LightTypes.Contains(c.Type));
    bool HasBuzzer => Body.Components.Any(c => c.Type == MountType.Buzzer);
    bool HasMotor => Body.Components.Any(c => c.Type == MountType.Servo || c.Type == MountType.Motor);

    /// <summary>
    /// Dark needs a light sensor and Smoke needs a smoke sensor. Every other sense falls back to
    /// the ultrasonic check.
    /// </summary>
    bool HasSensorFor(SenseKind s) => s switch
    {
        SenseKind.Dark => HasLightSensor,
        SenseKind.Smoke => HasSmokeSensor,
        _ => HasUltrasonic,
    };

    /// <summary>
    /// Only Light and Alarm need specific hardware. Every other act is always available.
    /// </summary>
    bool HasActuatorFor(ActKind a) => a switch
    {
        ActKind.Light => HasLamp,
        ActKind.Alarm => HasBuzzer,
        _ => true,
    };

    #region صورة المهمة + عقد القصة + صفحة المهمة
    readonly Dictionary<ActKind, Border> _actCards = new();
    readonly Dictionary<StoryChar, Border> _charCards = new();
    readonly Dictionary<StoryProblem, Border> _problemCards = new();
    StoryChar? _storyChar;
    StoryProblem? _storyProblem;
    StoryChar? _pickedChar;
    StoryProblem? _pickedProblem;
    float? _goalX;
    /// <summary>
    /// This default goal label goes with _goalFem being true.
    /// </summary>
    string _goalName = "القطة";
    bool _goalFem = true;
    #endregion
    #region محرر قصة قومة مع الروبوت السحري
    List<StoryMaker.StoryPage> _bookPages = new();
    int _bookIndex;
    StoryChar _bookChar;
    StoryProblem _bookProblem;
    bool _bookFromAlbum;
    string _bookHero = "بطلي";
    string _bookVoicePath = "";

    #endregion
    bool _won;
    float _winT;
    #endregion
}
