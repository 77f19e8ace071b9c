// The online screens of the menu scene, built in code the way their prefabs hold them: the online menu, the wait
// screen, the lobby browser, the lobby, its match settings and password popups, the match wait, competitive, online
// options, regions, the player popup and the invites popups; each with its class and the widgets that class reads,
// blank art. Also the scene's online objects: the online runner beside the GameRunner, the invites listener and the
// badges (player avatars) that the menus show.
using System.Linq;
using Melvorio;
using Melvorio.Unlocks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;

namespace Host
{
    public static partial class MenuScene
    {
        // The badge list that the online options screen of this scene shows, also the menu system's BadgeUnlocks.
        static ShopItemList badges;

        /// <summary>
        /// Builds the online parts onto a screen that already exists, choosing them by id; an id
        /// with no case adds nothing. The charselect and stageselect cases expect SetUpGame,
        /// SetCharacterSelectMode or StageSelectScreen to already be on the object, while the other
        /// cases add their screen's class with Add. Rows and other pieces that screens copy are
        /// built under holder.
        /// </summary>
        static partial void OnlineScreen(GameObject holder, MenuScreen screen, string id)
        {
            GameObject go = screen.gameObject;
            switch (id)
            {
                case "onlinemenu":
                    // All of the menu's buttons and the crossplay row are items of the screen's
                    // flow, whose object is _uiRoot. The region info and the player panel hang
                    // from the screen's object instead.
                    var online = Add<OnlineMenuContent>(screen, go);
                    var menu = Flow(screen);
                    Set(online, "_uiRoot", menu.gameObject);
                    Set(online, "_competitiveBtn", Button<MenuActionFunc>(menu, "Competitive"));
                    Set(online, "_quickplayBtn", Button<MenuActionFunc>(menu, "QuickPlay"));
                    Set(online, "_lobbiesBtn", Button<MenuActionFunc>(menu, "Lobbies"));
                    Set(online, "_profileBtn", Button<MenuActionFunc>(menu, "Profile"));
                    Set(online, "_largeProfileBtn", Button<MenuActionFunc>(menu, "LargeProfile"));
                    Set(online, "_enableCrossplay", BoolRow(menu, "Crossplay"));
                    Set(online, "_setRegionBtn", Button<MenuActionFunc>(menu, "Region"));
                    Set(online, "_currRegionInfo", RegionInfo(go, "RegionInfo"));
                    Set(online, "_playerInformation", PlayerInfo(go));
                    break;
                case "onlinewait":
                    // A wait stands in for the screen it leads to: going back skips it.
                    screen.ignoreHistory = true;
                    var wait = Add<OnlineWaitScreen>(screen, go);
                    wait._cancelBtn = Button<MenuActionFunc>(Flow(screen), "Cancel");
                    wait._titleText = Text(go, "Title");
                    wait._infoText = Text(go, "Info");
                    break;
                case "onlinelobbies":
                    var lobbies = Add<OnlineLobbiesContent>(screen, go);
                    var browser = Flow(screen);
                    Set(lobbies, "_inputFlow", browser);
                    Set(lobbies, "_uiRoot", browser.gameObject);
                    Set(lobbies, "_noLobbiesObjects", new[] { Child(go, "NoLobbies") });
                    Set(lobbies, "_loadingIcon", Child(go, "Loading"));
                    Set(lobbies, "_createLobbyButton", Button<MenuActionFunc>(browser, "CreateLobby"));
                    Set(lobbies, "_searchSpecific", Button<MenuActionFunc>(browser, "SearchLobby"));
                    Set(lobbies, "_refresh", Button<MenuActionFunc>(browser, "Refresh"));
                    // The invites button also carries the MenuIntSource set as _numInvites, so the
                    // count sits on the button's own object.
                    var invites = Button<MenuActionFunc>(browser, "Invites");
                    Set(lobbies, "_showInvites", invites);
                    Set(lobbies, "_numInvites", invites.gameObject.AddComponent<MenuIntSource>());
                    Set(lobbies, "_createLobby", Button<MenuActionFunc>(browser, "NewLobby"));
                    // The list row, below the buttons: each lobby found is a copy of it.
                    var row = Button<MenuActionFunc>(browser, "Lobby");
                    // The row keeps its own button as _onClick, with its title, its player count
                    // and both icons as children.
                    var lobbyItem = row.gameObject.AddComponent<OnlineLobbyListItem>();
                    Set(lobbyItem, "_onClick", row);
                    Set(lobbyItem, "_title", Text(row.gameObject, "Title"));
                    Set(lobbyItem, "_numPlayers", Text(row.gameObject, "Players"));
                    Set(lobbyItem, "_competitiveIcon", Child(row.gameObject, "Competitive"));
                    Set(lobbyItem, "_casualIcon", Child(row.gameObject, "Casual"));
                    Set(lobbies, "_listItemBase", lobbyItem);
                    break;
                case "onlinelobbieslobby":
                    LobbyScreen(holder, screen);
                    break;
                case "onlinelobbiescreategame":
                case "onlinelobbiesmatchsettings":
                    // Both ids build the same popup with the same fields and differ only in the
                    // flag set below.
                    var rules = Add<OnlineCreateGameContent>(screen, go);
                    var settings = Flow(screen);
                    // As the lobby's match settings the popup hands back its rules when closed; as a new game, a close cancels.
                    Set(rules, "_rejectOnCancel", id == "onlinelobbiescreategame");
                    Set(rules, "menuScreen", screen);
                    Set(rules, "maxPlayersSrc", IntRow(settings, "MaxPlayers", 2, 4, false));
                    Set(rules, "_onPrivacy", BoolRow(settings, "Privacy"));
                    Set(rules, "_onPassword", Button<MenuActionFunc>(settings, "Password"));
                    Set(rules, "_onBattleRules", Button<MenuActionFunc>(settings, "BattleRules"));
                    Set(rules, "_onCreate", Button<MenuActionFunc>(settings, "Create"));
                    // The setting-changed sound is a ButtonSFXTrigger on the screen's object, with
                    // soundId set to SettingSound.
                    var sound = go.AddComponent<ButtonSFXTrigger>();
                    sound.soundId = SettingSound;
                    Set(rules, "_settingChangedSound", sound);
                    Set(rules, "modalImage", Child(go, "Modal").AddComponent<Image>());
                    Set(rules, "menu", settings.transform);
                    // The rule texts live on an OnlineRulesInfo on the MatchInfo child, whose
                    // transform the popup also holds as matchInfo.
                    var info = Child(go, "MatchInfo");
                    Set(rules, "matchInfo", info.transform);
                    Set(rules, "_rulesInfo", RulesTexts(info.AddComponent<OnlineRulesInfo>()));
                    break;
                case "onlinelobbiespassword":
                    var search = Add<OnlineSearchSpecificLobbyContent>(screen, go);
                    var entry = Flow(screen);
                    // The flow's object is the input root, and a separate Searching child is the
                    // search root. The lobby id field is an item of the flow, and its image sits
                    // on an InputHolder child of the flow.
                    Set(search, "_subtitle", Child(go, "Subtitle").AddComponent<TextMeshProUGUI>());
                    Set(search, "_inputRoot", entry.gameObject);
                    Set(search, "_searchRoot", Child(go, "Searching"));
                    Set(search, "_input", TextInput(entry, "LobbyId"));
                    Set(search, "_search", Button<MenuActionFunc>(entry, "Search"));
                    Set(search, "modalImage", Child(go, "Modal").AddComponent<Image>());
                    Set(search, "inputImage", Child(entry.gameObject, "InputHolder").AddComponent<Image>());
                    break;
                case "onlinesetlobbypw":
                    var pass = Add<OnlineLobbyViewPassContent>(screen, go);
                    var owner = Flow(screen);
                    // The password field is an item of the owner's flow. That flow's object, held
                    // as _ownerRoot, also holds the new and clear password buttons.
                    var shown = TextInput(owner, "Password");
                    Set(pass, "_input", shown);
                    Set(pass, "_ownerRoot", owner.gameObject);
                    Set(pass, "_onNewPass", Button<MenuActionFunc>(owner, "NewPassword"));
                    Set(pass, "_onClearPass", Button<MenuActionFunc>(owner, "ClearPassword"));
                    break;
                case "onlinecreatelobby":
                    var create = Add<OnlineCreateLobby>(screen, go);
                    var choices = Flow(screen);
                    // Privacy and competitive are each a value row built with 0 and 1, wrapped in
                    // a MenuUpdateSwitch on the row's own object.
                    Set(create, "_privacy", Switch(screen, IntRow(choices, "Privacy", 0, 1, true)));
                    Set(create, "_competitive", Switch(screen, IntRow(choices, "Competitive", 0, 1, true)));
                    Set(create, "_onConfirm", Button<MenuActionFunc>(choices, "Confirm"));
                    break;
                case "onlinematchwait":
                    MatchWaitScreen(holder, screen);
                    break;
                case "onlinecompetitive":
                    var comp = Add<OnlineCompScreen>(screen, go);
                    var ranked = Flow(screen);
                    Set(comp, "_onQuickplay", Button<MenuActionFunc>(ranked, "QuickPlay"));
                    Set(comp, "_onLobbies", Button<MenuActionFunc>(ranked, "Lobbies"));
                    Set(comp, "_onBack", Button<MenuActionFunc>(ranked, "Back"));
                    Set(comp, "_playerInformation", PlayerInfo(go));
                    break;
                case "onlineoptions":
                    OptionsScreen(holder, screen);
                    break;
                case "onlineregions":
                    var regions = Add<OnlineRegionsContent>(screen, go);
                    var regionList = Flow(screen);
                    // The list is the flow itself, laid out vertically, so rows placed under
                    // _listRoot stack one under the other. The row is built under holder and
                    // registered through Prefab.
                    Group<VerticalLayoutGroup>(regionList.gameObject);
                    Set(regions, "_currRegion", RegionInfo(go, "Current"));
                    Set(regions, "_listRoot", regionList.transform);
                    Set(regions, "_listItem", RegionItem(holder, "Region"));
                    break;
                case "onlinemanageplayer":
                    var manage = Add<OnlineManagePlayer>(screen, go);
                    var actions = Flow(screen);
                    Set(manage, "_blockUser", Button<MenuActionFunc>(actions, "Block"));
                    Set(manage, "_reportUser", Button<MenuActionFunc>(actions, "Report"));
                    Set(manage, "_seeGamecard", Button<MenuActionFunc>(actions, "Gamecard"));
                    break;
                case "inviteslist":
                    var list = Add<InvitesListPopup>(screen, go);
                    var inviteList = Flow(screen);
                    Set(list, "_onClear", Button<MenuActionFunc>(inviteList, "Clear"));
                    Set(list, "_onCancel", Button<MenuActionFunc>(inviteList, "Cancel"));
                    Set(list, "_listRoot", inviteList.transform);
                    // The invite row is built under holder at the origin and registered through
                    // Prefab before it is set as _listItem.
                    var invite = Press(holder, "Invite", Vector3.zero);
                    var inviteItem = invite.gameObject.AddComponent<InvitesListItem>();
                    Set(inviteItem, "_onClick", invite);
                    Set(inviteItem, "_title", Text(invite.gameObject, "Title"));
                    Set(inviteItem, "_info", Text(invite.gameObject, "Info"));
                    Set(list, "_listItem", Prefab(inviteItem));
                    break;
                case "charselect":
                    // The online parts of character select: the match's users, the place of the local player's slot, a
                    // tab for each opponent (up to three), the spectators' list.
                    var select = go.GetComponent<SetUpGame>();
                    // One OnlineMatchInfo serves both SetCharacterSelectMode and SetUpGame, so
                    // both read the same users list.
                    var users = MatchInfo(go);
                    Set(go.GetComponent<SetCharacterSelectMode>(), "onlineMatchInfo", users);
                    Set(select, "onlineMatchInfo", users);
                    Set(select, "onlinePlayerSlotPosition", Child(go, "OnlinePlayerSlot").transform);
                    var tabs = Child(go, "OnlineOpponents");
                    tabs.SetActive(false);
                    Set(select, "onlineOpponents", tabs);
                    var tabList = new System.Collections.Generic.List<OnlineOpponentTab>();
                    // i runs from 1 to 3, giving the tabs Opponent1, Opponent2 and Opponent3 under
                    // the hidden OnlineOpponents object.
                    for (int i = 1; i < 4; i++)
                    {
                        tabList.Add(OpponentTab(tabs, "Opponent" + i));
                    }
                    Set(select, "onlineOpponentSlotsList", tabList);
                    Set(select, "spectatorsButtonParent", Child(go, "Spectators").transform);
                    Set(select, "noSpectatorsMessage", Child(go, "NoSpectators"));
                    // The spectator button is built under holder. Its menuButton is the MenuButton
                    // that Press leaves on its object, and the button is registered through
                    // Prefab.
                    var spectator = Press(holder, "Spectator", Vector3.zero);
                    var spectatorButton = spectator.gameObject.AddComponent<SpectatorButton>();
                    Set(spectatorButton, "onPressed", spectator);
                    Set(spectatorButton, "menuButton", spectator.GetComponent<MenuButton>());
                    Set(spectatorButton, "nameText", Child(spectator.gameObject, "Name").AddComponent<TextMeshProUGUI>());
                    Set(select, "spectatorButtonPrefab", Prefab(spectatorButton));
                    break;
                case "stageselect":
                    // The online parts of stage select: the match's users, and the opponents' tabs.
                    var stages = go.GetComponent<StageSelectScreen>();
                    // Stage select builds its own OnlineMatchInfo rather than sharing character
                    // select's.
                    Set(stages, "_matchInfo", MatchInfo(go));
                    var opponents = Child(go, "OnlineOpponents");
                    opponents.SetActive(false);
                    Set(stages, "onlineOpponents", opponents);
                    // Unlike character select, this list holds the tabs' GameObjects, not their
                    // OnlineOpponentTab components.
                    var slots = new System.Collections.Generic.List<GameObject>();
                    for (int i = 1; i < 4; i++)
                    {
                        slots.Add(OpponentTab(opponents, "Opponent" + i).gameObject);
                    }
                    Set(stages, "onlineOpponentSlotsList", slots);
                    break;
                case "invitespopup":
                    var popup = Add<InvitesPopup>(screen, go);
                    var answer = Flow(screen);
                    Set(popup, "_text", Text(go, "Text"));
                    Set(popup, "_onAccept", Button<MenuActionFunc>(answer, "Accept"));
                    Set(popup, "_onReject", Button<MenuActionFunc>(answer, "Reject"));
                    break;
            }
        }

