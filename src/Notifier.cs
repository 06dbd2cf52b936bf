using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace WinFwView {
    // Balloon notifications in the system tray, with a consent layer and flood control.
    //
    // Which kinds may appear is decided by Allowed. While Allowed is null, every kind
    // is accepted.
    //
    // Under a flood: urgent kinds always get their own balloon. Firewall changes,
    // incidents, password-attack warnings, security checks and license notices get at
    // most one balloon per 10 minutes. Ban balloons get at most one per 5 minutes.
    // Held balloons are counted and summed into one line later.
    internal static class Notifier {
        static NotifyIcon _tray;
        static Control _ui;
        static readonly List<Item> _queue = new List<Item>();
        static Timer _timer;
        static Action _click;
        static bool _showing;
        static DateTime _shownAt = DateTime.MinValue;
        static readonly Dictionary<string, DateTime> _last = new Dictionary<string, DateTime>();
        static readonly Dictionary<string, Item> _held = new Dictionary<string, Item>();
        static readonly Dictionary<string, int> _heldN = new Dictionary<string, int>();
        static NotifierForm _form;
        const int DefaultGap = 6;
        static int _gap = DefaultGap;     // seconds between two notifications coming up
        static bool _quiet = true;        // false: the settings and the throttle hold nothing back (the test)

        public static Func<string, bool> Allowed;

        public static bool Attached { get { return _tray != null && _ui != null; } }

        // The window that shows the notifications at the bottom right of the screen.
        public static NotifierForm Current { get { return _tray != null ? _form : null; } }

        // The next notifications come up this many seconds apart - until the queue is empty.
        public static void SetToastMinGap(int seconds) { _gap = Math.Max(0, seconds); }

        // Off: kinds switched off, quiet hours and the throttle hold nothing back - until the queue is empty.
        public static void SetQuiet(bool on) { _quiet = on; }

        public static void Attach(NotifyIcon tray, Control ui) {
            _tray = tray;
            _ui = ui;
            if (_form == null) _form = new NotifierForm();
            tray.BalloonTipClicked += delegate {
                var a = _click;
                _click = null;
                _showing = false;
                if (a != null) { try { _ui.BeginInvoke(a); } catch { } }
            };
            tray.BalloonTipClosed += delegate { _showing = false; };
            _timer = new Timer { Interval = 1000 };
            _timer.Tick += delegate {
                Tick();
                if (_queue.Count == 0) { _gap = DefaultGap; _quiet = true; }   // a test's burst is over
            };
            _timer.Start();
        }

        public static void Detach() {
            if (_timer != null) { _timer.Stop(); _timer.Dispose(); _timer = null; }
            _tray = null;
            _queue.Clear(); _held.Clear(); _heldN.Clear();
            if (_form != null) { _form.Dispose(); _form = null; }   // the notifications go with the program
        }

        // Urgent kinds: always shown.
        public static bool IsAlways(string kind) {
            return kind == "underattack" || kind == "service" || kind == "test" || kind == "hint";
        }

        // Minimum minutes between balloons of a kind (0 = every event may show).
        public static int ThrottleMin(string kind) {
            switch (kind) {
                case "ban":       return 5;
                case "fwchange":
                case "incident":
                case "incdue":
                case "wave":
                case "check":
                case "license":   return 10;
                default:          return 0;
            }
        }

        static string More(string kind) {
            switch (kind) {
                case "ban": return "attackers banned";
                case "fwchange": return "serious firewall changes";
                case "incident": return "new incidents";
                case "incdue": return "incident report reminders";
                case "wave": return "password attack warnings";
                case "check": return "security check warnings";
                case "license": return "license notices";
                default: return "notifications";
            }
        }

        public static bool Show(string kind, string title, string text, ToolTipIcon icon) {
            return Show(kind, title, text, icon, null);
        }

        public static bool Show(string kind, string title, string text, Action onClick) {
            return Show(kind, title, text, ToolTipIcon.Warning, onClick);
        }

        // Returns true if the notification was accepted (shown now or held), false if
        // the notifier is not attached or the user has the kind disabled.
        public static bool Show(string kind, string title, string text, ToolTipIcon icon, Action onClick) {
            var ui = _ui;
            if (ui == null || _tray == null) return false;
            if (ui.InvokeRequired) {
                var ok = !_quiet || IsAlways(kind) || Allowed == null || SafeAllowed(kind);
                if (ok) { try { ui.BeginInvoke((Action)(() => Show(kind, title, text, icon, onClick))); } catch { return false; } }
                return ok;
            }
            if (_quiet && !IsAlways(kind) && Allowed != null && !SafeAllowed(kind)) return false;
            var it = new Item { Kind = kind, Title = Clip(title, 63), Text = Clip(text, 255), Icon = icon, Click = onClick };
            int th = ThrottleMin(kind);
            if (!_quiet) { Enqueue(it); Tick(); return true; }   // the test: shown, and it does not count for the throttle
            if (th > 0 && _last.TryGetValue(kind, out var prev) && (DateTime.UtcNow - prev).TotalMinutes < th) {
                _heldN.TryGetValue(kind, out var hn);
                _heldN[kind] = hn + 1;
                _held[kind] = it;                         // keep the newest for the rollup
                return true;                              // accepted; counted, shown later
            }
            _last[kind] = DateTime.UtcNow;
            Enqueue(it);
            Tick();
            return true;
        }

        static bool SafeAllowed(string kind) {
            try { return Allowed(kind); } catch { return true; }
        }

        static string Clip(string s, int max) {
            s = (s ?? "").Trim();
            if (s.Length == 0) s = "Quametix";
            return s.Length <= max ? s : s.Substring(0, max - 3) + "...";
        }

        sealed class Item {
            public string Kind;
            public string Title;
            public string Text;
            public ToolTipIcon Icon;
            public Action Click;
        }

        static void Enqueue(Item it) {
            _queue.Add(it);
            while (_queue.Count > 6) {
                int i = _queue.FindIndex(x => !IsAlways(x.Kind));
                if (i < 0) i = 0;
                _queue.RemoveAt(i);
            }
        }

        static void Tick() {
            if (_tray == null) return;
            // 1) held (throttled) notifications become one summary each, once the throttle has passed
            foreach (var k in _held.Keys.ToList()) {
                if (!_last.TryGetValue(k, out var last)) last = DateTime.MinValue;
                if ((DateTime.UtcNow - last).TotalMinutes < ThrottleMin(k)) continue;
                var it = _held[k];
                _heldN.TryGetValue(k, out var n);
                _held.Remove(k);
                _heldN.Remove(k);
                if (Allowed != null && !IsAlways(k) && !SafeAllowed(k)) continue;      // disabled meanwhile
                if (n > 1) it = new Item { Kind = k, Title = Clip(n + " more " + More(k), 63), Text = Clip("Latest: " + it.Title + " - " + it.Text, 255), Icon = it.Icon, Click = it.Click };
                _last[k] = DateTime.UtcNow;
                Enqueue(it);
            }
            if (_queue.Count == 0) return;
            if (_form != null && !_form.HasRoom) return;
            if ((_form != null || _showing) && (DateTime.UtcNow - _shownAt).TotalSeconds < _gap) return;
            var next = _queue[0];
            _queue.RemoveAt(0);
            try {
                _shownAt = DateTime.UtcNow;
                if (_form != null) { _form.Toast(next.Title, next.Text, next.Icon, next.Click); return; }
                _click = next.Click;
                _showing = true;
                _tray.ShowBalloonTip(10000, next.Title, next.Text, next.Icon);
            } catch { _showing = false; }
        }
    }
}
