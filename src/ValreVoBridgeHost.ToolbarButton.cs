/*
 * Ensures a toolbar holds one usable custom button for a command. It scans the toolbar's controls
 * through late binding, keeps the first match, and deletes or hides any others. It creates a
 * button only when none matches, then applies caption, tooltip, width, state and an optional icon.
 * Each property set is wrapped separately, so one rejected property doesn't stop the rest.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Microsoft.CSharp.RuntimeBinder;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        void EnsureToolbarButton(dynamic bar, string commandId, string caption, string tooltip, string iconFile, int width)
        {
            var controls = bar.Controls;
            dynamic existing = null;
            var matches = new System.Collections.Generic.List<object>();
            // If reading the controls fails partway, the matches found so far are still used.
            try
            {
                var count = Convert.ToInt32(controls.Count);
                // The controls collection is indexed from 1, so the loop runs from 1 to count
                // inclusive.
                for (var i = 1; i <= count; i++)
                {
                    var item = controls.Item(i);
                    if (ToolbarControlMatchesCommand(item, commandId))
                    {
                        if (existing == null) existing = item;
                        else matches.Add(item);
                    }
                }
            }
            catch { }

            for (var i = matches.Count - 1; i >= 0; i--)
            {
                dynamic item = matches[i];
                var deleted = false;
                try { item.Delete(); deleted = true; } catch { }
                // A duplicate that can't be deleted is hidden and disabled instead.
                if (deleted) continue;
                try { item.Visible = false; } catch { }
                try { item.Enabled = false; } catch { }
            }

            if (existing == null)
            {
                // This runs only when nothing matched, so repeated calls reuse the first button
                // instead of adding another.
                existing = controls.AddCustomButton(PluginCommandCategoryId, commandId, 0, false);
            }

            try { existing.Tag = commandId; } catch { }
            try { existing.Caption = caption; } catch { }
            try { existing.ToolTipText = tooltip; } catch { }
            try { existing.DescriptionText = tooltip; } catch { }
            try { existing.Width = width; } catch { }
            try { existing.Enabled = true; } catch { }
            try { existing.Visible = true; } catch { }
            // The icon is looked up in an icons folder beside this assembly; if the file is
            // missing, the button's icon is left unchanged.
            try { var iconPath = Path.Combine(Path.GetDirectoryName(typeof(ValreVoBridgeHost).Assembly.Location), "icons", iconFile); if (File.Exists(iconPath)) existing.SetIcon2(iconPath); } catch { }
        }
    }
}
