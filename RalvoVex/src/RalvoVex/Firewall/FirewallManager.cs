/*
 * Holds the firewall rules received from the server and decides when the driver runs: only while
 * the support mode includes FW, at least one rule exists and Enabled is true. ProcessConfig
 * serializes a server configuration into the file ipbc.bin, replaces the rule list, re-evaluates
 * that condition and asks the driver to reload. GetFirewallData reads the driver's statistics and
 * pairs each stored rule, by position, with its counter for reporting. All members share the one
 * FirewallConnect instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using RalvoVex.Managers;
using RalvoVex.WebPortalConnect;

namespace RalvoVex.Firewall
{
    public static class FirewallManager
    {
        public struct RuleInfo
        {
            public readonly int Id;
            public readonly string Name;

            public RuleInfo(int id, string name)
            {
                Name = name;
                Id = id;
            }
        }

        /// <summary>
        /// Written into every config file ahead of the rules; the count is stored in one byte, so
        /// the list must stay below 256 entries.
        /// </summary>
        private static readonly ushort[] INBOUND_ONLY_PORTS = { 20, 21, 22, 80, 443, 465, 989, 990, 992, 995, 1194, 1311, 1433, 1434, 3306, 3389, 5432, 5986, 8008, 8080 };

        private static readonly FirewallConnect Connect = new FirewallConnect();

        public static List<RuleInfo> Rules { get; } = new List<RuleInfo>();

        /// <summary>
        /// Tests the FW bit: a SupportMode of 3 gives 3 &amp; 2 = 2 and passes, while 1 (ISAPI
        /// only) gives 0 and fails.
        /// </summary>
        private static bool IsSupported => 0 != (RegistryManager.SupportMode & SupportModesEnum.FW);

        private static bool HasRules => Rules.Count > 0;

        private static bool _enabled = true;

        public static bool Enabled
        {
            get => _enabled;
            set
            {
                // Refresh runs on every assignment, but FirewallConnect ignores a value it already
                // holds, so repeating a value starts or stops nothing.
                _enabled = value;

                Refresh();
            }
        }

        private static void Refresh()
        {
            Connect.Enabled = IsSupported && HasRules && Enabled;
        }

        /// <summary>
        /// Turns the driver off regardless of rules or support mode, and it stays off until Enabled
        /// is set to true again.
        /// </summary>
        public static void Stop()
        {
            Enabled = false;
        }

        public static bool IsOn => Connect.Enabled;

        public static string ErrorDescription => Connect.GetErrorDescription();

        public static FirewallStatistics? FirewallStatistics => Connect.GetStatistics();

        public static FirewallData GetFirewallData()
        {
            // Returns null while the driver is switched off; when it is on but statistics are
            // unavailable, the result still comes back with zero counters and an empty rule list.
            if (!Connect.Enabled)
                return null;

            var stats = Connect.GetStatistics();

            var rules = new List<RulesData>();

            if (stats.HasValue)
            {
                // Rules is filled in the same order the rules are written to ipbc.bin, and num is
                // that position, used as the index into the statistics counters.
                int num = 0;
                foreach (var rule in Rules)
                {
                    rules.Add(new RulesData
                    {
                        Id = rule.Id,
                        Name = rule.Name,
                        IsOff = !stats.Value.IsConditionMet(num),
                        Count = stats.Value.GetActuationCount(num)
                    });

                    num++;
                }
            }

            string error = Connect.GetErrorDescription();

            // The driver's own ErrorCode is shown only when the connection has no message; for
            // ErrorCode 7 the text is "Driver error 7.".
            if (error == null && stats?.ErrorCode > 0)
            {
                error = $"Driver error {stats?.ErrorCode}.";
            }

            return new FirewallData
            {
                Inbound = stats?.InboundPackets ?? 0,
                Outbound = stats?.OutboundPackets ?? 0,
                Blocked = stats?.BlockedPackets ?? 0,
                Uptime = stats?.UpTime ?? 0,
                Error = error,
                Rules = rules
            };
        }

        /// <summary>
        /// Does nothing unless FW is supported. An invalid port list throws before the file is
        /// saved or the rule list changes, so the previous configuration stays in effect.
        /// </summary>
        public static void ProcessConfig(ServerConfigurationMessage message)
        {
            if (!IsSupported)
                return;

            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms))
                {
                    writer.Write(Encoding.ASCII.GetBytes("IBC")); // 'IBC' 3 bytes
                    writer.Write((byte)2); // Version 1 byte
                    writer.Write(0); // CRC 4 bytes

                    writer.Write(message.ConfigVer);

                    writer.Write((byte)INBOUND_ONLY_PORTS.Length);
                    foreach (var port in INBOUND_ONLY_PORTS)
                        writer.Write(port);


                    // The rule count is cast to a byte, so 256 rules would be stored as 0.
                    writer.Write((byte)message.FirewallRules.Count());

                    foreach (var rule in message.FirewallRules)
                    {
                        writer.Write(rule.RegularMultiset?.Id ?? 0);
                        writer.Write((byte)rule.Condition);
                        writer.Write(rule.ConditionThreshold);

                        // Ports holds range bounds in pairs, so a length of 4 writes a count of 2;
                        // an odd or empty list is rejected.
                        if (rule.Ports.Length == 0 || rule.Ports.Length % 2 != 0)
                            throw new Exception($"Invalid port ranges in firewall rule. Length = {rule.Ports.Length}.");

                        writer.Write((byte)(rule.Ports.Length / 2));

                        foreach (var p in rule.Ports)
                            writer.Write(p);

                        writer.Write(rule.NetworkProtocol);
                        writer.Write(rule.NetworkCategory);
                    }
                }

                // Called after the writer has been disposed, which closes the stream;
                // MemoryStream.ToArray still works on a closed stream.
                var bytes = ms.ToArray();

                uint crc = 0;

                // Checksum of everything after the 8-byte header: each byte is XORed into the lane
                // given by its offset mod 4, so byte 8 lands in bits 0-7, byte 9 in bits 8-15 and
                // byte 12 in bits 0-7 again.
                for (int i = 8; i < bytes.Length; ++i)
                {
                    crc = crc ^ ((uint)bytes[i] << (8 * (i % 4)));
                }

                // The checksum replaces the zero placeholder at offsets 4 to 7, in the machine
                // byte order that BitConverter uses.
                var crcArr = BitConverter.GetBytes(crc);
                for (int i = 0; i < 4; ++i)
                    bytes[i + 4] = crcArr[i];

                FileManager.SaveFile("ipbc.bin", bytes);
            }

            // The list is rebuilt even when the new config has no rules; it then stays empty, and
            // Refresh turns the driver off.
            Rules.Clear();

            if (message.FirewallRules.Count() > 0)
            {
                Rules.AddRange(message.FirewallRules.Select(x => new RuleInfo(x.Id, x.Name)));
            }

            Refresh();

            // Acts only while connected; if Refresh has just started the driver, Start has already
            // sent one reload and this call sends a second.
            Connect.RequestReloadConfiguration();
        }
    }
}
