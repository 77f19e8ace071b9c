// The match's UI that the menu scene's GameStartScript and GameRunner hold, built in code as their prefabs hold it,
// with no art: the runner's UI camera and anchors, the pause menu, the in-match UI (the players' panels, the timer and
// the scores; the markers over the fighters) and the training menu.
using System;
using System.Linq;
using Melvorio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Object = UnityEngine.Object;

namespace Host
{
    public static partial class MenuScene
    {
        public static void MatchUI(GameStartScript start)
        {
            // The runner's UI: the camera it is seen through and the anchors that UI objects are placed on.
            GameUI ui = start.runner.ui;
            Set(ui, "uiCam", Child(ui.gameObject, "UICamera").AddComponent<Camera>());
            foreach (string anchor in Enum.GetNames(typeof(GameUI.Anchor)))
            {
                Set(ui, anchor, Child(ui.gameObject, anchor).transform);
            }

            // Prefabs are built under an inactive object, so that they get no messages before they become assets.
            var holder = new GameObject("MatchUIPrefabs");
            holder.SetActive(false);
            start.runner.SetPausePrefab(PauseMenuPrefab(holder));
            start.spawnUIarr = new GameUIObject[] { InGameUIPrefab(holder, start), IndicatorsPrefab(holder, start) };
            start.spawnTrainingModeUI = TrainingUIPrefab(holder);
            Object.Destroy(holder);
        }

        // The pause menu: resume, quit (to character select) and quit to the main menu; a quit asks to confirm.
        static PauseMenu PauseMenuPrefab(GameObject holder)
        {
            var pause = Child(holder, "PauseMenu").AddComponent<PauseMenu>();
            var menu = Child(pause.gameObject, "Menu");
            var flow = Child(menu, "Flow").AddComponent<MenuInputFlow>();
            var main = Child(flow.gameObject, "Main");
            var confirmation = Child(flow.gameObject, "Confirmation");
            Set(pause, "_menuRoot", menu);
            Set(pause, "_inputFlow", flow);
            Set(pause, "_mainRoot", main);
            Set(pause, "_confirmationRoot", confirmation);
            Set(pause, "_onClose", Press(main, "Close", new Vector3(0, 0)));
            Set(pause, "_onQuit", Press(main, "Quit", new Vector3(0, -100)));
            var toMenu = Press(main, "QuitToMenu", new Vector3(0, -200));
            Set(pause, "_onQuitToMenu", toMenu);
            Set(pause, "_quitMenuText", Child(toMenu.gameObject, "Text").AddComponent<TextMeshProUGUI>());
            Set(pause, "_onConfirm", Press(confirmation, "Confirm", new Vector3(0, 0)));
            Set(pause, "_onCancel", Press(confirmation, "Cancel", new Vector3(0, -100)));
            Player.RegisterResource("Prefabs/PauseMenu", pause);
            return pause;
        }

        // The players' panels along the bottom; above them the timer, and the two sides' scores of a Sports match.
        static InGameUIScript InGameUIPrefab(GameObject holder, GameStartScript start)
        {
            var hud = Child(holder, "InGameUI").AddComponent<InGameUIScript>();
            GameObject go = hud.gameObject;
            Set(hud, "holderSprites", new Sprite[4]);
            Set(hud, "heartSprites", new Sprite[4]);
            Set(hud, "teamHolderSprites", new Sprite[2]);
            Set(hud, "teamHeartSprites", new Sprite[2]);
            Set(hud, "playerUI", Enumerable.Range(0, 4).Select(i => PlayerPanel(go, i)).ToArray());
            var top = Child(go, "Top");
            top.SetActive(false);
            Set(hud, "topObj", top);
            Set(hud, "timerText", new TMP_Text[] { Child(top, "Timer").AddComponent<TextMeshProUGUI>() });
            foreach (var side in new[] { "sportsTextLeft", "sportsTextRight" })
            {
                var score = Child(top, side);
                score.SetActive(false);
                Set(hud, side, new TMP_Text[] { Child(score, "Score").AddComponent<TextMeshProUGUI>() });
            }
            Set(hud, "metadata", start.gmd);
            Set(hud, "uicolors", start.uiColors);
            Player.RegisterResource("Prefabs/InGameUI", hud);
            return hud;
        }

