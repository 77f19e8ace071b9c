/*
 * Keeps lifetime achievement progress in a lazily loaded ScriptableObject singleton, saves it to
 * achieve.dat, and turns it into per-achievement true/false statuses for a platform backend. The
 * static recording methods only change counters and bit flags in the in-memory TrackingData.
 * CommitAchievements does the evaluation: it rebuilds achievementStatus, pushes it through the
 * active platform and writes the file. The first access to Instance loads the asset, starts the
 * platform and reads the file, so the first recorded change already adds onto saved values.
 */
using System;
using System.Collections.Generic;
using FileSystem;
using UnityEngine;

namespace Melvorio
{
    public class AchievementTracking : ScriptableObject
    {
        /// <summary>
        /// This is the only backend EnsurePlatform selects, so it must be assigned on the asset or
        /// the first platform call throws.
        /// </summary>
        [SerializeField]
        private AchievementDataSteam achSteam;
        /// <summary>
        /// SetAchievementStatus marks this id true once any status in the dictionary is true,
        /// including its own earlier value.
        /// </summary>
        [SerializeField]
        private string getAchievementAchievementId;
        /// <summary>
        /// This status becomes true at five or more recorded wins over higher-ranked online
        /// opponents. The threshold is fixed in code, not serialized.
        /// </summary>
        [SerializeField]
        private string onlineHigherRanked5VictoriesAchievementId;
        /// <summary>
        /// The standard-character checks cover character indices 0 to count-1, so the default of 20
        /// checks bits 0 to 19. Only 32 bits exist, so a value above 32 can never be met.
        /// </summary>
        [SerializeField]
        private int standardCharacterCount = 20;

        [SerializeField]
        private string standardCharacterArcadeAchievementId;

        [SerializeField]
        private string standardCharacterBattleAchievementId;

        /// <summary>
        /// Maps each OneShotAchievements flag to the platform id that reflects it.
        /// </summary>
        [SerializeField]
        private AchievementTracking.OneShotAchievementId[] oneShotAchievementIds;

        /// <summary>
        /// These thresholds are in whole hours and are compared against minutesPlayed / 60, so 119
        /// minutes still counts as 1 hour.
        /// </summary>
        [SerializeField]
        private AchievementTracking.CountAchievement[] playtimeHoursAchievements;

        [SerializeField]
        private AchievementTracking.CountAchievement[] localMatchesAchievements;

        [SerializeField]
        private AchievementTracking.CountAchievement[] onlineMatchesAchievements;

        /// <summary>
        /// These thresholds are compared against completions over all 32 character bits, not just
        /// the standard range.
        /// </summary>
        [SerializeField]
        private AchievementTracking.CountAchievement[] arcadeCompletionAchievements;

        /// <summary>
        /// Set once EnsurePlatform has chosen activePlatform. Nothing here resets it, so the choice
        /// holds while the asset stays loaded.
        /// </summary>
        private bool selectedPlatform;

        private IAchievementPlatform activePlatform;

        /// <summary>
        /// Maps platform id to earned flag. SetAchievementStatus rebuilds it, and clearing or
        /// reloading empties it so ids from the old state don't carry over.
        /// </summary>
        private Dictionary<string, bool> achievementStatus = new Dictionary<string, bool>();

        /// <summary>
        /// The static recording methods change this object directly. Clearing and reloading replace
        /// it with a fresh one.
        /// </summary>
        private AchievementTracking.TrackingData data = new AchievementTracking.TrackingData();

        private const string FilePath = "achieve.dat";

        /// <summary>
        /// Cache filled by Instance. Being static, it outlives scene changes.
        /// </summary>
        private static AchievementTracking _inst;

        /// <summary>
        /// Binds activePlatform on first use. Every platform call goes through this first, so the
        /// backend is set whichever entry point runs first.
        /// </summary>
        private void EnsurePlatform()
        {
            if (this.selectedPlatform)
            {
                return;
            }
            this.selectedPlatform = true;
            this.activePlatform = this.achSteam;
        }

        private void StartAchievements()
        {
            this.EnsurePlatform();
            this.activePlatform.StartupAchievements();
        }

        /// <summary>
        /// Order matters here. The platform is cleared first, then the in-memory data and statuses
        /// are reset. StoreTracking then overwrites achieve.dat with zeroed data, so the wipe
        /// survives a restart.
        /// </summary>
        private void ClearAchievements()
        {
            this.EnsurePlatform();
            this.activePlatform.ClearAchievements();
            this.data = new AchievementTracking.TrackingData();
            this.achievementStatus.Clear();
            this.StoreTracking();
        }

