/*
 * Applies the document's hairline width to each item of an imported selection and sums the change
 * counts that ApplyHairlineShapeTree returns.
 */
using System.Windows;
using System.Web.Script.Serialization;
using System.Windows.Threading;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : System.Windows.Controls.UserControl
    {
        private static int ApplyHairlineToImportedSelection(dynamic imported, dynamic document)
        {
            // A null selection returns zero before the document is read.
            if (imported == null)
            {
                return 0;
            }

            double hairlineWidth = GetValreVoHairlineWidth(document);
            int changed = 0;
            int count = SafeRangeCount(imported);
            // Items are read by one-based index, from 1 to count inclusive.
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    changed += ApplyHairlineShapeTree(imported.Item(i), hairlineWidth, 0);
                }
                catch
                {
                    // If Item(i) throws, the indexer is tried instead; if that also throws, the
                    // item adds nothing.
                    try { changed += ApplyHairlineShapeTree(imported[i], hairlineWidth, 0); } catch { }
                }
            }
            return changed;
        }
    }
}
