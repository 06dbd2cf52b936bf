using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WinFwView
{
    // MainForm members that only the service dialog, the live refresh and the rule clean-ups use.
    public partial class MainForm
    {
        private static readonly string[] Spinner = { "|", "/", "-", "\\" };   // the status bar's busy indicator
        private int _spin;                                                     // its frame
        private int _busy;                                                     // work running (Busy(true) minus Busy(false))
        private int _liveTick;                                                 // LiveRefresh ticks since the lists were last refreshed

        // names of the loaded rules (IsKnownRuleName), built once per rule list
        private HashSet<string> _ruleNameSet;
        private List<FwRule> _ruleNameSrc;

        // a version folder inside a program's path: \app-5.1.4\, \1.3.814\, \v2.0\ (the number only)
        private static readonly Regex VerRe = new Regex(@"(?<=[\\/](app-|v)?)\d+(\.\d+){1,3}(?=[\\/])", RegexOptions.IgnoreCase);

        // after a rule clean-up: the rules, the bans and the status line read again
        private void RefreshAll()
        {
            FetchRulesAsync();
            RefreshBans();
            UpdateStatus();
        }
    }
}
