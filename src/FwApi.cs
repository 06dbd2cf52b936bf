using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace WinFwView {
	/// <summary>Operations on firewall rules through the firewall COM API
	/// (HNetCfg.FwPolicy2), plus read access to the raw rule definitions stored
	/// in the registry.</summary>
	internal static class FwApi {
		/// <summary>
		/// Each thread sees its own value. DeleteExact reads it right after DeleteRule on the same
		/// thread.
		/// </summary>
		[ThreadStatic]
		public static string LastError;

		/// <summary>Resolves indirect strings like @{...?ms-resource://...}.</summary>
		[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
		static extern int SHLoadIndirectString(string source, StringBuilder outBuf, int outSize, IntPtr reserved);
		/// <summary>Resolves an indirect string starting with '@'; any other string, or one
		/// that cannot be resolved, is returned as it is.</summary>
		static string Resolve(string s) {
			// Null becomes "", so callers never get null back.
			if(string.IsNullOrEmpty(s) || s[0] != '@')
				return s ?? "";
			try {
				var buf = new StringBuilder(512);
				// Returns 0 on success. Results longer than 512 characters do not fit the buffer.
				return SHLoadIndirectString(s, buf, buf.Capacity, IntPtr.Zero) == 0
					? buf.ToString()
					: s;
			} catch {
				return s;
			}
		}

		/// <summary>Raw definitions from the local and the policy rule stores in the
		/// registry, in the form "value name: definition", keyed by name, direction and
		/// program. Cached for 60 seconds.</summary>
		private static Dictionary<string,string> _raw;
		private static DateTime _rawAt = DateTime.MinValue;

		/// <summary>
		/// The key is "name|dir|app", lower-cased and trimmed. RawDefinitions relies on the name
		/// coming first.
		/// </summary>
		private static string RawKey(string name, string dir, string app) {
			// app is compared case-insensitive, with environment variables expanded.
			string a = string.IsNullOrEmpty(app) ? "" :
				Environment.ExpandEnvironmentVariables(app).Trim().ToLowerInvariant();
			return (name ?? "").Trim().ToLowerInvariant() + "|"
				+ (dir ?? "").Trim().ToLowerInvariant() + "|" + a;
		}

		private static Dictionary<string,string> RawIndex() {
			lock(typeof(FwApi)) {
				// The index is rebuilt at most every 60 seconds. The lock keeps concurrent callers
				// from building it twice.
				if(_raw != null && (DateTime.UtcNow - _rawAt).TotalSeconds < 60)
					return _raw;
				var idx = new Dictionary<string,string>();
				var stores = new[] {
					@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules", // local rules (store)
					@"SOFTWARE\Policies\Microsoft\WindowsFirewall\FirewallRules"                               // GPO rules
				};
				foreach(var sub in stores) {
					try {
						using(var k = Registry.LocalMachine.OpenSubKey(sub)) {
							if(k == null) continue;
							foreach(var name in k.GetValueNames()) {
								var def = k.GetValue(name) as string;
								if(string.IsNullOrEmpty(def)) continue;
								string rname = "", dir = "", app = "";
								// the definition has the form v2.xx|Action=Allow|
								// Dir=Out|App=...|Name=...; Name is resolved,
								// Dir and App are taken as they are.
	foreach(var part in def.Split('|')) {
									int eq = part.IndexOf('=');
									// Skips parts without '=' or with an empty key, such as the
									// leading version part.
									if(eq <= 0) continue;
									var pk = part.Substring(0, eq);
									var pv = part.Substring(eq + 1);
									if(pk == "Name")
										rname = Resolve(pv);
									else if(pk == "Dir") dir = pv;
									else if(pk == "App") app = pv;
								}
								// A later entry with the same key replaces an earlier one. The
								// policy store is read second, so its definition wins.
								idx[RawKey(rname, dir, app)] =
									name + ": " + def;
}
}
} catch {
}
}
_raw = idx;
_rawAt = DateTime.UtcNow;
return idx;
}
}

/// <summary>The raw definition matching the rule's name, direction and program, or null.</summary>
public static string RawDefinition(FwRule r) {
    if(r == null) return null;
    string def;
    // Matches only when r.Dir uses the same words as the registry's Dir= part. Both are compared
    // lower-case.
    return RawIndex().TryGetValue(RawKey(r.Name, r.Dir, r.Program), out def) ? def : null;
}

/// <summary>All raw definitions stored under the given rule name (there can be more
/// than one, e.g. for different directions or programs).</summary>
public static List<string> RawDefinitions(string name) {
    // The trailing "|" keeps "foo" from matching keys of "foobar".
    string pre = (name ?? "").Trim().ToLowerInvariant() + "|";
    return RawIndex().Where(kv => kv.Key.StartsWith(pre, StringComparison.Ordinal))
                     .Select(kv => kv.Value).ToList();
}

/// <summary>Whether the rule's raw definition holds a "|TTK=" or "|TTK2_" part.</summary>
public static bool HiddenRemoteScope(FwRule r) {
    String raw = RawDefinition(r);
    return raw != null && (raw.IndexOf("|TTK=", StringComparison.Ordinal) >= 0
            || raw.IndexOf("|TTK2_", StringComparison.Ordinal) >= 0);
}

// ---------------------------------------------------------------- service ---------------------------------------------

private static object Prop(object o, string name, params object[] args) {
    return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, args);
}
private static object Policy() {
    // false: a missing ProgID gives null instead of an exception.
    Type t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", false);
    return t == null ? null : Activator.CreateInstance(t);
}
/// <summary>One of the domain/private/public bits (NET_FW_PROFILE_TYPE2);
/// 0 for any other or no profile.</summary>
public static int ProfileBit(string profile) {
    switch((profile ?? "").ToLowerInvariant()) {
        case "domain":  return 0x1;
        case "private": return 0x2;
        case "public":  return 0x4;
        default:        return 0;
    }
}
/// <summary>Whether the firewall is on for the profile, or null if it cannot be read.</summary>
public static bool? Enabled(string profile) {
    // An unknown profile name passes 0 to the API. A failure there yields null.
    return Bool(Read(p => Prop(p, "FirewallEnabled", ProfileBit(profile))));
}
/// <summary>Whether all inbound connections are blocked for the profile, or null if it cannot be read.</summary>
public static bool? BlockAllInbound(string profile) {
    return Bool(Read(p => Prop(p, "BlockAllInboundTraffic", ProfileBit(profile))));
}
/// <summary>Default inbound action for the profile: 0 block, 1 allow.</summary>
public static int? DefaultInbound(string profile) {
    return Int(Read(p => Prop(p, "DefaultInboundAction", ProfileBit(profile))));
}
public static int? DefaultOutbound(string profile) {
    return Int(Read(p => Prop(p, "DefaultOutboundAction", ProfileBit(profile))));
}
/// <summary>Currently active profiles as a NET_FW_PROFILE_TYPE2 bit field (1 domain, 2 private, 4 public).</summary>
public static int? CurrentProfiles() {
    return Int(Read(p => Prop(p, "CurrentProfileTypes")));
}
public static string ProfileNames(int mask) {
    // 0x7fffffff also passes this test and is shown as all three profiles.
    if((mask & 7) == 7) return "Domain,Private,Public";
    var l = new List<string>();
    if((mask & 0x1) != 0) l.Add("Domain");
    if((mask & 0x2) != 0) l.Add("Private");
    if((mask & 0x4) != 0) l.Add("Public");
    return string.Join(",", l.ToArray());
}

/// <summary>All rules from FwPolicy2 in the order the API returns them, numbered from 1,
/// or null if COM is not available.</summary>
public static List<FwRule> Rules() {
    object policy = null, rules = null;
    try {
        policy = Policy();
        if(policy == null) return null;
        rules = Prop(policy, "Rules");
        var list = new List<FwRule>();
        int n = 0;
        foreach(object r in (System.Collections.IEnumerable)rules) {
            try {
                var rule = ToFwRule(r);
                // Only rules that convert get a number, so numbers stay gapless when a rule fails.
                rule.Num = ++n;
                list.Add(rule);
            } catch {
            } finally { Release(r); }
        }
        return list;
    } catch {
        return null;
    } finally {
        Release(rules);
        Release(policy);
    }
}

/// <summary>The rule stored under the given name, or null if not found.</summary>
public static FwRule Find(string name) {
    if(string.IsNullOrEmpty(name)) return null;
    object policy = null, rules = null, r = null;
    try {
        policy = Policy();
        if(policy == null) return null;
        rules = Prop(policy, "Rules");
        // Item throws when no rule has that name. The catch turns this into null.
        r = rules.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null,
            rules, new object[] { name });
        return r == null ? null : ToFwRule(r);
    } catch {
        return null;
    } finally {
        Release(r);
        Release(rules);
        Release(policy);
    }
}
/// <summary>Whether a rule with the given name exists.</summary>
public static bool Exists(string name) { return Find(name) != null; }

/// <summary>Names with the given prefix (OrdinalIgnoreCase) -> the remote addresses list
/// of the first rule found with that name. Reads all rules in one pass,
/// for cleanup compares.</summary>
public static Dictionary<string,string> RulesWithPrefix(string prefix) {
    var d = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    object policy = null, rules = null;
    try {
        policy = Policy();
        if(policy == null) return d;
        rules = Prop(policy, "Rules");
        foreach(object r in (System.Collections.IEnumerable)rules) {
            try {
                string nm = Str(Prop(r, "Name"));
                if(nm.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && !d.ContainsKey(nm))
                    d[nm] = Str(Prop(r, "RemoteAddresses"));
} catch {
} finally { Release(r); }
}
} catch {
} finally { Release(rules); Release(policy); }
return d;
}

/// <summary>Inbound or outbound block rule for the remote addresses list (any
/// protocol/port, all profiles) under the name given; an existing rule of that
/// name is updated.</summary>
public static bool SetBlockRule(string name, bool inbound, string remoteAddresses,
        string description, string grouping) {
    LastError = null;
    if(string.IsNullOrEmpty(name) || string.IsNullOrEmpty(remoteAddresses)
            || remoteAddresses == "*") { LastError = "no address list"; return false; }
    // Noted before the change is tried, even if it then fails.
    OwnChanges.Note(name);
    object policy = null, rules = null, rule = null;
    bool created = false;
    try {
        policy = Policy();
        if(policy == null) { LastError = "firewall API not available"; return false; }
        rules = Prop(policy, "Rules");
        try {
            // Item throws for an unknown name. That case means a new rule is created.
            rule = rules.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null,
                rules, new object[] { name });
        } catch {
            rule = null;
        }
        if(rule == null) {
            Type t = Type.GetTypeFromProgID("HNetCfg.FWRule", false);
            if(t == null) return false;
            rule = Activator.CreateInstance(t);
            created = true;
            Set(rule, "Name", name);
            Set(rule, "Direction", inbound ? 1 : 2);
            Set(rule, "Action", 0);          // block
            // 0x7fffffff sets every profile bit.
            Set(rule, "Profiles", 0x7fffffff); // all profiles
            // InterfaceTypes only for new rules; on existing ones leave as they are.
            Set(rule, "InterfaceTypes", "All");
        }
        Set(rule, "Description", description ?? "");
        if(!string.IsNullOrEmpty(grouping))
            Set(rule, "Grouping", grouping);
        Set(rule, "RemoteAddresses", remoteAddresses);
        Set(rule, "Enabled", true); // turns a disabled rule on again
        // An existing rule is changed through its own properties. Only a new rule needs Add, after
        // all its properties are set.
        if(created)
            rules.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null,
                rules, new [] { rule });
        return true;
    } catch(Exception e) {
        // InvokeMember wraps the COM error in a TargetInvocationException, so the inner exception
        // holds the real message.
        LastError = ProblemReport.Describe(e.InnerException ?? e)
            + (created ? " (new rule)" : " (existing rule)");
        return false;
    } finally {
        Release(rule);
        Release(rules);
        Release(policy);
    }
}

