/*
 * Decides whether a late-bound toolbar control stands for a given command id. It compares the
 * control's Tag with the id first, then compares its caption, tooltip and description against a
 * fixed set of Ukrainian and English labels for that command, ignoring case throughout.
 */
using System;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        private bool ToolbarControlMatchesCommand(object control, string commandId)
        {
            // Properties are read through dynamic binding, so a missing member fails only at run
            // time.
            dynamic item = control;
            string tag = "";
            string caption = "";
            string toolTipText = "";
            string description = "";
            // Each read is wrapped so that a control that lacks the property or throws on access
            // leaves that text empty instead of aborting the match.
            try { tag = Convert.ToString(item.Tag, CultureInfo.InvariantCulture) ?? ""; } catch { }
            // A Tag match returns at once, before the other properties are read.
            if (string.Equals(tag, commandId, StringComparison.OrdinalIgnoreCase))
                return true;
            try { caption = Convert.ToString(item.Caption, CultureInfo.InvariantCulture) ?? ""; } catch { }
            try { toolTipText = Convert.ToString(item.ToolTipText, CultureInfo.InvariantCulture) ?? ""; } catch { }
            try { description = Convert.ToString(item.DescriptionText, CultureInfo.InvariantCulture) ?? ""; } catch { }
            string[] expected;
            if (string.Equals(commandId, CmdOpen, StringComparison.OrdinalIgnoreCase))
                expected = new[] { ToolbarName, BridgeCaption(), "Відкрити ValreVo", "Open ValreVo" };
            else if (string.Equals(commandId, CmdAdd, StringComparison.OrdinalIgnoreCase))
                expected = new[] { "ДОДАТИ", "ADD", "Додати в ValreVo", "Add to ValreVo", "Додати виділене в ValreVo", "Add selection to ValreVo" };
            else if (string.Equals(commandId, CmdArea, StringComparison.OrdinalIgnoreCase))
                expected = new[] { "ПЛОЩА", "AREA", "Площа", "Area", "Чиста площа виділення", "Net area of selection" };
            else if (string.Equals(commandId, CmdPerimeter, StringComparison.OrdinalIgnoreCase))
                expected = new[] { "ПЕРИМЕТР", "PERIMETER", "Периметр", "Perimeter", "Сумарний периметр виділення", "Total perimeter of selection" };
            else if (string.Equals(commandId, CmdCount, StringComparison.OrdinalIgnoreCase))
                expected = new[] { "КІЛЬКІСТЬ", "COUNT", "Кількість", "Count", "Кількість виділених об'єктів", "Selected object count" };
            else
                expected = new string[0];
            foreach (string value in expected)
            {
                // Any one text equal to any label is enough: with commandId equal to CmdArea, a
                // control captioned "area" returns true whatever its Tag holds.
                if (string.Equals(caption, value, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(toolTipText, value, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(description, value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
