// Stand-in of the server's integration mod: gives each mod its backend through SetBackend before GameReady.
using belvarex.DailyRewards;
using belvarex.KitCapture;
using belvarex.Mail;
using belvarex.SettlementNotifier;
using belvarex.Skins;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

[assembly: ModInfo("Server integration", "serverintegration")]

namespace Integration
{
    public class IntegrationModSystem : ModSystem
    {
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            // Every mod has started by now; the backends go in before GameReady, where the mods load.
            api.Event.ServerRunPhase(EnumServerRunPhase.ModsAndConfigReady, () =>
            {
                SetMailBackend(api);
                SetNotifierBackend(api);
                SetDailyRewardBackend(api);
                api.ModLoader.GetModSystem<SkinModSystem>()?.SetBackend(new MockSkinBackend());
                SetKitCaptureBackend(api);
            });
        }

        private static void SetMailBackend(ICoreServerAPI api) =>
            api.ModLoader.GetModSystem<MailModSystem>()?.SetBackend(new MailBackend(api, BackendFile(api, "mail.json")));

        /// <summary>The settlement directory reads its file again each second of game time.</summary>
        private static void SetNotifierBackend(ICoreServerAPI api)
        {
            var directory = new SettlementDirectory(BackendFile(api, "settlements.json"), api.Logger);
            api.Event.RegisterGameTickListener(_ => directory.Poll(), 1000);
            api.ModLoader.GetModSystem<SettlementNotifierMod>()?.SetBackend(directory);
        }

        private static void SetDailyRewardBackend(ICoreServerAPI api) =>
            api.ModLoader.GetModSystem<DailyRewardModSystem>()?.SetBackend(new DailyRewardFileBackend(api, BackendFile(api, "dailyrewards.json")));

        private static void SetKitCaptureBackend(ICoreServerAPI api) =>
            api.ModLoader.GetModSystem<KitCaptureModSystem>()?.SetBackend(new KitStore(api, BackendFile(api, "kits.json")));

        /// <summary>Where a backend keeps its state: Backends/NAME in the data folder.</summary>
        public static string BackendFile(ICoreServerAPI api, string name) => Path.Combine(api.GetOrCreateDataPath("Backends"), name);
    }
}