/// <summary>Narrows every rule with the given name whose remote scope is still open
/// (empty or "*") to the given addresses, without removing the rule. If the firewall
/// rejects the full list, the list without IPv6 addresses is tried, then also without
/// multicast and broadcast addresses. Returns the number of rules changed; error holds
/// the last problem, if any.</summary>
public static int RestrictRemote(string name, string addresses, out string error) {
    error = null;
    int changed = 0;
    if(string.IsNullOrEmpty(name) || string.IsNullOrEmpty(addresses)
            || addresses == "*") { error = "no address list"; return 0; }
    OwnChanges.Note(name);
    // Entries are trimmed and empty ones dropped before the candidates are built.
    var all = addresses.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    var candidates = new List<string> { string.Join(",", all.ToArray()) };
    var v4 = all.Where(x => x.IndexOf(':') < 0).ToList();
    if(v4.Count > 0 && v4.Count < all.Count)
        candidates.Add(string.Join(",", v4.ToArray()));
    // Only the "224." prefix and the limited broadcast address are dropped here.
    var unicast = v4.Where(x => !x.StartsWith("224.") && x != "255.255.255.255").ToList();
    if(unicast.Count > 0 && unicast.Count < v4.Count)
        candidates.Add(string.Join(",", unicast.ToArray()));
    object policy = null, rules = null;
    try {
        policy = Policy();
        if(policy == null) { error = "firewall API not available"; return 0; }
        rules = Prop(policy, "Rules");
        foreach(object r in (System.Collections.IEnumerable)rules) {
            try {
                if(!string.Equals(Str(Prop(r, "Name")), name, StringComparison.OrdinalIgnoreCase))
                    continue;
                string current = Str(Prop(r, "RemoteAddresses"));
                // A rule that already has a remote scope is left as it is.
                if(current.Length > 0 && current != "*") continue;
                Exception last = null;
                bool done = false;
                // Candidates are tried from the full list down. The first one the firewall accepts
                // stays set.
                foreach(string c in candidates) {
                    try {
                        Set(r, "RemoteAddresses", c);
                        done = true;
                        break;
                    } catch(Exception ex) {
                        last = ex.InnerException ?? ex;
                    }
                }
                if(done) changed++;
                else error = last != null ? last.Message : "rejected";
            } catch(Exception ex) {
                error = (ex.InnerException ?? ex).Message;
            } finally { Release(r); }
        }
    } catch(Exception e) {
        error = (e.InnerException ?? e).Message;
    } finally {
        Release(rules);
        Release(policy);
    }
    return changed;
}

