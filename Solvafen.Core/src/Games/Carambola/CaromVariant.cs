namespace Solvafen.Core.Games.Carambola;

/// <summary>
/// La variante della carambola (rules/carambola.md).
/// </summary>
public enum CaromVariant
{
    /// <summary>Tre sponde.</summary>
    TreSponde,
    /// <summary>Una sponda.</summary>
    UnaSponda,
    /// <summary>Libera.</summary>
    Libera,
}
