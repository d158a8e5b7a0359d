/*
 * Defines a fixed catalogue of part kinds and the rules for placing them, wiring them and building
 * a JSON spec from an EnclosureProject. NewProject and RobotTemplate seed a project, and Add,
 * Remove, AddBody and RemoveBody then edit its shared Bodies and Parts lists. CannotAdd is the
 * gate that Add itself never calls, so callers are expected to check it first. Pins are handed out
 * from one pool of eighteen names, and ToSpec later reads those assignments back to draw one wire
 * per role. Ground holes, LED columns and 5V bus rows are consumed in the order parts appear in
 * Parts.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaRex.Helpers;

namespace CylaRex.Models.Structures;

/// <summary>قطع العلبة: تصنيفها، وتركيبها، وأحكامها — ومواصفة التصدير لصانع العلب . كلها هنا ليتطابق المعاينة مع الملف بسرعة.</summary>
public static class EnclosureKit
{
  // ألوان أسلاك الكهربا (الأسود للأرضي والأحمر للفولت).
  private const string Red = "#d42a2a", Black = "#1c1c1c";
  /// <summary>
  /// CannotAdd enforces this cap, and ToSpec has exactly eight ground holes (four per bus, two
  /// buses), so the cap keeps GroundHole from running past its list.
  /// </summary>
  public const int MaxGrounds = 8;   // أرضيين على البريدبورد الصغيرة

  /// <summary>
  /// Kind looks entries up by their first string, so if a type appeared twice only the first entry
  /// would ever be returned.
  /// </summary>
  public static readonly PartKind[] Kinds =
  [
    new("ultrasonic", "حساس مسافة", "\uf7c0", false, "front", ["TRIG", "ECHO"], true, true, "بيبعت نبضة صوت مش مسموعة ويستنى صداها — من الوقت بنحسب المسافة."),
    new("led", "لمبة", "\uf0eb", false, "top", ["SIG"], true, true, "متوصّلة من خلال مقاومة ٢٢٠ أوم على البريدبورد عشان التيار مايحرقهاش."),
    new("buzzer", "بازر", "\uf028", false, "top", ["SIG"], true, true, "بازر نشط: بيطلّع صوت بنفسه أول ما الطرف يتشغّل."),
    new("button", "زرار ضغط", "\uf192", false, "front", ["SIG"], true, true, "طرف على الأرضي وطرف على الأردوينو، والمقاومة الداخلية شادّة الطرف لفوق — فلما تضغطه القراءة بتبقى منخفضة."),
    new("battery9v", "بطارية ٩ فولت", "\uf240", true, "base", [], false, true, "داخلة على طرف الجهد الخارجي، ومنظّم الجهد اللي على اللوحة بينزّلها لـ٥ فولت."),
    new("uno", "أردوينو أونو", "\uf2db", true, "base", [], false, false, "العقل: بتشغّل الكود وبتتحكم في كل الأطراف."),
    new("breadboard", "بريدبورد", "\uf1b3", true, "base", [], false, false, "كل نص عمود فيه ٥ ثقوب متوصّلين ببعض من جوّه."),
    // عجل وعربية
    new("motor", "موتور وعجلة", "\uf013", false, "under", [], false, true, "موتور تروس أصفر بعجلة ٦٥ مم. مابيتوصّلش على الأردوينو مباشرة — بياخد كهربته من الدرايفر."),
    new("caster", "عجلة حرة", "\uf111", false, "under", [], false, true, "عجلة بكورة بتسند الروبوت من قدام وبتلف في أي اتجاه."),
    new("servo", "سيرفو", "\uf021", false, "top", ["SIG"], true, true, "بيلف لزاوية محددة من صفر لـ١٨٠ درجة. مكتبته بتعطّل تنظيم الإضاءة والسرعة على الطرفين ٩ و١٠."),
    new("l298n", "درايفر مواتير", "\uf0e7", true, "base", ["ENA", "IN1", "IN2", "ENB", "IN3", "IN4"], true, false, "بيوصّل كهربا بطارية المواتير ليها حسب أوامر الأردوينو: طرف للسرعة وطرفين للاتجاه لكل موتور. أرضيه لازم يتوصّل بأرضي الأردوينو."),
    new("battery4aa", "بطارية مواتير", "\uf242", true, "base", [], false, false, "أربع بطاريات قلم = ٦ فولت للمواتير بس، منفصلة عن بطارية الأردوينو."),
  ];
  /// <summary>
  /// Uses First, so an unknown type string throws InvalidOperationException rather than returning
  /// null.
  /// </summary>
  public static PartKind Kind(string type) => Kinds.First(k => k.Type == type);
  /// <summary>
  /// Only kinds flagged Removable are offered, so uno, breadboard and battery4aa appear only as
  /// fixed or auto-added parts.
  /// </summary>
  public static IEnumerable<PartKind> Palette => Kinds.Where(k => k.Removable);

  // أعمدة اللمبات على البريدبورد: عمود لسلك الإشارة وعمود للرجل الموجبة، والمقاومة بينهم.
  private static readonly (int sig, int neg)[] LedColumns = [(0, 4), (1, 5), (2, 6), (3, 7), (9, 13), (10, 14), (11, 15), (12, 16)];
  // أطراف الأردوينو بالترتيب — القطعة بتاخد أول طرف فاضي.
  private static readonly string[] AllPins = ["D2", "D3", "D4", "D5", "D6", "D7", "D8", "D9", "D10", "D11", "D12", "D13",
    "A0", "A1", "A2", "A3", "A4", "A5"];
  /// <summary>
  /// The order is the preference order for the driver's ENA and ENB, which puts D10 and D9 last so
  /// the servo-affected pins are taken only when the others are in use.
  /// </summary>
  private static readonly string[] PwmPins = ["D5", "D6", "D3", "D11", "D10", "D9"];
  private static readonly string[] ServoDeadPwm = ["D9", "D10"];   // مكتبة السيرفو بتعطّل التنظيم عليهم
  /// <summary>
  /// These lists are tried before AllPins, and any pin already taken is skipped, so a kind falls
  /// back to the first free pin in AllPins once its own list is used up.
  /// </summary>
  private static readonly Dictionary<string, string[]> Preferred = new()
  {
    ["led"] = ["D3", "D5", "D6", "D9", "D10", "D11"],
    ["ultrasonic"] = ["D7", "D8", "D12", "D4"],
    ["buzzer"] = ["D8", "D12", "D4", "D7"],
    ["button"] = ["D2", "D4", "D7", "D12"],
    ["servo"] = ["D9", "D10", "D2", "D4"],
  };

  /// <summary>المساحة اللي كل قطعة بتاخدها من أرضية الجسم (مم²) — عشان الجسم يكبر على قد القطع اللي جوّه.</summary>
  private static readonly Dictionary<string, double> FloorArea = new()
  {
    ["uno"] = 3975, ["breadboard"] = 1610, ["battery9v"] = 1647, ["l298n"] = 1936, ["battery4aa"] = 3712,
  };

  /// <summary>مشروع جديد: جسم واحد وعلى قاعدته الأردوينو والبريدبورد وبطارية ٩ فولت.</summary>
  public static EnclosureProject NewProject()
  {
    var body = new EnclosureBody();
    var p = new EnclosureProject
    {
      Bodies = [body],
      // القطع الأساسية على القاعدة.
      Parts =
      [
        new() { Type = "uno", Body = body.Id, Face = "base", U = -30, V = -16 },
        new() { Type = "breadboard", Body = body.Id, Face = "base", U = -28, V = 28 },
        new() { Type = "battery9v", Body = body.Id, Face = "base", U = 52, V = 12, Rot = 90 },
      ],
    };
    return p;
  }

  /// <summary>قالب الروبوت: جسم مفتوح فيه العجل والإلكترونيات، وفوقه صندوق الحساس.</summary>
  public static EnclosureProject RobotTemplate()
  {
    // Add is called with explicit body ids, and the first motor pulls in a driver and a motor
    // battery, which land on the uno's body because they are inner kinds.
    var p = NewProject();
    p.Name = "روبوتي";
    var belly = p.Bodies[0];
    // Only W, D and H of the first body change; its seeded uno, breadboard and battery stay where
    // NewProject put them.
    belly.W = 180; belly.D = 140; belly.H = 70;     // جسم الروبوت المفتوح ليه مساحة القطع اللي هيحطها
    var head = new EnclosureBody { W = 96, D = 80, H = 62, Material = "pla", Color = "#3a86d4", Y = 70 };
    p.Bodies.Add(head);
    // عجلتين وعجلة حرة تحت الجسم.
    Add(p, "motor", belly.Id); Add(p, "motor", belly.Id); Add(p, "caster", belly.Id);
    // الحساس واللمبة على الصندوق اللي فوق، والبازر والزرار على الجسم.
    Place(Add(p, "ultrasonic", head.Id), "front", 0, 6);
    // Place runs after Add, so it overrides the face and position that Add chose from the kind's
    // defaults.
    Place(Add(p, "led", head.Id), "top", 0, 0);
    Place(Add(p, "buzzer", belly.Id), "front", 0, 6);
    Place(Add(p, "button", belly.Id), "right", 0, 6);
    return p;
  }
  /// <summary>
  /// Sets face and position directly, with none of the cylinder, profile or servo adjustments that
  /// Add applies.
  /// </summary>
  private static void Place(EnclosurePart part, string face, double u, double v)
  {
    part.Face = face; part.U = u; part.V = v;
  }

  /// <summary>جسم من رسمة خطوط — عرضه على قد الرسمة.</summary>
  public static EnclosureBody AddProfile(EnclosureProject p, List<double[]> outline)
  {
    // H starts at 50 for every sketch, and W is whatever SketchShape.Width reports for the
    // outline.
    var b = new EnclosureBody { Kind = "profile", Outline = outline, H = 50, W = SketchShape.Width(outline) };
    p.Bodies.Add(b);
    return b;
  }

  /// <summary>
  /// Any kind other than "cylinder" yields a body with EnclosureBody's default Kind and W 110, D
  /// 90, H 60.
  /// </summary>
  public static EnclosureBody AddBody(EnclosureProject p, string kind)
  {
    EnclosureBody b;
    if (kind == "cylinder") b = new EnclosureBody { Kind = "cylinder", Dia = 90, H = 80 };
    else b = new EnclosureBody { W = 110, D = 90, H = 60 };
    p.Bodies.Add(b);
    return b;
  }

  /// <summary>
  /// The body argument is not examined; the rule is only that the last remaining body can't be
  /// removed.
  /// </summary>
  public static bool CanRemoveBody(EnclosureProject p, EnclosureBody b) => p.Bodies.Count > 1;

  /// <summary>الجسم اللي هيرث الإلكترونيات اللي جوّه — أول جسم تاني، والأجسام المرسومة آخر اختيار. <c>null</c> لو مفيش حاجة جوّه.</summary>
  public static EnclosureBody? HeirFor(EnclosureProject p, EnclosureBody b)
  {
    bool InnerAny(EnclosureBody o) => p.Parts.Any(x => x.Body == b.Id && Kind(x.Type).Inner);
    // With no inner parts on b there is nothing to inherit, so its outside parts are simply
    // deleted by RemoveBody.
    if (!InnerAny(b)) return null;
    // OrderBy is stable, so the first other non-profile body in list order wins, then the first
    // profile, and null if b is the only body.
    return p.Bodies.Where(o => o != b).OrderBy(o => o.Kind == "profile" ? 1 : 0).FirstOrDefault();
  }

  /// <summary>بيكبّر الجسم لو أرضيته مش مكفية القطع اللي جوّه واللي جاية من الجسم التاني. بيرجّع <c>true</c> لو كبّره.</summary>
  public static bool FitForElectronics(EnclosureProject p, EnclosureBody to, EnclosureBody from)
  {
    // Kinds missing from FloorArea add zero. Example: uno, breadboard and battery9v give 3975 +
    // 1610 + 1647 = 7232, times 2.3 = 16633.6.
    var need = p.Parts.Where(x => x.Body == from.Id || x.Body == to.Id).Sum(x => FloorArea.GetValueOrDefault(x.Type)) * 2.3;
    if (need <= 0) return false;
    // Usable area is measured inside an inset of p.T plus 2 on every side.
    double inset = p.T + 2;
    double Usable()
    {
      switch (to.Kind)
      {
        case "cylinder": return Math.PI * Math.Pow(to.Dia / 2 - inset, 2);
        case "profile" when to.Outline is not null:
          // The outline is treated as shrunk uniformly by this ratio, so its area scales by r
          // squared; Math.Max keeps a W below 1 from inflating the ratio or dividing by zero.
          double r = 1 - 2 * inset / Math.Max(1, to.W);     // الشكل بيتصغّر/بيتكبّر بالنسبة
          // Abs makes the result independent of whether the points run clockwise or
          // counter-clockwise.
          return Math.Abs(PolyArea(to.Outline)) * r * r;
        default: return (to.W - 2 * inset) * (to.D - 2 * inset);
      }
    }
    double have = Usable();
    // Nothing changes when the usable area already covers the need.
    if (have >= need) return false;
    // Example: need 16633.6 and have 8000 give k = sqrt(2.079) ≈ 1.442.
    double k = Math.Sqrt(need / have);          // لو كبّرته نسبة k لكل بعد مساحته بتكبر بمربع النسبة
    switch (to.Kind)
    {
      // Rounds up to an even number and caps at 260. Example: Dia 90 and k 1.442 give ceil(64.9) =
      // 65, so Dia becomes 130.
      case "cylinder": to.Dia = Math.Min(260, Math.Ceiling(to.Dia * k / 2) * 2); break;
      case "profile" when to.Outline is not null:
        // Because of the 260 cap, a crowded profile can end up still smaller than the need, yet
        // the method returns true.
        to.W = Math.Min(260, Math.Ceiling(to.W * k / 2) * 2);     // الرسم لازم يفضل بيطابق الحجم اللي معروض
        to.Outline = SketchShape.ScaleTo(to.Outline, to.W); break;
      // Boxes scale W and D by the same k, capped at 260 and 200 respectively.
      default: to.W = Math.Min(260, Math.Ceiling(to.W * k / 2) * 2); to.D = Math.Min(200, Math.Ceiling(to.D * k / 2) * 2); break;
    }
    // H is raised to 50 if lower and never reduced.
    to.H = Math.Max(to.H, 50);   // وممكن يطول عشان مايبقاش مفرطح
    return true;
  }
  private static double PolyArea(List<double[]> o)   // المساحة بإشارتها من النقط
  {
    double a = 0;
    // Shoelace sum: the modulo wraps the last point back to the first, and an empty outline
    // returns 0.
    for (int i = 0; i < o.Count; i++) { var p1 = o[i]; var p2 = o[(i + 1) % o.Count]; a += p1[0] * p2[1] - p2[0] * p1[1]; }
    return a / 2;
  }

  /// <summary>يشيل الجسم والقطع اللي عليه — والإلكترونيات اللي جوّه بتتنقل لقاعدة الجسم الوارث لو فيه.</summary>
  public static void RemoveBody(EnclosureProject p, EnclosureBody b)
  {
    // The heir must be chosen before any parts move, since HeirFor looks at what is still on b.
    var heir = HeirFor(p, b);
    foreach (var x in p.Parts.Where(x => x.Body == b.Id && Kind(x.Type).Inner).ToList())
    {
      // Inner parts are rehomed at the heir's base, position 0,0; with no heir they stay on b and
      // are deleted in the next loop.
      if (heir is not null) { x.Body = heir.Id; x.Face = "base"; x.U = 0; x.V = 0; }
    }
    // The ToList snapshot is needed because Remove edits Parts, and a last motor's removal may
    // also drop the driver and motor battery from the same list.
    foreach (var x in p.Parts.Where(x => x.Body == b.Id).ToList()) Remove(p, x);
    p.Bodies.Remove(b);
  }

  /// <summary>ليه القطعة مقفولة — يا <c>null</c> لو تقدر تضيفها.</summary>
  public static string? CannotAdd(EnclosureProject p, string type)
  {
    // Checks run in order and the first failing rule's message is returned.
    var kind = Kind(type);
    // Only one battery9v per project.
    if (type == "battery9v" && p.Parts.Any(x => x.Type == type)) return "العلبة فيها بطارية بالفعل.";
    // A motor counts against the ground cap only while no driver exists, because adding it then
    // also brings in a driver.
    if ((kind.NeedsGround || (type == "motor" && p.Parts.All(x => x.Type != "l298n")))
        && p.Parts.Count(x => Kind(x.Type).NeedsGround) >= MaxGrounds)
      return "البريدبورد الصغيرة ماتشيلش أكتر من " + Theme.Digits(MaxGrounds) + " أرضي.";
    // The 5V bus at column 8 has only rows 6 to 9 under it, so four 5V parts at most.
    if (type is "ultrasonic" or "servo" && p.Parts.Count(x => x.Type is "ultrasonic" or "servo") >= 4)
      return "البريدبورد الصغيرة ماتشيلش أكتر من " + Theme.Digits(4) + " قطع على ٥ فولت.";
    // The LED limit equals the eight LedColumns pairs that ToSpec walks through.
    if (type == "led" && p.Parts.Count(x => x.Type == "led") >= LedColumns.Length)
      return "آخرك " + Theme.Digits(LedColumns.Length) + " لمبات على البريدبورد دي.";
    // At most two motors.
    if (type == "motor" && p.Parts.Count(x => x.Type == "motor") >= 2) return "درايفر L298N الواحد بيشغّل موتورين بس.";
    // Example: the first motor has no roles of its own but also needs the driver's six, so needed
    // is 6.
    int needed = kind.Roles.Length + (type == "motor" && p.Parts.All(x => x.Type != "l298n") ? Kind("l298n").Roles.Length : 0);
    // Free pins are the eighteen in AllPins minus every pin already assigned to any part.
    int free = AllPins.Length - p.Parts.Sum(x => x.Pins.Count);
    return needed > free ? "أطراف الأردوينو خلصت." : null;
  }

  /// <summary>يضيف القطعة ويديها أطراف فاضية على الأردوينو ومكان على الجسم.</summary>
  public static EnclosurePart Add(EnclosureProject p, string type, string? bodyId = null)
  {
    // No CannotAdd check happens here; if no pin is free for a role, the First call below throws.
    var kind = Kind(type);
    // Without an explicit body, inner kinds go to the uno's body (or the first body if there is no
    // uno) and all others to the first body.
    bodyId ??= kind.Inner ? p.Parts.FirstOrDefault(x => x.Type == "uno")?.Body ?? p.Bodies[0].Id : p.Bodies[0].Id;
    var part = new EnclosurePart { Type = type, Body = bodyId, Face = kind.DefaultFace };
    var body = p.Bodies.FirstOrDefault(b => b.Id == bodyId);
    // A cylinder has no front face, so front parts go on its wall.
    if (kind.DefaultFace == "front" && body?.Kind == "cylinder") part.Face = "wall";    // الأسطوانة ملهاش وش قدامي — بتتحط على الجدار
    // On profile bodies every outside part except the under-mounted ones is moved to top.
    if (!kind.Inner && kind.DefaultFace != "under" && body?.Kind == "profile") part.Face = "top";
    var used = p.Parts.SelectMany(x => x.Pins.Values).ToHashSet();
    foreach (var role in kind.Roles)
    {
      // Example: the first LED in an empty project gets D3, the head of its preferred list; a
      // second gets D5.
      string pin = PrefsFor(type, role).Concat(AllPins).First(x => !used.Contains(x));
      part.Pins[role] = pin;
      used.Add(pin);
    }
    // The part is added before the driver check so its pins are already in use when the recursive
    // Add hands out the driver's pins.
    p.Parts.Add(part);
    if (type == "motor" && p.Parts.All(x => x.Type != "l298n"))
    {
      Add(p, "l298n");
      Add(p, "battery4aa");
    }
    // A servo is flipped 180 and marked LinkLid; bodies whose kind is neither box nor cylinder
    // clear the link again.
    if (type == "servo" && body is not null)
    {
      part.LinkLid = true;
      part.Rot = 180; // مقلوب عشان ذراعه تلف الغطا
      switch (body.Kind)
      {
        case "box": part.Face = "right"; part.U = body.D / 2 - p.T - 22; part.V = body.H / 2 - p.T - 10; break;
        // Pi/2 times Dia/2 − p.T/2 is a quarter of the circumference at that radius.
        case "cylinder": part.Face = "wall"; part.U = Math.PI / 2 * (body.Dia / 2 - p.T / 2); part.V = body.H / 2 - p.T - 10; break;
        default: part.LinkLid = false; break;   // في القاعدة مفيش غطا يدور معاها
      }
    }
    // Same lookup as body above, repeated for the wheel layout.
    var b = p.Bodies.FirstOrDefault(b => b.Id == bodyId);
    if (b is not null && (type == "motor" || type == "caster"))
    {
      // Cylinders use Dia for both half extents, each reduced by p.T.
      double halfW = (b.Kind == "cylinder" ? b.Dia : b.W) / 2 - p.T;
      double halfD = (b.Kind == "cylinder" ? b.Dia : b.D) / 2 - p.T;
      if (type == "motor")
      {
        // True only for the second motor on this body when the first sits at positive U. Example:
        // W 180 and T 2 give halfW 88, so the first motor is at U 77 and the second at −77,
        // rotated 180.
        bool paired = p.Parts.Count(x => x.Type == "motor" && x.Body == bodyId) == 2
                      && p.Parts.First(x => x.Type == "motor" && x.Body == bodyId).U > 0;
        part.Rot = paired ? 180 : 0;   // الموتور التاني على الجنب التاني ومقلوب
        part.U = paired ? -(halfW - 11) : halfW - 11;
        part.V = -halfD * 0.25;
      }
      else { part.U = 0; part.V = halfD - 18; }
    }
    return part;
  }

  /// <summary>يشيل القطعة — ولو كانت آخر موتور، الدرايفر وبطارية المواتير بيتشالوا معاها.</summary>
  public static void Remove(EnclosureProject p, EnclosurePart part)
  {
    // When the last motor goes, the driver and motor battery it brought in are dropped too.
    p.Parts.Remove(part);
    if (part.Type == "motor" && p.Parts.All(x => x.Type != "motor"))
      p.Parts.RemoveAll(x => x.Type is "l298n" or "battery4aa");
  }

  /// <summary>تنبيهات: بيحذر لما لمبة أو سرعة درايفر على طرف مكتبة السيرفو بتعطّل تنظيمه.</summary>
  public static List<string> Warnings(EnclosureProject p)
  {
    // Empty unless a servo exists; at most one warning is added per part.
    var w = new List<string>();
    // الليدات وطرفين السرعة في الدرايفر محتاجين PWM، ومكتبة السيرفو بتعطّله على ٩ و ١٠.
    if (p.Parts.Any(x => x.Type == "servo"))
      foreach (var x in p.Parts)
      {
        // For the driver only ENA or ENB on D9 or D10 counts, since the IN pins don't need PWM.
        string? pin = x.Type switch
        {
          "led" => x.Pins.GetValueOrDefault("SIG"),
          "l298n" => x.Pins.Values.FirstOrDefault(v => ServoDeadPwm.Contains(v)
                     && (x.Pins.GetValueOrDefault("ENA") == v || x.Pins.GetValueOrDefault("ENB") == v)),
          _ => null,
        };
        if (pin is not null && ServoDeadPwm.Contains(pin))
          w.Add(Kind(x.Type).Name + " على طرف بيتعطّل فيه تنظيم الإضاءة والسرعة بسبب مكتبة السيرفو — شيلها وضيفها تاني تاخد طرف تاني.");
      }
    return w;
  }

  /// <summary>السطر اللي بيتطبع على القطعة.</summary>
  public static string Silk(EnclosurePart part) => part.Type switch
  {
    "ultrasonic" => $"HC-SR04 · TRIG {part.Pins["TRIG"]} · ECHO {part.Pins["ECHO"]}",
    "led" => $"LED · {part.Pins["SIG"]} · 220Ω",
    "buzzer" => $"ACTIVE BUZZER · {part.Pins["SIG"]}",
    "button" => $"PUSH BUTTON · {part.Pins["SIG"]} · INPUT_PULLUP",
    "battery9v" => "9V → VIN",
    "uno" => "ARDUINO UNO R3",
    "breadboard" => $"MINI BREADBOARD · 170",
    "motor" => "TT GEAR MOTOR · 65 mm WHEEL · L298N",
    "caster" => "BALL CASTER",
    "servo" => $"SG90 SERVO · {part.Pins["SIG"]} · 5V" + (part.LinkLid ? " · LID" : ""),
    "l298n" => $"L298N · ENA {part.Pins["ENA"]} · IN1 {part.Pins["IN1"]} · IN2 {part.Pins["IN2"]} · ENB {part.Pins["ENB"]} · IN3 {part.Pins["IN3"]} · IN4 {part.Pins["IN4"]}",
    "battery4aa" => "4 × AA = 6V → L298N",
    _ => part.Type.ToUpperInvariant(),
  };

  /// <summary>مواصفة العلبة كـ JSON: الأجسام والقطع والأسلاك والمقاومات.</summary>
  public static JsonObject ToSpec(EnclosureProject p, string? placeId = null, string? placeBodyId = null, bool resolve = false)
  {
    // Serialises bodies and parts as they are, then derives wires and resistors from the pin
    // assignments and part order.
    var bodies = new JsonArray();
    foreach (var b in p.Bodies)
      bodies.Add(new JsonObject
      {
        ["id"] = b.Id, ["kind"] = b.Kind, ["x"] = b.X, ["y"] = b.Y, ["z"] = b.Z,
        ["w"] = b.W, ["d"] = b.D, ["dia"] = b.Dia, ["h"] = b.H,
        ["material"] = b.Material, ["color"] = b.Color,
        ["rx"] = b.RotX, ["ry"] = b.RotY, ["rz"] = b.RotZ,
        ["outline"] = b.Outline is null ? null : new JsonArray(b.Outline.Select(pt => (JsonNode)new JsonArray(pt[0], pt[1])).ToArray()),
        // أشكال المجسم لو الجسم متكوّن منها.
        ["figure"] = b.Figure is null ? null : new JsonArray(b.Figure.Select(f => (JsonNode)new JsonObject
        {
          ["role"] = f.Role, ["x"] = f.X, ["y"] = f.Y, ["z"] = f.Z, ["w"] = f.W, ["h"] = f.H, ["d"] = f.D,
          ["color"] = f.Color, ["rot"] = f.Rot, ["tilt"] = f.Tilt, ["turn"] = f.Turn,
        }).ToArray()),
      });
    var parts = new JsonArray();
    foreach (var x in p.Parts)
      parts.Add(new JsonObject
      {
        ["id"] = x.Id, ["type"] = x.Type, ["body"] = x.Body, ["face"] = x.Face,
        ["u"] = x.U, ["v"] = x.V, ["rot"] = x.Rot, ["link"] = x.LinkLid,
      });

    // الأسلاك والمقاومات زي البريدبورد الحقيقية، وكلها راجعة للأردوينو.
    var wires = new JsonArray();
    var resistors = new JsonArray();
    // One counter is shared by every signal wire in the spec, cycling through the eight
    // SignalColors in Parts order.
    int color = 0;
    string Sig()
    {
      return SignalColors[color++ % SignalColors.Length];
    }
    void Wire(string from, string to, string c, string? label = null)
      => wires.Add(new JsonObject { ["from"] = from, ["to"] = to, ["color"] = c, ["label"] = label });
    string Ref(EnclosurePart x)
    {
      string n = x.Type switch
      {
        "ultrasonic" => "US", "led" => "LED", "buzzer" => "BZ", "button" => "BTN",
        "servo" => "SERVO", "motor" => "M", "l298n" => "DRV", "battery9v" => "9V", "battery4aa" => "AA",
        _ => x.Type.ToUpperInvariant()
      };
      var same = p.Parts.Where(q => q.Type == x.Type).ToList();
      // Example: two LEDs become LED1 and LED2, a single buzzer stays BZ, and motors are always
      // numbered, so one motor is M1.
      return same.Count > 1 || x.Type == "motor" ? $"{n}{same.IndexOf(x) + 1}" : n;
    }

    // Every part whose kind needs ground takes one hole, in Parts order.
    var groundSlots = p.Parts.Where(x => Kind(x.Type).NeedsGround).ToList();
    var groundHoles = new List<string>();
    if (groundSlots.Count > 0)
    {
      // The first bus jumps from the uno's GND to column 0 row 5, leaving rows 6 to 9 as ground
      // holes.
      Wire("uno.GND1", "bb.c0r5", Black, "GND · BUS");
      groundHoles.AddRange(Enumerable.Range(6, 4).Select(r => $"bb.c0r{r}"));   // الأربع ثقوب اللي تحت الباص
    }
    // A fifth grounded part opens a second bus on column 16 from another GND pin, giving four more
    // holes.
    if (groundSlots.Count > 4)
    {
      Wire("uno.GND3", "bb.c16r5", Black, "GND · BUS 2");
      groundHoles.AddRange(Enumerable.Range(6, 4).Select(r => $"bb.c16r{r}"));
    }
    int g = 0;
    string GroundHole() => groundHoles[g++];
    // ٥ فولت: لو قطعة واحدة بتاخده من الأردوينو على طول، ولو أكتر بيتوزّع من عمود ٨ على البريدبورد.
    var fiveV = p.Parts.Where(x => x.Type is "ultrasonic" or "servo").ToList();
    int fi = 0;
    // A single 5V part is wired straight to the uno; with two or more, each takes the next row
    // from 6 down column 8.
    string FiveV() => fiveV.Count <= 1 ? "uno.5V" : $"bb.c8r{6 + fi++}";
    if (fiveV.Count > 1) Wire("uno.5V", "bb.c8r5", Red, "5V · BUS");
    int li = 0;   // ترتيب الليدات على الخطوط
    foreach (var x in p.Parts)
    {
      switch (x.Type)
      {
        case "ultrasonic":
          Wire(FiveV(), $"{x.Id}.VCC", Red, $"5V · {Ref(x)} VCC");
          Wire($"uno.{x.Pins["TRIG"]}", $"{x.Id}.TRIG", Sig(), $"{x.Pins["TRIG"]} · {Ref(x)} TRIG");
          Wire($"uno.{x.Pins["ECHO"]}", $"{x.Id}.ECHO", Sig(), $"{x.Pins["ECHO"]} · {Ref(x)} ECHO");
          Wire($"{x.Id}.GND", GroundHole(), Black, $"GND · {Ref(x)}");
          break;
        case "led":
          // Example: the first LED uses columns 0 and 4, with the resistor from c0r1 to c4r1, the
          // pin wire at c0r3 and the anode at c4r3.
          var (sig, neg) = LedColumns[li++];
          // المقاومة ٢٢٠ أوم بين العمودين: سلك الأردوينو على عمود، والرجل الموجبة على التاني.
          string c = Sig();
          resistors.Add(new JsonObject { ["from"] = $"bb.c{sig}r1", ["to"] = $"bb.c{neg}r1" });
          Wire($"uno.{x.Pins["SIG"]}", $"bb.c{sig}r3", c, $"{x.Pins["SIG"]} · {Ref(x)} 220Ω");
          Wire($"{x.Id}.ANODE", $"bb.c{neg}r3", c, $"{x.Pins["SIG"]} · {Ref(x)} +");
          Wire($"{x.Id}.CATHODE", GroundHole(), Black, $"GND · {Ref(x)}");
          break;
        case "buzzer":
          Wire($"uno.{x.Pins["SIG"]}", $"{x.Id}.+", Sig(), $"{x.Pins["SIG"]} · {Ref(x)}");
          Wire($"{x.Id}.-", GroundHole(), Black, $"GND · {Ref(x)}");
          break;
        case "button":
          Wire($"uno.{x.Pins["SIG"]}", $"{x.Id}.A", Sig(), $"{x.Pins["SIG"]} · {Ref(x)}");
          Wire($"{x.Id}.B", GroundHole(), Black, $"GND · {Ref(x)}");
          break;
        case "battery9v":
          Wire($"{x.Id}.+", "uno.VIN", Red, "VIN · 9V +");
          Wire($"{x.Id}.-", "uno.GND2", Black, "GND · 9V −");
          break;
        case "servo":
          Wire(FiveV(), $"{x.Id}.VCC", Red, $"5V · {Ref(x)}");
          Wire($"uno.{x.Pins["SIG"]}", $"{x.Id}.SIG", Sig(), $"{x.Pins["SIG"]} · {Ref(x)} SIG");
          Wire($"{x.Id}.GND", GroundHole(), Black, $"GND · {Ref(x)}");
          break;
        case "l298n":
          foreach (string role in Kind("l298n").Roles)
            Wire($"uno.{x.Pins[role]}", $"{x.Id}.{role}", Sig(), $"{x.Pins[role]} · {Ref(x)} {role}");
          Wire($"{x.Id}.GND", GroundHole(), Black, $"GND · {Ref(x)} (common)");
          break;
        case "battery4aa":
          // The motor battery is wired to the first driver and skipped when there is none.
          var drv = p.Parts.FirstOrDefault(d => d.Type == "l298n");
          if (drv is null) break;
          Wire($"{x.Id}.+", $"{drv.Id}.VIN", Red, "6V · DRV VIN");
          Wire($"{x.Id}.-", $"{drv.Id}.GND", Black, "GND · DRV");
          break;
        case "motor":
          var din = p.Parts.FirstOrDefault(d => d.Type == "l298n");
          if (din is null) break;
          // الموتور التاني على OUT3 و OUT4.
          bool cross = p.Parts.Where(m => m.Type == "motor").ToList().IndexOf(x) == 1;
          Wire($"{x.Id}.M1", $"{din.Id}.{(cross ? "OUT3" : "OUT1")}", Red, $"{(cross ? "OUT3" : "OUT1")} · {Ref(x)}");
          Wire($"{x.Id}.M2", $"{din.Id}.{(cross ? "OUT4" : "OUT2")}", Black, $"{(cross ? "OUT4" : "OUT2")} · {Ref(x)}");
          break;
      }
    }

    // الأردوينو والبريدبورد بأسماء ثابتة (uno و bb) عشان الأسلاك بتشاور عليهم.
    foreach (var o in parts.OfType<JsonObject>())
    {
      // Fixed refs are added after the components array is built, and wires already point at "uno"
      // and "bb".
      if ((string)o["type"]! == "uno") o["ref"] = "uno";
      if ((string)o["type"]! == "breadboard") o["ref"] = "bb";
    }
    return new JsonObject
    {
      ["t"] = p.T, ["m"] = p.M, ["bodies"] = bodies,
      ["components"] = parts, ["wires"] = wires, ["resistors"] = resistors,
      ["place"] = placeId, ["placeBody"] = placeBodyId, ["resolve"] = resolve,
    };
  }

  /// <summary>ألوان أسلاك الإشارة بالدور (الأسود والأحمر للكهربا بس).</summary>
  private static readonly string[] SignalColors = ["#f2c12e", "#2fae5b", "#ef7d22", "#8a4fd6", "#2f7fe0", "#e8e8e8", "#e05aa0", "#38c6c6"];

  /// <summary>
  /// Driver ENA and ENB prefer PwmPins, its IN pins prefer A0 to A5, and other kinds use their
  /// Preferred list or nothing before falling back to AllPins.
  /// </summary>
  private static IEnumerable<string> PrefsFor(string type, string role)
    => type == "l298n"
      ? role is "ENA" or "ENB" ? PwmPins : ["A0", "A1", "A2", "A3", "A4", "A5"]
      : Preferred.GetValueOrDefault(type) ?? [];
}
