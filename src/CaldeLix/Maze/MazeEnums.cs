/*
 * Maze enumerations for compass directions, follow outcomes and relative moves.
 */
namespace CylaRex.CaldeLix.Maze;

public enum Dir { N, E, S, W }

public enum FollowOutcome { Moved, ReachedGoal, Loop, Bumped }

public enum Move { L, F, R, B }
