// Game stand-in: the corpse a player leaves where they die, with who they were, who killed them and who owns it.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    public class EntityPlayerCorpse : Entity
    {
        public override string GetName() => Lang.Get("{0}'s corpse", WatchedAttributes.GetString("playerName"));

        public override string GetInfoText()
        {
            var sb = new System.Text.StringBuilder(base.GetInfoText());
            if (WatchedAttributes.GetString("killedByPlayer") is { } killer) sb.AppendLine(Lang.Get("Killed by Player: {0}", killer));
            sb.AppendLine(Lang.Get("Owned by {0}", WatchedAttributes.GetString("playerName")));
            return sb.ToString();
        }
    }

    public class ModSystemPlayerCorpse : ModSystem
    {
        public override void Start(ICoreAPI api) => api.RegisterEntity("EntityPlayerCorpse", typeof(EntityPlayerCorpse));

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            sapi.Event.PlayerDeath += (player, damageSource) =>
            {
                var type = sapi.World.GetEntityType(new AssetLocation("game:playercorpse"));
                if (type == null) return;
                var corpse = ((Vintagestory.Server.ServerMain)sapi.World).Game.CreateEntity(type);
                corpse.WatchedAttributes.SetString("playerName", player.PlayerName);
                if (damageSource?.SourceEntity is EntityPlayer { Player: { } killer }) corpse.WatchedAttributes.SetString("killedByPlayer", killer.PlayerName);
                var pos = player.Entity.Pos;
                corpse.SetPos(pos.X, pos.Y, pos.Z);
                sapi.World.SpawnEntity(corpse);
            };
        }
    }
}