        // One player's panel: holder, portrait, name, damage, stock hearts and the online input buffer.
        static PlayerUISlot PlayerPanel(GameObject parent, int index)
        {
            var go = Child(parent, "Player" + (index + 1));
            go.transform.localPosition = new Vector3(-600 + 400 * index, -450);
            var slot = go.AddComponent<PlayerUISlot>();
            var panel = go.AddComponent<Image>();
            Set(slot, "holder", panel);
            var portrait = Child(go, "Portrait");
            portrait.AddComponent<RawImage>();
            var setPortrait = portrait.AddComponent<SetSlotPortrait>();
            setPortrait.resTex = portrait.AddComponent<ResourceTextureMB>();
            Set(slot, "portrait", setPortrait);
            Set(slot, "playerText", Child(go, "Player").AddComponent<TextMeshProUGUI>());
            var damage = Child(go, "Damage").AddComponent<TextMeshProUGUI>();
            Set(slot, "damageText", damage);
            var stocks = Child(go, "Stocks");
            Set(slot, "stocksParent", stocks);
            Set(slot, "stocks", Enumerable.Range(0, 5).Select(i => Child(stocks, "Stock" + i).AddComponent<Image>()).ToArray());
            Set(slot, "onlineBuffer", Child(go, "OnlineBuffer").AddComponent<PlayerUIOnlineBuffer>());
            Set(slot, "fadeGraphics", new Graphic[] { panel, damage });
            return slot;
        }

        // The markers over the fighters: each shown or hidden, with a player, CPU or online label in the slot's colour
        // (its arrow a child of the label).
        static PlayerIndicatorsPlacerUI IndicatorsPrefab(GameObject holder, GameStartScript start)
        {
            var markers = Child(holder, "PlayerIndicators").AddComponent<PlayerIndicatorsPlacerUI>();
            markers.indicators = Enumerable.Range(1, 4).Select(id =>
            {
                var indicator = Child(markers.gameObject, "Indicator" + id).AddComponent<PlayerIndicatorUI>();
                Set(indicator, "show", Child(indicator.gameObject, "Show"));
                foreach (var label in new[] { "whenPlayer", "whenCPU", "whenOnline" })
                {
                    var text = Child(indicator.gameObject, label);
                    text.AddComponent<TextMeshProUGUI>();
                    Child(text, "Arrow").AddComponent<RawImage>();
                    Set(indicator, label, text);
                }
                var online = indicator.transform.Find("whenOnline").gameObject.AddComponent<MenuPlatformTextDecorator>();
                online._text = online.GetComponent<TextMeshProUGUI>();
                Set(indicator, "onlineName", online);
                Set(indicator, "id", id);
                return indicator;
            }).ToArray();
            Set(markers, "uicolors", start.uiColors);
            markers.indicatorLimit = new Vector2(800, 400);
            // Online, they follow the fighters of the game that is shown.
            markers.alwaysGetPresentedGameInstanceOnline = true;
            Player.RegisterResource("Prefabs/PlayerIndicators", markers);
            return markers;
        }

        // The training menu, opened and closed with Start: CPU level, hitboxes, an item to spawn, damage, frame step
        // and quit.
        static TrainingUI TrainingUIPrefab(GameObject holder)
        {
            var training = Child(holder, "TrainingUI").AddComponent<TrainingUI>();
            // Placed beside the middle anchor, which holds the match UI that the open menu hides.
            training.anchor = GameUI.Anchor.topLeft;
            var menu = Child(training.gameObject, "Menu");
            menu.SetActive(false);
            var flow = Child(menu, "Flow").AddComponent<MenuInputFlow>();
            Set(training, "_inputFlow", flow);
            Set(training, "_cpuLevel", IntRow(flow, "CPULevel", 0, 9, false));
            Set(training, "_showHitboxes", BoolRow(flow, "Hitboxes"));
            MenuIntSource item = IntRow(flow, "Item", 0, 0, true);
            Set(training, "_item", item);
            Set(training, "_onItem", Button<MenuActionFunc>(flow, "SpawnItem"));
            Set(training, "_damage", IntRow(flow, "Damage", 0, 300, false));
            Set(training, "_resetDamageOnGround", BoolRow(flow, "ResetDamage"));
            Set(training, "_onFramestep", Button<MenuActionFunc>(flow, "FrameStep"));
            Set(training, "_onQuit", Button<MenuActionFunc>(flow, "Quit"));
            // The item row shows the name of the item chosen among the match's items.
            ItemMetaData items = Resources.Load<GameInstance>("Prefabs/game").items.itemMeta;
            Set(training, "items", items);
            var name = item.gameObject.AddComponent<MenuTextContent>();
            name._tmpText = item.gameObject.AddComponent<TextMeshProUGUI>();
            var names = item.gameObject.AddComponent<MenuIntStringListContent>();
            Set(names, "_source", item);
            Set(names, "_text", name);
            Set(names, "_stringList", items.items.Select(i => i.locName).ToArray());
            var apply = item.gameObject.AddComponent<MenuStringListApplier>();
            Set(apply, "_list", names);
            Set(apply, "_updater", item.GetComponent<MenuUpdateInt>());
            Set(training, "applyItems", apply);
            Set(training, "menuObject", menu);
            var frameStep = Child(training.gameObject, "FrameStep");
            frameStep.SetActive(false);
            Set(training, "frameStepObject", frameStep);
            Player.RegisterResource("Prefabs/TrainingUI", training);
            return training;
        }
    }
}
