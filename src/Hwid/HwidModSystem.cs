/*
 * Identifies players' machines by hardware and enforces bans keyed on that identity. On Windows
 * clients, StartClientSide builds a string from registry and WMI identifiers, hashes it with
 * SHA-256 and sends the hex hash over the lh-hwid channel when the player joins. The server keeps
 * the latest hash per player UID in a history map and kicks anyone whose hash is in the ban map.
 * The banhwid and unbanhwid commands edit the ban map by way of that history. Both maps live in
 * JSON files that are loaded at server start and written after ban changes, on shutdown and on a
 * timer.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Management;
using System.Linq;

namespace belvarex.Hwid
{
    public partial class HwidModSystem : ModSystem
    {
        private ICoreServerAPI _sapi;
        /// <summary>
        /// Ban map: the key is a hardware hash and the value is the player name the admin typed
        /// when banning, which unbanhwid later matches on.
        /// </summary>
        private Dictionary<string, string> _bannedHwids = new Dictionary<string, string>();
        private Dictionary<string, string> _runtimeHwidCache = new Dictionary<string, string>();
        private string _banListPath;
        private HwidPacket _packet;
        /// <summary>
        /// Player UID to the most recent hash that player's client sent; banhwid can only ban
        /// players who have an entry here.
        /// </summary>
        private Dictionary<string, string> _hwidHistory = new Dictionary<string, string>();
        private string _historyPath;

        public override void Start(ICoreAPI api)
        {
            // Registered in Start, which runs on both sides, so the GetChannel calls in the client
            // and server start methods find the channel.
            api.Network.RegisterChannel("lh-hwid").RegisterMessageType<HwidPacket>();
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            // Non-Windows clients never send a hash, so they never get a history entry and banhwid
            // cannot target them.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;

            try
            {
                string rawHwid = GetUniqueHardwareId();

                // Only the hash leaves the machine: 64 uppercase hex characters, identical for
                // identical input, so the same hardware maps to the same ban key across sessions.
                string hashedHwid = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawHwid)));

                _packet = new HwidPacket { HwidHash = hashedHwid };

                IClientNetworkChannel channel = api.Network.GetChannel("lh-hwid");
                // The packet is built once at startup and resent on every join while the channel
                // is connected; if collecting identifiers throws, no join handler is registered at
                // all.
                api.Event.PlayerJoin += (p) => { if (channel.Connected) channel.SendPacket(_packet); };
            }
            catch (Exception ex)
            {
                api.Logger.Error("[HWID] Client error: " + ex.Message);
            }
        }

        private string GetUniqueHardwareId()
        {
            StringBuilder sb = new StringBuilder();

            // Each identifier found adds a tagged segment such as "WIN-…|", always in the same
            // order, so unchanged hardware yields an unchanged string.
            string machineGuid = GetRegistryValue(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
            if (!string.IsNullOrEmpty(machineGuid))
            {
                sb.Append("WIN-").Append(machineGuid).Append("|");
            }

            string mobo = GetWmiValue("Win32_BaseBoard", "SerialNumber");
            // A junk baseboard serial falls back to the BIOS serial before the motherboard segment
            // is skipped.
            if (IsJunk(mobo)) mobo = GetWmiValue("Win32_BIOS", "SerialNumber");
            if (!IsJunk(mobo)) sb.Append("MOBO-").Append(mobo).Append("|");

            string diskSerial = GetDiskSerial();
            if (!IsJunk(diskSerial)) sb.Append("DISK-").Append(diskSerial).Append("|");

            string cpuId = GetWmiValue("Win32_Processor", "ProcessorId");
            if (!IsJunk(cpuId)) sb.Append("CPU-").Append(cpuId).Append("|");

            // Any segment is at least 8 characters (the shortest is "CPU-" plus a 3-character id
            // plus "|"), so a length under 5 means nothing was found; the fallback then contains a
            // new GUID, giving a different hash on each start.
            if (sb.Length < 5)
            {
                return "UNKNOWN_HWID_FALLBACK_" + Guid.NewGuid().ToString();
            }

            return sb.ToString();
        }

        private bool IsJunk(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            // Case-insensitive substring test: " To Be Filled By O.E.M. " lowercases to a match,
            // any value containing "none" or "00000000" is junk too, as is anything shorter than 3
            // characters after trimming.
            text = text.Trim().ToLowerInvariant();

            string[] junk = new[] { "default string", "to be filled by o.e.m.", "system serial number", "none", "00000000", "unknown" };

            return junk.Any(j => text.Contains(j)) || text.Length < 3;
        }

        private string GetRegistryValue(string path, string keyName)
        {
            try
            {
                // A missing subkey yields a null key and so "", and any exception also yields "",
                // so the caller treats both as not found.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
                    return key?.GetValue(keyName)?.ToString() ?? "";
            }
            catch { return ""; }
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            _sapi = api;
            var dataPath = api.GetOrCreateDataPath("hwid");
            _banListPath = Path.Combine(dataPath, "banned_hwids.json");
            _historyPath = Path.Combine(dataPath, "hwid_history.json");

            // Loading comes before the packet handler and commands are registered, so the first
            // packets are checked against the stored bans.
            LoadData();

            api.Network.GetChannel("lh-hwid").SetMessageHandler<HwidPacket>(OnHwidReceived);

            api.ChatCommands.Create("banhwid")
                .WithDescription("Bans player by Hardware ID (Works for offline players)")
                .RequiresPrivilege(Privilege.ban)
                .WithArgs(api.ChatCommands.Parsers.Word("playername"))
                .HandleWith(OnBanHwidCommand);

            api.ChatCommands.Create("unbanhwid")
                .WithDescription("Removes a player's Hardware ID ban at runtime (no restart needed)")
                .RequiresPrivilege(Privilege.ban)
                .WithArgs(api.ChatCommands.Parsers.Word("playername"))
                .HandleWith(OnUnbanHwidCommand);

            // History changes from OnHwidReceived are not saved there, so they reach disk only
            // through these shutdown and timer saves.
            api.Event.ServerRunPhase(EnumServerRunPhase.Shutdown, SaveData);
            api.Event.Timer(SaveData, 300000);
        }

        private void OnHwidReceived(IServerPlayer player, HwidPacket packet)
        {
            if (string.IsNullOrEmpty(packet.HwidHash)) return;

            // Overwrites, so only the newest hash per UID survives; a player who switched machines
            // can be banned only on the latest one.
            if (!_hwidHistory.ContainsKey(player.PlayerUID) || _hwidHistory[player.PlayerUID] != packet.HwidHash)
            {
                _hwidHistory[player.PlayerUID] = packet.HwidHash;
            }

            // The history is updated even for banned players, and the kick runs from a callback
            // 500 ms later rather than inside this handler.
            if (_bannedHwids.ContainsKey(packet.HwidHash))
            {
                _sapi.Logger.Notification($"[HWID] Banned player {player.PlayerName} detected. Kick.");
                _sapi.Event.RegisterCallback((dt) =>
                {
                    player.Disconnect("You are permanently banned.");
                }, 500);
            }
        }

        private TextCommandResult OnBanHwidCommand(TextCommandCallingArgs args)
        {
            string targetName = args.Parsers[0].GetValue() as string;

            if (string.IsNullOrEmpty(targetName))
                return TextCommandResult.Error("Please specify a player name.");

            var playerData = _sapi.PlayerData.GetPlayerDataByLastKnownName(targetName);

            if (playerData == null)
                return TextCommandResult.Error($"Player '{targetName}' not found in server database.");

            string uid = playerData.PlayerUID;

            // The player's name resolves to a UID through the last known name, and the UID to a
            // hash through the history.
            if (!_hwidHistory.TryGetValue(uid, out string hwid))
            {
                return TextCommandResult.Error($"No HWID record found for '{targetName}'. Maybe they joined before this mod was installed?");
            }

            if (_bannedHwids.ContainsKey(hwid))
                return TextCommandResult.Success($"Player '{targetName}' is already HWID banned.");

            // Saved at once so the ban is on disk without waiting for the timer; the name is
            // stored exactly as typed.
            _bannedHwids[hwid] = targetName;
            SaveData();

            if (_sapi.World.PlayerByUid(uid) is IServerPlayer onlinePlayer)
            {
                onlinePlayer.Disconnect("HWID Ban applied by admin.");
            }

            return TextCommandResult.Success($"Successfully banned HWID for offline/online player '{targetName}'.");
        }

        // Runtime unban without world restart. Removes the player's last recorded HWID
        // and every banned HWID recorded under the target's name.
        private TextCommandResult OnUnbanHwidCommand(TextCommandCallingArgs args)
        {
            string targetName = args.Parsers[0].GetValue() as string;

            if (string.IsNullOrEmpty(targetName))
                return TextCommandResult.Error("Please specify a player name.");

            List<string> removedHwids = new List<string>();

            var playerData = _sapi.PlayerData.GetPlayerDataByLastKnownName(targetName);
            // This pass finds the ban under the hash last recorded for the player's UID.
            if (playerData != null && _hwidHistory.TryGetValue(playerData.PlayerUID, out string lastHwid))
            {
                if (_bannedHwids.Remove(lastHwid)) removedHwids.Add(lastHwid);
            }

            // Also sweep the ban dictionary by name in case the player's UID→HWID map
            // has gone stale since the ban was applied.
            foreach (string hwidKey in _bannedHwids
                .Where(kv => string.Equals(kv.Value, targetName, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key).ToList())
            {
                _bannedHwids.Remove(hwidKey);
                removedHwids.Add(hwidKey);
            }

            // Nothing is saved or logged when no entry was removed.
            if (removedHwids.Count == 0)
                return TextCommandResult.Success($"No HWID ban found for '{targetName}'.");

            SaveData();
            _sapi.Logger.Notification($"[HWID] Unbanned {removedHwids.Count} HWID(s) for {targetName}.");
            return TextCommandResult.Success($"Removed HWID ban for '{targetName}' ({removedHwids.Count} record(s)). They can reconnect now.");
        }

        private void LoadData()
        {
            if (File.Exists(_banListPath))
            {
                try
                {
                    var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_banListPath));
                    if (data != null) _bannedHwids = data;
                }
                catch
                {
                    _sapi.Logger.Error("[HWID] Failed to load ban list.");
                    try
                    {
                        // A copy is kept because the ban map stays empty after a failed parse and
                        // the next SaveData overwrites this file with that empty map; File.Copy
                        // with false throws if a backup of the same name exists, which the inner
                        // catch logs.
                        string backupPath = $"{_banListPath}.{DateTime.Now:yyyyMMddHHmmss}.bak";
                        File.Copy(_banListPath, backupPath, false);
                        _sapi.Logger.Error($"[HWID] Unreadable ban list kept as {backupPath}.");
                    }
                    catch (Exception ex)
                    {
                        _sapi.Logger.Error($"[HWID] Failed to keep a copy of the ban list: {ex.Message}");
                    }
                }
            }

            if (File.Exists(_historyPath))
            {
                try
                {
                    var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_historyPath));
                    if (data != null) _hwidHistory = data;
                }
                catch
                {
                    // A history that fails to parse leaves the map empty, so banhwid finds no
                    // record for any player until they rejoin.
                    _sapi.Logger.Error("[HWID] Failed to load history.");
                }
            }
        }

        private void SaveData()
        {
            try
            {
                // The ban list is written first; if that write throws, the history is not written
                // in this call.
                File.WriteAllText(_banListPath, JsonConvert.SerializeObject(_bannedHwids, Formatting.Indented));
                File.WriteAllText(_historyPath, JsonConvert.SerializeObject(_hwidHistory, Formatting.Indented));
            }
            catch (Exception ex)
            {
                _sapi.Logger.Error($"[HWID] Failed to save data: {ex.Message}");
            }
        }
    }
}
