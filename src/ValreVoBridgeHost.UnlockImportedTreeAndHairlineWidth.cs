/*
 * Unlocks each top-level shape of an imported Corel range, tallying failures on the diagnostic,
 * and converts a fixed hairline length into the document's current units.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using VG = Corel.Interop.VGCore;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        private static void UnlockImportedTree(dynamic imported, UnlockDiagnostic d)
        {
            if (imported == null || d == null) return;
            int count = SafeRangeCount(imported);
            // A zero or negative count leaves the diagnostic untouched.
            if (count <= 0) return;
            // Corel collections are 1-based, so the loop runs from 1 through count inclusive.
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    dynamic shape = imported.Item(i);
                    UnlockShapeTree(shape, d, 0);
                }
                catch
                {
                    // Falls back to indexer access; if both fail, the shape is counted in
                    // TreeChildErrors and the loop moves on.
                    try { UnlockShapeTree(imported[i], d, 0); }
                    catch { d.TreeChildErrors++; }
                }
            }
        }

        private static double GetValreVoHairlineWidth(dynamic document)
        {
            if (document == null) throw new InvalidOperationException("Active Corel document is unavailable.");
            dynamic hairline = document.ToUnits(762, VG.cdrUnit.cdrTenthMicron);
            // Invariant culture keeps conversion of a string result independent of the machine's
            // locale.
            return Convert.ToDouble(hairline, CultureInfo.InvariantCulture);
        }
    }
}
