/*
 * Lists the tabs of the game menu as a private enum nested inside GameApp.
 */
using System;

namespace Solvafen.App;

public sealed partial class GameApp : IDisposable
{
    private enum MenuTab
    {
        Partita,
        Computer,
        Tavolo,
        Aiuti,
        Impostazioni,
        Comandi,
        Sviluppo,
    }
}
