/*
 * Stand-in for the NinjaTrader 8 host: NinjaTrader.Core's enum converter for property grids and the
 * floating-point comparison in NinjaTrader.Core.FloatingPoint.
 */
using System;
using System.ComponentModel;

namespace NinjaTrader.Core
{
	// Shows an enum's values by name.
	public class CoreEnumConverter : EnumConverter
	{
		public CoreEnumConverter(Type type) : base(type) { }
	}
}

namespace NinjaTrader.Core.FloatingPoint
{
	public static class DoubleExtensions
	{
		// 0 when the two are equal within a small tolerance, else 1 or -1 as double1 is the larger
		// or the smaller.
		public static int ApproxCompare(this double double1, double double2)
		{
			double tolerance = 1e-10 * Math.Max(1, Math.Max(Math.Abs(double1), Math.Abs(double2)));
			return Math.Abs(double1 - double2) <= tolerance ? 0 : double1 > double2 ? 1 : -1;
		}
	}
}
