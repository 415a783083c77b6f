namespace Solvafen.Core.Mathematics;

/// <summary>Le funzioni di Math in doppia precisione, da importare con using static.</summary>
public static class DMath
{
    public const double PI = Math.PI;
    public static double Sin(double a) => Math.Sin(a);
    public static double Cos(double a) => Math.Cos(a);
    public static double Acos(double a) => Math.Acos(a);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);
    public static double Exp(double a) => Math.Exp(a);
    public static double Log(double a) => Math.Log(a);
}
