/*
 * Computes an exponential moving average of its input, seeded with the first input value, using
 * smoothing weights fixed from Period in Configure and applied once per bar.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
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
	public class EMA : Indicator
	{
		private double constant1;
		private double constant2;

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description									= NinjaTrader.Custom.Resource.NinjaScriptIndicatorDescriptionEMA;
				Name										= NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameEMA;
				IsOverlay									= true;
				IsSuspendedWhileInactive					= true;

				Period										= 14;

				AddPlot(Brushes.Goldenrod, NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameEMA);
			}
			else if (State == State.Configure)
			{
				// Example: Period 9 gives constant1 0.2 and constant2 0.8, so each value is 0.2 ×
				// input plus 0.8 × the previous value; the two always sum to 1.
				constant1 = (2.0 / (1 + Period));
				constant2 = 1 - (2.0 / (1 + Period));
			}
		}

		protected override void OnBarUpdate()
		{
			// There is no warm-up: bar 0 copies its input, so early values stay close to that
			// first input.
			Value[0] = (CurrentBar == 0) ? Input[0] : Input[0] * constant1 + constant2 * Value[1];
		}

		#region Properties
		[Range(1, int.MaxValue), NinjaScriptProperty]
		[Display(ResourceType = typeof(Custom.Resource), Name = "Period", GroupName = "NinjaScriptParameters", Order = 0)]
		public int Period
		{ get; set; }
		#endregion
	}
}
