/*
 * Lets COM clients copy text to the Windows clipboard.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WinFwView {
    [ComVisible(true)]
    public class AiChatBridge {
        public void Copy(string t) {
            // Clipboard errors are swallowed, so callers never see an exception.
            try { Clipboard.SetText(t ?? ""); } catch { }
        }
    }
}