        /// <summary>
        /// Drops in-memory progress and re-reads achieve.dat. If the file is missing, the zeroed
        /// data is written back. If reading fails partway, fields read before the exception keep
        /// their values, the rest stay zero, and that state is written back.
        /// </summary>
        public static void ReloadAchievementProgressFromFile()
        {
            AchievementTracking instance = AchievementTracking.Instance;
            instance.data = new AchievementTracking.TrackingData();
            instance.achievementStatus.Clear();
            instance.LoadTracking();
            instance.SetAchievementStatus();
            instance.UpdateAchievements();
            instance.StoreTracking();
        }

        private void UpdateAchievements()
        {
            this.EnsurePlatform();
            this.activePlatform.UpdateAchievements(this.achievementStatus);
        }

        /// <summary>
        /// Loads into the existing data object without resetting it first. The reload path
        /// therefore creates a fresh TrackingData beforehand to get a clean load. Exceptions from
        /// reading or parsing are logged and swallowed.
        /// </summary>
        private void LoadTracking()
        {
            IFilesystem current = Filesystem.Current;
            if (current.Exists(AchievementTracking.FilePath))
            {
                try
                {
                    byte[] fileBytes = current.ReadFileBytes(AchievementTracking.FilePath);
                    this.data.FromSave(fileBytes);
                    return;
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    return;
                }
            }
            // A missing file is only a warning, and the current data is kept as it is.
            Debug.LogWarning("achieve.dat did not exist");
        }

