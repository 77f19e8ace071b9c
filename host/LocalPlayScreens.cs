// The screens of a local match, built the way the menu scene's prefabs hold them (blank art): character select
// with its player slots, cursors and bindings windows, stage select, the loading versus screen, the results screen,
// the save-replay and controller-disconnect popups; and the scene's results runner with the results view it loads.
using System;
using System.Collections.Generic;
using System.Reflection;
using Melvorio;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityStandIn;

namespace Host
{
    public static partial class MenuScene
    {
        // The id of the random picks on character and stage select.
        public const string RandomId = "__random";

        /// <summary>
        /// Each random tile is made on its first read and the same instance is reused for every
        /// later reader, so the setup, every player slot and every render visualizer hold one
        /// shared character object and one shared stage object.
        /// </summary>
        static CharacterMetaData randomCharacter;
        static StageMetaData randomStage;

        // The random tiles: a character and a stage with the random id, kept like the assets they are.
        static CharacterMetaData RandomCharacter
        {
            // The random character is only created when this getter finds no cached instance;
            // after that, each call returns the same object.
            get
            {
                if (randomCharacter == null)
                {
                    // The random character has no fields set other than its id and its text key,
                    // both given just below.
                    randomCharacter = ScriptableObject.CreateInstance<CharacterMetaData>();
                    randomCharacter.id = RandomId;
                    randomCharacter.locName = "menu_random";
                }
                return randomCharacter;
            }
        }

        /// <summary>
        /// This property works like RandomCharacter: the stage is made on its first read, then
        /// reused by the stage grid and by every stage visualizer.
        /// </summary>
        static StageMetaData RandomStage
        {
            get
            {
                // A new random stage is made only when no cached instance exists yet.
                if (randomStage == null)
                {
                    randomStage = ScriptableObject.CreateInstance<StageMetaData>();
                    randomStage.id = RandomId;
                    randomStage.locName = "menu_random";
                }
                return randomStage;
            }
        }

        /// <summary>
        /// Builds the local-match screen whose id this is; an id not listed here falls through the
        /// switch and leaves the screen as the caller built it.
        /// </summary>
        static partial void LocalPlayScreen(GameObject holder, MenuScreen screen, string id)
        {
            switch (id)
            {
                case "charselect":
                    // Character select and stage select also get the holder, because their tile
                    // prefabs and binding row prefab are built under it and registered from there.
                    CharacterSelect(holder, screen);
                    break;
                case "stageselect":
                    StageSelect(holder, screen);
                    break;
                case "loading":
                    // Loading and Results only need the screen, since all their parts are built
                    // under the screen's own object.
                    Loading(screen);
                    break;
                case "resultscreen":
                    Results(screen);
                    break;
                case "savereplaypopup":
                    // The save-replay popup gets its component first, and then YesCloses sets up
                    // its Yes.
                    Add<SaveReplayPopup>(screen, screen.gameObject);
                    YesCloses(screen);
                    break;
                case "controllerdisconnectpopup":
                    // The disconnect popup is built by a helper because it needs one root per
                    // mode.
                    ControllerDisconnect(screen);
                    break;
            }
        }

        // The scene's objects that these screens use: the results runner with its places and the results view it
        // loads, the button graphics that prompts and bindings read.
        static partial void LocalPlayObjects(MenuSystem sys, GameStartScript start)
        {
            // The holder of the results view stays inactive, so the view built under it stays
            // inactive too, until whatever loads it by its resource name uses it.
            var view = new GameObject("ResultsPrefabs");
            view.SetActive(false);
            // The view is registered under the name "results view", so a load by that name returns
            // the child and not its holder.
            Player.RegisterResource("results view", Part(view, "results view"));
            // The runner's camera, winner and loser places are children of its object, so all
            // their positions are relative to the runner.
            var go = new GameObject("GameResultsRunner");
            var runner = go.AddComponent<GameResultsRunner>();
            // The default camera sits 2 up and 10 back from the runner, looking at the places at
            // depth 0 and 2.
            Set(runner, "cameraPosDefault", Place(go, "CameraDefault", new Vector3(0f, 2f, -10f)));
            Set(runner, "winnerPlace", Place(go, "Winner", new Vector3(0f, 0f, 0f)));
            // There are four loser places, one for each player that a match can have besides the
            // winner.
            var losers = new Transform[4];
            for (int i = 0; i < losers.Length; i++)
            {
                // Each loser place moves 2 further left and sits 2 deeper: i = 0 to 3 gives x =
                // -3, -5, -7, -9, all at z = 2, beside the winner at the origin.
                losers[i] = Place(go, "Loser" + i, new Vector3(-3f - 2f * i, 0f, 2f));
            }
            Set(runner, "loserPlaces", losers);
            Set(runner, "menuSystem", sys);
            // The start script and the menu system's shared state point at the same runner, so
            // results started from either one use these places.
            start.results = runner;
            sys.sharedState.resultsrunner = runner;
            // The button graphics carry a keyboard set made here, and both bindings rows and
            // button prompts read the graphics through sys.buttonGraphics.
            var graphics = ScriptableObject.CreateInstance<MenuButtonGraphics>();
            Set(graphics, "keyboardGraphics", ScriptableObject.CreateInstance<MenuKeyboardGraphics>());
            sys.buttonGraphics = graphics;
            // The results screen colours team placements with the scene's slot colours.
            Set(Resources.Load<MenuScreen>("Menus/resultscreen").GetComponent<ResultUImanager>(), "uicolors", start.uiColors);
        }

