// Stand-in for WMI (System.Management), compiled in off Windows, where Mono's
// ManagementObjectSearcher.Get() throws: answers the Win32_Processor query that DeviceKeyManager
// makes (Architecture, Caption, Family, ProcessorId) from this machine's /proc/cpuinfo, one object
// per physical processor.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    internal class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        public ManagementObject[] Get()
        {
            if (!query.EndsWith("FROM Win32_Processor", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only Win32_Processor is answered here: " + query);

            // /proc/cpuinfo has one block per logical processor, separated by empty lines.
            var blocks = File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => b.Split('\n').Where(l => l.Contains(':')).GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim())
                    .ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 1).Trim()));
            return blocks.GroupBy(b => b.TryGetValue("physical id", out var id) ? id : "0")
                .Select(g => new ManagementObject(g.First())).ToArray();
        }
    }

    internal class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public ManagementObject(Dictionary<string, string> cpu)
        {
            int Number(string name) => cpu.TryGetValue(name, out var v) && int.TryParse(v, out var n) ? n : 0;
            int family = Number("cpu family"), model = Number("model"), stepping = Number("stepping");
            string vendor;
            cpu.TryGetValue("vendor_id", out vendor);

            // Architecture 9 is x64 and 0 is x86, as WMI numbers them.
            properties["Architecture"] = Environment.Is64BitOperatingSystem ? 9 : 0;
            properties["Caption"] = $"{(vendor == "AuthenticAMD" ? "AMD64" : "Intel64")} Family {family} Model {model} Stepping {stepping}";
            properties["Family"] = family;
            // The CPUID signature built back from family, model and stepping.
            int signature = stepping | (model & 0xF) << 4 | Math.Min(family, 0xF) << 8 | (model >> 4) << 16 | Math.Max(family - 0xF, 0) << 20;
            properties["ProcessorId"] = signature.ToString("X16");
        }

        public object this[string propertyName] => properties[propertyName];
    }
}
