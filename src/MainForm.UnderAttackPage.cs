/*
 * Builds and refreshes several pages of the main window: firewall changes (trusting a program,
 * finding a change in the live log, asking the AI about it), the blocked-attempts page of Under
 * Attack mode, and the Programs page of outbound decisions. Each page follows the same pattern: a
 * Refresh method gathers data, slow work (whois owners, signature checks) runs on a background
 * thread, and the results are posted back with BeginInvoke to an Apply method that fills the
 * table. Shared fields (_uaRows, _pgRows, _pubCache) hold the latest results between those steps.
 * The busy flags _uaBusy and _pgPubBusy keep only one worker of each kind running at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WinFwView
{

    public partial class MainForm : Form
    {
        /// <summary>
        /// Marks or unmarks the program behind the selected firewall change as trusted through
        /// FwTrust.Set. It returns silently if nothing is selected, if the change has no recorded
        /// program, or if NeedAdmin() returns true.
        /// </summary>
        void TrustFw(bool trust)
        {
            FwRow r = SelFw();
            if (r == null) return;
            // Windows did not record a program for this change, so there is nothing to trust or
            // untrust.
            if (r.Program.Length == 0) return;
            if (NeedAdmin()) return;
            // Only trusting asks for confirmation. Untrusting (trust == false) skips the dialog
            // and goes straight to saving.
            if (trust && MessageBox.Show(this, "Trust the firewall changes made by\n\n" + r.Program +
                    "\n\nQuametix keeps recording the rule changes this program makes (marked \"trusted program\" in the history and the log), but they no longer count as needing your attention and raise no alert, e-mail or incident.\n\n" +
                    "Switching the firewall off, allowing all inbound connections and deleting Quametix's bans are always reported, whoever does it.\n\nTrust this program?",
                    "Trust this program's changes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // If saving fails, the error is shown and the method returns before the status text
            // and the page refresh, so neither reports a change that was not made.
            try { FwTrust.Set(r.Program, trust); }
            catch (Exception ex) { MessageBox.Show(this, "The setting could not be saved: " + ex.Message, "Firewall changes", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            _stState.Text = (trust ? "trusted: " : "no longer trusted: ") + r.Program;
            RefreshFwPage();
        }

        #region Ask AI about a firewall change

        // Jump to the change in the live log, with the entry selected. Only the
        // live log - older changes are in the history (Firewall changes page, Reports).
        void ShowFwChangeInLog(FwRow r)
        {
            _logProcFilter = null; _logIpFilter = null;        // every entry, whatever the filter pages left behind
            SelectTree("log");
            RebuildLogView();
            UpdateFilterStatus();
            // Log entries are matched by substring against their raw line. The rule name is used
            // when one was recorded, otherwise the change's full text.
            string marker = r.Rule.Length > 0 ? r.Rule : r.Text;
            ListViewItem found = null;
            // Searches from the newest item backwards and stops at the first hit, so the most
            // recent matching entry within the time window is selected.
            for (int i = _logView.Items.Count - 1; i >= 0 && found == null; i--)
            {
                if (!(_logView.Items[i].Tag is FwEvent fe) || fe.RawLine == null) continue;
                // A 120-second tolerance: an entry 90 s away from the change's time still
                // qualifies, while one 150 s away is skipped.
                if (Math.Abs((fe.Time - r.T).TotalSeconds) > 120) continue;       // same moment (the watch's clock)
                if (fe.RawLine.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) found = _logView.Items[i];
            }
            // A failure to focus the list is ignored; the selection and the status message are
            // still set.
            if (found != null) { found.Selected = true; found.Focused = true; found.EnsureVisible(); try { _logView.Focus(); } catch { } _stState.Text = "the change is selected in the log - Esc returns to the live log"; }
            else _stState.Text = "this change is not in this window's log (it happened before the window opened) - it is in the history (Firewall changes, Reports)";
        }

        /// <summary>
        /// Builds a plain-text description of the selected firewall change and passes it to AskAi
        /// together with a fixed question.
        /// </summary>
        void AskFwAi()
        {
            FwRow r = SelFw();
            if (r == null) return;
            // All rows in the list whose program equals the selected one, ignoring case, including
            // the selected row itself. The list is empty when the selected change has no program.
            var related = _fwRows.Where(x => !string.IsNullOrEmpty(x.Program) && !string.IsNullOrEmpty(r.Program)
                && string.Equals(x.Program, r.Program, StringComparison.OrdinalIgnoreCase)).ToList();
            List<string> trusted = FwTrust.Programs;
            // The severity label checks Trusted before Serious, so a trusted program's change
            // reads "trusted program" even when it is also serious.
            string context = "A change made to the Windows Firewall outside Quametix, seen by Quametix's firewall change watch:\nTime: " + r.T.ToString("yyyy-MM-dd HH:mm:ss")
                + "\nWhat: " + r.What + "\nRule: " + (r.Rule.Length > 0 ? r.Rule : "-")
                + "\nProgram that made the change: " + (r.Program.Length > 0 ? r.Program : "not recorded by Windows")
                + "\nSeverity: " + (r.Trusted ? "trusted program" : r.Serious ? "serious" : "info")
                + "\nFull text: " + r.Text
                + (r.Program.Length > 0 ? "\nChanges by the same program in the period shown: " + related.Count
                    + " (rules: " + string.Join(", ", related.Select(x => x.Rule).Where(x => x.Length > 0).Distinct().Take(8).ToArray()) + ")" : "")
                + "\nPrograms trusted in Quametix (their rule changes raise no alert): " + (trusted.Count > 0 ? string.Join("; ", trusted.ToArray()) : "none");
            // The third AskAi argument is null here, as in the other AI questions in this code.
            AskAi("Is this firewall change legitimate or suspicious? What is the program that made it, what does the rule do, should I use \"Trust this program's changes\" for it in Quametix, and what should I check?", context, null);
        }

        #endregion

        #region Under Attack mode

        // A port to a friendly name for the notices.
        static string PortName(int p)
        {
            // Returns null for every port not listed. ClosedText uses that null to put a port
            // among the unnamed numbers.
            switch (p)
            {
                case 22: return "SSH";
                case 23: return "Telnet";
                case 135: return "RPC";
                case 139: case 445: return "SMB";
                case 1433: case 1434: return "SQL Server";
                case 3306: return "MySQL";
                case 3389: return "Remote Desktop";
                case 5432: return "PostgreSQL";
                case 5900: case 5901: case 5902: return "VNC";
                case 5985: case 5986: return "WinRM";
                default: return null;
            }
        }

        // A ports list rendered for people: runs of 3+ consecutive ports as a
        // range (35-40), the others one by one.
        static string Runs(IEnumerable<int> ports)
        {
            // Duplicates are removed and the ports sorted first; an empty input gives an empty
            // string.
            var ps = ports.Distinct().OrderBy(x => x).ToList();
            var parts = new List<string>();
            for (int i = 0; i < ps.Count; )
            {
                // Extends j while the next port is exactly one higher, so ps[i]..ps[j] is a
                // consecutive run.
                int j = i; while (j + 1 < ps.Count && ps[j + 1] == ps[j] + 1) j++;
                // A run of three or more becomes a range. For {35,36,37,38,40,41}, the first run
                // 35..38 (j-i = 3) gives "35-38", and 40..41 (j-i = 1) gives "40, 41", for "35-38,
                // 40, 41".
                if (j - i >= 2) parts.Add(ps[i] + "-" + ps[j]);
                else for (int k = i; k <= j; k++) parts.Add(ps[k].ToString(CultureInfo.InvariantCulture));
                i = j + 1;
            }
            return string.Join(", ", parts.ToArray());
        }

        // A human list of ports: the known ports grouped under their name, the
        // rest as runs of numbers.
        static string ClosedText(HashSet<int> ports)
        {
            // Named groups appear in the order of PortOrder, each listing its ports through Runs.
            // For {139, 445, 8080}, the SMB group reads "SMB (139, 445)" and the unnamed rest
            // reads "port 8080".
            var parts = new List<string>();
            foreach (string name in PortOrder)
            {
                var named = ports.Where(p => PortName(p) == name).ToList();
                if (named.Count > 0) parts.Add(name + " (" + Runs(named) + ")");
            }
            var rest = ports.Where(p => PortName(p) == null).ToList();
            // "port" for a single leftover and "ports" otherwise. {8080, 8081, 8082} gives "ports
            // 8080-8082". An empty set gives "no ports".
            if (rest.Count > 0) parts.Add((rest.Count == 1 ? "port " : "ports ") + Runs(rest));
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "no ports";
        }

        // What Under Attack mode closes and what stays open.
        static string UnderAttackBody(string ports)
        {
            // The web server counts as still open only if neither 80 nor 443 is closed; closing
            // either one removes it from the list. Mail likewise needs all of 25, 587 and 465
            // open. VPN and LAN are always listed.
            HashSet<int> closed = EngineSettings.ParsePorts(ports);
            var open = new List<string>();
            if (!closed.Contains(80) && !closed.Contains(443)) open.Add("web server (80/443)");
            if (!closed.Contains(25) && !closed.Contains(587) && !closed.Contains(465)) open.Add("mail");
            open.Add("VPN");
            open.Add("your LAN and whitelisted addresses");
            return "Closed to the internet: " + ClosedText(closed) + " - still open: " + string.Join(", ", open.ToArray()) + "."
                + (UnderAttack.BlockTools ? " PowerShell and download tools cannot reach the internet." : "");
        }

        // The under-attack blocked-addresses page, filled anew.
        void ShowUaBlockedPage()
        {
            Show("UaBlocked");
            RefreshUaPage();
        }

        #region ManageUnderAttack

        /// <summary>
        /// Returns the UaRow of the first selected table item. It returns null when the page or
        /// table does not exist, nothing is selected, or the Tag is not a UaRow.
        /// </summary>
        MainForm.UaRow SelUa()
        {
            var t = _uaPage == null ? null : _uaPage.Table;
            return t == null || t.SelectedItems.Count == 0 ? null : t.SelectedItems[0].Tag as UaRow;
        }

        void UpdateUaButtons()
        {
            // The _uaLog button is usable only while a row is selected.
            if (_uaLog != null) _uaLog.Enabled = SelUa() != null;
        }

        // Recomputed off the UI thread and posted back when done.
        void RefreshUaPage()
        {
            // Nothing to fill until the page exists and the window has a handle, because the
            // worker posts back with BeginInvoke.
            if (_uaPage == null || !IsHandleCreated) return;
            // The request time is recorded before the busy check, so it updates even when this
            // request is dropped.
            _uaAt = DateTime.UtcNow;
            // While a computation runs, further requests are dropped, not queued; the page shows
            // the running computation's result.
            if (_uaBusy) return;
            _uaBusy = true;
            // Settings are read once here on the UI thread, so the worker and ApplyUaPage work
            // with one consistent set of values.
            DateTime since = UnderAttack.Since;
            HashSet<int> ports = EngineSettings.ParsePorts(UnderAttack.Ports);
            bool active = UnderAttack.Active, showBlocked = _showBlocked;
            DateTime sinceUtc = UtcTime.ToUtc(since);
            List<FwEvent> log;
            // Under the lock, the log is reduced to a copy holding only inbound blocked events
            // with no Kind, to a closed port, at or after the mode's start. Times are compared in
            // UTC. The worker then reads only this copy.
            lock (_logHistory)
                log = _logHistory.Where(e => e.Action == "Blocked" && e.Kind == null && e.Direction == "Inbound"
                    && UtcTime.ToUtc(e.Time) >= sinceUtc && ports.Contains(e.DstPort)).ToList();
            var th = new Thread(() =>
            {
                // One row per source address and destination port, with the address compared
                // case-insensitively.
                var map = new Dictionary<string, UaRow>(StringComparer.OrdinalIgnoreCase);
                var seen = new HashSet<string>(StringComparer.Ordinal);       // one connection's segment lines once
                // 1. the blocked connections in this window's live log
                foreach (FwEvent e in log)
                {
                    string k = e.SrcIp + ":" + e.SrcPort + "|" + e.DstPort;
                    if (!seen.Add(k)) continue;
                    UaRow r;
                    if (!map.TryGetValue(e.SrcIp + "|" + e.DstPort, out r)) map[e.SrcIp + "|" + e.DstPort] = r = new UaRow { Ip = e.SrcIp, Port = e.DstPort };
                    if (e.Time > r.Last) r.Last = e.Time;     // the last attempt (the history is oldest first)
                    r.N++;
                }
                // 2. the protection engine's own records of the same thing (port scans and trap-port hits block addresses before they ever connect)
                foreach (ScanInfo m in ScanRecords(sinceUtc))
                {
                    // Each engine record is either a trap-port hit or a scan.
                    bool scan = !m.Trap;
                    string portList = m.PortList ?? "";
                    int p = 0;
                    // Records without a port list are matched against the live log to find which
                    // closed port the address hit.
                    if (portList.Length == 0)
                    {
                        // a scan: every closed port it confirmed by connecting now (4 tries in 60 s, the engine's rule) ...
                        DateTime first = new DateTime(0), last = new DateTime(0);
                        // first and last start at year 1; Year < 2000 serves as "not set". p ends
                        // as the port of the last matching log line.
                        foreach (FwEvent w in log)
                            if (string.Equals(w.SrcIp, m.Ip, StringComparison.OrdinalIgnoreCase) && ports.Contains(w.DstPort))
                            { if (first.Year < 2000) first = w.Time; last = w.Time; p = w.DstPort; }
                        // ... or, in point mode's strict hit mode, the one blocked trap port recorded right before the block ...
                        if (p == 0) p = ports.Contains(445) ? 445 : (ports.Contains(3389) ? 3389 : 0);
                        // A trap record with no port is skipped. A scan record still gets a row,
                        // with port 0.
                        if (p == 0 && !scan) continue;
                        UaRow r;
                        // Rows created from engine records start at N = 4. A row already built
                        // from the live log keeps its own count.
                        if (!map.TryGetValue(m.Ip + "|" + p, out r)) map[m.Ip + "|" + p] = r = new UaRow { Ip = m.Ip, Port = p, N = 4 };
                        // The last log time is preferred. The record's own time is used only when
                        // the row has no time yet.
                        if (first.Year >= 2000) r.Last = last;
                        else if (r.Last.Year < 2000) r.Last = m.Time;
                        // The country is looked up once per row and only for addresses in engine
                        // records; rows from the live log alone keep whatever Country they start
                        // with.
                        if (string.IsNullOrEmpty(r.Country)) r.Country = Whois.Country(m.Ip);
                    }
                    else
                    {
                        // the ports the scan or trap hit ("22 SSH, 445 SMB, 3389 RDP +4"), those the mode closed
                        foreach (string part in portList.Split(','))
                            if (int.TryParse(new string(part.Trim().TakeWhile(char.IsDigit).ToArray()), out p) && ports.Contains(p))
                            {
                                UaRow r;
                                // A new row gets N = 4 and the record's time. An existing row
                                // keeps its count and last time.
                                if (!map.TryGetValue(m.Ip + "|" + p, out r)) map[m.Ip + "|" + p] = r = new UaRow { Ip = m.Ip, Port = p, N = 4, Last = m.Time };
                                if (string.IsNullOrEmpty(r.Country)) r.Country = Whois.Country(m.Ip);
                            }
                    }
                }
                // 3. name the owners
                var rows = map.Values.OrderByDescending(r => r.N).ToList();
                int looked = 0;
                foreach (UaRow r in rows)
                {
                    // The owner comes from Whois.Owner(ip). When it is empty, Whois.Owner(ip,
                    // true) is called for at most the first 300 such rows, with errors ignored;
                    // that call's result is not stored in this pass.
                    r.Owner = Whois.Owner(r.Ip) ?? "";
                    if (r.Owner.Length == 0 && looked++ < 300) try { Whois.Owner(r.Ip, true); } catch { }
                }
                // If the window is gone or BeginInvoke fails, the results are discarded.
                if (IsHandleCreated) try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            // The busy flag and the rows are set before the page check, so the
                            // next refresh can run and the rows are kept even if the page was
                            // removed.
                            _uaBusy = false;
                            _uaRows = rows;
                            if (!IsHandleCreated || _uaPage == null) return;
                            ApplyUaPage(since, active, ports, showBlocked);
                        }));
                    }
                    catch { }
            }) { IsBackground = true, Name = "Quametix under attack blocked" };
            th.Start();
        }

        /// <summary>
        /// Renders _uaRows using the snapshot values taken when the refresh started.
        /// </summary>
        void ApplyUaPage(DateTime since, bool active, HashSet<int> ports, bool showBlocked)
        {
            SimpleListPage pg = _uaPage;
            List<UaRow> rows = _uaRows;
            // Summed as long so a large attempt total cannot overflow int.
            long total = rows.Sum(r => (long)r.N);
            // An address that hit two ports has two rows but counts once here.
            int addrs = rows.Select(r => r.Ip).Distinct().Count();
            // Shows only the time when the mode started today, and the full date otherwise.
            string sinceText = since.Date == DateTime.Today ? since.ToString("HH:mm") : since.ToString("yyyy-MM-dd HH:mm");
            pg.Head.Chip = total == 0 ? "Nothing blocked yet" : Plural(total, "attempt", "attempts") + " from " + Plural(addrs, "address", "addresses");
            pg.Head.ChipColor = total == 0 ? SimpleUi.Green : SimpleUi.Red;
            pg.Head.Body = (active ? "Under Attack mode is on since " + sinceText + ", " + UnderAttack.UntilText + ". "
                                   : "Under Attack mode is off - this shows what was blocked since it last started (" + sinceText + "). ")
                + "Connection attempts from the internet to the ports it closed: " + ClosedText(ports)
                + ". Your LAN, VPN and whitelisted addresses are not blocked. Source: the blocked connections in this window's live log and the port scans / trap-port hits the protection service recorded."
                + (showBlocked ? "" : " Blocked lines are switched off for the log (Log page, Show: Blocked) - switch them on to see every attempt.");

            var items = new List<ListViewItem>();
            int i = 0;
            foreach (UaRow r in rows)
            {
                // An empty owner reads "looking up..." for the first 300 rows, matching the
                // worker's lookup limit in spirit, and stays blank after that.
                string owner = r.Owner.Length > 0 ? r.Owner : (i < 300 ? "looking up..." : "");
                var lv = new ListViewItem(new[] { r.Last.Date == DateTime.Today ? r.Last.ToString("HH:mm:ss") : r.Last.ToString("MM-dd HH:mm"),
                    r.Ip, owner, r.Country, r.Port.ToString(CultureInfo.InvariantCulture) + (PortName(r.Port) != null ? " " + PortName(r.Port) : ""),
                    r.N.ToString("N0") });
                // The item name uses the same "ip|port" form as the worker's row key.
                lv.Name = r.Ip + "|" + r.Port; lv.Tag = r;
                items.Add(lv); i++;
            }
            pg.Table.Fill(items);
            // An empty string clears the empty-page notice; its wording depends on whether the
            // mode is still on.
            pg.SetEmpty(rows.Count > 0 ? "" : "No blocked attempts on the closed ports " + (active ? "so far." : "while the mode was on."));
            pg.DoLayout();
            SetViewCount("UaBlocked", Plural(total, "attempt", "attempts"));
            UpdateUaButtons();
        }

        /// <summary>
        /// Builds a text summary of Under Attack mode, the selected row if any, and the top rows,
        /// then asks the AI a question chosen by whether a row is selected.
        /// </summary>
        void AskUaAi()
        {
            UaRow r = SelUa();
            List<UaRow> rows = _uaRows;
            HashSet<int> ports = EngineSettings.ParsePorts(UnderAttack.Ports);
            // "is ON since" or "was on from", depending on whether the mode is active; the reason
            // in parentheses is added only when Why is not empty.
            var sb = new System.Text.StringBuilder("Under Attack mode " + (UnderAttack.Active ? "is ON since " : "was on from ") + UnderAttack.Since.ToString("yyyy-MM-dd HH:mm")
                + (UnderAttack.Why.Length > 0 ? " (" + UnderAttack.Why + ")" : "") + ". Ports closed to the internet: " + ClosedText(ports) + ".\n");
            if (r != null) sb.AppendLine("Selected: " + r.Ip + " (" + r.Owner + ", " + r.Country + ") port " + r.Port + " " + PortName(r.Port) + ", " + r.N + " attempts, last " + r.Last.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Blocked attempts on the closed ports - address, owner, country, port, attempts, last (top 40):");
            // The 40 rows with the most attempts, so the context stays bounded however many
            // addresses were blocked.
            foreach (UaRow x in rows.OrderByDescending(x => x.N).Take(40))
                sb.AppendLine("  " + x.Ip + "  " + x.Owner + "  " + x.Country + "  " + x.Port + " " + PortName(x.Port) + "  x" + x.N + "  " + x.Last.ToString("MM-dd HH:mm"));
            AskAi(r != null
                ? "This address tried to reach a port that Under Attack mode closed. Who is it (owner, country), is it a known scanner or botnet, and should I ban it or do anything else?"
                : "These addresses tried to reach the ports that Under Attack mode closed. What kind of attack is this (targeted or a botnet), what are they after, and what should I do beyond Under Attack mode?",
                sb.ToString(), null);
        }

        #endregion

        #endregion

        #region ManagePrograms

        /// <summary>
        /// Creates the Programs page, its buttons, filter and table, wires their handlers, and adds
        /// it to the right-hand panel. It must run before the other Prog methods, which return
        /// early or do nothing while _progPage or _pgAll is null.
        /// </summary>
        void BuildProgramsPage()
        {
            var pg = new SimpleListPage();
            _progPage = pg;
            pg.Head.Title = "Programs";
            pg.Head.BackClicked += () => Show("Overview");
            _pgOn = pg.AddButton("Outbound control...", true, false);
            _pgOn.Hidden = true;                     // shown only while outbound control is off
            _pgAll = pg.AddButton("Allow everywhere", false, false);
            _pgLan = pg.AddButton("LAN only", false, false);
            _pgBlock = pg.AddButton("Block", false, false);
            _pgRemove = pg.AddButton("Remove (ask again)", false, false);
            _pgAi = pg.AddButton("Ask AI", false, false);
            _pgAdv = pg.AddButton("Advanced...", false, false);
            pg.AddFilter("Filter: name, folder, decision ...");
            pg.Filter.TextChanged += (s, e) => ApplyProgPage();
            // Multi-select lets Allow everywhere, LAN only, Block and Remove act on several
            // programs at once.
            pg.Table.MultiSelect = true;
            // Column widths 38/17/27/18 add up to 100; each column has a display kind (path, pill,
            // dim, text).
            pg.Table.SetColumns(new[] { "Program", "Decision", "Where to", "Publisher" }, new float[] { 38, 17, 27, 18 },
                new[] { "path", "pill", "dim", "text" });
            // Preset pill colors. Other decision labels get a color the first time ApplyProgPage
            // meets them.
            pg.Table.Pills["Allowed everywhere"] = SimpleUi.Green;
            pg.Table.Pills["All versions"] = SimpleUi.Green;
            pg.Table.Pills["Blocked"] = SimpleUi.Red;
            pg.Table.SelectedIndexChanged += (s, e) => UpdateProgButtons();
            // Double-click opens the full choices only for one selected row that is tied to a
            // path, not a by-name rule. The page is refreshed only when ChangeOutbound returns
            // true.
            pg.Table.DoubleClick += (s, e) => { var sel = SelProgs(); if (sel.Count == 1 && !sel[0].ByName && ChangeOutbound(this, sel[0].Path)) RefreshProgPage(); };
            _pgOn.Click += (s, e) => { if (_obMenu != null) try { _obMenu.ShowDropDown(); } catch { } };
            _pgAll.Click += (s, e) => DecideProgs("all");
            _pgLan.Click += (s, e) => DecideProgs("lan");
            _pgBlock.Click += (s, e) => DecideProgs("block");
            _pgRemove.Click += (s, e) =>
            {
                var sel = SelProgs();
                // Each selected row is passed as {path, "byname" or ""}, so by-name rules can be
                // removed as well. The page is refreshed only when the call returns true.
                if (sel.Count > 0 && RemoveOutboundDecisions(this, sel.Select(x => new[] { x.Path, x.ByName ? "byname" : "" }).ToList()))
                    RefreshProgPage();
            };
            _pgAi.Click += (s, e) => AskProgAi();
            _pgAdv.Click += (s, e) => { ManageOutbound(); RefreshProgPage(); };
            _split.Panel2.Controls.Add(pg);
            UpdateProgButtons();
        }

        void ShowProgPage()
        {
            Show("Programs");
            RefreshProgPage();
        }

        List<ProgRow> SelProgs()
        {
            var t = _progPage == null ? null : _progPage.Table;
            // Never returns null: an empty list when the page is missing, and rows whose Tag is
            // not a ProgRow are left out.
            return t == null ? new List<ProgRow>() : t.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag as ProgRow).Where(r => r != null).ToList();
        }

        void UpdateProgButtons()
        {
            // The buttons do not exist until BuildProgramsPage has run.
            if (_pgAll == null) return;
            var sel = SelProgs();
            // The three decision buttons need every selected row to be path-based; one by-name row
            // in the selection disables them, while Remove still works.
            bool apps = sel.Count > 0 && sel.All(r => !r.ByName);
            _pgAll.Enabled = _pgBlock.Enabled = _pgLan.Enabled = apps;
            _pgRemove.Enabled = sel.Count > 0;
            // Ask AI depends on the table having items, not on a selection.
            _pgAi.Enabled = _progPage.Table.Items.Count > 0;
        }

        // The programs that asked to connect out, with their decisions and where
        // to. The publishers are checked off the UI thread and remembered.
        void RefreshProgPage()
        {
            if (_progPage == null || !IsHandleCreated) return;
            _pgAt = DateTime.UtcNow;
            List<string[]> entries;
            // If reading the entries fails, the page shows no decisions instead of failing. Each
            // entry is read with e[0] as its kind, e[1] as its where-text and e[2] as its path.
            try { entries = _guard.Entries; } catch { entries = new List<string[]>(); }
            var rows = new List<ProgRow>();
            var byApp = new Dictionary<string, ProgRow>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] e in entries)
            {
                ProgRow r;
                // Every "Allow (all" entry becomes its own by-name row and is never merged. Other
                // entries are merged per path, ignoring case.
                if (e[0].StartsWith("Allow (all"))                       // an everywhere rule
                {
                    r = new ProgRow { Path = e[2], ByName = true, Decision = "All versions", Where = e[1] };
                    rows.Add(r);
                }
                else if (!byApp.TryGetValue(e[2], out r)) { r = new ProgRow { Path = e[2] }; byApp[e[2]] = r; rows.Add(r); }
                r.Entries.Add(e);
            }
            foreach (ProgRow r in byApp.Values)
            {
                bool? anywhere; bool lanOnly; List<string> subnets; string cert;
                // If reading the scope fails, the row falls back to no scope: anywhere unknown,
                // not LAN-only, no subnets, no certificate.
                try { _guard.GetScope(r.Path, out anywhere, out lanOnly, out subnets, out cert); } catch { anywhere = null; lanOnly = false; subnets = new List<string>(); cert = ""; }
                string until = _guard.UntilText(r.Path);
                var where = new List<string>();
                if (anywhere == true) where.Add("LAN and internet");
                if (anywhere == false) where.Add("nowhere - not asked again");
                if (lanOnly) where.Add("LAN / VPN networks - internet blocked");
                if (subnets.Count > 0) where.Add("only " + string.Join(", ", subnets.ToArray()));
                if (cert.Length > 0) where.Add("certificate checks: " + OutboundGuard.CertWhere(cert) + " on the internet");
                r.Where = string.Join("; ", where.ToArray());
                string narrow = lanOnly && subnets.Count > 0 ? "LAN + addresses" : lanOnly ? "LAN only" : subnets.Count > 0 ? "These addresses" : "";
                // Certificate checks are added to the narrow label: "LAN only" becomes "LAN +
                // certificate checks", and an empty label becomes "Certificate checks".
                if (cert.Length > 0) narrow = narrow.Length == 0 ? "Certificate checks" : narrow.Replace(" only", "") + " + certificate checks";
                // Blocked wins first, then a time limit, then everywhere, then the narrow label,
                // then plain "Allowed". An until-text " - until restart" gives "Allowed until
                // restart", which ApplyProgPage colors amber.
                r.Decision = anywhere == false ? "Blocked"
                    : until.StartsWith(" - ") ? "Allowed " + until.Substring(3)
                    : anywhere == true ? "Allowed everywhere" : narrow.Length > 0 ? narrow : "Allowed";
            }
            foreach (ProgRow r in rows.Where(x => x.ByName))
            {
                // By-name rows take the publisher from the text after " signed by " (11
                // characters) in Where; "... signed by X" gives "X".
                int i = r.Where.IndexOf(" signed by ", StringComparison.Ordinal);
                r.Publisher = i >= 0 ? r.Where.Substring(i + 11) : "any (trusted by name)";
            }
            // The rows are shown at once, with "checking..." for publishers not in the cache yet.
            _pgRows = rows;
            ApplyProgPage();

            List<string> todo;
            // Only path-based rows whose publisher is not yet cached are checked, each path once,
            // ignoring case.
            lock (_pubCache) todo = rows.Where(r => !r.ByName && !_pubCache.ContainsKey(r.Path)).Select(r => r.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // One signature worker at a time. Paths that come up while it runs are left for a
            // later refresh.
            if (todo.Count == 0 || _pgPubBusy) return;
            _pgPubBusy = true;
            new Thread(() =>
            {
                foreach (string p in todo)
                {
                    string pub, signer;                                    // "" when there is none - remembered all the same
                    // A valid signature gives the signer, an invalid one "invalid signature", and
                    // anything else or an exception gives "". The value is cached even when empty,
                    // so a path is checked only once.
                    try { Signature.Status st = Signature.Check(p, out signer); pub = st == Signature.Status.Valid ? signer : st == Signature.Status.Invalid ? "invalid signature" : ""; }
                    catch { pub = ""; }
                    lock (_pubCache) _pubCache[p] = pub;
                }
                // Clears the busy flag and re-renders on the UI thread so the cached publishers
                // replace "checking...".
                if (IsHandleCreated) try { BeginInvoke(new Action(() => { _pgPubBusy = false; ApplyProgPage(); })); } catch { }
            }) { IsBackground = true, Name = "Quametix program signatures" }.Start();
        }

        void ApplyProgPage()
        {
            var pg = _progPage;
            if (pg == null) return;
            var rows = _pgRows;
            _pgGuard = _guardOn;
            // Every word must appear somewhere in the row's combined text, ignoring case. "temp
            // block" matches a row whose path contains "temp" and whose decision is "Blocked".
            string[] words = pg.Filter.Text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int waiting;
            // Counts queued questions plus the one prompt currently on screen.
            lock (_asking) waiting = _askQueue.Count + (_promptShowing ? 1 : 0);
            // The counts cover all rows, not only those left by the filter. Everything not
            // "Blocked", by-name rows included, counts as allowed.
            int blocked = rows.Count(r => r.Decision == "Blocked"), allowed = rows.Count - blocked;
            var items = new List<ListViewItem>();
            foreach (ProgRow r in rows)
            {
                string pub = r.Publisher;
                if (!r.ByName)
                {
                    // The cached publisher, or "checking..." until the worker has stored one, is
                    // also written back onto the row.
                    lock (_pubCache) pub = _pubCache.TryGetValue(r.Path, out string p) ? p : "checking...";
                    r.Publisher = pub;
                }
                string line = r.Path + " " + r.Decision + " " + r.Where + " " + pub;
                if (!words.All(w => line.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                // A decision label seen for the first time gets a pill color: amber for "Allowed
                // until ...", blue for any other.
                if (!pg.Table.Pills.ContainsKey(r.Decision)) pg.Table.Pills[r.Decision] = r.Decision.StartsWith("Allowed until") ? SimpleUi.Amber : SimpleUi.Blue;
                var lv = new ListViewItem(new[] { r.Path, r.Decision, r.Where, pub });
                // The n|/p| prefix keeps a by-name row and a path row with the same path apart.
                lv.Name = (r.ByName ? "n|" : "p|") + r.Path; lv.Tag = r;
                lv.ToolTipText = r.Path + "\n" + r.Decision + (r.Where.Length > 0 ? " - " + r.Where : "") + (pub.Length > 0 ? "\nPublisher: " + pub : "");
                items.Add(lv);
            }
            pg.Head.Chip = rows.Count == 0 ? "No decisions yet" : Plural(allowed, "program allowed", "programs allowed") + " · " + blocked.ToString("N0") + " blocked"
                + (words.Length > 0 ? " · " + items.Count.ToString("N0") + " shown" : "") + (_guardOn && waiting > 0 ? " · " + waiting.ToString("N0") + " waiting" : "");
            // Green only while outbound control is on and no program is waiting; amber otherwise.
            pg.Head.ChipColor = _guardOn && waiting == 0 ? SimpleUi.Green : SimpleUi.Amber;
            pg.Head.Body = (_guardOn
                ? "Programs that asked to connect out - to the internet or your network - and what was decided. Select one or more and choose Allow everywhere, LAN only or Block; Remove forgets the decision, so Quametix asks again the next time the program connects out. Double-click a row for every choice (single addresses, for 1 hour / 8 hours / until restart)."
                + (waiting > 0 ? " " + (waiting == 1 ? "1 program is" : waiting.ToString("N0") + " programs are") + " waiting for your decision - Quametix asks about each one in its own window." : "")
                : "Outbound control is off: every program may connect out and Quametix asks nobody. The decisions below are kept, but take effect only while it is on. Switch it on with Outbound control... (Outbound menu: block outbound on the Domain / Private / Public network, ask per program).")
                + (_elevated ? "" : " Viewer mode: changing a decision needs administrator rights.");
            // The "Outbound control..." button shows only while outbound control is off.
            _pgOn.Hidden = _guardOn;
            pg.Table.Fill(items);
            // Separate empty texts for no decisions at all and for a filter that hides every row.
            pg.SetEmpty(rows.Count == 0 ? (_guardOn ? "No program has asked to connect out yet." : "Outbound control is off - no program has been decided yet.")
                : items.Count == 0 ? "No program matches the filter." : "");
            pg.DoLayout();
            SetViewCount("Programs", Plural(rows.Count, "program", "programs"));
            UpdateProgButtons();
        }

        #endregion
    }
}
