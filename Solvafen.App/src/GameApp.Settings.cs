/*
 * Four private positional records nested in GameApp bundle settings values into immutable shapes
 * with init-only properties and value equality.
 */
using System.Text.Json;
using Solvafen.App.Rendering;
using Silk.NET.Core;
using Silk.NET.Input;
using Solvafen.App.Studio;
using Solvafen.Core.Games;
using Solvafen.Core.Geometry;
using Solvafen.Core.Lingue;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;
using Solvafen.Core.Games.Ai;
namespace Solvafen.App;

public sealed partial class GameApp : IDisposable
{
    private sealed record SceneSettings(string Venue, Dictionary<string, string> Tables);
    /// <summary>
    /// Record equality compares these arrays and the dictionary by reference, so instances holding
    /// equal contents in separate collections are unequal.
    /// </summary>
    private sealed record LevelsFile(string Active, LevelTuning[] Current, Dictionary<string, LevelTuning[]> Presets);
    private sealed record BallMarks(int Style, float Diameter);
    private sealed record OnlineSettings(string Name, string Token);
}
