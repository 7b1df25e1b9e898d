/*
 * Stand-in for the NinjaTrader 8 host: NinjaTrader.Core.Globals with the user data folder, the
 * host clock and the time zone of the general options. NinjaTrader sets these itself; here the
 * host program or a test sets them. Times are in GeneralOptions.TimeZoneInfo, Eastern by default.
 */
using System;

namespace NinjaTrader.Core
{
	public class GeneralOptions
	{
		public TimeZoneInfo TimeZoneInfo { get; set; }
	}

	public static class Globals
	{
		private static DateTime? now;

		public static string UserDataDir { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

		public static GeneralOptions GeneralOptions { get; } =
			new GeneralOptions { TimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time") };

		// The host clock: the wall clock in the options' time zone until the host sets it, as
		// playing bars does.
		public static DateTime Now
		{
			get { return now ?? TimeZoneInfo.ConvertTime(DateTime.UtcNow, GeneralOptions.TimeZoneInfo); }
			set { now = value; }
		}
	}
}
