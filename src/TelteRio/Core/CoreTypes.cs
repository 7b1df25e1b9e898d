using System;

namespace TelteRio.Core
{
    /// <summary>Lockout reasons.</summary>
    public enum LockKind { None, DailyLoss, SitOutLoss, SitOutDay, Banked, StepBack, Cooldown }

    /// <summary>Display prompts.</summary>
    public enum PromptKind { NoData, SitOut, InPosition, Chasing, Wait, PullbackLong, PullbackShort, AtEma, DeepPullback, Turning, StepBack, CoolDown, Filtered }

    /// <summary>One bar: ET close time plus open, high, low, close and volume.</summary>
    public struct OhlcvBar { public DateTime CloseEt; public double O, H, L, C, V; }

    /// <summary>Regime states.</summary>
    public enum RegimeState { Warmup, LongsOk, ShortsOk, Flat }
}
