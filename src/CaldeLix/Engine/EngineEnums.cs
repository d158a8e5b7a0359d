/*
 * Enumerations for the driving engine, each numbered from zero by position.
 */
namespace CylaRex.CaldeLix.Engine;

/// <summary>
/// ThinkRobot.Step moves at full forward speed only on Forward; Left and Right turn and move at the
/// slower turn speed.
/// </summary>
public enum DriveAction { Left, Forward, Right }

public enum LineAction { Forward, TurnLeft, TurnRight, Stop }

public enum LineRunState { Running, Lap, LeftTrack, Stuck, TimeUp }

public enum Sign { Right, Left, Stop }

public enum TwiddleNext { KeepAndGrowStep, TryOtherWay, ShrinkStepMoveOn }
