namespace CylaRex.CaldeLix.Engine;

/// <summary>A toy in the Explorer sorting game: big or small, round or square, filled or hollow.</summary>
public sealed record Thing(bool Big, bool Round, bool Filled);

/// <summary>The one question the sorter asks of a toy.</summary>
public enum ThingFeature { Big, Round, Filled }

/// <summary>A way of sorting: toys that have <see cref="Feature"/> go right when
/// <see cref="TrueGoesRight"/>, left otherwise.</summary>
public sealed record SortRule(ThingFeature Feature, bool TrueGoesRight);

/// <summary>
/// The toy sorter: the child teaches where a few toys go, and the sorter finds the one
/// question (a one-level tree) that agrees with the most of those answers.
/// </summary>
public static class SortLab
{
    /// <summary>All eight toys.</summary>
    public static IReadOnlyList<Thing> All { get; } =
        (from big in new[] { true, false }
         from round in new[] { true, false }
         from filled in new[] { true, false }
         select new Thing(big, round, filled)).ToArray();

    /// <summary>The toys taught with: each feature is on in half of them and no two features
    /// always go together, so any one-question way of sorting can be told from the others.</summary>
    public static IReadOnlyList<Thing> Teach { get; } = new[]
    {
        new Thing(false, false, false), new Thing(true, true, false),
        new Thing(true, false, true), new Thing(false, true, true),
    };

    /// <summary>The toys never taught with.</summary>
    public static IReadOnlyList<Thing> Unseen { get; } = All.Except(Teach).ToArray();

    public static bool Has(Thing t, ThingFeature f) => f switch
    {
        ThingFeature.Big => t.Big,
        ThingFeature.Round => t.Round,
        _ => t.Filled,
    };

    /// <summary>The question and side that agree with the most answers; on a tie the first
    /// feature (big, round, filled) wins.</summary>
    public static SortRule Learn(IReadOnlyList<(Thing Toy, bool Right)> examples)
    {
        SortRule best = new(ThingFeature.Big, true);
        int bestScore = -1;
        foreach (var f in Enum.GetValues<ThingFeature>())
            foreach (var side in new[] { true, false })
            {
                int score = examples.Count(e => (Has(e.Toy, f) == side) == e.Right);
                if (score > bestScore) { best = new SortRule(f, side); bestScore = score; }
            }
        return best;
    }

    /// <summary>The way of sorting the brain has learned.</summary>
    public static SortRule Rule(SortRule brain) => brain;

    public static bool GoesRight(SortRule brain, Thing t) => Has(t, brain.Feature) == brain.TrueGoesRight;

    /// <summary>Toys that have (or lack) the feature, the taught ones first.</summary>
    public static IReadOnlyList<Thing> Examples(ThingFeature f, bool has) =>
        Teach.Concat(Unseen).Where(t => Has(t, f) == has).ToArray();

    /// <summary>The name of the group of toys that have (or lack) the feature.</summary>
    public static string GroupAr(ThingFeature f, bool has) => (f, has) switch
    {
        (ThingFeature.Big, true) => "الكبيرة",
        (ThingFeature.Big, false) => "الصغيرة",
        (ThingFeature.Round, true) => "المدوّرة",
        (ThingFeature.Round, false) => "المربّعة",
        (ThingFeature.Filled, true) => "المليانة",
        _ => "الفاضية",
    };

    public static string QuestionAr(ThingFeature f) => f switch
    {
        ThingFeature.Big => "كبيرة؟",
        ThingFeature.Round => "مدوّرة؟",
        _ => "مليانة؟",
    };
}
