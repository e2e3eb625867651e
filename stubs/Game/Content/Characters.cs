// Game stand-in: character classes (config/characterclasses.json) and setting a player's class.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class CharacterClass
    {
        public string Code;
        public string[] Traits = [];
        public bool Enabled = true;
    }

    public class CharacterSystem : ModSystem
    {
        public List<CharacterClass> characterClasses = [];
        public Dictionary<string, CharacterClass> characterClassesByCode = new();

        public override void StartClientSide(ICoreClientAPI api)
        {
            api.Input.RegisterHotKey("characterdialog", "Character dialog", GlKeys.C, HotkeyType.GUIOrOtherControls);
            api.Gui.RegisterDialog(new GuiDialogCharacter(api));
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            characterClasses = api.Assets.Get("game:config/characterclasses.json").ToObject<List<CharacterClass>>().Where(c => c.Enabled).ToList();
            characterClassesByCode = characterClasses.ToDictionary(c => c.Code);
        }

        /// <summary>The player's class, kept in its watched attributes.</summary>
        public void setCharacterClass(EntityPlayer eplayer, string classCode, bool initializeGear = true)
        {
            if (!characterClassesByCode.TryGetValue(classCode, out var cls)) throw new ArgumentException("Not a valid character class code: " + classCode);
            // Only the class code is stored and initializeGear is ignored; the game's
            // CharacterSystem also applies the class traits' stat changes and, when asked, hands
            // out starting gear.
            eplayer.WatchedAttributes.SetString("characterClass", cls.Code);
            eplayer.World.Logger.Notification("{0} is now of class {1}", eplayer.GetName(), cls.Code);
        }
    }

    /// <summary>The character dialog (key C): the player's class and walk speed.</summary>
    public class GuiDialogCharacter(ICoreClientAPI capi) : GuiDialog(capi)
    {
        public override string ToggleKeyCombinationCode => "characterdialog";

        public override void Describe(List<string> lines)
        {
            var entity = capi.World.Player.Entity;
            var cls = entity.WatchedAttributes.GetString("characterClass");
            lines.Add(Lang.Get("characterdialog-class", cls != null ? Lang.Get("characterclass-" + cls) : "-"));
            lines.Add(Lang.Get("characterdialog-walkspeed", (int)Math.Round(entity.Stats.GetBlended("walkspeed") * 100)));
        }
    }
}
