/*
 * Describes an enclosure project as bodies, the parts placed on them and code blocks, plus legacy
 * single-box fields. Older files that store only W, D, H and Material are turned into the
 * body-based form by Migrate, which creates one body and points every part at it. EnclosurePart
 * links to a body through its Body string, which holds that body's Id.
 */
using CylaRex.Engine;

namespace CylaRex.Models.Structures;

public class EnclosureProject
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "مشروعي";
    public double T { get; set; } = 3;
    public double M { get; set; } = 4;
    public List<EnclosureBody> Bodies { get; set; } = new();
    public List<EnclosurePart> Parts { get; set; } = new();
    public List<CodeBlock> CodeBlocks { get; set; } = new();

    /// <summary>أبعاد الصندوق ومادته في الملفات القديمة (قبل الأجساد).</summary>
    public double? W { get; set; }
    public double? D { get; set; }
    public double? H { get; set; }
    public string? Material { get; set; }

    /// <summary>للملفات القديمة بلا <see cref="Bodies"/>، يُنشأ جسد واحد من الأبعاد القديمة
    /// (<c>W/D/H</c>) ويُسند إليه كل جزء، ثم تُصفَّر تلك الحقول.
    /// أبعاد الجسد غائبة ← <c>150×110×64</c>، المادة غائبة ← <c>mdf</c>.</summary>
    public void Migrate()
    {
        // Once any body exists, Migrate returns at once, so a second call changes nothing.
        if (Bodies.Count > 0) return;
        var b = new EnclosureBody
        {
            W = W ?? 150,
            D = D ?? 110,
            H = H ?? 64,
            Material = Material ?? "mdf"
        };
        Bodies.Add(b);
        // Every part is reassigned, overwriting any Body it already held.
        foreach (var p in Parts) p.Body = b.Id;
        // After clearing, the dimensions and material live only on the new body.
        W = D = H = null;
        Material = null;
    }

    public List<string> ElseAdded { get; set; } = new();
}

public class EnclosurePart
{
    /// <summary>
    /// A part Id keeps only the first 8 of the Guid's 32 hex digits.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Type { get; set; } = "";
    public string Body { get; set; } = "";
    public string Face { get; set; } = "front";
    public double U { get; set; }
    public double V { get; set; }
    public bool LinkLid { get; set; }
    public double Rot { get; set; }
    public Dictionary<string, string> Pins { get; set; } = new();
}

public record PartKind(string Type, string Name, string Glyph, bool Inner,
                       string DefaultFace, string[] Roles, bool NeedsGround,
                       bool Removable, string Info);
