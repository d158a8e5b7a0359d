/*
 * Turns a body into one JSON object with four keys: each body part, each mounted component and
 * each open slot becomes its own object of id or role, position, size, rotation and colour, and
 * the kit value is added as it stands.
 */
using System.Text.Json.Nodes;
using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

/// <summary>Serializes a body (parts + mounted components) plus its current
/// empty "ghost" slots into the scene spec the hero-card renders.</summary>
public static class HeroScene
{
    public static JsonObject ToSpec(ProjectStructure body)
    {
        // Parts keep the order of body.Parts and pass their colour on as a hex string.
        var parts = new JsonArray();
        foreach (var p in body.Parts)
            parts.Add(new JsonObject
            {
                ["id"] = p.Id,
                ["type"] = p.Type.ToString(),
                ["role"] = p.Role,
                ["variant"] = p.Variant,
                ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z,
                ["w"] = p.W, ["d"] = p.D, ["h"] = p.H,
                ["rot"] = p.RotZ, ["tilt"] = p.TiltX, ["turn"] = p.TurnY,
                ["color"] = p.ColorHex,
            });
        // Each component's "wired" entry is a three-item array of power, ground and signal, in
        // that order.
        var comps = new JsonArray();
        foreach (var c in body.Components)
            comps.Add(new JsonObject
            {
                ["id"] = c.Id,
                ["type"] = c.Type.ToString(),
                ["x"] = c.X, ["y"] = c.Y, ["z"] = c.Z,
                ["rot"] = c.Rot, ["yaw"] = c.Yaw, ["pitch"] = c.Pitch,
                ["scale"] = c.Scale, ["sx"] = c.SclX, ["sy"] = c.SclY, ["sz"] = c.SclZ,
                ["wired"] = new JsonArray(c.WiredPower, c.WiredGround, c.WiredSignal),
            });
        var ghosts = new JsonArray();
        // Ghost slots carry no id, only the slot's type and role.
        foreach (var g in BuddyTemplates.EmptySlots(body, null))
            ghosts.Add(new JsonObject
            {
                ["type"] = g.Type.ToString(),
                ["role"] = g.Role,
                ["x"] = g.X, ["y"] = g.Y, ["z"] = g.Z,
                ["w"] = g.W, ["d"] = g.D, ["h"] = g.H,
                ["rot"] = g.RotZ, ["tilt"] = g.TiltX, ["turn"] = g.TurnY,
                ["color"] = g.ColorHex,
            });
        // When the body has no parts, components or slots, the arrays are still present, just
        // empty.
        return new JsonObject { ["parts"] = parts, ["comps"] = comps, ["ghosts"] = ghosts, ["kit"] = body.Kit };
    }
}