/// <summary>
/// Compares the display strings built by ToFwRule. Enabled, InterfaceTypes and description are not
/// compared, so rules differing only there count as the same.
/// </summary>
private static bool Same(FwRule a, FwRule b) {
    return a.Name == b.Name && a.Dir == b.Dir && a.Action == b.Action
        && a.Protocol == b.Protocol && a.LocalPort == b.LocalPort && a.RemotePort == b.RemotePort
        && a.LocalIp == b.LocalIp && a.RemoteIp == b.RemoteIp && a.Profiles == b.Profiles
        && string.Equals(a.Program ?? "", b.Program ?? "", StringComparison.OrdinalIgnoreCase);
}

// ---------------------------------------------------------------- duplicates ---------------------------------------------

public static int CountByName(string name) {
    var all = Rules();
    return all == null ? 0 : all.Count(r => r.Name == name);
}

/// <summary>Finds the COM rule that exactly matches the given rule and applies a
/// change to it (closure called with the COM object). Changing a rule by name
/// would affect every rule of that name when several exist.
/// null if ok, otherwise an error message.</summary>
private static string OnExact(FwRule target, Action<object> act) {
    object policy = null, rules = null;
    try {
        policy = Policy();
        if(policy == null) return "the firewall API is not available";
        rules = Prop(policy, "Rules");
        // The first rule that matches gets the change. The finally below still releases it after
        // the early return.
        foreach(object r in (System.Collections.IEnumerable)rules) {
            try {
                if(Same(ToFwRule(r), target)) {
                    act(r);
                    return null;
                }
} finally { Release(r); }
}
return "the rule was not found (changed meanwhile?) - refresh the rules (F5)";
} catch(Exception e) {
return e.Message;
} finally {
Release(rules);
Release(policy);
}
}

