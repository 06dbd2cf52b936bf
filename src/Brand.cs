/*
 * Supplies the tray icon and the header logo from resources packed into the running program.
 * TrayIcon pulls the first small icon out of the executable through the shell and returns a
 * managed Icon, or the caller's fallback. Logo reads an embedded PNG stream and redraws it into a
 * square bitmap of the requested size. Both swallow every exception and report failure only
 * through the fallback or null, so callers must handle those.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WinFwView
{
    /// <summary>The Quametix identity, taken from the program's own files.</summary>
    internal static class Brand
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconEx(string file, int index, IntPtr[] large, IntPtr[] small, uint count);
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr h);

        /// <summary>The small icon embedded in the executable, or the given fallback when the
        /// file cannot be read.</summary>
        public static Icon TrayIcon(Icon fallback)
        {
            try
            {
                IntPtr[] small = new IntPtr[1];
                // Only the first small icon (index 0) is requested; a zero count or a zero handle
                // means the executable has none, and the fallback is used.
                if (ExtractIconEx(Application.ExecutablePath, 0, null, small, 1) > 0 && small[0] != IntPtr.Zero)
                {
                    // The Icon made from the handle is disposed at once and a clone is returned,
                    // and the native handle is destroyed in finally whether or not cloning
                    // succeeds.
                    try { using (Icon i = Icon.FromHandle(small[0])) return (Icon)i.Clone(); }
                    finally { DestroyIcon(small[0]); }
                }
            }
            catch { }
            return fallback;
        }
        /// <summary>The embedded logo256.png, scaled for a header bar. null when the
        /// embedded resource is missing.</summary>
        public static Bitmap Logo(int size)
        {
            try
            {
                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo256.png"))
                {
                    if (src == null) return null;
                    using (Bitmap b = new Bitmap(src))
                    {
                        // The caller owns the returned bitmap; a size of zero or less makes the
                        // constructor throw, and the catch turns that into null.
                        Bitmap br = new Bitmap(size, size);
                        using (Graphics g = Graphics.FromImage(br))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            // The source is stretched to size x size with no aspect correction, so
                            // a 256x256 logo drawn at 32 shrinks by a factor of 8 on each side.
                            g.DrawImage(b, 0, 0, size, size);
                        }
                        return br;
                    }
                }
            }
            catch { return null; }
        }
    }
}