        private void StoreTracking()
        {
            IFilesystem current = Filesystem.Current;
            // Serialization runs outside the try, so only write failures are caught and logged.
            // The in-memory data is kept either way.
            byte[] bytes = this.data.ToSave();
            try
            {
                current.WriteFileBytes(AchievementTracking.FilePath, bytes);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Recomputes every configured status from data with &gt;= comparisons and overwrites
        /// entries by id. If two configured entries share an id, the later assignment in this
        /// method wins.
        /// </summary>
        private void SetAchievementStatus()
        {
            this.achievementStatus[this.onlineHigherRanked5VictoriesAchievementId] = (this.data.onlineHigherRankedOpponentVictories >= 5);
            for (int i = 0; i < this.oneShotAchievementIds.Length; i++)
            {
                AchievementTracking.OneShotAchievementId oneShotAchievementId = this.oneShotAchievementIds[i];
                this.achievementStatus[oneShotAchievementId.id] = this.data.GetOneShot(oneShotAchievementId.achieve);
            }
            // Integer division floors the hours: 150 minutes gives 2, so a 3-hour threshold is
            // still false.
            int num = this.data.minutesPlayed / 60;
            for (int j = 0; j < this.playtimeHoursAchievements.Length; j++)
            {
                AchievementTracking.CountAchievement countAchievement = this.playtimeHoursAchievements[j];
                this.achievementStatus[countAchievement.id] = (num >= countAchievement.count);
            }
            for (int k = 0; k < this.localMatchesAchievements.Length; k++)
            {
                AchievementTracking.CountAchievement countAchievement2 = this.localMatchesAchievements[k];
                this.achievementStatus[countAchievement2.id] = (this.data.localMatchesPlayed >= countAchievement2.count);
            }
            for (int l = 0; l < this.onlineMatchesAchievements.Length; l++)
            {
                AchievementTracking.CountAchievement countAchievement3 = this.onlineMatchesAchievements[l];
                this.achievementStatus[countAchievement3.id] = (this.data.onlineMatchesPlayed >= countAchievement3.count);
            }
            // Counts completions over bits 0 to 31, the full width of the uint. SetUintBit never
            // stores indices outside that range.
            int num2 = this.data.ArcadeCharactersCompletedCount(32);
            for (int m = 0; m < this.arcadeCompletionAchievements.Length; m++)
            {
                AchievementTracking.CountAchievement countAchievement4 = this.arcadeCompletionAchievements[m];
                this.achievementStatus[countAchievement4.id] = (num2 >= countAchievement4.count);
            }
            // With standardCharacterCount at 20, completing characters 0 to 18 gives 19, which
            // stays false. Only all of 0 to 19 reaches 20. Completions at higher indices are
            // ignored here.
            this.achievementStatus[this.standardCharacterArcadeAchievementId] = (this.data.ArcadeCharactersCompletedCount(this.standardCharacterCount) >= this.standardCharacterCount);
            this.achievementStatus[this.standardCharacterBattleAchievementId] = (this.data.BattleCharactersPlayedCount(this.standardCharacterCount) >= this.standardCharacterCount);
            // This is evaluated last so it sees every status computed above.
            this.achievementStatus[this.getAchievementAchievementId] = this.achievementStatus.ContainsValue(true);
        }

        /// <summary>
        /// On first access this loads the asset named Achievements from a Resources folder, starts
        /// the platform and loads saved progress. If Resources.Load finds nothing, _inst stays null
        /// and the StartAchievements call throws.
        /// </summary>
        private static AchievementTracking Instance
        {
            get
            {
                if (AchievementTracking._inst == null)
                {
                    AchievementTracking._inst = Resources.Load<AchievementTracking>("Achievements");
                    AchievementTracking._inst.StartAchievements();
                    AchievementTracking._inst.LoadTracking();
                }
                return AchievementTracking._inst;
            }
        }

        public static void ClearAllAchievementsProgress()
        {
            AchievementTracking.Instance.ClearAchievements();
        }

        /// <summary>
        /// This is the only public path that evaluates and saves. Statuses are recomputed, pushed
        /// to the platform, and then the file is written, so recorded progress stays in memory
        /// until this runs.
        /// </summary>
        public static void CommitAchievements()
        {
            AchievementTracking instance = AchievementTracking.Instance;
            instance.SetAchievementStatus();
            instance.UpdateAchievements();
            instance.StoreTracking();
        }

        public static void AddLocalMatchPlayed()
        {
            AchievementTracking.Instance.data.localMatchesPlayed++;
        }

        public static void AddOnlineMatchPlayed()
        {
            AchievementTracking.Instance.data.onlineMatchesPlayed++;
        }

        /// <summary>
        /// The minutes value is added as given; PlaytimeCounter passes 1 for each elapsed minute.
        /// </summary>
        public static void AddMinutesPlayed(int minutes)
        {
            AchievementTracking.Instance.data.minutesPlayed += minutes;
        }

        /// <summary>
        /// When the id lookup gives null, the call does nothing.
        /// </summary>
        public static void ClearArcade(string characterId, GameMetaData gmd)
        {
            CharacterMetaData characterById = gmd.GetCharacterById(characterId);
            if (characterById != null)
            {
                AchievementTracking.ClearArcade(characterById.achievementIndex);
            }
        }

        /// <summary>
        /// Sets one bit of arcadeCharactersCompleted. An index outside 0 to 31 is ignored by
        /// SetUintBit, and a repeat just sets the same bit again.
        /// </summary>
        public static void ClearArcade(int characterAchievementIndex)
        {
            AchievementTracking.Instance.data.ArcadeCharacterCompleted(characterAchievementIndex);
        }

        public static void PlayedCharacterInLocalBattle(string characterId, GameMetaData gmd)
        {
            CharacterMetaData characterById = gmd.GetCharacterById(characterId);
            if (characterById != null)
            {
                AchievementTracking.PlayedCharacterInLocalBattle(characterById.achievementIndex);
            }
        }

        /// <summary>
        /// Follows the same bit rules as ClearArcade, on battleCharactersPlayed.
        /// </summary>
        public static void PlayedCharacterInLocalBattle(int characterAchievementIndex)
        {
            AchievementTracking.Instance.data.BattleCharacterPlayed(characterAchievementIndex);
        }

        /// <summary>
        /// Sets the bit numbered by the enum value; the eleven members use bits 0 to 10.
        /// </summary>
        public static void DidOneShotAchievement(AchievementTracking.OneShotAchievements o)
        {
            AchievementTracking.Instance.data.SetOneShot(o, true);
        }

        public static void DefeatedHigherRankingOpponentOnline()
        {
            AchievementTracking.Instance.data.onlineHigherRankedOpponentVictories++;
        }

        /// <summary>
        /// No-op implementation of the platform interface; every call returns without effect.
        /// </summary>
        public class AchievementsDummy : IAchievementPlatform
        {
            public void StartupAchievements()
            {
            }

            public void ClearAchievements()
            {
            }

            public void UpdateAchievements(Dictionary<string, bool> achieved)
            {
            }
        }

        /// <summary>
        /// Saved progress: plain int counters plus three uint bit sets, each holding per-index
        /// flags for indices 0 to 31.
        /// </summary>
        public class TrackingData
        {
            public uint oneShotAchievements;

            public int localMatchesPlayed;

            public int onlineMatchesPlayed;

            public int onlineHigherRankedOpponentVictories;

            public uint arcadeCharactersCompleted;

            public int minutesPlayed;

            public uint battleCharactersPlayed;

            /// <summary>
            /// Returns u with bit b set or cleared. A b outside 0 to 31 returns u unchanged,
            /// because C# masks uint shift counts to five bits and 1U &lt;&lt; 32 would land on bit
            /// 0. Example: u=0101, b=1, s=true gives 0111; s=false with b=0 gives 0100.
            /// </summary>
            private uint SetUintBit(uint u, int b, bool s)
            {
                if (b < 0 || b > 31)
                {
                    return u;
                }
                if (s)
                {
                    return u | 1U << b;
                }
                // The mask is all ones XOR the chosen bit, which keeps every bit except b.
                return u & (4294967295U ^ 1U << b);
            }

            /// <summary>
            /// An out-of-range b reads as false instead of wrapping to a low bit.
            /// </summary>
            private bool GetUintBit(uint u, int b)
            {
                return b >= 0 && b <= 31 && (u & 1U << b) != 0U;
            }

            public void SetOneShot(AchievementTracking.OneShotAchievements o, bool set)
            {
                this.oneShotAchievements = this.SetUintBit(this.oneShotAchievements, (int)o, set);
            }

            public bool GetOneShot(AchievementTracking.OneShotAchievements o)
            {
                return this.GetUintBit(this.oneShotAchievements, (int)o);
            }

            public void ArcadeCharacterCompleted(int characterIndex)
            {
                this.arcadeCharactersCompleted = this.SetUintBit(this.arcadeCharactersCompleted, characterIndex, true);
            }

            public bool IsArcadeCharacterCompleted(int characterIndex)
            {
                return this.GetUintBit(this.arcadeCharactersCompleted, characterIndex);
            }

            /// <summary>
            /// Counts set bits among indices 0 to range-1. A range of 0 or less gives 0, and
            /// indices past 31 add nothing.
            /// </summary>
            public int ArcadeCharactersCompletedCount(int range)
            {
                int num = 0;
                for (int i = 0; i < range; i++)
                {
                    if (this.IsArcadeCharacterCompleted(i))
                    {
                        num++;
                    }
                }
                return num;
            }

            public void BattleCharacterPlayed(int characterIndex)
            {
                this.battleCharactersPlayed = this.SetUintBit(this.battleCharactersPlayed, characterIndex, true);
            }

            public bool HasCharacterBeenUsedInBattle(int characterIndex)
            {
                return this.GetUintBit(this.battleCharactersPlayed, characterIndex);
            }

            public int BattleCharactersPlayedCount(int range)
            {
                int num = 0;
                for (int i = 0; i < range; i++)
                {
                    if (this.HasCharacterBeenUsedInBattle(i))
                    {
                        num++;
                    }
                }
                return num;
            }

            /// <summary>
            /// Uses a fixed layout: a leading 0, then the seven fields in declaration order.
            /// FromSave must read the same order and types.
            /// </summary>
            public byte[] ToSave()
            {
                FastOutStream fastOutStream = new FastOutStream(32);
                fastOutStream.Write(0);
                fastOutStream.Write(this.oneShotAchievements);
                fastOutStream.Write(this.localMatchesPlayed);
                fastOutStream.Write(this.onlineMatchesPlayed);
                fastOutStream.Write(this.onlineHigherRankedOpponentVictories);
                fastOutStream.Write(this.arcadeCharactersCompleted);
                fastOutStream.Write(this.minutesPlayed);
                fastOutStream.Write(this.battleCharactersPlayed);
                return fastOutStream.ToArray();
            }

            public void FromSave(byte[] file)
            {
                FastInStream fastInStream = new FastInStream(file, 0, file.Length);
                // Reads and discards the leading 0 written by ToSave.
                fastInStream.ReadInt32();
                // Each read mirrors ToSave's order, so changing one side without the other
                // misaligns every following field.
                this.oneShotAchievements = fastInStream.ReadUInt32();
                this.localMatchesPlayed = fastInStream.ReadInt32();
                this.onlineMatchesPlayed = fastInStream.ReadInt32();
                this.onlineHigherRankedOpponentVictories = fastInStream.ReadInt32();
                this.arcadeCharactersCompleted = fastInStream.ReadUInt32();
                this.minutesPlayed = fastInStream.ReadInt32();
                this.battleCharactersPlayed = fastInStream.ReadUInt32();
            }
        }

        /// <summary>
        /// Pairs a platform id with the count the matching counter must reach or exceed.
        /// </summary>
        [Serializable]
        public struct CountAchievement
        {
            public string id;

            public int count;
        }

        [Serializable]
        public struct OneShotAchievementId
        {
            public AchievementTracking.OneShotAchievements achieve;

            public string id;
        }

        /// <summary>
        /// The underlying values are bit positions in oneShotAchievements. Reordering or inserting
        /// members would change which saved bits each one reads.
        /// </summary>
        public enum OneShotAchievements
        {
            arcadeNoDeath,
            arcadeHighestDifficulty,
            defeatLevel9vs1,
            defeatLevel9vs2,
            defeatLevel9vs3,
            sportsCrushSoccer,
            sportsCrushBasket,
            sportsCrushRugby,
            sportsCrushMedicine,
            sportsCrushDodge,
            onlineNoDeathVictory
        }
    }
}
