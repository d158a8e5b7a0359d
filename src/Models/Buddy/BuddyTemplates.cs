/*
 * Builds starter bodies for a buddy and manages the snap-together mech kit. Apply wipes a body and
 * fills it with a fixed set of parts for the chosen key. For the mech key it instead lays the
 * kit's loose pieces out in rows and marks the body's Kit. MechSlots rebuilds the assembled layout
 * from constants on each call. EmptySlots and SnapSlot compare player-placed parts against that
 * layout by role, size and position to find where a part can lock in.
 */
using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

/// <summary>
/// قوالب جاهزة للبطل — "روبوت بدل ما تبني من الصفر".
/// كل قالب بيملأ الجسم بقطع بسيطة، والباقي على اللاعب يكمّله.
/// </summary>
public static class BuddyTemplates
{
    public const string Robot = "robot";
    public const string Car = "car";
    public const string Animal = "animal";
    public const string Mech = "mech";

    public static void Apply(Models.Structures.ProjectStructure body, string key)
    {
        // Parts, components and kit are cleared first, so a key with no case, such as the empty
        // "from scratch" choice, leaves a blank body.
        body.Parts.Clear();
        body.Components.Clear();
        body.Kit = null;
        switch (key)
        {
            case Robot: BuildRobot(body); break;
            case Car: BuildCar(body); break;
            case Animal: BuildAnimal(body); break;
            case Mech: BuildMech(body); break;
        }
    }

    /// <summary>
    /// Y is always 0 and depth defaults to 8, so template parts differ only in X, Z, size, colour
    /// and rotation.
    /// </summary>
    static StructurePart Part(PartType t, float x, float z, float w, float h, string color, float rot = 0, float d = 8)
        => new() { Type = t, X = x, Y = 0, Z = z, W = w, D = d, H = h, ColorHex = color, RotZ = rot };

    static void BuildRobot(Models.Structures.ProjectStructure b)
    {
        // رجلين وجذع
        b.Parts.Add(Part(PartType.Box, -3.5f, 0f, 4f, 7f, "#8D9AA8"));
        b.Parts.Add(Part(PartType.Box, 3.5f, 0f, 4f, 7f, "#8D9AA8"));
        b.Parts.Add(Part(PartType.Box, 0, 7f, 16, 14, "#4D8CFF"));
        // وش
        b.Parts.Add(Part(PartType.Cylinder, 0, 21f, 10, 9, "#5AC8E0"));
    }

    // ===================== 🦾 الروبوت الآلي — قطعة مفكوكة =====================
    // كل جزء له "دور" (role). عند ترتيب واحد فوق التاني بيتلزق لوحده زي الليجو.

