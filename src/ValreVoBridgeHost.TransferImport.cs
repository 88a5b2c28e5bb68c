/*
 * Imports SVG text into CorelDRAW, either into a newly created document or into the active one,
 * using Corel's file-based SVG filter. The SVG is written to a fixed file in the bridge folder and
 * imported onto the active layer. The resulting selection is then unlocked, stripped of SVG helper
 * shapes, unwrapped from a single group and given hairline outlines. Lock counts and errors from
 * these steps go into an UnlockDiagnostic, which is written out and returned with the document
 * name and the final selection count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Corel.Interop.VGCore;
using SysPath = System.IO.Path;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        private TransferImportResult ImportTransferSvg(string svg, string destination, Dictionary<string, object> transfer)
        {
            Document doc;
            // Only "new", in any letter case, creates a document; any other destination value,
            // including null, targets the active document.
            if (string.Equals(destination, "new", StringComparison.OrdinalIgnoreCase))
            {
                doc = corelApp.CreateDocument();
                if (doc == null)
                    throw new InvalidOperationException(Tr("Corel не зміг створити новий документ.", "Corel could not create a new document."));
            }
            else
            {
                doc = corelApp.ActiveDocument;
                if (doc == null)
                    throw new InvalidOperationException(Tr("Немає активного Corel-документа. Відкрий документ або вибери SEND TO NEW COREL.", "There is no active Corel document. Open one or choose SEND TO NEW COREL."));
            }

            // Match ValreVo DXF/SVG display units where the SVG root already declares mm/in.
            string units = transfer.ContainsKey("display_units") ? Convert.ToString(transfer["display_units"]) : "";
            // A missing key or a null value leaves the units as "", so the document unit stays
            // unchanged; the "in" and "mm" checks are case-sensitive, and any other non-empty
            // value throws before any file is written.
            if (units == "in")
                doc.Unit = cdrUnit.cdrInch;
            else if (units == "mm")
                doc.Unit = cdrUnit.cdrMillimeter;
            else if (units.Length != 0)
                throw new InvalidDataException("Unknown display units.");

            // Corel's SVG filter path accepts a file, so write the SVG into the bridge folder first.
            try { doc.Activate(); } catch { }
            string bridgeDir = BridgeDir();
            Directory.CreateDirectory(bridgeDir);
            // The file name is fixed, so each transfer overwrites the previous one.
            string importPath = SysPath.Combine(bridgeDir, "valrevo_last_transfer.svg");
            UnlockDiagnostic unlockResult = new UnlockDiagnostic();
            // UTF-8 is written without a byte order mark.
            File.WriteAllText(importPath, svg, new UTF8Encoding(false));
            Layer layer = doc.ActiveLayer;
            if (layer == null)
                throw new InvalidOperationException("Active Corel layer is unavailable.");

            dynamic importedRange, selectionRange, modelRange;
            int count;
            string name;
            try
            {
                layer.Import(importPath, cdrFilter.cdrSVG);
                try
                {
                    // The shapes just imported are read from the active selection right after
                    // Import.
                    importedRange = corelApp.ActiveSelectionRange;
                    if (importedRange != null && importedRange.Count > 0)
                    {
                        unlockResult.TopLevelCount = SafeRangeCount(importedRange);
                        unlockResult.TopLevelLockedBefore = CountLockedRange(importedRange);
                        // A failed top-level unlock is only recorded, so the recursive unlock of
                        // the tree still runs.
                        try { importedRange.Unlock(); } catch (Exception ex) { unlockResult.TopUnlockError = ex.Message; /* fall through to recursive scan */ }
                        UnlockImportedTree(importedRange, unlockResult);
                        unlockResult.SvgHelpersRemoved += RemoveImportedSvgHelpers(importedRange, 0);
                        UngroupSingleImportedWrapper(importedRange, unlockResult);
                        // Ungrouping can replace the selection, so helper removal runs again on
                        // the current selection as well as on the original range.
                        try { unlockResult.SvgHelpersRemoved += RemoveImportedSvgHelpers(corelApp.ActiveSelectionRange, 0); } catch { }
                        // Visible contours use the selection-wide hairline width contract.
                        try
                        {
                            selectionRange = corelApp.ActiveSelectionRange;
                            unlockResult.HairlineApplied = ApplyHairlineToImportedSelection(selectionRange, doc);
                        }
                        catch { }
                        try
                        {
                            // Count all nested shapes of the imported range and their lock state.
                            modelRange = importedRange.Shapes.FindShapes(null, cdrShapeType.cdrNoShape, true, null);
                            unlockResult.RecursiveCount = SafeRangeCount(modelRange);
                            unlockResult.LockedBefore = CountLockedRange(modelRange);
                            // Diagnostic only: the range is not unlocked again here.
                            unlockResult.LockedAfterRangeUnlock = unlockResult.LockedBefore;
                            // LockedFinal copies the tree lock count already stored in
                            // unlockResult instead of recounting modelRange.
                            unlockResult.LockedFinal = unlockResult.TreeLockedAfter;
                        }
                        catch (Exception ex)
                        {
                            unlockResult.FindAllError = ex.Message;
                            unlockResult.LockedFinal = unlockResult.TreeLockedAfter;
                        }
                    }
                }
                catch (Exception ex) { unlockResult.OuterError = ex.Message; }
                WriteUnlockDiagnostic(unlockResult);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(Tr("Corel SVG direct Import failed: ", "Corel SVG direct Import failed: ") + ex.Message, ex);
            }
            count = 0;
            try
            {
                // The count comes from the current selection after helper removal and ungrouping,
                // so it can differ from TopLevelCount; it stays 0 if the selection cannot be read.
                count = corelApp.ActiveSelectionRange.Count;
            }
            catch { }
            // Only the applied flag varies in this audit line; it is formatted with the invariant
            // culture.
            AppendTransferAudit("HAIRLINE width=762 tenth-microns / 0.0762mm via ToUnits applied=" + unlockResult.HairlineApplied.ToString(CultureInfo.InvariantCulture));
            name = SafeDocumentName(doc);
            return new TransferImportResult { DocumentName = name, ImportedCount = count, Unlock = unlockResult };
        }
    }
}
