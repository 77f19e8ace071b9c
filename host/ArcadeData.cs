// The arcade's data in its plainest working form, with no art: a ladder of two matches against CPUs on the host's
// fighter and stage, five difficulties, a dialogue for a match, the pre-match dialogue UI; and the scene's arcade
// objects. The builders are public so that other scenes (TestArcade) use the same data.
using System.Linq;
using Melvorio;
using Melvorio.Unlocks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static class ArcadeData
    {
        public const int Matches = 2, Difficulties = 5;
        // What clearing the arcade with the host's fighter unlocks: a render of it.
        public const string UnlockKey = "arcade_clear_" + MatchData.CharId;

        // The ladder: one match a node, each against a one-stock CPU a little stronger than the last; three stocks for
        // the player; no items.
        public static ArcadeSeries Series()
        {
            var series = ScriptableObject.CreateInstance<ArcadeSeries>();
            series.playerStocks = 3;
            series.challengeNodes = new ArcadeSeries.ChallengeNode[Matches];
            for (int i = 0; i < Matches; i++)
            {
                var challenge = new ArcadeSeries.MatchChallenge
                {
                    baseOpponentCPULevel = 3 + 2 * i, baseOpponentStocks = 1, possibleItems = new GameModeSetup.Items[0]
                };
                series.challengeNodes[i] = new ArcadeSeries.ChallengeNode { challenge0 = challenge };
            }
            return series;
        }

        // Very easy to very hard: the CPU's level moves by the offset; the medals and medal tags (blank) by difficulty
        // and continues.
        public static ArcadeDifficultySettings DifficultySettings()
        {
            var settings = ScriptableObject.CreateInstance<ArcadeDifficultySettings>();
            settings.difficulties = new ArcadeDifficultySettings.Difficulty[Difficulties];
            for (int i = 0; i < Difficulties; i++)
            {
                settings.difficulties[i] = new ArcadeDifficultySettings.Difficulty { locName = "arcade_difficulty_" + i, cpuLevelOffset = 2 * (i - 2) };
            }
            settings.LowTierMedalContinuesAmount = 3;
            settings.MediumTierMedalContinuesAmount = 1;
            settings.VeryEasyMedals = new Sprite[3];
            settings.EasyMedals = new Sprite[3];
            settings.NormalMedals = new Sprite[3];
            settings.HardMedals = new Sprite[3];
            settings.VeryHardMedals = new Sprite[3];
            settings.MedalTagSprites = new Sprite[Difficulties];
            return settings;
        }

        // The roster that the ladder draws its opponents and stages from, without repeats: the host has one fighter and
        // one stage, so the roster lists the scene's characters once for the player and once a match, its stages once
        // a match.
        public static GameMetaData Roster(GameMetaData gmd)
        {
            var roster = ScriptableObject.CreateInstance<GameMetaData>();
            roster.characterMetas = Enumerable.Repeat(gmd.characterMetas, Matches + 1).SelectMany(c => c).ToArray();
            roster.stageMetas = Enumerable.Repeat(gmd.stageMetas, Matches).SelectMany(s => s).ToArray();
            return roster;
        }

        // A dialogue for a match: the CPU greets the player and waits for a press.
        public static ArcadeDialogue Dialogue()
        {
            var dialogue = ScriptableObject.CreateInstance<ArcadeDialogue>();
            dialogue.resPortraitPaths = new[] { "", "" };
            dialogue.dialogueScript = new TextAsset(
                "SETPORTRAIT 0 0\nSETPORTRAIT 1 1\nNAMETAGRAW CPU\nTARGETAGENT 1\nTALKRAW Ready?\nWAIT_INPUT\nEND_DIALOGUE\n");
            return dialogue;
        }

        // The ladder's matches as match assets, on the scene's first fighter and stage, with the dialogue.
        public static ArcadeMatch[] MatchAssets(GameMetaData gmd)
        {
            var series = Series();
            var matches = new ArcadeMatch[Matches];
            for (int i = 0; i < Matches; i++)
            {
                var m = matches[i] = ScriptableObject.CreateInstance<ArcadeMatch>();
                m.name = "arcade_match_" + i;
                m.dialogue = Dialogue();
                m.playerChar = m.opponentChar = gmd.characterMetas[0].id;
                m.playerSkin = m.opponentSkin = gmd.characterMetas[0].skins[0].id;
                m.opponentColor = 1;
                m.playerStocks = series.playerStocks;
                m.opponentCPUlevel = series.challengeNodes[i].challenge0.baseOpponentCPULevel;
                m.opponentStocks = series.challengeNodes[i].challenge0.baseOpponentStocks;
                m.stage = gmd.stageMetas[0].id;
            }
            return matches;
        }

        // The pre-match dialogue UI: a text box with a name tag, a text and a talk blip for each side, and two portraits.
        public static ArcadeDialogueUI DialogueUI(GameObject holder)
        {
            var go = MenuScene.Child(holder, "ArcadeDialogueUI");
            var ui = go.AddComponent<ArcadeDialogueUI>();
            var hide = MenuScene.Child(go, "Hide");
            MenuScene.Set(ui, "hide", hide);
            var text = MenuScene.Child(hide, "Dialogue").AddComponent<ArcadeDialogueText>();
            MenuScene.Set(text, "dialogueBox", text.gameObject.AddComponent<Image>());
            MenuScene.Set(text, "boxTypes", new Sprite[2]);
            foreach (var side in new[] { "player", "other" })
            {
                var box = MenuScene.Child(text.gameObject, side + "Holder");
                MenuScene.Set(text, side + "Holder", box);
                MenuScene.Set(text, side + "NameTag", MenuScene.Child(box, "NameTag").AddComponent<TextMeshProUGUI>());
                MenuScene.Set(text, side + "Text", MenuScene.Child(box, "Text").AddComponent<TextMeshProUGUI>());
                MenuScene.Set(text, side == "player" ? "talkBlipPlayer" : "talkBlipOther", MenuScene.Child(box, "TalkBlip"));
            }
            MenuScene.Set(ui, "dialogue", text);
            var portraits = new ArcadeDialoguePortrait[2];
            for (int i = 0; i < portraits.Length; i++)
            {
                var p = portraits[i] = MenuScene.Child(hide, "Portrait" + i).AddComponent<ArcadeDialoguePortrait>();
                p.manip = p.transform;
                p.resTex = p.gameObject.AddComponent<ResourceTextureMB>();
                p.image = p.gameObject.AddComponent<RawImage>();
            }
            MenuScene.Set(ui, "portraits", portraits);
            return ui;
        }

        // The scene's arcade objects: the arcade mode beside the others, its matches a minute long (more stocks left
        // wins when the time is up); the match UI, which the dialogue UI adds once it is done; what the host's fighter
        // unlocks by clearing the arcade, and its line in the dialogue before a match of the ladder.
        public static void AddTo(GameStartScript start)
        {
            var arcade = start.modesetup.arcade = new GameObject("arcade").AddComponent<GameModeArcade>();
            arcade.timed = true;
            arcade.playForTimeFrames = 60 * 60;
            Resources.Load<ArcadeDialogueUI>("Prefabs/ArcadeDialogueUI").spawnUIarr = start.spawnUIarr;
            start.gmd.characterMetas[0].arcadeUnlocks = new[] { UnlockKey };
            start.gmd.characterMetas[0].locArcadeDialogues = new[] { MatchData.CharId + "_arcade_line" };
        }

        // What the arcade results list as just unlocked: the render of the host's fighter, unlocked by UnlockKey.
        public static ShopItemList Renders()
        {
            var render = ScriptableObject.CreateInstance<ShopItem>();
            render.name = "render_" + MatchData.CharId;
            MenuScene.Set(render, "_unlockKeys", new[] { UnlockKey });
            var list = ScriptableObject.CreateInstance<ShopItemList>();
            MenuScene.Set(list, "_items", new[] { render });
            return list;
        }
    }
}
