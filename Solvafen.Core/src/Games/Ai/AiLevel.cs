namespace Solvafen.Core.Games.Ai;

/// <summary>
/// Il livello dell'IA, in ORDINE CRESCENTE di forza (l'ordine del valore
/// numerico conta).
/// </summary>
public enum AiLevel
{
    /// <summary>
    /// Comparisons such as level &gt;= Esperto depend on this declaration order.
    /// </summary>
    Principiante,
    Dilettante,
    Esperto,
    Asso,
    Campione,
    Top,
    Super,
}
