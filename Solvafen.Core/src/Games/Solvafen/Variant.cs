namespace Solvafen.Core.Games.Solvafen;

/// <summary>Le varianti di Solvafen (rules/solvafen.md).</summary>
public enum Variant
{
    /// <summary>
    /// Values are explicit, so reordering does not change stored numbers.
    /// </summary>
    Solvafen = 0,
    TuttiDoppi = 1,
    Italiana = 2,
}
