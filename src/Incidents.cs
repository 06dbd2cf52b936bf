using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace WinFwView {
  /// <summary>ICT-related incidents (DORA, EU 2022/2554), stored as individual
  /// JSON files under ProgramData\Quametix\incidents. Separate from the firewall-event
  /// journal on purpose: an incident is a classified case with its own times and
  /// report, not a log row.</summary>
  static class Incidents {

    internal const string Me = "Quametix";

    public static readonly string Folder = Path.Combine(EngineSettings.AppDir, "incidents");

    static string FileOf(string id) { return Path.Combine(Folder, id + ".json"); }

    /// <summary>Automatic recording of security-control incidents for Server
    /// licences: repeated password attacks, unauthorised firewall changes, the
    /// service stopping, Windows auditing switched off.</summary>
    public static bool On {
      // An unset setting counts as on.
      get { return EngineSettings.Int("IncidentLog", 1) == 1; }
      set { EngineSettings.Set("IncidentLog", value ? 1 : 0); }
    }

    public static event Action<Incident> Changed;
    static readonly object _lock = new object();

    public static List<Incident> All() {
      var list = new List<Incident>();
      try {
        if (Directory.Exists(Folder)) {
          foreach (string f in Directory.GetFiles(Folder, "INC-*.json")) {
            var i = Load(f);
            if (i != null) list.Add(i);
          }
        }
      } catch { }
      // Unreadable files are skipped, and an IO error part-way returns what was read so far. The
      // result is newest Detected first.
      return list.OrderByDescending(i => i.Detected).ToList();
    }

    public static Incident Get(string id) { return Load(FileOf(id)); }

    static readonly JavaScriptSerializer Js =
      new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

    // Each incident is one self-contained record, so the file is one JSON object.
    static readonly string[] Texts = { "Id", "Title", "Category", "Status", "Source",
      "Kind", "Impact", "RootCause", "Measures", "Owner" };
    static readonly string[] Flags = { "CriticalServices", "MaliciousAccess", "Clients",
      "Reputation", "Duration", "Spread", "DataLoss", "Economic", "MajorDecided", "Major" };
    static readonly string[] Times = { "Detected", "Classified", "InitialSent",
      "IntermediateSent", "FinalSent", "Closed" };

    static Incident Load(string file) {
      try {
        if (!File.Exists(file)) return null;
        var d = Js.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
        if (d == null) return null;
        string Str(string k) { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }

        var i = new Incident();
        var t = typeof(Incident);
        foreach (var k in Texts) t.GetField(k).SetValue(i, Str(k));
        // Flags are stored as the strings "True"/"False". Anything else, including a missing key,
        // reads as false.
        foreach (var k in Flags) t.GetField(k).SetValue(i, Str(k) == "True");
        foreach (var k in Times) {
          // Kept exactly as read, so a date nobody changed is written back unchanged.
          var raw = Str(k);
          i.StoredTimes[k] = raw;
          t.GetField(k).SetValue(i, ReadTime(raw));
        }
        object arr;
        if (d.TryGetValue("Timeline", out arr) && arr is object[]) {
          foreach (var o in (object[])arr) {
            var e = o as Dictionary<string, object>;
            if (e == null) continue;
            string S(string k) { object v; return e.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
            // New entries are stored as 'u' + UTC ticks; the older bare-ticks form is still readable.
            var raw = S("Time");
            string stamp;
            // A valid 'u' stamp is re-emitted in invariant form, so "u007" becomes "u7". A
            // negative value falls through to the bare-ticks branch and ends up as "0".
            if (raw.StartsWith("u") && long.TryParse(raw.Substring(1), System.Globalization.NumberStyles.Integer,
                  System.Globalization.CultureInfo.InvariantCulture, out var u) && u >= 0)
              stamp = "u" + u.ToString(System.Globalization.CultureInfo.InvariantCulture);
            else {
              long.TryParse(raw, out var s);
              // An unparseable or negative value becomes "0", which ReadTime turns into MinValue.
              // The stamp is still kept, so the entry's hash is checked against it.
              stamp = Math.Max(0, s).ToString();
            }
            i.Timeline.Add(new Incident.Entry {
              Time = ReadTime(stamp), Stamp = stamp, Who = S("Who"), Text = S("Text"), Hash = S("Hash") });
          }
        }
        return i;
      } catch { return null; }
    }

    internal static DateTime ReadTime(string raw) {
      raw = raw ?? "";
      // 'u' followed by ticks of UTC.
      if (raw.StartsWith("u")) {
        // "u0", values that don't parse and values at or above MaxValue.Ticks all read as
        // MinValue, the "never happened" marker.
        return long.TryParse(raw.Substring(1), System.Globalization.NumberStyles.Integer,
                 System.Globalization.CultureInfo.InvariantCulture, out var u) && u > 0
          && u < DateTime.MaxValue.Ticks ? new DateTime(u, DateTimeKind.Utc) : DateTime.MinValue;
      }
      // Bare ticks are a local wall-clock time.
      return long.TryParse(raw, out var t) && t > 0 && t < DateTime.MaxValue.Ticks
        ? UtcTime.WallToUtc(new DateTime(t), false) : DateTime.MinValue;
    }

    /// <summary>Round-trip stamp: 'u' followed by the UTC ticks.</summary>
    static string StampOf(DateTime t) { return "u" + UtcTime.ToUtc(t).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture); }

    static string ToJson(Incident i) {
      var d = new Dictionary<string, object>();
      var t = typeof(Incident);
      foreach (var k in Texts) d[k] = t.GetField(k).GetValue(i) ?? "";
      foreach (var k in Flags) d[k] = (bool)t.GetField(k).GetValue(i) ? "True" : "False";
      foreach (var k in Times) {
        var v = (DateTime)t.GetField(k).GetValue(i);
        // 0 marks "never happened" (an open incident has no Closed).
        if (v == DateTime.MinValue) d[k] = "0";
        // Round-trip: keep exactly what was read unless the person changed the value.
        else if (i.StoredTimes.TryGetValue(k, out var raw) && raw.Length > 0
                && ReadTime(raw) == UtcTime.ToUtc(v)) d[k] = raw;
        else d[k] = StampOf(v);
      }
      d["Timeline"] = i.Timeline.Select(e => (object)new Dictionary<string, object> {
        { "Time", e.Stamp.Length > 0 ? e.Stamp : StampOf(e.Time) }, { "Who", e.Who },
        { "Text", e.Text }, { "Hash", e.Hash } }).ToList();
      return Js.Serialize(d);
    }

    public static void Save(Incident i) {
      lock (_lock) {
        Directory.CreateDirectory(Folder);
        string path = FileOf(i.Id), tmp = path + ".tmp";
        File.WriteAllText(tmp, ToJson(i), Encoding.UTF8);
        // File.Replace needs an existing target and File.Move fails if one exists, hence the two
        // paths. Both swap in the fully written .tmp file.
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);              // atomic – a viewer never reads a half-written file
        // Runs inside the lock, after the file is in place, so the forwarded id always refers to a
        // complete file.
        IncidentForward.Enqueue(i.Id);
      }
    }

    /// <summary>Next number after the highest existing one for this year – INC-2026-0001
    /// becomes INC-2026-0002. Scan, not a saved counter: the folder is the truth.</summary>
    static string NewId() {
      // The year is the local calendar year, while Detected is stored in UTC.
      int year = DateTime.Now.Year, n = 0;
      try {
        if (Directory.Exists(Folder)) {
          foreach (string f in Directory.GetFiles(Folder, "INC-" + year + "-*.json")) {
            // Skips the 9 characters of "INC-" plus a four-digit year plus "-". For example,
            // "INC-2026-0007" leaves "0007", which parses to 7. A suffix that doesn't parse is
            // ignored.
            string num = Path.GetFileNameWithoutExtension(f).Substring(9);
            if (int.TryParse(num, out int k) && k > n) n = k;
          }
        }
      } catch { }
      // The number is padded to four digits. Past 9999 it simply gets longer, and the scan still
      // parses it.
      return "INC-" + year + "-" + (n + 1).ToString("0000");
    }

    /// <summary>Appends an entry to the timeline, chained to the hash of the previous one.</summary>
    public static void Add(Incident i, string who, string text) {
      string prev = i.Timeline.Count > 0 ? i.Timeline[i.Timeline.Count - 1].Hash : "";
      var now = DateTime.UtcNow;
      var e = new Incident.Entry { Time = now, Stamp = StampOf(now), Who = who ?? "", Text = text ?? "" };
      e.Hash = HashOf(prev, e);
      i.Timeline.Add(e);
    }

    static string HashOf(string prev, Incident.Entry e) {
      using (var sha = SHA256.Create()) {
        // The stored Stamp is hashed, not the parsed time, so a reloaded entry hashes the same
        // text it was written with. Who and Text are taken as stored, and prev ties each entry to
        // the one before it.
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(
          prev + "|" + (e.Stamp.Length > 0 ? e.Stamp : StampOf(e.Time)) + "|" + e.Who + "|" + e.Text));
        // Only the first 16 hex characters (64 bits) of the SHA-256 are kept, in lower case.
        // Verify recomputes the same truncation, so both places must change together.
        return BitConverter.ToString(bytes).Replace("-", "").Substring(0, 16).ToLowerInvariant();
      }
    }

    /// <summary>Null when the hash chain holds, otherwise which entry was changed.</summary>
    public static string Verify(Incident i) {
      string prev = "";
      for (int n = 0; n < i.Timeline.Count; n++) {
        var e = i.Timeline[n];
        if (HashOf(prev, e) != e.Hash)
          return "entry " + (n + 1) + " (" + UtcTime.ToLocal(e.Time).ToString("yyyy-MM-dd HH:mm") + ") was changed after it was written";
        prev = e.Hash;
      }
      return null;
    }

    public static Incident Create(string kind, string category, string title,
                                  string source, string who, string first) {
      lock (_lock) {
        var i = new Incident {
          Id = NewId(), Kind = kind ?? "", Category = category ?? "", Title = title ?? "",
          Source = source ?? "", Detected = DateTime.UtcNow,
          // A time not reached yet is DateTime.MinValue.
          Classified = DateTime.MinValue, InitialSent = DateTime.MinValue,
          IntermediateSent = DateTime.MinValue, FinalSent = DateTime.MinValue, Closed = DateTime.MinValue };
        // The opening entry is added before the first Save, so the file never exists with an empty
        // chain.
        Add(i, who, "Incident opened" + (string.IsNullOrEmpty(first) ? "" : ": " + first));
        Save(i);
        EventStore.Add("incident", null, 0, null, who, i.Id + " " + i.Title, i.Category, false);
        // The delegate is copied once so an unsubscribe between check and call can't null it. A
        // throwing handler can't undo the save already done.
        var ch = Changed;
        if (ch != null) { try { ch(i); } catch { } }
        return i;
      }
    }

    /// <summary>Automatic chronology - what the system saw, not something a person typed.</summary>
    public static void Note(string alertKey, string text) {
      try {
        string[] a;
        if (!Auto.TryGetValue(alertKey ?? "", out a) || !On || !License.Has("server")) return;
        // Ending entries never *open* anything – clearing Under Attack mode is not an incident of its own.
        if (alertKey == "underattack" && text.StartsWith("Under Attack mode OFF")) { Append(a[0], text, false); return; }
        // Service notes other than a stop or a "restarted after" are dropped without a record.
        if (alertKey == "service" && text.IndexOf("restarted after", StringComparison.OrdinalIgnoreCase) < 0
            && text.IndexOf("stopped", StringComparison.OrdinalIgnoreCase) < 0) return;
        // Returns true when the line joined an open incident of the same kind touched within the
        // last 24 h. Otherwise a new incident is opened.
        if (Append(a[0], text, true)) return;      // repeats join the open one
        Create(a[0], a[1], a[2], "Quametix on " + Environment.MachineName, Me, text);
      } catch { }
    }

    static bool Append(string kind, string text, bool onlyRecent) {
      lock (_lock) {
        // All() is newest first, so the most recently detected matching incident gets the line.
        // Any status other than "closed" counts as open here.
        var i = All().FirstOrDefault(x => x.Kind == kind && x.Status != "closed"
          // a storm already written up gets a new incident rather than another line
          && (!onlyRecent || (DateTime.UtcNow - LastTime(x)).TotalHours < 24));
        if (i == null) return false;
        Add(i, Me, onlyRecent ? "Repeated: " + text : text);
        Save(i);
        var ch = Changed;
        if (ch != null) { try { ch(i); } catch { } }
        return true;
      }
    }

    internal static DateTime LastTime(Incident i) {
      return i.Timeline.Count > 0 ? i.Timeline[i.Timeline.Count - 1].Time : i.Detected;
    }

    // ---- Automatic closing -------------------------------------------------------------
    // Once the control has been back for the quiet time, a closing entry is appended on the
    // same hash chain; entries already written are never changed, and "Verify" still holds.

    public static bool AutoCloseOn {
      get { return EngineSettings.Int("IncidentAutoClose", 1) == 1; }
      set { EngineSettings.Set("IncidentAutoClose", value ? 1 : 0); }
    }

    // min 24 h of quiet after the control is back: a flap and "on again" seconds later
    // is an investigation, not a record to close.
    internal const int QuietHours = 24;
    internal const string AutoClosedText = "Closed automatically: ";
    static readonly Dictionary<string, string[]> Auto = new Dictionary<string, string[]> {
      { "underattack", new[] { "attack",   "Cyber attack",           "Password attack from many addresses (Under Attack mode)" } },
      { "tamper",      new[] { "tamper",   "Unauthorised change",    "Firewall changed outside Quametix" } },
      { "service",     new[] { "service",  "Security control unavailable", "Quametix protection service stopped unexpectedly" } },
      { "audit",       new[] { "audit",    "Security logging interrupted", "Security log full / auditing switched off" } } };
    // A tamper case is reviewed by a person, always – it is a change someone else made.
    static readonly string[] AutoKinds = { "attack", "tamper", "service", "audit" };

    static System.Threading.Timer _closeTimer;
    static int _closeBusy;
    static Action<string> _closeLog = s => { };

    public static void StartAutoClose(Action<string> log) {
      _closeLog = log ?? (s => { });
      // Only the first call creates the timer: first pass after 2 minutes, then every 10 minutes.
      // Later calls only swap the log callback.
      if (_closeTimer == null)
        _closeTimer = new System.Threading.Timer(_ => AutoCloseTick(),
          null, 120 * 1000, 600 * 1000);                 // shortly after the service's start, then every 10 min
    }

    /// <summary>The condition read on its own, so a test can hand in a different one -
    /// reading the real machine would make the test depend on what this PC is doing.</summary>
    internal sealed class CloseState {
      public DateTime Now;
      public bool ServiceRunning;
      public bool? AuditOn;
      public bool AttackActive;
      public DateTime AttackOffSince;          // first seen off by a running service; lower limit
    }

    static DateTime _attackOffSeen = DateTime.MinValue;

    /// <summary>Since when Under Attack mode is known to be off: the stored end time if it
    /// is earlier than the first time this checker saw the mode off, otherwise that first
    /// observation - it can under-count the quiet time, never over-count it.</summary>
    static void ObserveAttackFlag(CloseState s) {
      try {
        s.AttackActive = UnderAttack.Active;
        if (s.AttackActive) { _attackOffSeen = DateTime.MinValue; return; }
        // The first sighting persists across ticks and is reset only when the mode is seen on
        // again. After a service restart it starts over, so the quiet time can only grow from
        // here.
        if (_attackOffSeen == DateTime.MinValue) _attackOffSeen = s.Now;
        var off = ReadTime(EngineSettings.Text("UnderAttackUntil", "0"));
        // Takes the earlier of the stored end time and this checker's first sighting of the mode
        // off, but only a stored time that lies in the past. A future or unreadable value falls
        // back to the sighting.
        s.AttackOffSince = off > DateTime.MinValue && off <= s.Now && off < _attackOffSeen ? off : _attackOffSeen;
      } catch { s.AttackActive = true; }                 // cannot tell – never close on it
    }

    internal static CloseState CurrentState() {
      var s = new CloseState { Now = DateTime.UtcNow };
      try { var c = EngineIpc.ServiceStatus();
            s.ServiceRunning = c == ServiceControllerStatus.Running; } catch { }
      try { var missing = FirewallLog.AuditMissing();
            FirewallLog.SecurityLogStatus(out var halted);
            // AuditOn is null when AuditMissing returns null. It is true only with nothing missing
            // and the Security log not halted.
            s.AuditOn = missing == null ? (bool?)null : (missing.Count == 0 && !halted); }
      catch { s.AuditOn = null; }                          // cannot tell – never close on a guess
      ObserveAttackFlag(s);
      return s;
    }

    static void AutoCloseTick() {
      // The timer can fire again while a slow pass is still running. The flag drops the
      // overlapping call instead of queueing it.
      if (Interlocked.Exchange(ref _closeBusy, 1) == 1) return;       // never two passes at once
      try {
        if (!AutoCloseOn) return;
        // Only the exact status "open" is considered, and only kinds this class opens itself.
        var open = All().Where(i => i.Status == "open" && AutoKinds.Contains(i.Kind)).ToList();
        if (open.Count == 0) return;
        var st = CurrentState();
        foreach (var i in open) {
          string reason, cause;
          if (!Decide(i, st, out reason, out cause)) continue;
          if (CloseAuto(i.Id, i.Timeline.Count, reason, cause))
            _closeLog("incident " + i.Id + " closed automatically: " + reason);
        }
      } catch (Exception ex) { _closeLog("incident auto-close: " + ex.Message); }
      finally { Interlocked.Exchange(ref _closeBusy, 0); }
    }

    static string Local(DateTime utc) { return UtcTime.ToLocal(utc).ToString("yyyy-MM-dd HH:mm"); }

    /// <summary>False with the reason why the incident stays open.</summary>
    internal static bool Decide(Incident i, CloseState s, out string reason, out string cause) {
      cause = "";
      if (i.Status != "open") { reason = "status is '" + i.Status + "'"; return false; }
      if (!AutoKinds.Contains(i.Kind)) { reason = "not opened automatically by Quametix (kind '" + i.Kind + "')"; return false; }
      if (i.Kind == "tamper") { reason = "needs review - an unauthorised firewall change is never closed automatically"; return false; }
      if (i.IsMajor) { reason = "major incident - closed only by a person"; return false; }
      // Anyone who answered for the case, classified it or wrote a single entry themselves closes it.
      var human = i.Timeline.FirstOrDefault(e => e.Who != Me);
      if (human != null) { reason = "a person has worked on it (entry by " + human.Who + " " + Local(human.Time) + ")"; return false; }
      if (i.Owner.Length > 0 || i.RootCause.Length > 0 || i.Measures.Length > 0 || i.Impact.Length > 0) {
        reason = "a person has filled in responsible / impact / root cause / measures"; return false; }
      if (i.Classified != DateTime.MinValue) { reason = "classified by a person " + Local(i.Classified); return false; }
      var last = LastTime(i);
      var quiet = s.Now - last;
      if (quiet.TotalHours < QuietHours) {
        // The clamp covers a clock set back behind the last entry, which would otherwise show
        // negative hours.
        reason = "last entry " + Local(last) + " - quiet for " + Math.Max(0, (int)quiet.TotalHours) +
                 " h, needs " + QuietHours + " h";
        return false;
      }
      string stamp = " since " + Local(last) + " (" + (int)quiet.TotalHours + " h)";
      switch (i.Kind) {
        case "service":
          if (!s.ServiceRunning) { reason = "the protection service is not running now"; return false; }
          reason = "the protection service has run without interruption" + stamp;
          cause = "Automatic: protection service stopped, running again";
          return true;
        case "audit":
          if (s.AuditOn == null) { reason = "the audit settings cannot be read now"; return false; }
          if (!s.AuditOn.Value) { reason = "security auditing is still off (or the Security log is halted)"; return false; }
          reason = "security auditing is on again and was not interrupted again" + stamp;
          cause = "Automatic: security logging interrupted, on again";
          return true;
        case "attack": {
          if (s.AttackActive) { reason = "Under Attack mode is on now"; return false; }
          int lastOff = i.Timeline.FindLastIndex(e => e.Text.IndexOf("Under Attack mode OFF", StringComparison.Ordinal) >= 0);
          int lastOn  = i.Timeline.FindLastIndex(e => e.Text.IndexOf("UNDER ATTACK mode ON", StringComparison.Ordinal) >= 0);
          // An OFF entry counts only if it comes after the last ON entry. An ON written after the
          // last OFF means the attack resumed.
          var offEntry = lastOff >= 0 && lastOff > lastOn ? i.Timeline[lastOff] : null;
          // No OFF entry is not always a failure: when the mode ended while the service was
          // not watching, the machine's own state is all there is, so 24 h off suffices
          // exactly as the 24 h quiet time does elsewhere.
          if (offEntry == null && (s.AttackOffSince == DateTime.MinValue || (s.Now - s.AttackOffSince).TotalHours < QuietHours)) {
            reason = "no 'Under Attack mode OFF' entry after the last 'ON' and the mode is known to be off only since " +
                     (s.AttackOffSince > DateTime.MinValue ? Local(s.AttackOffSince) : "-") + " (needs " + QuietHours + " h)";
            return false; }
          reason = "Under Attack mode ended " + (offEntry != null ? Local(offEntry.Time) : "(off for at least " + QuietHours + " h)") + " and no new attack entry" + stamp;
          cause = "Automatic: password attack, Under Attack mode ended";
          return true;
        }
        default: reason = "unknown kind"; return false;
      }
    }

    /// <summary>Re-read first and close only what is still open *and* still untouched –
    /// a person who worked on it between the read above and this write must win.</summary>
    static bool CloseAuto(string id, int entries, string reason, string cause) {
      lock (_lock) {
        var i = Get(id);
        // Another pass or a person may have added an entry since Decide looked. A different entry
        // count means the case was touched, so it stays open.
        if (i == null || i.Status != "open" || i.Timeline.Count != entries) return false;
        Add(i, Me, AutoClosedText + reason);
        i.Status = "closed";
        i.Closed = DateTime.UtcNow;
        // Text a person typed as root cause is never overwritten by the automatic cause.
        if (i.RootCause.Length == 0) i.RootCause = cause;
        Save(i);
        EventStore.Add("incident", null, 0, null, Me, i.Id + " closed automatically: " + reason, i.Category, false, mine: false);
        var ch = Changed;
        if (ch != null) { try { ch(i); } catch { } }
        return true;
      }
    }

    internal const string ReopenedText = "Reopened";

    /// <summary>Opens a closed incident again; the reason stays in the chain.</summary>
    public static void Reopen(Incident i, string who) {
      lock (_lock) {
        // Reloads from disk so entries saved since this copy was read aren't lost. It falls back
        // to the passed copy if the file can't be read.
        i = Get(i.Id) ?? i;                       // entries written meanwhile stay
        Add(i, who, ReopenedText + (i.AutoClosed ? " (was closed automatically: " + i.AutoCloseReason + ")" : ""));
        i.Status = "open";
        i.Closed = DateTime.MinValue;
        Save(i);
        var ch = Changed;
        if (ch != null) { try { ch(i); } catch { } }
      }
    }

    /// <summary>One line per file with the decision that would be taken; nothing is changed.</summary>
    internal static List<string> DryRun(string folder, CloseState s) {
      var log = new List<string>();
      // Ordinal file order gives the same output on every machine and culture.
      foreach (var file in Directory.GetFiles(folder, "INC-*.json").OrderBy(x => x, StringComparer.Ordinal)) {
        var i = Load(file);
        if (i == null) { log.Add(Path.GetFileName(file) + ": unreadable"); continue; }
        string reason, cause;
        bool close = Decide(i, s, out reason, out cause);
        log.Add(i.Id + " (" + i.Kind + ", " + i.StatusText + ", " + Local(i.Detected) + " \"" + i.Title + "\"): "
                + (close ? "WOULD CLOSE: " + reason + " | root cause: " + cause : i.Status != "open" ? "not considered: " + reason : "stays open: " + reason));
      }
      return log;
    }

    /// <summary>Register table: one row per incident (detected, classification, reports sent, closed).</summary>
    public static string RegisterCsv() {
      var csv = new Csv().Row("Id", "Detected", "Title", "Category", "Status", "Major", "Classified",
        "Initial sent", "Intermediate sent", "Final sent", "Closed",
        "Responsible", "Root cause", "Measures");
      Func<DateTime, object> F = d => {
        // Times never reached are passed as null.
        if (d <= DateTime.MinValue) return null;
        // Truncates to whole seconds, so 12:34:56.789 becomes 12:34:56.
        var l = UtcTime.ToLocal(d); return new DateTime(l.Ticks - l.Ticks % TimeSpan.TicksPerSecond);
      };
      foreach (var i in All().OrderBy(x => x.Detected))
        csv.Row(i.Id, F(i.Detected), i.Title, i.Category, i.StatusText, i.IsMajor ? "yes" : "no",
          F(i.Classified), F(i.InitialSent), F(i.IntermediateSent),
          F(i.FinalSent), F(i.Closed), i.Owner, i.RootCause, i.Measures);
      return csv.ToString();
    }

    /// <summary>Printable incident report – the record under DORA Art. 17/19. Plain table
    /// HTML like the other Pro reports; print or save as PDF via the browser.</summary>
    public static string ReportHtml(IList<Incident> list) {
      // The list must hold at least one incident, because list[0] is read below.
      if (list.Count == 1) return ReportHtml(list[0]);
      // Several incidents, one document: the report for an inspection above all.
      list = list.OrderBy(x => x.Detected).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();
      string head = ReportHtml(list[0]);                   // the header of a single incident's report
      int i0 = head.IndexOf("<body>", StringComparison.Ordinal);
      // 6 is the length of "<body>", so the copy keeps everything up to and including that tag.
      var sb = new StringBuilder(head.Substring(0, i0 + 6));
      sb.Append("<p class='muted'>" + list.Count + " incidents - computer " + WebUtility.HtmlEncode(System.Environment.MachineName)
        + " - created " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "</p>");
      for (int k = 0; k < list.Count; k++) {
        var one = ReportHtml(list[k]);
        // Takes only what lies between the body tags, so each incident adds its sections without a
        // second header.
        int a = one.IndexOf("<body>", StringComparison.Ordinal) + 6, b = one.LastIndexOf("</body>", StringComparison.Ordinal);
        if (k > 0) sb.Append("<div style='page-break-before:always;border-top:3px solid #ccd;margin-top:40px;padding-top:10px'></div>");
        sb.Append(one.Substring(a, b - a));
      }
      return sb.Append("</body></html>").ToString();
    }

    public static string ReportHtml(Incident i) {
      Func<string, string> H = s => WebUtility.HtmlEncode(s ?? "").Replace("\n", "<br>");
      Func<DateTime, string> D = d => d > DateTime.MinValue ? UtcTime.ToLocal(d).ToString("yyyy-MM-dd HH:mm") : "-";
      Func<bool, string> YN = b => b ? "yes" : "no";
      string err = Verify(i);                              // nobody can edit a written entry – show that it holds
      var sb = new StringBuilder();
      sb.Append("<!doctype html><html><head><meta charset='utf-8'><title>" + H(i.Id)
        + " - ICT incident report</title><style>body{font-family:Segoe UI,Arial,sans-serif;max-width:900px;margin:30px auto;color:#1b2430}"
        + "h1{font-size:22px}h2{font-size:16px;border-bottom:1px solid #ccd;padding-bottom:4px;margin-top:26px}"
        + "table{border-collapse:collapse;width:100%}td,th{border:1px solid #ccd;padding:6px 8px;text-align:left;vertical-align:top;font-size:13px}"
        + "th{background:#eef2f8;width:34%}.muted{color:#667;font-size:12px}</style></head><body>");
      sb.Append("<h1>ICT-related incident report &ndash; " + H(i.Id) + "</h1>"
        + "<p class='muted'>Record under Regulation (EU) 2022/2554 (DORA), Art. 17. Prepared with Quametix on " + H(Environment.MachineName) + ", " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")
        + ". For the notification to the competent authority use its official template; this report holds the information for it.</p>");
      sb.Append("<h2>1. Incident</h2><table>");
      foreach (var r in new[] { new[] { "Title", i.Title },
        new[] { "Category", i.Category }, new[] { "Detected", D(i.Detected) }, new[] { "Source", i.Source }, new[] { "Status", i.StatusText }, new[] { "Responsible", i.Owner } })
        sb.Append("<tr><th>" + r[0] + "</th><td>" + H(r[1]) + "</td></tr>");
      sb.Append("</table><h2>2. Classification (DORA criteria)</h2><table>");
      foreach (var r in new[] { new[] { "Critical or important functions / services affected", YN(i.CriticalServices) },
        new[] { "Malicious unauthorised access that may lead to data losses", YN(i.MaliciousAccess) },
        new[] { "Clients, financial counterparts or transactions affected (above threshold)", YN(i.Clients) },
        new[] { "Reputational impact", YN(i.Reputation) },
        new[] { "Duration / service downtime above threshold", YN(i.Duration) },
        new[] { "Geographical spread (two or more Member States)", YN(i.Spread) },
        new[] { "Data losses (availability, authenticity, integrity, confidentiality)", YN(i.DataLoss) },
        new[] { "Economic impact above threshold", YN(i.Economic) },
        new[] { "Classified", D(i.Classified) },
        // What the criteria add up to, and whether a person decided it.
        new[] { "Major incident", (i.IsMajor ? "YES" : "no") + (i.MajorDecided ? " (decided)" : " (suggested by the criteria)") } })
        sb.Append("<tr><th>" + r[0] + "</th><td>" + H(r[1]) + "</td></tr>");
      sb.Append("</table><h2>3. Reporting</h2><table>");
      // A due date is shown only for a major incident whose report hasn't been sent yet.
      foreach (var r in new[] { new[] { "Initial notification", D(i.InitialSent) + (i.IsMajor && i.InitialSent == DateTime.MinValue ? " (due " + D(i.InitialDue) + ")" : "") },
        new[] { "Intermediate report", D(i.IntermediateSent) + (i.IsMajor && i.IntermediateSent == DateTime.MinValue ? " (due " + D(i.IntermediateDue) + ")" : "") },
        new[] { "Final report", D(i.FinalSent) + (i.IsMajor && i.FinalSent == DateTime.MinValue ? " (due " + UtcTime.ToLocal(i.FinalDue).ToString("yyyy-MM-dd") + ")" : "") } })
        sb.Append("<tr><th>" + r[0] + "</th><td>" + H(r[1]) + "</td></tr>");
      sb.Append("</table><h2>4. Impact, root cause, measures</h2><table><tr><th>Impact</th><td>" + H(i.Impact)
        + "</td></tr><tr><th>Root cause</th><td>" + H(i.RootCause)
        + "</td></tr><tr><th>Measures taken / planned</th><td>" + H(i.Measures) + "</td></tr><tr><th>Closed</th><td>" + D(i.Closed) + "</td></tr></table>");
      sb.Append("<h2>5. Timeline</h2><table><tr><th style='width:18%'>Time</th><th style='width:14%'>By</th><th>Entry</th><th style='width:16%'>Hash</th></tr>");
      foreach (var e in i.Timeline)
        sb.Append("<tr><td>" + UtcTime.ToLocal(e.Time).ToString("yyyy-MM-dd HH:mm:ss") + "</td><td>" + H(e.Who) + "</td><td>" + H(e.Text)
          + "</td><td style='font-family:Consolas,monospace'>" + H(e.Hash) + "</td></tr>");
      sb.Append("</table><p class='muted'>Timeline integrity: " + (err == null
        ? "intact (hash chain verified)" : "CHANGED - " + H(err)) + "</p></body></html>");
      return sb.ToString();
    }
  }
}
