namespace Solvafen.Core.Physics;

/// <summary>
/// Specie di corpo del mondo fisico: la bilia (<see cref="Ball"/>) e il
/// birillo (<see cref="Pin"/>).
/// </summary>
public enum BodyKind
{
    /// <summary>
    /// The two kinds of body in the physics world.
    /// </summary>
    Ball,
    Pin,
}
