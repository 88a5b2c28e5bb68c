/*
 * Reads a shape's outline and fill through late-bound dynamic calls and turns them into a
 * string-keyed dictionary of plain style values. Defaults are set first. The outline and fill
 * sections each run in their own try block, so a failure keeps that section's defaults, or
 * whatever it wrote before failing, while the other section still runs. Colors go through the hex
 * helper below.
 */
using System;
using System.Runtime.InteropServices.Expando;
using System.Windows;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Ink;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        private static System.Collections.Generic.Dictionary<string, object> CaptureVisualStyle(dynamic original)
        {
            // The defaults describe a black "fallback" fill with no stroke. The outline_type and
            // fill_type keys appear only when reading them succeeds.
            System.Collections.Generic.Dictionary<string, object> style = new System.Collections.Generic.Dictionary<string, object> {
                { "fill", "#000000" },
                { "fill_mode", "fallback" },
                { "stroke", "none" },
                { "stroke_width_mm", 0.0 },
                { "outline_present", false }
            };

            try
            {
                dynamic outline = original.Outline;
                int outlineType = Convert.ToInt32(outline.Type, CultureInfo.InvariantCulture);
                style["outline_type"] = outlineType;
                // An outline type of 0 is treated as no outline, so the stroke defaults stay.
                if (outlineType != 0)
                {
                    style["outline_present"] = true;
                    style["stroke"] = ValreVoBridgeHost.CorelColorToHex(outline.Color);
                    // The width is taken as points and converted to millimetres, so 1 point gives
                    // 25.4/72 ≈ 0.353 mm. The 0.001 floor keeps a present outline from reporting
                    // zero width.
                    style["stroke_width_mm"] = Math.Max(0.001, Convert.ToDouble(outline.Width, CultureInfo.InvariantCulture) * 25.4 / 72.0);
                    try { style["outline_color_type"] = Convert.ToInt32(outline.Color.Type, CultureInfo.InvariantCulture); } catch { }
                    try { style["outline_color_name"] = Convert.ToString(outline.Color.Name, CultureInfo.InvariantCulture); } catch { }
                }
            }
            catch { }

            try
            {
                dynamic fill = original.Fill;
                int fillType = Convert.ToInt32(fill.Type, CultureInfo.InvariantCulture);
                style["fill_type"] = fillType;
                // Type 0 maps to no fill and type 1 to a uniform color. Any other type becomes
                // black with mode "complex-fallback".
                if (fillType == 0)
                {
                    style["fill"] = "none";
                    style["fill_mode"] = "none";
                }
                else if (fillType == 1)
                {
                    style["fill"] = ValreVoBridgeHost.CorelColorToHex(fill.UniformColor);
                    style["fill_mode"] = "uniform";
                }
                else
                {
                    // Gradient/pattern/texture fills are not exactly representable;
                    // mark them explicitly as a fallback fill.
                    style["fill"] = "#000000";
                    style["fill_mode"] = "complex-fallback";
                }
            }
            catch { }

            return style;
        }

        private static string CorelColorToHex(dynamic color)
        {
            try
            {
                dynamic rgb = color.GetCopy();
                rgb.ConvertToRGB();
                // Each channel becomes two uppercase hex digits, so red 255, green 128 and blue 0
                // give "#FF8000". Any failure in this block returns black.
                return "#" + Convert.ToInt32(rgb.RGBRed, CultureInfo.InvariantCulture).ToString("X2", CultureInfo.InvariantCulture)
                    + Convert.ToInt32(rgb.RGBGreen, CultureInfo.InvariantCulture).ToString("X2", CultureInfo.InvariantCulture)
                    + Convert.ToInt32(rgb.RGBBlue, CultureInfo.InvariantCulture).ToString("X2", CultureInfo.InvariantCulture);
            }
            catch
            {
                return "#000000";
            }
        }
    }
}
