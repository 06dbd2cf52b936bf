using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace WinFwView
{
    public sealed class FirewallChange
    {
        public DateTime Utc;
        public bool Alert;
        /// <summary>
        /// Utc is the stored value. Time only converts to and from local time on each get and set.
        /// </summary>
        public DateTime Time { get { return UtcTime.ToLocal(Utc); } set { Utc = UtcTime.ToUtc(value); } }
        public string Text = "";
        public string Rule = "";               // the rule this change line names, if any, so "Trust" can act on it
        public string Program = "";
    }

    // A per-program TRUSTED LIST, shared by the alert poll and the baseline check. Once an unexpected change has been recognised the user can trust
    // the PROGRAM. Keyed by the program path because every changed line in the log names its program; never by rule, which any later program could
    // reuse. Stored as one ';'-separated setting.
    internal static class FwTrust
    {
        public const string Key = "FwTrustedPrograms";

        public static List<string> Programs
        {
            get
            {
                // An empty or missing setting gives an empty list. Blank entries are dropped, and
                // duplicates that differ only in case collapse to the first one.
                string[] parts = EngineSettings.Text(Key, "").Split(';');
                return parts.Select(delegate(string x) { return x.Trim(); }).Where(delegate(string x) { return x.Length > 0; })
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        public static string Norm(string p)
        {
            // Null becomes "". Surrounding whitespace and quotes are removed so that "C:\a.exe"
            // and C:\a.exe compare equal.
            p = (p ?? "").Trim().Trim('"');
            // If expansion throws, the path is kept unexpanded rather than failing the trust
            // check.
            try { p = Environment.ExpandEnvironmentVariables(p); } catch { }
            // NT DEVICE FORM must not survive: the same program may arrive as C:\... or as \Device\HarddiskVolumeN\..., and both must compare equal.
            try { p = NtPath.ToDos(p) ?? p; } catch { }
            return p;
        }

        public static bool IsTrusted(string program)
        {
            string n = Norm(program);
            if (n.Length == 0) return false;
            // Stored entries are normalised again here, so an entry saved in another form still
            // matches.
            return Programs.Any(delegate(string x) { return string.Equals(Norm(x), n, StringComparison.OrdinalIgnoreCase); });
        }

        public static void Set(string program, bool trust)
        {
            string n = Norm(program);
            if (n.Length == 0) return;
            // Every stored form equal to this program is removed first. Trusting twice adds no
            // duplicate, and untrusting removes them all.
            List<string> list = Programs.Where(delegate(string x) { return !string.Equals(Norm(x), n, StringComparison.OrdinalIgnoreCase); }).ToList();
            if (trust) list.Add(n);
            EngineSettings.SetText(Key, string.Join(";", list.ToArray()));
        }
    }

    // Parses a firewall change line into a short description, the rule it names between "'" and "' (", the program after " - by ", and whether it
    // is a rule-level change.
    internal static class FwChangeText
    {
        public const string TrustedMark = " (trusted program)";

        public static void Parse(string text, out string what, out string rule, out string program, out bool ruleKind)
        {
            string t = (text ?? "").Trim();
            rule = "";
            program = "";
            ruleKind = false;
            // The trusted mark is stripped first, otherwise it would end up inside the program
            // name.
            if (t.EndsWith(TrustedMark, StringComparison.OrdinalIgnoreCase)) t = t.Substring(0, t.Length - TrustedMark.Length);
            // LastIndexOf is used so an earlier " - by " inside a rule name is not taken. The
            // offset 6 is the length of " - by ".
            int i = t.LastIndexOf(" - by ", StringComparison.Ordinal);
            if (i >= 0)
            {
                program = t.Substring(i + 6);
                // The program ends at the next " - ". For example, "... - by C:\x.exe - blocked"
                // gives C:\x.exe.
                int j = program.IndexOf(" - ", StringComparison.Ordinal);
                if (j >= 0) program = program.Substring(0, j);
                program = program.Trim();
            }
            int a = t.IndexOf(": '", StringComparison.Ordinal);
            if (a >= 0)
            {
                // The search starts after ": '" (3 characters). A rule name that itself holds "'
                // (" is cut at that point.
                int b = t.IndexOf("' (", a + 3, StringComparison.Ordinal);
                if (b > a) rule = t.Substring(a + 3, b - a - 3);
            }
            // w[2] is only the third space-separated word. "Outbound rule Foo Bar" gives "Outbound
            // rule Foo".
            string[] w = t.Split(' ');
            if (t.StartsWith("Firewall rule ", StringComparison.Ordinal) && w.Length > 2)
            {
                ruleKind = true;
                what = t.IndexOf("opens this computer to the internet", StringComparison.Ordinal) >= 0 ? "Inbound rule " + w[2] + " - open to the internet" : "Rule " + w[2];
            }
            else if (t.StartsWith("Outbound rule ", StringComparison.Ordinal) && w.Length > 2)
            {
                ruleKind = true;
                what = "Outbound rule " + w[2];
            }
            else if (t.IndexOf("firewall rules were changed at once", StringComparison.Ordinal) >= 0)
            {
                ruleKind = true;
                what = "Many rules changed";
            }
            else if (t.StartsWith("Windows Firewall was switched OFF", StringComparison.Ordinal)) what = "Firewall switched off";
            else if (t.IndexOf("ALLOW all inbound", StringComparison.Ordinal) >= 0) what = "All inbound allowed";
            else if (t.StartsWith("Outbound blocking was switched OFF", StringComparison.Ordinal)) what = "Outbound blocking off";
            else if (t.StartsWith("Quametix's ban rules", StringComparison.Ordinal))
            {
                what = "Quametix bans deleted";
                // For ban lines the rule is the text after the first ": ", up to " - ", replacing
                // any quoted name found above.
                int k = t.IndexOf(": ", StringComparison.Ordinal);
                if (k > 0)
                {
                    rule = t.Substring(k + 2);
                    int p = rule.IndexOf(" - ", StringComparison.Ordinal);
                    if (p >= 0) rule = rule.Substring(0, p);
                }
            }
            else what = "Firewall changed";
        }
    }
}
