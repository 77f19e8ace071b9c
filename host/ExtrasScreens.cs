// The menu scene's extras and options screens, built in code the way their prefabs hold them, with no art: the
// extras menu, the replays list and its delete popup, the gallery, the credits, the jukebox, the moves list and its
// character choice, the tutorial; the options with the graphics, sound and language screens and the keyboard's key
// set. The prefabs that a screen instantiates are assets of their own at Menus/<screen>/<name>.
using System.Linq;
using Melvorio;
using Melvorio.Unlocks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityStandIn;

namespace Host
{
    public static partial class MenuScene
    {
        /// <summary>
        /// Builds one screen's components on the screen's own object, picked by its id. An id with
        /// no case here falls through the switch and leaves the screen as it was. The builders that
        /// take the holder parent their row, slot and item objects to it rather than to the screen,
        /// then register those objects as assets at Menus/&lt;screen&gt;/&lt;name&gt;.
        /// </summary>
        static partial void ExtrasScreen(GameObject holder, MenuScreen screen, string id)
        {
            GameObject go = screen.gameObject;
            switch (id)
            {
                case "extras":
                    // Each entry becomes a SwitchMenuScreen button whose target id is the entry's
                    // own name. Every one of these six ids is also a case of this switch, so each
                    // target screen gets built by the same method.
                    var extras = Flow(screen);
                    foreach (var item in new[] { "replays", "gallery", "credits", "jukebox", "movesselect", "newtutorial" })
                    {
                        Button<SwitchMenuScreen>(extras, item).switchScreenId = item;
                    }
                    break;
                case "replays":
                    Replays(holder, screen);
                    break;
                case "deletereplaypopup":
                    // The popup's Cancel and Confirm buttons share one flow. The popup gets the
                    // flow and both buttons' actions, under field names that are passed exactly as
                    // they stand.
                    var delete = Add<DeleteReplayPopup>(screen, go);
                    var choice = Flow(screen);
                    Set(delete, "menuInutFlow", choice);
                    Set(delete, "onPressedCancel", Button<MenuActionFunc>(choice, "Cancel"));
                    Set(delete, "onPressedConfirm", Button<MenuActionFunc>(choice, "Confirm"));
                    break;
                case "gallery":
                    Gallery(holder, screen);
                    break;
                case "credits":
                    Credits(holder, screen);
                    break;
                case "jukebox":
                    Jukebox(holder, screen);
                    break;
                case "movesselect":
                    MovesSelect(holder, screen);
                    break;
                case "moves":
                    Moves(holder, screen);
                    break;
                case "newtutorial":
                    Tutorial(screen);
                    break;
                case "options":
                    Options(screen);
                    break;
                case "graphicsoptions":
                    // The graphics screen gets three rows in one flow: quality and resolution as
                    // string-list rows, fullscreen as a bool row.
                    var graphics = Add<GraphicsOptionsScreen>(screen, go);
                    var graphicsRows = Flow(screen);
                    Set(graphics, "_qualityList", StringListRow(graphicsRows, "Quality"));
                    var resolutions = StringListRow(graphicsRows, "Resolution");
                    // The resolutions are shown as the screen formats them, not as keys.
                    Set(resolutions.GetComponent<MenuIntStringListContent>(), "_localize", false);
                    Set(graphics, "_resolutionList", resolutions);
                    Set(graphics, "_fullscreen", BoolRow(graphicsRows, "Fullscreen"));
                    // The list of hidden qualities is set to an empty array rather than left
                    // unset.
                    Set(graphics, "_hideQualities", new string[0]);
                    break;
                case "soundoptions":
                    var sound = Add<SoundOptionsScreen>(screen, go);
                    var soundRows = Flow(screen);
                    // Substring(1) drops the leading underscore, so the field "_masterVol" gets a
                    // row named "masterVol". The other three volumes are named the same way.
                    foreach (var field in new[] { "_masterVol", "_musicVol", "_sfxVol", "_voiceVol" })
                    {
                        Set(sound, field, FloatRow(soundRows, field.Substring(1)));
                    }
                    break;
                case "langoptions":
                    var lang = Add<LangOptionsScreen>(screen, go);
                    // The one flow serves as the list's input flow and, through its transform, as
                    // its list root.
                    var langList = Flow(screen);
                    Set(lang, "_inputFlow", langList);
                    Set(lang, "_listRoot", langList.transform);
                    // The language item is built under the holder, not under the screen. Its
                    // button, text and TextMeshProUGUI all sit on the item object itself, and only
                    // the icon is a child.
                    var langItem = Child(holder, "LangListItem");
                    var select = Button<MenuActionFunc>(langItem);
                    var langText = langItem.AddComponent<MenuTextContent>();
                    langText._tmpText = langItem.AddComponent<TextMeshProUGUI>();
                    var listItem = langItem.AddComponent<LangListItem>();
                    Set(listItem, "_func", select);
                    Set(listItem, "_text", langText);
                    Set(listItem, "_icon", Child(langItem, "Icon").AddComponent<RawImage>());
                    // The item is handed to the screen only after it is registered at
                    // Menus/langoptions/LangListItem.
                    Set(lang, "_listItem", Asset(listItem, "Menus/langoptions/LangListItem"));
                    break;
            }
        }

