/*
 * Deletes shapes reporting the cdrNoShape type from a CorelDRAW shape collection and its nested
 * child collections, and appends one line of unlock counters to a diagnostic text file. Both
 * methods are static and share no state. The removal walk recurses through each shape's Shapes
 * collection and returns the total number deleted. Nearly every COM call is wrapped, so one
 * failing shape is skipped rather than ending the walk, and a logging failure never reaches the
 * caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Controls;
namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        /// <summary>
        /// Returns the count of deleted shapes across this level and every nested level; depth
        /// rises by one per recursion.
        /// </summary>
        private static int RemoveImportedSvgHelpers(dynamic shapes, int depth)
        {
            // A null collection or nesting deeper than 64 levels yields 0, which bounds the
            // recursion.
            if (shapes == null || depth > 64) return 0;

            var removed = 0;

            int n = SafeRangeCount(shapes);

            // Walks from the last index down to 1, so a deletion only shifts indices already
            // visited; with 5 shapes, deleting index 3 leaves 1 and 2 where the next steps expect
            // them.
            for (var index = n; index >= 1; index--)
            {
                dynamic shape = null;

                try
                {
                    // Tries the Item method first and falls back to the indexer; if both throw,
                    // shape stays null and the index is skipped.
                    shape = shapes.Item(index);
                }
                catch
                {
                    try
                    {
                        shape = shapes[index];
                    }
                    catch
                    {
                    }
                }

                if (shape == null) continue;

                try
                {
                    int type = Convert.ToInt32(shape.Type, CultureInfo.InvariantCulture);
                    // Matching shapes are deleted and not descended into.
                    if (type == (int)Corel.Interop.VGCore.cdrShapeType.cdrNoShape)
                    {
                        try
                        {
                            // A failed unlock is ignored and the delete is still attempted.
                            shape.Locked = false;
                        }
                        catch
                        {
                        }

                        shape.Delete();
                        removed++;
                        continue;
                    }
                }
                catch
                {
                }

                try
                {
                    // Shapes without a usable child collection throw here, and that error is
                    // ignored.
                    removed += RemoveImportedSvgHelpers(shape.Shapes, depth + 1);
                }
                catch
                {
                }
            }

            return removed;
        }

        private static void WriteUnlockDiagnostic(UnlockDiagnostic d)
        {
            try
            {
                var path = Path.Combine(BridgeDir(), "valrevo_unlock_diag.txt");
                // Uses local time; null error strings print as empty, so every label still
                // appears.
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + " | top=" + d.TopLevelCount.ToString(CultureInfo.InvariantCulture)
                    + " topLockedBefore=" + d.TopLevelLockedBefore.ToString(CultureInfo.InvariantCulture)
                    + " recursive=" + d.RecursiveCount.ToString(CultureInfo.InvariantCulture)
                    + " lockedBefore=" + d.LockedBefore.ToString(CultureInfo.InvariantCulture)
                    + " afterRange=" + d.LockedAfterRangeUnlock.ToString(CultureInfo.InvariantCulture)
                    + " final=" + d.LockedFinal.ToString(CultureInfo.InvariantCulture)
                    + " treeVisited=" + d.TreeVisited.ToString(CultureInfo.InvariantCulture)
                    + " treeBefore=" + d.TreeLockedBefore.ToString(CultureInfo.InvariantCulture)
                    + " treeAfter=" + d.TreeLockedAfter.ToString(CultureInfo.InvariantCulture)
                    + " treeSetErr=" + d.TreeSetErrors.ToString(CultureInfo.InvariantCulture)
                    + " treeChildErr=" + d.TreeChildErrors.ToString(CultureInfo.InvariantCulture)
                    + " outerUngroupTried=" + d.OuterUngroupTried.ToString(CultureInfo.InvariantCulture)
                    + " outerUngroupOk=" + d.OuterUngroupOk.ToString(CultureInfo.InvariantCulture)
                    + " outerUngroupErr=" + (d.OuterUngroupError ?? "")
                    + " svgHelpersRemoved=" + d.SvgHelpersRemoved.ToString(CultureInfo.InvariantCulture)
                    + " findErr=" + (d.FindAllError ?? "")
                    + " rangeErr=" + (d.RangeUnlockError ?? "")
                    + " topErr=" + (d.TopUnlockError ?? "")
                    + " outerErr=" + (d.OuterError ?? "")
                    + " hairline=" + d.HairlineApplied.ToString(CultureInfo.InvariantCulture)
                    + Environment.NewLine;
                // Appends without a byte order mark; any I/O failure is swallowed.
                File.AppendAllText(path, line, new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
