using System;
using System.Collections.Generic;
using System.Linq;
using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

/// <summary>البطل كهيكل كامل: الروبوت الذي رسمه الطفل يتحول إلى مشروع علب
/// بالحجم نفسه، تُركَّب عليه قطعه، ويُولَّد له كود حقيقي. القطع التي
/// تعذّر تركيبها تُعاد بالاسم لا تُتجاهل بصمت.</summary>
public static class HeroEnclosure
{
    public sealed record Result(EnclosureProject Project, List<string> Skipped, bool CodeFromRules);

    /// <summary>نوع القطعة في مجموعة الهيكل لكل نوع مكوّن، أو null إن لم تكن له قطعة.</summary>
    private static string? KitType(MountType t) => t switch
    {
        MountType.Ultrasonic => "ultrasonic",
        MountType.Led or MountType.RgbLed or MountType.Lamp => "led",
        MountType.Buzzer => "buzzer",
        MountType.Button => "button",
        MountType.Servo => "servo",
        MountType.Motor => "motor",
        _ => null
    };

    public static Result Build(BuddyConfig buddy)
    {
        var figure = buddy.Body;
        var p = EnclosureKit.NewProject();
        p.Name = string.IsNullOrWhiteSpace(buddy.Name) ? "بطلي" : buddy.Name;
        var skipped = new List<string>();
        // الفم والعجلة لا يصيران علباً.
        var pieces = figure.Parts.Where(x => x.Role is not ("mouth" or "wheel")).ToList();
        // The torso is the largest remaining part by W*H; with no parts it is null and scale stays
        // 10.
        var torsoPart = pieces.OrderByDescending(x => x.W * x.H).FirstOrDefault();
        // الأجزاء الآلية لا تصير علباً — تُرسم قطعاً على جسم الصدر.
        var mechParts = pieces.Where(x => x != torsoPart && RoboCatalog.IsMech(x.Role)).ToList();
        // Mech parts are removed here so the loop below never makes a box for them; the torso is
        // never among them.
        pieces = pieces.Except(mechParts).ToList();
        double scale = 10.0; // وحدات الرسم ← مم
        if (torsoPart != null)
            scale = Math.Max(10f, Math.Max(160f / Math.Max(1f, torsoPart.W), 70f / Math.Max(1f, torsoPart.H)));
        var bodyOf = new Dictionary<string, EnclosureBody>(); // id أجزاء الطفل ← علبته
        // The project's initial body is reused as the torso instead of adding a new one, so
        // Bodies[0] always stands for the chest.
        var torso = p.Bodies[0];                              // جسم المجموعة الابتدائي

        foreach (var sp in pieces)
        {
            if (sp == torsoPart)
            {
                var t = torso;
                t.W = sp.W * scale; t.D = Math.Max(120, sp.D * scale); t.H = sp.H * scale;
                t.Material = "mdf";                          // الصدرية من MDF
                t.X = sp.X * scale; t.Y = sp.Z * scale;
                bodyOf[sp.Id] = t;
                continue;
            }
            var cyl = sp.Type == PartType.Cylinder;
            var b = new EnclosureBody
            {
                Kind = cyl ? "cylinder" : "box",
                W = Math.Max(30, sp.W * scale), D = Math.Max(30, sp.D * scale), Dia = Math.Max(30, Math.Min(sp.W, sp.H) * scale),
                H = Math.Max(20, sp.H * scale), Material = "pla", Color = sp.ColorHex,
                X = sp.X * scale, Y = sp.Z * scale // ارتفاع الجسم ← عمق المجموعة
            };
            p.Bodies.Add(b);
            bodyOf[sp.Id] = b;
        }
        // الأجزاء الآلية تُرسم قطعاً على جسم الصدر، بمواضعها نسبةً إليه.
        if (torsoPart != null && mechParts.Count > 0)
            torso.Figure = mechParts.Select(x => new FigurePiece
            {
                Role = x.Role, X = (x.X - torsoPart.X) * scale, Y = (x.Z + x.H / 2 - torsoPart.Z) * scale,
                Z = -(x.Y - torsoPart.Y) * scale, W = x.W * scale, H = x.H * scale, D = x.D * scale,
                Color = x.ColorHex, Rot = x.RotZ, Tilt = x.TiltX, Turn = x.TurnY
            }).ToList();

        // الصدرية تُضاف قطعةً في رسم جسمها.
        if (torsoPart != null && torsoPart.Role == "chest")
            (torso.Figure ??= new()).Add(new FigurePiece
            {
                Role = "chest", Y = torsoPart.H / 2 * scale,
                W = torsoPart.W * scale, H = torsoPart.H * scale, D = torsoPart.D * scale, Color = torsoPart.ColorHex
            });
        // Only mech parts drawn below the torso (smaller Z) count for the base; with no torso the
        // list is empty.
        var host = torsoPart == null ? [] : mechParts.Where(x => x.Z < torsoPart.Z).ToList();
        // Without a base, motors and the caster go on the torso.
        EnclosureBody body = torso;
        // أجزاء آلية تحت الصدر مع محرّكات: قاعدة MDF بعرضها تحمل المحركات والعجلة الحرة.
        if (host.Count > 0)
        {
            if (figure.Components.Any(c => c.Type == MountType.Motor))
            {
                // The base spans the outer edges of those parts in X and in drawing Y, plus a 40
                // mm margin, with minimums of 170 by 150 mm.
                float x0 = host.Min(x => x.X - x.W / 2), x1 = host.Max(x => x.X + x.W / 2);
                float z0 = host.Min(x => x.Y - x.D / 2), z1 = host.Max(x => x.Y + x.D / 2);
                body = new EnclosureBody
                {
                    W = Math.Max(170, (x1 - x0) * scale + 40), D = Math.Max(150, (z1 - z0) * scale + 40), H = 45,
                    Material = "mdf", X = torso.X, Y = 0
                };
                p.Bodies.Add(body);
            }
        }

        // المكوّنات ← قطع الهيكل، ولكل نوع موضعه على جسمه.
        var parts = new Dictionary<string, EnclosurePart>(); // id ← قطعة الهيكل
        foreach (var c in figure.Components)
        {
            var kit = KitType(c.Type);
            if (kit == null) { skipped.Add(RoboCatalog.Get(c.Type).NameAr); continue; }
            // CannotAdd is checked before Add so a full kit reports the component by name with its
            // reason instead of failing.
            var reason = EnclosureKit.CannotAdd(p, kit);
            if (reason != null) { skipped.Add(RoboCatalog.Get(c.Type).NameAr + " (" + reason + ")"); continue; }
            if (kit == "motor") // المحركات كلها تُركَّب على علبة القاعدة
            { parts[c.Id] = EnclosureKit.Add(p, "motor", body.Id); continue; }
            var (hp, hb) = HostOf(c, pieces, bodyOf, torsoPart, torso);
            var ep = EnclosureKit.Add(p, kit, hb.Id);
            if (kit != "servo") // السرفو لا يُوضَع على وجه
            {
                // Cylinders only have top or wall, so the side faces from FaceOf are not used for
                // them.
                ep.Face = hb.Kind == "cylinder" ? (c.Pitch < -0.7f ? "top" : "wall") : FaceOf(c);
                var du = hp == null ? 0.0 : (c.X - hp.X) * scale;
                var dv = hp == null ? 0.0 : (c.Z - (hp.Z + hp.H / 2)) * scale;
                // داخل الجزء قدر الممكن: الموقع أساس الجزء، لكن الواجهة تبقى وجهاً — لا
                // تلتصق القطعة بحافتها الجانبية إذا زاحت قليلاً.
                double ru = Math.Max(0, (hb.Kind == "cylinder" ? hb.Dia : hb.W) / 2 - 22), rv = Math.Max(0, hb.H / 2 - 16);
                ep.U = Math.Clamp(du, -ru, ru);
                // On the top face V is forced to 0, so only the sideways offset applies.
                ep.V = ep.Face == "top" ? 0 : Math.Clamp(dv, -rv, rv);
            }
            parts[c.Id] = ep;
        }
        // A caster is added only once some motor was actually placed and the kit still has room.
        if (p.Parts.Any(x => x.Type == "motor") && EnclosureKit.CannotAdd(p, "caster") == null)
            EnclosureKit.Add(p, "caster", body.Id); // توازن — عجلة حرّة

        var plan = new HeroCircuit.Plan();
        foreach (var (cid, ep) in parts)
        {
            if (ep.Type == "motor") { plan.Pin[cid] = "motor"; continue; }
            if (ep.Type == "ultrasonic")
            {
                // Only the first ultrasonic sensor supplies the shared Trig and Echo pins; later
                // ones keep only their own TRIG mapping.
                plan.Pin[cid] = ep.Pins["TRIG"]; plan.Trig ??= ep.Pins["TRIG"]; plan.Echo ??= ep.Pins["ECHO"];
                continue;
            }
            // Parts without a SIG pin get no entry in the plan.
            if (ep.Pins.TryGetValue("SIG", out var pin)) plan.Pin[cid] = pin;
        }
        var driver = p.Parts.FirstOrDefault(x => x.Type == "l298n");
        if (driver != null)
        {
            plan.Ena = driver.Pins["ENA"]; plan.In1 = driver.Pins["IN1"]; plan.In2 = driver.Pins["IN2"];
            if (p.Parts.Count(x => x.Type == "motor") > 1)
            { plan.Enb = driver.Pins["ENB"]; plan.In3 = driver.Pins["IN3"]; plan.In4 = driver.Pins["IN4"]; }
        }
        p.CodeBlocks = HeroCircuit.Program(buddy, plan);
        p.ElseAdded = HeroCircuit.ElseIds(p.CodeBlocks);
        // هل كان للبطل كود من قبل؟
        return new Result(p, skipped, buddy.CodeBlocks is { Count: > 0 });
    }