        /// <summary>
        /// Builds an empty transform under the parent. Because SetParent is called with false, the
        /// position given is local to the parent and not a world position.
        /// </summary>
        static Transform Place(GameObject parent, string name, Vector3 at)
        {
            // The new object is created at the root and only then moved under the parent.
            var t = new GameObject(name).transform;
            t.SetParent(parent.transform, false);
            t.localPosition = at;
            return t;
        }

        // A part of a prefab, placed relative to its parent (at its origin unless given).
        static GameObject Part(GameObject parent, string name)
        {
            // A part sits at its parent's origin.
            return At(parent, name, 0f, 0f);
        }

        /// <summary>
        /// Builds the named child and then places it at (x, y) in the parent's local space, always
        /// at z = 0. Other parts of MenuScene use it too, which is why it is internal.
        /// </summary>
        internal static GameObject At(GameObject parent, string name, float x, float y)
        {
            // Child makes the named object under the parent, and this method only sets its local
            // position afterwards.
            GameObject go = Child(parent, name);
            go.transform.localPosition = new Vector3(x, y, 0f);
            return go;
        }

        static TextMeshProUGUI LocalTmp(GameObject parent, string name)
        {
            // Each of these helpers makes a part at the parent's origin and adds one UI component
            // to it, returning that component.
            return Part(parent, name).AddComponent<TextMeshProUGUI>();
        }

        static Image LocalImage(GameObject parent, string name)
        {
            return Part(parent, name).AddComponent<Image>();
        }

        /// <summary>
        /// Builds a button glyph: a ButtonImage draws into a RawImage on the same object, and
        /// buttonType picks which requested button the glyph shows.
        /// </summary>
        static ButtonImage LocalButtonImage(GameObject parent, string name, MenuButtonGraphics.RequestButton button)
        {
            GameObject go = Part(parent, name);
            var image = go.AddComponent<ButtonImage>();
            // The raw image is added to the same object as the ButtonImage, so the glyph is drawn
            // where the part sits.
            Set(image, "buttonImage", go.AddComponent<RawImage>());
            Set(image, "buttonType", button);
            return image;
        }

        // A portrait: a raw image for textures by path, an image child for sprites.
        static SetSlotPortrait LocalPortrait(GameObject parent, string name)
        {
            // The raw image sits on the portrait's own object and the sprite image sits on a child
            // named Image, so both kinds of portrait share one place.
            GameObject go = Part(parent, name);
            go.AddComponent<RawImage>();
            Part(go, "Image").AddComponent<Image>();
            var portrait = go.AddComponent<SetSlotPortrait>();
            // resTex is the ResourceTextureMB that loads textures by path into the portrait.
            portrait.resTex = go.AddComponent<ResourceTextureMB>();
            // Native size is off, so a loaded picture keeps the portrait's rect and does not
            // resize to the picture.
            portrait.SetNativeSize = false;
            return portrait;
        }

        // A render visualizer with one render image for each character and stage that it can show, drawn from the
        // UI metadata's sprites.
        static RenderVisualizer LocalVisualizer(GameObject parent, string name, RenderVisualizer.RenderSize size)
        {
            // Builds a visualizer with its character images under a Characters part and its stage
            // images under a Stages part, and gives it both parents.
            GameObject go = Part(parent, name);
            var visualizer = go.AddComponent<RenderVisualizer>();
            Set(visualizer, "renderSize", size);
            // Both group parents sit at the visualizer's origin, so every render image shows in
            // the same place.
            var characters = Part(go, "Characters");
            var stages = Part(go, "Stages");
            Set(visualizer, "charactersParent", characters.transform);
            Set(visualizer, "stagesParent", stages.transform);
            // The list is a copy of the metadata's characters, so adding the random tile does not
            // change MatchData.Meta. For example, three characters give four images, the random
            // one last.
            var metas = new List<CharacterMetaData>(MatchData.Meta.characterMetas) { RandomCharacter };
            foreach (var character in metas)
            {
                // Each render image is named by its character's id and keeps that character's
                // metadata, so the random tile's image is named by RandomId.
                LocalRenderImage(characters, character.id).CharacterMetaData = character;
            }
            // The stages are copied in the same way, with the shared random stage added at the end
            // of the copy.
            var stageMetas = new List<StageMetaData>(MatchData.Meta.stageMetas) { RandomStage };
            foreach (var stage in stageMetas)
            {
                LocalRenderImage(stages, stage.id).StageMetaData = stage;
            }
            return visualizer;
        }

        /// <summary>
        /// A render image starts inactive, so none shows until the visualizer turns one on.
        /// </summary>
        static RenderImage LocalRenderImage(GameObject parent, string name)
        {
            GameObject go = Part(parent, name);
            go.SetActive(false);
            var image = go.AddComponent<RenderImage>();
            // The raw image, the sprite image and the resource texture all sit on the render
            // image's own object, one of each.
            Set(image, "rawImage", go.AddComponent<RawImage>());
            Set(image, "image", go.AddComponent<Image>());
            Set(image, "resourceTexture", go.AddComponent<ResourceTextureMB>());
            return image;
        }

        // A square trigger area that the character select cursors hover and click.
        static void CursorTarget(GameObject go, float half)
        {
            // The trigger is a square centred on the object with sides twice the half size: half =
            // 40 gives 80 by 80, from -40 to 40 on each axis.
            go.AddComponent<PolygonCollider2D>().points = new[]
            {
                new Vector2(-half, -half), new Vector2(half, -half), new Vector2(half, half), new Vector2(-half, half)
            };
        }

