using System.Reflection;
using System.Runtime.CompilerServices;
using Solvafen.App;
using Solvafen.Core.Games;
using Solvafen.Core.Geometry;
using Solvafen.Core.Physics;
using Xunit;

namespace Solvafen.Tests;

/// <summary>Il programma senza finestra: le scelte che decidono quali modelli si disegnano.</summary>
public class AppTests
{
    /// <summary>
    /// Il panno del gioco (e con esso i modelli Panno/Mobile/... che si caricano): quello scelto se la
    /// sessione lo accetta, se no il suo, se no il primo accettato; senza panni accettati, il suo suffisso.
    /// Nei panni, "*" segna quelli con le buche.
    /// </summary>
    [Theory]
    [InlineData("solvafen", "", null, "")]
    [InlineData("carambola", "", null, "")]
    [InlineData("carambola", ",_Torneo", null, "_Torneo")]
    [InlineData("carambola", ",_Torneo", "", "")]
    [InlineData("solvafen", ",_Torneo", "_Pool", "")]
    [InlineData("carambola", "_Pool*", null, "_Torneo")]
    public void TableSuffixForTakesATableTheSessionAccepts(string module, string sets, string? chosen, string expected)
    {
        var app = (GameApp)RuntimeHelpers.GetUninitializedObject(typeof(GameApp));
        void Set(string field, object value) =>
            typeof(GameApp).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(app, value);
        Set("_assets", new AssetCatalog(Path.Combine(Path.GetTempPath(), "solvafen-senza-modelli")));
        Set("_tableSets", sets.Split(',')
            .Select(s => new TableSet(s.TrimEnd('*'), s, s.EndsWith('*'))).ToList());
        var choice = new Dictionary<string, string>();
        if (chosen != null) choice[module] = chosen;
        Set("_tableChoice", choice);
        IGameSession session = GameCatalog.Modules.Single(m => m.Id == module)
            .CreateSession(new TableEnvironment(), new PhysicsParams());

        object? suffix = typeof(GameApp).GetMethod("TableSuffixFor", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(app, [session]);

        Assert.Equal(expected, suffix);
    }
}
