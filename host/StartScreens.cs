// The game's first screens, which TestMenu opens before the main menu and which the loader loads without the menu's
// data (ignoreMainMenuData): the logos (one blank logo), the title, whose blinking text waits for a press while it
// preloads the menu data, and the save warning; each goes on to the next, the last to the main menu, and none stays in
// the menu's history. And the scene's systems beside the menus: the saving icon and the play time counter.
using Melvorio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static partial class MenuScene
    {
        // The first screens, in the order they are shown.
        public static readonly string[] StartScreens = { "logos", "titlescreen", "savewarning" };

        static void StartScreen(MenuScreen screen, string id)
        {
            GameObject go = screen.gameObject;
            switch (id)
            {
                case "logos":
                    var parade = Add<LogoParade>(screen, go);
                    parade.background = Child(go, "Background").AddComponent<Image>();
                    parade.logo = Child(go, "Logo").AddComponent<Image>();
                    parade.logoSprites = new[] { new LogoParade.Logo { logoSprite = new Sprite { name = "logo" }, background = Color.black, duration = 2f } };
                    parade.nextScreenId = "titlescreen";
                    parade.anim = Fades(go, out parade.fadeIn, out parade.fadeOut);
                    Set(parade, "_onpress", PressGoesOn(screen));
                    break;
                case "titlescreen":
                    var title = Add<TextBlinking>(screen, go);
                    title.blinkingText = Child(go, "BlinkingText");
                    title.text = title.blinkingText.AddComponent<TextMeshProUGUI>();
                    title.anim = Fades(title.blinkingText, out title.fadeIn, out title.fadeOut);
                    title.time = 1f;
                    title.nextScreenId = "savewarning";
                    Set(title, "_onpress", PressGoesOn(screen));
                    // The announcer says the title's line as the screen opens.
                    var line = Add<UIVoiceOverTrigger>(screen, go);
                    Set(line, "triggerType", UIVoiceOverTrigger.TriggerType.Event);
                    Set(line, "_soundId", nameof(GameVOEventsTrigger.OnTitleScreen));
                    break;
                case "savewarning":
                    var warning = Add<SaveWarning>(screen, go);
                    warning.timeBeforeSwitchScreen = 3f;
                    warning.nextScreenId = "mainmenu";
                    Set(warning, "subtitle", Child(go, "Subtitle").AddComponent<TextMeshProUGUI>());
                    Set(warning, "_onpress", PressGoesOn(screen));
                    break;
            }
        }

        // A first screen: any button pressed runs its action, no button goes back, and it stays out of the history.
        static MenuActionFunc PressGoesOn(MenuScreen screen)
        {
            var press = screen.gameObject.AddComponent<MenuActionFunc>();
            screen.standardActions = new[]
            {
                new MenuScreen.StandardMenuAction
                {
                    btn = MenuScreen.StandardMenuAction.MenuButton.Any, act = MenuScreen.StandardMenuAction.MenuAction.MenuAction, action = press
                }
            };
            screen.ignoreHistory = true;
            return press;
        }

        // An Animation with a fade in and a fade out, their clips blank.
        static Animation Fades(GameObject go, out AnimationClip fadeIn, out AnimationClip fadeOut)
        {
            var anim = go.AddComponent<Animation>();
            fadeIn = new AnimationClip { name = "FadeIn", length = 0.5f };
            fadeOut = new AnimationClip { name = "FadeOut", length = 0.5f };
            anim.AddClip(fadeIn, fadeIn.name);
            anim.AddClip(fadeOut, fadeOut.name);
            return anim;
        }

        // The saving icon, shown with its text while a file is written, and the counter of the minutes played.
        static void SceneSystems()
        {
            var saving = new GameObject("SavingPopup");
            saving.AddComponent<Canvas>();
            var popup = saving.AddComponent<SavingPopup>();
            GameObject icon = Child(saving, "IconRoot");
            Set(popup, "_iconRoot", icon);
            foreach (var field in new[] { "_loadingIcon", "_loadingIconDefault", "_loadingIconOnly" })
            {
                Set(popup, field, Child(icon, field.Substring(1)));
            }
            Set(popup, "_text", Child(icon, "Text").AddComponent<TextMeshProUGUI>());
            new GameObject("PlaytimeCounter").AddComponent<PlaytimeCounter>();
        }
    }
}
