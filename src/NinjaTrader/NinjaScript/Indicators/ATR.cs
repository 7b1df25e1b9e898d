/*
 * Computes average true range. The first bar uses its high-low range, and each later bar blends
 * the previous average with the new true range. Until Period bars exist the divisor grows, so
 * early values are the plain mean of the true ranges so far.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

//This namespace holds Indicators in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Indicators
{
	public class ATR : Indicator
	{
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description							= NinjaTrader.Custom.Resource.NinjaScriptIndicatorDescriptionATR;
				Name								= NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameATR;
				IsSuspendedWhileInactive			= true;

				Period								= 14;

				AddPlot(Brushes.DarkCyan,	NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameATR);
			}
		}

		protected override void OnBarUpdate()
		{
			double tr;
			if (CurrentBar == 0)
			{
				Value[0] = High[0] - Low[0];
				return;
			}

			double prevClose = Close[1];
			// True range is the largest of the bar's range and its distances from the prior close,
			// so a gap widens it even for a narrow bar.
			tr = Math.Max(Math.Abs(Low[0] - prevClose), Math.Max(High[0] - Low[0], Math.Abs(High[0] - prevClose)));

			// Example with Period 14: at CurrentBar 2 the divisor is 3, giving (2 × previous + tr)
			// / 3; from CurrentBar 13 on it stays 14, giving (13 × previous + tr) / 14.
			Value[0] = ((Math.Min(CurrentBar + 1, Period) - 1) * Value[1] + tr) / Math.Min(CurrentBar + 1, Period);
		}

		#region Properties

		[Range(1, int.MaxValue), NinjaScriptProperty]
		[Display(ResourceType = typeof(Custom.Resource), Name = "Period", GroupName = "NinjaScriptParameters", Order = 0)]
		public int Period
		{ get; set; }
		#endregion
	}
}