        // Arrows under a parent that the cursors click, each at its place, each making its change.
        static void ClickArrows(GameObject parent, float y, params (string name, float x, UnityAction change)[] arrows)
        {
            // Each arrow gets its own UnityEvent with only its own change added as a listener, so
            // one click runs that one change.
            foreach (var (name, x, change) in arrows)
            {
                // The arrows share the row's height y and each has its own x, both local to the
                // parent.
                var arrow = At(parent, name, x, y);
                // Each arrow is an 80 by 80 square that the cursor can hit.
                CursorTarget(arrow, 40f);
                var clicked = new UnityEvent();
                clicked.AddListener(change);
                // The click event goes to the arrow's MenuActionSendEvent.
                Set(arrow.AddComponent<MenuActionSendEvent>(), "_event", clicked);
            }
        }

        // Character select: SetUpGame with four player slots and their cursors over a canvas of 1920×1080, the
        // character tiles in three rows above the slots; Start on all ready goes on (to stage select unless a caller
        // waits for the selection), holding No goes back.
        static void CharacterSelect(GameObject holder, MenuScreen screen)
        {
            // This screen clears the standard actions, so none of its Yes, No or Start are set
            // from them.
            GameObject go = screen.gameObject;
            screen.standardActions = new MenuScreen.StandardMenuAction[0];
            var select = Add<CharacterSelectScreen>(screen, go);
            var setup = Add<SetUpGame>(screen, go);
            // The screen must already have a child named Canvas with a RectTransform; everything
            // below is built on that canvas.
            var canvasRect = (RectTransform)go.transform.Find("Canvas");
            // The canvas is sized to 1920 by 1080, and the positions below are laid out in that
            // space.
            canvasRect.sizeDelta = new Vector2(1920f, 1080f);
            GameObject canvas = canvasRect.gameObject;
            setup.canvasRect = canvasRect;

            // Done runs a fallback action that switches to stage select. Both the select screen
            // and the setup are given this one action, so either way of finishing goes the same
            // way.
            var onDone = go.AddComponent<MenuActionFuncFallback>();
            var toStages = go.AddComponent<SwitchMenuScreen>();
            toStages.switchScreenId = "stageselect";
            // The fallback only runs when no caller has set its own handling, which is how a
            // caller waiting for the selection can replace the move to stage select.
            onDone._fallback = toStages;
            Set(select, "setUpGame", setup);
            Set(select, "_onDone", onDone);
            Set(setup, "switchScreen", onDone);
            Set(setup, "mainScreen", select);
            Set(setup, "metadata", MatchData.Meta);
            // The setup and every slot share the one cached random character.
            setup.randomChar = RandomCharacter;

            // The tile rows are made under CharacterSlots, and SetCharacterSlots fills them with
            // copies of the tile built below.
            var slots = Part(canvas, "CharacterSlots").AddComponent<SetCharacterSlots>();
            for (int row = 1; row <= 3; row++)
            {
                // Each of the three rows is a horizontal layout, placed 100 below the one before
                // it: y = 250 - 100 × row gives 150, 50 and -50.
                Set(slots, "row" + row, Group<HorizontalLayoutGroup>(At(slots.gameObject, "Row" + row, 0f, 250f - 100f * row)));
            }
            slots.cs = CharacterTile(holder);
            Set(setup, "setCharacterSlots", slots);

            var header = go.AddComponent<CSHeaderModeSelect>();
            Set(header, "modeText", Text(canvas, "Mode"));
            Set(header, "modeDetailText", Text(canvas, "ModeDetail"));
            Set(setup, "ModeSel", header);
            // Each of these five rule texts is made under the canvas and goes into the setup field
            // of the same name.
            foreach (var field in new[] { "battleModeText", "stocksText", "timeText", "ballText", "pointsText" })
            {
                Set(setup, field, Text(canvas, field));
            }
            // The ready banner starts hidden, and its Animator is handed to the setup as
            // readyAnim.
            var ready = Part(canvas, "Ready");
            ready.SetActive(false);
            Set(setup, "readyAnim", ready.AddComponent<Animator>());
            // The banner's texts, filled from their keys when it first shows.
            var banner = ready.AddComponent<SetCharSelText>();
            banner.setLocText = ready.AddComponent<SetTextFromKey>();
            banner.readyBannerText = LocalTmp(ready, "ReadyText");
            banner.startBannerText = LocalTmp(ready, "StartText");
            var back = Part(canvas, "Back");
            // The back button fills while No is held, and its mask drains at 400 against a fill of
            // 200, so letting go empties it twice as fast as it filled.
            var filler = back.AddComponent<BackButtonFiller>();
            Set(filler, "maskRectTransform", (RectTransform)Part(back, "Mask").transform);
            Set(filler, "fillSpeed", 200f);
            Set(filler, "drainSpeed", 400f);
            Set(setup, "backButtonFiller", filler);
            // The back button's sound is made on the back object itself.
            setup.BackButtonSound = Sound(back);
            Set(setup, "rulesNavigationButton", Part(canvas, "RulesNavigation"));
            Set(setup, "spectatorsNavigationButton", Part(canvas, "SpectatorsNavigation"));
            Set(setup, "connectionChecker", Add<OnlineConnectionChecker>(screen, go));
            // The four button glyphs: back uses no, rules and spectators both use opt1, and start
            // uses start.
            Set(setup, "backButtonImage", LocalButtonImage(canvas, "BackButton", MenuButtonGraphics.RequestButton.no));
            Set(setup, "rulesButtonImage", LocalButtonImage(canvas, "RulesButton", MenuButtonGraphics.RequestButton.opt1));
            Set(setup, "spectatorsButtonImage", LocalButtonImage(canvas, "SpectatorsButton", MenuButtonGraphics.RequestButton.opt1));
            Set(setup, "startButtonImage", LocalButtonImage(canvas, "StartButton", MenuButtonGraphics.RequestButton.start));
            // The spectators window: shown online; its close action and flow are read in every mode.
            var spectators = Part(canvas, "Spectators");
            // The spectators window starts hidden, but its input flow and close action exist, so
            // the setup finds them in every mode.
            spectators.SetActive(false);
            setup.SpectatorsObject = spectators;
            Set(setup, "spectatorsInputFlow", spectators.AddComponent<MenuInputFlow>());
            Set(setup, "onPressedCloseSpectatorsWindow", spectators.AddComponent<MenuActionFunc>());
            // Arcade: the single slot's place, the difficulty and the hovered character's record.
            Set(setup, "arcadePlayerSlotPosition", At(canvas, "ArcadeSlot", 0f, -250f).transform);
            Set(setup, "arcadeDifficultyText", LocalTmp(canvas, "ArcadeDifficulty"));
            setup.arcadeSelectedCharacterMedal = LocalImage(canvas, "ArcadeMedal");
            setup.arcadeSelectedCharacterBestTimeLabel = Part(canvas, "ArcadeBestTime");
            // The best-time text is a child of its label, so hiding the label also hides the text.
            setup.arcadeSelectedCharacterBestTimeText = LocalTmp(setup.arcadeSelectedCharacterBestTimeLabel, "Text");

            // The four slots, their cursors and their objects are kept in parallel arrays, where
            // index i is player i.
            var slotObjects = new GameObject[4];
            setup.PlayerSlots = new PlayerSlotContainer[4];
            var cursors = new CursorMovement[4];
            // One binding row prefab is built once and shared by every slot's bindings window.
            var bindingRow = BindingRow(holder);
            for (int i = 0; i < 4; i++)
            {
                // The cursor has to exist first, because the slot is built with its cursor. The
                // cursor then gets its slot back on the next lines, so each one knows the other.
                cursors[i] = Cursor(canvas, setup, i);
                setup.PlayerSlots[i] = PlayerSlot(canvas, setup, cursors[i], bindingRow, i);
                cursors[i].playerSlot = setup.PlayerSlots[i];
                slotObjects[i] = setup.PlayerSlots[i].gameObject;
            }
            // The setup gets the full cursor array only after all four cursors have their slots.
            Set(setup, "playerCursors", cursors);

            var mode = go.AddComponent<SetCharacterSelectMode>();
            Set(mode, "headerText", LocalTmp(canvas, "Header"));
            // All four slot objects are listed for the player slots and for local battles, so
            // every slot shows in a local match.
            Set(mode, "playerSlots", slotObjects);
            Set(mode, "localBattleObjects", slotObjects);
            // Arcade, quick online, competitive and lobby show only slot 0; training shows slots 0
            // and 1.
            Set(mode, "arcadeBattleObjects", new[] { slotObjects[0] });
            Set(mode, "trainingObjects", new[] { slotObjects[0], slotObjects[1] });
            Set(mode, "onlineQuickObjects", new[] { slotObjects[0] });
            Set(mode, "onlineCompObjects", new[] { slotObjects[0] });
            Set(mode, "onlineLobbyObjects", new[] { slotObjects[0] });
            Set(setup, "characterSelectMode", mode);
        }

