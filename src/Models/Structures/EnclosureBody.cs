namespace CylaRex.Models.Structures;

/// <summary>
/// One body of an enclosure in mm: a box (W×D×H), a cylinder (Dia×H) or a drawn profile
/// (Outline extruded by H). A new body is the project's default MDF box.
/// </summary>
public class EnclosureBody
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    /// <summary>"box", "cylinder" or "profile".</summary>
    public string Kind { get; set; } = "box";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double W { get; set; } = 150;
    public double D { get; set; } = 110;
    public double H { get; set; } = 64;
    public double Dia { get; set; } = 90;
    public string Material { get; set; } = "mdf";
    /// <summary>Filament colour for PLA bodies; null = the material's own.</summary>
    public string? Color { get; set; }
    public double RotX { get; set; }
    public double RotY { get; set; }
    public double RotZ { get; set; }
    /// <summary>Profile points [x, y]; null for boxes and cylinders.</summary>
    public List<double[]>? Outline { get; set; }
    /// <summary>Shapes the body is drawn as (a hero's figure); null = plain body.</summary>
    public List<FigurePiece>? Figure { get; set; }
}

/// <summary>One shape of a body's figure, placed relative to the body.</summary>
public class FigurePiece
{
    public string? Role { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public double D { get; set; }
    public string? Color { get; set; }
    public double Rot { get; set; }
    public double Tilt { get; set; }
    public double Turn { get; set; }
}