        // The lobby: its title and id, options and invite, the players, the matches with the new match button (default or
        // custom match), the ranking of a competitive lobby; No asks whether to quit the lobby.
        static void LobbyScreen(GameObject holder, MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            var lobby = Add<OnlineLobbyContent>(screen, go);
            var flow = Flow(screen);
            lobby.GeneralMenuInputFlow = flow;
            Set(lobby, "menuScreen", screen);
            // standardActions[0] gets a new MenuActionFunc that the lobby holds as onPressedNo, so
            // No runs what the lobby puts on it.
            var no = go.AddComponent<MenuActionFunc>();
            screen.standardActions[0].action = no;
            Set(lobby, "onPressedNo", no);
            var options = Button<MenuActionFunc>(flow, "LobbyOptions");
            Set(lobby, "onPressedLobbyOptions", options);
            Set(lobby, "lobbyOptionsNavigationButton", options.gameObject);
            Set(lobby, "onPressedInvite", Button<MenuActionFunc>(flow, "Invite"));
            Set(lobby, "lobbyTitle", Text(go, "Title"));
            Set(lobby, "lobbyID", Text(go, "LobbyId"));
            Set(lobby, "playersCounter", Child(go, "PlayersCounter").AddComponent<TextMeshProUGUI>());
            Set(lobby, "matchesCounter", Child(go, "MatchesCounter").AddComponent<TextMeshProUGUI>());
            Set(lobby, "noMatchesLabel", Child(go, "NoMatches"));
            Set(lobby, "maxMatches", 4);

            // The players' column beside the lobby's buttons, the matches under them: each a list, one row under the
            // other, a match's opened buttons between its row and the next.
            var players = Item(flow, "Players");
            // The += moves the players' list 600 to the left of wherever Item placed it.
            players.transform.localPosition += new Vector3(-600, 0);
            Group<VerticalLayoutGroup>(players);
            players.AddComponent<LobbyOpenableButtonsParent>();
            Set(lobby, "playerButtonsParent", players.transform);
            Set(lobby, "playersMenuScrollView", ScrollView(players.transform, flow));
            var matches = Item(flow, "Matches");
            // The 220 spacing between the rows of the matches list leaves room under each row for
            // its opened buttons, which sit 100 and 200 below it.
            Group<VerticalLayoutGroup>(matches).spacing = 220;
            matches.AddComponent<LobbyOpenableButtonsParent>();
            Set(lobby, "matchButtonsParent", matches.transform);
            // The matches' scroll view is kept in a local because the new match button needs it
            // below; the players' view is only handed to the lobby.
            var matchesScroll = ScrollView(matches.transform, flow);
            Set(lobby, "matchesMenuScrollView", matchesScroll);

            // A player of the lobby: name and ping; its entry is not selectable and its profile button is hidden.
            var player = Openable<PlayerButton>(holder, "Player", out GameObject playerOpened);
            Set(player, "nameText", Child(player.gameObject, "Name").AddComponent<TextMeshProUGUI>());
            Set(player, "pingText", Child(player.gameObject, "Ping").AddComponent<TextMeshProUGUI>());
            var profile = Press(playerOpened, "Profile", Vector3.zero);
            Set(player, "onPressedPlayerProfile", profile);
            Set(player, "playerProfileButton", profile.gameObject);
            Set(lobby, "playerButtonPrefab", Prefab(player));

            // A match of the lobby: its number, players, rules and player count; Join and Spectate.
            var match = Openable<MatchButton>(holder, "Match", out GameObject matchOpened);
            Set(match, "matchText", Child(match.gameObject, "Text").AddComponent<TextMeshProUGUI>());
            Set(match, "playerCounter", Child(match.gameObject, "Players").AddComponent<TextMeshProUGUI>());
            Set(match, "matchPlayersParent", Child(match.gameObject, "MatchPlayers").transform);
            Set(match, "matchRulesWindow", RulesTexts(Child(match.gameObject, "Rules").AddComponent<MatchRulesWindow>()));
            // Join sits at x 0 and Spectate at x 200, both 100 below the match. Each gets an Image
            // and a FocusActiveObjects, and that FocusActiveObjects becomes its MenuButton's only
            // focus target.
            foreach (var (field, label, x) in new[] { ("onPressedJoin", "Join", 0f), ("onPressedSpectate", "Spectate", 200f) })
            {
                var act = Press(matchOpened, label, new Vector3(x, -100));
                act.gameObject.AddComponent<Image>();
                act.GetComponent<MenuButton>().focus = new MenuFocusable[] { act.gameObject.AddComponent<FocusActiveObjects>() };
                Set(match, field, act);
            }
            var matchPlayer = Child(holder, "MatchPlayer").AddComponent<MatchPlayer>();
            Set(matchPlayer, "nameText", Child(matchPlayer.gameObject, "Name").AddComponent<TextMeshProUGUI>());
            Set(matchPlayer, "iconImage", Child(matchPlayer.gameObject, "Icon").AddComponent<Image>());
            Set(match, "matchPlayerPrefab", Prefab(matchPlayer));
            Set(lobby, "matchButtonPrefab", Prefab(match));

            // The new match button, last in the matches: opened, it shows the lobby's rules and offers Default and Custom.
            var newMatch = Openable<NewMatchButton>(matches, "NewMatch", out GameObject newOpened);
            var standard = Press(newOpened, "Default", new Vector3(0, -100));
            var custom = Press(newOpened, "Custom", new Vector3(0, -200));
            Set(lobby, "onPressedDefault", standard);
            Set(lobby, "onPressedCustom", custom);
            newMatch.CustomButton = custom.gameObject;
            // The Default button's flow item fills both the inner and the outer default fields.
            Set(newMatch, "defaultInnerMenuAutoFlowItem", standard.GetComponent<MenuAutoFlowItem>());
            Set(newMatch, "defaultMenuAutoFlowItem", standard.GetComponent<MenuAutoFlowItem>());
            Set(newMatch, "customMenuAutoFlowItem", custom.GetComponent<MenuAutoFlowItem>());
            Set(newMatch, "matchRulesWindow", RulesTexts(Child(newMatch.gameObject, "Rules").AddComponent<MatchRulesWindow>()));
            Set(newMatch, "onlineLobbyContent", lobby);
            Set(newMatch, "menuScrollView", matchesScroll);
            Set(lobby, "newMatchButton", newMatch);

            // The ranking of a competitive lobby: best scores, one row each.
            var ranking = Child(go, "Ranking").AddComponent<OnlineRankingList>();
            // The Row is hidden, and _listRoot is the ranking object itself, so rows made from it
            // sit beside it.
            var rank = Child(ranking.gameObject, "Row");
            rank.SetActive(false);
            var rankItem = rank.AddComponent<OnlineRankingListItem>();
            var name = Child(rank, "Name").AddComponent<MenuPlatformTextDecorator>();
            name._text = name.gameObject.AddComponent<TextMeshProUGUI>();
            Set(rankItem, "_name", name);
            Set(rankItem, "_rank", Text(rank, "Rank"));
            Set(rankItem, "_score", Text(rank, "Score"));
            Set(ranking, "_listItem", rankItem);
            Set(ranking, "_listRoot", ranking.transform);
            Set(lobby, "rankingList", ranking);
        }

