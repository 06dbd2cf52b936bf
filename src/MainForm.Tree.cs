/*
 * Builds the main form's navigation tree. Its 16x16 icons are drawn in code at startup. Under a
 * root named after the machine it adds one node per running network adapter, each with
 * Configuration and Rules children, then fixed feature nodes, plus Web, FTP and VPN nodes only
 * when detection or `_isVpnServer` calls for them. Every node's Tag string is its routing key: the
 * right-click handler picks a context menu from it, and AfterSelect passes it to OpenPage, which
 * refreshes and shows the matching page. BuildTree also fills `_localIps` and `_untrackedIps` from
 * adapter addresses and restores two log filters through RegStr.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using System.DirectoryServices;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        // ---- Tree icons: generated at startup, one per node type --------
        private static ImageList MakeTreeIcons()
        {
            // 32-bit depth keeps the alpha channel, so the anti-aliased edges drawn below blend
            // with the tree background instead of showing a solid fringe.
            var il = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
            // Each icon starts as a new 16x16 bitmap, which is transparent until drawn on. The
            // Graphics is disposed before the bitmap is returned, and the ImageList holds the
            // bitmap once it is added.
            Func<Action<Graphics>, Bitmap> mk = draw =>
            {
                var bmp = new Bitmap(16, 16);
                using (var g = Graphics.FromImage(bmp)) { g.SmoothingMode = SmoothingMode.AntiAlias; draw(g); }
                return bmp;
            };
            // server monitor
            il.Images.Add("server", mk(g => {
                g.FillRectangle(new SolidBrush(Color.FromArgb(70, 80, 110)), 2, 2, 12, 12);
                g.DrawRectangle(Pens.DimGray, 2, 2, 12, 12);
                g.FillRectangle(Brushes.White, 4, 5, 6, 1);
                g.FillRectangle(Brushes.White, 4, 9, 6, 1);
                g.FillEllipse(Brushes.LimeGreen, 11, 4, 2, 2);
                g.FillEllipse(Brushes.LimeGreen, 11, 8, 2, 2);
            }));
            // network adapter (card)
            Action<Graphics> cardDraw = g => {
                // The card is a green body with three gold contact pins hanging below it, at y 11
                // to 14.
                g.FillRectangle(new SolidBrush(Color.FromArgb(0, 140, 70)), 2, 3, 12, 8);
                g.DrawRectangle(Pens.DarkGreen, 2, 3, 12, 8);
                g.FillRectangle(new SolidBrush(Color.FromArgb(220, 180, 40)), 4, 11, 2, 3);
                g.FillRectangle(new SolidBrush(Color.FromArgb(220, 180, 40)), 7, 11, 2, 3);
                g.FillRectangle(new SolidBrush(Color.FromArgb(220, 180, 40)), 10, 11, 2, 3);
            };
            // The same drawing is stored under two keys, because nodes look icons up by key
            // string. Each key must match the ImageKey used in BuildTree, or that node shows no
            // icon.
            il.Images.Add("adapters", mk(cardDraw));          // Network Adapters folder
            il.Images.Add("adapter", mk(cardDraw));           // one per NIC
            // configuration (gear)
            il.Images.Add("config", mk(g => {
                var br = new SolidBrush(Color.FromArgb(120, 120, 120));
                // Eight teeth are placed 45 degrees apart on a radius-6 circle around (8,8). For
                // d=90, cx=8 and cy=14, giving a 3x3 square from 6.5 to 9.5 horizontally. The body
                // ellipse then covers the inner ends of the teeth, and the white hub is drawn
                // last.
                for (int d = 0; d < 360; d += 45)
                {
                    double r = d * Math.PI / 180;
                    float cx = 8 + (float)(6 * Math.Cos(r)), cy = 8 + (float)(6 * Math.Sin(r));
                    g.FillRectangle(br, cx - 1.5f, cy - 1.5f, 3, 3);
                }
                g.FillEllipse(br, 3, 3, 10, 10);
                g.FillEllipse(Brushes.White, 6, 6, 4, 4);
            }));
            // security rules (doc page)
            il.Images.Add("rules", mk(g => {
                g.FillRectangle(Brushes.White, 3, 2, 10, 12);
                g.DrawRectangle(Pens.SteelBlue, 3, 2, 10, 12);
                var p = new Pen(Color.FromArgb(40, 90, 180));
                // Draws four text lines at y = 5, 7, 9 and 11.
                for (int y = 5; y <= 11; y += 2) g.DrawLine(p, 5, y, 11, y);
            }));
            // ban list (NO sign)
            il.Images.Add("bans", mk(g => {
                using (var p = new Pen(Color.FromArgb(190, 30, 30), 2.0f))
                {
                    g.DrawEllipse(p, 2, 2, 12, 12);
                    g.DrawLine(p, 4, 4, 12, 12);
                }
            }));
            // port scans (magnifier)
            il.Images.Add("scans", mk(g => {
                using (var p = new Pen(Color.FromArgb(220, 130, 0), 2.0f))
                {
                    g.DrawEllipse(p, 2, 2, 8, 8);
                    g.DrawLine(p, 10, 10, 14, 14);
                }
            }));
            // failed logins (key)
            il.Images.Add("logins", mk(g => {
                using (var p = new Pen(Color.FromArgb(150, 110, 20), 2.0f))
                {
                    g.DrawEllipse(p, 1, 5, 6, 6);    // bow
                    g.DrawLine(p, 7, 8, 14, 8);      // shaft
                    g.DrawLine(p, 12, 8, 12, 11);    // teeth
                }
                // The red cross is drawn after the key so it sits on top.
                using (var p = new Pen(Color.FromArgb(200, 30, 30), 2.0f))
                { g.DrawLine(p, 9, 1, 14, 6); g.DrawLine(p, 14, 1, 9, 6); }  // X over it: rejected
            }));
            // open ports (socket/plug)
            il.Images.Add("ports", mk(g => {
                var teal = new SolidBrush(Color.FromArgb(0, 150, 150));
                g.FillRectangle(teal, 5, 6, 6, 7);
                g.FillRectangle(teal, 5, 2, 2, 4);
                g.FillRectangle(teal, 9, 2, 2, 4);
            }));
            // connections (two nodes)
            il.Images.Add("conns", mk(g => {
                var purple = new SolidBrush(Color.FromArgb(120, 60, 170));
                using (var p = new Pen(Color.FromArgb(120, 60, 170), 2f))
                { g.DrawLine(p, 5, 6, 11, 11); }
                g.FillEllipse(purple, 2, 3, 5, 5);
                g.FillEllipse(purple, 9, 9, 5, 5);
            }));
            // web traffic — globe
            il.Images.Add("web", mk(g => {
                var ln = new SolidBrush(Color.FromArgb(215, 232, 250));
                g.FillEllipse(ln, 1, 1, 14, 14);
                using (var p = new Pen(Color.FromArgb(30, 110, 200), 1.4f))
                {
                    g.DrawEllipse(p, 1, 1, 14, 14);
                    // A narrow ellipse gives the globe's meridian; the horizontal lines that
                    // follow are its equator and two latitudes.
                    g.DrawEllipse(p, 5, 1, 6, 14);
                    g.DrawLine(p, 1, 8, 15, 8);
                }
                using (var p = new Pen(Color.FromArgb(30, 110, 200), 1f))
                { g.DrawLine(p, 3, 4.5f, 13, 4.5f); g.DrawLine(p, 3, 11.5f, 13, 11.5f); }
            }));
            // web server (rack)
            il.Images.Add("websrv", mk(g => {
                g.FillRectangle(Brushes.White, 2, 3, 12, 10);
                g.DrawRectangle(new Pen(Color.FromArgb(30, 110, 200)), 2, 3, 12, 10);
                g.FillRectangle(new SolidBrush(Color.FromArgb(30, 110, 200)), 2, 3, 12, 3);
                g.FillRectangle(new SolidBrush(Color.FromArgb(150, 180, 220)), 4, 8, 8, 1);
                g.FillRectangle(new SolidBrush(Color.FromArgb(150, 180, 220)), 4, 10, 5, 1);
            }));
            // reports (bar chart)
            il.Images.Add("reports", mk(g => {
                g.FillRectangle(Brushes.White, 1, 1, 14, 14);
                g.DrawRectangle(Pens.Gray, 1, 1, 14, 14);
                g.FillRectangle(new SolidBrush(Color.FromArgb(31, 95, 184)), 3, 9, 3, 5);
                g.FillRectangle(new SolidBrush(Color.FromArgb(31, 95, 184)), 7, 5, 3, 9);
                g.FillRectangle(new SolidBrush(Color.FromArgb(192, 39, 26)), 11, 7, 2, 7);
            }));
            // incidents / DORA (register)
            il.Images.Add("incidents", mk(g => {
                g.FillRectangle(new SolidBrush(Color.FromArgb(150, 110, 60)), 2, 2, 12, 13);
                g.FillRectangle(Brushes.White, 3, 4, 10, 10);
                g.FillRectangle(new SolidBrush(Color.FromArgb(120, 120, 120)), 5, 1, 6, 3);
                g.FillRectangle(new SolidBrush(Color.FromArgb(200, 0, 0)), 7, 5, 2, 5);
                g.FillRectangle(new SolidBrush(Color.FromArgb(200, 0, 0)), 7, 11, 2, 2);
            }));
            // FTP (folder + transfer arrows)
            il.Images.Add("ftp", mk(g => {
                g.FillRectangle(new SolidBrush(Color.FromArgb(235, 190, 70)), 1, 5, 14, 9);
                g.FillRectangle(new SolidBrush(Color.FromArgb(215, 165, 40)), 1, 3, 6, 3);
                using (var p = new Pen(Color.FromArgb(30, 90, 190), 2f))
                { g.DrawLine(p, 6, 13, 6, 7); g.DrawLine(p, 10, 7, 10, 13); }
                // The up arrowhead caps the left shaft and the down arrowhead caps the right
                // shaft, giving opposite transfer directions.
                g.FillPolygon(new SolidBrush(Color.FromArgb(30, 90, 190)),
                    new[] { new Point(3,8), new Point(6,5), new Point(9,8) });
                g.FillPolygon(new SolidBrush(Color.FromArgb(30, 90, 190)),
                    new[] { new Point(7,12), new Point(10,15), new Point(13,12) });
            }));
            // VPN (padlock)
            il.Images.Add("vpn", mk(g => {
                // The 180-degree sweep starting at 180 draws only the upper half of the ellipse.
                // The body rectangle painted next covers the shackle's lower ends.
                using (var p = new Pen(Color.FromArgb(110, 110, 110), 2f))
                { g.DrawArc(p, 4, 1, 8, 9, 180, 180); }  // padlock shoulder
                g.FillRectangle(new SolidBrush(Color.FromArgb(0, 120, 80)), 2, 6, 12, 9);
                g.FillRectangle(new SolidBrush(Color.FromArgb(230, 190, 60)), 7, 9, 2, 3);
            }));
            // host log (sheet)
            il.Images.Add("log", mk(g => {
                g.FillRectangle(Brushes.White, 3, 2, 10, 12);
                g.DrawRectangle(Pens.Gray, 3, 2, 10, 12);
                for (int y = 5; y <= 11; y += 2) g.DrawLine(Pens.Gray, 5, y, 11, y);
            }));
            return il;
        }

        void BuildTree()
        {
            // With HideSelection false, the selected node stays highlighted when focus moves to
            // the page on the right.
            _tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false,
                                    ImageList = MakeTreeIcons(), ShowLines = true };
            // FitTree is rerun whenever expansion changes the visible rows.
            _tree.AfterExpand += (s, ev) => FitTree();
            _tree.AfterCollapse += (s, ev) => FitTree();
            // BeginInvoke defers the first fit until the handle exists and the message loop runs,
            // after the nodes added below are in place.
            _tree.HandleCreated += (s, ev) => _tree.BeginInvoke((Action)(() => FitTree()));
            // Tag strings here must match the literals tested in the right-click handler and in
            // OpenPage.
            var root = new TreeNode(Environment.MachineName) { Tag = "server",
                ImageKey = "server", SelectedImageKey = "server" };

            var adapters = new TreeNode("Network Adapters") { Tag = "adapters",
                ImageKey = "adapters", SelectedImageKey = "adapters" };
            // An exception anywhere in the enumeration stops the loop and is swallowed. Adapters
            // added before the exception stay; any after it are silently missing.
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only adapters whose status is Up get a node or contribute local addresses.
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    var ips = new List<string>();
                    // If reading one adapter's addresses fails, that adapter keeps an empty
                    // address list but still gets its node.
                    try { foreach (var ua in ni.GetIPProperties().UnicastAddresses) ips.Add(ua.Address.ToString()); }
                    catch { }
                    // Each address is added as written. When NetProfile.Canon returns non-null,
                    // its canonical form is added too, so lookups in either form match.
                    foreach (string ip in ips) { _localIps.Add(ip); var c0 = NetProfile.Canon(ip); if (c0 != null) _localIps.Add(c0); }
                    string kind = IfType(ni.NetworkInterfaceType);
                    var adapterNode = new TreeNode(ni.Name + "  (" + ni.NetworkInterfaceType + ")")
                    {
                        Tag = "adapter:" + kind,
                        ImageKey = "adapter",
                        SelectedImageKey = "adapter"
                    };
                    string key = string.Join(";", ips.ToArray());
                    adapterNode.Name = key;
                    // Loopback monitored but switched OFF by default:
                    // its listeners stay visible; nothing is reported or enforced.
                    bool isLoop = ni.NetworkInterfaceType == NetworkInterfaceType.Loopback;
                    // Only the loopback adapter starts unchecked.
                    adapterNode.Checked = !isLoop;
                    // Loopback addresses go into `_untrackedIps` under a lock on the set itself,
                    // so any other code touching it must lock the same object.
                    if (isLoop) lock (_untrackedIps) { foreach (string ip in ips) _untrackedIps.Add(ip); }
                    string cfgTag = "config:" + kind + "|" + ni.Name + "|" + string.Join(",", ips.ToArray());
                    adapterNode.Nodes.Add(new TreeNode("Configuration") { Tag = cfgTag,
                        ImageKey = "config", SelectedImageKey = "config" });
                    // The Rules child reuses the adapter's own tag. Selecting either node shows
                    // rules filtered by kind, and right-clicking either opens AdapterMenu.
                    adapterNode.Nodes.Add(new TreeNode("Rules") { Tag = "adapter:" + kind,
                        ImageKey = "rules", SelectedImageKey = "rules" });
                    adapters.Nodes.Add(adapterNode);
                }
            }
            catch { }
            root.Nodes.Add(adapters);
            root.Nodes.Add(new TreeNode("Firewall rules") { Tag = "rules", ImageKey = "rules", SelectedImageKey = "rules" });
            // Reports and Incidents (DORA) are context for other things, not
            // data the firewall produces: they belong at the top so per-period
            // and per-incident artefacts are less buried.
            root.Nodes.Add(new TreeNode("Incidents (DORA)") { Tag = "incidents",
                ImageKey = "incidents", SelectedImageKey = "incidents" });
            root.Nodes.Add(new TreeNode("Reports") { Tag = "reports",
                ImageKey = "reports", SelectedImageKey = "reports" });
            root.Nodes.Add(new TreeNode("Ban List") { Tag = "bans",
                ImageKey = "bans", SelectedImageKey = "bans" });
            root.Nodes.Add(new TreeNode("Port Scans") { Tag = "scans",
                ImageKey = "scans", SelectedImageKey = "scans" });
            root.Nodes.Add(new TreeNode("Failed Logins") { Tag = "logins",
                ImageKey = "logins", SelectedImageKey = "logins" });
            // Web server: present only when one is detected; "Other" too
            // when a web log is configured under some other server.
            try
            {
                // Detected servers are reduced to distinct kinds, so two servers of one kind
                // produce a single child node.
                var webSrv = WebServers.Detect();
                var kinds = webSrv.Select(w => w.Kind).Distinct().ToList();
                // A configured web log whose value is "Other" adds an "Other" kind, which can make
                // the Web Server node appear even with no server detected.
                if (LoginGuard.WebLogList(EngineSettings.WebLogs).Any(x => x.Value == "Other")) kinds.Add("Other");
                if (kinds.Count > 0)
                {
                    var webNode = new TreeNode("Web Server") { Tag = "web", ImageKey = "web", SelectedImageKey = "web" };
                    foreach (string k in kinds)
                    {
                        // The child is titled with the first detected server of that kind. "Other"
                        // has no detected match, so its own name is used.
                        var info = webSrv.FirstOrDefault(w => w.Kind == k);
                        webNode.Nodes.Add(new TreeNode(info != null ? info.Title : k) { Tag = "web:" + k,
                            ImageKey = "websrv", SelectedImageKey = "websrv" });
                    }
                    root.Nodes.Add(webNode);
                }
            }
            catch { }
            // FTP Server: present only when an FTP service is detected.
            try
            {
                var ftp = FtpServers.Detect();
                if (ftp.Count > 0)
                {
                    var node = new TreeNode("FTP Server") { Tag = "ftp", ImageKey = "ftp", SelectedImageKey = "ftp" };
                    // Grouping by Kind keeps one node per FTP kind, titled from the first server
                    // found of that kind; these children reuse the websrv icon.
                    foreach (FtpServerInfo f in ftp.GroupBy(x => x.Kind).Select(g => g.First()))
                        node.Nodes.Add(new TreeNode(f.Title) { Tag = "ftp:" + f.Kind,
                            ImageKey = "websrv", SelectedImageKey = "websrv" });
                    root.Nodes.Add(node);
                }
            }
            catch { }
            if (_isVpnServer) root.Nodes.Add(new TreeNode("VPN Users") { Tag = "vpn",
                ImageKey = "vpn", SelectedImageKey = "vpn" });
            root.Nodes.Add(new TreeNode("Open Ports") { Tag = "ports",
                ImageKey = "ports", SelectedImageKey = "ports" });
            root.Nodes.Add(new TreeNode("Connections") { Tag = "conns",
                ImageKey = "conns", SelectedImageKey = "conns" });
            root.Nodes.Add(new TreeNode("Log") { Tag = "log", ImageKey = "log", SelectedImageKey = "log" });

            _tree.Nodes.Add(root);
            // Both the root and the adapters folder open expanded, which also triggers FitTree
            // through AfterExpand.
            root.Expand();
            adapters.Expand();
            _tree.NodeMouseClick += (s, ev) => {
                if (ev.Button != MouseButtons.Right) return;
                // Right-click first selects the node. This fires AfterSelect, so the matching page
                // opens before the menu appears, unless `_treeQuiet` is set.
                _tree.SelectedNode = ev.Node;
                // A node without a string Tag becomes "" and matches no branch, so it gets no
                // menu.
                string id = ev.Node.Tag as string ?? "";
                if (id == "server") ServerMenu().Show(_tree, ev.Location);
                else if (id.StartsWith("adapter:")) AdapterMenu(ev.Node).Show(_tree, ev.Location);
                else if (id == "log") LogNetMenu().Show(_tree, ev.Location);
                else if (id == "scans")
                {
                    // the items of the Scans menu, as a context menu
                    var cm = new ContextMenuStrip();
                    // ScanMenu fills a throwaway parent. Adding an item to the new strip removes
                    // it from that parent's collection, so the loop keeps taking index 0 until the
                    // source is empty.
                    var src = ScanMenu(new ToolStripMenuItem("x"));
                    while (src.DropDownItems.Count > 0) cm.Items.Add(src.DropDownItems[0]);
                    // HookScanMenu is applied to the new strip, not to the discarded parent.
                    HookScanMenu(cm);
                    cm.Show(_tree, ev.Location);
                }
            };
            // Restore the host-log broken-filter quick toggle from the last session.
            _logNetFilter = RegStr("LogNetFilter", "");
            // An empty stored value means no network filter, which is represented as null.
            if (_logNetFilter.Length == 0) _logNetFilter = null;
            _logDestFilter = RegStr("LogDestFilter", "");
            // Only "lan" and "internet" survive. Any other stored value clears the destination
            // filter.
            if (_logDestFilter != "lan" && _logDestFilter != "internet") _logDestFilter = null;
            UpdateFilterStatus();
            // While `_treeQuiet` is true, selection changes, including programmatic ones, do not
            // open pages.
            _tree.AfterSelect += (s, ev) => { if (!_treeQuiet) OpenPage(ev.Node.Tag as string ?? ""); };
        }

        void OpenPage(string tag)
        {
            // The chain tests exact tags before prefixes. The prefix lengths matter: "adapter:" is
            // 8 characters and "config:" is 7, so Substring leaves just the kind or the config
            // payload. Most pages are refreshed before being shown; Incidents is shown first and
            // then refreshed.
            if (tag == "bans") { RefreshBans(); Show("Bans"); }
            else if (tag == "conns") { RefreshConns(); Show("Conns"); }
            else if (tag == "ports") { RefreshPorts(); Show("Ports"); }
            else if (tag == "rules") { RefreshRules(null); Show("Rules"); }
            else if (tag.StartsWith("adapter:")) { RefreshRules(tag.Substring(8)); Show("Rules"); }
            else if (tag.StartsWith("config:")) { ShowConfig(tag.Substring(7)); Show("Config"); }
            else if (tag == "scans") Show("Scans");
            else if (tag == "incidents") { Show("Incidents"); RefreshIncidents(); }
            else if (tag == "reports") { RefreshReportsPage(); Show("Reports"); }
            else if (tag == "logins") { if (_loginFilter.Text.StartsWith("FTP (")) _loginFilter.Text = ""; ApplyLoginFilter(); Show("Logins"); }
            else if (tag == "ftp" || tag.StartsWith("ftp:")) { _loginFilter.Text = tag.Length > 4 ? "FTP (" + tag.Substring(4) + ")" : "FTP ("; ApplyLoginFilter(); Show("Logins"); }
            else if (tag == "vpn") Show("Vpn");
            else if (tag == "web" || tag.StartsWith("web:")) { _webFilter = tag.Length > 4 ? tag.Substring(4) : null; Show("Web"); }
            else if (tag == "log" || tag == "server") Show("Log");
            else Show("Log");
        }
    }
}
