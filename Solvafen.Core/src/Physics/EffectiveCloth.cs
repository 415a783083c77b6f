namespace Solvafen.Core.Physics;

/// <summary>Proprietà del panno effettive nelle condizioni correnti.</summary>
public readonly record struct EffectiveCloth(double Sliding, double Rolling, double Spin,
    double CushionRestitution)
{
    public static EffectiveCloth Compute(PhysicsParams p, TableEnvironment env)
    {
        // Il piano riscaldato asciuga il panno: l'umidità scende di 0,015 per
        // ogni grado sopra l'ambiente.
        double sat = env.SlateTemperature - env.AmbientTemperature;
        // Humidity is bounded to 0.05..1 and then centred on the 0.38 standard, so the offset lies
        // between -0.33 and 0.62.
        double hum = Math.Clamp(env.ClothHumidity - 0.015 * sat, 0.05, 1.0) - 0.38;
        // The 0.5 floor keeps rolling resistance positive at the lowest humidity; wear scales
        // after the floor.
        double ms = Math.Max(0.5, 1.0 + p.HumidityRollingSensitivity * hum) * env.ClothWear;
        double msl = Math.Max(0.7, 1.0 + p.HumiditySlidingSensitivity * hum);
        // Example: heated slate at 26 °C gives 0.86·(1 + 0.003·6) ≈ 0.875.
        double cr = p.CushionRestitution * (1.0 + p.CushionTemperatureSensitivity *
            (env.SlateTemperature - 20.0));
        return new EffectiveCloth(
            Sliding: p.ClothSlidingFriction * msl,
            Rolling: p.ClothRollingResistance * ms,
            Spin: p.ClothSpinFriction * ms,
            CushionRestitution: Math.Clamp(cr, 0.50, 0.97));
    }
}
