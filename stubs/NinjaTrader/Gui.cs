/*
 * Stand-in for the NinjaTrader 8 host: the NinjaTrader.Gui types this project's files call (Stroke,
 * DashStyleHelper, the Control Center window with its New menu), NinjaTrader.Gui.Tools (NTWindow,
 * NTMenuItem, SimpleFont and the FindFirst look-up) and NinjaTrader.Gui.Chart. Plain WPF: no
 * NinjaTrader skin, nothing rendered beyond what WPF itself does.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.Gui
{
	public enum DashStyleHelper { Dash, DashDot, DashDotDot, Dot, Solid }

	// How a plot or line is drawn.
	public class Stroke
	{
		public Stroke(Brush brush, float width) : this(brush, DashStyleHelper.Solid, width) { }

		public Stroke(Brush brush, DashStyleHelper dashStyleHelper, float width)
		{
			Brush = brush;
			DashStyleHelper = dashStyleHelper;
			Width = width;
		}

		public Brush Brush { get; set; }
		public DashStyleHelper DashStyleHelper { get; set; }
		public float Width { get; set; }
	}

	// The Control Center: here only its New menu, which add-ons extend.
	public class ControlCenter : NTWindow
	{
		public ControlCenter()
		{
			Caption = "Control Center";
			var newMenu = new NTMenuItem { Header = "New" };
			AutomationProperties.SetAutomationId(newMenu, "ControlCenterMenuItemNew");
			var menu = new Menu();
			menu.Items.Add(newMenu);
			Content = menu;
		}
	}
}

namespace NinjaTrader.Gui.Tools
{
	// A NinjaTrader window; Caption is its title.
	public class NTWindow : Window
	{
		public string Caption
		{
			get { return Title; }
			set { Title = value; }
		}
	}

	public class NTMenuItem : MenuItem { }

	public class SimpleFont
	{
		public SimpleFont(string familySerialize, double size)
		{
			FamilySerialize = familySerialize;
			Size = size;
		}

		public string FamilySerialize { get; set; }
		public double Size { get; set; }
	}

	public static class WindowExtensions
	{
		// The first element under parent, in the logical tree, with the given automation id.
		public static DependencyObject FindFirst(this DependencyObject parent, string automationId)
		{
			foreach (object child in LogicalTreeHelper.GetChildren(parent))
			{
				var d = child as DependencyObject;
				if (d == null) continue;
				if (AutomationProperties.GetAutomationId(d) == automationId) return d;
				DependencyObject found = d.FindFirst(automationId);
				if (found != null) return found;
			}
			return null;
		}
	}
}

namespace NinjaTrader.Gui.Chart
{
	// A chart window.
	public class Chart : NTWindow { }
}
