// Host stand-in: the small contract shared by the console host and the two game sides, each of
// which lives in its own load context. Only plain types cross it.
namespace HostContract;

public interface IHostLink
{
    /// <summary>One output line, already prefixed with who sees it.</summary>
    void Print(string line);

    /// <summary>Bytes sent on a network channel to the other side.</summary>
    void Send(string channel, byte[] data);
}

public interface ISide
{
    void Start(SideSetup setup, IHostLink link);

    /// <summary>Runs one input line on this side.</summary>
    void Handle(string verb, string[] args, string raw);

    /// <summary>Bytes that arrived on a channel from the other side.</summary>
    void Receive(string channel, byte[] data);

    /// <summary>Runs queued main-thread work; true when something ran.</summary>
    bool Pump();

    void Stop();
}

public sealed class SideSetup
{
    public string DataPath = "";
    public string[] ModAssemblies = [];
    public string[] AssetFolders = [];
    public string PlayerName = "";
    public string PlayerUid = "";
}
