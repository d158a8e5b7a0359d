/*
 * Declares an immutable value record holding a distance plus stop and wrong flags.
 */
using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix.Engine;
using Application = Microsoft.Maui.Controls.Application;

namespace CylaRex.CaldeLix.Scenes;

public readonly record struct FloorMarker(int Distance, bool Stop, bool Wrong);
