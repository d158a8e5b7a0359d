namespace CylaRex.CaldeLix.Maze;

/// <summary>
/// Clockwise from north, so the next value is a right turn and two apart is opposite.
/// </summary>
public enum Dir { N, E, S, W }

public enum FloodEvent { Moved, ArrivedGoal, ArrivedStart, NoPath, Idle }

/// <summary>
/// The flood run goes to the goal then back to start; Done and NoPath end it.
/// </summary>
public enum FloodPhase { ToGoal, ToStart, Done, NoPath }

public enum FollowOutcome { Moved, ReachedGoal, Loop, Bumped }

/// <summary>
/// Left, forward, right, back, relative to the current heading.
/// </summary>
public enum Move { L, F, R, B }