        // The match wait: the users of the match, the versus screens for 2, 3 and 4 players, Cancel.
        static void MatchWaitScreen(GameObject holder, MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            var wait = Add<OnlineWaitMatchScreen>(screen, go);
            Set(wait, "_onCancel", Button<MenuActionFunc>(Flow(screen), "Cancel"));
            Set(wait, "_gameMeta", MatchData.Meta);
            // The connection checker is added as one of the screen's own components and then
            // handed to the wait.
            var checker = Add<OnlineConnectionChecker>(screen, go);
            Set(wait, "connectionChecker", checker);
            Set(wait, "waitingForOtherPlayersText", Child(go, "Waiting").AddComponent<TextMeshProUGUI>());
            Set(wait, "versusScreenAnimator", go.AddComponent<Animator>());

            var matchInfo = MatchInfo(go);
            // The true flag lets GetComponentInChildren find the User row, which MatchInfo left
            // inactive; without the flag the search skips inactive objects and returns null.
            Set(matchInfo.GetComponentInChildren<OnlineMatchInfoListItem>(true), "onlineWaitMatchScreen", wait);
            Set(wait, "_matchInfo", matchInfo);
            // players runs from 2 to 4: VS2 gets Slot0 and Slot1, VS3 gets three slots and VS4
            // gets four, nine slots in all. Each screen is set as vsScreen2, vsScreen3 or
            // vsScreen4.
            for (int players = 2; players <= 4; players++)
            {
                var vs = Child(go, "VS" + players).AddComponent<VSScreen>();
                vs.versusPlayerSlots = new VersusPlayerSlot[players];
                for (int i = 0; i < players; i++)
                {
                    var slotGo = Child(vs.gameObject, "Slot" + i);
                    // Each slot goes into the array and gets its fields in the same pass, so
                    // vs.versusPlayerSlots is full once the inner loop ends.
                    var slot = vs.versusPlayerSlots[i] = slotGo.AddComponent<VersusPlayerSlot>();
                    Set(slot, "playerName", Text(slotGo, "Name"));
                    Set(slot, "statusText", Text(slotGo, "Status"));
                    Set(slot, "characterBackground", SpritePortrait(slotGo, "Background"));
                    Set(slot, "playerInformation", PlayerInfo(slotGo));
                    Set(slot, "characterRenderVisualizer", Visualizer(slotGo));
                }
                Set(wait, "vsScreen" + players, vs);
            }
        }

