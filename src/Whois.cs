/*
 * Resolves remote IP addresses to a short owner label and a country through the ip-api.com JSON
 * endpoints. Owner and Country never wait on the network: they normalize the address with Key,
 * then either return a cached answer or queue the key and return "". A single background thread
 * drains the shared queue in batches, stores the results and sleeps between requests for as long
 * as the rate-limit headers ask. All shared state is guarded by locking the owner dictionary.
 * Lookup is a separate blocking single-IP call that builds a multi-line description.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WinFwView
{
    /// <summary>Best-effort reverse-IP owner lookup, for tracing outbound connections.
    /// Answers are cached in memory. A failed batch is queued again; an IP without data is cached as "?".</summary>
    public static class Whois
    {
        // owner/ISP only -- no network, applicant, or registration contact details
        private static string Abbrev(string hay, string org, string isp)
        {
            // Pairs of a lowercase substring and a display label, checked in order against the
            // combined org/isp/AS text. The first pair whose substring appears anywhere in it
            // wins, so the order decides between overlapping keys.
            string[][] known = new string[][]
            {
                new[] { "cloudflare", "Cloudflare" }, new[] { "amazon", "AWS" }, new[] { "aws", "AWS" },
                new[] { "google", "Google" }, new[] { "microsoft", "Microsoft" }, new[] { "azure", "Azure" },
                new[] { "akamai", "Akamai" }, new[] { "fastly", "Fastly" }, new[] { "hetzner", "Hetzner" },
                new[] { "ovh", "OVH" }, new[] { "digitalocean", "DigitalOcean" }, new[] { "linode", "Linode" },
                new[] { "oracle", "Oracle" }, new[] { "facebook", "Meta" }, new[] { "meta platforms", "Meta" },
                new[] { "apple", "Apple" }, new[] { "telegram", "Telegram" }, new[] { "cloudfront", "AWS CloudFront" },
                new[] { "github", "GitHub" }, new[] { "deutsche telekom", "Telekom" }, new[] { "telekom", "Telekom" },
                new[] { "a1 telekom", "A1" }, new[] { "liberty global", "UPC" }, new[] { "upc", "UPC" },
                new[] { "edgecast", "Edgecast" }, new[] { "stackpath", "StackPath" }, new[] { "leaseweb", "LeaseWeb" },
                new[] { "hutchison drei", "Drei" }, new[] { "magenta", "Magenta" }, new[] { "vodafone", "Vodafone" },
                new[] { "swisscom", "Swisscom" }
            };
            // A null haystack becomes empty, and it is lowercased so the lowercase keys match any
            // casing.
            string l = (hay ?? "").ToLowerInvariant();
            foreach (string[] kv in known)
                if (l.Contains(kv[0])) return kv[1];

            // Fallback when no known name matches: take the first acceptable word, trying the
            // AS-name tail first, then org, then isp. For "AS64500 Example Hosting Ltd", AsName
            // gives "Example Hosting Ltd", and "Example" is returned.
            foreach (string src in new[] { AsName(hay, org, isp), org, isp })
            {
                if (string.IsNullOrEmpty(src)) continue;
                foreach (string w in src.Split(new[] { ' ', ',', '.', '-', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Strips leading characters that are not letters or digits, and trailing ones
                    // other than letters, digits, '&' or '+'. So "(Foo!" becomes "Foo" but "R&"
                    // stays.
                    string cand = Regex.Replace(w, @"^[^\p{L}\p{N}]+|[^\p{L}\p{N}&+]+$", "");
                    // Drops tokens shorter than three characters, such as country codes or
                    // legal-form suffixes.
                    if (cand.Length < 3) continue;
                    if (!Regex.IsMatch(cand, @"\p{L}")) continue; // must contain a letter, not be pure numbers/punct
                    if (GenericWords.Contains(cand.ToLowerInvariant())) continue;
                    // Skips AS-number tokens so a bare number never becomes the label.
                    if (Regex.IsMatch(cand, @"^AS\d+$", RegexOptions.IgnoreCase)) continue;
                    return cand; // original case is kept, e.g. "TELEKOM"
                }
            }
            // Every source was empty or held only generic, short or numeric words.
            return "?";
        }

        /// <summary>
        /// Holds lowercase words only; the default comparer is case-sensitive, which is why
        /// candidates are lowercased before the check.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> GenericWords =
            new System.Collections.Generic.HashSet<string>(new[]
            {
                "the", "host", "hosting", "hosted", "department", "network", "networks", "net", "data",
                "datacenter", "cloud", "server", "servers", "internet", "global", "telecom", "telecommunications",
                "communications", "comunicaciones", "comunicacoes", "services", "service", "solutions", "systems",
                "technologies", "technology", "tech", "group", "holding", "holdings", "company", "corporation",
                "corp", "llc", "inc", "ltd", "limited", "gmbh", "sas", "srl", "spa", "bv", "ooo",
                "private", "public", "online", "digital", "web", "ip", "isp", "provider"
            });

        // the AS-name segment after the number ("AS13335 Cloudflare, Inc.")
        private static string AsName(string hay, string org, string isp)
        {
            // Matches an AS number followed by whitespace and captures the rest of the string.
            // Callers put the AS field last in the haystack, so the capture is the AS name.
            // Returns null when no AS number is present.
            Match m = Regex.Match(hay ?? "", @"\bas\d+\s+(.+)$", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        // Abbreviated owner and country per looked-up IP; LAN and loopback addresses are never looked up.
        private static readonly System.Collections.Generic.Dictionary<string, string> _owner = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// Same keys as _owner: the country is stored together with the owner, or "" when there was
        /// no data.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> _country = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// Keys waiting for the worker, taken from the front; priority requests and retried batches
        /// go in at the front.
        /// </summary>
        private static readonly System.Collections.Generic.LinkedList<string> _queue = new System.Collections.Generic.LinkedList<string>();
        /// <summary>
        /// A key stays here from queuing until its result is stored, including while its batch is
        /// in flight or being retried. This stops it from being queued twice.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _pending = new System.Collections.Generic.HashSet<string>();

        public static string Country(string ip)
        {
            // Returns "" for the same inputs that Owner answers without a lookup.
            if (string.IsNullOrEmpty(ip) || ip == "-" || IsLan(ip) || IsLoopback(ip)) return "";
            // Only queues the lookup; the returned label is ignored.
            Owner(ip); // queue it if not seen yet
            lock (_owner)
            {
                string cn;
                // Returns "" until the worker has stored a result, and also when the lookup found
                // no country.
                return _country.TryGetValue(Key(ip), out cn) ? cn : "";
            }
        }

        // IPv6 is keyed by its NetProfile.AttackKey prefix, IPv4 by its canonical form; unparsable input as-is.
        private static string Key(string ip)
        {
            // A null canonical form means the text did not parse, so it is used as the key
            // unchanged.
            string c = NetProfile.Canon(ip);
            if (c == null) return ip;
            if (c.IndexOf(':') < 0) return c;
            string k = NetProfile.AttackKey(c);
            int slash = k.IndexOf('/');
            // Uses the part of the AttackKey result before the slash, so IPv6 addresses in the
            // same prefix share one cache entry and one lookup. Without a slash, the canonical
            // address is used.
            return slash > 0 ? k.Substring(0, slash) : c;
        }

        public static string Owner(string ip)
        {
            return Owner(ip, false);
        }

        // 'priority' puts the request at the front of the worker queue. Returns "" until the answer is cached.
        public static string Owner(string ip, bool priority)
        {
            // "-" is treated as a placeholder for no address.
            if (string.IsNullOrEmpty(ip) || ip == "-") return "";
            if (IsLan(ip)) return "LAN";                  // RFC1918: no lookup needed
            if (IsLoopback(ip)) return "local";            // IPv4/IPv6 loopback
            // The LAN and loopback checks above run on the raw input; only real lookups are
            // normalized.
            ip = Key(ip);
            lock (_owner)
            {
                string o;
                // A cached "?" is also returned, so IPs without data are never looked up again.
                if (_owner.TryGetValue(ip, out o)) return o;
                if (_pending.Contains(ip))
                {
                    // A non-priority call for an already pending key changes nothing.
                    if (priority) { _queue.Remove(ip); _queue.AddFirst(ip); } // bump an already-queued lookup
                }
                else if (priority)
                {
                    _pending.Add(ip);
                    // Priority requests ignore MaxQueue.
                    _queue.AddFirst(ip);
                }
                else if (_queue.Count < MaxQueue)
                {
                    _pending.Add(ip);
                    // Once the queue holds MaxQueue keys, non-priority requests are dropped
                    // without being marked pending, so a later call can try again.
                    _queue.AddLast(ip);
                }
                // queue full: not queued
                StartWorker();
                // "" means not known yet, even if the key was just queued.
                return "";
            }
        }

        private const int MaxQueue = 2000;
        private const int BatchSize = 100; // ip-api batch endpoint takes up to 100 per request

        /// <summary>
        /// Read and written only under the _owner lock: StartWorker is called from inside it, and
        /// the thread clears the field inside it.
        /// </summary>
        private static System.Threading.Thread _worker;

        // One background worker sends queued IPs to the ip-api.com batch endpoint; it exits when the queue is empty.
        private static void StartWorker()
        {
            // Because a caller adds its key and checks the worker under the same lock the thread
            // holds when it exits on an empty queue, no queued key is left without a running
            // worker.
            if (_worker != null && _worker.IsAlive) return;   // the worker dies when it idles, so restart on demand
            _worker = new System.Threading.Thread(() =>
            {
                for (;;)
                {
                    var batch = new System.Collections.Generic.List<string>();
                    lock (_owner)
                    {
                        if (_queue.Count == 0) { _worker = null; return; }
                        while (batch.Count < BatchSize && _queue.Count > 0)
                        {
                            // Takes up to BatchSize keys from the front; they remain in _pending
                            // while in flight.
                            batch.Add(_queue.First.Value); _queue.RemoveFirst();
                        }
                    }
                    // BatchLookup tells how long to wait before the next request
                    int wait;
                    // The HTTP call runs outside the lock, so Owner and Country callers are not
                    // blocked by the network.
                    var res = BatchLookup(batch, out wait);
                    lock (_owner)
                    {
                        // The failed batch is re-added in reverse with AddFirst, which restores
                        // its original order at the front, ahead of anything queued meanwhile.
                        if (res == null)
                        {
                            // whole-batch failure (network/429): keep them queued, retry after the wait
                            for (int i = batch.Count - 1; i >= 0; i--) _queue.AddFirst(batch[i]);
                        }
                        else
                        {
                            foreach (string k in batch)
                            {
                                string[] r;
                                // A key missing from a successful response is cached as "?" with
                                // no country and is not retried.
                                if (!res.TryGetValue(k, out r)) r = new[] { "?", "" }; // no data for this IP
                                _owner[k] = r[0];
                                _country[k] = r[1];
                                // Cleared only after the result is stored, so a concurrent Owner
                                // call sees either pending or cached.
                                _pending.Remove(k);
                            }
                        }
                    }
                    // always pause between batches, also after a success
                    System.Threading.Thread.Sleep(Math.Max(wait, 500));
                }
            }) { IsBackground = true, Name = "Quametix owner lookups" };
            _worker.Start();
        }

        // Returns owner + country per queried IP, or null when the whole request failed
        // (429/network/parse); per-IP failures come back as "?"/"" entries.
        private static System.Collections.Generic.Dictionary<string, string[]> BatchLookup(System.Collections.Generic.List<string> ips, out int wait)
        {
            // Default pause of 4200 ms when the headers show no exhausted window; the worker never
            // sleeps less than 500 ms.
            wait = 4200;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create("http://ip-api.com/batch?fields=status,query,isp,org,as,country");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "Quametix";
                req.Timeout = 15000;
                byte[] body = Encoding.UTF8.GetBytes(
                    new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ips));
                using (Stream s = req.GetRequestStream()) { s.Write(body, 0, body.Length); }
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    int rl, ttl;
                    // Both headers must parse and the remaining count must be zero or less. With
                    // X-Rl 0 and X-Ttl 37, the wait becomes 38000 ms.
                    if (int.TryParse(resp.Headers["X-Rl"], out rl) && int.TryParse(resp.Headers["X-Ttl"], out ttl) && rl <= 0)
                        wait = (ttl + 1) * 1000; // window exhausted: wait it out
                    string s;
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) s = sr.ReadToEnd();
                    // The serializer gives object[] for a JSON array and dictionaries for objects.
                    // A body that is not an array yields an empty map, which the worker treats as
                    // success and caches every key as "?".
                    var arr = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(s) as object[];
                    var map = new System.Collections.Generic.Dictionary<string, string[]>();
                    if (arr != null)
                        for (int i = 0; i < arr.Length; i++)
                        {
                            var o = arr[i] as System.Collections.Generic.Dictionary<string, object>;
                            if (o == null) continue;
                            // Missing or null fields read as "".
                            Func<string, string> g = k => { object v; return o.TryGetValue(k, out v) && v != null ? v.ToString() : ""; };
                            // ip-api echoes 'query'; when the lengths agree, the request order is the contract
                            string ip = (arr.Length == ips.Count) ? ips[i] : g("query");
                            // A non-success entry is stored as "?" with no country, which ends
                            // lookups for that key.
                            if (g("status") != "success") { map[ip] = new[] { "?", "" }; continue; } // private/reserved/unknown: resolve it, no retries
                            // the brand list is matched against org, isp and AS name together
                            map[ip] = new[] { Abbrev(g("org") + " " + g("isp") + " " + g("as"), g("org"), g("isp")), g("country") };
                        }
                    return map;
                }
            }
            catch (WebException we)
            {
                var hr = we.Response as HttpWebResponse;
                // On HTTP 429, the wait is X-Ttl plus one second: a TTL of 12 gives 13000 ms, and
                // without the header it is 60000 ms.
                if (hr != null && hr.StatusCode == (HttpStatusCode)429)
                {
                    int ttl;
                    wait = (int.TryParse(hr.Headers["X-Ttl"], out ttl) ? ttl + 1 : 60) * 1000;
                    return null;
                }
                // Other web errors, and any other exception below, pause 30 s and return null so
                // the batch is re-queued.
                wait = 30000;
                return null;
            }
            catch { wait = 30000; return null; }
        }

        // Single-IP lookup: abbreviated owner, country through the out parameter.
        private static string AbbrevLookup(string ip, out string country)
        {
            // Stays "" unless the response reports success.
            country = "";
            try
            {
                // Adds TLS 1.1 and 1.2 to the process-wide protocol set; an exception from this is
                // ignored.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "Quametix");
                    wc.Encoding = System.Text.Encoding.UTF8;
                    string j = wc.DownloadString("http://ip-api.com/json/" + ip + "?fields=status,isp,org,as,country");
                    // Any non-success status yields "?" with an empty country.
                    if (First(j, "\"status\"\\s*:\\s*\"(\\w+)\"") != "success") return "?";
                    country = First(j, "\"country\"\\s*:\\s*\"([^\"]*)\"") ?? "";
                    string org = First(j, "\"org\"\\s*:\\s*\"([^\"]*)\"") ?? "";
                    string isp = First(j, "\"isp\"\\s*:\\s*\"([^\"]*)\"") ?? "";
                    string asn = First(j, "\"as\"\\s*:\\s*\"([^\"]*)\"") ?? "";
                    // Builds the same haystack shape as the batch path, so both give the same
                    // labels.
                    return Abbrev(org + " " + isp + " " + asn, org, isp);
                }
            }
            catch { return "?"; }
        }

        // private ranges as decided by NetProfile.IsPrivate
        private static bool IsLan(string ip)
        {
            return NetProfile.IsPrivate(ip);
        }

        private static bool IsLoopback(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            // A purely textual test: any string starting with "127." or exactly "::1".
            return ip.StartsWith("127.") || ip == "::1";
        }

        public static string Lookup(string ip)
        {
            // Always returns display text, never throws; failures come back as "ip  ->  reason".
            if (string.IsNullOrEmpty(ip) || ip == "-") return "no IP";
            try
            {
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "Quametix");
                    string j = wc.DownloadString("http://ip-api.com/json/" + ip +
                        "?fields=status,message,country,regionName,city,isp,org,as,query");
                    // The error reason is the response's message field, or "no data".
                    if (First(j, "\"status\"\\s*:\\s*\"(\\w+)\"") != "success")
                        return ip + "  ->  " + (First(j, "\"message\"\\s*:\\s*\"([^\"]+)\"") ?? "no data");
                    string org = First(j, "\"org\"\\s*:\\s*\"([^\"]*)\"");
                    string isp = First(j, "\"isp\"\\s*:\\s*\"([^\"]*)\"");
                    string asn = First(j, "\"as\"\\s*:\\s*\"([^\"]*)\"");
                    string country = First(j, "\"country\"\\s*:\\s*\"([^\"]*)\"");
                    string city = First(j, "\"city\"\\s*:\\s*\"([^\"]*)\"");
                    // org carries the human brand; isp is the network operator
                    string who = !string.IsNullOrEmpty(org) ? org : (!string.IsNullOrEmpty(isp) ? isp : "?");
                    // The result is the IP, a blank line, then the owner, the AS line if present
                    // and "city, country", each on its own line.
                    string loc = ip + "\n\n" + who;
                    if (!string.IsNullOrEmpty(asn)) loc += "\n" + asn;
                    // Empty parts are dropped, so only one of city and country may appear, without
                    // a comma.
                    string place = string.Join(", ", new[] { city, country }
                        .Where(x => !string.IsNullOrEmpty(x)).ToArray());
                    if (place.Length > 0) loc += "\n" + place;
                    return loc;
                }
            }
            catch (Exception ex) { return ip + "  ->  lookup failed: " + ex.Message; }
        }

        private static string First(string s, string pat)
        {
            // Fields are read by regex from the raw JSON text and take the first match; no JSON
            // parser is used.
            Match m = Regex.Match(s, pat);
            // Returns null when the field is absent; matched values are passed through Unescape.
            return m.Success ? Unescape(m.Groups[1].Value) : null;
        }

        // the regex-based reader leaves \uXXXX escapes in place; decode them. Unicode escape sequences only.
        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf("\\u", StringComparison.Ordinal) < 0) return s;
            return Regex.Replace(s, @"\\u([0-9a-fA-F]{4})",
                m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }
    }
}
