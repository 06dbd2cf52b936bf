using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WinFwView {
// Anonymisation of the text sent to the AI. Before the text goes out, Windows user names, e-mail addresses and
// learned people's names are replaced by placeholders. The same placeholders are restored in the reply. The model
// can therefore still say <i>the user USER-1 ...</i> consistently, while the cloud API sees nothing that identifies
// a person. The mapping lives only in this process' memory. Restarting the program starts a fresh mapping.
//
// This is a conservative best-effort filter, not a guarantee. A name that the patterns do not catch and that was
// never learned may still slip through.
internal static class Privacy {
    public const string AiNote = "PRIVACY: user names, e-mail addresses and people's names are replaced by placeholders (USER-1, USER-2 ...) before anything reaches you. The same placeholder always means the same person. Use the placeholders exactly as written (e.g. 'USER-3') - never guess or invent the real names; the administrator sees them resolved.";

    // Whether to anonymise at all. The engine setting AiShowNames = 1 turns the masking off (names are sent as they are).
    public static bool Enabled { get { return EngineSettings.Int("AiShowNames", 0) == 0; }
                                         set { EngineSettings.Set("AiShowNames", value ? 0 : 1); } }

    // Well-known service and built-in account names that are never personal data. They stay visible, so advice such as
    // "administrator tried to own this machine" keeps its point.
    private static readonly HashSet<string> Generic = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "administrator","administrador","administrateur","administratör","admin","root","guest","gast","invité","sa",
        "test","user","users","demo","support","backup","scanner","service","system","operator","oracle","postgres","mysql","ftp",
        "anonymous","www","web","info","mail","default","defaultaccount","wdagutilityaccount","krbtgt","localsystem",
        "network service","local service","everyone","jeder","(not logged in)"
    };

    private static readonly object _lock = new object();
    private static readonly Dictionary<string, string> _toToken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> _toReal  = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> _known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static Regex _knownRx;

    private static readonly Regex Email    = new Regex(@"(?<![\w.+-])[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+", RegexOptions.Compiled);
    private static readonly Regex DomUser  = new Regex(@"(?<![\w\\:/.$-])[A-Z0-9][A-Z0-9-]{0,14}\\(?<u>[A-Za-z0-9._$-]+[A-Za-z0-9$])", RegexOptions.Compiled);
    private static readonly Regex Token    = new Regex(@"\bUSER-(\d+)\b", RegexOptions.Compiled);

    // Register names that were read from live data, so that free-standing names without a domain or an @ are masked
    // too. Names in DOMAIN\name or name@domain form are already covered by the patterns. Names shorter than
    // four characters, generic accounts and bare numbers / addresses are not learned.
    public static void Learn(IEnumerable<string> names) {
        if (names == null) return;
        lock (_lock) {
            bool grew = false;
            foreach (var raw in names) {
                var n = (raw ?? "").Trim();
                int bs = n.LastIndexOf('\\');
                if (bs >= 0) n = n.Substring(bs + 1);
                if (n.Length < 4 || n.Contains("@") || Generic.Contains(n) || Regex.IsMatch(n, @"^[\d.:]+$")) continue;
                if (_known.Add(n)) grew = true;
            }
            if (grew) _knownRx = _known.Count == 0 ? null :
                new Regex(@"(?<![\w.@\\\\-])(?:" + string.Join("|", _known.OrderByDescending(x => x.Length).Select(Regex.Escape).ToArray()) + @")(?![\w@-])",
                          RegexOptions.IgnoreCase);
        }
    }

    private static string TokenFor(string real) {
        string t;
        if (_toToken.TryGetValue(real, out t)) return t;
        t = "USER-" + (_toToken.Count + 1);
        _toToken[real] = t; _toReal[t] = real;
        return t;
    }

    // Replace personal data with placeholders: e-mail addresses, DOMAIN\name logins and learned names. Built-in
    // Generic accounts in DOMAIN\name form stay as they are.
    public static string Hide(string text) {
        if (string.IsNullOrEmpty(text) || !Enabled) return text;
        lock (_lock) {
            text = Email.Replace(text, m => TokenFor(m.Value));
            text = DomUser.Replace(text, m => Generic.Contains(m.Groups["u"].Value) ? m.Value : TokenFor(m.Value));
            if (_knownRx != null) text = _knownRx.Replace(text, m => TokenFor(m.Value));
            return text;
        }
    }

    // A reachable e-mail address: one address and nothing else (the same pattern Hide masks).
    public static bool EmailAllowed(string text) {
        var t = (text ?? "").Trim();
        var m = Email.Match(t);
        return m.Success && m.Index == 0 && m.Length == t.Length;
    }

    // Put the real names back into the AI's reply before showing it.
    public static string Reveal(string text) {
        if (string.IsNullOrEmpty(text)) return text;
        lock (_lock) return Token.Replace(text, m => { string r; return _toReal.TryGetValue(m.Value, out r) ? r : m.Value; });
    }

    internal static List<string> SelfTest() {
        var fails = new List<string>();
        Learn(new[] { "k.marlow", "Marlow Karen", "administrator" });

        string src = "VPN: FABHQ\\k.marlow from 203.0.113.45, mail k.marlow@fabrikamhq.example; AD: k.marlow (Marlow Karen); attacker tried WWW2\\administrator; path C:\\Windows\\System32\\svchost.exe";
        string h = Hide(src);
        // every personal fragment gone...
        foreach (var frag in new[] { "marlow", "fabrikamhq", "Karen" })
            if (h.IndexOf(frag, StringComparison.OrdinalIgnoreCase) >= 0) fails.Add("privacy: '" + frag + "' reached the AI text: " + h);
        // ...but what the advice needs survives
        foreach (var keep in new[] { "203.0.113.45", "WWW2\\administrator", @"C:\Windows\System32\svchost.exe" })
            if (h.IndexOf(keep, StringComparison.Ordinal) < 0) fails.Add("privacy: '" + keep + "' should stay visible: " + h);
        // and the real names come back
        string back = Reveal(h);
        if (back.IndexOf(@"FABHQ\k.marlow", StringComparison.Ordinal) < 0 ||
            back.IndexOf("k.marlow@fabrikamhq.example", StringComparison.Ordinal) < 0)
            fails.Add("privacy: names not restored: " + back);
        return fails;
    }
}
}