        // The users of a match, one row each: name, avatar, the character of their first player.
        static OnlineMatchInfo MatchInfo(GameObject parent)
        {
            // The User row is hidden, and the match info gets it as _listItem.
            var matchInfo = Child(parent, "MatchInfo").AddComponent<OnlineMatchInfo>();
            var user = Child(matchInfo.gameObject, "User");
            user.SetActive(false);
            var item = user.AddComponent<OnlineMatchInfoListItem>();
            item._nameText = Child(user, "Name").AddComponent<MenuPlatformTextDecorator>();
            item._nameText._text = item._nameText.gameObject.AddComponent<TextMeshProUGUI>();
            var avatar = Child(user, "Avatar");
            // The image replacer and its RawImage share the Avatar object, and GetComponent then
            // hands that same replacer to the row as _userAvatar.
            Set(avatar.AddComponent<MenuPlatformImageReplacer>(), "_image", avatar.AddComponent<RawImage>());
            item._userAvatar = avatar.GetComponent<MenuPlatformImageReplacer>();
            item._charText = Text(user, "Character");
            item._charPort = SpritePortrait(user, "Portrait");
            item._versusBackground = SpritePortrait(user, "Background");
            Set(matchInfo, "_listItem", item);
            Set(matchInfo, "_metadata", MatchData.Meta);
            return matchInfo;
        }

