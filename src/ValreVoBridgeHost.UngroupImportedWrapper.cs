/*
 * Takes an imported collection and, when it holds exactly one shape that contains shapes of its
 * own, unlocks that shape and ungroups it, recording the attempt and any failure on the diagnostic
 * object. Every member is reached late-bound through dynamic, so each call is guarded.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Authentication;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        private static void UngroupSingleImportedWrapper(object imported, UnlockDiagnostic d)
        {
            dynamic items = imported;
            if (items == null || d == null) return;
            try
            {
                // Zero or several imported items leave everything untouched, including the
                // diagnostic.
                int n = SafeRangeCount(items);

                if (n != 1) return;

                dynamic outerShape = null;
                try
                {
                    // Index 1 is the first item; if the Item call throws, the indexer is tried,
                    // and if both fail the method returns.
                    outerShape = items.Item(1);
                }
                catch
                {
                    try
                    {
                        outerShape = items[1];
                    }
                    catch { return; }
                }

                if (outerShape == null) return;

                int innerCount = 0;
                try
                {
                    // An unreadable or zero Shapes count means the shape is not a group, so
                    // nothing is attempted.
                    innerCount = Convert.ToInt32(outerShape.Shapes.Count, CultureInfo.InvariantCulture);
                }
                catch
                {
                    return;
                }
                if (innerCount <= 0) return;

                // Set before unlocking, so an attempt is recorded even when Ungroup fails.
                d.OuterUngroupTried = 1;
                try
                {
                    // Both unlock routes are tried and their failures ignored; Ungroup runs
                    // regardless.
                    outerShape.Locked = false;
                }
                catch { }

                try
                {
                    outerShape.Unlock();
                }
                catch { }

                try
                {
                    outerShape.Ungroup();
                    d.OuterUngroupOk = 1;
                }
                catch (Exception ex)
                {
                    // On failure OuterUngroupOk stays unset and only the message is kept.
                    d.OuterUngroupError = ex.Message;
                }
            }
            catch (Exception ex2)
            {
                // Catches failures outside the inner guards, such as the item count lookup.
                d.OuterUngroupError = ex2.Message;
            }
        }
    }
}
