using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

// Runs the built program as its own process, fed by a sensors file that the test writes.
internal sealed class Bridge : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly string _dir = Directory.CreateTempSubdirectory("bridge").FullName;
    private readonly string _file;
    private readonly BlockingCollection<string> _out = new BlockingCollection<string>();
    private readonly BlockingCollection<string> _err = new BlockingCollection<string>();
    private readonly Process _process = new Process();
    public readonly Stopwatch SinceStart = new Stopwatch();

    // A null sensors text leaves SENSORS_FILE pointing at a file that does not exist. Without
    // zones, THERMAL_ZONES points at a missing folder, so the machine's own zones stay out.
    public Bridge(string sensors, string zones = null)
    {
        _file = Path.Combine(_dir, "sensors.txt");
        if (sensors != null) Write(sensors);
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SensorBridge.dll"));
        info.Environment["SENSORS_FILE"] = _file;
        info.Environment["THERMAL_ZONES"] = zones ?? Path.Combine(_dir, "zones");
        _process.StartInfo = info;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _out.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _err.Add(e.Data); };
        _process.Start();
        SinceStart.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    // The first snapshot's block under key, as the program wrote it.
    public static string Block(string sensors, string key)
    {
        using var bridge = new Bridge(sensors);
        return bridge.Next().GetProperty(key).GetRawText();
    }

    // Replaces the file in one step, so the program never reads it half written.
    public void Write(string sensors)
    {
        File.WriteAllText(_file + ".tmp", sensors);
        File.Move(_file + ".tmp", _file, true);
    }

    public string Line()
    {
        Assert.True(_out.TryTake(out string line, Wait), "no line on stdout");
        return line;
    }

    public JsonElement Next() { return JsonDocument.Parse(Line()).RootElement; }

    public JsonElement Until(Func<JsonElement, bool> wanted)
    {
        for (int i = 0; i < 20; i++)
        {
            var snapshot = Next();
            if (wanted(snapshot)) return snapshot;
        }
        throw new Xunit.Sdk.XunitException("no snapshot as wanted");
    }

    public void ErrorSays(string text)
    {
        string line;
        do Assert.True(_err.TryTake(out line, Wait), "no '" + text + "' on stderr");
        while (!line.Contains(text));
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(_dir, true);
    }
}
