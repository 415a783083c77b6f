namespace Solvafen.Core.Geometry;

/// <summary>
/// Un insieme di panno (panno, sponde, diamanti, mobile e magari buche) riconosciuto dal
/// suffisso dei suoi modelli: "" è quello base, "_Pool" trova Panno_Pool.obj e i suoi compagni.
/// </summary>
public sealed record TableSet(string Suffix, string Name, bool HasPockets)
{
    /// <summary>Il nome del modello delle buche per il suffisso dato.</summary>
    public static string PocketsAsset(string suffix) => "Buche" + suffix;

    /// <summary>Il nome da mostrare quando materiali.json non ne dà uno.</summary>
    public static string DefaultName(string suffix) =>
        suffix.Length == 0 ? Lingue.L.T("Panno base") : suffix.TrimStart('_').Replace('_', ' ');
}
