/*
 * Plain record of licence fields for the panel to read, with no logic; the code that fills it
 * decides how the flags relate.
 */
namespace NinjaTrader.NinjaScript.AddOns
{
    // what the panel needs to draw
    public class LicenseView
    {
        public bool Required;
        public bool Valid;               // nothing wrong
        public bool Busy;                // a check is in flight
        public bool LockGrace;
        public double DaysLeft;          // days left
        /// <summary>
        /// The strings start empty rather than null.
        /// </summary>
        public string Key = "";
        public string Why = "";
        public string Plan = "";
        public string Message = "";
    }
}
