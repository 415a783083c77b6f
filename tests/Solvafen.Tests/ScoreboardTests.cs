using System.Numerics;
using Solvafen.App.Rendering;
using Xunit;

namespace Solvafen.Tests;

/// <summary>Il tabellone della sala: quel che il gioco disegna nella sua texture.</summary>
public class ScoreboardTests
{
    /// <summary>
    /// Due tabelloni uguali salvo i punti del secondo giocatore: cambiano solo le righe dell'immagine
    /// della sua fascia (in unità 1920×1080: da 560 a 840), nient'altro. L'immagine è dal basso in alto.
    /// </summary>
    [Fact]
    public void OnlyTheRowsOfTheChangedScoreDiffer()
    {
        const int w = 480, h = 270;
        ScoreboardData Board(int score) => new("SOLVAFEN 3D  ·  CARAMBOLA",
            new("BIANCO", "UMANO   MEDIA 1.000", 12, new(0.95f, 0.95f, 0.92f, 1f), true),
            new("GIALLO", "UMANO   MEDIA 0.500", score, new(0.96f, 0.78f, 0.15f, 1f), false),
            "RIPRESA 12   ·   A 40 PUNTI");

        byte[] a = ScoreboardSkia.Render(Board(6), w, h);
        byte[] b = ScoreboardSkia.Render(Board(39), w, h);

        Assert.Equal(w * h * 4, a.Length);
        var changed = Enumerable.Range(0, h)
            .Where(row => !a.AsSpan(row * w * 4, w * 4).SequenceEqual(b.AsSpan(row * w * 4, w * 4)))
            .Select(row => (h - 1 - row) * 1080f / h)      // dall'alto, in unità 1920×1080
            .ToList();
        Assert.NotEmpty(changed);
        Assert.All(changed, y => Assert.InRange(y, 560f, 840f));
    }
}
