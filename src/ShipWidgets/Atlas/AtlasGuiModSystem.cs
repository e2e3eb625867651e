/*
 * Client-side plumbing for the atlas window. AtlasGuiModSystem tracks one AtlasScreen, the current
 * view data and actions, and navigation hints read when a tab's view is built. Open replaces any
 * shown screen and starts an inventory watcher; OnScreenClosed tears both down and sends a close
 * packet for an armed atlas block. AtlasScreen sizes itself each frame to either the windowed size
 * or the full frame. AtlasItemRow draws one item with its quantity, and AtlasClientConfig keeps a
 * per-client log preference.
 */
using System;
using belvarex.ShipTrading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace belvarex.ShipWidgets.Atlas;

/// <summary>
/// Client-side owner of the Atlas screen: opens it with the server's port view,
/// pushes refreshed data into it and keeps the client-only navigation state.
/// </summary>
/// <remarks>
/// Opening while a screen is already shown closes the old instance and builds a new one.
/// </remarks>
public class AtlasGuiModSystem : ModSystem
{
    /// <summary>
    /// Set in StartClientSide and cleared in Dispose only while it still points at this instance.
    /// </summary>
    public static AtlasGuiModSystem Instance { get; private set; }
    private ICoreClientAPI _capi;
    public ICoreClientAPI Capi => _capi;

    private AtlasScreen _screen;
    private ShipRegistrationScreen _registrationScreen;
    private BlockPos _armedAtlas;
    internal AtlasInventoryWatcher InventoryWatcher { get; private set; }
    public bool IsOpen { get; private set; }
    /// <summary>
    /// Reports false whenever no screen is open.
    /// </summary>
    internal bool IsMaximized => _screen?.IsMaximized ?? false;
    internal void ToggleMaximized() => _screen?.ToggleMaximized();
    internal AtlasViewData Data { get; private set; }
    internal IAtlasActions Actions { get; private set; }

    // Client-only navigation state: the ship to select when the shipyard view is built.
    internal Guid? PendingShipId { get; set; }
    internal bool PendingReadOnly { get; set; }
    internal void NavigateToShipyard(Guid shipId, bool readOnly = false)
    {
        // The pending values are stored before the tab switch so the shipyard view built by it can
        // pick them up; with no screen open only the values are stored.
        PendingShipId = shipId;
        PendingReadOnly = readOnly;
        _screen?.RootState?.SelectTab(AtlasSidebar.TabShipyard);
    }

    // The ship whose log entries to show, set before selecting the log tab.
    internal string PendingLogShipName { get; set; }
    internal void NavigateToLog(string shipName)
    {
        // Set before SelectTab for the same reason as in NavigateToShipyard.
        PendingLogShipName = shipName;
        _screen?.RootState?.SelectTab(AtlasSidebar.TabLog);
    }

    /// <summary>Remembers the atlas block for which a close packet is sent
    /// once the screen closes.</summary>
    internal void ArmAtlasBlock(BlockPos pos) => _armedAtlas = pos.Copy();
    internal AtlasClientConfig ClientConfig { get; private set; } = new();
    private const string ClientConfigName = "atlas-client.json";
    internal void SaveClientConfig()
    {
        // Does nothing before StartClientSide or after Dispose, because _capi is null then.
        if (_capi is not null) _capi.StoreModConfig(ClientConfig, ClientConfigName);
    }

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

    public override void StartClientSide(ICoreClientAPI api)
    {
        _capi = api;
        Instance = this;
        AtlasFonts.RegisterFromClientApi(api);
        // A missing config file yields null, which falls back to the defaults.
        ClientConfig = api.LoadModConfig<AtlasClientConfig>(ClientConfigName) ?? new AtlasClientConfig();
        // Fonts and materials are set up here, before any screen can be built in Open.
        belvarex.ShipWidgets.Atlas.Widgets.AtlasMaterials.Init(api);
    }

