// The arcade's screens, built the way MenuScene builds the others: the arcade run (its ladder of cards, a timeline,
// the player's portrait), the arcade parts of character select, the arcade results and the game over screen, with
// the widgets and data their classes read and no art.
using System.Linq;
using System.Reflection;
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
        /// <summary>
        /// Builds the arcade parts onto a screen that already exists, choosing them by id; an id
        /// with no case adds nothing. Pieces that others copy or load by path (the timeline node,
        /// the dialogue UI, the reward) are built under holder rather than under the screen's
        /// object.
        /// </summary>
        static partial void ArcadeScreen(GameObject holder, MenuScreen screen, string id)
        {
            GameObject go = screen.gameObject;
            switch (id)
            {
                case "arcade":
                    // The progress screen takes the screen's flow as its input flow. Every widget
                    // below hangs from the Main child of the screen's object.
                    var progress = Add<ArcadeProgressScreen>(screen, go);
                    var flow = Flow(screen);
                    Set(progress, "_inputflow", flow);
                    // No asks whether to quit the run.
                    Object.DestroyImmediate(go.GetComponent<MenuActionBack>());
                    // DestroyImmediate removes the back action at once rather than at the end of
                    // the frame, and a new MenuActionFunc takes its slot in standardActions[0].
                    // The same object goes to _onBack, so No runs whatever the progress screen
                    // puts on it.
                    var back = go.AddComponent<MenuActionFunc>();
                    screen.standardActions[0].action = back;
                    Set(progress, "_onBack", back);
                    var main = Child(go, "Main");
                    Set(progress, "mainContainer", main);
                    var root = Child(main, "Progress");
                    Set(progress, "_progressRoot", root);
                    var marks = Child(root, "Marks");
                    Set(progress, "_markParent", marks.transform);
                    // The positioner is handed the same Marks transform as the screen, a mark
                    // offset of 400 on x, and a panTime of 0.5.
                    var positioner = root.AddComponent<ArcadeMarkPositioner>();
                    Set(positioner, "_markParent", marks.transform);
                    Set(positioner, "markOffset", new Vector3(400f, 0f, 0f));
                    Set(positioner, "panTime", 0.5f);
                    Set(progress, "_markPositioner", positioner);
                    Set(progress, "_metadata", ArcadeData.Roster(MatchData.Meta));
                    // Only one mark is built, as _markBase. Each of its three cards gets a render
                    // for every stage in MatchData.Meta.stageMetas, so with five stages the mark
                    // holds fifteen stage renders.
                    var mark = Child(marks, "Mark").AddComponent<ArcadeProgressMark>();
                    foreach (var field in new[] { "singleChallenge", "choiceChallenge0", "choiceChallenge1" })
                    {
                        Set(mark, field, Card(mark.gameObject, field, progress, MatchData.Meta.stageMetas));
                    }
                    Set(progress, "_markBase", mark);
                    var player = Child(main, "Player");
                    progress.PlayerTransform = player.transform;
                    // The player's portrait gets an empty stage list, so its Stages child stays
                    // without renders.
                    Set(progress, "_playerPortait", Visualizer(player, new StageMetaData[0]));
                    var timeline = Child(main, "Timeline");
                    Set(progress, "timelineNodesParent", timeline.transform);
                    Set(progress, "timelineNodesHorizontalLayout", timeline.AddComponent<HorizontalLayoutGroup>());
                    var last = Child(main, "LastNode");
                    last.transform.localPosition = new Vector3(800f, 0f, 0f);
                    Set(progress, "lastNodeTransform", last.transform);
                    // The node is built under holder, registered at Prefabs/TimelineNode and also
                    // set as timelineNodePrefab, so a load by that path and the field reach the
                    // same object.
                    var node = Child(holder, "TimelineNode").AddComponent<TimelineNode>();
                    Set(node, "nodeImage", node.gameObject.AddComponent<Image>());
                    Set(node, "currentNodeTag", Child(node.gameObject, "Current"));
                    Player.RegisterResource("Prefabs/TimelineNode", node);
                    Set(progress, "timelineNodePrefab", node);
                    Set(progress, "_musicChanger", go.AddComponent<MusicChanger>());
                    Set(progress, "baseArcade", ArcadeData.Series());
                    Set(progress, "difficulties", ArcadeData.DifficultySettings());
                    // The dialogue UI follows the same pattern, registered at
                    // Prefabs/ArcadeDialogueUI and set as spawnArcadeDialogueUI.
                    var dialogue = ArcadeData.DialogueUI(holder);
                    Player.RegisterResource("Prefabs/ArcadeDialogueUI", dialogue);
                    Set(progress, "spawnArcadeDialogueUI", dialogue);
                    // Unlike the pieces above, the end game UI is not built here but loaded from
                    // Prefabs/GameEndUI.
                    Set(progress, "_endGameUI", Resources.Load<GameUIObject>("Prefabs/GameEndUI"));
                    break;
                case "charselect":
                    // In arcade, character select shows the difficulty, and two arrows, shown only in arcade, change it.
                    var setup = go.GetComponent<SetUpGame>();
                    // The difficulty settings come from the same ArcadeData.DifficultySettings()
                    // call that the arcade run and its results use.
                    setup.ArcadeDifficultySettings = ArcadeData.DifficultySettings();
                    // The screen's object must already have a Canvas child: Find returns null
                    // without one, and reading gameObject from that null then throws.
                    var arrows = Child(go.transform.Find("Canvas").gameObject, "ArcadeDifficultyArrows");
                    arrows.SetActive(false);
                    var modeObjects = go.GetComponent<SetCharacterSelectMode>();
                    // arcadeBattleObjects is private, so it is read and written by reflection.
                    // Append followed by ToArray builds a new array one longer than the old one;
                    // for example, three objects become four, with the arrows last. The field must
                    // already hold an array, because Append throws on null.
                    var arcadeObjects = typeof(SetCharacterSelectMode).GetField("arcadeBattleObjects", BindingFlags.Instance | BindingFlags.NonPublic);
                    arcadeObjects.SetValue(modeObjects, ((GameObject[])arcadeObjects.GetValue(modeObjects)).Append(arrows).ToArray());
                    // Each tuple gives an arrow's name, its offset and the SetUpGame method it
                    // calls: Easier sits at -150 and lowers the difficulty, Harder sits at 150 and
                    // raises it.
                    ClickArrows(arrows, -350f, ("Easier", -150f, setup.DecreaseArcadeDifficulty), ("Harder", 150f, setup.IncreaseArcadeDifficulty));
                    break;
                case "arcaderesultscreen":
                    var results = Add<ResultsArcadeUIManager>(screen, go);
                    Add<ResultsMenuUpdate>(screen, go);
                    var content = Child(go, "Content");
                    Set(results, "_currentScreen", content);
                    // Each of the four text fields gets its own child, named after the field. That
                    // child carries a MenuTextContent whose _tmpText is the TextMeshProUGUI added
                    // beside it.
                    foreach (var field in new[] { "characterText", "continuesText", "difficultyText", "timeText" })
                    {
                        var text = Child(content, field).AddComponent<MenuTextContent>();
                        text._tmpText = text.gameObject.AddComponent<TextMeshProUGUI>();
                        Set(results, field, text);
                    }
                    Set(results, "medalImage", Child(content, "Medal").AddComponent<Image>());
                    Set(results, "arcadeDifficultySettings", ArcadeData.DifficultySettings());
                    // The reward is built under holder, registered at Prefabs/ArcadeReward and set
                    // as arcadeRewardPrefab. The cast to RectTransform needs Child to give its
                    // objects a RectTransform, or it throws.
                    var reward = Child(holder, "ArcadeReward").AddComponent<ArcadeReward>();
                    var portrait = reward.gameObject.AddComponent<SetSlotPortrait>();
                    portrait.resTex = reward.gameObject.AddComponent<ResourceTextureMB>();
                    Set(reward, "imagePortrait", portrait);
                    Set(reward, "rawImage", reward.gameObject.AddComponent<RawImage>());
                    Set(reward, "imageContainer", (RectTransform)reward.transform);
                    Player.RegisterResource("Prefabs/ArcadeReward", reward);
                    Set(results, "arcadeRewardPrefab", reward);
                    Set(results, "arcadeRewardsParent", Child(content, "Rewards").transform);
                    // The badge, snapshot and music unlocks get new ShopItemLists created here
                    // with nothing put in them. Shop items and renders come from a loaded asset
                    // and from ArcadeData instead.
                    foreach (var field in new[] { "allBadgeUnlocks", "allSnapshotUnlocks", "allMusicUnlocks" })
                    {
                        Set(results, field, ScriptableObject.CreateInstance<Melvorio.Unlocks.ShopItemList>());
                    }
                    Set(results, "allShopItems", Resources.Load<Melvorio.Unlocks.ShopItemList>("Unlocks/AllShopItems"));
                    Set(results, "allRenderUnlocks", ArcadeData.Renders());
                    // ResultsAudio adds a new manager and music changer to this screen's object;
                    // the game over screen below gets its own pair.
                    Set(results, "resultsAudioManager", ResultsAudio(go));
                    Set(results, "_onCharacterSelect", Button<MenuActionFunc>(Flow(screen), "CharacterSelect"));
                    break;
                case "arcadegameover":
                    var over = Add<ArcadeGameOverScreen>(screen, go);
                    Add<ResultsMenuUpdate>(screen, go);
                    // The flow's object serves as the continue window, and its Retry and Quit
                    // buttons serve as accept and cancel.
                    var window = Flow(screen);
                    Set(over, "_continueWindow", window.gameObject);
                    Set(over, "_onAccept", Button<MenuActionFunc>(window, "Retry"));
                    Set(over, "_onCancel", Button<MenuActionFunc>(window, "Quit"));
                    // The Banner child starts inactive and carries the Animator set as _banner,
                    // while the whole GameOver object is what _bannerPrefab holds.
                    var bannerRoot = Child(go, "GameOver");
                    var banner = Child(bannerRoot, "Banner");
                    banner.SetActive(false);
                    Set(over, "_banner", banner.AddComponent<Animator>());
                    Set(over, "_bannerPrefab", bannerRoot);
                    Set(over, "resultsAudioManager", ResultsAudio(go));
                    break;
            }
        }

        // A ladder card: its button, the stage (a render of each) and opponent it shows, the marks of its state, a place
        // for the player's marker.
        static ArcadeChallenge Card(GameObject parent, string name, ArcadeProgressScreen progress, StageMetaData[] stages)
        {
            // Everything shown hangs under the Card child held in hide, while the button and its
            // MenuActionFunc sit on the card's own object. The button answers the Yes action by
            // running onSelect.
            var go = Child(parent, name);
            var card = go.AddComponent<ArcadeChallenge>();
            card.button = go.AddComponent<MenuButton>();
            card.button.button = MenuAction.ActionButton.Yes;
            card.onSelect = go.AddComponent<MenuActionFunc>();
            card.button.act = card.onSelect;
            card.hide = Child(go, "Card");
            // The stage visualizer gets a render for every stage passed in; the opponent's gets
            // none.
            card.stage = Visualizer(Child(card.hide, "Stage"), stages);
            card.opponent = Visualizer(Child(card.hide, "Opponent"), new StageMetaData[0]);
            card.playerTransform = Child(card.hide, "Player").transform;
            card.TrophyTag = Child(card.hide, "Trophy");
            card.Gradient = Child(card.hide, "Gradient");
            card.arcadeProgressScreen = progress;
            return card;
        }

        // Shows a character or stage render by resource path: the renders of these stages go under Stages, none under
        // Characters.
        static RenderVisualizer Visualizer(GameObject go, StageMetaData[] stages)
        {
            // Every visualizer from this overload is set to the Medium render size. Each stage's
            // RenderImage is a child of Stages named by the stage's id, and it carries the raw
            // image, the image and the resource texture added with it.
            var visualizer = go.AddComponent<RenderVisualizer>();
            Set(visualizer, "renderSize", RenderVisualizer.RenderSize.Medium);
            Set(visualizer, "charactersParent", Child(go, "Characters").transform);
            var renders = Child(go, "Stages");
            Set(visualizer, "stagesParent", renders.transform);
            Set(visualizer, "usesPath", true);
            foreach (var stage in stages)
            {
                var render = Child(renders, stage.id).AddComponent<RenderImage>();
                render.StageMetaData = stage;
                Set(render, "rawImage", render.gameObject.AddComponent<RawImage>());
                Set(render, "image", render.gameObject.AddComponent<Image>());
                Set(render, "resourceTexture", render.gameObject.AddComponent<ResourceTextureMB>());
            }
            return visualizer;
        }

        // Picks the results music, through a music changer.
        static ResultsAudioManager ResultsAudio(GameObject go)
        {
            var audio = go.AddComponent<ResultsAudioManager>();
            audio.musicChanger = go.AddComponent<MusicChanger>();
            return audio;
        }
    }
}
