namespace Solvafen.Core.Specs;

/// <summary>Posizione di un birillo sul tavolo.</summary>
/// <param name="Index">0 = centrale, 1..4 = interni, 5..8 = esterni.</param>
public sealed record PinSpot(int Index, PinKind Kind, System.Numerics.Vector2 PositionXZ);

/// <summary>
/// Disposizione dei birilli e punti notevoli del tavolo.
/// </summary>
public static class Spots
{
    /// <summary>
    /// Spacing between adjacent castello pins, in metres; the default pitch of Castello and
    /// Cinque.
    /// </summary>
    public const double CastelloPitch = 0.066;
    public const double PenitenzaFromShortCushion = 0.1;
    public const double AccostoFromLongCushion = 0.3;

    /// <summary>
    /// Castello: centrale al centro, quattro interni a distanza pitch e
    /// quattro esterni a distanza 2·pitch lungo gli assi.
    /// </summary>
    public static IReadOnlyList<PinSpot> Castello(double pitch = CastelloPitch)
    {
        // The outer pins sit at 2·pitch, 0.132 m from the centre with the default.
        float d = (float)pitch;
        float d2 = (float)(2.0 * pitch);
        // Positions are relative to the castello centre, not world coordinates; the list order
        // matches PinSpot.Index.
        return
        [
            new PinSpot(0, PinKind.Centrale, System.Numerics.Vector2.Zero),
            new PinSpot(1, PinKind.Interno, new System.Numerics.Vector2(d, 0)),
            new PinSpot(2, PinKind.Interno, new System.Numerics.Vector2(-d, 0)),
            new PinSpot(3, PinKind.Interno, new System.Numerics.Vector2(0, d)),
            new PinSpot(4, PinKind.Interno, new System.Numerics.Vector2(0, -d)),
            new PinSpot(5, PinKind.Esterno, new System.Numerics.Vector2(d2, 0)),
            new PinSpot(6, PinKind.Esterno, new System.Numerics.Vector2(-d2, 0)),
            new PinSpot(7, PinKind.Esterno, new System.Numerics.Vector2(0, d2)),
            new PinSpot(8, PinKind.Esterno, new System.Numerics.Vector2(0, -d2))
        ];
    }

    /// <summary>I primi cinque birilli del castello: centrale e interni.</summary>
    public static IReadOnlyList<PinSpot> Cinque(double pitch = CastelloPitch)
        => Castello(pitch).Take(5).ToList();

    /// <summary>Punto a metà del semilato lungo (lato 1 o -1).</summary>
    public static System.Numerics.Vector2 CentroQuadrato(TableSpec t, int side)
        => new((float)(side * t.HalfLength / 2.0), 0f);

    /// <summary>Spot di penitenza a 10 cm dalla sponda corta.</summary>
    public static System.Numerics.Vector2 Penitenza(TableSpec t, int side)
        => new((float)(side * (t.HalfLength - PenitenzaFromShortCushion)), 0f);
}
