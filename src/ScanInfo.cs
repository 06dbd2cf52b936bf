using System;

namespace WinFwView
{
    /// <summary>One port scan alert as the firewall logged it.</summary>
    public class ScanInfo
    {
        public DateTime Utc;        // when the threshold was hit (UTC)
        public string Ip;
        public int Ports;
        public bool Slow;
        public string Duration;     // only for slow scans
        public string Action;       // BLOCKED / OBSERVED
        public bool Banned;         // the scanner is on the banlist now
        public bool Trap;           // hit a configured trap port
        public string PortList = ""; // comma separated
        /// <summary>
        /// Only Utc is stored; the setter converts local time back to UTC.
        /// </summary>
        public DateTime Time { get { return UtcTime.ToLocal(Utc); } set { Utc = UtcTime.ToUtc(value); } }

        public string Line
        {
            get
            {
                // Trap alerts list the ports and ignore Ports, Slow and Duration.
                if (Trap) return "Trap port hit from " + Ip + "  -  " + PortList + "  (" + Action + ")";
                // For example, a slow scan with Ports 5 and Duration "4 min" reads "... 5 service
                // ports hit over 4 min (22,80)  (BLOCKED)".
                return (Slow ? "Slow port scan from " : "Port scan from ") + Ip + "  -  " + Ports + " service ports hit" + (Slow ? " over " + Duration : "") + (string.IsNullOrEmpty(PortList) ? "" : " (" + PortList + ")") + "  (" + Action + ")";
            }
        }
    }
}