        // A character tile, the prefab that SetCharacterSlots copies into its rows.
        static CharacterSlotData CharacterTile(GameObject holder)
        {
            // The tile is built under the holder, not on the canvas, and registered as
            // Prefabs/CharacterSlot; SetCharacterSlots copies it into its rows.
            GameObject go = Part(holder, "CharacterSlot");
            // Wider apart than the cursor's area from the tiles of the next row, so that the cursor leaves one before
            // it enters the other.
            CursorTarget(go, 38f);
            // Each tile gets a small render visualizer, a background portrait and a hover sound.
            var tile = go.AddComponent<CharacterSlotData>();
            Set(tile, "characterRenderVisualizer", LocalVisualizer(go, "Render", RenderVisualizer.RenderSize.Small));
            Set(tile, "backgroundSlotPortrait", LocalPortrait(go, "Background"));
            var highlight = LocalImage(go, "Highlight");
            // The highlight and the arcade medal start hidden on the tile, and every copy made
            // from it starts the same way.
            highlight.gameObject.SetActive(false);
            Set(tile, "highlight", highlight);
            var medal = LocalImage(go, "ArcadeMedal");
            medal.gameObject.SetActive(false);
            Set(tile, "arcadeMedalTag", medal);
            Set(tile, "_onHoverSound", Sound(go));
            Player.RegisterResource("Prefabs/CharacterSlot", go);
            return tile;
        }

        // A cursor: moved by its player's controller over the canvas, it carries the slot's token.
        static CursorMovement Cursor(GameObject canvas, SetUpGame setup, int i)
        {
            // Each cursor is named Cursor0 to Cursor3 and sits at the canvas centre until it
            // moves.
            GameObject go = Part(canvas, "Cursor" + i);
            var cursor = go.AddComponent<CursorMovement>();
            Set(cursor, "gs", setup);
            Set(cursor, "cursorImage", go.AddComponent<Image>());
            Set(cursor, "cursorTextContent", Text(go, "Label"));
            Set(cursor, "cursorColoredText", LocalTmp(go, "ColoredLabel"));
            Set(cursor, "tokenParent", Part(go, "Token").transform);
            // The cursor's hit area is a trigger circle of radius 10, which is what touches the
            // square targets of the tiles and buttons.
            var area = go.AddComponent<CircleCollider2D>();
            area.isTrigger = true;
            area.radius = 10f;
            Set(cursor, "collider", area);
            // The cursor starts at 400 and speeds up by 40; the slow speed is 600 and the fast
            // speed is 1200.
            Set(cursor, "startSpeed", 400f);
            Set(cursor, "acceleration", 40f);
            Set(cursor, "slowCursorSpeed", 600f);
            Set(cursor, "fastCursorSpeed", 1200f);
            // The slot's character background is shown only for half a second after the cursor
            // leaves a tile.
            cursor.stopShowingCharacterSlotBackgroundTime = 0.5f;
            return cursor;
        }

