// Stand-in for WMI's System.Management, which works on Windows alone. It answers only the
// MSAcpi_ThermalZoneTemperature query, from the kernel's ACPI thermal zones: each thermal_zone*
// folder under /sys/class/thermal (or under the folder that THERMAL_ZONES names) whose type is
// acpitz, with its temp (millidegrees Celsius) given in WMI's unit, tenths of a kelvin.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _query;

        public ManagementObjectSearcher(string scope, string query) { _query = query; }

        public ManagementObjectCollection Get()
        {
            string cls = Regex.Match(_query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            if (!cls.Equals("MSAcpi_ThermalZoneTemperature", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("invalid class: " + cls);
            string root = Environment.GetEnvironmentVariable("THERMAL_ZONES") ?? "/sys/class/thermal";
            return new ManagementObjectCollection(Directory.GetDirectories(root, "thermal_zone*").OrderBy(d => d, StringComparer.Ordinal)
                .Where(d => File.ReadAllText(Path.Combine(d, "type")).Trim() == "acpitz")
                .Select(d => new ManagementObject("CurrentTemperature", (uint)Math.Round(
                    (long.Parse(File.ReadAllText(Path.Combine(d, "temp")).Trim(), CultureInfo.InvariantCulture) / 1000.0 + 273.15) * 10))));
        }
    }

    // The stand-in holds no COM objects, so disposing only drops what it read.
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects) : base(objects) { }

        public void Dispose() { Clear(); }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        internal ManagementObject(string name, object value) { _properties[name] = value; }

        public object this[string propertyName] => _properties[propertyName];

        public void Dispose() { _properties.Clear(); }
    }
}
