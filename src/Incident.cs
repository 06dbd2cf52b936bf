using System;
using System.Collections.Generic;
using System.Linq;

namespace WinFwView
{
    /// <summary>One ICT-related incident of the register (DORA). The stored data are public fields:
    /// Incidents.Load / ToJson read and write them by name. Times are UTC; MinValue = not (yet) happened.</summary>
    public class Incident
    {
        public string Id = "", Title = "", Category = "", Status = "open", Source = "",
                      Kind = "", Impact = "", RootCause = "", Measures = "", Owner = "";

        // the classification criteria (DORA, RTS on classification of ICT-related incidents)
        public bool CriticalServices, MaliciousAccess, Clients, Reputation, Duration, Spread, DataLoss, Economic;
        // a person's decision overrides what the criteria suggest
        public bool MajorDecided, Major;

        public DateTime Detected = DateTime.MinValue, Classified = DateTime.MinValue, InitialSent = DateTime.MinValue,
                        IntermediateSent = DateTime.MinValue, FinalSent = DateTime.MinValue, Closed = DateTime.MinValue;

        /// <summary>The times exactly as read from the file (name -> stored text).</summary>
        public Dictionary<string, string> StoredTimes = new Dictionary<string, string>();

        public List<Entry> Timeline = new List<Entry>();

        /// <summary>One line of the timeline, chained to the one before by its hash.</summary>
        public class Entry
        {
            public DateTime Time;
            public string Stamp = "", Who = "", Text = "", Hash = "";
        }

        /// <summary>Major when critical services are affected and either malicious unauthorised access
        /// happened or two or more of the other criteria are met.</summary>
        public bool SuggestMajor
        {
            get
            {
                int others = new[] { Clients, Reputation, Duration, Spread, DataLoss, Economic }.Count(b => b);
                return CriticalServices && (MaliciousAccess || others >= 2);
            }
        }

        public bool IsMajor { get { return MajorDecided ? Major : SuggestMajor; } }

        // Initial notification: 4 h after classification, at the latest 24 h after detection;
        // intermediate report: 72 h after the initial notification; final report: a month after the intermediate one.
        public DateTime InitialDue
        {
            get
            {
                DateTime late = Detected.AddHours(24);
                if (Classified == DateTime.MinValue) return late;
                DateTime due = UtcTime.ToUtc(Classified).AddHours(4);
                return due < late ? due : late;
            }
        }

        public DateTime IntermediateDue
        {
            get { return (InitialSent > DateTime.MinValue ? UtcTime.ToUtc(InitialSent) : InitialDue).AddHours(72); }
        }

        public DateTime FinalDue
        {
            get { return (IntermediateSent > DateTime.MinValue ? UtcTime.ToUtc(IntermediateSent) : IntermediateDue).AddMonths(1); }
        }

        /// <summary>The next report a major incident owes, with its due time - empty when none.</summary>
        public string NextDue
        {
            get
            {
                DateTime due; string stage;
                if (!NextReport(out due, out stage)) return "";
                return stage + " due " + UtcTime.ToLocal(due).ToString("yyyy-MM-dd HH:mm");
            }
        }

        public bool Overdue { get { DateTime due; string stage; return NextReport(out due, out stage) && DateTime.UtcNow > due; } }

        bool NextReport(out DateTime due, out string stage)
        {
            due = DateTime.MinValue; stage = "";
            if (!IsMajor) return false;
            if (InitialSent == DateTime.MinValue) { due = InitialDue; stage = "initial notification"; }
            else if (IntermediateSent == DateTime.MinValue && FinalSent == DateTime.MinValue) { due = IntermediateDue; stage = "intermediate report"; }
            else if (FinalSent == DateTime.MinValue) { due = FinalDue; stage = "final report"; }
            else return false;
            return true;
        }

        // The closing entry Incidents writes itself, unless the incident was reopened after it.
        Entry AutoCloseEntry
        {
            get
            {
                if (Status != "closed") return null;
                int k = Timeline.FindLastIndex(e => e.Who == Incidents.Me && e.Text.StartsWith(Incidents.AutoClosedText, StringComparison.Ordinal));
                if (k < 0 || Timeline.Skip(k + 1).Any(e => e.Text.StartsWith(Incidents.ReopenedText, StringComparison.Ordinal))) return null;
                return Timeline[k];
            }
        }

        public bool AutoClosed { get { return AutoCloseEntry != null; } }

        public string AutoCloseReason
        {
            get { var e = AutoCloseEntry; return e == null ? "" : e.Text.Substring(Incidents.AutoClosedText.Length); }
        }

        /// <summary>Firewall tampering is judged by a person, always.</summary>
        public bool NeedsReview { get { return Kind == "tamper" && Status != "closed"; } }

        public string StatusText
        {
            get { return AutoClosed ? "closed (auto)" : NeedsReview ? Status + " - needs review" : Status; }
        }
    }
}
