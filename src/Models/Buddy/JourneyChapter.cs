using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

/// <summary>فصل الرحلة في مسار بطل: المكوّن الذي يستكشفه الطفل، عنوان الفصل،
/// جملة التشويق، واسم التحدي.</summary>
public record JourneyChapter(MountType Type, string Title, string Hook, string TrialLabel);
