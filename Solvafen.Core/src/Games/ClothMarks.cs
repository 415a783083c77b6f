using System.Numerics;

namespace Solvafen.Core.Games;

/// <summary>
/// Un arco della segnatura mostrata sul panno a fine partita (bocce e
/// pétanque): centro, raggio e angoli di inizio e di fine. Le sagome
/// del cerchio e delle bocce/boule sono dei moduli, il Core continua a
/// non saperne niente.
/// </summary>
public readonly record struct ClothArc(Vector2 Center, float Radius, float From, float To);

/// <summary>
/// I segni sul panno: gli archi descritti, a linea continua o tratteggiata.
/// </summary>
public sealed record ClothMarks(IReadOnlyList<ClothArc> Arcs, bool SolidLines = false);
