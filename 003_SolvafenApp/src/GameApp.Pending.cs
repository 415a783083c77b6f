using System.Numerics;
using Silk.NET.Input;
using Solvafen.App.Studio;
using Solvafen.Core.Games;

namespace Solvafen.App;

// Membri che altre issue riempiono: qui solo la firma che i chiamanti usano,
// con il corpo più piccolo possibile; ciascuno dice quale issue lo scrive.
public sealed partial class GameApp
{

    private void DrawOnlineScreen() { }                        // [online]
}
