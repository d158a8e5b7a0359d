/*
 * Builds the fixed catalogue of fourteen beginner electronics lessons. Each Lesson holds Arabic
 * display text, metadata such as order, reward and duration, an ordered list of sections with
 * headed bullet lists, optional practical-exercise text and a multiple-choice quiz. GetAll is the
 * single public entry point: it calls every private factory and returns the results in teaching
 * order, whatever order the factories are declared in. Each factory builds a new object graph when
 * called, so changes a caller makes to returned lists or objects never reach later calls. Quiz
 * answers are stored as zero-based positions into each question's four options.
 */
namespace CylaRex.Models;

// ══════════════════════════════════════════════════════════════════════════════
public static class LessonLibrary
{
    /// <summary>
    /// Returns all lessons in teaching order by calling each factory once, at the position matching
    /// that lesson's OrderIndex, so index 0 holds OrderIndex 1 and index 13 holds OrderIndex 14.
    /// The expression body runs on every call, so each call rebuilds every Lesson, section,
    /// subsection, item list and quiz list; two calls give equal content in distinct objects. All
    /// factories are private, so a lesson not listed here cannot be reached from outside this
    /// class. Ids, OrderIndex values and list position are each written by hand in separate places,
    /// so adding or reordering a lesson means keeping all three in step.
    /// </summary>
    public static List<Lesson> GetAll() => new()
    {
        Lesson01_Arduino(),
        Lesson02_DCAC(),
        Lesson03_VoltCurrent(),
        Lesson04_ResistorFixed(),
        Lesson05_LED(),
        Lesson06_PWMDigital(),
        Lesson07_RGBStatic(),
        Lesson08_RGBDynamic(),
        Lesson09_Potentiometer(),
        Lesson10_AnalogPins(),
        Lesson11_PotWithLED(),
        Lesson12_Button(),
        Lesson13_SignalComparison(),
        Lesson14_FinalExam(),
    };

