/*
 * Stand-in for the NinjaTrader 8 host: the drawing tools this project's files draw (Draw.TextFixed,
 * Draw.HorizontalLine). Each drawing is kept on its owner by tag, replacing one of the same tag,
 * until RemoveDrawObject; nothing is rendered.
 */
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.DrawingTools
{
	public abstract class DrawingTool : NinjaScriptBase
	{
		public string Tag { get; set; }
	}

	public class TextFixed : DrawingTool
	{
		public string DisplayText { get; set; }
		public TextPosition TextPosition { get; set; }
		public Brush TextBrush { get; set; }
		public SimpleFont Font { get; set; }
		public Brush OutlineBrush { get; set; }
		public Brush AreaBrush { get; set; }
		public int AreaOpacity { get; set; }
	}

	public class HorizontalLine : DrawingTool
	{
		public double Price { get; set; }
		public Stroke Stroke { get; set; }
	}

	public static class Draw
	{
		public static TextFixed TextFixed(NinjaScriptBase owner, string tag, string text, TextPosition textPosition, Brush textBrush,
			SimpleFont font, Brush outlineBrush, Brush areaBrush, int areaOpacity)
		{
			return Keep(owner, new TextFixed { Tag = tag, DisplayText = text, TextPosition = textPosition, TextBrush = textBrush,
				Font = font, OutlineBrush = outlineBrush, AreaBrush = areaBrush, AreaOpacity = areaOpacity });
		}

		public static HorizontalLine HorizontalLine(NinjaScriptBase owner, string tag, double y, Brush brush, DashStyleHelper dashStyle, int width)
		{
			return Keep(owner, new HorizontalLine { Tag = tag, Price = y, Stroke = new Stroke(brush, dashStyle, width) });
		}

		private static T Keep<T>(NinjaScriptBase owner, T tool) where T : DrawingTool
		{
			lock (owner.Drawn) owner.Drawn[tool.Tag] = tool;
			return tool;
		}
	}
}
