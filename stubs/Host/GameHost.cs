// Host stand-in: starts a server and one client, each in its own load context, and feeds them input lines.
using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;
using HostContract;

namespace Host;

/// <summary>One side's load context: its own copies of the game, the mods and their libraries.</summary>
public sealed class SideLoadContext(string name, string mainAssemblyPath) : AssemblyLoadContext(name)
{
    private readonly AssemblyDependencyResolver resolver = new(mainAssemblyPath);

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        if (assemblyName.Name == typeof(ISide).Assembly.GetName().Name) return typeof(ISide).Assembly;
        // Harmony (with the MonoMod it carries) cannot be loaded twice in one process: the helper code it
        // generates is found by name, so the second copy would pick up the first one's. Both sides share the
        // default context's copy; each still patches only its own copies of the game and the mods.
        if (assemblyName.Name == "0Harmony") return null;
        var path = resolver.ResolveAssemblyToPath(assemblyName);
        if (path == null)
        {
            var local = Path.Combine(AppContext.BaseDirectory, assemblyName.Name + ".dll");
            if (File.Exists(local)) path = local;
        }
        return path != null ? LoadFromAssemblyPath(path) : null;
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var path = resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        return path != null ? LoadUnmanagedDllFromPath(path) : IntPtr.Zero;
    }
}

public sealed class GameHost : IDisposable
{
    private sealed class Link(GameHost host, bool fromServer) : IHostLink
    {
        public void Print(string line) => host.Output(line);
        public void Send(string channel, byte[] data) => (fromServer ? host.toClient : host.toServer).Enqueue((channel, data));
    }

    private readonly Queue<(string, byte[])> toClient = new(), toServer = new();
    private readonly ISide server, client;
    private bool clientStarted;
    private readonly Action<string> output;
    private readonly object outputLock = new();
    public string DataPath { get; }
    public bool Quit { get; private set; }

    private void Output(string line) { lock (outputLock) output(line); }

    /// <param name="extraClientMods">Assemblies loaded into the client only, as the player's own mods.</param>
    public GameHost(string dataPath, Action<string> output, string playerName = "Player", IEnumerable<string>? extraClientMods = null)
    {
        DataPath = Path.GetFullPath(dataPath);
        Directory.CreateDirectory(DataPath);
        this.output = output;
        var baseDir = AppContext.BaseDirectory;
        string[] mods = ["belvarex.dll", .. File.ReadAllLines(Path.Combine(baseDir, "standin-mods.txt")).Where(l => l.Trim().Length > 0)];
        string[] assets = [Path.Combine(baseDir, "gameassets"), Path.Combine(baseDir, "modassets"), Path.Combine(baseDir, "assets")];
        SideSetup Setup(string[] modFiles, string sub) => new()
        {
            DataPath = DataPath,
            ModAssemblies = modFiles.Select(m => Path.Combine(baseDir, m)).ToArray(),
            AssetFolders = assets,
            PlayerName = playerName,
            PlayerUid = "uid-" + playerName.ToLowerInvariant(),
        };
        server = CreateSide("server", "Vintagestory.Server.ServerSide");
        client = CreateSide("client", "Vintagestory.Client.NoObf.ClientSide");
        server.Start(Setup(mods, "server"), new Link(this, true));
        client.Start(Setup([.. mods, .. extraClientMods ?? []], "client"), new Link(this, false));
        clientStarted = true;
        Settle();
        client.Handle("connected", [], "connected");
        Settle();
    }

    private static ISide CreateSide(string name, string typeName)
    {
        var main = Path.Combine(AppContext.BaseDirectory, "GameApi.dll");
        var alc = new SideLoadContext(name, Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        var asm = alc.LoadFromAssemblyPath(main);
        return new ScopedSide(alc, (ISide)Activator.CreateInstance(asm.GetType(typeName, true)!)!);
    }

    /// <summary>Runs every call into a side with that side's load context as the contextual one, so name lookups stay on that side.</summary>
    private sealed class ScopedSide(AssemblyLoadContext alc, ISide side) : ISide
    {
        public void Start(SideSetup setup, IHostLink link) { using (alc.EnterContextualReflection()) side.Start(setup, link); }
        public void Handle(string verb, string[] args, string raw) { using (alc.EnterContextualReflection()) side.Handle(verb, args, raw); }
        public void Receive(string channel, byte[] data) { using (alc.EnterContextualReflection()) side.Receive(channel, data); }
        public bool Pump() { using (alc.EnterContextualReflection()) return side.Pump(); }
        public void Stop() { using (alc.EnterContextualReflection()) side.Stop(); }
    }

    private static readonly HashSet<string> ServerVerbs = ["join", "leave", "role", "mode", "tp", "kill", "give", "place", "break", "spawn", "save", "say"];
    private static readonly HashSet<string> ClientVerbs = ["key", "gui", "click", "type", "close"];

    /// <summary>Runs one input line, then lets both sides settle.</summary>
    public void Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return;
        Output("> " + line);
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string verb = parts[0].StartsWith('/') ? "/" : parts[0].StartsWith('.') ? "." : parts[0].ToLowerInvariant();
        var args = parts.Skip(1).ToArray();
        try
        {
            if (verb == "quit") { Quit = true; return; }
            if (verb == "/") server.Handle(verb, args, line);
            else if (verb == ".") client.Handle(verb, args, line);
            else if (ServerVerbs.Contains(verb)) server.Handle(verb, args, line);
            else if (ClientVerbs.Contains(verb)) client.Handle(verb, args, line);
            else if (verb is "use" or "useitem" or "look") { client.Handle(verb, args, line); Settle(); server.Handle(verb, args, line); }
            else if (verb == "wait")
            {
                double seconds = double.Parse(args[0], CultureInfo.InvariantCulture);
                for (double t = 0; t < seconds - 1e-9; t += 0.1)
                {
                    var step = Math.Min(0.1, seconds - t).ToString(CultureInfo.InvariantCulture);
                    server.Handle("wait", [step], line);
                    Settle();
                    client.Handle("wait", [step], line);
                    Settle();
                }
            }
            else Output("host: unknown input: " + parts[0]);
        }
        catch (Exception e)
        {
            Output("host: " + (e is TargetInvocationException { InnerException: { } inner } ? inner : e).ToString().Split('\n')[0]);
        }
        Settle();
    }

    private static int BusyThreads()
    {
        ThreadPool.GetMaxThreads(out int max, out _);
        ThreadPool.GetAvailableThreads(out int available, out _);
        return max - available;
    }

    /// <summary>Runs queued tasks and delivers packets on both sides until all is quiet, background work included.</summary>
    public void Settle()
    {
        int baseline = BusyThreads();
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            bool any = server.Pump();
            // What the server sends before the client has started waits for it.
            while (clientStarted && toClient.TryDequeue(out var p)) { client.Receive(p.Item1, p.Item2); any = true; }
            any |= client.Pump();
            while (toServer.TryDequeue(out var p)) { server.Receive(p.Item1, p.Item2); any = true; }
            if (any) continue;
            if (ThreadPool.PendingWorkItemCount == 0 && BusyThreads() <= baseline) break;
            Thread.Sleep(5);
        }
    }

    public void Dispose()
    {
        client.Stop();
        server.Stop();
    }
}
