/*
 * Opens a fixed 640 by 720 draggable window for the capture block, with a KitCaptureBody inside a
 * gold-accented frame. The body receives the client API, the block position and the grid
 * inventory, plus a callback that closes the dialog through the same TryClose path the frame's
 * close button uses.
 */
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Gui;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using belvarex.ShipWidgets;

namespace belvarex.KitCapture;

/// <summary>
/// A window frame around the capture grid.
/// </summary>
public class KitCaptureScreen : GuiDialogBlockEntityBase
{
  private readonly ICoreClientAPI _capi;
  private readonly BlockPos _pos;
  private readonly InventoryBase _inventory;

  public KitCaptureScreen(ICoreClientAPI capi, BlockPos pos, InventoryBase inventory)
    : base(pos, inventory, capi)
  {
    _capi = capi;
    _pos = pos;
    _inventory = inventory;
  }

  protected override WindowConfig CreateWindowConfig()
    => new()
    {
      Size = new Vector2(640f, 720f),
      Draggable = true,
      Resizable = false,
    };

  protected override Widget Build()
  {
    return new WindowFrame(
      title: Lang.Get("belvarex:kitcapture-title"),
      child: new KitCaptureBody(_capi, _pos, _inventory, () => TryClose()),
      onClose: () => TryClose(),
      titleBarHeight: 34f,
      titleBarColor: AtlasPalette.MidnightLeather,
      borderColor: AtlasPalette.BurnishedGold,
      cornerRadius: 16f);
  }
}
