/*
 * Calls the service's rule, download and key classes directly in this process, with a temporary
 * work folder. Rule builds one firewall rule, and AssertConfigFile walks the ipbc.bin file written
 * for it field by field. StaticResponseFile builds a downloadable static response, which is saved
 * under a chosen name and read back by id. The last test checks that a device key validates on
 * this machine and fails once a byte is changed.
 */
using RalvoVex.Firewall;
using RalvoVex.Managers;
using RalvoVex.WebPortalConnect;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace ZalvoTro.Tests
{
    /// <summary>
    /// The service's own rules, in this process.
    /// </summary>
    public class ServiceRulesTests
    {
        /// <summary>
        /// Every rule points at multiset 3, version 1, with a MoreThan condition of 500, TCP
        /// (protocol 6) and category 2. Only the id and the port list vary.
        /// </summary>
        private static FirewallRuleMessage Rule(int id, params ushort[] ports) => new FirewallRuleMessage
        {
            Id = id, Name = "Rule " + id, RegularMultiset = new DownloadableFileInfo { Id = 3, Ver = 1 },
            Condition = RuleConditionEnum.MoreThan, ConditionThreshold = 500, Ports = ports, NetworkProtocol = 6, NetworkCategory = 2,
        };

        [Fact]
        public void FirewallConfigFileAndItsInvalidPorts()
        {
            using (var work = new WorkFolder())
            {
                WorkFolder.SetModes(SupportModesEnum.FW);
                FirewallManager.ProcessConfig(new ServerConfigurationMessage { ConfigVer = 42, FirewallRules = new[] { Rule(7, 80, 90) } });
                AssertConfigFile(File.ReadAllBytes(work.WorkFile("ipbc.bin")));

                // An odd port list is refused before the rules change.
                Assert.ThrowsAny<Exception>(() => FirewallManager.ProcessConfig(new ServerConfigurationMessage { ConfigVer = 43, FirewallRules = new[] { Rule(8, 80) } }));
                Assert.Equal(7, FirewallManager.Rules.Single().Id);
            }
        }

        private static void AssertConfigFile(byte[] bytes)
        {
            Assert.Equal("IBC", Encoding.ASCII.GetString(bytes, 0, 3));
            Assert.Equal(2, bytes[3]);
            uint crc = 0;
            // XORs each byte from offset 8 into the byte lane set by its offset. For example, byte
            // 9 is shifted 8 bits and byte 12 is not shifted.
            for (int i = 8; i < bytes.Length; i++)
                crc ^= (uint)bytes[i] << (8 * (i % 4));
            Assert.Equal(crc, BitConverter.ToUInt32(bytes, 4));
            Assert.Equal(42, BitConverter.ToInt64(bytes, 8));
            // Skips the count byte at offset 16 and its two-byte entries. With n entries, the
            // rules start at 17 + 2n.
            int rules = 16 + 1 + bytes[16] * 2;
            Assert.Equal(1, bytes[rules]);
            Assert.Equal(3, BitConverter.ToInt32(bytes, rules + 1));
            Assert.Equal((byte)RuleConditionEnum.MoreThan, bytes[rules + 5]);
            Assert.Equal(500, BitConverter.ToUInt16(bytes, rules + 6));
            Assert.Equal(1, bytes[rules + 8]);
            // The ports 80 and 90 are written as little-endian ushorts, followed by the protocol
            // and category bytes.
            Assert.Equal(new byte[] { 80, 0, 90, 0, 6, 2 }, bytes.Skip(rules + 9).ToArray());
        }

        /// <summary>
        /// A static response file as downloaded: "IBR", revision, id, version, gzipped body.
        /// </summary>
        public static byte[] StaticResponseFile(int id, string body)
        {
            var ms = new MemoryStream();
            var writer = new BinaryWriter(ms);
            writer.Write(Encoding.ASCII.GetBytes("IBR"));
            writer.Write((byte)1);
            writer.Write(id);
            writer.Write(1L);
            // The gzip stream is disposed before ToArray so that its final block is in the buffer.
            // leaveOpen keeps ms usable after that.
            using (var gzip = new GZipStream(ms, CompressionMode.Compress, true))
                gzip.Write(Encoding.UTF8.GetBytes(body), 0, Encoding.UTF8.GetByteCount(body));
            return ms.ToArray();
        }

        [Fact]
        public void StaticResponseIsReadOnlyUnderItsOwnId()
        {
            using (new WorkFolder())
            {
                FileManager.SaveFile("ipbr5.bin", StaticResponseFile(5, "<h1>Blocked</h1>"));
                // File ipbr6.bin holds a response whose id is 5, so the file name alone does not
                // let it be read as id 6.
                FileManager.SaveFile("ipbr6.bin", StaticResponseFile(5, "wrong"));

                Assert.Equal("<h1>Blocked</h1>", FileManager.ReadStaticResponse(5));
                Assert.Null(FileManager.ReadStaticResponse(6));
            }
        }

        [Fact]
        public void DeviceKeyOfThisMachineValidatesAndAChangedOneDoesNot()
        {
            var key = Convert.FromBase64String(DeviceKeyManager.GenerateDeviceKey());
            Assert.True(DeviceKeyManager.ValidateDeviceKey(Convert.ToBase64String(key)));
            // Flipping all bits of the second byte keeps the string valid Base64, but the key no
            // longer validates.
            key[1] ^= 0xFF;
            Assert.False(DeviceKeyManager.ValidateDeviceKey(Convert.ToBase64String(key)));
        }
    }
}
