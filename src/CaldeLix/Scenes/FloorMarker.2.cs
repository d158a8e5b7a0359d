using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Scenes;

// One floor marking in the wall scene: the distance it sits at, whether the robot stopped
// there, and whether that was wrong.
public readonly record struct FloorMarker(int Distance, bool Stop, bool Wrong);