        // A player slot in a row under the tiles: its state toggle above, the skin, colour, controls and CPU
        // character buttons below, the CPU's level menus, its token, and the bindings window of its player.
        static PlayerSlotContainer PlayerSlot(GameObject canvas, SetUpGame setup, CursorMovement cursor, EditBindingContainer bindingRow, int i)
        {
            // Slots are 300 apart along one row: x = -450 + 300 × i gives -450, -150, 150 and 450,
            // all at y = -250.
            GameObject go = At(canvas, "PlayerSlot" + i, -450f + 300f * i, -250f);
            var slot = go.AddComponent<PlayerSlotContainer>();
            slot.gs = setup;
            slot.playerCursor = cursor;
            slot.randomCharacterMetData = RandomCharacter;
            slot.backgroundImage = LocalPortrait(go, "Background");
            Set(slot, "slotStatusText", LocalTmp(go, "Status"));
            Set(slot, "characterRenderVisualizer", LocalVisualizer(go, "Render", RenderVisualizer.RenderSize.Large));
            Set(slot, "playerTagText", Text(go, "PlayerTag"));
            Set(slot, "animator", go.AddComponent<Animator>());
            // Each of these five images is made under the slot and goes into the field of its own
            // name.
            foreach (var field in new[] { "readyImage", "playerTag", "teamTag", "teamNavigation", "teamBorder" })
            {
                Set(slot, field, LocalImage(go, field));
            }
            foreach (var field in new[] { "teamTags", "teamButtons", "teamBorders", "teamNavigations" })
            {
                // Each team sprite array has four empty entries, one per team.
                Set(slot, field, new Sprite[4]);
            }
            foreach (var field in new[] { "teamsNavigationButtons", "teamButton", "rankingLabel", "pTag" })
            {
                Set(slot, field, Part(go, field));
            }
            // There are two CPU level menus, one plain and one for team battles, and each has its
            // own source and arrows.
            var level = Part(go, "LevelMenu");
            Set(slot, "LevelMenu", level);
            Set(slot, "cpuLevel", LevelMenu(level));
            var levelTeams = Part(go, "LevelMenuTeams");
            Set(slot, "LevelMenuTeams", levelTeams);
            Set(slot, "cpuLevelTeam", LevelMenu(levelTeams));
            Set(slot, "rankingText", LocalTmp(go, "Ranking"));
            Set(slot, "onlineBadge", LocalPortrait(go, "Badge"));
            Set(slot, "skinsButtonImage", LocalButtonImage(go, "SkinsButton", MenuButtonGraphics.RequestButton.opt2));
            Set(slot, "controlsButtonImage", LocalButtonImage(go, "ControlsButton", MenuButtonGraphics.RequestButton.opt0));
            Set(slot, "teamButtonImage", LocalButtonImage(go, "TeamButton", MenuButtonGraphics.RequestButton.opt3));

            // The toggle sits 100 above the slot and only steps between an empty slot and a CPU
            // slot.
            var toggle = At(go, "Toggle", 0f, 100f);
            CursorTarget(toggle, 40f);
            var toggleState = toggle.AddComponent<ToggleSlotState>();
            Set(toggleState, "slotTypeList", new[] { PlayerSlotContainer.State.NoneSlot, PlayerSlotContainer.State.CPUSlot });
            Set(toggleState, "playerSlot", slot);
            Set(toggleState, "closedSignPunchScale", toggle.AddComponent<FocusPunchScale>());
            Set(slot, "slotToggle", toggleState);

            // The token starts at the slot's origin. Its circle collider is given to the token,
            // but unlike the cursor's circle it is not set as a trigger here.
            var token = At(go, "PlayerToken", 0f, 0f);
            slot.playerToken = token.AddComponent<PlayerToken>();
            var tokenArea = token.AddComponent<CircleCollider2D>();
            tokenArea.radius = 10f;
            slot.playerToken.circleCollider2D = tokenArea;
            Set(slot.playerToken, "playerNumberText", Text(token, "Number"));

            // The skin button sits at (-100, -100) and the colour button at (-100, -200), and each
            // is an 80-wide cursor target.
            foreach (var mode in new[] { SetAppreanceButton.Mode.Skin, SetAppreanceButton.Mode.Color })
            {
                var appearance = At(go, mode.ToString(), -100f, mode == SetAppreanceButton.Mode.Skin ? -100f : -200f);
                CursorTarget(appearance, 40f);
                var button = appearance.AddComponent<SetAppreanceButton>();
                Set(button, "playerSlot", slot);
                Set(button, "mode", mode);
            }
            // The CPU character button sits at (100, -100). With controls at (0, -100), the three
            // buttons in that row are 100 apart and 20 apart at their edges.
            var cpuCharacter = At(go, "CpuCharacter", 100f, -100f);
            CursorTarget(cpuCharacter, 40f);
            Set(cpuCharacter.AddComponent<ChangeCPUChar>(), "_slot", slot);

            // The window has to be built before the controls button and the slot, since both are
            // given its input flow.
            var window = BindingsWindow(go, slot, bindingRow);
            var controls = At(go, "Controls", 0f, -100f);
            CursorTarget(controls, 40f);
            // The controls button opens the bindings window and sends input through the flow that
            // BindingsWindow added to that window.
            var binding = controls.AddComponent<ControllerBindingButton>();
            Set(binding, "bindingsWindow", window);
            Set(binding, "inputFlow", window.GetComponent<MenuInputFlow>());
            slot.bindingsWindow = window;
            Set(slot, "inputFlow", window.GetComponent<MenuInputFlow>());
            return slot;
        }

