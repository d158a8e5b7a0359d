/*
 * Provides a fixed, bilingual library of tips on electronic components and program blocks, and
 * picks one tip per calendar day. Each Tip is built from, in order, an all-caps English title, an
 * Arabic title, an Arabic body, a short code or wiring snippet, and an English body. The snippet
 * may be null, as the breadboard entry shows, so anything that renders it has to handle a missing
 * snippet. The array holds 29 entries, and its order decides which tip each day shows. GetDailyTip
 * keeps no state, so every call on the same local date returns the same entry.
 */
using CylaRex.Services;

namespace CylaRex.Services;

/// <summary>
/// Component &amp; block tips — a curated library plus a daily rotation.
/// </summary>
public static class TipsService
{
    /// <summary>The in-app library — component kits and block behaviours, bilingual.</summary>
    public static readonly Tip[] All = new[]
    {
        new Tip("LED", "الليد",
            "ليد بينوّر لما يعدّي فيه تيار. وصّله دايمًا بمقاومة من ٢٢٠ أوم لـ ١ كيلو أوم.\n" +
            "الرِّجل الطويلة هي الموجب (+)، والقصيرة هي السالب (−).",
            "R = 220Ω – 1kΩ   ·   Anode (+) / Cathode (−)",
            "Light-emitting diode. Always connect with a resistor (220Ω–1kΩ).\n" +
            "Long leg = Anode (+)  |  Short leg = Cathode (−)"),

        new Tip("RESISTOR", "المقاومة",
            "بتحدّ من التيار الكهربائي. استخدمها دايمًا مع الليد عشان تحميه.\n" +
            "الحلقات الملوّنة اللي عليها هي اللي بتحدد قيمتها.",
            "220Ω   ·   330Ω   ·   1kΩ",
            "Limits current flow. Always use with LEDs to protect them.\n" +
            "Common values: 220Ω, 330Ω, 1kΩ. Colour bands show the value."),

        new Tip("POTENTIOMETER", "المقاومة المتغيّرة",
            "دوّر المؤشر تتغيّر القراءة من ٠ لـ ١٠٢٣.\n" +
            "وصّل الطرف الأوسط بطرف تناظري على الأردوينو، والطرفين التانيين بالـ٥ فولت والأرضي.",
            "analogRead(A0 – A5);   // 0 – 1023",
            "Variable resistor. Turn the knob to change the reading 0–1023.\n" +
            "Connect the middle pin to an analog pin (A0–A5), the outer pins to 5V and GND."),

        new Tip("BUTTON", "الزرار",
            "الزرار بيوصّل الطرف بالسلك التاني وهو مضغوط بس. وهو مش مضغوط الطرف بيبقى سايب وبيقرا قيم عشوائية.\n" +
            "الحل: وصّل رِجل الزرار التانية بالأرضي، وفعّل المقاومة الداخلية للطرف — مش مضغوط = عالي، مضغوط = منخفض.",
            "pinMode(pin, INPUT_PULLUP);\n// released = HIGH   pressed = LOW",
            "A pushbutton only connects the pin while pressed; released, the pin floats and reads at random.\n" +
            "Wire the other leg to GND and use INPUT_PULLUP: released = HIGH, pressed = LOW."),

        new Tip("BUZZER", "البازر",
            "البازر النشط بيصفّر بنغمة ثابتة لما طرفه يبقى عالي. وصّله بأي طرف رقمي.\n" +
            "ولو عايز نغمات مختلفة على الأردوينو الحقيقي، استخدم بازر سلبي مع دالة النغمة — وبتشتغل على أي طرف رقمي.",
            "digitalWrite(pin, HIGH);   // active buzzer\ntone(pin, 440);            // passive buzzer",
            "An active buzzer beeps at a fixed pitch when its pin is HIGH. Connect it to any digital pin.\n" +
            "For different pitches on a real Arduino, use a passive buzzer with tone() — it works on any digital pin."),

        new Tip("SERVO MOTOR", "السيرفو",
            "بيلفّ لزاوية محددة من ٠ لـ ١٨٠ درجة.\n" +
            "على الأردوينو الحقيقي مكتبة السيرفو بتشتغل من أي طرف رقمي، والمحاكي بيطلب طرف من ٣ أو ٥ أو ٦ أو ٩ أو ١٠ أو ١١.\n" +
            "خلّي بالك: وجود السيرفو بيوقف الخرج التناظري على الطرفين ٩ و١٠.",
            "servo.write(0 – 180);\nSimulator pins: 3, 5, 6, 9, 10, 11",
            "Rotates to a precise angle (0°–180°).\n" +
            "On a real Arduino the Servo library works on any digital pin; the simulator expects pin 3, 5, 6, 9, 10 or 11.\n" +
            "Note: using Servo disables analogWrite() on pins 9 and 10."),

        new Tip("DC MOTOR", "الموتور",
            "موتور بيلفّ لقدّام ولورا. ما توصّلوش بالأردوينو مباشرة أبدًا!\n" +
            "محتاج درايفر موتور عشان تتحكم في اتجاهه وسرعته بأمان.",
            "Arduino  >  L298N  >  DC Motor",
            "Spins forward or backward. Never connect directly to Arduino!\n" +
            "Requires an L298N driver module for safe speed & direction control."),

        new Tip("L298N MOTOR DRIVER", "درايفر الموتور",
            "بيتحكم في اتجاه وسرعة لحد موتورين.\n" +
            "بيتغذّى من مصدر خارجي (عادةً من ٦ لـ ١٢ فولت)، وأطراف التفعيل بتتحكم في السرعة بإشارة النبضات.",
            "IN1 – IN4 = direction   ·   ENA / ENB = PWM speed   ·   6 – 12V",
            "Controls direction & speed of up to 2 DC motors.\n" +
            "Needs external power (typically 6–12V). EN pins control speed via PWM."),

        new Tip("SMOKE SENSOR", "حساس الدخان",
            "بيحس بالدخان أو الغاز القابل للاشتعال، وليه خرجين.\n" +
            "الخرج الرقمي DO بيبقى منخفض لما الدخان يعدّي حدّ معيّن، وعالي في الهوا النضيف — زي الموديولات الحقيقية.\n" +
            "والخرج التناظري بيدّيك مستوى الدخان من ٠ لـ ١٠٢٣.",
            "DO = digitalRead   ·   AO = analogRead (0 – 1023)",
            "Detects smoke or combustible gas. It has two outputs.\n" +
            "Digital output (DO) goes LOW past the threshold and stays HIGH in clean air, like real MQ modules.\n" +
            "Analog output (AO) gives the smoke level 0–1023."),

        new Tip("LDR LIGHT SENSOR", "حساس الضوء",
            "بيدّي قراءة من ٠ لـ ١٠٢٣ حسب شدة الإضاءة. وصّله بطرف تناظري.\n" +
            "في التوصيلة المعتادة (الحساس ناحية الـ٥ فولت والمقاومة ناحية الأرضي): ضوء أكتر = قراءة أعلى.",
            "analogRead(A0 – A5);   // 0 – 1023",
            "Light-Dependent Resistor. Returns 0–1023 based on brightness.\n" +
            "In the usual wiring (LDR to 5V, resistor to GND): more light = higher value."),

        new Tip("INFRARED SENSOR", "حساس الأشعة تحت الحمراء",
            "بيكشف الأجسام والعوائق القريبة بالأشعة تحت الحمراء.\n" +
            "خرجه رقمي: بيبقى منخفض لما يلاقي جسم قدّامه، وعالي لما الطريق فاضي.",
            "obstacle = LOW   ·   clear = HIGH",
            "Detects nearby objects or obstacles using infrared light.\n" +
            "Digital output: LOW when an object is detected, HIGH when the path is clear."),

        new Tip("ULTRASONIC SENSOR", "حساس المسافة",
            "بيقيس المسافة من ٢ لـ ٤٠٠ سم بالموجات فوق الصوتية.\n" +
            "طرف الإطلاق بيبعت النبضة، وطرف الصدى بيقيس وقت رجوعها.",
            "Trig = send pulse   ·   Echo = return time",
            "Measures distance (2–400 cm) using sound waves.\n" +
            "Trig pin = sends pulse  |  Echo pin = measures return time."),

        new Tip("DHT SENSOR", "حساس الحرارة والرطوبة",
            "بيقيس درجة الحرارة ونسبة الرطوبة على سلك بيانات واحد.\n" +
            "فيه نوعين: نوع أساسي، ونوع أدق في القياس.",
            "DHT11 = basic   ·   DHT22 = high accuracy",
            "Measures Temperature (°C) and Humidity (%).\n" +
            "Single data pin. DHT11 = basic, DHT22 = high accuracy."),

        new Tip("9V BATTERY", "البطارية",
            "بطارية ٩ فولت بتغذّي الدايرة من بره.\n" +
            "وصّل الموجب (+) بطرف دخل الجهد على الأردوينو، والسالب (−) بالأرضي.",
            "(+) = VIN   ·   (−) = GND",
            "External 9V power supply for the circuit.\n" +
            "Connect (+) to Arduino VIN and (−) to GND."),

        new Tip("BREADBOARD", "لوحة التجارب",
            "لوحة بتبني عليها الدواير من غير لحام.\n" +
            "كل ٥ ثقوب جنب بعض في نفس الصف متوصّلين ببعض كهربائيًا.",
            null,
            "Prototyping board. Build circuits without soldering.\n" +
            "Each horizontal row (5 holes) is electrically connected."),

        new Tip("DIGITAL WRITE", "بلوك الخرج الرقمي",
            "بيخلّي الطرف عالي (٥ فولت) أو منخفض (٠ فولت).\n" +
            "استخدمه عشان تشغّل أو تطفّي ليد أو بازر أو ريلاي.",
            "digitalWrite(pin, HIGH);   // 5V\ndigitalWrite(pin, LOW);    // 0V",
            "Sets a digital pin to HIGH (5V) or LOW (0V).\n" +
            "Use it to turn LEDs, buzzers, or relays ON and OFF."),

        new Tip("ANALOG WRITE", "بلوك الخرج التناظري",
            "بيطلّع إشارة نبضات بقيمة من ٠ لـ ٢٥٥ عشان تتحكم في الإضاءة أو السرعة.\n" +
            "بيشتغل بس على الأطراف ٣ و٥ و٦ و٩ و١٠ و١١.",
            "analogWrite(pin, 0 – 255);\nPWM pins: 3, 5, 6, 9, 10, 11",
            "Outputs a PWM signal (0–255) to control brightness or motor speed.\n" +
            "Only works on PWM-capable pins: 3, 5, 6, 9, 10, 11."),

        new Tip("SERVO WRITE", "بلوك السيرفو",
            "بيحرّك السيرفو لزاوية محددة من ٠ لـ ١٨٠ درجة.\n" +
            "في المحاكي اختار طرف من ٣ أو ٥ أو ٦ أو ٩ أو ١٠ أو ١١، وعلى الأردوينو الحقيقي أي طرف رقمي بينفع.",
            "servo.write(angle);   // 0 – 180",
            "Rotates a servo motor to a precise angle between 0° and 180°.\n" +
            "In the simulator pick pin 3, 5, 6, 9, 10 or 11; on a real Arduino any digital pin works."),

        new Tip("MOTOR CONTROL", "بلوك التحكم في الموتور",
            "بيتحكم في درايفر الموتور: الاتجاه (قدّام / ورا / وقوف) والسرعة من ٠ لـ ٢٥٥.\n" +
            "ما توصّلش الموتور بالأردوينو مباشرة — استخدم الدرايفر دايمًا!",
            "L298N:  IN1 / IN2 = direction   ·   ENA = analogWrite(0 – 255)",
            "Controls an L298N driver: sets direction (Forward / Backward / Stop) and PWM speed (0–255).\n" +
            "Never connect a DC motor directly to the Arduino!"),

        new Tip("MAP VALUE", "بلوك تحويل المدى",
            "بيحوّل قيمة من مدى لمدى تاني.\n" +
            "الاستخدام المشهور: تحويل قراءة تناظرية من ٠ لـ ١٠٢٣ لقيمة خرج من ٠ لـ ٢٥٥.",
            "map(value, 0, 1023, 0, 255);",
            "Remaps a value from one range to another.\n" +
            "Classic use: convert analog input (0–1023) to PWM output (0–255)."),

        new Tip("FOREVER", "بلوك التكرار الدائم",
            "بيشغّل البلوكات اللي جوّاه من غير توقف — زي دالة الحلقة في الأردوينو.\n" +
            "حط المنطق الأساسي بتاعك كله جوّاه.",
            "void loop() { … }",
            "Runs its child blocks in an infinite loop — like the Arduino loop() function.\n" +
            "Put all your main logic inside a Forever block."),

        new Tip("IF CONDITION", "بلوك الشرط",
            "بيفحص قيمة طرف: لو الشرط صح بينفّذ الجزء الأول، ولو غلط بينفّذ جزء «وإلا».\n" +
            "عشان تضيف جزء «وإلا»، اضغط زرار الإضافة اللي على البلوك.",
            "if (condition) { … } else { … }",
            "Checks a pin value. Runs 'if' blocks when true, 'else' blocks when false.\n" +
            "Click '+ else' on the block to add the else branch."),

        new Tip("WHILE LOOP", "بلوك طالما",
            "بيكرر البلوكات اللي جوّاه طول ما الشرط لسه صح.\n" +
            "نصيحة: استخدم شرط المنفذ التسلسلي عشان الحلقة تتفاعل فورًا مع اللي بتبعته.",
            "while (condition) { … }",
            "Repeats child blocks as long as the condition stays true.\n" +
            "Tip: use the SERIAL condition for real-time reactive loops."),

        new Tip("FOR LOOP", "بلوك التكرار المحدود",
            "بيكرر البلوكات اللي جوّاه عدد مرات محدد.\n" +
            "ممتاز لتسلسل وميض الليد، أو إنك تبعت عدد معيّن من النبضات للموتور.",
            "for (int i = 0; i < N; i++) { … }",
            "Repeats child blocks a fixed number of times (N).\n" +
            "Great for LED blink sequences or sending N pulses to a motor."),

        new Tip("DELAY", "بلوك الانتظار",
            "بيوقّف التنفيذ عدد معيّن من المللي ثانية.\n" +
            "١٠٠٠ مللي ثانية = ثانية واحدة، و٥٠٠ = نص ثانية.",
            "delay(1000);   // 1 s",
            "Pauses execution for a set number of milliseconds.\n" +
            "1000 ms = 1 second  |  500 ms = half a second."),

        new Tip("SERIAL BEGIN", "بلوك بدء الاتصال التسلسلي",
            "بيحدد سرعة الاتصال التسلسلي (الافتراضي ٩٦٠٠).\n" +
            "في المحاكي هو بلوك شكلي — لكن على الأردوينو الحقيقي لازم السرعة دي تطابق السرعة المختارة في شاشة المراقبة.",
            "Serial.begin(9600);",
            "Declares the baud rate for serial communication (default: 9600).\n" +
            "Visual only in the simulator — on a real Arduino it must match the Serial Monitor's baud rate."),

        new Tip("SERIAL PRINT", "بلوك الطباعة",
            "بيبعت نص أو قيمة لشاشة المراقبة التسلسلية من غير سطر جديد في الآخر.\n" +
            "لو عايز كل خرج على سطر لوحده، استخدم بلوك الطباعة بسطر جديد.",
            "Serial.print(x);",
            "Sends text or a value to the Serial Monitor without adding a newline.\n" +
            "Use Serial Println if you want each output on its own line."),

        new Tip("SERIAL PRINTLN", "بلوك الطباعة بسطر جديد",
            "بيبعت نص أو قيمة لشاشة المراقبة التسلسلية وبيضيف سطر جديد لوحده.\n" +
            "كل مرة بيتنفّذ فيها، الخرج بيظهر على سطر جديد.",
            "Serial.println(x);",
            "Sends text or a value to the Serial Monitor and adds a newline automatically.\n" +
            "Each call appears on a new line in the monitor window."),

        new Tip("SERIAL READ", "بلوك القراءة التسلسلية",
            "بيقرا عنصر واحد من طابور المدخلات اللي اتبعتت من شاشة المراقبة.\n" +
            "استخدم شرط المنفذ التسلسلي في بلوك الشرط أو بلوك طالما عشان تتفاعل مع القيم من غير ما تقراها.",
            "Serial.read();",
            "Reads one item from the serial input queue (sent via Serial Monitor).\n" +
            "Use the SERIAL condition in If/While to react to values without reading them first."),
    };

    /// <summary>Tip of the day — cycles deterministically by day of year.</summary>
    public static Tip GetDailyTip()
    {
        // DayOfYear runs from 1 to 365, or 366 in a leap year, so the remainder always falls
        // between 0 and All.Length - 1. Because counting starts at 1, January 1 gives 1 % 29 = 1
        // and shows the second entry (RESISTOR). The first entry (LED) appears only on days 29,
        // 58, 87 and so on. DateTime.Today uses the device's local date, so the tip changes at
        // local midnight, not at UTC midnight. The cycle restarts every year, so the order is
        // broken at New Year. December 31 is day 365 in a normal year, giving index 17 (SERVO
        // WRITE), and the next day goes back to index 1. An empty array would make this a modulo
        // by zero, so All must keep at least one entry.
        var idx = DateTime.Today.DayOfYear % All.Length;
        // The same index comes back for the whole day and on every device that shares the local
        // date. Adding, removing or reordering entries in All changes which tip shows on every
        // date from then on.
        return All[idx];
    }
}
