/*
 * Holds fixed catalogs for the 3D lab page: materials, filament colours keyed by hex code, and
 * sketch tools with glyphs, each paired with an Arabic display name; PartKindName turns a project
 * part id into its kind's name.
 */
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Structures;
using CylaRex.ViewModels;
namespace CylaRex.Views;

public partial class Builder3DLabPage
{
static readonly (string Id, string Name)[] Materials =
{
    ("mdf", "خشب MDF"),
    ("acrylic", "أكريليك"),
    ("cardboard", "كرتون"),
    ("pla", "طباعة 3D"),
};

static readonly (string Hex, string Name)[] Filaments =
{
    ("#3a86d4", "أزرق"),
    ("#f08a2c", "برتقالي"),
    ("#e9e6df", "أبيض"),
    ("#2e3034", "أسود"),
    ("#d8342a", "أحمر"),
};

static readonly (string Id, string Glyph, string Name)[] SketchTools =
{
    ("free", "\uF304", "يد حرة"),
    ("line", "\uF5EE", "خطوط مستقيمة"),
    ("rect", "\uF0C8", "مربع"),
    ("circle", "\uF111", "دايرة"),
    ("tri", "\uF04B", "مثلث"),
};

/// <summary>
/// Uses the first part whose Id matches; an unknown id falls back to the generic label instead of
/// throwing.
/// </summary>
string PartKindName (string id) { var p = _project.Parts.FirstOrDefault (p => p.Id == id);
return p == null ? "مكوّن" : CylaRex.Models.Structures.EnclosureKit.Kind(p.Type).Name; }
}
