namespace Solvafen.Core.Licensing;

/// <summary>
/// Lo stato di una licenza.
/// </summary>
public enum LicenseStatus
{
    /// <summary>Nessuna licenza: il giocatore gioca in <see cref="LicenseTier.Free"/>.</summary>
    None,
    /// <summary>Firma valida, macchina giusta, data entro la scadenza.</summary>
    Valid,
    /// <summary>
    /// Every state from here on is a licence that was found but rejected.
    /// </summary>
    Expired,
    WrongMachine,
    WrongProduct,
    BadSignature,
    Unreadable,
}
