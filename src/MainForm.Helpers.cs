/*
 * Small nested helper classes hold the controls and values that one menu, dialog or timer of the
 * main form needs, so their event handlers can be plain instance methods that reach them. Their
 * handlers write back into the form's private state (default ban expiry, untracked addresses,
 * prompt scope, status text) or call into the form for AI questions, log filters, checks and
 * decision changes. The code that builds each dialog must fill the public fields, including
 * delegates such as fill, sync, target, act and upd, before any handler fires, since the handlers
 * call them without null checks. The only work here that runs off the UI thread is the whois
 * lookup, and it hands its result back through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        // Menu item that sets the default ban expiry.
        private sealed class DefaultBanExpiryItem
        {
            public MainForm owner;
            public char expiry;

            /// <summary>
            /// Only stores this item's expiry code as the form's default; whatever reads that
            /// default later decides what the code means.
            /// </summary>
            public void Clicked(object s, EventArgs ev)
            {
                owner._defaultBanExpiry = expiry;
            }
        }

        // Context menu of one network adapter in the tree.
        private sealed class AdapterMenuActions
        {
            public ContextMenuStrip m;
            public string[] ips;
            public ToolStripMenuItem track;
            public string name;
            public StringBuilder details;
            public Font mono;
            public string adCtx;
            public MainForm owner;
            public TreeNode node;

            /// <summary>
            /// The tree node's check box mirrors the menu check. Ticking puts the adapter's
            /// addresses back under tracking by removing them from the untracked set, and unticking
            /// adds them.
            /// </summary>
            public void TrackClicked(object s, EventArgs e)
            {
                node.Checked = track.Checked;
                // The set is locked as a whole so that code locking it elsewhere sees all of this
                // adapter's addresses change together, not one at a time.
                lock (owner._untrackedIps)
                {
                    foreach (string ip in ips)
                    {
                        if (track.Checked) owner._untrackedIps.Remove(ip);
                        else owner._untrackedIps.Add(ip);
                    }
                }
                node.ForeColor = track.Checked ? SystemColors.WindowText : Color.Gray;
            }

            /// <summary>
            /// A section title is a separator followed by a disabled item, so it shows as text that
            /// cannot be clicked.
            /// </summary>
            public void Header(string t)
            {
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add(new ToolStripMenuItem(t) { Enabled = false });
            }

            /// <summary>
            /// The label goes into the menu untrimmed so its padding lines up in the monospaced
            /// font, but trimmed into the details text. For example, "  MAC: " with value v gives
            /// the details line "MAC:  v".
            /// </summary>
            public void Detail(string label, string value)
            {
                details.AppendLine(label.Trim() + "  " + value);
                var item = new ToolStripMenuItem(label + value) { Font = mono, ToolTipText = "click to copy " + value };
                item.Click += (s, e) =>
                {
                    // If the clipboard call throws, the error is ignored and the status text is
                    // left unchanged.
                    try
                    {
                        Clipboard.SetText(value);
                        owner._stState.Text = "copied " + value;
                    }
                    catch
                    {
                    }
                };
                m.Items.Add(item);
            }

            /// <summary>
            /// The text is fixed when the handler is made, so Detail lines added after this call
            /// are not part of what gets copied.
            /// </summary>
            public EventHandler CopyAll(string all)
            {
                return (s, e) =>
                {
                    try
                    {
                        Clipboard.SetText(all);
                        owner._stState.Text = "adapter details copied";
                    }
                    catch
                    {
                    }
                };
            }

            public void ShowLog(object s, EventArgs e)
            {
                // The log filter is the adapter name with the "adapter:" prefix.
                owner.SetLogNetFilter("adapter:" + name);
            }

            public void AskAi(object s, EventArgs e)
            {
                // The context adds the adapter's network profile, its profile lock or "off" when
                // LockOf returns null, and the LAN/VPN networks, and the chat window gets no owner
                // form.
                owner.AskAi("Is this network adapter set up safely (profile, addresses, what the firewall lets through on it), and is anything unusual?",
                    adCtx
                    + "\nNetwork profile: " + NetProfile.ProfileOf(name)
                    + "\nProfile lock: " + (ProfileGuard.LockOf(NetProfile.AdapterId(name)) ?? "off")
                    + "\nThis computer's LAN/VPN networks: " + NetProfile.LanRuleRemoteIps,
                    null);
            }
        }

        // Runs one check shortly after start-up.
        private sealed class OneShotCheck
        {
            public System.Windows.Forms.Timer t;
            public MainForm owner;

            public void Tick(object s, EventArgs e)
            {
                // The timer is stopped and disposed before the check runs, so the check happens
                // once even if it takes longer than the timer interval.
                t.Stop();
                t.Dispose();
                owner.CheckNow();
            }
        }

        // Re-reads the LAN networks a few seconds after the network setup changed.
        private sealed class LanWatcher
        {
            public System.Threading.Timer lanTimer;

            public void Changed(object s, EventArgs e)
            {
                // The cached profile data is dropped at once, and the re-read is pushed back by
                // 5000 ms with no repeat (period -1). Each new change resets that delay, so a
                // burst of changes leads to a single re-read about five seconds after the last
                // one.
                NetProfile.Invalidate();
                lanTimer.Change(5000, -1);
            }
        }

        private sealed class RulesRestored
        {
            public int fixedRules;
            public MainForm owner;

            public void Show()
            {
                // Writes the count of allow rules that were put back into the status bar.
                owner._stState.Text = "outbound: " + fixedRules + " missing allow rule(s) restored";
            }
        }

        // What the outbound prompt is about and what the user chose.
        private sealed class OutboundPromptState
        {
            public string path;
            public string dst;
            /// <summary>
            /// Stays null until one of the prompt's buttons sets it, so a prompt closed any other
            /// way leaves no choice.
            /// </summary>
            public string choice;
            public string signer;
            public Signature.Status sig;
            public string desc;
            public MainForm owner;
            public FwEvent fe;

            public void OpenFolder(object s, EventArgs e)
            {
                MainForm.OpenInExplorer(path);
            }
        }

        // The outbound prompt window and its buttons.
        private sealed class OutboundPromptForm
        {
            public Form f;
            public OutboundPromptState prompt;
            public bool kernel;
            public string host;
            public string certIssuer;
            public bool lsass;
            public Label who;
            public ComboBox forBox;
            public string recoAction;
            public string recoReason;
            public List<string> choices;
            public AiChatForm chat;
            public int bx;
            public int bw;
            public Label hint;
            public string recoHint;

            public void ForChanged(object s, EventArgs e)
            {
                // SelectedIndex is -1 when nothing is selected, and Math.Max turns that into the
                // first scope key.
                prompt.owner._promptFor = MainForm.ForKeys[Math.Max(0, forBox.SelectedIndex)];
            }

            public void WhoisClicked(object s, EventArgs e)
            {
                who.Text = "looking up...";
                // The lookup runs on a background thread so the prompt stays responsive, and the
                // thread does not keep the process alive on exit.
                new Thread(LookUpWhois) { IsBackground = true }.Start();
            }

            public void AskAiClicked(object s, EventArgs e)
            {
                // LAN destinations get no per-IP context, because IpContext is passed an empty
                // string for them.
                bool lan = MainForm.IsLan(prompt.fe.DstIp);
                // A kernel connection is described as part of Windows whatever its signature
                // status. Otherwise Valid names the signer, Invalid is flagged as untrusted, and
                // every other status reads as unsigned.
                string signature = kernel ? "part of Windows"
                    : prompt.sig == Signature.Status.Valid ? "valid, signed by " + prompt.signer
                    : prompt.sig == Signature.Status.Invalid ? "signed but NOT trusted"
                    : "unsigned";
                // The certificate part names port 443 only when the blocked connection went to
                // 443. A blocked connection to 443 reads "port 80 and 443", and one to any other
                // port reads "port 80" only.
                string context = "Outbound prompt (" + string.Join(" / ", choices.ToArray()) + ")"
                    + "\nProgram: " + (kernel ? "System (PID 4, the Windows kernel)" : prompt.path)
                    + (string.IsNullOrEmpty(prompt.desc) ? "" : "\nFile: " + prompt.desc)
                    + "\nSignature: " + signature
                    + "\nDestination: " + prompt.dst + " (" + prompt.fe.Protocol + ")"
                    + (string.IsNullOrEmpty(host) ? "" : " " + host)
                    + " - " + (lan ? "local network" : "internet")
                    + (certIssuer != null
                        ? "\nThis is a certificate revocation check (CRL / OCSP) of " + certIssuer
                          + ". 'Allow certificate checks' = a firewall rule for this program, TCP remote port 80"
                          + (prompt.fe.DstPort == 443 ? " and 443" : "")
                          + " only, to any address (Windows Firewall rules cannot be limited to host names)."
                        : "")
                    + (lsass ? "\nlsass holds the sign-in credentials - Quametix never lets it reach the internet. Quametix offers lsass only LAN only / LAN addresses (domain controllers) / Block / Ignore / Later - never internet access, not even certificate checks." : "")
                    + "\nQuametix recommends: " + recoAction + " - " + recoReason
                    + "\n" + prompt.owner.IpContext(lan ? "" : prompt.fe.DstIp);
                // AskAi may return null, and then the chat window opened earlier is kept so
                // DetachChat can still find it.
                chat = prompt.owner.AskAi("A program on this computer is trying to connect out and Quametix blocked it. What is this program, why would it connect there, is it safe - and which choice in this prompt should I take?",
                    context, f) ?? chat;
            }

            public void DetachChat(object s, FormClosingEventArgs e)
            {
                // The chat is given no owner and is no longer topmost, so it stays open and stops
                // floating above other windows when the prompt closes. WinForms closes owned forms
                // together with their owner.
                if (chat != null && !chat.IsDisposed)
                {
                    chat.Owner = null;
                    chat.TopMost = false;
                }
            }

            public void AddButton(string text, string val, string tip)
            {
                // All buttons sit in one row at the same height. "Allow LAN" and "Allow
                // certificate checks" get two-line captions, and the certificate caption names
                // port 443 under the same rule as the AI context.
                var b = new Button
                {
                    Left = bx,
                    Top = 270,
                    Width = bw,
                    Height = 34,
                    Text = text == "Allow LAN" ? "LAN only\n(block internet)"
                        : text == "Allow certificate checks" ? "Certificate checks\n(port 80" + (prompt.fe.DstPort == 443 ? " + 443)" : " only)")
                        : text
                };
                string line = b.Text.Replace("\n", " ") + ":  " + tip;
                // Only the button whose text matches the recommendation gets bold text and a green
                // border, and its line becomes the hint shown when no button is hovered.
                if (text == recoAction)
                {
                    b.Font = new Font(b.Font, FontStyle.Bold);
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderColor = Color.FromArgb(0, 130, 0);
                    b.FlatAppearance.BorderSize = 2;
                    recoHint = "Recommended - " + line;
                    hint.Text = recoHint;
                }
                b.MouseEnter += (s, e) => hint.Text = line;
                // recoHint is read when the mouse leaves, not when the button is made, so buttons
                // added before the recommended one also fall back to its hint. The hint is blank
                // if no button was recommended.
                b.MouseLeave += (s, e) => hint.Text = recoHint;
                b.Click += (s, e) =>
                {
                    // The chosen value is stored before the window closes with OK, so the caller
                    // reads prompt.choice after the dialog returns.
                    prompt.choice = val;
                    f.DialogResult = DialogResult.OK;
                    f.Close();
                };
                f.Controls.Add(b);
                // Each button moves the next one right by its width plus a 4 pixel gap.
                bx += bw + 4;
            }

            void LookUpWhois()
            {
                try
                {
                    // Blank lines and then single line breaks are both turned into two spaces, so
                    // the whole reply fits on one label line.
                    string r = Whois.Lookup(prompt.fe.DstIp).Replace("\n\n", "  ").Replace("\n", "  ");
                    // BeginInvoke runs the label update on the UI thread. If the lookup fails, or
                    // the form is already gone, the exception is ignored and the label keeps
                    // "looking up...".
                    f.BeginInvoke(new Action(() => who.Text = r));
                }
                catch
                {
                }
            }
        }

        // "Allow some" dialog: LAN networks, certificate checks and/or chosen addresses.
        private sealed class CustomAllowForm
        {
            public Form f;
            public bool lsass;
            public RadioButton rSome;
            public CheckBox cLan;
            public CheckBox cCert;
            public CheckBox cIps;
            public TextBox tIps;
            public Label err;
            public Action sync;
            public List<string> list;

            public void SyncEnabled()
            {
                // The LAN, address and certificate options only work with "Allow some" selected.
                // The certificate box stays off for lsass, and the address box needs its own tick
                // too.
                cLan.Enabled = cIps.Enabled = rSome.Checked;
                cCert.Enabled = rSome.Checked && !lsass;
                tIps.Enabled = rSome.Checked && cIps.Checked;
            }

            public void OptionChanged(object s, EventArgs e)
            {
                sync();
            }

            public void IpsTyped(object s, EventArgs e)
            {
                // Typing an address ticks the address option, which fires its change handler and
                // so enables the text box through sync.
                if (tIps.TextLength > 0 && !cIps.Checked) cIps.Checked = true;
            }

            public void OkClicked(object s, EventArgs e)
            {
                err.Text = "";
                // The address list is rebuilt only for "Allow some". With any other option, list
                // keeps whatever it held before, which is null if it was never set.
                if (rSome.Checked)
                {
                    list = new List<string>();
                    if (cIps.Checked)
                    {
                        foreach (string a in tIps.Text.Split(new[] { ',', ';', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // The first bad entry shows an error and returns, leaving the dialog
                            // open with nothing committed.
                            if (!MainForm.IsAddressSpec(a))
                            {
                                err.Text = "Not an address, range or network: " + a;
                                return;
                            }
                            if (lsass && !OutboundGuard.LanScopeOnly(a))
                            {
                                err.Text = a + " is an internet address. lsass holds the sign-in credentials - Quametix never lets it reach the internet.";
                                return;
                            }
                            // Repeated entries are kept once, in the order first typed.
                            if (!list.Contains(a)) list.Add(a);
                        }
                    }
                    // "Allow some" with nothing ticked and no addresses is refused, because it
                    // would allow nothing.
                    if (!cLan.Checked && list.Count == 0 && !cCert.Checked)
                    {
                        err.Text = "Tick the LAN networks or certificate checks, or enter at least one address - or choose Block.";
                        return;
                    }
                }
                f.DialogResult = DialogResult.OK;
                f.Close();
            }
        }

        // The list of outbound decisions made so far.
        private sealed class OutboundDecisionsForm
        {
            public Form f;
            public ListView lv;
            public TextBox flt;
            public Label cnt;
            public Action sync;
            public Action fill;
            public Button remove;
            public Button change;
            public Func<ListViewItem> target;
            public Action doChange;
            public Button ask;
            public AiChatForm chat;
            public MainForm owner;

            public void Fill()
            {
                // Each entry is read as at least three columns: the decision, then two more that
                // are searched, and column 2 is the key used to remove or change an entry.
                List<string[]> entries = owner._guard.Entries;
                string[] words = flt.Text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                lv.BeginUpdate();
                lv.Items.Clear();
                foreach (string[] entry in entries)
                {
                    string line = entry[0] + " " + entry[1] + " " + entry[2];
                    // Every filter word must appear somewhere in the three columns, ignoring case.
                    // The filter "block chrome" keeps only entries that contain both words.
                    if (!words.All(w => line.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    // Only an exact "Block" decision is coloured as deny, and every other decision
                    // is coloured as allow.
                    var item = new ListViewItem(entry) { ForeColor = entry[0] == "Block" ? FwColor.Deny : FwColor.Allow };
                    // Entries starting "Allow (all" are tagged. Tagged items cannot be changed,
                    // and they are removed by name.
                    if (entry[0].StartsWith("Allow (all")) item.Tag = "trusted";
                    lv.Items.Add(item);
                }
                lv.EndUpdate();
                // With a filter, the count shows shown against total, for example "3 of 40
                // entries".
                cnt.Text = words.Length == 0
                    ? entries.Count + " entries"
                    : lv.Items.Count + " of " + entries.Count + " entries";
                // sync may not be set yet during the first fill, hence the null check.
                if (sync != null) sync();
            }

            public void FilterChanged(object s, EventArgs e)
            {
                fill();
            }

            public void FocusFilter(object s, EventArgs e)
            {
                flt.Focus();
            }

            public void RemoveClicked(object s, EventArgs e)
            {
                // With nothing selected, a list filtered down to a single item acts on that item,
                // and otherwise nothing happens.
                List<ListViewItem> items = lv.SelectedItems.Count > 0 ? lv.SelectedItems.Cast<ListViewItem>().ToList()
                    : lv.Items.Count == 1 ? new List<ListViewItem> { lv.Items[0] }
                    : new List<ListViewItem>();
                if (items.Count == 0) return;
                // Each pair is the entry's key column plus "byname" for tagged entries, or an
                // empty string for the rest.
                var decisions = items.Select(it => new[] { it.SubItems[2].Text, it.Tag != null ? "byname" : "" }).ToList();
                // The list is refilled only when the form reports that something was removed.
                if (owner.RemoveOutboundDecisions(f, decisions)) fill();
            }

            public ListViewItem Target()
            {
                // The target is the one selected item, or the only shown item when nothing is
                // selected. Several selected items give no target.
                if (lv.SelectedItems.Count == 1) return lv.SelectedItems[0];
                if (lv.SelectedItems.Count == 0 && lv.Items.Count == 1) return lv.Items[0];
                return null;
            }

            public void Change()
            {
                ListViewItem item = target();
                // Tagged entries are skipped, and the list refills only when the change was made.
                if (item != null && item.Tag == null && owner.ChangeOutbound(f, item.SubItems[2].Text)) fill();
            }

            public void ChangeClicked(object s, EventArgs e)
            {
                doChange();
            }

            public void SyncButtons()
            {
                int selected = lv.SelectedItems.Count;
                bool filtered = flt.Text.Trim().Length > 0;
                // The button caption follows what will be sent: the selection, the filtered rows,
                // or everything.
                ask.Text = selected == 1 ? "Ask AI about this..."
                    : selected > 1 ? "Ask AI about these " + selected + "..."
                    : filtered ? "Ask AI about the " + lv.Items.Count + " shown..."
                    : "Ask AI about all...";
                ask.Enabled = lv.Items.Count > 0;
                remove.Enabled = selected > 0 || lv.Items.Count == 1;
                ListViewItem item = target();
                change.Enabled = item != null && item.Tag == null;
                remove.Text = selected > 1 ? "Remove these " + selected + " (ask again)" : "Remove (ask again)";
            }

            public void SelectionChanged(object s, EventArgs e)
            {
                sync();
            }

            public void AskAiClicked(object s, EventArgs e)
            {
                IEnumerable<ListViewItem> items = lv.SelectedItems.Count > 0
                    ? lv.SelectedItems.Cast<ListViewItem>()
                    : lv.Items.Cast<ListViewItem>();
                List<string[]> rows = items.Select(it => new[] { it.SubItems[0].Text, it.SubItems[1].Text, it.SubItems[2].Text }).ToList();
                // The flag tells the form whether the rows are a subset, which is true when items
                // are selected or a filter is set. A null result keeps the earlier chat window.
                chat = owner.AskOutboundAi(f, rows, lv.SelectedItems.Count > 0 || flt.Text.Trim().Length > 0) ?? chat;
            }

            public void DetachChat(object s, FormClosingEventArgs e)
            {
                if (chat != null && !chat.IsDisposed)
                {
                    chat.Owner = null;
                    chat.TopMost = false;
                }
            }
        }

        // Install / start / stop / remove the background protection service.
        private sealed class ServiceForm
        {
            public Form f;
            public Label state;
            public Button install;
            public Button start;
            public Button stop;
            public Button remove;
            public Label note;
            public Action refresh;
            public Action<Func<int>> act;
            public MainForm owner;

            public void RefreshState()
            {
                // A null status means the service is not installed.
                ServiceControllerStatus? status = EngineIpc.ServiceStatus();
                bool running = status == ServiceControllerStatus.Running;
                if (status.HasValue)
                    state.Text = running
                        ? "Running - protection is active in the background."
                        : "Installed, but " + status.ToString().ToLowerInvariant() + ".";
                else
                    state.Text = "Not installed - protection runs only while this window is open.";
                state.ForeColor = running ? Color.FromArgb(0, 120, 0) : Color.FromArgb(190, 110, 0);
                // Every action needs elevation. Start is offered only for Stopped, so paused or
                // pending states enable neither start nor stop.
                install.Enabled = owner._elevated && !status.HasValue;
                start.Enabled = owner._elevated && status == ServiceControllerStatus.Stopped;
                stop.Enabled = owner._elevated && running;
                remove.Enabled = owner._elevated && status.HasValue;
                // A mismatch between the running service and the window's client mode means the
                // window works in the other mode, so a restart is suggested.
                note.Text = !owner._elevated ? "Run Quametix as administrator to change the service."
                    : running != MainForm._clientMode ? "Restart this window to " + (running ? "connect to the service." : "take over protection itself.")
                    : "";
            }

            public void Run(Func<int> op)
            {
                owner.Cursor = Cursors.WaitCursor;
                // The finally block resets the cursor even if the command throws.
                try
                {
                    int rc = op();
                    if (rc != 0)
                        MessageBox.Show(f, "The service command failed (code " + rc + ").", "Quametix Protection service");
                }
                finally
                {
                    owner.Cursor = Cursors.Default;
                }
                // After the command, the state is refreshed. A restart is offered only when the
                // window's mode no longer matches whether the service is running.
                refresh();
                bool running = EngineIpc.ServiceStatus() == ServiceControllerStatus.Running;
                if (running != MainForm._clientMode
                    && MessageBox.Show(f, "Restart the Quametix window now so it " + (running ? "connects to the service" : "takes over protection itself") + "?",
                        "Quametix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    try
                    {
                        // Bans are flushed before the restart, and a failed flush is ignored so
                        // the restart still goes ahead.
                        owner._bans.Flush();
                    }
                    catch
                    {
                    }
                    Application.Restart();
                }
            }

            public void InstallClicked(object s, EventArgs e)
            {
                act(() =>
                {
                    // In client mode the service owns the bans, so only a window that runs
                    // protection itself flushes them before installing.
                    if (!MainForm._clientMode)
                    {
                        try
                        {
                            owner._bans.Flush();
                        }
                        catch
                        {
                        }
                    }
                    return QuametixService.Install(Application.ExecutablePath);
                });
            }

            public void StartClicked(object s, EventArgs e)
            {
                act(() =>
                {
                    try
                    {
                        using (var sc = new ServiceController("QuametixProtection"))
                        {
                            sc.Start();
                            // A timeout after 30 seconds throws, so the catch turns it into -1 and
                            // Run reports the failure.
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        }
                        return 0;
                    }
                    catch
                    {
                        return -1;
                    }
                });
            }

            public void StopClicked(object s, EventArgs e)
            {
                act(() =>
                {
                    try
                    {
                        using (var sc = new ServiceController("QuametixProtection"))
                        {
                            sc.Stop();
                            // The same 30 second wait as start applies, and a timeout or a refused
                            // stop returns -1.
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }
                        return 0;
                    }
                    catch
                    {
                        return -1;
                    }
                });
            }

            public void RemoveClicked(object s, EventArgs e)
            {
                // The uninstaller's return code goes straight to Run, which treats any non-zero
                // code as a failure.
                act(() => QuametixService.Uninstall(false));
            }
        }

        private sealed class AutoBanMenu
        {
            public ToolStripMenuItem ab;
            public MainForm owner;

            public void Opening(object s, EventArgs e)
            {
                // The check mark and the ban length in the text are read again each time the menu
                // opens, so later setting changes show up.
                ab.Checked = owner._autoBanScans;
                ab.Text = "Ban port scanners automatically (" + EngineSettings.BanLengthText(EngineSettings.AutoBanHours) + ")";
            }
        }

        // Port-scan detection, ban and trap port settings.
        private sealed class ScanSettingsForm
        {
            public Form f;
            public NumericUpDown ports;
            public NumericUpDown gap;
            public CheckBox ban;
            public ComboBox len;
            public CheckBox trapOn;
            public TextBox trapPorts;
            public Label summary;
            public Action upd;

            public GroupBox AddGroup(string title, int top, int h)
            {
                // Every group gets the same left edge and width. Only the top and height vary.
                var g = new GroupBox { Text = title, Left = 12, Top = top, Width = 476, Height = h };
                f.Controls.Add(g);
                return g;
            }

            public void DefaultPorts(object s, EventArgs e)
            {
                ports.Value = EngineSettings.DefaultScanMinPorts;
            }

            public void DefaultGap(object s, EventArgs e)
            {
                gap.Value = DefaultScanGapSec;
            }

            public void BanToggled(object s, EventArgs e)
            {
                len.Enabled = ban.Checked;
            }

            public void DefaultBan(object s, EventArgs e)
            {
                ban.Checked = true;
                // Picks the 168 hour entry. If BanHourChoices does not contain 168, IndexOf gives
                // -1 and the selection is cleared.
                len.SelectedIndex = Array.IndexOf(EngineSettings.BanHourChoices, 168);
            }

            public void TrapToggled(object s, EventArgs e)
            {
                trapPorts.Enabled = trapOn.Checked;
            }

            public void DefaultTrap(object s, EventArgs e)
            {
                trapOn.Checked = true;
                // Restores the fixed default list of trap ports and turns the trap on.
                trapPorts.Text = "21,22,23,135,137,138,139,161,445,1433,1434,1521,2323,2375,3306,5432,5900,5985,5986,6379,9200,11211,27017";
            }

            public void UpdateSummary()
            {
                // With 10 ports and a gap of 3, the text reads "a scan is reported after 10
                // different ports with at most 3 s between probes."
                summary.Text = "= a scan is reported after " + ports.Value + " different ports with at most " + gap.Value + " s between probes.";
            }

            public void ValueChanged(object s, EventArgs e)
            {
                upd();
            }
        }

        // Editor of the addresses and groups exempt from scan detection.
        private sealed class ScanExceptionsEditor
        {
            public ListBox list;
            public TextBox input;
            public ComboBox groups;
            public Label err;

            public void RemoveClicked(object s, EventArgs e)
            {
                // Does nothing when no row is selected.
                if (list.SelectedIndex >= 0) list.Items.RemoveAt(list.SelectedIndex);
            }

            public void GroupPicked(object s, EventArgs e)
            {
                // The first list entry does not fill the input. Any other entry becomes "group:"
                // plus its text.
                if (groups.SelectedIndex > 0) input.Text = "group:" + groups.Text;
            }

            public void AddClicked(object s, EventArgs e)
            {
                string entry = input.Text.Trim();
                // Validate returns null for an acceptable entry, and otherwise the reason it was
                // refused, which is shown and stops the add.
                string problem = ScanExceptions.Validate(entry);
                if (problem != null)
                {
                    err.Text = "\"" + entry + "\": " + problem;
                    return;
                }
                // A duplicate is not added twice, but the input is still cleared as if it had
                // been.
                if (!list.Items.Contains(entry)) list.Items.Add(entry);
                input.Clear();
                err.Text = "";
            }
        }

        private sealed class VpnResult
        {
            public string err;
            public bool acct;
            public List<VpnSession> list;
            public MainForm owner;

            public void Show()
            {
                // The busy flag is cleared before the results are shown, so the VPN view can start
                // another query.
                owner._vpnBusy = false;
                owner.ShowVpn(list, err, acct);
            }
        }

        private sealed partial class VpnDialog
        {
            public Action fill;
            public MainForm owner;
            public List<VpnSession> connected;
        }
    }
}