    /// <summary>خريطة التجميع — تتبني من نصها الثابت فأشكال كل الأجزاء معروفة من غير ما تكون في المشهد.</summary>
    public static List<StructurePart> MechSlots()
    {
        // A new list is built on each call, so callers can keep or change it without affecting
        // later results. Each side adds five leg slots and five arm slots, and the torso adds four
        // more, giving 24 in total.
        var p = new List<StructurePart>();
        void Limb(bool right)
        {
            // sx mirrors the x offsets, so the left and right limbs are the same layout flipped
            // across x = 0.
            float sx = right ? 1 : -1, ax = 3.2f * sx;
            p.Add(Slot("limb", PartType.Box, ax, 5.4f, 3.4f, 6.0f, 3.4f, "#B9C0C8"));
            p.Add(Slot("joint", PartType.Cylinder, ax, 3.6f, 3.9f, 3.9f, 3.9f, "#2B2F33"));
            p.Add(Slot("limb", PartType.Box, ax, 0f, 3.4f, 5.8f, 3.4f, "#B9C0C8"));
            p.Add(Slot("joint", PartType.Cylinder, ax, 9.3f, 3.8f, 3.8f, 3.8f, "#2B2F33"));
            p.Add(Slot("foot", PartType.Box, ax + 0.2f * sx, -2.4f, 4.8f, 2.6f, 7.5f, "#B9C0C8", 0, -1.4f));
        }
        void Arm(bool right)
        {
            float sx = right ? 1 : -1, bx = 7.6f * sx, to = MathF.PI / 4;
            p.Add(Slot("joint", PartType.Cylinder, bx, 22.2f, 4.2f, 4.2f, 4.2f, "#2B2F33"));
            p.Add(Slot("limb", PartType.Box, bx + 0.5f * sx, 14.6f, 3.0f, 8.8f, 3.0f, "#B9C0C8", -0.05f * sx));
            p.Add(Slot("joint", PartType.Cylinder, bx + 0.7f * sx, 12.4f, 3.2f, 3.2f, 3.2f, "#2B2F33"));
            p.Add(Slot("limb", PartType.Box, bx + 0.7f * sx, 8.44f, 2.8f, 6.4f, 2.8f, "#B9C0C8", 0, -2.26f, to));
            // الراحة لازم تلوح من قدام-تحت: منظور 2D، فاللي "أبعد" بيترص تحتها
            p.Add(Slot("hand", PartType.Box, bx + 0.7f * sx, 3.87f, 4.6f, 6.2f, 2.2f, "#B9C0C8", 0, -6.93f, to, -to * sx));
        }
        Limb(false); Arm(false);
        Limb(true); Arm(true);

        // الجذع بيتلزق من تحت للفوق: مفصل حوض ← صندوق جسم ← مفصل رقبة
        p.Add(Slot("joint", PartType.Cylinder, 0, 9.6f, 8.4f, 3.4f, 5.6f, "#2B2F33"));
        p.Add(Slot("chest", PartType.Box, 0, 12.6f, 12.4f, 12.4f, 9.5f, "#B9C0C8"));
        p.Add(Slot("joint", PartType.Cylinder, 0, 24.3f, 4.4f, 2.9f, 4.2f, "#2B2F33"));
        p.Add(Slot("helmet", PartType.Cylinder, 0, 26.0f, 10.4f, 10.6f, 12.0f, "#B9C0C8", 0, -1.3f, -0.22f));
        return p;
    }

    static void BuildMech(Models.Structures.ProjectStructure b)
    {
        // بيرصّ القطع صفوف جنب بعض، وأي صف يعدّي عرض 50 بيكمّل في صف جديد.
        // من غير كده الطقم كله (أرجل+ذراعين+جذع) بيطلع برّه الشاشة.
        void Lay(IEnumerable<StructurePart> row, float y)
        {
            // Parts are packed into rows: a part joins the current row unless the 1.3 gap plus its
            // width would take the row past 50. The first part of a row is always accepted, so
            // rest shrinks on every pass even when one part is wider than 50.
            var rest = row.ToList();
            while (rest.Count > 0)
            {
                var line = new List<StructurePart>();
                float used = 0;
                foreach (var part in rest)
                {
                    if (line.Count > 0 && used + 1.3f + part.W > 50f) break;
                    line.Add(part);
                    used += (line.Count > 1 ? 1.3f : 0) + part.W;
                }
                // Each row is centred on x = 0 and advanced along Y by its deepest part. For
                // example, the big slots have widths 8.4, 12.4 and 10.4, so used = 33.8 and px
                // starts at -16.9, putting the first centre at -12.7. Their depth is 12, so that
                // row sits at Y = 18.
                float px = -used / 2f, depth = line.Max(p => p.D);
                foreach (var part in line)
                {
                    // Only type, role, colour and size are copied; the slot's rotation, tilt and
                    // turn are left at their defaults for the loose pieces.
                    b.Parts.Add(new StructurePart
                    {
                        Type = part.Type, Role = part.Role, ColorHex = part.ColorHex,
                        W = part.W, H = part.H, D = part.D,
                        X = px + part.W / 2, Y = y + depth / 2, Z = 0,
                    });
                    px += part.W + 1.3f;
                }
                rest.RemoveRange(0, line.Count);
                y += depth + 2f;
            }
        }

        // Setting Kit to Mech is what makes EmptySlots and SnapSlot treat this body as the snap
        // kit.
        b.Kit = Mech;
        var slots = MechSlots();
        Lay(slots.Where(IsBig), 12f);
        // The small parts are ordered so hands and feet come last (false sorts before true), then
        // by role name within each group.
        Lay(slots.Where(p => !IsBig(p)).OrderBy(p => p.Role is "hand" or "foot").ThenBy(p => p.Role), -26f);
    }

