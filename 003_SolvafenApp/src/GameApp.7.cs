using System.Text.Json;
using Solvafen.App.Platform;
using Solvafen.App.Rendering;
using Silk.NET.Core;
using Silk.NET.Input;
using Solvafen.App.Studio;
using Solvafen.Core.Cameras;
using Solvafen.Core.Networks;
using Solvafen.Core.Games;
using Solvafen.Core.Geometry;
using AssetCatalog = Solvafen.Core.Geometry.AssetCatalog;
using Solvafen.Core.Lingue;
using Solvafen.Core.Mathematics;
using Solvafen.Core.Physics;
using Solvafen.App.Presentation;
using Solvafen.Core.Render;
using Solvafen.Core.Specs;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Games.Biliardo;
using Solvafen.Core.Games.Biliardo.Snooker;
using Solvafen.Core.Games.Biliardo.Boccetta;
using Solvafen.Core.Games.Biliardo.Biliardo2;
using Solvafen.Core.Games.Biliardo.Biliardino;
using Solvafen.Core.Games.Biliardo.OttoPalle;
using Solvafen.Core.Games.Biliardo.Stecca;
using Solvafen.Core.Games.Biliardo.Voici;
using Solvafen.Core.Games.Biliardo.American;
namespace Solvafen.App;

public sealed partial class GameApp : IDisposable
{
    /// <summary>
    /// Last match setup saved between sessions. Kinds and Levels are read as parallel per-player
    /// arrays. The nullable room fields, humidity, temperature, heated slate and wear, use null as
    /// its own state, distinct from any stored value.
    /// </summary>
    private sealed record SetupMemory(string Module, int[] Kinds, int[] Levels, bool Lag,
        Dictionary<string, int[]> Options, Dictionary<string, int> Targets,
        double? Humidity, double? Temperature, bool? HeatedSlate, double? Wear);

    /// <summary>
    /// Chosen room plus a table name per key, all kept as strings.
    /// </summary>
    private sealed record SceneSettings(string Venue, Dictionary<string, string> Tables);
    /// <summary>
    /// Computer difficulty: Active names a preset, Current holds the working tuning, Presets maps
    /// names to tunings.
    /// </summary>
    private sealed record LevelsFile(string Active, LevelTuning[] Current, Dictionary<string, LevelTuning[]> Presets);
    private sealed record BallMarks(int Style, float Diameter);
    /// <summary>
    /// Online player name and token, saved as plain record fields.
    /// </summary>
    private sealed record OnlineSettings(string Name, string Token);
}
