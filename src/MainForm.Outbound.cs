/*
 * Decides what a program whose outbound connection is blocked may do, asks the user, and applies
 * the answer. OutboundPrompt collects the signature, DNS name, tunnel kind and any
 * certificate-revocation check for a blocked connection. It asks OutboundReco for a recommended
 * action and shows a dialog whose buttons return a choice key; the chosen duration is left
 * separately in _promptFor. ChangeOutbound reads a program's stored scope from _guard, lets the
 * user edit it and passes it to ApplyOutboundScope, which writes it back and reports on the status
 * bar. RemoveOutboundDecisions and AskOutboundAi act on rows of the allowed-programs list, and
 * IsAddressSpec validates the addresses typed into the scope dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Picks the recommended action and its explanation by testing cases in a fixed order, and
        /// the first match wins: internet-bound IPv6 tunnel, kernel, lsass, core Windows processes,
        /// unsigned programs reaching outside, private destinations, script hosts, revocation
        /// checks, then ordinary signed programs. OutboundPrompt compares each button caption with
        /// the action string and bolds the exact match. Example: a validly signed program under
        /// ...\app-5.1.4\ reaching a public address with no revocation check ends in the last block
        /// with 'Allow (all versions)'.
        /// </summary>
        private void OutboundReco(FwEvent fe, string path, Signature.Status sig, string certIssuer, string certHost,
                                  out string action, out string reason)
        {
            // Lower-cased file name used for the name sets below; a null or empty path gives an
            // empty name.
            string exe = string.IsNullOrEmpty(path) ? "" : Path.GetFileName(path).ToLowerInvariant();
            // Loopback counts as local, so a loopback destination takes the LAN branches and never
            // the unsigned-external Block.
            bool lan = IsLan(fe.DstIp) || IsLoopback(fe.DstIp);
            // Computed once; a non-null value names the tunnel and is spliced into the reason
            // text, e.g. 'Teredo' for UDP 3544.
            string tunnel = TunnelKind(fe);

            // The automatic 6to4 / ISATAP / Teredo IPv6 tunnels reaching the INTERNET: the only recommendation is Block.
            // (Toward a private/LAN address the ordinary advice below applies.)
            if (tunnel != null && !lan)
            {
                action = "Block";
                reason = "This is the Windows " + tunnel + " IPv6 tunnel trying to reach the internet. These automatic tunnels are obsolete and carry IPv6 past your IPv4 firewall thinking - Block, and switch them off with the security scan (Security > Run security scan).";
                return;
            }

            // SYSTEM (PID 4) = NT kernel network I/O - SMB, the NetBIOS session service, tunnels: LAN is normal, the internet is not.
            if (IsKernel(fe, path))
            {
                // This test comes before every name check, so PID 4 or the path 'System' is judged
                // only by destination: LAN gives Allow LAN, anything else Block.
                if (lan) { action = "Allow LAN"; reason = "Windows itself (file sharing, discovery...) talking to your local network - normal. Keep it LAN-only."; }
                else { action = "Block"; reason = "Windows itself (the kernel: file sharing, tunnels) trying to reach the INTERNET - it has no reason to. Block."; }
                return;
            }

            // A private destination that the LAN scope does NOT cover (shared / carrier-grade ranges) only gets "Allow this IP".
            var lanCovered = lan && NetProfile.LanRuleCovers(fe.DstIp);

            // which programs belong to the operating system - mostly LAN, bar the few that legitimately also use the internet
            var windowsCore = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "lsass.exe","logonui.exe","winlogon.exe","services.exe","smss.exe","csrss.exe","wininit.exe","spoolsv.exe","taskhostw.exe","dllhost.exe","rundll32.exe" };

            // lsass has its own branch so that none of its outcomes is an internet allow. It gets
            // Allow this IP for an uncovered private address and Allow LAN otherwise, even for a
            // revocation check.
            if (exe == "lsass.exe")
            {
                // lanCovered can only be true when lan is true, so this is the
                // private-but-uncovered case.
                if (lan && !lanCovered)
                {
                    action = "Allow this IP"; reason =
                        "lsass talks to your domain controllers - it never reaches the internet. It is in a shared / carrier-grade address range (100.64.0.0/10, used by some ISPs and VPNs) that 'Allow LAN' deliberately does not cover. Allow this IP if it is your DC."; return;
                }
                // a certificate revocation check toward the internet: the text names the purpose. Recommendation unchanged: still LAN.
                if (!lan && certIssuer != null)
                {
                    action = "Allow LAN";
                    // certHost is shown as 'host = issuer' only when it is known; otherwise only
                    // the issuer appears.
                    reason = "This is a certificate revocation check (" + (string.IsNullOrEmpty(certHost) ? "" : certHost + " = ") + certIssuer +
                        "). For lsass it is not needed: if it is blocked, Windows logon and browsers continue (soft-fail). Only strict tools may report 'revocation server offline'. lsass holds the sign-in credentials - Quametix never lets it reach the internet. LAN only keeps sign-in to your domain controllers working. (Even tighter: only your domain controllers.)";
                    return;
                }
                // Default lsass advice, for LAN destinations and for internet destinations where
                // no revocation check was detected.
                action = "Allow LAN"; reason =
                    "lsass talks to your domain controllers on the LAN. lsass holds the sign-in credentials - Quametix never lets it reach the internet. (Even tighter: only your domain controllers.)"; return;
            }

            // This if/else-if chain sets action exactly once and the method ends after it.
            // Example: spoolsv.exe gets Allow LAN for both a covered LAN address and the internet,
            // because this test comes before the unsigned check.
            if (windowsCore.Contains(exe))
            {
                if (lan && !lanCovered)
                {
                    action = "Allow this IP"; reason =
                        "A core Windows process with little or no legitimate internet need. It is in a shared / carrier-grade address range (100.64.0.0/10, used by some ISPs and VPNs) that 'Allow LAN' deliberately does not cover. Allow only this IP if you recognise it, or Block.";
                    return;
                }
                action = "Allow LAN"; reason = "A core Windows process with little or no legitimate internet need - keep it LAN-only, or Block.";
            }
            else if (sig != Signature.Status.Valid && !lan)
            {
                // Both Invalid and Unsigned signatures land here, but only for external
                // destinations. Because this comes before the revocation branch, an unsigned
                // program doing a certificate check is still told to Block.
                action = "Block"; reason =
                    "Unsigned program reaching an EXTERNAL address - a common malware trait. Block unless you deliberately started it.";
            }
            else if (lan && !lanCovered)
            {
                // The same shared/carrier-grade case as above, here for any other program,
                // including unsigned ones on private addresses.
                action = "Allow this IP"; reason =
                    "Destination is on a private network, not the internet. It is in a shared / carrier-grade address range (100.64.0.0/10, used by some ISPs and VPNs) that 'Allow LAN' deliberately does not cover. Allow this IP if you recognise it, otherwise Ignore.";
            }
            else if (lan)
            {
                action = "Allow LAN"; reason = "The destination is on your local network, so Allow LAN keeps it local and still blocks the internet.";
            }
            else if (ScriptHosts.Contains(exe))
            {
                // Only validly signed programs with an external destination get this far, so a
                // script host here is signed but risky. The advice is limited to this one
                // destination.
                action = "Allow this IP"; reason =
                    "A script / command tool (" + exe + ") - signed by Microsoft, but attackers use it to download and run their code. Allow only this destination if you started it (a script or tool you know), otherwise Block.";
            }
            else if (certIssuer != null && sig == Signature.Status.Valid)
            {
                // Windows asks the certificate's issuer whether it was revoked - on an HTTPS connection too, even though the
                // website is fine. Recognise it, name who is asking, and offer the one bounded rule that lets it through
                // (Port 80 for the HTTP CRLs/OCSP lookups, plus 443 only when that is the port that was asked for).
                action = "Allow certificate checks"; reason =
                    "This is a certificate revocation check (" + (string.IsNullOrEmpty(certHost) ? "" : certHost + " = ") + certIssuer +
                    "): Windows checks whether a website's certificate was revoked. Blocked, secure connections can fail ('revocation server offline'). Allow certificate checks lets " + exe + " use only port 80 (plain certificate lookups) on the internet" + (fe.DstPort == 443 ? " - and 443, as asked here" : "") + "; everything else stays blocked.";
            }
            else
            {
                // Gives the first version-looking folder in the path, or null; only a non-null
                // result together with a valid signature yields the all-versions advice.
                string verFolder = VersionFolder(path);
                if (sig == Signature.Status.Valid && verFolder != null)
                {
                    // Signed program whose path carries a version folder (%APPDATA%\Programs\...\app-5.1.4, ~\versions\1.3.814...)
                    // : the normal per-file Allow rule dies the moment the program updates to the next folder - "Allow (all versions)"
                    // keeps it working.
                    action = "Allow (all versions)"; reason =
                        "Signed by a verified publisher, and it lives in a version folder (" + verFolder + ") that changes with every update - 'Allow (all versions)' keeps it allowed after updates (only new versions from the same publisher).";
                }
                else if (sig == Signature.Status.Valid)
                {
                    action = "Allow (all)"; reason = "Digitally signed by a verified publisher - generally safe to allow if you recognise the app.";
                }
                else
                {
                    action = "Allow this IP"; reason = "Unknown publisher reaching an external address - if you expected this, allow only this IP; otherwise Block.";
                }
            }
        }

        // PID 4 is how TCP reports the kernel layer: SMB/file sharing across the LAN, NetBIOS and friends - shown as "System".
        // The system is also recognisable by EXE path: some network alerts only carry the path.
        private static bool IsKernel(FwEvent fe, string path)
        {
            // Either test is enough; the path comparison ignores letter case, and a null path
            // simply fails it.
            return fe.Pid == 4 || string.Equals(path, "System", StringComparison.OrdinalIgnoreCase);
        }

        // The obsolete Windows IPv6 tunnels:
        //  - 6to4: the public relay range 192.88.99.x.
        //  - IP 41 = 6to4/ISATAP: protocol-numbered IPv4 packets.
        //  - UDP 3544 = Teredo.
        private static string TunnelKind(FwEvent fe)
        {
            // The relay-range test runs first, so protocol-41 traffic to 192.88.99.x is named
            // '6to4' rather than '6to4/ISATAP'. A null destination is treated as empty.
            if ((fe.DstIp ?? "").StartsWith("192.88.99.")) return "6to4";
            if (fe.ProtoNum == 41) return "6to4/ISATAP";
            // Teredo needs both port 3544 and the protocol string exactly 'UDP', compared
            // case-sensitively.
            if (fe.DstPort == 3544 && fe.Protocol == "UDP") return "Teredo";
            return null;
        }

        // "Allow (all versions)" anchors its allow rule to the version FOLDER, so the rule keeps working when a per-user install
        // (%APPDATA%\Programs\App\app-5.1.4) or any \versions\<version>\ layout updates to a new version. OS directories are never
        // part of this - those belong to Windows updates, not to programs.
        private static string VersionFolder(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                // The forced trailing backslash means a sibling such as C:\WindowsApps\... is not
                // taken for the Windows directory.
                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
                if (path.StartsWith(win, StringComparison.OrdinalIgnoreCase)) return null;
            }
            catch { }
            // If the Windows-folder lookup threw, that exclusion is skipped and scanning still
            // runs. Forward slashes are normalised so both separators split.
            var segs = path.Replace('/', '\\').Split('\\');
            // The last segment is the file name and is never examined, so an executable named like
            // a version cannot match. Segments are checked left to right and the first hit wins.
            for (int i = 0; i < segs.Length - 1; i++)
            {
                if (VerSeg.IsMatch(segs[i])) return segs[i];
                if (segs[i].Equals("versions", StringComparison.OrdinalIgnoreCase) && i + 2 < segs.Length) return "versions\\" + segs[i + 1];
            }
            return null;
        }

        /// <summary>
        /// Shows the modal decision dialog for one blocked connection and returns the key of the
        /// clicked button: allver, all, certs, lan, ip, block, ignore or later. Any other way of
        /// closing it leaves 'later'. The chosen duration is not returned; it stays in _promptFor,
        /// which starts as 'always' and changes only when the Allow combo box changes.
        /// </summary>
        private string OutboundPrompt(FwEvent fe)
        {
            // The dialog asks about THE PROGRAM, whoever triggers it: first connect, add-attempt or leftover Block - all funnel here.
            _promptFor = "always";
            // Every later file check, label, signature lookup and the recommendation use this
            // converted path.
            string path = NtPath.ToDos(fe.Process);
            string dst = fe.DstIp + (fe.DstPort > 0 ? ":" + fe.DstPort : "");
            string choice = "later";                          // X-button = LATER: a random close creates no rule
            // signer is only meaningful when the status is Valid, and every label below shows it
            // only then.
            var sig = Signature.Check(path, out string signer);
            string desc = FileDescLine(path);

            using (var f = new Form
            {
                Text = "Outbound - allow program?",
                Width = 960,
                Height = 410,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true          // bring it in front
            })
            {
                f.Controls.Add(new Label { Left = 14, Top = 12, Width = 620, Height = 18, Text = "A program is trying to connect OUT and is currently blocked:" });
                // Kernel traffic has no file, so the name line, signature line and AI context
                // switch to fixed descriptions when this is true.
                bool kernel = IsKernel(fe, path);
                f.Controls.Add(new Label
                {
                    Left = 14,
                    Top = 32,
                    Width = 790,
                    Height = 36,
                    Font = new Font(Font, FontStyle.Bold),
                    Text = kernel ? "System  (PID 4 - the Windows kernel)\nNot a program file: network traffic Windows creates itself - file sharing (SMB), NetBIOS, IPv6 tunnels" : Path.GetFileName(path) + "\n" + path
                });

                var open = new Button { Left = 824, Top = 32, Width = 115, Text = "Open folder" };
                open.Click += (_, __) =>
                {
                    // /select, takes ONE argument: the path must be quoted INSIDE the argument itself.
                    // Path.GetDirectoryName yields \\server\share for UNC files - \\ is not a parent dir.
                    string dir;
                    // GetDirectoryName throws on malformed paths; that is folded into the same
                    // 'nothing to open' case.
                    try { dir = Path.GetDirectoryName(path); } catch { dir = null; }
                    if (string.IsNullOrEmpty(dir) || dir == @"\\") { SystemSounds.Exclamation.Play(); return; }    // nothing sensible to open (UNC root, bad path)
                    // If OpenInExplorer throws, the directory itself is started through
                    // Process.Start; if that fails too, the exclamation sound is the only
                    // feedback.
                    try { OpenInExplorer(path); }                                              // desktop's explorer.exe - never an elevated /select,
                    catch { try { Process.Start(new ProcessStartInfo(dir)); } catch { SystemSounds.Exclamation.Play(); } }   // file vanished / no shell: "nothing here anymore"
                };
                // Only paths containing a drive specifier ':\' enable the button, so UNC paths,
                // 'System' and empty paths leave it disabled.
                open.Enabled = !string.IsNullOrEmpty(path) && path.IndexOf(@":\", StringComparison.Ordinal) >= 0;
                f.Controls.Add(open);
                // Its click handler is attached further down, after the recommendation exists,
                // because the AI context includes it.
                var ask = new Button { Left = 824, Top = 64, Width = 115, Text = "Ask AI..." };
                f.Controls.Add(ask);
                if (!string.IsNullOrEmpty(desc))
                    f.Controls.Add(new Label { Left = 14, Top = 72, Width = 790, Height = 16, Text = desc, ForeColor = Color.DimGray });
                // Colours follow the state: green for Valid or kernel, orange for Invalid, red for
                // anything else.
                f.Controls.Add(new Label
                {
                    Left = 14,
                    Top = 92,
                    Width = 790,
                    Height = 16,
                    Text = kernel ? "Part of Windows (no file to sign)" : sig == Signature.Status.Valid ? "Signed by: " + signer : sig == Signature.Status.Invalid ? "SIGNED but NOT TRUSTED - expired/untrusted/tampered (be careful)" : "UNSIGNED - no digital signature (be careful)",
                    ForeColor = kernel || sig == Signature.Status.Valid ? Color.FromArgb(0, 130, 0) : sig == Signature.Status.Invalid ? Color.FromArgb(200, 120, 0) : Color.FromArgb(200, 0, 0),
                    Font = new Font(Font, FontStyle.Bold)
                });

                // An empty DNS answer is replaced by the revocation-check host a few lines below
                // when one is known.
                var host = DnsCache.Host(fe.DstIp);
                var tunnel = TunnelKind(fe);
                string certHost = null;                                           // memo-completed host of a revocation check (shown, remembered too)
                // Revocation detection only runs for non-kernel traffic to non-LAN, non-loopback
                // addresses. Elsewhere certIssuer and certHost stay null, which removes the
                // certificate button and texts.
                string certIssuer = !kernel && !IsLan(fe.DstIp) && !IsLoopback(fe.DstIp) ? CertChecks.Detect(fe, out certHost) : null;
                if (string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(certHost)) host = certHost;   // no DNS answer: the memoized name is the best name there is
                // lsass narrows the choices offered below and turns the tip red.
                bool lsass = OutboundGuard.IsLsass(path);
                bool external = !IsLan(fe.DstIp) && !IsLoopback(fe.DstIp);
                // The 'public relay' suffix appears only for the 192.88.99.x case, not for
                // protocol-41 or Teredo tunnels.
                f.Controls.Add(new Label
                {
                    Left = 14, Top = 118, Width = 920,
                    Text = "Destination: " + dst + "  (" + fe.Protocol + ")" + (string.IsNullOrEmpty(host) ? "" : "   " + host) + "   -   " +
                           (IsLan(fe.DstIp) ? "your local network" : "INTERNET address") + (tunnel != null && (fe.DstIp ?? "").StartsWith("192.88.99.") ? " (public " + tunnel + " relay)" : "") +
                           (certIssuer != null ? "   -   certificate check (" + certIssuer + ")" : "")
                });

                // 'Who is' describes the DESTINATION - it works before (or without) any decision.
                var whoIs = new Button { Left = 14, Top = 142, Width = 86, Text = "Who is" };
                // Empty until Who is is clicked, and cleared again whenever the duration changes.
                var whoIsText = new Label { Left = 108, Top = 144, Width = 470, Height = 54, ForeColor = Color.Gray, Text = "" };

                // 'Allow:' duration - applies to every Allow choice below; ignored by 'all versions'
                f.Controls.Add(new Label { Left = 600, Top = 146, AutoSize = true, Text = "Allow:" });
                var forBox = new ComboBox { Left = 646, Top = 142, Width = 190, DropDownStyle = ComboBoxStyle.DropDownList };
                forBox.Items.AddRange(ForTexts);
                forBox.SelectedIndex = 0;
                // Math.Max guards against index -1. The pick is written to _promptFor at once, so
                // it stands even if the user then chooses 'Later'.
                forBox.SelectedIndexChanged += (_, __) => { whoIsText.Text = ""; _promptFor = ForKeys[Math.Max(0, forBox.SelectedIndex)]; }; // the duration is its own answer - the computed description is for the next click
                Tips.SetToolTip(forBox, "For the Allow buttons (not 'all versions'): when the time is up, Quametix removes the allow and asks again at the next connection.");
                f.Controls.Add(forBox);

                // Evaluated on each click, with host already filled from DNS or from the
                // revocation memo.
                whoIs.Click += (_, __) => whoIsText.Text = MakeIdentityNote(fe, sig, host, path);
                f.Controls.Add(whoIs);
                f.Controls.Add(whoIsText);

                // Computed once, before any button exists, because addRow compares every caption
                // with recoAction.
                OutboundReco(fe, path, sig, certIssuer, certHost, out string recoAction, out string recoReason);
                bool noAllowVersions = lsass;                       // lsass is never 'all versions'
                bool narrow = lsass && external;                    // lsass to the internet: no "Allow this IP"
                // lsass never gets the certificate button, even when a revocation check was
                // detected.
                bool certButton = certIssuer != null && !lsass;
                // This list is used only through its Count, to size the buttons; the buttons
                // themselves come from the addRow calls. It holds at most eight entries: two allow
                // rows, certificates, LAN, this IP and three closing choices.
                var choices = new List<string>();
                if (!noAllowVersions) { choices.Add("Allow (all versions)"); choices.Add("Allow (all)"); }
                if (certButton) choices.Add("Allow certificate checks");
                choices.Add("LAN only");
                if (!narrow) choices.Add("Allow this IP");          // lsass never to public internet
                choices.AddRange(new[] { "Block", "Ignore", "Later" });
                string chat = null;

                ask.Click += (_, __) =>
                {
                    // The question goes with a context block that holds the program line, the
                    // recommendation and its reason, plus notes for tunnels and revocation checks;
                    // f is the owner window.
                    AskAi(
                        "Why is " + Path.GetFileName(path) + " connecting to " + dst + (host == null ? "" : " (" + host + ")") + "? Is this normal - what would Block / Allow (LAN only) / a specific address do, and what do you recommend?",
                        ChatContext(fe, "Program: " + (kernel ? "System (the Windows kernel) - no file on disk" : Path.GetFileName(path)) + " (" + path + ")" + (sig == Signature.Status.Valid ? "  signed by " + signer : kernel ? "  (Windows itself)" : "  UNSIGNED") + (string.IsNullOrEmpty(desc) ? "" : "  -  " + desc) + "\nCurrent recommendation: " + recoAction + " - " + recoReason + (tunnel != null ? "\nIPv6 TUNNEL: Windows firewall rules are silently ignored for " + tunnel + " tunnel traffic; Quametix blocks it from the kernel." : "") + (certIssuer != null ? "\nCERTIFICATE REVOCATION CHECK (not a website): the host certificate's issuer " + (string.IsNullOrEmpty(certHost) ? "" : "(" + certHost + ") ") + "asks for its revocation status. The connection is normal; a program blocked here makes TLS/HTTPS connections fail ('revocation server offline') - 'Allow certificate checks' fixes that with one bounded rule (port 80, and 443 when asked here)." : "")),
                        f);
                    lock (_promptMark) _lastPrompt = DateTime.UtcNow;    // the user IS deciding: the think-over pause is not a connection race
                };

                f.FormClosing += (_, e) =>
                {
                    // A close that did not come from a choice button is hidden at once by setting
                    // opacity to zero, and choice stays 'later'.
                    if ((ModifierKeys & Keys.Control) == Keys.Control) e.Cancel = true;      // keep the panel open so Who is / Ask AI can really be read
                    else if (f.DialogResult != DialogResult.OK) f.Opacity = 0;
                };

                f.Controls.Add(new Label
                {
                    Left = 14,
                    Top = 208,
                    Width = 920,
                    Height = 50,
                    Text = "➜ Recommended: " + recoAction + "   -   " + recoReason,
                    ForeColor = Color.FromArgb(0, 90, 160),
                    Font = new Font(Font, FontStyle.Bold)
                });

                // Left edge of the next button; each addRow call advances it.
                int btnX = 14;
                // Eight buttons at 112 pixels span 896, and seven at 128 also span 896; eight at
                // 128 would need 1024 and overrun the 960-pixel form.
                int btnW = choices.Count > 7 ? 112 : 128;
                // Shows the text of the button under the pointer, and otherwise the recommended
                // button's text.
                var hint = new Label { Left = 14, Top = 312, Width = 920, Height = 34, ForeColor = Color.FromArgb(60, 60, 60) };
                var tip = new Label
                {
                    Left = 14,
                    Top = 346,
                    Width = 920,
                    Height = 16,
                    ForeColor = lsass ? Color.FromArgb(160, 0, 0) : Color.Gray,
                    Text = lsass ? "lsass holds the sign-in credentials - Quametix never lets it reach the internet. Only LAN / VPN choices are offered." : "Tip: point at a button to see what it does."
                };
                f.Controls.Add(hint);
                f.Controls.Add(tip);
                // Set by addRow when a caption matches recoAction; it stays empty if no caption
                // matches.
                string recoHint = "";

                // one button per choice; pointing at it explains it, a click closes the prompt with its answer
                Action<string, string, string> addRow = (caption, key, text) =>
                {
                    // btnX and btnW are captured, so each call places its button one step further
                    // right; shrinking the width by 6 leaves the gap.
                    var b = new Button { Left = btnX, Top = 266, Width = btnW - 6, Height = 36, Text = caption };
                    // Only an exact caption match counts, so a caption must spell the
                    // recommendation string the same way to be bolded and used as the default
                    // hint.
                    if (caption == recoAction) { b.Font = new Font(Font, FontStyle.Bold); recoHint = text; hint.Text = text; }
                    b.MouseEnter += (_, __) => hint.Text = text;
                    b.MouseLeave += (_, __) => hint.Text = recoHint;
                    // The key, not the caption, is what OutboundPrompt returns.
                    b.Click += (_, __) => { choice = key; f.DialogResult = DialogResult.OK; };
                    f.Controls.Add(b);
                    btnX += btnW;
                };

                if (!noAllowVersions)
                {
                    addRow("Allow (all versions)", "allver",
                           "Allow " + Path.GetFileName(path) + " to connect anywhere - and KEEP allowing it after updates. Quametix trusts the program NAME, so a new version in a new folder is allowed automatically. Best for programs that update themselves (browsers, Teams, Claude Code). Note: any program with this name is trusted.");
                    addRow("Allow (all)", "all",
                           "Allow THIS exact file (" + path + ") to connect anywhere, LAN and internet. If an update installs it in a different folder, Quametix asks again.");
                }
                // When certificate checks are not the recommendation, the hint adds that the rule
                // is by port, not by host.
                if (certButton)
                    addRow("Allow certificate checks", "certs",
                           "Windows checks whether a website's certificate was revoked. " + Path.GetFileName(path) + " may only use port 80 (plain certificate lookups)" + (fe.DstPort == 443 ? " and 443 (as asked here)" : "") + " on the internet; everything else stays blocked." + (recoAction == "Allow certificate checks" ? "" : " Not recommended for this program: the rule is by port, not by host - it could use port 80 to any server."));
                // Offered to every program, lsass included; for lsass the hint adds the
                // domain-controller note.
                addRow("Allow LAN", "lan",
                       "Allow " + Path.GetFileName(path) + " to reach only this computer's own networks (LAN and VPN). The INTERNET stays BLOCKED. Good for printers, file servers and internal tools." + (lsass ? " For lsass: sign-in to your domain controllers keeps working." : ""));
                // Left out only for lsass reaching the internet; lsass toward a LAN address still
                // gets it.
                if (!narrow)
                    addRow("Allow this IP", "ip",
                           "Allow " + Path.GetFileName(path) + " to reach only " + fe.DstIp + ". Any other destination asks again.");
                addRow("Block", "block",
                       "Keep " + Path.GetFileName(path) + " blocked and stop asking. Undo later: Outbound > Allowed programs.");
                addRow("Ignore", "ignore",
                       "Do not ask about " + Path.GetFileName(path) + " again until Quametix restarts - but create NO rule: it stays blocked.");
                addRow("Later", "later",
                       "Close this window without deciding. Quametix asks again on the next connection attempt.");

                // Blocks until a choice button sets DialogResult OK or the window closes another
                // way; choice is read after the form is disposed.
                f.ShowDialog(this);
            }

            return choice;
        }

        /// <summary>
        /// Edits the stored outbound scope of one program. The scope is read from _guard and mapped
        /// onto three radio states (anywhere, only-to, block) with LAN, certificate and address
        /// options; on OK the address list is validated and the scope applied through
        /// ApplyOutboundScope. Returns false on cancel, when NeedAdmin returns true, or when the
        /// guard refuses; returns true once the scope is written.
        /// </summary>
        private bool ChangeOutbound(IWin32Window owner, string path)
        {
            // anywhere is compared with true and with false separately below, and any other value
            // selects 'Only to'.
            _guard.GetScope(path, out var anywhere, out var lan, out var ips, out var certPorts);
            bool lsass = OutboundGuard.IsLsass(path);                           // lsass never holds an "Allow (all)" allow, so the dialog must not pretend it does
            using (var f = new Form
            {
                Text = "Change outbound - " + Path.GetFileName(path),
                ClientSize = new Size(560, 356),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false
            })
            {
                f.Controls.Add(new Label { Left = 14, Top = 12, Width = 532, Height = 34, Font = new Font(Font, FontStyle.Bold), Text = Path.GetFileName(path) + "\n" + path, UseMnemonic = false });
                // The signature is only checked for a file that still exists; a missing file is
                // treated as Unsigned and labelled as gone.
                string sigLine = null; var s = File.Exists(path) ? Signature.Check(path, out sigLine) : Signature.Status.Unsigned;
                // The signer text is kept only for a Valid signature, so from here on sigLine !=
                // null means valid.
                sigLine = (s == Signature.Status.Valid) ? sigLine : null;
                f.Controls.Add(new Label { Left = 14, Top = 50, Width = 532, Height = 16, UseMnemonic = false,
                    Text = !File.Exists(path) ? "The file no longer exists." :
                           sigLine != null ? "Signed by: " + sigLine : s == Signature.Status.Invalid ? "SIGNED but NOT TRUSTED" : "UNSIGNED - no digital signature",
                    ForeColor = sigLine != null ? Color.FromArgb(0, 130, 0) : Color.FromArgb(200, 0, 0) });

                f.Controls.Add(new Label { Left = 14, Top = 78, Width = 532, Text = "Where may this program connect to?" });
                var rAny = new RadioButton { Left = 20, Top = 102, Width = 520, Text = "Anywhere - LAN and internet" };
                var rSome = new RadioButton { Left = 20, Top = 128, Width = 520, Text = "Only to:" };
                var cLan = new CheckBox { Left = 42, Top = 152, Width = 500, Text = "this computer's LAN and VPN networks (the internet stays blocked)" };
                // With no stored certificate ports, the label describes the default '80'.
                var cCert = new CheckBox { Left = 42, Top = 178, Width = 500, Text = "certificate checks: " + OutboundGuard.CertWhere(certPorts.Length > 0 ? certPorts : "80") + " on the internet (revocation lookups only)" };
                Tips.SetToolTip(cCert, "Windows checks whether a website's certificate was revoked. The program may only use port 80 (plain certificate lookups) on the internet; everything else stays blocked. The rule is by port, not by host name - Windows Firewall rules cannot name hosts.");
                var cIps = new CheckBox { Left = 42, Top = 204, Width = 160, Text = "these addresses:" };
                var tIps = new TextBox { Left = 204, Top = 202, Width = 336, Text = string.Join(", ", ips.ToArray()) };
                f.Controls.Add(new Label { Left = 204, Top = 226, Width = 336, Height = 30, ForeColor = Color.Gray, Text = lsass ? "LAN / VPN addresses only (e.g. your domain controllers)" : "e.g. 203.0.113.10, 198.51.100.0/24, 10.1.1.1-10.1.1.20" });
                var rBlock = new RadioButton { Left = 20, Top = 258, Width = 520, Text = "Block - nowhere, and do not ask again" };
                var err = new Label { Left = 14, Top = 286, Width = 532, Height = 30, ForeColor = Color.FromArgb(200, 0, 0) };
                // For lsass the internet options are disabled rather than hidden, and the
                // explanation appears in the error label from the start.
                if (lsass)
                {
                    rAny.Enabled = false; cCert.Enabled = false;
                    rAny.Text += "  (not for lsass)"; cCert.Text = "certificate checks - not for lsass";
                    err.Text = "lsass holds the sign-in credentials - Quametix never lets it reach the internet.";
                }

                f.Controls.Add(new Label { Left = 14, Top = 321, AutoSize = true, Text = "Allow:" });
                var forBox = new ComboBox { Left = 60, Top = 317, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
                // A non-empty untilText adds a leading 'as now' entry, which shifts every ForTexts
                // item down by one.
                string untilText = _guard.UntilText(path);                                 // the pin or dismissal this window is about to recheck
                if (untilText.Length > 0) forBox.Items.Add("as now" + untilText);
                forBox.Items.AddRange(ForTexts);
                forBox.SelectedIndex = 0;
                f.Controls.Add(forBox);

                string chosenFor()
                {
                    // null tells ApplyOutboundScope to write no new duration.
                    if (untilText.Length > 0 && forBox.SelectedIndex == 0) return null;              // "as now" - OK writes nothing but the recheck still happens
                    // Example: with an 'as now' entry, selected index 3 maps to ForKeys[2];
                    // without it, index 3 maps to ForKeys[3].
                    return ForKeys[Math.Max(0, forBox.SelectedIndex - (untilText.Length > 0 ? 1 : 0))];
                }
                var ok = new Button { Text = "OK", Left = 374, Top = 316, Width = 80, Height = 28 };
                var cancel = new Button { Text = "Cancel", Left = 466, Top = 316, Width = 80, Height = 28, DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { rAny, rSome, cLan, cCert, cIps, tIps, rBlock, err, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;

                // Stays null unless OK is clicked; it is filled only from the address box, and
                // only when that checkbox is ticked.
                List<string> list = null;

                // lsass with a stored 'anywhere' opens as 'Only to' with LAN ticked, because lsass
                // has no allow-all.
                if (anywhere == true && !lsass) rAny.Checked = true;
                else if (anywhere == false) rBlock.Checked = true;
                else rSome.Checked = true;
                cLan.Checked = lan || (lsass && anywhere == true);            // lsass has no allow-all: anywhere = LAN allowed
                cIps.Checked = ips.Count > 0;
                cCert.Checked = certPorts.Length > 0 && !lsass;

                // The sub-options are enabled only under 'Only to', and certificate checks
                // additionally never for lsass. Ticking cIps re-runs this too, though enablement
                // does not depend on it.
                Action sync = () => { cLan.Enabled = cIps.Enabled = tIps.Enabled = rSome.Checked; cCert.Enabled = !lsass && rSome.Checked; };
                rAny.CheckedChanged += (_, __) => sync();
                rSome.CheckedChanged += (_, __) => sync();
                rBlock.CheckedChanged += (_, __) => sync();
                cIps.CheckedChanged += (_, __) => sync();
                sync();
                // Live feedback only: the first bad entry is reported and checking stops there; OK
                // repeats the check.
                tIps.TextChanged += (_, __) =>
                {
                    foreach (var p in tIps.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var a = p.Trim();
                        if (a.Length > 0 && !IsAddressSpec(a)) { err.Text = "'" + a + "' is not an address, a range (10.0.0.1-10.0.0.9) or a subnet (10.0.0.0/24)."; return; }
                    }
                    err.Text = "";
                };

                ok.Click += (_, __) =>
                {
                    // Rebuilt on every click, so entries from an earlier rejected attempt are
                    // discarded.
                    list = new List<string>();
                    if (cIps.Checked)
                    foreach (var p in tIps.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var a = p.Trim();
                        if (a.Length == 0) continue;
                        // Returning here leaves DialogResult unset, so the dialog stays open with
                        // the error shown.
                        if (!IsAddressSpec(a)) { err.Text = "'" + a + "' is not an address, a range (10.0.0.1-10.0.0.9) or a subnet (10.0.0.0/24)."; return; }
                        list.Add(a);
                    }
                    f.DialogResult = DialogResult.OK;
                };

                if (f.ShowDialog(owner) != DialogResult.OK) return false;
                // Checked after the dialog closes, so nothing is written when NeedAdmin returns
                // true.
                if (NeedAdmin()) return false;
                string forKey = chosenFor();
                // "Allow certificate checks" travels as the port token: the guard stores it and derives its own port (80 + 443 when a 443 decision asked)
                string scopePorts = rSome.Checked && cCert.Checked && !lsass ? (certPorts.Length > 0 ? certPorts : "80") : "";
                return ApplyOutboundScope(path, rAny.Checked, rBlock.Checked, cLan.Checked, list, forKey, scopePorts);
            }
        }

        /// <summary>
        /// Same as the full overload with certPorts null, for callers that set no certificate
        /// scope.
        /// </summary>
        private bool ApplyOutboundScope(string path, bool anywhere, bool block, bool lan, List<string> ips, string forKey)
        {
            return ApplyOutboundScope(path, anywhere, block, lan, ips, forKey, null);
        }

        /// <summary>
        /// Writes the scope through _guard.SetScope, arms the allow duration when one was chosen,
        /// then reads back the stored certificate ports and summarises the result on the status
        /// bar. Example: lan true, two addresses and stored certificate ports give 'only LAN + 2
        /// address(es) + certificate checks'.
        /// </summary>
        private bool ApplyOutboundScope(string path, bool anywhere, bool block, bool lan, List<string> ips, string forKey, string certPorts)
        {
            // Counted before SetScope so the summary reflects what was passed in; a null list
            // counts as zero.
            int ipCount = ips != null ? ips.Count : 0;
            if (!_guard.SetScope(path, anywhere, block, lan, ips, certPorts))
            {
                _stState.Text = "outbound: " + Path.GetFileName(path) + " - not changed: lsass holds the sign-in credentials - Quametix never lets it reach the internet.";
                return false;                                               // the guard refused: lsass never reaches the internet
            }
            // A block never gets a duration, and a null forKey ('as now') leaves the existing one
            // in place.
            if (!block && forKey != null) _guard.SetUntil(path, forKey);    // an explicit allow choice (re)arms its own duration
            // Read back from the guard, because the guard derives the stored certificate token
            // itself rather than echoing the argument.
            _guard.GetScope(path, out _, out _, out _, out string certScopePorts);
            var bits = new List<string>();
            if (lan) bits.Add("LAN");
            if (ipCount > 0) bits.Add(ipCount + " address(es)");
            if (certScopePorts.Length > 0) bits.Add("certificate checks");

            // anywhere is tested before block, so if both are set the text says 'anywhere'.
            _stState.Text = "outbound: " + Path.GetFileName(path) + " - " + (anywhere ? "anywhere" : block ? "blocked" : "only " + string.Join(" + ", bits));
            return true;
        }

        // More than one entry: confirm first.
        private bool RemoveOutboundDecisions(IWin32Window owner, List<string[]> progs)
        {
            // An empty selection returns false before any admin check.
            if (progs.Count == 0 || NeedAdmin()) return false;
            // A single entry is removed without asking.
            if (progs.Count > 1 && MessageBox.Show(owner,
                    "Remove the decisions for these " + progs.Count + " entries? Quametix asks again the next time each program connects out.",
                    "Outbound", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return false;
            foreach (var p in progs)
            {
                // p[0] is the program key and p[1] its kind: 'byname' entries go through Untrust,
                // every other kind through Forget.
                if (p[1] == "byname") _guard.Untrust(p[0]);
                else _guard.Forget(p[0]);
            }
            return true;
        }

        private AiChatForm AskOutboundAi(Form owner, List<string[]> rows, bool narrowed)
        {
            // Only the first 80 rows are described, and the choice of question below depends on
            // slice.Count.
            var slice = rows.Take(80).ToList();                             // the prompt budget - enough to see a whole policy
            var context = new StringBuilder("Outbound application firewall - programs the administrator decided about (Outbound > Allowed programs):\n");
            // Signature and description checks hit the disk for each row, hence the wait cursor,
            // which the finally block restores even if a check throws.
            this.Cursor = Cursors.WaitCursor;
            try
            {
                foreach (var r in slice)
                {
                    string path = r[2];
                    // Rows whose decision text begins with 'Allow (all' get no file annotation at
                    // all.
                    bool anyVer = r[0].StartsWith("Allow (all");          // 'all versions' decides NO file - a gone folder must not stamp "[file no longer exists]" on it
                    context.Append("- " + r[0] + " - " + r[1] + ": " + path);
                    // Existing files get their description and signature state; missing files get
                    // a 'no longer exists' marker.
                    if (!anyVer && File.Exists(path))
                    {
                        var s = Signature.Check(path, out var signer);
                        string desc = FileDescLine(path);
                        context.Append("  [" + (string.IsNullOrEmpty(desc) ? "" : desc + "; ") + (s == Signature.Status.Valid ? "signed by " + signer : s == Signature.Status.Invalid ? "signature NOT trusted" : "UNSIGNED") + "]");
                    }
                    else if (!anyVer) context.Append("  [file no longer exists]");
                    context.Append("\n");
                }
            }
            finally { this.Cursor = Cursors.Default; }
            // A single row gets a question about that one program; otherwise narrowed chooses
            // between reviewing the shown rows and reviewing the whole policy.
            string q = slice.Count == 1
                ? "What is this program, why does it connect out, and is my decision (allow / block) right - or should it be narrower (LAN only, one address)?"
                : narrowed
                    ? "Review these programs: what are they, and is each allow / block decision right? Which should be narrower or blocked?"
                    : "Review my outbound decisions: which programs should NOT be allowed out (risky, unsigned, script tools, gone), which allows should be narrower (LAN only, one address), and is anything blocked that should work?";
            return AskAi(q, context.ToString(), owner);
        }

        private static bool IsAddressSpec(string a)
        {
            var slash = a.Split('/');
            var dash = a.Split('-');
            if (slash.Length == 2)
                return IPAddress.TryParse(slash[0], out var ad) && int.TryParse(slash[1], out var bits) && bits >= 0 && bits <= (ad.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32);
            if (dash.Length == 2)
                return IPAddress.TryParse(dash[0], out var x) && IPAddress.TryParse(dash[1], out var y) && x.AddressFamily == y.AddressFamily;
            return IPAddress.TryParse(a, out var one) && a.Contains(one.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? ":" : ".");
        }
    }
}