    /// <summary>لو اللاعب حط القطعة جنب خطوط المجمّع بيتلزق وحده.</summary>
    public static StructurePart SnapSlot(Models.Structures.ProjectStructure body, StructurePart part, float radius = 3f)
        => body.Kit != Mech ? null
         : EmptySlots(body, part)
            .Where(s => Compatible(part, s))
            .Select(s => (Slot: s, Dist: MathF.Sqrt(Sq(part.X - s.X) + Sq(part.Z + part.H / 2 - (s.Z + s.H / 2)))))
            .Where(t => t.Dist <= radius).OrderBy(t => t.Dist).Select(t => t.Slot).FirstOrDefault();

    public static IEnumerable<StructurePart> EmptySlots(Models.Structures.ProjectStructure body, StructurePart except = null)
    {
        // A body that is not the mech kit has no slots.
        if (body.Kit != Mech) yield break;
        // A slot counts as filled when some part with the same role, other than except, has its X,
        // Y and vertical centre (Z + H/2) within 1 unit of the slot's. Passing the dragged part as
        // except lets its current slot still show as empty.
        foreach (var s in MechSlots())
            if (!body.Parts.Any(p => p != except && p.Role == s.Role &&
                Sq(p.X - s.X) + Sq(p.Y - s.Y) + Sq(p.Z + p.H / 2 - (s.Z + s.H / 2)) < 1f))
                yield return s;
    }

    static float Sq(float v) => v * v;

    static void BuildCar(Models.Structures.ProjectStructure b)
    {
        b.Parts.Add(Part(PartType.Box, 0, 4.5f, 30, 6, "#EF5350"));
        b.Parts.Add(Part(PartType.Box, -2f, 10.5f, 16, 8, "#FF7043"));
        b.Parts.Add(Part(PartType.Panel, 12.5f, 6, 5, 2.5f, "#FFCA28"));
    }

    static void BuildAnimal(Models.Structures.ProjectStructure b)
    {
        b.Parts.Add(Part(PartType.Box, 0, 5f, 20, 9, "#FF7043"));
        b.Parts.Add(Part(PartType.Cylinder, 8f, 12f, 9, 9, "#FFCA28"));
        b.Parts.Add(Part(PartType.Box, 5.5f, 20f, 3, 4, "#FF7043", -0.35f));
        b.Parts.Add(Part(PartType.Box, 10.5f, 20f, 3, 4, "#FF7043", 0.35f));
        b.Parts.Add(Part(PartType.Panel, -11.5f, 9, 8, 2.5f, "#FFCA28", 0.7f));
    }

    /// <summary>
    /// Each key is passed to Apply; the empty key has no build case and so yields an empty body.
    /// </summary>
    public static readonly (string key, string emoji, string titleAr, string hintAr)[] Choices =
    {
        (Mech, "🦾", "روبوت آلي", "قطعه مفكوكة — ركّبه بنفسك!"),
        (Robot, "🤖", "روبوت", "ناقصه عيون وإيدين!"),
        (Car, "🚗", "عربية", "ناقصها عجل وموتور!"),
        (Animal, "🐱", "قطة", "ناقصها رجلين وعيون!"),
        ("", "⬜", "من الصفر", "اخترع شكل من خيالك"),
    };

    /// <summary>
    /// Every slot is raised by 2.4 on Z, so the z values in MechSlots are offsets above that base.
    /// </summary>
    static StructurePart Slot(string role, PartType t, float x, float z, float w, float h, float d, string color,
        float rot = 0, float y = 0, float tilt = 0, float turn = 0)
        => new() { Type = t, Role = role, X = x, Y = y, Z = z + 2.4f, W = w, D = d, H = h, ColorHex = color, RotZ = rot, TiltX = tilt, TurnY = turn };

    /// <summary>
    /// Chest and helmet are always big; any other part is big when it is wider than 6, which also
    /// puts the 8.4-wide pelvis joint in the first row.
    /// </summary>
    static bool IsBig(StructurePart p) => p.Role is "chest" or "helmet" || p.W > 6;

    /// <summary>القطعة تنفع للخانة لو ليها نفس الدور ومقاسها قريب منها (فرق 30% بالكتير).</summary>
    static bool Compatible(StructurePart a, StructurePart s) =>
        a.Role == s.Role && MathF.Abs(a.W - s.W) <= s.W * 0.3f && MathF.Abs(a.H - s.H) <= s.H * 0.3f;
}
