using CylaRex.Canvas.Buddy;
using CylaRex.Engine;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;

namespace CylaRex.Views;

// The builder's state fields, constants and the hero-code runner its other parts call.
public partial class BuddyBuilderPage
{
    // Undo history length; also the battery's "low" percentage (UpdateBatteryLabel).
    private const int UndoMax = 30;
    // How far the scene slides aside while the edit panel (240 wide) is open.
    private const float EditPanX = 120f;
    private const string WiringLegend = "اسحب من المكوّن للمقبس: أحمر = كهربا (+) · رمادي = أرضي (−) · أصفر = إحساس";

    private BuddyConfig _buddy;
    private bool _is3D, _playing, _wiring, _suppress, _toolsOpen;
    private HybridWebView? _web;
    private bool _webReady, _webFailed, _liveSent;
    private string? _sentSel;
    private IDispatcherTimer? _sceneTimer;
    private MountType? _pendingComp;
    private BrainSense? _pickedSense;
    private BrainAct? _pickedAct;
    private bool _brainPickersBuilt, _codeUploadBusy, _greetedThisSession;
    private bool _sleepy, _drained, _lowWarned, _emptyWarned, _chargeCelebrated;
    private bool _eyesTipShown, _bumpTipShown;
    private float _dizzyT, _pokeT, _pokeCooldown;
    private int _beepTick, _tipSeq, _wireTipSeq;
    private ProjectBridge? _heroBridge;

    // Creates the 3D scene the first time 3D is switched on. It sits right after RoboView in
    // RoboView's Grid; ApplyScene shows one or the other. A scene that already failed is not retried.
    private void Toggle3DScene()
    {
        if (!_is3D || _web != null) return;
        if (_webFailed) { _is3D = false; return; }
        _web = new HybridWebView { HybridRoot = "builder3d", DefaultFile = "hero.html" };
        _web.FlowDirection = FlowDirection.LeftToRight;
        _web.RawMessageReceived += (_, e) =>
        {
            var raw = e.Message;
            if (!string.IsNullOrEmpty(raw))
                MainThread.BeginInvokeOnMainThread(() => OnSceneMessage(raw));
        };
        var host = (Grid)RoboView.Parent!;
        host.Children.Insert(host.Children.IndexOf(RoboView) + 1, _web);
    }

    // Live mode runs the hero's own code (when it has some) on its circuit; otherwise the brain
    // rules drive it.
    private void StartHeroCode()
    {
        StopHeroCode();
        if (_buddy.CodeBlocks is not { Count: > 0 }) return;
        var (project, plan) = HeroCircuit.Build(_buddy);
        var bridge = new ProjectBridge(project, plan.Index, project.CodeBlocks);
        if (!bridge.HasCode) return;
        _heroBridge = bridge;
        _ = bridge.RunAsync();
    }

    private void StopHeroCode()
    {
        _heroBridge?.Stop();
        _heroBridge = null;
    }

    // One live step under the hero's code: the scene feeds the sensors (near the edge = obstacle,
    // darkness, a poke = the button), and the circuit's outputs switch the parts. Returns whether
    // a motor runs.
    private bool ApplyHeroCode(RoboBuilderDrawable a, float edge)
    {
        var bridge = _heroBridge!;
        foreach (var c in Body.Components)
        {
            switch (c.Type)
            {
                case MountType.Ultrasonic: bridge.SetDistance(c.Id, MathF.Abs(a.LiveX) > edge - 10f ? HeroCircuit.ObstacleCm / 2 : 200); break;
                case MountType.Light: bridge.SetLight(c.Id, a.Darkness > 0.30f ? HeroCircuit.DarkBelow / 2 : 900); break;
                case MountType.Button: bridge.SetButton(c.Id, _pokeT > 0); break;
            }
        }
        bool moving = false, light = false;
        foreach (var (id, s) in bridge.ReadOutputs())
        {
            var c = Body.Components.FirstOrDefault(k => k.Id == id);
            if (c == null) continue;
            c.Active = s.On;
            if (BuddyBrain.LightTypes.Contains(c.Type)) light |= s.On;
            else if (c.Type == MountType.Servo && s.On)
                a.LiveLean = 0.09f * MathF.Sin(a.AnimPhase * MathF.PI * 8f);
            else if (c.Type == MountType.Motor && s.On)
            {
                moving = true;
                _brainSpeed = 0.30f + MathF.Min(1f, MathF.Abs(s.Level)) * 1.2f;
            }
        }
        a.HeroLightOn = light;
        return moving;
    }
}
