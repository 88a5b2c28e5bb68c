/*
 * Turns a dynamically typed shape into nested dictionaries of millimetre geometry. Every position
 * read from the shape is multiplied by toMM. Node and control point coordinates are made relative
 * to the shape's own position. The shape's subpaths and segments are walked in order, and each
 * segment becomes a line or cubic record inside its subpath record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        private static Dictionary<string, object> ExtractCanonicalObject(dynamic shape, string id, int sourceIndex, double toMM, bool convertedViaProxy)
        {
            dynamic curve = shape.Curve;
            // The scaled position is the origin that is subtracted from every node and control
            // point below. It is also returned as design_transform so the absolute positions can
            // be recovered.
            double x = Convert.ToDouble(shape.PositionX) * toMM;
            double y = Convert.ToDouble(shape.PositionY) * toMM;
            // Math.Abs keeps the bounds non-negative even when the reported size is negative.
            double width = Math.Abs(Convert.ToDouble(shape.SizeWidth)) * toMM;
            double height = Math.Abs(Convert.ToDouble(shape.SizeHeight)) * toMM;
            var subpaths = new List<Dictionary<string, object>>();
            int subpathCount = Convert.ToInt32(curve.SubPaths.Count);
            // The collections are indexed from 1, so the loop runs from 1 to Count inclusive; a
            // Count of zero yields an empty list.
            for (int subPathIndex = 1; subPathIndex <= subpathCount; subPathIndex++)
            {
                dynamic subPath = curve.SubPaths[subPathIndex];
                bool closed = false;
                // If reading Closed throws, the subpath is recorded as open rather than failing
                // the whole shape.
                try
                {
                    closed = Convert.ToBoolean(subPath.Closed);
                }
                catch { }
                var segments = new List<Dictionary<string, object>>();
                dynamic corelSegments = subPath.Segments;
                int segmentCount = Convert.ToInt32(corelSegments.Count);
                for (int segmentIndex = 1; segmentIndex <= segmentCount; segmentIndex++)
                {
                    dynamic segment = corelSegments[segmentIndex];
                    // With toMM 25.4 and PositionX 10, x is 254. A node at 11 gives 279.4 − 254 =
                    // 25.4.
                    double p0x = (Convert.ToDouble(segment.StartNode.PositionX) * toMM) - x;
                    double p0y = (Convert.ToDouble(segment.StartNode.PositionY) * toMM) - y;
                    double p1x = (Convert.ToDouble(segment.EndNode.PositionX) * toMM) - x;
                    double p1y = (Convert.ToDouble(segment.EndNode.PositionY) * toMM) - y;
                    int segmentType = Convert.ToInt32(segment.Type);
                    // Only type 1 is treated as cubic; every other type becomes a line without
                    // control points.
                    var canonicalSegment = new Dictionary<string, object> { { "type", segmentType == 1 ? "cubic" : "line" }, { "p0", new object[] { p0x, p0y } } };
                    if (segmentType == 1)
                    {
                        canonicalSegment["c1"] = new object[] { (Convert.ToDouble(segment.StartingControlPointX) * toMM) - x, (Convert.ToDouble(segment.StartingControlPointY) * toMM) - y };
                        canonicalSegment["c2"] = new object[] { (Convert.ToDouble(segment.EndingControlPointX) * toMM) - x, (Convert.ToDouble(segment.EndingControlPointY) * toMM) - y };
                    }
                    canonicalSegment["p1"] = new object[] { p1x, p1y };
                    segments.Add(canonicalSegment);
                }
                // With the three-digit pad, index 7 gives SP007, while index 1000 still prints in
                // full as SP1000.
                subpaths.Add(new Dictionary<string, object>{{ "id", "SP" + subPathIndex.ToString("000", CultureInfo.InvariantCulture)}, {"closed", closed }, {"segments", segments } });
            }
            return new Dictionary<string, object> { { "id", id }, { "source_index", sourceIndex }, { "source_geometry_mode", convertedViaProxy ? "temporary_curve_proxy" : "native_curve" }, { "design_transform", new Dictionary<string, object>{ {"x_mm", x }, {"y_mm", y } } }, { "bounds_mm", new Dictionary<string, object>{ {"width", width }, {"height", height } } }, { "subpaths", subpaths } };
        }
    }
}
