/*
 * Stand-in for the NinjaTrader 8 host: its own ADX indicator, Wilder's average directional index,
 * computed as the coach's regime engine computes it. The first bar is 50. For the first Period
 * bars the true range and the directional moves are summed; after that each sum keeps
 * (Period - 1) / Period of itself and adds the new bar's. The directional indexes are the summed
 * moves as a percentage of the summed true range, and ADX smooths their spread over their sum the
 * same way; when both indexes are 0 it is 50 again.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
#endregion

//This namespace holds Indicators in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Indicators
{
	public class ADX : Indicator
	{
		private Series<double> sumTr;
		private Series<double> sumDmPlus;
		private Series<double> sumDmMinus;

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description							= NinjaTrader.Custom.Resource.NinjaScriptIndicatorDescriptionADX;
				Name								= NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameADX;
				IsSuspendedWhileInactive			= true;

				Period								= 14;

				AddPlot(Brushes.DarkSeaGreen,	NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameADX);
			}
			else if (State == State.DataLoaded)
			{
				// Kept per bar, so a bar that is computed again starts from the previous bar's sums.
				sumTr		= new Series<double>(this);
				sumDmPlus	= new Series<double>(this);
				sumDmMinus	= new Series<double>(this);
			}
		}

		protected override void OnBarUpdate()
		{
			if (CurrentBar == 0)
			{
				sumTr[0]		= High[0] - Low[0];
				sumDmPlus[0]	= 0;
				sumDmMinus[0]	= 0;
				Value[0]		= 50;
				return;
			}

			double tr = Math.Max(Math.Abs(Low[0] - Close[1]), Math.Max(High[0] - Low[0], Math.Abs(High[0] - Close[1])));
			// Only the larger of the up-move and the down-move counts, and only when positive; a
			// tie counts neither.
			double up		= High[0] - High[1];
			double down		= Low[1] - Low[0];
			double dmPlus	= up > down ? Math.Max(up, 0) : 0;
			double dmMinus	= down > up ? Math.Max(down, 0) : 0;

			if (CurrentBar < Period)
			{
				sumTr[0]		= sumTr[1] + tr;
				sumDmPlus[0]	= sumDmPlus[1] + dmPlus;
				sumDmMinus[0]	= sumDmMinus[1] + dmMinus;
			}
			else
			{
				sumTr[0]		= sumTr[1] - sumTr[1] / Period + tr;
				sumDmPlus[0]	= sumDmPlus[1] - sumDmPlus[1] / Period + dmPlus;
				sumDmMinus[0]	= sumDmMinus[1] - sumDmMinus[1] / Period + dmMinus;
			}

			double diPlus	= sumTr[0] == 0 ? 0 : 100 * sumDmPlus[0] / sumTr[0];
			double diMinus	= sumTr[0] == 0 ? 0 : 100 * sumDmMinus[0] / sumTr[0];
			double diSum	= diPlus + diMinus;

			Value[0] = diSum == 0 ? 50 : ((Period - 1) * Value[1] + 100 * Math.Abs(diPlus - diMinus) / diSum) / Period;
		}

		#region Properties

		[Range(1, int.MaxValue), NinjaScriptProperty]
		[Display(ResourceType = typeof(Custom.Resource), Name = "Period", GroupName = "NinjaScriptParameters", Order = 0)]
		public int Period
		{ get; set; }
		#endregion
	}
}
