using System.Text.Json.Serialization;

namespace CylaRex.Models.Structures;

public static class MountTypes
{
    /// <summary>
    /// Sensor and actuator kinds are chosen by their numeric enum values, so reordering MountType
    /// changes these results; Motor is an actuator whatever its value.
    /// </summary>
    public static bool IsSensor(MountType t) =>
        (int)t is >= 0 and <= 1 or >= 8 and <= 10;

    public static bool IsActuator(MountType t) =>
        (int)t is >= 2 and <= 7 || t == MountType.Motor;
}

// ProjectStructure — the structure-builder project: structural parts
// (walls/boxes/doors) plus sensors or actuators mounted on them.
public class ProjectStructure
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = "مشروعي";

    /// <summary>Every placed part.</summary>
    public List<StructurePart> Parts { get; set; } = [];

    /// <summary>Every placed sensor/actuator, with electrical wiring.</summary>
    public List<MountedComponent> Components { get; set; } = [];

    /// <summary>Mounting kit the builder was launched from.</summary>
    public string? Kit { get; set; }

    /// <summary>Deep copy with a fresh project id.</summary>
    public ProjectStructure Clone() => new()
    {
        Id = System.Guid.NewGuid().ToString(),
        Name = Name,
        Kit = Kit,
        Parts = Parts.Select(p => new StructurePart
        {
            Id = p.Id, Type = p.Type, X = p.X, Y = p.Y, Z = p.Z,
            W = p.W, D = p.D, H = p.H, RotZ = p.RotZ,
            ColorHex = p.ColorHex,
            Footprint = p.Footprint?.ToArray(),
            Role = p.Role, Variant = p.Variant,
            TiltX = p.TiltX, TurnY = p.TurnY,
        }).ToList(),
        Components = Components.Select(c => new MountedComponent
        {
            Id = c.Id, Type = c.Type, X = c.X, Y = c.Y, Z = c.Z,
            Rot = c.Rot, Yaw = c.Yaw, Pitch = c.Pitch, Scale = c.Scale,
            SclX = c.SclX, SclY = c.SclY, SclZ = c.SclZ, Pin = c.Pin,
            LinkedPartId = c.LinkedPartId,
            WiredPower = c.WiredPower, WiredGround = c.WiredGround, WiredSignal = c.WiredSignal,
        }).ToList(),
    };

    /// <summary>World footprint (minX, maxX, minY, maxY) and top (maxZ) of all parts.</summary>
    public (float MinX, float MaxX, float MinY, float MaxY, float MaxZ) Bounds()
    {
        // With no parts, a 20×20 area centred on the origin and 10 high is returned, so
        // AddComponent still has a place to put things.
        if (Parts.Count == 0) return (-10, 10, -10, 10, 10);
        var minX = float.MaxValue; var maxX = float.MinValue;
        var minY = float.MaxValue; var maxY = float.MinValue;
        // The top starts at 1, so flat or zero-height parts still give a top of at least 1.
        var maxZ = 1f;
        foreach (var p in Parts)
        {
            minX = MathF.Min(minX, p.X - p.W / 2);
            maxX = MathF.Max(maxX, p.X + p.W / 2);
            minY = MathF.Min(minY, p.Y - p.D / 2);
            maxY = MathF.Max(maxY, p.Y + p.D / 2);
            maxZ = MathF.Max(maxZ, p.Z + p.H);
        }
        return (minX, maxX, minY, maxY, maxZ);
    }

    /// <summary>Next free Arduino pin for a newly added component.</summary>
    public string AssignPin(MountType t)
    {
        // Pins from every component count as used, actuators and sensors alike.
        var used = Components.Select(c => c.Pin).ToHashSet();
        var pool = MountTypes.IsActuator(t)
            ? new[] { "D13", "D8", "D9", "D10", "D11", "D6", "D5", "D3" }
            : new[] { "D2", "D4", "D7", "D12", "A0", "A1", "A2", "A3" };
        foreach (var pin in pool)
            if (!used.Contains(pin)) return pin;
        // Once all eight pins in a pool are taken, D2 is handed out again whatever the component
        // kind, so two components can end up sharing a pin.
        return "D2"; // reuse first pin if pool is full
    }

    public MountedComponent AddComponent(MountType t)
    {
        // A new component sits centred on X, 1.5 in front of the front edge (minY), at half the
        // structure's height, and turned by π.
        var (minX, maxX, minY, _, maxZ) = Bounds();
        var c = new MountedComponent
        {
            Type = t, X = (minX + maxX) / 2, Y = minY - 1.5f,
            Z = maxZ * 0.5f, Rot = MathF.PI,
            Pin = AssignPin(t)
        };
        Components.Add(c);
        return c;
    }

    // ── Alarm tutorial template ───────────
    // An entrance: two side walls and an overhead lintel, a door in the
    // opening, and an alarm box beside it carrying an IR eye and a red LED
    // on its outer face, with a buzzer on top.
    public static ProjectStructure AlarmTemplate()
    {
        // Template pins match the pool order in AssignPin: the IR eye takes D2, first of the
        // sensor pins, and the LED takes D13 and the buzzer D8, the first two actuator pins.
        var p = new ProjectStructure
        {
            Name = "جهاز إنذار المدخل",
            Parts =
            [
                new() { Type = PartType.Wall, X = -8, Y = 0, Z = 0,
                        W = 8, D = 2, H = 30, ColorHex = "#8D9AA8" },
                new() { Type = PartType.Wall, X = 8, Y = 0, Z = 0,
                        W = 8, D = 2, H = 30, ColorHex = "#8D9AA8" },
                new() { Type = PartType.Wall, X = 0, Y = 0, Z = 24,
                        W = 24, D = 2, H = 6, ColorHex = "#7E8B99" },
                new() { Type = PartType.Door, Id = "door", X = 0, Y = 0.3f, Z = 0,
                        W = 7.5f, D = 1.2f, H = 23, ColorHex = "#6E4A2F" },
                new() { Type = PartType.Box, Id = "box", X = 11.5f, Y = -2.5f, Z = 17,
                        W = 6, D = 5, H = 8, ColorHex = "#2A2E36" },
            ],
            Components =
            [
                new() { Type = MountType.IR, X = 11.5f, Y = -5.1f, Z = 20, Pin = "D2", Rot = MathF.PI },
                new() { Type = MountType.Led, X = 11.5f, Y = -5.1f, Z = 23.5f, Pin = "D13", Rot = MathF.PI },
                new() { Type = MountType.Buzzer, X = 11.5f, Y = -2.5f, Z = 25.4f, Pin = "D8" },
            ],
        };
        return p;
    }
}

