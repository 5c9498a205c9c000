using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

public class StreamTests
{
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
        Assert.Equal(new[] { "cpu", "gpu", "mem", "disk", "fans" }, first.EnumerateObject().Select(p => p.Name));
        for (int i = 0; i < 3; i++) Assert.Equal(40, Percent(bridge.Next()));
        // Three half-second sleeps come before the fourth line, however late it is read.
        Assert.True(bridge.SinceStart.ElapsedMilliseconds >= 1500, "four snapshots in " + bridge.SinceStart.ElapsedMilliseconds + " ms");
        bridge.Write(Mem + "55");
        bridge.Until(s => Percent(s) == 55);
    }

    [Fact]
    public void OpenFailureStillPrintsSnapshotsOfNulls()
    {
        using var bridge = new Bridge(null);
        bridge.ErrorSays("open failed");
        const string empty = """{"cpu":null,"gpu":null,"mem":null,"disk":null,"fans":[]}""";
        Assert.Equal(empty, bridge.Line());
        Assert.Equal(empty, bridge.Line());
    }

    [Fact]
    public void FailedPollSkipsItsLineAndTheLoopGoesOn()
    {
        using var bridge = new Bridge(Mem + "40");
        bridge.Next();
        bridge.Write(Mem + "forty");
        bridge.ErrorSays("poll error");
        bridge.Write(Mem + "55");
        bridge.Until(s => Percent(s) == 55);
    }
}

public class CpuTests
{
    [Fact]
    public void AcpiZonesGiveTheTemperatureWhenTheCpuHasNone()
    {
        string zones = Directory.CreateTempSubdirectory("zones").FullName;
        string[] zone = { "acpitz 40050", "acpitz 47250", "acpitz 135000", "acpitz 31050", "x86_pkg_temp 60000" };
        for (int i = 0; i < zone.Length; i++)
        {
            string dir = Directory.CreateDirectory(Path.Combine(zones, "thermal_zone" + i)).FullName;
            File.WriteAllText(Path.Combine(dir, "type"), zone[i].Split(' ')[0] + "\n");
            File.WriteAllText(Path.Combine(dir, "temp"), zone[i].Split(' ')[1] + "\n");
        }
        using var bridge = new Bridge("Cpu | C | Load | CPU Total | 5", zones);
        // 47250 is 3204 tenths of a kelvin: 47.25 °C, rounded to even.
        Assert.Equal(47.2f, bridge.Next().GetProperty("cpu").GetProperty("temp").GetSingle());
        Directory.Delete(zones, true);
    }
}
