/*
 * Declares plain data holders with public fields and no behaviour. AccountChoice describes one
 * account offered for selection. AccountRow carries one account's display and rule settings.
 * CoachSnapshot gathers at one moment the times, regime, indicator values, configured limits,
 * prompt, plan, position figures, account rows and filter checks. String fields start empty and
 * the lists start allocated, so readers can use them without null checks, while nullable and
 * reference fields such as PlaybackEt, LogProblem, Prompt and Plan may stay null.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;

using TelteRio.Core;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	public class AccountChoice
	{
		public string Name = "";
		public string Group = "";
		public bool InCoach;
		public bool Connected;
		public bool TradedRecently;
	}

	public class AccountRow
	{
		public string Name = "";
		public string Group = "";
		public double DayPnl;
		public double Limit;
		public string Tag = "";
		public string Position = "";
		public bool Connected;
		public bool Active;
		public bool Enforce;
		public bool FlattenAtTarget;
		public double Banking;
		public string Stats = "";
	}

	public class CoachSnapshot
	{
		public DateTime NowEt;
		public DateTime BarCloseEt;
		public DateTime? PlaybackEt;
		public RegimeState Regime;
		public string RegimeInstrument = "";
		public string LogProblem;
		public bool Stale;
		public bool ActiveFromUi;
		public bool Turning;
		public bool TurningCounter;
		public double CfgVrocMax;
		public double CfgAdxMin;
		public double Adx, Ema9, Ema21, Atr, Price;
		public double ZoneAtr, ChaseAtr, DeepAtr;
		public string RegimeLabel = "";
		public string Headline = "";
		public string Detail = "";
		public double StopAtr, RiskUsd, CfgRiskUsd, TargetR;
		public int MaxContracts;
		public bool AtrBracket;
		public Prompt Prompt;
		public PromptEngine.PlanInfo Plan;
		public int BaselineTrades;
		public bool CutFromHistory;
		public string ActiveAccount = "";
		public List<AccountRow> Accounts = new List<AccountRow>();
		public bool InPosition, PosFullStop;
		public int PosQty;
		public double PosAvg, PosOpenPnl, PosCut, PosWin, PosHard, PosHardPts, PosHardUsd;
		public string LastAlert = "";
		public string LogsDir = "";
		public string CheckSide = "";
		public string CalibrationLine = "";
		/// <summary>
		/// BaselineWin and PersonalZoneWin start at -1, while every other number in this class
		/// starts at 0.
		/// </summary>
		public double BaselineWin = -1;
		public double PersonalZoneWin = -1;
		public List<FilterCheck> Checks = new List<FilterCheck>();
	}
}
