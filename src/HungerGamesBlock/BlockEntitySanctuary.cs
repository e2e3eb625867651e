using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace belvarex.HungerGamesBlock
{
    // Per-block state of a sanctuary node. Stored as tree attributes so it survives chunk
    // unloading and restarts without a database of its own.
    public class BlockEntitySanctuary : BlockEntity
    {
        public float Radius { get; set; } = 10f;

        // Class code that reverting players are set back to.
        public string BaseClassCode { get; set; } = "commoner";

        // The independent switches an admin can flip from the GUI.
        public bool FoodEnabled { get; set; } = true;
        public bool WaterEnabled { get; set; } = true;
        public bool ClassChangeEnabled { get; set; } = true;

        public bool HealthEnabled { get; set; } = true;

        // Cap on the death list; the oldest entries are dropped first.
        private const int MaxDeaths = 50;

        public float MaxHealth { get; set; }

        private List<DeathRecord> _deaths = new List<DeathRecord>();

        // Who has died here, oldest first.
        internal IReadOnlyList<DeathRecord> Deaths => _deaths;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side != EnumAppSide.Server) return;

            var sys = api.ModLoader.GetModSystem<SanctuaryModSystem>(true);
            sys.Register(this);
            sys.RestoreDeaths(this);
        }

        // Remove from the registry on unload, removal or break.
        private void Unregister() => Api?.ModLoader.GetModSystem<SanctuaryModSystem>(true)?.Unregister(Pos);
        // Explicit removal/break is the one case where the node is gone for good — drop its
        // death list too.
        private void ForgetDeaths() => Api?.ModLoader.GetModSystem<SanctuaryModSystem>(true)?.ForgetDeaths(Pos);

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            Unregister();
            ForgetDeaths();
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            Unregister();
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            base.OnBlockBroken(byPlayer);
            Unregister();
            ForgetDeaths();
        }

        // Replaces the list with the stored history. A null list is treated as empty.
        internal void AdoptDeaths(List<DeathRecord> stored)
        {
            _deaths = stored ?? new List<DeathRecord>();
        }

        public void AddDeath(string name)
        {
            _deaths.Add(new DeathRecord { Name = name, Ts = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            while (_deaths.Count > MaxDeaths) _deaths.RemoveAt(0);
        }

        public void ClearDeaths()
        {
            _deaths.Clear();
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            Radius = tree.GetFloat("radius", 10f);
            BaseClassCode = tree.GetString("baseclass", "commoner");
            FoodEnabled = tree.GetBool("food", true);
            WaterEnabled = tree.GetBool("water", true);
            ClassChangeEnabled = tree.GetBool("classchange", true);
            HealthEnabled = tree.GetBool("health", true);
            MaxHealth = tree.GetFloat("maxhealth", 0f);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat("radius", Radius);
            tree.SetString("baseclass", BaseClassCode);
            tree.SetBool("food", FoodEnabled);
            tree.SetBool("water", WaterEnabled);
            tree.SetBool("classchange", ClassChangeEnabled);
            tree.SetBool("health", HealthEnabled);
            tree.SetFloat("maxhealth", MaxHealth);
        }
    }
}
