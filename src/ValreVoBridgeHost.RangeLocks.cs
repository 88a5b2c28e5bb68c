using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using FileDialog = Microsoft.Win32.FileDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        // Counts the shapes in `range` whose Locked property reads true.
        // Per-shape failures are skipped.
        private static int CountLockedRange(dynamic range)
        {
            // A null range yields 0, the same result as a range with no locked shapes, not the -1
            // sentinel.
            if (range == null) return 0;
            try
            {
                int count = 0;
                // If enumeration throws partway through, the partial count is discarded and the
                // outer catch returns -1.
                foreach (var r in range) // IEnumerable
                {
                    // A Locked value that does not cast to bool throws here, so that shape counts
                    // as not locked.
                    try { if ((bool)r.Locked) count += 1; }
                    catch { }
                }
                return count;
            }
            catch
            {
                return -1; // sentinel: "could not enumerate", distinct from 0 locked
            }
        }

        // Unconditionally sets Locked = false on every shape in `range`,
        // without checking its current state first. Per-shape failures are
        // skipped.
        private static void ForceUnlockedProperty(dynamic range)
        {
            if (range == null) return;
            try
            {
                foreach (var r in range) // IEnumerable
                {
                    try { r.Locked = false; }
                    catch { }
                }
            }
            catch
            {
                // best-effort: any failure enumerating the range is deliberately
                // swallowed here.
            }
        }
    }
}
