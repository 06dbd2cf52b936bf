/*
 * Turns security events (failed logins, web login failures, port scans, outside firewall changes)
 * into list view rows, always on the UI thread. Login and web failures are merged into one row per
 * key, and those rows live in a dictionary, so repeats bump a counter and move the row to the top.
 * Scans get one row each, kept newest first in a master list. Each store drops its oldest entries
 * past a limit, and a banned event turns the row red and bold and calls RefreshBans.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WinFwView {
public partial class MainForm : Form {
    // ---------------- login failure rows ----------------
    void AddTrackedLogin(LoginFailure f) {
        // The whole update runs inside this delegate, so it can work on the list view directly
        // once it is marshalled.
        Action add = () => {
            // VNC failures that have no user name get a placeholder, so they still group together
            // and read sensibly.
            string user = string.IsNullOrEmpty(f.User) && f.Service.StartsWith("VNC") ? "(none - VNC password)" : f.User;
            bool noIp = string.IsNullOrEmpty(f.Ip);
            string key = (noIp ? "ws:" + f.Workstation : f.Ip) + "|" + f.Service + "|" + user;
            ListViewItem it;
            if (_loginRows.TryGetValue(key, out it)) {
                // Tag holds the time the row was last seen, and the trimming below sorts by it, so
                // every hit must refresh it.
                it.Tag = f.Time;
                it.SubItems[0].Text = f.Time.ToString("MM-dd HH:mm:ss");
                int n;
                int.TryParse(it.SubItems[6].Text, out n);
                // The count is the old count plus one unless the event carries a larger count. A
                // cell of 3 with f.Count 10 gives 10, and with f.Count 1 gives 4. A cell that
                // cannot be parsed counts as 0.
                it.SubItems[6].Text = Math.Max(n + 1, f.Count).ToString();
                // An empty action never overwrites an "auto-banned" note, so the ban stays visible
                // after later failures.
                if (f.Action.Length > 0 || !it.SubItems[7].Text.StartsWith("auto-banned")) it.SubItems[7].Text = f.Action;
                if (f.Banned) {
                    it.ForeColor = Color.FromArgb(190, 0, 0);
                    it.Font = new Font(_loginView.Font, FontStyle.Bold);
                }
                // Only rows that pass the current filter are shown. A matching row is re-added if
                // it had been dropped from the view, or moved to the top.
                if (LoginMatches(it)) {
                    if (it.ListView == null) _loginView.Items.Insert(0, it);
                    else if (it.Index > 0) { _loginView.Items.Remove(it); _loginView.Items.Insert(0, it); }
                }
                UpdateLoginCount();
                if (f.Banned) { _banSig = null; RefreshBans(); }
                return;
            }
            it = new ListViewItem(new[] {
                f.Time.ToString("MM-dd HH:mm:ss"),
                noIp ? "(computer " + f.Workstation + ")" : f.Ip,
                noIp ? "" : Whois.Owner(f.Ip),
                noIp ? "" : Whois.Country(f.Ip),
                f.Service,
                user,
                f.Count.ToString(),
                f.Action });
            // Tag is set before trimming, so the new row sorts as the newest and survives.
            _loginRows[key] = it;
            it.Tag = f.Time;
            // keep the table bounded: drop the 1000 oldest rows
            if (_loginRows.Count > 6000) {
                // Past 6000 entries, the 1000 rows with the earliest Tag leave both the dictionary
                // and the view. The keys are copied with ToList first because the loop changes the
                // dictionary.
                foreach (var k in _loginRows.OrderBy(x => (DateTime)x.Value.Tag).Take(1000).Select(x => x.Key).ToList()) {
                    var old = _loginRows[k];
                    if (old.ListView != null) _loginView.Items.Remove(old);
                    _loginRows.Remove(k);
                }
            }
            if (f.Banned) {
                it.ForeColor = Color.FromArgb(190, 0, 0);
                it.Font = new Font(_loginView.Font, FontStyle.Bold);
            }
            else if (noIp || NetProfile.IsPrivate(f.Ip)) it.ForeColor = Color.DimGray;
            if (LoginMatches(it)) _loginView.Items.Insert(0, it);
            while (_loginView.Items.Count > 2000) _loginView.Items.RemoveAt(_loginView.Items.Count - 1);
            // Columns 2 and 3 hold owner and country, first filled from Whois.
            if (!noIp) ResolveOwnerCell(it, f.Ip, 2, 3);
            // Columns are not fitted while the view is hidden or a menu is open.
            if (_loginView.Visible && !_menuOpen) FitColumns(_loginView, false);
            UpdateLoginCount();
            // _banSig is cleared before RefreshBans on every banned event, for new and existing
            // rows alike.
            if (f.Banned) { _banSig = null; RefreshBans(); }
        };
        // Events can arrive from worker threads. BeginInvoke queues the update without blocking
        // the caller.
        if (InvokeRequired) BeginInvoke(add); else add();
    }

    // ---------------- web login failure rows ----------------
    void AddWebFailure(LoginFailure f) {
        // Same merging as login rows, but keyed only by IP and web kind, and the detail column
        // takes the latest event's detail.
        Action add = () => {
            string kind = WebKind(f.Service);
            string key = f.Ip + "|" + kind;
            ListViewItem it;
            if (_webRows.TryGetValue(key, out it)) {
                it.SubItems[0].Text = f.Time.ToString("MM-dd HH:mm:ss");
                int n;
                int.TryParse(it.SubItems[5].Text, out n);
                it.SubItems[5].Text = Math.Max(n + 1, f.Count).ToString();
                it.SubItems[6].Text = f.Detail ?? "";
                if (f.Action.Length > 0 || !it.SubItems[7].Text.StartsWith("auto-banned")) it.SubItems[7].Text = f.Action;
            } else {
                it = new ListViewItem(new[] { f.Time.ToString("MM-dd HH:mm:ss"), f.Ip, Whois.Owner(f.Ip), Whois.Country(f.Ip), kind, f.Count.ToString(), f.Detail ?? "", f.Action });
                it.Tag = f.Time;
                _webRows[key] = it;
                if (NetProfile.IsPrivate(f.Ip)) it.ForeColor = Color.DimGray;
                // Past 3000 entries, the 500 oldest by Tag are dropped from both stores.
                if (_webRows.Count > 3000) {
                    foreach (var k in _webRows.OrderBy(x => (DateTime)x.Value.Tag).Take(500).Select(x => x.Key).ToList()) { var old = _webRows[k]; if (old.ListView != null) _webView.Items.Remove(old); _webRows.Remove(k); }
                }
            }
            // Tag is refreshed for existing rows too, so trimming follows the last activity.
            it.Tag = f.Time;
            if (f.Banned) {
                it.ForeColor = Color.FromArgb(190, 0, 0);
                it.Font = new Font(_webView.Font, FontStyle.Bold);
                _banSig = null;
                RefreshBans();
            }
            // A null _webFilter shows every kind. Rows of other kinds stay in _webRows but are not
            // placed or moved.
            if (_webFilter == null || _webFilter == kind) {
                if (it.ListView == null) {
                    _webView.Items.Insert(0, it);
                    // The owner cells are resolved only when a row first enters the view.
                    ResolveOwnerCell(it, f.Ip, 2, 3);
                }
                else if (it.Index > 0) { _webView.Items.Remove(it); _webView.Items.Insert(0, it); }
                if (_webPanel.Visible && !_menuOpen) FitColumns(_webView, false);
            }
            UpdateWebCount();
        };
        if (InvokeRequired) BeginInvoke(add); else add();
    }

    // ---------------- port scan rows ----------------
    void AddScan(ScanInfo h, bool history) {
        // Scans are never merged; each one adds a row.
        Action add = () => {
            var it = new ListViewItem(new[] {
                h.Time.Date == DateTime.Today ? h.Time.ToString("HH:mm:ss") : h.Time.ToString("MM-dd HH:mm"),
                h.Ip,
                Whois.Owner(h.Ip),
                Whois.Country(h.Ip),
                h.Ports + (h.Slow ? " / " + h.Duration : ""),
                (h.Trap ? "trap port, " : (h.Slow ? "slow scan, " : "")) + h.Action,
                h.PortList ?? "" });
            it.Tag = h.Time;
            // _scanAll is newest first. Above 20000 rows, everything past index 20000 leaves the
            // view and the list.
            _scanAll.Insert(0, it);
            if (_scanAll.Count > 20000) {
                foreach (var old in _scanAll.Skip(20000).ToList()) if (old.ListView != null) _scanView.Items.Remove(old);
                _scanAll.RemoveRange(20000, _scanAll.Count - 20000);
            }
            if (ScanMatches(it)) _scanView.Items.Insert(0, it);
            _scanDirty = true;
            ResolveOwnerCell(it, h.Ip, 2, 3);
            // Replayed history does not trigger RefreshBans; only live banned scans do.
            if (h.Banned && !history) RefreshBans();
        };
        if (InvokeRequired) BeginInvoke(add); else add();
    }

    // ---------------- firewall changed by someone else ----------------
    void OnFirewallChanged(FirewallChange c) {
        Action show = () => {
            _stState.Text = "firewall changed outside Quametix - see the log";
            // Any exception from the notification is swallowed, so it cannot escape the UI
            // callback.
            try { NotifyFwChange(c); } catch { }
        };
        if (InvokeRequired) BeginInvoke(show); else show();
    }

    // ---------------- who is ----------------
    void ShowWhois(string ip) {
        Busy(true);
        // The lookup runs off the UI thread. Its result comes back through BeginInvoke, which
        // resets the status and the busy state before the message box opens.
        var worker = new Thread(() => {
            string r = Whois.Lookup(ip);
            BeginInvoke(new Action(() => {
                _stState.Text = "running";
                Busy(false);
                MessageBox.Show(r, "Who is " + ip);
            }));
        });
        // A background thread does not keep the process alive on exit.
        worker.IsBackground = true;
        worker.Start();
    }
}
}