    /// <summary>
    /// First lesson: introduces the board, inputs, outputs and electric current. Like lessons 2 and
    /// 3, it assigns none of HasPractical, PracticalTitleAr or PracticalDescAr, so those keep
    /// whatever defaults Lesson gives them. Id "lesson_01" and OrderIndex 1 must stay in step with
    /// its first place in GetAll. XpReward 50 and DurationMinutes 30 are plain values copied onto
    /// the object; nothing in this class derives or checks them. The six sections run from
    /// definitions to a summary that leads into the four quiz questions.
    /// </summary>
    private static Lesson Lesson01_Arduino() => new Lesson
    {
        Id              = "lesson_01",
        TitleAr         = "مقدمة في الأردوينو",
        IntroText       = "سنبدأ الرحلة من الأساس، كأننا نفتح صندوق أدوات إلكترونية لأول مرة ⚡📦",
        DescAr          = "الأردوينو • المدخلات والمخرجات • التيار الكهربائي",
        Icon            = "⚡",
        OrderIndex      = 1,
        XpReward        = 50,
        DurationMinutes = 30,

        // ── Sections ────────────────────────────────────────────
        Sections = new List<LessonSection>
        {
            new LessonSection
            {
                // Each LessonSection pairs several values: an icon, a title, an accent colour
                // written as a '#'-prefixed six-digit hex string, a paragraph in ContentAr, and a
                // list of subsections. Sections stay in the order written here. This first section
                // frames the board as a small programmable controller running an
                // input-process-output cycle. The sections on inputs, outputs and the full loop
                // then expand that cycle one step at a time. Emoji and punctuation are part of the
                // string literals, so editing them changes the stored text directly.
                Icon = "🤖", TitleAr = "ما هو الأردوينو؟",
                AccentHex = "#00D4FF",
                ContentAr = "الأردوينو لوحة إلكترونية ذكية تحتوي على متحكم صغير (عقل) يمكن برمجته للتحكم في الأجهزة والتفاعل مع العالم المحيط.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // A LessonSubSection is a header, its own colour string and an ordered
                        // list of plain strings. Here the film-director image maps onto three
                        // stages: input, processing and output. The runs of spaces before each
                        // arrow are kept inside the literals, so any alignment between the three
                        // lines depends on those exact characters. The second subsection lists
                        // application areas and shares no data with the first; the two are only
                        // grouped under the same section.
                        Header   = "🎬  تخيله مثل مخرج أفلام",
                        ColorHex = "#00D4FF",
                        Items    = new List<string> {
                            "يستقبل معلومات  →  المدخلات 📥",
                            "يقرر ماذا يفعل  →  المعالجة 🧠",
                            "يرسل أوامر      →  المخرجات 📤",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🔧  استخداماته",
                        ColorHex = "#A855F7",
                        Items    = new List<string> {
                            "🤖  الروبوتات والسيارات الذكية",
                            "🔔  أنظمة الإنذار والأمان",
                            "💡  التحكم بالإضاءة الذكية",
                            "🌐  مشاريع إنترنت الأشياء (IoT)",
                        }
                    }
                }
            },
            new LessonSection
            {
                Icon = "📥", TitleAr = "المدخلات (Inputs)",
                AccentHex = "#22C55E",
                ContentAr = "المدخلات هي كل شيء يُعطي الأردوينو معلومات عن العالم المحيط — مثل حواس الإنسان تماماً، تُخبره بما يحدث من حوله.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Input examples: button, light sensor, temperature sensor, ultrasonic
                        // distance sensor, and the analog pins. The last item gives the A0–A5
                        // reading range as 0 to 1023. The analog lesson derives that same range
                        // from a 10-bit converter (2^10 = 1024 levels, counted from 0), and the
                        // potentiometer lesson uses it in its readings, so these texts state one
                        // fact in several places. The "simple example" subsection pairs a button
                        // press with a HIGH signal; the outputs section then answers that signal
                        // with a lit LED.
                        Header   = "📌  أمثلة على المدخلات",
                        ColorHex = "#22C55E",
                        Items    = new List<string> {
                            "زر (Button) 👉  يُعطي إشارة عند الضغط",
                            "حساس ضوء (LDR) 👉  يقيس شدة الضوء",
                            "حساس حرارة 🌡️  يقرأ درجة الحرارة",
                            "Ultrasonic 📡  يقيس المسافة بالموجات",
                            "الأطراف A0–A5  تقرأ قيماً من 0 إلى 1023",
                        }
                    },
                    new LessonSubSection {
                        Header   = "💡  مثال بسيط",
                        ColorHex = "#F59E0B",
                        Items    = new List<string> {
                            "عند الضغط على زر",
                            "→  الأردوينو يستقبل إشارة HIGH",
                            "→  يفهم أن هناك أمراً يجب فعله!",
                        }
                    }
                }
            },
            new LessonSection
            {
                Icon = "📤", TitleAr = "المخرجات (Outputs)",
                AccentHex = "#FF9800",
                ContentAr = "المخرجات هي الأشياء التي يتحكم فيها الأردوينو بعد معالجة المعلومات — تعمل على إشارة HIGH (5V) أو LOW (0V).",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Output examples mirror the input list: LED, DC motor, LCD, buzzer and
                        // servo, each tagged with its role. The paragraph states that outputs work
                        // on HIGH (5V) or LOW (0V), the two levels the digital-pin lesson returns
                        // to. The second subsection completes the button story from the inputs
                        // section, so the two "simple example" lists read as cause and effect: a
                        // press, then HIGH on a digital pin lights the LED. The header and colour
                        // string for these examples are repeated as literals rather than shared
                        // through a constant.
                        Header   = "📌  أمثلة على المخرجات",
                        ColorHex = "#FF9800",
                        Items    = new List<string> {
                            "LED 💡  مصدر ضوء بسيط للإشارة",
                            "محرك DC 🔄  للحركة والانتقال",
                            "شاشة LCD 📺  لعرض البيانات",
                            "جرس Buzzer 🔔  للتنبيه بالصوت",
                            "موتور Servo ⚙️  للتحكم الدقيق بالزاوية",
                        }
                    },
                    new LessonSubSection {
                        Header   = "💡  مثال بسيط",
                        ColorHex = "#F59E0B",
                        Items    = new List<string> {
                            "الأردوينو يُشغّل LED",
                            "→  عندما يُضغط على الزر",
                            "→  يُرسل إشارة HIGH للطرف الرقمي",
                        }
                    }
                }
            },
            new LessonSection
            {
                Icon = "🔄", TitleAr = "المدخلات والمخرجات معاً",
                AccentHex = "#A855F7",
                ContentAr = "الأردوينو يعمل بشكل مستمر: يقرأ المدخلات ← يعالج ← يُرسل الأوامر. هذا هو قلب أي مشروع إلكتروني!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Ties the two previous sections together as one cycle: read inputs,
                        // process, write outputs, repeat without stopping. The story subsection is
                        // a three-step example: a button as Input, the board deciding, and an LED
                        // as Output. The second subsection states the same cycle in general terms,
                        // with English labels in brackets. The final item's endless repetition is
                        // the idea later code listings express as loop().
                        Header   = "📖  قصة قصيرة",
                        ColorHex = "#A855F7",
                        Items    = new List<string> {
                            "👉  زر يُضغط  →  (Input)",
                            "🤔  الأردوينو يفكر ويقرر",
                            "💡  يُضيء LED  →  (Output)",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🎯  الدورة الكاملة",
                        ColorHex = "#58A6FF",
                        Items    = new List<string> {
                            "قراءة المدخلات (Read Inputs)",
                            "معالجة البيانات (Process)",
                            "إرسال الأوامر للمخرجات (Write Outputs)",
                            "تكرار الدورة بلا توقف ⟳",
                        }
                    }
                }
            },
            new LessonSection
            {
                Icon = "⚡", TitleAr = "التيار الكهربائي",
                AccentHex = "#F59E0B",
                ContentAr = "التيار الكهربائي هو حركة الإلكترونات داخل سلك. تخيله مثل الماء في الأنابيب 🚰 — نفس المنطق، نفس القوانين!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Current section. The water analogy maps battery to pump, wires to pipes,
                        // current to moving water and resistance to a narrowed pipe. The concepts
                        // subsection gives the units (volt, ampere, ohm), Ohm's law V = I × R, and
                        // the board's 5V supply with a 40mA limit per pin. The 40mA figure
                        // reappears as a quiz answer in lesson 3, and V = I × R reappears in the
                        // summary and in the second quiz question below. As a worked case, 5V
                        // across 250Ω gives I = 5 ÷ 250 = 0.02A, the 20mA answer used in lesson 3.
                        Header   = "🚰  تشبيه الماء",
                        ColorHex = "#00D4FF",
                        Items    = new List<string> {
                            "🔋  البطارية  =  مضخة الماء",
                            "🔌  الأسلاك   =  الأنابيب",
                            "⚡  التيار    =  الماء المتحرك",
                            "🧱  المقاومة  =  تضييق الأنبوب",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🧠  مفاهيم مهمة",
                        ColorHex = "#F59E0B",
                        Items    = new List<string> {
                            "⚡  الجهد (V)  —  القوة التي تدفع التيار، بالفولت",
                            "🔄  التيار (A) —  كمية الكهرباء المتدفقة، بالأمبير",
                            "🧱  المقاومة (Ω) — تُعيق التيار، بالأوم",
                            "📐  قانون أوم:  V = I × R",
                            "🔌  الأردوينو يعمل على 5V  •  حد كل طرف 40mA",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🔌  مثال عملي",
                        ColorHex = "#22C55E",
                        Items    = new List<string> {
                            "بطارية + سلك + LED",
                            "عند توصيل الدائرة → يمر التيار",
                            "يضيء LED 💡  — الفيزياء تعمل!",
                        }
                    }
                }
            },
            new LessonSection
            {
                Icon = "🎯", TitleAr = "خلاصة الدرس",
                AccentHex = "#22C55E",
                ContentAr = "كل ما تعلمته هو الأساس لكل مشروع إلكتروني. تأكد من فهمه جيداً قبل الانتقال للاختبار!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Closing summary: five one-line recaps of the lesson's ideas, ending
                        // again with Ohm's law. The second subsection tells the learner to swipe
                        // to start the quiz and states a 75% pass mark for earning XP. That
                        // percentage exists only in this text; nothing in this class reads or
                        // applies it. With four questions, 75% comes to three correct answers out
                        // of four.
                        Header   = "✅  ما تعلمته في هذا الدرس",
                        ColorHex = "#22C55E",
                        Items    = new List<string> {
                            "🤖  الأردوينو = عقل إلكتروني قابل للبرمجة",
                            "📥  المدخلات = معلومات تدخل إلى الأردوينو",
                            "📤  المخرجات = أوامر تخرج من الأردوينو",
                            "⚡  التيار الكهربائي = أساس عمل كل شيء",
                            "📐  قانون أوم:  V = I × R",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🚀  أنت جاهز للاختبار!",
                        ColorHex = "#F59E0B",
                        Items    = new List<string> {
                            "اسحب يساراً للبدء في أسئلة الاختبار",
                            "تحتاج 75% للنجاح وكسب الـ XP 🌟",
                        }
                    }
                }
            },
        },

        // ── Quiz Questions ──────────────────────────────────────
        Quiz = new List<QuizQuestion>
        {
            new() {
                // Each QuizQuestion holds the question text, an option list, CorrectIndex and an
                // explanation. CorrectIndex is a zero-based position into Options, so here 1 picks
                // the second entry, "5 فولت". The answer and the option list are linked only by
                // position: reordering or inserting options without updating CorrectIndex changes
                // which option counts as right. In this quiz the answers sit at indexes 1, 1, 2
                // and 2. The third explanation names the wrong options as outputs, so it depends
                // on the option wording staying as written.
                QuestionAr   = "كم يبلغ جهد عمل الأردوينو الأساسي (UNO)؟",
                Options      = new() { "3.3 فولت", "5 فولت", "9 فولت", "12 فولت" },
                CorrectIndex = 1,
                ExplanationAr= "Arduino UNO يعمل على 5 فولت. بعض الأنواع تعمل على 3.3V لكن UNO القياسي يعمل دائماً على 5V.",
            },
            new() {
                QuestionAr   = "ما هو قانون أوم الصحيح؟",
                Options      = new() { "V = I + R", "V = I × R", "I = V × R", "R = V + I" },
                CorrectIndex = 1,
                ExplanationAr= "قانون أوم: الجهد (V) = التيار (I) × المقاومة (R). هو أساس حساب الدوائر الكهربية.",
            },
            new() {
                QuestionAr   = "أي مما يلي يُعتبر مدخلاً (Input) للأردوينو؟",
                Options      = new() { "LED 💡", "محرك DC 🔄", "مستشعر Ultrasonic 📡", "جرس Buzzer 🔔" },
                CorrectIndex = 2,
                ExplanationAr= "مستشعر Ultrasonic مدخل لأنه يُرسل معلومات إلى الأردوينو. LED والمحرك والجرس هي مخرجات.",
            },
            new() {
                QuestionAr   = "بماذا يُقاس التيار الكهربائي؟",
                Options      = new() { "فولت (V)", "أوم (Ω)", "أمبير (A)", "واط (W)" },
                CorrectIndex = 2,
                ExplanationAr= "التيار يُقاس بالأمبير (A). الفولت للجهد، الأوم للمقاومة، الواط للقدرة الكهربية.",
            },
        }
    };

    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson04_ResistorFixed() => new Lesson
    {
        Id              = "lesson_04",
        TitleAr         = "المقاومة الثابتة",
        IntroText       = "وراء كل دائرة إلكترونية سليمة مقاومة تحمي وتتحكم — لنفهمها من الصفر 🧱⚡",
        DescAr          = "المقاومة الثابتة • شيفرة الألوان • التوصيل على التوالي والتفرع",
        Icon            = "🧱",
        OrderIndex      = 4,
        XpReward        = 60,
        DurationMinutes = 35,
        HasPractical    = true,
        PracticalTitleAr= "🔬  وقت التطبيق العملي!",
        PracticalDescAr = "افتح المحاكي وطبّق قراءة شيفرة ألوان المقاومة:\n① أضف أردوينو 🤖\n② أضف LED 💡 ومقاومة 220Ω 🧱\n③ قراءة الشرائط: أحمر-أحمر-بني = 220Ω ✅\n④ صِل الدائرة وشغّل LED\n⑤ جرّب قيم مقاومة مختلفة وقارن السطوع ✨",

        Sections = new List<LessonSection>
        {
            new() {
                // Lesson 4 (resistors) sets HasPractical with a practical title and steps; the
                // "\n" escapes in PracticalDescAr put each circled-number step on its own line.
                // From here on these sections use target-typed new(), which builds the same
                // LessonSection, LessonSubSection and List<string> types as the explicit forms,
                // inferred from the property types. The worked subsection traces R = (5V − 2V) ÷
                // 0.015A = 3 ÷ 0.015 = 200Ω and then steps up to the common 220Ω value. Lesson 3
                // and the final exam repeat this exact calculation, so the numbers should stay the
                // same in all three.
                Icon="🧱", TitleAr="ما هي المقاومة؟", AccentHex="#F59E0B",
                ContentAr="المقاومة قطعة إلكترونية تُعيق مرور التيار الكهربائي. هي حارس الدائرة — تمنع الأجزاء من الاحتراق بسبب تيار زائد!",
                SubSections=new()
                {
                    new() { Header="🔍  لماذا نحتاج المقاومة؟", ColorHex="#F59E0B", Items=new()
                    {
                        "LED بدون مقاومة  →  تيار زائد  →  تحترق ⚠️",
                        "مقاومة 220Ω تُحدد التيار المناسب للـ LED",
                        "القانون: R = V ÷ I  (قانون أوم)",
                        "وحدة القياس: الأوم (Ω)  •  الكيلو أوم (kΩ = 1000Ω)",
                    }},
                    new() { Header="🎬  تشبيه بسيط", ColorHex="#00D4FF", Items=new()
                    {
                        "🚰  التيار = ماء يجري في أنبوب",
                        "🧱  المقاومة = تضييق في الأنبوب",
                        "كلما زادت المقاومة ← قلّ التيار",
                        "كلما قلّت المقاومة ← زاد التيار",
                    }},
                    new() { Header="📐  مثال حسابي", ColorHex="#22C55E", Items=new()
                    {
                        "جهد الأردوينو: 5V",
                        "جهد LED الأحمر: 2V  →  فرق الجهد = 3V",
                        "التيار المطلوب: 15mA = 0.015A",
                        "R = 3V ÷ 0.015A = 200Ω  →  نختار 220Ω ✅",
                    }},
                }
            },
            new() {
                Icon="🎨", TitleAr="شيفرة ألوان المقاومة", AccentHex="#A855F7",
                ContentAr="على جسم المقاومة خطوط ملونة تُخبرك بقيمتها. كل لون له رقم محدد — بمجرد حفظها تقرأ أي مقاومة في ثوانٍ!",
                SubSections=new()
                {
                    new() { Header="🎨  جدول الألوان (الرقم)", ColorHex="#A855F7", Items=new()
                    {
                        "⚫ أسود = 0     🟤 بني = 1",
                        "🔴 أحمر = 2     🟠 برتقالي = 3",
                        "🟡 أصفر = 4     🟢 أخضر = 5",
                        "🔵 أزرق = 6     💜 بنفسجي = 7",
                        "⚪ رمادي = 8    ⬜ أبيض = 9",
                    }},
                    new() { Header="📖  كيف تقرأ القيمة (4 خطوط)", ColorHex="#F59E0B", Items=new()
                    {
                        "الخط 1  →  الرقم الأول",
                        "الخط 2  →  الرقم الثاني",
                        "الخط 3  →  المضاعف (أضف أصفار)",
                        "الخط 4  →  التفاوت (ذهبي=±5%، فضي=±10%)",
                    }},
                    new() { Header="🔍  مثال: 220Ω", ColorHex="#22C55E", Items=new()
                    {
                        "🔴 أحمر = 2",
                        "🔴 أحمر = 2",
                        "🟤 بني  = ×10",
                        "قراءة: 22 × 10 = 220Ω ✅",
                    }},
                }
            },
            new() {
                Icon="🔗", TitleAr="توصيل المقاومات", AccentHex="#00D4FF",
                ContentAr="يمكن توصيل المقاومات بطريقتين مختلفتين، وكل طريقة تُعطيك قيمة إجمالية مختلفة.",
                SubSections=new()
                {
                    new() { Header="⛓️  على التوالي (Series)", ColorHex="#00D4FF", Items=new()
                    {
                        "المقاومات تتبع بعضها في خط واحد",
                        "R_total = R1 + R2 + R3 + ...",
                        "مثال: 100Ω + 220Ω = 320Ω",
                        "التيار نفسه يمر في جميع المقاومات",
                    }},
                    new() { Header="🔀  على التفرع (Parallel)", ColorHex="#FF9800", Items=new()
                    {
                        "المقاومات متوازية — طرفاهما مشتركان",
                        "1/R_total = 1/R1 + 1/R2 + ...",
                        "مثال: 100Ω ∥ 100Ω = 50Ω",
                        "المقاومة الإجمالية أقل من أصغر مقاومة!",
                    }},
                    new() { Header="💡  متى تستخدم كل طريقة؟", ColorHex="#22C55E", Items=new()
                    {
                        "على التوالي: للحصول على مقاومة أكبر",
                        "على التفرع: للحصول على مقاومة أصغر",
                        "في الدوائر الحقيقية: مزيج من الطريقتين",
                    }},
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() {
                // Answer positions for this quiz are 1, 2, 1 and 3. The third question decodes
                // red, red, brown as digits 2 and 2 with a ×10 multiplier: 22 × 10 = 220Ω, option
                // index 1. That matches the colour table and the 220Ω example above. The fourth
                // question adds series resistors, 100 + 200 = 300Ω, the last option at index 3.
                // The second question relies on the colour table's black = 0, placed at index 2 of
                // its options.
                QuestionAr   = "ما هي وظيفة المقاومة في الدائرة الإلكترونية؟",
                Options      = new() { "تُضخّم التيار", "تُعيق التيار وتحمي المكونات", "تُخزّن الطاقة", "تُولّد الجهد" },
                CorrectIndex = 1,
                ExplanationAr= "المقاومة تُعيق مرور التيار وتُحدد كميته، مما يحمي المكونات كالـ LED من الاحتراق بسبب تيار زائد.",
            },
            new() {
                QuestionAr   = "ما اللون الذي يُمثل الرقم 0 في شيفرة ألوان المقاومة؟",
                Options      = new() { "الأبيض", "الرمادي", "الأسود", "البني" },
                CorrectIndex = 2,
                ExplanationAr= "في شيفرة الألوان: الأسود = 0، البني = 1، الأحمر = 2 ... حتى الأبيض = 9.",
            },
            new() {
                QuestionAr   = "ما قيمة مقاومة تحمل الشرائط: أحمر، أحمر، بني؟",
                Options      = new() { "120 أوم", "220 أوم", "330 أوم", "470 أوم" },
                CorrectIndex = 1,
                ExplanationAr= "أحمر=2، أحمر=2، بني=×10 → 22×10 = 220Ω. هي أكثر مقاومة شيوعاً مع LED الأحمر.",
            },
            new() {
                QuestionAr   = "ما إجمالي مقاومة 100Ω و200Ω موصّلتين على التوالي؟",
                Options      = new() { "50 أوم", "100 أوم", "150 أوم", "300 أوم" },
                CorrectIndex = 3,
                ExplanationAr= "التوصيل على التوالي: R = R1 + R2 = 100 + 200 = 300Ω. المقاومات تتجمع عند التوصيل على التوالي.",
            },
        }
    };

    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson05_LED() => new Lesson
    {
        Id              = "lesson_05",
        TitleAr         = "إضاءة LED بالأردوينو",
        IntroText       = "أول مشروع حقيقي! سنُضيء لمبة صغيرة ونفهم كيف يتحكم الأردوينو في المخرجات 💡⚡",
        DescAr          = "LED • المقاومة • التوصيل • الكود البرمجي • تطبيق عملي",
        Icon            = "💡",
        OrderIndex      = 5,
        XpReward        = 60,
        DurationMinutes = 45,
        HasPractical    = true,
        PracticalTitleAr = "🔌  وقت التطبيق العملي!",
        PracticalDescAr  = "افتح المحاكي وطبّق ما تعلمته:\n① أضف أردوينو 🤖\n② أضف LED 💡\n③ أضف مقاومة 220Ω 🧱\n④ صِل الدائرة وابرمجها\n⑤ شاهد الـ LED يضيء! ✨",

        Sections = new List<LessonSection>
        {
            new LessonSection
            {
                // Lesson 5 (first LED circuit) is a practical lesson whose five steps are
                // separated by "\n" in PracticalDescAr; OrderIndex 5 matches its fifth place in
                // GetAll. This first section defines the LED as a light-emitting diode that lights
                // only when current flows the right way. The wiring section later turns that into
                // the rule that the longer lead is the anode. The sections move from component
                // facts to the resistor, the wiring and finally the sketch code, so later sections
                // use terms introduced here.
                Icon = "💡", TitleAr = "ما هو الـ LED؟",
                AccentHex = "#F59E0B",
                ContentAr = "LED اختصار لـ Light Emitting Diode أي «ثنائي باعث للضوء». هي قطعة إلكترونية صغيرة تُضيء عند مرور التيار خلالها بالاتجاه الصحيح.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // LED properties and forward voltages by colour. These ranges feed the
                        // resistor calculation in the next section: a red LED near 1.8–2V and a
                        // current of 10–20mA are the inputs to R = (Vcc − Vled) ÷ I. Using 2V and
                        // 20mA gives (5 − 2) ÷ 0.02 = 150Ω, the example shown next. Only the red
                        // and roughly-2V cases appear in the worked examples; the blue and white
                        // values of about 3.3V are listed for reference only.
                        Header   = "🔍  خصائص الـ LED",
                        ColorHex = "#F59E0B",
                        Items    = new List<string>
                        {
                            "طرفان: أنود (+) الأطول  •  كاثود (-) الأقصر",
                            "تعمل على جهد 1.8V–3.3V حسب اللون",
                            "تحتاج تياراً بين 10mA و 20mA",
                            "إذا وُصّلت بدون مقاومة → ستحترق ⚠️",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🎨  ألوان الـ LED وجهودها",
                        ColorHex = "#A855F7",
                        Items    = new List<string>
                        {
                            "🔴  أحمر  →  ~1.8V",
                            "🟡  أصفر  →  ~2.0V",
                            "🟢  أخضر  →  ~2.1V",
                            "🔵  أزرق  →  ~3.3V",
                            "⚪  أبيض  →  ~3.3V",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "🧱", TitleAr = "ما هي المقاومة؟",
                AccentHex = "#A855F7",
                ContentAr = "المقاومة (Resistor) قطعة إلكترونية تُعيق تدفق التيار. نستخدمها لحماية الـ LED من التيار الزائد الذي سيُحرقها.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Why the LED needs a resistor, and how to size one. This lesson assumes
                        // 20mA, which gives 150Ω, while lesson 4 assumes 15mA, which gives 200Ω.
                        // Both then pick a standard 220Ω or higher, and with the same 3V drop that
                        // keeps the current below either assumption: 3V ÷ 220Ω ≈ 13.6mA. The last
                        // item states the trade-off the practical step asks the learner to try: a
                        // larger value gives a dimmer light, a smaller value a brighter one.
                        Header   = "⚡  لماذا نحتاجها مع الـ LED؟",
                        ColorHex = "#EF4444",
                        Items    = new List<string>
                        {
                            "الأردوينو يُخرج 5V من أطرافه",
                            "الـ LED تحتاج فقط ~2V",
                            "الفرق (3V) يُصرَّف عبر المقاومة",
                            "بدونها: تيار كبير جداً → LED تحترق 🔥",
                        }
                    },
                    new LessonSubSection {
                        Header   = "📐  حساب قيمة المقاومة",
                        ColorHex = "#A855F7",
                        Items    = new List<string>
                        {
                            "القانون:  R = (Vcc − Vled) ÷ Iled",
                            "مثال:  R = (5V − 2V) ÷ 0.02A = 150Ω",
                            "نستخدم عملياً 220Ω أو 330Ω",
                            "قيمة أكبر = ضوء أخفت  •  أصغر = أسطع",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "🔌", TitleAr = "كيف توصّل الـ LED؟",
                AccentHex = "#00D4FF",
                ContentAr = "التوصيل بسيط جداً! اتبع هذه الخطوات لتوصيل الـ LED مع الأردوينو بشكل آمن وصحيح.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Wiring steps: anode through the 220Ω resistor to pin 13, cathode to GND.
                        // Pin 13 is also the pin in both code listings below, so changing it here
                        // means changing it in every sketch line that names it. The warnings
                        // subsection repeats the polarity rule (longer lead positive, shorter lead
                        // negative). It ties back to the first section's point that the LED
                        // conducts in one direction only.
                        Header   = "📋  خطوات التوصيل",
                        ColorHex = "#00D4FF",
                        Items    = new List<string>
                        {
                            "① الطرف (+) للـ LED → مقاومة 220Ω → الطرف 13 في الأردوينو",
                            "② الطرف (-) للـ LED → GND في الأردوينو",
                            "③ تأكد أن (+) هو الطرف الأطول دائماً",
                            "④ الدائرة جاهزة للبرمجة! ✓",
                        }
                    },
                    new LessonSubSection {
                        Header   = "⚠️  تنبيهات مهمة",
                        ColorHex = "#EF4444",
                        Items    = new List<string>
                        {
                            "لا تُوصّل LED مباشرة بين 5V وGND بدون مقاومة",
                            "الطرف الأطول = موجب (+) = أنود",
                            "الطرف الأقصر = سالب (-) = كاثود",
                            "تأكد من اتجاه التوصيل — LED اتجاهية!",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "💻", TitleAr = "الكود البرمجي",
                AccentHex = "#22C55E",
                ContentAr = "الكود البسيط لتشغيل الـ LED يستخدم دالتين أساسيتين: pinMode() لتعريف الطرف، و digitalWrite() للتحكم فيه.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Code listings are stored as one string per source line, so each Items
                        // entry is one line of the sketch. The "//" text inside the quotes is part
                        // of the string, not a C# comment, and leading spaces carry the
                        // indentation. The static-LED sketch does all its work in setup() and
                        // leaves loop() empty. The Blink listing shows only loop(): HIGH, wait
                        // 1000ms, LOW, wait 1000ms, one on-off cycle every two seconds. It has no
                        // setup() of its own; the pinMode call appears only in the first listing.
                        Header   = "📝  كود LED ثابت",
                        ColorHex = "#22C55E",
                        Items    = new List<string>
                        {
                            "void setup() {",
                            "  pinMode(13, OUTPUT);   // طرف 13 = مخرج",
                            "  digitalWrite(13, HIGH); // تشغيل LED",
                            "}",
                            "void loop() { }  // لا شيء في الحلقة",
                        }
                    },
                    new LessonSubSection {
                        Header   = "✨  كود Blink (وميض)",
                        ColorHex = "#00D4FF",
                        Items    = new List<string>
                        {
                            "void loop() {",
                            "  digitalWrite(13, HIGH); // تشغيل",
                            "  delay(1000);            // انتظر ثانية",
                            "  digitalWrite(13, LOW);  // إطفاء",
                            "  delay(1000);            // انتظر ثانية",
                            "}  // يتكرر للأبد ⟳",
                        }
                    },
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() {
                // Answers sit at indexes 1, 2, 1 and 2. The second question contrasts digitalWrite
                // with pinMode, matching the code section, where pinMode only sets the pin's role.
                // The last explanation puts 220Ω or 330Ω at about 10–15mA. With the lesson's 3V
                // drop, 3 ÷ 220 ≈ 13.6mA and 3 ÷ 330 ≈ 9.1mA.
                QuestionAr   = "لماذا نحتاج مقاومة مع الـ LED؟",
                Options      = new() { "لتزيد سطوع الضوء", "لحماية LED من التيار الزائد", "لتغيير لون LED", "لتوصيل الطرفين ببعض" },
                CorrectIndex = 1,
                ExplanationAr= "المقاومة تُعيق التيار وتحمي الـ LED من الاحتراق. بدونها يمر تيار كبير جداً يتجاوز حد الـ LED.",
            },
            new() {
                QuestionAr   = "ما الدالة المستخدمة لتشغيل/إطفاء طرف رقمي في الأردوينو؟",
                Options      = new() { "analogWrite()", "pinMode()", "digitalWrite()", "delay()" },
                CorrectIndex = 2,
                ExplanationAr= "digitalWrite(pin, HIGH/LOW) تُستخدم للتحكم في الطرف الرقمي. أما pinMode() فتُعرّف الطرف فقط.",
            },
            new() {
                QuestionAr   = "أي طرف في الـ LED هو الموجب (+)؟",
                Options      = new() { "الطرف الأقصر (Cathode)", "الطرف الأطول (Anode)", "كلاهما سواء", "يعتمد على اللون" },
                CorrectIndex = 1,
                ExplanationAr= "الطرف الأطول هو الأنود (+). الطرف الأقصر هو الكاثود (-). هذا ثابت في كل LED بغض النظر عن اللون.",
            },
            new() {
                QuestionAr   = "ما قيمة المقاومة المناسبة لـ LED مع الأردوينو (5V)؟",
                Options      = new() { "10 أوم", "50 أوم", "220 أوم", "10,000 أوم" },
                CorrectIndex = 2,
                ExplanationAr= "220Ω أو 330Ω هي القيم الشائعة. تُعطي تياراً آمناً حوالي 10-15mA وهو المثالي للـ LED.",
            },
        }
    };

    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson07_RGBStatic() => new Lesson
    {
        Id              = "lesson_07",
        TitleAr         = "RGB LED — الألوان الثابتة",
        IntroText       = "لمبة واحدة تحتوي ثلاثة ألوان داخلها! سنتعلم كيف نُشعل أي لون نريده 🎨",
        DescAr          = "ما هو RGB LED • التوصيل • خلط الألوان • الكود",
        Icon            = "🎨",
        OrderIndex      = 7,
        XpReward        = 60,
        DurationMinutes = 45,
        HasPractical    = true,
        PracticalTitleAr = "🎨  طبّق ألوانك في المحاكي!",
        PracticalDescAr  = "افتح المحاكي وجرّب:\n① أضف أردوينو + RGB LED\n② أضف 3 مقاومات 220Ω\n③ صِل R→9 ، G→10 ، B→11\n④ الطرف المشترك → GND\n⑤ ابرمج ألواناً مختلفة! 🎨",

        Sections = new List<LessonSection>
        {
            new() {
                // Lesson 7 (RGB with fixed colours) is practical: its steps wire R, G and B to
                // pins 9, 10 and 11 with one 220Ω resistor each, and the common lead to GND. With
                // each channel only on or off there are 2 × 2 × 2 = 8 combinations. The mixing
                // table lists the seven lit ones, and the loop listing later adds the all-off case
                // to reach all eight. The wiring section gives its own reason for pins 9, 10 and
                // 11: they support PWM, which lesson 8 uses on the same wiring.
                Icon="🔴", TitleAr="ما هو RGB LED؟", AccentHex="#EF4444",
                ContentAr="RGB LED لمبة واحدة تضمّ ثلاثة ثنائيات داخلها: أحمر (Red) وأخضر (Green) وأزرق (Blue). بتحكّمك في كل لون منها يمكنك إنتاج أي لون تريده!",
                SubSections=new()
                {
                    new() { Header="🔍  خصائص RGB LED", ColorHex="#EF4444", Items=new()
                    {
                        "4 أطراف: مشترك + أحمر (R) + أخضر (G) + أزرق (B)",
                        "نوعان: Common Cathode (GND مشترك) الأشهر",
                        "           Common Anode  (5V  مشترك) الأقل شيوعاً",
                        "تحتاج 3 مقاومات — واحدة لكل قناة لون",
                        "الطرف الأطول هو الطرف المشترك",
                    }},
                    new() { Header="🎨  قانون خلط الألوان", ColorHex="#A855F7", Items=new()
                    {
                        "🔴  R فقط                 →  أحمر",
                        "🟢  G فقط                 →  أخضر",
                        "🔵  B فقط                 →  أزرق",
                        "🟡  R + G                 →  أصفر",
                        "🟣  R + B                 →  بنفسجي",
                        "🩵  G + B                 →  سماوي",
                        "⚪  R + G + B             →  أبيض",
                    }},
                }
            },
            new() {
                Icon="🔌", TitleAr="كيف توصّل RGB LED؟", AccentHex="#00D4FF",
                ContentAr="كل قناة لون تحتاج طرفها الخاص + مقاومة حماية. سنستخدم الأطراف 9 و10 و11 لأنها ستدعم PWM لاحقاً.",
                SubSections=new()
                {
                    new() { Header="📋  توصيل Common Cathode", ColorHex="#00D4FF", Items=new()
                    {
                        "① الطرف المشترك (الأطول)  →  GND",
                        "② R (أحمر)   →  مقاومة 220Ω  →  الطرف 9",
                        "③ G (أخضر)   →  مقاومة 220Ω  →  الطرف 10",
                        "④ B (أزرق)   →  مقاومة 220Ω  →  الطرف 11",
                    }},
                    new() { Header="⚠️  تنبيهات مهمة", ColorHex="#EF4444", Items=new()
                    {
                        "3 مقاومات ضرورية — لا تتجاهلها!",
                        "Common Cathode: HIGH يُشغّل اللون",
                        "Common Anode:   LOW يُشغّل اللون (عكسي)",
                        "تأكد من النوع قبل التوصيل",
                    }},
                }
            },
            new() {
                Icon="⚙️", TitleAr="تعريف الأطراف في الكود", AccentHex="#F59E0B",
                ContentAr="أول خطوة في الكود: تعريف أطراف كل لون وضبطها كمخرجات. سنستخدم #define لتسمية الأطراف لسهولة القراءة.",
                SubSections=new()
                {
                    new() { Header="📝  تعريف الثوابت والـ setup()", ColorHex="#F59E0B", Items=new()
                    {
                        "#define RED_PIN    9",
                        "#define GREEN_PIN  10",
                        "#define BLUE_PIN   11",
                        "",
                        "void setup() {",
                        "  pinMode(RED_PIN,   OUTPUT);",
                        "  pinMode(GREEN_PIN, OUTPUT);",
                        "  pinMode(BLUE_PIN,  OUTPUT);",
                        "}",
                    }},
                    new() { Header="🎨  دالة setColor() — مفتاح الألوان", ColorHex="#22C55E", Items=new()
                    {
                        "void setColor(bool r, bool g, bool b) {",
                        "  digitalWrite(RED_PIN,   r);",
                        "  digitalWrite(GREEN_PIN, g);",
                        "  digitalWrite(BLUE_PIN,  b);",
                        "}",
                        "// الاستخدام:",
                        "setColor(1, 0, 0);  // 🔴 أحمر",
                        "setColor(0, 1, 1);  // 🩵 سماوي",
                        "setColor(1, 1, 1);  // ⚪ أبيض",
                    }},
                }
            },
            new() {
                Icon="💻", TitleAr="كود تسلسل الألوان", AccentHex="#22C55E",
                ContentAr="في الـ loop() يمكننا تغيير الألوان بالتسلسل مع تأخير delay() لإنشاء تأثير جميل يمرّ على كل الألوان.",
                SubSections=new()
                {
                    new() { Header="✨  loop() — تسلسل الألوان الثمانية", ColorHex="#22C55E", Items=new()
                    {
                        "void loop() {",
                        "  setColor(1,0,0); delay(700); // 🔴 أحمر",
                        "  setColor(0,1,0); delay(700); // 🟢 أخضر",
                        "  setColor(0,0,1); delay(700); // 🔵 أزرق",
                        "  setColor(1,1,0); delay(700); // 🟡 أصفر",
                        "  setColor(1,0,1); delay(700); // 🟣 بنفسجي",
                        "  setColor(0,1,1); delay(700); // 🩵 سماوي",
                        "  setColor(1,1,1); delay(700); // ⚪ أبيض",
                        "  setColor(0,0,0); delay(700); // ⬛ إطفاء",
                        "}",
                    }},
                    new() { Header="💡  ملاحظة مهمة", ColorHex="#58A6FF", Items=new()
                    {
                        "هذا الكود يستخدم digitalWrite: إما ON أو OFF فقط",
                        "للحصول على ملايين الألوان والتدرجات",
                        "→  نحتاج PWM + analogWrite",
                        "→  هذا موضوع الدرس القادم! 🎨",
                    }},
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() {
                // Answers sit at indexes 2, 1, 2 and 2. The four-pin answer in the first question
                // is one common lead plus one lead per colour, and the three-resistor answer in
                // the last question is one per colour channel. The yellow answer follows the
                // mixing table: R on, G on, B off, written in the sketch as setColor(1, 1, 0).
                QuestionAr   = "كم طرفاً يمتلك RGB LED؟",
                Options      = new() { "2 أطراف", "3 أطراف", "4 أطراف", "6 أطراف" },
                CorrectIndex = 2,
                ExplanationAr= "RGB LED لها 4 أطراف: طرف مشترك (GND أو 5V) + طرف للأحمر + طرف للأخضر + طرف للأزرق.",
            },
            new() {
                QuestionAr   = "في Common Cathode، ما الذي يُوصَّل بالطرف المشترك؟",
                Options      = new() { "5V", "GND", "الطرف 13", "مقاومة" },
                CorrectIndex = 1,
                ExplanationAr= "في Common Cathode الطرف المشترك (الأطول) يذهب لـ GND. وتُشغَّل الألوان بإشارة HIGH.",
            },
            new() {
                QuestionAr   = "ما اللون الناتج عن تشغيل R + G معاً (مع إطفاء B)؟",
                Options      = new() { "برتقالي 🟠", "بنفسجي 🟣", "أصفر 🟡", "سماوي 🩵" },
                CorrectIndex = 2,
                ExplanationAr= "أحمر + أخضر = أصفر 🟡. هذا قانون خلط الألوان الضوئية (يختلف عن خلط الألوان الصباغية).",
            },
            new() {
                QuestionAr   = "كم مقاومة نحتاج لتوصيل RGB LED بالأردوينو؟",
                Options      = new() { "مقاومة واحدة", "مقاومتان", "3 مقاومات", "4 مقاومات" },
                CorrectIndex = 2,
                ExplanationAr= "نحتاج 3 مقاومات — واحدة لكل قناة لون (R, G, B) لحماية كل ثنائي على حدة.",
            },
        }
    };

    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson10_AnalogPins() => new Lesson
    {
        Id              = "lesson_10",
        TitleAr         = "الإشارة التشابهية والأطراف",
        IntroText       = "العالم من حولنا ليس 0 أو 1 فقط — الضوء يتدرج، الصوت يتموج، الحرارة ترتفع وتنخفض 🌊📡",
        DescAr          = "Analog vs Digital • أطراف A0–A5 • ADC • analogRead • الحساسات التشابهية",
        Icon            = "〰️",
        OrderIndex      = 10,
        XpReward        = 60,
        DurationMinutes = 45,
        HasPractical    = true,
        PracticalTitleAr = "🔬  وقت التطبيق العملي!",
        PracticalDescAr  = "افتح المحاكي وجرّب قراءة إشارة تشابهية:\n① أضف أردوينو 🤖\n② أضف بوتنشيوميتر 🎛️ أو حساس ضوء LDR\n③ صِل الخرج لطرف A0\n④ اكتب analogRead(A0) واعرض القيمة\n⑤ حرّك المقبض وشاهد القيم تتغير 0–1023 ✨",

        Sections = new List<LessonSection>
        {
            new LessonSection
            {
                // Lesson 10 (analog signals and pins) is declared after lesson 7 but placed tenth
                // by GetAll. Its practical steps have the learner read A0 and watch values change
                // from 0 to 1023. This first section contrasts digital signals, which are only
                // HIGH or LOW, with analog signals, which take any voltage between 0V and 5V,
                // using a light switch against a dimmer. The following sections go from the six
                // analog pins to the converter, analogRead, and common sensors.
                Icon = "⚡", TitleAr = "رقمي مقابل تشابهي",
                AccentHex = "#00D4FF",
                ContentAr = "في عالم الإلكترونيات توجد نوعان من الإشارات: رقمية (Digital) تعني فقط صفر أو واحد، وتشابهية (Analog) تعني أي قيمة بين الحدين — مثل الفرق بين مفتاح الإضاءة ومُعدِّل السطوع!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Digital subsection: two levels, HIGH at 5V and LOW at 0V, on pins D0 to
                        // D13, used with buttons, LEDs, buzzers and relays. The analog subsection
                        // after it follows the same pattern, one line per attribute (values,
                        // analogy, pins, typical parts), so the two lists pair up line by line.
                        // The analogy subsection restates the split twice: a light switch against
                        // a dimmer, and a tap that is only open or closed against one that meters
                        // the flow.
                        Header   = "🔘  الإشارة الرقمية (Digital)",
                        ColorHex = "#00D4FF",
                        Items    = new List<string>
                        {
                            "قيمتان فقط: HIGH (5V) أو LOW (0V)",
                            "مثل مفتاح الكهرباء: مفتوح أو مغلق",
                            "الأطراف الرقمية: D0 إلى D13",
                            "تُستخدم مع: زر، LED، جرس، ريلاي",
                        }
                    },
                    new LessonSubSection {
                        Header   = "〰️  الإشارة التشابهية (Analog)",
                        ColorHex = "#F59E0B",
                        Items    = new List<string>
                        {
                            "أي قيمة بين 0V و 5V بشكل مستمر",
                            "مثل زر تعديل الصوت — يتغير بسلاسة",
                            "الأطراف التشابهية: A0 إلى A5",
                            "تُستخدم مع: بوتنشيوميتر، LDR، ميكروفون، حساس حرارة",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🎬  تشبيه من الحياة",
                        ColorHex = "#22C55E",
                        Items    = new List<string>
                        {
                            "💡  مفتاح الإضاءة العادي  =  رقمي (شغّال/مطفي)",
                            "🔆  مُعدِّل السطوع (Dimmer)  =  تشابهي (0%–100%)",
                            "🚿  صنبور الماء: مفتوح/مغلق = رقمي",
                            "🚿  التحكم في كمية الماء = تشابهي",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "🔌", TitleAr = "الأطراف التشابهية A0–A5",
                AccentHex = "#A855F7",
                ContentAr = "أردوينو UNO يمتلك 6 أطراف تشابهية من A0 إلى A5 على الجانب الأيسر من اللوحة. كل طرف يمكنه قراءة جهد بين 0V و5V وتحويله إلى رقم.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Pin properties and resolution. Ten bits give 2^10 = 1024 levels,
                        // numbered 0 to 1023, so the top code is 1023, not 1024. One step is 5V ÷
                        // 1024 ≈ 4.88mV, shown as about 4.9mV, so a reading of 512 sits near 512 ×
                        // 4.88mV ≈ 2.5V. The warnings note that A4 and A5 double as I2C pins and
                        // that a floating input reads random values. The button lesson removes
                        // that same floating-pin problem with INPUT_PULLUP.
                        Header   = "📌  خصائص الأطراف التشابهية",
                        ColorHex = "#A855F7",
                        Items    = new List<string>
                        {
                            "6 أطراف: A0, A1, A2, A3, A4, A5",
                            "تقرأ جهداً بين 0V و 5V",
                            "دقة القراءة: 10 بت  →  1024 مستوى (0–1023)",
                            "يمكن استخدامها كأطراف رقمية أيضاً (D14–D19)",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🔢  معنى الدقة 10 بت",
                        ColorHex = "#58A6FF",
                        Items    = new List<string>
                        {
                            "10 بت = 2¹⁰ = 1024 مستوى مختلف",
                            "0  →  يمثل 0.00V",
                            "512  →  يمثل ~2.5V",
                            "1023  →  يمثل 5.00V",
                            "دقة القياس: 5V ÷ 1024 ≈ 4.9 ميلي فولت لكل رقم",
                        }
                    },
                    new LessonSubSection {
                        Header   = "⚠️  تنبيهات مهمة",
                        ColorHex = "#FF6B6B",
                        Items    = new List<string>
                        {
                            "لا تُدخل جهداً أعلى من 5V على A0–A5 ⚡",
                            "الجهد السالب (أقل من 0V) يُتلف اللوحة",
                            "A4 وA5 مخصصان للـ I2C — تجنّب تعارضهما",
                            "قراءة طرف معلّق في الهواء → قيم عشوائية",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "🔄", TitleAr = "محوّل ADC داخل الأردوينو",
                AccentHex = "#22C55E",
                ContentAr = "ADC اختصار لـ Analog-to-Digital Converter أي «محوّل التشابهي إلى رقمي». هو الدماغ الخفي داخل الأردوينو الذي يُحوّل الجهد المتغير إلى رقم يفهمه المعالج.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // The conversion is stated as reading = (Vin ÷ Vref) × 1023, with Vref =
                        // 5V. The example table shows whole numbers with the fraction dropped:
                        // 1.0V gives 0.2 × 1023 = 204.6, listed as 204, and 2.5V gives 511.5,
                        // listed as 511. The reverse subsection divides by 1023.0 rather than
                        // 1023, so the sketch does floating-point division instead of integer
                        // division. For a reading of 614, 614 ÷ 1023 × 5 ≈ 3.0V.
                        Header   = "⚙️  كيف يعمل ADC؟",
                        ColorHex = "#22C55E",
                        Items    = new List<string>
                        {
                            "① يقرأ الجهد الموجود على الطرف (0–5V)",
                            "② يُقارنه بجهد مرجعي (Vref = 5V)",
                            "③ يحسب النسبة: رقم = (V_in ÷ V_ref) × 1023",
                            "④ يُعيد الرقم الصحيح (0–1023)",
                        }
                    },
                    new LessonSubSection {
                        Header   = "📊  أمثلة التحويل",
                        ColorHex = "#F59E0B",
                        Items    = new List<string>
                        {
                            "0.0V  →  (0.0 ÷ 5.0) × 1023 = 0",
                            "1.0V  →  (1.0 ÷ 5.0) × 1023 = 204",
                            "2.5V  →  (2.5 ÷ 5.0) × 1023 = 511",
                            "5.0V  →  (5.0 ÷ 5.0) × 1023 = 1023",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🔁  العكس: تحويل الرقم لجهد",
                        ColorHex = "#00D4FF",
                        Items    = new List<string>
                        {
                            "float voltage = (analogRead(A0) / 1023.0) * 5.0;",
                            "مثال: قراءة 614  →  614 ÷ 1023 × 5 = 3.0V",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "💻", TitleAr = "دالة analogRead()",
                AccentHex = "#58A6FF",
                ContentAr = "دالة analogRead() هي الأمر الوحيد الذي تحتاجه لقراءة أي إشارة تشابهية. تُعيد رقماً من 0 إلى 1023 في أقل من 0.1 ميلي ثانية!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // analogRead usage. The full sketch opens serial at 9600 baud, reads A0,
                        // converts the reading to volts, prints both values and waits 500ms, so
                        // about two lines print per second. Each \" is a C# escape that puts a
                        // literal double quote into the stored text, so the listing shows
                        // Serial.print("...") as it would be typed. The brightness example uses
                        // pot / 4: integer division maps 0–1023 onto 0–255, for example 1023 / 4 =
                        // 255 and 512 / 4 = 128.
                        Header   = "📝  الصيغة والاستخدام",
                        ColorHex = "#58A6FF",
                        Items    = new List<string>
                        {
                            "int val = analogRead(A0);",
                            "يمكن كتابة رقم الطرف: analogRead(0)",
                            "لا تحتاج pinMode() — الأطراف تشابهية افتراضياً",
                            "وقت التحويل: ~100 ميكروثانية",
                        }
                    },
                    new LessonSubSection {
                        Header   = "📟  كود كامل: عرض القيمة",
                        ColorHex = "#A855F7",
                        Items    = new List<string>
                        {
                            "void setup() {",
                            "  Serial.begin(9600);",
                            "}",
                            "void loop() {",
                            "  int val = analogRead(A0);",
                            "  float v = (val / 1023.0) * 5.0;",
                            "  Serial.print(\"القيمة: \");",
                            "  Serial.print(val);",
                            "  Serial.print(\"  |  الجهد: \");",
                            "  Serial.println(v);",
                            "  delay(500);",
                            "}",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🎯  تطبيق: تحكم في سطوع LED",
                        ColorHex = "#22C55E",
                        Items    = new List<string>
                        {
                            "int pot = analogRead(A0);       // 0–1023",
                            "int brightness = pot / 4;       // 0–255",
                            "analogWrite(9, brightness);     // PWM للـ LED",
                            "⟳  البوتنشيوميتر يتحكم في سطوع الـ LED مباشرة!",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "📡", TitleAr = "الحساسات التشابهية الشائعة",
                AccentHex = "#FF9800",
                ContentAr = "كل حساس يُخرج جهداً يتغير بحسب ما يقيسه — سواء ضوء أو حرارة أو صوت. الأردوينو يقرأ هذا الجهد ويُحوّله إلى معلومة مفيدة.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Common analog sensors and how each changes a voltage. The divider line
                        // runs 5V through R1 to A0, then through the sensor to GND, so A0 reads
                        // the share of 5V across the sensor: Vout = 5 × R2 ÷ (R1 + R2). With R1 =
                        // R2 = 10kΩ that point sits at 2.5V, about 511 on the 0–1023 scale, and as
                        // the sensor's resistance falls, the A0 voltage falls too. The summary
                        // subsection closes the lesson just before the quiz.
                        Header   = "🌟  أكثر الحساسات استخداماً",
                        ColorHex = "#FF9800",
                        Items    = new List<string>
                        {
                            "🎛️  بوتنشيوميتر  →  تحكم يدوي (0–5V)",
                            "☀️  LDR (حساس ضوء)  →  أكثر ضوء = أقل مقاومة",
                            "🌡️  NTC (حساس حرارة)  →  أكثر حرارة = أقل مقاومة",
                            "🔊  ميكروفون  →  الصوت يُغير الجهد",
                            "📐  Sharp GP2Y (مسافة)  →  أقرب جسم = أكبر جهد",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🔧  دائرة منقسم الجهد (Voltage Divider)",
                        ColorHex = "#00D4FF",
                        Items    = new List<string>
                        {
                            "كثير من الحساسات تحتاج دائرة منقسم الجهد",
                            "5V ─── R1 ─── A0 ─── R2 (حساس) ─── GND",
                            "عندما تتغير قيمة الحساس تتغير نقطة A0",
                            "هذا هو مبدأ قراءة LDR وNTC بالأردوينو",
                        }
                    },
                    new LessonSubSection {
                        Header   = "✅  خلاصة الدرس",
                        ColorHex = "#22C55E",
                        Items    = new List<string>
                        {
                            "〰️  الإشارة التشابهية = قيم مستمرة بين 0V و5V",
                            "🔌  الأطراف A0–A5 تقرأ هذه الإشارات",
                            "🔄  ADC يُحوّل الجهد لرقم 0–1023",
                            "💻  analogRead() هي أداتك الوحيدة للقراءة",
                            "📡  عشرات الحساسات تعمل على هذا المبدأ!",
                        }
                    },
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() {
                // Answers sit at indexes 1, 2, 1 and 1. The correct answer to the second question,
                // 0 to 1023, is the same 10-bit range stated in the pins and ADC sections. Among
                // its wrong options is 0 to 255, the analogWrite range from lessons 6 and 8, so
                // the question checks that the learner keeps the input and output ranges apart.
                QuestionAr   = "كم عدد الأطراف التشابهية في أردوينو UNO؟",
                Options      = new() { "4 أطراف", "6 أطراف", "8 أطراف", "12 طرفاً" },
                CorrectIndex = 1,
                ExplanationAr= "أردوينو UNO يمتلك 6 أطراف تشابهية من A0 إلى A5 على الجانب الأيسر من اللوحة.",
            },
            new() {
                QuestionAr   = "ما النطاق الذي تُعيده دالة analogRead() في أردوينو UNO؟",
                Options      = new() { "0 إلى 255", "0 إلى 512", "0 إلى 1023", "0 إلى 4095" },
                CorrectIndex = 2,
                ExplanationAr= "أردوينو UNO يستخدم ADC بدقة 10 بت، أي 2¹⁰ = 1024 مستوى من 0 إلى 1023.",
            },
            new() {
                QuestionAr   = "ما الفرق الرئيسي بين الإشارة الرقمية والتشابهية؟",
                Options      = new() { "الرقمية أسرع دائماً", "الرقمية قيمتان فقط (0 أو 1) بينما التشابهية قيم مستمرة", "التشابهية أدق دائماً", "لا فرق بينهما" },
                CorrectIndex = 1,
                ExplanationAr= "الإشارة الرقمية لها قيمتان فقط HIGH أو LOW، بينما التشابهية يمكن أن تكون أي قيمة بين 0V و5V.",
            },
            new() {
                QuestionAr   = "ماذا يُمثل ADC داخل الأردوينو؟",
                Options      = new() { "مُحوّل رقمي إلى تشابهي", "مُحوّل تشابهي إلى رقمي", "مُضخّم للإشارة", "مُنظّم الجهد" },
                CorrectIndex = 1,
                ExplanationAr= "ADC = Analog-to-Digital Converter، يُحوّل الجهد التشابهي (0–5V) إلى رقم رقمي (0–1023) يفهمه المعالج.",
            },
        }
    };

    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson08_RGBDynamic() => new Lesson
    {
        Id               = "lesson_08",
        TitleAr          = "RGB LED — تغيير الألوان",
        IntroText        = "16 مليون لون من لمبة واحدة! سنتحكم بشدة كل لون باستخدام تقنية PWM 🎨✨",
        DescAr           = "PWM • analogWrite • تدرّج الألوان • تأثير علبة الألوان",
        Icon             = "🎨",
        OrderIndex       = 8,
        XpReward         = 70,
        DurationMinutes  = 55,
        HasPractical     = true,
        PracticalTitleAr = "🎨  صمّم ألوانك في المحاكي!",
        PracticalDescAr  = "افتح المحاكي وجرّب تأثيرات PWM:\n① استخدم نفس التوصيل من الدرس السابق\n② غيّر analogWrite لكل لون\n③ جرّب setColor(255, 128, 0) للبرتقالي\n④ نفّذ كود علبة الألوان بتدرج سلس\n⑤ لاحظ الفرق مع digitalWrite! ✨",

        Sections = new List<LessonSection>
        {
            new LessonSection
            {
                // Lesson 8 (colour fading with PWM) builds on lesson 7's wiring. GetAll places it
                // eighth even though its factory comes after lesson 10's. Its practical steps ask
                // for setColor(255, 128, 0) and a smooth colour cycle, both defined in the code
                // sections below. This section describes PWM as switching the output on and off
                // fast enough that the average appears as brightness. Lesson 6, which comes
                // earlier in order, explains the same idea with duty-cycle numbers.
                Icon = "🌊", TitleAr = "ما هو PWM؟", AccentHex = "#A855F7",
                ContentAr = "PWM اختصار لـ Pulse Width Modulation (تعديل عرض النبضة). هي تقنية يُحاكي بها الأردوينو الجهد المتغير بتشغيل وإطفاء الإشارة بسرعة كبيرة جداً.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Values use a 0–255 scale: 0 is always off, 255 always on, and 128 is 128
                        // ÷ 255 ≈ 50.2%, rounded to 50%. At 490Hz a full on-off cycle takes about
                        // 1 ÷ 490 ≈ 2.04ms. The pin subsection lists the six PWM-capable pins and
                        // confirms that pins 9, 10 and 11 from lesson 7 are all among them. Any
                        // other pin gives only on or off.
                        Header   = "🌊  كيف يعمل PWM؟",
                        ColorHex = "#A855F7",
                        Items    = new List<string>
                        {
                            "الأردوينو يُشغّل ويُطفئ الإشارة بتردد 490Hz",
                            "analogWrite(pin,   0) = 0%   تشغيل  →  إطفاء تام",
                            "analogWrite(pin, 128) = 50%  تشغيل  →  نصف السطوع",
                            "analogWrite(pin, 255) = 100% تشغيل  →  أقصى سطوع",
                            "العين البشرية لا ترى هذا التذبذب — تراه ضوءاً متواصلاً",
                        }
                    },
                    new LessonSubSection {
                        Header   = "📌  أطراف PWM في Arduino UNO",
                        ColorHex = "#58A6FF",
                        Items    = new List<string>
                        {
                            "الأطراف التي تدعم PWM: 3، 5، 6، 9، 10، 11",
                            "مُعلَّمة بعلامة ~ على اللوحة الفعلية",
                            "R → 9~  ،  G → 10~  ،  B → 11~  ✓",
                            "الأطراف الأخرى: digitalWrite فقط (ON/OFF)",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "🎛️", TitleAr = "التحكم بشدة الألوان",
                AccentHex = "#F59E0B",
                ContentAr = "مع analogWrite لكل قناة قيمة من 0 إلى 255. بدمج ثلاث قنوات يصبح عندك 256³ ≈ 16.7 مليون لون!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Colour recipes as (R, G, B) triples on the 0–255 scale. Orange uses
                        // green at 165, so the green channel runs at about 165 ÷ 255 ≈ 65% of
                        // full. The maths subsection multiplies three channels of 256 levels each:
                        // 256 × 256 × 256 = 16,777,216, shown as about 16.7 million. The fourth
                        // quiz question and the final exam's RGB review quote that same figure.
                        Header   = "🎨  خلط الألوان بالأرقام",
                        ColorHex = "#F59E0B",
                        Items    = new List<string>
                        {
                            "setColor(255,   0,   0)  →  🔴 أحمر نقي",
                            "setColor(  0, 255,   0)  →  🟢 أخضر نقي",
                            "setColor(  0,   0, 255)  →  🔵 أزرق نقي",
                            "setColor(255, 255,   0)  →  🟡 أصفر",
                            "setColor(255, 165,   0)  →  🟠 برتقالي",
                            "setColor(128,   0, 128)  →  🟣 بنفسجي",
                            "setColor(255, 255, 255)  →  ⚪ أبيض ناصع",
                            "setColor(  0,   0,   0)  →  ⬛ إطفاء",
                        }
                    },
                    new LessonSubSection {
                        Header   = "📐  الرياضيات وراء الألوان",
                        ColorHex = "#58A6FF",
                        Items    = new List<string>
                        {
                            "كل قناة: 256 مستوى سطوع (0 – 255)",
                            "إجمالي الألوان: 256 × 256 × 256 = 16,777,216",
                            "≈ 16.7 مليون لون من لمبة واحدة! 🤯",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "💻", TitleAr = "الكود مع analogWrite",
                AccentHex = "#22C55E",
                ContentAr = "نُغيّر دالة setColor() لتقبل قيماً من 0 إلى 255 بدل true/false فقط. هذا يفتح أمامنا عالماً كاملاً من الألوان!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // setColor keeps its name from lesson 7 but takes int values and calls
                        // analogWrite instead of passing a bool to digitalWrite, so the same call
                        // now sets intensity rather than on/off. The fade example walks i from 0
                        // up to 255 and back down to 0, 256 steps each way at 5ms, so one full
                        // pulse takes about 2 × 256 × 5ms ≈ 2.56s. Both loops include their
                        // endpoints (<= 255 and >= 0), so 255 is written twice at the turn, and 0
                        // is written again when loop() starts over.
                        Header   = "📝  دالة setColor() مع PWM",
                        ColorHex = "#22C55E",
                        Items    = new List<string>
                        {
                            "// تُقبل قيماً 0-255 لكل قناة",
                            "void setColor(int r, int g, int b) {",
                            "  analogWrite(RED_PIN,   r);",
                            "  analogWrite(GREEN_PIN, g);",
                            "  analogWrite(BLUE_PIN,  b);",
                            "}",
                        }
                    },
                    new LessonSubSection {
                        Header   = "✨  تأثير Fade — نبضة الأحمر",
                        ColorHex = "#EF4444",
                        Items    = new List<string>
                        {
                            "void loop() {",
                            "  // زيادة تدريجية",
                            "  for(int i=0; i<=255; i++) {",
                            "    setColor(i, 0, 0);",
                            "    delay(5);",
                            "  }",
                            "  // تقليل تدريجي",
                            "  for(int i=255; i>=0; i--) {",
                            "    setColor(i, 0, 0);",
                            "    delay(5);",
                            "  }",
                            "}",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "🎨", TitleAr = "تأثير علبة الألوان 🎨", AccentHex = "#00D4FF",
                ContentAr = "تأثير علبة الألوان هو أجمل تطبيق لـ PWM مع RGB LED. نمرّ عبر دورة الألوان بشكل سلس ومستمر.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // The colour-wheel listing runs three loops of 256 steps. In each loop one
                        // channel falls as 255 − i while the next rises as i, so the two always
                        // sum to 255. For example, i = 0 gives (255, 0, 0), i = 128 gives (127,
                        // 128, 0) and i = 255 gives (0, 255, 0). Each loop ends where the next
                        // begins, going from red to green to blue and back to red. With delay(8),
                        // one cycle takes 3 × 256 × 8ms = 6144ms, the "about 6 seconds" quoted in
                        // the explanation subsection.
                        Header   = "🎨  كود علبة الألوان الكامل",
                        ColorHex = "#00D4FF",
                        Items    = new List<string>
                        {
                            "void loop() {",
                            "  // أحمر  →  أخضر",
                            "  for(int i=0; i<256; i++) {",
                            "    setColor(255-i, i, 0);",
                            "    delay(8);",
                            "  }",
                            "  // أخضر  →  أزرق",
                            "  for(int i=0; i<256; i++) {",
                            "    setColor(0, 255-i, i);",
                            "    delay(8);",
                            "  }",
                            "  // أزرق  →  أحمر",
                            "  for(int i=0; i<256; i++) {",
                            "    setColor(i, 0, 255-i);",
                            "    delay(8);",
                            "  }",
                            "}",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🎯  فهم الكود",
                        ColorHex = "#F59E0B",
                        Items    = new List<string>
                        {
                            "كل حلقة for تُنقل بين لونين بشكل سلس",
                            "255-i ينخفض بينما i يرتفع → انتقال ناعم",
                            "3 حلقات × 256 خطوة = دورة لونية كاملة",
                            "delay(8) → الدورة تستغرق ~6 ثوانٍ",
                            "قلّل الـ delay لسرعة أكبر ⚡",
                        }
                    },
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() {
                // Answers sit at indexes 1, 1, 2 and 2. The first question's correct range, 0 to
                // 255, gives 256 levels, and the last question multiplies three such channels to
                // reach 16,777,216. Among the distractors, 0 to 1023 is the analog-read range and
                // 65,536 equals 256 × 256, two channels instead of three.
                QuestionAr   = "ما نطاق قيم analogWrite؟",
                Options      = new() { "0 إلى 100", "0 إلى 255", "0 إلى 1023", "1 إلى 256" },
                CorrectIndex = 1,
                ExplanationAr= "analogWrite تقبل قيماً من 0 (إطفاء تام) إلى 255 (أقصى سطوع). هذا يُعطي 256 مستوى لكل قناة.",
            },
            new() {
                QuestionAr   = "ماذا تعني PWM؟",
                Options      = new() { "Power Width Mode", "Pulse Width Modulation", "Pin Write Method", "Pulse Wave Multiplier" },
                CorrectIndex = 1,
                ExplanationAr= "PWM = Pulse Width Modulation (تعديل عرض النبضة). تقنية لمحاكاة الجهد المتغير بتشغيل وإطفاء الإشارة بسرعة.",
            },
            new() {
                QuestionAr   = "ما الدالة المستخدمة للتحكم بشدة الضوء في أطراف PWM؟",
                Options      = new() { "digitalWrite()", "pwmWrite()", "analogWrite()", "setIntensity()" },
                CorrectIndex = 2,
                ExplanationAr= "analogWrite(pin, value) تُستخدم للتحكم بشدة الإشارة في أطراف PWM. أما digitalWrite فتُعطي HIGH أو LOW فقط.",
            },
            new() {
                QuestionAr   = "كم لوناً يمكن إنتاجه من RGB LED مع PWM؟",
                Options      = new() { "256 لوناً", "65,536 لوناً", "16.7 مليون لون", "ألف لون فقط" },
                CorrectIndex = 2,
                ExplanationAr= "256 × 256 × 256 = 16,777,216 ≈ 16.7 مليون لون! كل قناة 256 مستوى × ثلاث قنوات = ملايين الألوان.",
            },
        }
    };

    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson06_PWMDigital() => new Lesson
    {
        Id               = "lesson_06",
        TitleAr          = "PWM والأطراف الرقمية",
        IntroText        = "كيف يُقلّد الأردوينو الإشارة التشابهية باستخدام نبضات سريعة؟ هذا هو سحر PWM! ⚡〰️",
        DescAr           = "الأطراف الرقمية • pinMode • digitalWrite • PWM • analogWrite • Duty Cycle",
        Icon             = "📶",
        OrderIndex       = 6,
        XpReward         = 65,
        DurationMinutes  = 50,
        HasPractical     = true,
        PracticalTitleAr = "🔬  وقت التطبيق العملي!",
        PracticalDescAr  = "افتح المحاكي وجرّب PWM:\n① أضف أردوينو 🤖\n② أضف LED 💡 ومقاومة 220Ω\n③ صِل الـ LED على الطرف 9 (~ علامة PWM)\n④ استخدم analogWrite(9, 128) لنصف السطوع\n⑤ غيّر القيمة بين 0 و255 وشاهد الفرق ✨",

        Sections = new List<LessonSection>
        {
            new LessonSection
            {
                // Lesson 6 (digital pins and PWM) has its factory declared after lesson 8's, but
                // GetAll places it sixth, so it comes before both RGB lessons. Its practical steps
                // wire an LED to pin 9 and try analogWrite(9, 128) for half brightness. This first
                // section covers the fourteen digital pins and the two functions that configure
                // and drive them. Later sections introduce PWM and end with a comparison that
                // includes the analog pins, which lesson 10 covers in full.
                Icon = "🔌", TitleAr = "الأطراف الرقمية D0–D13",
                AccentHex = "#00D4FF",
                ContentAr = "أردوينو UNO يمتلك 14 طرفاً رقمياً من D0 إلى D13. كل طرف يستطيع إما الإرسال (Output) أو الاستقبال (Input) — وأنت من يُقرر!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Pin facts: D0 and D1 carry the serial link (TX/RX), and D13 has an
                        // on-board LED, the same pin lesson 5 wires its LED to. pinMode appears in
                        // three forms, OUTPUT, INPUT and INPUT_PULLUP, and is called once in
                        // setup(). The INPUT_PULLUP form is the one lesson 12 uses for the button.
                        // digitalWrite then drives an output pin HIGH (5V) or LOW (0V).
                        Header   = "📌  خصائص الأطراف الرقمية",
                        ColorHex = "#00D4FF",
                        Items    = new List<string>
                        {
                            "14 طرفاً: D0 إلى D13",
                            "قيمتان فقط: HIGH (5V) أو LOW (0V)",
                            "D0 وD1 مخصصان للـ Serial (TX/RX) — تجنّب استخدامهما",
                            "الطرف المدمج D13 متصل بـ LED داخل اللوحة",
                        }
                    },
                    new LessonSubSection {
                        Header   = "⚙️  دالة pinMode()",
                        ColorHex = "#A855F7",
                        Items    = new List<string>
                        {
                            "تُحدد وظيفة الطرف قبل استخدامه",
                            "pinMode(13, OUTPUT);  // طرف إخراج",
                            "pinMode(7,  INPUT);   // طرف إدخال",
                            "pinMode(7,  INPUT_PULLUP); // مع مقاومة داخلية",
                            "تُستدعى مرة واحدة في setup()",
                        }
                    },
                    new LessonSubSection {
                        Header   = "💡  دالة digitalWrite()",
                        ColorHex = "#22C55E",
                        Items    = new List<string>
                        {
                            "تُرسل HIGH أو LOW على الطرف",
                            "digitalWrite(13, HIGH);  // تشغيل 5V",
                            "digitalWrite(13, LOW);   // إطفاء 0V",
                            "تُستخدم مع: LED، ريلاي، جرس، محرك",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "〰️", TitleAr = "ما هو PWM؟",
                AccentHex = "#F59E0B",
                ContentAr = "PWM اختصار لـ Pulse Width Modulation أي «تعديل عرض النبضة». الأردوينو لا يستطيع إخراج 2.5V حقيقية — لكنه يستطيع تشغيل وإطفاء الطرف بسرعة كبيرة لتبدو وكأنها إشارة بجهد متوسط!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // The analogy and duty-cycle table map the fraction of on-time to an
                        // average voltage and an analogWrite value. The values are 255 × fraction,
                        // rounded: 25% gives 63.75, listed as 64; 50% gives 127.5, listed as 128;
                        // 75% gives 191.25, listed as 191. The voltages are 5V × fraction: 1.25V,
                        // 2.5V and 3.75V. The third subsection explains why only the average is
                        // noticed: at 490 switches per second, the eye and slower devices respond
                        // to the mean.
                        Header   = "🎬  تشبيه بسيط",
                        ColorHex = "#F59E0B",
                        Items    = new List<string>
                        {
                            "تخيل مروحة: تُشغّلها 50% من الوقت",
                            "→  تشعر بنصف قوة الريح فقط",
                            "الأردوينو يفعل نفس الشيء مع الكهرباء!",
                            "يُشغّل/يُطفئ بسرعة 490 مرة في الثانية",
                        }
                    },
                    new LessonSubSection {
                        Header   = "📊  مفهوم Duty Cycle",
                        ColorHex = "#00D4FF",
                        Items    = new List<string>
                        {
                            "Duty Cycle = نسبة وقت التشغيل من الدورة الكاملة",
                            "0%   →  دائماً مطفي  →  0V   →  رقم 0",
                            "25%  →  مشغّل ربع الوقت  →  ~1.25V  →  رقم 64",
                            "50%  →  مشغّل نصف الوقت →  ~2.5V   →  رقم 128",
                            "75%  →  مشغّل ثلاثة أرباع →  ~3.75V →  رقم 191",
                            "100% →  دائماً مشغّل  →  5V   →  رقم 255",
                        }
                    },
                    new LessonSubSection {
                        Header   = "⚡  لماذا يبدو وكأنه جهد متوسط؟",
                        ColorHex = "#22C55E",
                        Items    = new List<string>
                        {
                            "النبضات أسرع مما يستطيع العين أو الجهاز تمييزه",
                            "الـ LED يُضاء ويُطفأ 490 مرة/ثانية",
                            "الدماغ البشري يرى متوسط الإضاءة",
                            "المحركات والحساسات تستجيب للمتوسط أيضاً",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "📶", TitleAr = "أطراف PWM في الأردوينو",
                AccentHex = "#A855F7",
                ContentAr = "ليست كل الأطراف الرقمية تدعم PWM. فقط الأطراف التي تحمل علامة ~ على اللوحة هي التي تستطيع استخدام analogWrite().",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // PWM pins and resolution. Six pins support analogWrite; D5 and D6 run
                        // near 980Hz and the rest near 490Hz. The non-PWM list names the other
                        // eight digital pins, so the two lists together cover all fourteen. The
                        // resolution subsection compares 8-bit output (256 levels) with 10-bit
                        // input (1024 levels). Dividing a reading by 4 maps one onto the other:
                        // 1024 ÷ 256 = 4, and with integer division 1023 / 4 = 255.
                        Header   = "📌  أطراف PWM في UNO",
                        ColorHex = "#A855F7",
                        Items    = new List<string>
                        {
                            "6 أطراف فقط: D3, D5, D6, D9, D10, D11",
                            "تحمل علامة ~ على اللوحة",
                            "تردد PWM: ~490 Hz  (D5,D6: ~980 Hz)",
                            "دقة 8 بت: 256 مستوى من 0 إلى 255",
                        }
                    },
                    new LessonSubSection {
                        Header   = "⚠️  أطراف بدون PWM",
                        ColorHex = "#FF6B6B",
                        Items    = new List<string>
                        {
                            "D0, D1, D2, D4, D7, D8, D12, D13",
                            "لا تدعم analogWrite() — فقط HIGH/LOW",
                            "استخدام analogWrite عليها → لا يعمل",
                            "تحقق دائماً من علامة ~ على اللوحة",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🔢  مقارنة الدقة",
                        ColorHex = "#58A6FF",
                        Items    = new List<string>
                        {
                            "PWM (analogWrite): 8 بت  →  0–255  →  256 مستوى",
                            "ADC  (analogRead):  10 بت →  0–1023 →  1024 مستوى",
                            "لتحويل analogRead → analogWrite: اقسم على 4",
                            "int pwm = analogRead(A0) / 4; // 1023÷4≈255",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "💻", TitleAr = "دالة analogWrite()",
                AccentHex = "#22C55E",
                ContentAr = "على الرغم من اسمها، analogWrite() تُخرج إشارة PWM رقمية — وليست جهداً تشابهياً حقيقياً. لكنها تُؤدي نفس الغرض في معظم التطبيقات.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // analogWrite takes a PWM pin and a value from 0 to 255, and these
                        // sketches call it without pinMode. The fade listing repeats lesson 8's
                        // pattern on a single LED with 10ms steps, so 256 steps up and 256 down
                        // take about 2 × 256 × 10ms ≈ 5.1s per pass of loop(). The potentiometer
                        // listing reads A0, divides by 4 and writes pin 9 on every pass with no
                        // delay, so the LED follows the knob as fast as loop() repeats. Lesson 11
                        // builds the same circuit as its main project.
                        Header   = "📝  الصيغة والاستخدام",
                        ColorHex = "#22C55E",
                        Items    = new List<string>
                        {
                            "analogWrite(pin, value);",
                            "pin   : طرف يدعم PWM (3,5,6,9,10,11)",
                            "value : قيمة من 0 إلى 255",
                            "لا تحتاج pinMode() — تعمل مباشرة",
                        }
                    },
                    new LessonSubSection {
                        Header   = "📟  كود: تحكم في سطوع LED",
                        ColorHex = "#F59E0B",
                        Items    = new List<string>
                        {
                            "void setup() { }",
                            "void loop() {",
                            "  // إضاءة تدريجية",
                            "  for(int i = 0; i <= 255; i++) {",
                            "    analogWrite(9, i);",
                            "    delay(10);",
                            "  }",
                            "  // إطفاء تدريجي",
                            "  for(int i = 255; i >= 0; i--) {",
                            "    analogWrite(9, i);",
                            "    delay(10);",
                            "  }",
                            "}",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🎯  تطبيق: بوتنشيوميتر يتحكم بـ LED",
                        ColorHex = "#00D4FF",
                        Items    = new List<string>
                        {
                            "void loop() {",
                            "  int reading = analogRead(A0); // 0–1023",
                            "  int bright   = reading / 4;   // 0–255",
                            "  analogWrite(9, bright);",
                            "}",
                            "⟳  أدر البوتنشيوميتر وشاهد سطوع LED يتغير!",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "📊", TitleAr = "مقارنة شاملة وخلاصة",
                AccentHex = "#58A6FF",
                ContentAr = "الآن لديك فهم كامل لكل أنواع الأطراف في الأردوينو. كل نوع له استخداماته وحدوده — اختر المناسب لكل موقف!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Comparison and summary. The table lines up the three pin types by range
                        // and pins: digital HIGH/LOW on D0–D13, analog reads of 0–1023 on A0–A5,
                        // and PWM writes of 0–255 on the six pins marked ~. The summary repeats
                        // two facts that lesson 11's quiz tests again: a 50% duty cycle acts like
                        // about 2.5V, and a reading divided by 4 gives a suitable analogWrite
                        // value.
                        Header   = "📋  جدول مقارنة الأطراف",
                        ColorHex = "#58A6FF",
                        Items    = new List<string>
                        {
                            "الرقمي (Digital)  →  HIGH/LOW  →  D0–D13",
                            "التشابهي (Analog)  →  0–1023 قراءة  →  A0–A5",
                            "PWM  →  0–255 إخراج  →  D3,5,6,9,10,11 (~)",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🔧  متى تستخدم كل نوع؟",
                        ColorHex = "#F59E0B",
                        Items    = new List<string>
                        {
                            "🔘  الرقمي: LED، زر، ريلاي، جرس — تشغيل/إطفاء",
                            "〰️  التشابهي: بوتنشيوميتر، LDR، حساسات — قراءة قيمة",
                            "📶  PWM: تحكم سطوع، سرعة محرك، تدرج ألوان RGB",
                        }
                    },
                    new LessonSubSection {
                        Header   = "✅  خلاصة الدرس",
                        ColorHex = "#22C55E",
                        Items    = new List<string>
                        {
                            "🔌  D0–D13: أطراف رقمية — HIGH أو LOW فقط",
                            "📶  6 أطراف (~): تدعم PWM — analogWrite(pin, 0–255)",
                            "〰️  PWM = نبضات سريعة تُحاكي الجهد المتوسط",
                            "💡  Duty Cycle 50% = كأن الجهد 2.5V",
                            "🔄  analogRead ÷ 4 = قيمة analogWrite المناسبة",
                        }
                    },
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() {
                // Answers sit at indexes 1, 2, 0 and 2. The third question is the one in this quiz
                // whose correct option comes first: a 25% duty cycle means the pin is on a quarter
                // of the time. Its explanation gives the average as about 1.25V, which is 0.25 ×
                // 5V. The distractor "voltage fixed at 1.25V" uses the same number as a constant
                // level, the distinction the PWM section draws between a true voltage and an
                // average.
                QuestionAr   = "كم طرفاً يدعم PWM في أردوينو UNO؟",
                Options      = new() { "4 أطراف", "6 أطراف", "8 أطراف", "14 طرفاً" },
                CorrectIndex = 1,
                ExplanationAr= "أردوينو UNO يمتلك 6 أطراف PWM فقط تحمل علامة ~ وهي: D3, D5, D6, D9, D10, D11.",
            },
            new() {
                QuestionAr   = "ما نطاق القيم التي تقبلها دالة analogWrite()؟",
                Options      = new() { "0 إلى 1023", "0 إلى 512", "0 إلى 255", "0 إلى 100" },
                CorrectIndex = 2,
                ExplanationAr= "analogWrite() تقبل قيماً من 0 إلى 255 (8 بت). 0 = مطفي تماماً، 255 = مشغّل تماماً.",
            },
            new() {
                QuestionAr   = "ماذا يعني Duty Cycle بنسبة 25%؟",
                Options      = new() { "الطرف مشغّل ربع الوقت فقط", "الجهد ثابت على 1.25V", "التردد منخفض 25%", "المقاومة 25 أوم" },
                CorrectIndex = 0,
                ExplanationAr= "Duty Cycle 25% يعني أن الطرف مشغّل (HIGH) ربع الوقت ومطفي ثلاثة أرباع الوقت، مما ينتج جهداً متوسطاً يُعادل ~1.25V.",
            },
            new() {
                QuestionAr   = "أي دالة تستخدم لتحديد وظيفة الطرف الرقمي (إدخال أو إخراج)؟",
                Options      = new() { "analogWrite()", "digitalWrite()", "pinMode()", "digitalRead()" },
                CorrectIndex = 2,
                ExplanationAr= "pinMode() تُستخدم في setup() لتحديد وظيفة الطرف: OUTPUT للإخراج أو INPUT للإدخال.",
            },
        }
    };

    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson13_SignalComparison() => new Lesson
    {
        Id               = "lesson_13",
        TitleAr          = "مقارنة: Digital / PWM / Analog",
        IntroText        = "ثلاث لغات يتحدثها الأردوينو مع العالم — لنفهم متى نستخدم كل لغة منها بدقة 🔌〰️📶",
        DescAr           = "مقارنة تفصيلية • الأطراف • الدوال • متى تستخدم كل نوع • أمثلة عملية",
        Icon             = "🔬",
        OrderIndex       = 13,
        XpReward         = 70,
        DurationMinutes  = 40,
        HasPractical     = true,
        PracticalTitleAr = "🔬  وقت التطبيق العملي!",
        PracticalDescAr  = "افتح المحاكي وجرّب الثلاثة معاً:\n① Digital: زر (D7) يُشغّل LED (D13)\n② PWM: بوتنشيوميتر على A0 → سطوع LED على D9\n③ Analog: LDR على A1 → اقرأ القيمة بـ Serial\n④ قارن سلوك كل نوع بنفسك ✨",

        Sections = new List<LessonSection>
        {
            new LessonSection
            {
                // Lesson 13 compares the three signal types side by side. Its practical builds
                // three small circuits: a button on D7 driving D13, a potentiometer on A0 setting
                // brightness on D9, and an LDR on A1 read over serial. Its subsections and quiz
                // use compact single-line initializers that build the same types as the longer
                // forms. The conversion subsection treats a PWM value above 127 as HIGH, splitting
                // 0–255 into two halves of 128 values each, and maps HIGH to 255 and LOW to 0 in
                // the other direction. Quiz answers sit at indexes 2, 1, 1 and 2.
                Icon = "🗺️", TitleAr = "نظرة عامة على الثلاثة", AccentHex = "#00D4FF",
                ContentAr = "الأردوينو يتعامل مع الكهرباء بثلاث طرق مختلفة. كل طريقة لها شخصيتها ومكانها الصحيح — اختيار الخاطئ منها يعني نتيجة غير متوقعة!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="🔘  Digital — الرقمي", ColorHex="#00D4FF", Items = new List<string> {
                        "قيمتان فقط: HIGH (5V) أو LOW (0V)",
                        "إدخال أو إخراج — أنت تختار",
                        "الأطراف: D0 إلى D13  (14 طرف)",
                        "الدوال: pinMode / digitalWrite / digitalRead",
                    }},
                    new LessonSubSection { Header="📶  PWM — النبضي", ColorHex="#F59E0B", Items = new List<string> {
                        "إخراج فقط — يُحاكي جهداً متوسطاً",
                        "نبضات سريعة بنسبة تشغيل متغيرة (0%–100%)",
                        "الأطراف: D3, D5, D6, D9, D10, D11  (6 أطراف ~)",
                        "الدالة: analogWrite(pin, 0–255)",
                    }},
                    new LessonSubSection { Header="〰️  Analog — التشابهي", ColorHex="#22C55E", Items = new List<string> {
                        "إدخال فقط — يقرأ جهداً متغيراً حقيقياً",
                        "أي قيمة بين 0V و5V بدقة 10 بت",
                        "الأطراف: A0 إلى A5  (6 أطراف)",
                        "الدالة: analogRead(pin) → 0 إلى 1023",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "🔢", TitleAr = "الأطراف والأرقام بالتفصيل", AccentHex = "#A855F7",
                ContentAr = "كل نوع له عدد مختلف من الأطراف ودقة مختلفة في القيم. فهم هذه الأرقام يُساعدك على اختيار الطرف الصحيح لكل مكوّن.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="📊  جدول مقارنة شامل", ColorHex="#A855F7", Items = new List<string> {
                        "النوع      │ الأطراف         │ القيم      │ الدقة",
                        "───────────┼─────────────────┼────────────┼───────",
                        "Digital    │ D0–D13 (14 طرف) │ 0 أو 1     │  1 بت",
                        "PWM (~)    │ D3,5,6,9,10,11  │ 0 – 255    │  8 بت",
                        "Analog (A) │ A0–A5  (6 أطراف)│ 0 – 1023   │ 10 بت",
                    }},
                    new LessonSubSection { Header="🗺️  توزيع الأطراف على اللوحة", ColorHex="#58A6FF", Items = new List<string> {
                        "الجانب الأيمن العلوي  →  D0–D13 (رقمية + PWM~)",
                        "الجانب الأيسر السفلي  →  A0–A5  (تشابهية)",
                        "الأطراف ~ مميزة بعلامة تلدة بجوار الرقم",
                        "D13 فيه LED مدمج على اللوحة للتجربة السريعة",
                        "A4, A5 مخصصان للـ I2C (SDA, SCL) — انتبه",
                    }},
                    new LessonSubSection { Header="🔄  تحويل القيم بين الأنواع", ColorHex="#22C55E", Items = new List<string> {
                        "Analog → PWM:    val / 4          (1023÷4≈255)",
                        "PWM → Analog%:   (val/255.0)×100  احسب النسبة",
                        "Digital → PWM:   HIGH=255  •  LOW=0",
                        "PWM → Digital:   val>127 → HIGH • val≤127 → LOW",
                        "Analog → Volt:   (val/1023.0)×5   نتيجة بالفولت",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "💻", TitleAr = "مقارنة الدوال بالتفصيل", AccentHex = "#F59E0B",
                ContentAr = "لكل نوع من الإشارات دوال خاصة به في الأردوينو. الخطأ الشائع هو استخدام دالة نوع مع طرف نوع آخر — النتيجة: الكود لا يعمل!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="🔘  دوال Digital — الرقمي", ColorHex="#00D4FF", Items = new List<string> {
                        "pinMode(pin, OUTPUT)     ← اجعله مخرجاً",
                        "pinMode(pin, INPUT)      ← اجعله مدخلاً",
                        "pinMode(pin, INPUT_PULLUP) ← مع مقاومة داخلية",
                        "digitalWrite(pin, HIGH)  ← أرسل 5V",
                        "digitalWrite(pin, LOW)   ← أرسل 0V",
                        "int v = digitalRead(pin) ← اقرأ 0 أو 1",
                    }},
                    new LessonSubSection { Header="📶  دوال PWM — النبضي", ColorHex="#F59E0B", Items = new List<string> {
                        "analogWrite(pin, 0)    ← مطفي تماماً   (0%)",
                        "analogWrite(pin, 64)   ← ربع الطاقة    (25%)",
                        "analogWrite(pin, 128)  ← نصف الطاقة    (50%)",
                        "analogWrite(pin, 191)  ← ثلاثة أرباع   (75%)",
                        "analogWrite(pin, 255)  ← مشغّل كامل  (100%)",
                        "⚠️ فقط على: D3, D5, D6, D9, D10, D11",
                    }},
                    new LessonSubSection { Header="〰️  دوال Analog — التشابهي", ColorHex="#22C55E", Items = new List<string> {
                        "int v = analogRead(A0)    ← اقرأ قيمة 0–1023",
                        "float volt = (v/1023.0)*5 ← حوّل لفولت",
                        "int pwm = v / 4           ← حوّل لـ PWM",
                        "لا تحتاج pinMode — يعمل مباشرة",
                        "⚠️ فقط على: A0, A1, A2, A3, A4, A5",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "🎯", TitleAr = "متى تستخدم كل نوع؟", AccentHex = "#22C55E",
                ContentAr = "هذا هو السؤال الأهم في كل مشروع. سنمشي على أمثلة حقيقية ونُحدد النوع المناسب لكل حالة.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="🔘  استخدم Digital عندما...", ColorHex="#00D4FF", Items = new List<string> {
                        "✅  الشيء إما شغّال أو مطفي فقط",
                        "🔘  زر، مفتاح، حساس PIR (حركة)",
                        "💡  LED بسيط (تشغيل/إطفاء)",
                        "🔔  جرس Buzzer، ريلاي Relay",
                        "📡  Ultrasonic Trigger، Infrared",
                    }},
                    new LessonSubSection { Header="📶  استخدم PWM عندما...", ColorHex="#F59E0B", Items = new List<string> {
                        "✅  تريد التحكم في شدة الإخراج",
                        "🔆  تحكم سطوع LED أو شاشة",
                        "🚗  تحكم سرعة محرك DC",
                        "🔊  تشغيل نغمات بجرس Buzzer",
                        "🎨  ألوان RGB LED بالتدرج",
                        "⚙️  محرك Servo (مع مكتبة Servo.h)",
                    }},
                    new LessonSubSection { Header="〰️  استخدم Analog عندما...", ColorHex="#A855F7", Items = new List<string> {
                        "✅  تريد قراءة قيمة متغيرة بدقة",
                        "🎛️  بوتنشيوميتر أو مقاومة متغيرة",
                        "☀️  LDR (حساس ضوء)",
                        "🌡️  حساس حرارة NTC أو LM35",
                        "🔊  ميكروفون أو حساس صوت",
                        "📐  حساس مسافة Sharp (تشابهي)",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "⚠️", TitleAr = "الأخطاء الشائعة والقاعدة الذهبية", AccentHex = "#FF6B6B",
                ContentAr = "معظم مشاكل المبتدئين تأتي من الخلط بين الأنواع الثلاثة. هذه أكثر الأخطاء شيوعاً مع حلولها — احفظها جيداً!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="❌  خطأ 1: analogWrite على طرف بدون ~", ColorHex="#FF6B6B", Items = new List<string> {
                        "analogWrite(4, 128);  ← ❌ D4 لا يدعم PWM",
                        "النتيجة: HIGH أو LOW فقط — لا تدرج في الإضاءة",
                        "✅  الحل: استخدم D3, D5, D6, D9, D10, D11",
                    }},
                    new LessonSubSection { Header="❌  خطأ 2: analogRead على طرف رقمي", ColorHex="#FF9800", Items = new List<string> {
                        "analogRead(13);  ← ❌ D13 ليس طرفاً تشابهياً",
                        "النتيجة: قيم عشوائية خاطئة تماماً",
                        "✅  الحل: استخدم A0, A1, A2, A3, A4, A5 فقط",
                    }},
                    new LessonSubSection { Header="❌  خطأ 3: نسيان pinMode للمخرجات", ColorHex="#A855F7", Items = new List<string> {
                        "digitalWrite(7, HIGH); ← بدون pinMode قبلها",
                        "النتيجة: الطرف في وضع INPUT — لا يُرسل شيئاً",
                        "✅  الحل: اكتب pinMode(7, OUTPUT) في setup()",
                        "💡  analogWrite وanalogRead لا تحتاج pinMode",
                    }},
                    new LessonSubSection { Header="🏆  القاعدة الذهبية — احفظها!", ColorHex="#22C55E", Items = new List<string> {
                        "🔘  تشغيل/إطفاء?   →  digitalWrite  →  أي D0–D13",
                        "📶  تحكم في شدة?   →  analogWrite   →  أطراف ~ فقط",
                        "〰️  قراءة قيمة?    →  analogRead    →  أطراف A0–A5",
                        "📌  تذكّر: D للرقمي، ~ للنبضي، A للتشابهي",
                    }},
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() { QuestionAr="أي دالة تستخدم للتحكم في سرعة محرك DC؟",
                    Options=new(){"digitalWrite()","analogRead()","analogWrite()","pinMode()"}, CorrectIndex=2,
                    ExplanationAr="analogWrite() تُخرج إشارة PWM تتحكم في متوسط الطاقة الواصلة للمحرك، مما يُتيح التحكم في سرعته بسلاسة." },
            new() { QuestionAr="ما الفرق بين دقة analogRead() وanalogWrite()؟",
                    Options=new(){"كلاهما 8 بت (0–255)","analogRead 10 بت (0–1023) • analogWrite 8 بت (0–255)","analogRead 8 بت (0–255) • analogWrite 10 بت (0–1023)","كلاهما 10 بت (0–1023)"}, CorrectIndex=1,
                    ExplanationAr="analogRead() تستخدم ADC بدقة 10 بت فتُعيد 0–1023، بينما analogWrite() تُخرج PWM بدقة 8 بت فتقبل 0–255." },
            new() { QuestionAr="أي من هذه المكونات يحتاج الأطراف التشابهية A0–A5؟",
                    Options=new(){"زر يُشغّل LED عند الضغط","حساس ضوء LDR يقرأ شدة الإضاءة","LED يتغير سطوعه بالتدرج","جرس يُصدر صوتاً عند الاقتراب"}, CorrectIndex=1,
                    ExplanationAr="حساس LDR يُخرج جهداً متغيراً يحتاج analogRead() على طرف تشابهي. الزر رقمي، LED المتدرج PWM، والجرس رقمي أو PWM." },
            new() { QuestionAr="ماذا يحدث إذا استخدمت analogWrite() على الطرف D4؟",
                    Options=new(){"يعمل كـ PWM بشكل طبيعي","يُحدث خطأ في الكود ولا يبني","يُعطي HIGH أو LOW فقط بدون تدرج","يُتلف الطرف فوراً"}, CorrectIndex=2,
                    ExplanationAr="D4 لا يدعم PWM (لا يحمل ~). analogWrite() عليه ستُعطي إما HIGH (255) أو LOW (0) فقط — لا تدرج على الإطلاق." },
        }
    };

    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson02_DCAC() => new Lesson
    {
        Id              = "lesson_02",
        TitleAr         = "التيار الثابت والمتغير",
        IntroText       = "الكهرباء نوعان — واحد يجري في اتجاه واحد وآخر يتأرجح. لنفهم الفرق ومتى نستخدم كل منهما ⚡🔄",
        DescAr          = "التيار المستمر DC • التيار المتردد AC • الفرق بينهما • الأردوينو ومصادر الطاقة",
        Icon            = "🔋",
        OrderIndex      = 2,
        XpReward        = 40,
        DurationMinutes = 25,

        Sections = new List<LessonSection>
        {
            new LessonSection
            {
                // Lesson 2 (direct and alternating current) has no practical fields and, at 40,
                // the lowest XpReward of the fourteen lessons, with DurationMinutes 25. This first
                // section sets up the closed-circuit rule and the water analogy that the DC and AC
                // sections build on. The lesson ends with a comparison table and a quick summary
                // before its four quiz questions. Its factory is declared after lesson 13's, but
                // GetAll places it second.
                Icon = "⚡", TitleAr = "ما هو التيار الكهربائي؟",
                AccentHex = "#F59E0B",
                ContentAr = "التيار الكهربائي هو حركة الإلكترونات عبر موصّل. تخيّل أنبوباً مليئاً بكرات — عندما تدفع كرة من طرف تخرج كرة من الطرف الآخر فوراً. هكذا بالضبط يتحرك التيار!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // The closed-circuit subsection states that current flows only around a
                        // complete loop: from the source, through the wires and the component, and
                        // back. Breaking the loop at any point stops the current, which is how a
                        // switch works. The water analogy here extends lesson 1's version by
                        // mapping a lamp to a wheel turned by the flow; the battery is still the
                        // pump and the wires are still pipes.
                        Header   = "🔍  شرط التيار: الدائرة المغلقة",
                        ColorHex = "#F59E0B",
                        Items    = new List<string> {
                            "لا يسري التيار إلا في دائرة مغلقة كاملة",
                            "مصدر طاقة ← أسلاك ← عنصر ← يعود للمصدر",
                            "قطع أي نقطة في الدائرة = يتوقف التيار تماماً",
                            "المفتاح يقطع الدائرة لإيقاف التيار",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🚰  تشبيه بالماء",
                        ColorHex = "#00D4FF",
                        Items    = new List<string> {
                            "🔋  البطارية  =  مضخة الماء (تُولّد الضغط)",
                            "🔌  الأسلاك   =  أنابيب الماء",
                            "⚡  التيار    =  الماء المتدفق",
                            "💡  المصباح   =  عجلة تدور بفعل الماء",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "🔋", TitleAr = "التيار المستمر (DC)",
                AccentHex = "#22C55E",
                ContentAr = "DC اختصار لـ Direct Current — تيار يجري في اتجاه واحد فقط بشكل مستمر وثابت. هذا هو التيار الذي يعمل به الأردوينو وكل الأجهزة الإلكترونية الصغيرة.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // DC facts: one fixed direction from + to −, a constant voltage, a 1.5V AA
                        // cell as an example, and the board's own 5V supply from USB or a 9V
                        // battery. The sources subsection notes that a charger adaptor converts AC
                        // to DC, a link the AC section's safety list returns to. The board
                        // subsection's last item warns against connecting AC directly. That
                        // warning is repeated in the AC section, in the summary, and in the relay
                        // question of the quiz.
                        Header   = "✅  خصائص DC",
                        ColorHex = "#22C55E",
                        Items    = new List<string> {
                            "اتجاه واحد ثابت: من + إلى - دائماً",
                            "جهد ثابت لا يتغير مع الزمن",
                            "مثال: بطارية AA تُعطي 1.5V DC دائماً",
                            "آمن للأجهزة الإلكترونية الدقيقة",
                        }
                    },
                    new LessonSubSection {
                        Header   = "📌  أمثلة على مصادر DC",
                        ColorHex = "#58A6FF",
                        Items    = new List<string> {
                            "🔋  البطاريات (AA, AAA, 9V, ليثيوم)",
                            "🔌  محوّل الشاحن (adaptor) — يُحوّل AC إلى DC",
                            "☀️  الخلايا الشمسية (ألواح الطاقة الشمسية)",
                            "💻  USB يُعطي 5V DC ثابتة",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🤖  الأردوينو والـ DC",
                        ColorHex = "#A855F7",
                        Items    = new List<string> {
                            "الأردوينو يعمل على 5V DC",
                            "يُغذَّى من USB (5V DC) أو بطارية 9V DC",
                            "كل أطراف الأردوينو تُخرج DC فقط",
                            "لا يتعامل مع AC مباشرة — خطر! ⚠️",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "〰️", TitleAr = "التيار المتردد (AC)",
                AccentHex = "#FF9800",
                ContentAr = "AC اختصار لـ Alternating Current — تيار يتغير اتجاهه باستمرار بشكل منتظم. هذا هو تيار شبكة الكهرباء في المنازل والمصانع.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // AC facts: the direction reverses at 50 or 60Hz, the voltage follows a
                        // sine wave, and two mains standards are given, 220V at 50Hz and 110V at
                        // 60Hz. The safety subsection names a relay as the go-between that keeps
                        // the board's circuit separate from the AC circuit. It also names a USB
                        // charger as what turns mains AC into the 5V DC the board runs on. The
                        // quiz tests both facts.
                        Header   = "✅  خصائص AC",
                        ColorHex = "#FF9800",
                        Items    = new List<string> {
                            "الاتجاه يتبدّل 50 أو 60 مرة في الثانية (50/60 Hz)",
                            "الجهد يتغير على شكل موجة جيبية (Sine Wave)",
                            "مصر وأوروبا: 220V AC / 50Hz",
                            "أمريكا: 110V AC / 60Hz",
                        }
                    },
                    new LessonSubSection {
                        Header   = "📌  أمثلة على استخدام AC",
                        ColorHex = "#F59E0B",
                        Items    = new List<string> {
                            "🏠  كهرباء المنازل (فيشة الحائط)",
                            "🏭  المصانع والمحركات الكبيرة",
                            "💡  لمبات الإضاءة العادية",
                            "❄️  التكييف والثلاجة والغسالة",
                        }
                    },
                    new LessonSubSection {
                        Header   = "⚠️  AC والأردوينو",
                        ColorHex = "#FF6B6B",
                        Items    = new List<string> {
                            "لا تُوصّل AC مباشرة بالأردوينو — مميت! ⚡",
                            "للتحكم في AC نستخدم ريلاي (Relay) كوسيط",
                            "الريلاي يفصل تماماً بين دائرة الأردوينو ودائرة AC",
                            "شاحن USB يحوّل AC المنزل إلى 5V DC للأردوينو",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "📊", TitleAr = "مقارنة DC مقابل AC",
                AccentHex = "#A855F7",
                ContentAr = "لكل نوع مكانه المناسب — DC للإلكترونيات الدقيقة، AC لنقل الطاقة على مسافات بعيدة. المهندس الجيد يعرف متى يستخدم كلاً منهما.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // The comparison table is a list of strings whose columns are formed by
                        // padding spaces and box-drawing characters (│, ┼, ─). Each row is one
                        // Items entry, so the columns line up only through the padding written
                        // into each string. The rows compare direction, voltage, source and use.
                        // The summary subsection restates that the board runs on 5V DC only and
                        // that a charger converts AC to DC for it.
                        Header   = "📋  جدول المقارنة",
                        ColorHex = "#A855F7",
                        Items    = new List<string> {
                            "الخاصية      │  DC (مستمر)     │  AC (متردد)",
                            "──────────────┼─────────────────┼──────────────",
                            "الاتجاه       │  ثابت (+ إلى -) │  يتبدّل باستمرار",
                            "الجهد         │  ثابت           │  يتغير (موجة)",
                            "المصدر        │  بطارية، USB    │  شبكة الكهرباء",
                            "الاستخدام     │  إلكترونيات     │  منازل، مصانع",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🎯  خلاصة سريعة",
                        ColorHex = "#22C55E",
                        Items    = new List<string> {
                            "🔋  DC = بطاريات وأجهزة إلكترونية صغيرة",
                            "〰️  AC = شبكة الكهرباء المنزلية",
                            "🤖  الأردوينو يعمل على DC فقط (5V)",
                            "🔌  الشاحن يُحوّل AC إلى DC للأردوينو",
                            "⚠️  لا تُوصّل AC بالأردوينو مباشرة أبداً!",
                        }
                    },
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() {
                // Answers sit at indexes 1, 1, 3 and 1. The third question counts reversals, not
                // cycles: at 50Hz there are 50 full cycles per second, and each cycle reverses
                // direction twice, so 50 × 2 = 100 reversals, the last option. The option "50 مرة"
                // is the cycle count instead. The relay question ties back to the isolation point
                // in the AC section.
                QuestionAr   = "على أي نوع من التيار يعمل الأردوينو؟",
                Options      = new() { "التيار المتردد (AC)", "التيار المستمر (DC)", "كلاهما بنفس الكفاءة", "لا يحتاج تياراً" },
                CorrectIndex = 1,
                ExplanationAr= "الأردوينو يعمل على التيار المستمر DC بجهد 5V. يُغذَّى من USB أو بطارية — كلاهما مصادر DC.",
            },
            new() {
                QuestionAr   = "ما معنى اختصار AC؟",
                Options      = new() { "Arduino Current", "Alternating Current", "Active Component", "Amplified Circuit" },
                CorrectIndex = 1,
                ExplanationAr= "AC = Alternating Current أي التيار المتردد — تيار يُغيّر اتجاهه باستمرار بشكل منتظم.",
            },
            new() {
                QuestionAr   = "كم مرة في الثانية يتبدّل اتجاه التيار في شبكة الكهرباء المصرية؟",
                Options      = new() { "5 مرات", "25 مرة", "50 مرة", "100 مرة" },
                CorrectIndex = 3,
                ExplanationAr= "شبكة الكهرباء في مصر وأوروبا تعمل على تردد 50Hz أي 50 دورة كاملة (100 تبدّل) في الثانية.",
            },
            new() {
                QuestionAr   = "ما الجهاز الذي يسمح للأردوينو بالتحكم في أجهزة AC دون خطر؟",
                Options      = new() { "LED", "ريلاي (Relay)", "مقاومة", "بوتنشيوميتر" },
                CorrectIndex = 1,
                ExplanationAr= "الريلاي مفتاح كهربائي يفصل تماماً بين دائرة الأردوينو (5V DC) ودائرة التحميل (220V AC)، مما يُتيح التحكم الآمن.",
            },
        }
    };

    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson03_VoltCurrent() => new Lesson
    {
        Id              = "lesson_03",
        TitleAr         = "الفولت والأمبير والمقاومة",
        IntroText       = "ثلاثة أرقام تُحكم كل دائرة إلكترونية في العالم — افهمهم وستفهم كل شيء ⚡📐🧱",
        DescAr          = "الجهد (V) • التيار (A) • المقاومة (Ω) • قانون أوم • الفروق العملية",
        Icon            = "📐",
        OrderIndex      = 3,
        XpReward        = 45,
        DurationMinutes = 35,

        Sections = new List<LessonSection>
        {
            new LessonSection
            {
                // Lesson 3 (volts, amps and ohms) has no practical fields and a reward of 45. Its
                // four sections move from voltage to current, then to Ohm's law, then to practical
                // rules for series circuits. Its worked numbers reuse values from lessons 1 and 4:
                // the 5V supply, the 40mA per-pin limit and the 200Ω LED resistor. GetAll places
                // it third, although its factory is declared after lesson 2's.
                Icon = "⚡", TitleAr = "الجهد الكهربائي (Voltage)",
                AccentHex = "#F59E0B",
                ContentAr = "الجهد هو القوة الدافعة التي تدفع الإلكترونات للتحرك في الدائرة. بدون جهد لا يوجد تيار — تماماً كالضغط في أنبوب الماء.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Voltage is defined as measured between two points and read with a
                        // voltmeter connected in parallel; the next section reads current with an
                        // ammeter in series. The example values climb from a 1.5V AA cell through
                        // 9V and 5V to 220V mains and transmission levels of 11,000V to 500,000V.
                        // The water subsection states the proportional rule that the Ohm's-law
                        // section formalises: with the same resistance, more voltage gives more
                        // current.
                        Header   = "📏  تعريف ووحدة القياس",
                        ColorHex = "#F59E0B",
                        Items    = new List<string> {
                            "الرمز: V  •  الوحدة: فولت (Volt)",
                            "يُقاس بين نقطتين في الدائرة",
                            "فرق الجهد = الطاقة لكل شحنة كهربائية",
                            "يُقاس بجهاز الفولتميتر (موصّل بالتوازي)",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🔋  أمثلة على قيم الجهد",
                        ColorHex = "#00D4FF",
                        Items    = new List<string> {
                            "بطارية AA قلم: 1.5V",
                            "بطارية 9V مربعة: 9V",
                            "USB / الأردوينو: 5V",
                            "كهرباء المنازل في مصر: 220V",
                            "شبكة النقل الكهربائي: 11,000V–500,000V",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🚰  تشبيه: الجهد = ضغط الماء",
                        ColorHex = "#22C55E",
                        Items    = new List<string> {
                            "خزّان ماء مرتفع = جهد عالٍ",
                            "خزّان ماء منخفض = جهد منخفض",
                            "كلما زاد الارتفاع زاد الضغط وزاد التدفق",
                            "كلما زاد الجهد زاد التيار (مع نفس المقاومة)",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "🔄", TitleAr = "التيار الكهربائي (Current)",
                AccentHex = "#00D4FF",
                ContentAr = "التيار هو كمية الشحنات الكهربائية التي تمر عبر نقطة ما في الدائرة خلال ثانية واحدة. هو «كمية الكهرباء» التي تتدفق.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Current: the ampere as charge flow per second, with 1A equal to about
                        // 6.24×10^18 electrons per second. The milliampere is A ÷ 1000, so 20mA is
                        // 0.02A. The board limits listed here, 40mA per digital pin and 200mA for
                        // the whole board, are the figures the second quiz question checks; lesson
                        // 1 also states the 40mA limit. The water subsection compares a narrow
                        // pipe to resistance reducing current.
                        Header   = "📏  تعريف ووحدة القياس",
                        ColorHex = "#00D4FF",
                        Items    = new List<string> {
                            "الرمز: I  •  الوحدة: أمبير (Ampere / A)",
                            "1 أمبير = مرور 6.24×10¹⁸ إلكترون في الثانية!",
                            "المللي أمبير: mA = A ÷ 1000",
                            "يُقاس بالأميتر (موصّل على التوالي في الدائرة)",
                        }
                    },
                    new LessonSubSection {
                        Header   = "📌  قيم التيار في الأردوينو",
                        ColorHex = "#F59E0B",
                        Items    = new List<string> {
                            "كل طرف رقمي: أقصى 40mA (ميلي أمبير)",
                            "LED أحمر عادي: يحتاج 10–20 mA",
                            "إجمالي لوحة الأردوينو: أقصى 200mA",
                            "تجاوز الحدود → يحترق الطرف أو اللوحة ⚠️",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🚰  تشبيه: التيار = كمية الماء",
                        ColorHex = "#22C55E",
                        Items    = new List<string> {
                            "ماء يتدفق بسرعة = تيار عالٍ (أمبير كثير)",
                            "ماء يتدفق ببطء = تيار منخفض (أمبير قليل)",
                            "الأنبوب الضيق يُقلل التدفق = المقاومة تُقلل التيار",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "📐", TitleAr = "قانون أوم — V = I × R",
                AccentHex = "#A855F7",
                ContentAr = "قانون أوم هو أهم قانون في الإلكترونيات. يربط الجهد والتيار والمقاومة في معادلة بسيطة يمكنك حفظها في 5 ثوانٍ!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Ohm's law in its three arrangements, followed by three solved examples:
                        // 5 ÷ 220 = 0.0227A ≈ 22.7mA, 5 ÷ 0.02 = 250Ω, and 0.01 × 100 = 1V. The
                        // LED subsection repeats lesson 4's calculation, (5 − 2)V ÷ 0.015A = 200Ω,
                        // rounded up to 220Ω. The final exam asks the same question with 200Ω as
                        // the answer. The third quiz question reverses example 2: 5V across 250Ω
                        // gives 20mA.
                        Header   = "📐  المعادلة الأساسية",
                        ColorHex = "#A855F7",
                        Items    = new List<string> {
                            "V = I × R   ← الجهد = التيار × المقاومة",
                            "I = V ÷ R   ← التيار = الجهد ÷ المقاومة",
                            "R = V ÷ I   ← المقاومة = الجهد ÷ التيار",
                            "احفظ مثلث أوم: V فوق، I وR في الأسفل",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🔢  أمثلة محلولة",
                        ColorHex = "#58A6FF",
                        Items    = new List<string> {
                            "مثال 1: V=5V, R=220Ω → I = 5÷220 = 22.7mA ✅",
                            "مثال 2: V=5V, I=20mA → R = 5÷0.02 = 250Ω",
                            "مثال 3: I=10mA, R=100Ω → V = 0.01×100 = 1V",
                        }
                    },
                    new LessonSubSection {
                        Header   = "💡  تطبيق: اختيار مقاومة LED",
                        ColorHex = "#22C55E",
                        Items    = new List<string> {
                            "جهد الأردوينو: 5V",
                            "جهد LED الأحمر: 2V  →  فرق الجهد = 3V",
                            "تيار LED المطلوب: 15mA = 0.015A",
                            "R = 3V ÷ 0.015A = 200Ω  →  نختار 220Ω ✅",
                        }
                    },
                }
            },
            new LessonSection
            {
                Icon = "🎯", TitleAr = "الفروق العملية المهمة",
                AccentHex = "#22C55E",
                ContentAr = "المعرفة النظرية جيدة — لكن هذه الفروق العملية ستُنقذك من أخطاء شائعة في المشاريع الحقيقية.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection {
                        // Practical rules. The voltage drops around a loop add up to the source
                        // voltage (Kirchhoff's voltage law), shown as 5V = 2V across the LED + 3V
                        // across the resistor; that 3V drop is the one used in every LED-resistor
                        // calculation in these lessons. In series the same current flows through
                        // every element, while parallel branches share it out (Kirchhoff's current
                        // law); the fourth quiz question tests the series case. The summary
                        // restates the three quantities with their units.
                        Header   = "⚡  الجهد لا «يُستهلك» — بل يتوزّع",
                        ColorHex = "#F59E0B",
                        Items    = new List<string> {
                            "عناصر الدائرة «تستهلك» جزءاً من الجهد",
                            "مجموع الجهود = جهد المصدر دائماً",
                            "مثال: 5V = 2V (LED) + 3V (مقاومة)",
                            "هذا هو قانون كيرشهوف للجهد (KVL)",
                        }
                    },
                    new LessonSubSection {
                        Header   = "🔄  التيار «نفسه» في الدائرة التوالي",
                        ColorHex = "#00D4FF",
                        Items    = new List<string> {
                            "في التوصيل على التوالي: I نفسه في كل العناصر",
                            "LED والمقاومة يمر فيهما نفس التيار",
                            "في التوصيل التفرعي: I يتوزّع على الفروع",
                            "هذا هو قانون كيرشهوف للتيار (KCL)",
                        }
                    },
                    new LessonSubSection {
                        Header   = "✅  خلاصة الدرس",
                        ColorHex = "#22C55E",
                        Items    = new List<string> {
                            "⚡  الجهد (V) = القوة الدافعة — يُقاس بالفولت",
                            "🔄  التيار (I) = كمية التدفق — يُقاس بالأمبير",
                            "🧱  المقاومة (R) = عائق التدفق — يُقاس بالأوم",
                            "📐  قانون أوم: V = I × R — احفظه دائماً!",
                        }
                    },
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() {
                // Answers sit at indexes 2, 2, 2 and 2, so each question here has its correct
                // answer in third position. The third question computes I = V ÷ R = 5 ÷ 250 =
                // 0.02A = 20mA, example 2 from the Ohm's-law section in reverse. The second
                // question's answer, 40mA, is the per-pin limit listed in the current section.
                QuestionAr   = "ما وحدة قياس الجهد الكهربائي؟",
                Options      = new() { "أمبير (A)", "أوم (Ω)", "فولت (V)", "واط (W)" },
                CorrectIndex = 2,
                ExplanationAr= "الجهد يُقاس بالفولت (V). الأمبير للتيار، الأوم للمقاومة، والواط للقدرة الكهربائية.",
            },
            new() {
                QuestionAr   = "ما أقصى تيار مسموح به لطرف رقمي واحد في أردوينو UNO؟",
                Options      = new() { "10mA", "20mA", "40mA", "100mA" },
                CorrectIndex = 2,
                ExplanationAr= "أقصى تيار لطرف رقمي واحد هو 40mA. تجاوزه قد يُتلف الطرف أو يُحترق المعالج.",
            },
            new() {
                QuestionAr   = "لديك دائرة: V=5V و R=250Ω. ما قيمة التيار؟",
                Options      = new() { "1.25 A", "50 mA", "20 mA", "125 mA" },
                CorrectIndex = 2,
                ExplanationAr= "I = V ÷ R = 5 ÷ 250 = 0.02A = 20mA. هذه قيمة مناسبة لتشغيل LED عادي.",
            },
            new() {
                QuestionAr   = "في دائرة توصيل على التوالي، ماذا يحدث للتيار؟",
                Options      = new() { "يتوزّع على العناصر بالتساوي", "يتضاعف في كل عنصر", "يبقى نفسه في كل عناصر الدائرة", "يختلف حسب قيمة كل عنصر" },
                CorrectIndex = 2,
                ExplanationAr= "في التوصيل على التوالي، نفس التيار يمر في جميع العناصر. أما في التفرعي فيتوزع التيار.",
            },
        }
    };

    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson09_Potentiometer() => new Lesson
    {
        Id               = "lesson_09",
        TitleAr          = "المقاومة المتغيرة",
        IntroText        = "مقاومة واحدة تتحكم في كل شيء — الصوت، السطوع، السرعة. هذا هو البوتنشيوميتر! 🎛️⚡",
        DescAr           = "البوتنشيوميتر • التوصيل 3 أطراف • analogRead • تحويل القيمة لجهد",
        Icon             = "🎛️",
        OrderIndex       = 9,
        XpReward         = 50,
        DurationMinutes  = 40,
        HasPractical     = true,
        PracticalTitleAr = "🔬  وقت التطبيق العملي!",
        PracticalDescAr  = "افتح المحاكي وجرّب البوتنشيوميتر:\n① أضف أردوينو 🤖\n② أضف بوتنشيوميتر 🎛️\n③ طرف 1 → 5V  •  طرف 3 → GND  •  طرف 2 (وسط) → A0\n④ اكتب analogRead(A0) وأظهر القيمة\n⑤ أدر المقبض وشاهد القيم تتغير 0 – 1023 ✨",

        Sections = new List<LessonSection>
        {
            new LessonSection
            {
                // Lesson 9 (potentiometer) is practical: the outer pins go to 5V and GND, the
                // middle wiper goes to A0, and the learner reads values from 0 to 1023. The
                // sections cover the wiper sliding along the track, the wiring map, a serial
                // sketch that prints the reading and its voltage every 300ms, and common uses. The
                // conversion table uses V = reading ÷ 1023 × 5: 255 gives 1.246V (listed 1.25V),
                // 511 gives 2.497V (2.50V), and 767 gives 3.749V (3.75V). Quiz answers sit at
                // indexes 1, 2, 2 and 2.
                Icon = "🎛️", TitleAr = "ما هو البوتنشيوميتر؟", AccentHex = "#22C55E",
                ContentAr = "البوتنشيوميتر (Potentiometer) مقاومة ذات 3 أطراف تتحكم فيها بمقبض دوّار أو شريط منزلق. كلما أدرت المقبض تغيّرت قيمة المقاومة الفعّالة بين الطرف الأوسط والطرفين الخارجيين.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="🔍  من الداخل: كيف يعمل؟", ColorHex="#22C55E", Items = new List<string> {
                        "سلك مقاومة دائري بطرفين خارجيين ثابتين",
                        "مسّاحة (Wiper) متحركة = الطرف الأوسط",
                        "المسّاحة تنزلق على السلك عند الدوران",
                        "قيمة R بين الوسط والطرف تتغير من 0 إلى R_max",
                    }},
                    new LessonSubSection { Header="🎬  تشبيه من الحياة", ColorHex="#F59E0B", Items = new List<string> {
                        "مثل زر الصوت في الراديو القديم",
                        "تدور لليمين → صوت أعلى (مقاومة أقل للصوت)",
                        "تدور لليسار → صوت أخفت (مقاومة أكبر)",
                        "نفس المبدأ بالضبط في الأردوينو!",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "🔌", TitleAr = "التوصيل مع الأردوينو", AccentHex = "#00D4FF",
                ContentAr = "للبوتنشيوميتر 3 أطراف — توصيلها صحيحاً يُعطيك جهداً متغيراً يقرأه الأردوينو.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="🔌  خريطة التوصيل", ColorHex="#00D4FF", Items = new List<string> {
                        "طرف 1 (أيمن)  →  5V  (الجهد الكامل)",
                        "طرف 2 (وسط)   →  A0  (الإشارة المتغيرة)",
                        "طرف 3 (أيسر)  →  GND (الأرضي 0V)",
                    }},
                    new LessonSubSection { Header="📊  ماذا يُخرج على A0؟", ColorHex="#F59E0B", Items = new List<string> {
                        "المقبض في أقصى اليسار  →  0V   →  قراءة 0",
                        "المقبض في المنتصف      →  2.5V →  قراءة ~511",
                        "المقبض في أقصى اليمين  →  5V   →  قراءة 1023",
                        "الفورمولا: V = (قراءة ÷ 1023) × 5",
                    }},
                    new LessonSubSection { Header="⚠️  تنبيهات التوصيل", ColorHex="#FF6B6B", Items = new List<string> {
                        "لا تعكس 5V وGND — لن يتلف لكن القيم ستنعكس",
                        "لا تُوصّل الطرف الأوسط بجهد خارج 0–5V",
                        "تأكد من استخدام أطراف A0–A5 وليس D",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "💻", TitleAr = "قراءة القيمة بالكود", AccentHex = "#A855F7",
                ContentAr = "كود البوتنشيوميتر بسيط جداً — سطر واحد يكفي للقراءة، وسطران للتحويل إلى جهد.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="📝  الكود الكامل", ColorHex="#A855F7", Items = new List<string> {
                        "void setup() {",
                        "  Serial.begin(9600);",
                        "}",
                        "void loop() {",
                        "  int val  = analogRead(A0);",
                        "  float v  = (val / 1023.0) * 5.0;",
                        "  Serial.print(\"القيمة: \"); Serial.print(val);",
                        "  Serial.print(\"  |  الجهد: \"); Serial.println(v);",
                        "  delay(300);",
                        "}",
                    }},
                    new LessonSubSection { Header="🔢  جدول تحويل القراءة", ColorHex="#58A6FF", Items = new List<string> {
                        "قراءة 0    →  0.00V  →  أدنى موضع",
                        "قراءة 255  →  1.25V  →  ربع الدوران",
                        "قراءة 511  →  2.50V  →  منتصف الدوران",
                        "قراءة 767  →  3.75V  →  ثلاثة أرباع",
                        "قراءة 1023 →  5.00V  →  أقصى موضع",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "🎯", TitleAr = "استخدامات البوتنشيوميتر", AccentHex = "#F59E0B",
                ContentAr = "البوتنشيوميتر يظهر في مئات التطبيقات — من أبسط لعبة إلكترونية إلى أدقّ جهاز قياس.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="🌟  تطبيقات شائعة", ColorHex="#F59E0B", Items = new List<string> {
                        "🔊  زر الصوت في مكبّرات الصوت",
                        "🔆  تحكم سطوع شاشات LCD",
                        "🚗  عصا التحكم في السيارة اللعبة",
                        "🌡️  ضبط عتبة حساس الحرارة",
                        "🎮  joystick الألعاب (محور X أو Y)",
                    }},
                    new LessonSubSection { Header="✅  خلاصة الدرس", ColorHex="#22C55E", Items = new List<string> {
                        "🎛️  البوتنشيوميتر = مقاومة متغيرة بمقبض",
                        "🔌  3 أطراف: 5V • الوسط→A0 • GND",
                        "💻  analogRead(A0) يُعيد 0 إلى 1023",
                        "📊  0 = 0V  •  511 = 2.5V  •  1023 = 5V",
                    }},
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() { QuestionAr = "كم عدد أطراف البوتنشيوميتر؟",
                    Options = new() { "طرفان", "ثلاثة أطراف", "أربعة أطراف", "خمسة أطراف" }, CorrectIndex = 1,
                    ExplanationAr = "للبوتنشيوميتر 3 أطراف: طرفان خارجيان (5V وGND) وطرف أوسط (Wiper) يُخرج الجهد المتغير." },
            new() { QuestionAr = "ما الطرف الذي يُوصَّل بـ A0 في الأردوينو؟",
                    Options = new() { "الطرف الأيمن (5V)", "الطرف الأيسر (GND)", "الطرف الأوسط (Wiper)", "أي طرف" }, CorrectIndex = 2,
                    ExplanationAr = "الطرف الأوسط (المسّاحة/Wiper) هو الذي يُوصَّل بـ A0 لأنه الذي يُخرج الجهد المتغير بين 0V و5V." },
            new() { QuestionAr = "ماذا تُعيد analogRead(A0) عندما يكون البوتنشيوميتر في المنتصف؟",
                    Options = new() { "0", "255", "~511", "1023" }, CorrectIndex = 2,
                    ExplanationAr = "المنتصف يعني جهد ~2.5V. بما أن 1023 يمثل 5V، فإن 2.5V يقابل ~511." },
            new() { QuestionAr = "ما الصيغة الصحيحة لتحويل قراءة analogRead إلى جهد بالفولت؟",
                    Options = new() { "val × 5", "val / 255.0 × 5", "val / 1023.0 × 5", "val / 512" }, CorrectIndex = 2,
                    ExplanationAr = "float v = (val / 1023.0) * 5.0; هذه الصيغة تُحوّل القيمة 0–1023 إلى جهد 0–5V." },
        }
    };

    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson11_PotWithLED() => new Lesson
    {
        Id               = "lesson_11",
        TitleAr          = "البوتنشيوميتر يتحكم في LED",
        IntroText        = "لأول مرة ستربط مدخلاً تشابهياً بمخرج PWM — أدر المقبض وشاهد LED يتغير سطوعه! 🎛️💡",
        DescAr           = "analogRead → analogWrite • تحويل 0-1023 إلى 0-255 • تطبيق عملي كامل",
        Icon             = "🔆",
        OrderIndex       = 11,
        XpReward         = 55,
        DurationMinutes  = 45,
        HasPractical     = true,
        PracticalTitleAr = "🔬  وقت التطبيق العملي!",
        PracticalDescAr  = "افتح المحاكي وابنِ المشروع الكامل:\n① أضف أردوينو 🤖\n② أضف بوتنشيوميتر 🎛️ على A0\n③ أضف LED 💡 ومقاومة 220Ω على الطرف D9 (~)\n④ اكتب الكود: analogWrite(9, analogRead(A0)/4)\n⑤ أدر المقبض — شاهد السطوع يتغير! ✨",

        Sections = new List<LessonSection>
        {
            new LessonSection
            {
                // Lesson 11 joins an analog input to a PWM output: the knob on A0 sets the
                // brightness of an LED on D9. The data path reads 0–1023, divides by 4 to get
                // 0–255, and writes the result with analogWrite. For example, 1023 / 4 = 255, and
                // 512 / 4 = 128, the fourth quiz answer, at about 50% duty. The first challenge
                // inverts the control with 255 − (val / 4), so val = 0 gives 255 and val = 1023
                // gives 0. The fuller listing also prints val and pwm over serial every 100ms.
                // Quiz answers sit at indexes 1, 2, 1 and 1.
                Icon = "💡", TitleAr = "فكرة المشروع", AccentHex = "#F59E0B",
                ContentAr = "سنربط ثلاثة مفاهيم تعلّمناها معاً في مشروع واحد متكامل: قراءة Analog من البوتنشيوميتر ← معالجة في الكود ← إخراج PWM على LED.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="🗺️  مسار البيانات", ColorHex="#F59E0B", Items = new List<string> {
                        "🎛️  بوتنشيوميتر  →  يُغيّر الجهد 0V–5V",
                        "〰️  A0 (Analog)   →  يقرأ القيمة 0–1023",
                        "⚙️  المعالج       →  يُحوّل القيمة ÷4 (0–255)",
                        "📶  D9 (PWM ~)    →  يُرسل PWM للـ LED",
                        "💡  LED           →  سطوع يتغير تدريجياً",
                    }},
                    new LessonSubSection { Header="🔢  لماذا نقسم على 4؟", ColorHex="#00D4FF", Items = new List<string> {
                        "analogRead  تُعيد 0 – 1023  (10 بت)",
                        "analogWrite تقبل 0 – 255   (8 بت)",
                        "نسبة التحويل: 1023 ÷ 255 ≈ 4",
                        "int pwm = analogRead(A0) / 4;",
                        "1023 ÷ 4 = 255 ✅  •  512 ÷ 4 = 128 ✅",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "🔌", TitleAr = "التوصيل الكامل", AccentHex = "#00D4FF",
                ContentAr = "مشروع بسيط لكنه يجمع كل ما تعلمته — بوتنشيوميتر + LED + أردوينو.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="🔌  توصيل البوتنشيوميتر", ColorHex="#22C55E", Items = new List<string> {
                        "طرف 1  →  5V",
                        "طرف 2 (وسط)  →  A0",
                        "طرف 3  →  GND",
                    }},
                    new LessonSubSection { Header="💡  توصيل LED", ColorHex="#F59E0B", Items = new List<string> {
                        "أنود (+) LED  →  مقاومة 220Ω  →  D9 (~)",
                        "كاثود (-) LED  →  GND",
                        "⚠️ تأكد من طرف D9 (يحمل ~) وليس D8 أو D7",
                    }},
                    new LessonSubSection { Header="📋  ملخص التوصيل", ColorHex="#A855F7", Items = new List<string> {
                        "البوتنشيوميتر: 5V ── وسط→A0 ── GND",
                        "LED:           D9(~) ── 220Ω ── LED(+) ── LED(-) ── GND",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "💻", TitleAr = "الكود الكامل", AccentHex = "#A855F7",
                ContentAr = "الكود قصير جداً — 3 أسطر فعلية فقط داخل loop(). قوة الأردوينو في بساطته!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="📝  الكود", ColorHex="#A855F7", Items = new List<string> {
                        "void setup() {",
                        "  // لا نحتاج pinMode لـ A0 و D9(PWM)",
                        "}",
                        "",
                        "void loop() {",
                        "  int val = analogRead(A0);   // 0–1023",
                        "  int pwm = val / 4;          // 0–255",
                        "  analogWrite(9, pwm);        // سطوع LED",
                        "}",
                    }},
                    new LessonSubSection { Header="🔍  شرح كل سطر", ColorHex="#58A6FF", Items = new List<string> {
                        "analogRead(A0)  →  يقرأ جهد البوتنشيوميتر",
                        "val / 4         →  يُحوّل المدى 0-1023 إلى 0-255",
                        "analogWrite(9,pwm) →  يُرسل PWM للـ LED",
                        "تنفيذ مستمر في loop() = استجابة فورية",
                    }},
                    new LessonSubSection { Header="➕  نسخة محسّنة مع Serial", ColorHex="#22C55E", Items = new List<string> {
                        "void setup() { Serial.begin(9600); }",
                        "void loop() {",
                        "  int val = analogRead(A0);",
                        "  int pwm = val / 4;",
                        "  analogWrite(9, pwm);",
                        "  Serial.print(val); Serial.print(\" → \");",
                        "  Serial.println(pwm);",
                        "  delay(100);",
                        "}",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "🏆", TitleAr = "تحديات إضافية للمجموعة", AccentHex = "#22C55E",
                ContentAr = "جرّبوا هذه التحديات معاً لتعميق الفهم وإضافة متعة للدرس!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="🎯  تحدي 1: عكس السطوع", ColorHex="#22C55E", Items = new List<string> {
                        "عندما تُدير المقبض يميناً → LED يخفت",
                        "عندما تُدير يساراً → LED يزيد",
                        "تلميح: int pwm = 255 - (val / 4);",
                    }},
                    new LessonSubSection { Header="🎯  تحدي 2: عتبة التشغيل", ColorHex="#F59E0B", Items = new List<string> {
                        "LED يبقى مطفياً حتى تتجاوز القيمة 512",
                        "بعدها يزداد السطوع حتى الكامل",
                        "تلميح: if (val > 512) analogWrite(9, val/4);",
                    }},
                    new LessonSubSection { Header="✅  خلاصة الدرس", ColorHex="#58A6FF", Items = new List<string> {
                        "🎛️  analogRead(A0) يقرأ البوتنشيوميتر → 0–1023",
                        "📶  analogWrite(9, val/4) يُرسل PWM → 0–255",
                        "💡  LED يستجيب فورياً لكل حركة المقبض",
                        "🔄  هذا هو مبدأ التحكم المستمر في الإلكترونيات",
                    }},
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() { QuestionAr = "لماذا نقسم قيمة analogRead على 4 قبل إرسالها إلى analogWrite؟",
                    Options = new() { "لأن analogWrite أسرع بـ 4 مرات", "لتحويل المدى من 0-1023 إلى 0-255", "لتقليل استهلاك الطاقة", "شرط إلزامي في الكود" }, CorrectIndex = 1,
                    ExplanationAr = "analogRead تُعيد 0–1023 (10 بت) بينما analogWrite تقبل 0–255 (8 بت). 1023÷4≈255 فنقسم على 4 للتحويل." },
            new() { QuestionAr = "أي طرف يجب استخدامه لتشغيل LED بـ PWM؟",
                    Options = new() { "D4", "D8", "D9 (~)", "D12" }, CorrectIndex = 2,
                    ExplanationAr = "D9 يحمل علامة ~ مما يعني أنه يدعم PWM. D4, D8, D12 لا تدعم PWM في أردوينو UNO." },
            new() { QuestionAr = "ماذا يحدث لسطوع LED عندما تكون قيمة analogWrite صفراً؟",
                    Options = new() { "يعمل بأقل سطوع", "ينطفئ تماماً", "يعمل بأقصى سطوع", "يومض بسرعة" }, CorrectIndex = 1,
                    ExplanationAr = "analogWrite(pin, 0) يعني Duty Cycle = 0% أي الطرف مطفأ دائماً → LED لا يضيء." },
            new() { QuestionAr = "إذا كانت قراءة analogRead = 512، ما قيمة analogWrite بعد القسمة على 4؟",
                    Options = new() { "64", "128", "256", "512" }, CorrectIndex = 1,
                    ExplanationAr = "512 ÷ 4 = 128. هذا يعني Duty Cycle 50% أي ~2.5V على الطرف → نصف سطوع LED." },
        }
    };

    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson12_Button() => new Lesson
    {
        Id               = "lesson_12",
        TitleAr          = "الزر مع الأردوينو",
        IntroText        = "أول مدخل رقمي — زر واحد يُعطي الأردوينو أمراً. هنا تبدأ التفاعلية الحقيقية! 🔘⚡",
        DescAr           = "digitalRead • INPUT_PULLUP • حالة الزر • مكافحة الارتداد • LED يستجيب للزر",
        Icon             = "🔘",
        OrderIndex       = 12,
        XpReward         = 55,
        DurationMinutes  = 50,
        HasPractical     = true,
        PracticalTitleAr = "🔬  وقت التطبيق العملي!",
        PracticalDescAr  = "افتح المحاكي وابنِ دائرة الزر:\n① أضف أردوينو 🤖\n② أضف زر (Button) → طرف واحد D7، الآخر GND\n③ أضف LED 💡 ومقاومة 220Ω على D13\n④ اضبط pinMode(7, INPUT_PULLUP)\n⑤ اضغط الزر — شاهد LED يضيء! ✨",

        Sections = new List<LessonSection>
        {
            new LessonSection
            {
                // Lesson 12 (push button) wires one side of the button to D7 and the other side to
                // GND, with an LED on D13, and sets D7 to INPUT_PULLUP. The internal pull-up
                // inverts the logic: released reads HIGH (1) and pressed reads LOW (0), so the
                // sketch lights the LED when digitalRead(7) == LOW. The toggle listing flips a
                // bool each time it reads LOW, then waits 200ms before reading again. The debounce
                // section gives 5–50 bounces in the first 20ms and answers them with a 50ms wait.
                // Quiz answers sit at indexes 1, 1, 0 and 2.
                Icon = "🔘", TitleAr = "ما هو الزر؟", AccentHex = "#00D4FF",
                ContentAr = "الزر (Push Button) قطعة إلكترونية بسيطة — عند الضغط يُغلق الدائرة ويمرّ التيار، وعند الإفراج ينقطع التيار. هو أبسط مدخل رقمي للأردوينو.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="🔍  أنواع الأزرار", ColorHex="#00D4FF", Items = new List<string> {
                        "Momentary (لحظي): يعمل فقط أثناء الضغط",
                        "Toggle (تبديل): يبقى في حالته بعد الضغط",
                        "في الأردوينو نستخدم غالباً النوع اللحظي",
                        "4 أطراف في الزر — 2 من كل جانب مترابطان داخلياً",
                    }},
                    new LessonSubSection { Header="📊  حالتا الزر", ColorHex="#F59E0B", Items = new List<string> {
                        "الزر وحده لا يُعطي HIGH أو LOW — يوصّل الطرف بالطرف الآخر أثناء الضغط فقط",
                        "لذلك نستخدم INPUT_PULLUP ونوصّل الطرف الآخر للزر بـ GND:",
                        "غير مضغوط  →  المقاومة الداخلية تشدّ الطرف لـ 5V  →  HIGH (1)",
                        "مضغوط      →  الطرف موصّل بـ GND  →  LOW  (0)",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "🛡️", TitleAr = "INPUT_PULLUP — لماذا مهم؟", AccentHex = "#A855F7",
                ContentAr = "بدون مقاومة Pull-up، الطرف «يطير في الهواء» عندما لا يكون الزر مضغوطاً — فيقرأ الأردوينو قيماً عشوائية! INPUT_PULLUP تحلّ هذه المشكلة.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="❌  بدون Pull-up: المشكلة", ColorHex="#FF6B6B", Items = new List<string> {
                        "الطرف غير مضغوط → لا اتصال → «يطير»",
                        "يلتقط ضوضاء كهربائية من الهواء",
                        "digitalRead قد يُعيد 0 أو 1 عشوائياً",
                        "LED قد يومض أو يتصرف بشكل غريب",
                    }},
                    new LessonSubSection { Header="✅  مع INPUT_PULLUP: الحل", ColorHex="#22C55E", Items = new List<string> {
                        "مقاومة داخلية (20-50kΩ) تربط الطرف بـ 5V",
                        "غير مضغوط → طرف مربوط بـ 5V = HIGH (1)",
                        "مضغوط → طرف مربوط بـ GND = LOW (0)",
                        "لا تحتاج مقاومة خارجية — الأردوينو يعتني بها",
                    }},
                    new LessonSubSection { Header="💻  كود الإعداد", ColorHex="#58A6FF", Items = new List<string> {
                        "void setup() {",
                        "  pinMode(7,  INPUT_PULLUP); // زر على D7",
                        "  pinMode(13, OUTPUT);       // LED على D13",
                        "}",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "💻", TitleAr = "قراءة الزر والاستجابة", AccentHex = "#22C55E",
                ContentAr = "بعد الإعداد، قراءة الزر سطر واحد — ثم تقرر ماذا تفعل بناءً على حالته.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="📝  الكود الكامل", ColorHex="#22C55E", Items = new List<string> {
                        "void setup() {",
                        "  pinMode(7,  INPUT_PULLUP);",
                        "  pinMode(13, OUTPUT);",
                        "}",
                        "void loop() {",
                        "  int btn = digitalRead(7);",
                        "  if (btn == LOW) {           // مضغوط",
                        "    digitalWrite(13, HIGH);   // LED يضيء",
                        "  } else {                    // غير مضغوط",
                        "    digitalWrite(13, LOW);    // LED ينطفئ",
                        "  }",
                        "}",
                    }},
                    new LessonSubSection { Header="🔄  نسخة التبديل (Toggle)", ColorHex="#F59E0B", Items = new List<string> {
                        "bool state = false;",
                        "void loop() {",
                        "  if (digitalRead(7) == LOW) {",
                        "    state = !state;              // قلب الحالة",
                        "    digitalWrite(13, state);",
                        "    delay(200);                  // مكافحة الارتداد",
                        "  }",
                        "}",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "⚠️", TitleAr = "الارتداد (Debounce)", AccentHex = "#FF9800",
                ContentAr = "عند الضغط على الزر، التلامس الميكانيكي لا يكون فورياً — يرتد عدة مرات في الميلي ثانية الأولى. الأردوينو يقرأ هذا كضغطات متعددة!",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="🔍  ما هو الارتداد؟", ColorHex="#FF9800", Items = new List<string> {
                        "ضغطة واحدة → 5–50 ارتداداً في أول 20ms",
                        "الأردوينو يُحسبها ضغطات منفصلة",
                        "يُسبب تصرفاً غير متوقع في دوائر التبديل",
                    }},
                    new LessonSubSection { Header="✅  الحل البرمجي (delay)", ColorHex="#22C55E", Items = new List<string> {
                        "بعد اكتشاف الضغطة أضف delay(50);",
                        "50 ميلي ثانية تكفي لانتهاء الارتداد",
                        "ثم اقرأ الزر مرة ثانية للتأكيد",
                        "هذا يُسمى Software Debounce",
                    }},
                    new LessonSubSection { Header="✅  خلاصة الدرس", ColorHex="#58A6FF", Items = new List<string> {
                        "🔘  الزر مع INPUT_PULLUP: HIGH (غير مضغوط) / LOW (مضغوط)",
                        "🛡️  INPUT_PULLUP تمنع القراءات العشوائية",
                        "💻  digitalRead(pin) تقرأ حالة الزر",
                        "⏱️  delay(50) بعد الضغطة تُكافح الارتداد",
                    }},
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() { QuestionAr = "ما قيمة digitalRead() عند ضغط الزر مع استخدام INPUT_PULLUP؟",
                    Options = new() { "HIGH (1)", "LOW (0)", "512", "تتغير عشوائياً" }, CorrectIndex = 1,
                    ExplanationAr = "مع INPUT_PULLUP: الضغط يُوصّل الطرف بـ GND فيُصبح LOW (0). بدون ضغط يبقى HIGH (1) بسبب المقاومة الداخلية." },
            new() { QuestionAr = "ما وظيفة INPUT_PULLUP؟",
                    Options = new() { "تُضخّم الإشارة من الزر", "تربط الطرف بـ 5V داخلياً لمنع القراءات العشوائية", "تُحوّل الطرف إلى مخرج", "تزيد سرعة قراءة الزر" }, CorrectIndex = 1,
                    ExplanationAr = "INPUT_PULLUP توصّل مقاومة داخلية (20-50kΩ) بين الطرف و5V، مما يضمن قراءة ثابتة HIGH عند عدم الضغط." },
            new() { QuestionAr = "ما هو «الارتداد» (Debounce) في أزرار الأردوينو؟",
                    Options = new() { "ارتداد الزر الميكانيكي يُولّد ضغطات وهمية متعددة", "الزر يرسل إشارة عالية الجهد", "LED يومض بسرعة عند الضغط", "تأخر في استجابة الكود" }, CorrectIndex = 0,
                    ExplanationAr = "الارتداد الميكانيكي يُسبب تذبذباً سريعاً في أول 5-50ms من الضغطة، يقرأها الأردوينو كضغطات متعددة." },
            new() { QuestionAr = "أي دالة تستخدم لقراءة حالة الزر؟",
                    Options = new() { "analogRead()", "digitalWrite()", "digitalRead()", "analogWrite()" }, CorrectIndex = 2,
                    ExplanationAr = "digitalRead(pin) تقرأ حالة الطرف الرقمي وتُعيد HIGH (1) أو LOW (0)." },
        }
    };
    // ══════════════════════════════════════════════════════════════
    private static Lesson Lesson14_FinalExam() => new Lesson
    {
        Id               = "lesson_14",
        TitleAr          = "🏆 الامتحان الشامل — المستوى الأول",
        IntroText        = "لقد أنهيت المستوى الأول! هذا الامتحان يختبر كل ما تعلمته — استعد جيداً وأثبت تفوّقك! 🎓⚡",
        DescAr           = "مراجعة شاملة • DC/AC • قانون أوم • LED • RGB • PWM • Analog • الزر",
        Icon             = "🏆",
        OrderIndex       = 14,
        XpReward         = 150,
        DurationMinutes  = 80,
        HasPractical     = true,
        PracticalTitleAr = "🔬  الجزء العملي — مشروع شامل!",
        PracticalDescAr  = "افتح المحاكي وابنِ هذه الدائرة الكاملة:\n① أضف أردوينو 🤖\n② زر على D7 (INPUT_PULLUP) 🔘\n③ LED أحمر + 220Ω على D9 (~) 💡\n④ بوتنشيوميتر على A0 🎛️\n⑤ البوتنشيوميتر يتحكم في سطوع LED\n⑥ الزر يعكس اتجاه التحكم (عادي/معكوس) ✨",

        Sections = new List<LessonSection>
        {
            new LessonSection
            {
                // Lesson 14 is the level's final exam: the largest reward (150 XP), the longest
                // duration (80 minutes), and ten quiz questions, matching its own readiness text,
                // where every other lesson has four. Its practical combines a button on D7, an LED
                // on D9 and a potentiometer on A0, with the button switching between normal and
                // inverted control. The colour-code question reads yellow 4, violet 7, red ×100:
                // 47 × 100 = 4700Ω = 4.7kΩ, at index 3. The answers run 1, 2, 3, 1, 2, 2, 1, 1, 1,
                // 2.
                Icon = "⚡", TitleAr = "مراجعة: التيار والجهد والمقاومة", AccentHex = "#F59E0B",
                ContentAr = "تأكد من فهمك لهذه الأساسيات — هي أساس كل ما تعلمته في هذا المستوى.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="📋  نقاط المراجعة", ColorHex="#F59E0B", Items = new List<string> {
                        "⚡  الجهد (V) = القوة الدافعة — الفولت",
                        "🔄  التيار (I) = كمية التدفق — الأمبير",
                        "🧱  المقاومة (R) = العائق — الأوم (Ω)",
                        "📐  قانون أوم: V = I × R",
                        "🔋  DC = ثابت الاتجاه  •  AC = متردد",
                        "🤖  الأردوينو يعمل على 5V DC",
                    }},
                    new LessonSubSection { Header="🎨  شيفرة ألوان المقاومة", ColorHex="#A855F7", Items = new List<string> {
                        "⚫ أسود=0  🟤 بني=1  🔴 أحمر=2  🟠 برتقالي=3",
                        "🟡 أصفر=4  🟢 أخضر=5  🔵 أزرق=6  💜 بنفسجي=7",
                        "⚪ رمادي=8  ⬜ أبيض=9  🥇 ذهبي=±5%",
                        "مثال: أحمر-أحمر-بني = 22×10 = 220Ω",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "💡", TitleAr = "مراجعة: LED و RGB LED", AccentHex = "#22C55E",
                ContentAr = "من إضاءة بسيطة إلى 16 مليون لون — تأكد من استيعاب مبادئ LED وRGB.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="💡  LED — النقاط الأساسية", ColorHex="#22C55E", Items = new List<string> {
                        "أنود (+) الطرف الأطول  •  كاثود (-) الأقصر",
                        "يحتاج مقاومة 220Ω لحمايته من أردوينو 5V",
                        "digitalWrite(pin, HIGH) → يضيء",
                        "analogWrite(pin~, 0-255) → يتحكم في السطوع",
                    }},
                    new LessonSubSection { Header="🎨  RGB LED — النقاط الأساسية", ColorHex="#FF9800", Items = new List<string> {
                        "4 أطراف: أطول = GND المشترك (Common Cathode)",
                        "3 أطراف: R + G + B — كل منها + مقاومة 220Ω",
                        "اللون الثابت: digitalWrite(R,H) + digitalWrite(G,L) + ...",
                        "اللون المتدرج: analogWrite(R, 255) + analogWrite(G, 0) + ...",
                        "16.7 مليون لون: 256³ تركيبة ممكنة",
                    }},
                }
            },
            new LessonSection
            {
                Icon = "📶", TitleAr = "مراجعة: الأطراف والإشارات", AccentHex = "#00D4FF",
                ContentAr = "ثلاثة أنواع من الأطراف — كل منها له دوره ودواله. مراجعة سريعة قبل الاختبار.",
                SubSections = new List<LessonSubSection>
                {
                    new LessonSubSection { Header="📋  جدول المراجعة الشامل", ColorHex="#00D4FF", Items = new List<string> {
                        "النوع     │ الأطراف       │ القيم    │ الدالة",
                        "──────────┼───────────────┼──────────┼────────────────",
                        "Digital   │ D0–D13        │ 0 أو 1   │ digitalWrite/Read",
                        "PWM (~)   │ D3,5,6,9,10,11│ 0–255    │ analogWrite",
                        "Analog    │ A0–A5         │ 0–1023   │ analogRead",
                    }},
                    new LessonSubSection { Header="🔘  مراجعة: الزر", ColorHex="#A855F7", Items = new List<string> {
                        "INPUT_PULLUP: مضغوط=LOW • غير مضغوط=HIGH",
                        "digitalRead(pin) تقرأ الحالة",
                        "delay(50) بعد الضغطة لمكافحة الارتداد",
                    }},
                    new LessonSubSection { Header="🏆  أنت جاهز للامتحان!", ColorHex="#22C55E", Items = new List<string> {
                        "10 أسئلة تغطي كل موضوعات المستوى الأول",
                        "تحتاج 70% للنجاح وكسب 150 XP 🌟",
                        "اجتز الامتحان وانتقل للمستوى الثاني!",
                    }},
                }
            },
        },

        Quiz = new List<QuizQuestion>
        {
            new() { QuestionAr = "ما الفرق بين التيار المستمر DC والمتردد AC؟",
                    Options = new() { "DC أسرع من AC", "DC اتجاه ثابت • AC يتبدّل اتجاهه باستمرار", "AC يعمل بجهد أقل", "لا فرق بينهما" }, CorrectIndex = 1,
                    ExplanationAr = "DC = Direct Current يجري في اتجاه واحد ثابت. AC = Alternating Current يتبدّل اتجاهه 50 مرة/ثانية في مصر." },
            new() { QuestionAr = "احسب قيمة المقاومة المطلوبة: V=5V، جهد LED=2V، تيار LED=15mA",
                    Options = new() { "100 أوم", "133 أوم", "200 أوم", "333 أوم" }, CorrectIndex = 2,
                    ExplanationAr = "فرق الجهد = 5-2 = 3V. R = V÷I = 3÷0.015 = 200Ω. نختار أقرب قيمة قياسية وهي 220Ω." },
            new() { QuestionAr = "ما قيمة مقاومة ذات شرائط: أصفر-بنفسجي-أحمر؟",
                    Options = new() { "472 أوم", "470 أوم", "47 أوم", "4.7 كيلو أوم" }, CorrectIndex = 3,
                    ExplanationAr = "أصفر=4، بنفسجي=7، أحمر=×100. القيمة: 47×100 = 4700Ω = 4.7kΩ." },
            new() { QuestionAr = "ما الطرف الأطول في LED وماذا يمثل؟",
                    Options = new() { "الكاثود (-)", "الأنود (+)", "طرف الأرضي", "طرف التحكم" }, CorrectIndex = 1,
                    ExplanationAr = "الطرف الأطول في LED هو الأنود (+) ويُوصَّل بالجهد الموجب. الطرف الأقصر هو الكاثود (-) يُوصَّل بـ GND." },
            new() { QuestionAr = "لإنتاج اللون الأصفر من RGB LED، ما القيم الصحيحة؟",
                    Options = new() { "R=255, G=0, B=255", "R=0, G=255, B=255", "R=255, G=255, B=0", "R=0, G=0, B=255" }, CorrectIndex = 2,
                    ExplanationAr = "الأصفر = أحمر + أخضر. R=255 (كامل) + G=255 (كامل) + B=0 (مطفأ) = أصفر." },
            new() { QuestionAr = "أي دالة تستخدم للتحكم في سطوع LED بشكل تدريجي؟",
                    Options = new() { "digitalWrite()", "digitalRead()", "analogWrite()", "analogRead()" }, CorrectIndex = 2,
                    ExplanationAr = "analogWrite(pin, 0-255) تُخرج إشارة PWM تتحكم في متوسط الجهد → سطوع تدريجي للـ LED." },
            new() { QuestionAr = "ما نطاق قراءة analogRead() وما يمثله؟",
                    Options = new() { "0–255 يمثل 0–5V", "0–1023 يمثل 0–5V", "0–100 يمثل نسبة مئوية", "0–512 يمثل 0–3.3V" }, CorrectIndex = 1,
                    ExplanationAr = "analogRead() تُعيد 0–1023 (10 بت ADC). 0 = 0V و1023 = 5V. الدقة: 5V÷1024 ≈ 4.9mV لكل رقم." },
            new() { QuestionAr = "ما وظيفة pinMode(7, INPUT_PULLUP) عند توصيل زر؟",
                    Options = new() { "تُشغّل الطرف كمخرج بجهد 5V", "تُوصّل مقاومة داخلية بـ 5V لمنع القراءات العشوائية", "تزيد سرعة الطرف", "تُحوّل الطرف إلى Analog" }, CorrectIndex = 1,
                    ExplanationAr = "INPUT_PULLUP تُوصّل مقاومة داخلية (20-50kΩ) بين الطرف و5V، مما يضمن قراءة HIGH الثابتة عند عدم ضغط الزر." },
            new() { QuestionAr = "لماذا نضيف delay(50) بعد اكتشاف ضغطة الزر؟",
                    Options = new() { "لإعطاء الأردوينو وقتاً للتفكير", "لمكافحة الارتداد الميكانيكي للزر", "لتوفير الطاقة", "شرط إلزامي في الكود" }, CorrectIndex = 1,
                    ExplanationAr = "الارتداد الميكانيكي يُولّد تذبذبات في أول 5-50ms. delay(50) ينتظر حتى تستقر الإشارة ويُعدّها ضغطة واحدة." },
            new() { QuestionAr = "ما الكود الصحيح لجعل البوتنشيوميتر يتحكم في سطوع LED؟",
                    Options = new() { "analogWrite(9, analogRead(A0));", "digitalWrite(9, analogRead(A0));", "analogWrite(9, analogRead(A0) / 4);", "analogRead(9, analogWrite(A0));" }, CorrectIndex = 2,
                    ExplanationAr = "analogRead تُعيد 0-1023 وanalogWrite تقبل 0-255. نقسم على 4 للتحويل: analogWrite(9, analogRead(A0)/4)." },
        }
    };
}