public static string SetEnabledExact(FwRule target, bool on) {
    OwnChanges.Note(target.Name);
    return OnExact(target, r => Set(r, "Enabled", on));
}
public static string RenameExact(FwRule target, string newName) {
    OwnChanges.Note(target.Name);
    OwnChanges.Note(newName);
    return OnExact(target, r => Set(r, "Name", newName));
}
/// <summary>Deletes the selected rule; other rules with the same name are not deleted.</summary>
public static string DeleteExact(FwRule target) {
    // Removal works by name, so with several rules of this name the target is first renamed. Only
    // then does deleting by the new name leave its namesakes alone.
    if(CountByName(target.Name) <= 1) {
        DeleteRule(target.Name);
        return LastError;
    }
    // A random 32-digit GUID ("N" format) makes the temporary name unique, so removal by that name
    // can only hit the renamed rule.
    string temp = "Quametix-delete-" + Guid.NewGuid().ToString("N");
    string err = RenameExact(target, temp);
    if(err != null) return err;
    DeleteRule(temp); // removes the temporary name; duplicates keep their own name
    return LastError;
}

public static string DupKey(FwRule r) {
    return string.Join("|", new[] { r.Name, r.Dir, r.Action, r.Protocol, r.LocalPort, r.RemotePort,
        r.LocalIp, r.RemoteIp, (r.Program ?? "").ToLowerInvariant(), r.Profiles });
}

