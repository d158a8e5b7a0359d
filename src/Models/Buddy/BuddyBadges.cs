using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

/// <summary>
/// Medals a student earns just from the hero they built — every one is a real lesson,
/// so saying "أنا عملت كذا" is honest praise, not a dead-end gamification sticker.
/// </summary>
public static class BuddyBadges
{
    public static List<(string Emoji, string Name)> For(BuddyConfig buddy)
    {
        var body = buddy.Body;
        var b = new List<(string, string)>();

        // This counts body parts, not mounted components.
        if (body.Parts.Count >= 3)          b.Add(("🏗", "بنّاء ماهر"));
        if (Has(MountType.Ultrasonic, MountType.IR)) b.Add(("👀", "شايف الطريق"));
        if (Has(MountType.Led, MountType.RgbLed, MountType.Lamp)) b.Add(("💡", "منوّر"));
        if (Has(MountType.Buzzer))          b.Add(("🔊", "صاحب صوت"));
        if (Has(MountType.Motor, MountType.Servo)) b.Add(("🛞", "بيتحرك"));
        if (Has(MountType.Light))           b.Add(("🌞", "حاسس بالنور"));
        // every mounted brick has a complete wire set
        if (body.Components.Count > 0 && body.Components.All(c => c.FullyWired))
                                            b.Add(("🔌", "كهربائي ماهر"));

        if (Adventure.IsDone("cat"))        b.Add(("🐱", "منقذ القطة"));
        if (Adventure.IsDone("dark"))       b.Add(("🌙", "صديق الليل"));
        if (Adventure.IsDone("thief"))      b.Add(("🦹", "حارس شجاع"));
        if (Adventure.IsDone("fire"))       b.Add(("🚒", "مطافي شجاع"));
        // This is true only when every entry in Missions is done, so adding a mission raises the
        // bar for this badge.
        if (Adventure.Missions.All(m => Adventure.IsDone(m.Id))) b.Add(("🏆", "بطل خارق"));
        if (StoryMaker.AnyDone())           b.Add(("🎬", "مؤلف حواديت"));

        // "What can my hero DO?" — the rank badge
        int stars = CylaRex.Models.Buddy.HeroJourney.CompletedCount(buddy);
        // The rank badge appears only from 3 completed items; below that no rank is shown.
        if (stars >= 3)                     b.Add(CylaRex.Models.Buddy.HeroJourney.RankOf(stars));
        return b;

        // This local function captures body, so it checks the same buddy's mounted components.
        bool Has(params MountType[] types) => body.Components.Any(c => types.Contains(c.Type));
    }
}