    /// <summary>Opens (or refreshes) the Atlas with the given port view.</summary>
    public void Open(AtlasViewData data, IAtlasActions actions)
    {
        Data = data;
        Actions = actions;
        // Log[0] is treated as the newest entry; an empty log sets the baseline to 0, which keeps
        // the next Refresh silent.
        _lastLogTs = data.Log.Count > 0 ? data.Log[0].UnixTs : 0;
        // Opening sound on every open.
        AtlasSounds.Play("ui_panel_open", 0.3f);

        // Any screen still shown is closed and dropped first, so only one AtlasScreen is tracked
        // at a time.
        if (_screen is not null)
        {
            _screen.TryClose();
            _screen = null;
        }

        // Before client start-up or after Dispose the data is kept, but no screen is built.
        if (_capi is null) return;
        _screen = new AtlasScreen(_capi, this);
        // Each opened screen gets its own watcher, which OnScreenClosed or Dispose disposes.
        InventoryWatcher = new AtlasInventoryWatcher(_capi);
        InventoryWatcher.Start();
        _screen.TryOpen();
        // Reflects whether TryOpen actually opened the screen.
        IsOpen = _screen.IsOpened();
    }

    // A refresh whose newest log entry is later than the last one seen plays a sound once;
    // opens stay silent.
    private long _lastLogTs;

    /// <summary>Pushes refreshed data into the open Atlas.</summary>
    public void Refresh(AtlasViewData data)
    {
        var newTs = data.Log.Count > 0 ? data.Log[0].UnixTs : 0L;
        // A sound needs both a newer entry and a non-zero baseline; e.g. baseline 100 and new 120
        // plays once, baseline 0 and new 120 only records 120.
        if (newTs > _lastLogTs && _lastLogTs > 0) AtlasSounds.Play("ui_log_entry", 0.22f);
        _lastLogTs = newTs;
        Data = data;
        // With no screen open only Data is replaced.
        _screen?.ReloadData();
    }


     internal void OpenShipRegistration(ICoreClientAPI capi)
     {
         // Closes any earlier registration screen so only one is tracked.
         _registrationScreen?.TryClose();
         _registrationScreen = new ShipRegistrationScreen(capi);
         _registrationScreen.TryOpen();
     }

    internal void OnScreenClosed(AtlasScreen screen)
    {
        if (_screen != screen) return; // a superseded instance's late close event
        // The watcher belongs to the closed screen, so it is disposed with it.
        InventoryWatcher?.Dispose();
        InventoryWatcher = null;
        _screen = null;
        IsOpen = false;
        // If an atlas block was armed, tell the server it has been closed.
        var armed = _armedAtlas;
        // The armed position is cleared before the packet is sent, so each arming yields at most
        // one close packet.
        _armedAtlas = null;
        if (armed is not null)
        {
            _capi?.Network.GetChannel("belvarex-shiptrading").SendPacket(
                new CloseAtlasPacket { PosX = armed.X, PosY = armed.Y, PosZ = armed.Z });
        }
    }

    /// <summary>
    /// Closes both screens, drops the watcher and armed block, and releases the client API, so
    /// later SaveClientConfig and Open calls do nothing.
    /// </summary>
    public override void Dispose()
    {
        InventoryWatcher?.Dispose();
        InventoryWatcher = null;

        if (_screen is not null)
        {
            _screen.TryClose();
            _screen = null;
        }
        _registrationScreen?.TryClose();
        _registrationScreen = null;

        _armedAtlas = null;
        IsOpen = false;
        if (Instance == this) Instance = null;
        _capi = null;
        base.Dispose();
    }
}

/// <summary>Client-persisted atlas preferences.</summary>
public class AtlasClientConfig
{
    /// <summary>Whether the log shows the service-cost column; off by default.</summary>
    public bool LogShowService;
}

/// <summary>
/// Watches the player's hotbar and backpack and notifies listeners on the main thread
/// whenever a slot changes.
/// </summary>
public class AtlasInventoryWatcher : Gui.Widgets.Framework.ChangeNotifier
{
    private readonly ICoreClientAPI _capi;
    private IInventory _hotbar;
    private IInventory _backpack;

