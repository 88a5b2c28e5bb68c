/*
 * Walks a shape and its nested shapes through late binding, clearing each lock and tallying
 * visits, prior locks, failed sets, still-locked shapes and unreachable children in a shared
 * UnlockDiagnostic. Failing accesses are counted or ignored rather than ending the walk.
 */
using System;
using System.Web;
using System.Web.Script.Serialization;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;

namespace SyriRen {
    public sealed partial class ValreVoBridgeHost : UserControl {
        private static void UnlockShapeTree(dynamic shape, UnlockDiagnostic d, int depth) {
            // Recursion stops past depth 64.
            if (shape == null || d == null || depth > 64) return;
            d.TreeVisited += 1;
            bool wasLocked = false;
            try { wasLocked = Convert.ToBoolean(shape.Locked, System.Globalization.CultureInfo.InvariantCulture); if (wasLocked) d.TreeLockedBefore += 1; } catch { }
            try { shape.Locked = false; } catch { d.TreeSetErrors += 1; }
            try { shape.Unlock(); } catch { }
            // A shape counts as locked after only if both unlock attempts left the flag set.
            try { if (Convert.ToBoolean(shape.Locked, System.Globalization.CultureInfo.InvariantCulture)) d.TreeLockedAfter += 1; } catch { }
            // Unlock children too.
            try {
                dynamic shapes = shape.Shapes;
                int n = 0;
                // An unreadable Count ends the walk below this shape, with nothing counted.
                try { n = Convert.ToInt32(shapes.Count, System.Globalization.CultureInfo.InvariantCulture); } catch { return; }
                // Children are indexed from 1 through n.
                for (int i = 1; i <= n; i++) {
                    try {
                        dynamic child = shapes.Item(i);
                        UnlockShapeTree(child, d, depth + 1);
                    } catch {
                        // The indexer is tried next, and a child counts as an error only when both
                        // lookups fail.
                        try {
                            dynamic child = shapes[i];
                            UnlockShapeTree(child, d, depth + 1);
                        } catch { d.TreeChildErrors += 1; }
                    }
                }
            } catch { }
        }
    }
}
