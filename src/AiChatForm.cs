/*
 * Shows a chat window that sends a question and optional context to an assistant, either through a
 * local runner or a relay, on a background thread, then renders the Markdown answer as HTML in an
 * embedded browser page. The constructor builds the panels and loads a fixed page. Append queues
 * HTML in _pending until DocumentCompleted, then adds each piece under the page's log div. Send
 * shows a thinking bubble whose timer also collects lookup reports from the static Activity event,
 * and it hands the answer back to the UI thread with BeginInvoke. Copy links use custom URL
 * schemes caught in Navigating, which look the text up by number in _codes or _answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace WinFwView
{
    /// <summary>Ask AI window: chat bubbles, Markdown answers, Copy buttons. The answer is Markdown in, HTML out
    /// (this tiny converter handles what the assistant actually writes: headings, lists, quotes, rules, bold/italic,
    /// `code`, ``` blocks, | tables |, links). Context and the optional "let it look up my data" checkbox
    /// are locked after the first question; new chat = ask again.</summary>
    internal sealed class AiChatForm : Form
    {
        /// <summary>
        /// Hosts the conversation page. With drop disabled, a dragged file cannot navigate the page
        /// away, and the Navigating handler screens link clicks.
        /// </summary>
        private readonly WebBrowser _web = new WebBrowser { Dock = DockStyle.Fill, IsWebBrowserContextMenuEnabled = false,
            AllowWebBrowserDrop = false, ScriptErrorsSuppressed = true };
        private readonly TextBox _input = new TextBox { Multiline = true, AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 10) };
        private readonly Button _send = new Button { Text = "Send", Width = 90, Height = 56 };
        /// <summary>
        /// Hidden here; the constructor docks and shows it inside a collapsible panel. It is
        /// editable, and its trimmed text at the first Send is what reaches the prompt builder.
        /// </summary>
        private readonly TextBox _ctx = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 8.5f), Visible = false };
        private readonly ComboBox _where = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        private readonly CheckBox _look = new CheckBox { Text = "Let the AI look up more data on this computer", AutoSize = true };
        private readonly Label _lockNote = new Label { AutoSize = true, ForeColor = Color.Gray, Font = new Font("Segoe UI", 8) };
        /// <summary>
        /// Called with whether the relay route is selected. A null result disables the lookup
        /// checkbox and sends no URL.
        /// </summary>
        private readonly Func<bool, string> _mcpUrl;       // relay-direct? -> MCP url; null = not available
        private readonly Func<string, string, bool, string> _prompt; // question, context, data-access -> prompt
        /// <summary>
        /// Plain-text transcript ("YOU: ..." / "AI: ...") for Copy conversation. While it is empty,
        /// that link does nothing.
        /// </summary>
        private readonly StringBuilder _plain = new StringBuilder();
        /// <summary>
        /// Session token filled in by the Ask calls and passed back by ref, so follow-up questions
        /// continue the same conversation. It is only overwritten when a call returns a non-null
        /// token.
        /// </summary>
        private string _session;
        /// <summary>
        /// _first stays true until an answer arrives, _busy blocks a second Send while one is
        /// pending, and _ready turns true once the page has loaded so Append can write directly.
        /// </summary>
        private bool _first = true, _busy, _ready;
        // Code blocks: copyable by clicking the "Copy" link in the block header (each block gets an id).
        private int _codeNo;
        /// <summary>
        /// Keyed by the number used in a code block's copy link and its "cp" element id.
        /// </summary>
        private readonly Dictionary<int, string> _codes = new Dictionary<int, string>();
        // Wholesale Copy: every answer as it was typed (plain text) + a simple HTML rendering for the rich copy.
        private readonly Dictionary<int, string[]> _answers = new Dictionary<int, string[]>(); // n -> {raw, html}
        /// <summary>
        /// HTML transcript used as the rich half of Copy conversation. It has no Copy links or
        /// bars.
        /// </summary>
        private readonly StringBuilder _convHtml = new StringBuilder();
        private int _answerNo;
        /// <summary>
        /// HTML appended before the page finished loading, kept in order and flushed by
        /// DocumentCompleted.
        /// </summary>
        private readonly List<string> _pending = new List<string>();
        private string _relayItem;                         // the relay option's label (null when none)
        private readonly Label _note = new Label { ForeColor = Color.Gray };
        /// <summary>
        /// Exists only while an answer is pending; OnActivity uses it to decide whether to record
        /// lookups.
        /// </summary>
        private Timer _thinkTimer;
        private DateTime _thinkStart;
        private int _thinkTick;
        private readonly List<string> _lookups = new List<string>();

        /// <summary>The clipboard's way of carrying RICH text (HTML) along with the plain text - what makes a
        /// copied answer paste WITH its lists, headings, tables and colours into Word or Mail, while anything
        /// that doesn't understand HTML still gets the plain text.</summary>
        private static bool CopyText(string text, string html = null)
        {
            // Any clipboard failure returns false, so callers can show "Copy failed" instead of
            // throwing.
            try
            {
                var data = new DataObject();
                data.SetData(DataFormats.UnicodeText, text ?? "");
                if (!string.IsNullOrEmpty(html))
                    data.SetData(DataFormats.Html, new MemoryStream(ClipHtml(html)));
                // Copies the data so it survives this process, and retries up to 10 times 100 ms
                // apart when another program holds the clipboard.
                Clipboard.SetDataObject(data, true, 10, 100);
                return true;
            }
            catch { return false; }
        }

        /// <summary>The HTML pasted targets see: the same renderer's output, minus the page's own screen
        /// chrome (the Copy links and the code blocks' bar), with the Windows clipboard preamble (the
        /// byte offsets HTML-aware apps expect).</summary>
        private static byte[] ClipHtml(string fragment)
        {
            // The non-greedy Singleline match stops at the first closing div. That works because
            // the bar holds only a label and a link, so the screen-only chrome is cut without
            // touching the answer.
            fragment = Regex.Replace(fragment, "<div class='bar'>.*?</div>", "", RegexOptions.Singleline);
            fragment = Regex.Replace(fragment, "<div class='acopy'>.*?</div>", "", RegexOptions.Singleline);
            const string htmlPrefix =
                "<html><head><meta charset='utf-8'><style>"
                + "body{font-family:'Segoe UI',Arial,sans-serif;font-size:10.5pt}"
                + "code{font-family:Consolas,monospace;background:#eef0f3}"
                + "pre{font-family:Consolas,monospace;font-size:9.5pt;background:#f3f4f6;border:1px solid #d6dbe3;"
                + "padding:6px 8px;white-space:pre-wrap}"
                + "table{border-collapse:collapse}td,th{border:1px solid #c9ced6;padding:3px 7px;text-align:left;"
                + "vertical-align:top}th{background:#eef1f5}.time{color:#888;font-size:8pt}</style></head>"
                + "<body><!--StartFragment-->";
            Encoding enc = Encoding.UTF8;
            // The header is formatted with zero offsets only to measure it. D10 pads every number
            // to ten digits, so the length stays the same once real offsets are filled in: 13 + 22
            // + 20 + 26 + 24 = 105 characters, which are also 105 bytes because the header is
            // ASCII.
            int start = string.Format("Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n",
                0, 0, 0, 0).Length;
            // Offsets are UTF-8 byte counts, not characters, so a "✓" in an answer counts as 3.
            int startFragment = start + enc.GetByteCount(htmlPrefix);
            int endFragment = startFragment + enc.GetByteCount(fragment);
            int endHtml = endFragment + enc.GetByteCount("<!--EndFragment--></body></html>");
            return enc.GetBytes(string.Format(
                "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n",
                start, endHtml, startFragment, endFragment)
                + htmlPrefix + fragment + "<!--EndFragment--></body></html>");
        }

        /// <summary>
        /// Only the options whose flag is true are offered, local first. The relay entry's label is
        /// remembered so ViaRelay can recognise it.
        /// </summary>
        public AiChatForm(string question, string context, bool local, bool relay, string relayName,
            Func<bool, string> mcpUrl, Func<string, string, bool, string> prompt)
        {
            _mcpUrl = mcpUrl;
            _prompt = prompt;
            Text = "Ask AI";
            Width = 860; Height = 720;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = true;
            MinimumSize = new Size(560, 420);
            BackColor = Color.White;

            var top = new Panel { Dock = DockStyle.Top, Height = 54, Width = 860,
                BackColor = Color.FromArgb(246, 248, 251), Padding = new Padding(10, 6, 10, 4) };
            if (local) _where.Items.Add("AI on this computer");
            if (relay) _where.Items.Add(_relayItem = relayName);
            _where.SelectedIndex = 0;
            _where.Left = 10; _where.Top = 8;
            _look.Left = 320; _look.Top = 10;
            var ctxLink = new LinkLabel { Text = "Context from Quametix ▸", AutoSize = true, Top = 11,
                Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _lockNote.Left = 10; _lockNote.Top = 36;
            top.Controls.AddRange(new Control[] { _where, _look, ctxLink, _lockNote });
            // Positioned from the panel's initial 860 width and kept at the right edge by its
            // anchor.
            ctxLink.Left = top.Width - 170;

            // The first Replace turns CRLF into LF so the second cannot produce "\r\r\n". The
            // multiline TextBox then shows every break.
            _ctx.Text = (context ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            var ctxPanel = new Panel { Dock = DockStyle.Top, Height = 190, Visible = false,
                Padding = new Padding(10, 2, 10, 6), BackColor = Color.FromArgb(246, 248, 251) };
            _ctx.Dock = DockStyle.Fill; _ctx.Visible = true;
            ctxPanel.Controls.Add(_ctx);
            ctxLink.LinkClicked += delegate {
                ctxPanel.Visible = !ctxPanel.Visible;
                ctxLink.Text = "Context from Quametix " + (ctxPanel.Visible ? "▾" : "▸");
            };

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 104, Width = 860,
                BackColor = Color.FromArgb(246, 248, 251) };
            _input.Left = 10; _input.Top = 10;
            // Sizes come from the panels' initial width, and the anchors keep the input stretched
            // on resize.
            _input.Width = bottom.Width - 120; _input.Height = 56;
            _input.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _send.Left = bottom.Width - 102; _send.Top = 10;
            _send.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            var hint = new Label { Left = 10, Top = 72, AutoSize = true, ForeColor = Color.Gray,
                Text = "Enter = send   ·   Shift+Enter = new line" };
            var copy = new LinkLabel { Text = "Copy conversation", AutoSize = true, Top = 72,
                Anchor = AnchorStyles.Top | AnchorStyles.Right };
            copy.Left = bottom.Width - 130;
            copy.LinkClicked += delegate {
                if (_plain.Length == 0) return;
                // Pastes as rich HTML where the target understands it and as plain text elsewhere.
                copy.Text = CopyText(_plain.ToString(), _convHtml.ToString()) ? "Copied ✓" : "Copy failed";
                // Each click gets its own two-second timer, which restores the label and disposes
                // itself.
                var rt = new Timer { Interval = 2000 };
                rt.Tick += delegate { rt.Stop(); rt.Dispose(); copy.Text = "Copy conversation"; };
                rt.Start();
            };
            _note.SetBounds(220, 72, 480, 30);
            _note.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            bottom.Controls.AddRange(new Control[] { _input, _send, hint, _note, copy });

            // WinForms docks the last-added controls first, so adding the Fill browser first
            // leaves it the space left between the top, context and bottom panels.
            Controls.Add(_web);
            Controls.Add(bottom);
            Controls.Add(ctxPanel);
            Controls.Add(top);

            _input.Text = question ?? "";
            // SuppressKeyPress keeps Enter from inserting a newline. Shift+Enter passes through
            // and, with AcceptsReturn, adds a line.
            _input.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; Send(); }
            };
            _send.Click += delegate { Send(); };
            _where.SelectedIndexChanged += delegate { SyncLook(); };
            // When data lookup is available at open, it starts ticked.
            SyncLook();
            if (_look.Enabled) _look.Checked = true;

            _web.ObjectForScripting = new AiChatBridge();
            _web.Navigating += delegate(object s, WebBrowserNavigatingEventArgs e) {
                // quametix-answer:NN = the Copy link on an answer (its Markdown lives in our memory, not the URL);
                // quametix-copy:NN    = the Copy link on a code block; http(s) links open in the browser
                var u = e.Url.OriginalString ?? "";
                // The answer-copy scheme. Substring skips its 16-character prefix, and Trim('/')
                // accepts a trailing slash, so "…:3/" yields 3.
                if (u.StartsWith("quametix-answer:", StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    string n = u.Substring(16);
                    int k; string[] a;
                    // An unknown number leaves the navigation cancelled and does nothing else.
                    if (int.TryParse(n.Trim('/'), out k) && _answers.TryGetValue(k, out a))
                    {
                        // Plain text is the raw Markdown with CRLF line ends; the HTML is the
                        // stored rendering.
                        bool ok = CopyText(a[0].Replace("\r\n", "\n").Replace("\n", "\r\n"), a[1]);
                        try {
                            // The "ac" + n id matches the link written in Send.
                            var link = _web.Document.GetElementById("ac" + k);
                            if (link != null) { link.InnerText = ok ? "Copied ✓" : "Copy failed";
                                var t = new Timer { Interval = 2000 };
                                t.Tick += delegate { t.Stop(); t.Dispose(); try { link.InnerText = "Copy"; } catch { } };
                                t.Start(); }
                        } catch { }
                        return;
                    }
                }
                else if (u.StartsWith("quametix-copy:", StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    // The code-copy scheme's prefix is 14 characters.
                    string n = u.Substring(14);
                    int k; string code;
                    if (int.TryParse(n.Trim('/'), out k) && _codes.TryGetValue(k, out code))
                    {
                        bool ok = CopyText(code);
                        try {
                            var link = _web.Document.GetElementById("cp" + k);
                            if (link != null) { link.InnerText = ok ? "Copied ✓" : "Copy failed";
                                var t = new Timer { Interval = 2000 };
                                t.Tick += delegate { t.Stop(); t.Dispose(); try { link.InnerText = "Copy"; } catch { } };
                                t.Start(); }
                        } catch { }
                        return;
                    }
                }
                else if (e.Url.Scheme == "http" || e.Url.Scheme == "https") { e.Cancel = true; try { Process.Start(e.Url.ToString()); } catch { } }
            };
            // Flushes queued HTML in arrival order.
            _web.DocumentCompleted += delegate {
                _ready = true;
                foreach (var p in _pending) Append(p);
                _pending.Clear();
            };
            // DocumentText loads asynchronously, which is why Append queues until
            // DocumentCompleted.
            _web.DocumentText = Page();

            // Puts the caret after any prefilled question.
            Shown += delegate { _input.Focus(); _input.SelectionStart = _input.TextLength; };
        }

        /// <summary>
        /// False when no relay option exists, because _relayItem is then null.
        /// </summary>
        private bool ViaRelay { get { return _relayItem != null && _where.Text == _relayItem; } }

        /// <summary>
        /// Recomputes the note, the checkbox and its tooltip for the selected route. A route
        /// without lookup unticks the box, but a route that has it does not tick the box again.
        /// </summary>
        private void SyncLook()
        {
            bool relay = ViaRelay;
            _note.Text = (relay ? "Sent to the Quametix AI service." : "Answered by the AI tool installed on this computer.")
                + (Privacy.Enabled ? " Names and e-mail addresses are replaced (USER-1...)." : "")
                + " The AI can only READ - it never changes anything.";
            // "Let the AI look up data" is available whenever AI access (MCP) can serve this path, and only
            // before the first question of the chat.
            string mcp = _mcpUrl(relay);
            _look.Enabled = mcp != null && _first;
            if (mcp == null) _look.Checked = false;
            MainForm.Tips.SetToolTip(_look, mcp != null
                ? "The AI may read this computer's Quametix data (log, rules, bans - read-only) while it answers."
                : relay ? "Needs AI access (MCP) on a LAN address: Help > AI access > Listen on."
                : "Needs AI access (MCP) switched on: Help > AI access.");
        }

        /// <summary>
        /// Refuses empty input and a second question while one is pending. It then shows the
        /// question and a thinking bubble, locks the controls, and asks on a worker thread.
        /// </summary>
        private void Send()
        {
            string text = _input.Text.Trim();
            if (text.Length == 0 || _busy) return;
            bool relay = ViaRelay;
            // The same URL, or null, decides the prompt's data-access flag and is passed to the
            // Ask call.
            string url = _look.Checked ? _mcpUrl(relay) : null;
            // Only the first question is wrapped with the context by _prompt. Later ones go as
            // typed and rely on the session to carry the earlier exchange.
            string prompt = Privacy.Hide(_first ? _prompt(text, _ctx.Text.Trim(), url != null) : text);
            // Escaped before Inline, so HTML typed in the question shows as text while Markdown
            // marks still render.
            Append("<div class='row me'><div class='bubble me'>" + Inline(Esc(text)).Replace("\n", "<br>") + "</div></div>"
                + (_first ? "<div class='ctxnote'>with Quametix's context" + (url != null ? " · may look up this computer's data" : "") + "</div>" : ""));
            // The "thinking" and "thinkText" ids are what the timer and RemoveThinking look up.
            // Only one exists at a time because _busy blocks a second Send.
            Append("<div class='row ai' id='thinking'><div class='bubble ai think'><span id='thinkText'>Thinking</span></div></div>");
            StartThinking();
            _plain.Append((_plain.Length > 0 ? "\r\n\r\n" : "") + "YOU: " + text + "\r\n\r\n");
            _convHtml.Append("<p><b>You:</b> " + Esc(text).Replace("\n", "<br>") + "</p>");
            _input.Clear();
            // The route and the checkbox stay disabled from here; on success _first turns false,
            // so SyncLook keeps the checkbox locked for the rest of the chat.
            _busy = true; _send.Enabled = false; _where.Enabled = false; _look.Enabled = false;
            if (_first) _lockNote.Text = (_look.Checked ? "✓ locked for this chat - new chat: Ask AI again" : "locked for this chat - new chat: Ask AI again");
            // The worker updates this local copy through ref. The field itself is written only on
            // the UI thread, after the answer.
            string sess = _session;

            // A background thread does not keep the process alive if the window closes mid-answer.
            new Thread(delegate() {
                string err, a;
                if (relay) a = AiRelayClient.Ask(prompt, url, ref sess, out err);
                else a = AiRunner.Ask(prompt, "quametix", url, 300, ref sess, out err, false);
                // Put this computer's real names back in the answer.
                if (a != null) a = Privacy.Reveal(a);
                // BeginInvoke throws once the form's handle is gone; the answer is then dropped
                // quietly.
                try {
                this.BeginInvoke((Action)delegate() {
                    _busy = false; _send.Enabled = true;
                    // A failed first question unlocks the route and the checkbox again so it can
                    // be retried.
                    if (a != null) _first = false;      // data access sent only once the AI got an answer
                    else if (_first) { _where.Enabled = true; SyncLook(); _lockNote.Text = ""; }
                    if (sess != null) _session = sess;
                    RemoveThinking();
                    if (a != null) {
                        // Rendered once and stored beside the raw text under the next answer
                        // number, for the answer's Copy link.
                        string md = Md(a);
                        int n = ++_answerNo;
                        _answers[n] = new string[] { a, md };
                    Append("<div class='row ai'><div class='bubble ai'>"
                        + "<div class='acopy'><a href='quametix-answer:" + n + "' id='ac" + n + "'>Copy</a></div>"
                        + md + "<div class='time'>" + DateTime.Now.ToString("HH:mm") + "</div></div></div>");
                        _plain.Append("AI: " + a);
                        _convHtml.Append("<p><b>AI:</b></p>" + md + "<hr>");
                    }
                    else Append("<div class='row ai'><div class='bubble err'>Could not get an answer: " + Esc(err) + "</div></div>");
                    _input.Focus();
                });
                } catch { }
            }) { IsBackground = true }.Start();
        }

        private void Append(string html)
        {
            // Also queues when the browser has no document yet.
            if (!_ready || _web.Document == null) { _pending.Add(html); return; }   // queued, shown once the page is up
            var log = _web.Document.GetElementById("log");
            // Without the log div, the HTML is dropped.
            if (log == null) return;
            var div = _web.Document.CreateElement("div");
            // Wrapping in a new div lets one call append several sibling elements, such as the
            // bubble plus the context note.
            div.InnerHtml = html;
            log.AppendChild(div);
            // Scrolls past the body's height so the view lands at the bottom.
            try { _web.Document.Window.ScrollTo(0, _web.Document.Body.ScrollRectangle.Height + 1000); }
            catch { }
        }

        private void RemoveThinking()
        {
            StopThinking();
            // Setting OuterHtml to empty removes the placeholder element itself.
            try { var d = _web.Document.GetElementById("thinking"); if (d != null) d.OuterHtml = ""; }
            catch { }
        }

        /// <summary>The MCP server reports each data call it serves (any AI window may listen); a chat that
        /// is waiting for its answer shows them.</summary>
        public static event Action<string> Activity;
        /// <summary>
        /// Copying the delegate first means a listener unsubscribing between the check and the call
        /// cannot null it, and listener exceptions never reach the reporter.
        /// </summary>
        public static void RaiseActivity(string what) { var e = Activity; if (e != null) try { e(what); } catch { } }
        /// <summary>
        /// Runs on the reporter's thread, so the list is changed only inside the UI-thread
        /// delegate, and only while a thinking timer exists. A repeat moves to the end: [a, b] plus
        /// a gives [b, a].
        /// </summary>
        private void OnActivity(string what)
        {
            Action show = delegate { if (_thinkTimer != null && !string.IsNullOrEmpty(what))
                { _lookups.Remove(what); _lookups.Add(what); } };     // each lookup appears once, at its newest place
            try { BeginInvoke(show); } catch { }
        }

        /// <summary>The small "Thinking" while the answer is pending - alive (animated dots, an elapsed
        /// count while it lasts) and honest: the latest data lookups the AI made on this computer (MCP) are shown.</summary>
        private void StartThinking()
        {
            // Stopping first avoids a second subscription and a second timer.
            StopThinking();
            _thinkStart = DateTime.UtcNow; _thinkTick = 0; _lookups.Clear();
            // Subscribed only while waiting, so lookups belong to the current answer.
            Activity += OnActivity;
            _thinkTimer = new Timer { Interval = 400 };
            _thinkTimer.Tick += delegate {
                try {
                    var d = _web.Document == null ? null : _web.Document.GetElementById("thinkText");
                    if (d == null) return;
                    _thinkTick++;
                    int secs = (int)(DateTime.UtcNow - _thinkStart).TotalSeconds;
                    // Cycles 0 to 3 dots padded to three with non-breaking spaces, so the width
                    // stays steady. Tick 5 gives one dot and two spaces.
                    string dots = new string('.', _thinkTick % 4).PadRight(3, '\u00A0');
                    // Shows at most the last four: with 6 lookups it skips 2.
                    string look = _lookups.Count > 0 ? "  ·  looked up: " + string.Join(", ", _lookups.Skip(Math.Max(0, _lookups.Count - 4)).ToArray()) : "";
                    // The elapsed seconds appear from 2 s on.
                    d.InnerText = "Thinking" + dots + (secs >= 2 ? " " + secs + " s" : "") + look;
                } catch { }
            };
            _thinkTimer.Start();
        }
        private void StopThinking()
        {
            // Unsubscribing when not subscribed is harmless, so this is safe to call repeatedly.
            Activity -= OnActivity;
            if (_thinkTimer != null)
            {
                _thinkTimer.Stop();
                _thinkTimer.Dispose();
                _thinkTimer = null;
            }
        }
        /// <summary>
        /// Unsubscribing on close keeps the static event from holding a reference to a closed
        /// window.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) { StopThinking(); base.OnFormClosed(e); }

        // ---- the page + a tiny Markdown renderer for the answers ----

        private static string Page()
        {
            // The compatibility meta tag puts the WebBrowser control in its newest document mode.
            // The log div is Append's target, and the bar and acopy class names are what ClipHtml
            // strips.
            return "<!DOCTYPE html><html><head><meta http-equiv='X-UA-Compatible' content='IE=edge'><meta charset='utf-8'><style>"
                + "body{font-family:'Segoe UI',Arial,sans-serif;font-size:13.5px;color:#1f2937;background:#fff;margin:0;padding:14px 16px 24px}"
                + ".row{margin:10px 0;overflow:hidden}.row.me{text-align:right}"
                + ".bubble{display:inline-block;text-align:left;max-width:86%;padding:10px 14px;border-radius:12px;line-height:1.5}"
                + ".bubble.me{background:#1f6feb;color:#fff;border-bottom-right-radius:3px;max-width:75%}"
                + ".bubble.ai{background:#f3f5f8;border:1px solid #e3e7ee;border-bottom-left-radius:3px}"
                + ".bubble.err{background:#fff1f0;border:1px solid #ffccc7;color:#a8071a}"
                + ".ctxnote{text-align:right;color:#8a94a6;font-size:11px;margin-top:-4px}"
                + ".time{color:#8a94a6;font-size:11px;margin-top:6px}"
                + ".acopy{float:right;margin:-2px -4px 0 12px;font-size:11.5px}.acopy a{color:#1f6feb;text-decoration:none;border:1px solid #c9d6ea;background:#fff;border-radius:5px;padding:2px 9px}"
                + ".think{color:#6b7280;font-style:italic}.dots span{animation:none}"
                + "h1,h2,h3,h4{margin:12px 0 6px;line-height:1.3}h1{font-size:18px}h2{font-size:16px}h3{font-size:14.5px}h4{font-size:13.5px}"
                + "p{margin:6px 0}ul,ol{margin:6px 0 6px 22px;padding:0}li{margin:3px 0}"
                + "code{font-family:Consolas,monospace;font-size:12.5px;background:#e8ebf0;padding:1px 5px;border-radius:4px;color:#c7254e}"
                + ".code{position:relative;margin:8px 0;background:#1e1e1e;border-radius:8px;overflow:hidden}"
                + ".code .bar{background:#2d2d2d;color:#bbb;font-size:11px;padding:4px 10px;font-family:'Segoe UI'}"
                + ".code .bar a{float:right;color:#9cdcfe;text-decoration:none;cursor:pointer}"
                + ".code pre{margin:0;padding:10px 12px;color:#d4d4d4;font-family:Consolas,monospace;font-size:12.5px;white-space:pre-wrap;word-wrap:break-word}"
                + "table{border-collapse:collapse;margin:8px 0;font-size:12.5px}td,th{border:1px solid #d6dbe3;padding:4px 8px;text-align:left;vertical-align:top}th{background:#eef1f5}"
                + "blockquote{margin:6px 0;padding:4px 10px;border-left:3px solid #c5cbd6;color:#4b5563}"
                + "hr{border:0;border-top:1px solid #e3e7ee;margin:10px 0}a{color:#1f6feb}b,strong{font-weight:600}"
                + "</style></head><body><div id='log'></div></body></html>";
        }

        private static string Esc(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>Inline marks on already-escaped text: `code`, **bold**, *italic*, [text](https://url).</summary>
        private static string Inline(string esc)
        {
            // Runs on escaped text, in order: code spans, then bold, italic and links.
            esc = Regex.Replace(esc, "`([^`]+)`", "<code>$1</code>");
            esc = Regex.Replace(esc, @"\*\*(.+?)\*\*", "<b>$1</b>");
            // A single asterisk counts only away from word characters and other asterisks, with no
            // space inside the marks, so "a*b*c" and "2 * 3 * 4" stay as typed.
            esc = Regex.Replace(esc, @"(?<![\w*])\*(?!\s)(.+?)(?<!\s)\*(?![\w*])", "<i>$1</i>");
            // Only http and https targets become links, so the Navigating handler opens them
            // externally.
            esc = Regex.Replace(esc, @"\[([^\]]+)\]\((https?://[^)\s]+)\)", "<a href='$2'>$1</a>");
            return esc;
        }

        /// <summary>
        /// Line-based converter. It is an instance method because code blocks register their text
        /// in _codes under ids unique across all answers.
        /// </summary>
        private string Md(string md)
        {
            var sb = new StringBuilder();
            var lines = (md ?? "").Replace("\r\n", "\n").Split('\n');
            string list = null;                      // "ul"/"ol" while inside
            bool inCode = false; string lang = ""; var code = new StringBuilder();
            var table = new List<string>();
            Action closeList = delegate { if (list != null) { sb.Append("</" + list + ">"); list = null; } };
            // Writes the buffered pipe lines as one table. Separator rows are skipped and switch
            // to body cells, and the buffer is emptied for the next table.
            Action flushTable = delegate {
                if (table.Count == 0) return;
                sb.Append("<table>");
                bool head = true;
                foreach (var tr in table)
                {
                    string row = tr.Trim();
                    row = row.Trim('|');
                    var cells = row.Split('|').Select(c => c.Trim()).ToArray();
                    // A separator has every cell made of two or more dashes, with optional colons
                    // for alignment.
                    if (cells.All(c => Regex.IsMatch(c, @"^:?-{2,}:?$"))) { head = false; continue; }   // the ---|--- separator
                    sb.Append("<tr>");
                    foreach (var c in cells) sb.Append(head ? "<th>" : "<td>").Append(Inline(Esc(c))).Append(head ? "</th>" : "</td>");
                    sb.Append("</tr>");
                    // Without a separator as the second buffered line, head would stay true for
                    // every row; this ends the header after the first row.
                    if (head && table.Count > 1 && !Regex.IsMatch(table[1], @"^\s*\|?\s*:?-{2,}")) head = false;
                }
                sb.Append("</table>");
                table.Clear();
            };
            foreach (var raw in lines)
            {
                string t = raw.Trim();
                // A fence toggles code mode. The opening fence's remaining text becomes the bar
                // label, or "code" when empty.
                if (t.StartsWith("```"))
                {
                    if (!inCode) { closeList(); flushTable(); inCode = true; lang = t.Substring(3).Trim(); code.Length = 0; }
                    else { inCode = false;
                        // The counter keeps rising across answers, so every "cp" id on the page is
                        // unique. The stored text uses CRLF for pasting.
                        int cid = ++_codeNo; _codes[cid] = code.ToString().TrimEnd('\n').Replace("\n", "\r\n");
                        sb.Append("<div class='code'><div class='bar'>" + Esc(lang.Length > 0 ? lang : "code") + "<a href='quametix-copy:" + cid + "' id='cp" + cid + "'>Copy</a></div><pre id='c" + cid + "'>" + Esc(_codes[cid]) + "</pre></div>"); }
                    continue;
                }
                // Code lines keep their raw indentation; only the fence test uses the trimmed
                // line.
                if (inCode) { code.Append(raw).Append('\n'); continue; }
                // A line starting with a pipe joins the table buffer; any other line flushes it.
                if (t.StartsWith("|")) { closeList(); table.Add(t); continue; }
                flushTable();
                // A blank line ends a list.
                if (t.Length == 0) { closeList(); continue; }
                Match m;
                // One to four hashes make a heading; five or more fall through to a paragraph.
                if ((m = Regex.Match(t, @"^(#{1,4})\s+(.*)$")).Success)
                { closeList(); int lv = m.Groups[1].Length;
                  sb.Append("<h" + lv + ">" + Inline(Esc(m.Groups[2].Value)) + "</h" + lv + ">"); continue; }
                // "---" is a rule rather than a list item because the item pattern needs
                // whitespace after the marker.
                if (Regex.IsMatch(t, @"^(-{3,}|\*{3,}|_{3,})$")) { closeList(); sb.Append("<hr>"); continue; }
                if ((m = Regex.Match(t, @"^[-*+]\s+(.*)$")).Success)
                {
                    if (list != "ul") { closeList(); sb.Append("<ul>"); list = "ul"; }
                    sb.Append("<li>" + Inline(Esc(m.Groups[1].Value)) + "</li>"); continue;
                }
                // The source numbers are dropped and the browser renumbers, so a list starting
                // "3." shows 1.
                if ((m = Regex.Match(t, @"^\d+[.)]\s+(.*)$")).Success)
                {
                    if (list != "ol") { closeList(); sb.Append("<ol>"); list = "ol"; }
                    sb.Append("<li>" + Inline(Esc(m.Groups[1].Value)) + "</li>"); continue;
                }
                if ((m = Regex.Match(t, @"^>\s?(.*)$")).Success)
                { closeList(); sb.Append("<blockquote>" + Inline(Esc(m.Groups[1].Value)) + "</blockquote>"); continue; }
                // A raw line indented three spaces inside a list continues the current item
                // instead of closing the list.
                if (list != null && raw.StartsWith("   ")) { sb.Append("<div style='margin-left:4px'>" + Inline(Esc(t)) + "</div>"); continue; }
                closeList();
                sb.Append("<p>" + Inline(Esc(t)) + "</p>");
            }
            // A fence left open at the end is shown without a bar or Copy link and is not
            // registered.
            if (inCode) sb.Append("<div class='code'><pre>" + Esc(code.ToString()) + "</pre></div>");
            closeList(); flushTable();
            return sb.ToString();
        }
    }
}
