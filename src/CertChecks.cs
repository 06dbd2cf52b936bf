using System;
using System.Net;

namespace WinFwView {
// Recognises the background "is this certificate still valid?" check that Windows and other programs run before
// trusting a certificate. The check contacts the certificate authority's OCSP / CRL responder, usually over plain HTTP.
// Detect() works from a traffic row's destination host name, falling back to its reverse hostname.
// IsCertCheckRule() flags the outbound rule used for such lookups: Allow, Out, TCP to remote port 80, local port Any.
// Both only annotate. They do not change what is still in force.
public static class CertChecks {
    // Authority host suffixes. "*." means that host or any subdomain of it. Without it, only that exact host matches.
    private static readonly string[][] Hosts = {
        new[] {"*.pki.goog",              "Google Trust Services"},
        new[] {"*.digicert.com",          "DigiCert"},
        new[] {"*.lencr.org",             "Let's Encrypt"},
        new[] {"*.letsencrypt.org",       "Let's Encrypt"},           // parent domain of *.lencr.org, same CA
        new[] {"*.sectigo.com",           "Sectigo"},
        new[] {"*.comodoca.com",          "Sectigo (Comodo)"},
        new[] {"*.usertrust.com",         "Sectigo (USERTrust)"},
        new[] {"*.globalsign.com",        "GlobalSign"},
        new[] {"*.entrust.net",           "Entrust"},
        new[] {"*.godaddy.com",           "GoDaddy"},
        new[] {"*.starfieldtech.com",     "Starfield (GoDaddy)"},
        new[] {"*.amazontrust.com",       "Amazon Trust Services"},
        new[] {"crl.microsoft.com",       "Microsoft"},
        new[] {"mscrl.microsoft.com",     "Microsoft"},
        new[] {"oneocsp.microsoft.com",   "Microsoft"},
        new[] {"ocsp.msocsp.com",         "Microsoft"},
        new[] {"www.microsoft.com",       "Microsoft (www.microsoft.com/pki)"},
        new[] {"ctldl.windowsupdate.com", "Microsoft (trusted root list)"},
        new[] {"*.certum.pl",             "Certum"},
    };

    // The CA whose check this host name on port 80 or 443 serves, or <c>null</c>.
    public static string Issuer(string host, int port) {
        if (string.IsNullOrEmpty(host) || (port != 80 && port != 443)) return null;
        string h = host.Trim().TrimEnd('.').ToLowerInvariant();
        string hit = null;
        foreach (var r in Hosts) {
            string suf = r[0];
            bool isHit = suf.StartsWith("*.") ? (h == suf.Substring(2) || h.EndsWith(suf.Substring(1))) : (h == suf);
            if (isHit) { hit = r[1]; break; }
        }
        // Google Trust Services also serves CRLs from *.gstatic.com hosts. Only names containing "crl" count,
        // because gstatic.com hosts many other kinds of content.
        if (hit == null && h.EndsWith(".gstatic.com") && (h.Contains("crl"))) hit = "Google Trust Services";
        // Any other host that is named like an OCSP / CRL responder reads as a generic authority.
        if (hit == null && (h.StartsWith("ocsp.") || h.StartsWith("crl.") || h.Contains(".ocsp.") || h.Contains(".crl.")))
            hit = "a certificate authority";
        if (hit == null) return null;
        // On port 443 only host names that mention ocsp or crl count as a certificate check.
        if (port == 443 && (!h.Contains("ocsp") && !h.Contains("crl"))) return null;
        return hit;
    }

    // For one traffic row: the certificate check it was most likely making, or <b>null</b> for an ordinary connection.
    // The host name goes to <paramref name="host"/>, or the reverse hostname when that name matched.
    public static string Detect(FwEvent fe, out string host) {
        host = "";
        if (fe == null || !string.Equals(fe.Protocol, "TCP", StringComparison.OrdinalIgnoreCase)
            || (fe.DstPort != 80 && fe.DstPort != 443) || string.IsNullOrEmpty(fe.DstIp)) return null;
        try { host = DnsCache.Host(fe.DstIp) ?? ""; } catch { host = ""; }
        string who = Issuer(host, fe.DstPort);
        if (who != null) return who;
        string back = Reverse(fe.DstIp);
        if (!string.IsNullOrEmpty(back) && Issuer(back, fe.DstPort) != null) { host = back; return Issuer(back, fe.DstPort); }
        return null;
    }

    // reverse hostname of an IP, with a short timeout. null on timeout / none.
    private static string Reverse(string ip) {
        try {
            IPAddress a; if (!IPAddress.TryParse(ip, out a)) return null;
            var ar = Dns.BeginGetHostEntry(a, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(1500)) return null;
            return Dns.EndGetHostEntry(ar).HostName;
        } catch { return null; }
    }

    // Is this the rule used for certificate checks? It must be an <b>outbound</b> rule that is 'Allow' / 'Out' / 'TCP'
    // to remote port <c>80</c>, with the local port <c>Any</c> or empty.
    public static bool IsCertCheckRule(FwRule r) {
        return r != null
            && string.Equals(r.Action, "Allow", StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Dir, "Out", StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Protocol, "TCP", StringComparison.OrdinalIgnoreCase)
            && (r.RemotePort ?? "").Trim() == "80"
            && (string.IsNullOrEmpty(r.LocalPort) || r.LocalPort == "Any");
    }
}
}
