namespace Solvafen.Core.Licensing;

/// <summary>
/// Il livello di licenza del gioco.
/// </summary>
public enum LicenseTier
{
    /// <summary>
    /// Declared from least to most capable.
    /// </summary>
    Free,
    Plus,
    Pro,
}
