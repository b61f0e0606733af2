using System;
using System.Threading;
using System.Windows.Forms;

namespace GALVITEC.Controls
{
    /// <summary>
    /// Thread-safe access to controls, tool strip items and progress bars: each call runs on the
    /// thread that owns the control's handle and returns when it has finished there.
    /// </summary>
    internal static class ControlExtensions
    {
        public static void SafeSetText(this Control control, string text)
        {
            Run(control, () => control.Text = text);
        }

        public static string SafeGetText(this Control control)
        {
            var text = string.Empty;
            Run(control, () => text = control.Text);
            return text;
        }

        public static void SafeSetEnabled(this Control control, bool enabled)
        {
            Run(control, () => control.Enabled = enabled);
        }

        public static void SafeSetVisible(this Control control, bool visible)
        {
            Run(control, () => control.Visible = visible);
        }

        public static void SafeSetPosition(this Control control, int top, int left)
        {
            Run(control, () =>
                             {
                                 control.Top = top;
                                 control.Left = left;
                             });
        }

        public static void SafeSetText(this ToolStripItem item, string text)
        {
            Run(Owner(item), () => item.Text = text);
        }

        public static void SafeSetEnabled(this ToolStripItem item, bool enabled)
        {
            Run(Owner(item), () => item.Enabled = enabled);
        }

        public static void SafeSetVisible(this ToolStripItem item, bool visible)
        {
            Run(Owner(item), () => item.Visible = visible);
        }

        /// <summary>
        /// Sets the range, position, step and style of the bar in one call. The range is set before
        /// the value, so a value outside the old range is accepted.
        /// </summary>
        public static void Setup(this ProgressBar bar, int min, int value, int max, int step, ProgressBarStyle style)
        {
            Run(bar, () =>
                         {
                             bar.Style = style;
                             bar.Minimum = min;
                             bar.Maximum = max;
                             bar.Value = value;
                             bar.Step = step;
                         });
        }

        /// <summary>
        /// Advances the bar by count steps; the value stops at Maximum.
        /// </summary>
        public static void PerformStep(this ProgressBar bar, int count)
        {
            Run(bar, () => bar.Value = Math.Min(bar.Maximum, bar.Value + count * bar.Step));
        }

        /// <summary>
        /// The control that owns the item's window: for an item in a drop-down menu this is the
        /// menu strip the drop-down hangs from. Null when the item is on no strip.
        /// </summary>
        private static Control Owner(ToolStripItem item)
        {
            ToolStrip owner = item.Owner;
            var dropDown = owner as ToolStripDropDown;
            while (dropDown != null && dropDown.OwnerItem != null && dropDown.OwnerItem.Owner != null)
            {
                owner = dropDown.OwnerItem.Owner;
                dropDown = owner as ToolStripDropDown;
            }
            return owner;
        }

        private static void Run(Control control, MethodInvoker action)
        {
            if (control == null)
            {
                action();
                return;
            }
            if (control.IsDisposed)
            {
                return;
            }
            if (control.InvokeRequired)
            {
                var result = control.BeginInvoke(action);
                Thread.Sleep(0);
                control.EndInvoke(result);
            } else
            {
                action();
            }
        }
    }
}
