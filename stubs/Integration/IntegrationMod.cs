// Stand-in of the server's integration mod: on the server it hands each mod its backend through SetBackend, before GameReady.
using belvarex.SettlementNotifier;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

[assembly: ModInfo("Integration", "integration")]

namespace Integration;

public class IntegrationMod : ModSystem
{
    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    /// <summary>After the mods' own server start, so their handlers are in place when a backend arrives.</summary>
    public override double ExecuteOrder() => 1;

    public override void StartServerSide(ICoreServerAPI api)
    {
        var settlements = new SettlementDirectory(Path.Combine(api.GetOrCreateDataPath("Backends"), "settlements.json"), api.Logger);
        api.Event.RegisterGameTickListener(_ => settlements.Poll(), 1000);
        api.ModLoader.GetModSystem<SettlementNotifierMod>()?.SetBackend(settlements);
    }
}
