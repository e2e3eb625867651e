/*
 * The class picker that .classsel opens: one entry per character class the CharacterSystem knows,
 * the player's current class marked, and a confirm button. Clicking a class selects it; confirm
 * sends the selected code to the server in a ClassSelPacket and closes the dialog. The server alone
 * decides whether the class is applied.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace belvarex.CharSelSplit;

public class ClassSelDialog : GuiDialog
{
    private readonly CharacterSystem _characters;
    private string? _selected;

    public ClassSelDialog(ICoreClientAPI capi, CharacterSystem characters) : base(capi)
    {
        _characters = characters;
    }

    private string? CurrentClass => capi.World.Player?.Entity?.WatchedAttributes.GetString("characterClass");

    public override void OnGuiOpened()
    {
        _selected = CurrentClass ?? _characters.characterClasses.FirstOrDefault()?.Code;
    }

    private static string ClassName(string code) => Lang.Get("characterclass-" + code);

    public override void Describe(List<string> lines)
    {
        lines.Add("title: " + Lang.Get("belvarex:classsel-title"));
        foreach (CharacterClass cls in _characters.characterClasses)
        {
            string marks = (cls.Code == _selected ? " [selected]" : "") + (cls.Code == CurrentClass ? " (" + Lang.Get("belvarex:classsel-current") + ")" : "");
            lines.Add("button: " + ClassName(cls.Code) + marks);
        }
        lines.Add("button: " + Lang.Get("belvarex:classsel-confirm"));
    }

    public override bool HostClick(string text)
    {
        if (text == Lang.Get("belvarex:classsel-confirm"))
        {
            OnConfirm();
            return true;
        }
        CharacterClass? cls = _characters.characterClasses.FirstOrDefault(c => ClassName(c.Code) == text);
        if (cls == null) return false;
        _selected = cls.Code;
        return true;
    }

    // On confirm the chosen code goes to the server, which checks it again before applying it.
    private void OnConfirm()
    {
        if (_selected != null)
        {
            capi.Network.GetChannel(ClassSelModSystem.Channel).SendPacket(new ClassSelPacket { ClassCode = _selected });
        }
        TryClose();
    }
}
