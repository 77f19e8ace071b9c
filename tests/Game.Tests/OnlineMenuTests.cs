using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Melvorio;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    // The online screens of the host's menu scene, from the host's start, driven by key presses; the network is the
    // Photon stand-in of this process, where the local player is alone.
    public class OnlineMenuTests : IDisposable
    {
        static MenuSystem sys;
        readonly List<string> exceptions = new List<string>();
        readonly Application.LogCallback onLog;

        public OnlineMenuTests()
        {
            onLog = (text, stack, type) =>
            {
                if (type == LogType.Exception)
                {
                    exceptions.Add(text);
                }
            };
            Application.logMessageReceivedThreaded += onLog;
        }

        // Logs out, so that the next test logs in anew; no exception was logged.
        public void Dispose()
        {
            Application.logMessageReceivedThreaded -= onLog;
            LogOut();
            Assert.Empty(exceptions);
        }

        // The program ends, then its login: the game's searches and lobby closes, queued process-wide, end first.
        static void LogOut()
        {
            bool idle = false;
            OnlineMenuContent.WaitForSearch(null).Then(() => idle = true, e => idle = true);
            Until(() => idle);
            Player.Reset();
            if (PhotonNetwork.IsConnected)
            {
                PhotonNetwork.Disconnect();
                Until(() => !PhotonNetwork.IsConnected);
            }
        }

        // The host's start, at the main menu. Filesystem.Current is made once per process: a fresh start removes the
        // options and block list files first; the options and block list are read again, as a new process reads them.
        static void Start(bool fresh = true)
        {
            LogOut();
            InputFeed.Reset();
            Controllers.ClearControllers();
            KeyboardController.controlKeysChosen = 0;
            foreach (var file in fresh ? new[] { "opts.dat", "blocklist.dat" } : new string[0])
            {
                if (FileSystem.Filesystem.Current.Exists(file))
                {
                    FileSystem.Filesystem.Current.Delete(file);
                }
            }
            Host.Program.Start();
            OptionsSystem.ForceOptionsReload();
            OnlineBlockListLoader.ReloadBlockListFromFile();
            sys = MenuKeys.PassTheStart(Press, Player.Frame);
        }

        // From the main menu to the online menu, logged in.
        MenuScreen Online()
        {
            Focus(Present("mainmenu"), "onlinemenu");
            Press(KeyCode.Space);
            Until(() => OnlineMenuContent.GetData(sys.sharedState) != null);
            return Shown("onlinemenu");
        }

        // From the online menu: lobbies, create a lobby (closed or open, competitive or not), its lobby screen.
        MenuScreen CreateLobby(bool closed, bool competitive)
        {
            Focus(Online(), "Lobbies");
            Press(KeyCode.Space);
            Focus(Shown("onlinelobbies"), "CreateLobby");
            Press(KeyCode.Space);
            var popup = Present("onlinecreatelobby");
            foreach (var (row, on) in new[] { ("Privacy", closed), ("Competitive", competitive) })
            {
                Focus(popup, row);
                if (on)
                {
                    Press(KeyCode.RightArrow);
                }
            }
            Focus(popup, "Confirm");
            Press(KeyCode.Space);
            return Present("onlinelobbieslobby");
        }

        static OnlineLobby Lobby => sys.sharedState.GetData<OnlineLobbyContent.Data>(OnlineLobbyContent.DataKey).lobby;

        static void Until(Func<bool> done, int frames = 900)
        {
            for (int i = 0; i < frames && !done(); i++)
            {
                Player.Frame();
                System.Threading.Thread.Sleep(1);
            }
            Assert.True(done());
        }

        static void Press(KeyCode key) => ExtrasTests.Press(key);

        static void Type(string text)
        {
            foreach (char c in text)
            {
                Press(char.IsDigit(c) ? KeyCode.Alpha0 + (c - '0') : (KeyCode)c);
            }
        }

        static MenuScreen Present(string id, bool buttonsShown = false)
        {
            MenuScreen screen = null;
            Until(() => (screen = sys.GetPresentScreen()) != null && screen.name.StartsWith(id + "(") && screen.CurrentState == MenuScreen.State.Present
                && (!buttonsShown || screen.GetComponentInChildren<MenuInputFlow>() != null));
            return screen;
        }

        // The online menu and the lobby browser hide their buttons while they log in or search, then open again.
        static MenuScreen Shown(string id)
        {
            return Present(id, true);
        }

        static void Focus(MenuScreen screen, string item)
        {
            MenuKeys.Walk(screen, item, Press);
        }

        static string Text(MenuScreen screen, string name)
        {
            return screen.GetComponentsInChildren<TMP_Text>().First(t => t.name == name).text;
        }

        [Fact]
        public void OnlineMenuLogsInAndShowsThePlayersRating()
        {
            Start();
            var online = Online();
            var data = OnlineMenuContent.GetData(sys.sharedState);
            Assert.Equal(SlapNetwork.ConnectionStatus.Connected, data.client.ConnectionStatus);
            Assert.Equal(PhotonNetwork.LocalPlayer.UserId, data.client.User.UserId);
            long score = -1;
            data.GetRankings().Then(r => score = r.OwnScore);
            Until(() => Text(online, "Rank") == Localization.online_rating + " " + score);
            // The region of this machine's Photon stand-in, by name.
            Assert.Equal("online_region_local", online.transform.Find("RegionInfo/Text").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void ClosedLobbyIsFoundWithItsPasswordAndNotWithAnother()
        {
            Start();
            var lobbyScreen = CreateLobby(true, false);
            string pass = Lobby.LobbySettings.pass;
            Assert.Equal(Localization.online_lobby_id + ": " + pass, Text(lobbyScreen, "LobbyId"));

            // The lobby browser's search by password, over the lobby while it is open (it closes when its one member leaves).
            OnlineLobbySearcher.LobbyResult found = null;
            OnlineSearchSpecificLobbyContent.Show(sys, OnlineMenuContent.GetData(sys.sharedState).lobbySearcher).Then(r => found = r);
            var search = Present("onlinelobbiespassword");
            Frames(30);
            Type("aaaaa");
            Press(KeyCode.Return);
            Until(() => Text(search, "Subtitle") == Localization.online_lobbies_password_error);
            for (int i = 0; i < 5; i++)
            {
                Press(KeyCode.Backspace);
            }
            Frames(30);
            Type(pass);
            Press(KeyCode.Return);
            Until(() => found != null);
            Assert.Equal(Lobby.LobbyId.Id, found.Id);
            // The popup closes itself, and gives Backspace back to the menus.
            Present("onlinelobbieslobby");
        }

        [Fact]
        public void LobbyMatchSettingsAreChangedAndReadBack()
        {
            Start();
            var lobbyScreen = CreateLobby(false, false);
            Focus(lobbyScreen, "LobbyOptions");
            Press(KeyCode.Space);
            Focus(Present("onlinelobbiesmatchsettings"), "MaxPlayers");
            Press(KeyCode.RightArrow);
            Press(KeyCode.X);
            Present("onlinelobbieslobby");
            Assert.Equal(3, Lobby.Rules.players);
            Until(() => Text(lobbyScreen, "maxPlayersText") == "menu_players: 3");
            Assert.Equal(("rules_mode_format mode_stock", "rules_stocks: 3"), (Text(lobbyScreen, "modeText"), Text(lobbyScreen, "stocksText")));

            // The rules as others read them: from the lobby's data in a search.
            OnlineLobbySearcher.LobbyResult[] found = null;
            OnlineMenuContent.GetData(sys.sharedState).lobbySearcher.SearchLobbies(OnlineLobbySearcher.SearchModeAll).Then(r => found = r);
            Until(() => found != null);
            var rules = new OnlineLobby.MatchRules();
            rules.Read(FastInStream.FromBase64(found.Single().GetData(OnlineLobby.Keys.LobbyRules)));
            Assert.Equal(3, rules.players);

            // The lobby browser, opened as the online menu opens it, lists it: the lobby's default name and its player count
            // (one of the default lobby's 12).
            OnlineLobbiesContent.ShowLobbies(sys, OnlineMenuContent.GetData(sys.sharedState).lobbySearcher);
            var browser = Shown("onlinelobbies");
            Until(() => browser.GetComponentsInChildren<OnlineLobbyListItem>().Length == 1);
            Assert.Equal(("online_lobbies_player_name_lobby " + found.Single().Title, "online_lobbies_players_format 1 12"),
                (Text(browser, "Title"), Text(browser, "Players")));

            // Another process's lobby, known to the browser from the lobby listing alone, shows its players: its owner,
            // then two once another player joins it.
            var listed = new ExitGames.Client.Photon.Hashtable();
            foreach (System.Collections.DictionaryEntry entry in PhotonNetwork.CurrentRoom.CustomProperties)
            {
                if (!((string)entry.Key).StartsWith("/u/"))
                {
                    listed[entry.Key] = entry.Value;
                }
            }
            var owner = new OnlinePlayTests.Rival("rival-lobby", listed);
            OnlinePlayTests.Rival guest = null;
            try
            {
                Until(() => RowsPlayers(browser) == "1 12, 1 12");
                guest = new OnlinePlayTests.Rival("rival-lobby");
                Until(() => RowsPlayers(browser) == "1 12, 2 12");
            }
            finally
            {
                owner.link.Close();
                guest?.link.Close();
            }
        }

        // The player counts of the browser's rows, sorted.
        static string RowsPlayers(MenuScreen browser)
        {
            return string.Join(", ", browser.GetComponentsInChildren<OnlineLobbyListItem>()
                .Select(row => row.GetComponentsInChildren<TMP_Text>().First(t => t.name == "Players").text.Replace("online_lobbies_players_format ", ""))
                .OrderBy(t => t));
        }

        // Quick play starts a lobby and a match in it; the player picks a character and a stage, then waits for the
        // others at the match wait, where Cancel goes back to the online menu.
        [Fact]
        public void QuickPlayWaitsForTheMatchAndIsCancelledBackToTheOnlineMenu()
        {
            Start();
            OnOwnRoomServer(QuickPlayWaitsAndPlaysWithAnotherProcess);
        }

        void QuickPlayWaitsAndPlaysWithAnotherProcess()
        {
            Focus(Online(), "QuickPlay");
            Press(KeyCode.Space);
            Present("charselect");
            PickFighterAndStage();
            var wait = Present("onlinematchwait");
            var match = Lobby.LocalUser.Match;
            Assert.Equal(1, match.NumUsers);
            Frames(60);
            Assert.Same(wait, sys.GetPresentScreen());
            Assert.Null(match.RealMatch);
            Press(KeyCode.Space);
            var online = Shown("onlinemenu");
            Assert.True(match.IsClosed);

            // Searched again, now with another process's player, whose quick play starts once this one's lobby is up
            // and joins it: the match is played to both results screens.
            Focus(online, "QuickPlay");
            Press(KeyCode.Space);
            Present("charselect");
            var other = OtherPlayer(true);
            PickFighterAndStage();
            PlayToResults(other);
        }

        // A room server of the test's own, on a free port of this machine, and the application version of a host started
        // without settings, so that another process's player (OtherPlayer) meets this one there, and no other run does;
        // the test's part runs there, and the server and version are set back after it.
        static void OnOwnRoomServer(Action part)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Assert.NotNull(RoomServer.Start(new IPEndPoint(IPAddress.Loopback, port)));
            var settings = PhotonNetwork.PhotonServerSettings.AppSettings;
            (string version, int shared) = (settings.AppVersion, settings.Port);
            (settings.AppVersion, settings.Port) = ("", port);
            try
            {
                part();
            }
            finally
            {
                (settings.AppVersion, settings.Port) = (version, shared);
            }
        }

        // Up held until the cursor is on the fighter's tile, Yes on it, Start; Yes on the stage select's first tile.
        static void PickFighterAndStage()
        {
            InputFeed.SetKey(KeyCode.UpArrow, true);
            Until(() => UnityEngine.Object.FindObjectsOfType<CursorMovement>().Any(c => c.cursorActive && c.transform.localPosition.y >= 150f));
            InputFeed.SetKey(KeyCode.UpArrow, false);
            Press(KeyCode.Space);
            Press(KeyCode.Return);
            Present("stageselect");
            Press(KeyCode.Space);
        }

        // Another process's player: the host, on its own data folder, this process's room server and its key script,
        // which after the start goes to the online menu (Down, Yes), to quick play (Down) or competitive, searches
        // (Yes), picks the fighter and the stage as PickFighterAndStage does, then holds Left, so that its fighter walks
        // off the stage until its stocks are gone; it quits after 2100 frames. Its error output is kept.
        static (Process process, StringBuilder errors) OtherPlayer(bool quickPlay)
        {
            string dir = Path.Combine(Path.GetTempPath(), "online-other-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string keys = Path.Combine(dir, "keys");
            var presses = new List<string> { "80 DownArrow", "90 Space", quickPlay ? "150 DownArrow" : null, "160 Space", "310 Space", "325 Return", "345 Space" };
            var script = MenuKeys.StartScript.Concat(presses.Where(p => p != null).SelectMany(p =>
            {
                var f = p.Split(' ');
                return new[] { p + " down", (int.Parse(f[0]) + 1) + " " + f[1] + " up" };
            }));
            File.WriteAllLines(keys, script.Concat(new[] { "280 UpArrow down", "297 UpArrow up", "450 LeftArrow down" }));
            var settings = PhotonNetwork.PhotonServerSettings.AppSettings;
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--frames", "2100", "--data", Path.Combine(dir, "data"),
                "--keys", keys, "photon-server", settings.Server + ":" + settings.Port })
            {
                info.ArgumentList.Add(arg);
            }
            var errors = new StringBuilder();
            var process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { };
            process.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return (process, errors);
        }

        // The match runs on the OnlineGameRunner up to the results screen, whose placing panels show the winner first
        // and the other second; the other process ends by itself, having thrown nothing.
        void PlayToResults((Process process, StringBuilder errors) other)
        {
            using (other.process)
            {
                OnlinePlayTests.PumpUntil(() => sys.sharedState.runner is OnlineGameRunner runner && runner.SpawnedGame != null, 60);
                MenuScreen results = null;
                OnlinePlayTests.PumpUntil(() => (results = sys.GetPresentScreen()) != null && results.name.StartsWith("resultscreen(")
                    && results.CurrentState == MenuScreen.State.Present, 60);
                Frames(30);
                Assert.Equal(new[] { "1", "2" }, results.GetComponentsInChildren<TMP_Text>().Where(t => t.name == "placementText" && t.gameObject.activeInHierarchy).Select(t => t.text));
                Assert.True(other.process.WaitForExit(60000));
                other.process.WaitForExit();
                Assert.DoesNotContain("Exception", other.errors.ToString());
            }
        }

        [Fact]
        public void CompetitiveSearchWaitsAndIsCancelledBackToTheOnlineMenu()
        {
            Start();
            OnOwnRoomServer(CompetitiveWaitsAndPlaysWithAnotherProcess);
        }

        void CompetitiveWaitsAndPlaysWithAnotherProcess()
        {
            Focus(Online(), "Competitive");
            Press(KeyCode.Space);
            var wait = Present("onlinewait");
            Assert.Equal(Localization.online_searching, Text(wait, "Title"));
            Frames(60);
            Assert.Same(wait, sys.GetPresentScreen());
            Press(KeyCode.Space);
            var online = Shown("onlinemenu");
            Until(() => PhotonNetwork.CurrentRoom == null);

            // Searched again, now with another process's player searching after this one's lobby is up: the two are
            // paired, the stage select offers the legal stage, whose Yes starts the match; the winner's score rises.
            long before = 0;
            OnlineMenuContent.GetData(sys.sharedState).GetRankings().Then(r => before = r.OwnScore);
            Until(() => before > 0);
            Focus(online, "Competitive");
            Press(KeyCode.Space);
            Present("onlinewait");
            var other = OtherPlayer(false);
            OnlinePlayTests.PumpUntil(() => sys.GetPresentScreen() is { } screen && screen.name.StartsWith("charselect(") && screen.CurrentState == MenuScreen.State.Present, 60);
            Assert.True(Lobby.IsCompetitive);
            PickFighterAndStage();
            PlayToResults(other);
            long after = 0;
            OnlineMenuContent.GetData(sys.sharedState).GetRankings().Then(r => after = r.OwnScore);
            Until(() => after > before);
        }

        // On the regions screen Down goes from "any" to the service's region, and Yes saves it: the online menu connects
        // again, there. The online options' avatar and regions are reached by keys too, and log nothing while focused.
        [Fact]
        public void ARegionPickedByKeysIsSavedAndTheOnlineMenuReconnectsThere()
        {
            Start();
            Focus(Online(), "Region");
            Press(KeyCode.Space);
            var regions = Present("onlineregions");
            var rows = regions.GetComponentsInChildren<OnlineRegionListItem>().OrderBy(r => r.transform.GetSiblingIndex()).ToArray();
            // Only the preferred region, "any" at first, is marked.
            Assert.Equal(new[] { true, false }, rows.Select(r => r.transform.Find("Info/Selected").gameObject.activeSelf));
            MenuKeys.Walk(regions, rows[0].gameObject, Press);
            Press(KeyCode.DownArrow);
            Assert.Same(rows[1].gameObject, MenuKeys.Focused(regions).gameObject);
            Press(KeyCode.Space);
            Until(() => OnlineMenuContent.GetData(sys.sharedState) is { } data && data.client.CurrentRegion(out var region) && region.token == "local");
            OptionsSystem.ForceOptionsReload();
            Assert.Equal("local", OptionsSystem.Instance.Online.PreferredRegion.token);

            Focus(Shown("onlinemenu"), "LargeProfile");
            Press(KeyCode.Space);
            var options = Present("onlineoptions");
            MenuKeys.Walk(options, options.GetComponentInChildren<AvatarData>().menuButton.gameObject, Press);
            Frames(10);
            MenuKeys.Walk(options, options.GetComponentsInChildren<OnlineRegionListItem>().Last().gameObject, Press);
            Frames(10);

            // The second avatar picked is the player's, shown on the online menu and on the options when they open again.
            MenuKeys.Walk(options, options.GetComponentsInChildren<AvatarData>().Single(a => a.badgeName == "avatar_second").menuButton.gameObject, Press);
            Press(KeyCode.Space);
            Press(KeyCode.Backspace);
            var online = Shown("onlinemenu");
            Focus(online, "LargeProfile");
            Assert.Equal("Badges/avatar_second", online.GetComponentInChildren<PlayerInformation>().Avatar.resTex.ResourcePath);
            Press(KeyCode.Space);
            Assert.Equal("Badges/avatar_second", Present("onlineoptions").GetComponentInChildren<PlayerInformation>().Avatar.resTex.ResourcePath);
            OptionsSystem.ForceOptionsReload();
            Assert.Equal(1, OptionsSystem.Instance.Profile.SpriteId);
        }

        [Fact]
        public void CompetitiveLobbyShowsTheLocalRanking()
        {
            Start();
            var lobbyScreen = CreateLobby(false, true);
            Assert.True(Lobby.IsCompetitive);
            Assert.Equal("1", Text(lobbyScreen, "Rank"));
            Assert.Equal(Lobby.RankingInfo.OwnScore.ToString(), Text(lobbyScreen, "Score"));
        }

        // The popup that blocks a user, opened as the game opens it (OnlineManagePlayer.Show), for the lobby's one member:
        // the list is saved, read again by the next start, and the online options clear it.
        [Fact]
        public void BlockedUserIsKeptAcrossARestartUntilTheOptionsClearIt()
        {
            Start();
            CreateLobby(false, false);
            var user = Lobby.LocalUser;
            Until(() => user.UserHash != null);
            OnlineManagePlayer.Show(sys, user, OnlineMenuContent.GetData(sys.sharedState).localBlocklist);
            Focus(Present("onlinemanageplayer"), "Block");
            Press(KeyCode.Space);
            Assert.True(OnlineBlockListLoader.LocalBlockList.IsBlocked(user));

            Start(false);
            Assert.True(OnlineBlockListLoader.LocalBlockList.IsBlocked(user));
            Focus(Online(), "LargeProfile");
            Press(KeyCode.Space);
            Focus(Present("onlineoptions"), "ClearBlockList");
            Press(KeyCode.Space);
            Assert.False(OnlineBlockListLoader.LocalBlockList.IsBlocked(user));
            Start(false);
            Assert.False(OnlineBlockListLoader.LocalBlockList.IsBlocked(user));
        }

        // Another process's player comes into the lobby and opens a match there: its row is listed with Join, which the
        // arrow keys reach; Yes joins the match, and both go on to pick their fighters.
        [Fact]
        public void AnotherPlayersMatchIsJoinedFromTheLobbyByKeys()
        {
            Start();
            var lobbyScreen = CreateLobby(false, false);
            var rival = new OnlinePlayTests.Rival();
            var request = new FastOutStream(32);
            new OnlineLobby.Match.RequestData { requestMode = OnlineLobby.Match.RequestMode.Requesting }.Write(request);
            rival.Post(OnlineLobby.Keys.UserMatchRequest, 1, request.ToBase64String());
            try
            {
                Until(() => Text(lobbyScreen, "MatchesCounter") == "1/4");
                for (int i = 0; i < 5 && MenuKeys.Focused(lobbyScreen).name != "Join"; i++)
                {
                    Press(KeyCode.DownArrow);
                }
                Assert.Equal("Join", MenuKeys.Focused(lobbyScreen).name);
                Press(KeyCode.Space);
                Present("charselect");
                Assert.Equal(2, Lobby.LocalUser.Match.NumUsers);
            }
            finally
            {
                rival.link.Close();
            }
        }

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Player.Frame();
            }
        }
    }
}