/// <summary>Removes duplicates among the rules with the given name: for each set with the
/// same definition it keeps the first enabled one (otherwise the first one) and deletes the
/// others. Returns the number deleted, 0 on error.</summary>
public static int RemoveDuplicates(string name, out string error) {
    error = null;
    object policy = null, rules = null;
    OwnChanges.Note(name);
    try {
        policy = Policy();
        if(policy == null) { error = "the firewall API is not available"; return 0; }
        rules = Prop(policy, "Rules");
        var all = new List<FwRule>();
        foreach(object r in (System.Collections.IEnumerable)rules) {
            try { var f = ToFwRule(r); if(f.Name == name) all.Add(f); }
            finally { Release(r); }
        }
        // kill holds positions among the rules named name, in enumeration order. The second pass
        // counts positions the same way, so both passes must see those rules in the same order.
        var kill = new HashSet<int>();
        foreach(var g in all.Select((r, i) => new { r, i }).GroupBy(x => DupKey(x.r))
                .Where(g => g.Count() > 1)) {
            // x values are anonymous objects taken from g, so the reference compare below skips
            // exactly the kept one.
            var keep = g.FirstOrDefault(x => x.r.Enabled == "Yes") ?? g.First();
            foreach(var x in g)
                if(x != keep) kill.Add(x.i);
        }
        if(kill.Count == 0) return 0;
        // Two-step removal: rename the duplicates first (so the rest keep their name
        // and are not hit by removal by name) and remove them by the new name at the end.
        var doomed = new List<string>();
        int idx = -1;
        // The same rules collection is enumerated again. Positions are counted only over rules
        // whose name matches exactly (ordinal compare), as in the first pass.
        foreach(object r in (System.Collections.IEnumerable)rules) {
            try {
                if(Str(Prop(r, "Name")) != name) continue;
                idx++;
                if(!kill.Contains(idx)) continue;
                string tmp = "Quametix-dup-" + Guid.NewGuid().ToString("N");
                Set(r, "Name", tmp);
                doomed.Add(tmp);
            } finally { Release(r); }
        }
        // Removal by the temporary name hits only the renamed duplicate. An exception from Remove
        // is swallowed per name.
        foreach(string t in doomed)
            try { rules.GetType().InvokeMember("Remove", BindingFlags.InvokeMethod, null, rules, new object[] { t }); } catch {}
        return doomed.Count;
    } catch(Exception e) {
        error = e.Message;
        return 0;
    } finally {
        Release(rules);
        Release(policy);
    }
}

/// <summary>Removes the rules with the given name (at most 20 of them).</summary>
public static void DeleteRule(string name) {
    LastError = null;
    OwnChanges.Note(name);
    object policy = null, rules = null;
    try {
        policy = Policy();
        if(policy == null) { LastError = "the firewall API is not available"; return; }
        rules = Prop(policy, "Rules");
        // Each Exists call opens its own policy object. The loop stops after 20 removals even if
        // rules of that name remain.
        for(int i = 0; i < 20 && Exists(name); i++) // Remove takes one rule per call
            rules.GetType().InvokeMember("Remove", BindingFlags.InvokeMethod, null, rules, new object[] { name });
} catch(Exception e) {
    LastError = (e.InnerException ?? e).Message;
} finally { Release(rules); Release(policy); }
}

private static void Set(object o, string name, object value) {
    o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new[] { value });
}

