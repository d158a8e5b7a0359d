using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;
using CylaRex.Canvas;
using CylaRex.Canvas.Components;
using CylaRex.Models;

namespace CylaRex.Canvas
{
    /// <summary>
    /// Every piece of behaviour state lives in instance fields. The only shared members are the
    /// static paths and the Random, so two instances share one random sequence.
    /// </summary>
    public class SyvoRioRobot
    {
        /// <summary>
        /// Closed fan outline drawn in the Hot pose. Its origin sits at the hand and its three
        /// outer points open upward to y = -16, so rotating about the origin makes the fan sway.
        /// </summary>
        private static readonly PathF FanPath = Tri(0f, 0f, -9f, -13f, 0f, -16f, 9f, -13f);
        /// <summary>
        /// Dark triangle filled at the lower end of the extinguisher hose, inside the rotated
        /// Firefighter frame.
        /// </summary>
        private static readonly PathF HornPath = Tri(7f, 3f, 14f, 13f, 3f, 12f);
        /// <summary>
        /// Unit triangle with its base from x = -0.5 to 0.5 at y = 0 and its tip at (0, 1). Scaling
        /// it by (22, tipY - baseY) stretches it into the speech-bubble tail, whatever the bubble's
        /// height.
        /// </summary>
        private static readonly PathF UnitTail = Tri(-0.5f, 0f, 0.5f, 0f, 0f, 1f);
        /// <summary>
        /// One generator serves every instance. It supplies spawn jitter, wander headings,
        /// per-frame chance rolls and random state picks.
        /// </summary>
        private static readonly Random _rng = new();
        /// <summary>
        /// Builds a closed PathF from a flat list of x,y pairs. The first pair is a MoveTo, each
        /// later pair is a LineTo, and the path is then closed. The array length must be even and
        /// at least 2, because an odd length reads one element past the end and throws.
        /// </summary>
        private static PathF Tri(params float[] xy) { var p = new PathF(); p.MoveTo(xy[0], xy[1]); for (int i = 2; i < xy.Length; i += 2) p.LineTo(xy[i], xy[i + 1]); p.Close(); return p; }

        /// <summary>
        /// Sub-steps of Engineer mode. UpdateEngineer handles the timed steps and MoveEngineer
        /// handles walking. The usual order is Survey, OpenBag, WalkToIssue, Acting, an optional
        /// WireFading, then NextIssue, which loops back to WalkToIssue until the issues run out and
        /// then goes to CloseBag and Done. Survey jumps straight to Done when there are no issues.
        /// </summary>
        private enum EngPhase
        {
            Survey,
            OpenBag,
            WalkToIssue,
            /// <summary>
            /// Wire issues cut their wire here and pass through WireFading. Other issue kinds only
            /// show their description and go to NextIssue.
            /// </summary>
            Acting,
            WireFading,
            NextIssue,
            CloseBag,
            /// <summary>
            /// After a short pause, Done hands over to OnCircuitSuccess, which ends Engineer mode
            /// by switching to Celebrating.
            /// </summary>
            Done
        }

        /// <summary>
        /// World position of the robot's centre. Draw translates to this point, and every distance
        /// check, steering target and world-space effect is measured from it.
        /// </summary>
        public float X { get; set; } = 120;
        public float Y { get; set; } = 120;
        /// <summary>
        /// Velocity in pixels per second. Most movers overwrite it each frame through SteerToward,
        /// and ApplyBounds flips its sign at the edges, so a value set by a kick (a shock or a
        /// retreat) only lasts as long as the current mover keeps it.
        /// </summary>
        private float _vx = 30, _vy = 20;
        /// <summary>
        /// Rotation in radians. It only grows while Crazy and is reset to 0 in every other state,
        /// and Draw converts it to degrees.
        /// </summary>
        private float _angle = 0f;
        private float _circleAngle = 0f;
        /// <summary>
        /// _armPhase grows with time (slower while Sleeping) and _armSwing is its sine in [-1, 1].
        /// Arm poses, the celebration stars and the antenna glow all read from this one clock.
        /// </summary>
        private float _armSwing = 0f;
        private float _armPhase = 0f;
        /// <summary>
        /// The blink clock grows without a bound. _blinking is true for the first 0.12 s of each 3
        /// s cycle.
        /// </summary>
        private float _blinkTimer = 0f;
        private bool _blinking = false;
        /// <summary>
        /// Antenna halo brightness in [0, 1], derived from the arm clock.
        /// </summary>
        private float _antennaGlow = 0.5f;
        /// <summary>
        /// Hearts in the robot's local frame. The third field counts down as remaining life and
        /// also serves as the heart's alpha. A heart is removed when it reaches 0.
        /// </summary>
        private readonly List<(float x, float baseY, float vy)> _hearts = new();
        private float _heartSpawnTimer = 0f;
        /// <summary>
        /// Steam puffs in the local frame. life / maxLife drives the fade and the growth of each
        /// puff.
        /// </summary>
        private readonly List<(float dx, float y, float life, float maxLife)> _steam = new();
        private float _steamSpawnTimer = 0f;
        /// <summary>
        /// Sparks stored as offsets from the centre of the pressed button. They are drawn in world
        /// space around that button.
        /// </summary>
        private readonly List<(float dx, float dy, float life)> _sparks = new();
        /// <summary>
        /// The button-press routine uses _pressPhase 0 for walking to the button, 1 for pushing
        /// (progress rises to 1), 2 for releasing (progress falls to 0) and 3 for backing away.
        /// _pressFired makes sure PressButton is invoked at most once per push.
        /// </summary>
        private ButtonComponent? _pressTarget;
        private int _pressPhase = 0;
        private float _pressProgress = 0f;
        private float _retreatTimer = 0f;
        private bool _pressFired = false;
        private float _sparkTimer = 0f;
        /// <summary>
        /// Filled by the host before ActivateEngineer. It is walked by _engIssueIdx, and an entry's
        /// BadWire is set to null once that wire has been cut.
        /// </summary>
        public List<EngineerIssue> EngineerIssues { get; } = new();
        /// <summary>
        /// The sensor-twiddle routine uses phase 0 for walking to the knob, 1 for turning it, 2 for
        /// a short pause and 3 for backing off. Both fractions are readings on a 0..1 scale as
        /// produced by GetSensorFraction.
        /// </summary>
        private int _sensorPhase;
        private float _sensorProgress;
        private float _sensorRetreat;
        private CanvasComponent? _sensorTarget;
        private float _sensorStartFrac;
        private float _sensorTargetFrac;
        /// <summary>
        /// For a DHT target this picks humidity (true) or temperature (false). It is chosen at
        /// random per twiddle and ignored for other sensor types.
        /// </summary>
        private bool _sensorIsDhtHum;
        private readonly List<(float dx, float dy, float life)> _twiddleSparks = new();
        private float _twiddleSparkTimer;
        /// <summary>
        /// The dizzy routine uses phase 0 for approaching the motor, 1 for orbiting it and 2 for
        /// recovering. The cooldown blocks a new dizzy episode for 6 s after one ends.
        /// </summary>
        private DcMotorComponent? _dizzyMotor;
        private float _dizzyOrbitAngle;
        private float _dizzyOrbitRadius = 65f;
        private int _dizzyPhase;
        private float _dizzyRecoverTimer;
        private float _dizzyMotorCooldown;
        /// <summary>
        /// Components already explained in the current teaching run. FindNearestTeachable skips
        /// them, so each component is explained once per run until manual mode wraps the set
        /// around.
        /// </summary>
        private readonly HashSet<CanvasComponent> _taught = new();
        private CanvasComponent? _teachTarget;
        private int _teachPhase;
        private float _teachTimer;
        /// <summary>
        /// Explanations given in the current run. Automatic teaching stops after 3.
        /// </summary>
        private int _teachCount;
        private float _teachPointer;
        /// <summary>
        /// True only when teaching was started by ActivateTeacher. It keeps ReactToComponents from
        /// interrupting the lesson and makes MoveTeacher cycle through the components again instead
        /// of stopping.
        /// </summary>
        private bool _teacherManual;
        /// <summary>
        /// Filled by the host before ActivateDebugger. _dbgIdx walks it in order.
        /// </summary>
        public List<DebugIssue> DebugIssues { get; } = new();
        private int _dbgIdx;
        private int _dbgPhase;
        private float _dbgTimer;
        private float _dbgPointer;
        /// <summary>
        /// The sensor reaction shared by Hot, Dark, Firefighter, Cold, Humid, Noisy, Mimic and
        /// Reading. _reactPhase 0 is the approach and 1 is acting. _reactTimer restarts for each
        /// phase, while _reactTotal runs across both phases and is capped by ReactionCeiling.
        /// </summary>
        private CanvasComponent? _reactSensor;
        private int _reactPhase;
        private float _reactTimer;
        private float _reactTotal;
        /// <summary>
        /// A reaction is cut off after 30 s of total time. MoveButtonPresser also uses this same
        /// value as its arrival radius, in pixels, around a button.
        /// </summary>
        private const float ReactionCeiling = 30f;
        /// <summary>
        /// Poll interval accumulator. The exit conditions are checked every 0.4 to 0.6 s rather
        /// than on every frame.
        /// </summary>
        private float _reactCheckTimer;
        /// <summary>
        /// While positive, no sensor reaction can start. EndSensorReaction sets it to 6 s, and some
        /// endings then raise it (20 s after firefighting, 12 s after reading).
        /// </summary>
        private float _reactCooldown;
        /// <summary>
        /// Animation phase for the reaction poses. It runs faster while Firefighter.
        /// </summary>
        private float _fanPhase;
        private float _reactSpawnTimer;
        /// <summary>
        /// Reaction particles in the local frame, with their own velocity. Update applies a gravity
        /// chosen by the current state, so the same list shows falling sweat, rising breath or
        /// floating notes.
        /// </summary>
        private readonly List<(float dx, float dy, float vx, float vy, float life)> _reactParticles = new();
        /// <summary>
        /// Chosen once on entry to Noisy: a buzzer at 2000 Hz or more counts as loud. It switches
        /// the pose, the speech lines and the particle rate.
        /// </summary>
        private bool _buzzerLoud;
        /// <summary>
        /// Eased copy of the servo angle. It starts at the servo's angle so the arm does not jump
        /// on entry.
        /// </summary>
        private float _mimicAngle;
        /// <summary>
        /// Index of the last LCD line the Reading reaction has handled.
        /// </summary>
        private int _readLineIdx;
        private EngPhase _engPhase = EngPhase.Survey;
        private float _engPhaseTimer;
        private int _engIssueIdx;
        /// <summary>
        /// Toolbag lid opening in [0, 1]. It rises during OpenBag and falls during CloseBag.
        /// </summary>
        private float _bagOpen;
        /// <summary>
        /// True while the tool is held in the hand rather than shown in the bag.
        /// </summary>
        private bool _toolOut;
        /// <summary>
        /// Endpoints of the most recently cut wire and their fading alpha. They let the wire stay
        /// visible for a moment after the host removes it.
        /// </summary>
        private PointF _ghostWireA, _ghostWireB;
        private float _ghostAlpha;
        private float _surveyLookTimer;

        private bool _sliderControlEnabled;
        /// <summary>
        /// Z glyphs stored in world coordinates: the first two fields hold absolute X and Y, not
        /// offsets. The third field grows over time and sets the letter size.
        /// </summary>
        private readonly List<(float dx, float dy, float baseScreenY, float life)> _zzzList = new();
        private float _zzzSpawnTimer;
        /// <summary>
        /// Seconds spent idle in an ambient state while no simulation runs. At 30 s the robot falls
        /// asleep.
        /// </summary>
        private float _idleTimer = 0f;
        /// <summary>
        /// Sleep settling in [0, 1]. It lowers the drawn body by up to 14 px.
        /// </summary>
        private float _sleepSitProgress;
        /// <summary>
        /// Buttons the robot has pressed this session. At 3 it turns annoyed and stops picking
        /// random moods, at 5 it gives up, and only ResetSession clears it.
        /// </summary>
        private int _totalPressCount;
        /// <summary>
        /// Countdown to the next annoyed sound while FedUp.
        /// </summary>
        private float _annoyedNoiseTimer;
        /// <summary>
        /// Fed-up settling in [0, 1]. It lowers both the body and the speech anchor by up to 14 px.
        /// </summary>
        private float _fedUpSitProgress;
        /// <summary>
        /// Seconds since the current state began. It drives a few pulse animations.
        /// </summary>
        private float _stateTimer;
        /// <summary>
        /// The button chased while Criminal.
        /// </summary>
        private CanvasComponent? _target;
        /// <summary>
        /// Countdown to the next call to PickNewState. Modes park it at 999 (or 99999) so no random
        /// pick happens during them.
        /// </summary>
        private float _nextStateChange = 5f;
        /// <summary>
        /// When the user drives sensor values through sliders, the robot stops reacting to those
        /// sensors on its own. When slider control is off, the robot does not twiddle sensors. This
        /// setter ends whichever of those is running as the flag changes.
        /// </summary>
        public bool SliderControlEnabled
        {
            get => _sliderControlEnabled;
            set
            {
                // Setting the same value does nothing, so re-assigning the flag has no side
                // effects.
                if (_sliderControlEnabled == value) return;
                _sliderControlEnabled = value;
                if (value)
                {

                    // These five reactions start only while slider control is off, so turning it
                    // on ends them at once and hides their speech. Noisy, Mimic and Reading do not
                    // depend on this flag and keep running.
                    if (State == MascotState.Hot || State == MascotState.Dark
                        || State == MascotState.Firefighter || State == MascotState.Cold
                        || State == MascotState.Humid)
                    { ShowSpeech?.Invoke(null); EndSensorReaction(); }
                }
                else
                {

                    // Twiddling is only offered while slider control is on. Turning it off stops a
                    // twiddle in progress and schedules the next random pick 3 s later.
                    if (State == MascotState.SensorTwiddler)
                    {
                        ShowSpeech?.Invoke(null);
                        State = MascotState.Happy;
                        _stateTimer = 0f;
                        _nextStateChange = 3f;
                    }
                }
            }
        }
        /// <summary>
        /// After 6 s spent walking toward a reaction target, the robot stops wherever it is and
        /// starts acting. This keeps a blocked or unreachable target from stalling the reaction.
        /// </summary>
        private const float ApproachTimeout = 6f;
        /// <summary>
        /// Host predicate, given the robot's world position. When it returns true and the shock
        /// cooldown has expired, the robot gets shocked.
        /// </summary>
        public System.Func<float, float, bool>? IsNearPoweredComponent { get; set; }
        /// <summary>
        /// Host predicate for a circuit-wide danger. It is checked before the shock test, so panic
        /// takes priority.
        /// </summary>
        public System.Func<bool>? IsDangerActive { get; set; }
        /// <summary>
        /// Shock cooldown is 4 s, and the spark effect runs for 2.5 s after a shock.
        /// </summary>
        private float _shockCooldown;
        private float _shockEffectTimer;
        private readonly List<(float dx, float dy, float baseAngle, float life)> _electricSparks = new();
        private float _electricSpawnTimer;
        /// <summary>
        /// Danger cooldown is 5 s. While the panic timer is positive, MoveWander doubles the Scared
        /// speed to 280.
        /// </summary>
        private float _dangerCooldown;
        private float _dangerPanicTimer;
        /// <summary>
        /// Set by the host. While true, the idle clock stays at zero and a sleeping robot wakes up.
        /// </summary>
        public bool IsSimulationRunning { get; set; }
        /// <summary>
        /// Host hook for the speech bubble. Passing null hides it.
        /// </summary>
        public System.Action<string?>? ShowSpeech { get; set; }
        /// <summary>
        /// World point where the speech bubble attaches: 65 px above the centre, lowered with the
        /// fed-up settling. For example, Y = 200 gives 135, and 149 once fully settled.
        /// </summary>
        public (float X, float Y) SpeechAnchorWorld => (X, Y + _fedUpSitProgress * 14f - 65f);
        /// <summary>
        /// Invoked on each frame in which the robot pushes an obstacle, so the host can update
        /// whatever depends on the obstacle's position.
        /// </summary>
        public System.Action? ObstacleMoved { get; set; }
        /// <summary>
        /// The host performs the actual press. The robot only decides when to press and counts its
        /// presses.
        /// </summary>
        public System.Action<ButtonComponent>? PressButton { get; set; }
        public MascotState State { get; private set; } = MascotState.Happy;
        /// <summary>
        /// While positive, this counts down and then hides the speech. A value of 0 leaves the
        /// current bubble up until something else replaces or hides it.
        /// </summary>
        private float _speechAutoHideTimer = 0f;

        private float _celebrationTimer;
        private float _celebrateJumpPhase;
        /// <summary>
        /// Confetti in world coordinates. The last field picks the colour and the shape in
        /// DrawConfetti.
        /// </summary>
        private readonly List<(float wx, float wy, float vx, float vy, float life, int shape)> _confetti = new();
        private float _confettiSpawnTimer;

        /// <summary>
        /// Starts the engineer routine from Survey. It is ignored while FedUp, and it leaves
        /// EngineerIssues untouched because the host owns that list. The list's count is only read
        /// when Survey ends 2.8 s later.
        /// </summary>
        public void ActivateEngineer()
        {
            if (State == MascotState.FedUp) return;
            _teacherManual = false;
            State = MascotState.Engineer;
            _engPhase = EngPhase.Survey;
            _engPhaseTimer = 0f;
            _engIssueIdx = 0;
            _bagOpen = 0f;
            _toolOut = false;
            _ghostAlpha = 0f;
            // Update routes Engineer to UpdateEngineer and skips random picking, and this parked
            // value also keeps the pick timer out of the way if the mode ends.
            _nextStateChange = 999f;
            _stateTimer = 0f;
            _celebrationTimer = 0f;
            _idleTimer = 0f;
            ShowSpeech?.Invoke("أفحص الدائرة... 🔍");
            _speechAutoHideTimer = 2.5f;
        }

        /// <summary>
        /// Starts teaching at the user's request. Clearing _taught restarts the lesson from the
        /// nearest component, and manual mode keeps looping until StopTeaching.
        /// </summary>
        public void ActivateTeacher(IReadOnlyList<CanvasComponent> components)
        {
            if (State == MascotState.FedUp) return;
            _teacherManual = true;
            _taught.Clear();
            _teachCount = 0;
            _idleTimer = 0f;
            BeginTeacher(components);
            // BeginTeacher falls back to Happy when no component type has an explanation. In that
            // case manual mode is dropped and a hint is shown for 3 s instead.
            if (State != MascotState.Teacher)
            {
                _teacherManual = false;
                ShowSpeech?.Invoke("مفيش مكوّنات أشرحها — ضيف مكوّنات الأول! 🧐");
                _speechAutoHideTimer = 3.0f;
            }
        }

        /// <summary>
        /// The manual flag is cleared even when not teaching, so a later automatic lesson is not
        /// treated as manual.
        /// </summary>
        public void StopTeaching()
        {
            _teacherManual = false;
            if (State == MascotState.Teacher)
            {
                _teachTarget = null;
                State = MascotState.Happy;
                _nextStateChange = 3f;
                ShowSpeech?.Invoke(null);
            }
        }

        public bool IsTeaching => State == MascotState.Teacher;

        /// <summary>
        /// Shows the issues in DebugIssues one by one. An empty list gives an immediate all-clear
        /// message instead, so the host must fill the list before calling.
        /// </summary>
        public void ActivateDebugger()
        {
            if (State == MascotState.FedUp) return;
            _teacherManual = false;
            _idleTimer = 0f;


            if (DebugIssues.Count == 0)
            {
                State = MascotState.Happy;
                _nextStateChange = 4f;

                ShowSpeech?.Invoke("فحصت كل حاجة — مفيش أخطاء! دائرتك سليمة 🐞✅");
                _speechAutoHideTimer = 3.5f;
                return;
            }

            State = MascotState.Debugger;
            _stateTimer = 0f;
            _dbgIdx = 0;
            _dbgPhase = 0;
            _dbgTimer = 0f;
            _dbgPointer = 0f;
            _nextStateChange = 999f;
            // The count is placed into the spoken line, and the first walk begins on the next
            // Update.
            ShowSpeech?.Invoke($"لقيت {DebugIssues.Count} مشكلة 🐞 خليني أوريك كل واحدة...");
            _speechAutoHideTimer = 2.8f;
        }

        /// <summary>
        /// Leaving debug mode also clears the issue list, so the next ActivateDebugger needs a
        /// freshly filled list.
        /// </summary>
        public void StopDebugging()
        {
            if (State == MascotState.Debugger)
            {
                State = MascotState.Happy;
                _nextStateChange = 3f;
                DebugIssues.Clear();
                ShowSpeech?.Invoke(null);
            }
        }

