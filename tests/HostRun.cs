using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace belvarex.Tests;

/// <summary>A host started in-process on a fresh data folder; each Run returns what its lines printed.</summary>
public sealed class HostRun : IDisposable
{
    private readonly List<string> lines = [];
    public GameHost Host { get; private set; }
    public string Data { get; }
    public List<string> StartOutput { get; }

    public HostRun(string? data = null, IEnumerable<string>? extraClientMods = null, string playerName = "Player", bool gmGate = false)
    {
        Data = data ?? Path.Combine(Path.GetTempPath(), "belvarex-test-" + Guid.NewGuid().ToString("N"));
        // The GM password gate would freeze every admin a test makes; only the gate's own tests keep it on.
        var gate = Path.Combine(Data, "ModConfig", "gmpass.json");
        if (!gmGate && !System.IO.File.Exists(gate))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(gate)!);
            System.IO.File.WriteAllText(gate, "{ \"Enabled\": false }");
        }
        Host = new GameHost(Data, l => { lock (lines) lines.Add(l); }, playerName, extraClientMods);
        StartOutput = Take();
    }

    private List<string> Take() { lock (lines) { var r = lines.ToList(); lines.Clear(); return r; } }

    public List<string> Run(params string[] input)
    {
        foreach (var l in input) Host.Run(l);
        return Take();
    }

    /// <summary>Stops the host and starts it again on the same data folder.</summary>
    public List<string> Restart()
    {
        Host.Dispose();
        Host = new GameHost(Data, l => { lock (lines) lines.Add(l); });
        return Take();
    }

    public string File(string relative) => Path.Combine(Data, relative);

    public void Dispose() => Host.Dispose();
}
