/*
 * Configures the active game mode. SetupRunner copies the item settings and shared options into
 * the GameRunner, then copies the mode-specific fields into the matching mode component and hands
 * it to the runner. ModeConfig and ItemConfig also serialize either to a fixed-size array at an
 * offset or through FastOutStream and FastInStream. Each writer must be paired with the reader of
 * the same form, because the stream form of ModeConfig leaves out the sports fields outside Sports
 * mode. ItemConfig packs item on/off flags into eight bytes and draws an editor panel for them.
 */
using UnityEngine;
using System;

namespace Melvorio
{
    public class GameModeSetup : MonoBehaviour
    {
        public ModeConfig modeCfg;
        public ItemConfig itemCfg;
        public GameMode endless;
        public GameModeTimed timed;
        public GameModeStocks stocks;
        public GameModeSports sports;
        public GameModeStageViewer stageviewer;
        public GameModeModelViewer modelviewer;
        public GameModeArcade arcade;

        /// <summary>
        /// Item settings and criticalKOs are applied for every mode, but teams and friendly fire
        /// reach only the four play modes. The viewer and arcade modes are set with no config
        /// copied, and Mode.NUM or an unknown value leaves the runner's mode unchanged.
        /// </summary>
        public void SetupRunner(GameRunner runner)
        {
            runner.itemSettings = itemCfg;

            

            runner.criticalKOs = modeCfg.criticalKOs;

            switch (modeCfg.mode)
            {
                case Mode.Endless:
                    endless.teams = modeCfg.teams;
                    endless.friendlyFire = modeCfg.friendlyFire;
                    runner.SetMode(endless);
                    break;
                case Mode.Timed:
                    timed.teams = modeCfg.teams;
                    timed.friendlyFire = modeCfg.friendlyFire;
                    timed.playForTimeFrames = modeCfg.timeFrames;
                    runner.SetMode(timed);
                    break;
                case Mode.Stock:
                    stocks.teams = modeCfg.teams;
                    stocks.friendlyFire = modeCfg.friendlyFire;
                    stocks.stocks = modeCfg.stockLimit;
                    stocks.playForTimeFrames = modeCfg.timeFrames;
                    stocks.timed = modeCfg.timedStock;
                    runner.SetMode(stocks);
                    break;
                case Mode.Sports:
                    sports.teams = modeCfg.teams;
                    sports.friendlyFire = modeCfg.friendlyFire;
                    sports.ball = modeCfg.sportsBallType;
                    sports.endGame = modeCfg.sportsEndCondition;
                    sports.playForTimeFrames = modeCfg.timeFrames;
                    sports.scoreLimit = modeCfg.sportsScoreLimit;
                    runner.SetMode(sports);
                    break;
                case Mode.StageViewer:
                    runner.SetMode(stageviewer);
                    break;
                case Mode.ModelViewer:
                    runner.SetMode(modelviewer);
                    break;
                case Mode.Arcade:
                    runner.SetMode(arcade);
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Only Stock, Timed and Sports have localized names; every other mode returns an empty
        /// string.
        /// </summary>
        public static string GetModeLocalizedName(Mode mode)
        {
            string name = "";
            switch (mode)
            {
                case Mode.Stock: name = string.Format(Localization.GetText("mode_stock")); break;
                case Mode.Timed: name = string.Format(Localization.GetText("mode_timed")); break;
                case Mode.Sports: name = string.Format(Localization.GetText("mode_sports")); break;
            }
            return name;
        }

        [System.Serializable]
        public struct ModeConfig
        {
            public Mode mode;
            public bool criticalKOs;
            public bool teams;
            public bool friendlyFire;

            public int timeFrames;
            public bool timedStock;
            public int stockLimit;

            public GameModeSports.EndCondition sportsEndCondition;
            public GameModeSports.Ball sportsBallType;
            public int sportsScoreLimit;

            /// <summary>
            /// The default time is 60 * 60 * 6 = 21600 frames, which is six minutes at the
            /// 60-frames-per-second rate GameMode's timer uses.
            /// </summary>
            public static ModeConfig Default = new ModeConfig()
            {
                mode = Mode.Stock,
                criticalKOs = false,
                teams = false,
                friendlyFire = false,

                timeFrames = 60 * 60 * 6,
                timedStock = true,
                stockLimit = 3,

                sportsEndCondition = GameModeSports.EndCondition.TimeOrScore,
                sportsBallType = GameModeSports.Ball.Soccer,
                sportsScoreLimit = 15
            };

            /// <summary>
            /// Size of the array layout: mode 1, three flags 3, timeFrames 4, timedStock 1,
            /// stockLimit 1 and three sports bytes 3, for 13 in total. It must match the array
            /// WriteBytes and ReadBytes.
            /// </summary>
            public const int bytes = 13;
            /// <summary>
            /// Writes from offset i and returns the offset after the 13 bytes, so the caller must
            /// leave room for them. Sports fields are written in every mode here, unlike the stream
            /// form. Enums and limits are cut to one byte, so they must stay within 0..255; a
            /// stockLimit of 300 would be stored as 44.
            /// </summary>
            public int WriteBytes(byte[] arr, int i)
            {
                arr[i++] = (byte)mode;

                // True is stored as 7, and the array reader treats any non-zero byte as true.
                arr[i++] = criticalKOs ? (byte)7 : (byte)0;
                arr[i++] = teams ? (byte)7 : (byte)0;
                arr[i++] = friendlyFire ? (byte)7 : (byte)0;
                
                // timeFrames goes to offsets i+4..i+7 in little-endian order, whatever the
                // machine's byte order.
                Array.Copy(
                    ByteUtility.LocalEndianToLittleEndian(BitConverter.GetBytes(timeFrames)),
                    0, arr, i, 4);
                i += 4;
                
                arr[i++] = timedStock ? (byte)7 : (byte)0;
                arr[i++] = (byte)stockLimit;

                arr[i++] = (byte)sportsEndCondition;
                arr[i++] = (byte)sportsBallType;
                arr[i++] = (byte)sportsScoreLimit;

                return i;
            }

            /// <summary>
            /// The stream layout differs from the array layout. Flags use the stream's own boolean
            /// encoding and the three sports bytes appear only when mode is Sports, so only
            /// ReadBytes(FastInStream) can read it back.
            /// </summary>
            public void WriteBytes(FastOutStream arr)
            {
                arr.Write((byte)mode);

                arr.Write(criticalKOs);
                arr.Write(teams);
                arr.Write(friendlyFire);

                arr.Write(timeFrames);

                arr.Write(timedStock);
                arr.Write((byte)stockLimit);

                if (mode == Mode.Sports)
                {
                    arr.Write((byte)sportsEndCondition);
                    arr.Write((byte)sportsBallType);
                    arr.Write((byte)sportsScoreLimit);
                }
            }

            /// <summary>
            /// Reads in the writer's order. mode comes first because it decides whether sports
            /// fields follow; when it is not Sports, the sports fields keep their previous values.
            /// </summary>
            public void ReadBytes(FastInStream arr)
            {
                mode = (Mode)arr.ReadByte();
                
                criticalKOs = arr.ReadBoolean();
                teams = arr.ReadBoolean();
                friendlyFire = arr.ReadBoolean();

                timeFrames = arr.ReadInt32();

                timedStock = arr.ReadBoolean();
                stockLimit = arr.ReadByte();

                if (mode == Mode.Sports)
                {
                    sportsEndCondition = (GameModeSports.EndCondition)arr.ReadByte();
                    sportsBallType = (GameModeSports.Ball)arr.ReadByte();
                    sportsScoreLimit = arr.ReadByte();
                }
            }

            /// <summary>
            /// Reads the 13-byte array layout from offset i and returns the offset after it,
            /// including the sports fields in every mode, to match the array writer.
            /// </summary>
            public int ReadBytes(byte[] arr, int i)
            {
                mode = (Mode)arr[i++];

                criticalKOs = arr[i++] > 0;
                teams = arr[i++] > 0;
                friendlyFire = arr[i++] > 0;

                timeFrames = BitConverter.ToInt32(ByteUtility.LittleEndianToLocalEndian(arr, i, 4), i);
                i += 4;

                timedStock = arr[i++] > 0;
                stockLimit = arr[i++];

                sportsEndCondition = (GameModeSports.EndCondition)arr[i++];
                sportsBallType = (GameModeSports.Ball)arr[i++];
                sportsScoreLimit = arr[i++];

                return i;
            }
        }

        /// <summary>
        /// Holds frequency plus eight toggle bytes with 64 item on/off bits; item n lives in byte n
        /// / 8 at bit n % 8.
        /// </summary>
        [System.Serializable]
        public struct ItemConfig
        {
            public int frequency;
            public byte itemToggle0;
            public byte itemToggle1;
            public byte itemToggle2;
            public byte itemToggle3;
            public byte itemToggle4;
            public byte itemToggle5;
            public byte itemToggle6;
            public byte itemToggle7;

            /// <summary>
            /// The default is all zeros: frequency 0 and every item off.
            /// </summary>
            public static ItemConfig Default;

            /// <summary>
            /// Indexes toggle bytes 0..7. Any other index reads 0 and ignores writes, so items 64
            /// and above read as off and cannot be turned on.
            /// </summary>
            public byte this[int i]
            {
                get
                {
                    switch (i)
                    {
                        case 0: return itemToggle0;
                        case 1: return itemToggle1;
                        case 2: return itemToggle2;
                        case 3: return itemToggle3;
                        case 4: return itemToggle4;
                        case 5: return itemToggle5;
                        case 6: return itemToggle6;
                        case 7: return itemToggle7;
                        default: return 0;
                    }
                }
                set
                {
                    switch (i)
                    {
                        case 0: itemToggle0 = value; break;
                        case 1: itemToggle1 = value; break;
                        case 2: itemToggle2 = value; break;
                        case 3: itemToggle3 = value; break;
                        case 4: itemToggle4 = value; break;
                        case 5: itemToggle5 = value; break;
                        case 6: itemToggle6 = value; break;
                        case 7: itemToggle7 = value; break;
                        default: break;
                    }
                }
            }

            /// <summary>
            /// Read-modify-write of one bit; for example, item 10 is in byte 10 / 8 = 1 at bit 10 %
            /// 8 = 2.
            /// </summary>
            public void SetItem(int item, bool active)
            {
                int byteset = item / 8;
                int index = item % 8;
                this[byteset] = ByteUtility.SetBit(

                    this[byteset]
                    , index, active);
            }

            public bool GetItem(int item)
            {
                int byteset = item / 8;
                int index = item % 8;

                return ByteUtility.GetBit(

                    this[byteset]
                    , index);
            }

            /// <summary>
            /// Nine bytes: frequency, then toggles 0..7.
            /// </summary>
            public const int bytes = 1*9;
            /// <summary>
            /// frequency is cut to one byte, so only values 0..255 survive a round trip; returns
            /// the offset after the nine bytes.
            /// </summary>
            public int WriteBytes(byte[] arr, int i)
            {
                arr[i++] = (byte)frequency;
                arr[i++] = itemToggle0;
                arr[i++] = itemToggle1;
                arr[i++] = itemToggle2;
                arr[i++] = itemToggle3;
                arr[i++] = itemToggle4;
                arr[i++] = itemToggle5;
                arr[i++] = itemToggle6;
                arr[i++] = itemToggle7;
                return i;
            }

            public void WriteBytes(FastOutStream arr)
            {
                arr.Write((byte)frequency);
                arr.Write(itemToggle0);
                arr.Write(itemToggle1);
                arr.Write(itemToggle2);
                arr.Write(itemToggle3);
                arr.Write(itemToggle4);
                arr.Write(itemToggle5);
                arr.Write(itemToggle6);
                arr.Write(itemToggle7);
            }

            public void ReadBytes(FastInStream arr)
            {
                frequency = arr.ReadByte();
                itemToggle0 = arr.ReadByte();
                itemToggle1 = arr.ReadByte();
                itemToggle2 = arr.ReadByte();
                itemToggle3 = arr.ReadByte();
                itemToggle4 = arr.ReadByte();
                itemToggle5 = arr.ReadByte();
                itemToggle6 = arr.ReadByte();
                itemToggle7 = arr.ReadByte();
            }

            public int ReadBytes(byte[] arr, int i)
            {
                frequency = arr[i++];
                itemToggle0 = arr[i++];
                itemToggle1 = arr[i++];
                itemToggle2 = arr[i++];
                itemToggle3 = arr[i++];
                itemToggle4 = arr[i++];
                itemToggle5 = arr[i++];
                itemToggle6 = arr[i++];
                itemToggle7 = arr[i++];
                return i;
            }

            /// <summary>
            /// Lambdas inside a struct cannot use this, so the panel edits the copy pop, which is
            /// assigned back to this after ed.Vertical returns.
            /// </summary>
            public void EditDraw(EditDrawer ed)
            {
                var pop = this;

                ed.Vertical(0, (r) => {
                    ed.DrawCustomBox(r);

                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Item frequency");
                    pop.frequency = ed.IntField(pop.frequency);
                    GUILayout.EndHorizontal();

                    GUILayout.Label("Toggle Items");

                    GUILayout.BeginHorizontal();
                    // Draws one button per item, green when the item is on, and a press flips its
                    // bit. Rows break after every third button except the last, so 21 items give
                    // seven rows.
                    for(int i = 0; i < (int)Items._ItemCount; i++)
                    {
                        bool on = pop.GetItem(i);
                        ed.Colorize(on ? Color.green : GUI.color, () => {
                            if (GUILayout.Button(((Items)i).ToString()))
                            {
                                pop.SetItem(i, !on);
                            }
                        });
                        if(i % 3 == 2 && i < ((int)Items._ItemCount - 1))
                        {
                            GUILayout.EndHorizontal();
                            GUILayout.BeginHorizontal();
                        }
                    }
                    GUILayout.EndHorizontal();

                });
                this = pop;
            }
        }

        /// <summary>
        /// Values are the bit positions used by SetItem and GetItem, and _ItemCount bounds the
        /// editor loop. Inserting or reordering entries changes which item a saved bit refers to.
        /// </summary>
        public enum Items
        {
            Helicopter = 0,
            Anvil,
            Barrel,
            Sun,
            WetFloor,
            Bumper,
            Platform,
            Ukulele,
            D20,
            Boombox,
            ToyCar,
            Turbine,
            Missile,
            Sleeper,
            Chain,
            Thermos,
            Suck,
            Boomerang,
            Clarinet,
            Mine,
            Food,

            _ItemCount
        }

        /// <summary>
        /// ModeConfig serializes the mode as one byte, so this order must stay stable. NUM marks
        /// the count and has no case in SetupRunner.
        /// </summary>
        public enum Mode
        {
            Endless,
            Timed,
            Stock,
            Sports,

            StageViewer,
            ModelViewer,
            Arcade,

            NUM,
        }
    }
}