        // An opponent's tab: name, character, status, ping, rating and badge.
        static OnlineOpponentTab OpponentTab(GameObject parent, string name)
        {
            // The tab's background image sits on the tab's own object. badgeImage is a plain
            // portrait, while the background portrait is a SpritePortrait with an image under it.
            var tab = Child(parent, name).AddComponent<OnlineOpponentTab>();
            GameObject go = tab.gameObject;
            Set(tab, "backgroundImage", go.AddComponent<Image>());
            Set(tab, "backgroundSlotPortrait", SpritePortrait(go, "Background"));
            Set(tab, "characterRenderVisualizer", Visualizer(go));
            Set(tab, "playerNameText", Child(go, "Name").AddComponent<TextMeshProUGUI>());
            Set(tab, "statusText", Child(go, "Status").AddComponent<TextMeshProUGUI>());
            Set(tab, "pingText", Child(go, "Ping").AddComponent<TextMeshProUGUI>());
            Set(tab, "rankingText", Child(go, "Ranking").AddComponent<TextMeshProUGUI>());
            Set(tab, "readyImage", Child(go, "Ready").AddComponent<Image>());
            Set(tab, "badgeImage", Portrait(go, "Badge"));
            return tab;
        }

        // A character render: no renders of characters or stages here.
        static RenderVisualizer Visualizer(GameObject parent)
        {
            // Unlike the arcade overload, this one sets neither renderSize nor usesPath and builds
            // no stage renders. It also puts the visualizer on a new Render child rather than on
            // the object it is given.
            var render = Child(parent, "Render").AddComponent<RenderVisualizer>();
            Set(render, "charactersParent", Child(render.gameObject, "Characters").transform);
            Set(render, "stagesParent", Child(render.gameObject, "Stages").transform);
            return render;
        }

