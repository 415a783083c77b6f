namespace Solvafen.Core.Specs;

/// <summary>
/// La funzione posizionale del birillo (rules/solvafen.md).
/// </summary>
public enum PinKind
{
    /// <summary>
    /// Positional roles of the pins in the layout.
    /// </summary>
    Esterno,
    Interno,
    Centrale,
}
