/*
 * Debug trigger: pressing both Control keys records a large batch of achievement progress through
 * the static AchievementTracking methods and then commits it.
 */
using UnityEngine;

namespace Melvorio
{
    public class TestAchievements : MonoBehaviour
    {
        public GameMetaData gmd;

        private void Update()
        {
            // The two halves cover either press order. GetKeyDown is true only on the frame a key
            // goes down, so holding both keys fires once.
            if ((UnityEngine.Input.GetKey(KeyCode.LeftControl) && UnityEngine.Input.GetKeyDown(KeyCode.RightControl)) || (UnityEngine.Input.GetKeyDown(KeyCode.LeftControl) && UnityEngine.Input.GetKey(KeyCode.RightControl)))
            {
                this.DoAchievementStuff();
            }
        }

        private void DoAchievementStuff()
        {
            // Each of the 50 iterations adds one local match and one online match.
            for (int i = 0; i < 50; i++)
            {
                AchievementTracking.AddLocalMatchPlayed();
                AchievementTracking.AddOnlineMatchPlayed();
            }
            // 3600 minutes counts as 60 hours after the division in SetAchievementStatus.
            AchievementTracking.AddMinutesPlayed(3600);
            // Indices 0 to 31 set every bit of both the arcade and battle sets. The 32-wide arcade
            // count reaches 32, and the standard-character checks pass for any
            // standardCharacterCount up to 32.
            for (int j = 0; j < 32; j++)
            {
                AchievementTracking.ClearArcade(j);
                AchievementTracking.PlayedCharacterInLocalBattle(j);
            }
            // These repeat bits the loop already set, going through the id lookup overloads
            // instead. An unknown id does nothing.
            AchievementTracking.ClearArcade("char_apple", this.gmd);
            AchievementTracking.ClearArcade("char_diver", this.gmd);
            AchievementTracking.PlayedCharacterInLocalBattle("char_apple", this.gmd);
            AchievementTracking.PlayedCharacterInLocalBattle("char_diver", this.gmd);
            // Five calls reach the fixed threshold of 5 for the higher-ranked victories status.
            AchievementTracking.DefeatedHigherRankingOpponentOnline();
            AchievementTracking.DefeatedHigherRankingOpponentOnline();
            AchievementTracking.DefeatedHigherRankingOpponentOnline();
            AchievementTracking.DefeatedHigherRankingOpponentOnline();
            AchievementTracking.DefeatedHigherRankingOpponentOnline();

            // Sets all eleven one-shot flags.
            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.arcadeHighestDifficulty);
            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.arcadeNoDeath);

            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.defeatLevel9vs1);
            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.defeatLevel9vs2);
            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.defeatLevel9vs3);

            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.onlineNoDeathVictory);

            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.sportsCrushBasket);
            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.sportsCrushDodge);
            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.sportsCrushMedicine);
            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.sportsCrushRugby);
            AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.sportsCrushSoccer);

            // Without this commit, the progress above would stay in memory only.
            AchievementTracking.CommitAchievements();
        }
    }
}
