/*
 * One labelled training example, pairing obstacle distances in cm with the drive action chosen for
 * them; DecisionTree learns from lists of these.
 */
using System;

namespace CylaRex.CaldeLix.Engine;

/// <summary>
/// Cm must hold at least three readings, because DecisionTree reads indices 0 to 2 as left, mid and
/// right.
/// </summary>
public sealed record CorridorExample(double[] Cm, DriveAction Action);
