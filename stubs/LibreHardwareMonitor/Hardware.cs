// Stand-in for LibreHardwareMonitorLib and for the machine's sensors behind it, which this
// platform lacks. The hardware and its readings come from the text file that the environment
// variable SENSORS_FILE names, one sensor a line:
//   hardware type | hardware name | sensor type | sensor name | value
// A line of only the first two columns lists hardware without sensors; an empty value is a
// sensor without a reading; a SuperIO line is sub-hardware of the Motherboard line before it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel, Memory, Motherboard, SuperIO, Storage }

    public enum SensorType { Load, Temperature, Clock, Power, Voltage, SmallData, Data, Fan, Control }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
    }

    public interface IParameter
    {
    }

    public class Computer : IComputer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public IList<IHardware> Hardware { get; private set; } = new List<IHardware>();

        /// <summary>
        /// Unlike LibreHardwareMonitor, whose Is...Enabled flags decide which hardware groups Open
        /// adds, this stub ignores the flags and loads every hardware line of the file; an unset
        /// SENSORS_FILE throws here, and a missing or malformed file throws from the read.
        /// </summary>
        public void Open()
        {
            string path = Environment.GetEnvironmentVariable("SENSORS_FILE")
                ?? throw new InvalidOperationException("SENSORS_FILE is not set");
            Hardware = SensorsFile.Read(path).ToList<IHardware>();
        }

        public void Accept(IVisitor visitor) { visitor.VisitComputer(this); }

        public void Traverse(IVisitor visitor)
        {
            foreach (var h in Hardware) h.Accept(visitor);
        }
    }

    internal class Sensor : ISensor
    {
        public SensorType SensorType { get; set; }
        public string Name { get; set; }
        public float? Value { get; set; }
    }

    internal class Hardware : IHardware
    {
        private readonly string _path;
        internal List<ISensor> SensorList = new List<ISensor>();
        internal readonly List<Hardware> Children = new List<Hardware>();

        public Hardware(string path, HardwareType type, string name)
        {
            _path = path;
            HardwareType = type;
            Name = name;
        }

        public HardwareType HardwareType { get; }
        public string Name { get; }
        public ISensor[] Sensors => SensorList.ToArray();
        public IHardware[] SubHardware => Children.ToArray();

        // Reads the file again, so a value edited while the program runs shows in the next poll.
        public void Update()
        {
            var fresh = SensorsFile.Read(_path).SelectMany(h => h.Children.Prepend(h))
                .FirstOrDefault(h => h.HardwareType == HardwareType && h.Name == Name);
            SensorList = fresh?.SensorList ?? new List<ISensor>();
        }

        public void Accept(IVisitor visitor) { visitor.VisitHardware(this); }
    }

    internal static class SensorsFile
    {
        public static List<Hardware> Read(string path)
        {
            var top = new List<Hardware>();
            Hardware board = null;
            int n = 0;
            foreach (string line in File.ReadAllLines(path))
            {
                n++;
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                string[] c = line.Split('|').Select(x => x.Trim()).ToArray();
                HardwareType type = default;
                SensorType st = default;
                float v = 0;
                bool ok = (c.Length == 2 || c.Length == 5 && Enum.TryParse(c[2], out st) &&
                        (c[4].Length == 0 || float.TryParse(c[4], NumberStyles.Float, CultureInfo.InvariantCulture, out v)))
                    && Enum.TryParse(c[0], out type) && c[1].Length > 0;
                var list = type == HardwareType.SuperIO ? board?.Children : top;
                if (!ok || list == null) throw new FormatException(path + ":" + n + ": malformed line");
                var hw = list.FirstOrDefault(h => h.HardwareType == type && h.Name == c[1]);
                if (hw == null) list.Add(hw = new Hardware(path, type, c[1]));
                if (type == HardwareType.Motherboard) board = hw;
                if (c.Length == 5)
                    hw.SensorList.Add(new Sensor { SensorType = st, Name = c[3], Value = c[4].Length == 0 ? null : v });
            }
            return top;
        }
    }
}
