/*
 * Counts how many open contracts the live protective stops cover and prices the loss to a stop,
 * from a signed position size where positive is long and negative is short. Both methods are
 * stateless. Covered also reports the stop farthest from the average price, which fits
 * RiskToStop's stop argument.
 */
using System;
using System.Collections.Generic;

namespace TelteRio.Core
{
    public static class StopCoverage
    {
        // How many contracts the live protective stops cover. Stops on the side that
        // would close the loss (sell-stops for a long, buy-stops for a short) count up
        // to the remaining position; an over-placed stop covers only what is there.
        public static int Covered(IEnumerable<StopOrderInfo> stops, int positionQty, double avg, out double worstStop)
        {
            worstStop = 0;
            int covered = 0;
            if (positionQty == 0)
                return 0;
            bool isLong = positionQty > 0;
            // Starting below zero lets the first matching stop always set worstStop, even one
            // placed exactly at the average price.
            double worstGap = -1;
            foreach (var s in stops)
                if (s.IsBuy == !isLong && s.RemainingQty > 0)
                {
                    covered += s.RemainingQty;
                    double gap = Math.Abs(s.StopPrice - avg);
                    if (gap > worstGap) { worstGap = gap; worstStop = s.StopPrice; }
                }
            // Example: long 3 with two sell-stops of 2 each sums to 4 but reports 3.
            return Math.Min(covered, Math.Abs(positionQty));
        }

        // $ risk to the stop, in either direction. Dollars only scale open contracts.
        public static double RiskToStop(int positionQty, double avg, double stop, double pointValue)
            => positionQty == 0 || stop <= 0
                ? 0 : (positionQty > 0 ? avg - stop : stop - avg) * Math.Abs(positionQty) * pointValue;
    }
}
