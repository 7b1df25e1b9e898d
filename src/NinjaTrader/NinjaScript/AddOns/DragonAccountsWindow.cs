/*
 * Lets the trader pick which NinjaTrader accounts the coach watches. The window lists the coach's
 * AccountChoices once, when it opens: one check box per account, ticked when the coach already
 * watches it, with its group, whether it is connected and whether it traded recently.
 * Save hands the ticked names to the coach's SetWatchedAccounts, raises Saved with the coach's
 * answer and closes; Save is disabled while nothing is ticked.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui.Tools;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	public class DragonAccountsWindow : NTWindow
	{
		private readonly DragonTradeCoach coach;
		private readonly List<CheckBox> boxes = new List<CheckBox>();
		private readonly Button save;

		/// <summary>
		/// Raised after Save with the coach's message, just before the window closes.
		/// </summary>
		public event Action<string> Saved;

		public DragonAccountsWindow(DragonTradeCoach coach)
		{
			this.coach = coach;
			Caption = "Dragon Trade Coach - Accounts";
			Width = 560; Height = 480;
			Background = TelteRioWindow.Bg;

			StackPanel list = new StackPanel { Margin = new Thickness(14, 0, 14, 8) };
			foreach (AccountChoice a in coach.AccountChoices().OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
			{
				StackPanel text = new StackPanel();
				text.Children.Add(TelteRioWindow.Lbl(a.Name, 13, TelteRioWindow.Txt, a.InCoach));
				// Example: "Sim  ·  connected  ·  traded recently"; an account with no group
				// starts at its connection.
				string detail = (a.Group.Length > 0 ? a.Group + "  ·  " : "")
					+ (a.Connected ? "connected" : "not connected")
					+ (a.TradedRecently ? "  ·  traded recently" : "");
				text.Children.Add(TelteRioWindow.Lbl(detail, 11, a.Connected ? TelteRioWindow.Dim : TelteRioWindow.Amber, false));
				CheckBox box = new CheckBox { Content = text, Tag = a.Name, IsChecked = a.InCoach,
					Foreground = TelteRioWindow.Txt, Margin = new Thickness(0, 4, 0, 4), VerticalContentAlignment = VerticalAlignment.Center };
				box.Checked += delegate { OnTicked(); };
				box.Unchecked += delegate { OnTicked(); };
				boxes.Add(box);
				list.Children.Add(box);
			}

			TextBlock note = TelteRioWindow.Lbl("Tick the accounts the coach watches. Accounts that stay keep their limits; new ones start with the defaults.",
				12, TelteRioWindow.Dim, false, 14, 12, 14, 8);

			save = new Button { Content = "Save", FontSize = 13, Padding = new Thickness(16, 3, 16, 3),
				Margin = new Thickness(14, 6, 14, 12), HorizontalAlignment = HorizontalAlignment.Right };
			save.Click += delegate { Save(); };
			OnTicked();

			ScrollViewer scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
			DockPanel root = new DockPanel();
			DockPanel.SetDock(note, Dock.Top);
			DockPanel.SetDock(save, Dock.Bottom);
			root.Children.Add(note);
			root.Children.Add(save);
			root.Children.Add(scroll);
			Content = root;
		}

		// The coach refuses an empty list, so Save waits for at least one tick.
		private void OnTicked()
		{
			save.IsEnabled = boxes.Any(b => b.IsChecked == true);
		}

		private void Save()
		{
			string msg = coach.SetWatchedAccounts(boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList());
			Action<string> saved = Saved;
			if (saved != null) saved(msg);
			Close();
		}
	}
}
