/*
 * Stand-in for the NinjaTrader 8 host: NinjaTrader.Custom's resource strings that this project's
 * indicators read (names, descriptions and the parameter labels their Display attributes look up),
 * in plain English, and the enum converter that ChartVisuals names.
 */
using System;
using System.ComponentModel;

namespace NinjaTrader.Custom
{
	public static class Resource
	{
		public static string NinjaScriptIndicatorNameADX { get { return "ADX"; } }
		public static string NinjaScriptIndicatorDescriptionADX { get { return "Average directional index: how strong the trend is, whichever way it runs."; } }
		public static string NinjaScriptIndicatorNameATR { get { return "ATR"; } }
		public static string NinjaScriptIndicatorDescriptionATR { get { return "Average true range: how far price moves in a bar, gaps included."; } }
		public static string NinjaScriptIndicatorNameEMA { get { return "EMA"; } }
		public static string NinjaScriptIndicatorDescriptionEMA { get { return "Exponential moving average: an average that weighs recent values more."; } }
		public static string Period { get { return "Period"; } }
		public static string NinjaScriptParameters { get { return "Parameters"; } }
	}

	// Shows an enum's values by name.
	public class ResourceEnumConverter : EnumConverter
	{
		public ResourceEnumConverter(Type type) : base(type) { }
	}
}
