/*
 * ProgressBar with double-buffered painting; when NativeInterop.IsWinVista is false it sets
 * UserPaint, and OnPaint has the native bar draw itself into the buffered Graphics through
 * WM_PRINTCLIENT before base painting.
 */
using System.Windows.Forms;

namespace GALVITEC.Controls
{
    internal class DbProgressBar : ProgressBar
    {
        public DbProgressBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            if (!NativeInterop.IsWinVista)
            {
                SetStyle(ControlStyles.UserPaint, true);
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
                m.LParam = (System.IntPtr) 4;
                DefWndProc(ref m);
                e.Graphics.ReleaseHdc(m.WParam);
            }
            base.OnPaint(e);
        }
    }
}
