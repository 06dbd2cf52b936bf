using System;

namespace WinFwView
{
    // A VPN session: who it is, which address it has and where it comes from.
    public class VpnSession
    {
        public string User;        // AD account
        public string Domain;
        public string VpnIp;       // address assigned to the tunnel
        public string Device;      // VPN device / protocol
        public string Interface;   // tunnel interface name
        public string PublicIp;    // client's outside address
        public string Auth;        // authentication method
        public string Tunnel;
        /// <summary>
        /// Source for Duration.
        /// </summary>
        public long Seconds;
        public DateTime PublicSeen;
        public long BytesIn, BytesOut;

        public string Duration
        {
            get
            {
                var t = TimeSpan.FromSeconds(Seconds);
                // Seconds are dropped and minutes are padded: 93784 s gives "1 d 2 h 03 min".
                return (t.Days > 0 ? t.Days + " d " : "") + t.Hours + " h " + t.Minutes.ToString("00") + " min";
            }
        }
    }
}
