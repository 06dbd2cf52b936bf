/*
 * Watches Windows event logs, plain-text server logs and web access logs for failed logins and
 * hostile requests, counts them per address in a sliding window, and asks BanStore to ban an
 * address once its count reaches a limit. Start seeds each event-log Source from its newest record
 * and enables a watcher, then a ten-second timer polls every Source, every FileTail, the VPN
 * reject list, the web logs and the FTP logs. Event records go through Handle to a per-log Parser
 * whose hit callback feeds Count; text lines go through FileTail to ParseHMail, VncFailIp,
 * OnFtpLine or OnWebLine, which feed Count or CountWeb. Both counters share _lock over their
 * failure lists and the _recent list of at most 2000 entries, and raise Failed for each failure
 * they record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using Microsoft.Win32;

namespace WinFwView
{
	public sealed class LoginGuard
	{
		/// <summary>
		/// May be null, as in SelfTest; every use checks for null before calling it.
		/// </summary>
		private readonly BanStore _bans;
		/// <summary>
		/// When false, an address that reaches the limit is reported as needing an administrator
		/// and is not banned.
		/// </summary>
		private readonly bool _canBan;
		private readonly Action<string> _log;

		public LoginGuard(BanStore bans, bool canBan, Action<string> log)
		{
			_bans = bans;
			_canBan = canBan;
			// A null log becomes a do-nothing delegate, so every _log call below can run
			// unconditionally.
			_log = log ?? delegate { };
		}

		#region State

		/// <summary>
		/// Keyed by "dir:" or "file:" plus the log path, so the same path seen as a folder and as a
		/// file gives two entries.
		/// </summary>
		private readonly Dictionary<string, FileTail> _ftp = new Dictionary<string, FileTail>(
			StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// A one-element array so the line callback closure and FtpStatus share one counter that
		/// Interlocked.Increment can update.
		/// </summary>
		private readonly Dictionary<string, long[]> _ftpCount = new Dictionary<string, long[]>(
			StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// MinValue makes the first PollFtp call run detection at once.
		/// </summary>
		private DateTime _ftpScan = DateTime.MinValue;
		/// <summary>
		/// Guards _fails, _webFails, _recent and _vpnEventHit; _vpnLogons has its own lock.
		/// </summary>
		private readonly object _lock = new object();
		/// <summary>
		/// Keyed by NetProfile.AttackKey, each list holds the UTC times of failures still inside
		/// the login window.
		/// </summary>
		private readonly Dictionary<string, List<DateTime>> _fails = new Dictionary<string, List<DateTime>>(
			StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Oldest first; trimmed from the front to 2000 entries.
		/// </summary>
		private readonly List<LoginFailure> _recent = new List<LoginFailure>();
		/// <summary>
		/// Filled by Add during Start and walked by the timer on each tick.
		/// </summary>
		private readonly List<Source> _sources = new List<Source>();
		private List<FileTail> _files = new List<FileTail>();
		private readonly object _vpnLock = new object();
		/// <summary>
		/// Account name to the calling address and local time of its last VPN logon record (6272),
		/// read by VpnLogonOf.
		/// </summary>
		private readonly Dictionary<string, KeyValuePair<string, DateTime>> _vpnLogons =
			new Dictionary<string, KeyValuePair<string, DateTime>>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Address to local time of the last VPN failure counted from an event; PollVpnRejects
		/// skips a reject within 15 seconds of it.
		/// </summary>
		private readonly Dictionary<string, DateTime> _vpnEventHit = new Dictionary<string, DateTime>(
			StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, FileTail> _web = new Dictionary<string, FileTail>(
			StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Same shape as _fails, but pruned by WebWindowMin minutes rather than hours.
		/// </summary>
		private readonly Dictionary<string, List<DateTime>> _webFails = new Dictionary<string, List<DateTime>>(
			StringComparer.OrdinalIgnoreCase);
		private DateTime _webScan = DateTime.MinValue;
		/// <summary>
		/// Kept across rescans under the same keys as _web, so a parser keeps its #Fields header
		/// and its Parsed count.
		/// </summary>
		private readonly Dictionary<string, WebParser> _webParsers = new Dictionary<string, WebParser>(
			StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// The WebLogs setting text used for the last scan; any change forces an immediate rescan.
		/// </summary>
		private string _webSetting;
		/// <summary>
		/// Time of the newest VPN reject processed; Start sets it to now so rejects already on
		/// record are not counted.
		/// </summary>
		private DateTime _rejectsFrom;
		private Timer _poll;

		/// <summary>
		/// Raised outside any lock; an exception from a handler is swallowed so it cannot stop
		/// counting.
		/// </summary>
		public event Action<LoginFailure> Failed;

		public List<LoginFailure> Recent
		{
			get
			{
				lock (_lock)
				{
					// Returns a copy taken under the lock, so a caller can enumerate while the
					// counters keep appending.
					return _recent.ToList();
				}
			}
		}

		#endregion

		#region FTP failed logins

		/// <summary>Newest <c>*.log</c> under a log folder. IIS rolls the log per day and FileZilla per size, and
		/// the product has to catch the log while it is still growing. Cached for a minute - this runs on every poll.</summary>
		private static readonly Dictionary<string, KeyValuePair<DateTime, string>> _newest =
			new Dictionary<string, KeyValuePair<DateTime, string>>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Looks the name up as given and, if that misses and an '@' follows at least one
		/// character, by the part before it: "bob@corp" finds an entry stored under "bob". Empty or
		/// null names return false with ip null and when at MinValue.
		/// </summary>
		public bool VpnLogonOf(string user, out string ip, out DateTime when)
		{
			ip = null;
			when = DateTime.MinValue;
			if (String.IsNullOrEmpty(user)) return false;
			KeyValuePair<string, DateTime> hit;
			lock (_vpnLock)
			{
				if (_vpnLogons.TryGetValue(user, out hit) ||
					(user.IndexOf('@') > 0 && _vpnLogons.TryGetValue(user.Substring(0, user.IndexOf('@')), out hit)))
				{
					ip = hit.Key;
					when = hit.Value;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// One row per watched FTP log: path, non-empty lines read, lines the parser recognised,
		/// and "u" plus the UTC ticks of the last line. The prefix up to the first ':' is cut off,
		/// so "dir:C:\logs" gives "C:\logs"; a log never read shows "u0".
		/// </summary>
		IEnumerable<string> FtpStatus()
		{
			var rows = new List<string>();
			lock (_ftp)
				foreach (var kv in _ftp)
				{
					long[] c;
					// A missing counter leaves c null and shows as 0.
					_ftpCount.TryGetValue(kv.Key, out c);
					rows.Add(kv.Key.Substring(kv.Key.IndexOf(':') + 1) + "|" + kv.Value.Lines + "|" +
						(c != null ? c[0] : 0) + "|" + "u" + kv.Value.LastLine.Ticks);
				}
			return rows;
		}

		/// <summary>
		/// Without the "server" license every FTP tail is dropped. Otherwise detection runs at most
		/// every two minutes, removing logs no longer found and adding new ones, and then each
		/// remaining tail reads what was appended since the last poll.
		/// </summary>
		void PollFtp()
		{
			if (!License.Has("server"))
			{
				lock (_ftp) _ftp.Clear();
				return;
			}
			if ((DateTime.UtcNow - _ftpScan).TotalMinutes >= 2)
			{
				_ftpScan = DateTime.UtcNow;
				try
				{
					var found = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
					foreach (var s in FtpServers.Detect())
						foreach (var log in s.Logs)
							// A file reads the same way - there are FTP servers that do not roll their log per day.
							found[(Directory.Exists(log) ? "dir:" : "file:") + log] =
								new KeyValuePair<string, string>(log, s.Kind);
					lock (_ftp)
					{
						foreach (var k in _ftp.Keys.Where(k => !found.ContainsKey(k)).ToList()) _ftp.Remove(k);
						foreach (var kv in found)
						{
							// Tails already watched are kept, so their read position and parser
							// header survive the rescan.
							if (_ftp.ContainsKey(kv.Key)) continue;
							var path = kv.Value.Key;
							var kind = kv.Value.Value;
							var key = kv.Key;
							// Each new log gets its own counter and its own FtpParser, since a
							// #Fields header belongs to one log.
							var cnt = new long[1];
							_ftpCount[key] = cnt;
							var state = new FtpParser(kind);
							// The path function runs on every Read, so a folder follows whichever
							// *.log was written last.
							var tail = new FileTail("FTP log " + path,
								() => Directory.Exists(path) ? NewestLog(path) : path,
								line => { if (OnFtpLine(state, line)) Interlocked.Increment(ref cnt[0]); });
							_ftp[key] = tail;
							// This first Read only positions the tail at the current end of the
							// file, so earlier lines are not counted.
							tail.Read();
							_log("FTP protection: watching " + kind + " log " + path);
						}
					}
				}
				catch { }
			}
			List<FileTail> tails;
			// The tails are copied under the lock and read outside it, so file reads do not hold
			// _ftp.
			lock (_ftp) tails = _ftp.Values.ToList();
			foreach (var tail in tails) tail.Read();
		}

		/// <summary>
		/// Returns true for a counted failure, and otherwise whether ParseFtp recognised the line's
		/// format.
		/// </summary>
		bool OnFtpLine(FtpParser p, string line)
		{
			string ip, user;
			bool understood;
			if (!ParseFtp(p, line, out ip, out user, out understood)) return understood;
			Count(ip, user, "FTP (" + p.Kind + ")");
			return true;
		}

		/// <summary>IIS (<c>#Fields: ... cs-username c-ip ... sc-status</c>), FileZilla Server 0.9 or
		/// FileZilla Server 1.x (<c>Response: 530</c>). On an IIS log only the PASS line with a 530 is a known
		/// password failure.</summary>
		internal sealed class FtpParser
		{
			/// <summary>
			/// Shown in the service name, e.g. "FTP (IIS FTP)".
			/// </summary>
			public readonly string Kind;
			/// <summary>
			/// Column names from the latest "#Fields:" header; once set, every later line of this
			/// parser is read as columns and the regex formats are not tried.
			/// </summary>
			public string[] Fields;
			public FtpParser(string kind) { Kind = kind; }
		}

		/// <summary>
		/// Returns true only for a 530 reply with an address, setting ip and user. understood is
		/// set for header lines, for lines with the header's column count, and for lines matching
		/// Fz09 or Fz1, so a caller can tell a recognised non-failure from an unknown line.
		/// </summary>
		internal static bool ParseFtp(FtpParser p, string line, out string ip, out string user, out bool understood)
		{
			ip = user = null;
			understood = false;
			if (string.IsNullOrEmpty(line)) return false;
			if (line[0] == '#')
			{
				if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
					p.Fields = line.Substring(8).Trim().Split(' ');
				understood = true;
				return false;
			}
			if (p.Fields != null)
			{
				var v = line.Split(' ');
				// A line whose column count differs from the header is neither a hit nor
				// understood.
				if (v.Length != p.Fields.Length) return false;
				understood = true;
				// A missing column or a "-" value reads as "", so a line without c-ip understood
				// but returns false.
				Func<string, string> f = n => { var i = Array.IndexOf(p.Fields, n); return i >= 0 && v[i] != "-" ? v[i] : ""; };
				// Only a PASS command answered with status 530 counts; in the self-test header of
				// 13 columns, "PASS" and "530" sit in cs-method and sc-status.
				if (!f("cs-method").Equals("PASS", StringComparison.OrdinalIgnoreCase)) return false;
				if (f("sc-status") != "530") return false;
				ip = f("c-ip");
				user = f("cs-username");
				return ip.Length > 0;
			}
			var m = Fz09.Match(line);
			if (m.Success)
			{
				understood = true;
				if (m.Groups["code"].Value != "530") return false;
				ip = m.Groups["ip"].Value;
				var u = m.Groups["u"].Value.Trim();
				// The "(not logged in)" placeholder becomes an empty user.
				user = u == "(not logged in)" ? "" : u;
				return true;
			}
			m = Fz1.Match(line);
			if (m.Success)
			{
				understood = true;
				// A Command line also matches Fz1 but leaves code empty, so it is understood and
				// not counted.
				if (m.Groups["code"].Value != "530") return false;
				ip = m.Groups["ip"].Value;
				// The user group is optional, so a session line with only an address gives an
				// empty user.
				user = m.Groups["u"].Success ? m.Groups["u"].Value.Trim() : "";
				return true;
			}
			return false;
		}

		/// <summary>
		/// FileZilla Server 0.9: <c>(000002)16.05.2025 14:45:22 - (not logged in) (203.0.113.10)&gt; 530 Login or password incorrect!</c>,
		/// also with the US <c>MM/dd/yyyy hh:mm:ss AM</c> date.
		/// FileZilla Server 1.x: <c>2025-06-22T13:55:08.083Z == [FTP Session 259 203.0.113.11 root] Response: 530 Login incorrect.</c>;
		/// a command line does not carry the code.
		/// </summary>
		static readonly Regex Fz09 = new Regex(
			@"^\(\d+\)\s*\S+ \S+(?: [AP]M)? - (?<u>.*?) \((?<ip>[0-9A-Fa-f:.]+)\)> (?<code>\d{3})",
			RegexOptions.Compiled);
		/// <summary>
		/// The address class takes hex digits, colons and dots, so IPv6 addresses match; the user
		/// runs up to ']' and the code is optional so that command lines match too.
		/// </summary>
		static readonly Regex Fz1 = new Regex(
			@"\[FTP Session \d+ (?<ip>[0-9A-Fa-f:.]+)(?: (?<u>[^\]]*))?\] (?:Response|Command): ?(?<code>\d{3})?",
			RegexOptions.Compiled);

		/// <summary>
		/// Each case turns the result into "ip|user", or "understood"/"not understood" when there
		/// is no hit, and appends a message to fails on any mismatch.
		/// </summary>
		internal static void FtpSelfTest(List<string> fails)
		{
			Action<string, FtpParser, string, string> one = (name, p, line, want) =>
			{
				string ip, user;
				bool u;
				string got = ParseFtp(p, line, out ip, out user, out u) ? ip + "|" + user : u ? "understood" : "not understood";
				if (got != want) fails.Add("FTP " + name + ": expected [" + want + "] got [" + got + "]");
			};
			// The header case must run first, since the later cases on this parser depend on its
			// Fields.
			var iis = new FtpParser("IIS FTP");
			one("IIS header", iis, "#Fields: date time c-ip cs-username s-ip s-port cs-method cs-uri-stem sc-status sc-win32-status sc-substatus x-session x-fullpath", "understood");
			one("IIS PASS 530", iis, "2026-10-23 10:00:01 45.11.230.58 administrator 10.0.0.5 21 PASS *** 530 1326 41 7d3f-... -", "45.11.230.58|administrator");
			one("IIS PASS 230 ok", iis, "2026-10-23 10:00:02 1.2.3.4 bob 10.0.0.5 21 PASS *** 230 0 0 7d3f-... /", "understood");
			// One parser serves both regex formats because it never receives a #Fields header.
			var fz = new FtpParser("FileZilla Server");
			one("FileZilla 0.9 530", fz, "(000012)23.10.2026 10:00:00 - (not logged in) (93.123.109.228)> 530 Login or password incorrect!", "93.123.109.228|");
			one("FileZilla 0.9 US date", fz, "(000013)10/23/2026 10:00:00 AM - admin (5.6.7.8)> 530 Login or password incorrect!", "5.6.7.8|admin");
			one("FileZilla 0.9 230 ok", fz, "(000014)23.10.2026 10:00:05 - bob (5.6.7.8)> 230 Logged on", "understood");
			one("FileZilla 1.x 530", fz, "2026-10-23T10:00:00.123Z == [FTP Session 7 77.1.2.3 root] Response: 530 Login incorrect.", "77.1.2.3|root");
			one("FileZilla 1.x no user", fz, "2026-10-23T10:00:00.123Z == [FTP Session 8 77.1.2.4] Response: 530 Login incorrect.", "77.1.2.4|");
			one("FileZilla 1.x IPv6", fz, "2026-10-23T10:00:00.123Z == [FTP Session 9 2001:db8::4 root] Response: 530 Login incorrect.", "2001:db8::4|root");
			one("FileZilla 0.9 IPv6", fz, "(000015)23.10.2026 10:00:00 - (not logged in) (2001:db8::3)> 530 Login or password incorrect!", "2001:db8::3|");
			one("FileZilla 1.x command", fz, "2026-10-23T10:00:00.100Z == [FTP Session 7 77.1.2.3] Command: USER root", "understood");
		}

		#endregion

		#region Event log

		/// <summary>
		/// The two record properties the parsers read, so they can be driven from test XML without
		/// an EventRecord.
		/// </summary>
		internal sealed class Ev { public int Id; public string ProviderName; }
		/// <summary>
		/// A parser reports each failure it finds through hit(address, user, service) and may
		/// report none.
		/// </summary>
		delegate void Parser(Ev rec, XmlDocument xml, Action<string, string, string> hit);

		/// <summary>
		/// Labels appended to "Windows logon" for record 4625; an unlisted LogonType leaves the
		/// plain label.
		/// </summary>
		static readonly Dictionary<string, string> LogonTypes = new Dictionary<string, string>
		{
			{ "2", "console" }, { "3", "network" }, { "4", "batch" }, { "5", "service" },
			{ "7", "unlock" }, { "8", "network cleartext" }, { "10", "RDP" }, { "11", "cached" }
		};
		/// <summary>
		/// The user may be quoted or not; the address is the quoted part after '@'.
		/// </summary>
		static readonly Regex MySqlDenied = new Regex(
			@"Access denied for user '?(?<u>[^']+)'@'(?<ip>[^']+)'",
			RegexOptions.IgnoreCase);
		/// <summary>
		/// Two alternatives so the address is found whether it comes before or after the failure
		/// phrase; both use the group name ip.
		/// </summary>
		static readonly Regex PgFail = new Regex(
			@"(?:authentication failed|no pg_hba\.conf entry).*?host[= ""]+(?<ip>[0-9a-fA-F.:]+)|host[= ""]+(?<ip>[0-9a-fA-F.:]+).*?(?:authentication failed|no pg_hba\.conf entry)",
			RegexOptions.IgnoreCase);
		static readonly Regex VncFail = new Regex(
			@"Authentication failed from (?<ip>[0-9a-fA-F.:]+)",
			RegexOptions.IgnoreCase);
		/// <summary>
		/// A text counts as a VNC failure only if it contains one of these phrases and none of
		/// VncNotFail's.
		/// </summary>
		static readonly Regex VncFailWords = new Regex(
			@"blacklisted:|rejecting blacklisted|auth(?:entication)?[ _-]?fail|authfailure|invalid (?:viewer |vnc )?password|bad password|password (?:check )?failed|wrong password|invalid logon|logon (?:failed|refused)|access denied|incorrect password|password was incorrect",
			RegexOptions.IgnoreCase);
		/// <summary>
		/// Phrases that veto a match, such as a success line that also carries an address.
		/// </summary>
		static readonly Regex VncNotFail = new Regex(
			@"cleared from blacklist|timeout expired|authenticated:",
			RegexOptions.IgnoreCase);
		/// <summary>
		/// The third alternative has no user group, so Groups["u"].Value is "" and the hit carries
		/// no user.
		/// </summary>
		static readonly Regex SshFail = new Regex(
			@"(?:Failed password for (?:invalid user )?(?<u>\S+) from (?<ip>\S+) port|Invalid user (?<u>\S+) from (?<ip>\S+)|Did not receive identification string from (?<ip>\S+))",
			RegexOptions.IgnoreCase);

		/// <summary>
		/// Builds a guard with no BanStore, no right to ban and no log, calls each Parser directly
		/// with a hit callback that records "ip|user|service", and returns one message per
		/// mismatch. A case expecting null passes only when no hit was reported.
		/// </summary>
		internal static List<string> SelfTest()
		{
			var fails = new List<string>();
			var g = new LoginGuard(null, false, null);
			// Wraps the Data elements in Event/EventData so Named and Unnamed find them as they
			// would in a real record.
			Func<string, XmlDocument> X = body =>
			{
				var x = new XmlDocument();
				x.LoadXml("<Event><EventData>" + body + "</EventData></Event>");
				return x;
			};
			Action<string, Parser, Ev, string, string> one = (name, parse, ev, body, want) =>
			{
				string got = null;
				try { parse(ev, X(body), (ip, user, svc) => { got = CleanIp(ip) + "|" + user + "|" + svc; }); }
				catch (Exception ex) { got = "EXCEPTION " + ex.Message; }
				if (got != want) fails.Add(name + ": expected [" + want + "] got [" + (got ?? "no hit") + "]");
			};
			one("4625 RDP", g.ParseSecurity, new Ev { Id = 4625 },
				"<Data Name='TargetUserName'>administrator</Data><Data Name='TargetDomainName'>WWW2</Data>" +
				"<Data Name='LogonType'>10</Data><Data Name='IpAddress'>45.11.230.58</Data>" +
				"<Data Name='ProcessName'>C:\\Windows\\System32\\winlogon.exe</Data>",
				"45.11.230.58|WWW2\\administrator|RDP");
			one("4625 OWA", g.ParseSecurity, new Ev { Id = 4625 },
				"<Data Name='TargetUserName'>bob</Data><Data Name='TargetDomainName'>-</Data>" +
				"<Data Name='LogonType'>8</Data><Data Name='IpAddress'>1.2.3.4</Data>" +
				"<Data Name='ProcessName'>c:\\windows\\system32\\inetsrv\\w3wp.exe</Data>",
				"1.2.3.4|bob|Web login (IIS / OWA)");
			one("4771 Kerberos", g.ParseSecurity, new Ev { Id = 4771 },
				"<Data Name='TargetUserName'>bob</Data><Data Name='IpAddress'>::ffff:5.6.7.8</Data>",
				"5.6.7.8|bob|Kerberos (domain logon)");
			// A 4768 record with Status 0x0 must produce no hit.
			one("4768 success ignored", g.ParseSecurity, new Ev { Id = 4768 },
				"<Data Name='TargetUserName'>bob</Data><Data Name='Status'>0x0</Data><Data Name='IpAddress'>::ffff:5.6.7.8</Data>",
				null);
			one("6273 NPS", g.ParseSecurity, new Ev { Id = 6273 },
				"<Data Name='SubjectUserName'>vpnuser</Data><Data Name='CallingStationID'>9.9.9.9</Data>" +
				"<Data Name='ClientIPAddress'>10.0.0.1</Data>",
				"9.9.9.9|vpnuser|VPN (NPS / RADIUS)");
			one("20271 RRAS", g.ParseSystem, new Ev { Id = 20271, ProviderName = "RemoteAccess" },
				"<Data>{guid}</Data><Data>hacker</Data><Data>31.172.107.60</Data><Data>text in any language</Data>",
				"31.172.107.60|hacker|VPN (Routing and Remote Access)");
			one("18456 SQL", g.ParseApplication, new Ev { Id = 18456, ProviderName = "MSSQLSERVER" },
				"<Data>sa</Data><Data>Grund: Kennwort falsch.</Data><Data>[CLIENT: 77.1.2.3]</Data>",
				"77.1.2.3|sa|SQL Server");
			one("MySQL", g.ParseApplication, new Ev { Id = 100, ProviderName = "MySQL" },
				"<Data>Access denied for user 'root'@'8.8.4.4' (using password: YES)</Data>",
				"8.8.4.4|root|MySQL");
			one("VNC 258", g.ParseApplication, new Ev { Id = 258, ProviderName = "WinVNC4" },
				"<Data>Authentication failed from 3.3.3.3</Data>",
				"3.3.3.3||VNC");
			one("RealVNC blacklisted", g.ParseApplication, new Ev { Id = 1, ProviderName = "WinVNC4" },
				"<Data>Connections</Data><Data>blacklisted: 69.5.169.172</Data>",
				"69.5.169.172||VNC (WinVNC4)");
			one("RealVNC rejecting", g.ParseApplication, new Ev { Id = 1, ProviderName = "WinVNC4" },
				"<Data>Connections</Data><Data>rejecting blacklisted connection: 86.38.187.163::26206</Data>",
				"86.38.187.163||VNC (WinVNC4)");
			one("RealVNC 6 AuthFailure", g.ParseApplication, new Ev { Id = 1, ProviderName = "VNC Server" },
				"<Data>Connections: disconnected: 5.5.5.5::50123 ([AuthFailure] Either the username was not recognised, or the password was incorrect)</Data>",
				"5.5.5.5||VNC (VNC Server)");
			one("UltraVNC invalid password", g.ParseApplication, new Ev { Id = 1, ProviderName = "UltraVNC" },
				"<Data>Invalid password from 7.7.7.7</Data>",
				"7.7.7.7||VNC (UltraVNC)");
			// The file-log path calls VncFailIp directly, so it is checked without an event
			// record.
			if (VncFailIp("10/21/2026 11:40:23 Authentication failed from 8.8.8.8") != "8.8.8.8")
				fails.Add("TightVNC log line not recognised");
			if (VncFailIp("Connections: authenticated: 8.8.8.8, as (anonymous)") != null)
				fails.Add("a SUCCESSFUL VNC login was counted");
			one("RealVNC cleared (no hit)", g.ParseApplication, new Ev { Id = 1, ProviderName = "WinVNC4" },
				"<Data>Connections</Data><Data>cleared from blacklist: 86.38.187.163</Data>", null);
			one("RealVNC connected (no hit)", g.ParseApplication, new Ev { Id = 1, ProviderName = "WinVNC4" },
				"<Data>Connections</Data><Data>connected: 86.38.187.163::26206</Data>", null);
			one("SSH", g.ParseSsh, new Ev { Id = 4 },
				"<Data Name='process'>sshd</Data><Data Name='payload'>Failed password for invalid user oracle from 1.2.3.4 port 51234 ssh2</Data>",
				"1.2.3.4|oracle|SSH");
			one("RdpCoreTS 140", g.ParseRdpCore, new Ev { Id = 140 },
				"<Data Name='IPString'>6.6.6.6</Data>",
				"6.6.6.6||RDP");
			one("4625 RDP IPv6", g.ParseSecurity, new Ev { Id = 4625 },
				"<Data Name='TargetUserName'>administrator</Data><Data Name='TargetDomainName'>-</Data>" +
				"<Data Name='LogonType'>10</Data><Data Name='IpAddress'>2001:DB8::66</Data><Data Name='ProcessName'>-</Data>",
				"2001:db8::66|administrator|RDP");
			one("SSH IPv6", g.ParseSsh, new Ev { Id = 4 },
				"<Data Name='payload'>Failed password for root from 2001:db8::7 port 51234 ssh2</Data>",
				"2001:db8::7|root|SSH");
			one("18456 SQL IPv6", g.ParseApplication, new Ev { Id = 18456, ProviderName = "MSSQLSERVER" },
				"<Data>sa</Data><Data>Reason: wrong password.</Data><Data>[CLIENT: 2001:db8::5]</Data>",
				"2001:db8::5|sa|SQL Server");
			one("18456 SQL mapped", g.ParseApplication, new Ev { Id = 18456, ProviderName = "MSSQLSERVER" },
				"<Data>sa</Data><Data>Reason: wrong password.</Data><Data>[CLIENT: ::ffff:77.1.2.3]</Data>",
				"77.1.2.3|sa|SQL Server");
			one("RealVNC IPv6 blacklisted", g.ParseApplication, new Ev { Id = 1, ProviderName = "WinVNC4" },
				"<Data>Connections</Data><Data>blacklisted: 2001:db8::abcd</Data>",
				"2001:db8::abcd||VNC (WinVNC4)");
			// Expects the address to be separated from a trailing "::port".
			if (VncFailIp("rejecting blacklisted connection: 2001:db8::9::26206") != "2001:db8::9")
				fails.Add("RealVNC IPv6 addr::port not recognised: got [" + (VncFailIp("rejecting blacklisted connection: 2001:db8::9::26206") ?? "null") + "]");
			if (VncFailIp("Authentication failed from [2001:db8::8]:5900") != "2001:db8::8")
				fails.Add("VNC [v6]:port not recognised");
			one("RdpCoreTS 140 IPv6", g.ParseRdpCore, new Ev { Id = 140 },
				"<Data Name='IPString'>2001:db8::6</Data>", "2001:db8::6||RDP");
			// hMailServer mail protocols
			string hm = null;
			// A separate guard whose Failed handler sees only the mail lines; ParseHMail goes
			// through Count, so this checks the whole path up to the event.
			var hg = new LoginGuard(null, false, null);
			hg.Failed += f => hm = f.Ip + "|" + f.Service;
			hg.ParseHMail("\"IMAPD\"\t4600\t24\t\"2026-10-21 10:00:01.000\"\t\"45.11.230.58\"\t\"SENT: A01 NO Invalid user name or password.\"");
			if (hm != "45.11.230.58|hMailServer IMAP") fails.Add("hMailServer IMAP: got [" + (hm ?? "no hit") + "]");
			hm = null;
			hg.ParseHMail("\"SMTPD\"\t4600\t23\t\"2026-10-21 10:00:00.000\"\t\"45.11.230.58\"\t\"SENT: 250 OK\"");
			if (hm != null) fails.Add("hMailServer: a normal 250 OK was counted as a failure");
			WebSelfTest(fails);
			FtpSelfTest(fails);
			return fails;
		}

		/// <summary>
		/// Turns Security records into hits by event id; 6272 produces no hit and only records
		/// which account logged on from which address for VpnLogonOf.
		/// </summary>
		void ParseSecurity(Ev rec, XmlDocument x, Action<string, string, string> hit)
		{
			var d = Named(x);
			if (rec.Id == 4625)
			{
				var proc = Get(d, "ProcessName").ToLowerInvariant();
				var type = Get(d, "LogonType");
				// The process is checked first: a w3wp.exe process gives the web label even for
				// LogonType 10, otherwise 10 gives "RDP", and any other type gives "Windows logon"
				// with its label.
				var service = proc.EndsWith("w3wp.exe") ? "Web login (IIS / OWA)" : type == "10" ? "RDP" :
					"Windows logon" + (LogonTypes.TryGetValue(type, out var t) ? " (" + t + ")" : "");
				var domain = Get(d, "TargetDomainName");
				var user = Get(d, "TargetUserName");
				var who = (domain.Length > 0 && domain != "-" ? domain + "\\" : "") + user;
				// A failure with no usable address goes to NoAddress, keyed on the workstation,
				// and never reaches Count.
				if (CleanIp(Get(d, "IpAddress")) == null) { NoAddress(Get(d, "WorkstationName"), who, service); return; }
				// The raw address is passed on; Count cleans it again.
				hit(Get(d, "IpAddress"), who, service);
			}
			else if (rec.Id == 4771)
				hit(Get(d, "IpAddress"), Get(d, "TargetUserName"), "Kerberos (domain logon)");
			else if (rec.Id == 4768)
			{
				// Any Status other than "0x0", including a missing one that reads as "", is
				// counted.
				if (Get(d, "Status") != "0x0")
					hit(Get(d, "IpAddress"), Get(d, "TargetUserName"), "Kerberos (domain logon)");
			}
			else if (rec.Id == 4653 || rec.Id == 4976)
			{
				// IKE (Extended Mode failure). DomainUser is not logged in Security.
				if (EngineSettings.LoginIpsec)
					hit(Get(d, "RemoteAddress"), "", "VPN key exchange (IPsec)");
			}
			// Which account logged on over each VPN, remembered so that the account's reject from the service can carry the remote address.
			else if (rec.Id == 6272)
			{
				// Only a logon with a usable calling address and a non-empty account name is
				// remembered.
				var ip = CleanIp(Get(d, "CallingStationID"));
				var user = Get(d, "SubjectUserName");
				var full = Get(d, "FullyQualifiedSubjectUserName");
				if (ip != null && user.Length > 0)
					lock (_vpnLock)
					{
						_vpnLogons[user] = new KeyValuePair<string, DateTime>(ip, DateTime.Now);
						// The same address and time are stored under the fully qualified name as
						// well, so either spelling resolves.
						if (full.Length > 0) _vpnLogons[full] = _vpnLogons[user];
					}
			}
			else if (rec.Id == 6273)
				hit(Get(d, "CallingStationID"), Get(d, "SubjectUserName"), "VPN (NPS / RADIUS)");
		}

		/// <summary>
		/// The free hMailServer's mail protocols write a log file rather than the event log. Daily, one line per
		/// command, tab-separated: <c>"SMTPD" 4600 23 "2026-10-21 10:00:00.000" "127.0.0.1" "SENT: 535 Authentication
		/// failed"</c>. The server's refusal is what tells us who is being refused.
		/// </summary>
		static readonly Regex HMail = new Regex(
			@"^""(?<svc>SMTPD|IMAPD|POP3D)""\t[^\t]*\t[^\t]*\t""[^""]*""\t""(?<ip>[^""]+)""\t""SENT: (?:535 |[^""]*NO Invalid user|-ERR Invalid user)");

		/// <summary>
		/// System records carry unnamed values: for 20271 the second is the user and the third the
		/// address, and at least three are required.
		/// </summary>
		void ParseSystem(Ev rec, XmlDocument x, Action<string, string, string> hit)
		{
			var d = Unnamed(x);
			if (rec.Id == 20271 && (rec.ProviderName ?? "").IndexOf("RemoteAccess", StringComparison.OrdinalIgnoreCase) >= 0 && d.Count >= 3)
				hit(d[2], d[1], "VPN (Routing and Remote Access)");
			else if (rec.Id == 1035 && (rec.ProviderName ?? "").IndexOf("MSExchange", StringComparison.OrdinalIgnoreCase) >= 0)
				hit(d.Select(FirstIp).FirstOrDefault(ip => ip != null), d.Count > 0 ? d[0] : "", "Exchange SMTP");
		}

		internal static string VncFailIp(string text)
		{
			if (string.IsNullOrEmpty(text)) return null;
			if (!VncFailWords.IsMatch(text) || VncNotFail.IsMatch(text)) return null;
			return FirstIp(text);
		}

		/// <summary>
		/// All unnamed values are joined with spaces for the regex matches; the first matching
		/// branch wins.
		/// </summary>
		void ParseApplication(Ev rec, XmlDocument x, Action<string, string, string> hit)
		{
			var d = Unnamed(x);
			var whole = string.Join(" ", d.ToArray());
			var provider = rec.ProviderName ?? "";
			if (rec.Id == 18456 && provider.IndexOf("MSSQL", StringComparison.OrdinalIgnoreCase) >= 0 && d.Count >= 3)
			{
				// A 18456 record whose second value contains "Failed to open the" is ignored;
				// otherwise the first value is the user and the third holds the client address.
				if (d[1].IndexOf("Failed to open the", StringComparison.OrdinalIgnoreCase) >= 0) return;
				hit(FirstIp(d[2]), d[0], "SQL Server");
				return;
			}
			Match m;
			// Database providers match exactly, while any provider name containing "vnc" falls
			// through to VncFailIp.
			if ((provider == "MySQL" || provider == "MariaDB") && (m = MySqlDenied.Match(whole)).Success)
				hit(m.Groups["ip"].Value, m.Groups["u"].Value, provider);
			else if (provider == "PostgreSQL" && (m = PgFail.Match(whole)).Success)
				hit(m.Groups["ip"].Value, "", "PostgreSQL");
			else if (rec.Id == 258 && (m = VncFail.Match(whole)).Success)
				hit(m.Groups["ip"].Value, "", "VNC");
			// Any other VNC server that logs to Application.
			else if (provider.IndexOf("vnc", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				var ip = VncFailIp(whole);
				if (ip != null) hit(ip, "", "VNC (" + provider + ")");
			}
		}

		/// <summary>
		/// The SSH log is subscribed unfiltered, so every record is matched against SshFail and
		/// only matches report.
		/// </summary>
		void ParseSsh(Ev rec, XmlDocument x, Action<string, string, string> hit)
		{
			var d = Unnamed(x);
			var m = SshFail.Match(string.Join(" ", d.ToArray()));
			if (m.Success) hit(m.Groups["ip"].Value, m.Groups["u"].Value, "SSH");
		}
		/// <summary>
		/// Uses IPString, falling back to ClientIP; an empty address is dropped later by Count.
		/// </summary>
		void ParseRdpCore(Ev rec, XmlDocument x, Action<string, string, string> hit)
		{
			var d = Named(x);
			var ip = Get(d, "IPString");
			if (ip.Length == 0) ip = Get(d, "ClientIP");
			hit(ip, "", "RDP");
		}

		/// <summary>The free hMailServer's mail protocols' log. Daily, tab-separated, one line per command. The IP
		/// sits in the fifth field and the verdict in the sixth.</summary>
		void ParseHMail(string line)
		{
			// A null line is matched as empty and ignored.
			var m = HMail.Match(line ?? "");
			if (!m.Success) return;
			var svc = m.Groups["svc"].Value;
			// Only the server's refusal lines match HMail, so each match is one failure with no
			// user; the service tag maps to a readable name.
			Count(m.Groups["ip"].Value, "", "hMailServer " + (svc == "SMTPD" ? "SMTP" : svc == "IMAPD" ? "IMAP" : "POP3"));
		}

		/// <summary>
		/// Counts VPN rejects from accounting when this host is a VPN server. Each reject newer
		/// than _rejectsFrom moves it forward, so a reject is counted once across polls, and any
		/// entry not newer than the last processed is skipped.
		/// </summary>
		void PollVpnRejects()
		{
			try
			{
				if (!VpnUsers.IsVpnServer() || !VpnAccounting.Available) return;
				foreach (var e in VpnAccounting.Rejects)
				{
					if (e.Time <= _rejectsFrom) continue;
					_rejectsFrom = e.Time;
					// Rejects without a usable calling address are skipped but still advance
					// _rejectsFrom.
					var ip = CleanIp(e.Calling);
					if (ip == null) continue;
					// A reject that an event already reported within seconds is the same failure.
					DateTime hit;
					lock (_lock)
						if (_vpnEventHit.TryGetValue(ip, out hit) && Math.Abs((hit - e.Time).TotalSeconds) < 15) continue;
					Count(ip, e.User, "VPN (rejected login)");
				}
			}
			catch { }
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Canonicalises the text with NetProfile.Canon, requires a parseable address, and drops
		/// loopback and unspecified addresses, returning the canonical text.
		/// </summary>
		static string CleanIp(string s)
		{
			s = NetProfile.Canon(s);
			System.Net.IPAddress a;
			if (s == null || !System.Net.IPAddress.TryParse(s, out a)) return null;
			// A loopback or an all-zero address is the server talking to itself
			if (System.Net.IPAddress.IsLoopback(a) || a.Equals(System.Net.IPAddress.Any) || a.Equals(System.Net.IPAddress.IPv6Any)) return null;
			return s;
		}

		/// <summary>
		/// A failed logon with no address. Keyed on the workstation and counted within the failure window - a
		/// laptop that forgets a password a fortnight apart is not one attack.
		/// </summary>
		void NoAddress(string workstation, string user, string service)
		{
			// A blank or "-" workstation, or this machine's own name, is not recorded at all.
			var ws = (workstation ?? "").Trim();
			if (ws == "-") ws = "";
			if (ws.Length == 0 || string.Equals(ws, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return;
			var f = new LoginFailure { Utc = DateTime.UtcNow, Ip = "", Workstation = ws, Service = service,
				User = (user ?? "").Trim(), Action = "no address recorded - not banned" };
			lock (_lock)
			{
				// The count is the earlier no-address entries from the same workstation within
				// LoginWindowHours plus this one: two earlier ones inside the window give 3. These
				// entries never enter _fails and never lead to a ban.
				f.Count = _recent.Count(x => x.Ip == "" && x.Workstation == ws && (f.Utc - x.Utc).TotalHours <= EngineSettings.LoginWindowHours) + 1;
				_recent.Add(f);
				// Keeps only the newest 2000 entries by dropping from the front.
				if (_recent.Count > 2000) _recent.RemoveRange(0, _recent.Count - 2000);
			}
			// Copied to a local so a handler removed between the check and the call cannot leave a
			// null delegate.
			var h2 = Failed;
			if (h2 != null) { try { h2(f); } catch { } }
		}

		/// <summary>
		/// Cleans the address, drops this host's own addresses, adds the failure to the sliding
		/// window for its attack key and decides whether to ban. Every failure that passes the
		/// first check ends up in _recent and raises Failed.
		/// </summary>
		void Count(string rawIp, string user, string service)
		{
			var ip = CleanIp(rawIp);
			if (ip == null || NetProfile.IsOwnAddress(ip)) return;
			var now = DateTime.Now;
			var window = EngineSettings.LoginWindowHours;
			var limit = UnderAttack.Limit(EngineSettings.LoginFailures, 1);
			// Only public addresses are passed to UnderAttack.NoteFailure.
			if (!NetProfile.IsPrivate(ip)) UnderAttack.NoteFailure(ip, user);
			var f = new LoginFailure { Utc = DateTime.UtcNow, Ip = ip, Service = service,
				User = (user ?? "").Trim() == "-" ? "" : (user ?? "").Trim() };
			// Only failures from the two VPN event sources are noted, so PollVpnRejects can skip
			// the accounting copy of the same reject.
			if (service.StartsWith("VPN (Routing") || service.StartsWith("VPN (NPS"))
				lock (_lock)
					_vpnEventHit[ip] = now;
			bool priv = NetProfile.IsPrivate(ip);
			bool burst;
			// The window is kept per attack key rather than per raw address text.
			var key = NetProfile.AttackKey(ip);
			lock (_lock)
			{
				List<DateTime> list;
				if (!_fails.TryGetValue(key, out list)) _fails[key] = list = new List<DateTime>();
				var utc = DateTime.UtcNow;
				list.Add(utc);
				// Drops times older than the window: with a 24 h window and failures at 0 h, 10 h
				// and 30 h, the 0 h entry is gone at 30 h and the count is 2.
				list.RemoveAll(t => (utc - t).TotalHours > window);
				// Past 50000 keys, every key whose newest failure is outside the window is
				// removed.
				if (_fails.Count > 50000)
				{
					// Long-gone addresses would otherwise stay counted forever in a box that takes probes all day.
					foreach (var gone in _fails.Where(kv => kv.Value.Count == 0 || (utc - kv.Value.Last()).TotalHours > window).Select(kv => kv.Key).ToList()) _fails.Remove(gone);
				}
				f.Count = list.Count;
				// Burst on reaching the limit, so with a limit of 5 the fifth failure and each
				// later one inside the window is a burst.
				burst = list.Count >= limit;
			}
			// Below the limit the action only reports progress, a LAN address, or an existing ban.
			if (!burst)
				f.Action = _bans == null || !_bans.IsBanned(ip)
					? (!priv ? "counted " + f.Count + " of " + limit + " in " + window + " h - not banned yet" : "LAN address - not banned")
					: "already banned";
			// RDP, Windows logon and Kerberos failures may be banned without the "server" license;
			// other services at the limit are counted but not banned.
			bool admin = service == "RDP" || service.StartsWith("Windows logon") || service.StartsWith("Kerberos");
			if (burst && !admin && !License.Has("server"))
			{
				// Managed protection is part of the Quametix Pro plan - the failure is still counted and it still
				// appears in Recent.
				f.Action = "not banned - part of the Quametix Pro plan - Help > License";
				burst = false;
			}
			// Checked in order: private address, the auto-ban switch, the right to ban, an
			// existing ban, and only then a new ban.
			if (burst)
				if (priv) f.Action = "LAN address - not banned";
				else if (!UnderAttack.ForceBan(EngineSettings.LoginBan)) f.Action = "limit reached (auto-ban off)";
				else if (!_canBan || _bans == null) f.Action = "limit reached (ban needs administrator)";
				else if (_bans.IsBanned(ip)) f.Action = "already banned";
				else
				{
					// AddAuto returns null when it did not ban; the reason text records the count,
					// the service and the user if any.
					var ban = _bans.AddAuto(ip, "Failed logins: " + f.Count + "x " + service + (f.User.Length > 0 ? " (user " + f.User + ")" : ""));
					f.Banned = ban != null;
					f.Action = ban != null ? "auto-banned (" + ban + ")" :
						(ScanExceptions.Contains(ip) ? "whitelisted - not banned" : "not banned");
					// After a ban the window for this key is emptied, so counting starts from zero
					// if the ban is lifted.
					if (ban != null) lock (_lock) _fails.Remove(key);
				}
			lock (_lock)
			{
				_recent.Add(f);
				if (_recent.Count > 2000) _recent.RemoveRange(0, _recent.Count - 2000);
			}
			// Only failures that led to a ban are written to the log.
			if (f.Banned) _log(f.Line);
			if (burst)
			{
				var det = new Dictionary<string, string>
				{
					{ "Address", ip }, { "User", f.User }, { "Service", service },
					{ "Owner", Whois.Owner(ip) }, { "Country", Whois.Country(ip) },
					{ "Failures", f.Count + " in " + window + " h" }, { "Action", f.Action }
				};
				// Without a ban the limit alert fires only when the count equals the limit
				// exactly: with a limit of 5 the fifth failure alerts and the sixth does not.
				if (f.Banned) Alerts.Raise("ban", ip + " banned after " + f.Count + " failed logins (" + service + ")", det);
				else if (f.Count == limit) Alerts.Raise("loginlimit", "Failed-login limit reached: " + ip + " (" + service + (f.User.Length > 0 ? ", user " + f.User : "") + ") - " + f.Action, det);
			}
			var h = Failed;
			if (h != null) { try { h(f); } catch { } }
		}

		#endregion

		#region Sources

		/// <summary>
		/// One per event log; the watcher pushes new records and Poll pulls from Bookmark, while
		/// LastId and LastTime stop a record from being handled twice.
		/// </summary>
		sealed class Source
		{
			public string Log;
			public string Query;
			public Parser Parse;
			public IDisposable Watcher;		// an EventLogWatcher, an EventBookmark: typed loosely, Mono has no Eventing.Reader
			public object Bookmark;
			/// <summary>
			/// Record id and time of the newest record handled, starting from the log's newest
			/// record at Start.
			/// </summary>
			public long LastId;
			public DateTime LastTime;
		}

		/// <summary>
		/// Tries each registry key under HKLM with the value names InstallLocation, Path and
		/// InstallPath in that order, and returns the first that names an existing folder; missing
		/// keys and read errors are skipped, and null means none matched.
		/// </summary>
		static string InstallDir(params string[] keys)
		{
			foreach (var key in keys)
				foreach (var value in new[] { "InstallLocation", "Path", "InstallPath" })
				{
					try
					{
						using (var k = Registry.LocalMachine.OpenSubKey(key))
						{
							var p = k != null ? k.GetValue(value) as string : null;
							if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) return p;
						}
					}
					catch { }
				}
			return null;
		}

		/// <summary>Reads an appended-to text log the way a service has to: keep the file open, remember how far in we read, and when the file shrinks or is replaced, start from the beginning.</summary>
		sealed class FileTail
		{
			/// <summary>
			/// Called on every Read, so the file can change, for example a dated name or the newest
			/// file in a folder.
			/// </summary>
			private readonly Func<string> _path;
			private readonly Action<string> _onLine;
			private string _file;
			/// <summary>
			/// Byte offset already read in _file.
			/// </summary>
			private long _pos;
			/// <summary>
			/// The first file seen is started at its end, so lines written before watching began
			/// are not counted.
			/// </summary>
			private bool _first = true;
			public readonly string Name;
			/// <summary>
			/// Non-empty lines handed to the callback; shown in the status rows.
			/// </summary>
			public long Lines;
			public DateTime LastLine;
			public string Current { get { return _file; } }

			public FileTail(string name, Func<string> path, Action<string> onLine)
			{
				Name = name;
				_path = path;
				_onLine = onLine;
			}

			/// <summary>
			/// Reads every complete or partial line appended since the last call and passes each
			/// non-empty one to the callback; a missing file leaves all state unchanged.
			/// </summary>
			public void Read()
			{
				try
				{
					var path = _path();
					if (path == null || !File.Exists(path)) return;
					// A new file is started at its end only the first time; after that a changed
					// path is read from the start, so a newly rolled log is read in full.
					if (path != _file) { _file = path; _pos = _first ? new FileInfo(path).Length : 0; }
					_first = false;
					// Opened with ReadWrite and Delete sharing so the writing server can keep
					// appending, rolling or deleting the file.
					using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
					{
						// A file shorter than the saved offset was truncated or replaced, so
						// reading restarts at 0.
						if (f.Length < _pos) _pos = 0;
						f.Seek(_pos, SeekOrigin.Begin);
						using (var r = new StreamReader(f))
						{
							string line;
							while ((line = r.ReadLine()) != null)
								if (line.Length > 0)
								{
									Lines++;
									LastLine = DateTime.UtcNow;
									// An exception here ends this Read before _pos is saved, so
									// the same lines are read again on the next poll.
									_onLine(line);
								}
							// StreamReader reads ahead in blocks, so the stream's length after
							// reading to the end is taken as the new offset rather than the stream
							// position.
							_pos = f.Length;
						}
					}
				}
				catch { }
			}
		}

		/// <summary>
		/// Builds the text-log tails watched from Start: the mail server's daily log and any VNC
		/// server log that exists at that moment.
		/// </summary>
		List<FileTail> FileSources()
		{
			var sources = new List<FileTail>();
			var hm = InstallDir(@"SOFTWARE\hMailServer", @"SOFTWARE\Wow6432Node\hMailServer");
			// hMailServer writes a daily file named for the local date.
			if (hm != null && Directory.Exists(Path.Combine(hm, "Logs")))
				sources.Add(new FileTail("hMailServer log",
					() => Path.Combine(hm, "Logs", "hmailserver_" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log"),
					line => ParseHMail(line)));
			var data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			// ProgramFiles, ProgramFiles(x86) and ProgramW6432 may repeat the same folder, so
			// duplicates are removed.
			var pf = new[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramW6432") }
				.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
			var vnc = new List<string> { Path.Combine(data, @"TightVNC\Server\Logs\tvnserver.log") };
			foreach (var root in pf)
				foreach (var dir in new[] { @"uvnc bvba\UltraVNC", "UltraVNC", "TightVNC" })
					foreach (var log in new[] { "mslogon.log", "WinVNC.log", "tvnserver.log" })
						vnc.Add(Path.Combine(root, dir, log));
			// Only files that exist now are watched; a log created later is not picked up until
			// the next Start.
			foreach (var file in vnc.Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists))
				sources.Add(new FileTail("VNC log " + Path.GetFileName(file), () => file,
					line => { var ip = VncFailIp(line); if (ip != null) Count(ip, "", "VNC"); }));
			return sources;
		}

		#endregion

		#region Attacked web sites

		/// <summary>
		/// Lower-case substrings looked for in the lower-cased request path including the query;
		/// any match marks the request as an attack pattern.
		/// </summary>
		private static readonly string[] Signatures = new[]
		{
			"/.env", "/.git/", "/.svn/", "/.aws/", "/.ssh/", "/etc/passwd", "/proc/self/", "/win.ini", "../",
			"..\\", "%2e%2e/", "..%2f", "%2e%2e%2f", "..%5c", "${jndi:", "%24%7bjndi", "eval-stdin.php",
			"/vendor/phpunit/", "/boaform/", "/hnap1", "/cgi-bin/luci", "/shell?", "/setup.cgi", "wget%20http", "wget+http",
			"<script", "%3cscript", "union%20select", "union+select", "/wp-config.php.", "/phpmyadmin/scripts/setup.php",
			"/autodiscover/autodiscover.json?@"
		};

		internal sealed class WebHit
		{
			public string Ip;
			public string Method;
			public string Path;
			public int Status;
		}

		/// <summary>
		/// Holds one log's #Fields header between lines; Parsed counts lines that produced a
		/// WebHit.
		/// </summary>
		internal sealed class WebParser
		{
			public readonly string Server;
			private string[] _fields;
			public long Parsed;
			public WebParser(string server) { Server = server; }

			static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
			/// <summary>
			/// Captures address, method, path and status from an access line in combined format.
			/// </summary>
			static readonly Regex Combined = new Regex(
				@"^(\S+) \S+ \S+ \[[^\]]+\] ""(\S+) (\S+)[^""]*"" (\d{3}) ",
				RegexOptions.Compiled);

			/// <summary>
			/// Tries in order: a '#' header line, a JSON object, the combined format, then the
			/// header's columns; a line that fits none returns null.
			/// </summary>
			public WebHit Parse(string line)
			{
				if (string.IsNullOrEmpty(line)) return null;
				if (line[0] == '#')
				{
					if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
						_fields = line.Substring(8).Trim().Split(' ');
					return null;
				}
				if (line[0] == '{')
				{
					try
					{
						// A JSON line needs a "request" object and a "status"; the address comes
						// from client_ip, else remote_ip, else the host part of remote_addr.
						var o = Js.DeserializeObject(line) as Dictionary<string, object>;
						if (o == null) return null;
						object req, st;
						if (!o.TryGetValue("request", out req) || !o.TryGetValue("status", out st)) return null;
						var r = req as Dictionary<string, object>;
						if (r == null) return null;
						Func<string, string> s = k => { object v; return r.TryGetValue(k, out v) && v != null ? v.ToString() : ""; };
						var ip = s("client_ip");
						if (ip.Length == 0) ip = s("remote_ip");
						if (ip.Length == 0) ip = NetProfile.HostOf(s("remote_addr"));
						int code;
						// A status that does not parse stays 0, which Classify flags only for a
						// signature or a CONNECT.
						int.TryParse(st.ToString(), out code);
						return new WebHit { Ip = ip, Method = s("method"), Path = s("uri"), Status = code };
					}
					catch { return null; }
				}
				var m = Combined.Match(line);
				if (m.Success)
				{
					int c;
					int.TryParse(m.Groups[4].Value, out c);
					return new WebHit { Ip = m.Groups[1].Value, Method = m.Groups[2].Value, Path = m.Groups[3].Value, Status = c };
				}
				if (_fields != null)
				{
					var v = line.Split(' ');
					// A line whose column count differs from the header is skipped.
					if (v.Length != _fields.Length) return null;
					Func<string, string> f = n => { var i = Array.IndexOf(_fields, n); return i >= 0 && v[i] != "-" ? v[i] : ""; };
					int code;
					int.TryParse(f("sc-status"), out code);
					var q = f("cs-uri-query");
					// The query is appended to the path with '?', so signatures in a query string
					// are found, as the jndi self-test expects.
					return new WebHit { Ip = f("c-ip"), Method = f("cs-method"), Path = f("cs-uri-stem") + (q.Length > 0 ? "?" + q : ""), Status = code };
				}
				return null;
			}
		}

		/// <summary>
		/// Each case parses one line, classifies it and builds "ip|verdict", with "ok" for no
		/// verdict and "SIGNATURE" for an attack pattern, appending a message on any mismatch.
		/// </summary>
		internal static void WebSelfTest(List<string> fails)
		{
			Action<string, string, WebParser, string> one = (name, line, p, want) =>
			{
				string got;
				try
				{
					var h = p.Parse(line);
					bool sig;
					var verdict = Classify(h, out sig);
					got = h == null ? "no parse" : CleanIp(h.Ip) + "|" + (verdict == null ? "ok" : (sig ? "SIGNATURE" : verdict));
				}
				catch (Exception ex) { got = "EXCEPTION " + ex.Message; }
				if (got != want) fails.Add("web " + name + ": expected [" + want + "] got [" + got + "]");
			};
			var caddy = new WebParser("Caddy");
			one("Caddy 404", "{\"level\":\"info\",\"ts\":1729600000.1,\"logger\":\"http.log.access\",\"msg\":\"handled request\",\"request\":{\"remote_ip\":\"93.123.109.228\",\"remote_port\":\"51022\",\"client_ip\":\"93.123.109.228\",\"proto\":\"HTTP/1.1\",\"method\":\"GET\",\"host\":\"x.com\",\"uri\":\"/wp-login.php\"},\"status\":404}",
				caddy, "93.123.109.228|404 GET /wp-login.php");
			one("Caddy 200", "{\"request\":{\"client_ip\":\"1.2.3.4\",\"method\":\"GET\",\"uri\":\"/\"},\"status\":200}",
				caddy, "1.2.3.4|ok");
			one("Caddy .env", "{\"request\":{\"remote_ip\":\"5.6.7.8\",\"method\":\"GET\",\"uri\":\"/.env\"},\"status\":404}",
				caddy, "5.6.7.8|SIGNATURE");
			var iis = new WebParser("IIS");
			// The header line is fed first, since the IIS cases below depend on its columns.
			iis.Parse("#Fields: date time s-ip cs-method cs-uri-stem cs-uri-query s-port cs-username c-ip cs(User-Agent) cs(Referer) sc-status sc-substatus sc-win32-status time-taken");
			one("IIS 401", "2026-10-22 10:00:01 10.0.0.5 POST /owa/auth.owa - 443 - 45.11.230.58 Mozilla/5.0 - 401 1 0 15",
				iis, "45.11.230.58|401 POST /owa/auth.owa");
			one("IIS jndi", "2026-10-22 10:00:02 10.0.0.5 GET /index.html x=${jndi:ldap://a/b} 443 - 45.11.230.58 curl - 200 0 0 3",
				iis, "45.11.230.58|SIGNATURE");
			// CDN ranges
			foreach (var expect in new[] { "104.16.1.1|Cloudflare", "162.159.200.1|Cloudflare", "2606:4700::6810:1|Cloudflare", "172.71.0.1|Cloudflare",
				"8.8.8.8|", "93.123.109.228|", "104.28.1.1|" })
			{
				// Each entry is "address|expected owner"; an empty owner means CdnRanges.Owner
				// must return null.
				var v = expect.Split('|');
				var got = CdnRanges.Owner(v[0]) ?? "";
				if (got != v[1]) fails.Add("cdn " + v[0] + ": expected [" + v[1] + "] got [" + got + "]");
			}
			var nginx = new WebParser("nginx");
			one("nginx 403", "203.0.113.9 - - [22/Oct/2026:10:00:00 +0200] \"POST /login HTTP/1.1\" 403 162 \"-\" \"python-requests\"",
				nginx, "203.0.113.9|403 POST /login");
			one("nginx traversal", "203.0.113.9 - - [22/Oct/2026:10:00:00 +0200] \"GET /../../etc/passwd HTTP/1.1\" 400 0 \"-\" \"-\"",
				nginx, "203.0.113.9|SIGNATURE");
			// IPv6 clients
			one("nginx IPv6", "2001:db8::9 - - [22/Oct/2026:10:00:00 +0200] \"POST /login HTTP/1.1\" 403 162 \"-\" \"-\"",
				nginx, "2001:db8::9|403 POST /login");
			one("Caddy IPv6 remote_addr", "{\"request\":{\"remote_addr\":\"[2001:db8::5]:51022\",\"method\":\"GET\",\"uri\":\"/.env\"},\"status\":404}",
				caddy, "2001:db8::5|SIGNATURE");
		}

		/// <summary>
		/// The display name of each watched web log, copied under the lock.
		/// </summary>
		public List<string> WebLogNames
		{
			get
			{
				lock (_web) return _web.Values.Select(t => t.Name).ToList();
			}
		}

		/// <summary>
		/// Same row format as FtpStatus, with each parser's Parsed count as the third value,
		/// followed by the FTP rows.
		/// </summary>
		public List<string> WebStatus
		{
			get
			{
				var rows = new List<string>();
				lock (_web)
					foreach (var kv in _web)
					{
						WebParser p;
						_webParsers.TryGetValue(kv.Key, out p);
						rows.Add(kv.Key.Substring(kv.Key.IndexOf(':') + 1) + "|" + kv.Value.Lines + "|" +
							(p != null ? p.Parsed : 0) + "|u" + kv.Value.LastLine.Ticks);
					}
				rows.AddRange(FtpStatus());
				return rows;
			}
		}

		/// <summary>
		/// With web protection off or without the "server" license, all web tails are dropped.
		/// Otherwise the log list is rebuilt every two minutes, or at once when the WebLogs setting
		/// text changes, and every tail reads its new lines.
		/// </summary>
		internal void PollWeb()
		{
			if (!EngineSettings.WebBan || !License.Has("server"))
			{
				lock (_web) _web.Clear();
				return;
			}
			var setting = EngineSettings.WebLogs;
			if ((DateTime.UtcNow - _webScan).TotalMinutes >= 2 || setting != _webSetting)
			{
				_webScan = DateTime.UtcNow;
				_webSetting = setting;
				try
				{
					var found = WebSources(setting);
					lock (_web)
					{
						foreach (var k in _web.Keys.Where(k => !found.ContainsKey(k)).ToList()) _web.Remove(k);
						// Only new keys take their freshly built tail; existing tails keep their
						// read position.
						foreach (var kv in found) if (!_web.ContainsKey(kv.Key))
						{
							_web[kv.Key] = kv.Value;
							// This first Read places the new tail at the end of its file.
							kv.Value.Read();
							_log("web protection: watching " + kv.Value.Name);
						}
					}
				}
				catch { }
			}
			List<FileTail> tails;
			lock (_web) tails = _web.Values.ToList();
			foreach (var tail in tails) tail.Read();
		}

		/// <summary>
		/// Returns detected server logs followed by the paths from the setting, split on ';' and
		/// line breaks, with quotes trimmed and environment variables expanded. A manual path's
		/// kind is guessed from its text, checked in order: "C:\tools\nginx\logs" gives nginx, a
		/// path containing "W3SVC" gives IIS, anything else "Other".
		/// </summary>
		public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> WebLogList(string setting)
		{
			var list = new List<KeyValuePair<string, string>>();
			foreach (var s in WebServers.Detect())
				foreach (var log in s.Logs) list.Add(new KeyValuePair<string, string>(log, s.Kind));
			foreach (var item in (setting ?? "").Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(x => Environment.ExpandEnvironmentVariables(x.Trim().Trim('"'))).Where(x => x.Length > 0))
			{
				var kind = item.IndexOf("caddy", StringComparison.OrdinalIgnoreCase) >= 0 ? "Caddy" :
					item.IndexOf("nginx", StringComparison.OrdinalIgnoreCase) >= 0 ? "nginx" :
					item.IndexOf("apache", StringComparison.OrdinalIgnoreCase) >= 0 || item.IndexOf("httpd", StringComparison.OrdinalIgnoreCase) >= 0 ? "Apache" :
					item.IndexOf("inetpub", StringComparison.OrdinalIgnoreCase) >= 0 || item.IndexOf("W3SVC", StringComparison.OrdinalIgnoreCase) >= 0 ? "IIS" : "Other";
				list.Add(new KeyValuePair<string, string>(item, kind));
			}
			// Duplicates are removed by path ignoring case, keeping the first, so a detected kind
			// wins over a guessed one.
			return list.GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
		}

		/// <summary>
		/// Builds a fresh tail for each listed log but reuses its WebParser, replacing it only when
		/// missing or when the server kind changed.
		/// </summary>
		Dictionary<string, FileTail> WebSources(string setting)
		{
			var sources = new Dictionary<string, FileTail>(StringComparer.OrdinalIgnoreCase);
			foreach (var item in WebLogList(setting))
			{
				var path = item.Key;
				var key = (Directory.Exists(path) ? "dir:" : "file:") + path;
				// Written under _web because WebStatus reads _webParsers under that lock.
				lock (_web) if (!_webParsers.TryGetValue(key, out var p0) || p0.Server != item.Value) _webParsers[key] = new WebParser(item.Value);
				var p = _webParsers[key];
				if (Directory.Exists(path))
					sources[key] = new FileTail(item.Value + " log " + path, () => NewestLog(path), line => OnWebLine(p, line));
				else
					sources[key] = new FileTail(item.Value + " log " + path, () => path, line => OnWebLine(p, line));
			}
			return sources;
		}

		/// <summary>
		/// Returns the *.log in the folder with the latest write time, cached per folder for 60
		/// seconds in a static cache shared by all instances. A null result from an empty or
		/// unreadable folder is cached too.
		/// </summary>
		static string NewestLog(string dir)
		{
			lock (_newest)
			{
				KeyValuePair<DateTime, string> c;
				if (_newest.TryGetValue(dir, out c) && (DateTime.UtcNow - c.Key).TotalSeconds < 60) return c.Value;
				string best = null;
				var bestTime = DateTime.MinValue;
				try
				{
					foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*.log"))
						if (f.LastWriteTimeUtc > bestTime) { bestTime = f.LastWriteTimeUtc; best = f.FullName; }
				}
				catch { }
				_newest[dir] = new KeyValuePair<DateTime, string>(DateTime.UtcNow, best);
				return best;
			}
		}

		/// <summary>What one log line says happened. Only the error statuses - a page is a visit, a 401 is somebody
		/// trying a door. 403 is in because most sites that are under an attack answer an attack pattern with it.</summary>
		internal static string Classify(WebHit h, out bool signature)
		{
			// No hit or no address gives no verdict; signature stays false unless a pattern
			// matches.
			signature = false;
			if (h == null || string.IsNullOrEmpty(h.Ip)) return null;
			var path = (h.Path ?? "").ToLowerInvariant();
			// Patterns are checked before the status, so a request answered 200 still counts when
			// its path matches.
			foreach (var sig in Signatures)
				if (path.Contains(sig))
				{
					signature = true;
					return h.Status + " " + h.Method + " " + Short(h.Path) + "  [attack pattern " + sig + "]";
				}
			// A CONNECT request is flagged whatever its status.
			if (h.Method == "CONNECT") return h.Status + " CONNECT " + Short(h.Path);
			// Only these error statuses count; 200, 302 or 500, for example, give no verdict.
			if (h.Status == 400 || h.Status == 401 || h.Status == 403 || h.Status == 404 || h.Status == 405 || h.Status == 444)
				return h.Status + " " + h.Method + " " + Short(h.Path);
			return null;
		}

		static string Short(string p)
		{
			p = p ?? "";
			// Paths over 90 characters are cut to 90 and marked with "...".
			return p.Length > 90 ? p.Substring(0, 90) + "..." : p;
		}

		void OnWebLine(WebParser p, string line)
		{
			var h = p.Parse(line);
			// Parsed counts every line that parsed, whether or not it is flagged.
			if (h != null) Interlocked.Increment(ref p.Parsed);
			bool sig;
			string what;
			if ((what = Classify(h, out sig)) != null)
				CountWeb(h.Ip, what, p.Server, sig);
		}

		/// <summary>
		/// Web counterpart of Count: failures are counted per attack key within WebWindowMin
		/// minutes, and an attack-pattern request reaches a burst at once when WebSignatures is on.
		/// There is no license check here; PollWeb has already required it.
		/// </summary>
		void CountWeb(string rawIp, string what, string server, bool signature)
		{
			var ip = CleanIp(rawIp);
			if (ip == null || NetProfile.IsOwnAddress(ip)) return;
			var now = DateTime.UtcNow;
			var window = EngineSettings.WebWindowMin;
			var limit = UnderAttack.Limit(EngineSettings.WebFailures, 5);
			var f = new LoginFailure { Utc = now, Ip = ip, Service = "Web (" + server + ")", User = "", Detail = what };
			bool priv = NetProfile.IsPrivate(ip);
			var key = NetProfile.AttackKey(ip);
			bool burst;
			lock (_lock)
			{
				List<DateTime> list;
				if (!_webFails.TryGetValue(key, out list)) _webFails[key] = list = new List<DateTime>();
				var utc = DateTime.UtcNow;
				list.Add(utc);
				list.RemoveAll(t => (utc - t).TotalMinutes > window);
				if (_webFails.Count > 50000) foreach (var gone in _webFails.Where(kv => kv.Value.Count == 0 || (utc - kv.Value.Last()).TotalMinutes > window).Select(kv => kv.Key).ToList()) _webFails.Remove(gone);
				f.Count = list.Count;
				// With a limit of 5, the fifth flagged request within the window is a burst, or
				// the first one with a signature when signatures ban.
				burst = list.Count >= limit || (signature && EngineSettings.WebSignatures);
			}
			// A CDN edge is never banned - it carries every visitor of that edge.
			var cdn = CdnRanges.Owner(ip);
			// The CDN check comes before the burst check, so such an address is never banned and
			// only the advice is recorded.
			if (cdn != null) f.Action = cdn + " proxy - not banned (the real visitor is in the CF-Connecting-IP header - log it)";
			else if (burst)
				if (priv) f.Action = "LAN address - not banned";
				else if (!_canBan || _bans == null) f.Action = "limit reached (ban needs administrator)";
				else if (_bans.IsBanned(ip)) f.Action = "already banned";
				else
				{
					var reason = "Web (" + server + "): " + (signature ? what :
						f.Count + " errors in " + window + " min, last " + what);
					var ban = _bans.AddAuto(ip, reason);
					f.Banned = ban != null;
					f.Action = ban != null ? "auto-banned (" + ban + ")" + (signature ? " - attack pattern" : "") :
						(ScanExceptions.Contains(ip) ? "whitelisted - not banned" : "not banned");
					if (ban != null)
					{
						// The window for this key is emptied after a ban, so counting restarts if
						// the ban is lifted.
						lock (_lock) _webFails.Remove(key);
						_log("web protection: " + ip + " banned - " + reason);
						Alerts.Raise("ban", ip + " banned (" + ban + "): " + reason,
							new Dictionary<string, string> { { "Address", ip }, { "Service", server }, { "Owner", Whois.Owner(ip) }, { "Country", Whois.Country(ip) }, { "Detail", what } });
					}
				}
			lock (_lock)
			{
				_recent.Add(f);
				if (_recent.Count > 2000) _recent.RemoveRange(0, _recent.Count - 2000);
			}
			var h = Failed;
			if (h != null) { try { h(f); } catch { } }
		}

		#endregion

		#region Lifecycle

		/// <summary>
		/// Sets up event-log sources, takes one read of each text log to position it at the end,
		/// starts VPN rejects from now, and starts the timer with its first tick after 10 seconds.
		/// </summary>
		public void Start()
		{
			try { AddEventLogs(); } catch { }	// no event log reader (Mono): the log files and web logs are still watched
			try
			{
				_files = FileSources();
				// The first Read of each tail starts at the end of its file, so earlier content is
				// not counted.
				foreach (var f in _files) f.Read();	// skips its own history - only what is observed now counts
			}
			catch { }
			_rejectsFrom = DateTime.Now;
			// Each tick polls event sources, text tails, VPN rejects, web logs and FTP logs in
			// that order; the web and FTP polls are wrapped so a failure in one does not stop the
			// rest.
			_poll = new Timer(_ => { foreach (var s in _sources) Poll(s); foreach (var f in _files) f.Read(); PollVpnRejects(); try { PollWeb(); } catch { } try { PollFtp(); } catch { } }, null, 10000, 10000);
			_log("failed-login protection: watching " + String.Join(", ", _sources.Select(s => s.Log.Replace("Microsoft-Windows-", "")).ToArray()) +
				String.Join("", _files.Select(f => ", " + f.Name).ToArray()));
		}

		/// <summary>
		/// Each query limits its log to the record ids or providers its parser handles; the SSH log
		/// is taken unfiltered.
		/// </summary>
		void AddEventLogs()
		{
			Add("Security", "*[System[(EventID=4625 or EventID=4771 or EventID=4768 or EventID=6273 or EventID=6272 or EventID=4653 or EventID=4976)]]", ParseSecurity);
			Add("System", "*[System[(EventID=20271 or EventID=1035)]]", ParseSystem);
			Add("Application", "*[System[(EventID=18456 or EventID=258 or Provider[@Name='MySQL' or @Name='MariaDB' or @Name='PostgreSQL' or @Name='WinVNC4' or @Name='VNC Server' or @Name='vncserver' or @Name='WinVNC' or @Name='UltraVNC' or @Name='uvnc_service' or @Name='tvnserver' or @Name='TightVNC' or @Name='TightVNC Server' or @Name='TigerVNC' or @Name='TigerVNC Server'])]]", ParseApplication);
			Add("OpenSSH/Operational", "*", ParseSsh);
			Add("Microsoft-Windows-RemoteDesktopServices-RdpCoreTS/Operational", "*[System[(EventID=140)]]", ParseRdpCore);
		}

		/// <summary>
		/// Stops the timer, then disposes each watcher, ignoring errors from any single watcher.
		/// </summary>
		public void Stop()
		{
			if (_poll != null) _poll.Dispose();
			foreach (var s in _sources){ try { s.Watcher.Dispose(); } catch { } }	// disposing the watcher also disables it
		}

		/// <summary>
		/// Registers one event log: seeds LastId, LastTime and Bookmark from the newest record,
		/// then starts a watcher on the query. A log that is missing or unreadable throws into the
		/// catch and is simply not watched.
		/// </summary>
		void Add(string log, string query, Parser parse)
		{
			try
			{
				var src = new Source { Log = log, Query = query, Parse = parse };
				// The log may already hold a burst from before the service started - seed every source from its
				// own tail first, then listen only for what arrives after.
				using (var seed = new EventLogReader(new EventLogQuery(log, PathType.LogName) { ReverseDirection = true }))
				using (var newest = seed.ReadEvent())
					if (newest != null) { src.LastId = newest.RecordId ?? 0; src.LastTime = newest.TimeCreated ?? DateTime.MinValue; src.Bookmark = newest.Bookmark; }
				// The watcher uses the filtered query, while the seed read the whole log, so the
				// seed is the log's newest record of any kind.
				var watcher = new EventLogWatcher(new EventLogQuery(log, PathType.LogName, query));
				src.Watcher = watcher;
				// Each pushed record is disposed after Handle has used it.
				watcher.EventRecordWritten += (s, e) => { if (e.EventRecord != null) using (e.EventRecord) Handle(src, e.EventRecord); };
				watcher.Enabled = true;
				// A source is added only after its watcher is enabled, so the timer never polls a
				// half-built source.
				_sources.Add(src);
			}
			catch { }
		}

		/// <summary>
		/// Re-reads the log from the saved bookmark, or from its start when the log was empty at
		/// Start. Handle drops anything not newer than the last record seen, so records seen both
		/// by the watcher and here are counted once.
		/// </summary>
		void Poll(Source s)
		{
			try
			{
				EventBookmark mark;
				// Bookmark is read under the source lock because Handle may replace it from the
				// watcher thread.
				lock (s) mark = s.Bookmark as EventBookmark;
				using (var reader = mark != null ?
					new EventLogReader(new EventLogQuery(s.Log, PathType.LogName, s.Query), mark) :
					new EventLogReader(new EventLogQuery(s.Log, PathType.LogName, s.Query)))
				{
					EventRecord rec;
					while ((rec = reader.ReadEvent()) != null)
						using (rec) Handle(s, rec);
				}
			}
			catch { }
		}

		void Handle(Source s, EventRecord rec)
		{
			var id = rec.RecordId ?? 0;
			var time = rec.TimeCreated ?? DateTime.MinValue;
			lock (s)
			{
				// A record is skipped only when both its id and its time are not newer than the
				// last handled; an id of 0 always passes.
				if (id != 0 && id <= s.LastId && time <= s.LastTime) return;
				s.LastId = id;
				s.LastTime = time;
				// A record without a usable bookmark keeps the previous one.
				try { s.Bookmark = rec.Bookmark; } catch { }
			}
			try
			{
				var xml = new XmlDocument();
				xml.LoadXml(rec.ToXml());
				// The record's XML is parsed once and the parser's hit callback goes straight to
				// Count.
				s.Parse(new Ev { Id = rec.Id, ProviderName = rec.ProviderName }, xml,
					(ip, user, service) => Count(ip, user, service));
			}
			catch { }
		}

		/// <summary>
		/// Maps each Data element's Name attribute to its text, ignoring case; unnamed elements are
		/// left out and a repeated name keeps the last value.
		/// </summary>
		static Dictionary<string, string> Named(XmlDocument x)
		{
			var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (XmlNode n in x.GetElementsByTagName("Data"))
			{
				var name = n.Attributes != null ? n.Attributes["Name"] : null;
				if (name != null) d[name.Value] = n.InnerText;
			}
			return d;
		}
		/// <summary>
		/// Every Data element's text in document order, named or not.
		/// </summary>
		static List<string> Unnamed(XmlDocument x)
		{
			var list = new List<string>();
			foreach (XmlNode n in x.GetElementsByTagName("Data")) list.Add(n.InnerText);
			return list;
		}
		/// <summary>
		/// A missing key reads as "", so callers can test Length instead of null.
		/// </summary>
		static string Get(Dictionary<string, string> d, string k)
		{
			string v;
			return d.TryGetValue(k, out v) ? v : "";
		}
		/// <summary>
		/// Returns the first candidate from NetProfile.Addresses that passes CleanIp, so loopback
		/// and unspecified addresses are passed over; null when none does.
		/// </summary>
		static string FirstIp(string s)
		{
			foreach (var chunk in NetProfile.Addresses(s))
			{
				var ip = CleanIp(chunk);
				if (ip != null) return ip;
			}
			return null;
		}

		#endregion
	}
}
