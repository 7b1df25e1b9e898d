/*
 * Stand-in for the NinjaTrader 8 host: the NinjaScript base types (State, NinjaScriptBase,
 * AddOnBase) with only the members this project's files call. NinjaTrader itself drives these;
 * here a host program or a test calls SetState in NinjaTrader's order, and Print writes to
 * standard output.
 */
using System;
using System.Windows;

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Configure, Active, DataLoaded, Historical, Transition, Realtime, Terminated, Finalized, Undefined }

	public abstract class NinjaScriptBase
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public State State { get; private set; }

		protected virtual void OnStateChange() { }

		// Moves the script to the given state and lets it react, as NinjaTrader does.
		public bool SetState(State state)
		{
			State = state;
			OnStateChange();
			return true;
		}

		public void Print(object value) { Console.WriteLine(value); }

		// The name shown on the chart and in the data box.
		public virtual string DisplayName { get { return Name; } }

		// Drawing objects this script has drawn, by tag: kept, never rendered.
		internal readonly System.Collections.Generic.Dictionary<string, DrawingTools.DrawingTool> Drawn =
			new System.Collections.Generic.Dictionary<string, DrawingTools.DrawingTool>();

		public void RemoveDrawObject(string tag)
		{
			lock (Drawn) Drawn.Remove(tag);
		}
	}

	public abstract class AddOnBase : NinjaScriptBase
	{
		// NinjaTrader calls these for every NinjaTrader window that opens or closes.
		protected virtual void OnWindowCreated(Window window) { }
		protected virtual void OnWindowDestroyed(Window window) { }
	}
}
