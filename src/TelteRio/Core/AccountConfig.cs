/*
 * Per-account risk settings (daily loss, banking target, optional drawdown, enforcement and
 * flatten flags) held as public fields with defaults.
 */
using System.Xml.Serialization;

namespace TelteRio.Core
{
    public class AccountConfig
    {
        public string Name = "";
        public string Group = "";
        public double DailyLoss = 600, Banking = 400;
        public double MaxDrawdown = 0;   // optional static account-death number; zero means not configured
        public bool Enforce = false;
        public string DrawdownType = ""; // Static/Intraday/EOD/Trailing
        public bool FlattenAtTarget = false; // close the position the moment banked P/L reaches the daily target
    }
}
