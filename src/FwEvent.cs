using System;

namespace WinFwView
{
    // One firewall event as FirewallLog.Parse fills it (Security log 5152/5156/5157 and the IPsec events).
    // For inbound events SrcIp is the peer (FirewallLog swaps the addresses), DstIp this computer.
    public class FwEvent
    {
        public DateTime Time;
        public string Action;          // "Allowed", "Blocked", "Dropped", "IPsec"
        public string Direction;       // "Inbound", "Outbound"
        public string Protocol;
        public int ProtoNum;
        public string SrcIp;
        public string DstIp;
        public int SrcPort;
        public int DstPort;
        public string Process;
        public int Pid;
        public string LayerName;
        public ulong FilterId;
        public string Service;         // svchost: the hosted service the packet belongs to
        public string ServiceInfo;
        public string Rule;            // name of the firewall rule that matched (set by the window)
        public string WinFilter;       // Windows' own filter name when no rule matched (default deny)
        public bool FromBannedIp;
        public string Kind;            // null = packet event; "ipsec" = IPsec negotiation/tunnel event
        public bool Failed;
        public bool Weak;
        public string RawLine;
    }
}
