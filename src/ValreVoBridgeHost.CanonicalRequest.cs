/*
 * Turns the current CorelDRAW selection into a request payload and a session record. Each selected
 * shape is flattened into leaf shapes, and each leaf is given curve geometry, using a temporary
 * curve copy when it lacks one. Its subpaths are extracted in millimetres and tagged with a
 * running id, visual style and top-level group. The subpath list then feeds the SVG and the
 * request dictionary, while the session keeps the document and an id-to-shape map. The document
 * reference point is set to 9 for the capture and restored in a finally block even when extraction
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using VGCore = Corel.Interop.VGCore;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        private CapturedRequest CaptureCanonicalRequest()
        {
            var capturedItems = new List<CapturedItem>();

            VGCore.Document doc = corelApp.ActiveDocument;
            if (doc == null)
            {
                throw new InvalidOperationException(Tr("Немає відкритого документа.", "No Corel document is open."));
            }

            VGCore.ShapeRange selection = corelApp.ActiveSelectionRange;
            int selectionCount = selection.Count;
            if (selectionCount == 0)
            {
                throw new InvalidOperationException(Tr("Нічого не виділено.", "Nothing is selected."));
            }

            // The old reference point is saved before the change so the outer finally can put it
            // back.
            int oldReferencePoint = Convert.ToInt32(doc.ReferencePoint);
            ((dynamic)doc).ReferencePoint = 9;
            // This is the length of one document unit in millimetres, so coordinates are scaled by
            // it. For example, a document in inches gives 25.4.
            double mmPerUnit = corelApp.ConvertUnits(1.0, doc.Unit, VGCore.cdrUnit.cdrMillimeter);

            var objects = new List<Dictionary<string, object>>();
            try
            {
                var leaves = new List<dynamic>();
                var parentGroups = new List<string>();
                for (int index = 1; index <= selectionCount; index++)
                {
                    // Corel collections are 1-based, so the top-level labels run G1, G2, and so
                    // on. The source_group lookup reads parentGroups at the same position as
                    // leaves, so the two lists must grow in step.
                    CollectCaptureLeaves(selection[index], leaves, parentGroups, "", "G" + index.ToString(CultureInfo.InvariantCulture), 0);
                }

                int sourceIndex = 0;
                // leafIndex counts every leaf, including ones that fail, while sourceIndex counts
                // only emitted subpaths. Ids therefore stay gapless even when a leaf is skipped.
                int leafIndex = 0;
                foreach (dynamic item in leaves)
                {
                    leafIndex++;
                    dynamic conversionShape = null;
                    dynamic temporaryShape = null;
                    var temporaryWasCreated = false;
                    // A leaf that throws anywhere in this block adds no objects or items, and the
                    // loop moves on to the next leaf.
                    try
                    {
                        // Shapes that already have a curve are read directly. Other shapes are
                        // duplicated before conversion so the user's original shape is never
                        // altered.
                        if (HasCurve(item))
                        {
                            conversionShape = item;
                        }
                        else
                        {
                            temporaryShape = item.Duplicate();
                            temporaryShape.ConvertToCurves();
                            if (!HasCurve(temporaryShape))
                            {
                                throw new InvalidOperationException("ConvertToCurves produced no Curve.");
                            }
                            conversionShape = temporaryShape;
                            temporaryWasCreated = true;
                        }
                        dynamic subpaths = ExtractCanonicalSubpathObjects(
                            conversionShape,
                            mmPerUnit,
                            temporaryWasCreated,
                            leafIndex);
                        dynamic visualStyle = CaptureVisualStyle(item);
                        foreach (dynamic subpath in subpaths)
                        {
                            sourceIndex++;
                            // The id is zero-padded to four digits, so the third subpath becomes
                            // S0003. Past 9999 the id simply grows to five digits.
                            string sourceId = "S" + sourceIndex.ToString("0000", CultureInfo.InvariantCulture);
                            subpath["id"] = sourceId;
                            subpath["source_index"] = sourceIndex;
                            subpath["visual_style"] = visualStyle;
                            subpath["source_group"] = parentGroups[leafIndex - 1];
                            objects.Add(subpath);
                            // One CapturedItem is added per subpath, so a shape with several
                            // subpaths appears several times under different ids.
                            capturedItems.Add(new CapturedItem { Id = sourceId, OriginalShape = item });
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // The temporary duplicate is deleted whether extraction succeeded or
                        // threw, so no converted copies are left in the document.
                        if (temporaryShape != null)
                        {
                            try
                            {
                                temporaryShape.Delete();
                            }
                            catch
                            {
                                // ignore cleanup error
                            }
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    ((dynamic)doc).ReferencePoint = oldReferencePoint;
                }
                catch
                {
                    // ignore cleanup error
                }
            }

            // This is reached when every leaf failed or yielded no subpaths.
            if (objects.Count == 0)
            {
                throw new InvalidOperationException(Tr("Не вдалося отримати canonical geometry.", "Could not capture canonical geometry."));
            }

            string svg = BuildSourceSvg(objects);
            // The session id is a millisecond UTC timestamp plus the first 8 hex digits of a new
            // GUID, which keeps ids from the same millisecond distinct.
            string sessionId = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)
                + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string documentName = SafeDocumentName(doc);
            var requestPayload = new Dictionary<string, object>
            {
                { "protocol", Protocol },
                { "session_id", sessionId },
                { "source", "coreldraw" },
                { "document_name", documentName },
                { "source_document_name", documentName },
                { "source_name", documentName + "_selection.svg" },
                { "units", "mm" },
                { "corel_version", SafeCorelVersion() },
                { "adapter", "modern-addon" },
                { "process_id", SafeCurrentProcessId() },
                { "process_path", SafeCurrentProcessPath() },
                { "process_bitness", SafeCurrentProcessBitness() },
                { "objects", objects },
                { "source_svg", svg }
            };

            // The session keeps the live document and the id-to-shape map, which lets later
            // results be matched back to the original shapes.
            return new CapturedRequest
            {
                Request = requestPayload,
                Session = new CapturedSession
                {
                    SessionId = sessionId,
                    DocumentName = documentName,
                    SourceDocument = doc,
                    Items = capturedItems,
                    CreatedUtc = DateTime.UtcNow
                }
            };
        }
    }
}
