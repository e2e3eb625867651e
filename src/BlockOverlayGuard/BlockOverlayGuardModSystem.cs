/*
 * On the client, StartGuard runs detection once at startup, patches each match, keeps the matches
 * in found and subscribes SendReport to LevelFinalize, which sends one packet per match only if
 * the channel is connected. On the server, OnReport cleans the fields, drops the packet if either
 * the modid or the assembly name ends up empty, and logs it only when the sender's UID is not yet
 * in reported. OnPlayerDisconnect removes the UID, so a reconnect can be logged again.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace belvarex.BlockOverlayGuard;

// Defuses the block-overlay cheat and files a report. The cheat is client-side only, so on its own the server
// never learns it was present. Two halves:
//
//   Client: detect the cheat, patch its render/hotkey/scan entry points to no-ops, and report at level finalize.
//           Clients whose detection came up empty report nothing at all.
//   Server: receive the report and log it once per player per connection.
//
// The reported modid and assembly name are the cheat's own metadata, so they cross the wire as plain fields of
// a small ProtoBuf packet. A forged report only makes the server log the name of the cheat on that client's
// own account. Clean bounds every reported field before it reaches the log.
public class BlockOverlayGuardModSystem : ModSystem
{
    public const bool Enabled = true;

    /// <summary>
    /// The channel name must be identical on both sides; Start registers it with the packet type on
    /// each.
    /// </summary>
    public const string Channel = "belvarex-blockoverlay";

    // A modid is short and an assembly name shorter. Cap both before they reach the console.
    private const int MaxFieldLength = 128;

    /// <summary>
    /// Client-side only: filled once in StartGuard and read by SendReport.
    /// </summary>
    private readonly List<BlockOverlayDetection> found = new List<BlockOverlayDetection>();
    /// <summary>
    /// Server-side only: UIDs already logged during their current connection.
    /// </summary>
    private readonly HashSet<string> reported = new HashSet<string>();

    private ICoreClientAPI? capi;
    private ICoreServerAPI? sapi;

    public override void Start(ICoreAPI api)
    {
        api.Network.RegisterChannel(Channel).RegisterMessageType<BlockOverlayReportPacket>();
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        StartGuard(api);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        StartReportHandler(api);
    }

    // Detection and patching. Everything runs under its own guard: a host build that refuses a patch, or a
    // detector that throws, must degrade to "no protection", never to a broken client.
    private void StartGuard(ICoreClientAPI api)
    {
        capi = api;
        try
        {
            BlockOverlayDetector detector = new BlockOverlayDetector(api.Logger);
            found.AddRange(detector.DetectAll(api));
            // With no detection there are no patches and no LevelFinalize subscription, so such a
            // client never sends a packet.
            if (found.Count == 0) return;

            string player = ClientPlayerName(api);
            foreach (BlockOverlayDetection detection in found)
            {
                // Each detected assembly is patched separately and gets its own count in the log
                // line, for example "patched 11/13".
                List<string> applied = BlockOverlayPatcher.Apply(detection.Assembly, api.Logger);
                api.Logger.Warning("[belvarex] BlockOverlay detected: player {0}, reported modid {1}, assembly {2}, signals {3}, patched {4}/{5}: {6}",
                    player, detection.ModId, detection.AssemblyName, detection.Signals,
                    applied.Count, BlockOverlayPatcher.TargetCount,
                    applied.Count == 0 ? "none" : string.Join(", ", applied));
            }

            // The subscription is added only after every detection has been patched; sending waits
            // until level finalize.
            api.Event.LevelFinalize += SendReport;
        }
        catch (Exception ex)
        {
            api.Logger.Error("[belvarex] BlockOverlay guard failed to start:");
            api.Logger.Error(ex);
        }
    }

    private void StartReportHandler(ICoreServerAPI api)
    {
        sapi = api;
        api.Network.GetChannel(Channel).SetMessageHandler<BlockOverlayReportPacket>(OnReport);
        api.Event.PlayerDisconnect += OnPlayerDisconnect;
    }

    private static string ClientPlayerName(ICoreClientAPI api)
    {
        try
        {
            // An empty or unreadable setting becomes "?".
            string name = api.Settings.String.Get("playername", "?");
            return string.IsNullOrEmpty(name) ? "?" : name;
        }
        catch (Exception)
        {
            return "?";
        }
    }

    // One packet per detected cheat module.
    private void SendReport()
    {
        if (capi == null || found.Count == 0) return;
        IClientNetworkChannel? channel = capi.Network.GetChannel(Channel);
        // With no connected channel nothing is sent and nothing is queued.
        if (channel == null || !channel.Connected) return;

        string playerName = ClientPlayerName(capi);
        foreach (BlockOverlayDetection detection in found)
        {
            channel.SendPacket(new BlockOverlayReportPacket
            {
                PlayerName = playerName,
                ModId = detection.ModId,
                AssemblyName = detection.AssemblyName
            });
        }
    }

    private void OnReport(IServerPlayer player, BlockOverlayReportPacket packet)
    {
        if (player == null || packet == null || sapi == null) return;

        string? modId = Clean(packet.ModId);
        string? assembly = Clean(packet.AssemblyName);
        // Both fields must survive Clean. A packet that fails here returns before the UID is
        // recorded, so a later valid packet from the same connection is still logged.
        if (modId == null || assembly == null) return;

        // Each player is logged once per connection.
        if (!reported.Add(player.PlayerUID)) return;

        // PlayerName is self-reported and never authoritative: the server's own record goes first.
        string? name = string.IsNullOrEmpty(player.PlayerName) ? Clean(packet.PlayerName) : player.PlayerName;
        // Name is null only if both the server name and the cleaned packet name are empty. By then
        // the UID is already in reported, so further packets from this connection are not logged
        // either.
        if (name == null) return;

        sapi.Logger.Warning("[belvarex] BlockOverlay detected: {0} reported modid {1}, assembly {2}",
            name, modId, assembly);
    }

    private void OnPlayerDisconnect(IServerPlayer player)
    {
        if (player == null) return;
        // After a reconnect the same player can be logged once more.
        reported.Remove(player.PlayerUID);
    }

    // A report field reaches the server log verbatim. Strip control characters and cap the length so a client
    // cannot inject fake console lines or flood the server console with one oversized packet.
    private static string? Clean(string? value)
    {
        // Null, empty and whitespace-only values are rejected before any copying.
        if (string.IsNullOrWhiteSpace(value)) return null;

        System.Text.StringBuilder sb = new System.Text.StringBuilder(Math.Min(value!.Length, MaxFieldLength));
        string filtered;
        string candidate = value!;
        for (int index = 0; index < candidate.Length; index++)
        {
            char c = candidate[index];
            // char.IsControl covers newline, carriage return, tab and escape, so "Block\nOverlay"
            // becomes "BlockOverlay".
            if (char.IsControl(c)) continue;
            sb.Append(c);
            // The cap counts kept characters only, so up to 128 characters survive filtering, and
            // Trim can shorten the result further.
            if (sb.Length >= MaxFieldLength) break;
        }

        filtered = sb.ToString().Trim();
        return filtered.Length == 0 ? null : filtered;
    }
}
