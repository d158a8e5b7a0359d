/*
 * Grades a robot the user built against a required configuration and returns a score from 1 to 10,
 * a per-slot checklist and Arabic and English feedback. Validate checks only the required slots
 * that are not fixed and name a component type. For each one it finds the built slot at the same
 * position and compares component types. SlotLabel turns each position into a bilingual label for
 * the checklist.
 */
using CylaRex.Models.Robot;

namespace CylaRex.Services
{
    public class BuilderValidationResult
    {
        public int Score { get; set; }
        /// <summary>
        /// A score of 6 or more passes: 2 of 3 correct slots gives 7 and passes, while 1 of 2 gives
        /// 5 and fails.
        /// </summary>
        public bool Passed => Score >= 6;
        public List<(string Slot, bool Correct)> SlotChecks { get; set; } = new();
        public string FeedbackAr { get; set; } = "";
        public string FeedbackEn { get; set; } = "";
    }

    public static class BuilderValidator
    {
        public static BuilderValidationResult Validate(RobotConfig builtConfig, RobotConfig? requiredConfig)
        {
            var result = new BuilderValidationResult();

            // With no required configuration, or nothing to check in it, the build gets full
            // marks.
            if (requiredConfig == null)
            {
                result.Score      = 10;
                result.FeedbackAr = "لا توجد متطلبات محددة — ممتاز!";
                result.FeedbackEn = "No specific requirements — excellent!";
                return result;
            }

            var required = requiredConfig.Slots
                .Where(s => !s.IsFixed && s.ComponentType != null)
                .ToList();

            if (required.Count == 0)
            {
                result.Score      = 10;
                result.FeedbackAr = "لا توجد متطلبات حساسات — ممتاز!";
                result.FeedbackEn = "No sensor requirements — excellent!";
                return result;
            }

            int correct = 0;
            foreach (var req in required)
            {
                // If the built robot has no slot at this position, placed is null and the
                // comparison is false, so the slot counts as wrong. If several built slots share
                // the position, only the first is compared.
                var placed = builtConfig.Slots
                    .FirstOrDefault(s => s.Position == req.Position);
                bool match = placed?.ComponentType == req.ComponentType;

                string posLabel  = SlotLabel(req.Position);
                // Only Ultrasonic and IR get Arabic names; any other type is shown by its raw
                // name.
                string sensorAr  = req.ComponentType == "Ultrasonic" ? "أولتراسونيك" :
                                   req.ComponentType == "IR"         ? "حساس IR"       :
                                   req.ComponentType ?? "";
                result.SlotChecks.Add(($"{posLabel} : {sensorAr}", match));
                if (match) correct++;
            }

            // Math.Max keeps the lowest score at 1 even when nothing matches. Math.Round uses
            // banker's rounding by default, so 1 of 4 (2.5) becomes 2 and 3 of 4 (7.5) becomes 8.
            result.Score = required.Count == 0
                ? 10
                : Math.Max(1, (int)Math.Round(10.0 * correct / required.Count));

            result.FeedbackAr = result.Passed
                ? $"ممتاز! ركّبت {correct} من {required.Count} مكوّنات بشكل صحيح."
                : $"لم تكتمل التركيبة. ركّبت {correct} من {required.Count} مكوّنات فقط.";

            result.FeedbackEn = result.Passed
                ? $"Great! {correct}/{required.Count} components placed correctly."
                : $"Incomplete. Only {correct}/{required.Count} components placed correctly.";

            return result;
        }

        /// <summary>
        /// Positions outside the five front slots fall back to the enum member name.
        /// </summary>
        static string SlotLabel(SlotPosition pos) => pos switch
        {
            SlotPosition.FrontFarLeft  => "أمام اليسار البعيد (FFL)",
            SlotPosition.FrontLeft     => "أمام اليسار (FL)",
            SlotPosition.FrontCenter   => "أمام المنتصف (FC)",
            SlotPosition.FrontRight    => "أمام اليمين (FR)",
            SlotPosition.FrontFarRight => "أمام اليمين البعيد (FFR)",
            _                          => pos.ToString()
        };
    }
}
