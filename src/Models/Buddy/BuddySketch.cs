/*
 * Turns a buddy's mounted components into an Arduino sketch and returns the list of rules that
 * sketch encodes. Generate takes the first component of each sensor and output type, plus every
 * lamp. It then fills four buffers in a fixed order: pin constants, setup pin modes, wiring notes
 * and loop rule blocks. A rule block is added only when both parts it links exist, and some blocks
 * reuse variables declared by earlier ones. The buffers are finally joined into a header comment,
 * the optional Servo include and distance helper, setup() and loop().
 */
using System.Text;
using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

/// <summary>
/// بيقرا بطل اللاعب ويطلع كود Arduino حقيقي يشتغل على لوحة أردوينو.
/// الفكرة: عند كل نوع جزء قطعة حسّاس/خرج — ونفس القواعد اللي عاش بيها المحاكي
/// بيترجمها لـ if/else في اللوب. الاتنين شغالين على نفس الـ tick بالظبط،
/// فاللي هيعمله في المحاكي هيعمله في الواقع.
/// </summary>
public static class BuddySketch
{
    /// <returns>الكود، وطباعة بالقواعد اللي اتحطت (عشان المعلم يوريها للطفل)</returns>
    public static (string Code, List<BuddyRule> Rules) Generate(BuddyConfig buddy)
    {
        var comps = buddy.Body.Components;
        // With no components there is nothing to wire, so the code comes back null and the rule
        // list empty.
        if (comps.Count == 0) return (null, new List<BuddyRule>());

        // Only the first component of each type is used, so extra sensors of the same type are
        // ignored; lamps, by contrast, are all kept.
        MountedComponent First(MountType t) => comps.FirstOrDefault(c => c.Type == t);

        var eyes = First(MountType.Ultrasonic);
        var ir = First(MountType.IR);
        var light = First(MountType.Light);
        var smoke = First(MountType.Smoke);
        var button = First(MountType.Button);
        var buzzer = First(MountType.Buzzer);
        var servo = First(MountType.Servo);
        var motor = First(MountType.Motor);
        var lamps = comps.Where(c => c.Type is MountType.Led or MountType.RgbLed or MountType.Lamp).ToList();

        var rules = new List<BuddyRule>();
        var loopBody = new StringBuilder();
        var setupPins = new StringBuilder();
        var defines = new StringBuilder();
        var wiring = new List<string>();

        bool needsServo = false, needsDist = false;
        // Drops a leading 'D', so a label like "D7" becomes the literal 7 in the constant; any
        // other label is copied as is.
        string hasPin(MountedComponent c) => c.Pin.StartsWith('D') ? c.Pin[1..] : c.Pin;

        // Each wired part adds both a const int line to the sketch and a wiring line for the
        // header, so the two lists stay in the same order.
        void Wire(string constName, MountedComponent c, string emoji, string labelAr, string note = null)
        {
            defines.AppendLine($"const int {constName} = {hasPin(c)};");
            wiring.Add($"   {emoji} {labelAr} ← الطرف {c.Pin}" + (note == null ? "" : $"   ({note})"));
        }

        string buddyName = string.IsNullOrWhiteSpace(buddy.Name) ? "بطلي" : buddy.Name;

        // ===== الوصلات =====
        if (eyes != null)
        {
            // The ultrasonic sensor gets no pinMode in setup because readDistanceCm switches its
            // single pin between output and input on every reading.
            Wire("PIN_EYES", eyes, "📡", "حسّاس المسافة HC-SR04", "وصّل TRIG وECHO مع بعض على نفس الطرف");
            needsDist = true;
        }
        if (ir != null)
        {
            Wire("PIN_IR", ir, "🔴", "حسّاس IR (طرف DO)");
            setupPins.AppendLine("  pinMode(PIN_IR, INPUT);");
        }
        if (light != null)
        {
            Wire("PIN_LIGHT_SENSOR", light, "🌞", "حسّاس الضوء LDR (طرف DO)");
            setupPins.AppendLine("  pinMode(PIN_LIGHT_SENSOR, INPUT);");
        }
        if (smoke != null)
        {
            Wire("PIN_SMOKE", smoke, "💨", "حسّاس الدخان MQ-2 (طرف DO)");
            setupPins.AppendLine("  pinMode(PIN_SMOKE, INPUT);");
        }
        if (button != null)
        {
            Wire("PIN_BUTTON", button, "🔘", "الزرار", "الطرف التاني على GND");
            // INPUT_PULLUP keeps the pin HIGH until the button connects it to GND, which is why
            // the button rules test for LOW.
            setupPins.AppendLine("  pinMode(PIN_BUTTON, INPUT_PULLUP);");
        }
        for (int i = 0; i < lamps.Count; i++)
        {
            // A single lamp is named PIN_LAMP; with several lamps they become PIN_LAMP_1,
            // PIN_LAMP_2 and so on, and lampPin and the IR rule depend on this same scheme.
            var name = lamps.Count == 1 ? "PIN_LAMP" : $"PIN_LAMP_{i + 1}";
            Wire(name, lamps[i], "💡", i == 0 ? "اللمبة" : $"لمبة {i + 1}");
            setupPins.AppendLine($"  pinMode({name}, OUTPUT);");
        }
        if (buzzer != null)
        {
            Wire("PIN_BUZZER", buzzer, "🔊", "البازر");
            setupPins.AppendLine("  pinMode(PIN_BUZZER, OUTPUT);");
        }
        if (motor != null)
        {
            Wire("PIN_MOTOR", motor, "🛞", "الموتور (عبر ترانزستور أو درايفر)");
            setupPins.AppendLine("  pinMode(PIN_MOTOR, OUTPUT);");
        }
        if (servo != null)
        {
            Wire("PIN_SERVO", servo, "💪", "السيرفو (السلك البرتقاني)");
            defines.AppendLine("Servo armServo;                 // ذراع البطل");
            setupPins.AppendLine("  armServo.attach(PIN_SERVO);");
            setupPins.AppendLine("  armServo.write(90);           // الذراع في النص");
            needsServo = true;
        }

        // Resolves the first lamp's constant under the lamp loop's naming; it is only emitted by
        // rules that first check lamps.Count > 0.
        string lampPin = lamps.Count == 1 ? "PIN_LAMP" : "PIN_LAMP_1";

        // ===== قواعد اللوب — كل واحدة مؤتمتة في المحاكي =====
        // 1️⃣ حسّاس الضوء → اللمبة بتنوّر في الضلمة
        bool hadRuleForLamp = false;
        // hadRuleForLamp records whether some rule already drives the first lamp, so that the IR
        // rule and the heartbeat do not also write to it.
        if (light != null && lamps.Count > 0)
        {
            rules.Add(new BuddyRule("🌙", "لو الدنيا ضلمت ← 💡 ينوّر لمبته لوحده"));
            loopBody.AppendLine("  // 🌙 قاعدة الضلمة: الحسّاس حسّ إن النور قلّ؟ نوّر اللمبة!");
            loopBody.AppendLine("  // (لو اشتغلت بالعكس عندك، بدّل HIGH بـ LOW — كل موديول ليه مزاجه 😄)");
            loopBody.AppendLine("  if (digitalRead(PIN_LIGHT_SENSOR) == HIGH) {");
            loopBody.AppendLine($"    digitalWrite({lampPin}, HIGH);   // ضلمة → نور");
            loopBody.AppendLine("  } else {");
            loopBody.AppendLine($"    digitalWrite({lampPin}, LOW);    // نهار → طفّي");
            loopBody.AppendLine("  }");
            loopBody.AppendLine();
            hadRuleForLamp = true;
        }

        // 2️⃣ الدخان → البازر يطلق إنذار
        if (smoke != null && buzzer != null)
        {
            rules.Add(new BuddyRule("🔥", "لو شمّ دخان ← 🚨 يطلق الإنذار"));
            loopBody.AppendLine("  // 🔥 قاعدة الحريقة: حسّاس الدخان شمّ حاجة؟ إنذار فوراً!");
            loopBody.AppendLine("  // (معظم موديولات MQ-2 بتنزل LOW لما تشم دخان)");
            loopBody.AppendLine("  if (digitalRead(PIN_SMOKE) == LOW) {");
            loopBody.AppendLine("    tone(PIN_BUZZER, 880);          // صوت إنذار عالي");
            // alarmOn is a loop-local flag; setting it stops the closing noTone step from
            // silencing this tick's alarm.
            loopBody.AppendLine("    alarmOn = true;");
            loopBody.AppendLine("  }");
            loopBody.AppendLine();
        }

        // 3️⃣ القرب الشديد → إنذار للحرامي
        if (eyes != null && buzzer != null)
        {
            rules.Add(new BuddyRule("🦹", "لو حد غريب قرّب ← 🚨 يطلق الإنذار"));
            loopBody.AppendLine("  // 🦹 قاعدة الحرامي: حد قرّب أقل من 20 سم؟ إنذار!");
            loopBody.AppendLine("  long dist = readDistanceCm(PIN_EYES);");
            // pulseIn returns 0 when no echo arrives within its 30000 µs timeout, so dist > 0
            // filters out a missing reading instead of treating it as something touching the
            // sensor.
            loopBody.AppendLine("  if (dist > 0 && dist < 20) {");
            loopBody.AppendLine("    tone(PIN_BUZZER, 660);");
            loopBody.AppendLine("    alarmOn = true;");
            loopBody.AppendLine("  }");
            loopBody.AppendLine();
        }

        // 4️⃣ عينه شافت عقبة → يقف الموتور
        if (eyes != null && motor != null)
        {
            rules.Add(new BuddyRule("👀", "لو شاف عقبة قدامه ← 🛑 يقف قبل ما يخبط"));
            loopBody.AppendLine("  // 👀 قاعدة الصناديق: عينه شافت عقبة قريبة؟ وقّف الموتور!");
            loopBody.AppendLine("  // (الروبوت الحقيقي ما بينطش زي الحدوتة — بيقف 😄)");
            // The thief rule already declares dist whenever a buzzer exists, since it needs only
            // eyes and a buzzer. Declaring dist again in the same loop scope would not compile, so
            // it is emitted here only when there is no buzzer.
            if (buzzer == null) loopBody.AppendLine("  long dist = readDistanceCm(PIN_EYES);");
            loopBody.AppendLine("  if (dist > 0 && dist < 15) {");
            loopBody.AppendLine("    digitalWrite(PIN_MOTOR, LOW);   // فيه عقبة → قف");
            loopBody.AppendLine("  } else {");
            loopBody.AppendLine("    digitalWrite(PIN_MOTOR, HIGH);  // الطريق فاضي → امشي");
            loopBody.AppendLine("  }");
            loopBody.AppendLine();
        }

        // 5️⃣ IR → لمبة/سيرفو بيشوف حاجة قدامه
        if (ir != null)
        {
            // لو فيه لمبتين: تانية بتشتغل بـ IR. لو فيه واحدة والـ LDR موجود أصلاً للضلمة:
            // نسيب الـ IR يطلق سيرفو/بازر بدل ما يزحم اللمبة
            if (lamps.Count >= 2 || (lamps.Count == 1 && !hadRuleForLamp))
            {
                // With two or more lamps the IR rule drives the second one. With exactly one lamp
                // it takes that lamp only if the darkness rule did not. For example, one lamp plus
                // a light sensor leaves IR wired but without a rule.
                string irLamp = lamps.Count >= 2 ? "PIN_LAMP_2" : lampPin;
                rules.Add(new BuddyRule("🔴", "لو حسّاس IR حسّ بحاجة قدامه ← 💡 ينوّر"));
                loopBody.AppendLine("  // 🔴 قاعدة الـ IR: حسّ بحاجة قريبة؟ نوّر!");
                loopBody.AppendLine("  // (معظم موديولات IR بتنزل LOW لما تشوف حاجة)");
                // The lamp mirrors the IR output on every tick: a LOW from the module turns the
                // lamp HIGH, and anything else turns it off.
                loopBody.AppendLine($"  digitalWrite({irLamp}, digitalRead(PIN_IR) == LOW ? HIGH : LOW);");
                loopBody.AppendLine();
                hadRuleForLamp = true; // خلاص اتشغلت
            }
        }

        // 6️⃣ الزرار → السيرفو يشاور (نبادل فريندلي 👋)
        if (button != null && servo != null)
        {
            // The button drives the servo wave when a servo exists, and falls back to the buzzer
            // tune only when there is no servo, so a button never gets both.
            rules.Add(new BuddyRule("🔘", "لو دوست على زراره ← 💪 يسلّم بذراعه"));
            loopBody.AppendLine("  // 🔘 قاعدة السلام: دوست على الزرار؟ البطل يسلّم بإيده!");
            loopBody.AppendLine("  if (digitalRead(PIN_BUTTON) == LOW) {");
            // The wave blocks for about 500 ms, which delays every later block in that tick.
            loopBody.AppendLine("    armServo.write(150); delay(250);");
            loopBody.AppendLine("    armServo.write(30);  delay(250);");
            loopBody.AppendLine("    armServo.write(90);              // رجّع الذراع في النص");
            loopBody.AppendLine("  }");
            loopBody.AppendLine();
        }
        else if (button != null && buzzer != null)
        {
            rules.Add(new BuddyRule("🔘", "لو دوست على زراره ← 🎵 يقول نغمة"));
            loopBody.AppendLine("  // 🔘 دوست على الزرار؟ نغمة ترحيب!");
            loopBody.AppendLine("  if (digitalRead(PIN_BUTTON) == LOW) {");
            loopBody.AppendLine("    tone(PIN_BUZZER, 523, 120); delay(140);");
            loopBody.AppendLine("    tone(PIN_BUZZER, 784, 180); delay(200);");
            loopBody.AppendLine("  }");
            loopBody.AppendLine();
        }

        // اسكت البازر لو مفيش خطر
        bool usesAlarm = loopBody.ToString().Contains("alarmOn");
        // usesAlarm is found by searching the generated text, so it is true exactly when the smoke
        // or thief rule was emitted. The noTone line is placed after those rules so the buzzer
        // goes quiet only on a tick where neither fired.
        if (usesAlarm)
        {
            loopBody.AppendLine("  // مفيش خطر؟ اسكت البازر");
            loopBody.AppendLine("  if (!alarmOn) noTone(PIN_BUZZER);");
            loopBody.AppendLine();
        }

        // لو مفيش قواعد (وفي موديول تاني) خلّي اللمبة تقول "أنا هنا"
        if (lamps.Count > 0 && !hadRuleForLamp && rules.Count == 0)
        {
            // The heartbeat blink is added only when lamps exist and no rule was produced at all,
            // so a lamp-only buddy still shows something.
            rules.Add(new BuddyRule("💓", "قلب بطلك ينبض بالنور"));
            loopBody.AppendLine("  // 💓 نبضة قلب البطل");
            loopBody.AppendLine($"  digitalWrite({lampPin}, HIGH); delay(400);");
            loopBody.AppendLine($"  digitalWrite({lampPin}, LOW);  delay(400);");
            loopBody.AppendLine();
        }

        // ===== ترويسة شرح الكود =====
        var sb = new StringBuilder();
        sb.AppendLine("/*");
        sb.AppendLine($"  🤖 {buddyName} — بطل حقيقي!");
        sb.AppendLine("  الكود ده اتولّد تلقائياً من البطل اللي بنيته في تطبيق ArdSim،");
        sb.AppendLine("  وبنفس القواعد اللي عاشها في مغامراته — بس المرة دي على لوحة أردوينو حقيقية!");
        sb.AppendLine();
        sb.AppendLine("  ✋ التوصيلات:");
        foreach (var w in wiring) sb.AppendLine(w);
        if (rules.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("  📜 قواعد البطل:");
            foreach (var r in rules) sb.AppendLine($"   {r.Emoji} {r.TitleAr}");
        }
        sb.AppendLine("*/");
        sb.AppendLine();

        // The Servo include is emitted only when a servo was wired, because the armServo object in
        // the defines needs it.
        if (needsServo) sb.AppendLine("#include <Servo.h>").AppendLine();
        sb.Append(defines);
        sb.AppendLine();
        sb.AppendLine("void setup() {");
        sb.Append(setupPins);
        sb.AppendLine("}");
        sb.AppendLine();

        if (needsDist)
        {
            sb.AppendLine("// 📡 يقيس المسافة بالسنتيمتر (TRIG وECHO على نفس الطرف)");
            sb.AppendLine("long readDistanceCm(int pin) {");
            sb.AppendLine("  pinMode(pin, OUTPUT);");
            sb.AppendLine("  digitalWrite(pin, LOW);  delayMicroseconds(2);");
            sb.AppendLine("  digitalWrite(pin, HIGH); delayMicroseconds(10);");
            sb.AppendLine("  digitalWrite(pin, LOW);");
            sb.AppendLine("  pinMode(pin, INPUT);");
            sb.AppendLine("  long duration = pulseIn(pin, HIGH, 30000);");
            // The echo time is the round trip in microseconds; dividing by 58 gives centimetres,
            // so 1160 µs gives 20 cm, the thief threshold.
            sb.AppendLine("  return duration / 58;   // الصوت راح ورجع");
            sb.AppendLine("}");
            sb.AppendLine();
        }

        sb.AppendLine("void loop() {");
        // Declaring alarmOn at the top of loop() resets it to false every tick and puts it in
        // scope for each alarm block below.
        if (usesAlarm) sb.AppendLine("  bool alarmOn = false;").AppendLine();
        sb.Append(loopBody);
        sb.AppendLine("  delay(50);   // نفس سرعة قلب البطل في المحاكي");
        sb.AppendLine("}");

        return (sb.ToString(), rules);
    }
}