public class StructurePart
{
    /// <summary>
    /// Ids are the first 8 hex digits of a new Guid, so they are short but not guaranteed unique;
    /// the template sets "door" and "box" itself.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N")[..8];
    public PartType Type { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float W { get; set; } = 6;   // width (X axis)
    public float D { get; set; } = 6;   // depth (Y axis)
    public float H { get; set; } = 6;   // height (Z axis)
    public float RotZ { get; set; }
    public string ColorHex { get; set; } = "#8D9AA8";

    /// <summary>Footprint polygon; null = the rectangular W×D box above.</summary>
    public float[]? Footprint { get; set; }
    /// <summary>Semantic label of the part; null = no role.</summary>
    public string? Role { get; set; }
    /// <summary>Form variant the part is rendered as.</summary>
    public string? Variant { get; set; }
    /// <summary>Rotation about the part's own X/Y axes.</summary>
    public float TiltX { get; set; }
    public float TurnY { get; set; }
}

public class MountedComponent
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N")[..8];
    public MountType Type { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Rot { get; set; }  // yaw radians
    public float Yaw { get; set; }
    public float Pitch { get; set; }
    // Tutorial electron-dot wiring flags.
    public bool WiredPower { get; set; }
    public bool WiredGround { get; set; }
    public bool WiredSignal { get; set; }
    /// <summary>
    /// The tutorial counts a component as wired only when power, ground and signal are all set.
    /// </summary>
    [JsonIgnore] public bool FullyWired => WiredPower && WiredGround && WiredSignal;

    /// <summary>Non-serialized runtime state set by the simulator.</summary>
    [JsonIgnore] public bool Active { get; set; }

    /// <summary>Uniform scale multiplier.</summary>
    public float Scale { get; set; } = 1;

    /// <summary>Per-axis scale multipliers.</summary>
    public float SclX { get; set; } = 1;
    public float SclY { get; set; } = 1;
    public float SclZ { get; set; } = 1;

    public string Pin { get; set; } = "";

    /// <summary>Structure part this component is fixed to; null/empty =
    /// standalone.</summary>
    public string? LinkedPartId { get; set; }
}
