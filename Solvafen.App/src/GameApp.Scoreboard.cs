using System.Numerics;
using Solvafen.App.Rendering;
using Solvafen.Core.Games;
using Solvafen.Core.Lingue;

namespace Solvafen.App;

/// <summary>GameApp – i tabelloni della sala mostrano la partita.</summary>
public sealed partial class GameApp
{
    /// <summary>Ridisegna le texture dei tabelloni (<see cref="FindScoreboards"/>) quando cambia quel che
    /// mostrano: nomi, punti, serie, chi è al tavolo, la riga in fondo.</summary>
    private void UpdateScoreboards()
    {
        if (_scoreboards.Count == 0) return;
        ScoreboardData data = ScoreboardContent();
        string key = data.ToString();
        if (key == _scoreboardKey) return;
        _scoreboardKey = key;
        foreach (var (texture, w, h) in _scoreboards)
            _textures.SetDynamic(texture, ScoreboardSkia.Render(data, w, h), w, h);
    }

    /// <summary>La partita com'è ora, nella forma del tabellone.</summary>
    private ScoreboardData ScoreboardContent()
    {
        var s = _session;
        ScoreboardPlayer Player(int p)
        {
            string who = _isComputer[p] ? L.T("Computer") + " · " + LevelName(_aiLevel[p]) : L.T("Umano");
            double average = _innings[p] > 0 ? (double)s.Scores[p] / _innings[p] : 0;
            return new(s.PlayerNames[p].ToUpper(), L.T("{0}   media {1:0.000}", who, average).ToUpper(), s.Scores[p],
                p == 0 ? new Vector4(0.95f, 0.95f, 0.92f, 1f) : s.Visuals.SecondPlayerColor,
                s.CurrentPlayer == p && s.Phase != GamePhase.GameOver);
        }

        return new(("Solvafen 3D  ·  " + s.Module.Name).ToUpper(), Player(0), Player(1),
            L.T("Ripresa {0}   ·   a {1} punti", Math.Max(_innings[0], _innings[1]), s.TargetScore).ToUpper());
    }
}
