/*
 * Immutable record carrying a shooting player's targets, break and ball-in-hand flags, a
 * two-coordinate placement predicate and group numbers.
 */
using System;
using System.Collections.Generic;

namespace Solvafen.Modulo.Pool;

public sealed record PoolSituation(
        int                        Player,
        IReadOnlyList<int>         Targets,
        bool                       IsBreak,
        bool                       BallInHand,
        Func<double, double, bool> CanPlace,
        int                        MyGroup,
        int                        OpponentGroup,
        int                        MoneyBall   = 0
    )
{
    /// <summary>
    /// True only when MoneyBall is positive, so the default 0 or any negative value means false.
    /// </summary>
    public bool Rotation => MoneyBall > 0;
}