        // The online options: player information, avatars and regions to pick, clearing the block list.
        static void OptionsScreen(GameObject holder, MenuScreen screen)
        {
            GameObject go = screen.gameObject;
            var options = Add<OnlineOptions>(screen, go);
            var flow = Flow(screen);
            Set(options, "_menuFlow", flow);
            Set(options, "_menuScreen", screen);
            Set(options, "_playerInformation", PlayerInfo(go));
            Set(options, "_connectionChecker", Add<OnlineConnectionChecker>(screen, go));
            Set(options, "_clearBtn", Button<MenuActionFunc>(flow, "ClearBlockList"));

            // The screen puts each list back at its place (anchoredPosition 0): the places are their parents'.
            var avatars = (RectTransform)Child(Item(flow, "Avatars"), "List").transform;
            Set(options, "_avatarHolder", avatars);
            // Group returns the layout group on the List, so its transform is the List itself, and
            // the scroll view is built as a sibling of the List.
            Set(options, "_avatarScroll", ScrollView(Group<VerticalLayoutGroup>(avatars.gameObject).transform, flow));
            // The avatar is built under holder with a pick button inside it, named avatar, whose
            // MenuButton it keeps. Prefab then registers the avatar.
            var avatar = Child(holder, "Avatar").AddComponent<AvatarData>();
            var pick = Press(avatar.gameObject, "avatar", Vector3.zero);
            avatar.menuButton = pick.GetComponent<MenuButton>();
            Set(avatar, "AvatarImage", Portrait(avatar.gameObject, "Image"));
            Set(options, "_baseAvatar", Prefab(avatar));
            // This assignment fills the static badges that AddOnline later hands to the menu
            // system, so OptionsScreen must run first or BadgeUnlocks gets null. A second call
            // makes a new list that replaces the first.
            Set(options, "_avatarUnlocks", badges = Badges());

            var regions = (RectTransform)Child(Item(flow, "Regions"), "List").transform;
            // The regions' flow item moves 400 to the right of where Item placed it, apart from
            // the avatars' item.
            regions.parent.localPosition += new Vector3(400, 0);
            Set(options, "_regionHolder", regions);
            Set(options, "_regionScroll", ScrollView(Group<VerticalLayoutGroup>(regions.gameObject).transform, flow));
            // RegionItem is called with the same name, Region, here and for the onlineregions
            // screen, so both rows register at the same Prefab path.
            Set(options, "_baseRegion", RegionItem(holder, "Region"));
        }

