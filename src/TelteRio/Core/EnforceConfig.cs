/*
 * Holds the enforce-mode switches: which actions the coach may take on an account that has
 * enforce mode turned on, and which lockouts it holds. Enforce mode itself is opted into per
 * account, so every switch starts on.
 */
namespace TelteRio.Core
{
    public class EnforceConfig
    {
        public bool CancelEntries = true;       // cancel new entry orders while locked
        public bool FlattenAtDailyLoss = true;  // flatten and lock at -DailyLoss for the day
        public bool FlattenLockedFills = true;  // flatten an entry that fills while locked
        public bool BlockAddToLoser = true;     // cancel an add to a loser past MaxAddsToLoser
        public bool LockSitOut = true;
        public bool LockBanked = true;
        public bool LockStepBack = true;
        public bool LockCooldown = true;
    }
}
