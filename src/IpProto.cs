/*
 * Translates IP protocol numbers 0–255 into short names and descriptions, and converts between
 * text a user typed, entries in the rule editor's list, and lowercase protocol tokens. The static
 * constructor parses the embedded pipe-delimited table into Table once and then derives
 * EditorChoices from it. All later methods only read that state. Name, Meaning and Official read
 * the table for display. ToEditorChoice maps stored protocol text onto an entry in EditorChoices.
 * ToNetsh turns such an entry back into a keyword or number, reading the number from its last
 * parentheses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace WinFwView
{
    /// <summary>
    /// Maps IP protocol numbers to names and back, so the view and the rule editor can show
    /// real protocol names instead of raw numbers.
    /// The full registry is the IANA table of IP protocol numbers, bundled as text and
    /// parsed at first use; the dictionaries below are built from it rather than hard-coded.
    /// Rules work with any number, but we expose friendlier choices in the editor
    /// with a raw-number option.
    /// </summary>
    internal static class IpProto
    {
        /// <summary>
        /// One record per line in the form number|short name|description. The parser keeps a line
        /// only when it splits into exactly three fields and the first field is an integer. Numbers
        /// 146 to 252 have no record, and Meaning labels exactly that range as unassigned.
        /// </summary>
        private const string Iana = "0|HOPOPT|IPv6 Hop-by-Hop Option\n1|ICMP|Internet Control Message Protocol\n2|IGMP|Internet Group Management Protocol\n3|GGP|Gateway-to-Gateway Protocol\n4|IP-in-IP|IPv4 encapsulation\n5|ST|Internet Stream Protocol\n6|TCP|Transmission Control Protocol\n7|CBT|Core Based Trees\n8|EGP|Exterior Gateway Protocol\n9|IGP|Interior Gateway Protocol (any private, e.g. Cisco IGRP)\n10|BBN-RCC-MON|BBN RCC Monitoring\n11|NVP-II|Network Voice Protocol\n12|PUP|Xerox PUP\n13|ARGUS|ARGUS\n14|EMCON|EMCON\n15|XNET|Cross Net Debugger\n16|CHAOS|Chaos\n17|UDP|User Datagram Protocol\n18|MUX|Multiplexing\n19|DCN-MEAS|DCN Measurement Subsystems\n20|HMP|Host Monitoring Protocol\n21|PRM|Packet Radio Measurement\n22|XNS-IDP|XEROX NS IDP\n23|TRUNK-1|Trunk-1\n24|TRUNK-2|Trunk-2\n25|LEAF-1|Leaf-1\n26|LEAF-2|Leaf-2\n27|RDP-REL|Reliable Data Protocol (not Remote Desktop)\n28|IRTP|Internet Reliable Transaction Protocol\n29|ISO-TP4|ISO Transport Protocol Class 4\n30|NETBLT|Bulk Data Transfer Protocol\n31|MFE-NSP|MFE Network Services Protocol\n32|MERIT-INP|MERIT Internodal Protocol\n33|DCCP|Datagram Congestion Control Protocol\n34|3PC|Third Party Connect Protocol\n35|IDPR|Inter-Domain Policy Routing Protocol\n36|XTP|Xpress Transport Protocol\n37|DDP|Datagram Delivery Protocol\n38|IDPR-CMTP|IDPR Control Message Transport Protocol\n39|TP++|TP++ Transport Protocol\n40|IL|IL Transport Protocol\n41|IPv6-tunnel|IPv6 encapsulation (6in4 / 6to4)\n42|SDRP|Source Demand Routing Protocol\n43|IPv6-Route|Routing Header for IPv6\n44|IPv6-Frag|Fragment Header for IPv6\n45|IDRP|Inter-Domain Routing Protocol\n46|RSVP|Resource Reservation Protocol\n47|GRE|Generic Routing Encapsulation\n48|DSR|Dynamic Source Routing Protocol\n49|BNA|Burroughs Network Architecture\n50|ESP|Encapsulating Security Payload (IPsec)\n51|AH|Authentication Header (IPsec)\n52|I-NLSP|Integrated Net Layer Security Protocol\n53|SWIPE|SwIPe (IP with encryption)\n54|NARP|NBMA Address Resolution Protocol\n55|MOBILE|IP Mobility (minimal encapsulation)\n56|TLSP|Transport Layer Security Protocol (Kryptonet)\n57|SKIP|Simple Key-Management for Internet Protocol\n58|ICMPv6|ICMP for IPv6\n59|IPv6-NoNxt|No Next Header for IPv6\n60|IPv6-Opts|Destination Options for IPv6\n61|HOST-INTERNAL|Any host internal protocol\n62|CFTP|CFTP\n63|LOCAL-NET|Any local network\n64|SAT-EXPAK|SATNET and Backroom EXPAK\n65|KRYPTOLAN|Kryptolan\n66|RVD|MIT Remote Virtual Disk Protocol\n67|IPPC|Internet Pluribus Packet Core\n68|DIST-FS|Any distributed file system\n69|SAT-MON|SATNET Monitoring\n70|VISA|VISA Protocol\n71|IPCU|Internet Packet Core Utility\n72|CPNX|Computer Protocol Network Executive\n73|CPHB|Computer Protocol Heart Beat\n74|WSN|Wang Span Network\n75|PVP|Packet Video Protocol\n76|BR-SAT-MON|Backroom SATNET Monitoring\n77|SUN-ND|SUN ND Protocol (temporary)\n78|WB-MON|WIDEBAND Monitoring\n79|WB-EXPAK|WIDEBAND EXPAK\n80|ISO-IP|International Organization for Standardization Internet Protocol\n81|VMTP|Versatile Message Transaction Protocol\n82|SECURE-VMTP|Secure Versatile Message Transaction Protocol\n83|VINES|VINES\n84|TTP/IPTM|TTP / Internet Protocol Traffic Manager\n85|NSFNET-IGP|NSFNET-IGP\n86|DGP|Dissimilar Gateway Protocol\n87|TCF|TCF\n88|EIGRP|Enhanced Interior Gateway Routing Protocol\n89|OSPF|Open Shortest Path First\n90|Sprite-RPC|Sprite RPC Protocol\n91|LARP|Locus Address Resolution Protocol\n92|MTP|Multicast Transport Protocol\n93|AX.25|AX.25 Frames\n94|IPIP|IP-within-IP Encapsulation Protocol\n95|MICP|Mobile Internetworking Control Protocol\n96|SCC-SP|Semaphore Communications Secure Protocol\n97|ETHERIP|Ethernet-within-IP Encapsulation\n98|ENCAP|Encapsulation Header\n99|PRIVATE-ENC|Any private encryption scheme\n100|GMTP|GMTP\n101|IFMP|Ipsilon Flow Management Protocol\n102|PNNI|PNNI over IP\n103|PIM|Protocol Independent Multicast\n104|ARIS|IBM ARIS (Aggregate Route IP Switching)\n105|SCPS|Space Communications Protocol Standards\n106|QNX|QNX\n107|A/N|Active Networks\n108|IPComp|IP Payload Compression Protocol\n109|SNP|Sitara Networks Protocol\n110|Compaq-Peer|Compaq Peer Protocol\n111|IPX-in-IP|IPX in IP\n112|VRRP|Virtual Router Redundancy Protocol\n113|PGM|PGM Reliable Transport Protocol\n114|0-HOP|Any 0-hop protocol\n115|L2TP|Layer Two Tunneling Protocol (v3)\n116|DDX|D-II Data Exchange\n117|IATP|Interactive Agent Transfer Protocol\n118|STP|Schedule Transfer Protocol\n119|SRP|SpectraLink Radio Protocol\n120|UTI|Universal Transport Interface Protocol\n121|SMP|Simple Message Protocol\n122|SM|Simple Multicast Protocol\n123|PTP|Performance Transparency Protocol\n124|IS-IS|IS-IS over IPv4\n125|FIRE|Flexible Intra-AS Routing Environment\n126|CRTP|Combat Radio Transport Protocol\n127|CRUDP|Combat Radio User Datagram\n128|SSCOPMCE|Service-Specific Connection-Oriented Protocol in a Multilink and Connectionless Environment\n129|IPLT|IPLT\n130|SPS|Secure Packet Shield\n131|PIPE|Private IP Encapsulation within IP\n132|SCTP|Stream Control Transmission Protocol\n133|FC|Fibre Channel\n134|RSVP-E2E-IGNORE|Reservation Protocol (RSVP) End-to-End Ignore\n135|Mobility-Header|Mobility Extension Header for IPv6\n136|UDP-Lite|Lightweight User Datagram Protocol\n137|MPLS-in-IP|Multiprotocol Label Switching Encapsulated in IP\n138|MANET|MANET Protocols\n139|HIP|Host Identity Protocol\n140|Shim6|Site Multihoming by IPv6 Intermediation\n141|WESP|Wrapped Encapsulating Security Payload\n142|ROHC|Robust Header Compression\n143|Ethernet|Ethernet (IPv6 segment routing)\n144|AGGFRAG|AGGFRAG encapsulation payload for ESP\n145|NSH|Network Service Header\n253|EXP-253|Experimentation and testing\n254|EXP-254|Experimentation and testing\n255|RESERVED|Reserved";

        /// <summary>
        /// Plain-language descriptions for a few numbers. Meaning returns these ahead of the
        /// table's own description.
        /// </summary>
        private static readonly Dictionary<int, string> Friendly;
        /// <summary>
        /// Maps each number to a pair: index 0 is the short name and index 1 is the description.
        /// Name searches scan it in enumeration order and stop at the first case-insensitive match.
        /// </summary>
        private static readonly Dictionary<int, string[]> Table;
        /// <summary>
        /// Fixed head of the editor list. The bare entries ("Any", TCP, UDP, ICMPv4, ICMPv6, ARP,
        /// RARP) carry no number suffix. The rest use the same "NAME (n)" form the generated
        /// entries use, so the duplicate check in the constructor skips their table counterparts.
        /// </summary>
        private static readonly string[] Common;
        /// <summary>
        /// Common, followed by one "NAME (n)" entry for every table number not already present. It
        /// leaves out 6, 17, 1 and 58, which Common lists under bare names.
        /// </summary>
        public static readonly string[] EditorChoices;

        /// <summary>
        /// Table must be complete before the choice list is built, because the loop that builds the
        /// list enumerates it.
        /// </summary>
        static IpProto()
        {
            Friendly = new Dictionary<int, string>
            {
                { 1, "ping / network control" },
                { 2, "multicast group membership" },
                { 4, "IPv4 tunnel" },
                { 41, "IPv6 carried over IPv4 (6in4 / 6to4)" },
                { 47, "tunnel - PPTP VPN, router links" },
                { 50, "IPsec VPN encryption" },
                { 51, "IPsec authentication" },
                { 58, "IPv6 network control" },
                { 88, "router protocol" },
                { 89, "router protocol" },
                { 103, "multicast routing" },
                { 112, "router redundancy" },
                { 115, "L2TPv3 tunnel" },
                { 132, "stream transport" }
            };

            Table = new Dictionary<int, string[]>();

            Common = new[]
            {
                "Any", "TCP", "UDP", "ICMPv4", "ICMPv6",
                "GRE (47)", "ESP (50)", "AH (51)", "IPv6-tunnel (41)",
                "IGMP (2)", "L2TP (115)", "SCTP (132)", "OSPF (89)",
                "VRRP (112)", "PIM (103)", "ARP", "RARP"
            };

            // Trimming removes stray spaces or a trailing carriage return before the split.
            // Malformed lines are dropped silently, and a repeated number would overwrite the
            // earlier record.
            foreach (string line in Iana.Split('\n'))
            {
                string[] parts = line.Trim().Split('|');
                int number;
                if (parts.Length == 3 && int.TryParse(parts[0], out number))
                    Table[number] = new[] { parts[1], parts[2] };
            }

            // Seeding the list with Common keeps the frequently used entries at the top, ahead of
            // the full numeric list.
            var choices = new List<string>(Common);
            foreach (KeyValuePair<int, string[]> entry in Table)
            {
                // For example, 47 yields "GRE (47)", which is already in Common and so is skipped.
                // 94 yields "IPIP (94)", which is appended.
                string choice = entry.Value[0] + " (" + entry.Key + ")";
                if (entry.Key != 6 && entry.Key != 17 && entry.Key != 1 && entry.Key != 58 && !choices.Contains(choice))
                    choices.Add(choice);
            }
            EditorChoices = choices.ToArray();
        }

        /// <summary>
        /// Accepts only an integer from 0 to 255 after trimming, and treats null as empty. Because
        /// int.TryParse allows a leading sign, "+6" gives 6. On failure n is left at -1, and
        /// ToEditorChoice relies on that value.
        /// </summary>
        public static bool TryNum(string s, out int n)
        {
            n = -1;
            int value;
            if (int.TryParse((s ?? "").Trim(), out value) && value >= 0 && value <= 255)
            {
                n = value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Text that is not a valid number comes back unchanged, with null or empty shown as "-".
        /// Number 0 is shown as "IP" rather than its table name. A number without a record, such as
        /// 200, becomes "IP-200". For example, " 47 " gives "GRE".
        /// </summary>
        public static string Name(string raw)
        {
            int number;
            if (!TryNum(raw, out number))
                return string.IsNullOrEmpty(raw) ? "-" : raw;
            if (number == 0)
                return "IP";
            string[] entry;
            return Table.TryGetValue(number, out entry) ? entry[0] : "IP-" + number;
        }

        /// <summary>
        /// TCP and UDP get an empty string. A Friendly entry wins over the table, so 47 gives the
        /// VPN wording instead of "Generic Routing Encapsulation". Numbers in the 146–252 gap are
        /// labelled unassigned, and anything else without a record, including negatives and values
        /// above 255, gives an empty string.
        /// </summary>
        public static string Meaning(int n)
        {
            if (n == 6 || n == 17)
                return "";
            string friendly;
            if (Friendly.TryGetValue(n, out friendly))
                return friendly;
            string[] entry;
            if (Table.TryGetValue(n, out entry))
                return entry[1];
            return n >= 146 && n <= 252 ? "unassigned protocol number" : "";
        }

        /// <summary>
        /// Always the table's description: Friendly is not consulted and TCP and UDP are not
        /// blanked. A number without a record gives an empty string.
        /// </summary>
        public static string Official(int n)
        {
            string[] entry;
            return Table.TryGetValue(n, out entry) ? entry[1] : "";
        }

        /// <summary>
        /// TCP, UDP, SCTP, UDP-Lite and DCCP are the five numbers treated as carrying port fields.
        /// </summary>
        public static bool HasPorts(int n)
        {
            return n == 6 || n == 17 || n == 132 || n == 136 || n == 33;
        }

        public static bool IsIcmp(int n)
        {
            // ICMPv4 and ICMPv6.
            return n == 1 || n == 58;
        }

        /// <summary>
        /// The v6 flag selects the ICMPv6 numbering, so the same message has different codes: an
        /// echo request is 8 for v4 but 128 for v6. An unlisted type gives an empty string.
        /// </summary>
        public static string IcmpType(int type, bool v6)
        {
            if (!v6)
            {
                switch (type)
                {
                    case 0: return "echo reply";
                    case 3: return "destination unreachable";
                    case 4: return "source quench";
                    case 5: return "redirect";
                    case 8: return "echo request (ping)";
                    case 9: return "router advertisement";
                    case 10: return "router solicitation";
                    case 11: return "time exceeded";
                    case 12: return "parameter problem";
                    case 13: return "timestamp";
                    case 14: return "timestamp reply";
                    default: return "";
                }
            }

            switch (type)
            {
                case 1: return "destination unreachable";
                case 2: return "packet too big";
                case 3: return "time exceeded";
                case 4: return "parameter problem";
                case 128: return "echo request (ping)";
                case 129: return "echo reply";
                case 130: return "multicast listener query";
                case 131: return "multicast listener report";
                case 132: return "multicast listener done";
                case 133: return "router solicitation";
                case 134: return "router advertisement";
                case 135: return "neighbor solicitation";
                case 136: return "neighbor advertisement";
                case 137: return "redirect";
                case 143: return "multicast listener report v2";
                default: return "";
            }
        }

        /// <summary>
        /// Tries the bare keywords first, then a numeric parse, then a case-insensitive search of
        /// table names, and finally looks for a choice ending in "(n)". For example, "gre" fails
        /// TryNum, the name search finds 47, and the result is "GRE (47)". Likewise "0" gives
        /// "HOPOPT (0)". ARP and RARP come back in upper case.
        /// </summary>
        public static string ToEditorChoice(string p)
        {
            p = (p ?? "").Trim();
            if (p.Length == 0 || p.Equals("Any", StringComparison.OrdinalIgnoreCase))
                return "Any";

            string upper = p.ToUpperInvariant();
            if (upper == "TCP" || upper == "6") return "TCP";
            if (upper == "UDP" || upper == "17") return "UDP";
            if (upper == "ICMP" || upper == "ICMPV4" || upper == "1") return "ICMPv4";
            if (upper == "ICMPV6" || upper == "58") return "ICMPv6";
            if (upper == "ARP" || upper == "RARP") return upper;

            int number;
            if (!TryNum(p, out number))
            {
                foreach (KeyValuePair<int, string[]> entry in Table)
                {
                    if (entry.Value[0].Equals(p, StringComparison.OrdinalIgnoreCase))
                    {
                        number = entry.Key;
                        break;
                    }
                }
            }

            // Still -1 only when both the numeric parse and the name search failed. The trimmed
            // input is then returned unchanged, so "foo" stays "foo".
            if (number < 0)
                return p;

            foreach (string choice in EditorChoices)
            {
                // Including the opening parenthesis in the suffix stops "(1)" from matching
                // entries such as "(11)" or "(41)". A valid number with no choice, such as 200,
                // falls through to its plain digits.
                if (choice.EndsWith("(" + number + ")"))
                    return choice;
            }
            return number.ToString();
        }

        /// <summary>
        /// Returns "any", "tcp", "udp", "icmpv4", "icmpv6" or a decimal number, with error left
        /// null. On failure it returns null and sets error. For example, "GRE (47)" gives "47" and
        /// a typed "sctp" gives "132".
        /// </summary>
        public static string ToNetsh(string choice, out string error)
        {
            error = null;
            string value = (choice ?? "").Trim();
            string upper = value.ToUpperInvariant();
            if (upper == "" || upper == "ANY") return "any";
            if (upper == "TCP") return "tcp";
            if (upper == "UDP") return "udp";
            if (upper == "ICMP" || upper == "ICMPV4") return "icmpv4";
            if (upper == "ICMPV6") return "icmpv6";

            // Using the last parenthesised pair picks out the trailing "(n)" that editor entries
            // end with. Any text in front of that pair is discarded.
            int open = value.LastIndexOf('(');
            int close = value.LastIndexOf(')');
            if (open >= 0 && close > open)
                value = value.Substring(open + 1, close - open - 1);

            int number;
            // Maps 6, 17, 1 and 58 to their keywords, so "6", "(6)" and "TCP" all produce the same
            // token.
            if (TryNum(value, out number))
            {
                switch (number)
                {
                    case 6: return "tcp";
                    case 17: return "udp";
                    case 1: return "icmpv4";
                    case 58: return "icmpv6";
                    default: return number.ToString();
                }
            }

            // Only reached when the value was not a number, so a typed short name like "OSPF" is
            // resolved to "89" through the table.
            foreach (KeyValuePair<int, string[]> entry in Table)
            {
                if (entry.Value[0].Equals(value, StringComparison.OrdinalIgnoreCase))
                    return entry.Key.ToString();
            }

            // The message quotes the caller's original, untrimmed text, not the stripped value.
            error = "Unknown protocol \"" + choice + "\". Pick one from the list or type a protocol number (0-255).";
            return null;
        }
    }
}