        // A CPU slot's level menu: the level (1 to 9) and its text, and two arrows under the slot that the cursor clicks
        // to lower or raise it.
        static MenuIntSource LevelMenu(GameObject menu)
        {
            // The source holds the level; the updater and the text both read it through their
            // _source.
            var source = menu.AddComponent<MenuIntSource>();
            var updater = menu.AddComponent<MenuUpdateInt>();
            Set(updater, "_source", source);
            // The updater's highest value is 9, set here; its lowest is not set in this method.
            Set(updater, "_maxValue", 9);
            var text = menu.AddComponent<MenuIntStringContent>();
            Set(text, "_source", source);
            Set(text, "_text", Text(menu, "Level"));
            // The arrows sit 200 below the menu at x = 0 and x = 100, and they call the updater's
            // StepBackward and StepForward.
            ClickArrows(menu, -200f, ("Lower", 0f, updater.StepBackward), ("Raise", 100f, updater.StepForward));
            return source;
        }

        // The bindings window of a slot: the rows of the actions (a key pressed on the focused row binds it), Done,
        // Cancel and Default under them; its player's cursor sends its input here while it is open.
        static SetBindingEditObjects BindingsWindow(GameObject slot, PlayerSlotContainer owner, EditBindingContainer row)
        {
            // The window sits 300 above its slot and starts hidden.
            GameObject go = At(slot, "Bindings", 0f, 300f);
            go.SetActive(false);
            var window = go.AddComponent<SetBindingEditObjects>();
            // The window's MenuInputFlow is added here, and PlayerSlot later reads it back with
            // GetComponent.
            go.AddComponent<MenuInputFlow>();
            Set(window, "playerSlot", owner);
            Set(window, "root", Part(go, "Rows").transform);
            Set(window, "editButtonObj", row);
            var actions = new[] { "onDone", "onCancel", "onDefault" };
            // The three buttons are 150 apart at y = -150: onDone at x 0, onCancel at 150,
            // onDefault at 300.
            for (int i = 0; i < actions.Length; i++)
            {
                GameObject item = At(go, actions[i], 150f * i, -150f);
                var button = item.AddComponent<MenuButton>();
                // Each button acts on Yes and runs its own MenuActionFunc, and that func is stored
                // in the window's field of the same name.
                button.button = MenuAction.ActionButton.Yes;
                var func = item.AddComponent<MenuActionFunc>();
                button.act = func;
                // The auto-flow item updates the button, so the window's flow can reach it.
                item.AddComponent<MenuAutoFlowItem>()._updatable = button;
                Set(window, actions[i], func);
            }
            return window;
        }

        // A bindings row, the prefab the window copies for each action: its name, the bound key, the catcher.
        static EditBindingContainer BindingRow(GameObject holder)
        {
            // The row is built once under the holder and registered as Prefabs/BindingRow, so
            // every window copies the same prefab.
            GameObject go = Part(holder, "BindingRow");
            var row = go.AddComponent<EditBindingContainer>();
            Set(row, "buttonText", LocalTmp(go, "Action"));
            Set(row, "buttonImg", Part(go, "Key").AddComponent<RawImage>());
            var catcher = go.AddComponent<MenuRemapCatcher>();
            Set(row, "catcher", catcher);
            // The remap catcher is what the row's flow item updates, so a focused row is the one
            // that catches the next key.
            go.AddComponent<MenuAutoFlowItem>()._updatable = catcher;
            Player.RegisterResource("Prefabs/BindingRow", go);
            return row;
        }

        // Stage select: the stage tiles and the random tile in a grid; selecting one stores it and starts the
        // match (or resolves the caller's selection); the preview shows the focused tile.
        static void StageSelect(GameObject holder, MenuScreen screen)
        {
            // Stage select keeps the screen's standard actions as they are, unlike the other
            // screens here, which clear them.
            GameObject go = screen.gameObject;
            var select = Add<StageSelectScreen>(screen, go);
            var slots = Add<SetStageSlots>(screen, go);
            var flow = Flow(screen);
            // The grid is a 1000 by 400 part inside the screen's flow, and its FlexibleGridLayout
            // is the menu that SetStageSlots fills.
            var grid = Part(flow.gameObject, "Grid");
            ((RectTransform)grid.transform).sizeDelta = new Vector2(1000f, 400f);
            var onDone = go.AddComponent<MenuActionFuncFallback>();
            // The fallback starts the game, so with no caller waiting, choosing a stage starts the
            // match.
            onDone._fallback = go.AddComponent<MenuActionGameStart>();
            Set(select, "_onDone", onDone);
            Set(select, "_slots", slots);
            Set(select, "connectionChecker", Add<OnlineConnectionChecker>(screen, go));
            Set(slots, "inputFlow", flow);
            // The stage tile is the prefab that the grid copies, one copy per stage plus the
            // shared random stage.
            Set(slots, "ss", StageTile(holder));
            Set(slots, "gmd", MatchData.Meta);
            Set(slots, "onSelect", onDone);
            Set(slots, "randomStage", RandomStage);
            Set(slots, "menu", grid.AddComponent<FlexibleGridLayout>());
            Set(slots, "menuScreen", screen);
            // The announcer says stage select's line as the screen opens.
            var line = Add<UIVoiceOverTrigger>(screen, go);
            // The trigger fires from an event and plays the line whose id is the name
            // OnStageSelect.
            Set(line, "triggerType", UIVoiceOverTrigger.TriggerType.Event);
            Set(line, "_soundId", nameof(GameVOEventsTrigger.OnStageSelect));
            Set(slots, "mainContainer", Part(go, "Main"));
            Set(slots, "onlineMainContainerPosition", Part(go, "OnlineMain").transform);
            // This makes two preview sets, one with the Local suffix and one with Online, such as
            // largePreviewLocal and largePreviewOnline.
            foreach (var where in new[] { "Local", "Online" })
            {
                Set(slots, "largePreview" + where, Text(go, "Preview" + where));
                Set(slots, "stageRenderVisualizer" + where, LocalVisualizer(go, "PreviewRender" + where, RenderVisualizer.RenderSize.Large));
                Set(slots, "largePreviewText" + where, Text(go, "PreviewName" + where));
            }
        }

