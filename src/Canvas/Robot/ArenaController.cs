/*
 * Holds the loaded arena, robot config and robot state, and hands them to one ArenaDrawable and
 * one CanvasTransform, raising Invalidated when a redraw is needed. LoadArena has to run first: it
 * builds a fresh state at the arena's start pose and points the drawable at it. ResetRobot and
 * AutoFit do nothing until then. UpdateRobotPosition and MarkGoalReached only copy values into the
 * drawable before asking for a redraw.
 */
using CylaRex.Models.Robot;

namespace CylaRex.Canvas.Robot
{
    /// <summary>
    /// Coordinates Arena data, Robot physics state, Transform, and the Drawable.
    /// </summary>
    public class ArenaController
    {
        private Arena _arena = null!;
        private RobotState _robotState = null!;
        private RobotConfig _config = null!;

        public ArenaDrawable Drawable { get; } = new();
        public CanvasTransform Transform { get; } = new();

        public RobotState RobotState => _robotState;
        public Arena Arena => _arena;
        public RobotConfig Config => _config;

        public event Action? Invalidated;

        public void LoadArena(Arena arena, RobotConfig config)
        {
            _arena = arena;
            _config = config;
            // Each load creates a new RobotState, and SyncDrawable then points the drawable at it
            // so the drawable stops drawing the previous robot.
            _robotState = new RobotState();
            _robotState.Reset(arena.StartX, arena.StartY, arena.StartHeadingRad);
            Drawable.GoalReached = false;
            Drawable.ElapsedSeconds = 0;
            Drawable.StatusText = "";
            SyncDrawable();
        }

        public void ResetRobot()
        {
            // The fields stay null until LoadArena runs, so a reset before loading does nothing.
            if (_arena == null || _robotState == null) return;
            _robotState.Reset(_arena.StartX, _arena.StartY, _arena.StartHeadingRad);
            Drawable.GoalReached = false;
            Drawable.ElapsedSeconds = 0;
            Drawable.StatusText = "";
            // The same RobotState object is reset in place, which the drawable already references,
            // so a redraw is enough without SyncDrawable.
            Invalidate();
        }

        public void UpdateRobotPosition()
        {
            Drawable.ElapsedSeconds = _robotState?.ElapsedSeconds ?? 0;
            Invalidate();
        }

        /// <summary>
        /// Auto-fits the arena to the given viewport dimensions.
        /// </summary>
        public void AutoFit(float viewWidth, float viewHeight)
        {
            // The arena is scaled to fit inside 40 px padding and centred. A 800x600 view with a
            // 200x100 arena gives scaleX 3.6 and scaleY 5.2, so the scale is 3.6 and the offset is
            // (40, 120). No Invalidated event is raised here.
            if (_arena == null || viewWidth <= 0 || viewHeight <= 0) return;

            float padding = 40f;
            float scaleX = (viewWidth - padding * 2) / _arena.Width;
            float scaleY = (viewHeight - padding * 2) / _arena.Height;
            float fitScale = MathF.Min(scaleX, scaleY);

            float cx = (viewWidth - _arena.Width * fitScale) / 2;
            float cy = (viewHeight - _arena.Height * fitScale) / 2;

            Transform.Set(cx, cy, fitScale);
        }

        public void MarkGoalReached()
        {
            Drawable.GoalReached = true;
            Drawable.StatusText = "GOAL!";
            Invalidate();
        }

        private void SyncDrawable()
        {
            Drawable.Arena = _arena;
            Drawable.Robot = _robotState;
            Drawable.Config = _config;
            Drawable.Transform = Transform;
            Invalidate();
        }

        private void Invalidate()
        {
            Invalidated?.Invoke();
        }
    }
}