    public AtlasInventoryWatcher(ICoreClientAPI capi) => _capi = capi;

    public void Start()
    {
        // Once the hotbar is hooked, repeat calls do nothing; if no player exists yet, nothing is
        // hooked and Start can be retried.
        if (_hotbar is not null) return;
        var player = _capi.World.Player;
        if (player is null) return;
        _hotbar = player.InventoryManager.GetHotbarInventory();
        _backpack = player.InventoryManager.GetOwnInventory("backpack");
        // Either inventory may be missing, and each one is hooked on its own.
        if (_hotbar is not null) _hotbar.SlotModified += OnSlotModified;
        if (_backpack is not null) _backpack.SlotModified += OnSlotModified;
    }

    /// <summary>
    /// The slot id is ignored, so any change in either inventory notifies every listener.
    /// </summary>
    private void OnSlotModified(int slotId)
    {
        // Funnel to the main thread so listeners never run off it.
        _capi.Event.EnqueueMainThreadTask(NotifyListeners, "AtlasInventoryWatcher.SlotModified");
    }

    public override void Dispose()
    {
        if (_hotbar is not null) _hotbar.SlotModified -= OnSlotModified;
        if (_backpack is not null) _backpack.SlotModified -= OnSlotModified;
        // Clearing the references lets a later Start subscribe again.
        _hotbar = _backpack = null;
        base.Dispose();
    }
}

/// <summary>
/// One row of a cargo sheet: the rendered item and its quantity label
/// (deposited/required when deposits are shown).
/// </summary>
public class AtlasItemRow : Gui.Widgets.Framework.StatelessWidget
{
    public AtlasItemRow(AtlasItemAmount item, bool isOutput = false, bool showDeposited = false, float iconSize = 28f)
    {
        Item = item;
        IsOutput = isOutput;
        ShowDeposited = showDeposited;
        IconSize = iconSize;
    }

    public AtlasItemAmount Item { get; }
    public bool IsOutput { get; }
    public bool ShowDeposited { get; }
    public float IconSize { get; }

    public override Gui.Widgets.Framework.Widget Build(Gui.Widgets.Framework.BuildContext context)
    {
        // A row counts as complete once deposits reach the quantity; e.g. 5/5 or 6/5 turns green,
        // 4/5 stays vellum. Output rows are always green.
        var complete = ShowDeposited && Item.Deposited >= Item.Quantity;
        var color = IsOutput || complete ? AtlasPalette.SignalGreen : AtlasPalette.Vellum;
        // Deposit mode reads like "Rope: 3/10", and otherwise like "10× Rope".
        var label = ShowDeposited
            ? $"{Item.Name}: {Item.Deposited}/{Item.Quantity}"
            : $"{Item.Quantity}× {Item.Name}";

        return new Gui.Widgets.Layout.Row(
            4f,
            Gui.Widgets.Layout.MainAxisAlignment.Start,
            Gui.Widgets.Layout.CrossAxisAlignment.Center,
            Gui.Core.Layout.MainAxisSize.Min,
            [
                new Gui.Widgets.Inventory.ItemStackDisplay(Item.Stack, IconSize, IconSize),
                belvarex.ShipWidgets.Atlas.Widgets.AtlasUi.Figures(
                    label,
                    belvarex.ShipWidgets.Atlas.Widgets.AtlasUi.Label with
                    {
                        Color = color,
                        Weight = ShowDeposited
                            ? Gui.Rendering.Text.FontWeight.Regular
                            : Gui.Rendering.Text.FontWeight.SemiBold,
                    }),
            ]);
    }
}

