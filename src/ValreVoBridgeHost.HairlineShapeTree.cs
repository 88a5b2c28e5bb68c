/*
 * Walks a shape tree through late-bound dynamic calls, setting the outline width of each shape
 * whose outline type is nonzero and counting how many were changed. Each shape's own outline is
 * handled first, then its child Shapes collection is recursed into. Failures are swallowed at each
 * step, so one unreadable shape does not stop the walk.
 */
using System;
using System.Globalization;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        private static int ApplyHairlineShapeTree(dynamic shape, double hairlineWidth, int depth)
        {
            // The depth cap of 64 ends recursion on very deep or self-referencing trees and
            // returns 0.
            if (shape == null || depth > 64) return 0;
            int patched = 0;

            try
            {
                dynamic outline = shape.Outline;
                // Outlines whose Type converts to 0 are left unchanged and not counted.
                if (Convert.ToInt32(outline.Type, CultureInfo.InvariantCulture) != 0)
                {
                    outline.Width = hairlineWidth;
                    patched++;
                }
            }
            catch { }

            try
            {
                dynamic shapes = shape.Shapes;
                int count = Convert.ToInt32(shapes.Count, CultureInfo.InvariantCulture);
                // The collection is indexed from 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    try { patched += ApplyHairlineShapeTree(shapes.Item(i), hairlineWidth, depth + 1); }
                    catch
                    {
                        // If Item(i) throws, the child is fetched through the indexer instead.
                        try { patched += ApplyHairlineShapeTree(shapes[i], hairlineWidth, depth + 1); }
                        catch { }
                    }
                }
            }
            catch { }

            return patched;
        }
    }
}