        // The replays: a row for each replay file, oldest first; Yes plays it back behind the versus screen with
        // the screen's own runner, Opt1 asks to delete the focused one.
        static void Replays(GameObject holder, MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            var replays = Add<ReplaysScreen>(screen, go);
            // The screen reads the game's metadata from MatchData.Meta, as the moves screens below
            // do.
            replays.GameMetaData = MatchData.Meta;
            var list = Flow(screen);
            // The vertical layout stacks the replay rows that go under this flow's transform.
            Group<VerticalLayoutGroup>(list.gameObject);
            Set(replays, "replayButtonsParent", list.transform);
            Set(replays, "menuInputFlow", list);
            Set(replays, "menuScreen", screen);
            // The screen object must already have a direct child named Canvas. Transform.Find
            // returns null otherwise, and reading its gameObject throws.
            Set(replays, "menuUI", go.transform.Find("Canvas").gameObject);
            var ingame = Part(go, "ReplayMenu");
            // The in-game replay menu starts hidden.
            ingame.SetActive(false);
            Set(replays, "replayIngameMenu", ingame);
            Set(replays, "loadScreenPrefab", Resources.Load<LoadScreen>("Menus/loading"));
            Set(replays, "loadScreenParent", Part(go, "LoadScreen").transform);
            // The delete action lives on the screen object itself. The next statement binds it to
            // Opt1.
            var delete = go.AddComponent<MenuActionFunc>();
            Set(replays, "onPressedDelete", delete);
            // This replaces the whole array. It keeps only the existing first action, so the
            // screen needs at least one standard action or the index throws. It then adds Opt1
            // mapped to the delete action. Any actions past the first are dropped.
            screen.standardActions = new[]
            {
                screen.standardActions[0],
                new MenuScreen.StandardMenuAction
                {
                    btn = MenuScreen.StandardMenuAction.MenuButton.Opt1, act = MenuScreen.StandardMenuAction.MenuAction.MenuAction,
                    action = delete
                }
            };
            Set(replays, "musicChanger", Add<MusicChanger>(screen, go));
            Set(replays, "replaysGO", Part(go, "Replays"));
            Set(replays, "noReplaysGO", Part(go, "NoReplays"));

            // The runner the replays play on, with the camera and anchors of its UI, as the scene's runner has.
            var runnerGo = Part(go, "ReplayRunner");
            // The runner gets the game prefab from Resources at Prefabs/game and a GameSetup on
            // the same object.
            var runner = runnerGo.AddComponent<GameRunner>();
            Set(runner, "spawnGame", Resources.Load<GameInstance>("Prefabs/game"));
            Set(runner, "setup", runnerGo.AddComponent<GameSetup>());
            runner.ui = Part(runnerGo, "GameUI").AddComponent<GameUI>();
            Set(runner.ui, "uiCam", Part(runner.ui.gameObject, "UICamera").AddComponent<Camera>());
            // Each GameUI.Anchor name becomes a child of that name, and its transform is set into
            // the GameUI field of the same name. For example, Anchor.mid gives a child "mid" whose
            // transform goes into the field "mid". So each anchor name has to match a GameUI
            // field.
            foreach (string anchor in System.Enum.GetNames(typeof(GameUI.Anchor)))
            {
                Set(runner.ui, anchor, Part(runner.ui.gameObject, anchor).transform);
            }
            // The replay runner gets a fresh, empty GPSHolder for its game settings.
            runner.gameSettings = ScriptableObject.CreateInstance<GPSHolder>();
            Set(replays, "replayRunner", runner);

            // The row and its portrait are built under the holder. The portrait is registered at
            // its own path first and then handed to the button. The button is registered last and
            // given to the screen.
            var row = Child(holder, "ReplayButton");
            var button = row.AddComponent<ReplayButton>();
            Set(button, "onPressed", Button<MenuActionFunc>(row));
            Set(button, "modeText", LocalTmp(row, "Mode"));
            Set(button, "dateText", LocalTmp(row, "Date"));
            Set(button, "stageRenderVisualizer", LocalVisualizer(row, "Stage", RenderVisualizer.RenderSize.Small));
            Set(button, "characterPortraitsParent", Part(row, "Portraits").transform);
            var portrait = Child(holder, "ReplayCharacterPortrait").AddComponent<ReplayCharacterPortrait>();
            Set(portrait, "characterRenderVisualizer", LocalVisualizer(portrait.gameObject, "Render", RenderVisualizer.RenderSize.Small));
            Set(portrait, "characterBackgroundSlotPortrait", LocalPortrait(portrait.gameObject, "Background"));
            Set(button, "replayCharacterPortraitPrefab", Asset(portrait, "Menus/replays/ReplayCharacterPortrait"));
            Set(replays, "replayButtonPrefab", Asset(button, "Menus/replays/ReplayButton"));
        }