        // The badges (player avatars): two, unlocked from the start, each with its blank picture.
        static ShopItemList Badges()
        {
            // Each name becomes a ShopItem that is unlocked by default and whose unlock key is the
            // name itself. Its picture path is Badges/ plus the name, where a 1 by 1 texture is
            // registered; for example, avatar_second's picture is Badges/avatar_second. ToArray
            // runs the Select at once, so both items and both textures exist before _items is set.
            var list = ScriptableObject.CreateInstance<ShopItemList>();
            Set(list, "_items", new[] { "avatar_default", "avatar_second" }.Select(name =>
            {
                var badge = ScriptableObject.CreateInstance<ShopItem>();
                badge.name = name;
                Set(badge, "_unlockKeys", new[] { name });
                Set(badge, "_itemInfo", new ShopItem.Info { name = name, imagePath = "Badges/" + name, defaultUnlock = true });
                Player.RegisterResource("Badges/" + name, new Texture2D(1, 1));
                return badge;
            }).ToArray());
            return list;
        }

        // The scene's online objects, beside the match objects: the online runner with the same game prefab, UI, pause menu
        // and settings as the GameRunner, the invites listener, the badges.
        public static void AddOnline(MenuSystem menu, GameStartScript start)
        {
            // The runner and the listener objects stay inactive while their fields are set and are
            // activated last, so their components' Awake and OnEnable run with the fields already
            // filled.
            var runnerGo = new GameObject("OnlineGameRunner");
            runnerGo.SetActive(false);
            var runner = runnerGo.AddComponent<OnlineGameRunner>();
            Set(runner, "spawnGame", Resources.Load<GameInstance>("Prefabs/game"));
            Set(runner, "setup", runnerGo.AddComponent<GameSetup>());
            // The online runner shares the GameRunner's ui and gameSettings objects rather than
            // building its own, and has rollbacks on with up to 6 frames.
            runner.ui = start.runner.ui;
            runner.SetPausePrefab(Resources.Load<GamePause>("Prefabs/PauseMenu"));
            runner.gameSettings = start.runner.gameSettings;
            runner.enableRollbacks = true;
            runner.rollbackMaxFrames = 6;
            runnerGo.SetActive(true);
            start.onlineRunner = runner;

            var invites = new GameObject("MainInvitesListener");
            invites.SetActive(false);
            Set(invites.AddComponent<MainInvitesListener>(), "_menusys", menu);
            invites.SetActive(true);
            menu.BadgeUnlocks = badges;

        }

        // A prefab asset that a screen instantiates, held outside the scene as Unity holds it.
        static T Prefab<T>(T built) where T : Component
        {
            // The path is Menus/Online/ plus the object's name; for example, an object named
            // Spectator is registered at Menus/Online/Spectator. Two objects with the same name
            // get the same path.
            Player.RegisterResource("Menus/Online/" + built.name, built);
            return built;
        }

        // A text field: the flow item focuses it; the field ends its edit into MenuTextInput.EditDone and trims its
        // value through OnValueChanged, as the prefab's events are wired.
        static MenuTextInput TextInput(MenuInputFlow flow, string name)
        {
            GameObject go = Item(flow, name);
            var input = go.AddComponent<MenuTextInput>();
            // The field's text component sits on the same object as the field. The flow item
            // updates the MenuTextInput, which holds the field as Input.
            var field = go.AddComponent<TMP_InputField>();
            field.textComponent = go.AddComponent<TextMeshProUGUI>();
            field.onValueChanged.AddListener(input.OnValueChanged);
            field.onEndEdit.AddListener(input.EditDone);
            input.Input = field;
            go.AddComponent<MenuAutoFlowItem>()._updatable = input;
            return input;
        }

        // A two-way choice driven by a value row: its focus follows the row's value.
        static MenuUpdateSwitch Switch(MenuScreen screen, MenuIntSource value)
        {
            var choice = Add<MenuUpdateSwitch>(screen, value.gameObject);
            // The switch gets an empty update list and reads its value from the row's int source,
            // on the row's own object.
            choice.update = new MenuUpdatable[0];
            Set(choice, "intSource", value);
            return choice;
        }

