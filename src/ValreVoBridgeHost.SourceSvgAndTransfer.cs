/*
 * Builds an SVG drawing from object dictionaries measured in millimetres, and runs a file-based
 * exchange through the bridge directory in both directions. Outgoing selections go to a single
 * pending.json slot, written through a temp file and a move. When that slot is still occupied,
 * they wait in an in-memory queue. Incoming requests are claimed by renaming transfer_pending.json
 * to transfer_processing.json, then validated, imported and answered with a result. A 500 ms
 * DispatcherTimer drives both the queue drain and the transfer poll on the dispatcher that created
 * it. Process-identity helpers decide whether a pending transfer is addressed to this process.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Makes two passes over the objects: the first finds the union bounding box, and the
        /// second emits one path per object, shifted so the box starts at a 5 mm margin. Each entry
        /// must carry design_transform, bounds_mm, id, source_index and subpaths, or the indexers
        /// throw. Example: one object centred at (100,50) sized 20x10 gives a box of 90..110 by
        /// 45..55, content 20x10, canvas 30x20, and a local centre of (15,10).
        /// </summary>
        private static string BuildSourceSvg(List<Dictionary<string, object>> objects)
        {
            // Infinite starting values let the first object define the box without a special case.
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (var entry in objects)
            {
                var transform = (Dictionary<string, object>)entry["design_transform"];
                var bounds = (Dictionary<string, object>)entry["bounds_mm"];
                double cx = ToDouble(transform["x_mm"]);
                double cy = ToDouble(transform["y_mm"]);
                double w = ToDouble(bounds["width"]);
                double h = ToDouble(bounds["height"]);
                // x_mm and y_mm are treated as the object's centre, so half the width and height
                // reach either side.
                minX = Math.Min(minX, cx - w / 2.0);
                minY = Math.Min(minY, cy - h / 2.0);
                maxX = Math.Max(maxX, cx + w / 2.0);
                maxY = Math.Max(maxY, cy + h / 2.0);
            }
            // With an empty list, maxX - minX is negative infinity, and Math.Max clamps it to 0,
            // giving a 10x10 canvas with no paths.
            double contentW = Math.Max(0, maxX - minX);
            double contentH = Math.Max(0, maxY - minY);
            // Adds 5 mm of padding on each side, so the canvas is never smaller than 10x10.
            double svgW = Math.Max(10.0, contentW + 10.0);
            double svgH = Math.Max(10.0, contentH + 10.0);
            var svg = new System.Text.StringBuilder();
            // The viewBox and the mm width/height use the same numbers, so one user unit equals
            // one millimetre; the data attributes keep the unpadded content size.
            svg.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" viewBox=\"0 0 ")
               .Append(FormatNumber(svgW)).Append(" ").Append(FormatNumber(svgH)).Append("\" width=\"")
               .Append(FormatNumber(svgW)).Append("mm\" height=\"").Append(FormatNumber(svgH)).Append("mm\" ")
               .Append("data-orange-corel-content-width-mm=\"").Append(FormatNumber(contentW)).Append("\" ")
               .Append("data-orange-corel-content-height-mm=\"").Append(FormatNumber(contentH)).Append("\">");
            foreach (var entry in objects)
            {
                string corelId = Convert.ToString(entry["id"], CultureInfo.InvariantCulture);
                var transform = (Dictionary<string, object>)entry["design_transform"];
                double x = ToDouble(transform["x_mm"]);
                double y = ToDouble(transform["y_mm"]);
                // Moves the centre into canvas space: subtracting the box minimum puts the content
                // at zero, and the 5 mm margin from the canvas size is added back.
                double localX = x - minX + 5.0;
                double localY = y - minY + 5.0;
                // Writes the computed canvas centre back into the caller's dictionary, so this
                // method changes its input as well as returning the SVG.
                entry["svg_center_mm"] = new Dictionary<string, object> { { "x", localX }, { "y", localY } };
                // Missing or non-dictionary visual_style falls back to a black fill, no outline,
                // zero width and fill mode "fallback".
                var visual = entry.ContainsKey("visual_style") ? entry["visual_style"] as Dictionary<string, object> : null;
                string fill = visual != null && visual.ContainsKey("fill") ? Convert.ToString(visual["fill"], CultureInfo.InvariantCulture) : "#000000";
                string stroke = visual != null && visual.ContainsKey("stroke") ? Convert.ToString(visual["stroke"], CultureInfo.InvariantCulture) : "none";
                double strokeWidthMm = visual != null && visual.ContainsKey("stroke_width_mm") ? ToDouble(visual["stroke_width_mm"]) : 0.0;
                string fillMode = visual != null && visual.ContainsKey("fill_mode") ? Convert.ToString(visual["fill_mode"], CultureInfo.InvariantCulture) : "fallback";
                // Keep every drawable object in its original source geometry; the outline is only recorded as data.
                svg.Append("<path data-sign-corel-id=\"").Append(EscapeXml(corelId)).Append("\" ")
                   .Append("data-orange-corel-group=\"").Append(EscapeXml(entry.ContainsKey("source_group") ? Convert.ToString(entry["source_group"], CultureInfo.InvariantCulture) : "")).Append("\" ")
                   .Append("data-sign-corel-index=\"").Append(Convert.ToString(entry["source_index"], CultureInfo.InvariantCulture)).Append("\" transform=\"translate(")
                   .Append(FormatNumber(localX)).Append(" ").Append(FormatNumber(localY)).Append(")\" ")
                   .Append("fill=\"").Append(EscapeXml(fill)).Append("\" stroke=\"none\" ")
                   .Append("data-orange-corel-outline=\"").Append(EscapeXml(stroke)).Append("\" ")
                   .Append("data-orange-corel-outline-width-mm=\"").Append(FormatNumber(Math.Max(0.0, strokeWidthMm))).Append("\" ")
                   .Append("data-orange-corel-fill=\"").Append(EscapeXml(fill)).Append("\" ")
                   .Append("data-orange-corel-fill-mode=\"").Append(EscapeXml(fillMode)).Append("\" ")
                   .Append("fill-rule=\"evenodd\" d=\"");
                // The path is placed with translate(localX localY), so its segment coordinates are
                // drawn relative to the object centre. Missing or mistyped subpaths leave the d
                // attribute empty.
                var subpaths = entry["subpaths"] as List<Dictionary<string, object>>;
                if (subpaths != null)
                {
                    foreach (var subpath in subpaths)
                    {
                        var segments = subpath["segments"] as List<Dictionary<string, object>>;
                        // Skipping empty subpaths is required because the move command below reads
                        // segments[0].
                        if (segments == null || segments.Count == 0) continue;
                        // Only the first segment's p0 is read; each later segment starts wherever
                        // the previous one ended, and its own p0 is ignored.
                        var first = segments[0]["p0"] as object[];
                        svg.Append("M ").Append(FormatNumber(ToDouble(first[0]))).Append(" ").Append(FormatNumber(ToDouble(first[1]))).Append(" ");
                        foreach (var segment in segments)
                        {
                            string type = Convert.ToString(segment["type"], CultureInfo.InvariantCulture);
                            var p1 = segment["p1"] as object[];
                            // Any type other than "cubic" is written as a straight line to p1.
                            if (type == "cubic")
                            {
                                var c1 = segment["c1"] as object[];
                                var c2 = segment["c2"] as object[];
                                svg.Append("C ")
                                   .Append(FormatNumber(ToDouble(c1[0]))).Append(" ").Append(FormatNumber(ToDouble(c1[1]))).Append(" ")
                                   .Append(FormatNumber(ToDouble(c2[0]))).Append(" ").Append(FormatNumber(ToDouble(c2[1]))).Append(" ")
                                   .Append(FormatNumber(ToDouble(p1[0]))).Append(" ").Append(FormatNumber(ToDouble(p1[1]))).Append(" ");
                            }
                            else svg.Append("L ").Append(FormatNumber(ToDouble(p1[0]))).Append(" ").Append(FormatNumber(ToDouble(p1[1]))).Append(" ");
                        }
                        // A subpath without a "closed" key is left open.
                        bool closed = subpath.ContainsKey("closed") && Convert.ToBoolean(subpath["closed"], CultureInfo.InvariantCulture);
                        if (closed) svg.Append("Z ");
                    }
                }
                svg.Append("\"/>");
            }
            svg.Append("</svg>");
            return svg.ToString();
        }

        /// <summary>
        /// pending.json is a single slot. If it still exists, the previous selection has not been
        /// taken, so this one is queued in memory for TryPublishQueuedSelection. The check looks
        /// only at the file, not at the queue length.
        /// </summary>
        private void PublishPending(string json)
        {
            string dir = BridgeDir(); Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "pending.json");
            if (File.Exists(path))
            {
                // Do NOT force-delete a fresh pending; queue the latest click instead.
                pendingSelectionQueue.Enqueue(json);
                // Shows the number of selections currently waiting, in the language chosen by Tr.
                sessionText.Text = Tr("Desktop link: selection у черзі · ", "Desktop link: selection queued · ") + pendingSelectionQueue.Count.ToString(CultureInfo.InvariantCulture);
                sessionText.Foreground = System.Windows.Media.Brushes.DarkOrange;
                return;
            }
            PublishPendingNow(json);
        }

        /// <summary>
        /// Writes to pending.tmp first and then moves it into place, so a reader sees either no
        /// file or a complete one. File.Move throws IOException if pending.json has appeared in the
        /// meantime.
        /// </summary>
        private void PublishPendingNow(string json)
        {
            string dir = BridgeDir(); Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "pending.json"); string tmp = Path.Combine(dir, "pending.tmp");
            // Removes a temp file left by an earlier failed write; a delete failure is ignored
            // because WriteAllText overwrites the file anyway.
            if (File.Exists(tmp)) { try { File.Delete(tmp); } catch { } }
            File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false)); File.Move(tmp, path);
        }

        /// <summary>
        /// Drains at most one queued selection per call, and only while the pending.json slot is
        /// empty.
        /// </summary>
        private void TryPublishQueuedSelection()
        {
            if (pendingSelectionQueue.Count <= 0) return;
            string dir = BridgeDir();
            string path = Path.Combine(dir, "pending.json");
            if (File.Exists(path)) return;
            // Peeks rather than dequeues, so a failed write leaves the selection at the head of
            // the queue.
            string json = pendingSelectionQueue.Peek();
            try { PublishPendingNow(json); }
            catch { return; } // Keep the selection queued; retry on the next tick.
            pendingSelectionQueue.Dequeue();
            sessionText.Text = pendingSelectionQueue.Count > 0
                ? Tr("Desktop link: наступний selection відправлено · у черзі ", "Desktop link: next selection sent · queued ") + pendingSelectionQueue.Count.ToString(CultureInfo.InvariantCulture)
                : Tr("Desktop link: наступний selection відправлено", "Desktop link: next selection sent");
            sessionText.Foreground = System.Windows.Media.Brushes.DarkOrange;
        }

        private void StartBridgeTimer()
        {
            // Every 500 ms the timer retries the queue and polls for incoming transfers; both run
            // on the dispatcher, so they never overlap each other.
            bridgeTimer = new DispatcherTimer(); bridgeTimer.Interval = TimeSpan.FromMilliseconds(500);
            // The queued selection is published before transfers are checked on each tick.
            bridgeTimer.Tick += delegate { TryPublishQueuedSelection(); TryConsumeTransfer(); }; bridgeTimer.Start();
        }

        /// <summary>
        /// Returns 0 on failure; TransferTargetsCurrentProcess only compares positive target ids,
        /// so 0 can never match a target.
        /// </summary>
        private static int SafeCurrentProcessId()
        {
            try { return System.Diagnostics.Process.GetCurrentProcess().Id; }
            catch { return 0; }
        }

        /// <summary>
        /// Returns an empty string when the module path can't be read, for example when MainModule
        /// throws. The Process object is disposed either way.
        /// </summary>
        private static string SafeCurrentProcessPath()
        {
            try
            {
                using (var process = System.Diagnostics.Process.GetCurrentProcess())
                {
                    if (process.MainModule != null && !string.IsNullOrWhiteSpace(process.MainModule.FileName))
                        return process.MainModule.FileName;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// An 8-byte pointer size means the process is running as 64-bit.
        /// </summary>
        private static string SafeCurrentProcessBitness()
        {
            return IntPtr.Size == 8 ? "x64" : "x86";
        }

        /// <summary>
        /// Decides routing in a fixed order: adapter name, then process id, then executable path,
        /// and finally accepting requests that carry no receiver identity. An IOException returns
        /// false so the check is retried while the sender may still be writing. Any other failure
        /// returns true so the consumer claims the file and reports the error.
        /// </summary>
        private static bool TransferTargetsCurrentProcess(string pendingPath)
        {
            try
            {
                if (!File.Exists(pendingPath)) return false;
                string raw = File.ReadAllText(pendingPath, System.Text.Encoding.UTF8);
                var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                var obj = serializer.DeserializeObject(raw) as Dictionary<string, object>;
                // JSON that parses but is not an object is let through, so the consumer can reject
                // it with a result message.
                if (obj == null) return true; // real parse error is handled later with its result message
                object v;
                string targetAdapter = obj.TryGetValue("target_adapter", out v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
                // An empty adapter name is accepted; any other name that is not "modern-addon"
                // (case-insensitive) belongs to another receiver.
                if (!string.IsNullOrWhiteSpace(targetAdapter) && !string.Equals(targetAdapter, "modern-addon", StringComparison.OrdinalIgnoreCase))
                    return false;
                int targetPid = 0;
                if (obj.TryGetValue("target_process_id", out v) && v != null)
                {
                    try { targetPid = Convert.ToInt32(v, CultureInfo.InvariantCulture); }
                    catch { targetPid = 0; }
                }
                // A positive process id decides the match on its own, and target_process_path is
                // not consulted.
                if (targetPid > 0)
                    return targetPid == SafeCurrentProcessId();
                string targetPath = obj.TryGetValue("target_process_path", out v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
                if (!string.IsNullOrWhiteSpace(targetPath))
                {
                    string currentPath = SafeCurrentProcessPath();
                    // If this process cannot read its own path, it cannot prove a match, so it
                    // declines the transfer.
                    if (string.IsNullOrWhiteSpace(currentPath)) return false;
                    try {
                        // Normalises both paths before comparing; if GetFullPath throws, the
                        // trimmed raw strings are compared instead.
                        targetPath = Path.GetFullPath(targetPath.Trim());
                        currentPath = Path.GetFullPath(currentPath.Trim());
                    } catch { targetPath = targetPath.Trim(); currentPath = currentPath.Trim(); }
                    return string.Equals(currentPath, targetPath, StringComparison.OrdinalIgnoreCase);
                }
                // Legacy pending from an old sender has no receiver identity.
                return true;
            }
            catch (IOException)
            {
                // The sender may still be writing. Retry on the next tick.
                return false;
            }
            catch
            {
                // A malformed target marker is accepted; the real parser will write the error.
                return true;
            }
        }

        /// <summary>
        /// Claims a transfer by renaming it, then validates the protocol, age, SVG content and
        /// source audit before importing. It writes a result file on both success and failure. The
        /// processing file is always deleted afterwards, so each request is tried only once.
        /// </summary>
        private void TryConsumeTransfer()
        {
            // Runs on every tick, even when no transfer is pending.
            ReloadLanguage(false);
            string dir = BridgeDir();
            string pendingPath = Path.Combine(dir, "transfer_pending.json");
            string processingPath = Path.Combine(dir, "transfer_processing.json");

            // Do NOT touch destination-specific pending files addressed to another Corel process.
            if (!File.Exists(pendingPath)) return;
            if (!TransferTargetsCurrentProcess(pendingPath)) return;
            // The route match is logged before the claim, so it also appears for attempts that
            // fail to claim.
            AppendTransferAudit("ROUTE MATCH pid=" + SafeCurrentProcessId().ToString(CultureInfo.InvariantCulture) +
                                " bitness=" + SafeCurrentProcessBitness() +
                                " path=" + SafeCurrentProcessPath());

            try
            {
                // A processing file younger than 60 seconds means a claim is in progress, so this
                // call backs off. An older one is deleted as abandoned before the rename.
                if (File.Exists(processingPath))
                {
                    DateTime existingUtc;
                    try { existingUtc = File.GetLastWriteTimeUtc(processingPath); } catch { return; }
                    if ((DateTime.UtcNow - existingUtc).TotalSeconds > 60) File.Delete(processingPath);
                    else return;
                }
                // The rename is the claim: if another consumer moved the file first, Move throws
                // and this call returns without doing anything.
                File.Move(pendingPath, processingPath);
            }
            catch { return; }

            Dictionary<string, object> request = null;
            string id = "";
            // This default result protocol is used when the request fails before its protocol can
            // be read.
            string protocol = "valrevo-transfer-result/0.6";
            try
            {
                string raw = File.ReadAllText(processingPath, System.Text.Encoding.UTF8);
                var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                request = serializer.DeserializeObject(raw) as Dictionary<string, object>;
                if (request == null) throw new InvalidDataException("Invalid ValreVo transfer JSON.");
                string requestProtocol = request.ContainsKey("protocol") ? Convert.ToString(request["protocol"], CultureInfo.InvariantCulture) : "";
                // Only protocols 0.6 and 0.7 are accepted, and the result protocol mirrors the
                // request's version.
                if (requestProtocol != "valrevo-transfer/0.6" && requestProtocol != "valrevo-transfer/0.7")
                    throw new InvalidDataException("Unexpected transfer protocol: " + requestProtocol);
                protocol = requestProtocol == "valrevo-transfer/0.7" ? "valrevo-transfer-result/0.7" : "valrevo-transfer-result/0.6";
                id = request.ContainsKey("transfer_id") ? Convert.ToString(request["transfer_id"], CultureInfo.InvariantCulture) : "";
                // An absent destination defaults to "active".
                string destination = request.ContainsKey("destination") ? Convert.ToString(request["destination"], CultureInfo.InvariantCulture) : "active";
                if (request.ContainsKey("requested_at_utc"))
                {
                    string requestedAt = Convert.ToString(request["requested_at_utc"], CultureInfo.InvariantCulture);
                    DateTimeOffset requested;
                    // A timestamp without an offset is treated as UTC.
                    if (!DateTimeOffset.TryParse(requestedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out requested))
                        throw new InvalidDataException("Invalid transfer timestamp.");
                    // Example: a request sent 31 s ago is rejected (31 > 30). One dated 4 minutes
                    // ahead (-240) passes, and one dated 6 minutes ahead (-360) is rejected. A
                    // request with no timestamp skips this check.
                    double ageSeconds = (DateTimeOffset.UtcNow - requested).TotalSeconds;
                    // Reject old leftovers and obviously future-dated requests. These transfers are
                    // immediate UI actions, not resumable queue jobs.
                    if (ageSeconds > 30.0 || ageSeconds < -300.0)
                        throw new InvalidDataException("Stale ValreVo transfer expired. Re-send it from ValreVo.");
                }
                AppendTransferAudit("CLAIM " + id + " destination=" + destination);
                string svg = request.ContainsKey("svg_xml") ? Convert.ToString(request["svg_xml"], CultureInfo.InvariantCulture) : "";
                // The payload must contain "<svg" somewhere, in any letter case; an empty or
                // whitespace string fails too.
                if (string.IsNullOrWhiteSpace(svg) || svg.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) < 0)
                    throw new InvalidDataException("Transfer contains no SVG.");
                // Import is refused unless the request's source audit reads as OK.
                bool sourceAuditOk = ReadSourceAuditOk(request);
                if (!sourceAuditOk) throw new InvalidDataException("ValreVo SOURCE AUDIT is not OK. Import blocked.");

                TransferImportResult import = ImportTransferSvg(svg, destination, request);
                // The success result copies the unlock diagnostics, or null when the import
                // returned none. String error fields default to "" so the JSON always carries
                // them.
                WriteTransferResult(new Dictionary<string, object> {
                    {"protocol", protocol},
                    {"transferId", id}, {"ok", true}, {"message", Tr("Імпорт ORIGINAL SOURCE geometry завершено.", "ORIGINAL SOURCE geometry import completed.")},
                    {"destination", destination}, {"documentName", import.DocumentName}, {"importedCount", import.ImportedCount}, {"unlockDiagnostic", import.Unlock == null ? null : new Dictionary<string, object> {
                        {"topLevelCount", import.Unlock.TopLevelCount}, {"topLevelLockedBefore", import.Unlock.TopLevelLockedBefore}, {"recursiveCount", import.Unlock.RecursiveCount}, {"lockedBefore", import.Unlock.LockedBefore}, {"lockedAfterRangeUnlock", import.Unlock.LockedAfterRangeUnlock}, {"lockedFinal", import.Unlock.LockedFinal}, {"treeVisited", import.Unlock.TreeVisited}, {"treeLockedBefore", import.Unlock.TreeLockedBefore}, {"treeLockedAfter", import.Unlock.TreeLockedAfter}, {"treeSetErrors", import.Unlock.TreeSetErrors}, {"treeChildErrors", import.Unlock.TreeChildErrors}, {"outerUngroupTried", import.Unlock.OuterUngroupTried}, {"outerUngroupOk", import.Unlock.OuterUngroupOk}, {"outerUngroupError", import.Unlock.OuterUngroupError ?? ""}, {"svgHelpersRemoved", import.Unlock.SvgHelpersRemoved}, {"findAllError", import.Unlock.FindAllError ?? ""}, {"rangeUnlockError", import.Unlock.RangeUnlockError ?? ""}, {"topUnlockError", import.Unlock.TopUnlockError ?? ""}, {"outerError", import.Unlock.OuterError ?? ""}, {"hairlineApplied", import.Unlock.HairlineApplied}
                    }}, {"sourceAuditOk", true}, {"precisionTargetMm", 0.05},
                    {"receiverProcessId", SafeCurrentProcessId()}, {"receiverProcessPath", SafeCurrentProcessPath()}, {"receiverBitness", SafeCurrentProcessBitness()},
                    {"receiverCorelVersion", SafeCorelVersion()}
                });
                PresentImportedResult(true);
                // Corel is brought to the foreground twice, at 250 ms and at 750 ms.
                ScheduleCorelForegroundRetry(250); ScheduleCorelForegroundRetry(750);
                AppendTransferAudit("RESULT " + id + " OK imported=" + import.ImportedCount.ToString(CultureInfo.InvariantCulture) + " doc=" + import.DocumentName);
                // The status line shows the document name and imported count. When diagnostics
                // exist, it also shows the tree-unlock counts and the outer-ungroup outcome, if
                // one was attempted.
                sessionText.Text = Tr("Corel output: імпортовано · ", "Corel output: imported · ") + import.DocumentName + " · " + import.ImportedCount.ToString(CultureInfo.InvariantCulture) + " " + Tr("об'єктів", "objects") + (import.Unlock == null ? "" : " · tree unlock " + import.Unlock.TreeLockedBefore.ToString(CultureInfo.InvariantCulture) + "→" + import.Unlock.TreeLockedAfter.ToString(CultureInfo.InvariantCulture) + " / " + import.Unlock.TreeVisited.ToString(CultureInfo.InvariantCulture) + (import.Unlock.OuterUngroupTried > 0 ? " · outer ungroup " + (import.Unlock.OuterUngroupOk > 0 ? "OK" : "FAIL") : ""));
                sessionText.Foreground = System.Windows.Media.Brushes.SeaGreen;
            }
            catch (Exception ex)
            {
                // id stays empty when the failure came before transfer_id was read. sourceAuditOk
                // is only re-evaluated if the request parsed into a dictionary.
                AppendTransferAudit("RESULT " + id + " FAIL " + ex.Message);
                WriteTransferResult(new Dictionary<string, object> {
                    {"protocol", protocol},
                    {"transferId", id}, {"ok", false}, {"message", ex.Message}, {"sourceAuditOk", request != null && ReadSourceAuditOk(request)},
                    {"receiverProcessId", SafeCurrentProcessId()}, {"receiverProcessPath", SafeCurrentProcessPath()}, {"receiverBitness", SafeCurrentProcessBitness()},
                    {"receiverCorelVersion", SafeCorelVersion()}
                });
                // The raw exception message is shown to the user directly, without Tr.
                sessionText.Text = "IMPORT ERROR: " + ex.Message;
                sessionText.Foreground = System.Windows.Media.Brushes.IndianRed;
            }
            finally { try { File.Delete(processingPath); } catch { } }
        }
        /// <summary>
        /// Returns 0 for a null range and -1 when Count can't be read or converted, so callers can
        /// tell an absent range from an unreadable one.
        /// </summary>
        private static int SafeRangeCount(dynamic range)
        {
            if (range == null) return 0;
            try { return Convert.ToInt32(range.Count, CultureInfo.InvariantCulture); } catch { return -1; }
        }

    }
}