        // A stage tile, the prefab SetStageSlots copies into its grid: Yes selects, focus shows the preview.
        static StageSlotData StageTile(GameObject holder)
        {
            // The tile is built under the holder and registered as Prefabs/StageSlot, its render
            // sized as a stage select thumbnail.
            GameObject go = Part(holder, "StageSlot");
            var tile = go.AddComponent<StageSlotData>();
            Set(tile, "stagenametext", LocalTmp(go, "Name"));
            Set(tile, "stageRenderVisualizer", LocalVisualizer(go, "Render", RenderVisualizer.RenderSize.StageSelectThumbnail));
            Set(tile, "smallPreview", Part(go, "SmallPreview"));
            var selection = go.AddComponent<StageSelection>();
            Set(selection, "ssd", tile);
            // Yes on the tile runs its StageSelection, which is given the tile's data.
            var button = go.AddComponent<MenuButton>();
            button.button = MenuAction.ActionButton.Yes;
            button.act = selection;
            // Focus sends the tile's MenuActionFunc through FocusSendAction, and that is the
            // tile's only focus entry.
            var preview = go.AddComponent<FocusSendAction>();
            Set(preview, "_action", go.AddComponent<MenuActionFunc>());
            button.focus = new MenuFocusable[] { preview };
            go.AddComponent<MenuAutoFlowItem>()._updatable = button;
            Player.RegisterResource("Prefabs/StageSlot", go);
            return tile;
        }

        // The loading screen: the versus screens for two, three and four players, the arcade stage label.
        static void Loading(MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            // Loading clears the standard actions, so none of the buttons is bound on this screen.
            screen.standardActions = new MenuScreen.StandardMenuAction[0];
            var load = Add<LoadScreen>(screen, go);
            // There is one versus screen for each player count: n = 2, 3 and 4 fill vsScreen2,
            // vsScreen3 and vsScreen4.
            for (int n = 2; n <= 4; n++)
            {
                Set(load, "vsScreen" + n, Versus(go, n));
            }
            Set(load, "stageHolder", Part(go, "Stage"));
            Set(load, "stageText", Text(go, "StageText"));
            Set(load, "versusScreenAnimator", go.AddComponent<Animator>());
            // The versus track plays while the screen is up; the stage's track starts when it closes.
            go.AddComponent<VersusMusicHandler>().musicId = GameData.VersusMusicId;
        }

        static VSScreen Versus(GameObject parent, int players)
        {
            // Each versus screen is named VS plus its player count and gets exactly that many
            // player slots.
            GameObject go = Part(parent, "VS" + players);
            var vs = go.AddComponent<VSScreen>();
            vs.VersusIconAnimator = Part(go, "Icon").AddComponent<Animator>();
            vs.versusPlayerSlots = new VersusPlayerSlot[players];
            for (int i = 0; i < players; i++)
            {
                // Each player's part holds their name, large render, background, player
                // information and status.
                GameObject slotGo = Part(go, "Player" + i);
                var slot = slotGo.AddComponent<VersusPlayerSlot>();
                Set(slot, "playerName", Text(slotGo, "Name"));
                Set(slot, "characterRenderVisualizer", LocalVisualizer(slotGo, "Render", RenderVisualizer.RenderSize.Large));
                Set(slot, "characterBackground", LocalPortrait(slotGo, "Background"));
                Set(slot, "playerInformation", Part(slotGo, "PlayerInformation").AddComponent<PlayerInformation>());
                Set(slot, "statusText", Text(slotGo, "Status"));
                vs.versusPlayerSlots[i] = slot;
            }
            return vs;
        }

