using System;

namespace WinFwView
{
public class Ban
{
    public string Ip; public DateTime Banned;
    /// <summary>When this ban ends (null = forever).</summary>
    public DateTime? Expires;
    /// <summary>Why it was banned.</summary>
    public string Reason;
    public bool Auto;
    public int Attempts;
    public DateTime? LastAttempt;
    public int Offense = 1;
    /// <summary>Unbanned; the record goes with the next BanStore.Flush.</summary>
    public bool Removed;
    /// <summary>
    /// Expires goes through UtcTime.ToUtc before comparing with UtcNow; a null Expires never
    /// expires.
    /// </summary>
    public bool Expired => Expires.HasValue && DateTime.UtcNow > UtcTime.ToUtc(Expires.Value);
}
}
