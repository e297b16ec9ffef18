/*
 * Flag values, so states combine, e.g. Open | Executing = 9.
 */
using System;

namespace ObnoLia
{
    [Flags]
    public enum DbState
    {
        Open        = 1,
        Closed      = 2,
        Canceled    = 4,
        Executing   = 8,
        Transaction = 16
    }
}