        public bool IsDebugging => State == MascotState.Debugger;
        /// <summary>
        /// Null once the index has moved past the last issue, which is how MoveDebugger and Draw
        /// detect the end.
        /// </summary>
        private DebugIssue? CurrentDbgIssue => _dbgIdx < DebugIssues.Count ? DebugIssues[_dbgIdx] : (DebugIssue?)null;
        /// <summary>
        /// Returns every mode, counter, cooldown and particle list to its starting state. This is
        /// the only way out of FedUp because it zeroes the press count. Position, velocity, the
        /// slider flag and the heart list are left as they are.
        /// </summary>
        public void ResetSession()
        {
            _totalPressCount = 0;
            _fedUpSitProgress = 0f;
            _annoyedNoiseTimer = 0f;
            State = MascotState.Happy;
            _nextStateChange = 3f;
            _pressTarget = null;
            _pressPhase = 0;
            _pressProgress = 0f;
            _sparks.Clear();
            _steam.Clear();
            _shockCooldown = 0f;
            _shockEffectTimer = 0f;
            _electricSparks.Clear();
            _dangerCooldown = 0f;
            _dangerPanicTimer = 0f;
            _speechAutoHideTimer = 0f;
            _celebrationTimer = 0f;
            _confetti.Clear();
            _idleTimer = 0f;
            _sleepSitProgress = 0f;
            _zzzList.Clear();
            _sensorTarget = null;
            _sensorPhase = 0;
            _sensorProgress = 0f;
            _twiddleSparks.Clear();
            _dizzyMotor = null;
            _dizzyPhase = 0;
            _dizzyOrbitAngle = 0f;
            _dizzyOrbitRadius = 65f;
            _dizzyMotorCooldown = 0f;
            _teachTarget = null;
            _teachPhase = 0;
            _teachTimer = 0f;
            _teachCount = 0;
            _teachPointer = 0f;
            _teacherManual = false;
            _taught.Clear();
            DebugIssues.Clear();
            _dbgIdx = 0;
            _dbgPhase = 0;
            _dbgTimer = 0f;
            _dbgPointer = 0f;
            _reactSensor = null;
            _reactPhase = 0;
            _reactTimer = 0f;
            _reactTotal = 0f;
            _reactCheckTimer = 0f;
            _reactCooldown = 0f;
            _reactParticles.Clear();
            EngineerIssues.Clear();
            _engIssueIdx = 0;
            _bagOpen = 0f;
            _toolOut = false;
            _ghostAlpha = 0f;
        }
        /// <summary>
        /// One simulation step. It advances the shared clocks, handles fed-up and sleep settling
        /// and the idle/sleep rules, chooses behaviour (UpdateEngineer, or PickNewState plus
        /// ReactToComponents), moves through MoveByState and then ages every particle list and
        /// timer. Movement runs after the decisions so a newly chosen state moves in the same
        /// frame.
        /// </summary>
        public void Update(double deltaSeconds, IReadOnlyList<CanvasComponent> components)
        {
            float dt = (float)deltaSeconds;
            // Non-positive or long steps (over 0.5 s) are replaced with 0.05 s, so a first frame
            // or a stall does not teleport the robot or skip timed phases. A 2 s hitch, for
            // example, advances only 0.05 s.
            if (dt <= 0f || dt > 0.5f) dt = 0.05f;
            _stateTimer += dt;
            _nextStateChange -= dt;
            // The arm clock runs at 4 rad/s, or 0.6 rad/s while sleeping for slow breathing.
            _armPhase += dt * (State == MascotState.Sleeping ? 0.6f : 4.0f);
            _armSwing = MathF.Sin(_armPhase);
            _blinkTimer += dt;
            _antennaGlow = 0.5f + 0.5f * MathF.Sin(_armPhase * 0.7f);
            // Example: a blink timer of 6.05 gives 6.05 % 3 = 0.05, which is under 0.12, so the
            // eyes are shut for this frame.
            _blinking = (_blinkTimer % 3.0f) < 0.12f;
            // While FedUp, the robot settles in about 0.67 s, makes an annoyed sound every 2 to 5
            // s and puffs grey steam every 0.3 s.
            if (State == MascotState.FedUp)
            {
                _fedUpSitProgress = Math.Min(1f, _fedUpSitProgress + dt * 1.5f);
                _annoyedNoiseTimer -= dt;
                if (_annoyedNoiseTimer <= 0f)
                {
                    CylaRex.Services.SoundService.PlayAnnoyed();
                    _annoyedNoiseTimer = 2.0f + (float)_rng.NextDouble() * 3.0f;
                }
                _steamSpawnTimer -= dt;
                if (_steamSpawnTimer <= 0f)
                {
                    float sdx = (float)(_rng.NextDouble() * 16 - 8);
                    float life = 0.5f + (float)_rng.NextDouble() * 0.3f;
                    _steam.Add((sdx, -32f, life, life));
                    _steamSpawnTimer = 0.30f;
                }
            }
            else
                _fedUpSitProgress = Math.Max(0f, _fedUpSitProgress - dt * 3.0f);
            // While asleep, the robot settles in about 0.83 s and spawns a Z every 1.3 to 2.1 s
            // above its head and to its right, in world coordinates so the letters stay put if it
            // moves.
            if (State == MascotState.Sleeping)
            {
                _sleepSitProgress = Math.Min(1f, _sleepSitProgress + dt * 1.2f);
                _zzzSpawnTimer -= dt;
                if (_zzzSpawnTimer <= 0f)
                {
                    float zdx = 8f + (float)_rng.NextDouble() * 10f;
                    float zdy = (Y - 67f) + _sleepSitProgress * 14f;
                    float baseScreenY = 7.5f + (float)_rng.NextDouble() * 4.0f;
                    float life = 3.0f + (float)_rng.NextDouble() * 0.6f;
                    _zzzList.Add((X + zdx, zdy, baseScreenY, life));
                    _zzzSpawnTimer = 1.3f + (float)_rng.NextDouble() * 0.8f;
                }
            }
            else
                _sleepSitProgress = Math.Max(0f, _sleepSitProgress - dt * 3.0f);
            // Z glyphs rise 16 px/s and grow as the size field gains 9/s, and each disappears
            // after its 3 to 3.6 s life.
            for (int i = _zzzList.Count - 1; i >= 0; i--)
            {
                var z = _zzzList[i];
                _zzzList[i] = (z.dx, z.dy - 16f * dt, z.baseScreenY + dt * 9f, z.life - dt);
                if (_zzzList[i].life <= 0f)
                    _zzzList.RemoveAt(i);
            }
            // A running simulation counts as activity.
            if (IsSimulationRunning)
            {
                _idleTimer = 0f;
                if (State == MascotState.Sleeping)
                    WakeUp();
            }
            else if (State != MascotState.FedUp && State != MascotState.Celebrating && State != MascotState.Engineer && State != MascotState.DizzyObserver &&
                     State != MascotState.Teacher && State != MascotState.Debugger &&
                     State != MascotState.Hot && State != MascotState.Dark &&
                     State != MascotState.Firefighter && State != MascotState.Cold &&
                     State != MascotState.Humid && State != MascotState.Noisy &&
                     State != MascotState.Mimic && State != MascotState.Reading)
            {
                // The clock is not advanced while asleep. ForceSleep has already zeroed it and
                // WakeUp zeroes it again.
                if (State != MascotState.Sleeping)
                    _idleTimer += dt;
                if (_idleTimer >= 30f)
                    ForceSleep();
            }
            // The ghost of a cut wire fades at 1.6 per second, so it is gone about 0.63 s after
            // the cut.
            if (_ghostAlpha > 0f) _ghostAlpha = Math.Max(0f, _ghostAlpha - dt * 1.6f);
            // Engineer mode is driven only by its own phase machine, with no random picks and no
            // reactions. FedUp gets neither, which is why it only ends through ResetSession.
            if (State == MascotState.Engineer)
                UpdateEngineer(dt, components);
            else if (State != MascotState.FedUp)
            {
                // PickNewState can return without choosing (after 3 presses, while Celebrating or
                // Sleeping). The timer is then re-armed to 4 to 10 s, but only if the pick left it
                // expired, so a mode that parked it at 999 keeps that value.
                if (_nextStateChange <= 0f) { PickNewState(components); if (_nextStateChange <= 0f) _nextStateChange = 4f + (float)_rng.NextDouble() * 6f; }
                // Runs on every frame, after any random pick, so a reaction trigger can override
                // the picked mood at once.
                ReactToComponents(components);
            }
            MoveByState(dt, components);
            // While Loving, a heart with 1.2 s of life spawns every 0.4 s at a random horizontal
            // offset within 12 px.
            if (State == MascotState.Loving)
            {
                _heartSpawnTimer -= dt;
                if (_heartSpawnTimer <= 0f)
                {
                    _hearts.Add(((float)(_rng.NextDouble() * 24 - 12), -14f, 1.2f));
                    _heartSpawnTimer = 0.4f;
                }
            }
            for (int i = _hearts.Count - 1; i >= 0; i--)
            {
                var h = _hearts[i];
                // Hearts rise 20 px/s, and the third field doubles as life and fade.
                _hearts[i] = (h.x, h.baseY - dt * 20f, h.vy - dt);
                if (_hearts[i].vy <= 0f) _hearts.RemoveAt(i);
            }
            // Sparks around the button appear only during the push phase, one every 0.06 s.
            if (State == MascotState.ButtonPresser && _pressPhase == 1 && _pressTarget != null)
            {
                _sparkTimer -= dt;
                if (_sparkTimer <= 0f)
                {
                    float bx = (float)(_rng.NextDouble() * 30 - 15);
                    float by = (float)(_rng.NextDouble() * 30 - 15);
                    float life = 1.0f;
                    _sparks.Add((bx, by, life));
                    _sparkTimer = 0.06f;
                }
            }
            for (int i = _sparks.Count - 1; i >= 0; i--)
            {
                var s = _sparks[i];
                // Sparks rise 30 px/s and lose life at 2.5/s, so each lasts 0.4 s.
                _sparks[i] = (s.dx, s.dy - dt * 30f, s.life - dt * 2.5f);
                if (_sparks[i].life <= 0f) _sparks.RemoveAt(i);
            }
            // Knob sparks appear only while the knob is turning, one every 0.07 s, and each lasts
            // about 0.45 s.
            if (State == MascotState.SensorTwiddler && _sensorPhase == 1)
            {
                _twiddleSparkTimer -= dt;
                if (_twiddleSparkTimer <= 0f)
                {
                    float tdx = (float)(_rng.NextDouble() * 24 - 12);
                    float tdy = (float)(_rng.NextDouble() * 16 - 8);
                    float life = 1.0f;
                    _twiddleSparks.Add((tdx, tdy, life));
                    _twiddleSparkTimer = 0.07f;
                }
            }
            for (int i = _twiddleSparks.Count - 1; i >= 0; i--)
            {
                var s = _twiddleSparks[i];
                _twiddleSparks[i] = (s.dx, s.dy - dt * 20f, s.life - dt * 2.2f);
                if (_twiddleSparks[i].life <= 0f) _twiddleSparks.RemoveAt(i);
            }
            // Cooldowns may go slightly below zero. Every check tests for <= 0, so that does no
            // harm.
            if (_dangerCooldown > 0f) _dangerCooldown -= dt;
            if (_dangerPanicTimer > 0f) _dangerPanicTimer -= dt;
            if (_shockCooldown > 0f) _shockCooldown -= dt;
            if (_dizzyMotorCooldown > 0f) _dizzyMotorCooldown -= dt;
            if (_reactCooldown > 0f) _reactCooldown -= dt;
            // Gravity depends on the current state: 70 pulls Hot sweat down, -18 lifts Cold
            // breath, -10 floats Noisy notes, and 30 applies to the rest. Horizontal speed keeps
            // 96 % per update, and life drains at 1.4/s, so a 0.55 s spray drop lasts about 0.39
            // s.
            for (int i = _reactParticles.Count - 1; i >= 0; i--)
            {
                var p = _reactParticles[i];
                float grav = State == MascotState.Hot ? 70f
                           : State == MascotState.Cold ? -18f
                           : State == MascotState.Noisy ? -10f : 30f;
                _reactParticles[i] = (p.dx + p.vx * dt, p.dy + p.vy * dt, p.vx * 0.96f, p.vy + grav * dt, p.life - dt * 1.4f);
                if (_reactParticles[i].life <= 0f) _reactParticles.RemoveAt(i);
            }
            // Speech shown with a positive timer hides itself. A timer of zero leaves the bubble
            // to whoever shows the next line.
            if (_speechAutoHideTimer > 0f)
            {
                _speechAutoHideTimer -= dt;
                if (_speechAutoHideTimer <= 0f)
                    ShowSpeech?.Invoke(null);
            }
            // For 2.5 s after a shock, three sparks spawn every 0.055 s at random angles, 8 to 22
            // px from the centre. Each lives 0.2 to 0.35 s.
            if (_shockEffectTimer > 0f)
            {
                _shockEffectTimer -= dt;
                _electricSpawnTimer -= dt;
                if (_electricSpawnTimer <= 0f)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        float angle = (float)(_rng.NextDouble() * MathF.PI * 2);
                        float speed = 8f + (float)_rng.NextDouble() * 14f;
                        _electricSparks.Add((
                            MathF.Cos(angle) * speed,
                            MathF.Sin(angle) * speed,
                            angle,
                            0.2f + (float)_rng.NextDouble() * 0.15f));
                    }
                    _electricSpawnTimer = 0.055f;
                }
            }
            for (int i = _electricSparks.Count - 1; i >= 0; i--)
            {
                var e = _electricSparks[i];
                // Electric sparks stay where they spawned. Only their life counts down, and
                // DrawElectricSparks re-jitters their shape on every draw.
                _electricSparks[i] = (e.dx, e.dy, e.baseAngle, e.life - dt);
                if (_electricSparks[i].life <= 0f) _electricSparks.RemoveAt(i);
            }
            // Celebration lasts 6 s. The jump clock at 6π rad/s bounces the body three times a
            // second, and confetti spawns only while more than 1 s remains, so the last second
            // lets it fall clear before everything is cleared.
            if (State == MascotState.Celebrating)
            {
                _celebrationTimer -= dt;
                _celebrateJumpPhase += dt * MathF.PI * 6f;
                if (_celebrationTimer > 1f)
                {
                    _confettiSpawnTimer -= dt;
                    if (_confettiSpawnTimer <= 0f)
                    {
                        for (int k = 0; k < 4; k++)
                        {
                            float vx = (float)(_rng.NextDouble() * 220 - 110);
                            float vy = (float)(_rng.NextDouble() * -160 - 40);
                            // Confetti is launched from just above the robot with an upward speed
                            // of 40 to 200 and a sideways speed of up to ±110. A random shape
                            // index from 0 to 5 is stored with it.
                            _confetti.Add((X, Y - 20f, vx, vy, 2.2f, _rng.Next(6)));
                        }
                        _confettiSpawnTimer = 0.09f;
                    }
                }
                if (_celebrationTimer <= 0f)
                {
                    State = MascotState.Happy;
                    _nextStateChange = 3f;
                    _confetti.Clear();
                }
            }
            for (int i = _confetti.Count - 1; i >= 0; i--)
            {
                var c = _confetti[i];
                // Gravity of 90 px/s² pulls confetti back down. Velocity is updated before
                // position, so the new speed moves the piece in this same step.
                float newVy = c.vy + 90f * dt;
                _confetti[i] = (c.wx + c.vx * dt, c.wy + newVy * dt, c.vx, newVy, c.life - dt, c.shape);
                if (_confetti[i].life <= 0f)
                    _confetti.RemoveAt(i);
            }
            // An Angry robot puffs orange steam every 0.18 s.
            if (State == MascotState.Angry)
            {
                _steamSpawnTimer -= dt;
                if (_steamSpawnTimer <= 0f)
                {
                    float sdx = (float)(_rng.NextDouble() * 20 - 10);
                    float life = 0.7f + (float)_rng.NextDouble() * 0.4f;
                    _steam.Add((sdx, -30f, life, life));
                    _steamSpawnTimer = 0.18f;
                }
            }
            for (int i = _steam.Count - 1; i >= 0; i--)
            {
                var s = _steam[i];
                // Steam rises 22 px/s in the local frame.
                _steam[i] = (s.dx, s.y - dt * 22f, s.life - dt, s.maxLife);
                if (_steam[i].life <= 0f) _steam.RemoveAt(i);
            }
        }
        /// <summary>
        /// Chooses a random ambient mood when the pick timer expires. After the third button press,
        /// and while Celebrating or Sleeping, it chooses nothing. A far obstacle in front of an
        /// ultrasonic sensor overrides the draw.
        /// </summary>
        private void PickNewState(IReadOnlyList<CanvasComponent> components)
        {
            if (_totalPressCount >= 3) return;
            if (State == MascotState.Celebrating) return;
            if (State == MascotState.Sleeping) return;
            // Types are matched by exact runtime class name, so only those exact classes count and
            // subclasses do not.
            bool hasButton = components.Any(c => c.GetType().Name == "ButtonComponent");
            bool hasUltrasonic = components.Any(c => c.GetType().Name == "UltrasonicComponent");
            var obs = components.FirstOrDefault(c => c.GetType().Name == "ObstacleTargetComponent") as ObstacleTargetComponent;
            // An obstacle more than 6 cm from the ultrasonic sensor sends the robot to push it
            // closer. MoveAngry stops pushing at 5 cm or less.
            if (obs != null && hasUltrasonic && obs.Model.DistanceCm > 6) { ForceAngry(components); return; }

            bool hasSensor = components.Any(c => c is SmokeSensorComponent || c is LightSensorComponent || c is DhtSensorComponent);
            // The weighted draw lists Happy twice. Criminal is added when a button exists, and
            // SensorTwiddler is added twice when a sensor exists and slider control is on. With
            // all of them the list holds 9 entries, giving Happy and SensorTwiddler 2/9 each.
            var opts = new List<MascotState> { MascotState.Happy, MascotState.Happy, MascotState.Scared, MascotState.Anticipating, MascotState.Loving, MascotState.Crazy };
            if (hasButton) opts.Add(MascotState.Criminal);
            if (hasSensor && _sliderControlEnabled) { opts.Add(MascotState.SensorTwiddler); opts.Add(MascotState.SensorTwiddler); }
            State = opts[_rng.Next(opts.Count)];
            _stateTimer = 0f;
            _target = null;
            // Clears Angry's leftovers so a later Angry episode re-acquires its targets instead of
            // reusing stale ones.
            _angryPhase = 0;
            _angryObstacle = null;
            _angryUltrasonic = null;
            // Criminal chases the nearest button. SensorTwiddler picks its sensor here and may
            // drop straight back to Happy when none is found.
            if (State == MascotState.Criminal)
                _target = FindNearest(components, "ButtonComponent");
            else if (State == MascotState.SensorTwiddler)
                BeginSensorTwiddler(components);
        }
        /// <summary>
        /// Time-driven half of Engineer mode. It advances phases on timers and performs the wire
        /// cuts, while MoveEngineer walks and makes the move from WalkToIssue to Acting.
        /// </summary>
        private void UpdateEngineer(float dt, IReadOnlyList<CanvasComponent> components)
        {
            _engPhaseTimer += dt;
            _surveyLookTimer += dt;
            switch (_engPhase)
            {
                case EngPhase.Survey:
                    // The survey lasts 2.8 s while MoveEngineer wanders slowly. The issue count
                    // decides between repairing and finishing.
                    if (_engPhaseTimer >= 2.8f)
                    {
                        if (EngineerIssues.Count == 0)
                        {
                            ShowSpeech?.Invoke("الدائرة تبدو سليمة! 👍");
                            _speechAutoHideTimer = 3f;
                            EnterEngPhase(EngPhase.Done);
                        }
                        else
                        {
                            ShowSpeech?.Invoke($"وجدت {EngineerIssues.Count} مشكلة — سأصلحها! 🔧");
                            _speechAutoHideTimer = 2.5f;
                            EnterEngPhase(EngPhase.OpenBag);
                        }
                    }
                    break;
                case EngPhase.OpenBag:
                    // The lid opens over 1.2 s, and at 1.5 s the tool is taken out and the walk to
                    // the first issue begins.
                    _bagOpen = Math.Min(1f, _engPhaseTimer / 1.2f);
                    if (_engPhaseTimer >= 1.5f)
                    {
                        _toolOut = true;
                        EnterEngPhase(EngPhase.WalkToIssue);
                    }
                    break;
                case EngPhase.Acting:
                    {
                        var issue = CurrentEngIssue;
                        // An index past the end closes the bag instead of acting on nothing.
                        if (issue == null) { EnterEngPhase(EngPhase.CloseBag); break; }
                        switch (issue.Kind)
                        {
                            case EngineerIssueKind.WrongWire:
                            case EngineerIssueKind.UnusedPwmWire:
                                {
                                    // At 0.55 s the wire is cut. Its endpoints are copied first so
                                    // the ghost can still be drawn after the host removes the
                                    // wire, and BadWire is then set to null so the cut happens
                                    // only once.
                                    if (_engPhaseTimer >= 0.55f && issue.BadWire != null)
                                    {
                                        _ghostWireA = new Microsoft.Maui.Graphics.PointF(issue.BadWire.StartPin.CanvasX, issue.BadWire.StartPin.CanvasY);
                                        _ghostWireB = new Microsoft.Maui.Graphics.PointF(issue.BadWire.EndPin.CanvasX, issue.BadWire.EndPin.CanvasY);
                                        _ghostAlpha = 1f;
                                        CutWire?.Invoke(issue.BadWire);
                                        issue.BadWire = null;
                                        CylaRex.Services.SoundService.PlayZap();
                                        ShowSpeech?.Invoke("تم قطع السلك الخاطئ ✂️");
                                        _speechAutoHideTimer = 2f;
                                    }
                                    // Moves on at 1.1 s even when there was no wire to cut.
                                    if (_engPhaseTimer >= 1.1f) EnterEngPhase(EngPhase.WireFading);
                                    break;
                                }
                            default:
                                {
                                    // The description is shown only while the phase timer is still
                                    // under 0.05 s, which with normal frame times is the first
                                    // frame of the phase.
                                    if (_engPhaseTimer < 0.05f)
                                    {
                                        ShowSpeech?.Invoke(issue.DescriptionAr);
                                        _speechAutoHideTimer = 2.5f;
                                    }
                                    if (_engPhaseTimer >= 1.5f) EnterEngPhase(EngPhase.NextIssue);
                                }
                                break;
                        }
                        break;
                    }
                case EngPhase.WireFading:
                    // Waits 0.7 s so the ghost wire finishes fading before the robot moves on.
                    if (_engPhaseTimer >= 0.7f) EnterEngPhase(EngPhase.NextIssue);
                    break;
                case EngPhase.NextIssue:
                    // After a 0.45 s pause, advance to the next issue, or close the bag after the
                    // last one.
                    if (_engPhaseTimer >= 0.45f)
                    {
                        _engIssueIdx++;
                        if (_engIssueIdx >= EngineerIssues.Count) EnterEngPhase(EngPhase.CloseBag);
                        else EnterEngPhase(EngPhase.WalkToIssue);
                    }
                    break;
                case EngPhase.CloseBag:
                    // The lid closes over 0.8 s, the tool goes away after 0.5 s, and the
                    // completion line appears at 1 s.
                    _bagOpen = Math.Max(0f, 1f - _engPhaseTimer / 0.8f);
                    if (_engPhaseTimer > 0.5f) _toolOut = false;
                    if (_engPhaseTimer >= 1.0f)
                    {
                        ShowSpeech?.Invoke("انتهيت من الفحص! ✅");
                        _speechAutoHideTimer = 3f;
                        EnterEngPhase(EngPhase.Done);
                    }
                    break;
                case EngPhase.Done:
                    // After 0.6 s this switches to Celebrating through OnCircuitSuccess, which is
                    // how Engineer mode ends, even when no issues were found.
                    if (_engPhaseTimer >= 0.6f)
                        OnCircuitSuccess();
                    break;
            }
        }
        /// <summary>
        /// Resetting the timer here means each phase's thresholds count from that phase's own
        /// start.
        /// </summary>
        private void EnterEngPhase(EngPhase p) { _engPhase = p; _engPhaseTimer = 0f; }
        /// <summary>
        /// Null once the index has passed the last issue.
        /// </summary>
        private EngineerIssue? CurrentEngIssue => _engIssueIdx < EngineerIssues.Count ? EngineerIssues[_engIssueIdx] : null;
        /// <summary>
        /// Locks onto the obstacle and the ultrasonic sensor nearest to the robot and starts with
        /// the approach phase. MoveAngry re-acquires either one if it disappears.
        /// </summary>
        private void BeginAngry(IReadOnlyList<CanvasComponent> components)
        {
            _angryObstacle = FindNearest(components, "ObstacleTargetComponent") as ObstacleTargetComponent;
            _angryUltrasonic = FindNearest(components, "UltrasonicComponent");
            _angryPhase = 0;
        }
        /// <summary>
        /// Picks a random sensor and a target reading 0.3 to 0.7 away from its current value, in a
        /// random direction, kept within 0.02 to 0.98. For example, a start of 0.5 with a delta of
        /// -0.6 clamps to 0.02. With no sensors the robot returns to Happy.
        /// </summary>
        private void BeginSensorTwiddler(IReadOnlyList<CanvasComponent> components)
        {
            var sensors = components.Where(c => c is SmokeSensorComponent || c is LightSensorComponent || c is DhtSensorComponent).ToList();
            if (sensors.Count == 0) { State = MascotState.Happy; _nextStateChange = 3f; return; }
            _sensorTarget = sensors[_rng.Next(sensors.Count)];
            _sensorPhase = 0;
            _sensorProgress = 0f;
            _sensorRetreat = 0f;
            _sensorIsDhtHum = (_rng.Next(2) == 0);
            _sensorStartFrac = GetSensorFraction(_sensorTarget, _sensorIsDhtHum);
            float delta = 0.3f + (float)_rng.NextDouble() * 0.4f;
            if (_rng.Next(2) == 0) delta = -delta;
            _sensorTargetFrac = Math.Clamp(_sensorStartFrac + delta, 0.02f, 0.98f);
            // Parks random picking. The twiddle ends by itself once the back-off finishes.
            _nextStateChange = 999f;
            _twiddleSparks.Clear();
        }
        /// <summary>
        /// Puts each reading on a 0..1 scale: smoke level and brightness over 1023, humidity over
        /// 100, temperature over 50. A temperature of 25, for example, gives 0.5. The result is not
        /// clamped, and an unknown type gives 0.
        /// </summary>
        private static float GetSensorFraction(CanvasComponent comp, bool isDhtHum)
        {
            if (comp is SmokeSensorComponent smoke) return smoke.Model.SmokeLevel / 1023f;
            if (comp is LightSensorComponent ldr) return ldr.Model.Brightness / 1023f;
            if (comp is DhtSensorComponent dht) return isDhtHum ? dht.Model.Humidity / 100f : dht.Model.Temperature / 50f;
            return 0f;
        }
        /// <summary>
        /// The host applies a 0..1 fraction to the sensor model. The DHT hook also receives the
        /// flag that picks humidity (true) or temperature (false).
        /// </summary>
        public System.Action<SmokeSensorComponent, float>? TweakSmoke { get; set; }
        public System.Action<LightSensorComponent, float>? TweakLdr { get; set; }
        public System.Action<DhtSensorComponent, float, bool>? TweakDht { get; set; }
        public System.Action<WireModel>? CutWire { get; set; }

        /// <summary>
        /// Sends the interpolated fraction to the hook that matches the target's type. A target of
        /// another type sends nothing.
        /// </summary>
        private void FireTweakCallback(float fraction)
        {
            if (_sensorTarget is SmokeSensorComponent smoke) TweakSmoke?.Invoke(smoke, fraction);
            else if (_sensorTarget is LightSensorComponent ldr) TweakLdr?.Invoke(ldr, fraction);
            else if (_sensorTarget is DhtSensorComponent dht) TweakDht?.Invoke(dht, fraction, _sensorIsDhtHum);
        }
        /// <summary>
        /// Starts a lesson at the nearest untaught component that has an explanation. With none,
        /// the robot falls back to Happy, which the callers check.
        /// </summary>
        private void BeginTeacher(IReadOnlyList<CanvasComponent> components)
        {
            var target = FindNearestTeachable(components);
            if (target == null) { State = MascotState.Happy; _nextStateChange = 3f; return; }
            State = MascotState.Teacher;
            _stateTimer = 0f;
            _teachTarget = target;
            _teachPhase = 0;
            _teachTimer = 0f;
            _teachPointer = 0f;
            _nextStateChange = 999f;
        }
        /// <summary>
        /// Picks the nearest component by squared distance to its centre, skipping those already
        /// taught and those without an explanation. On equal distances the earlier component in the
        /// list wins.
        /// </summary>
        private CanvasComponent? FindNearestTeachable(IReadOnlyList<CanvasComponent> components)
        {
            CanvasComponent? best = null; float bestD = float.MaxValue;
            foreach (var c in components)
            {
                if (_taught.Contains(c)) continue;
                if (ComponentInfo(c) == null) continue;
                float d = DistSq(X, Y, c.X + c.W / 2f, c.Y + c.H / 2f);
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }
        /// <summary>
        /// A component is teachable exactly when its runtime class name has an entry in
        /// ExplainComponentType.
        /// </summary>
        private static string? ComponentInfo(CanvasComponent c) => ExplainComponentType(c.GetType().Name);
        /// <summary>
        /// Public so the host can show the same one-line explanations. Unknown type names return
        /// null, and that null is also what makes a component unteachable.
        /// </summary>
        public static string? ExplainComponentType(string typeName) => typeName switch
        {
            "ArduinoComponent" => "أنا عقل الدائرة 🧠 أنفّذ الكود وأتحكم في كل المكوّنات",
            "L298DriverComponent" => "أنا درايفر الموتور 🎛️ أتحكم في سرعة واتجاه الموتورات",
            "DcMotorComponent" => "أنا موتور ⚙️ أحوّل الكهرباء إلى حركة ودوران",
            "ServoComponent" => "أنا سيرفو 📐 أدور لزاوية محدّدة بدقة",
            "UltrasonicComponent" => "أقيس المسافة بالموجات فوق الصوتية 📏",
            "InfraredComponent" => "أكتشف الأجسام والخطوط بالأشعة تحت الحمراء 👁️",
            "LedComponent" => "أنا لمبة LED 💡 أضيء عند مرور التيار",
            "RgbLedComponent" => "أنا LED ملوّن 🎨 أعطي أي لون تختاره",
            "ButtonComponent" => "أنا زر 🔘 أغلق الدائرة عند الضغط عليّ",
            "BuzzerComponent" => "أنا صفّارة 🔊 أصدر صوتًا عند التشغيل",
            "RelayComponent" => "أنا ريلاي 🔌 مفتاح كهربائي يتحكم بالأجهزة الكبيرة",
            "AcLampComponent" => "أنا مصباح 💡 أضيء بالجهد العالي عبر الريلاي",
            "Battery9VComponent" => "أنا بطارية 🔋 مصدر الطاقة للدائرة",
            "ResistorComponent" => "أنا مقاومة 🚧 أحدّ من شدة التيار المار",
            "PotentiometerComponent" => "أنا مقاومة متغيّرة 🎚️ تتحكم في قيمتي يدويًا",
            "SmokeSensorComponent" => "أستشعر الدخان والغاز 💨",
            "LightSensorComponent" => "أقيس شدة الضوء حولي ☀️",
            "DhtSensorComponent" => "أقيس الحرارة والرطوبة 🌡️",
            "ObstacleTargetComponent" => "أنا عائق 🧱 الروبوت يكتشفني ويتجنّبني",
            "LcdDisplayComponent" => "أنا شاشة 📺 أعرض النصوص والأرقام",
            "MiniBreadboardComponent" => "أنا لوحة توصيل 🔗 أربط المكوّنات ببعضها",
            _ => null
        };

        /// <summary>
        /// Checks the canvas for triggers in priority order: danger, shock, fire, obstacle,
        /// unpressed button, spinning motor, the twiddle chance, climate and light, then buzzer,
        /// servo and LCD, and finally LED affection. The first trigger that applies switches state
        /// and returns, so an earlier trigger hides the later ones in the same frame.
        /// </summary>
        private void ReactToComponents(IReadOnlyList<CanvasComponent> components)
        {
            if (State == MascotState.Celebrating) return;
            if (State == MascotState.Sleeping) return;
            // A lesson the user asked for is not interrupted. Automatic teaching can be.
            if (State == MascotState.Teacher && _teacherManual) return;
            if (State == MascotState.Debugger) return;
            // Once a sensor reaction has started, nothing here interrupts it. It ends through its
            // own rules in MoveSensorReaction.
            if (State == MascotState.Hot || State == MascotState.Dark
                || State == MascotState.Firefighter || State == MascotState.Cold
                || State == MascotState.Humid || State == MascotState.Noisy
                || State == MascotState.Mimic || State == MascotState.Reading) return;
            if (_dangerCooldown <= 0f && (IsDangerActive?.Invoke() ?? false))
            {
                ForceDangerPanic();
                return;
            }
            if (_shockCooldown <= 0f && (IsNearPoweredComponent?.Invoke(X, Y) ?? false))
            {
                ForceShocked();
                return;
            }
            // Smoke starts a firefight only while slider control is off and the reaction cooldown
            // has expired. An Angry push is not interrupted.
            if (!_sliderControlEnabled && _reactCooldown <= 0f && State != MascotState.Angry)
            {
                var fire = components.OfType<SmokeSensorComponent>().FirstOrDefault(s => s.Model.IsDetecting);
                if (fire != null) { ForceFirefighter(fire); return; }
            }
            bool hasUltrasonic = components.Any(c => c.GetType().Name == "UltrasonicComponent");
            var obs = components.FirstOrDefault(c => c.GetType().Name == "ObstacleTargetComponent") as ObstacleTargetComponent;
            // The same obstacle rule as in PickNewState, checked on every frame, but it leaves an
            // ongoing push or twiddle alone.
            if (obs != null && hasUltrasonic && State != MascotState.Angry && State != MascotState.SensorTwiddler && obs.Model.DistanceCm > 6) { ForceAngry(components); return; }
            if (State != MascotState.ButtonPresser && State != MascotState.Angry && State != MascotState.SensorTwiddler)
            {
                // The first unpressed button in list order is chosen, not the nearest one.
                var btn = components.OfType<ButtonComponent>().FirstOrDefault(b => !b.Model.IsPressed);
                if (btn != null) { ForceButtonPresser(btn); return; }
            }
            // Only a motor at 50 % speed or more, whose centre lies within 100 px of the robot,
            // counts. The nearest such motor wins. Dizziness then ends when the speed drops below
            // 25 % during the orbit.
            if (_dizzyMotorCooldown <= 0f && State != MascotState.DizzyObserver && State != MascotState.Angry && State != MascotState.Engineer && State != MascotState.SensorTwiddler && State != MascotState.ButtonPresser)
            {
                var spinning = components.OfType<DcMotorComponent>()
                                         .Where(m => m.Model.SpeedPercent >= 50)
                                         .OrderBy(m => DistSq(X, Y, m.X + m.W / 2f, m.Y + m.H / 2f))
                                         .FirstOrDefault();
                if (spinning != null && Dist(X, Y, spinning.X + spinning.W / 2f, spinning.Y + spinning.H / 2f) < 100f)
                { ForceDizzyObserver(spinning); return; }
            }

            // With slider control on, an ambient mood has a 1.5 % chance per frame to start
            // twiddling. At 60 frames per second that averages roughly once every 1.1 s.
            if (_sliderControlEnabled)
            {
                if ((State == MascotState.Happy || State == MascotState.Anticipating || State == MascotState.Loving || State == MascotState.Scared || State == MascotState.Crazy)
                    && components.Any(c => c is SmokeSensorComponent || c is LightSensorComponent || c is DhtSensorComponent)
                    && _rng.NextDouble() < 0.015f)
                {
                    State = MascotState.SensorTwiddler;
                    _stateTimer = 0f;
                    BeginSensorTwiddler(components);
                    return;
                }
            }
            // The entry thresholds are temperature >= 38 for Hot, <= 10 for Cold, humidity >= 80
            // for Humid and brightness < 150 for Dark, checked in that order. The exit checks in
            // MoveSensorReaction use 34, 14, 65 and 250, so a reading near a threshold does not
            // flip the reaction on and off.
            if (!_sliderControlEnabled && _reactCooldown <= 0f)
            {
                if (State == MascotState.Happy || State == MascotState.Anticipating || State == MascotState.Loving)
                {
                    var dhtHot = components.OfType<DhtSensorComponent>().FirstOrDefault(d => d.Model.Temperature >= 38);
                    if (dhtHot != null) { ForceHot(dhtHot); return; }
                    var dhtCold = components.OfType<DhtSensorComponent>().FirstOrDefault(d => d.Model.Temperature <= 10);
                    if (dhtCold != null) { ForceCold(dhtCold); return; }
                    var dhtHumid = components.OfType<DhtSensorComponent>().FirstOrDefault(d => d.Model.Humidity >= 80);
                    if (dhtHumid != null) { ForceHumid(dhtHumid); return; }
                    var ldrDark = components.OfType<LightSensorComponent>().FirstOrDefault(l => l.Model.Brightness < 150);
                    if (ldrDark != null) { ForceDark(ldrDark); return; }
                }
            }
            // Buzzer, servo and LCD reactions do not depend on slider control, only on the shared
            // cooldown.
            if (_reactCooldown <= 0f)
            {
                if (State == MascotState.Happy || State == MascotState.Anticipating || State == MascotState.Loving)
                {
                    var bz = components.OfType<BuzzerComponent>().FirstOrDefault(b => b.Model.IsActive);
                    if (bz != null) { ForceNoisy(bz); return; }
                    var sv = components.OfType<ServoComponent>().FirstOrDefault(s => s.Model.IsActive);
                    if (sv != null) { ForceMimic(sv); return; }
                    var lcd = components.OfType<LcdDisplayComponent>().FirstOrDefault(l => l.Model.IsOn && l.Model.Lines.Any(t => !string.IsNullOrWhiteSpace(t)));
                    if (lcd != null) { ForceReading(lcd); return; }
                }
            }
            // Each LED within 60 px gives a 0.5 % chance per frame to switch Happy to Loving.
            if (State == MascotState.Happy)
            {
                foreach (var c in components)
                {
                    if (c.GetType().Name != "LedComponent") continue;
                    float dx = c.X + c.W / 2f - X, dy = c.Y + c.H / 2f - Y;
                    if (MathF.Sqrt(dx * dx + dy * dy) < 60f && _rng.NextDouble() < 0.005) State = MascotState.Loving;
                }
            }
        }
        /// <summary>
        /// Starts pushing the nearest obstacle toward the nearest ultrasonic sensor. The pick timer
        /// is parked until the push ends in Scared.
        /// </summary>
        private void ForceAngry(IReadOnlyList<CanvasComponent> components)
        {
            State = MascotState.Angry;
            _stateTimer = 0f;
            _target = null;
            _nextStateChange = 999f;
            BeginAngry(components);
        }
        /// <summary>
        /// Starts the walk-push-release-retreat routine on the given button, with a fresh phase and
        /// a cleared spark list.
        /// </summary>
        private void ForceButtonPresser(ButtonComponent btn)
        {
            State = MascotState.ButtonPresser;
            _stateTimer = 0f;
            _pressTarget = btn;
            _pressPhase = 0;
            _pressProgress = 0f;
            _pressFired = false;
            _retreatTimer = 0f;
            _nextStateChange = 999f;
            _sparks.Clear();
        }
        /// <summary>
        /// Public entry for a successful circuit, and also how Engineer mode finishes. It is
        /// ignored while FedUp and otherwise interrupts any state, leaving that state's fields as
        /// they are.
        /// </summary>
        public void OnCircuitSuccess()
        {
            if (State == MascotState.FedUp) return;
            State = MascotState.Celebrating;
            _stateTimer = 0f;
            _celebrationTimer = 6f;
            _celebrateJumpPhase = 0f;
            _confetti.Clear();
            _confettiSpawnTimer = 0f;
            _nextStateChange = 999f;
            CylaRex.Services.SoundService.PlayCelebration();
        }
        /// <summary>
        /// Kicks the robot in a random direction at 180 px/s and makes it Scared for 4 s. The
        /// cooldown keeps it from being shocked again for 4 s, and the spark effect runs for 2.5 s.
        /// </summary>
        private void ForceShocked()
        {
            _shockCooldown = 4.0f;
            _shockEffectTimer = 2.5f;
            _electricSpawnTimer = 0f;
            _electricSparks.Clear();
            State = MascotState.Scared;
            _stateTimer = 0f;
            _nextStateChange = 4f;
            CylaRex.Services.SoundService.PlayZap();
            float bounceAngle = (float)(_rng.NextDouble() * MathF.PI * 2);
            _vx = MathF.Cos(bounceAngle) * 180f;
            _vy = MathF.Sin(bounceAngle) * 180f;
        }
        /// <summary>
        /// A stronger version of the shock: it kicks at 280 px/s and keeps that speed for 2.5 s
        /// through the panic timer. It also holds off shocks for 2 s so the two do not fire back to
        /// back.
        /// </summary>
        private void ForceDangerPanic()
        {
            _dangerCooldown = 5.0f;
            _dangerPanicTimer = 2.5f;
            _shockCooldown = 2.0f;
            _electricSparks.Clear();
            State = MascotState.Scared;
            _stateTimer = 0f;
            _nextStateChange = 5f;
            CylaRex.Services.SoundService.PlayScream();
            ShowSpeech?.Invoke("الدائرة تحترق! 🔥😱");
            _speechAutoHideTimer = 3.5f;
            float bounceAngle = (float)(_rng.NextDouble() * MathF.PI * 2);
            _vx = MathF.Cos(bounceAngle) * 280f;
            _vy = MathF.Sin(bounceAngle) * 280f;
        }
        /// <summary>
        /// Parks the pick timer at 99999 and stops motion. Only activity through
        /// IsSimulationRunning or ResetIdle, or a session reset, wakes the robot.
        /// </summary>
        private void ForceSleep()
        {
            _idleTimer = 0f;
            State = MascotState.Sleeping;
            _stateTimer = 0f;
            _nextStateChange = 99999f;
            _sleepSitProgress = 0f;
            _vx = 0f; _vy = 0f;
            _zzzList.Clear();
            _zzzSpawnTimer = 0.5f;
        }
        /// <summary>
        /// Returns to Happy and schedules the next random pick 3 s later.
        /// </summary>
        private void WakeUp()
        {
            State = MascotState.Happy;
            _stateTimer = 0f;
            _nextStateChange = 3f;
            _idleTimer = 0f;
            _sleepSitProgress = 0f;
            _zzzList.Clear();
        }
        /// <summary>
        /// Lets the host count user activity as a reason to wake up and to restart the idle clock.
        /// </summary>
        public void ResetIdle()
        {
            _idleTimer = 0f;
            if (State == MascotState.Sleeping)
                WakeUp();
        }
        /// <summary>
        /// A terminal state. Update skips both picking and reactions for it, and the Activate*
        /// methods and OnCircuitSuccess refuse to leave it, so only ResetSession ends it.
        /// </summary>
        private void ForceFedUp()
        {
            State = MascotState.FedUp;
            _stateTimer = 0f;
            _nextStateChange = 99999f;
            _fedUpSitProgress = 0f;
            _annoyedNoiseTimer = 1.2f;
            _vx = 0f;
            _vy = 0f;
            _pressTarget = null;
            _sparks.Clear();
        }
        /// <summary>
        /// Spins only while Crazy, at 2.5 rad/s. The angle is reset to 0 for every other state.
        /// </summary>
        private void MoveByState(float dt, IReadOnlyList<CanvasComponent> components)
        {
            _angle = State == MascotState.Crazy ? _angle + dt * 2.5f : 0f;
            switch (State)
            {
                case MascotState.Criminal: MoveCriminal(dt); break;
                case MascotState.Loving: MoveLoving(dt); break;
                case MascotState.Angry: MoveAngry(dt, components); break;
                case MascotState.ButtonPresser: MoveButtonPresser(dt, components); break;
                case MascotState.SensorTwiddler: MoveSensorTwiddler(dt, components); break;
                case MascotState.DizzyObserver: MoveDizzyObserver(dt, components); break;
                case MascotState.Teacher: MoveTeacher(dt, components); break;
                case MascotState.Debugger: MoveDebugger(dt, components); break;
                case MascotState.Engineer: MoveEngineer(dt); break;
                case MascotState.Hot: case MascotState.Dark:
                case MascotState.Firefighter: case MascotState.Cold:
                case MascotState.Humid: case MascotState.Noisy:
                case MascotState.Mimic: case MascotState.Reading:
                    MoveSensorReaction(dt, components); break;
                case MascotState.FedUp: case MascotState.Sleeping: _vx = 0; _vy = 0; break;
                case MascotState.Celebrating: MoveCelebrating(dt); break;
                // Happy, Scared, Anticipating and Crazy, plus any state without a case here,
                // wander. ApplyBounds then runs after every mover.
                default: MoveWander(dt); break;
            }
            ApplyBounds();
        }
        /// <summary>
        /// Drives the button routine. The target is dropped if it leaves the canvas, and a new one
        /// is found in phase 0 if the old one is gone or already pressed.
        /// </summary>
        private void MoveButtonPresser(float dt, IReadOnlyList<CanvasComponent> components)
        {
            if (_pressTarget != null && !components.Contains(_pressTarget))
                _pressTarget = null;
            if (_pressPhase == 0)
            {
                if (_pressTarget == null || _pressTarget.Model.IsPressed)
                    _pressTarget = components.OfType<ButtonComponent>().FirstOrDefault(b => !b.Model.IsPressed);
                // When no unpressed button remains, the robot returns to Happy with the next pick
                // 3 s away.
                if (_pressTarget == null)
                {
                    State = MascotState.Happy;
                    _nextStateChange = 3f;
                    return;
                }
                float tx = _pressTarget.X + _pressTarget.W / 2f;
                float ty = _pressTarget.Y + _pressTarget.H / 2f;
                // Walks at 75 px/s and stops within 30 px (ReactionCeiling) of the button's
                // centre.
                SteerToward(tx, ty, 75f);
                X += _vx * dt;
                Y += _vy * dt;
                if (Dist(X, Y, tx, ty) < ReactionCeiling)
                {
                    _pressPhase = 1;
                    _pressProgress = 0f;
                    _pressFired = false;
                    _vx = 0f;
                    _vy = 0f;
                }
            }
            else if (_pressPhase == 1)
            {
                // A push takes about 0.45 s (1 / 2.2). The press fires only when the push reaches
                // full progress.
                _pressProgress += dt * 2.2f;
                if (_pressProgress >= 1f)
                {
                    _pressProgress = 1f;
                    // The button is pressed only if it is still unpressed at that moment, so a
                    // button pressed in between is not double-counted.
                    if (!_pressFired && _pressTarget != null && !_pressTarget.Model.IsPressed)
                    {
                        _pressFired = true;
                        PressButton?.Invoke(_pressTarget);
                        _totalPressCount++;
                        // The fifth press ends in FedUp. Its speech timer of 0 keeps the complaint
                        // on screen indefinitely.
                        if (_totalPressCount >= 5)
                        {
                            CylaRex.Services.SoundService.PlayFedUp();
                            ShowSpeech?.Invoke("لقد سئمت من هذا العمل\nولن أعمل بعد الآن 😤");
                            _speechAutoHideTimer = 0f;
                            ForceFedUp();
                            return;
                        }
                        else if (_totalPressCount >= 3)
                        {
                            CylaRex.Services.SoundService.PlayAnnoyed();
                            // Each press from the third onward plays the annoyed sound, and only
                            // the third shows the warning line, for 4 s.
                            if (_totalPressCount == 3)
                            {
                                ShowSpeech?.Invoke("لا تفعل ذلك مرة أخرى، أنت تغضبني 🚨😡");
                                _speechAutoHideTimer = 4f;
                            }
                        }
                    }
                    _pressPhase = 2;
                }
            }
            else if (_pressPhase == 2)
            {
                // The release takes a third of a second. Then the robot backs away from the button
                // at 90 px/s.
                _pressProgress -= dt * 3.0f;
                if (_pressProgress <= 0f)
                {
                    _pressProgress = 0f;
                    _pressPhase = 3;
                    _retreatTimer = 0f;
                    if (_pressTarget != null)
                    {
                        float bx = X - (_pressTarget.X + _pressTarget.W / 2f);
                        float by = Y - (_pressTarget.Y + _pressTarget.H / 2f);
                        // The small 0.001 keeps the division defined when the robot sits exactly
                        // on the button's centre.
                        float bl = MathF.Sqrt(bx * bx + by * by) + 0.001f;
                        _vx = (bx / bl) * 90f;
                        _vy = (by / bl) * 90f;
                    }
                }
            }
            else
            {
                _retreatTimer += dt;
                X += _vx * dt;
                Y += _vy * dt;
                // Speed decays as e^(-6t). Over the 0.55 s retreat, 90 px/s falls to about 3 px/s.
                float decay = MathF.Exp(-6f * dt);
                _vx *= decay;
                _vy *= decay;
                if (_retreatTimer >= 0.55f)
                {
                    _pressPhase = 0;
                    _pressFired = false;
                    _pressTarget = null;
                    _retreatTimer = 0f;
                    // After the retreat, phase 0 looks for the next button on the following frame.
                    // This check decides whether to give up now or to keep the pick timer parked
                    // once the robot is annoyed.
                    var nextBtn = components.OfType<ButtonComponent>().FirstOrDefault(b => !b.Model.IsPressed);
                    if (nextBtn == null)
                    {
                        if (_totalPressCount >= 3) { _nextStateChange = 999f; }
                        else { State = MascotState.Happy; _nextStateChange = 3f; }
                    }
                }
            }
        }
        /// <summary>
        /// Movement half of Engineer mode: it wanders slowly during Survey, walks to each issue and
        /// stands still in every other phase.
        /// </summary>
        private void MoveEngineer(float dt)
        {
            switch (_engPhase)
            {
                case EngPhase.Survey:
                    // A 1.2 % chance per frame to take a new random heading at 22 px/s, which
                    // gives the impression of looking around.
                    if (_rng.NextDouble() < 0.012)
                    {
                        float a = (float)(_rng.NextDouble() * MathF.PI * 2);
                        _vx = MathF.Cos(a) * 22f; _vy = MathF.Sin(a) * 22f;
                    }
                    X += _vx * dt; Y += _vy * dt;
                    break;
                case EngPhase.WalkToIssue:
                    {
                        var issue = CurrentEngIssue;
                        if (issue == null) { EnterEngPhase(EngPhase.CloseBag); break; }
                        float tx, ty;
                        // Walks to the midpoint of a wire to be cut, or else to the issue's
                        // PinFrom pin. An issue with neither is skipped.
                        if (issue.BadWire?.EndPin != null)
                        { tx = (issue.BadWire.StartPin.CanvasX + issue.BadWire.EndPin.CanvasX) / 2f; ty = (issue.BadWire.StartPin.CanvasY + issue.BadWire.EndPin.CanvasY) / 2f; }
                        else if (issue.PinFrom != null)
                        { tx = issue.PinFrom.CanvasX; ty = issue.PinFrom.CanvasY; }
                        else { EnterEngPhase(EngPhase.NextIssue); break; }
                        SteerToward(tx, ty, 80f);
                        X += _vx * dt; Y += _vy * dt;
                        // Arrival within 36 px stops the robot and starts Acting, whose timers
                        // UpdateEngineer then runs.
                        if (Dist(X, Y, tx, ty) < 36f)
                        {
                            _vx = 0f; _vy = 0f;
                            EnterEngPhase(EngPhase.Acting);
                        }
                        break;
                    }
                default: _vx = 0f; _vy = 0f; break;
            }
        }

        /// <summary>
        /// Starts approaching a fast motor. The orbit angle is measured from the motor's centre to
        /// the robot, so the circle starts on the robot's side.
        /// </summary>
        private void ForceDizzyObserver(DcMotorComponent motor)
        {
            State = MascotState.DizzyObserver;
            _stateTimer = 0f;
            _dizzyMotor = motor;
            _dizzyPhase = 0;
            _dizzyOrbitAngle = MathF.Atan2(Y - (motor.Y + motor.H / 2f), X - (motor.X + motor.W / 2f));
            _dizzyOrbitRadius = 65f;
            _dizzyRecoverTimer = 0f;
            _nextStateChange = 999f;
        }
        /// <summary>
        /// Each Force* reaction below resets the shared reaction fields the same way, records the
        /// component and shows an entry line. The auto-hide timer is left as it was, so that line
        /// stays until a later line replaces it or a running timer expires.
        /// </summary>
        private void ForceHot(CanvasComponent dht)
        {
            State = MascotState.Hot; _stateTimer = 0f; _reactSensor = dht;
            _reactPhase = 0; _reactTimer = 0f; _reactTotal = 0f;
            _reactCheckTimer = 0f; _fanPhase = 0f; _reactSpawnTimer = 0f;
            _nextStateChange = 999f;
            ShowSpeech?.Invoke("الجو حر جداً! 🥵 لازم أهوّي على نفسي");
        }
        private void ForceDark(CanvasComponent ldr)
        {
            State = MascotState.Dark; _stateTimer = 0f; _reactSensor = ldr;
            _reactPhase = 0; _reactTimer = 0f; _reactTotal = 0f;
            _reactCheckTimer = 0f; _fanPhase = 0f;
            _nextStateChange = 999f;
            ShowSpeech?.Invoke("الدنيا ضلمة! 🔦 خليني أطلّع الفانوس");
        }
        private void ForceFirefighter(CanvasComponent smoke)
        {
            State = MascotState.Firefighter; _stateTimer = 0f; _reactSensor = smoke;
            _reactPhase = 0; _reactTimer = 0f; _reactTotal = 0f;
            _reactCheckTimer = 0f; _fanPhase = 0f; _reactSpawnTimer = 0f;
            // The reactions that spawn particles clear the list, so particles from another
            // reaction do not carry over.
            _reactParticles.Clear();
            _nextStateChange = 999f;
            ShowSpeech?.Invoke("في دخان! 🧯 هاجي أطفي الحريق فوراً!");
        }
        private void ForceCold(CanvasComponent dht)
        {
            State = MascotState.Cold; _stateTimer = 0f; _reactSensor = dht;
            _reactPhase = 0; _reactTimer = 0f; _reactTotal = 0f;
            _reactCheckTimer = 0f; _fanPhase = 0f; _reactSpawnTimer = 0f;
            _reactParticles.Clear();
            _nextStateChange = 999f;
            ShowSpeech?.Invoke("الجو ساقع! 🥶 عايزين ندفّي شوية");
        }
        private void ForceHumid(CanvasComponent dht)
        {
            State = MascotState.Humid; _stateTimer = 0f; _reactSensor = dht;
            _reactPhase = 0; _reactTimer = 0f; _reactTotal = 0f;
            _reactCheckTimer = 0f; _fanPhase = 0f; _reactSpawnTimer = 0f;
            _reactParticles.Clear();
            _nextStateChange = 999f;
            ShowSpeech?.Invoke("شغّل لنا التكييف شوية، الجو رطب! 💧");
        }
        private void ForceNoisy(BuzzerComponent buzzer)
        {
            State = MascotState.Noisy; _stateTimer = 0f; _reactSensor = buzzer;
            _reactPhase = 0; _reactTimer = 0f; _reactTotal = 0f;
            _reactCheckTimer = 0f; _fanPhase = 0f; _reactSpawnTimer = 0f;
            _reactParticles.Clear();
            _nextStateChange = 999f;
            // A buzzer at 2000 Hz or more counts as loud for the whole reaction. It is not
            // rechecked later.
            _buzzerLoud = buzzer.Model.FrequencyHz >= 2000;
            ShowSpeech?.Invoke(_buzzerLoud ? "إيه الدوشة دي! 🔊 وجعتني!" : "إيقاع حلو! 🎵 خليني أرقص");
        }
        private void ForceMimic(ServoComponent servo)
        {
            State = MascotState.Mimic; _stateTimer = 0f; _reactSensor = servo;
            _reactPhase = 0; _reactTimer = 0f; _reactTotal = 0f;
            _reactCheckTimer = 0f; _fanPhase = 0f;
            // The mimic angle starts at the servo's current angle so the arm does not snap on
            // entry.
            _mimicAngle = servo.Model.Angle;
            _nextStateChange = 999f;
            ShowSpeech?.Invoke("شوف الذراع بيلف! ⚙️");
        }
        private void ForceReading(LcdDisplayComponent lcd)
        {
            State = MascotState.Reading; _stateTimer = 0f; _reactSensor = lcd;
            _reactPhase = 0; _reactTimer = 0f; _reactTotal = 0f;
            _reactCheckTimer = 0f; _fanPhase = 0f;
            _readLineIdx = 0;
            _nextStateChange = 999f;
            ShowSpeech?.Invoke("في كلام على الشاشة! 📺 خليني أقراه");
        }

        /// <summary>
        /// Runs every sensor reaction: it approaches the component, then performs the state's act
        /// and polls that state's exit rule. A removed component or 30 s of total time ends any
        /// reaction.
        /// </summary>
        private void MoveSensorReaction(float dt, IReadOnlyList<CanvasComponent> components)
        {
            _fanPhase += dt * (State == MascotState.Firefighter ? 14f : 9f);
            if (_reactSensor == null || !components.Contains(_reactSensor))
            { ShowSpeech?.Invoke(null); EndSensorReaction(); return; }
            _reactTotal += dt;
            if (_reactTotal >= ReactionCeiling)
            { ShowSpeech?.Invoke(null); EndSensorReaction(); return; }
            float tx = _reactSensor.X + _reactSensor.W / 2f;
            float ty = _reactSensor.Y + _reactSensor.H / 2f;

            if (_reactPhase == 0)
            {
                // The Firefighter stops 48 px above the sensor's top edge and sprays down onto it.
                // Other reactions stop within 46 px plus 0.4 of the component's larger side, so a
                // 60×40 sensor gives 70 px.
                float stopX, stopY, closeDist;
                if (State == MascotState.Firefighter)
                { stopX = tx; stopY = ty - (_reactSensor.H / 2f + 48f); closeDist = 12f; }
                else
                { stopX = tx; stopY = ty; closeDist = 46f + MathF.Max(_reactSensor.W, _reactSensor.H) * 0.4f; }
                _reactTimer += dt;
                bool timedOut = _reactTimer >= ApproachTimeout;
                if (!timedOut && Dist(X, Y, stopX, stopY) > closeDist)
                {
                    SteerToward(stopX, stopY, State == MascotState.Firefighter ? 110f : 70f);
                    X += _vx * dt; Y += _vy * dt;
                }
                else
                {
                    _vx = 0f; _vy = 0f;
                    // The phase timer restarts on arrival, so the acting durations (7 s spraying,
                    // 12 s of noise, 10 s of mimicking) count from arrival.
                    _reactPhase = 1; _reactTimer = 0f;
                }
            }
            else
            {
                _vx = 0f; _vy = 0f;
                _reactTimer += dt;
                if (State == MascotState.Firefighter)
                {
                    _reactSpawnTimer -= dt;
                    if (_reactSpawnTimer <= 0f)
                    {
                        // Two spray drops every 0.025 s, or about 80 per second. Each starts below
                        // the body with a random sideways drift and a fast downward speed of 110
                        // to 190.
                        _reactSpawnTimer = 0.025f;
                        for (int k = 0; k < 2; k++)
                        {
                            float sp = 110f + (float)_rng.NextDouble() * 80f;
                            float vy = 15f + ((float)_rng.NextDouble() - 0.5f) * 45f;
                            _reactParticles.Add((14f, 22f, vy, sp, 0.55f));
                        }
                    }
                    if (_reactTimer >= 7.0f)
                    {
                        // After 7 s of spraying, the smoke sensor is set to the fraction 150/1023
                        // (about 0.15). That value is low enough for the host's smoke model to
                        // stop detecting, and the victory line stays up for 15 s.
                        if (_reactSensor is SmokeSensorComponent smoke) TweakSmoke?.Invoke(smoke, 150f / 1023f);
                        ShowSpeech?.Invoke("أطفأت الحريق! 🧯✅");
                        _speechAutoHideTimer = 15f;
                        EndSensorReaction();
                        // This is set after EndSensorReaction, which would otherwise leave its own
                        // 6 s cooldown in place. The 20 s keeps a still-smoky sensor from
                        // restarting the fight at once.
                        _reactCooldown = 20f;
                    }
                }
                else if (State == MascotState.Hot)
                {
                    _reactSpawnTimer -= dt;
                    if (_reactSpawnTimer <= 0f)
                    {
                        _reactSpawnTimer = 0.22f;
                        float jx = ((float)_rng.NextDouble() - 0.5f) * 16f;
                        // A sweat drop every 0.22 s, with a slight sideways drift, falls from the
                        // top of the head.
                        _reactParticles.Add((jx, -28f, ((float)_rng.NextDouble() - 0.5f) * 6f, 30f, 0.8f));
                    }
                    _reactCheckTimer += dt;
                    if (_reactCheckTimer > 0.6f)
                    {
                        _reactCheckTimer = 0f;
                        // Hot ends once the temperature falls below 34, four degrees under its 38
                        // entry threshold.
                        if (_reactSensor is DhtSensorComponent dht && dht.Model.Temperature < 34f)
                        { ShowSpeech?.Invoke("الجو برد شوية، الحمد لله 😌"); _speechAutoHideTimer = 4f; EndSensorReaction(); }
                    }
                }
                else if (State == MascotState.Cold)
                {
                    _reactSpawnTimer -= dt;
                    if (_reactSpawnTimer <= 0f)
                    {
                        _reactSpawnTimer = 0.40f;
                        float jx = ((float)_rng.NextDouble() - 0.5f) * 8f;
                        // A breath puff every 0.4 s rises from in front of the mouth.
                        _reactParticles.Add((jx + 6f, -18f, ((float)_rng.NextDouble() - 0.5f) * 4f, -22f, 1.0f));
                    }
                    _reactCheckTimer += dt;
                    if (_reactCheckTimer > 0.6f)
                    {
                        _reactCheckTimer = 0f;
                        // Cold ends once the temperature rises above 14, while it starts at 10 or
                        // below.
                        if (_reactSensor is DhtSensorComponent dht && dht.Model.Temperature > 14f)
                        { ShowSpeech?.Invoke("دفيت شوية، الحمد لله 😌"); _speechAutoHideTimer = 4f; EndSensorReaction(); }
                    }
                }
                else if (State == MascotState.Humid)
                {
                    _reactSpawnTimer -= dt;
                    if (_reactSpawnTimer <= 0f)
                    {
                        _reactSpawnTimer = 0.30f;
                        float jx = ((float)_rng.NextDouble() - 0.5f) * 22f;
                        _reactParticles.Add((jx, -22f, ((float)_rng.NextDouble() - 0.5f) * 6f, 26f, 0.9f));
                    }
                    _reactCheckTimer += dt;
                    if (_reactCheckTimer > 0.6f)
                    {
                        _reactCheckTimer = 0f;
                        // Humid ends once humidity falls below 65, while it starts at 80 or above.
                        if (_reactSensor is DhtSensorComponent dht && dht.Model.Humidity < 65f)
                        { ShowSpeech?.Invoke("الجو لطف، شكراً للتكييف ❄️"); _speechAutoHideTimer = 4f; EndSensorReaction(); }
                    }
                }
                else if (State == MascotState.Noisy)
                {
                    _reactSpawnTimer -= dt;
                    if (_reactSpawnTimer <= 0f)
                    {
                        // Notes spawn faster for a loud buzzer (every 0.18 s) than for a quiet one
                        // (every 0.32 s).
                        _reactSpawnTimer = _buzzerLoud ? 0.18f : 0.32f;
                        float jx = ((float)_rng.NextDouble() - 0.5f) * 24f;
                        _reactParticles.Add((jx, -24f, ((float)_rng.NextDouble() - 0.5f) * 8f, -26f, 0.9f));
                    }
                    _reactCheckTimer += dt;
                    if (_reactCheckTimer > 0.4f)
                    {
                        _reactCheckTimer = 0f;
                        bool active = _reactSensor is BuzzerComponent bz && bz.Model.IsActive;
                        // Noisy ends when the buzzer goes quiet or after 12 s of acting. The
                        // closing line depends on whether the buzzer was loud.
                        if (!active || _reactTimer >= 12f)
                        { ShowSpeech?.Invoke(_buzzerLoud ? "أخيراً سكت! 😮‍💨" : "حلوة الأغنية! 🎶"); _speechAutoHideTimer = 3f; EndSensorReaction(); }
                    }
                }
                else if (State == MascotState.Mimic)
                {
                    if (_reactSensor is ServoComponent servo)
                        _mimicAngle += (servo.Model.Angle - _mimicAngle) * Math.Min(1f, dt * 6f);
                    _reactCheckTimer += dt;
                    if (_reactCheckTimer > 0.4f)
                    {
                        _reactCheckTimer = 0f;
                        bool active = _reactSensor is ServoComponent s && s.Model.IsActive;
                        // Mimic ends when the servo stops or after 10 s of acting.
                        if (!active || _reactTimer >= 10f)
                        { ShowSpeech?.Invoke("حركة جامدة! ⚙️👍"); _speechAutoHideTimer = 3f; EndSensorReaction(); }
                    }
                }
                else if (State == MascotState.Reading)
                {
                    if (_reactSensor is LcdDisplayComponent lcd)
                    {
                        // A display switched off ends the reading quietly.
                        if (!lcd.Model.IsOn) { EndSensorReaction(); return; }
                        // Blank lines are filtered again on every frame, so edits to the display
                        // take effect while it is being read.
                        var lines = lcd.Model.Lines.Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
                        if (lines.Count == 0)
                        { ShowSpeech?.Invoke("الشاشة فضيت! 📺"); _speechAutoHideTimer = 2f; EndSensorReaction(); return; }
                        // One line every 1.6 s. With two non-blank lines, for example, the index
                        // reaches 2 at 3.2 s and the reading ends.
                        int shown = (int)(_reactTimer / 1.6f);
                        if (shown != _readLineIdx)
                        {
                            _readLineIdx = shown;
                            if (shown < lines.Count)
                                ShowSpeech?.Invoke("📺 " + lines[shown]);
                        }
                        if (shown >= lines.Count)
                        { ShowSpeech?.Invoke("قريت كل اللي على الشاشة! 📺✅"); _speechAutoHideTimer = 3f; EndSensorReaction(); _reactCooldown = 12f; }
                    }
                    else { EndSensorReaction(); }
                }
                else
                {
                    // Dark is the remaining case. It ends once brightness reaches 250, while it
                    // starts below 150.
                    _reactCheckTimer += dt;
                    if (_reactCheckTimer > 0.6f)
                    {
                        _reactCheckTimer = 0f;
                        if (_reactSensor is LightSensorComponent ldr && ldr.Model.Brightness >= 250f)
                        { ShowSpeech?.Invoke("النور رجع! 💡"); _speechAutoHideTimer = 4f; EndSensorReaction(); }
                    }
                }
            }
        }
        /// <summary>
        /// Shared exit for every sensor reaction. It returns to Happy, blocks new reactions for 6 s
        /// and schedules the next random pick 4 to 8 s later. Callers wanting a longer block set
        /// _reactCooldown after calling this.
        /// </summary>
        private void EndSensorReaction()
        {
            _reactSensor = null; _reactPhase = 0; _reactTotal = 0f;
            _reactCooldown = 6f; _reactParticles.Clear();
            State = MascotState.Happy; _stateTimer = 0f;
            _nextStateChange = 4f + (float)_rng.NextDouble() * 4f;
        }
        /// <summary>
        /// Drives the dizzy routine: the robot approaches a fast motor, spirals inward at a speed
        /// tied to the motor's speed, then staggers for 1.8 s before returning to Happy.
        /// </summary>
        private void MoveDizzyObserver(float dt, IReadOnlyList<CanvasComponent> components)
        {
            if (_dizzyMotor != null && !components.Contains(_dizzyMotor))
                _dizzyMotor = null;
            // A removed motor, or one below 20 %, sends the robot to recovery once. It also starts
            // the 6 s dizzy cooldown so the same motor cannot re-trigger at once.
            if (_dizzyMotor == null || _dizzyMotor.Model.SpeedPercent < 20)
            {
                if (_dizzyPhase < 2) { _dizzyPhase = 2; _dizzyRecoverTimer = 0f;
                    ShowSpeech?.Invoke("دوخني! 😵💫"); _speechAutoHideTimer = 2f;
                    _dizzyMotorCooldown = 6f; }
            }
            // Without a motor these fallbacks keep the arithmetic defined. The recovery phase does
            // not read them.
            float mcx = _dizzyMotor != null ? _dizzyMotor.X + _dizzyMotor.W / 2f : X + 50f;
            float mcy = _dizzyMotor != null ? _dizzyMotor.Y + _dizzyMotor.H / 2f : Y;
            float spd = _dizzyMotor != null ? _dizzyMotor.Model.SpeedPercent / 100f : 0f;

            if (_dizzyPhase == 0)
            {
                SteerToward(mcx, mcy, 90f);
                X += _vx * dt; Y += _vy * dt;
                // Within 70 px the orbit starts from the robot's current angle around the motor,
                // at radius 65.
                if (Dist(X, Y, mcx, mcy) < 70f)
                {
                    _dizzyPhase = 1;
                    _dizzyOrbitAngle = MathF.Atan2(Y - mcy, X - mcx);
                    _dizzyOrbitRadius = 65f;
                    _vx = 0f; _vy = 0f;
                }
            }
            else if (_dizzyPhase == 1)
            {
                // Angular speed is 0.5 + 4·speed rad/s, and the radius shrinks 7.4 px/s from 65 to
                // its floor of 28 in about 5 s. The follow speed covers the orbit's tangential
                // speed plus 15. At 80 % speed and r = 65, for example, that is 3.7 × 65 + 15 ≈
                // 255 px/s.
                float angularSpeed = 0.5f + spd * 4f;
                _dizzyOrbitAngle += angularSpeed * dt;
                _dizzyOrbitRadius = Math.Max(28f, _dizzyOrbitRadius - dt * 7.4f);

                float tx = mcx + MathF.Cos(_dizzyOrbitAngle) * _dizzyOrbitRadius;
                float ty = mcy + MathF.Sin(_dizzyOrbitAngle) * _dizzyOrbitRadius;
                float followSpeed = angularSpeed * _dizzyOrbitRadius + 15f;
                SteerToward(tx, ty, followSpeed);
                X += _vx * dt; Y += _vy * dt;

                // Dizziness ends when the motor slows below 25 % during the orbit.
                if (spd < 0.25f)
                {
                    _dizzyPhase = 2; _dizzyRecoverTimer = 0f;
                    ShowSpeech?.Invoke("دوخني! 😵💫"); _speechAutoHideTimer = 2f;
                    _dizzyMotorCooldown = 6f;
                }
            }
            else
            {
                _dizzyRecoverTimer += dt;
                // Staggering: an 8 % chance per frame of a 55 px/s lurch that decays as e^(-4t).
                if (_rng.NextDouble() < 0.08)
                {
                    float a = (float)(_rng.NextDouble() * MathF.PI * 2);
                    _vx = MathF.Cos(a) * 55f; _vy = MathF.Sin(a) * 55f;
                }
                X += _vx * dt; Y += _vy * dt;
                float decay = MathF.Exp(-4f * dt);
                _vx *= decay; _vy *= decay;
                if (_dizzyRecoverTimer >= 1.8f)
                {
                    _dizzyMotor = null;
                    State = MascotState.Happy;
                    _nextStateChange = 3f;
                }
            }
        }
        /// <summary>
        /// Drives the twiddle routine: the robot walks to the knob, turns it from the start reading
        /// to the target reading, pauses, then backs off and returns to Happy. A removed target
        /// ends it at once.
        /// </summary>
        private void MoveSensorTwiddler(float dt, IReadOnlyList<CanvasComponent> components)
        {
            if (_sensorTarget != null && !components.Contains(_sensorTarget))
                _sensorTarget = null;
            if (_sensorTarget == null)
            {
                State = MascotState.Happy;
                _nextStateChange = 3f;
                return;
            }
            float compCx = _sensorTarget.X + _sensorTarget.W / 2f;
            // The knob is taken to sit at 82 % of the component's height, centred horizontally.
            float knobY  = _sensorTarget.Y + _sensorTarget.H * 0.82f;
            if (_sensorPhase == 0)
            {
                SteerToward(compCx, knobY, 100f);
                X += _vx * dt;
                Y += _vy * dt;
                // The robot approaches at 100 px/s and starts turning within 38 px.
                if (Dist(X, Y, compCx, knobY) < 38f)
                {
                    _sensorPhase = 1;
                    _sensorProgress = 0f;
                    _vx = 0; _vy = 0;
                }
            }
            else if (_sensorPhase == 1)
            {
                _sensorProgress += dt * 1.4f;
                if (_sensorProgress > 1f) _sensorProgress = 1f;
                // The reading is interpolated linearly and sent on every frame, and the turn takes
                // about 0.71 s (1 / 1.4). For example, from 0.4 to 0.9 at half progress the robot
                // sends 0.65.
                float fraction = _sensorStartFrac + (_sensorTargetFrac - _sensorStartFrac) * _sensorProgress;
                FireTweakCallback(fraction);
                if (_sensorProgress >= 1f)
                {
                    _sensorPhase = 2;
                    _sensorRetreat = 0f;
                }
            }
            else if (_sensorPhase == 2)
            {
                _sensorRetreat += dt;
                // After a 0.45 s pause the robot is pushed away from the knob at 80 px/s.
                if (_sensorRetreat >= 0.45f)
                {
                    float dx = X - compCx;
                    float dy = Y - knobY;
                    float dist = MathF.Sqrt(dx * dx + dy * dy) + 0.001f;
                    _vx = (dx / dist) * 80f;
                    _vy = (dy / dist) * 80f;
                    _sensorPhase = 3;
                    _sensorRetreat = 0f;
                }
            }
            else
            {
                _sensorRetreat += dt;
                X += _vx * dt;
                Y += _vy * dt;
                // Speed decays as e^(-5t) over the 0.55 s back-off, after which the robot returns
                // to Happy.
                float decay = MathF.Exp(-5f * dt);
                _vx *= decay;
                _vy *= decay;
                if (_sensorRetreat >= 0.55f)
                {
                    _sensorTarget = null;
                    State = MascotState.Happy;
                    _nextStateChange = 3f;
                }
            }
        }
        /// <summary>
        /// Drives teaching. Phase 0 walks to the target, phase 1 holds the explanation for 3.8 s,
        /// and phase 2 picks the next component or ends the lesson.
        /// </summary>
        private void MoveTeacher(float dt, IReadOnlyList<CanvasComponent> components)
        {
            _teachPointer += dt * 6f;
            if (_teachTarget != null && !components.Contains(_teachTarget))
                _teachTarget = null;
            if (_teachPhase == 0)
            {
                if (_teachTarget == null)
                {
                    State = MascotState.Happy;
                    _nextStateChange = 3f;
                    return;
                }
                float tx = _teachTarget.X + _teachTarget.W / 2f;
                float ty = _teachTarget.Y + _teachTarget.H / 2f;
                SteerToward(tx, ty, 95f);
                X += _vx * dt;
                Y += _vy * dt;
                // The arrival radius is 44 px plus 0.4 of the component's larger side, so larger
                // parts are explained from further away.
                float close = 44f + MathF.Max(_teachTarget.W, _teachTarget.H) * 0.4f;
                if (Dist(X, Y, tx, ty) < close)
                {
                    _vx = 0; _vy = 0;
                    _teachPhase = 1;
                    _teachTimer = 0f;
                    // The component is marked taught on arrival, not on departure, so removing it
                    // mid-explanation still counts it.
                    _taught.Add(_teachTarget);
                    _teachCount++;
                    ShowSpeech?.Invoke(ComponentInfo(_teachTarget));
                    _speechAutoHideTimer = 3.6f;
                }
            }
            else if (_teachPhase == 1)
            {
                _vx = 0; _vy = 0;
                _teachTimer += dt;
                // Held 0.2 s longer than the 3.6 s speech, so the bubble has closed before the
                // robot moves on.
                if (_teachTimer >= 3.8f) { _teachPhase = 2; _teachTimer = 0f; }
            }
            else
            {

                // Automatic lessons stop after three explanations with a closing line. Manual
                // lessons continue.
                if (!_teacherManual && _teachCount >= 3)
                {
                    ShowSpeech?.Invoke("شرحت لك مكوّنات كتير 🎓 لو احتجتني تاني ابقى ندهلي!");
                    _speechAutoHideTimer = 3f;
                    State = MascotState.Happy;
                    _nextStateChange = 4f;
                    return;
                }
                var next = FindNearestTeachable(components);
                // In manual mode, running out of components starts the cycle over from the nearest
                // one.
                if (next == null && _teacherManual)
                {

                    _taught.Clear();
                    _teachCount = 0;
                    next = FindNearestTeachable(components);
                }
                if (next == null)
                {
                    State = MascotState.Happy; _nextStateChange = 3f; return;
                }
                _teachTarget = next; _teachPhase = 0; _teachTimer = 0f;
            }
        }

        /// <summary>
        /// Walks the debug issues in order. Issues whose target left the canvas are skipped, and
        /// the robot walks to each remaining target, shows its explanation and then moves on after
        /// 4.6 s.
        /// </summary>
        private void MoveDebugger(float dt, IReadOnlyList<CanvasComponent> components)
        {
            _dbgPointer += dt * 6f;
            var current = CurrentDbgIssue;
            // Skips every issue whose component is gone and restarts the walk phase for the next
            // one.
            while (current != null && !components.Contains(current.Target))
            {
                _dbgIdx++;
                current = CurrentDbgIssue;
                _dbgPhase = 0; _dbgTimer = 0f;
            }
            // Past the last issue, the robot returns to Happy with a closing line.
            if (current == null)
            {
                State = MascotState.Happy;
                _nextStateChange = 4f;
                ShowSpeech?.Invoke("دي كل المشاكل اللي لقيتها 🐞 صلّحها وجرّب تاني!");
                _speechAutoHideTimer = 4f;
                return;
            }
            float tx = current.Target.X + current.Target.W / 2f;
            float ty = current.Target.Y + current.Target.H / 2f;
            if (_dbgPhase == 0)
            {
                SteerToward(tx, ty, 95f);
                X += _vx * dt; Y += _vy * dt;
                float close = 46f + MathF.Max(current.Target.W, current.Target.H) * 0.4f;
                if (Dist(X, Y, tx, ty) < close)
                {
                    _vx = 0; _vy = 0;
                    _dbgPhase = 1;
                    _dbgTimer = 0f;
                    ShowSpeech?.Invoke(current.ExplanationAr);
                    // A timer of 0 keeps the explanation up for the whole 4.6 s stop. It is hidden
                    // when the robot moves on.
                    _speechAutoHideTimer = 0f;
                    CylaRex.Services.SoundService.PlayAnnoyed();
                }
            }
            else
            {
                _vx = 0; _vy = 0;

                _dbgTimer += dt;
                if (_dbgTimer >= 4.6f) { _dbgIdx++; _dbgPhase = 0; _dbgTimer = 0f; ShowSpeech?.Invoke(null); }
            }
        }
        /// <summary>
        /// Runs around at a constant 55 px/s, with a 4 % chance per frame of a new heading. A
        /// stopped robot starts moving right.
        /// </summary>
        private void MoveCelebrating(float dt)
        {
            if (_rng.NextDouble() < 0.04)
            {
                float a = (float)(_rng.NextDouble() * Math.PI * 2);
                _vx = MathF.Cos(a) * 55f; _vy = MathF.Sin(a) * 55f;
            }
            float spd = MathF.Sqrt(_vx * _vx + _vy * _vy);
            if (spd > 0.1f) { _vx = (_vx / spd) * 55f; _vy = (_vy / spd) * 55f; }
            else { _vx = 55f; _vy = 0f; }
            X += _vx * dt; Y += _vy * dt;
        }
        /// <summary>
        /// Creeps toward the chosen button at 60 px/s. Within 20 px it gives up to Happy and drifts
        /// off at a random velocity of up to ±30 on each axis, without pressing the button.
        /// </summary>
        private void MoveCriminal(float dt)
        {
            if (_target == null) { MoveWander(dt); return; }
            float tx = _target.X + _target.W / 2f, ty = _target.Y + _target.H / 2f;
            SteerToward(tx, ty, 60f);
            if (Dist(X, Y, tx, ty) < 20f) { State = MascotState.Happy; _target = null; _vx = (float)(_rng.NextDouble() * 60 - 30); _vy = (float)(_rng.NextDouble() * 60 - 30); }
            X += _vx * dt; Y += _vy * dt;
        }
        /// <summary>
        /// Steers at 38 px/s toward a point circling the centre of the bounds at radius 80 and 0.8
        /// rad/s. The point outruns the robot, so the robot lags on a smaller, looser loop.
        /// </summary>
        private void MoveLoving(float dt)
        {
            _circleAngle += dt * 0.8f;
            float cx = (BoundsLeft + BoundsRight) / 2f, cy = (BoundsTop + BoundsBottom) / 2f;
            float tx = cx + MathF.Cos(_circleAngle) * 80f, ty = cy + MathF.Sin(_circleAngle) * 80f;
            SteerToward(tx, ty, 38f);
            X += _vx * dt; Y += _vy * dt;
        }
        /// <summary>
        /// Angry push state. Phase 0 approaches the obstacle and phase 1 pushes it.
        /// </summary>
        private int _angryPhase = 0;
        private ObstacleTargetComponent? _angryObstacle;
        private CanvasComponent? _angryUltrasonic;
        /// <summary>
        /// Pushes the obstacle toward the ultrasonic sensor until the obstacle's model reports 5 cm
        /// or less, then flees from it in a Scared state. Targets that left the canvas are
        /// re-acquired, and with none available the robot just wanders.
        /// </summary>
        private void MoveAngry(float dt, IReadOnlyList<CanvasComponent> components)
        {
            if (_angryObstacle != null && !components.Contains(_angryObstacle)) _angryObstacle = null;
            if (_angryUltrasonic != null && !components.Contains(_angryUltrasonic)) _angryUltrasonic = null;
            if (_angryObstacle == null) _angryObstacle = FindNearest(components, "ObstacleTargetComponent") as ObstacleTargetComponent;
            if (_angryUltrasonic == null) _angryUltrasonic = FindNearest(components, "UltrasonicComponent");
            if (_angryObstacle == null || _angryUltrasonic == null) { MoveWander(dt); return; }
            float obsX = _angryObstacle.X + _angryObstacle.W / 2f, obsY = _angryObstacle.Y + _angryObstacle.H / 2f;
            float usX = _angryUltrasonic.X + _angryUltrasonic.W / 2f, usY = _angryUltrasonic.Y + _angryUltrasonic.H / 2f;
            // The robot approaches the obstacle at 85 px/s and starts pushing within 28 px.
            if (_angryPhase == 0) { SteerToward(obsX, obsY, 85f); X += _vx * dt; Y += _vy * dt; if (Dist(X, Y, obsX, obsY) < 28f) _angryPhase = 1; }
            else
            {
                float dx = usX - obsX, dy = usY - obsY;
                float len = MathF.Sqrt(dx * dx + dy * dy) + 0.001f;
                float nx = dx / len, ny = dy / len;
                // The obstacle moves 55 px/s along the unit vector toward the sensor and the robot
                // moves with it. ObstacleMoved lets the host recompute the distance that the next
                // check reads.
                _angryObstacle.X += nx * 55f * dt; _angryObstacle.Y += ny * 55f * dt;
                ObstacleMoved?.Invoke();
                // Once close enough, the robot bounces away at 90 px/s and is Scared for 5 s.
                if (_angryObstacle.Model.DistanceCm <= 5) { _angryPhase = 0; _angryObstacle = null; _vx = -nx * 90f; _vy = -ny * 90f; State = MascotState.Scared; _nextStateChange = 5f; }
                else { _vx = nx * 55f; _vy = ny * 55f; X += _vx * dt; Y += _vy * dt; }
            }
        }
        private void MoveWander(float dt)
        {
            // Speeds: Scared 140 (280 while the panic timer runs), Anticipating 20, Crazy 170,
            // anything else 65. The chance per frame of a new heading is 8 % when Scared, 12 %
            // when Crazy and 2 % otherwise.
            float speed = State == MascotState.Scared ? (_dangerPanicTimer > 0f ? 280f : 140f)
                        : State == MascotState.Anticipating ? 20f
                        : State == MascotState.Crazy ? 170f : 65f;
            float dirChange = State == MascotState.Scared ? 0.08f : State == MascotState.Crazy ? 0.12f : 0.02f;
            if (_rng.NextDouble() < dirChange) { float a = (float)(_rng.NextDouble() * Math.PI * 2); _vx = MathF.Cos(a) * speed; _vy = MathF.Sin(a) * speed; }
            float spd = MathF.Sqrt(_vx * _vx + _vy * _vy);
            // Rescales the current velocity to the state's speed while keeping its heading. A 180
            // px/s shock kick keeps its direction but moves at 140. A stopped robot starts moving
            // right.
            if (spd > 0.1f) { _vx = (_vx / spd) * speed; _vy = (_vy / spd) * speed; } else { _vx = speed; _vy = 0; }
            X += _vx * dt; Y += _vy * dt;
        }
        /// <summary>
        /// Only sets the velocity toward the target. The caller integrates it. The 0.001 keeps the
        /// division defined at the target, where the velocity then comes out near zero.
        /// </summary>
        private void SteerToward(float tx, float ty, float speed)
        {
            float dx = tx - X, dy = ty - Y;
            float dist = MathF.Sqrt(dx * dx + dy * dy) + 0.001f;
            _vx = (dx / dist) * speed; _vy = (dy / dist) * speed;
        }
        /// <summary>
        /// Keeps the centre 20 px inside the bounds. A clamped axis gets its velocity pointed
        /// inward plus 10, so the robot cannot stay pinned against an edge.
        /// </summary>
        private void ApplyBounds()
        {
            if (X < BoundsLeft + 20) { X = BoundsLeft + 20; _vx = Math.Abs(_vx) + 10; }
            if (X > BoundsRight - 20) { X = BoundsRight - 20; _vx = -Math.Abs(_vx) - 10; }
            if (Y < BoundsTop + 20) { Y = BoundsTop + 20; _vy = Math.Abs(_vy) + 10; }
            if (Y > BoundsBottom - 20) { Y = BoundsBottom - 20; _vy = -Math.Abs(_vy) - 10; }
        }
        /// <summary>
        /// Nearest component whose runtime class name is exactly typeName, measured from the robot
        /// to each component's centre. Returns null when there is none.
        /// </summary>
        private CanvasComponent? FindNearest(IReadOnlyList<CanvasComponent> components, string typeName)
        {
            CanvasComponent? best = null; float bestD = float.MaxValue;
            foreach (var c in components)
            {
                if (c.GetType().Name != typeName) continue;
                float d = DistSq(X, Y, c.X + c.W / 2f, c.Y + c.H / 2f);
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }
        private static float Dist(float ax, float ay, float bx, float by) { float dx = bx - ax, dy = by - ay; return MathF.Sqrt(dx * dx + dy * dy); }
        private static float DistSq(float ax, float ay, float bx, float by) { float dx = bx - ax, dy = by - ay; return dx * dx + dy * dy; }
        /// <summary>
        /// Draws world-space overlays first (press effect, electric sparks, confetti, Z glyphs,
        /// guide lines, highlights, toolbag, ghost wire). It then builds the robot's local frame
        /// (translate to X,Y, Crazy spin, sit or jump offset, 1.5× scale, mirror when facing left)
        /// for the body and its attached effects. Each SaveState is matched by a RestoreState, so
        /// the caller's canvas state comes back unchanged.
        /// </summary>
        public void Draw(ICanvas cv)
        {
            if (State == MascotState.ButtonPresser && _pressTarget != null)
            {
                if (_pressPhase == 1 || _pressPhase == 2)
                    DrawPressEffect(cv);
            }
            if (_shockEffectTimer > 0f || _electricSparks.Count > 0)
                DrawElectricSparks(cv);
            if (_confetti.Count > 0)
                DrawConfetti(cv);
            if (_zzzList.Count > 0)
                DrawZzz(cv);
            if (State == MascotState.ButtonPresser && _pressPhase == 0 && _pressTarget != null)
            {
                float targetCenterX = _pressTarget.X + _pressTarget.W / 2f;
                float targetCenterY = _pressTarget.Y + _pressTarget.H / 2f;
                // Faint guide lines show where the robot is heading. Their colours match the
                // accent of the mode that draws them.
                cv.StrokeColor = Color.FromArgb("#FF8800").WithAlpha(0.35f);
                cv.StrokeSize = 1.2f;
                cv.DrawLine(X, Y, targetCenterX, targetCenterY);
            }
            if (State == MascotState.SensorTwiddler && _sensorPhase == 0 && _sensorTarget != null)
            {
                float tcx = _sensorTarget.X + _sensorTarget.W / 2f;
                float tky = _sensorTarget.Y + _sensorTarget.H * 0.82f;
                cv.StrokeColor = Color.FromArgb("#00CCBB").WithAlpha(0.35f);
                cv.StrokeSize = 1.2f;
                cv.DrawLine(X, Y, tcx, tky);
            }
            if (State == MascotState.SensorTwiddler && _sensorPhase == 1 && _sensorTarget != null)
                DrawTwiddleEffect(cv);
            if (State == MascotState.Teacher && _teachTarget != null)
            {
                if (_teachPhase == 0)
                {
                    float tx = _teachTarget.X + _teachTarget.W / 2f;
                    float ty = _teachTarget.Y + _teachTarget.H / 2f;
                    cv.StrokeColor = Color.FromArgb("#9B6DFF").WithAlpha(0.35f);
                    cv.StrokeSize = 1.2f;
                    cv.DrawLine(X, Y, tx, ty);
                }
                else if (_teachPhase == 1)
                {
                    DrawTeachHighlight(cv);
                }
            }
            if (State == MascotState.Debugger)
            {
                var current = CurrentDbgIssue;
                if (current != null)
                {
                    float tx = current.Target.X + current.Target.W / 2f;
                    float ty = current.Target.Y + current.Target.H / 2f;
                    if (_dbgPhase == 0)
                    {
                        cv.StrokeColor = Color.FromArgb("#FF5C5C").WithAlpha(0.35f);
                        cv.StrokeSize = 1.2f;
                        cv.DrawLine(X, Y, tx, ty);
                    }
                    else DrawDebugHighlight(cv, current);
                }
            }
            if (State == MascotState.Engineer)
            {
                if (_bagOpen > 0.05f)
                    DrawToolbag(cv);
                if (_ghostAlpha > 0f)
                    DrawGhostWire(cv);
                if (_engPhase == EngPhase.WalkToIssue)
                {
                    var issue = CurrentEngIssue;
                    if (issue?.BadWire?.EndPin != null)
                    {
                        float lx = (issue.BadWire.StartPin.CanvasX + issue.BadWire.EndPin.CanvasX) / 2f;
                        float ly = (issue.BadWire.StartPin.CanvasY + issue.BadWire.EndPin.CanvasY) / 2f;
                        cv.StrokeColor = Color.FromArgb("#4499FF").WithAlpha(0.35f);
                        cv.StrokeSize = 1.2f;
                        cv.DrawLine(X, Y, lx, ly);
                    }
                }
            }
            cv.SaveState();
            cv.Translate(X, Y);
            // 57.3 is about 180/π and converts the spin from radians to the degrees Rotate
            // expects.
            if (State == MascotState.Crazy) cv.Rotate(_angle * 57.3f);
            if (State == MascotState.FedUp && _fedUpSitProgress > 0f)
                cv.Translate(0f, _fedUpSitProgress * 14f);
            if (State == MascotState.Sleeping && _sleepSitProgress > 0f)
                cv.Translate(0f, _sleepSitProgress * 14f);
            if (State == MascotState.Celebrating)
            {
                float jump = MathF.Abs(MathF.Sin(_celebrateJumpPhase)) * 10f;
                cv.Translate(0f, -jump);
            }
            // Everything drawn after this point uses body units scaled 1.5×, so a local offset of
            // 14 becomes 21 screen pixels.
            cv.Scale(1.5f, 1.5f);
            // The robot faces the way it moves, except that modes with a target face the target
            // even while standing still.
            bool flipped = _vx < 0;
            if (State == MascotState.ButtonPresser && _pressTarget != null && _pressPhase <= 2)
                flipped = _pressTarget.X + _pressTarget.W / 2f < X;
            if (State == MascotState.SensorTwiddler && _sensorTarget != null && _sensorPhase <= 2)
                flipped = _sensorTarget.X + _sensorTarget.W / 2f < X;
            if (State == MascotState.Teacher && _teachTarget != null)
                flipped = _teachTarget.X + _teachTarget.W / 2f < X;
            if (State == MascotState.Debugger && CurrentDbgIssue != null)
                flipped = CurrentDbgIssue.Target.X + CurrentDbgIssue.Target.W / 2f < X;
            if (State == MascotState.Engineer && (_engPhase == EngPhase.WalkToIssue || _engPhase == EngPhase.Acting))
            {
                var issue = CurrentEngIssue;
                if (issue?.BadWire?.EndPin != null)
                    flipped = ((issue.BadWire.StartPin.CanvasX + issue.BadWire.EndPin.CanvasX) / 2f) < X;
                else if (issue?.PinFrom != null)
                    flipped = issue.PinFrom.CanvasX < X;
            }
            // Mirroring flips the whole local frame, so effects that should stay fixed in the
            // world negate their x offsets when flipped.
            if (flipped) cv.Scale(-1f, 1f);
            bool angryActive = State == MascotState.Angry && _angryPhase == 1;
            bool pressActive = State == MascotState.ButtonPresser && (_pressPhase == 1 || _pressPhase == 2) && _pressProgress > 0.01f;
            bool fanActive = State == MascotState.Firefighter && _reactPhase == 1;
            // Steam is drawn before the body so the body covers its base.
            DrawSteam(cv, flipped);
            // The pose tilts rotate the body about the point (0, 17) near its base: 22° while
            // pushing, up to 38° while pressing, 15° while spraying. Each tilt has its own
            // SaveState, restored right after DrawBody, so hearts and particles are not tilted.
            if (angryActive)
            {
                cv.SaveState();
                cv.Translate(0f, 17f);
                cv.Rotate(22f);
                cv.Translate(0f, -17f);
            }
            else if (pressActive)
            {
                cv.SaveState();
                cv.Translate(0f, 17f);
                cv.Rotate(38f * _pressProgress);
                cv.Translate(0f, -17f);
            }
            else if (fanActive)
            {
                cv.SaveState();
                cv.Translate(0f, 17f);
                cv.Rotate(15f);
                cv.Translate(0f, -17f);
            }
            DrawBody(cv);
            if (angryActive || pressActive || fanActive) cv.RestoreState();
            DrawHearts(cv, flipped);
            DrawReactionParticles(cv, flipped);
            if (angryActive) DrawPushArrow(cv);
            // Dizzy stars appear only once the orbit has begun and stay through recovery.
            if (State == MascotState.DizzyObserver && _dizzyPhase >= 1) DrawDizzyStars(cv);
            cv.RestoreState();
        }

        /// <summary>
        /// Draws the robot in its local frame, origin at the centre, y pointing down: shadow,
        /// antenna, one arm pose chosen by the first matching state branch, torso, wheels, head,
        /// then eyes and mouth. Later parts cover the arms where they overlap.
        /// </summary>
        private void DrawBody(ICanvas cv)
        {
            var body = Color.FromArgb("#2A3A4A");
            var accent = StateAccent();
            var eyeColor = Color.FromArgb("#0D1B2A");
            bool fedUp = State == MascotState.FedUp;
            bool sleeping = State == MascotState.Sleeping;
            float sit  = _fedUpSitProgress;
            float sitS = _sleepSitProgress;
            cv.FillColor = Color.FromArgb("#40000000");
            // The shadow widens as the robot settles, by up to 14 px when fed up and 12 px when
            // asleep.
            float shadowW = 28f + sit * 14f + sitS * 12f;
            cv.FillEllipse(-shadowW / 2f, 31f, shadowW, 8f);
            cv.StrokeColor = Color.FromArgb("#607080");
            cv.StrokeSize = 1.5f;
            cv.DrawLine(0, -28f, 0, -38f);
            float aglow = 4f + _antennaGlow * 2f;
            // When fed up the halo pulses red. Otherwise it is a steady faint accent glow.
            cv.FillColor = fedUp
                ? Color.FromArgb("#CC3300").WithAlpha(0.5f + 0.3f * _antennaGlow)
                : accent.WithAlpha(0.35f);
            cv.FillEllipse(-aglow, -38f - aglow, aglow * 2f, aglow * 2f);
            cv.FillColor = accent;
            cv.FillEllipse(-3f, -41f, 6f, 6f);
            bool angryPush = State == MascotState.Angry && _angryPhase == 1;
            bool pressing = State == MascotState.ButtonPresser && (_pressPhase == 1 || _pressPhase == 2) && _pressProgress > 0.01f;
            cv.StrokeColor = Color.FromArgb("#405060");
            cv.StrokeSize = 3f;
            // Fed up: the arms fold inward as the settling rises, with the hands meeting under the
            // chest.
            if (fedUp)
            {
                float tuck = 8f * sit;
                cv.DrawLine(-13, 2f, tuck, 8f);
                cv.DrawLine(13, 2f, -tuck, 8f);
                cv.FillColor = Color.FromArgb("#405060");
                cv.FillEllipse(-4f, 5f, 8f, 6f);
            }
            else if (sleeping)
            {
                float dy = sitS * 6f;
                cv.DrawLine(-13, 2f, -19, 14f + dy);
                cv.FillColor = Color.FromArgb("#405060");
                cv.FillEllipse(-22f, 12f + dy, 6f, 6f);
                cv.DrawLine(13, 2f, 19, 14f + dy);
                cv.FillColor = Color.FromArgb("#405060");
                cv.FillEllipse(16f, 12f + dy, 6f, 6f);
            }
            else if (angryPush)
            {
                float armY = 4f + MathF.Abs(_armSwing) * 3f;
                cv.DrawLine(-13, 2, -26, armY);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-29, armY - 1, 6, 6);
                cv.DrawLine(13, 2, 26, armY);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(23, armY - 1, 6, 6);
                cv.StrokeColor = accent.WithAlpha(0.6f);
                cv.StrokeSize = 2f;
                cv.DrawLine(-23, armY + 2, 29, armY + 2);
            }
            else if (pressing)
            {
                // The arms reach further as the push progresses. At progress 0.5, for example,
                // extend = 17, the hands sit at y = 19 and x = ±21.5. Above 0.7 a glow fades in
                // around the hands.
                float extend = 8f + 18f * _pressProgress;
                float armY = 2f + extend;
                float hx = 13f + extend * 0.5f;
                cv.StrokeColor = Color.FromArgb("#405060");
                cv.StrokeSize = 3f;
                cv.DrawLine(-13, 2, -hx, armY);
                cv.DrawLine(13, 2, hx, armY);
                cv.FillColor = accent;
                cv.FillEllipse(-hx - 4, armY - 2, 8, 8);
                cv.FillEllipse(hx - 4, armY - 2, 8, 8);
                if (_pressProgress > 0.7f)
                {
                    float flashA = (_pressProgress - 0.7f) / 0.3f;
                    cv.FillColor = accent.WithAlpha(flashA * 0.5f);
                    cv.FillEllipse(-hx - 8, armY - 6, 16, 16);
                    cv.FillEllipse(hx - 8, armY - 6, 16, 16);
                }
            }
            else if (State == MascotState.Celebrating)
            {
                float armRaise = MathF.Abs(_armSwing) * 7f;
                float handY = -10f - armRaise;
                cv.DrawLine(-13, 2, -18f - armRaise, handY);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-21f - armRaise, handY - 3f, 7, 7);
                cv.DrawLine(13, 2, 18f + armRaise, handY);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(14f + armRaise, handY - 3f, 7, 7);
                float starAlpha = MathF.Abs(_armSwing) * 0.85f;
                cv.FillColor = Color.FromArgb("#FFD700").WithAlpha(starAlpha);
                cv.FillEllipse(-23f - armRaise, handY - 5f, 6, 6);
                cv.FillEllipse(17f + armRaise, handY - 5f, 6, 6);
            }
            else if (State == MascotState.Engineer && _toolOut)
            {
                float armY = _armSwing * 6f;
                cv.StrokeColor = Color.FromArgb("#405060");
                cv.StrokeSize = 3f;
                cv.DrawLine(-13, 2, -22, 10f + armY);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-25f, 8f + armY, 6, 6);
                // During the first 0.7 s of Acting, the tool reaches from 10 to 22 over 0.4 s,
                // then holds at 22. At all other times it stays fully extended.
                float extendAmt = _engPhase == EngPhase.Acting && _engPhaseTimer < 0.7f
                    ? 10f + 12f * Math.Clamp(_engPhaseTimer / 0.4f, 0f, 1f)
                    : 22f;
                cv.StrokeColor = accent;
                cv.StrokeSize = 3f;
                cv.DrawLine(13, 2, 13f + extendAmt, 3f);
                cv.FillColor = Color.FromArgb("#CC8800");
                cv.FillRoundedRectangle(13f + extendAmt, -0f, 9, 6, 2);
                cv.StrokeColor = Color.FromArgb("#BBBBBB");
                cv.StrokeSize = 1.8f;
                float tipX = 13f + extendAmt + 9 + 13;
                cv.DrawLine(13f + extendAmt + 9, 3, tipX, 3);
                cv.StrokeColor = Color.FromArgb("#DDDDDD");
                cv.StrokeSize = 2.2f;
                cv.DrawLine(tipX, -1, tipX, 7);
                // The tool sparks between 0.35 and 0.8 s of Acting, around the 0.55 s moment of
                // the cut, flickering at 35 rad/s.
                if (_engPhase == EngPhase.Acting && _engPhaseTimer > 0.35f && _engPhaseTimer < 0.8f)
                {
                    float sparkPhase = 0.5f + 0.5f * MathF.Sin(_engPhaseTimer * 35f);
                    cv.FillColor = Color.FromArgb("#FF4400").WithAlpha(sparkPhase * 0.8f);
                    cv.FillEllipse(tipX - 6, -2, 14, 10);
                    cv.FillColor = Colors.White.WithAlpha(sparkPhase * 0.5f);
                    cv.FillEllipse(tipX - 2, 1, 6, 4);
                }
            }
            else if (State == MascotState.SensorTwiddler && _sensorPhase == 1 && _sensorProgress > 0.05f)
            {
                // The knob-turning arm extends from 10 to 26 with progress. A glow fades in after
                // a quarter of the turn.
                float armExt = 10f + 16f * _sensorProgress;
                cv.DrawLine(-13, 2, -22, 10f + _armSwing * 8f);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-25f, 8f + _armSwing * 8f, 6, 6);
                cv.StrokeColor = accent;
                cv.StrokeSize = 3f;
                cv.DrawLine(13, 2, 13f + armExt, 3);
                cv.FillColor = accent;
                cv.FillEllipse(13f + armExt - 3, 0, 7, 7);
                if (_sensorProgress > 0.25f)
                {
                    float glowA = (_sensorProgress - 0.25f) / 0.75f;
                    cv.FillColor = accent.WithAlpha(glowA * 0.45f);
                    cv.FillEllipse(13f + armExt - 8, -5, 17, 17);
                }
            }
            else if (State == MascotState.Teacher && _teachPhase == 1)
            {

                // The pointer bobs up to ±3 on the teaching clock.
                float point = MathF.Sin(_teachPointer) * 3f;
                cv.StrokeColor = Color.FromArgb("#405060");
                cv.StrokeSize = 3f;
                cv.DrawLine(-13, 2, -21, 9f + _armSwing * 4f);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-24f, 7f + _armSwing * 4f, 6, 6);
                cv.StrokeColor = accent;
                cv.StrokeSize = 3f;
                cv.DrawLine(13, 2, 23f, -7f + point);
                cv.StrokeColor = Color.FromArgb("#C8C8C8");
                cv.StrokeSize = 1.8f;
                cv.DrawLine(23f, -7f + point, 37f, -17f + point);
                cv.FillColor = accent;
                cv.FillEllipse(35f, -19f + point, 5, 5);
                cv.FillColor = accent.WithAlpha(0.4f);
                cv.FillEllipse(33f, -21f + point, 9, 9);
            }
            else if (State == MascotState.Debugger && _dbgPhase == 1)
            {

                // The magnifier bobs up to ±2.5 on the debug clock.
                float lens = MathF.Sin(_dbgPointer) * 2.5f;
                cv.StrokeColor = Color.FromArgb("#405060");
                cv.StrokeSize = 3f;
                cv.DrawLine(-13, 2, -21, 9f + _armSwing * 4f);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-24f, 7f + _armSwing * 4f, 6, 6);

                cv.StrokeColor = accent;
                cv.StrokeSize = 3f;
                cv.DrawLine(13, 2, 26f, -2f + lens);
                cv.StrokeColor = Color.FromArgb("#704020");
                cv.StrokeSize = 2.4f;
                cv.DrawLine(26f, -2f + lens, 33f, -9f + lens);
                cv.StrokeColor = Color.FromArgb("#C8C8C8");
                cv.StrokeSize = 2.2f;
                cv.DrawEllipse(31f, -20f + lens, 13, 13);
                cv.FillColor = Color.FromArgb("#AEE3FF").WithAlpha(0.3f);
                cv.FillEllipse(32f, -19f + lens, 11, 11);
                cv.FillColor = Colors.White.WithAlpha(0.55f);
                cv.FillEllipse(34f, -17f + lens, 3.5f, 3.5f);
            }
            else if (State == MascotState.Hot)
            {

                // Rotate takes degrees, so the fan sways ±14° around the hand.
                float sway = MathF.Sin(_fanPhase) * 14f;
                cv.StrokeColor = Color.FromArgb("#405060");
                cv.StrokeSize = 3f;
                cv.DrawLine(-13, 2, -21, 12);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-24f, 10, 6, 6);
                float fx = 16f, fy = -10f;
                cv.StrokeColor = accent;
                cv.DrawLine(13, 2, fx, fy);
                cv.SaveState();
                cv.Translate(fx, fy);
                cv.Rotate(sway);
                cv.FillColor = Color.FromArgb("#FFE08A");
                cv.FillPath(FanPath);
                cv.StrokeColor = Color.FromArgb("#B8902F");
                cv.StrokeSize = 1f;
                cv.DrawLine(0, 0, -9, -13);
                cv.DrawLine(0, 0, 0, -16);
                cv.DrawLine(0, 0, 9, -13);
                cv.RestoreState();
                cv.StrokeColor = Color.FromArgb("#FF7755").WithAlpha(0.5f);
                cv.StrokeSize = 1.4f;
                for (int l = -1; l <= 1; l++)
                {
                    float lx = l * 7f;
                    float w = MathF.Sin(_fanPhase * 1.7f + l) * 2f;
                    cv.DrawLine(lx + w, -32, lx - w, -40);
                }
            }
            else if (State == MascotState.Dark)
            {

                // The lantern sways gently at 0.6× the reaction clock. Two soft halos are drawn
                // behind it.
                float sway = MathF.Sin(_fanPhase * 0.6f) * 2f;
                cv.StrokeColor = Color.FromArgb("#405060");
                cv.StrokeSize = 3f;
                cv.DrawLine(-13, 2, -21, 11);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-24f, 9, 6, 6);
                cv.StrokeColor = accent;
                cv.DrawLine(13, 2, 24, -14f + sway);

                float fx = 24f + sway, fy = -14f + sway;
                cv.FillColor = Color.FromArgb("#FFD27A").WithAlpha(0.3f);
                cv.FillEllipse(fx - 18, fy - 14, 36, 36);
                cv.FillColor = Color.FromArgb("#FFE9B0").WithAlpha(0.45f);
                cv.FillEllipse(fx - 10, fy - 6, 20, 20);
                cv.StrokeColor = Color.FromArgb("#8A6A30");
                cv.StrokeSize = 1.6f;
                cv.DrawLine(fx, fy - 7, fx, fy + 1);
                cv.FillColor = Color.FromArgb("#5A4520");
                cv.FillRoundedRectangle(fx - 5, fy + 1, 10, 3, 1);
                cv.FillColor = Color.FromArgb("#FFC84A");
                cv.FillRoundedRectangle(fx - 4.5f, fy + 4, 9, 11, 2);
                cv.FillColor = Color.FromArgb("#FFF1C0");
                cv.FillEllipse(fx - 2.5f, fy + 7, 5, 6);
                cv.FillColor = Color.FromArgb("#5A4520");
                cv.FillRoundedRectangle(fx - 5, fy + 14, 10, 3, 1);
            }
            else if (State == MascotState.Firefighter)
            {

                // Both arms hold the extinguisher. Its own frame is tilted 26° and drawn around
                // the hands.
                float wob = MathF.Sin(_fanPhase) * 1.2f;
                cv.StrokeColor = accent;
                cv.StrokeSize = 3f;
                cv.DrawLine(-13, 2, 6, 9 + wob);
                cv.DrawLine(13, 2, 11, -1 + wob);

                cv.SaveState();
                cv.Translate(10, 3 + wob);
                cv.Rotate(26);
                cv.FillColor = Color.FromArgb("#D32222");
                cv.FillRoundedRectangle(-5, -16, 10, 20, 4);
                cv.FillColor = Color.FromArgb("#FF6A6A");
                cv.FillRoundedRectangle(-5, -16, 3, 20, 4);
                cv.FillColor = Colors.White;
                cv.FillRoundedRectangle(-4.5f, -8, 9, 6, 1.5f);
                cv.FillColor = Color.FromArgb("#D32222");
                cv.FillEllipse(-1.5f, -7, 4, 4);
                cv.FillColor = Color.FromArgb("#1A1A1A");
                cv.FillRoundedRectangle(-3.5f, -20, 7, 5, 1.5f);

                cv.StrokeColor = Color.FromArgb("#1A1A1A");
                cv.StrokeSize = 2f;
                cv.DrawLine(-2, -19, -7, -23);

                cv.StrokeColor = Color.FromArgb("#222222");
                cv.StrokeSize = 2.6f;
                cv.DrawLine(3, -16, 8, 6);

                cv.FillColor = Color.FromArgb("#2A2A2A");
                cv.FillPath(HornPath);
                cv.RestoreState();
            }
            else if (State == MascotState.Cold)
            {

                // Holds a steaming cup while two flakes hang beside the head.
                float puff = MathF.Sin(_fanPhase * 2.2f) * 1.5f;
                cv.StrokeColor = accent;
                cv.StrokeSize = 3f;
                cv.DrawLine(-13, 2, -2, 8 + puff);

                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-5, 6 + puff, 6, 6);
                float px = 16, py = -6 + puff;
                cv.DrawLine(13, 2, px, py);
                cv.FillColor = Color.FromArgb("#E8E8EC");
                cv.FillRoundedRectangle(px - 4, py - 4, 9, 9, 2);
                cv.StrokeColor = Color.FromArgb("#9AA4B0");
                cv.StrokeSize = 1.4f;
                cv.DrawRoundedRectangle(px - 4, py - 4, 9, 9, 2);
                cv.DrawEllipse(px + 4, py - 2, 5, 6);
                cv.FillColor = Color.FromArgb("#6B3E1F");
                cv.FillRoundedRectangle(px - 3, py - 3, 7, 2.5f, 1);

                cv.StrokeColor = Colors.White.WithAlpha(0.55f);
                cv.StrokeSize = 1.5f;
                for (int i = 0; i < 2; i++)
                {
                    float sx = px - 1 + i * 4;
                    float wob = MathF.Sin(_fanPhase * 1.6f + i) * 2f;
                    cv.DrawLine(sx + wob, py - 6, sx - wob, py - 13);
                }

                cv.StrokeColor = Color.FromArgb("#9FD8FF").WithAlpha(0.8f);
                cv.StrokeSize = 1.4f;
                for (int side = -1; side <= 1; side += 2)
                {
                    float cx = side * 12f, cyy = -34f;
                    cv.DrawLine(cx - 2.5f, cyy, cx + 2.5f, cyy);
                    cv.DrawLine(cx, cyy - 2.5f, cx, cyy + 2.5f);
                    cv.DrawLine(cx - 1.8f, cyy - 1.8f, cx + 1.8f, cyy + 1.8f);
                    cv.DrawLine(cx + 1.8f, cyy - 1.8f, cx - 1.8f, cyy + 1.8f);
                }
            }
            else if (State == MascotState.Humid)
            {

                // Holds a tilted remote with arcs above it.
                float sway = MathF.Sin(_fanPhase * 0.8f) * 1.5f;
                cv.StrokeColor = accent;
                cv.StrokeSize = 3f;
                cv.DrawLine(-13, 2, -21, 11);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-24f, 9, 6, 6);
                cv.StrokeColor = accent;
                cv.DrawLine(13, 2, 20, -10f + sway);
                float rx = 20f + sway, ry = -12f + sway;
                cv.SaveState();
                cv.Translate(rx, ry);
                cv.Rotate(-18);
                cv.FillColor = Color.FromArgb("#2C3036");
                cv.FillRoundedRectangle(-3.5f, -9, 7, 16, 2);
                cv.FillColor = Color.FromArgb("#7FE6FF");
                cv.FillRoundedRectangle(-2.5f, -7, 5, 4, 1);
                cv.FillColor = Color.FromArgb("#5A6068");
                cv.FillEllipse(-1.5f, 0, 3, 3);
                cv.FillEllipse(-1.5f, 4, 3, 3);
                cv.RestoreState();

                cv.StrokeColor = Color.FromArgb("#7FE6FF").WithAlpha(0.7f);
                cv.StrokeSize = 1.4f;
                for (int i = 1; i <= 2; i++)
                {
                    float rr = 5f + i * 4f;
                    cv.DrawArc(rx - rr, ry - 12 - rr, rr * 2, rr * 2, 30, 150, false, false);
                }
            }
            else if (State == MascotState.Noisy)
            {

                cv.StrokeColor = accent;
                cv.StrokeSize = 3f;
                // A loud buzzer makes the robot cover its ears. A quiet one makes it sway its arms
                // to the beat.
                if (_buzzerLoud)
                {
                    cv.DrawLine(-13, 2, -14, -18);
                    cv.DrawLine(13, 2, 14, -18);
                    cv.FillColor = Color.FromArgb("#506070");
                    cv.FillEllipse(-18f, -20, 8, 8);
                    cv.FillEllipse(10f, -20, 8, 8);
                }
                else
                {
                    float sway = MathF.Sin(_fanPhase * 1.6f) * 10f;
                    cv.DrawLine(-13, 2, -22, -6 - sway);
                    cv.FillColor = Color.FromArgb("#506070");
                    cv.FillEllipse(-25f, -8 - sway, 6, 6);
                    cv.DrawLine(13, 2, 22, -6 + sway);
                    cv.FillColor = Color.FromArgb("#506070");
                    cv.FillEllipse(19f, -8 + sway, 6, 6);
                }
            }
            else if (State == MascotState.Mimic)
            {

                cv.StrokeColor = accent;
                cv.StrokeSize = 3f;
                cv.DrawLine(-13, 2, -21, 11);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-24f, 9, 6, 6);
                cv.SaveState();
                cv.Translate(13, 2);
                // With 90 - angle, a servo at 90° holds the arm straight out, and other readings
                // swing it by their difference from 90.
                cv.Rotate(90f - _mimicAngle);
                cv.StrokeColor = accent;
                cv.StrokeSize = 3f;
                cv.DrawLine(0, 0, 16, 0);
                cv.FillColor = Color.FromArgb("#4499FF");
                cv.FillRoundedRectangle(13f, -2.5f, 8, 5, 1.5f);
                cv.RestoreState();

                cv.StrokeColor = accent.WithAlpha(0.6f);
                cv.StrokeSize = 1.6f;
                cv.DrawArc(-8, -40, 16, 12, 20, 160, false, false);
            }
            else if (State == MascotState.Reading)
            {

                float wob = MathF.Sin(_fanPhase * 0.8f) * 2f;
                cv.StrokeColor = accent;
                cv.StrokeSize = 3f;
                cv.DrawLine(-13, 2, -16, 12);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-19f, 10, 6, 6);
                cv.DrawLine(13, 2, 23f + wob, -14f);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(22f + wob, -18, 6, 6);

                cv.FillColor = Color.FromArgb("#9B6DFF").WithAlpha(0.85f);
                cv.FillRoundedRectangle(27f + wob, -24, 9, 7, 2);
                cv.FontColor = Colors.White;
                cv.FontSize = 6f;
                cv.DrawString("…", 27f + wob, -24, 9, 7, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0f);
            }
            else
            {
                // Default arms swing opposite each other with the arm clock. Angry raises them,
                // shaking slightly.
                float armY = _armSwing * 8f;
                if (State == MascotState.Angry)
                    armY = -12f + MathF.Abs(_armSwing) * 6;
                cv.DrawLine(-13, 2, -22, 10 + armY);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(-25f, 8 + armY, 6, 6);
                cv.DrawLine(13, 2, 22, 10 - armY);
                cv.FillColor = Color.FromArgb("#506070");
                cv.FillEllipse(19f, 8 - armY, 6, 6);
            }
            cv.FillColor = body;
            cv.FillRoundedRectangle(-13, -3, 26, 20, 4);
            cv.StrokeColor = accent.WithAlpha(0.7f);
            cv.StrokeSize = 1f;
            cv.DrawRoundedRectangle(-13, -3, 26, 20, 4);
            cv.FillColor = eyeColor;
            cv.FillRoundedRectangle(-9, 0, 18, 10, 2);
            cv.FontColor = accent;
            cv.FontSize = 6f;
            cv.DrawString("syneZa", -9f, 0f, 18f, 10f, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0f);
            cv.FillColor = accent;
            cv.FillEllipse(-3f, 11f, 6f, 6f);
            cv.FillColor = Color.FromArgb("#354555");
            cv.FillRoundedRectangle(-14, 17, 28, 7, 2);
            cv.StrokeColor = Color.FromArgb("#506070");
            cv.StrokeSize = 0.8f;
            cv.DrawRoundedRectangle(-14, 17, 28, 7, 2);
            cv.FillColor = Color.FromArgb("#202830");
            // The wheels splay apart by up to 6 px during the second half of fed-up settling. At
            // 0.75, for example, each moves 3 px outward.
            float wheelSpread = fedUp && sit > 0.5f ? (sit - 0.5f) * 2f * 6f : 0f;
            cv.FillEllipse(-17f - wheelSpread, 22f, 12f, 10f);
            cv.FillEllipse(5f + wheelSpread, 22f, 12f, 10f);
            cv.StrokeColor = Color.FromArgb("#607080");
            cv.StrokeSize = 0.8f;
            cv.DrawEllipse(-17f - wheelSpread, 22f, 12f, 10f);
            cv.DrawEllipse(5f + wheelSpread, 22f, 12f, 10f);
            cv.FillColor = Color.FromArgb("#607080");
            cv.FillEllipse(-12.5f - wheelSpread, 25.5f, 3f, 3f);
            cv.FillEllipse(9.5f + wheelSpread, 25.5f, 3f, 3f);
            cv.FillColor = body;
            cv.FillRoundedRectangle(-13, -28, 26, 22, 5);
            cv.StrokeColor = accent.WithAlpha(0.6f);
            cv.StrokeSize = 1f;
            cv.DrawRoundedRectangle(-13, -28, 26, 22, 5);
            DrawEyes(cv, accent);
            DrawMouth(cv, accent);
        }
        /// <summary>
        /// Draws the eyes in priority order: sleep lines, a blink, celebration stars, dizzy
        /// crosses, and otherwise pupils, brows and the Loving hearts, all chosen by state.
        /// </summary>
        private void DrawEyes(ICanvas cv, Color accent)
        {
            if (State == MascotState.Sleeping)
            {
                cv.StrokeColor = Colors.White;
                cv.StrokeSize = 1.8f;
                cv.DrawLine(-8f, -15f, -4f, -15f);
                cv.DrawLine(4f, -15f, 8f, -15f);
                cv.StrokeColor = Color.FromArgb("#88CCFF");
                cv.StrokeSize = 1.5f;
                cv.DrawLine(-9f, -21f, -3f, -20f);
                cv.DrawLine(3f, -20f, 9f, -21f);
                return;
            }
            if (_blinking)
            {
                cv.StrokeColor = Colors.White;
                cv.StrokeSize = 1.5f;
                cv.DrawLine(-8f, -14, -4f, -14f); cv.DrawLine(4f, -14f, 8f, -14f);
                return;
            }
            cv.FillColor = Colors.White;
            cv.FillEllipse(-9f, -20f, 8, 8);
            cv.FillEllipse(1f, -20f, 8, 8);
            if (State == MascotState.Celebrating)
            {
                cv.StrokeColor = Color.FromArgb("#FFD700");
                cv.StrokeSize = 1.4f;
                cv.DrawLine(-7.5f, -16.0f, -2.5f, -16.0f);
                cv.DrawLine(-5.0f, -18.5f, -5.0f, -13.5f);
                cv.DrawLine(-7.5f, -18.5f, -2.5f, -13.5f);
                cv.DrawLine(-2.5f, -18.5f, -7.5f, -13.5f);
                cv.DrawLine(2.5f, -16.0f, 7.5f, -16.0f);
                cv.DrawLine(5.0f, -18.5f, 5.0f, -13.5f);
                cv.DrawLine(2.5f, -18.5f, 7.5f, -13.5f);
                cv.DrawLine(7.5f, -18.5f, 2.5f, -13.5f);
                cv.StrokeColor = Color.FromArgb("#FFD700");
                cv.StrokeSize = 1.8f;
                cv.DrawLine(-9f, -23.5f, -3f, -24.0f);
                cv.DrawLine(3f, -24.0f, 9f, -23.5f);
                return;
            }
            if (State == MascotState.DizzyObserver)
            {
                float dizzPhase = 0.7f + 0.3f * MathF.Sin(_stateTimer * 8f);
                cv.StrokeColor = Color.FromArgb("#FFCC00").WithAlpha(dizzPhase);
                cv.StrokeSize = 2f;
                cv.DrawLine(-9f, -20f, -3f, -14f);
                cv.DrawLine(-3f, -20f, -9f, -14f);
                cv.DrawLine(1f, -20f, 7f, -14f);
                cv.DrawLine(7f, -20f, 1f, -14f);
                cv.StrokeColor = Color.FromArgb("#FFCC00").WithAlpha(0.7f);
                cv.StrokeSize = 1.5f;
                cv.DrawLine(-9f, -22f, -3f, -23f);
                cv.DrawLine(3f, -23f, 9f, -22f);
                return;
            }
            // Per-state pupil offsets. A positive dx looks toward the facing side because the
            // frame is already mirrored when facing left, and dy lowers or raises the gaze.
            float dx = State switch { MascotState.Criminal => 1.5f, MascotState.Scared => -0.5f, MascotState.Angry => 0.8f, MascotState.ButtonPresser => _totalPressCount >= 3 ? 0.8f : 1.2f, MascotState.FedUp => 0f, MascotState.SensorTwiddler => 1.5f, MascotState.Engineer => 1.5f, MascotState.Teacher => 1.2f, MascotState.Debugger => 1.5f, MascotState.Firefighter => 1.5f, MascotState.Dark => 1.0f, MascotState.Cold => 0.6f, MascotState.Humid => 1.0f, MascotState.Mimic => 1.5f, MascotState.Reading => 1.2f, _ => 0.5f };
            float dy = State == MascotState.Loving ? -0.5f : State == MascotState.Scared ? 0.5f : State == MascotState.Angry ? 0.8f : State == MascotState.ButtonPresser ? (_totalPressCount >= 3 ? 0.8f : 1.0f) : State == MascotState.FedUp ? 1.5f : State == MascotState.SensorTwiddler ? 0.8f : State == MascotState.Engineer ? 0.5f : State == MascotState.Teacher ? 0.2f : State == MascotState.Debugger ? 0.6f : State == MascotState.Hot ? 0.4f : State == MascotState.Firefighter ? 0.6f : State == MascotState.Cold ? 0.5f : State == MascotState.Humid ? -0.4f : State == MascotState.Reading ? 0.3f : 0f;
            cv.FillColor = Colors.Black;
            cv.FillEllipse(-7.5f + dx, -18.5f + dy, 5, 5); cv.FillEllipse(2.5f + dx, -18.5f + dy, 5, 5);
            // While fed up, the lids close as settling passes 0.3, darkening with it.
            if (State == MascotState.FedUp && _fedUpSitProgress > 0.3f)
            {
                float closedH = _fedUpSitProgress;
                cv.FillColor = Color.FromArgb("#2A3A4A").WithAlpha(closedH * 0.7f);
                cv.FillRoundedRectangle(-9f, -20f, 8f, 4f * closedH, 2f);
                cv.FillRoundedRectangle(1f, -20f, 8f, 4f * closedH, 2f);
            }
            cv.StrokeSize = 1.8f;
            // Brow colour and angle per state. A state without a case gets flat accent brows.
            switch (State)
            {
                case MascotState.Angry: cv.StrokeColor = Color.FromArgb("#FF4400"); cv.DrawLine(-9f, -23f, -3f, -20.5f); cv.DrawLine(3f, -20.5f, 9f, -23f); break;
                case MascotState.Criminal: cv.StrokeColor = Color.FromArgb("#FF3030"); cv.DrawLine(-9f, -22f, -3f, -21f); cv.DrawLine(3f, -21f, 9f, -22f); break;
                case MascotState.ButtonPresser: if (_totalPressCount >= 3) { cv.StrokeColor = Color.FromArgb("#FF2200"); cv.DrawLine(-9f, -23f, -3f, -20.5f); cv.DrawLine(3f, -20.5f, 9f, -23f); } else { cv.StrokeColor = Color.FromArgb("#FF8800"); cv.DrawLine(-9f, -22.5f, -3f, -21f); cv.DrawLine(3f, -21f, 9f, -22.5f); } break;
                case MascotState.FedUp: cv.StrokeColor = Color.FromArgb("#8090B0"); cv.DrawLine(-9f, -21f, -3f, -23f); cv.DrawLine(3f, -23f, 9f, -21f); break;
                case MascotState.Scared: cv.StrokeColor = Color.FromArgb("#FFD0A0"); cv.DrawLine(-9f, -21f, -3f, -22f); cv.DrawLine(3f, -22f, 9f, -21f); break;
                case MascotState.Anticipating: cv.StrokeColor = Color.FromArgb("#A0C0FF"); cv.DrawLine(-9, -21.5f, -3, -21.5f); cv.DrawLine(3, -21.5f, 9, -21.5f); break;
                case MascotState.SensorTwiddler: cv.StrokeColor = Color.FromArgb("#00CCBB"); cv.DrawLine(-9f, -21.5f, -3f, -22.5f); cv.DrawLine(3f, -23.5f, 9f, -22f); break;
                case MascotState.Engineer: cv.StrokeColor = Color.FromArgb("#4499FF"); cv.DrawLine(-9f, -22.5f, -3f, -21f); cv.DrawLine(3f, -21f, 9f, -22.5f); break;
                case MascotState.Teacher: cv.StrokeColor = Color.FromArgb("#9B6DFF"); cv.DrawLine(-9f, -22.5f, -3f, -22f); cv.DrawLine(3f, -22f, 9f, -22.5f); break;
                case MascotState.Debugger: cv.StrokeColor = Color.FromArgb("#FF5C5C"); cv.DrawLine(-9f, -21f, -3f, -22.5f); cv.DrawLine(3f, -22.5f, 9f, -21f); break;
                case MascotState.Hot: cv.StrokeColor = Color.FromArgb("#FF7755"); cv.DrawLine(-9f, -21f, -3f, -22.5f); cv.DrawLine(3f, -22.5f, 9f, -21f); break;
                case MascotState.Dark: cv.StrokeColor = Color.FromArgb("#FFD27A"); cv.DrawLine(-9f, -22.5f, -3f, -22f); cv.DrawLine(3f, -22f, 9f, -22.5f); break;
                case MascotState.Firefighter: cv.StrokeColor = Color.FromArgb("#FF4400"); cv.DrawLine(-9f, -22.5f, -3f, -21f); cv.DrawLine(3f, -21f, 9f, -22.5f); break;
                case MascotState.Cold: cv.StrokeColor = Color.FromArgb("#9FD8FF"); cv.DrawLine(-9f, -22f, -3f, -21f); cv.DrawLine(3f, -21f, 9f, -22f); break;
                case MascotState.Humid: cv.StrokeColor = Color.FromArgb("#7FE6FF"); cv.DrawLine(-9f, -21f, -3f, -22.5f); cv.DrawLine(3f, -22.5f, 9f, -21f); break;
                case MascotState.Noisy: if (_buzzerLoud) { cv.StrokeColor = Color.FromArgb("#FF5C5C"); cv.DrawLine(-9f, -22.5f, -3f, -21f); cv.DrawLine(3f, -21f, 9f, -22.5f); } else { cv.StrokeColor = Color.FromArgb("#7FE6FF"); cv.DrawLine(-9f, -22.5f, -3f, -22f); cv.DrawLine(3f, -22f, 9f, -22.5f); } break;
                case MascotState.Mimic: cv.StrokeColor = Color.FromArgb("#4499FF"); cv.DrawLine(-9f, -22f, -3f, -22.5f); cv.DrawLine(3f, -22.5f, 9f, -22f); break;
                case MascotState.Reading: cv.StrokeColor = Color.FromArgb("#9B6DFF"); cv.DrawLine(-9f, -22.5f, -3f, -22f); cv.DrawLine(3f, -22f, 9f, -22.5f); break;
                default: cv.StrokeColor = accent.WithAlpha(0.7f); cv.DrawLine(-9f, -22f, -3f, -22f); cv.DrawLine(3f, -22f, 9f, -22f); break;
            }
            if (State == MascotState.Loving)
            {
                cv.FontColor = Color.FromArgb("#FF6090");
                cv.FontSize = 6f;
                cv.DrawString("♥", -9f, -20f, 8f, 8f, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0f);
                cv.DrawString("♥", 1f, -20f, 8f, 8f, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0f);
            }
        }
        /// <summary>
        /// Mouth shape per state. A state not listed here draws no mouth.
        /// </summary>
        private void DrawMouth(ICanvas cv, Color accent)
        {
            cv.StrokeSize = 1.5f;
            switch (State)
            {
                case MascotState.DizzyObserver:
                    cv.FillColor = Color.FromArgb("#30200010"); cv.FillEllipse(-3.5f, -8.5f, 7f, 5f);
                    cv.StrokeColor = Color.FromArgb("#FFCC00"); cv.DrawEllipse(-3.5f, -8.5f, 7f, 5f);
                    break;
                case MascotState.Sleeping:
                    cv.FillColor = Color.FromArgb("#30200010"); cv.FillEllipse(-2.5f, -9f, 5f, 4f);
                    cv.StrokeColor = Color.FromArgb("#88CCFF"); cv.DrawEllipse(-2.5f, -9f, 5f, 4f);
                    break;
                case MascotState.Celebrating:
                    cv.StrokeColor = Color.FromArgb("#FFD700"); cv.DrawLine(-6f, -7f, -3f, -5f); cv.DrawLine(-3f, -5f, 3f, -5f); cv.DrawLine(3f, -5f, 6f, -7f);
                    cv.FillColor = Color.FromArgb("#40300020"); cv.FillEllipse(-3.5f, -8f, 7f, 4.5f);
                    break;
                case MascotState.Happy: case MascotState.Loving:
                    cv.StrokeColor = accent; cv.DrawLine(-5f, -8f, -2f, -6f); cv.DrawLine(-2f, -6f, 2f, -6f); cv.DrawLine(2f, -6f, 5f, -8f); break;
                case MascotState.Angry:
                    cv.StrokeColor = Color.FromArgb("#FF4400"); cv.DrawLine(-5, -6f, -2f, -8f); cv.DrawLine(-2f, -8f, 2f, -8f); cv.DrawLine(2f, -8f, 5f, -6f);
                    cv.FillColor = Colors.White;
                    for (int i = 0; i < 3; i++) cv.FillRoundedRectangle(-4f + i * 3.2f, -8.5f, 2.5f, 2f, 0.5f);
                    break;
                case MascotState.FedUp:
                    cv.StrokeColor = Color.FromArgb("#8090B0"); cv.DrawLine(-6f, -6.5f, -3f, -8.5f); cv.DrawLine(-3f, -8.5f, 3f, -8.5f); cv.DrawLine(3f, -8.5f, 6f, -6.5f);
                    if (_fedUpSitProgress > 0.6f)
                    {
                        cv.FillColor = Colors.White.WithAlpha(0.5f);
                        for (int i = 0; i < 3; i++) cv.FillRoundedRectangle(-3.5f + i * 2.8f, -9f, 2.2f, 1.6f, 0.4f);
                    }
                    break;
                case MascotState.Scared:
                    cv.FillColor = Color.FromArgb("#80200010"); cv.FillEllipse(-3f, -9f, 6f, 5f); cv.StrokeColor = Color.FromArgb("#FFD0A0"); cv.DrawEllipse(-3f, -9f, 6f, 5f); break;
                case MascotState.Criminal:
                    cv.StrokeColor = Color.FromArgb("#FF3030"); cv.DrawLine(-5, -7f, 0, -7f); cv.DrawLine(0, -7f, 5f, -9f); break;
                case MascotState.ButtonPresser:
                    if (_totalPressCount >= 3) { cv.StrokeColor = Color.FromArgb("#FF2200"); cv.DrawLine(-5f, -6f, -2f, -8f); cv.DrawLine(-2f, -8f, 2f, -8f); cv.DrawLine(2f, -8f, 5f, -6f); cv.FillColor = Colors.White; for (int i = 0; i < 3; i++) cv.FillRoundedRectangle(-4f + i * 3.2f, -8.5f, 2.5f, 2f, 0.5f); }
                    else if (_pressPhase == 1 && _pressProgress > 0.5f) { cv.StrokeColor = Color.FromArgb("#FF8800"); cv.DrawLine(-5f, -7f, 5f, -7f); cv.FillColor = Color.FromArgb("#FF8800"); for (int i = 0; i < 4; i++) cv.FillRoundedRectangle(-4.5f + i * 2.5f, -7.5f, 1.8f, 1.5f, 0.4f); }
                    else { cv.StrokeColor = Color.FromArgb("#FF8800"); cv.DrawLine(-4f, -7.5f, 4, -7.5f); }
                    break;
                case MascotState.Anticipating:
                    cv.StrokeColor = Color.FromArgb("#A0C0FF"); cv.DrawLine(-4, -7.5f, 4, -7.5f); cv.FillColor = Color.FromArgb("#A0C0FF"); cv.FillEllipse(8f, -14f, 3f, 3f); cv.FillEllipse(12f, -17f, 4f, 4f); cv.FillEllipse(17f, -21f, 5f, 5f);
                    break;
                case MascotState.Crazy:
                    cv.StrokeColor = Color.FromArgb("#FF80FF"); cv.DrawLine(-5, -7f, -2f, -9f); cv.DrawLine(-2f, -9f, 1f, -7f); cv.DrawLine(1f, -7f, 4f, -9f); break;
                case MascotState.SensorTwiddler:
                    cv.StrokeColor = Color.FromArgb("#00CCBB"); cv.DrawLine(-4, -7.5f, 4, -7.5f); cv.FillColor = Color.FromArgb("#00CCBB").WithAlpha(0.7f); cv.FillEllipse(0.5f, -7f, 3f, 3f); break;
                case MascotState.Engineer:
                    cv.StrokeColor = Color.FromArgb("#4499FF"); cv.DrawLine(-5f, -7.5f, -2f, -7f); cv.DrawLine(-2f, -7f, 2f, -7f); cv.DrawLine(2f, -7f, 5f, -7.5f); break;
                case MascotState.Teacher:
                    cv.StrokeColor = Color.FromArgb("#9B6DFF"); cv.DrawLine(-5f, -8f, -2f, -6f); cv.DrawLine(-2f, -6f, 2f, -6f); cv.DrawLine(2f, -6f, 5f, -8f); break;
                case MascotState.Debugger:
                    cv.StrokeColor = Color.FromArgb("#FF5C5C"); cv.DrawEllipse(-2.5f, -8f, 5f, 4.5f); break;
                case MascotState.Hot:
                    cv.FillColor = Color.FromArgb("#80300010"); cv.FillEllipse(-3f, -8.5f, 6f, 5f);
                    cv.StrokeColor = Color.FromArgb("#FF7755"); cv.DrawEllipse(-3f, -8.5f, 6f, 5f);
                    cv.FillColor = Color.FromArgb("#FF6080"); cv.FillRoundedRectangle(-1.5f, -5.5f, 3, 2.5f, 1);
                    break;
                case MascotState.Dark:
                    cv.StrokeColor = Color.FromArgb("#FFD27A"); cv.DrawLine(-4, -7, 4, -7);
                    break;
                case MascotState.Firefighter:
                    cv.FillColor = Color.FromArgb("#80300010"); cv.FillEllipse(-3f, -8.5f, 6f, 5f);
                    cv.StrokeColor = Color.FromArgb("#FF4400"); cv.DrawEllipse(-3f, -8.5f, 6f, 5f);
                    break;
                case MascotState.Cold:
                    cv.StrokeColor = Color.FromArgb("#9FD8FF");
                    cv.DrawLine(-4, -7, -2, -8); cv.DrawLine(-2, -8, 0, -7);
                    cv.DrawLine(0, -7, 2, -8); cv.DrawLine(2, -8, 4, -7);
                    break;
                case MascotState.Humid:
                    cv.StrokeColor = Color.FromArgb("#7FE6FF");
                    cv.DrawLine(-4, -6.5f, 0, -7.5f);
                    cv.DrawLine(0, -7.5f, 4, -6.5f);
                    break;
                case MascotState.Noisy:
                    if (_buzzerLoud)
                    {
                        cv.StrokeColor = Color.FromArgb("#FF5C5C");
                        cv.DrawLine(-4, -6.5f, 4, -6.5f);
                        cv.DrawLine(-3, -7.5f, -3, -5.5f); cv.DrawLine(0, -7.5f, 0, -5.5f); cv.DrawLine(3, -7.5f, 3, -5.5f);
                    }
                    else
                    {
                        cv.FillColor = Color.FromArgb("#80300010"); cv.FillEllipse(-3f, -8.5f, 6f, 5f);
                        cv.StrokeColor = Color.FromArgb("#7FE6FF"); cv.DrawEllipse(-3f, -8.5f, 6f, 5f);
                    }
                    break;
                case MascotState.Mimic:
                    cv.StrokeColor = Color.FromArgb("#4499FF");
                    cv.DrawLine(-3, -7, 3, -7);
                    break;
                case MascotState.Reading:
                    cv.FillColor = Color.FromArgb("#80300010"); cv.FillEllipse(-2.5f, -8.5f, 5f, 4.5f);
                    cv.StrokeColor = Color.FromArgb("#9B6DFF"); cv.DrawEllipse(-2.5f, -8.5f, 5f, 4.5f);
                    break;
            }
        }
        /// <summary>
        /// The steam's x is negated when flipped, which cancels the mirror so puffs stay on the
        /// same side in the world. Puffs grow from 3 to 8 units and fade as their life runs out,
        /// and fed-up steam is grey and fainter.
        /// </summary>
        private void DrawSteam(ICanvas cv, bool flipped)
        {
            bool oil = State == MascotState.FedUp;
            foreach (var s in _steam)
            {
                float t = s.dx, dy = s.y, life = s.life, max = s.maxLife;
                float lifeT = life / max;
                float alpha = lifeT * 0.75f;
                float r = 3f + (1f - lifeT) * 5f;
                float sx = flipped ? -t : t;
                var clr = oil
                    ? Color.FromArgb("#7080A0").WithAlpha(alpha * 0.6f)
                    : Color.FromArgb("#FF6622").WithAlpha(alpha);
                cv.FillColor = clr;
                cv.FillEllipse(sx - r, dy - r, r * 2, r * 2);
            }
        }
        /// <summary>
        /// Spray drops follow the mirror so they stay at the nozzle. All other particles negate x,
        /// which keeps them fixed in the world. Alpha stays full until less than 0.7 s of life
        /// remains.
        /// </summary>
        private void DrawReactionParticles(ICanvas cv, bool flipped)
        {
            if (_reactParticles.Count == 0) return;
            bool fire = State == MascotState.Firefighter;
            bool ice = State == MascotState.Cold;
            bool dew = State == MascotState.Humid;
            bool music = State == MascotState.Noisy;
            foreach (var p in _reactParticles)
            {
                float ppx = p.dx, ppy = p.dy, life = p.life;
                float a = Math.Clamp(life / 0.7f, 0f, 1f);
                float sx = fire ? ppx : (flipped ? -ppx : ppx);
                if (music)
                {
                    cv.FontColor = (_buzzerLoud ? Color.FromArgb("#FF5C5C") : Color.FromArgb("#7FE6FF")).WithAlpha(a);
                    cv.FontSize = 9f;
                    // Alternates between two note glyphs by the parity of the particle's scaled x,
                    // so neighbouring notes differ.
                    cv.DrawString(((int)(ppx * 7) & 1) == 0 ? "♪" : "♫", sx - 5, ppy - 6, 10, 12, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center, Microsoft.Maui.Graphics.TextFlow.ClipBounds, 0f);
                }
                else if (fire)
                {
                    // A spray drop grows as it fades, from about 3.1 at its 0.55 s spawn to 5.3 at
                    // the end.
                    float r = 2.5f + (0.7f - life) * 4f;
                    cv.FillColor = Colors.White.WithAlpha(a * 0.85f);
                    cv.FillEllipse(sx - r, ppy - r, r * 2, r * 2);
                    cv.FillColor = Color.FromArgb("#CFE8FF").WithAlpha(a * 0.5f);
                    cv.FillEllipse(sx - r * 0.5f, ppy - r * 0.5f, r, r);
                }
                else if (ice)
                {
                    float r = 2f + (1f - Math.Clamp(life, 0f, 1f)) * 4f;
                    cv.FillColor = Colors.White.WithAlpha(a * 0.45f);
                    cv.FillEllipse(sx - r, ppy - r, r * 2, r * 2);
                }
                else if (dew)
                {
                    cv.FillColor = Color.FromArgb("#7FE6FF").WithAlpha(a * 0.7f);
                    cv.FillEllipse(sx - 1.4f, ppy - 2f, 2.8f, 4f);
                }
                else
                {
                    cv.FillColor = Color.FromArgb("#5BC8FF").WithAlpha(a * 0.9f);
                    cv.FillEllipse(sx - 1.6f, ppy - 2.2f, 3.2f, 4.4f);
                    cv.FillColor = Colors.White.WithAlpha(a * 0.6f);
                    cv.FillEllipse(sx - 0.6f, ppy - 1.6f, 1.2f, 1.6f);
                }
            }
        }
        private void DrawHearts(ICanvas cv, bool flipped)
        {
            foreach (var h in _hearts)
            {
                // The heart's life, clamped to [0, 1], is its alpha, and x is un-mirrored as for
                // steam.
                float t = h.x; float alpha = Math.Clamp(h.vy, 0, 1); float dxH = flipped ? -t : t;
                cv.FontColor = Color.FromArgb("#FF6090").WithAlpha(alpha);
                cv.FontSize = 8f;
                cv.DrawString("♥", dxH - 5f, h.baseY - 5f, 10f, 10f, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0f);
            }
        }
        /// <summary>
        /// Draws a 10-unit arrow 46 units above the robot, pointing toward the ultrasonic sensor,
        /// with arrowhead strokes turned ±2.4 rad (about 137°) back from the shaft.
        /// </summary>
        private void DrawPushArrow(ICanvas cv)
        {
            if (_angryUltrasonic == null) return;
            float robotCx = X, robotCy = Y;
            float dx = (_angryUltrasonic.X + _angryUltrasonic.W / 2f) - robotCx;
            float dy = (_angryUltrasonic.Y + _angryUltrasonic.H / 2f) - robotCy;
            float len = MathF.Sqrt(dx * dx + dy * dy) + 0.001f;
            float nx = dx / len * 10f, ny = dy / len * 10f;
            cv.StrokeColor = Color.FromArgb("#FF4400");
            cv.StrokeSize = 2f;
            cv.DrawLine(0f, -46f, nx, -46f + ny);
            float angle = MathF.Atan2(ny, nx);
            float a1 = angle + 2.4f, a2 = angle - 2.4f;
            cv.DrawLine(nx, -46f + ny, nx + MathF.Cos(a1) * 5f, -46f + ny + MathF.Sin(a1) * 5f);
            cv.DrawLine(nx, -46f + ny, nx + MathF.Cos(a2) * 5f, -46f + ny + MathF.Sin(a2) * 5f);
        }
        /// <summary>
        /// The glow around the button, in world coordinates, peaks mid-push (sin(π·progress)) and
        /// widens with progress. After 0.75 progress, once the press has fired, a rayed icon rises
        /// above the button.
        /// </summary>
        private void DrawPressEffect(ICanvas cv)
        {
            if (_pressTarget == null) return;
            float cx = _pressTarget.X + _pressTarget.W / 2f, cy = _pressTarget.Y + _pressTarget.H / 2f;
            float flash = MathF.Sin(_pressProgress * MathF.PI);
            float r1 = 12f + 10f * _pressProgress;
            cv.FillColor = Color.FromArgb("#FF8800").WithAlpha(flash * 0.3f);
            cv.FillEllipse(cx - r1, cy - r1, r1 * 2, r1 * 2);
            float r2 = 6f + 5f * _pressProgress;
            cv.FillColor = Color.FromArgb("#FFD740").WithAlpha(flash * 0.55f);
            cv.FillEllipse(cx - r2, cy - r2, r2 * 2, r2 * 2);
            foreach (var s in _sparks)
            {
                float sx = s.dx, sy = s.dy, life = s.life;
                float a = Math.Clamp(life, 0, 1);
                float sr = 2f + (1f - life) * 3f;
                cv.FillColor = Color.FromArgb("#FFD740").WithAlpha(a * 0.85f);
                cv.FillEllipse(cx + sx - sr, cy + sy - sr, sr * 2, sr * 2);
            }
            if (_pressProgress > 0.75f && _pressFired)
            {
                float lp = (_pressProgress - 0.75f) / 0.25f;
                float lx = cx, ly = cy - 32f - lp * 8f;
                cv.StrokeColor = Color.FromArgb("#FFD740").WithAlpha(lp * 0.9f);
                cv.StrokeSize = 2f;
                for (int i = 0; i < 8; i++)
                {
                    // Eight rays, one every 45°.
                    float angle = i * MathF.PI / 4f;
                    float r = 6f, len = 12f + 5f * lp;
                    cv.DrawLine(lx + MathF.Cos(angle) * r, ly + MathF.Sin(angle) * r,
                                lx + MathF.Cos(angle) * len, ly + MathF.Sin(angle) * len);
                }
                cv.FillColor = Color.FromArgb("#FFD740").WithAlpha(lp * 0.95f);
                cv.FillRoundedRectangle(lx - 2.5f, ly - 10f, 5, 9, 1.5f);
                cv.FillEllipse(lx - 2f, ly + 1f, 4, 4);
            }
        }
        /// <summary>
        /// Each Z is three strokes (top, diagonal, bottom) with half-size 0.55 × the size field. A
        /// size of 10, for example, gives 5.5. Alpha follows the remaining life, capped at 0.9.
        /// </summary>
        private void DrawZzz(ICanvas cv)
        {
            foreach (var (dx, dy, baseY, life) in _zzzList)
            {
                float alpha = Math.Clamp(life * 0.55f, 0f, 0.9f);
                float sz = baseY * 0.55f;
                cv.StrokeColor = Color.FromArgb("#88CCFF").WithAlpha(alpha);
                cv.StrokeSize = Math.Max(0.8f, baseY * 0.13f);
                cv.DrawLine(dx - sz, dy - sz, dx + sz, dy - sz);
                cv.DrawLine(dx + sz, dy - sz, dx - sz, dy + sz);
                cv.DrawLine(dx - sz, dy + sz, dx + sz, dy + sz);
            }
        }
        private void DrawElectricSparks(ICanvas cv)
        {

            // A brief halo flashes while between 1.2 and 0.9 s of the shock effect remain, fading
            // out over that window.
            if (_shockEffectTimer > 0.9f && _shockEffectTimer <= 1.2f)
            {
                float flash = (_shockEffectTimer - 0.9f) / 0.3f;
                cv.FillColor = Color.FromArgb("#AAFFFF").WithAlpha(flash * 0.35f);
                cv.FillEllipse(X - 32f, Y - 55f, 64f, 88f);
            }

            // Each spark is a three-segment zigzag pointing outward along its spawn angle. The
            // random jitter is drawn anew on every frame, so the arcs flicker even though their
            // positions are fixed.
            foreach (var (dx, dy, baseAngle, life) in _electricSparks)
            {
                float alpha = Math.Clamp(life * 5f, 0f, 1f);
                float cx = X + dx, cy = Y + dy;
                float arcLen = 9f + (float)(_rng.NextDouble() * 9);
                float ca = MathF.Cos(baseAngle), sa = MathF.Sin(baseAngle);
                float seg = arcLen / 3f;
                float j1 = (float)(_rng.NextDouble() * 7 - 3.5);
                float j2 = (float)(_rng.NextDouble() * 7 - 3.5);
                float p0x = cx, p0y = cy;
                float p1x = cx + ca * seg + (-sa) * j1, p1y = cy + sa * seg + ca * j1;
                float p2x = cx + ca * seg * 2f + (-sa) * j2, p2y = cy + sa * seg * 2f + ca * j2;
                float p3x = cx + ca * arcLen, p3y = cy + sa * arcLen;
                cv.StrokeColor = Color.FromArgb("#00FFFF").WithAlpha(alpha * 0.9f);
                cv.StrokeSize = 1.8f;
                cv.DrawLine(p0x, p0y, p1x, p1y);
                cv.DrawLine(p1x, p1y, p2x, p2y);
                cv.DrawLine(p2x, p2y, p3x, p3y);
                cv.FillColor = Colors.White.WithAlpha(alpha * 0.75f);
                cv.FillEllipse(p3x - 2.5f, p3y - 2.5f, 5f, 5f);
            }
        }
        private void DrawConfetti(ICanvas cv)
        {
            var cColors = new[]
            {
                Color.FromArgb("#FF4444"), Color.FromArgb("#FFD700"),
                Color.FromArgb("#44EE44"), Color.FromArgb("#4488FF"),
                Color.FromArgb("#FF44FF"), Color.FromArgb("#FF8844"),
            };
            foreach (var (wx, wy, _, _, life, shape) in _confetti)
            {
                float alpha = Math.Clamp(life, 0f, 1f);
                // The shape index picks one of six colours. Even indices draw a rectangle and odd
                // ones a circle.
                cv.FillColor = cColors[shape % cColors.Length].WithAlpha(alpha * 0.92f);
                if (shape % 2 == 0)
                    cv.FillRoundedRectangle(wx - 3, wy - 2, 6, 4, 1);
                else
                    cv.FillEllipse(wx - 2.5f, wy - 2.5f, 5, 5);
            }
        }

        /// <summary>
        /// Drawn in world coordinates 58 px left of the robot. The lid is hinged at the bag's
        /// top-right corner and rotates up to 75°.
        /// </summary>
        private void DrawToolbag(ICanvas cv)
        {
            float bx = X - 58f, by = Y + 12f;

            cv.FillColor = Color.FromArgb("#22000000");
            cv.FillEllipse(bx - 2, by + 22f, 36, 9);

            cv.FillColor = Color.FromArgb("#7A5200");
            cv.FillRoundedRectangle(bx + 9, by - 7, 14, 7, 3);
            cv.StrokeColor = Color.FromArgb("#4A3200");
            cv.StrokeSize = 0.8f;
            cv.DrawRoundedRectangle(bx + 9, by - 7, 14, 7, 3);

            cv.FillColor = Color.FromArgb("#8B6200");
            cv.FillRoundedRectangle(bx, by, 32, 24, 4);
            cv.StrokeColor = Color.FromArgb("#5A4000");
            cv.StrokeSize = 1.2f;
            cv.DrawRoundedRectangle(bx, by, 32, 24, 4);
            cv.StrokeColor = Color.FromArgb("#4A3200");
            cv.StrokeSize = 1f;
            cv.DrawLine(bx, by + 10, bx + 32, by + 10);
            cv.FillColor = Color.FromArgb("#CC9900");
            cv.FillRoundedRectangle(bx + 11, by + 7, 10f, 6, 2f);

            cv.SaveState();
            cv.Translate(bx + 32f, by);
            float lidAngle = -_bagOpen * 75f;
            cv.Rotate(lidAngle);
            cv.FillColor = Color.FromArgb("#A07800");
            cv.FillRoundedRectangle(-32f, 0f, 32f, 10f, 3f);
            cv.StrokeColor = Color.FromArgb("#5A4000");
            cv.StrokeSize = 1f;
            cv.DrawRoundedRectangle(-32f, 0f, 32f, 10f, 3f);
            cv.RestoreState();

            if (_bagOpen > 0.5f && !_toolOut)
            {
                // The tool peeks out as the lid passes half open, rising 10 px by full open, until
                // it is taken into the hand.
                float toolLift = (_bagOpen - 0.5f) / 0.5f * 10f;
                cv.FillColor = Color.FromArgb("#CC8800");
                cv.FillRoundedRectangle(bx + 8, by - toolLift, 9, 6, 2);
                cv.StrokeColor = Color.FromArgb("#BBBBBB");
                cv.StrokeSize = 1.5f;
                cv.DrawLine(bx + 17, by - toolLift + 3, bx + 26, by - toolLift + 3);
            }
        }
        private void DrawGhostWire(ICanvas cv)
        {
            if (_ghostAlpha <= 0f) return;

            // The ghost pulses quickly on the phase timer while it fades.
            float pulse = 0.6f + 0.4f * MathF.Sin(_engPhaseTimer * 28f);
            cv.StrokeColor = Color.FromArgb("#FF2200").WithAlpha(_ghostAlpha * pulse);
            cv.StrokeSize = 3f;
            cv.DrawLine(_ghostWireA.X, _ghostWireA.Y, _ghostWireB.X, _ghostWireB.Y);

            float lx = (_ghostWireA.X + _ghostWireB.X) / 2f;
            float ly = (_ghostWireA.Y + _ghostWireB.Y) / 2f;
            cv.FillColor = Color.FromArgb("#FF8800").WithAlpha(_ghostAlpha * 0.8f);
            cv.FillEllipse(lx - 6f, ly - 6f, 12f, 12f);
            cv.FillColor = Colors.White.WithAlpha(_ghostAlpha * 0.5f);
            cv.FillEllipse(lx - 3f, ly - 3f, 6f, 6f);
        }
        /// <summary>
        /// A flattened glow at the knob peaks mid-turn, with knob sparks drawn around it in world
        /// coordinates.
        /// </summary>
        private void DrawTwiddleEffect(ICanvas cv)
        {
            if (_sensorTarget == null) return;
            float tx = _sensorTarget.X + _sensorTarget.W / 2f;
            float ty = _sensorTarget.Y + _sensorTarget.H * 0.82f;
            float flash = MathF.Sin(_sensorProgress * MathF.PI);
            float r1 = 10f + 8f * _sensorProgress;
            cv.FillColor = Color.FromArgb("#00CCBB").WithAlpha(flash * 0.22f);
            cv.FillEllipse(tx - r1, ty - r1 * 0.5f, r1 * 2, r1);
            foreach (var (stx, sty, life) in _twiddleSparks)
            {
                float a = Math.Clamp(life, 0f, 1f);
                float r = 1.5f + (1f - life) * 2.5f;
                cv.FillColor = Color.FromArgb("#00FFEE").WithAlpha(a * 0.85f);
                cv.FillEllipse(tx + stx - r, ty + sty - r, r * 2, r * 2);
            }
        }
        /// <summary>
        /// Stores the text, with null stored as an empty string.
        /// </summary>
        public void SetSpeechText(string text) { _currentSpeech = text ?? ""; }
        private string _currentSpeech = "";
        /// <summary>
        /// Draws a 190×46 bubble centred above the same anchor as SpeechAnchorWorld, with a tail
        /// from its bottom edge to the anchor. For example, with Y = 200 and no settling the anchor
        /// is at 135, the box spans 75 to 121, and the tail scales UnitTail by (22, 14).
        /// </summary>
        private void DrawSpeechBubbleShape(ICanvas cv)
        {
            var accentColor = State == MascotState.FedUp ? Color.FromArgb("#8090B0") : Color.FromArgb("#FF8800");
            var bubbleBg = Color.FromArgb("#EE161B2E");
            float bubbleCx = X;
            float bubbleCy = Y + _fedUpSitProgress * 14f - 65f;
            float bx = bubbleCx - 95;
            float by = bubbleCy - 14f - 46f;
            cv.FillColor = accentColor.WithAlpha(0.15f);
            cv.FillRoundedRectangle(bx - 6, by - 6, 202, 58, 16);
            cv.FillColor = bubbleBg;
            cv.FillRoundedRectangle(bx, by, 190, 46, 10);
            cv.StrokeColor = accentColor;
            cv.StrokeSize = 2f;
            cv.DrawRoundedRectangle(bx, by, 190, 46, 10);
            float tailX = bubbleCx, tipY = bubbleCy;
            float tailLeft = tailX - 11, tailRight = tailX + 11;
            float baseY = by + 46;
            cv.FillColor = bubbleBg;
            cv.SaveState();
            cv.Translate(tailX, baseY);
            cv.Scale(22f, tipY - baseY);
            cv.FillPath(UnitTail);
            cv.RestoreState();
            cv.StrokeColor = accentColor;
            cv.StrokeSize = 2f;
            cv.DrawLine(tailLeft, baseY, tailX, tipY);
            cv.DrawLine(tailRight, baseY, tailX, tipY);
        }

        /// <summary>
        /// Three stars spaced 120° apart circle above the head at 2.2× the orbit angle, on an
        /// ellipse squashed to 0.55 height. Faster motors make them larger and brighter, and
        /// without a motor 0.5 is used.
        /// </summary>
        private void DrawDizzyStars(ICanvas cv)
        {
            float spd = _dizzyMotor?.Model.SpeedPercent / 100f ?? 0.5f;
            float orbitR = 20f;
            float baseY = -22f;
            float pulse = 0.6f + 0.4f * MathF.Sin(_stateTimer * 9f);
            for (int s = 0; s < 3; s++)
            {
                float angle = _dizzyOrbitAngle * 2.2f + s * (MathF.PI * 2f / 3f);
                float ox = MathF.Cos(angle) * orbitR;
                float oy = baseY + MathF.Sin(angle) * orbitR * 0.55f;
                float sz = 2.5f + spd * 2f;
                float alpha = pulse * (0.7f + spd * 0.3f);
                cv.StrokeColor = Color.FromArgb("#FFCC00").WithAlpha(alpha);
                cv.StrokeSize = 1.6f;
                cv.DrawLine(ox - sz, oy - sz, ox + sz, oy + sz);
                cv.DrawLine(ox + sz, oy - sz, ox - sz, oy + sz);
            }
        }
        /// <summary>
        /// A pulsing outline 9 px outside the component, with a dot at each corner.
        /// </summary>
        private void DrawTeachHighlight(ICanvas cv)
        {
            if (_teachTarget == null) return;
            float cx = _teachTarget.X + _teachTarget.W / 2f;
            float cy = _teachTarget.Y + _teachTarget.H / 2f;
            float hw = _teachTarget.W / 2f + 9f, hh = _teachTarget.H / 2f + 9f;
            float pulse = 0.5f + 0.5f * MathF.Sin(_teachPointer);
            cv.StrokeColor = Color.FromArgb("#9B6DFF").WithAlpha(0.35f + pulse * 0.4f);
            cv.StrokeSize = 2.2f;
            cv.DrawRoundedRectangle(cx - hw, cy - hh, hw * 2, hh * 2, 8f);

            float len = 2f + pulse * 1.5f;
            cv.FillColor = Color.FromArgb("#C9A8FF").WithAlpha(0.5f + pulse * 0.4f);
            cv.FillEllipse(cx - hw - len / 2, cy - hh - len / 2, len, len);
            cv.FillEllipse(cx + hw - len / 2, cy - hh - len / 2, len, len);
            cv.FillEllipse(cx - hw - len / 2, cy + hh - len / 2, len, len);
            cv.FillEllipse(cx + hw - len / 2, cy + hh - len / 2, len, len);
        }
        /// <summary>
        /// Red outline and cross for errors, orange outline and warning sign otherwise, with the
        /// icon just above the outline.
        /// </summary>
        private void DrawDebugHighlight(ICanvas cv, DebugIssue issue)
        {
            float cx = issue.Target.X + issue.Target.W / 2f;
            float cy = issue.Target.Y + issue.Target.H / 2f;
            float hw = issue.Target.W / 2f + 10f, hh = issue.Target.H / 2f + 10f;
            float pulse = 0.5f + 0.5f * MathF.Sin(_dbgPointer);
            var c = issue.IsError ? Color.FromArgb("#FF5C5C") : Color.FromArgb("#FFAA33");
            cv.StrokeColor = c.WithAlpha(0.4f + pulse * 0.45f);
            cv.StrokeSize = 2.4f;
            cv.DrawRoundedRectangle(cx - hw, cy - hh, hw * 2, hh * 2, 8f);

            cv.FontColor = c;
            cv.FontSize = 13f + pulse * 2;
            cv.DrawString(issue.IsError ? "❌" : "⚠️", cx - 10, cy - hh - 20, 20, 16, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0f);
        }

        /// <summary>
        /// One accent colour per state. It tints the antenna, outlines, visor text and many arms.
        /// ButtonPresser turns redder from the third press.
        /// </summary>
        private Color StateAccent() => State switch
        {
            MascotState.Happy => Color.FromArgb("#44EE44"),
            MascotState.Scared => Color.FromArgb("#FFAA00"),
            MascotState.Anticipating => Color.FromArgb("#60AAFF"),
            MascotState.Criminal => Color.FromArgb("#FF3030"),
            MascotState.Loving => Color.FromArgb("#FF70A0"),
            MascotState.Crazy => Color.FromArgb("#EE44EE"),
            MascotState.Angry => Color.FromArgb("#FF4400"),
            MascotState.ButtonPresser => _totalPressCount >= 3 ? Color.FromArgb("#FF2200") : Color.FromArgb("#FF8800"),
            MascotState.FedUp => Color.FromArgb("#8090B0"),
            MascotState.Celebrating => Color.FromArgb("#FFD700"),
            MascotState.Sleeping => Color.FromArgb("#88CCFF"),
            MascotState.SensorTwiddler => Color.FromArgb("#00CCBB"),
            MascotState.Engineer => Color.FromArgb("#4499FF"),
            MascotState.DizzyObserver => Color.FromArgb("#FFCC00"),
            MascotState.Teacher => Color.FromArgb("#9B6DFF"),
            MascotState.Debugger => Color.FromArgb("#FF5C5C"),
            MascotState.Hot => Color.FromArgb("#FF7755"),
            MascotState.Dark => Color.FromArgb("#FFC24A"),
            MascotState.Firefighter => Color.FromArgb("#FF3300"),
            MascotState.Cold => Color.FromArgb("#9FD8FF"),
            MascotState.Humid => Color.FromArgb("#7FE6FF"),
            MascotState.Noisy => Color.FromArgb("#FF5C5C"),
            MascotState.Mimic => Color.FromArgb("#4499FF"),
            MascotState.Reading => Color.FromArgb("#9B6DFF"),
            _ => Color.FromArgb("#44EE44"),
        };
        /// <summary>
        /// Movement area in world coordinates. ApplyBounds keeps the centre 20 px inside it, and
        /// Loving circles its centre, which is (400, 400) with these defaults.
        /// </summary>
        public float BoundsLeft { get; set; } = -400f;
        public float BoundsTop { get; set; } = -400f;
        public float BoundsRight { get; set; } = 1200f;
        public float BoundsBottom { get; set; } = 1200f;
    }
}