        // An openable lobby entry: a button that opens its content when focused.
        static T Openable<T>(GameObject parent, string name, out GameObject opened) where T : LobbyOpenableButton
        {
            GameObject go = Child(parent, name);
            ((RectTransform)go.transform).sizeDelta = new Vector2(100, 80);
            var entry = go.AddComponent<T>();
            var button = go.AddComponent<MenuButton>();
            button.button = MenuAction.ActionButton.Yes;
            // The entry is its button's only focus target. The flow item that updates the button
            // is also handed to the entry as menuAutoFlowItem.
            button.focus = new MenuFocusable[] { entry };
            var item = go.AddComponent<MenuAutoFlowItem>();
            item._updatable = button;
            Set(entry, "menuAutoFlowItem", item);
            Set(entry, "buttonImage", go.AddComponent<Image>());
            Set(entry, "highlightImage", Child(go, "Highlight").AddComponent<Image>());
            opened = Child(go, "Opened");
            Set(entry, "openedContent", opened);
            return entry;
        }

        // A scroll view beside the list it scrolls, over the focus of the screen's flow; its box holds every item, so
        // nothing scrolls.
        static MenuScrollView ScrollView(Transform scroll, MenuInputFlow flow)
        {
            // The scroll view is built as a sibling of the list it scrolls, under the list's
            // parent.
            GameObject go = Child(scroll.parent.gameObject, "ScrollView");
            var view = go.AddComponent<MenuScrollView>();
            var focus = go.AddComponent<ScrollViewFocusInputFlow>();
            focus.focusOn = flow;
            view.scrollFocus = focus;
            view.scroll = scroll;
            var topLeft = Child(go, "TopLeft").transform;
            // The corners at -10000,10000 and 10000,-10000 make a box 20000 wide and 20000 high.
            topLeft.localPosition = new Vector3(-10000, 10000);
            var bottomRight = Child(go, "BottomRight").transform;
            bottomRight.localPosition = new Vector3(10000, -10000);
            view.fitInto = new[] { topLeft, bottomRight };
            return view;
        }

        // The rule lines of a rules window (MatchRulesWindow or OnlineRulesInfo): each labelled by its text key.
        static T RulesTexts<T>(T window) where T : Component
        {
            // There are ten pairs of field and text key. Each field gets a child of that name,
            // whose text a SetMenuScreenText labels with the key; for example, stocksText is
            // labelled by rules_stocks.
            foreach (var (rule, key) in new[] { ("modeText", "rules_mode"), ("maxPlayersText", "menu_players"), ("spectatorsText", "rules_spectators"),
                ("stocksText", "rules_stocks"), ("pointsText", "rules_points"), ("ballTypeText", "rules_ball_type"), ("timeText", "rules_time"),
                ("teamsText", "rules_teams"), ("criticalKOText", "rules_critical_kos"), ("friendlyFireText", "rules_friendly_fire") })
            {
                var text = Text(window.gameObject, rule);
                var label = text.gameObject.AddComponent<SetMenuScreenText>();
                label.screenTexts = new[] { new SetMenuScreenText.ScreenTextObject { locKey = key, obj = text._tmpText } };
                Set(window, rule, text);
            }
            return window;
        }

        // A portrait that also shows sprites: an image under it.
        static SetSlotPortrait SpritePortrait(GameObject parent, string name)
        {
            // The portrait itself comes from Portrait; this method only adds an Image child under
            // it.
            var portrait = Portrait(parent, name);
            Child(portrait.gameObject, "Image").AddComponent<Image>();
            return portrait;
        }

        // The player panel: avatar, name and rating.
        static PlayerInformation PlayerInfo(GameObject parent)
        {
            // The avatar is a portrait child set on the public field. Name and rank are text
            // children set through Set, and RankingAnim is only a transform.
            GameObject go = Child(parent, "PlayerInformation");
            var info = go.AddComponent<PlayerInformation>();
            info.Avatar = Portrait(go, "Avatar");
            Set(info, "playerName", Child(go, "Name").AddComponent<TextMeshProUGUI>());
            Set(info, "playerRank", Child(go, "Rank").AddComponent<TextMeshProUGUI>());
            Set(info, "rankingAnim", Child(go, "RankingAnim").transform);
            return info;
        }

        /// <summary>
        /// This builds a region's text and its selected mark. It is used for the current region on
        /// two screens and inside each region row.
        /// </summary>
        static OnlineRegionInfo RegionInfo(GameObject parent, string name)
        {
            var info = Child(parent, name).AddComponent<OnlineRegionInfo>();
            Set(info, "_text", Text(info.gameObject, "Text"));
            // The mark of the preferred region: Apply shows it on that region's row only.
            var selected = Child(info.gameObject, "Selected");
            selected.SetActive(false);
            Set(info, "_selectedRegion", selected);
            return info;
        }

        // A region to pick: its name and a button.
        static OnlineRegionListItem RegionItem(GameObject holder, string name)
        {
            // The row is built under holder with a button of the given name and gets its own
            // region info inside it. It is registered through Prefab before it is returned.
            var pick = Press(holder, name, Vector3.zero);
            var item = pick.gameObject.AddComponent<OnlineRegionListItem>();
            Set(item, "_info", RegionInfo(item.gameObject, "Info"));
            Set(item, "_onClick", pick);
            return Prefab(item);
        }
    }
}