        // The moves list's character choice: a slot for each playable character in rows of four, and the focused
        // one's render, background and name; Yes shows its moves.
        static void MovesSelect(GameObject holder, MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            var select = Add<MovesCharacterSelect>(screen, go);
            Set(select, "gameMetaData", MatchData.Meta);
            var grid = Flow(screen);
            // There are two horizontal rows with offsets of 0 for Row0 and -200 for Row1.
            var rows = new System.Collections.Generic.List<HorizontalLayoutGroup>();
            for (int i = 0; i < 2; i++)
            {
                rows.Add(Group<HorizontalLayoutGroup>(At(grid.gameObject, "Row" + i, 0f, -200f * i)));
            }
            Set(select, "rowsList", rows);
            // Four slots go to each row.
            Set(select, "rowConstraintCount", 4);
            Set(select, "characterRenderVisualizer", LocalVisualizer(go, "Render", RenderVisualizer.RenderSize.Large));
            Set(select, "characterBackground", LocalPortrait(go, "Background"));
            Set(select, "characterNameText", LocalTmp(go, "Name"));

            var slotGo = Child(holder, "MovesCharacterSlot");
            var slot = slotGo.AddComponent<MovesCharacterSlot>();
            Set(slot, "onPressed", Button<MenuActionFunc>(slotGo));
            // This reads the MenuButton that Button put on slotGo. Its focus list names the slot
            // itself, so focusing the button focuses the slot.
            slotGo.GetComponent<MenuButton>().focus = new MenuFocusable[] { slot };
            Set(slot, "characterRenderVisualizer", LocalVisualizer(slotGo, "Render", RenderVisualizer.RenderSize.Small));
            Set(slot, "characterBackground", LocalPortrait(slotGo, "Background"));
            Set(select, "movesCharacterSlot", Asset(slot, "Menus/movesselect/MovesCharacterSlot"));
        }

