/*
 * Renders a fixed sample scoreboard at 1920x1080 and writes it to a PNG at path, so Render and
 * SavePng run together. The first player is marked at the table, so its row shows the gold frame
 * and gold score.
 */
using System.Numerics;
using System.Runtime.Versioning;

namespace Solvafen.App.Rendering;

/// <summary>
/// Debug: score board rendered to PNG for visual verification.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ScoreboardPreview
{
    public static void Save(string path)
    {
        var data = new ScoreboardData("SOLVAFEN 3D  ·  CARAMBOLA",
            new("BIANCO", "UMANO   MEDIA 1.727", 38, new(0.96f, 0.96f, 0.93f, 1f), true),
            new("GIALLO", "COMPUTER · CAMPIONE   MEDIA 1.409", 31, new(0.96f, 0.78f, 0.15f, 1f), false),
            "RIPRESA 22   ·   A 40 PUNTI");
        byte[] rgba = Scoreboard.Render(data, 1920, 1080);
        Scoreboard.SavePng(rgba, 1920, 1080, path);
    }
}
