using System.Numerics;
using Solvafen.Core.Geometry;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Core.Games;

/// <summary>
/// Tutto ciò che, per un modulo, rende la sessione visibile: la forma
/// delle scene (palle, pioli, panno), l'aspetto (assegnazioni colore)
/// e il mondo corrente (segni e suoni). Un modulo lo dichiara una volta
/// sola; la sessione, la scena e l'animatore lo leggono, ciascuno per la
/// propria parte.
/// </summary>
public sealed record SessionVisuals(
    IReadOnlyList<(string Suffix, Material Material)> Balls,
    string PinWhite,
    string PinRed,
    string TableSuffix,
    IReadOnlyList<Vector2> Spots,
    IReadOnlyList<float> LinesX)
{
    /// <summary>La colorazione al 2° giocatore, uguale in ogni tavolo.</summary>
    public Vector4 SecondPlayerColor { get; init; } = new Vector4(0.96f, 0.78f, 0.15f, 1f);

    /// <summary>I segni mostrati sul panno a fine partita (bocce e
    /// pétanque; null dove non ci sono segni da mostrare).</summary>
    public ClothMarks Marks { get; init; }

    /// <summary>Le palle a cui la scena mette il numero addosso (per
    /// difetto nessuna). Del modulo, come il resto dell'aspetto: la scena
    /// non la conosce.</summary>
    public Func<int, bool> Numbered { get; init; } = _ => false;

    /// <summary>Nome di evento → file audio: le voci di gioco (fischietto
    /// e simili), che si sommano ai suoni del Core.</summary>
    public IReadOnlyDictionary<string, string> Sounds { get; init; } = new Dictionary<string, string>();

    /// <summary>Stecca dell'italiana: tre palle, pioli e panno di gioco
    /// base; la torneo cambia solo il panno.</summary>
    public static SessionVisuals Stecca { get; } = new([
            ("Bilia_Bianca", Materials.BiliaBianca),
            ("Bilia_Gialla", Materials.BiliaGialla),
            ("Pallino_Rosso", Materials.BiliaRossa)],
        "Birillo_Bianco", "Birillo_Rosso", "",
        Specs.Spots.Castello(Specs.Spots.CastelloPitch).Select(s => s.PositionXZ)
            .Concat(new[] { -1, 1 }.SelectMany(side => new[]
            {
                Specs.Spots.Penitenza(new TableSpec(), side),
                Specs.Spots.CentroQuadrato(new TableSpec(), side),
            }))
            .ToList(),
        LinesX: [0]);

    /// <summary>
    /// Torneo is a copy of Stecca in which only the table suffix changes, so the balls, pins,
    /// spots, lines and sounds stay the same. An empty suffix means the base cloth. A non-empty one
    /// is appended to pick another cloth model.
    /// </summary>
    public static SessionVisuals Torneo { get; } = Stecca with { TableSuffix = "_Torneo" };
}
