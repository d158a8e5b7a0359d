namespace CylaRex.CaldeLix.Engine;

/// <summary>How the free-drawing panel decides two drawings are the same
/// drawing, and which taught one is most alike.</summary>
public static class FreeDrawCompare
{
    /// <summary>Intersection over union of two drawings, picked at whichever small
    /// shift aligns them best. The shift handles the pilot drawing a bit off to
    /// one side of the board.</summary>
    public static double Similarity(Drawing a, Drawing b)
    {
        var ca = SignLab.Center(a);
        var cb = SignLab.Center(b);
        double best = 0;
        for (int dr = -1; dr <= 1; dr++)
            for (int dc = -1; dc <= 1; dc++)
            {
                var shifted = SignLab.Shift(cb, dr, dc);
                int inter = 0, union = 0;
                for (int i = 0; i < 64; i++)
                {
                    bool pa = ca.Cells[i], pb = shifted.Cells[i];
                    if (pa && pb) inter++;
                    if (pa || pb) union++;
                }
                if (union > 0) best = Math.Max(best, (double)inter / union);
            }
        return best;
    }

    /// <summary>The index of the taught drawing with the given sign that the
    /// drawing resembles most, or -1 when that sign was never taught.</summary>
    public static int MostAlike(IReadOnlyList<Drawing> taught, Drawing d, Sign label)
    {
        int best = -1;
        double bestSim = -1;
        for (int i = 0; i < taught.Count; i++)
        {
            if (taught[i].Label != label) continue;
            double sim = Similarity(taught[i], d);
            if (sim > bestSim) { bestSim = sim; best = i; }
        }
        return best;
    }
}
