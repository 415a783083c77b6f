namespace Solvafen.Core.Physics;

/// <summary>Condizioni ambientali del tavolo.</summary>
public sealed class TableEnvironment
{
    /// <summary>
    /// The value 0.38 is the neutral point that EffectiveCloth subtracts.
    /// </summary>
    public double ClothHumidity { get; set; } = 0.38;        // 0..1 (0.38 = standard)
    public double AmbientTemperature { get; set; } = 21.0;   // °C
    public bool HeatedSlate { get; set; } = true;            // piani riscaldati
    /// <summary>
    /// Multiplies rolling and spin resistance directly; 1.0 means no change.
    /// </summary>
    public double ClothWear { get; set; } = 1.0;             // invecchiamento del panno

    /// <summary>Temperatura del piano: 5 °C sopra l'ambiente se riscaldato.</summary>
    public double SlateTemperature => AmbientTemperature + (HeatedSlate ? 5 : 0);

    /// <summary>
    /// Shallow copy, which is enough because every field is a value type.
    /// </summary>
    public TableEnvironment Clone() => (TableEnvironment)MemberwiseClone();
}
