/*
 * Turns errors and crashes into bug reports that are sent after the user agrees in a dialog, sent
 * automatically in the background, or not sent at all, according to one mode stored in the
 * registry. In the window process, Offer gives each problem a signature and drops it if that
 * signature was reported in the last seven days. It then queues the problem for Pump on the UI
 * thread or hands it to AutoSend on a worker thread. In the background service process, where
 * InService is set, Note writes one text file per kind, and the crash handlers write crash and
 * unexpected-stop files. The window's timer, started by Attach, polls those files, the service
 * marker and the Application event log, and feeds what it finds back into Offer. The remaining
 * helpers build the report text: exception descriptions, log tails, scrubbed profile paths and
 * firewall rule dumps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WinFwView
{
    // A problem detected on the user's PC - Quametix itself misbehaving, a fix that could not be
    // applied, a crash of the protection service - arrives here. The user gets a notification
    // and (with the default Ask setting) can send the report to the Quametix team: the bug form,
    // with the details of what just went wrong already filled in. With the Ask setting nothing
    // leaves the PC before the user agrees.
    internal static class ProblemReport
    {
        /// <summary>
        /// When true, Offer and Note write a note file for the window process to pick up instead of
        /// showing or sending anything, because that process has no window.
        /// </summary>
        public static bool InService;                         // set in the protection service itself: writes a note for the GUI instead

        /// <summary>
        /// Told records that the "nobody at the screen" notification was already shown for this
        /// item, so later timer ticks do not show it again while the window stays hidden.
        /// </summary>
        private sealed class Item { public string Where, Title, Details, Sig; public bool Told; }
        /// <summary>
        /// Items waiting in ask mode, oldest first; guarded by _lock, and Offer refuses new ones
        /// once three are waiting.
        /// </summary>
        private static readonly List<Item> _queue = new List<Item>();
        private static readonly object _lock = new object();
        /// <summary>
        /// Serialises CheckCrashes, which can be started both by the delayed thread in Attach and
        /// by WatchService.
        /// </summary>
        private static readonly object _crashLock = new object();
        private static Form _main;
        private static Func<string> _view;
        private static Action _showMain;
        /// <summary>
        /// True while the consent dialog or the bug form is open; the modal loop keeps the timer
        /// and notification callbacks running, and this flag stops them from opening a second
        /// dialog on top.
        /// </summary>
        private static bool _showing;
        /// <summary>
        /// Per thread, so only the thread running AutoSend ignores new offers; an error reported
        /// while that thread collects or sends a report cannot start another report from inside it.
        /// </summary>
        [ThreadStatic]
        private static bool _sending;
        /// <summary>
        /// Counts the 3-second ticks; every 20th tick (about once a minute) also polls notes and
        /// the service marker.
        /// </summary>
        private static int _ticks;
        /// <summary>
        /// The text of service.running at the last check; a different non-empty text later means
        /// the service was started again.
        /// </summary>
        private static string _lastMarker;
        private static System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Time of the last note per kind in this process, used for Note's limit of one per hour.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _noted = new Dictionary<string, DateTime>();

        /// <summary>
        /// A folder under CommonApplicationData, which both the service and the window process use
        /// for notes, crash files, service.log and the marker.
        /// </summary>
        public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix"); } }
        private static string NotesDir { get { return Path.Combine(Dir, "problems"); } }

        // ask | auto | never   (one shared setting for the GUI and the protection service)
        public static string Mode
        {
            // Any stored value other than auto or never, including a missing or misspelled one,
            // reads as ask.
            get { string m = MainFormReg.Get("ProblemReports", "ask"); return m == "auto" || m == "never" ? m : "ask"; }
            // Writing applies the same rule, so an unknown value is stored as ask.
            set { MainFormReg.Set("ProblemReports", value == "auto" || value == "never" ? value : "ask"); }
        }
        /// <summary>
        /// The view delegate comes from Attach; before Attach runs, or when the delegate throws, a
        /// placeholder text is returned.
        /// </summary>
        public static string ViewName { get { try { return _view != null ? _view() : "(not known)"; } catch { return "(not known)"; } } }

        /// <summary>
        /// Connects the reporting to the main window: view names the current screen, and showMain
        /// brings the window forward when a notification is clicked.
        /// </summary>
        public static void Attach(Form main, Func<string> view, Action showMain)
        {
            _main = main; _view = view; _showMain = showMain;
            // A WinForms timer raises Tick on the UI thread, so Pump runs on the thread that owns
            // the window, as the modal dialogs need.
            _timer = new System.Windows.Forms.Timer { Interval = 3000 };
            _timer.Tick += delegate {
                Pump();
                // With a 3000 ms interval, ticks 20, 40, 60 and so on fall about 60 seconds apart.
                if ((_ticks = _ticks + 1) % 20 == 0) { PollNotes(); WatchService(); }
            };
            _timer.Start();
            // The marker is read before the first WatchService, so only a restart after this point
            // starts a crash check from there.
            _lastMarker = ServiceMarker();
            PollNotes();
            // The first crash check waits 8 seconds and runs off the UI thread because reading the
            // event log can take a while.
            new Thread(() => { Thread.Sleep(8000); CheckCrashes(); }) { IsBackground = true, Name = "Quametix crash check" }.Start();
        }

        // ---------------- describing an exception ----------------

        // Type, HRESULT and message; InnerException's too - what the user reads first.
        public static string Describe(Exception ex)
        {
            if (ex == null) return "";
            StringBuilder sb = new StringBuilder();
            // Walks the whole InnerException chain, outermost first, and joins the entries with
            // "<- inner:".
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" <- inner: ");
                // The HRESULT is printed as eight hex digits followed by its name when HrName
                // knows it, e.g. "0x80070005 E_ACCESSDENIED".
                sb.Append(e.GetType().FullName + " (HRESULT 0x" + Marshal.GetHRForException(e).ToString("X8") + HrName(Marshal.GetHRForException(e)) + "): " + e.Message);
            }
            return sb.ToString();
        }

        // The description line on top of the full exception text with its stack trace.
        public static string Full(Exception ex)
        {
            // The one-line description comes before ToString so the readable summary comes before
            // the stack trace.
            return ex == null ? "" : Describe(ex) + "\r\n" + ex.ToString();
        }

        // Names of common HRESULTs.
        private static string HrName(int hr)
        {
            // The cast to uint lets the case labels be written as hex constants above
            // int.MaxValue; unknown codes add nothing to the text.
            switch ((uint)hr)
            {
                case 0x80070057: return " E_INVALIDARG";
                case 0x80070005: return " E_ACCESSDENIED";
                case 0x80004005: return " E_FAIL";
                case 0x80004002: return " E_NOINTERFACE";
                case 0x80004001: return " E_NOTIMPL";
                case 0x80004003: return " E_POINTER";
                case 0x8007000E: return " E_OUTOFMEMORY";
                case 0x80070002: return " ERROR_FILE_NOT_FOUND";
                case 0x800706BA: return " RPC_S_SERVER_UNAVAILABLE";
                case 0x80131600: return " COR_E_EXCEPTION";
                default: return "";
            }
        }

        // ---------------- one stable report per problem ----------------

        // The same problem fires at most once per signature for a week - no matter how often it
        // recurs, and across both processes.
        public static string Signature(string where, Exception ex, string text)
        {
            string sig;
            if (ex != null)
            {
                // The first frame in the program's own namespace is preferred, so one bug with
                // changing messages still gets one signature.
                Match c = Regex.Match(ex.StackTrace ?? "", @"WinFwView\.[\w.`<>]+");
                // Without such a frame, the normalised message stands in, so numbers and addresses
                // in it do not split one problem into many signatures.
                sig = ex.GetType().FullName + "|" + (c.Success ? c.Value : Norm(ex.Message));
            }
            else
                sig = Norm(text);
            // The where prefix keeps the same exception raised in different places apart.
            return (where ?? "") + "|" + sig;
        }

        private static string Norm(string s)
        {
            // Hex literals, colon-separated hex groups (IPv6 addresses, times) and digit runs
            // become #, e.g. "port 443 on fe80::1" becomes "port # on #".
            s = Regex.Replace(s ?? "", @"0x[0-9A-Fa-f]+|[0-9A-Fa-f]{0,4}(:[0-9A-Fa-f]{0,4}){2,7}|\d+", "#");
            s = Regex.Replace(s, @"\s+", " ").Trim();
            // The 300-character cap keeps a signature short even for long messages.
            return s.Length > 300 ? s.Substring(0, 300) : s;
        }

        private static string Hash(string s)
        {
            // A fixed-length key: the first 16 hex digits of the SHA-1 of the UTF-8 text, so the
            // registry list stores short hashes instead of signature text.
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))).Replace("-", "").Substring(0, 16);
        }

        // True if this signature was reported within the last 7 days; remembers it when asked.
        private static bool SeenRecently(string sig, bool remember)
        {
            string h = Hash(sig);
            DateTime now = DateTime.UtcNow;
            bool seen = false;
            List<string> keep = new List<string>();
            // The registry value holds newline-separated "hash=ticks" entries; malformed entries
            // are skipped.
            foreach (string part in MainFormReg.Get("ProblemSigs", "").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                long ticks;
                if (!long.TryParse(part.Substring(eq + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)) continue;
                // Entries seven days old or older are dropped while reading, so a problem can be
                // offered again once its week is over.
                if ((now - new DateTime(ticks, DateTimeKind.Utc)).TotalDays >= 7) continue;
                // A matching hash still inside the week counts as seen, and its original time is
                // kept, so repeats do not extend the week.
                if (part.Substring(0, eq) == h) seen = true;
                keep.Add(part.Trim());
            }
            // The list is only written back when a new signature is remembered, so expired entries
            // stay stored until then.
            if (remember && !seen)
            {
                keep.Add(h + "=" + now.Ticks.ToString(CultureInfo.InvariantCulture));
                // New entries are appended, so keeping the last 200 drops the oldest first.
                MainFormReg.Set("ProblemSigs", string.Join("\n", keep.Skip(Math.Max(0, keep.Count - 200)).ToArray()));
            }
            return seen;
        }

        // ---------------- handing over a problem ----------------

        // Offer a bug report: a notification, and - when the settings allow it and the window is
        // in front of the user - the consent dialog / the bug form. Returns whether a report will
        // go out (automatically or after a Yes). Never throws.
        public static bool Offer(string where, string title, string details, Exception ex = null, string sig = null)
        {
            try
            {
                // Skips anything raised on the AutoSend thread while it builds or sends a report.
                if (_sending) return false;
                if (InService) { Note(where, title, details, ex); return false; }
                string mode = Mode;
                if (mode == "never") return false;
                // The exception text is appended before the signature is computed, so Signature
                // sees the final details when no sig is passed.
                if (ex != null) details = (details ?? "").TrimEnd() + "\r\n\r\nError: " + Full(ex);
                // Details are capped at 60000 characters; a passed sig, such as one from a service
                // note, replaces the computed one so both processes deduplicate on the same key.
                Item it = new Item { Where = where ?? "", Title = title ?? "Something went wrong", Details = Cap(details ?? "", 60000), Sig = sig ?? Signature(where, ex, details) };
                lock (_lock)
                {
                    // A fourth waiting problem is refused before SeenRecently remembers it, so it
                    // can be offered again later.
                    if (mode == "ask" && _queue.Count >= 3) return false;   // never pile dialogs up
                    // The signature is remembered at this point, before the user answers; a
                    // problem the user declines is not offered again for a week.
                    if (SeenRecently(it.Sig, true)) return false;
                    if (mode == "ask") _queue.Add(it);
                }
                // Auto mode never uses the queue: sending runs on a background thread, and Offer
                // returns at once.
                if (mode == "auto")
                {
                    new Thread(() => AutoSend(it)) { IsBackground = true, Name = "Quametix problem report" }.Start();
                    return true;
                }
                // Offer may run on any thread, so the dialog is started through Kick, which posts
                // Pump to the UI thread.
                Kick();
                return true;
            }
            catch { return false; }
        }

        // Write a note the GUI will pick up and report (the code path of a process that stays
        // silent: the protection service). Once per hour and kind within a process.
        public static void Note(string kind, string title, string details, Exception ex = null)
        {
            try
            {
                if (_sending) return;
                lock (_noted)
                {
                    DateTime at;
                    // A second note of the same kind within an hour is dropped, in either process.
                    if (_noted.TryGetValue(kind ?? "", out at) && (DateTime.UtcNow - at).TotalHours < 1) return;
                    _noted[kind ?? ""] = DateTime.UtcNow;
                }
                // In the window process, Note is a rate-limited Offer; without an exception, the
                // signature is the kind plus the normalised title, the same rule the service uses
                // for the sig line below.
                if (!InService) { Offer(kind, title, details, ex, ex == null ? (kind + "|" + Norm(title)) : null); return; }
                if (ex != null) details = (details ?? "").TrimEnd() + "\r\n\r\nError: " + Full(ex);
                Directory.CreateDirectory(NotesDir);
                StringBuilder sb = new StringBuilder();
                sb.Append("utc=" + UtcTime.Iso(DateTime.UtcNow) + "\r\n");
                sb.Append("where=" + OneLine(kind) + "\r\n");
                sb.Append("title=" + OneLine(title) + "\r\n");
                // The sig line follows the same rule as the window path, so PollNotes can pass it
                // to Offer and a problem is deduplicated across processes.
                sb.Append("sig=" + OneLine(ex == null ? (kind + "|" + Norm(title)) : Signature(kind, ex, details)) + "\r\n");
                sb.Append("process=protection service " + typeof(ProblemReport).Assembly.GetName().Version + "\r\n\r\n");
                sb.Append(Cap(details ?? "", 60000));
                // The kind becomes the file name, with runs of non-word characters replaced by
                // "_", e.g. "rule apply" becomes "rule_apply.txt"; later notes of a kind overwrite
                // that file.
                string file = Path.Combine(NotesDir, Regex.Replace(kind ?? "problem", @"[^\w-]+", "_") + ".txt"); // one file per kind: repeats update it
                // The text is written to a .tmp file first and then moved into place, so PollNotes
                // does not read a half-written note.
                File.WriteAllText(file + ".tmp", sb.ToString(), Encoding.UTF8);
                // The delete comes first because File.Move throws when the target already exists.
                if (File.Exists(file)) File.Delete(file);
                File.Move(file + ".tmp", file);
            }
            catch { }
        }

        private static string OneLine(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }

        internal static string Cap(string s, int max)
        {
            s = s ?? "";
            // Beyond max, the text gains a marker that tells where it was cut, so the result can
            // be longer than max by the marker's length.
            return s.Length <= max ? s : s.Substring(0, max) + "\r\n... (cut at " + max + " characters)";
        }

        // Ask the GUI thread (which owns the window) to show whatever is queued.
        private static void Kick()
        {
            Form main = _main;
            // BeginInvoke needs a created window handle; until one exists, the item stays queued
            // until a timer tick calls Pump.
            try { if (main != null && main.IsHandleCreated) main.BeginInvoke((Action)Pump); } catch { }
        }

        private static void Pump()
        {
            Form main = _main;
            // _showing stops re-entry while a modal dialog's message loop keeps dispatching timer
            // ticks.
            if (main == null || _showing || main.IsDisposed) return;
            Item it;
            // Only the head of the queue is looked at; it stays in the queue while the window is
            // hidden.
            lock (_lock) { if (_queue.Count == 0) return; it = _queue[0]; }

            if (!main.Visible || main.WindowState == FormWindowState.Minimized)
            {
                // Nobody at the screen: one notification, and keep the report for when the
                // user comes back.
                if (!it.Told)
                {
                    it.Told = true;
                    // Clicking the notification shows the window and calls Pump again, which now
                    // finds the window visible and opens the dialog.
                    Notifier.Show("problem", "Quametix found a problem", it.Title + " - click to send a bug report.", ToolTipIcon.Warning,
                        delegate { try { if (_showMain != null) _showMain(); } catch { } Pump(); });
                }
                return;
            }
            // The item leaves the queue before the dialog opens, so an exception inside the dialog
            // does not show the same item again.
            lock (_lock) { _queue.Remove(it); }

            _showing = true;
            try
            {
                // The owner is the active form when there is one, so the dialog opens above
                // another modal window instead of behind it.
                Form owner = (Form.ActiveForm != null && Form.ActiveForm.Visible && !Form.ActiveForm.IsDisposed) ? Form.ActiveForm : main;
                DialogResult r; bool always;
                using (ProblemDialog dlg = new ProblemDialog(it.Title, it.Details))
                {
                    r = dlg.ShowDialog(owner);
                    always = dlg.Always;
                }
                // Ticking "always" switches the mode to auto even when the user answers No.
                if (always) Mode = "auto";
                if (r == DialogResult.Yes && always)
                    new Thread(() => AutoSend(it)) { IsBackground = true, Name = "Quametix problem report" }.Start();
                else if (r == DialogResult.Yes)
                {
                    // A plain Yes opens the bug form filled in with BodyOf, for the user to edit
                    // and send.
                    using (FeedbackForm f = new FeedbackForm(main, it.Title, BodyOf(it)))
                        f.ShowDialog(owner.IsDisposed ? main : owner);
                }
            }
            catch { }
            finally { _showing = false; Kick(); }
        }

        private static string BodyOf(Item it)
        {
            // An empty Where asks the user to describe what they were doing; the details come last
            // because they are the longest part.
            return "What I was doing: " + (it.Where.Length > 0 ? it.Where : "(please describe)") +
                   "\r\n(Please add anything that helps - e.g. what you clicked just before.)" +
                   "\r\n\r\nWhat went wrong: " + it.Title +
                   "\r\n\r\n" + it.Details;
        }

        // Send it straight away (the "always" setting): no window, just the payload the bug form
        // sends - including the diagnostics and the self-test - and one notification at the end
        // with the ticket number, or with how to send it by hand.
        private static void AutoSend(Item it)
        {
            // Set on this worker thread only; it makes Offer and Note ignore reports raised while
            // this one is collected and sent.
            _sending = true;
            try
            {
                // A failing self-test goes into the report as a line instead of stopping the send.
                string self; try { self = SelfTest.FullReport(); } catch (Exception se) { self = "(self-test failed: " + se.Message + ")"; }
                Dictionary<string, object> payload = FeedbackForm.Payload("bug", "[automatic] " + it.Title, BodyOf(it),
                    MainFormReg.Get("FeedbackContact", ""), true, BugDiagnostics.Collect(), self, null, false);
                string ticket = null, err = null;
                try
                {
                    Dictionary<string, object> resp = AiRelayClient.Call(payload, 60, false);
                    // Success means a non-null ticket in the response; otherwise the error field,
                    // or a fixed text, becomes the reason shown to the user.
                    object t; if (resp.TryGetValue("ticket", out t) && t != null) ticket = t.ToString(); else err = resp.TryGetValue("error", out t) && t != null ? t.ToString() : "no ticket number came back";
                }
                catch (Exception le) { err = le.Message; }
                if (ticket != null)
                    Notifier.Show("problem", "Problem report sent (ticket " + ticket + ")", it.Title, ToolTipIcon.Info);
                else
                    Notifier.Show("problem", "Problem report not sent", it.Title + " - " + err + ". Help > Report a bug sends it by hand.", ToolTipIcon.Info);
            }
            catch { }
            finally { _sending = false; }
        }

        // ---------------- the setting ----------------

        public static void ShowSettings(IWin32Window owner)
        {
            using (Form f = new Form())
            {
                f.Text = "Problem reports"; f.ClientSize = new Size(520, 238); f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
                f.Font = new Font("Segoe UI", 9f);
                f.Controls.Add(new Label { Left = 12, Top = 10, Width = 496, Height = 50,
                    Text = "When something goes wrong in Quametix (an error, a fix Windows refuses, a crash of the protection service), Quametix can send a bug report to the Quametix team so it gets fixed. These settings are for your Windows user." });
                RadioButton ask = new RadioButton { Left = 16, Top = 66, Width = 490, Text = "Ask me each time (recommended) - you see what is sent before it goes" };
                RadioButton auto = new RadioButton { Left = 16, Top = 92, Width = 490, Text = "Send problem reports automatically (a notification shows the ticket number)" };
                RadioButton none = new RadioButton { Left = 16, Top = 118, Width = 490, Text = "Never - do not ask and do not send" };
                f.Controls.AddRange(new Control[] { ask, auto, none });
                // The radio buttons start at the current Mode; Mode is only written when the user
                // clicks Save.
                string m = Mode; (m == "auto" ? auto : (m == "never" ? none : ask)).Checked = true;
                f.Controls.Add(new Label { Left = 12, Top = 146, Width = 496, Height = 46, ForeColor = Color.DimGray,
                    Text = "The same problem is reported at most once a week. A report contains the error, the recent protection log, the self-test and diagnostics (user names and e-mail addresses replaced by placeholders, passwords and keys never included)." });
                LinkLabel reset = new LinkLabel { Left = 12, Top = 204, AutoSize = true, Text = "Ask again about problems already reported" };
                f.Controls.Add(reset);
                // Clearing ProblemSigs takes effect at once, and Cancel does not undo it.
                reset.LinkClicked += delegate { MainFormReg.Set("ProblemSigs", ""); reset.Text = "Done - every problem is reported again"; reset.Enabled = false; };
                Button ok = new Button { Text = "Save", Left = 322, Top = 198, Width = 90, Height = 28, DialogResult = DialogResult.OK };
                Button no = new Button { Text = "Cancel", Left = 418, Top = 198, Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
                f.Controls.Add(ok); f.Controls.Add(no); f.AcceptButton = ok; f.CancelButton = no;
                if (f.ShowDialog(owner) == DialogResult.OK)
                    Mode = auto.Checked ? "auto" : (none.Checked ? "never" : "ask");
            }
        }

        // ---------------- the protection service's notes ----------------

        // The protection service writes one file per problem into the state directory; here
        // they become what a foreground error is: the queue, dialog or automatic sending.
        private static void PollNotes()
        {
            try
            {
                if (!Directory.Exists(NotesDir)) return;
                // Remembers each note file's last write time in the registry; a note is offered
                // again only after the service rewrites it.
                Dictionary<string, long> seen = SeenNotes();
                bool changed = false;
                foreach (string f2 in Directory.GetFiles(NotesDir, "*.txt"))
                {
                    string name = Path.GetFileName(f2);
                    long t = File.GetLastWriteTimeUtc(f2).Ticks, prev;
                    // A note that has not changed since the stored time is skipped.
                    if (seen.TryGetValue(name, out prev) && prev >= t) continue;   // nothing new in this one
                    seen[name] = t; changed = true;
                    // Notes older than seven days are marked as seen but not offered.
                    if (DateTime.UtcNow - new DateTime(t, DateTimeKind.Utc) > TimeSpan.FromDays(7)) continue;
                    string text;
                    // Sharing ReadWrite and Delete lets the service replace the note while it is
                    // being read here.
                    using (FileStream fs = new FileStream(f2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        text = new StreamReader(fs, Encoding.UTF8).ReadToEnd();
                    Dictionary<string, string> head = new Dictionary<string, string>();
                    // The header is name=value lines up to the first blank line; without a blank
                    // line, the whole text is the body and every header field reads as empty.
                    int cut = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    string body = text;
                    if (cut > 0)
                    {
                        foreach (string h in text.Substring(0, cut).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            int eq = h.IndexOf('=');
                            if (eq > 0) head[h.Substring(0, eq)] = h.Substring(eq + 1);
                        }
                        body = text.Substring(cut + 4);
                    }
                    Func<string, string> H = delegate(string k) { string v; return head.TryGetValue(k, out v) ? v : ""; };
                    DateTime when;
                    // The utc header is shown in local time; when it does not parse, the time is
                    // left out of the text.
                    string local = DateTime.TryParse(H("utc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when) ? when.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "";
                    // The note's sig line is passed on so Offer deduplicates on the same signature
                    // the service computed.
                    Offer("Protection service: " + H("where"), H("title"),
                          "Reported by the Quametix Protection service (" + H("process") + ")" + (local.Length > 0 ? " at " + local + " (local time)" : "") + ".\r\n\r\n" + body,
                          null, H("sig").Length > 0 ? H("sig") : null);
                }
                // The registry list is written only when at least one note was new or changed.
                if (changed) MainFormReg.Set("ProblemNotesSeen", string.Join("\n", seen.Select(kv => kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture)).ToArray()));
            }
            catch { }
        }

        private static Dictionary<string, long> SeenNotes()
        {
            // File names are compared case-insensitively, as on Windows.
            Dictionary<string, long> m = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in MainFormReg.Get("ProblemNotesSeen", "").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                long ticks;
                if (eq > 0 && long.TryParse(part.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)) m[part.Substring(0, eq)] = ticks;
            }
            return m;
        }

        // The service's own unhandled-exception handler.
        public static void ServiceCrashNote(object exceptionObject)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Overwrites one fixed file; CheckCrashes finds it by its write time, not by its
                // contents.
                File.WriteAllText(Path.Combine(Dir, "service-crash.txt"),
                    "utc=" + UtcTime.Iso(DateTime.UtcNow) + "\r\nversion=" + typeof(ProblemReport).Assembly.GetName().Version +
                    "\r\n\r\nUnhandled exception in the Quametix Protection service:\r\n" +
                    (exceptionObject is Exception ? Full((Exception)exceptionObject) : Convert.ToString(exceptionObject)), Encoding.UTF8);
            }
            catch { }
        }

        // Written when the service starts again although its previous run did not stop normally
        // (crash, kill, power loss); holds the last lines of service.log.
        public static void ServiceUnexpectedStopNote(string previousStartIso)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // One fixed file, overwritten at each unexpected restart, holding up to 60 lines
                // or 20000 characters of service.log.
                File.WriteAllText(Path.Combine(Dir, "service-unexpected-stop.txt"),
                    "utc=" + UtcTime.Iso(DateTime.UtcNow) + "\r\nversion=" + typeof(ProblemReport).Assembly.GetName().Version +
                    "\r\nprevious start (UTC)=" + (previousStartIso ?? "").Trim() +
                    "\r\n\r\nThe Quametix Protection service was started again although its last run did not stop normally (crash, killed, power loss).\r\nThe last lines of service.log before this start:\r\n" +
                    Tail(Path.Combine(Dir, "service.log"), 60, 20000), Encoding.UTF8);
            }
            catch { }
        }

        private static string ServiceMarker()
        {
            // Returns an empty string when the marker file is missing or cannot be read.
            try { string p = Path.Combine(Dir, "service.running"); return File.Exists(p) ? File.ReadAllText(p).Trim() : ""; } catch { return ""; }
        }

        // A changed marker between two polls means the protection service was restarted - and
        // whatever a crash of it left behind (the unexpected-stop note, the .NET/WER events) is
        // reported.
        private static void WatchService()
        {
            string m = ServiceMarker();
            // Any non-empty marker that differs from the last value starts a crash check,
            // including one after an empty value read at Attach when the service was not running
            // then.
            if (_lastMarker != null && m.Length > 0 && m != _lastMarker) new Thread(CheckCrashes) { IsBackground = true, Name = "Quametix crash check" }.Start();
            // An empty read leaves the last value in place, so a marker file that is briefly
            // missing does not count as a restart.
            if (m.Length > 0) _lastMarker = m;
        }

        // service-crash.txt (unhandled exception inside the service) and unexpected-stop, plus
        // crashes of Quametix in the Windows event log (1026/1000/1001) since the last check, at
        // most a week back. A stored timestamp keeps anything from being reported twice.
        private static void CheckCrashes()
        {
            // The check and the reporting must not run at the same time: otherwise two snapshots
            // are taken before either timestamp is written and every following one is reported twice.
            lock (_crashLock)
            try
            {
                long ticks;
                // ProblemCrashSeen holds the UTC ticks of the last report; a missing or unreadable
                // value reads as DateTime.MinValue.
                DateTime seen = long.TryParse(MainFormReg.Get("ProblemCrashSeen", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;
                // The window starts at the later of the last check and a week ago, e.g. a last
                // check ten days ago gives a start seven days ago.
                DateTime cut = seen > DateTime.UtcNow.AddDays(-7) ? seen : DateTime.UtcNow.AddDays(-7);
                StringBuilder sb = new StringBuilder();
                DateTime newest = DateTime.MinValue;
                string bestSig = null;
                bool any = false;
                foreach (string name in new string[] { "service-unexpected-stop.txt", "service-crash.txt" })
                {
                    string f = Path.Combine(Dir, name);
                    if (!File.Exists(f)) continue;
                    DateTime at = File.GetLastWriteTimeUtc(f);
                    // Only crash files written after the window start are reported.
                    if (at <= cut) continue;
                    any = true;
                    if (at > newest) newest = at;
                    sb.AppendLine("==== " + name + " (written " + at.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " local) ====");
                    sb.AppendLine(Cap(File.ReadAllText(f), 30000));
                    sb.AppendLine();
                    // The first name from the program's own namespace in the crash text becomes
                    // the signature, so repeated crashes at one place share it; with no such name,
                    // it is just "service-crash|".
                    if (name == "service-crash.txt") bestSig = "service-crash|" + Norm(Regex.Match(File.ReadAllText(f), @"WinFwView\.[\w.`<>]+").Value);
                }
                // At most ten matching events, newest first.
                List<CrashEvent> events = QuametixEvents(cut, 10);
                foreach (CrashEvent e in events)
                {
                    if (e.Utc > newest) newest = e.Utc;
                    sb.AppendLine(e.Text);
                    sb.AppendLine();
                }
                // Nothing new leaves newest at MinValue; a failed event-log read adds an entry
                // with MinValue time, so that failure alone reports nothing.
                if (newest == DateTime.MinValue) return;
                // The check time is stored before Offer runs, so these files and events are not
                // reported twice, even if the offer is refused.
                MainFormReg.Set("ProblemCrashSeen", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                // events[0] is the newest event because the query reads in reverse order.
                if (bestSig == null && events.Count > 0) bestSig = "crash|" + events[0].Sig;
                string when = newest.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                // When a service file was found, the report is titled as a service stop; when
                // there are only event-log entries, it is titled as a crash of the program itself.
                Offer(any ? "Protection service" : "Quametix program",
                      any ? "The protection service stopped unexpectedly at " + when : "Quametix stopped unexpectedly at " + when,
                      (any ? "The Quametix Protection service stopped unexpectedly and was started again by Windows." : "Windows recorded a crash of Quametix.") +
                      " What Windows and Quametix recorded about it:\r\n\r\n" + sb.ToString().TrimEnd(), null,
                      bestSig ?? ("crash|" + Norm(sb.ToString().Substring(0, Math.Min(200, sb.Length)))));
            }
            catch { }
        }

        // Whether an event data value names this program: either the bare exe name, or an
        // "Application:" line with it.
        private static bool IsOwnApp(string p)
        {
            string own = "Quametix.exe";
            // The executable's real file name is checked along with a fixed default name, so a
            // renamed executable is still recognised.
            try { own = Path.GetFileName(Application.ExecutablePath); } catch { }
            string trimmed = p.Trim();
            // A value matches when it is the whole name, or when a line of multi-line text reads
            // "Application:" followed by the name.
            foreach (string n in new string[] { own, "Quametix.exe" })
                if (string.Equals(trimmed, n, StringComparison.OrdinalIgnoreCase) ||
                    Regex.IsMatch(p, @"(?im)^\s*Application:\s*" + Regex.Escape(n) + @"\s*$"))
                    return true;
            return false;
        }

        internal sealed class CrashEvent { public DateTime Utc; public string Text, Sig; }

        // Application log: .NET runtime (1026), process crash (1000), Windows error report (1001)
        // of this program since the given time, at most a week back, newest first.
        internal static List<CrashEvent> QuametixEvents(DateTime sinceUtc, int max)
        {
            List<CrashEvent> result = new List<CrashEvent>();
            try
            {
                // The look-back is clamped between one minute and 6.048e8 ms (seven days), e.g. a
                // start two hours ago gives 7200000.
                long ms = (long)Math.Max(60000, Math.Min((DateTime.UtcNow - sinceUtc).TotalMilliseconds, 6.048e8));
                string q = "*[System[((Provider[@Name='.NET Runtime'] and (EventID=1026)) or (Provider[@Name='Application Error'] and (EventID=1000)) or (Provider[@Name='Windows Error Reporting'] and (EventID=1001))) and TimeCreated[timediff(@SystemTime) <= " + ms.ToString(CultureInfo.InvariantCulture) + "]]]";
                // The query reads newest first; at most 3000 records are inspected while
                // collecting up to max matches.
                using (EventLogReader rd = new EventLogReader(new EventLogQuery("Application", PathType.LogName, q) { ReverseDirection = true }))
                for (int inspected = 0; inspected < 3000 && result.Count < max; inspected++)
                    using (EventRecord rec = rd.ReadEvent())
                    {
                        if (rec == null) break;
                        // Event values become invariant-culture strings, and a missing value
                        // becomes an empty string.
                        List<string> ev = new List<string>(); foreach (EventProperty p in rec.Properties) ev.Add(p == null || p.Value == null ? "" : Convert.ToString(p.Value, CultureInfo.InvariantCulture));   // a loop, not a lambda: Mono cannot load a closure class typed over EventProperty
                        // Only events whose data names this program's executable are kept.
                        if (!ev.Any(IsOwnApp)) continue;
                        DateTime wt = rec.TimeCreated.HasValue ? rec.TimeCreated.Value.ToUniversalTime() : DateTime.UtcNow;
                        // The millisecond window is at least one minute wide, so it can include
                        // events at or before sinceUtc; they are dropped here.
                        if (wt <= sinceUtc) continue; // seconds not covered by the milliseconds query above
                        string desc = null;
                        // FormatDescription can throw; the event is then reported with an empty
                        // description.
                        try { desc = rec.FormatDescription(); } catch { } // a missing event-source message file must not make the event unreportable
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("---- " + wt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " local (" + wt.ToString("yyyy-MM-dd HH:mm:ss") + " UTC)  " + rec.ProviderName + " event " + rec.Id + " ----");
                        sb.AppendLine(Cap(String.IsNullOrEmpty(desc) ? "" : desc.Trim(), 16000));
                        sb.AppendLine("Event data:");
                        for (int i = 0; i < ev.Count; i++) sb.AppendLine("  [" + i + "] " + Cap(ev[i], 16000).Replace("\n", "\n      "));
                        String id;
                        // The signature takes values at fixed positions of the event data;
                        // positions that do not exist are left out.
                        if (rec.Id == 1000) id = "1000|" + string.Join("|", ev.Where((p, i) => i == 0 || i == 3 || i == 6).ToArray());
                        else if (rec.Id == 1026)
                        {
                            string all = string.Join("\n", ev.ToArray());
                            // For runtime events, the first System exception type and the first
                            // name from the program's namespace form the signature.
                            id = "1026|" + Regex.Match(all, @"\bSystem\.[\w.]*Exception\b").Value + "|" + Regex.Match(all, @"WinFwView\.[\w.`<>]+").Value;
                        }
                        else id = "1001|" + string.Join("|", ev.Where((p, i) => i == 2 || i == 5 || i == 8 || i == 13).ToArray());
                        // Norm turns digit runs and hex in the id into #, so events that differ
                        // only in such numbers share a signature.
                        result.Add(new CrashEvent { Utc = wt, Text = Cap(sb.ToString(), 20000), Sig = Norm(id) });
                    }
            }
            catch (Exception e)
            {
                // A failed log read becomes one entry with MinValue time and an empty signature,
                // so the failure appears in the report text.
                result.Add(new CrashEvent { Utc = DateTime.MinValue, Text = "(the Application event log could not be read: " + e.Message + ")", Sig = "" });
            }
            return result;
        }

        internal static string Tail(string file, int lines, int maxChars)
        {
            try
            {
                // Missing or unreadable files give a short text in parentheses instead of
                // throwing.
                if (!File.Exists(file)) return "(" + Path.GetFileName(file) + " not present)";
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Only the last 2*maxChars bytes of a long file are read, so the first line
                    // kept may start mid-line.
                    if (fs.Length > maxChars * 2) fs.Seek(-(maxChars * 2), SeekOrigin.End);
                    string[] all = new StreamReader(fs).ReadToEnd().Replace("\r\n", "\n").Split('\n');
                    // Keeps the last lines lines, then at most the last maxChars characters of
                    // those.
                    string t = string.Join("\r\n", all.Skip(Math.Max(0, all.Length - lines)).ToArray());
                    return t.Length > maxChars ? t.Substring(t.Length - maxChars) : t;
                }
            }
            catch (Exception e) { return "(" + Path.GetFileName(file) + " not readable: " + e.Message + ")"; }
        }

        // Hides personal data in free text; with privacy on, the account names in profile
        // paths become <user>.
        private static readonly Regex ProfilePath = new Regex(@"(?<=\\Users\\)(?!Public\\|Default\\|All Users\\|Default User\\)[^\\/:*?""<>|\r\n]+(?=\\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string Scrub(string text)
        {
            // Null or empty text comes back unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            try
            {
                text = Privacy.Hide(text);
                // The regex replaces the folder name after \Users\ up to the next backslash,
                // except for the shared profile folders, e.g. C:\Users\name\AppData becomes
                // C:\Users\<user>\AppData.
                if (Privacy.Enabled) { text = ProfilePath.Replace(text, "<user>"); }
            }
            catch { }
            return text;
        }

        // Every installed firewall rule with this name, field by field, via the COM firewall
        // policy API, followed by what netsh shows for it and its raw registry definitions.
        internal static string RuleDump(string name)
        {
            StringBuilder sb = new StringBuilder();
            object policyObj = null, rulesObj = null;
            try
            {
                // The firewall policy is bound late through its COM ProgID; when the ProgID is not
                // registered, the dump is a single line saying so.
                Type pol = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", false);
                if (pol == null) return "(firewall API not available)";
                policyObj = Activator.CreateInstance(pol);
                rulesObj = policyObj.GetType().InvokeMember("Rules", BindingFlags.GetProperty, null, policyObj, null);
                int n = 0;
                // Enumerates every installed rule and compares names case-insensitively, so
                // several rules with the same name are all dumped and numbered.
                foreach (object rule in (System.Collections.IEnumerable)rulesObj)
                {
                    try
                    {
                        string rn = Convert.ToString(Get(rule, "Name"));
                        if (!string.Equals(rn, name, StringComparison.OrdinalIgnoreCase)) continue;
                        sb.AppendLine("  rule #" + (++n) + ":");
                        string[] fields = new string[] { "Name", "Description", "ApplicationName", "ServiceName", "Protocol", "LocalPorts", "RemotePorts", "LocalAddresses", "RemoteAddresses", "IcmpTypesAndCodes", "Direction", "Interfaces", "InterfaceTypes", "Enabled", "Grouping", "Profiles", "EdgeTraversal", "Action", "EdgeTraversalOptions", "LocalAppPackageId", "LocalUserOwner", "LocalUserAuthorizedList", "RemoteUserAuthorizedList", "RemoteMachineAuthorizedList", "SecureFlags" };
                        foreach (string f in fields)
                        {
                            // A field that cannot be read on this rule shows the type name of the
                            // underlying exception, and the dump goes on with the other fields.
                            object v; try { v = Get(rule, f); } catch (Exception fe) { v = "(" + (fe.InnerException ?? fe).GetType().Name + ")"; }
                            // Array values such as address lists are joined inside brackets; line
                            // breaks in any value become spaces so each field stays on one line.
                            string s = v is Array ? "[" + string.Join(", ", ((Array)v).Cast<object>().Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)).ToArray()) + "]" : Convert.ToString(v, CultureInfo.InvariantCulture);
                            sb.AppendLine("    " + f.PadRight(28) + (s ?? "").Replace("\r", " ").Replace("\n", " "));
                        }
                    }
                    catch { }
                    finally { try { if (rule != null && Marshal.IsComObject(rule)) Marshal.ReleaseComObject(rule); } catch { } }
                }
                // The count stays zero when no rule name matched.
                if (n == 0) sb.AppendLine("  (no rule with this name exists now)");
                try
                {
                    // Double quotes in the name become apostrophes so the name stays one quoted
                    // netsh argument.
                    using (Process p = Process.Start(new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"" + (name ?? "").Replace("\"", "'") + "\" verbose") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                    {
                        // Standard output is read to the end before WaitForExit; standard error is
                        // read and discarded.
                        string o = p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
                        // netsh gets 15 seconds to exit before it is killed; the output has
                        // already been read at this point.
                        if (!p.WaitForExit(15000)) try { p.Kill(); } catch { }
                        sb.AppendLine("  netsh advfirewall firewall show rule ... verbose:");
                        foreach (string x in Cap(o, 8000).Replace("\r\n", "\n").Split('\n')) if (x.Trim().Length > 0) sb.AppendLine("    " + x.TrimEnd());
                    }
                }
                catch { }
                try
                {
                    List<string> raw = FwApi.RawDefinitions(name);
                    // The heading is singular for exactly one definition; otherwise it shows the
                    // count.
                    sb.AppendLine("  registry definition" + (raw.Count == 1 ? "" : "s (" + raw.Count + ")") + ":");
                    if (raw.Count == 0) sb.AppendLine("    (not found in the local or Group Policy rule store)");
                    foreach (string r in raw) sb.AppendLine("    " + Cap(r, 4000));
                }
                catch { }
            }
            catch (Exception ex) { sb.AppendLine("  (rules not readable: " + Describe(ex) + ")"); }
            finally
            {
                // The COM collection and policy objects are released in finally, also when the
                // enumeration fails partway.
                try { if (rulesObj != null && Marshal.IsComObject(rulesObj)) Marshal.ReleaseComObject(rulesObj); } catch { }
                try { if (policyObj != null && Marshal.IsComObject(policyObj)) Marshal.ReleaseComObject(policyObj); } catch { }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A late-bound property read; a failed COM property read arrives as an exception whose
        /// InnerException holds the real error.
        /// </summary>
        private static object Get(object o, string p) { return o.GetType().InvokeMember(p, BindingFlags.GetProperty, null, o, null); }
    }
}
