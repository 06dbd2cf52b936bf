/*
 * Queries Active Directory for user objects whose dial-in permission is allowed
 * (msNPAllowDialin=TRUE). It returns one VpnAllowed per result with account names, disabled and
 * locked state, and last-logon and password-set times. The domain is taken from RootDSE's
 * defaultNamingContext, and the search is paged and time-limited. On any failure, the result is
 * null and error holds the message; on success, error stays null and the list may be empty.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace WinFwView
{
    /// <summary>
    /// One directory user. String fields are null when the attribute is missing, and dates are null
    /// when the attribute is missing or means never.
    /// </summary>
    public class VpnAllowed
    {
        public string User, Name, Upn;
        public bool Disabled;
        public bool Locked;            // lockoutTime != 0
        public DateTime? LastLogon;    // lastLogonTimestamp
        public DateTime? PwdSet;
    }

    // domain users whose dial-in permission is set to allow (msNPAllowDialin=TRUE)
    internal static class VpnAllowedAd
    {
        public static List<VpnAllowed> Query(out string error)
        {
            error = null;
            var list = new List<VpnAllowed>();
            try
            {
                using (var root = new DirectoryEntry("LDAP://RootDSE"))
                {
                    var naming = root.Properties["defaultNamingContext"].Value as string;
                    // A missing naming context is reported as the error "no domain" with a null
                    // list, not an empty list.
                    if (string.IsNullOrEmpty(naming)) { error = "no domain"; return null; }
                    using (var de = new DirectoryEntry("LDAP://" + naming))
                    using (var s = new DirectorySearcher(de,
                        "(&(objectCategory=person)(objectClass=user)(msNPAllowDialin=TRUE))",
                        new[] { "sAMAccountName", "displayName", "userPrincipalName", "userAccountControl",
                                "lastLogonTimestamp", "pwdLastSet", "lockoutTime" }))
                    {
                        // Paging lets results beyond the server's per-query size limit be
                        // returned. Both time limits cap each search at about 15 seconds on the
                        // client and the server.
                        s.PageSize = 500;
                        s.ClientTimeout = TimeSpan.FromSeconds(15);
                        s.ServerTimeLimit = TimeSpan.FromSeconds(15);
                        foreach (SearchResult r in s.FindAll())
                        {
                            // Returns the first value of a property, or null when the property is
                            // absent or has no values.
                            Func<string, object> P = property => r.Properties.Contains(property) && r.Properties[property].Count > 0
                                ? r.Properties[property][0] : null;
                            Func<string, DateTime?> FT = property =>
                            {
                                var value = P(property);
                                // Values that are not long, including missing ones, yield null.
                                if (!(value is long)) return null;
                                var raw = (long)value;
                                // 0 and 0x7FFFFFFFFFFFFFFF are the AD conventions for "never"
                                if (raw <= 0L || raw == long.MaxValue) return null;
                                // FromFileTime converts 100-nanosecond ticks since 1601 UTC into
                                // local time.
                                try { return DateTime.FromFileTime(raw); }
                                catch { return null; }         // malformed value from the server must not interrupt the entire list
                            };
                            // Bit 0x2 of userAccountControl marks a disabled account; a missing
                            // value counts as enabled.
                            var uac = P("userAccountControl") is int ? (int)P("userAccountControl") : 0;
                            list.Add(new VpnAllowed
                            {
                                User = P("sAMAccountName") as string,
                                Name = P("displayName") as string,
                                Upn = P("userPrincipalName") as string,
                                Disabled = (uac & 0x2) != 0,
                                Locked = FT("lockoutTime").HasValue,
                                LastLogon = FT("lastLogonTimestamp"),
                                PwdSet = FT("pwdLastSet")
                            });
                        }
                    }
                }
                // Reached only after every result has been added; an exception at any point
                // discards the partial list.
                return list;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }
    }
}
