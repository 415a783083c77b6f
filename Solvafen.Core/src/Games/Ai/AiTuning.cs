namespace Solvafen.Core.Games.Ai;

/// <summary>
///     Gli errori di tiro dei livelli del computer, modificabili a runtime.
///     Luck è la probabilità di un tiro fortunato, LuckReduction quanto
///     quel tiro riduce gli errori.
/// </summary>
public sealed record LevelTuning(
    double YawErrorDeg,
    double PowerError,
    double TipError,
    double ElevationErrorDeg,
    double PerceptionError,
    double Luck,
    double LuckReduction);

public static class AiTuning
{
    /// <summary>
    /// Guards the per-level table, since the planner reads it from several threads at once.
    /// </summary>
    private static readonly object Lock = new();
    private static LevelTuning[] _current = Defaults();

    public static LevelTuning[] Defaults() =>
        Enum.GetValues<AiLevel>().Select(l =>
        {
            var p = AiProfile.Defaults(l);
            return new LevelTuning(p.YawErrorDeg, p.PowerError, p.TipError,
                p.ElevationErrorDeg, p.PerceptionError, 0.0, 0.7);
        }).ToArray();

    public static LevelTuning Get(AiLevel level)
    {
        // Indexes by the enum value, so AiLevel values must run 0..n-1 in the order Enum.GetValues
        // returns them.
        lock (Lock) return _current[(int)level];
    }

    public static void Set(AiLevel level, LevelTuning t)
    {
        lock (Lock) _current[(int)level] = t;
    }

    public static LevelTuning[] All()
    {
        // Hands out a copy, so callers can't change the live table without the lock.
        lock (Lock) return [.. _current];
    }

    /// <summary>Carica una tabella: i livelli mancanti o nulli tornano ai
    /// valori predefiniti.</summary>
    public static void Load(IReadOnlyList<LevelTuning> table)
    {
        // Entries beyond the number of levels are ignored.
        var def = Defaults();
        lock (Lock)
            for (var i = 0; i < def.Length; i++)
                _current[i] = table != null && i < table.Count && table[i] != null
                    ? table[i]
                    : def[i];
    }

    /// <summary>La fortuna, estratta una volta per tiro: restituisce il fattore
    /// che scala gli errori (1 = nessuna riduzione) e se il tiro è fortunato.</summary>
    public static (double k, bool lucky) Roll(AiLevel level, Random rnd)
    {
        var t = Get(level);
        // A random number is drawn only when Luck is above zero, so changing Luck changes every
        // later draw for the same seed.
        if (t.Luck > 0 && rnd.NextDouble() < t.Luck)
            return (Math.Clamp(1.0 - t.LuckReduction, 0, 1), true);
        return (1.0, false);
    }
}