        // The moves list of the character chosen: a row for each of its moves, with the input's icon, picture, name
        // and description. The fighter's moves: its attack on the ground and in the air (the game's move texts are
        // not part of these scripts).
        static void Moves(GameObject holder, MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            var moves = Add<MovesScreen>(screen, go);
            Set(moves, "gameMetaData", MatchData.Meta);
            // The moves data holds one entry, for MatchData.CharId. Select maps each of the two
            // inputs to a MoveMetaData with an empty image path and empty name and description
            // keys.
            var data = ScriptableObject.CreateInstance<MovesMetaData>();
            data.CharacterMovesDataList = new[]
            {
                new MovesMetaData.CharacterMovesData
                {
                    CharacterId = MatchData.CharId,
                    MovesList = new[] { MovesMetaData.MoveInput.LightNeutral, MovesMetaData.MoveInput.LightNeutralAir }.Select(input =>
                        new MovesMetaData.MoveMetaData { Input = input, ImagePath = "", LocalizationName = "", LocalizationDescription = "" }).ToArray()
                }
            };
            Set(moves, "movesMetaData", data);
            Set(moves, "movesParent", Part(go, "Moves").transform);
            Set(moves, "characterNameText", LocalTmp(go, "Name"));

            var button = Child(holder, "MoveButton").AddComponent<MoveButton>();
            var control = Part(button.gameObject, "Input").AddComponent<MoveButtonControl>();
            // Every MoveInput name gets a hidden icon child, set into the control's field of the
            // same name. For example, LightNeutral gives a child "LightNeutral" stored in the
            // field "LightNeutral". Each name must therefore match a field of MoveButtonControl.
            foreach (string input in System.Enum.GetNames(typeof(MovesMetaData.MoveInput)))
            {
                var icon = Part(control.gameObject, input);
                icon.SetActive(false);
                Set(control, input, icon);
            }
            Set(button, "moveButtonControl", control);
            Set(button, "movePortrait", LocalPortrait(button.gameObject, "Picture"));
            Set(button, "nameText", LocalTmp(button.gameObject, "Name"));
            Set(button, "nameDescription", LocalTmp(button.gameObject, "Description"));
            // NameOnly is a separate transform, the place the name is given when a move has no
            // description.
            Set(button, "descriptionlessNamePosition", Part(button.gameObject, "NameOnly").transform);
            Set(moves, "moveButton", Asset(button, "Menus/moves/MoveButton"));
        }

        // The gallery: pages of 3 rows of 5 slots, the render and snapshot lists of the shop's items with a picture
        // each; No goes back, or closes the picture that is open, as the screen polls it itself.
        static void Gallery(GameObject holder, MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            var gallery = Add<GalleryScreen>(screen, go);
            gallery.MenuScreen = screen;
            // The back action is read from the first standard action before the array is emptied
            // on the next line. The other order would index an empty array and throw.
            Set(gallery, "onPressedBack", screen.standardActions[0].action);
            screen.standardActions = new MenuScreen.StandardMenuAction[0];
            Set(gallery, "onPressedClosePicture", go.AddComponent<MenuActionFunc>());
            // The full shop list is loaded from Resources at Unlocks/AllShopItems. Its items are
            // filtered by name into the render list and the snapshot list.
            var all = Resources.Load<ShopItemList>("Unlocks/AllShopItems").GetItems();
            Set(gallery, "_renderUnlocks", ItemList(all, GameData.GalleryRender));
            Set(gallery, "_snapshotUnlocks", ItemList(all, GameData.GallerySnapshot));
            var pictures = ScriptableObject.CreateInstance<GalleryMetaData>();
            pictures.GalleryPictureDataList = new System.Collections.Generic.List<GalleryMetaData.GalleryPictureData>();
            // Each gallery entry is marked unlocked, with a picture path of "Gallery/<name>" and a
            // thumbnail path of "Gallery/<name>_thumb". A 1x1 texture is registered at each of the
            // two paths, so both paths name a registered texture.
            foreach (var name in new[] { GameData.GalleryRender, GameData.GallerySnapshot })
            {
                var picture = new GalleryMetaData.GalleryPictureData
                {
                    ID = name, Unlocked = true, PicturePath = "Gallery/" + name, ThumbnailPath = "Gallery/" + name + "_thumb"
                };
                Player.RegisterResource(picture.PicturePath, new Texture2D(1, 1));
                Player.RegisterResource(picture.ThumbnailPath, new Texture2D(1, 1));
                pictures.GalleryPictureDataList.Add(picture);
            }
            Set(gallery, "galleryMetaData", pictures);
            Set(gallery, "pagesParent", Child(go, "Pages").transform);
            Set(gallery, "leftArrow", Child(go, "LeftArrow"));
            Set(gallery, "rightArrow", Child(go, "RightArrow"));
            // The full-size picture starts hidden.
            var full = Portrait(go, "Picture");
            full.gameObject.SetActive(false);
            Set(gallery, "galleryPicture", full);
            Set(gallery, "pagePanTime", 0.25f);
            Set(gallery, "slideChangeSound", Sound(go));

            var page = Child(holder, "GalleryPage").AddComponent<GalleryPage>();
            var flow = Child(page.gameObject, "Flow").AddComponent<MenuInputFlow>();
            // There are three horizontal rows in one flow, at local y positions 0, -200 and -400.
            var rows = new HorizontalLayoutGroup[3];
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i] = Group<HorizontalLayoutGroup>(Child(flow.gameObject, "Row" + i));
                rows[i].transform.localPosition = new Vector3(0, -200 * i);
            }
            Set(page, "maxSlotsPerRow", 5);
            Set(page, "rowsList", rows);
            Set(page, "menuInputFlow", flow);
            Set(gallery, "galleryPagePrefab", Asset(page, "Menus/gallery/GalleryPage"));

