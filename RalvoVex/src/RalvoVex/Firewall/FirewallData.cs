using System.Collections.Generic;

namespace RalvoVex.Firewall
{
    /// <summary>
    /// The firewall's counters and rules as reported to the client app and the web portal.
    /// </summary>
    public class FirewallData
    {
        public uint Inbound { get; set; }
        public uint Outbound { get; set; }
        public uint Blocked { get; set; }
        public uint Uptime { get; set; }
        public string Error { get; set; }
        public List<RulesData> Rules { get; set; }
    }

    public class RulesData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsOff { get; set; }
        public ushort Count { get; set; }
    }
}
