/*
 * Property-only types that describe a server configuration: its version, its name, firewall rules
 * and website rules grouped under long keys. Both rule kinds share RuleMessage, which refers to
 * downloadable multiset files by id and version and holds a condition with a threshold.
 */
using System.Collections.Generic;

namespace RalvoVex.WebPortalConnect
{
    public class ServerConfigurationMessage
    {
        public long ConfigVer { get; set; }
        public string ServerName { get; set; }
        public string ScrapersContains { get; set; }
        public string ExploitsContains { get; set; }

        public IEnumerable<FirewallRuleMessage> FirewallRules { get; set; }

        public Dictionary<long, IEnumerable<WebsiteRuleMessage>> WebsiteRules { get; set; }
    }

    /// <summary>
    /// Identifies a downloadable file by an int id and a long version, the same types
    /// DownloadManager.Download takes.
    /// </summary>
    public class DownloadableFileInfo
    {
        public int Id { get; set; }
        public long Ver { get; set; }
    }

    /// <summary>
    /// Common fields for firewall and website rules: two downloadable multisets plus a condition
    /// and its threshold.
    /// </summary>
    public abstract class RuleMessage
    {
        public DownloadableFileInfo RegularMultiset { get; set; }
        public DownloadableFileInfo FlaggedMultiset { get; set; }
        public RuleConditionEnum Condition { get; set; }
        public ushort ConditionThreshold { get; set; }
    }

    public class FirewallRuleMessage : RuleMessage
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public ushort[] Ports { get; set; }
        public byte NetworkProtocol { get; set; }
        public byte NetworkCategory { get; set; }
    }

    public class WebsiteRuleMessage : RuleMessage
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public RuleTypeEnum Type { get; set; }
        public int StatusCode { get; set; }
        public string UrlPath { get; set; }
        public DownloadableFileInfo StaticResponse { get; set; }
    }
}
