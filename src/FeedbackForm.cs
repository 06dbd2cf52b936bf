/*
 * Builds a modal dialog for sending a bug report or a feature request: the user picks the kind,
 * types a title and description, and ticks which extra material to attach. Build turns the current
 * control state into a dictionary through Payload, which adds system information and scrubs the
 * texts. Preview and SaveToFile render that dictionary as text with AsText. Send fills in the
 * self-test and diagnostics on a worker thread, trims the request with Fit and hands it to the
 * relay client. The screenshot is captured once in the constructor and the diagnostics text is
 * cached in a field, so the preview, the saved file and the sent request all reuse the same
 * capture.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.ServiceProcess;

namespace WinFwView
{
    // The Report form. The dialog, the preview and the copy/save buttons all use the same payload,
    // so a saved report contains what is sent (cmd/kind/title/body/contact/sysinfo, plus optional
    // log/selftest/diagnostics/screenshot).
    internal sealed class FeedbackForm : Form
    {
        private readonly RadioButton _bug, _feature;
        private readonly TextBox _title, _body, _contact;
        private readonly Label _bodyHint, _status;
        private readonly CheckBox _log, _selftest, _shot, _diag;
        private readonly Button _send, _save;
        /// <summary>
        /// Window that Screenshot captures; it may be null, which makes the capture fail and
        /// disables the screenshot option.
        /// </summary>
        private readonly Form _owner;
        /// <summary>
        /// JPEG bytes of the owner window, taken once in the constructor; null when no capture was
        /// possible, in which case the screenshot box is unticked and disabled.
        /// </summary>
        private byte[] _shotJpg;
        /// <summary>
        /// Cached diagnostics text, null until first collected by Diagnostics or by the send
        /// thread; after that every preview, save and send reuses it.
        /// </summary>
        private string _diagText;

        /// <summary>
        /// Opens a bug report pre-filled with a title and body; the kind always starts as bug
        /// because this chains with feature set to false. The body's line endings are first
        /// collapsed to \n and then expanded to \r\n, so text with \n, \r\n or a mix all shows its
        /// line breaks in the multiline TextBox; converting \n straight to \r\n would turn an
        /// existing \r\n into \r\r\n.
        /// </summary>
        public FeedbackForm(Form owner, string title, string body)
            : this(owner, false)
        {
            _title.Text = title ?? "";
            _body.Text = (body ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Start with what went wrong visible - a long captured job line would otherwise scroll it away.
            Shown += (s, e) => { _body.Select(0, 0); _body.ScrollToCaret(); _body.Focus(); };
        }

        /// <summary>
        /// Lays the controls out top to bottom with a running y offset inside a fixed 620 x 608
        /// client area: each row adds its control at y, then advances y by the row height plus a
        /// gap. The buttons are instead placed from the bottom edge, at ClientSize.Height - 42.
        /// </summary>
        public FeedbackForm(Form owner, bool feature)
        {
            _owner = owner;
            // The title follows the feature flag passed in, while the kind itself can still be
            // switched afterwards with the radio buttons.
            Text = "Quametix - " + (feature ? "Request a feature" : "Report a bug");
            ClientSize = new Size(620, 608);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9f);

            // M is the left margin and W the content width; M + W = 606 leaves the same 14-pixel
            // margin on the right of the 620-wide client area.
            int M = 14, W = 592, y = 12;
            Controls.Add(new Label
            {
                Left = M, Top = y, Width = W, Height = 34,
                Text = "Your report goes to the Quametix team and gets a ticket number. Thank you - every report helps make Quametix better."
            });
            y += 40;

            // Both radio buttons sit directly on the form, so checking one unchecks the other; the
            // starting one is checked before the CheckedChanged handler is attached further down,
            // so that initial state raises no sync call.
            _bug = new RadioButton { Text = "Bug report - something does not work", AutoSize = true };
            _feature = new RadioButton { Text = "Feature request - an idea or a wish", AutoSize = true };
            _bug.Left = M; _bug.Top = y;
            _feature.Left = M + 300; _feature.Top = y;
            Controls.Add(_bug); Controls.Add(_feature);
            y += 30;
            (feature ? _feature : _bug).Checked = true;

            Controls.Add(new Label { Left = M, Top = y + 3, Width = 60, Text = "Title:" });
            _title = new TextBox();
            _title.SetBounds(M + 64, y, W - 64, 23);
            Controls.Add(_title);
            y += 32;

            _bodyHint = new Label { ForeColor = Color.DimGray };
            _bodyHint.SetBounds(M, y, W, 18);
            Controls.Add(_bodyHint);
            y += 20;
            _body = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
            _body.SetBounds(M, y, W, 180);
            Controls.Add(_body);
            y += 188;

            var lblContact = new Label { Left = M, Top = y + 3, AutoSize = true, Text = "Your e-mail (optional, for questions back):" };
            Controls.Add(lblContact);
            // The e-mail box starts after the measured label text plus 10 pixels and stretches to
            // the right margin, so a longer label or a larger font narrows the box instead of
            // overlapping it.
            int contactLeft = M + TextRenderer.MeasureText(lblContact.Text, Font).Width + 10;
            _contact = new TextBox();
            _contact.SetBounds(contactLeft, y, M + W - contactLeft, 23);
            Controls.Add(_contact);
            y += 34;

            Controls.Add(new Label
            {
                Left = M, Top = y, Width = W, Height = 34, ForeColor = Color.DimGray,
                Text = "Always included: Quametix version, Windows / PowerShell / roles of this computer, its name and license fingerprint."
            });
            y += 36;

            _log = new CheckBox { Text = "Attach the recent protection log (last 300 lines - contains IP addresses and user names)", AutoSize = true, Left = M, Top = y };
            Controls.Add(_log);
            y += 24;
            _selftest = new CheckBox { Text = "Attach the system self-test (checks every Windows interface Quametix uses - runs at Send, about 10 s)", AutoSize = true, Left = M, Top = y };
            Controls.Add(_selftest);
            y += 24;
            _diag = new CheckBox { Text = "Attach diagnostics (Windows, firewall state, crash log, Quametix errors in the event log, settings without secrets)", AutoSize = true, Left = M, Top = y };
            Controls.Add(_diag);
            y += 24;
            _shot = new CheckBox { Text = "Attach a screenshot of the Quametix window (only the window, not your desktop)", AutoSize = true, Left = M, Top = y };
            Controls.Add(_shot);
            // The View link is placed just right of the checkbox's preferred width, which covers
            // its auto-sized text, plus 6 pixels.
            var shotView = new LinkLabel { Left = _shot.Left + _shot.PreferredSize.Width + 6, Top = y + 2, AutoSize = true, Text = "View" };
            Controls.Add(shotView);
            shotView.LinkClicked += delegate { ViewShot(); };

            y += 28;
            // The capture is taken here, before the dialog is shown, and reused for viewing,
            // saving and sending; when it returns null the option is disabled and its label says
            // why.
            _shotJpg = Screenshot();
            if (_shotJpg == null)
            {
                _shot.Checked = false; _shot.Enabled = false; shotView.Enabled = false;
                _shot.Text += " - not available (window minimised)";
            }

            var preview = new LinkLabel { Left = M, Top = y, AutoSize = true, Text = "Show what will be sent..." };
            Controls.Add(preview);
            y += 26;

            _status = new Label();
            _status.SetBounds(M, y, W, 36);
            Controls.Add(_status);

            // Cancel closes the dialog through its DialogResult and through CancelButton (Esc);
            // Send and Save have no DialogResult, so the dialog stays open while they run.
            var cancel = new Button { Text = "Cancel", Width = 100, Height = 30, Left = M + W - 100, Top = ClientSize.Height - 42, DialogResult = DialogResult.Cancel };
            _send = new Button { Text = "Send", Width = 100, Height = 30, Left = cancel.Left - 108, Top = cancel.Top };
            _save = new Button { Text = "Save as file...", Width = 110, Height = 30, Left = M, Top = cancel.Top };
            Controls.Add(_send);
            Controls.Add(_save);
            Controls.Add(cancel);
            CancelButton = cancel;

            // sync updates the hint text and the default ticks whenever the kind changes. Each
            // box's Tag records whether it has been touched; once true, sync leaves that box
            // alone. Example: in a bug report the user unticks diagnostics (Click sets its Tag to
            // true), switches to feature and back, and diagnostics stays unticked.
            Action sync = () =>
            {
                _bodyHint.Text = _bug.Checked
                    ? "What happened? What did you expect? How can we see it ourselves (steps)?"
                    : "What would you like Quametix to do - and what would it help you with?";
                // A bug report includes the protection log, the self-test and the diagnostics by default
                // (unless the user already did something with the box themselves).
                if (_bug.Checked && !_log.Tag.Equals(true)) _log.Checked = true;
                // The self-test and diagnostics boxes follow the kind in both directions, ticked
                // for a bug and cleared for a feature, until the user clicks them.
                if (!_selftest.Tag.Equals(true)) _selftest.Checked = _bug.Checked;
                if (!_diag.Tag.Equals(true)) _diag.Checked = _bug.Checked;
            };
            // The Tags must be set to false before sync first runs, because sync calls Tag.Equals
            // and a null Tag would throw a NullReferenceException.
            _diag.Tag = false; _diag.Click += delegate { _diag.Tag = true; };
            _log.Tag = false; _log.CheckedChanged += delegate { _log.Tag = true; };
            _selftest.Tag = false; _selftest.Click += delegate { _selftest.Tag = true; };
            _bug.CheckedChanged += delegate { sync(); };
            // Applies the starting kind's hint and defaults once, because the radio button was
            // checked before this handler was attached.
            sync();

            preview.LinkClicked += delegate { Preview(); };
            _send.Click += delegate { Send(); };
            _save.Click += delegate { SaveToFile(); };

            // Pre-fills the e-mail saved by the last Send; a registry failure just leaves the box
            // empty.
            try { _contact.Text = MainFormReg.Get("FeedbackContact", ""); } catch { }
            Shown += (s, e) => _title.Focus();
        }

        // -------- the payload and its parts ----

        // What the request would contain right now. forPreview: the self-test text is not in the payload
        // yet (it is produced at Send), and the screenshot is replaced by a size marker.
        private Dictionary<string, object> Build(bool forPreview)
        {
            // Build only reads the controls. With forPreview true the diagnostics are collected
            // now, which can be slow, and the self-test is a placeholder sentence; with false both
            // stay null, for Send or SaveToFile to fill in.
            string kind = _feature.Checked ? "feature" : "bug";
            string title = _title.Text.Trim();
            string body = _body.Text.Trim();
            string contact = _contact.Text.Trim();
            bool withLog = _log.Checked;
            string diag = (_diag.Checked && forPreview) ? Diagnostics() : null;
            string selftest = (_selftest.Checked && forPreview) ? "(the system self-test runs when you send - its full result is attached)" : null;
            // A ticked box with no capture still yields an empty array, which Payload turns into
            // an empty string when sending.
            byte[] shot = _shot.Checked ? (_shotJpg ?? new byte[0]) : null;
            return Payload(kind, title, body, contact, withLog, diag, selftest, shot, forPreview);
        }

        // Collected once per form and shared by the preview, the Save and the Send.
        private string Diagnostics()
        {
            // After the first call the cached text is returned, including a cached failure
            // message, so this method collects at most once per form.
            if (_diagText != null) return _diagText;
            // The previous cursor is restored in finally, so it is reset even when collection
            // throws.
            var cur = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try { _diagText = BugDiagnostics.Collect(); }
            catch (Exception ex) { _diagText = "(diagnostics failed: " + ex.Message + ")"; }
            finally { Cursor.Current = cur; }
            return _diagText;
        }

        // The always-included part of the payload: Quametix version, mode, licence and this computer's
        // profile (SystemProfile.Text).
        internal static Dictionary<string, object> Payload(string kind, string title, string body, string contact,
            bool log, string diagnostics, string selftest, byte[] shot, bool forPreview)
        {
            // Static, so it needs no form instance; it always sets cmd, kind, title, body, contact
            // and sysinfo, and adds log, selftest, diagnostics and screenshot only when asked for.
            // Any kind other than "feature" is sent as "bug".
            var ver = typeof(FeedbackForm).Assembly.GetName().Version;
            string key = License.Key;
            var info = new System.Text.StringBuilder();
            info.AppendLine("Quametix " + ver + " - " + (MainForm.IsElevated() ? "administrator" : "viewer")
                + ", protection service " + (EngineIpc.ServiceStatus() == ServiceControllerStatus.Running ? "running" : "NOT running")
                + ", " + ProblemReport.ViewName);
            // Only the last five characters of the license key appear; for example a 25-character
            // key shows characters 21 to 25, and a key of five characters or fewer adds nothing.
            info.AppendLine("License: " + License.StateText
                + (key.Length > 5 ? "  (key ..." + key.Substring(key.Length - 5) + ")" : ""));
            info.AppendLine(SystemProfile.Text);
            // Title, body and sysinfo pass through ProblemReport.Scrub, the body after being
            // capped at 90000 by ProblemReport.Cap; contact is stored as typed, apart from null
            // becoming an empty string.
            var d = new Dictionary<string, object>
            {
                {"cmd", "feedback"},
                {"kind", kind == "feature" ? "feature" : "bug"},
                {"title", ProblemReport.Scrub(title ?? "")},
                {"body", ProblemReport.Scrub(ProblemReport.Cap(body ?? "", 90000))},
                {"contact", contact ?? ""},
                {"sysinfo", ProblemReport.Scrub(info.ToString().TrimEnd())}
            };
            // The log is read when the payload is built: the last 300 lines, but no more than
            // 250000 characters, then scrubbed.
            if (log) d["log"] = ProblemReport.Scrub(LogTail(300, 250000));
            // In a preview the self-test value is the placeholder sentence, so only real self-test
            // output is scrubbed.
            if (selftest != null) d["selftest"] = forPreview ? selftest : ProblemReport.Scrub(selftest);
            if (diagnostics != null) d["diagnostics"] = diagnostics;
            // For the preview the picture becomes a size line, e.g. 150000 bytes shows as 146 KB
            // through integer division; for sending it is Base64, or an empty string for an empty
            // array.
            if (shot != null) d["screenshot"] = forPreview
                ? "(" + (shot.Length / 1024) + " KB picture of the Quametix window)"
                : (shot.Length > 0 ? Convert.ToBase64String(shot) : "");
            return d;
        }

        // Keeps the serialized request (UTF-8, plus some headroom) within 1,945,600 bytes by shortening the
        // largest text block, and as a last resort dropping the screenshot. At most 30 rounds.
        internal static void Fit(Dictionary<string, object> d)
        {
            // Each round serializes the whole dictionary, adds 4096 bytes of headroom and returns
            // once the total fits. Otherwise it shortens the longest of log, diagnostics, selftest
            // and body that is over 20000 characters; when none is, it removes the screenshot;
            // when that is gone too, it returns. MaxJsonLength is raised so that measuring an
            // oversized request does not make Serialize throw.
            var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
            for (int round = 0; round < 30; round++)
            {
                int bytes = System.Text.Encoding.UTF8.GetByteCount(js.Serialize(d)) + 4096;
                if (bytes <= 1945600) return;
                string worst = null;
                // Starting worstLen at 20000 means blocks of 20000 characters or fewer are never
                // picked; between blocks of equal length the first in the list order wins, since
                // the comparison is strict.
                int worstLen = 20000;
                foreach (string k in new[] { "log", "diagnostics", "selftest", "body" })
                {
                    object o;
                    if (d.TryGetValue(k, out o) && o != null && o.ToString().Length > worstLen) { worst = k; worstLen = o.ToString().Length; }
                }
                if (worst != null)
                {
                    string s = d[worst].ToString();
                    // Cuts the overshoot plus 20000 extra characters, and the three-quarter cap
                    // below guarantees each round shrinks the block by at least a quarter.
                    // Example: a 600000-character log in a request of 2104096 bytes gives keep =
                    // max(10000, 600000 - 158496 - 20000) = 421504, and min with 450000 leaves
                    // 421504.
                    int keep = Math.Max(10000, s.Length - (bytes - 1945600) - 20000); // never below 10 KB
                    keep = Math.Min(keep, s.Length * 3 / 4);
                    // The body keeps its beginning, where the description starts; the other blocks
                    // keep their end, the most recent lines, with the marker in front.
                    d[worst] = worst == "body"
                        ? s.Substring(0, keep) + "\r\n... (shortened to fit the report)"
                        : "(shortened to fit the report)\r\n..." + s.Substring(s.Length - keep);
                }
                else if (d.ContainsKey("screenshot")) d.Remove("screenshot");
                else return; // nothing else to remove
            }
        }

        /// <summary>
        /// Reads the service log under the common application data folder. A file longer than twice
        /// maxChars bytes is read from that many bytes before its end; then the last lines are kept
        /// and cut to the last maxChars characters. Example with 300 and 250000: a 5 MB log is read
        /// from 500000 bytes before its end. A missing or unreadable file yields a parenthesized
        /// message instead of an exception.
        /// </summary>
        private static string LogTail(int lines, int maxChars)
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix\\service.log");
                if (!File.Exists(path)) return "(no service log)";
                // Read only the end of the file - a month of log can be large.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // The open above shares ReadWrite and Delete, so the file can be read while
                    // another process holds it open for writing.
                    if (fs.Length > maxChars * 2) fs.Seek(-maxChars * 2, SeekOrigin.End);
                    // Line endings are normalized to \n before splitting, so \r\n logs leave no \r
                    // at the end of each line.
                    string all = new StreamReader(fs).ReadToEnd().Replace("\r\n", "\n");
                    string[] lns = all.Split('\n');
                    // The Math.Max with 0 keeps every line when the file has fewer lines than
                    // requested.
                    string tail = string.Join("\n", lns.Skip(Math.Max(0, lns.Length - lines)).ToArray());
                    return tail.Length > maxChars ? tail.Substring(tail.Length - maxChars) : tail;
                }
            }
            catch (Exception e) { return "(service log not readable: " + e.Message + ")"; }
        }

        /// <summary>
        /// Renders only the owner window with DrawToBitmap, scales it to at most 1400 pixels wide
        /// and encodes it as JPEG. Qualities 80, 65, 50 and 35 are tried in turn until the result
        /// is under 480 KB; the quality-35 result is returned whatever its size. A null or
        /// minimized owner, or any exception, gives null.
        /// </summary>
        private byte[] Screenshot()
        {
            try
            {
                Form f = _owner;
                if (f == null || f.WindowState == FormWindowState.Minimized) return null;
                using (var bmp = new Bitmap(f.Width, f.Height))
                {
                    f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                    // Example: a 2800-pixel-wide window scales by 0.5 to 1400 pixels wide; a
                    // 1100-pixel window keeps scale 1.0, so small windows are never enlarged.
                    double scale = Math.Min(1.0, 1400.0 / bmp.Width);
                    using (var small = new Bitmap(bmp, (int)(bmp.Width * scale), (int)(bmp.Height * scale)))
                    {
                        // First throws if no JPEG encoder is present; the catch below turns that
                        // into a null result.
                        var enc = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                        foreach (long q in new long[] { 80, 65, 50, 35 })
                        {
                            using (var ms = new MemoryStream())
                            {
                                var ep = new System.Drawing.Imaging.EncoderParameters(1);
                                ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);
                                small.Save(ms, enc, ep);
                                if (ms.Length < 480 * 1024 || q == 35) return ms.ToArray();
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Writes the captured bytes to a fixed file name in the temp folder, overwriting any
        /// earlier one, and opens it with the shell's default handler for .jpg; failures are
        /// reported in the status line.
        /// </summary>
        private void ViewShot()
        {
            if (_shotJpg == null) return;
            try
            {
                string p = Path.Combine(Path.GetTempPath(), "quametix-report-screenshot.jpg");
                File.WriteAllBytes(p, _shotJpg);
                Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
            }
            catch (Exception e) { Say("The picture cannot be shown: " + e.Message, false); }
        }

        // The whole report as readable text, used by the preview and the saved file.
        private string AsText(Dictionary<string, object> d)
        {
            // Reads kind, title, contact, body and sysinfo without checks, relying on Payload
            // always setting them; the optional sections appear only for keys that are present.
            // The computer name and fingerprint are read from the environment and License, not
            // from the dictionary.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine((d["kind"].ToString() == "feature" ? "FEATURE REQUEST" : "BUG REPORT") + ": " + d["title"]);
            sb.AppendLine("Contact: " + (d["contact"].ToString().Length > 0 ? d["contact"] : "(none)"));
            sb.AppendLine("Computer: " + Environment.MachineName + "  fingerprint " + License.Fingerprint);
            sb.AppendLine();
            sb.AppendLine(d["body"].ToString());
            sb.AppendLine();
            sb.AppendLine("---- THIS COMPUTER ----");
            sb.AppendLine(d["sysinfo"].ToString());
            if (d.ContainsKey("selftest"))
            {
                sb.AppendLine();
                sb.AppendLine("---- SYSTEM SELF-TEST ----");
                sb.AppendLine(d["selftest"].ToString());
            }
            if (d.ContainsKey("diagnostics"))
            {
                sb.AppendLine();
                sb.AppendLine("---- DIAGNOSTICS ----");
                // Diagnostics and log line endings are turned into \r\n so both show their line
                // breaks in the preview TextBox.
                sb.AppendLine(d["diagnostics"].ToString().Replace("\r\n", "\n").Replace("\n", "\r\n"));
            }
            if (d.ContainsKey("log"))
            {
                sb.AppendLine();
                sb.AppendLine("---- PROTECTION LOG ----");
                sb.AppendLine(d["log"].ToString().Replace("\n", "\r\n"));
            }
            if (d.ContainsKey("screenshot"))
            {
                sb.AppendLine();
                sb.AppendLine("---- SCREENSHOT ----");
                // A long value is the Base64 picture from a sending build and is summarized; short
                // values are the preview's size line or an empty string.
                sb.AppendLine(d["screenshot"].ToString().Length < 200 ? d["screenshot"].ToString() : "(attached picture)");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shows Build(true) in a read-only, unwrapped, monospaced box, followed by a line with the
        /// computer name and license fingerprint. Building can collect diagnostics, so the first
        /// preview may take a while; later ones reuse the cache.
        /// </summary>
        private void Preview()
        {
            using (var f = new Form { Text = "What will be sent", Width = 760, Height = 600, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false })
            {
                var t = new TextBox
                {
                    Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                    Font = new Font("Consolas", 9f), BackColor = Color.White,
                    Text = AsText(Build(true)) + "\r\n(plus: computer name " + Environment.MachineName + ", license fingerprint " + License.Fingerprint + ", license key - for the ticket)"
                };
                f.Controls.Add(t);
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Send and SaveToFile both need a non-blank title and a trimmed description of at least 10
        /// characters; the first failing check writes to the status line, focuses its box and
        /// returns false.
        /// </summary>
        private bool Valid()
        {
            if (_title.Text.Trim().Length == 0) { Say("Please give it a short title.", false); _title.Focus(); return false; }
            if (_body.Text.Trim().Length < 10) { Say("Please describe it in a few words.", false); _body.Focus(); return false; }
            return true;
        }

        /// <summary>
        /// Writes a status message, colored by ok so success and failure look different.
        /// </summary>
        private void Say(string t, bool ok) { _status.Text = t; _status.ForeColor = ok ? Color.FromArgb(0x00, 0x78, 0x32) : Color.FromArgb(0xc8, 0x00, 0x00); }

        /// <summary>
        /// Runs on the UI thread only until the worker starts: it validates, remembers the e-mail,
        /// builds the request without self-test and diagnostics, and disables Send so a second
        /// click cannot start another request. The two checkbox states are copied to locals so the
        /// worker does not read controls. The worker adds the slow parts, calls Fit, sends through
        /// AiRelayClient.Call and posts the outcome back with BeginInvoke.
        /// </summary>
        private void Send()
        {
            if (!Valid()) return;
            try { MainFormReg.Set("FeedbackContact", _contact.Text.Trim()); } catch { }
            var req = Build(false);
            bool withTest = _selftest.Checked;
            bool withDiag = _diag.Checked;
            _send.Enabled = false;
            Say(withTest ? "Running the system self-test (about 10 s), then sending..." : "Sending...", true);
            Cursor = Cursors.WaitCursor;
            var t = new System.Threading.Thread(delegate ()
            {
                string ticket = null, err = null;
                try
                {
                    // The self-test and the diagnostics are collected here, off the UI thread, before sending.
                    // Both can be long, so the request is shortened below if it would not fit the limit.
                    if (withTest)
                    {
                        // Self-test output is scrubbed; when it throws, a failure message takes
                        // its place so the report still goes out.
                        try { req["selftest"] = ProblemReport.Scrub(SelfTest.FullReport()); }
                        catch (Exception te) { req["selftest"] = "(self-test failed: " + te.Message + ")"; }
                    }
                    if (withDiag)
                    {
                        // Reuses diagnostics already collected for a preview; otherwise they are
                        // collected on this worker thread and stored in the shared cache field.
                        if (_diagText == null)
                        {
                            try { _diagText = BugDiagnostics.Collect(); }
                            catch (Exception de) { _diagText = "(diagnostics failed: " + de.Message + ")"; }
                        }
                        req["diagnostics"] = _diagText;
                    }
                    // Fit runs only after the slow parts are added, since they are what can push
                    // the request over the size limit.
                    Fit(req);
                    // Wrapped in try because BeginInvoke throws once the dialog's handle is gone.
                    try { BeginInvoke(new Action(delegate { Say("Sending...", true); })); } catch { }
                    var res = AiRelayClient.Call(req, 60, false);
                    object o;
                    // A ticket number means success; otherwise the server's error text, or a fixed
                    // message when there is none, becomes the failure reason.
                    if (res.TryGetValue("ticket", out o) && o != null) ticket = o.ToString();
                    else err = (res.TryGetValue("error", out o) && o != null) ? o.ToString() : "no ticket number came back";
                }
                catch (AiRelayClient.UntrustedCertificate)
                {
                    // This catch precedes the general one so the certificate case gets its own
                    // explanation.
                    err = "the Quametix server's certificate is not confirmed yet (Help > License > Check license confirms it)";
                }
                catch (Exception e) { err = e.Message; }
                try
                {
                    // Back on the UI thread both outcomes restore the cursor and re-enable Send;
                    // success shows the ticket and closes with OK, failure keeps the dialog open
                    // with the reason and a hint to save the report instead.
                    BeginInvoke(new Action(delegate
                    {
                        Cursor = Cursors.Default;
                        _send.Enabled = true;
                        if (ticket != null)
                        {
                            MessageBox.Show(this, "Thank you! Your " + (_feature.Checked ? "feature request" : "bug report") + " was received."
                                + "\n\nTicket number: " + ticket + "\n(please quote it if you contact us about this)",
                                this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            DialogResult = DialogResult.OK;
                            Close();
                        }
                        else Say("Not sent: " + err + "\nYou can save the report as a file and send it by e-mail instead.", false);
                    }));
                }
                catch { }
            });
            // A background thread, so an unfinished send does not keep the process alive after the
            // application exits.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Writes the report as UTF-8 text to a file chosen in a save dialog whose suggested name
        /// holds the kind and the current local time. Unlike Send it runs the self-test
        /// synchronously on the UI thread under a wait cursor and does not call Fit, so the file
        /// keeps the full texts. A ticked screenshot is written beside it with the same name and a
        /// .jpg extension.
        /// </summary>
        private void SaveToFile()
        {
            if (!Valid()) return;
            using (var dlg = new SaveFileDialog
            {
                Filter = "Text file (*.txt)|*.txt",
                FileName = "Quametix-" + (_feature.Checked ? "feature-request" : "bug-report") + "-"
                    + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Build(false) leaves self-test and diagnostics null; they are filled in below
                // from the ticked boxes.
                var full = Build(false);
                // Whatever box is ticked goes into the saved file.
                if (_selftest.Checked)
                {
                    Cursor = Cursors.WaitCursor;
                    try { full["selftest"] = ProblemReport.Scrub(SelfTest.FullReport()); }
                    catch (Exception te) { full["selftest"] = "(self-test failed: " + te.Message + ")"; }
                    finally { Cursor = Cursors.Default; }
                }
                if (_diag.Checked) full["diagnostics"] = Diagnostics();
                File.WriteAllText(dlg.FileName, AsText(full) + "\r\nComputer: " + Environment.MachineName + "  fingerprint " + License.Fingerprint + "\r\n", Encoding.UTF8);
                if (_shotJpg != null && _shot.Checked)
                    File.WriteAllBytes(Path.ChangeExtension(dlg.FileName, ".jpg"), _shotJpg);
                Say("Saved: " + dlg.FileName + ((_shot.Checked && _shotJpg != null) ? " (+ .jpg screenshot)" : ""), true);
            }
        }
    }
}
