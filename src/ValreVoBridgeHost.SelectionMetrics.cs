/*
 * Measures the current CorelDRAW selection, totalling the area and outline length of every
 * selected shape in millimetres. Shapes that already expose a curve are measured directly. Others
 * are measured through a temporary duplicate converted to curves, which is always deleted
 * afterwards. Any shape that cannot be measured is tallied as skipped rather than ending the run.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        /// <summary>
        /// Throws when no document is open, when the selection is empty, or when no shape could be
        /// measured; otherwise it returns counts plus summed millimetre totals.
        /// </summary>
        private QuickMetrics CalculateSelection()
        {
            Document activeDocument = corelApp.ActiveDocument;
            if (activeDocument == null)
            {
                throw new InvalidOperationException(Tr("Немає відкритого документа.", "No Corel document is open."));
            }

            ShapeRange activeSelectionRange = corelApp.ActiveSelectionRange;
            int count = activeSelectionRange.Count;
            if (count == 0)
            {
                throw new InvalidOperationException(Tr("Спочатку виділи один або кілька об'єктів.", "Select one or more objects first."));
            }

            // Millimetres per document unit; lengths scale by it once and areas by its square,
            // e.g. with inches 25.4, so 2 square inches gives 2 × 25.4 × 25.4 = 1290.32 mm².
            double mmPerUnit = corelApp.ConvertUnits(1.0, activeDocument.Unit, cdrUnit.cdrMillimeter);
            QuickMetrics quickMetrics = new QuickMetrics
            {
                Selected = count
            };
            // ShapeRange indexing is 1-based, hence 1 through count inclusive.
            for (int i = 1; i <= count; i++)
            {
                dynamic shape = activeSelectionRange[i];
                dynamic contour = null;
                dynamic duplicate = null;
                try
                {
                    if (HasCurve(shape))
                    {
                        contour = shape;
                    }
                    else
                    {
                        // Converting a duplicate leaves the user's original shape unchanged.
                        duplicate = shape.Duplicate();
                        duplicate.ConvertToCurves();
                        if (!HasCurve(duplicate))
                        {
                            // Jumps to the catch so this shape is recorded as skipped.
                            throw new InvalidOperationException();
                        }
                        contour = duplicate;
                    }
                    dynamic curve = contour.Curve;
                    // Math.Abs keeps each contribution non-negative whatever sign the curve
                    // reports.
                    quickMetrics.AreaMM2 += Math.Abs(Convert.ToDouble(curve.Area)) * mmPerUnit * mmPerUnit;
                    quickMetrics.PerimeterMM += Math.Abs(Convert.ToDouble(curve.Length)) * mmPerUnit;
                    quickMetrics.Counted++;
                }
                catch
                {
                    // Any failure for one shape, including conversion, only marks it skipped.
                    quickMetrics.Skipped++;
                }
                finally
                {
                    // Runs on success and failure alike, and delete errors are swallowed so
                    // cleanup cannot change the outcome.
                    if (duplicate != null)
                    {
                        try
                        {
                            duplicate.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Every shape was skipped, so there is nothing meaningful to return.
            if (quickMetrics.Counted == 0)
            {
                throw new InvalidOperationException(Tr("Не вдалося отримати геометрію.", "Could not read geometry."));
            }

            return quickMetrics;
        }
    }
}
