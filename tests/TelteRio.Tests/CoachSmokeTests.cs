/*
 * Smoke: the coach starts as NinjaTrader starts it and writes its default config.
 */
using System.IO;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace TelteRio.Tests
{
    [Collection("Coach")]
    public class CoachSmokeTests : CoachFixture
    {
        [Fact]
        public void StartsAndWritesDefaults()
        {
            Start();
            Assert.Same(Coach, DragonTradeCoach.Instance);
            Assert.True(File.Exists(Path.Combine(DataDir, "config.json")));
        }
    }
}
