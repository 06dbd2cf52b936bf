using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WinFwView
{
    // A ListView that paints without flicker and can tell / keep whether it shows its last row (live log).
    public class DoubleBufferedListView : ListView
    {
        public DoubleBufferedListView()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            DoubleBuffered = true;
        }

        [DllImport("user32.dll")] private static extern int SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);
        private const int WM_VSCROLL = 0x115, SB_BOTTOM = 7;

        // scrolls to the last row (EnsureVisible alone can leave a partial row at the bottom)
        public void ScrollToBottom()
        {
            if (Items.Count == 0) return;
            // SB_BOTTOM scrolls the list fully down, so the last row is shown whole. Without a
            // handle there is nothing to scroll, and the call is skipped.
            try { if (IsHandleCreated) SendMessage(Handle, WM_VSCROLL, (IntPtr)SB_BOTTOM, IntPtr.Zero); }
            catch { Items[Items.Count - 1].EnsureVisible(); }      // no user32 (not Windows)
        }

        // true when the last row is in view (or the list is empty): new rows then keep it scrolled down
        public bool IsAtBottom()
        {
            // With no rows or no window yet, the answer is true, so the first rows added keep the
            // view following new rows.
            if (Items.Count == 0 || !IsHandleCreated) return true;
            try
            {
                ListViewItem last = Items[Items.Count - 1];
                // This is true as soon as the top of the last row is above the lower edge, even if
                // the row is only partly shown.
                return last.Bounds.Top < ClientSize.Height;
            }
            catch { return true; }
        }
    }
}
