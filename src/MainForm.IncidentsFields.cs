using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WinFwView;

// MainForm members that only the incidents, reports and MainForm.ListHooks.cs pages use.
public partial class MainForm
{
    // Incidents (DORA) page
    private ListView _incView;
    private Label _incHead;
    private TextBox _incFilter;
    private bool _incLoaded;                 // the register was read once: later new ones are notified

    // Reports page
    private ComboBox _repPeriod;
    private DateTimePicker _repFrom, _repTo;
    private Button _repCreate, _repCsv, _repAi;
    private Label _repState;

    // pages by key (MainForm.ListHooks.cs)
    private readonly Dictionary<string, Control> _tab = new Dictionary<string, Control>();

    Incident SelectedIncident()
    {
        // Null when the list is not built yet or nothing is selected. Only the first selected row
        // counts, and its Tag must hold the key that Incidents.Get looks up.
        return _incView == null || _incView.SelectedItems.Count == 0 ? null : Incidents.Get((string)_incView.SelectedItems[0].Tag);
    }

    // a plain context menu that copies the text the function gives
    ContextMenu CopyMenu(Func<string> text)
    {
        // The text is fetched when Copy is clicked, not when the menu is built, so it follows the
        // current selection.
        return new ContextMenu(new[] { new MenuItem("Copy", (_, _) => {
            string t = text();
            // Clipboard.SetText throws on empty text and when another process holds the clipboard.
            // Empty text copies nothing, and clipboard errors are dropped.
            if (!string.IsNullOrEmpty(t)) try { Clipboard.SetText(t); } catch { }
        }) });
    }

    // The AI's text in a window to read and copy from; nothing is changed.
    void ShowAi(string text, string caption)
    {
        using (var f = new Form { Text = "Ask AI", ClientSize = new Size(720, 520), StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, ShowInTaskbar = false })
        {
            var head = new Label { Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 8, 8, 0), Text = caption, UseMnemonic = false };
            // CRLF is collapsed to LF first and every LF then becomes CRLF, so "a\r\nb\nc" ends
            // with two CRLF breaks. In the other order a CRLF would turn into \r\r\n. A multiline
            // TextBox does not break on a bare LF.
            var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"), BackColor = Color.White };
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 40, Width = 720 };
            var copy = new Button { Text = "Copy", Left = 8, Top = 6, Width = 90, Height = 28 };
            var close = new Button { Text = "Close", Left = 622, Top = 6, Width = 90, Height = 28, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            copy.Click += (_, _) => { try { Clipboard.SetText(box.Text); } catch { } };
            bar.Controls.AddRange(new Control[] { copy, close });
            // The Fill box is added first so it is docked last and takes only the space left
            // between the top label and the bottom bar.
            f.Controls.AddRange(new Control[] { box, bar, head });
            f.CancelButton = close;
            // Focus starts on Copy, not in the text, and Escape closes through CancelButton.
            f.ActiveControl = copy;
            f.ShowDialog(this);
        }
    }

    // The incident editor's AI wording: one answer, through the local AI tool or the AI relay.
    sealed class IncidentAi
    {
        readonly MainForm _f;
        public IncidentAi(MainForm f) { _f = f; }

        /// <summary>
        /// The context is read on the calling thread before Task.Run. Only the AI call runs on the
        /// pool.
        /// </summary>
        public Task<string> IncidentNarrativeAsync(Incident i)
        {
            string ctx = _f.IncidentText(i);
            return Task.Run(() =>
            {
                string err;
                string a = ReportBuilder.AskAi(ReportBuilder.IncidentPrompt(i, ctx), out err);
                // A null answer becomes a readable message, so the task's result is never null.
                return a ?? "AI not available: " + err;
            });
        }
    }
    IncidentAi _ai;
    /// <summary>
    /// Created on first use and then reused for the form's lifetime.
    /// </summary>
    IncidentAi Ai { get { return _ai ?? (_ai = new IncidentAi(this)); } }
}