private static FwRule ToFwRule(object r) {
    // Defaults used when a property comes back null or not convertible.
    int proto = Int(Prop(r, "Protocol")) ?? 256;  // 256: any protocol
    int dir = Int(Prop(r, "Direction")) ?? 1;     // 1 in, 2 out
    int act = Int(Prop(r, "Action")) ?? 1;        // 0 block, 1 allow
    int prof = Int(Prop(r, "Profiles")) ?? 0x7fffffff;
    string iface = Str(Prop(r, "InterfaceTypes"));
    return new FwRule {
        Name   = Str(Prop(r, "Name")),
        Enabled = (Bool(Prop(r, "Enabled")) ?? false) ? "Yes" : "No",
        Dir    = dir == 2 ? "Out" : "In",
        Action = act == 0 ? "Block" : "Allow",
        Protocol = proto == 6   ? "TCP"  :
                   proto == 17  ? "UDP"  :
                   proto == 1   ? "ICMPv4" :
                   proto == 58  ? "ICMPv6" :
                   proto == 256 ? "Any" :
                   proto.ToString(),
        LocalPort = (proto == 6 || proto == 17)
                    ? AnyIfStar(Str(Prop(r, "LocalPorts"))) : "",
        RemotePort = (proto == 6 || proto == 17)
                    ? AnyIfStar(Str(Prop(r, "RemotePorts"))) : "",
        LocalIp = Addresses(Str(Prop(r, "LocalAddresses"))),
        RemoteIp = Addresses(Str(Prop(r, "RemoteAddresses"))),
        Profiles = ProfileNames(prof),
        Program = NullIfEmpty(Str(Prop(r, "ApplicationName"))),
        InterfaceTypes = string.IsNullOrEmpty(iface) || iface.Equals("All", StringComparison.OrdinalIgnoreCase)
                    ? "Any" : iface
    };
}

/// <summary>Normalizes an address list: "*" or empty becomes "Any", and IPv4
/// entries with a dotted-decimal mask (as COM returns them) get a prefix length
/// (the number of 1-bits of the mask) instead.</summary>
private static string Addresses(string s) {
    s = AnyIfStar(s);   // "*" -> "Any" (as in the old parsers)
    if(s == "Any") return s;
    var parts = s.Split(',');
    for(int i = 0; i < parts.Length; i++) {
        var p = parts[i].Trim();
        int sl = p.IndexOf('/');
        if(sl > 0 && p.IndexOf('.', sl) > sl) {   // "ip/mask" with a dotted mask
            IPAddress m;
            if(IPAddress.TryParse(p.Substring(sl + 1), out m)
                    && m.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                // Counts every 1-bit of the four bytes, wherever it is.
                int bits = 0;
                foreach(byte b in m.GetAddressBytes())
                    for(int k = 0; k < 8; k++)
                        if((b & (0x80 >> k)) != 0) bits++;
                p = p.Substring(0, sl) + "/" + bits;
            }
        }
        parts[i] = p;
    }
    return string.Join(",", parts);
}

// ---------------------------------------------------------------- utilities ---------------------------------------------

private static object Read(Func<object, object> f) {
    object policy = null;
    try { policy = Policy(); return policy == null ? null : f(policy); }
    catch { return null; }
    finally { Release(policy); }
}
private static string AnyIfStar(string s) {
    // ",," pieces are dropped. A list of only commas becomes "Any".
    if(string.IsNullOrEmpty(s) || s == "*") return "Any";
    // Drop empty list pieces.
    var parts = new List<string>();
    foreach(var x in s.Split(',')) {
        var t = x.Trim();
        if(t.Length > 0) parts.Add(t);
    }
    return parts.Count == 0 ? "Any" : string.Join(",", parts.ToArray());
}
private static string NullIfEmpty(string s) { return string.IsNullOrEmpty(s) ? null : s; }
private static string Str(object o) { return o == null ? "" : o.ToString(); }
private static int? Int(object o)  { try { return o == null ? (int?)null : System.Convert.ToInt32(o); } catch { return null; } }
private static bool? Bool(object o) { try { return o == null ? (bool?)null : System.Convert.ToBoolean(o); } catch { return null; } }
private static void Release(object o) {
    // Errors while releasing are ignored so cleanup in finally blocks never throws.
    try { if(o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); } catch {}
}

}
}
