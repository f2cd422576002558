/*
 * Builds and checks 32-byte device keys tied to this machine's processors. A SHA-256 hash of
 * processor details read through WMI is computed once and cached. GenerateDeviceKey overwrites
 * every fourth byte with random data and Base64-encodes the result. ValidateDeviceKey accepts a
 * key whose other checked bytes match the cached hash, and GetByteKey folds a key into a single
 * XOR byte.
 */
using System.Linq;
using System.Text;
using System.Management;
using System;
using System.Security.Cryptography;

namespace RalvoVex.WebPortalConnect
{
    static class DeviceKeyManager
    {
        static byte[] deviceBytes;
        static byte[] GetUniqueDeviceBytes()
        {
            if (deviceBytes != null) return deviceBytes;

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor");
            var strB = new StringBuilder("");
            var counter = 0;
            // Appends one entry per processor, so the hash changes if any listed property or the
            // number of processors changes.
            foreach (ManagementObject obj in searcher.Get())
            {
                strB.Append(String.Format("P{0}:{1},{2},{3}, {4}.", counter, obj["Architecture"], obj["Caption"], obj["Family"], obj["ProcessorId"]));
            }

            using (HashAlgorithm hash = SHA256.Create())
            {
                deviceBytes = hash.ComputeHash(UTF8Encoding.UTF8.GetBytes(strB.ToString()));
                return deviceBytes;
            }
        }
        public static string GenerateDeviceKey()
        {
            try
            {
                var bytes = GetUniqueDeviceBytes();
                var randomBytes = new byte[8];
                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) { rng.GetBytes(randomBytes); }
                // Positions 0, 4, 8 and so on up to 28 receive the eight random bytes.
                // ValidateDeviceKey skips these same positions, so a fresh key still validates on
                // the same machine.
                for (int i = 0; i < 32; i += 4) bytes[i] = randomBytes[i / 4];
                return Convert.ToBase64String(bytes);
            }
            catch { return null; }
        }

        public static byte GetByteKey(string deviceKey)
        {
            // XOR of all 32 bytes. Returns 0 for blank input or a wrong length, while invalid
            // Base64 throws, since there is no catch here.
            if (string.IsNullOrWhiteSpace(deviceKey)) return 0;
            var key = Convert.FromBase64String(deviceKey);
            if (key.Length != 32) return 0;
            return key.Aggregate((a, b) => (byte)(a ^ b));
        }

        public static bool ValidateDeviceKey(string deviceKey)
        {
            // Any decoding or WMI failure yields false rather than an exception.
            try
            {
                if (string.IsNullOrWhiteSpace(deviceKey)) return false;
                var key = Convert.FromBase64String(deviceKey);
                if (key.Length != 32) return false;
                var bytes = GetUniqueDeviceBytes();
                // Compares indexes 1 to 30, skipping multiples of 4. Index 31 is not compared.
                for (int i = 1; i < 31; i++)
                {
                    if (i % 4 == 0) continue;
                    if (bytes[i] != key[i]) return false;
                }
                return true;
            }
            catch { return false; }
        }
    }
}