        // The results screen: a placement panel a player in place order, and the buttons to play again, go back to
        // character select or the main menu, and save the match's replay.
        static void Results(MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            // Results clears the standard actions first, and sets them again at the end once the
            // leave and back actions exist.
            screen.standardActions = new MenuScreen.StandardMenuAction[0];
            Add<ResultsMenuUpdate>(screen, go);
            var ui = Add<ResultUImanager>(screen, go);
            var content = Part(go, "Content");
            // There are four placement panels under Content, one for each player.
            var containers = new PlacementUIContainer[4];
            for (int i = 0; i < containers.Length; i++)
            {
                containers[i] = Placement(content, i);
            }
            Set(ui, "containers", containers);
            Set(ui, "menuScreen", screen);
            foreach (var field in new[] { "placementAsset", "playerAsset", "playerNameAsset" })
            {
                // The placement, player and name sprite arrays each get four empty entries, one
                // per place.
                Set(ui, field, new Sprite[4]);
            }
            var playerInformation = Part(go, "PlayerInformation").AddComponent<PlayerInformation>();
            Set(playerInformation, "avatar", LocalPortrait(playerInformation.gameObject, "Avatar"));
            Set(playerInformation, "playerName", LocalTmp(playerInformation.gameObject, "Name"));
            Set(playerInformation, "playerRank", LocalTmp(playerInformation.gameObject, "Rank"));
            Set(playerInformation, "rankingAnim", (RectTransform)Part(playerInformation.gameObject, "Ranking").transform);
            Set(ui, "_playerInformation", playerInformation);
            Set(ui, "_onlineNavBar", Part(go, "OnlineNavBar"));
            // The prompt's text names where the online view's results go back to.
            var lobbiesPrompt = Part(go, "OnlineLobbiesPrompt");
            // The prompt's text is added as a child named Text, and only the prompt itself is
            // handed to ResultUImanager.
            LocalTmp(lobbiesPrompt, "Text");
            Set(ui, "_onlineLobbiesPrompt", lobbiesPrompt);
            Set(ui, "_onlineManagePlayer", Part(go, "OnlineManagePlayer"));
            var audio = go.AddComponent<ResultsAudioManager>();
            // The music changer goes into the results audio manager, and the audio manager goes
            // into ResultUImanager.
            audio.musicChanger = Add<MusicChanger>(screen, go);
            Set(ui, "resultsAudioManager", audio);
            var animation = go.AddComponent<GameResultsAnimationHandler>();
            // The results animation is an Animation on Content, so it moves the panels and the
            // button bar together.
            Set(animation, "_resultsAnimation", content.AddComponent<Animation>());
            Set(animation, "_menuScreen", screen);
            Set(ui, "resultsAnimationHandler", animation);

            var nav = Flow(screen);
            // The button bar is moved under Content, so it follows the results animation.
            nav.transform.SetParent(content.transform);
            Set(ui, "_navBar", nav.gameObject);
            Set(ui, "menuInputFlow", nav);
            // Each exit button sets where the results go: Rematch, back to character select, or
            // the main menu. All three are given Content as the current screen.
            var exits = new[] { ("Rematch", ResultsReturnMode.Rematch), ("CharacterSelect", ResultsReturnMode.SelectCharacter), ("MainMenu", ResultsReturnMode.GoToMenu) };
            foreach (var (name, mode) in exits)
            {
                var exit = Button<ExitResultScreen>(nav, name);
                Set(exit, "_mode", mode);
                Set(exit, "_currentScreen", content);
            }
            // The save-replay button is the bar's last button.
            Button<SaveReplay>(nav, "SaveReplay");

            // The standard actions: Yes picks a button of the bar; No goes back to the main menu. Online, where the bar
            // is hidden, ResultUImanager makes Yes a hint and gives No Yes's action, which leaves the results.
            var leave = Part(go, "Leave").AddComponent<ExitResultScreen>();
            Set(leave, "_mode", ResultsReturnMode.GoToMenu);
            Set(leave, "_currentScreen", content);
            var back = Part(go, "Back").AddComponent<ExitResultScreen>();
            Set(back, "_mode", ResultsReturnMode.GoToMenu);
            Set(back, "_currentScreen", content);
            // Yes informs with the leave action, Start informs but is hidden, and No runs the back
            // action under the menu_back text.
            screen.standardActions = new[]
            {
                new MenuScreen.StandardMenuAction { btn = MenuScreen.StandardMenuAction.MenuButton.Yes, act = MenuScreen.StandardMenuAction.MenuAction.Inform, action = leave },
                new MenuScreen.StandardMenuAction { btn = MenuScreen.StandardMenuAction.MenuButton.Start, act = MenuScreen.StandardMenuAction.MenuAction.Inform, hide = true },
                new MenuScreen.StandardMenuAction { btn = MenuScreen.StandardMenuAction.MenuButton.No, act = MenuScreen.StandardMenuAction.MenuAction.MenuAction, loc_name = "menu_back", action = back },
            };
        }

        // A placement panel: the player's number, name, place, character, and KO stats.
        static PlacementUIContainer Placement(GameObject parent, int i)
        {
            // The panels are 400 apart: x = -600 + 400 × i gives -600, -200, 200 and 600, all at y
            // = 200.
            GameObject go = At(parent, "Placement" + i, -600f + 400f * i, 200f);
            var panel = go.AddComponent<PlacementUIContainer>();
            Set(panel, "playerIdText", LocalTmp(go, "PlayerId"));
            foreach (var field in new[] { "playerName", "placementText", "charName" })
            {
                // The name, placement and character texts are each a one-item array of TMP_Text.
                Set(panel, field, new TMP_Text[] { LocalTmp(go, field) });
            }
            var ready = Part(go, "Ready");
            // The ready mark starts hidden.
            ready.SetActive(false);
            Set(panel, "playerReady", ready);
            Set(panel, "charBackground", LocalPortrait(go, "Background"));
            Set(panel, "characterRenderVisualizer", LocalVisualizer(go, "Render", RenderVisualizer.RenderSize.Medium));
            // These six stat texts, the three KO counts and the three lines of text, each go into
            // the field of the same name.
            foreach (var field in new[] { "statKos", "statKod", "statSds", "statTopText", "statMiddleText", "statBottomText" })
            {
                Set(panel, field, LocalTmp(go, field));
            }
            foreach (var field in new[] { "playerPlacement", "playerNameHolder", "playerHolder", "playerGlow" })
            {
                Set(panel, field, LocalImage(go, field));
            }
            // Each panel has its own MenuActionFunc.
            Set(panel, "func", go.AddComponent<MenuActionFunc>());
            Set(panel, "usernameHolder", Part(go, "Username"));
            return panel;
        }

        // The controller-disconnect popup: its message and a root for each mode.
        static void ControllerDisconnect(MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            // The popup gets its message text and mode data; ModeRoots builds that data by calling
            // the lambda with each mode's name.
            var popup = Add<ControllerDisconnectPopup>(screen, go);
            Set(popup, "_text", Text(go, "Text"));
            // The lambda makes one part, named by the mode, under the popup for each mode.
            Set(popup, "_modeData", ModeRoots(typeof(ControllerDisconnectPopup), typeof(ControllerDisconnectPopup.Mode), mode => Part(go, mode)));
        }
    }
}
