/*
 * The class picker that .classsel opens: one button per character class the CharacterSystem
 * knows, the player's current class marked, and a confirm button. Clicking a class selects it (a
 * primary button); confirm sends the selected code to the server in a ClassSelPacket and closes
 * the dialog. The server alone decides whether the class is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui;
using Gui.Rendering;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace belvarex.CharSelSplit;

public class ClassSelDialog : GuiBase
{
    private readonly CharacterSystem _characters;

    public ClassSelDialog(ICoreClientAPI capi, CharacterSystem characters) : base(capi)
    {
        _characters = characters;
    }

    protected override WindowConfig CreateWindowConfig() => new WindowConfig { Size = new Vector2(360, 480) };

    protected override Widget Build() => new Picker(capi, _characters, () => TryClose());

    private sealed class Picker : StatefulWidget
    {
        public readonly ICoreClientAPI Capi;
        public readonly CharacterSystem Characters;
        public readonly Action OnClose;

        public Picker(ICoreClientAPI capi, CharacterSystem characters, Action onClose) : base(null)
        {
            Capi = capi; Characters = characters; OnClose = onClose;
        }

        public override State CreateState() => new PickerState();
    }

    private sealed class PickerState : State<Picker>
    {
        private string? _selected;

        private string? CurrentClass => Widget.Capi.World.Player?.Entity?.WatchedAttributes.GetString("characterClass");

        public override void InitState()
        {
            base.InitState();
            _selected = CurrentClass ?? Widget.Characters.characterClasses.FirstOrDefault()?.Code;
        }

        // On confirm the chosen code goes to the server, which checks it again before applying it.
        private void OnConfirm()
        {
            if (_selected != null)
            {
                Widget.Capi.Network.GetChannel(ClassSelModSystem.Channel).SendPacket(new ClassSelPacket { ClassCode = _selected });
            }
            Widget.OnClose();
        }

        private Widget ClassButton(CharacterClass cls)
        {
            string name = Lang.Get("characterclass-" + cls.Code);
            if (cls.Code == CurrentClass) name += " (" + Lang.Get("belvarex:classsel-current") + ")";
            return new Button(new Text(name), cls.Code == _selected ? ButtonVariant.Primary : ButtonVariant.Secondary,
                _ => SetState(() => _selected = cls.Code));
        }

        public override Widget Build(BuildContext ctx)
        {
            var children = new List<Widget>(Widget.Characters.characterClasses.Select(ClassButton))
            {
                new Button(new Text(Lang.Get("belvarex:classsel-confirm")), ButtonVariant.Primary, _ => OnConfirm())
            };
            return new WindowFrame(Lang.Get("belvarex:classsel-title"),
                new Padding(EdgeInsets.All(16), new Column(8, children: children)), Widget.OnClose);
        }
    }
}
