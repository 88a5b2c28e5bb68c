/*
 * Splits one shape's canonical object into a list holding one object per subpath that has
 * segments, each copying the shape's shared fields. Each entry records its leaf index, its 1-based
 * subpath position and whether the shape had more than one subpath.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SyriRen {
public sealed partial class ValreVoBridgeHost : UserControl {

private static List<Dictionary<string, object>> ExtractCanonicalSubpathObjects(dynamic shape, double toMM, bool convertedViaProxy, int leafIndex) {
  List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
  dynamic data = ExtractCanonicalObject(shape, "", 0, toMM, convertedViaProxy);
  List<Dictionary<string, object>> sourceSubpaths = data["subpaths"] as List<Dictionary<string, object>>;
  // A shape with no subpaths yields an empty list, never null.
  if (sourceSubpaths == null || sourceSubpaths.Count == 0)
    return results;
  // Counts every subpath, including empty ones, so two subpaths with one empty still mark the
  // survivor as split.
  int compoundCount = sourceSubpaths.Count;
  int subpathIndex = 0;
  foreach (Dictionary<string, object> subpath in sourceSubpaths) {
    // Incremented before the empty check, so positions count skipped subpaths too: segment counts
    // 3, 0, 2 give positions 1 and 3.
    subpathIndex += 1;
    List<Dictionary<string, object>> segments = subpath["segments"] as List<Dictionary<string, object>>;
    if (segments == null || segments.Count == 0)
      continue;
    Dictionary<string, object> item = new Dictionary<string, object>();
    item.Add("id", "");
    item.Add("source_index", 0);
    item.Add("source_geometry_mode", data["source_geometry_mode"]);
    item.Add("design_transform", data["design_transform"]);
    // These bounds belong to the whole shape, not to this single subpath.
    item.Add("bounds_mm", data["bounds_mm"]);
    item.Add("subpaths", new List<Dictionary<string, object>> { subpath });
    item.Add("corel_leaf_index", leafIndex);
    item.Add("corel_subpath_index", subpathIndex);
    item.Add("corel_split_from_compound", compoundCount > 1);
    results.Add(item);
  }
  return results;
}

}
}