/// <summary>
/// The Atlas's modal window: a draggable frame around the Atlas root, sized to the screen
/// up to its design size, with a maximize toggle.
/// </summary>
public class AtlasScreen : Gui.GuiBase
{
    // Design size; smaller screens shrink the window to fit.
    private static readonly OpenTK.Mathematics.Vector2 DesignSize = new(1400f, 860f);
    private OpenTK.Mathematics.Vector2 WindowedSize
    {
        // Frame pixels are divided by the GUI scale and each axis is capped at the design size;
        // e.g. scale 2 on a 1920×1080 frame gives 960×540, and scale 1 gives 1400×860.
        get
        {
            var s = Vintagestory.API.Config.RuntimeEnv.GUIScale;
            // A scale of zero or less returns the design size rather than dividing by it.
            if (s <= 0f) return DesignSize;
            return new OpenTK.Mathematics.Vector2(Math.Min(DesignSize.X, capi.Render.FrameWidth / s), Math.Min(DesignSize.Y, capi.Render.FrameHeight / s));
        }
    }
    private readonly AtlasGuiModSystem _system;
    /// <summary>
    /// Position saved when maximizing and restored when the window returns to windowed mode.
    /// </summary>
    private OpenTK.Mathematics.Vector2? _restorePos;

    public AtlasScreen(Vintagestory.API.Client.ICoreClientAPI capi, AtlasGuiModSystem system) : base(capi)
    {
        _system = system;
    }

    protected override Gui.WindowConfig CreateWindowConfig()
    {
        return new Gui.WindowConfig
        {
            // Clamped to the design size so the window never grows past it.
            Size = WindowedSize,
            Draggable = true,
            Resizable = false,
            DragHandleHeight = 46f,
        };
    }

    internal AtlasRootState RootState { get; set; }
    internal bool IsMaximized { get; private set; }
    internal event Action MaximizedChanged;

    internal void ToggleMaximized()
    {
        // Restoring applies the windowed size and saved position at once. Maximizing only records
        // the position and sets the flag, and the full-frame size is applied on the next render.
        if (IsMaximized)
        {
            IsMaximized = false;
            WindowSize = WindowedSize;
            if (_restorePos is { } p) WindowPos = p;
            SyncLayoutSize();
        }
        else
        {
            _restorePos = WindowPos;
            IsMaximized = true;
        }

        // Listeners and the root are refreshed after either change so the layout follows the new
        // mode.
        MaximizedChanged?.Invoke();
        RootState?.Reload();
    }

    public override void OnRenderGUI(float deltaTime)
    {
        // When IsHostCollapsed is set, no resizing is done and the base renders alone.
        if (IsHostCollapsed) { base.OnRenderGUI(deltaTime); return; }

        if (IsMaximized)
        {
            var gs = Vintagestory.API.Config.RuntimeEnv.GUIScale;
            // While maximized, the window is pinned to the origin and set to the full frame in GUI
            // units on every frame, so frame resizes are followed.
            WindowPos = OpenTK.Mathematics.Vector2.Zero;
            WindowSize = new OpenTK.Mathematics.Vector2(capi.Render.FrameWidth / gs, capi.Render.FrameHeight / gs);
            SyncLayoutSize();
        }
        else
        {
            var ws = WindowedSize;
            // In windowed mode the layout is resynced only when the size changed, e.g. after a
            // resolution or GUI scale change.
            if (ws != WindowSize) { WindowSize = ws; SyncLayoutSize(); }
        }

        base.OnRenderGUI(deltaTime);
    }

    /// <summary>
    /// The frame's close callback goes through TryClose, so closing from the frame still reaches
    /// OnGuiClosed.
    /// </summary>
    protected override Gui.Widgets.Framework.Widget Build() =>
        new belvarex.ShipWidgets.Atlas.Widgets.AtlasWindowFrame(
            Vintagestory.API.Config.Lang.Get($"belvarex:shiptrading-gui-title"),
            () => TryClose(),
            new AtlasRoot(_system, this),
            this);

    /// <summary>
    /// Null-conditional, so a reload before RootState is set does nothing.
    /// </summary>
    internal void ReloadData() => RootState?.Reload();

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        // The system is told which instance closed, so it can ignore a close from a screen that
        // was already replaced.
        _system.OnScreenClosed(this);
    }
}