            // The slot's MenuButton focuses the GallerySlotSelectedAction, while pressing the slot
            // runs the MenuActionFunc. The lock icon and the hidden thumbnail are children of the
            // slot.
            var slotGo = Child(holder, "GallerySlot");
            var slot = slotGo.AddComponent<GallerySlot>();
            var selected = slotGo.AddComponent<GallerySlotSelectedAction>();
            var pressed = Button<MenuActionFunc>(slotGo);
            slotGo.GetComponent<MenuButton>().focus = new MenuFocusable[] { selected };
            Set(slot, "lockIcon", Child(slotGo, "Lock"));
            var thumbnail = Portrait(slotGo, "Thumbnail");
            thumbnail.gameObject.SetActive(false);
            Set(slot, "thumbnail", thumbnail);
            Set(slot, "onPressed", pressed);
            Set(slot, "onSelectedAction", selected);
            Set(gallery, "gallerySlotPrefab", Asset(slot, "Menus/gallery/GallerySlot"));
        }

        // The credits roll: headers, names and logos stacked in a holder that scrolls up the canvas, then the
        // extras menu. The roll lists nobody: the game's credits are not part of these scripts.
        static void Credits(GameObject holder, MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            var credits = Add<CreditsScreen>(screen, go);
            // As in the replays, the screen must already have a direct child named Canvas, or
            // reading gameObject from the null Find result throws.
            var canvas = go.transform.Find("Canvas").gameObject;
            Set(credits, "_canvasTransform", canvas.transform);
            var roll = Child(canvas, "Credits");
            // The vertical layout stacks the headers, credits and logos placed in the roll.
            roll.AddComponent<VerticalLayoutGroup>();
            Set(credits, "_creditsHolder", roll.transform);

            var header = Child(holder, "Header").AddComponent<HeaderText>();
            // Each header text is a child named exactly as its field, underscore kept, such as
            // "_companyText".
            foreach (var field in new[] { "_companyText", "_roleText", "_normalText" })
            {
                Set(header, field, Child(header.gameObject, field).AddComponent<TextMeshProUGUI>());
            }
            Set(credits, "_headerPrefab", Asset(header, "Menus/credits/Header"));
            var credit = Child(holder, "Credit").AddComponent<CreditText>();
            Set(credit, "_nameText", Child(credit.gameObject, "Name").AddComponent<TextMeshProUGUI>());
            Set(credit, "_roleText", Child(credit.gameObject, "Role").AddComponent<TextMeshProUGUI>());
            // The credit prefab is registered once and given to the screen twice: as the credit
            // prefab and as the message prefab.
            credit = Asset(credit, "Menus/credits/Credit");
            Set(credits, "_creditPrefab", credit);
            Set(credits, "_msgPrefab", credit);
            var logo = Child(holder, "Logo").AddComponent<CreditLogo>();
            Set(logo, "image1", Child(logo.gameObject, "Image1").AddComponent<Image>());
            Set(logo, "image2", Child(logo.gameObject, "Image2").AddComponent<Image>());
            Set(credits, "_logoPrefab", Asset(logo, "Menus/credits/Logo"));

            // The credits data holds one start logo and an end logo, each a new Sprite.
            var data = ScriptableObject.CreateInstance<CreditsMetaData>();
            data.startLogos = new[] { new Sprite() };
            data.endLogo = new Sprite();
            credits.creditsMetaData = data;
        }

        // The jukebox: a row for each track of the shop's music items, unlocked ones first; Yes plays or stops a
        // track on the scene's music player; No, which the screen polls itself, plays the earlier track again and
        // goes back to the extras menu.
        static void Jukebox(GameObject holder, MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            var jukebox = Add<JukeboxScreen>(screen, go);
            // The standard actions are emptied, and the jukebox's onBackScreen names "extras", the
            // id of the first case above.
            screen.standardActions = new MenuScreen.StandardMenuAction[0];
            Set(jukebox, "onBackScreen", "extras");
            // Only shop items whose name equals GameData.MusicId are kept for the jukebox.
            Set(jukebox, "musicUnlocks", ItemList(Resources.Load<ShopItemList>("Unlocks/AllShopItems").GetItems(), GameData.MusicId));
            Set(jukebox, "musicMetaData", GameData.Music);
            Set(jukebox, "buttonsParent", Flow(screen).transform);

            var row = Child(holder, "JukeboxButton");
            var button = row.AddComponent<JukeboxButton>();
            Set(button, "onPressed", Button<MenuActionFunc>(row));
            // The button's focus list names the JukeboxButton on the same object.
            row.GetComponent<MenuButton>().focus = new MenuFocusable[] { button };
            Set(button, "nameText", Child(row, "Name").AddComponent<TextMeshProUGUI>());
            var icons = Child(row, "Icons");
            Set(button, "iconsObject", icons);
            // The play icon starts shown and the pause icon hidden, both under one Icons object
            // that the button also holds.
            var play = Child(icons, "Play");
            play.AddComponent<Image>();
            Set(button, "playIcon", play);
            var pause = Child(icons, "Pause");
            pause.AddComponent<Image>();
            pause.SetActive(false);
            Set(button, "pauseIcon", pause);
            Set(jukebox, "jukeboxButtonPrefab", Asset(button, "Menus/jukebox/JukeboxButton"));
        }

        // The tutorial: its slides, paged with Left/Right (or Opt2/Opt3), which the screen polls itself. Each slide has
        // a title key and a text key and no picture: the game's tutorial texts and pictures are not part of these scripts.
        static void Tutorial(MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            var tutorial = Add<TutorialScreen>(screen, go);
            // The right arrow object goes into the field named _rightArrowText, as the field is
            // named.
            Set(tutorial, "_leftArrow", Child(go, "LeftArrow"));
            Set(tutorial, "_rightArrowText", Child(go, "RightArrow"));
            Set(tutorial, "_slideImage", Portrait(go, "Slide"));
            // Each text is a child named exactly as its field, underscore kept.
            foreach (var field in new[] { "_slideText", "_slideTitle", "_pageNumberText" })
            {
                Set(tutorial, field, Child(go, field).AddComponent<TextMeshProUGUI>());
            }
            // The current slide is an int source, and the updater on the same object holds that
            // source. The tutorial gets both the source and its updater.
            var slide = Child(go, "CurrentSlide");
            var source = slide.AddComponent<MenuIntSource>();
            var updater = slide.AddComponent<MenuUpdateInt>();
            Set(updater, "_source", source);
            Set(tutorial, "_currentSlide", source);
            Set(tutorial, "_slideUpdater", updater);
            Set(tutorial, "_onSlideChangeSound", Sound(go));
            var slides = ScriptableObject.CreateInstance<TutorialMetaData>();
            // Each slide id gives its two keys. For example, "slide_1" gives
            // "tutorial_slide_1_title" and "tutorial_slide_1_text", with an empty texture path.
            slides.slideMetaData = new[] { "slide_1", "slide_2" }.Select(slideId => new TutorialMetaData.SlideMetaData
            {
                id = slideId, localizationTitle = "tutorial_" + slideId + "_title", localizationText = "tutorial_" + slideId + "_text", texturePath = ""
            }).ToArray();
            Set(tutorial, "_tutorialMetaData", slides);
        }

        // The options: the language, the four volumes and the graphics rows; the buttons to the graphics, sound and
        // language screens and to the keyboard's next movement-key set. No saves the changes and goes back.
        static void Options(MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            var options = Add<MainOptionsScreen>(screen, go);
            var rows = Flow(screen);
            // Substring(1) drops the underscore, so "_pcNavBar" is set to a child named
            // "pcNavBar".
            foreach (var field in new[] { "_pcNavBar", "_navBar", "_pcTitle", "_title", "_graphicsHeader" })
            {
                Set(options, field, Child(go, field.Substring(1)));
            }
            Set(options, "_modalImage", Child(go, "Modal").AddComponent<RawImage>());
            Set(options, "_pcModalTexture", new Texture2D(1, 1));
            Set(options, "OnSettingChangeSound", Sound(go));
            // The existing first standard action has its action replaced in place by saveBack. The
            // options screen also holds saveBack as its save-back action. This needs at least one
            // standard action on the screen.
            var saveBack = go.AddComponent<MenuActionFunc>();
            Set(options, "_saveBackAction", saveBack);
            screen.standardActions[0].action = saveBack;
            Set(options, "_backSound", go.AddComponent<MenuFocusable>());

            // A choice row: its value, the updater that steps it, and the text that shows it.
            void Choice(string name, string button, string source, string updater, string text)
            {
                // The int row's own object serves as the button, and a TextMeshProUGUI is added to
                // that same object. The updater is found with GetComponent, so it must be a
                // MenuUpdateInt that IntRow put on that object.
                MenuIntSource value = IntRow(rows, name, 0, 0, true);
                Set(options, button, value.gameObject);
                Set(options, source, value);
                Set(options, updater, value.GetComponent<MenuUpdateInt>());
                Set(options, text, value.gameObject.AddComponent<TextMeshProUGUI>());
            }
            // The rows are requested in this order: language, the four volumes, quality,
            // resolution, antialiasing and screen mode, then the three screen buttons and the
            // key-set button.
            Choice("Language", "_languageButton", "_selectedLanguage", "_languageUpdater", "_languageText");
            // Dropping the underscore names the rows, so "_narratorVolume" becomes
            // "narratorVolume".
            foreach (var field in new[] { "_masterVolume", "_musicVolume", "_sfxVolume", "_narratorVolume" })
            {
                Set(options, field, FloatRow(rows, field.Substring(1)));
            }
            Choice("Quality", "_qualityButton", "_selectedQuality", "_qualityUpdater", "_qualityText");
            Choice("Resolution", "_resolutionButton", "_selectedResolution", "_resolutionUpdater", "_resolutionText");
            Choice("Antialiasing", "_antialiasingButton", "_selectedAntialiasing", "_antialiasingUpdater", "_antialiasingText");
            Choice("ScreenMode", "_fullscreenButton", "_selectScreenMode", "_screenModeUpdater", "_screenModeText");
            Set(options, "_hideQualities", new string[0]);
            // These buttons switch to the graphicsoptions, soundoptions and langoptions ids, which
            // are cases of the switch above.
            foreach (var item in new[] { "graphicsoptions", "soundoptions", "langoptions" })
            {
                Button<SwitchMenuScreen>(rows, item).switchScreenId = item;
            }
            // Invoking this UnityEvent calls the static KeyboardController.CycleControlKeysChosen.
            // The event goes into the KeyboardKeys button's _event field.
            var keys = new UnityEvent();
            keys.AddListener(KeyboardController.CycleControlKeysChosen);
            Set(Button<MenuActionSendEvent>(rows, "KeyboardKeys"), "_event", keys);
        }

        // A volume row: Left/Right step the value by 0.1 within 0..1, and its text shows it.
        static MenuFloatSource FloatRow(MenuInputFlow flow, string name)
        {
            GameObject go = Item(flow, name);
            // The source, its updater and the shown text share one row object. The row's
            // MenuAutoFlowItem drives the updater, and the updater and the string content both
            // hold the same source.
            var source = go.AddComponent<MenuFloatSource>();
            var updater = go.AddComponent<MenuUpdateFloat>();
            Set(updater, "_source", source);
            go.AddComponent<MenuAutoFlowItem>()._updatable = updater;
            // Its text: the value in hundredths, 0.8 as 80.
            var shown = go.AddComponent<MenuFloatStringContent>();
            Set(shown, "_source", source);
            Set(shown, "_text", Text(go, "Value"));
            return source;
        }

        // A row that shows one of a list of strings, set by the screen, for its value.
        static MenuStringListApplier StringListRow(MenuInputFlow flow, string name)
        {
            // The MenuUpdateInt is taken from the row that IntRow built.
            MenuIntSource source = IntRow(flow, name, 0, 0, true);
            GameObject go = source.gameObject;
            var text = go.AddComponent<MenuTextContent>();
            text._tmpText = go.AddComponent<TextMeshProUGUI>();
            // The list content pairs the int source with the text component that shows it. The
            // applier holds both this list and the row's updater, so the screen can set the
            // strings through the applier.
            var list = go.AddComponent<MenuIntStringListContent>();
            Set(list, "_source", source);
            Set(list, "_text", text);
            var applier = go.AddComponent<MenuStringListApplier>();
            Set(applier, "_list", list);
            Set(applier, "_updater", go.GetComponent<MenuUpdateInt>());
            return applier;
        }

        // A picture that shows a texture loaded from Resources.
        static SetSlotPortrait Portrait(GameObject parent, string name)
        {
            var go = Child(parent, name);
            // The RawImage and the ResourceTextureMB sit on the picture's own object, next to the
            // SetSlotPortrait that holds them both.
            var portrait = go.AddComponent<SetSlotPortrait>();
            portrait.rawImage = go.AddComponent<RawImage>();
            portrait.resTex = go.AddComponent<ResourceTextureMB>();
            return portrait;
        }

        // The sound of a changed setting or page.
        static ButtonSFXTrigger Sound(GameObject go)
        {
            var sound = go.AddComponent<ButtonSFXTrigger>();
            // Every trigger built here uses the single SettingSound id. The options, the gallery's
            // page change and the tutorial's slide change therefore share one sound.
            sound.soundId = SettingSound;
            return sound;
        }

        // The shop's items of these names, as a list of their own.
        static ShopItemList ItemList(ShopItem[] all, params string[] names)
        {
            var list = ScriptableObject.CreateInstance<ShopItemList>();
            // FindAll keeps the items whose ItemInfo.name exactly equals one of the names, in the
            // order of the full list. For example, names {GameData.MusicId} keep only the music
            // item. No match, or no names, gives an empty array, not null.
            Set(list, "_items", System.Array.FindAll(all, i => System.Array.IndexOf(names, i.ItemInfo.name) >= 0));
            return list;
        }

        // A prefab that a screen instantiates, made an asset of its own.
        static T Asset<T>(T prefab, string path) where T : Component
        {
            // The prefab is registered under the given path and returned as it was, so the caller
            // can set it straight into the screen's prefab field.
            Player.RegisterResource(path, prefab);
            return prefab;
        }
    }
}
