/*
 * Renders a text link that shifts from burnished to bright gold while the pointer is over it, and
 * plays a click sound and runs the given action when tapped. The widget holds only the fixed label
 * and callback. Its state object keeps the hover flag, sets it through SetState on enter and leave
 * to trigger a rebuild, and the animated text eases between the two colors.
 */
using Gui.Sound;
using Gui.Widgets.Animations;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using belvarex.ShipWidgets;
using belvarex.ShipWidgets.Atlas.Widgets;

namespace belvarex.Mail;

/// <summary>ATLAS-styled inline link with click + hover sounds.</summary>
internal class MailLink : StatefulWidget
{
  public MailLink(string label, System.Action onTap) : base(null)
  {
    Label = label;
    OnTap = onTap;
  }

  public string Label { get; }
  public System.Action OnTap { get; }

  public override State CreateState() => new MailLinkState();

  private class MailLinkState : State<MailLink>
  {
    private bool _hovered;

    public override Widget Build(BuildContext context)
    {
      ISoundPlayer sound = context.GetSoundPlayer();
      var style = AtlasUi.Label with
      {
        Color = _hovered ? AtlasPalette.GoldBright : AtlasPalette.BurnishedGold
      };
      return new MouseRegion(
        new GestureDetector(
          new AnimatedText(Widget.Label, style, AtlasUi.Fast, Curves.EaseOut),
          onTap: _ =>
          {
            // The sound plays before OnTap runs, so it is heard even if the callback throws.
            sound.Play("click", Pitch.Varied(0.95f, 0.05f), 0.2f);
            Widget.OnTap();
          },
          onMouseEnter: _ => SetState(() => _hovered = true),
          onMouseLeave: _ => SetState(() => _hovered = false)),
        cursor: MouseCursor.LinkSelect);
    }
  }
}
