/*
 * Builds a four-tab editor for one Windows Firewall rule and turns the user's choices into a
 * single netsh advfirewall "add rule" or "set rule" command. The main constructor prefills the
 * form from a packet's direction, protocol, addresses and ports. The FwRule constructor chains
 * into it and then overwrites the fields from an existing rule. PreName runs in that constructor's
 * initializer and hands the rule name to the main constructor through the static _ruleName field,
 * which is read there and then cleared. Apply checks the choices, runs netsh, stores per-rule
 * alert settings through Alerts and can hand an IP to the ban callback. A service picker maps
 * names to a protocol and port, reading and writing user-defined services under an HKCU key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WinFwView
{
    /// <summary>Lets an advanced user create or edit a Windows Firewall rule via netsh advfirewall.</summary>
    public class RuleDialog : Form
    {
        /// <summary>Custom services live in HKCU under this key (one value per service: TCP:21).</summary>
        const string SvcRegKey = @"Software\Quametix\Services";
        /// <summary>
        /// Ban callback taking the IP, an expiry code ('d' one day, 'w' one week, 'n' never) and a
        /// reason text; when it is null, Apply never bans.
        /// </summary>
        readonly Action<string, char, string> _onBan;
        readonly TextBox _desc, _program;
        readonly ComboBox _proto, _dir;
        readonly CheckBox _disable;
        readonly ComboBox _localMode, _localPortMode, _remoteMode, _remotePortMode;
        readonly TextBox _localAddr, _localPort, _remoteAddr, _remotePort;
        readonly ComboBox _service;
        /// <summary>
        /// Also suppresses OnServicePicked while AddServiceDialog inserts into the service list or
        /// resets it to "(custom)".
        /// </summary>
        bool _svcApplying;                         // true while we set fields programmatically
        readonly CheckBox _pDomain, _pPrivate, _pPublic;
        readonly CheckBox _blockIn, _blockOut;
        readonly ComboBox _filtering, _expiry;
        readonly CheckBox _ban;
        /// <summary>
        /// A null value is what makes Apply build "add rule" instead of "set rule"; it is also
        /// passed to Alerts.RuleSet so that alert settings follow a rename.
        /// </summary>
        string _editName;     // set when editing an existing rule
        /// <summary>
        /// Used only to rename this exact rule when other rules share its name.
        /// </summary>
        FwRule _editRule;     // set when editing an existing rule

        /// <summary>The Edit Rule window - the dialog below filled in from the rule you picked.</summary>
        public RuleDialog(FwRule r, Action<string, char, string> onBan)
            : this(PreName(r), r.Dir == "Out" ? "Outbound" : "Inbound",
                   IpProto.ToEditorChoice(r.Protocol), "", "", r.LocalPort, r.RemotePort, onBan)
        {
            // Runs after the main constructor has built every control, so the rule's values
            // replace the packet-style defaults chosen there.
            _editName = r.Name;
            _editRule = r;
            this.Text = "Edit Rule - " + r.Name;
            _desc.Text = r.Name;
            // A program of null, "" or "Any" keeps the empty box, which Apply then leaves out of
            // the command.
            if (!Empty(r.Program)) _program.Text = r.Program;
            // Only an Enabled value of "No", in any case, ticks Disable; anything else, including
            // null, leaves the rule enabled.
            _disable.Checked = string.Equals(r.Enabled, "No", StringComparison.OrdinalIgnoreCase);
            // Any action other than "Block" shows as Allow.
            _filtering.SelectedItem = (r.Action == "Block") ? "Block" : "Allow";
            if (!Empty(r.LocalPort))
            {
                // The mode is set before the text, and the mode change runs portSync. A port with
                // a hyphen such as "1024-5000" becomes "in the range", while "80" or "80,443"
                // becomes "one number"; both leave the box editable.
                _localPortMode.SelectedItem = r.LocalPort.Contains("-") ? "in the range" : "one number";
                _localPort.Text = r.LocalPort;
            }
            else _localPortMode.SelectedItem = "any number";
            // An empty or "Any" port selects "any number", whose change handler locks the box.
            if (!Empty(r.RemotePort))
            {
                _remotePortMode.SelectedItem = r.RemotePort.Contains("-") ? "in the range" : "one number";
                _remotePort.Text = r.RemotePort;
            }
            else _remotePortMode.SelectedItem = "any number";
            // The remote side falls back to "All Addresses" and the local side to "My Address"
            // when netsh reports no address or Any.
            SetAddr(_remoteMode, _remoteAddr, r.RemoteIp, "All Addresses");
            SetAddr(_localMode, _localAddr, r.LocalIp, "My Address");
            // A null, empty or "any" profile list leaves all three boxes checked as the main
            // constructor set them. Otherwise each box follows whether its name appears, so
            // "Domain,Private" unticks Public.
            string prof = (r.Profiles ?? "").ToLowerInvariant();
            if (prof.Length > 0 && prof != "any")
            {
                _pDomain.Checked = prof.Contains("domain");
                _pPrivate.Checked = prof.Contains("private");
                _pPublic.Checked = prof.Contains("public");
            }
        }

        /// <summary>
        /// When set, Apply prefers this address over the rule's remote address for a ban.
        /// </summary>
        string _packetIp;          // the IP of the packet this dialog was opened for, if any

        /// <summary>
        /// Stores the form returned by BanStore.Norm and, when that is non-null, names the IP in
        /// the ban checkbox so the user sees which address a ban would hit.
        /// </summary>
        public void SetPacketIp(string ip)
        {
            _packetIp = BanStore.Norm(ip);
            if (_ban != null && _packetIp != null)
                _ban.Text = "Ban the IP address " + _packetIp;
        }

        /// <summary>
        /// Hand-off from PreName to the main constructor, which reads it to load the rule's saved
        /// alert settings and then sets it back to null.
        /// </summary>
        static string _ruleName;

        /// <summary>
        /// Evaluated in the constructor initializer before any instance code runs, so it can pass
        /// the name on only through a static field. It returns the action label that the main
        /// constructor maps to Allow or Block.
        /// </summary>
        static string PreName(FwRule r)
        {
            _ruleName = r.Name;
            return r.Action == "Block" ? "Blocked" : "Allowed";
        }

        CheckBox _alertMail, _alertScript;
        NumericUpDown _alertMin;
        TextBox _alertCmd;

        /// <summary>Used by the Packet dialog: go straight to creating an Allowed / Blocked rule.</summary>
        public void SetProgram(string path) { if (_program != null) _program.Text = path ?? ""; }
        /// <summary>Used by the Packet dialog: name the rule after the activity instead of "(Custom)".</summary>
        public void SetDescription(string d) { if (_desc != null) _desc.Text = d ?? ""; }

        /// <summary>
        /// Treats null, "" and the netsh wildcard "Any" (exact case) as no value.
        /// </summary>
        static bool Empty(string s)
        {
            return string.IsNullOrEmpty(s) || s == "Any";
        }

        /// <summary>
        /// Accepts only whole numbers from 1 to 65535 after trimming, so "0", "80-90" and "http"
        /// all fail.
        /// </summary>
        static bool IsPort(string s)
        {
            int n;
            return int.TryParse((s ?? "").Trim(), out n) && n > 0 && n <= 65535;
        }

        /// <summary>A TCP/UDP catalog of well-known services: name, protocol, port.</summary>
        static readonly string[][] BuiltinServices = new string[][] {
            new string[]{"FTP", "TCP", "21"}, new string[]{"FTP data", "TCP", "20"}, new string[]{"SSH / SFTP", "TCP", "22"}, new string[]{"Telnet", "TCP", "23"},
            new string[]{"SMTP (email send)", "TCP", "25"}, new string[]{"SMTP submission", "TCP", "587"}, new string[]{"SMTPS", "TCP", "465"},
            new string[]{"DNS", "UDP", "53"}, new string[]{"DHCP server", "UDP", "67"}, new string[]{"NTP (time)", "UDP", "123"},
            new string[]{"HTTP", "TCP", "80"}, new string[]{"HTTPS", "TCP", "443"},
            new string[]{"POP3", "TCP", "110"}, new string[]{"POP3S", "TCP", "995"}, new string[]{"IMAP", "TCP", "143"}, new string[]{"IMAPS", "TCP", "993"},
            new string[]{"SMB / file sharing", "TCP", "445"}, new string[]{"RDP", "TCP", "3389"}, new string[]{"VNC", "TCP", "5900"},
            new string[]{"LDAP", "TCP", "389"}, new string[]{"LDAPS", "TCP", "636"}, new string[]{"Kerberos", "TCP", "88"},
            new string[]{"SNMP", "UDP", "161"}, new string[]{"Syslog", "UDP", "514"}, new string[]{"RADIUS", "UDP", "1812"},
            new string[]{"MySQL", "TCP", "3306"}, new string[]{"PostgreSQL", "TCP", "5432"}, new string[]{"MS SQL Server", "TCP", "1433"},
            new string[]{"Redis", "TCP", "6379"}, new string[]{"MongoDB", "TCP", "27017"},
            new string[]{"WinRM (HTTP)", "TCP", "5985"}, new string[]{"WinRM (HTTPS)", "TCP", "5986"},
        };

        /// <summary>The rule editor, prefilled from a packet like "In TCP 192.168.1.1": the service catalog
        /// plus any service you add yourself (stored in HKCU).</summary>
        public RuleDialog(string action, string direction, string proto, string srcIp, string dstIp, string dstPort, string srcPort, Action<string, char, string> onBan = null)
        {
            _onBan = onBan;
            this.Text = "Edit Rule";
            this.Width = 560; this.Height = 470;
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            this.AutoScaleMode = AutoScaleMode.None;

            // Anything other than "Outbound" or "Out", including null, counts as inbound; this
            // flag decides which end of the packet is local and which is remote.
            bool inbound = direction != "Outbound" && direction != "Out";
            string editorProto = IpProto.ToEditorChoice(proto);
            // Drops a trailing " (...)" part from the editor choice for the default description;
            // with no such part, or one at index 0, the whole choice is used.
            string protoName = editorProto.IndexOf(" (") > 0 ? editorProto.Substring(0, editorProto.IndexOf(" (")) : editorProto;

            // --- tabs (General / Filtering / Restrictions / Actions) ---
            TabControl tabs = new TabControl { Left = 8, Top = 8, Width = 530, Height = 370 };
            TabPage tabGeneral = new TabPage("General");
            TabPage tabFiltering = new TabPage("Filtering");
            TabPage tabRestrict = new TabPage("Restrictions");
            TabPage tabActions = new TabPage("Actions");
            tabs.TabPages.AddRange(new TabPage[] { tabGeneral, tabFiltering, tabRestrict, tabActions });
            this.Controls.Add(tabs);

            // ----- General tab -----
            tabGeneral.Controls.Add(new Label { Text = "Description:", Left = 12, Top = 12, Width = 120 });
            _desc = new TextBox { Left = 12, Top = 32, Width = 505, Height = 40, Multiline = true,
                Text = (inbound ? "In " : "Out ") + protoName + " " + (inbound ? srcIp : dstIp) };
            tabGeneral.Controls.Add(_desc);

            tabGeneral.Controls.Add(new Label { Text = "Protocol this rule applies to:", Left = 12, Top = 85, Width = 160 });
            // Editable: the full IP-protocol list plus any number 0-255 typed by hand.
            _proto = new ComboBox { Left = 180, Top = 82, Width = 140, DropDownStyle = ComboBoxStyle.DropDown, MaxDropDownItems = 18 };
            _proto.Items.AddRange(IpProto.EditorChoices);
            _proto.Text = editorProto;
            tabGeneral.Controls.Add(_proto);
            MainForm.Tips.SetToolTip(_proto, "Pick a protocol, or type an IP protocol number (0-255).\nPorts can only be set for TCP and UDP.");

            tabGeneral.Controls.Add(new Label { Text = "Direction:", Left = 12, Top = 120, Width = 160 });
            _dir = Combo(tabGeneral, 180, 117, 120, new string[] { "Inbound", "Outbound" }, inbound ? "Inbound" : "Outbound");

            tabGeneral.Controls.Add(new Label { Text = "Profiles this rule applies to:", Left = 12, Top = 155, Width = 180 });
            // All profiles start checked, which ProfileArg turns into profile=any.
            _pDomain = Check(tabGeneral, 20, 177, "Domain"); _pDomain.Width = 90; _pDomain.Checked = true;
            _pPrivate = Check(tabGeneral, 115, 177, "Private"); _pPrivate.Width = 90; _pPrivate.Checked = true;
            _pPublic = Check(tabGeneral, 210, 177, "Public"); _pPublic.Width = 90; _pPublic.Checked = true;

            tabGeneral.Controls.Add(new Label { Text = "Program (optional):", Left = 12, Top = 207, Width = 110 });
            _program = new TextBox { Left = 125, Top = 204, Width = 350 };
            tabGeneral.Controls.Add(_program);
            Button browse = new Button { Text = "...", Left = 482, Top = 203, Width = 30 };
            tabGeneral.Controls.Add(browse);
            // The program box is only overwritten when the user picks a file.
            browse.Click += (s, e) =>
            {
                using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe|All files (*.*)|*.*" })
                    if (dlg.ShowDialog() == DialogResult.OK) _program.Text = dlg.FileName;
            };

            // "Disable" sits below "Program".
            _disable = Check(tabGeneral, 12, 233, "Disable");

            // ----- Filtering tab -----
            // Addresses can be typed directly, or picked from the IP groups defined in Security -> IP Groups.
            List<string> groupChoices = new List<string> { "My Address", "All Addresses", "Local Subnet (LAN)", "Address Range", "Address/Mask", "One Address" };
            // Group entries are labelled "Group: " plus the group name; AddrValue and SetAddr
            // depend on this exact 7-character prefix.
            foreach (string g in IpGroups.Names) groupChoices.Add("Group: " + g);
            string[] addrModes = groupChoices.ToArray();
            // The entries containing a hyphen are presets: portSync copies them into the port box
            // and locks it.
            string[] portModes = new string[] { "any number", "one number", "in the range", "1024-5000", "1024-65535" };

            // Services: every selection re-applies the protocol / port to the rule below;
            // "(custom)" leaves them untouched so the user can keep typing.
            tabFiltering.Controls.Add(new Label { Text = "Service:", Left = 12, Top = 13, Width = 60 });
            // Handlers are attached only after Combo has made the initial selection, so building
            // the form fires none of them; the constructor runs the needed sync steps itself.
            _service = Combo(tabFiltering, 90, 10, 300, ServiceNames(), "(custom)");
            _service.SelectedIndexChanged += (s, e) => OnServicePicked(inbound);

            tabFiltering.Controls.Add(new Label { Text = "Local", Left = 12, Top = 46, Width = 80, Font = new Font(this.Font, FontStyle.Bold) });
            tabFiltering.Controls.Add(new Label { Text = "Address must match:", Left = 20, Top = 70, Width = 120 });
            _localMode = Combo(tabFiltering, 150, 67, 150, addrModes, "My Address");
            // An inbound packet arrives at this machine, so the local side takes the destination
            // and the remote side takes the source; outbound swaps them.
            _localAddr = new TextBox { Left = 150, Top = 94, Width = 150, Text = inbound ? dstIp : srcIp, Enabled = false };
            tabFiltering.Controls.Add(_localAddr);

            string lp = inbound ? dstPort : srcPort;
            string rp = inbound ? srcPort : dstPort;
            // Only the side the traffic is aimed at starts as "one number". An inbound packet to
            // port 443 preselects local port 443, while its source port sits in the remote box
            // under "any number"; outbound does the same for the remote port.
            string localPortMode = (inbound && IsPort(lp)) ? "one number" : "any number";
            string remotePortMode = (!inbound && IsPort(rp)) ? "one number" : "any number";
            tabFiltering.Controls.Add(new Label { Text = "Port must be:", Left = 20, Top = 120, Width = 120 });
            _localPortMode = Combo(tabFiltering, 150, 117, 150, portModes, localPortMode);
            _localPort = new TextBox { Left = 150, Top = 141, Width = 150, Text = lp };
            tabFiltering.Controls.Add(_localPort);

            tabFiltering.Controls.Add(new Label { Text = "Remote", Left = 12, Top = 170, Width = 80, Font = new Font(this.Font, FontStyle.Bold) });
            tabFiltering.Controls.Add(new Label { Text = "Address must match:", Left = 20, Top = 194, Width = 120 });
            _remoteMode = Combo(tabFiltering, 150, 191, 150, addrModes, "All Addresses");
            _remoteAddr = new TextBox { Left = 150, Top = 218, Width = 150, Text = inbound ? srcIp : dstIp };
            tabFiltering.Controls.Add(_remoteAddr);

            tabFiltering.Controls.Add(new Label { Text = "Port must be:", Left = 20, Top = 244, Width = 120 });
            _remotePortMode = Combo(tabFiltering, 150, 241, 150, portModes, remotePortMode);
            // The remote port box sits beside its combo rather than below it.
            _remotePort = new TextBox { Left = 310, Top = 241, Width = 70, Text = inbound ? srcPort : dstPort };
            tabFiltering.Controls.Add(_remotePort);

            // Address boxes are not editable for "My Address", "All Addresses", "Local Subnet" and groups.
            Action<ComboBox, TextBox> addrSync = (cb, tb) =>
                tb.Enabled = cb.Text != "My Address" && cb.Text != "All Addresses" &&
                             !cb.Text.StartsWith("Local Subnet") && !cb.Text.StartsWith("Group: ");
            // Fixed and group choices disable the text box because AddrValue ignores its text for
            // those modes; Address Range, Address/Mask and One Address enable it.
            _localMode.SelectedIndexChanged += (s, e) => addrSync(_localMode, _localAddr);
            _remoteMode.SelectedIndexChanged += (s, e) => addrSync(_remoteMode, _remoteAddr);

            // A preset range fills the box and locks it; "any number" locks it too; otherwise it is editable.
            Action<ComboBox, TextBox> portSync = (cb, tb) =>
            {
                // Presets are recognised by their hyphen, so "1024-5000" fills and locks the box.
                // The words "in the range" contain no hyphen, so that mode leaves the box editable
                // for a typed range.
                if (cb.Text.Contains("-")) { tb.Text = cb.Text; tb.Enabled = false; }
                else if (cb.Text == "any number") tb.Enabled = false;
                else tb.Enabled = true;
            };
            _localPortMode.SelectedIndexChanged += (s, e) => portSync(_localPortMode, _localPort);
            _remotePortMode.SelectedIndexChanged += (s, e) => portSync(_remotePortMode, _remotePort);
            // Run once by hand because Combo made its selection before this handler existed; the
            // local box was created disabled to match its "My Address" start.
            addrSync(_remoteMode, _remoteAddr);

            // ----- Restrictions tab -----
            tabRestrict.Controls.Add(new Label { Text = "Packets", Left = 12, Top = 10, Width = 120, Font = new Font(this.Font, FontStyle.Bold) });
            Check(tabRestrict, 20, 32, "Block incoming fragments").Enabled = false; // netsh has no fragment control
            Check(tabRestrict, 20, 54, "Must be to/from a trusted MAC address").Enabled = false;

            tabRestrict.Controls.Add(new Label { Text = "Connections", Left = 12, Top = 84, Width = 120, Font = new Font(this.Font, FontStyle.Bold) });
            _blockIn = Check(tabRestrict, 20, 106, "Block incoming connections");
            _blockOut = Check(tabRestrict, 20, 128, "Block outgoing connections");

            tabRestrict.Controls.Add(new Label { Text = "Hours of Use", Left = 12, Top = 158, Width = 120, Font = new Font(this.Font, FontStyle.Bold) });
            RadioButton hoursAlways = new RadioButton { Text = "Rule applies always", Left = 20, Top = 180, Width = 200, Checked = true };
            tabRestrict.Controls.Add(hoursAlways);
            RadioButton hoursLimited = new RadioButton { Text = "Limited hours (not supported by Windows Firewall)", Left = 20, Top = 202, Width = 340, Enabled = false };
            tabRestrict.Controls.Add(hoursLimited);

            // ----- Actions tab -----
            tabActions.Controls.Add(new Label { Text = "Filtering", Left = 12, Top = 10, Width = 120, Font = new Font(this.Font, FontStyle.Bold) });
            // Only "Allowed" or "Allow" start as Allow; any other action text, including null or
            // empty, starts as Block.
            _filtering = Combo(tabActions, 20, 32, 120, new string[] { "Allow", "Block" }, action == "Allowed" || action == "Allow" ? "Allow" : "Block");
            _ban = Check(tabActions, 20, 62, "Ban the IP address");
            tabActions.Controls.Add(new Label { Text = "Ban expiry:", Left = 40, Top = 90, Width = 70 });
            // Apply maps One Day to 'd', Never to 'n' and anything else to 'w'.
            _expiry = Combo(tabActions, 115, 87, 120, new string[] { "One Day", "One Week", "Never" }, "One Week");
            Check(tabActions, 20, 116, "Tarpit (not supported by Windows Firewall)").Enabled = false;

            tabActions.Controls.Add(new Label { Text = "Logging", Left = 12, Top = 146, Width = 120, Font = new Font(this.Font, FontStyle.Bold) });
            // This box is always checked and disabled; Apply adds no argument for it.
            CheckBox logCheck = Check(tabActions, 20, 168, "Log (uses the global firewall log)"); logCheck.Checked = true; logCheck.Enabled = false;

            tabActions.Controls.Add(new Label { Text = "When this rule is hit", Left = 12, Top = 200, Width = 200, Font = new Font(this.Font, FontStyle.Bold) });
            _alertMail = Check(tabActions, 20, 222, "Send an e-mail alert");
            _alertScript = Check(tabActions, 20, 246, "Run a script / program:");
            _alertCmd = new TextBox { Left = 40, Top = 270, Width = 430 };
            tabActions.Controls.Add(_alertCmd);
            Button askScript = new Button { Text = "...", Left = 476, Top = 269, Width = 30 };
            tabActions.Controls.Add(askScript);
            askScript.Click += (s, e) =>
            {
                using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Scripts and programs (*.ps1;*.cmd;*.bat;*.exe;*.vbs)|*.ps1;*.cmd;*.bat;*.exe;*.vbs|All files (*.*)|*.*" })
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        string f = dlg.FileName;
                        // A .ps1 file is wrapped in a powershell command, and any other file is
                        // quoted and run directly. Both get the %rule% %ip% %port% placeholders
                        // appended, e.g. C:\x\a.cmd becomes "C:\x\a.cmd" %rule% %ip% %port%.
                        _alertCmd.Text = f.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)
                            ? "powershell -NoProfile -ExecutionPolicy Bypass -File \"" + f + "\" %rule% %ip% %port%"
                            : "\"" + f + "\" %rule% %ip% %port%";
                        // Ticked here explicitly because the TextChanged handler only reacts while
                        // the box has focus.
                        _alertScript.Checked = true;
                    }
            };
            MainForm.Tips.SetToolTip(_alertCmd, "This rule's own script or program, with placeholders:\n%rule% %ip% %port% %country% %owner% %user% %title% %computer% %time%");
            // Only the user's typing (box focused) ticks the script option; text filled in from a
            // file pick or from saved settings does not.
            _alertCmd.TextChanged += (s, e) => { if (_alertCmd.Focused && _alertCmd.Text.Trim().Length > 0) _alertScript.Checked = true; };
            tabActions.Controls.Add(new Label { Text = "at most once every", Left = 40, Top = 300, Width = 108 });
            // The interval runs from 1 to 1440 minutes, up to one day, with a default of 10.
            _alertMin = new NumericUpDown { Left = 150, Top = 297, Width = 55, Minimum = 1, Maximum = 1440, Value = 10 };
            tabActions.Controls.Add(_alertMin);
            tabActions.Controls.Add(new Label { Text = "minutes", Left = 210, Top = 300, Width = 60 });
            Label mailNote = new Label { Left = 40, Top = 322, Width = 470, Height = 18, ForeColor = Color.DimGray,
                Text = Alerts.MailConfigured ? "Mail goes to " + Alerts.To + " (Security > Alerts)." : "No mail server set yet - Security > Alerts." };
            tabActions.Controls.Add(mailNote);

            // Non-null only when this constructor was reached from the FwRule constructor. The
            // rule's saved alert options and script are loaded, and the field is then cleared so a
            // later new-rule dialog does not pick them up.
            if (_ruleName != null)
            {
                bool m, sc; int mn;
                Alerts.RuleGet(_ruleName, out m, out sc, out mn);
                _alertMail.Checked = m; _alertScript.Checked = sc;
                _alertMin.Value = mn;
                _alertCmd.Text = Alerts.RuleScript(_ruleName);
            }
            _ruleName = null;

            _filtering.SelectedIndexChanged += (s, e) =>
            {
                // Ban and expiry only apply to blocking rules.
                bool isBlock = _filtering.Text == "Block";
                _ban.Enabled = isBlock; _expiry.Enabled = isBlock;
            };
            // Mirrors the handler once for the initial selection, which was made before the
            // handler was attached.
            bool startBlock = _filtering.Text == "Block"; _ban.Enabled = startBlock; _expiry.Enabled = startBlock;

            // Both buttons close the form with their DialogResult; nothing in this class calls
            // Apply from them.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 366, Top = 398, Width = 80 };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 454, Top = 398, Width = 80 };
            this.Controls.Add(ok); this.Controls.Add(cancel);
            this.AcceptButton = ok; this.CancelButton = cancel;
        }

        /// <summary>A DropDownList combo with the given items, width and initial selection.</summary>
        ComboBox Combo(Control parent, int left, int top, int width, string[] items, string sel)
        {
            ComboBox c = new ComboBox { Left = left, Top = top, Width = width, DropDownStyle = ComboBoxStyle.DropDownList };
            c.Items.AddRange(items);
            c.SelectedItem = sel;
            if (c.SelectedIndex < 0) c.SelectedIndex = 0; // selection not in the list - show the first entry
            parent.Controls.Add(c);
            return c;
        }

        CheckBox Check(Control parent, int left, int top, string text)
        {
            // The width is fixed at 340 for long labels; callers narrow it where boxes sit side by
            // side.
            CheckBox c = new CheckBox { Left = left, Top = top, Width = 340, Text = text };
            parent.Controls.Add(c);
            return c;
        }

        /// <summary>Fills the Service list: "(custom)" first, then <see cref="BuiltinServices"/>, then services
        /// saved in HKCU (marked with a trailing *), ending with "(Add new service...)".</summary>
        static string[] ServiceNames()
        {
            // Order matters: "(custom)" comes first, and "(Add new service...)" must stay last
            // because AddServiceDialog inserts new entries just before it.
            List<string> l = new List<string> { "(custom)" };
            foreach (var s in BuiltinServices) l.Add(s[0] + "  (" + s[1] + " " + s[2] + ")");
            // A stored "UDP:514" becomes "(UDP 514)", the same shape as the built-in entries, so
            // ResolveService can parse both; the trailing * marks a user-defined entry.
            foreach (var kv in LoadCustomServices()) l.Add(kv.Key + "  (" + kv.Value.Replace(":", " ") + ")  *");
            l.Add("(Add new service...)");
            return l.ToArray();
        }

        /// <summary>Custom services: each value under HKCU\Software\Quametix\Services is name -> "TCP:21".</summary>
        static Dictionary<string, string> LoadCustomServices()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SvcRegKey))
                {
                    // A missing key gives an empty dictionary, non-string values map to "", and a
                    // registry error keeps whatever was read before it.
                    if (k != null) foreach (string n in k.GetValueNames())
                        d[n] = k.GetValue(n) as string ?? "";
                }
            }
            catch { }
            return d;
        }

        static void SaveCustomService(string name, string proto, string port)
        {
            try
            {
                // CreateSubKey creates the key when needed, and saving the same name again
                // overwrites its value. Errors are ignored, so the entry may exist only in this
                // dialog's list.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(SvcRegKey))
                    k.SetValue(name, proto + ":" + port);
            }
            catch { }
        }

        /// <summary>"FTP  (TCP 21)" / "x  (TCP 21)  *" -> TCP, 21.</summary>
        static bool ResolveService(string text, out string proto, out string port)
        {
            proto = null; port = null;
            // Takes the first "(TCP n)" or "(UDP n)" with 1 to 5 digits, e.g. "DNS  (UDP 53)"
            // gives UDP and 53; "(custom)" and the add entry don't match, so the method returns
            // false.
            var m = System.Text.RegularExpressions.Regex.Match(text ?? "", @"\((TCP|UDP)\s+(\d{1,5})\)");
            if (!m.Success) return false;
            proto = m.Groups[1].Value; port = m.Groups[2].Value;
            return true;
        }

        /// <summary>Applies the picked service: protocol + the port in the direction being edited
        /// (inbound -> local port set and remote any; outbound -> remote port set and local any).
        /// "(custom)" keeps whatever is in the fields; "(Add new service...)" opens the dialog.</summary>
        void OnServicePicked(bool inbound)
        {
            // Ignores selection changes caused by AddServiceDialog's own list updates.
            if (_svcApplying) return;
            string text = _service.Text;
            if (text == "(custom)") return;
            if (text == "(Add new service...)") { AddServiceDialog(inbound); return; }

            string proto, port;
            if (!ResolveService(text, out proto, out port)) return;
            // The guard is held while the fields change; the port-mode changes still run portSync,
            // which enables or locks the port boxes.
            _svcApplying = true;
            try
            {
                _proto.SelectedItem = proto;
                // Falls back to TCP when the protocol combo has no item matching the service's
                // protocol.
                if (_proto.SelectedIndex < 0) _proto.SelectedItem = "TCP";
                if (inbound)
                {
                    // E.g. picking "RDP  (TCP 3389)" on an inbound rule gives TCP, local port 3389
                    // and remote "any number", which portSync locks.
                    _localPortMode.SelectedItem = "one number"; _localPort.Text = port; _localPort.Enabled = true;
                    _remotePortMode.SelectedItem = "any number";
                }
                else
                {
                    // E.g. an outbound "DNS  (UDP 53)" sets remote port 53 and puts the local port
                    // on "any number".
                    _remotePortMode.SelectedItem = "one number"; _remotePort.Text = port; _remotePort.Enabled = true;
                    _localPortMode.SelectedItem = "any number";
                }
            }
            finally { _svcApplying = false; }
        }

        /// <summary>"Add a service" - name, protocol, port; saved to HKCU and added to the list (marked *).</summary>
        void AddServiceDialog(bool inbound)
        {
            using (Form f = new Form { Text = "Add a service", Width = 320, Height = 190,
                    FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                    MaximizeBox = false, MinimizeBox = false })
            {
                f.Controls.Add(new Label { Text = "Name:", Left = 12, Top = 15, Width = 70 });
                TextBox name = new TextBox { Left = 90, Top = 12, Width = 200 };
                f.Controls.Add(name);
                f.Controls.Add(new Label { Text = "Protocol:", Left = 12, Top = 48, Width = 70 });
                ComboBox proto = new ComboBox { Left = 90, Top = 45, Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
                proto.Items.AddRange(new object[] { "TCP", "UDP" }); proto.SelectedIndex = 0;
                f.Controls.Add(proto);
                f.Controls.Add(new Label { Text = "Port:", Left = 12, Top = 81, Width = 70 });
                TextBox port = new TextBox { Left = 90, Top = 78, Width = 90 };
                f.Controls.Add(port);
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 120, Top = 115, Width = 80 };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 205, Top = 115, Width = 80 };
                f.Controls.Add(ok); f.Controls.Add(cancel); f.AcceptButton = ok; f.CancelButton = cancel;

                // The service is saved only on OK with a non-blank name and a port IsPort accepts;
                // anything else falls through to the reset below.
                if (f.ShowDialog(this) == DialogResult.OK && name.Text.Trim().Length > 0 && IsPort(port.Text))
                {
                    SaveCustomService(name.Text.Trim(), proto.Text, port.Text.Trim());
                    string label = name.Text.Trim() + "  (" + proto.Text + " " + port.Text.Trim() + ")  *";
                    _svcApplying = true;
                    // Inserted before the last item so "(Add new service...)" stays last; the
                    // guard stops the index shift from re-running OnServicePicked.
                    _service.Items.Insert(_service.Items.Count - 1, label);
                    _svcApplying = false;
                    // Selected with the guard off, so OnServicePicked runs and applies the new
                    // service's protocol and port.
                    _service.SelectedItem = label;
                    return;
                }
            }
            // On cancel or invalid input the picker returns to "(custom)" without running
            // OnServicePicked, and the protocol and port fields keep their values.
            _svcApplying = true; _service.SelectedItem = "(custom)"; _svcApplying = false;
        }

        string ProfileArg()
        {
            List<string> p = new List<string>();
            if (_pDomain.Checked) p.Add("domain"); if (_pPrivate.Checked) p.Add("private"); if (_pPublic.Checked) p.Add("public");
            // No box checked and all three checked both give "any"; two checked gives e.g.
            // "domain,public".
            return (p.Count == 0 || p.Count == 3) ? "any" : string.Join(",", p.ToArray());
        }

        /// <summary>Seeds an existing address into the mode + text box. netsh reports one address as
        /// "a.b.c.d", a CIDR as "a.b.c.d/len", several entries comma-joined, plus the non-literal LocalSubnet.
        /// An address list equal to a saved IP group's list becomes that group, pre-selected. Anything else
        /// falls back to plain Address Range / Address/Mask / One Address.</summary>
        void SetAddr(ComboBox mode, TextBox addr, string ip, string anyLabel)
        {
            ip = (ip ?? "").Trim();
            // Checks run in order: empty or Any, LocalSubnet, an exact IP group match, then a
            // literal address.
            if (ip.Length == 0 || ip.Equals("Any", StringComparison.OrdinalIgnoreCase))
            { mode.SelectedItem = anyLabel; return; }
            if (ip.Equals("LocalSubnet", StringComparison.OrdinalIgnoreCase))
            { mode.SelectedItem = "Local Subnet (LAN)"; return; }
            foreach (string g in IpGroups.Names)
                if (SameIpSet(IpGroups.Resolve(g), ip))
                { mode.SelectedItem = "Group: " + g; return; }
            // The literal text is shown and the box enabled; the mode change below also runs
            // addrSync, which keeps it enabled for these three modes.
            addr.Text = ip;
            addr.Enabled = true;
            if (ip.IndexOf('-') >= 0) mode.SelectedItem = "Address Range";
            else if (ip.IndexOf('/') >= 0 && ip.IndexOf(',') < 0) mode.SelectedItem = "Address/Mask";
            else mode.SelectedItem = "One Address";
        }

        /// <summary>Normalises a comma-separated IP string into a set: each entry trimmed, /32 dropped
        /// (netsh spells a single IP as one bare address), empty entries skipped.</summary>
        static HashSet<string> NormIps(string s)
        {
            HashSet<string> set = new HashSet<string>();
            foreach (string p in (s ?? "").Split(','))
            {
                string x = p.Trim();
                if (x.EndsWith("/32")) x = x.Substring(0, x.Length - 3);
                if (x.Length > 0) set.Add(x);
            }
            return set;
        }

        /// <summary>True when two IP strings list exactly the same entries, in any order.</summary>
        static bool SameIpSet(string a, string b)
        {
            HashSet<string> x = NormIps(a), y = NormIps(b);
            // An empty first set never matches, so a group that resolves to nothing can't claim an
            // address; equal counts with no element of x missing from y means the sets are equal.
            return x.Count > 0 && x.Count == y.Count && !x.Except(y).Any();
        }

        /// <summary>Picks the IP text to save from an address mode + its box: a saved IP group resolves to
        /// its ip list (comma-separated), "Local Subnet (LAN)" to the literal netsh keyword, "My Address"/"All Addresses" to
        /// nothing, anything else is the typed text as-is.</summary>
        static string AddrValue(string mode, string text)
        {
            // An empty result makes Apply add no localip or remoteip argument for that side.
            if (mode == "My Address" || mode == "All Addresses") return "";
            if (mode != null && mode.StartsWith("Local Subnet")) return "LocalSubnet";
            // Strips the 7-character "Group: " prefix and asks IpGroups for that group's address
            // list.
            if (mode != null && mode.StartsWith("Group: ")) return IpGroups.Resolve(mode.Substring(7));
            return (text ?? "").Trim();
        }

        /// <summary>
        /// Returns null on success or a message to show the user. Every exception, including netsh
        /// failing to start, becomes its message instead of propagating.
        /// </summary>
        public string Apply()
        {
            try
            {
                // ARP and RARP are rejected by name before any conversion.
                if (_proto.Text == "ARP" || _proto.Text == "RARP") return "ARP/RARP rules are not supported by the Windows Firewall.";
                string protoError;
                string protoArg = IpProto.ToNetsh(_proto.Text, out protoError);
                // IpProto.ToNetsh signals a protocol it can't express by returning null along with
                // an error text.
                if (protoArg == null) return protoError;

                // Ports only make sense for TCP and UDP - refuse rather than silently drop them.
                bool usesPorts = (_localPortMode.Text != "any number" && NotEmpty(_localPort.Text)) ||
                                 (_remotePortMode.Text != "any number" && NotEmpty(_remotePort.Text));
                // NotEmpty treats "-" and "0" as blank, so a port box holding "0" does not count
                // as a port here.
                if (usesPorts && protoArg != "tcp" && protoArg != "udp")
                    return "Ports can only be set for TCP or UDP rules. Set the ports to \"any number\", or choose TCP / UDP.";

                bool block = _filtering.Text == "Block";
                string remoteIp = AddrValue(_remoteMode.Text, _remoteAddr.Text);
                string localIp = AddrValue(_localMode.Text, _localAddr.Text);

                // lsass holds the cached Windows sign-in credentials. An enabled outbound ALLOW for it
                // must only reach LAN-scoped remote addresses.
                if (!block && !_disable.Checked && _dir.Text == "Outbound" &&
                    OutboundGuard.IsLsass(_program.Text) && !OutboundGuard.LanScopeOnly(remoteIp))
                    return "lsass holds the sign-in credentials - Quametix never lets it reach the internet. " +
                           "Set the remote address to Local Subnet (LAN), an IP group of your domain controllers, or LAN / VPN addresses.";

                // Editing a rule whose name isn't unique: netsh 'set ... name=' would change every rule of
                // that name. Rename only this one to a throwaway unique name first, then set it below.
                string target = _editName;
                // Only for edits whose name FwApi counts more than once. This exact rule gets a
                // throwaway unique name, and the set command below targets that name and renames
                // it to the description.
                if (_editRule != null && _editName != null && FwApi.CountByName(_editName) > 1)
                {
                    string unique = "Quametix-edit-" + System.Guid.NewGuid().ToString("N");
                    string sibErr = FwApi.RenameExact(_editRule, unique);
                    if (sibErr != null) return sibErr;
                    target = unique;
                }

                // Add mode gives: add rule name="<first line>". Edit mode gives: set rule
                // name="<current or temporary name>" new name="<first line>". Double quotes in
                // names become apostrophes so they don't end the quoted value.
                string args = _editName == null
                    ? "advfirewall firewall add rule name=\"" + FirstLine(_desc.Text).Replace("\"", "'") + "\""
                    : "advfirewall firewall set rule name=\"" + target.Replace("\"", "'") + "\" new name=\"" + FirstLine(_desc.Text).Replace("\"", "'") + "\"";
                args += " dir=" + (_dir.Text == "Outbound" ? "out" : "in");
                args += " action=" + (block ? "block" : "allow");
                args += " protocol=" + protoArg;
                args += " enable=" + (_disable.Checked ? "no" : "yes");
                // E.g. an inbound allow from a packet to local port 3389, with all profiles and no
                // program, appends dir=in action=allow protocol=<ToNetsh value> enable=yes
                // localport=3389 profile=any after the name.
                if (_localPortMode.Text != "any number" && NotEmpty(_localPort.Text)) args += " localport=" + Token(_localPort.Text);
                if (_remotePortMode.Text != "any number" && NotEmpty(_remotePort.Text)) args += " remoteport=" + Token(_remotePort.Text);
                if (NotEmpty(remoteIp)) args += " remoteip=" + Token(remoteIp);
                if (NotEmpty(localIp)) args += " localip=" + Token(localIp);
                args += " profile=" + ProfileArg();
                // A program of "any", in any case, is left out; quotes are removed because the
                // value is wrapped in quotes here.
                if (NotEmpty(_program.Text) && _program.Text.ToLowerInvariant() != "any")
                    args += " program=\"" + _program.Text.Trim().Replace("\"", "") + "\"";

                // flag this as Quametix's own edit so the guard won't revert it
                OwnChanges.NoteNetsh(args);
                // The exact argument string was recorded just above, before netsh starts, so the
                // change is already noted when it takes effect.
                System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "netsh", Arguments = args, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                });
                using (p)
                {
                    // Standard output and error are joined, so a netsh message on either stream is
                    // returned; only a non-zero exit code counts as failure.
                    string outText = (p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd()).Trim();
                    p.WaitForExit();
                    if (p.ExitCode != 0) return outText;
                }

                // Save the per-rule alert settings on the Action tab (key = the rule name; a rename on
                // edit moves the old settings across).
                try
                {
                    // Runs only after netsh succeeded, and a failure here is swallowed so it can't
                    // turn a completed rule change into an error. The key is the same sanitised
                    // first line used as the rule name.
                    Alerts.RuleSet(FirstLine(_desc.Text).Replace("\"", "'"),
                        _alertMail.Checked, _alertScript.Checked, (int)_alertMin.Value, _editName, _alertCmd.Text);
                }
                catch { }

                // The packet's IP wins; otherwise the rule's remote address text is used, which
                // may be one IP, a list, a group's resolved list or LocalSubnet.
                string banIp = _packetIp ?? (NotEmpty(remoteIp) ? remoteIp : null);
                // Bans only for a blocking rule with the box ticked and a callback supplied; the
                // expiry code follows the combo, e.g. "One Week" gives 'w'.
                if (block && _ban.Checked && _onBan != null && banIp != null)
                    _onBan(banIp, _expiry.Text == "One Day" ? 'd' : (_expiry.Text == "Never" ? 'n' : 'w'), "Blocked by rule \"" + FirstLine(_desc.Text) + "\"");
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Keeps a netsh value as a single argument: no whitespace, no quotes.</summary>
        static string Token(string s)
        {
            // Removes every whitespace and double-quote character, so "1024 - 5000" becomes
            // "1024-5000" and stays a single netsh argument.
            return System.Text.RegularExpressions.Regex.Replace(s ?? "", "[\\s\"]", "");
        }

        static bool NotEmpty(string s)
        {
            // Null, "", "-" and "0" count as empty; unlike Empty, "Any" counts as a value.
            return !string.IsNullOrEmpty(s) && s != "-" && s != "0";
        }

        static string FirstLine(string s)
        {
            // A blank description falls back to a fixed default rule name.
            if (string.IsNullOrEmpty(s)) return "Quametix rule";
            // Cuts at the first CR or LF, so "Web server\r\nnotes" gives "Web server"; text that
            // begins with a line break (index 0) is kept whole.
            int i = s.IndexOfAny(new[] { '\r', '\n' });
            return i > 0 ? s.Substring(0, i) : s;
        }
    }
}
