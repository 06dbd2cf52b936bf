/*
 * Fills the tab of accounts that Active Directory allows to connect by VPN, with each one's last
 * use and whether it is online now. The directory read runs on a worker thread at most once per 24
 * hours. Its result is cached in _vpnAllowed with _vpnAllowedAt, and _vpnAllowBusy blocks
 * overlapping reads. Rows are always built on the UI thread, right away from the cache or after
 * the read. Last use merges the account's own logon time, the VPN accounting map and the live
 * sessions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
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
        // the Active Directory read is slow - do it in the background, at most once a day,
        // and refresh the tab when it is ready
        void RefreshVpnAllowedAsync() {
            if (!_vpnPanel.Visible || _vpnAllowBusy) return;
            // who is connected right now - they will not show by their last actual logon (today) and
            // need to be found (short name vs UPN), so mark and count them too
            string vpnErr;
            // Live sessions come from _vpnCache when set, otherwise from a fresh query. The error
            // is ignored, and null becomes an empty list.
            var connected = _vpnCache != null ? _vpnCache : VpnUsers.Current(out vpnErr) ?? new List<VpnSession>();
            // row build + coloring + the "not used 90+ days" count, on the UI thread (the read is the background part)
            Action fill = () => {
                if (_vpnAllowed == null) return;
                Func<string, string> bare = u => { u = u ?? ""; int s = u.IndexOf('\\'); if (s >= 0) u = u.Substring(s + 1); int a = u.IndexOf('@'); return a > 0 ? u.Substring(0, a) : u; };
                var onlineUsers = new HashSet<string>(connected.Select(c => bare(c.User)), StringComparer.OrdinalIgnoreCase);
                // Takes the latest of the directory logon and any accounting entry under the short
                // name or the bare UPN. An online account counts as now.
                Func<VpnAllowed, DateTime?> last = a => {
                    DateTime? l = a.LastLogon;
                    string[] keys = new[] { a.User, bare(a.Upn) };
                    foreach (var k in keys) { DateTime d; if (!string.IsNullOrEmpty(k) && _vpnLastLogons.TryGetValue(k, out d) && (!l.HasValue || d > l.Value)) l = d; }
                    if (onlineUsers.Contains(a.User ?? "") || onlineUsers.Contains(bare(a.Upn))) l = DateTime.Now;
                    return l;
                };
                _vpnAllowView.BeginUpdate();
                _vpnAllowView.Items.Clear();
                foreach (var a in _vpnAllowed.OrderBy(x => x.User)) {
                    bool online = onlineUsers.Contains(a.User ?? "") || onlineUsers.Contains(bare(a.Upn));
                    DateTime? l = last(a);
                    // An account that never logged on gets the maximum age, so it counts as
                    // unused.
                    TimeSpan age = l == null ? TimeSpan.MaxValue : DateTime.Now - l.Value;
                    // Months are whole 30-day blocks, shown only past 90 days: 200 days gives "(6
                    // months ago)".
                    var it = new ListViewItem(new[] { a.User, a.Name ?? "", a.Disabled ? "DISABLED" : (a.Locked ? "locked" : "enabled"), l == null ? "never" : l.Value.ToString("yyyy-MM-dd") + (age.TotalDays > 90 ? "  (" + (int)(age.TotalDays / 30) + " months ago)" : ""), a.PwdSet == null ? "" : a.PwdSet.Value.ToString("yyyy-MM-dd"), online ? "yes" : ""});
                    // Online rows are bold, enabled unused rows orange, disabled rows gray.
                    if (online) it.Font = new Font(_vpnAllowView.Font, FontStyle.Bold);
                    else if (!a.Disabled && (l == null || age.TotalDays > 90)) it.ForeColor = Color.FromArgb(170, 90, 0);
                    else if (a.Disabled) it.ForeColor = Color.Gray;
                    _vpnAllowView.Items.Add(it);
                }
                _vpnAllowView.EndUpdate();
                FitColumns(_vpnAllowView, false);
                // Uses the same rule as the orange coloring, recomputing last use for each
                // account.
                int stale = _vpnAllowed.Count(x => { DateTime? l = last(x); return !x.Disabled && (l == null || (DateTime.Now - l.Value).TotalDays > 90); });
                _vpnAllowHead.Text = "Allowed to connect by VPN (Active Directory: Dial-in = Allow access): " + _vpnAllowed.Count + " accounts" + (stale > 0 ? "  -  " + stale + " not used for 90+ days (orange): remove their VPN access?" : "") + "   (accounts set to 'Control access through NPS Network Policy' are decided by the policy and not listed)";
            };
            // Within 24 hours of the last successful read the cache is reused and no read starts.
            if (_vpnAllowed != null && (DateTime.UtcNow - _vpnAllowedAt).TotalHours < 24) { fill(); return; }
            _vpnAllowBusy = true;
            _vpnAllowHead.Text = "Allowed to connect by VPN: reading Active Directory (a few seconds)...";
            var worker = new System.Threading.Thread(() => {
                string err;
                var l = VpnAllowedAd.Query(out err);
                // last logon per account from the VPN accounting
                try { if (VpnAccounting.Available) _vpnLastLogons = VpnAccounting.LastLogons(); } catch { }
                try { BeginInvoke(new Action(() => {
                    _vpnAllowBusy = false;
                    // The cached list and its time are left untouched, so the next call reads
                    // again.
                    if (l == null) { _vpnAllowHead.Text = "Allowed to connect by VPN: Active Directory not readable (" + err + ")"; return; }
                    _vpnAllowed = l; _vpnAllowedAt = DateTime.UtcNow;
                    fill();
                })); } catch { _vpnAllowBusy = false; }
            });
            worker.IsBackground = true; worker.Start();
        }
    }
}
