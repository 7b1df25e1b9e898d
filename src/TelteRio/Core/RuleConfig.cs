/*
 * Holds the discipline-rule configuration: the reaction level for each rule plus the timers,
 * windows and limits the rules consult.
 */
using System;
using System.Collections.Generic;

namespace TelteRio.Core
{
    // Rule levels and limits for R1-R10, MaxAddsToLoser, AddRequiresStop.
    public class RuleConfig
    {
        public Dictionary<string, string> Levels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        { {"R1","Block"},{"R2","Notify"},{"R2_2N","Block"},{"R3","Notify"},{"R4_50","Notify"},{"R4_75","Notify"},{"R4_100","Block"},
          {"R5","Confirm"},{"R6","Notify"},{"R7","Confirm"},{"R8","Notify"},{"R9","Confirm"},{"R10","Block"} };
        /// <summary>
        /// The lookup ignores case and falls back to Notify for any rule name not in the table.
        /// </summary>
        public string Level(string rule) { string v; return Levels.TryGetValue(rule, out v) ? v : "Notify"; }
        public int MaxAddsToLoser = 1;
        public bool AddRequiresStop = true;
        public bool R9Enabled = false;
        // R7 no stop grace window; R10 no-stop timer
        public double StopGraceSeconds = 3, NoStopSeconds = 10;
        public double RevengeSeconds = 120;
        public int WindowStartMin = 360, WindowEndMin = 960; // ET minutes: 06:00-16:00
        public double ScalpCooldownMinutes = 5;  // R4 scalp cooldown window
    }
}
