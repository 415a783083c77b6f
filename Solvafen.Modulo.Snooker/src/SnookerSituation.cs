using System;
using System.Collections.Generic;

namespace Solvafen.Modulo.Snooker;

/// <summary>
/// Il contesto di un tiro nello Snooker: chi gioca, quali bilie ha
/// ancora contro di sé, la regola &quot;bersaglio&quot; calcolata dal
/// motore (<see cref="SnookerTarget"/>), l&apos;eventuale bilia della
/// sequenza da nominare in un tiro sporco sulla rossa, e se è la
/// ripresa della mano libera. È tutto quel che serve al modulo per
/// giudicare il tiro corretto e contare il suo punteggio, lasciando
/// al motore la fisica e la partita.
/// </summary>
public sealed record SnookerSituation(
    int Player,
    IReadOnlyList<int> On,
    SnookerTarget Target,
    int SequenceColour = 0,
    bool InHand = false,
    Func<double, double, bool>? CanPlace = null,
    bool BreakOff = false,
    bool FreeBall = false);
