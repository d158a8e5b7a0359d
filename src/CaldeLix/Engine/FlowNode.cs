using System;

namespace CylaRex.CaldeLix.Engine;

/// <summary>عقدة واحدة في مسار تنفيذ القاعدة (للـ GraphicsView).</summary>
public sealed record FlowNode(int Id, int Parent, bool YesBranch, int Depth, double X,
                              bool IsLeaf, int Sensor, int Cm, DriveAction Action, int Count);
