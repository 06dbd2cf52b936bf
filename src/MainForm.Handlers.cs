/*
 * Nested helper classes that carry state from a MainForm dialog, background job or list filter
 * back into the form. Dialog OK handlers gather the checked ListView rows by their Tag and pass
 * them to a MainForm method. Cleanup and loading classes do their work, then use BeginInvoke or an
 * Apply method to clear the busy state, update the status text and refill a view. Several of them
 * write straight into the owner's fields (_allRules, _fillSig, _connBusy, _stState), and
 * _untrackedIps is read under a lock. The plan-change dialog only enables confirming after a
 * preview of the exact current selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        private sealed partial class OldVersionsOk
        {
            public Form f;
            public ListView lv;
            public MainForm owner;

            /// <summary>
            /// Every item's Tag must be an OldVerRow, or the cast throws. With nothing checked, the
            /// dialog closes without an OK result and no cleanup is started.
            /// </summary>
            public void OnOkClick(object s, EventArgs e)
            {
                List<OldVerRow> picked = lv.Items.Cast<ListViewItem>()
                    .Where(i => i.Checked)
                    .Select(i => (OldVerRow)i.Tag)
                    .ToList();

                if (picked.Count == 0)
                {
                    f.Close();
                    return;
                }

                // The OK result is set and the dialog closed before CleanOldVersions is called, so
                // the dialog is gone before the rules are touched.
                f.DialogResult = DialogResult.OK;
                f.Close();
                owner.CleanOldVersions(picked);
            }
        }

        private sealed class OldVersionsCleanup
        {
            public MainForm owner;
            public List<OldVerRow> rows;

            /// <summary>
            /// Issues one netsh delete for each old program path of each row, matching on both rule
            /// name and program. Double quotes in the name become single quotes so the quoted name
            /// argument stays intact; for example a"b is sent as a'b. RunNetsh's result is not
            /// checked here.
            /// </summary>
            public void Run()
            {
                foreach (OldVerRow row in rows)
                {
                    foreach (string path in row.OldPaths)
                    {
                        owner.RunNetsh("advfirewall firewall delete rule name=\"" + row.Name.Replace("\"", "'") + "\" program=\"" + path + "\"");
                    }
                }
                // Finished touches controls and reloads the rule list, so it is queued onto the
                // form's thread with BeginInvoke instead of being called directly.
                owner.BeginInvoke(new Action(Finished));
            }

            void Finished()
            {
                owner.Busy(false);
                owner._stState.Text = "old-version rules removed";
                owner.ReloadRulesSync();
            }
        }

        /// <summary>
        /// Passed around by reference, so a form stored in it after DuplicatesOk is wired is still
        /// the one that handler closes.
        /// </summary>
        private sealed class DuplicatesFormHolder
        {
            public Form f;
        }

        private sealed class DuplicatesOk
        {
            public DuplicatesFormHolder holder;
            public ListView lv;
            public MainForm owner;

            /// <summary>
            /// Same flow as the old-versions dialog, but each checked item's Tag is a rule name
            /// string.
            /// </summary>
            public void OnOkClick(object s, EventArgs e)
            {
                List<string> picked = lv.Items.Cast<ListViewItem>()
                    .Where(i => i.Checked)
                    .Select(i => (string)i.Tag)
                    .ToList();

                if (picked.Count == 0)
                {
                    holder.f.Close();
                    return;
                }

                holder.f.DialogResult = DialogResult.OK;
                holder.f.Close();
                owner.CleanDuplicateNames(picked);
            }
        }

        private sealed class DuplicatesCleanup
        {
            public MainForm owner;
            public List<string> names;

            /// <summary>
            /// Adds up the count that FwApi.RemoveDuplicates returns for each name. A failure on
            /// one name is recorded as "name: error" and does not stop the remaining names.
            /// </summary>
            public void Run()
            {
                int removed = 0;
                List<string> errors = new List<string>();
                foreach (string name in names)
                {
                    string error;
                    removed += FwApi.RemoveDuplicates(name, out error);
                    if (error != null) errors.Add(name + ": " + error);
                }

                // The lambda captures removed and errors after the loop has finished. For example,
                // 5 removed with 2 failures shows "5 duplicate rule(s) removed - 2 failed". The
                // message box appears only when something failed, and the rules are reloaded
                // either way.
                owner.BeginInvoke(new Action(() =>
                {
                    owner.Busy(false);
                    owner._stState.Text = removed + " duplicate rule(s) removed" + (errors.Count > 0 ? " - " + errors.Count + " failed" : "");
                    owner.ReloadRulesSync();
                    if (errors.Count > 0)
                    {
                        MessageBox.Show(
                            owner,
                            "Some duplicates could not be removed:\n\n" + string.Join("\n", errors.ToArray()),
                            "Clean up duplicate rules",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation);
                    }
                }));
            }
        }

        private sealed class IfTypeFilter
        {
            public string ifType;

            public bool Matches(FwRule r)
            {
                // A predicate object for LINQ filters: it keeps the interface type so every rule
                // is tested against the same value.
                return r.AppliesTo(ifType);
            }
        }

        private sealed class RulesLoaded
        {
            public List<FwRule> all;
            public string sig;
            public MainForm owner;

            public void Apply()
            {
                // unchanged is computed before _fillSig and _allRules are overwritten. It counts
                // as unchanged only when the signature matches and rules were already cached, so a
                // first load with an empty cache always fills.
                bool unchanged = sig == owner._fillSig && owner._allRules.Count > 0;
                owner._allRules = all;
                owner._fillSig = sig;
                owner._rulesFetching = false;
                owner.Busy(false);
                owner._stState.Text = "running";

                // The cache is always replaced, but the visible list is only re-filtered and
                // refilled when the rules panel is showing and the data changed. With no interface
                // filter, _loadedRules becomes the same list instance as _allRules.
                if (owner._rulesPanel.Visible && !unchanged)
                {
                    owner._loadedRules = !string.IsNullOrEmpty(owner._rulesIfType)
                        ? all.Where(r => r.AppliesTo(owner._rulesIfType)).ToList()
                        : all;
                    owner.FillRules();
                }
            }
        }

        private sealed class IfaceModeGroup
        {
            public string name;
            public string aprof;
            public string typ;
            public string cur;
            public GroupBox gb;
            public MainForm owner;
            public string spec;

            /// <summary>
            /// The button starts checked when cur equals this mode. CheckedChanged fires for both
            /// the button being cleared and the one being set, so only the newly checked one calls
            /// SetIfaceMode. While _configLoading is set, nothing is written, so building the
            /// dialog doesn't save settings.
            /// </summary>
            public void AddOption(string text, string mode, int top, string tip)
            {
                RadioButton rb = new RadioButton { Text = text, Left = 16, Top = top, Width = 400, Checked = cur == mode };
                Tips.SetToolTip(rb, tip);
                rb.CheckedChanged += (s, e) =>
                {
                    if (rb.Checked && !owner._configLoading) owner.SetIfaceMode(typ, mode, spec);
                };
                gb.Controls.Add(rb);
            }
        }

        private sealed class AppIdHolder
        {
            public string aid;
        }

        private sealed class ProfileLockToggle
        {
            public AppIdHolder app;
            public IfaceModeGroup group;
            public CheckBox lockBox;

            /// <summary>
            /// By the time Click fires, the checkbox has already toggled. When NeedAdmin() returns
            /// true, the toggle is reversed and nothing is saved.
            /// </summary>
            public void OnClick(object s, EventArgs e)
            {
                MainForm owner = group.owner;
                if (owner.NeedAdmin())
                {
                    lockBox.Checked = !lockBox.Checked;
                    return;
                }

                // The service is only checked when the lock is being turned on. Removing a lock
                // never shows the warning.
                bool serviceOk = !lockBox.Checked || EngineIpc.ServiceStatus() == ServiceControllerStatus.Running;
                if (!serviceOk)
                {
                    // This message only informs the user; execution continues and the lock is
                    // still saved below.
                    MessageBox.Show(
                        "The lock is enforced by the Quametix Protection service, which is not running.\nIt takes effect as soon as the service runs (File > Protection service).",
                        "Profile lock",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                }

                // Unchecking passes null as the profile. The checkbox text names group.aprof in
                // both cases.
                ProfileGuard.SetLock(app.aid, lockBox.Checked ? group.aprof : null, group.name);
                lockBox.Text = "Profile lock on " + group.aprof;
                owner._stState.Text = lockBox.Checked
                    ? group.name + " locked on " + group.aprof
                    : group.name + " profile lock removed";
            }
        }

        private sealed class LineFilter
        {
            public string line;

            public bool Contains(string w)
            {
                // An ordinal, case-insensitive substring test. An empty search word gives true,
                // because IndexOf returns 0 for an empty string.
                return line.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class BanEditContext
        {
            public Ban b;
            public MainForm owner;
            public string ip;

            public bool IsSameIp(Ban x)
            {
                // Compares with the stored ip field, not with b.Ip, using exact string equality.
                return x.Ip == ip;
            }
        }

        private sealed class BanEditDialog
        {
            public BanEditContext context;
            public Form f;

            public Label AddLabel(string t, int top)
            {
                // Labels sit in a fixed column at left 14, drawn 3 pixels below the given top.
                Label label = new Label { Text = t, Left = 14, Top = top + 3, Width = 100 };
                f.Controls.Add(label);
                return label;
            }
        }

        private sealed class BanEditInputs
        {
            public BanEditDialog dialog;
            public BanEditContext context;
            public TextBox tFrom;
            public TextBox tTo;
            public TextBox tReason;
            public ComboBox cExp;
            public string[] codes;
            public Label attempts;
            public bool reset;
            public Label err;

            /// <summary>
            /// Only marks the reset and shows 0. The counter is actually reset by the Edit call on
            /// OK, so cancelling the dialog discards it.
            /// </summary>
            public void OnResetClick(object s, EventArgs e)
            {
                reset = true;
                attempts.Text = "0";
            }

            public void OnOkClick(object s, EventArgs e)
            {
                string range = tFrom.Text.Trim() + (tTo.Text.Trim().Length > 0 ? "-" + tTo.Text.Trim() : "");
                string norm = BanStore.Norm(range);
                if (norm == null)
                {
                    err.Text = "\"" + range + "\" is not a valid address or range (a subnet like 1.2.3.0/24 also works in IP address).";
                    return;
                }

                // A range that covers one of this machine's own addresses is refused before
                // anything is saved, and the dialog stays open.
                string own = OwnAddressIn(norm);
                if (own != null)
                {
                    err.Text = "This range contains this computer's own address " + own + " - banning it would cut this computer off.";
                    return;
                }

                // A combo text ending in "(unchanged)" maps to "keep". Any other text is looked up
                // by position among the BanLengthText labels of BanHourChoices, so codes must be
                // in the same order as BanHourChoices.
                string length = cExp.Text.EndsWith("(unchanged)")
                    ? "keep"
                    : codes[Array.IndexOf(EngineSettings.BanHourChoices.Select(new Func<int, string>(EngineSettings.BanLengthText)).ToArray(), cExp.Text)];
                // Picking the length the ban already has is sent as "keep", the same as leaving it
                // unchanged.
                if (length == BanLengthCode(context.b)) length = "keep";

                // The ban is looked up by its old IP while norm carries the new range. A non-null
                // return is shown and keeps the dialog open. Setting DialogResult on the modal
                // form closes it.
                string error = context.owner._bans.Edit(context.b.Ip, norm, tReason.Text, length, reset);
                if (error != null)
                {
                    err.Text = error;
                }
                else
                {
                    dialog.f.DialogResult = DialogResult.OK;
                }
            }
        }

        private sealed class PortsFill
        {
            public List<Conn> list;
            public MainForm owner;

            /// <summary>
            /// Shows only LISTEN sockets, and skips loopback addresses when _hideLoopback is set.
            /// Each row's Tag is the process id. The scroll position is saved before the list is
            /// cleared and restored after sorting, inside BeginUpdate/EndUpdate.
            /// </summary>
            public void Apply()
            {
                ListView view = owner._portsView;
                int top = SaveTop(view);
                view.BeginUpdate();
                view.Items.Clear();
                foreach (Conn c in list)
                {
                    if (c.State != "LISTEN") continue;
                    string local = IpOnly(c.Local);
                    if (owner._hideLoopback && IsLoopback(local)) continue;
                    ListViewItem row = new ListViewItem(new string[] { c.Proto, c.LocalPort.ToString(), owner.ProcLabel(c), c.Path });
                    row.Tag = c.Pid;
                    view.Items.Add(row);
                }
                view.ListViewItemSorter = new PortSorter();
                view.Sort();
                RestoreTop(view, top);
                view.EndUpdate();

                // Any protocol text not starting with TCP counts as UDP. Programs are counted
                // case-insensitively by path, or by the process label when the path is empty. For
                // example, two TCP rows and one UDP row from one executable give "Listening: 3
                // ports (TCP 2 · UDP 1) · 1 programs".
                int tcp = 0;
                int udp = 0;
                HashSet<string> programs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ListViewItem item in view.Items)
                {
                    if (item.SubItems[0].Text.StartsWith("TCP", StringComparison.OrdinalIgnoreCase)) tcp++; else udp++;
                    programs.Add(item.SubItems[3].Text.Length > 0 ? item.SubItems[3].Text : item.SubItems[2].Text);
                }
                owner.SetViewCount("Ports", "Listening: " + view.Items.Count + " ports (TCP " + tcp + " · UDP " + udp + ") · " + programs.Count + " programs");
                // Clearing _connBusy here allows the next connection refresh to start.
                owner._connBusy = false;
                owner.Busy(false);
            }
        }

        private sealed class ColumnMenu
        {
            public ListView lv;

            public void OnHeaderMouse(object s, MouseEventArgs e)
            {
                // Only a right click within the top 22 pixels of the list counts as a header
                // click. The menu is rebuilt every time, so it reflects the current widths.
                if (e.Button != MouseButtons.Right) return;
                if (e.Y > 22) return;
                Menu().Show(lv, e.Location);
            }

            public ContextMenuStrip Menu()
            {
                ContextMenuStrip menu = new ContextMenuStrip();
                foreach (ColumnHeader col in lv.Columns)
                {
                    // A column is hidden by setting its width to 0. The first toggle stores the
                    // current width in Tag, and only if Tag is still empty. Showing the column
                    // restores that width, or 80 when Tag holds nothing. For example, a 150-pixel
                    // column unchecked gets Tag 150 and width 0; checking it again brings back
                    // 150.
                    ToolStripMenuItem mi = new ToolStripMenuItem(col.Text.Length > 0 ? col.Text : "(col)") { Checked = col.Width > 0, CheckOnClick = true };
                    mi.CheckedChanged += (s2, e2) =>
                    {
                        col.Tag = col.Tag ?? (object)col.Width;
                        col.Width = mi.Checked ? (int)(col.Tag ?? (object)80) : 0;
                    };
                    menu.Items.Add(mi);
                }
                return menu;
            }
        }

        private sealed class ConnsFill
        {
            public List<Conn> list;
            public MainForm owner;

            /// <summary>
            /// The mirror of PortsFill: LISTEN rows are left out, and loopback and untracked
            /// addresses are filtered. Each row's Tag is the program path. Established rows use the
            /// allow color, and the half-open or closing states are drawn grey.
            /// </summary>
            public void Apply()
            {
                int established = 0;
                ListView view = owner._connView;
                int top = SaveTop(view);
                view.BeginUpdate();
                view.Items.Clear();
                foreach (Conn c in list)
                {
                    if (c.State == "LISTEN") continue;
                    string local = IpOnly(c.Local);
                    string remote = IpOnly(c.Remote);
                    if (owner._hideLoopback && (IsLoopback(local) || IsLoopback(remote))) continue;
                    // _untrackedIps is read under a lock on the set object itself, so code that
                    // changes the set needs to lock the same object. The continue just leaves the
                    // lock.
                    lock (owner._untrackedIps)
                    {
                        if (owner._untrackedIps.Contains(local) || owner._untrackedIps.Contains(remote)) continue;
                    }
                    if (c.State == "ESTABLISHED") established++;
                    ListViewItem row = new ListViewItem(new string[] { c.State, remote, DnsCache.Host(remote), Whois.Owner(remote), PortOf(c.Remote), c.LocalPort.ToString(), c.Proto, owner.ProcLabel(c) });
                    row.Tag = c.Path;
                    if (c.State == "ESTABLISHED") row.ForeColor = FwColor.Allow;
                    else if (c.State == "SYN-SENT" || c.State == "CLOSE-WAIT" || c.State == "TIME-WAIT") row.ForeColor = Color.DimGray;
                    view.Items.Add(row);
                }
                RestoreTop(view, top);
                view.EndUpdate();

                HashSet<string> programs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ListViewItem item in view.Items) programs.Add(item.SubItems[7].Text);
                // other is every shown row that is not ESTABLISHED. For example, 10 rows with 7
                // established give "Established: 7 · other 3", and the "other" part is dropped
                // when it is 0. Programs are counted by the process label in column 7.
                int other = view.Items.Count - established;
                owner.SetViewCount("Conns", "Established: " + established + (other > 0 ? " · other " + other : "") + " · " + programs.Count + " programs");
                owner._connBusy = false;
                owner.Busy(false);
            }
        }

        private sealed class OwnerCellResolve
        {
            public MainForm owner;
            public ListViewItem item;
            public string ip;
            public int col;
            public int countryCol;

            public void Run()
            {
                // Keeps the arguments so ResolveOwnerCell can be called later with no parameters,
                // for example as a delegate.
                owner.ResolveOwnerCell(item, ip, col, countryCol);
            }
        }

        private sealed class McpBody
        {
            public McpServer mcpRef;
            public MainForm owner;

            public string Handle(string body)
            {
                return mcpRef.HandleBody(body);
            }
        }

        private sealed class McpWebCall
        {
            public Dictionary<string, object> args;
            public MainForm owner;

            public string Run()
            {
                // The requested count is clamped to the range 1 to 200, and WaveLogins is the
                // default when "max" is absent. For example, 500 becomes 200 and 0 becomes 1.
                return owner.McpWeb(ArgStr(args, "server"), Math.Max(1, Math.Min(200, ArgInt(args, "max", WaveLogins))));
            }
        }

        private sealed class RecentFailures
        {
            public int hours;

            public bool IsRecent(LoginFailure x)
            {
                // The cutoff is taken from UtcNow on every call, and the boundary counts as
                // recent. With hours 0, only entries stamped at or after the current moment match.
                return x.Utc >= DateTime.UtcNow.AddHours(-hours);
            }
        }

        private sealed class IpMatch
        {
            public string ip;

            public bool MatchesFailure(LoginFailure x)
            {
                return x.Ip == ip;
            }

            public bool MatchesEvent(FwEvent x)
            {
                // An event matches when the address is on either side, by exact string comparison.
                return x.SrcIp == ip || x.DstIp == ip;
            }
        }

        private sealed class PortMatch
        {
            public int port;
            public string proto;

            public bool MatchesRule(FwRule r)
            {
                // Only enabled inbound rules count.
                if (r.Dir != "In" || r.Enabled != "Yes") return false;
                // The port list is wrapped in commas and its spaces removed, so only whole entries
                // match. For example, "80, 443" becomes ",80,443,", which contains ",443," for
                // port 443 but not ",44," for port 44. "Any" matches every port.
                if (r.LocalPort != "Any" && !("," + r.LocalPort + ",").Replace(" ", "").Contains("," + port + ",")) return false;
                return r.Protocol == "Any" || string.Equals(r.Protocol, proto, StringComparison.OrdinalIgnoreCase);
            }

            public bool MatchesEvent(FwEvent x)
            {
                // Counts inbound events to the port whatever their protocol, unlike MatchesRule,
                // which also checks protocol.
                return x.DstPort == port && string.Equals(x.Direction, "Inbound", StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ItemText
        {
            public ListViewItem it;

            public string Describe(ColumnHeader c, int i)
            {
                // Produces "Header: value". A column index past the item's subitems gives an empty
                // value instead of throwing.
                return c.Text + ": " + (i < it.SubItems.Count ? it.SubItems[i].Text : "");
            }
        }

        private sealed class NewsletterFormHolder
        {
            public Form f;
        }

        private sealed class NewsletterSignup
        {
            public NewsletterFormHolder holder;
            public TextBox mail;
            public CheckBox ok;
            public Label msg;
            public Button go;

            /// <summary>
            /// Checks run in order: first the e-mail pattern (no spaces, exactly one @, and a dot
            /// followed by at least two letters), then the consent box. The red color is set first,
            /// so either error message shows in red.
            /// </summary>
            public void OnSendClick(object s, EventArgs e)
            {
                msg.ForeColor = Color.FromArgb(190, 0, 0);
                if (!Regex.IsMatch(mail.Text.Trim(), "^[^@\\s]+@[^@\\s]+\\.[A-Za-z]{2,}$"))
                {
                    msg.Text = "Please enter a valid e-mail address.";
                    return;
                }
                if (!ok.Checked)
                {
                    msg.Text = "Please tick the box to agree.";
                    return;
                }

                // The call blocks this handler, so Refresh paints "Sending..." and the disabled
                // button before the wait.
                go.Enabled = false;
                holder.f.Cursor = Cursors.WaitCursor;
                msg.ForeColor = Color.DimGray;
                msg.Text = "Sending...";
                holder.f.Refresh();
                try
                {
                    Dictionary<string, object> reply = AiRelayClient.Call(
                        new Dictionary<string, object> { { "cmd", "newsletter" }, { "email", mail.Text.Trim() }, { "consent", "1" } },
                        WaveLogins,
                        false);
                    object error;
                    // An "error" entry in the reply counts as failure and re-enables the button.
                    // After success the button stays disabled, so the same address is not sent
                    // twice from this dialog.
                    if (reply != null && reply.TryGetValue("error", out error) && error != null)
                    {
                        msg.ForeColor = Color.FromArgb(190, 0, 0);
                        msg.Text = error.ToString();
                        go.Enabled = true;
                    }
                    else
                    {
                        msg.ForeColor = Color.FromArgb(0, 120, 50);
                        msg.Text = "Almost done: please click the link in the confirmation mail we just sent to " + mail.Text.Trim() + ".";
                    }
                }
                catch (Exception ex)
                {
                    msg.ForeColor = Color.FromArgb(190, 0, 0);
                    // Any exception, including an unreachable server, is shown in the label. The
                    // finally block always puts the cursor back.
                    msg.Text = "The Quametix server cannot be reached: " + ex.Message;
                    go.Enabled = true;
                }
                finally
                {
                    holder.f.Cursor = Cursors.Default;
                }
            }
        }

        private sealed class PlanOptions
        {
            public Func<Dictionary<string, object>, string, string> S;
            public string curBill;
            public List<Dictionary<string, object>> all;
            public List<Dictionary<string, object>> opts;
            public MainForm owner;

            public bool IsCurrentBilling(Dictionary<string, object> x)
            {
                return S(x, "billing") == curBill;
            }

            public string PlanName(string id)
            {
                // Uses the first entry in all with a matching plan id. An id with no entry falls
                // back to the id itself as its display name.
                Dictionary<string, object> match = all.FirstOrDefault(x => S(x, "plan") == id);
                return match != null ? S(match, "name") : id;
            }

            public string PlanOf(Dictionary<string, object> x)
            {
                return S(x, "plan");
            }

            public string PlanKey(Dictionary<string, object> x)
            {
                return S(x, "plan");
            }
        }

        private sealed class PlanFormHolder
        {
            public Form f;
        }

        private sealed class PlanChange
        {
            public PlanFormHolder holder;
            public PlanOptions options;
            public ComboBox plan;
            public ComboBox bill;
            public NumericUpDown qty;
            public Label result;
            public Button ok;
            public Func<string> PlanId;
            public List<string> billings;
            public Action fillBill;
            public string previewed;
            public Func<string> Sel;
            public EventHandler changed;
            public Func<string, Dictionary<string, object>> Run;

            public string SelectedPlanId()
            {
                // The combo's selected index is used as a position among the distinct plan ids of
                // opts, so the combo items have to line up with that sequence. An index of -1 is
                // treated as 0.
                return options.opts.Select(x => options.S(x, "plan")).Distinct().ElementAt(Math.Max(0, plan.SelectedIndex));
            }

            public void FillBillings()
            {
                // Remembers the billing that is currently selected, or the subscription's current
                // billing when none is. billings is rebuilt in the same order as the combo items,
                // so an index into one applies to the other.
                string keep = bill.SelectedIndex >= 0 ? billings[bill.SelectedIndex] : options.curBill;
                billings.Clear();
                bill.Items.Clear();
                foreach (Dictionary<string, object> o in options.opts.Where(x => options.S(x, "plan") == PlanId()))
                {
                    billings.Add(options.S(o, "billing"));
                    bill.Items.Add(options.S(o, "billing") + "  -  $" + options.S(o, "price") + " per computer");
                }
                // The remembered billing is reselected when the new plan offers it, otherwise the
                // first option is. For example, keeping "yearly" on a plan that only offers
                // monthly gives index -1, and Math.Max turns that into 0.
                bill.SelectedIndex = Math.Max(0, billings.IndexOf(keep));
            }

            public string Selection()
            {
                // Builds a key such as "pro|monthly|3", used to tell whether the selection has
                // changed since the last preview.
                return PlanId() + "|" + (bill.SelectedIndex >= 0 ? billings[bill.SelectedIndex] : "") + "|" + qty.Value;
            }

            public void OnSelectionChanged(object s, EventArgs e)
            {
                // Once the selection differs from what was previewed, Confirm is disabled until a
                // new preview, so a confirmation always matches a shown price.
                if (Sel() == previewed) return;
                ok.Enabled = false;
                result.ForeColor = Color.DimGray;
                result.Text = "Choose the new plan, then Show price - Paddle calculates exactly what you pay now and later.";
            }

            public void OnPlanChanged(object s, EventArgs e)
            {
                // The billing list is rebuilt first, so the shared change handler sees the new
                // plan's options.
                fillBill();
                changed(s, e);
            }

            /// <summary>
            /// Exceptions become a dictionary with an "error" entry, so callers handle a thrown
            /// failure and an error reply the same way. Both cursors are reset in finally.
            /// </summary>
            public Dictionary<string, object> Request(string action)
            {
                options.owner.Cursor = Cursors.WaitCursor;
                holder.f.Cursor = Cursors.WaitCursor;
                result.Text = action == "confirm" ? "Changing the plan..." : "Asking Paddle...";
                holder.f.Refresh();
                try
                {
                    return License.PlanRequest(action, PlanId(), billings[bill.SelectedIndex], (int)qty.Value);
                }
                catch (Exception ex)
                {
                    return new Dictionary<string, object> { { "error", ex.Message } };
                }
                finally
                {
                    options.owner.Cursor = Cursors.Default;
                    holder.f.Cursor = Cursors.Default;
                }
            }

            public void OnPreviewClick(object s, EventArgs e)
            {
                // On success, the selection key is stored as previewed and Confirm is enabled. A
                // non-empty error disables Confirm again.
                Dictionary<string, object> reply = Run("preview");
                if (options.S(reply, "error").Length > 0)
                {
                    result.ForeColor = Color.FromArgb(190, 0, 0);
                    result.Text = options.S(reply, "error");
                    ok.Enabled = false;
                }
                else
                {
                    result.ForeColor = Color.Black;
                    result.Text = options.S(reply, "summary");
                    previewed = Sel();
                    ok.Enabled = true;
                }
            }

            public void OnConfirmClick(object s, EventArgs e)
            {
                // The confirmation shows the last preview summary. Declining leaves the dialog
                // open and unchanged.
                if (MessageBox.Show(holder.f, result.Text + "\n\nChange the plan now?", "Change plan", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                Dictionary<string, object> reply = Run("confirm");
                if (options.S(reply, "error").Length > 0)
                {
                    result.ForeColor = Color.FromArgb(190, 0, 0);
                    result.Text = options.S(reply, "error");
                    return;
                }

                // Any failure of the license re-check is ignored, so the plan change is still
                // reported. UpdateLicenseStatus runs after it either way.
                try
                {
                    string status;
                    License.Check(out status);
                }
                catch
                {
                }
                options.owner.UpdateLicenseStatus();
                MessageBox.Show(holder.f, options.S(reply, "summary") + "\n\nThe receipt comes by e-mail from Paddle.", "Change plan", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // DialogResult is only set after the summary box is dismissed, so the dialog
                // closes last.
                holder.f.DialogResult = DialogResult.OK;
            }
        }

        private sealed class LicenseFormHolder
        {
            public Form f;
        }

        private sealed partial class LicenseDialog
        {
            public LicenseFormHolder holder;
            public Label state;
            public Label details;
            public TextBox key;
            public Label msg;
            public Button trial;
            public Button buy;
            public Action refresh;
            public Action<string, bool> show;
            public CheckBox stats;
            public MainForm owner;
        }
    }
}
