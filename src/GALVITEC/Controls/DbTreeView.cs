/*
 * TreeView that double-buffers painting and owner-draws node text, so a node whose Tag is a
 * NodeType value can show a styled label and value split at the first LabelSeparator. OnDrawNode
 * picks a font pair from the tag and DrawCustomNode measures, fills and draws the text; other
 * nodes use default drawing. Italic, bold and bold-italic variants of the control font are rebuilt
 * on each font change and disposed with the control. AllowSelection and AllowCollapse cancel or
 * hold back selection and collapse events, and once the handle exists native messages set double
 * buffering and the background color.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace GALVITEC.Controls
{
    internal class DbTreeView : TreeView
    {
        #region NodeType enum
        /// <summary>
        /// Stored in a node's Tag to choose its drawing; Normal and untagged nodes get default
        /// drawing.
        /// </summary>
        public enum NodeType
        {
            [Description("Normal, non-customized node.")]
            Normal,
            [Description("Bold label, italicized text.")]
            Style1,
            [Description("Bold label, plain text.")]
            Style2,
        }
        #endregion
        /// <summary>
        /// Splits node text into label and value in DrawCustomNode; only the first occurrence
        /// counts.
        /// </summary>
        public const char LabelSeparator = ':';

        /// <summary>
        /// Native tree-view message and extended-style values sent through SendMessage once the
        /// handle exists.
        /// </summary>
        private const int TV_FIRST = 0x1100;
        private const int TVM_SETBKCOLOR = (TV_FIRST + 29);
        private const int TVM_SETEXTENDEDSTYLE = (TV_FIRST + 44);
        private const int TVS_EX_DOUBLEBUFFER = 0x0004;

        public bool AllowSelection { get; set; }
        public bool AllowCollapse { get; set; }
        public bool CustomNodesAdjustClientSize { get; set; }

        public DbTreeView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            if (!NativeInterop.IsWinVista)
            {
                SetStyle(ControlStyles.UserPaint, true);
            }

            // OwnerDrawText routes each node's text drawing through OnDrawNode while the native
            // control still draws the rest.
            DrawMode = TreeViewDrawMode.OwnerDrawText;
            AllowSelection = true;
            AllowCollapse = true;
            CustomNodesAdjustClientSize = false;

            UpdateFonts();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Both messages need a window handle, so they are sent here rather than in the
            // constructor; the background color goes to the native control only when
            // NativeInterop.IsWinXP is false.
            UpdateExtendedStyles();
            if (!NativeInterop.IsWinXP)
            {
                NativeInterop.SendMessage(Handle, TVM_SETBKCOLOR, IntPtr.Zero, (System.IntPtr)ColorTranslator.ToWin32(BackColor));
            }
        }
        
        protected override void OnPaint(PaintEventArgs e)
        {
            if (GetStyle(ControlStyles.UserPaint))
            {
                var m = new Message();
                m.HWnd = Handle;
                m.Msg = 0x0318; //WM_PRINTCLIENT
                m.WParam = e.Graphics.GetHdc();
                m.LParam = (System.IntPtr)4;
                DefWndProc(ref m);
                e.Graphics.ReleaseHdc(m.WParam);
            }
            base.OnPaint(e);
        }

        protected override void OnDrawNode(DrawTreeNodeEventArgs e)
        {
            var drawn = false;
            // Only visible nodes whose Tag is exactly a NodeType, checked by type, are custom
            // drawn.
            if (e.Node.IsVisible 
                && e.Node.Tag != null 
                && e.Node.Tag.GetType() == typeof(NodeType))
            {
                switch ((NodeType)e.Node.Tag)
                {
                    case NodeType.Style1:
                        drawn = DrawCustomNode(BoldItalicFont, ItalicFont, e);
                        break;
                    case NodeType.Style2:
                        drawn = DrawCustomNode(BoldFont, Font, e);
                        break;
                }
            }
            // Anything not handled, including Normal, falls back to system drawing.
            if (!drawn)
            {
                e.DrawDefault = true;
            }
        }

        private void UpdateFonts()
        {
            // The derived fonts keep the styles already on the control font; they are rebuilt in
            // OnFontChanged, and the old ones disposed.
            ItalicFont?.Dispose();
            BoldFont?.Dispose();
            BoldItalicFont?.Dispose();
            ItalicFont = new Font(Font, Font.Style | FontStyle.Italic);
            BoldFont = new Font(Font, Font.Style | FontStyle.Bold);
            // Built from BoldFont's style, so it is bold and italic on top of any style the
            // control font already had.
            BoldItalicFont = new Font(Font, BoldFont.Style | FontStyle.Italic);
        }
        
        protected override void OnFontChanged(EventArgs e)
        {
            UpdateFonts();
            base.OnFontChanged(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ItalicFont.Dispose();
                BoldFont.Dispose();
                BoldItalicFont.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
        {
            if (AllowSelection)
            {
                base.OnBeforeSelect(e);
            } else
            {
                // Cancelling blocks the selection change; OnAfterSelect separately holds back
                // AfterSelect handlers.
                e.Cancel = true;
            }
        }

        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            if (AllowSelection)
            {
                base.OnAfterSelect(e);
            }
        }

        protected override void OnBeforeCollapse(TreeViewCancelEventArgs e)
        {
            if (!AllowCollapse)
            {
                e.Cancel = true;
            }
            // The base event still fires, so handlers see Cancel already true when collapsing is
            // not allowed.
            base.OnBeforeCollapse(e);
        }

        private Font ItalicFont { get; set; }
        private Font BoldFont { get; set; }
        private Font BoldItalicFont { get; set; }

        private bool DrawCustomNode(Font headingFont, Font dataFont, DrawTreeNodeEventArgs e)
        {
            Size labelSize = default(Size);
            Size valueSize = default(Size);
            // Example: "Port: COM3" gives index 4, so "Port:" is measured and drawn in headingFont
            // and " COM3" in dataFont just right of it; a separator at index 0, or none, puts the
            // whole text in dataFont.
            var separatorIndex = e.Node.Text.IndexOf(LabelSeparator);
            if (separatorIndex > 0)
            {
                var labelText = e.Node.Text.Substring(0, separatorIndex + 1);
                labelSize = TextRenderer.MeasureText(labelText, headingFont, e.Node.Bounds.Size, TextFormatFlags.NoPadding);
                var valueText = e.Node.Text.Substring(separatorIndex + 1);
                valueSize = TextRenderer.MeasureText(valueText, dataFont, e.Bounds.Size, TextFormatFlags.Default);
            } else
            {
                labelSize = new Size(0,0);
                valueSize = TextRenderer.MeasureText(e.Node.Text, dataFont, e.Bounds.Size, TextFormatFlags.Default);
            } 
            var height = Math.Max(labelSize.Height, valueSize.Height);
            var width = labelSize.Width + valueSize.Width;
            // The background rectangle starts one pixel left of the text bounds and is 2 pixels
            // wider and 4 taller than the measured text.
            var nodeBounds = new Rectangle(new Point(e.Bounds.Left - 1, e.Bounds.Top), new Size(width + 2, height + 4));
            // Highlight text color only when the node is selected and the tree has focus;
            // otherwise the node's own ForeColor, or the tree's when the node has none.
            Color nodeTextColor = ((e.State & TreeNodeStates.Selected) == TreeNodeStates.Selected) && e.Node.TreeView.Focused
                ? SystemColors.HighlightText
                : e.Node.ForeColor != Color.Empty
                    ? e.Node.ForeColor
                    : e.Node.TreeView.ForeColor;
            // Highlight and focus rectangle are drawn only when selection is allowed; otherwise
            // the area is filled with BackColor.
            if (((e.State & TreeNodeStates.Selected) == TreeNodeStates.Selected) 
                && e.Node.TreeView.Focused
                && AllowSelection)
            {
                e.Graphics.FillRectangle(SystemBrushes.Highlight, nodeBounds);
                var focusRect = new Rectangle(nodeBounds.X, nodeBounds.Y, nodeBounds.Width, nodeBounds.Height - 1);
                ControlPaint.DrawFocusRectangle(e.Graphics, focusRect, nodeTextColor, SystemColors.Highlight);
            }  else
            {
                using (var backgroundBrush = new SolidBrush(BackColor))
                {
                    e.Graphics.FillRectangle(backgroundBrush, nodeBounds);
                }    
            }
            if (separatorIndex > 0)
            {
                TextRenderer.DrawText(e.Graphics, e.Node.Text.Substring(0, separatorIndex + 1), headingFont,
                                      e.Node.Bounds.Location, nodeTextColor, TextFormatFlags.NoPadding);
                TextRenderer.DrawText(e.Graphics, e.Node.Text.Substring(separatorIndex + 1), dataFont,
                                      new Point(e.Bounds.Location.X + labelSize.Width, e.Bounds.Y), nodeTextColor,
                                      TextFormatFlags.Default);
            } else
            {
                TextRenderer.DrawText(e.Graphics, e.Node.Text, dataFont, e.Bounds, nodeTextColor, TextFormatFlags.Default);
            }
            if (CustomNodesAdjustClientSize)
            {
                if (nodeBounds.Right > ClientSize.Width)
                {
                    // Widens the client area to the node's right edge plus 4 pixels so a wide
                    // custom node is not cut off.
                    SetClientSizeCore(nodeBounds.Right + 4, ClientSize.Height);
                }                
            }
            // Always reports the node as drawn, so OnDrawNode does not ask for default drawing.
            return true;
        }
    
        private void UpdateExtendedStyles()
        {
            var styles = 0;
            // DoubleBuffered reflects the OptimizedDoubleBuffer style set in the constructor;
            // wParam is the mask of styles to change and lParam their new values.
            if (DoubleBuffered)
            {
                styles |= TVS_EX_DOUBLEBUFFER;
            }
            if (styles != 0)
                NativeInterop.SendMessage(Handle, TVM_SETEXTENDEDSTYLE, (IntPtr)TVS_EX_DOUBLEBUFFER, (IntPtr)styles);
        }
    }
}
