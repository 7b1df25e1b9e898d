/*
 * One closed trade as the day counters see it: its realized dollar result and its ET exit time.
 */
using System;

namespace TelteRio.Core
{
    public struct ClosedTrade { public double Realized; public DateTime ExitEt; }
}
