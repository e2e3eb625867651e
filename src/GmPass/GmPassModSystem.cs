/*
 * Wires the add-on into the game. Start, which runs on both sides, registers the shared channel
 * with its five packet types and publishes this instance through Instance, which the patches read
 * to find the server. On the server, the store is loaded and its messages logged, the config is
 * read, the server is built, the patches are applied and the server is started, and only then are
 * the hello, leave and attempt handlers attached. On the client, a GmPassClient handles the other
 * direction. Dispose reverses all of this and removes the patches before the server goes away.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace belvarex.GmPass;

/// <summary>
/// GmPass entry point: registers the channel, runs the server side with its store,
/// config and patches, and the client side with its dialogs.
/// </summary>
public class GmPassModSystem : ModSystem
{
    public const string ChannelName = "belvarex-gmpass";
    public const string ModId = "belvarex";
    private const string ConfigFile = "gmpass.json";
    private const string DataFolder = "gmpass";

    private GmPassClient? _client;

    public static GmPassModSystem? Instance { get; private set; }

    public GmPassServer? Server { get; private set; }

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        Instance = this;
        // This runs on client and server alike, so both ends register the same five message types.
        api.Network.RegisterChannel(ChannelName)
            .RegisterMessageType<GmPassChallengePacket>()
            .RegisterMessageType<GmPassAttemptPacket>()
            .RegisterMessageType<GmPassHelloPacket>()
            .RegisterMessageType<GmPassLeavePacket>()
            .RegisterMessageType<GmPassResultPacket>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        var store = new GmPassStore(api.GetOrCreateDataPath(DataFolder));
        store.Load();
        RelayLog(api, store);
        Server = new GmPassServer(api, LoadConfig(api), store);
        // The patches go in after Server is assigned, because they look it up through
        // Instance.Server and change nothing while it is null.
        GmPassPatches.Apply();
        Server.Start();
        // The handlers use Server?., so packets that arrive after Dispose has cleared Server are
        // ignored instead of throwing.
        api.Network.GetChannel(ChannelName)
            .SetMessageHandler<GmPassHelloPacket>((player, packet) => Server?.OnHello(player, packet))
            .SetMessageHandler<GmPassLeavePacket>((player, packet) => Server?.OnLeave(player))
            .SetMessageHandler<GmPassAttemptPacket>((player, packet) => Server?.OnAttempt(player, packet));
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        base.StartClientSide(api);
        _client = new GmPassClient(api);
        _client.Start();
    }

    public override void Dispose()
    {
        GmPassPatches.Unapply();
        Server?.Dispose();
        Server = null;
        _client?.Dispose();
        _client = null;
        // Instance is cleared only if it still points here, so disposing an older instance does
        // not unpublish a newer one.
        if (Instance == this)
        {
            Instance = null;
        }
        base.Dispose();
    }

    /// <summary>
    /// Loads the config; a missing file is written with the defaults, an unreadable
    /// one is left alone and the defaults run.
    /// </summary>
    private static GmPassConfig LoadConfig(ICoreServerAPI api)
    {
        try
        {
            // A null result means there is no file, and control falls through to writing the
            // defaults. An exception means a file exists but cannot be read, so it is left
            // untouched and the owner's edits are not overwritten.
            var loaded = api.LoadModConfig<GmPassConfig>(ConfigFile);
            if (loaded != null)
            {
                return loaded;
            }
        }
        catch (Exception ex)
        {
            api.Logger.Error("[GmPass] {0} is unreadable, running on defaults: {1}", ConfigFile, ex.Message);
            return GmPassConfig.CreateDefault();
        }
        var config = GmPassConfig.CreateDefault();
        StoreConfig(api, config);
        return config;
    }

    private static void StoreConfig(ICoreServerAPI api, GmPassConfig config)
    {
        try
        {
            api.StoreModConfig(config, ConfigFile);
        }
        catch (Exception ex)
        {
            api.Logger.Error("[GmPass] Could not write {0}: {1}", ConfigFile, ex.Message);
        }
    }

    /// <summary>Passes the store's load messages on to the server log.</summary>
    internal static void RelayLog(ICoreServerAPI api, GmPassStore store)
    {
        foreach (var line in store.LoadLog)
        {
            // Severities are matched as exact strings; anything unrecognised, including a
            // different capitalisation, is logged as a notification.
            switch (line.Severity)
            {
                case "Fatal":
                    api.Logger.Fatal("[GmPass] " + line.Message);
                    break;
                case "Error":
                    api.Logger.Error("[GmPass] " + line.Message);
                    break;
                case "Warning":
                    api.Logger.Warning("[GmPass] " + line.Message);
                    break;
                default:
                    api.Logger.Notification("[GmPass] " + line.Message);
                    break;
            }
        }
    }
}

/// <summary>What one wrong password leads to.</summary>
public readonly record struct GmPassFailureOutcome(
    int AttemptsLeft,
    bool Kick,
    bool LockedOut,
    int LockoutMinutes);

/// <summary>
/// The per-player record the store keeps: salt and hash, failure count and
/// lockout state.
/// </summary>
public sealed class GmPassAccount
{
    public string PlayerUid = "";
    public string PlayerName = "";
    public string Salt = "";
    public string Hash = "";
    public int Failures;
    public int Lockouts;
    public long LockedUntilUnixMs;
    public long LastAttemptUnixMs;
}
