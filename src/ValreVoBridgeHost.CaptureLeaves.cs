/*
 * Flattens a dynamic shape tree into its leaf shapes by depth-first recursion, filling two
 * parallel lists so the leaf at each index in leaves has its group key at the same index in
 * leafGroups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows.Controls;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        /// <summary>
        /// While groupKey is empty, the first shape whose Type is 7 switches it to rootKey, and
        /// every leaf below that shape inherits it.
        /// </summary>
        private static void CollectCaptureLeaves(dynamic shape, List<object> leaves, List<string> leafGroups, string groupKey, string rootKey, int depth)
        {
            if (shape == null)
            {
                return;
            }
            // Starting from depth 0, a shape 65 levels down throws instead of recursing further.
            if (depth > 64)
            {
                throw new InvalidOperationException("Source grouping exceeds 64 levels.");
            }
            bool isGroup = false;
            try
            {
                // A missing or non-numeric Type leaves isGroup false instead of failing.
                isGroup = Convert.ToInt32(shape.Type, CultureInfo.InvariantCulture) == 7;
            }
            catch { }
            if (isGroup && groupKey.Length == 0)
            {
                groupKey = rootKey;
            }

            List<object> groupChildren = new List<object>();
            try
            {
                if (!HasCurve(shape))
                {
                    dynamic shapes = shape.Shapes;
                    int count = Convert.ToInt32(shapes.Count, CultureInfo.InvariantCulture);
                    if (count > 0)
                    {
                        // The Shapes collection is indexed from 1, so the loop runs from 1 to
                        // count.
                        for (int i = 1; i <= count; i++)
                        {
                            groupChildren.Add(shapes[i]);
                        }
                    }
                }
            }
            catch
            {
                // A failure while reading children is rethrown only for a type-7 shape; any other
                // shape falls through and is recorded as a leaf.
                if (isGroup) { throw; }
            }

            if (groupChildren.Count > 0)
            {
                foreach (object child in groupChildren)
                {
                    CollectCaptureLeaves(child, leaves, leafGroups, groupKey, rootKey, depth + 1);
                }
                return;
            }

            // Both lists grow together here, which keeps them index-aligned.
            leaves.Add(shape);
            leafGroups.Add(groupKey);
        }
    }
}
