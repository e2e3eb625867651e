/*
 * Connects the capture feature on both sides. Start runs on client and server and registers the
 * block, the block entity and the three packet types on one channel. The server checks each save
 * packet for privilege, a valid code and an installed backend, drops empty icons, and runs the
 * backend on a thread-pool task that replies through the main thread. The client shows result
 * packets in chat and adds a kiticon command that renders a single icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace belvarex.KitCapture;

/// <summary>
/// Registers the block, the save channel, and the icon-capture machinery.
/// On save it hands the captured icons (+ category) to the active
/// IKitCaptureBackend.
/// </summary>
public class KitCaptureModSystem : ModSystem
{
  public const string Channel = "belvarex-kitcapture";

  /// <summary>Allowed charset for kit codes.</summary>
  private static readonly Regex CodeRegex = new("^[a-z0-9-]+$", RegexOptions.Compiled);

  /// <summary>
  /// Set in Start, and cleared in Dispose only while it still refers to this instance, so disposing
  /// an older system leaves a newer one in place.
  /// </summary>
  public static KitCaptureModSystem Instance { get; private set; }

  private IKitCaptureBackend _backend;
  private ICoreServerAPI _sapi;
  private IServerNetworkChannel _serverChannel;
  private ICoreClientAPI _capi;

  public override void Start(ICoreAPI api)
  {
    Instance = this;
    base.Start(api);
    api.RegisterBlockClass("BlockKitCapture", typeof(BlockKitCapture));
    api.RegisterBlockEntityClass("BlockEntityKitCapture", typeof(BlockEntityKitCapture));
    api.Network.RegisterChannel(Channel)
      .RegisterMessageType<KitCaptureSavePacket>()
      .RegisterMessageType<KitIconPacket>()
      .RegisterMessageType<KitCaptureResultPacket>();
  }

  /// <summary>Installs the backend that handles saves.</summary>
  public void SetBackend(IKitCaptureBackend backend)
  {
    _backend = backend;
    // _sapi is set only in StartServerSide, so a backend installed earlier, or on the client, is
    // not logged.
    _sapi?.Logger.Notification("KitCapture: backend set to " + backend.GetType().Name);
  }

  public override void StartServerSide(ICoreServerAPI api)
  {
    _sapi = api;
    _serverChannel = api.Network.GetChannel(Channel);
    _serverChannel.SetMessageHandler<KitCaptureSavePacket>(OnSave);
  }

  private void OnSave(IServerPlayer player, KitCaptureSavePacket packet)
  {
    if (!player.HasPrivilege(Privilege.controlserver))
    {
      Reply(player, false, Lang.Get("belvarex:kitcapture-fail"));
      return;
    }

    // Null becomes empty and outer spaces are trimmed before the pattern check: "starter-2"
    // passes, while "Starter" or "kit_1" are rejected.
    string code = (packet.Code ?? "").Trim();
    if (string.IsNullOrEmpty(code) || !CodeRegex.IsMatch(code))
    {
      Reply(player, false, Lang.Get("belvarex:kitcapture-invalid-code"));
      return;
    }

    // The backend is read once into a local, so the async work uses the backend that passed this
    // check even if SetBackend runs in the meantime.
    IKitCaptureBackend backend = _backend;
    if (backend == null)
    {
      Reply(player, false, Lang.Get("belvarex:kitcapture-fail"));
      return;
    }

    string category = KitCategory.Normalize(packet.Category);
    BlockPos pos = packet.Pos;

    // Icons without PNG bytes or without slot indices are skipped, and each slot list is copied to
    // an array before the work leaves the main thread.
    List<(int[] Indices, byte[] Png)> icons = new(packet.Icons.Count);
    foreach (var icon in packet.Icons)
    {
      var png = icon.Png ?? Array.Empty<byte>();
      if (png.Length > 0 && icon.SlotIndices != null && icon.SlotIndices.Count > 0)
        icons.Add((icon.SlotIndices.ToArray(), png));
    }

    RunBackend(async () =>
    {
      var (ok, detail) = await backend.CaptureAsync(player, pos, code, category, icons);
      // If the backend returns an empty detail, the reply uses the localized ok or fail text
      // instead.
      Reply(player, ok, string.IsNullOrEmpty(detail)
        ? Lang.Get(ok ? "belvarex:kitcapture-ok" : "belvarex:kitcapture-fail")
        : detail);
    }, "capture", player);
  }

  /// <summary>Reply may be called off the main thread, so marshal the send back to it.</summary>
  private void Reply(IServerPlayer player, bool ok, string message)
  {
    // Fields are copied to locals for the queued task. Before the server side has started, the
    // reply is skipped silently.
    var sapi = _sapi;
    var channel = _serverChannel;
    if (sapi == null || channel == null) return;
    sapi.Event.EnqueueMainThreadTask(() => channel.SendPacket(
      new KitCaptureResultPacket { Ok = ok, Message = message }, player), "kitcapture-reply");
  }

  /// <summary>
  /// Runs the backend work off the main thread so a slow backend does not stall
  /// the game loop; on a failure the player gets a failure reply.
  /// </summary>
  private void RunBackend(Func<Task> work, string what, IServerPlayer player)
  {
    // The task is discarded, so the catch below is the only place its exceptions are seen; it logs
    // the error and sends the player a failure reply.
    _ = Task.Run(async () =>
    {
      try { await work(); }
      catch (Exception ex)
      {
        _sapi?.Logger.Error($"KitCapture: {what} failed for {player.PlayerName}: {ex}");
        Reply(player, false, Lang.Get("belvarex:kitcapture-fail"));
      }
    });
  }

  public override void StartClientSide(ICoreClientAPI api)
  {
    _capi = api;
    api.Network.GetChannel(Channel).SetMessageHandler<KitCaptureResultPacket>(OnResult);
    RegisterIconDebugCommand(api);
  }

  private void OnResult(KitCaptureResultPacket packet)
  {
    string message = string.IsNullOrEmpty(packet.Message)
      ? Lang.Get(packet.Ok ? "belvarex:kitcapture-ok" : "belvarex:kitcapture-fail")
      : packet.Message;
    // Failures get a warning-sign prefix, and successes show the message unchanged.
    _capi?.ShowChatMessage((packet.Ok ? "" : "⚠ ") + message);
  }

  /// <summary>
  /// `.kiticon &lt;domain:item&gt; [size]` — render one item's capture to a PNG in the
  /// mod's data folder, so the icon angle/camera can be checked without building a grid.
  /// </summary>
  private static void RegisterIconDebugCommand(ICoreClientAPI api)
  {
    api.ChatCommands.Create("kiticon")
      .WithDescription("Render one item icon to a PNG in the mod data folder")
      .RequiresPrivilege(Privilege.controlserver)
      .WithArgs(api.ChatCommands.Parsers.Word("code"), api.ChatCommands.Parsers.OptionalInt("size", KitIconCapture.IconSize))
      .HandleWith(args => OnKitIconCommand(api, args));
  }

  private static TextCommandResult OnKitIconCommand(ICoreClientAPI api, TextCommandCallingArgs args)
  {
    string code = args.Parsers[0].GetValue() as string;
    if (string.IsNullOrWhiteSpace(code))
      return TextCommandResult.Error("Specify an item or block code, e.g. game:gear-rusty.");

    // Falls back to 128 if the optional argument yields no int.
    int size = (args.Parsers[1].GetValue() as int?) ?? KitIconCapture.IconSize;

    var assetLocation = new AssetLocation(code);
    // Items are looked up first, then blocks, so a code that names both resolves to the item.
    var collectible = (CollectibleObject)api.World.GetItem(assetLocation)
      ?? api.World.GetBlock(assetLocation);
    if (collectible == null) return TextCommandResult.Error($"Unknown code '{assetLocation}'.");

    // Fresh stack, not a held slot: capture isolates the one item, so a held stack
    // would not test the real pipeline.
    var stack = new ItemStack(collectible);
    KitIconCapture.Capture(api, new ItemSlot[] { new DummySlot(stack) }, (icons, failed) =>
    {
      if (failed > 0 || icons.Count == 0)
      {
        api.ShowChatMessage($"kiticon: no image for {assetLocation}");
        return;
      }
      // For example, game:gear-rusty at size 128 writes game-gear-rusty-128.png in the KitIcons
      // data folder.
      string path = Path.Combine(api.GetOrCreateDataPath("KitIcons"), $"{assetLocation.Domain}-{assetLocation.Path}-{size}.png");
      // Only the bytes of the first returned icon (Item2) are written.
      File.WriteAllBytes(path, icons[0].Item2);
      api.ShowChatMessage("kiticon: wrote " + path);
    }, size);

    // This result reports that the render was requested; the written path or the failure is
    // reported separately by the callback.
    return TextCommandResult.Success($"Rendering {assetLocation} at {size} px.");
  }

  public override void Dispose()
  {
    if (Instance == this) Instance = null;
    base.Dispose();
  }
}
