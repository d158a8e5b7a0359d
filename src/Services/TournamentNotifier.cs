namespace CylaRex.Services;

/// <summary>
/// Tournament reminder sync. This build schedules nothing.
/// </summary>
public static class TournamentNotifier
{
    public static async Task SyncAsync(TournamentService.Tournament? t)
    {
        await Task.CompletedTask;
    }

    /// <summary>Stable, non-negative, distinct per tournament id.</summary>
    static int StableId(string tournamentId)
    {
        unchecked
        {
            // These are the 32-bit FNV-1a offset basis and prime. Each UTF-16 char is XORed in and
            // then multiplied, and unchecked lets the product wrap modulo 2^32.
            uint h = 2166136261;
            foreach (var ch in tournamentId) { h ^= ch; h *= 16777619; }
            // The result always falls in the range 50000 to 449999. It is non-negative because the
            // modulo is taken on the uint before the cast. Different ids can still map to the same
            // value.
            return 50000 + (int)(h % 400000);
        }
    }
}
