/*
 * Polls the machine's hardware sensors twice a second and writes each reading as one JSON line on
 * standard output, with errors going to standard error. Each cycle, a visitor refreshes every
 * hardware node and its sub-nodes. BuildJson then reads the refreshed sensors through the
 * FirstValue, MaxValue and PickCpuTemp helpers. When no CPU temperature sensor reports, it falls
 * back to an ACPI thermal-zone query through WMI, which is cached for about a second in static
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Management;
using LibreHardwareMonitor.Hardware;

// 极简传感器桥：
// 通过 LibreHardwareMonitorLib 读取 CPU、GPU、内存、硬盘、风扇硬件状态，
// 并在缺少 CPU 温度时用系统 ACPI 热区温度补全；
// stdout 每行输出一个 JSON 快照。
internal class Program
{
    /// <summary>
    /// Invariant culture makes every number print with a '.' decimal point whatever the system
    /// locale, so the JSON stays parseable.
    /// </summary>
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    private static void Main()
    {
        // Network monitoring is switched off because no network data is emitted. The motherboard
        // must be enabled because the fan list reads its sub-hardware.
        var computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
            IsControllerEnabled = true,
            IsStorageEnabled = true,
            IsNetworkEnabled = false
        };
        // A failed Open is only logged. The loop still runs and emits whatever sections are
        // available, possibly all null.
        try { computer.Open(); }
        catch (Exception ex) { Console.Error.WriteLine("open failed: " + ex.Message); }

        var visitor = new UpdateVisitor();
        var stdout = Console.Out;
        while (true)
        {
            try
            {
                // Accept must run before BuildJson, or the snapshot would contain the previous
                // cycle's sensor values.
                computer.Accept(visitor);
                string json = BuildJson(computer);
                stdout.WriteLine(json);
                // Flushing after each line lets a process reading the pipe receive every snapshot
                // immediately instead of when a buffer fills.
                stdout.Flush();
            }
            catch (Exception ex)
            {
                // One bad cycle does not stop the bridge. The next poll starts after the usual
                // pause.
                Console.Error.WriteLine("poll error: " + ex.Message);
            }
            Thread.Sleep(500);
        }
    }

    // 递归更新硬件节点及其子节点（主板芯片的温度和风扇挂在主板的子节点下面）。
    private class UpdateVisitor : IVisitor
    {
        /// <summary>
        /// Traverse hands each top-level hardware item back to VisitHardware.
        /// </summary>
        public void VisitComputer(IComputer computer) { computer.Traverse(this); }
        public void VisitHardware(IHardware hardware)
        {
            // Update has to run on a node before its sub-hardware is visited. The recursion then
            // refreshes nested nodes to any depth.
            hardware.Update();
            foreach (var sub in hardware.SubHardware) sub.Accept(this);
        }
        /// <summary>
        /// Sensors need no per-sensor work because refreshing the owning hardware already refreshed
        /// their values.
        /// </summary>
        public void VisitSensor(ISensor sensor) { }
        public void VisitParameter(IParameter parameter) { }
    }

    // ----- JSON 构建（小写键）-----
    private static string BuildJson(Computer computer)
    {
        // Sections are written in a fixed order: cpu, gpu, mem, disk, fans. Each missing device
        // becomes a literal null, so a consumer always sees the same keys.
        var sb = new StringBuilder();
        sb.Append("{");

        // CPU：温度优先取 CPU 自身的温度传感器；缺失时用 ACPI ThermalZone。
        var cpuH = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
        sb.Append("\"cpu\":");
        if (cpuH != null)
        {
            var s = cpuH.Sensors;
            // FirstValue matches substrings without regard to case, so each fallback chain that
            // follows tries its more specific name first.
            float? load = FirstValue(s, SensorType.Load, "CPU Total");
            float? temp = PickCpuTemp(s) ?? AcpiTempC();
            // The reported clock is the highest of all clock sensors whose name contains "core",
            // not an average.
            float? clock = MaxValue(s, SensorType.Clock, "Core");
            float? power = FirstValue(s, SensorType.Power, "Package") ?? FirstValue(s, SensorType.Power, "CPU");
            float? coresPower = FirstValue(s, SensorType.Power, "CPU Cores");
            float? vcore = FirstValue(s, SensorType.Voltage, "Core") ?? FirstValue(s, SensorType.Voltage, "Vcore");
            // 每核心占用率与频率（传感器名以 "CPU Core" 开头），按名称排序；数字按数值比较，#10 排在 #2 之后
            float[] perCore = s.Where(x => x.SensorType == SensorType.Load && x.Name.StartsWith("CPU Core")
                    && x.Value.HasValue)
                .OrderBy(x => Regex.Replace(x.Name, @"\d+", m => m.Value.PadLeft(10, '0')))
                .Select(x => Round(x.Value.Value)).ToArray();
            // Sorting pads each digit run to ten characters, so "CPU Core #2" becomes "CPU Core
            // #0000000002" and sorts before "#0000000010". Cores without a value are dropped, so
            // the array can be shorter than the core count.
            float[] perCoreClock = s.Where(x => x.SensorType == SensorType.Clock && x.Name.StartsWith("CPU Core")
                    && x.Value.HasValue)
                .OrderBy(x => Regex.Replace(x.Name, @"\d+", m => m.Value.PadLeft(10, '0')))
                .Select(x => Round(x.Value.Value)).ToArray();
            sb.Append("{");
            sb.Append("\"load\":" + Num(load) + ",");
            sb.Append("\"temp\":" + Num(temp) + ",");
            sb.Append("\"clock\":" + Num(clock) + ",");
            sb.Append("\"power\":" + Num(power) + ",");
            sb.Append("\"coresPower\":" + Num(coresPower) + ",");
            sb.Append("\"vcore\":" + Num(vcore) + ",");
            sb.Append("\"name\":" + Str(cpuH.Name) + ",");
            sb.Append("\"perCore\":[" + string.Join(",", perCore.Select(v => v.ToString(CI))) + "],");
            sb.Append("\"perCoreClock\":[" + string.Join(",", perCoreClock.Select(v => v.ToString(CI))) + "]");
            sb.Append("}");
        }
        else sb.Append("null");
        sb.Append(",");

        // GPU：取第一块 GpuNvidia 或 GpuAmd，都没有时回退 GpuIntel
        var gpuH = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuNvidia ||
                                                         h.HardwareType == HardwareType.GpuAmd);
        // A discrete NVIDIA or AMD GPU wins over an integrated Intel one. Only the first match of
        // each kind is reported.
        if (gpuH == null) gpuH = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuIntel);
        sb.Append("\"gpu\":");
        {
            if (gpuH != null)
            {
                var g = gpuH.Sensors;
                float? load = FirstValue(g, SensorType.Load, "GPU Core") ?? FirstValue(g, SensorType.Load, "D3D 3D");
                float? temp = FirstValue(g, SensorType.Temperature, "GPU Core") ?? FirstValue(g, SensorType.Temperature, "GPU");
                float? hotspot = FirstValue(g, SensorType.Temperature, "Hot Spot") ?? FirstValue(g, SensorType.Temperature, "Hotspot");
                float? vramTemp = FirstValue(g, SensorType.Temperature, "Memory Junction") ?? FirstValue(g, SensorType.Temperature, "GPU Memory");
                float? clock = FirstValue(g, SensorType.Clock, "GPU Core");
                float? memClock = FirstValue(g, SensorType.Clock, "GPU Memory");
                float? voltage = FirstValue(g, SensorType.Voltage, "GPU Core") ?? FirstValue(g, SensorType.Voltage, "GPU");
                float? power = FirstValue(g, SensorType.Power, "GPU Package") ?? FirstValue(g, SensorType.Power, "GPU");
                // 显存：优先 SmallData 传感器，回退 Data 传感器
                float? memUsed = FirstValue(g, SensorType.SmallData, "GPU Memory Used") ?? FirstValue(g, SensorType.Data, "GPU Memory Used");
                float? memTotal = FirstValue(g, SensorType.SmallData, "GPU Memory Total") ?? FirstValue(g, SensorType.Data, "GPU Memory Total");
                float? fan = FirstValue(g, SensorType.Fan, "GPU") ?? FirstValue(g, SensorType.Control, "GPU Fan");
                sb.Append("{");
                sb.Append("\"name\":" + Str(gpuH.Name) + ",");
                sb.Append("\"load\":" + Num(load) + ",");
                sb.Append("\"temp\":" + Num(temp) + ",");
                sb.Append("\"hotspot\":" + Num(hotspot) + ",");
                sb.Append("\"vramTemp\":" + Num(vramTemp) + ",");
                sb.Append("\"clock\":" + Num(clock) + ",");
                sb.Append("\"memClock\":" + Num(memClock) + ",");
                sb.Append("\"voltage\":" + Num(voltage) + ",");
                sb.Append("\"power\":" + Num(power) + ",");
                sb.Append("\"memUsed\":" + Num(memUsed) + ",");
                sb.Append("\"memTotal\":" + Num(memTotal) + ",");
                sb.Append("\"fan\":" + Num(fan));
                sb.Append("}");
            }
            else sb.Append("null");
        }
        sb.Append(",");

        // 内存：Load（已用 %）、Memory Used 与 Memory Available 之和为总量
        var memH = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Memory);
        sb.Append("\"mem\":");
        if (memH != null)
        {
            var m = memH.Sensors;
            float? pct = FirstValue(m, SensorType.Load, "Memory");
            float? used = FirstValue(m, SensorType.Data, "Memory Used");
            float? avail = FirstValue(m, SensorType.Data, "Memory Available");
            // Total is only computed when both parts exist. For example, used 9.4 and available
            // 6.5 give 15.9. If either is missing, total is null even when the percentage is
            // present.
            float? total = used.HasValue && avail.HasValue ? Round(used.Value + avail.Value) : null;
            sb.Append("{");
            sb.Append("\"percent\":" + Num(pct) + ",");
            sb.Append("\"used\":" + Num(used) + ",");
            sb.Append("\"total\":" + Num(total));
            sb.Append("}");
        }
        else sb.Append("null");
        sb.Append(",");

        // 硬盘：取所有硬盘中温度最高者的温度与名称，以及最高的活动率
        sb.Append("\"disk\":");
        {
            // Storage devices are scanned independently for the hottest temperature and the
            // highest activity, so the two values may come from different drives.
            var storages = computer.Hardware.Where(h => h.HardwareType == HardwareType.Storage).ToList();
            float? maxTemp = null, maxLoad = null;
            string diskName = null;
            foreach (var st in storages)
            {
                var t = FirstValue(st.Sensors, SensorType.Temperature, "Temperature");
                if (t.HasValue && (maxTemp == null || t.Value > maxTemp.Value))
                {
                    // The name follows the temperature winner, not the activity winner.
                    maxTemp = t; diskName = st.Name;
                }
                var ld = FirstValue(st.Sensors, SensorType.Load, "Total Activity");
                if (ld.HasValue && (maxLoad == null || ld.Value > maxLoad.Value)) maxLoad = ld;
            }
            // The disk object is written when either value exists. If only activity was found, the
            // name comes from a null string.
            if (maxTemp != null || maxLoad != null)
                sb.Append("{\"temp\":" + Num(maxTemp) + ",\"activity\":" + Num(maxLoad) + ",\"name\":" + Str(diskName) + "}");
            else sb.Append("null");
        }

        // 风扇：主板（Motherboard）子节点下所有风扇通道的转速，
        // 只采集有读数的（>0），全缺则序列为空。
        {
            // Only channels reading above zero are kept, so a stopped fan disappears and the array
            // length can change between snapshots.
            var mb = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Motherboard);
            var casefans = new List<float>();
            if (mb != null)
                foreach (var sub in mb.SubHardware)
                    foreach (var sx in sub.Sensors)
                        if (sx.SensorType == SensorType.Fan && sx.Value.HasValue && sx.Value.Value > 0)
                            casefans.Add(Round(sx.Value.Value));
            // This section starts with its own comma because the disk section does not end with
            // one.
            sb.Append(",\"fans\":[" + string.Join(",", casefans.Select(v => v.ToString(CI))) + "]");
        }

        // Closes the top-level object opened at the start of the method.
        sb.Append("}");
        return sb.ToString();
    }

    // 取匹配类型且名称含关键字的第一个有效值并四舍五入
    private static float? FirstValue(IEnumerable<ISensor> sensors, SensorType type, string nameContains)
    {
        // Takes the first matching sensor in the collection's own order. A sensor whose value is
        // null is skipped rather than returned as a null result.
        var s = sensors.FirstOrDefault(x =>
            x.SensorType == type && x.Value.HasValue &&
            x.Name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0);
        return s == null ? null : Round(s.Value.Value);
    }

    // 取匹配类型且名称含关键字里的最大值（用于多核取最高）
    private static float? MaxValue(IEnumerable<ISensor> sensors, SensorType type, string nameContains)
    {
        // The query is enumerated twice, once by Any and once by Max. The Any check makes an empty
        // match return null instead of throwing.
        var vals = sensors.Where(x => x.SensorType == type && x.Value.HasValue &&
                                      x.Name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                          .Select(x => x.Value.Value);
        if (!vals.Any()) return null;
        return Round(vals.Max());
    }

    // CPU 温度传感器挑选（usual 取 package）
    private static float? PickCpuTemp(IEnumerable<ISensor> sensors)
    {
        // Falls through from package, to the two named die sensors, to the hottest core, and
        // finally to the hottest temperature of any name. An empty keyword matches every name
        // because IndexOf of an empty string returns 0.
        var t = FirstValue(sensors, SensorType.Temperature, "Package");
        if (t == null) t = FirstValue(sensors, SensorType.Temperature, "Tctl");
        if (t == null) t = FirstValue(sensors, SensorType.Temperature, "Tdie");
        if (t == null) t = MaxValue(sensors, SensorType.Temperature, "Core");
        if (t == null) t = MaxValue(sensors, SensorType.Temperature, "");  // 任意温度
        return t;
    }

    // ACPI 热区温度：通过 WMI（需管理员权限）读 CurrentTemperature（单位 1/10 K）
    // 取非零里最大值，过滤离谱值（室温区等）
    private static ManagementObjectSearcher _acpiSearcher;
    /// <summary>
    /// The cache only applies once a value exists. While the result is null, every call queries WMI
    /// again.
    /// </summary>
    private static float? AcpiTempC()
    {
        if (_acpiTemp.HasValue && _acpiSw.ElapsedMilliseconds < 1000) return _acpiTemp;
        try
        {
            // The searcher is created once and reused on later calls.
            if (_acpiSearcher == null)
                _acpiSearcher = new ManagementObjectSearcher("root\\WMI",
                    "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            // Stays at -1 when no zone passes the range filter, which turns the result into null
            // below.
            float best = -1;
            using var results = _acpiSearcher.Get();
            foreach (ManagementObject mo in results)
            {
                var raw = mo["CurrentTemperature"];
                // Each result object is disposed as soon as its value has been read, while the
                // collection is disposed by the using statement.
                mo.Dispose();
                if (raw == null) continue;
                // Raw values are tenths of a kelvin, so 3132 becomes 313.2 minus 273.15, about
                // 40.05 °C.
                float c = Convert.ToSingle(raw) / 10f - 273.15f;
                // Readings at or below 0 °C or at or above 130 °C are discarded. The hottest
                // remaining zone wins.
                if (c > 0 && c < 130 && c > best) best = c;
            }
            _acpiTemp = best > 0 ? Round(best) : null;
        }
        catch { /* 没权限/没区：忽略，沿用上次的值 */ }
        // The timer restarts even after a failed query, so a failing query is not retried for
        // about a second while a previous value exists.
        _acpiSw.Restart();
        return _acpiTemp;
    }

    /// <summary>
    /// Rounds to one decimal place, so 45.67 becomes 45.7.
    /// </summary>
    private static float Round(float v) { return (float)Math.Round(v, 1); }

    private static string Num(float? v)
    {
        // A null becomes the JSON literal null rather than an empty field.
        return v.HasValue ? v.Value.ToString(CI) : "null";
    }
    private static string Str(string s)
    {
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not themselves doubled.
        return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    private static float? _acpiTemp;
    /// <summary>
    /// Started when the class initialises. The first ACPI call still queries because no cached
    /// value exists yet.
    /// </summary>
    private static readonly Stopwatch _acpiSw = Stopwatch.StartNew();
}
