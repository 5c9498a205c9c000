/*
 * Runs the built program through Bridge against sensors files written here and checks the JSON
 * lines it prints on stdout. StreamTests cover the stream itself: the key order and half-second
 * pace of the snapshots, later edits to the file showing up, and the program going on after
 * opening or polling fails. CpuTests and BlockTests each feed one set of sensor lines and compare
 * one block of the first snapshot, mostly as raw text, so key order, rounding and number format
 * all count. Many cases list sensors in a different order from the one the output takes, to show
 * which sensor each key prefers.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

public class StreamTests
{
    /// <summary>
    /// A memory Load line with its value left off; each test appends a number, which the snapshot
    /// reports as mem.percent.
    /// </summary>
    private const string Mem = "Memory | RAM | Load | Memory | ";

    private static float Percent(JsonElement snapshot)
    {
        return snapshot.GetProperty("mem").GetProperty("percent").GetSingle();
    }

    [Fact]
    public void EachLineIsAWholeSnapshotEveryHalfSecondAndEditsShowLater()
    {
        using var bridge = new Bridge(Mem + "40");
        var first = bridge.Next();
        // EnumerateObject yields properties in document order, so this also checks that the keys
        // come in exactly this order.
        Assert.Equal(new[] { "cpu", "gpu", "mem", "disk", "fans" }, first.EnumerateObject().Select(p => p.Name));
        // With the first line, four snapshots are read by this point, which is what the timing
        // check below relies on.
        for (int i = 0; i < 3; i++) Assert.Equal(40, Percent(bridge.Next()));
        // Three half-second sleeps come before the fourth line, however late it is read.
        Assert.True(bridge.SinceStart.ElapsedMilliseconds >= 1500, "four snapshots in " + bridge.SinceStart.ElapsedMilliseconds + " ms");
        bridge.Write(Mem + "55");
        // Lines already queued still carry 40, so Until reads on, up to 20 snapshots, until one
        // shows 55.
        bridge.Until(s => Percent(s) == 55);
    }

    [Fact]
    public void OpenFailureStillPrintsSnapshotsOfNulls()
    {
        // A null sensors text leaves SENSORS_FILE naming a missing file, so the stub's Open throws
        // when it reads it.
        using var bridge = new Bridge(null);
        bridge.ErrorSays("open failed");
        // Two identical lines in a row show that the snapshots of nulls and an empty fans array
        // keep coming after the failed open.
        const string empty = """{"cpu":null,"gpu":null,"mem":null,"disk":null,"fans":[]}""";
        Assert.Equal(empty, bridge.Line());
        Assert.Equal(empty, bridge.Line());
    }

    [Fact]
    public void FailedPollSkipsItsLineAndTheLoopGoesOn()
    {
        using var bridge = new Bridge(Mem + "40");
        bridge.Next();
        // A value of "forty" fails float.TryParse, so the stub throws FormatException when a poll
        // rereads the file; the program must report this on stderr and pick up the valid file
        // written next.
        bridge.Write(Mem + "forty");
        bridge.ErrorSays("poll error");
        bridge.Write(Mem + "55");
        bridge.Until(s => Percent(s) == 55);
    }
}

public class CpuTests
{
    [Fact]
    public void CpuBlockRoundsSortsByCoreNumberAndEscapesTheName()
    {
        // Traced: 12.34 becomes 12.3 and 20.06 becomes 20.1 (one decimal), and clock 4200.04
        // becomes 4200. Cores come in numeric order 1, 2, 10, whereas string order would put #10
        // before #2. The quotes in the hardware name are escaped in the JSON.
        Assert.Equal("""
            {"load":12.3,"temp":61.3,"clock":4200,"power":65.4,"coresPower":40,"vcore":1.2,"name":"R \"X\"","perCore":[10,20.1,30],"perCoreClock":[4200,3000,2000]}
            """, Bridge.Block("""
            Cpu | R "X" | Load | CPU Total | 12.34
            Cpu | R "X" | Load | CPU Core #10 | 30
            Cpu | R "X" | Load | CPU Core #2 | 20.06
            Cpu | R "X" | Load | CPU Core #1 | 10
            Cpu | R "X" | Clock | CPU Core #10 | 2000
            Cpu | R "X" | Clock | CPU Core #2 | 3000
            Cpu | R "X" | Clock | CPU Core #1 | 4200.04
            Cpu | R "X" | Temperature | CPU Package | 61.27
            Cpu | R "X" | Power | CPU Package | 65.43
            Cpu | R "X" | Power | CPU Cores | 40.04
            Cpu | R "X" | Voltage | CPU Core | 1.234
            """, "cpu"));
    }

    // Each case is name=value temperature sensors in file order; an empty value has no reading.
    [Theory]
    [InlineData("Tctl=70;CPU Package=65", 65)]
    [InlineData("CPU Package=;Tctl=70;Tdie=60;CPU Core #1=80", 70)]
    [InlineData("Tdie=60;CPU Core #1=80", 60)]
    [InlineData("CPU Core #1=50;CPU Core #2=55;SoC=90", 55)]
    [InlineData("CCD1=40;SoC=44", 44)]
    public void CpuTemperatureFollowsItsOrder(string sensors, float expected)
    {
        // Each case becomes lines such as "Cpu | C | Temperature | Tctl | 70". The cases show this
        // order: CPU Package beats a Tctl listed earlier; a package with no reading falls back to
        // Tctl over Tdie and the cores; Tdie is used when there is no Tctl; the hottest core, 55,
        // beats SoC's 90; and with neither package, Tctl, Tdie nor cores, SoC's 44 is taken over
        // CCD1's 40.
        string file = string.Join("\n", sensors.Split(';').Select(s => "Cpu | C | Temperature | " + s.Replace("=", " | ")));
        Assert.Equal(expected, JsonDocument.Parse(Bridge.Block(file, "cpu")).RootElement.GetProperty("temp").GetSingle());
    }

    [Fact]
    public void AcpiZonesGiveTheTemperatureWhenTheCpuHasNone()
    {
        string zones = Directory.CreateTempSubdirectory("zones").FullName;
        // The stub's searcher turns the four acpitz zones into 40.05, 47.25, 135.05 and 31.05 °C
        // and skips the x86_pkg_temp zone. The expected 47.2 shows that the 135 °C zone is passed
        // over for the highest of the others.
        string[] zone = { "acpitz 40050", "acpitz 47250", "acpitz 135000", "acpitz 31050", "x86_pkg_temp 60000" };
        for (int i = 0; i < zone.Length; i++)
        {
            string dir = Directory.CreateDirectory(Path.Combine(zones, "thermal_zone" + i)).FullName;
            File.WriteAllText(Path.Combine(dir, "type"), zone[i].Split(' ')[0] + "\n");
            File.WriteAllText(Path.Combine(dir, "temp"), zone[i].Split(' ')[1] + "\n");
        }
        // The CPU has a load sensor but no temperature sensor, so temp can only come from the
        // zones.
        using var bridge = new Bridge("Cpu | C | Load | CPU Total | 5", zones);
        // 47250 is 3204 tenths of a kelvin: 47.25 °C, rounded to even.
        Assert.Equal(47.2f, bridge.Next().GetProperty("cpu").GetProperty("temp").GetSingle());
        // The zones folder lies outside the bridge's own temporary folder, so Bridge.Dispose does
        // not delete it.
        Directory.Delete(zones, true);
    }
}

public class BlockTests
{
    /// <summary>
    /// In the first case the Intel GPU comes first in the file, yet the Nvidia card is chosen; load
    /// takes GPU Core's 45 over D3D 3D's 1, and memUsed takes SmallData's 3000 over Data's 1. In
    /// the second case, with no other GPU, load falls back to D3D 3D, memUsed and memTotal to Data,
    /// fan to the Control sensor, and the missing clocks give null.
    /// </summary>
    [Theory]
    [InlineData("""
        GpuIntel | iGPU | Load | D3D 3D | 5
        GpuNvidia | dGPU | Load | D3D 3D | 1
        GpuNvidia | dGPU | Load | GPU Core | 45
        GpuNvidia | dGPU | Temperature | GPU Core | 60
        GpuNvidia | dGPU | Temperature | GPU Hot Spot | 70
        GpuNvidia | dGPU | Temperature | GPU Memory Junction | 80
        GpuNvidia | dGPU | Clock | GPU Core | 1800
        GpuNvidia | dGPU | Clock | GPU Memory | 7000
        GpuNvidia | dGPU | Voltage | GPU Core | 0.9
        GpuNvidia | dGPU | Power | GPU Package | 200
        GpuNvidia | dGPU | Data | GPU Memory Used | 1
        GpuNvidia | dGPU | SmallData | GPU Memory Used | 3000
        GpuNvidia | dGPU | SmallData | GPU Memory Total | 8000
        GpuNvidia | dGPU | Fan | GPU Fan | 1500
        """, """
        {"name":"dGPU","load":45,"temp":60,"hotspot":70,"vramTemp":80,"clock":1800,"memClock":7000,"voltage":0.9,"power":200,"memUsed":3000,"memTotal":8000,"fan":1500}
        """)]
    [InlineData("""
        GpuIntel | iGPU | Load | D3D 3D | 12
        GpuIntel | iGPU | Temperature | GPU | 50
        GpuIntel | iGPU | Temperature | Hotspot | 58
        GpuIntel | iGPU | Temperature | GPU Memory | 52
        GpuIntel | iGPU | Voltage | GPU | 0.8
        GpuIntel | iGPU | Power | GPU Power | 9
        GpuIntel | iGPU | Data | GPU Memory Used | 0.5
        GpuIntel | iGPU | Data | GPU Memory Total | 2
        GpuIntel | iGPU | Control | GPU Fan | 30
        """, """
        {"name":"iGPU","load":12,"temp":50,"hotspot":58,"vramTemp":52,"clock":null,"memClock":null,"voltage":0.8,"power":9,"memUsed":0.5,"memTotal":2,"fan":30}
        """)]
    public void GpuBlockTakesADiscreteGpuFirstAndEachKeysSecondChoice(string sensors, string expected)
    {
        Assert.Equal(expected, Bridge.Block(sensors, "gpu"));
    }

    /// <summary>
    /// 47.34 becomes 47.3, and total is used plus available: 15.1 + 16.7 = 31.8. With no available
    /// line, the trailing blank line is skipped by the stub and total becomes null, while the other
    /// values stay.
    /// </summary>
    [Theory]
    [InlineData("Memory | RAM | Data | Memory Available | 16.7", """{"percent":47.3,"used":15.1,"total":31.8}""")]
    [InlineData("", """{"percent":47.3,"used":15.1,"total":null}""")]
    public void MemBlockTotalsUsedAndAvailable(string available, string expected)
    {
        Assert.Equal(expected, Bridge.Block("Memory | RAM | Load | Memory | 47.34\nMemory | RAM | Data | Memory Used | 15.1\n" + available, "mem"));
    }

    /// <summary>
    /// The block mixes disks: temp and name come from the hottest disk, B at 45, while activity is
    /// the highest of any disk, C's 80. D has no temperature. Without any temperature sensor, temp
    /// is null and name is an empty string.
    /// </summary>
    [Theory]
    [InlineData("""
        Storage | A | Temperature | Temperature | 40
        Storage | A | Load | Total Activity | 10
        Storage | B | Temperature | Temperature | 45
        Storage | B | Load | Total Activity | 5
        Storage | C | Temperature | Temperature | 38
        Storage | C | Load | Total Activity | 80
        Storage | D | Load | Total Activity | 20
        """, """{"temp":45,"activity":80,"name":"B"}""")]
    [InlineData("""
        Storage | A | Load | Total Activity | 5
        Storage | B | Load | Total Activity | 7
        """, """{"temp":null,"activity":7,"name":""}""")]
    public void DiskBlockNamesTheHottestAndTakesTheBusiest(string sensors, string expected)
    {
        Assert.Equal(expected, Bridge.Block(sensors, "disk"));
    }

    [Fact]
    public void FansAreTheBoardsSubHardwareFansAboveZero()
    {
        // The "Motherboard | Board" line is needed because the stub rejects a SuperIO line with no
        // board line before it. The GPU fan's 1500, the zero Fan #2 and the temperature sensor are
        // all left out, and the file order 1200, 800 is kept.
        Assert.Equal("[1200,800]", Bridge.Block("""
            GpuNvidia | dGPU | Fan | GPU Fan | 1500
            Motherboard | Board
            SuperIO | Chip | Fan | Fan #1 | 1200
            SuperIO | Chip | Fan | Fan #2 | 0
            SuperIO | Chip | Temperature | System | 40
            SuperIO | Chip | Fan | Fan #3 | 800
            """, "fans"));
    }
}
