/*
 * Declares enums for chart drawing options: marker size, an assembly-internal highlight mode by
 * time or price, and coarse and fine text anchors.
 */
using System.ComponentModel;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.DrawingTools
{
    [TypeConverter(typeof(NinjaTrader.Core.CoreEnumConverter))]
    public enum ChartMarkerSize { ExtraSmall, Small, Medium, Large, ExtraLarge }

    internal enum RegionHighlightMode { Time, Price }

    [TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
    public enum TextPosition { BottomLeft, BottomRight, Center, TopLeft, TopRight }

    /// <summary>
    /// Unlike TextPosition, this set adds the edge midpoints and has no Center member.
    /// </summary>
    [TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
    public enum TextPositionFine { BottomLeft, BottomMiddle, BottomRight, MiddleLeft, MiddleRight, TopLeft, TopMiddle, TopRight }
}
