// Host stand-in: `dotnet run --project stubs/Host [--data DIR] [--cheat] [FILE]` reads input lines from FILE or standard input.
using Host;

string data = "hostdata";
string? file = null;
var extra = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--data") data = args[++i];
    else if (args[i] == "--cheat") extra.Add("BlockOverlay.dll");
    else file = args[i];
}

using var host = new GameHost(data, Console.WriteLine, extraClientMods: extra);
using var input = file != null ? new StreamReader(file) : Console.In;
string? line;
while (!host.Quit && (line = input.ReadLine()) != null) host.Run(line);