    /// <summary>الجزء الذي يُركَّب عليه المكوّن: أصغر جزء يحويه، وإلا أقربها؛
    /// وإن لم تكن له علبة فالصدر.</summary>
    private static (StructurePart? Piece, EnclosureBody Body) HostOf(MountedComponent c,
        List<StructurePart> pieces, Dictionary<string, EnclosureBody> bodyOf, StructurePart? torsoPart, EnclosureBody torso)
    {
        // A part contains the component when it lies within its width around X and between Z and
        // Z+H; among several, the smallest area wins.
        var hp = pieces.Where(x => c.X >= x.X - x.W / 2 && c.X <= x.X + x.W / 2 && c.Z >= x.Z && c.Z <= x.Z + x.H)
                       .OrderBy(x => x.W * x.H).FirstOrDefault()
              ?? pieces.OrderBy(x => Math.Abs(x.X - c.X) + Math.Abs(x.Z + x.H / 2 - c.Z)).FirstOrDefault();
        // Falling back to the torso covers parts that have no body of their own.
        return hp is not null && bodyOf.TryGetValue(hp.Id, out var hb) ? (hp, hb) : (torsoPart, torso);
    }

    /// <summary>وجه التركيب: الميل الكبير إلى الأسفل يعني الأعلى، وإلا يحدد
    /// الدوران الأفقي الجنب.</summary>
    private static string FaceOf(MountedComponent c)
    {
        if (c.Pitch < -0.7f) return "top";
        // Yaw beyond about ±2.3 radians counts as facing backward, checked before right and left
        // so those never override it.
        if (MathF.Abs(c.Yaw) > 2.3f) return "back";
        if (c.Yaw > 0.7f) return "right";
        if (c.Yaw < -0.7f) return "left";
        return "front";
    }
}
