/*
 * Holds a replay in memory: the game setup from a fixed-size header, plus a flat buffer of
 * per-frame inputs for active players. RecordInput and ReadInput address the buffer frame by
 * frame, with one channel per active player as assigned by ConfigInputChannels.
 * ConfigInputChannels must therefore run after players is filled and before inputs are recorded or
 * read. LoadReplay reads and checks the header through GetReplayHeader, copies its fields,
 * LZMA-decompresses the input block after it into the buffer, and remaps channels.
 */
using System;
using System.Text;
using UnityEngine;
using System.Runtime.InteropServices;

namespace Melvorio{
	public partial class ReplayData
	{
		public partial struct PlayerSetup
		{
			public unsafe fixed char character_id[ID_len];
			public unsafe fixed char skin_id[ID_len];

			public bool active;
			public byte color;
			public byte team;
			public bool cpu;
			public byte cpulevel;

			public const int ID_len = 32;

			public const int bytes = 133;
		}

		public partial struct ReplaySaveHeader
		{
			public byte replayFormatVersion;

			public int gameVersion;

			public bool online;

			public int randomseed;

			public unsafe fixed char onlineName0[maxNameLen];
			public unsafe fixed char onlineName1[maxNameLen];
			public unsafe fixed char onlineName2[maxNameLen];
			public unsafe fixed char onlineName3[maxNameLen];

			public PlayerSetup player0;
			public PlayerSetup player1;
			public PlayerSetup player2;
			public PlayerSetup player3;

			public GameModeSetup.ModeConfig Mode;
			public GameModeSetup.ItemConfig Items;
			public StageSetup stage;

			public int framesPlayed;

			public int inputDataSize;

			/// <summary>
			/// Exact serialized header size; GetReplayHeader reads this many bytes before parsing.
			/// </summary>
			public const int bytes = 892;

			public const int maxNameLen = 32;
		}
		public partial struct StageSetup
		{
			public unsafe fixed char stage_id[ID_len];

			public const int ID_len = 32;

			public const int bytes = 64;
		}

		static StringBuilder char_string_parse = new StringBuilder();

		public ReplayData.PlayerSetup[] players = new ReplayData.PlayerSetup[4];
		public string[] onlineNames = new string[]{string.Empty, string.Empty, string.Empty, string.Empty};
		public int gameVersion;
		public bool online;
		public int randomseed;
		public GameModeSetup.ModeConfig modeCfg;
		public GameModeSetup.ItemConfig itemCfg;
		public StageSetup stage;
		public const int maxReplayFrames = 57600;

		/// <summary>
		/// Room for maxReplayFrames frames of four channels each; fewer active players use fewer
		/// entries per frame.
		/// </summary>
		GameInputState.StateP2P[] replayBuffer = new GameInputState.StateP2P[maxReplayFrames * 4];
		/// <summary>
		/// Set to the frame of the latest RecordInput call, not the maximum over all calls.
		/// </summary>
		int highestRecordedFrame = 0;

		int inputChannels = 0;

		/// <summary>
		/// Maps slot to buffer channel; inactive slots keep their previous mapping.
		/// </summary>
		int[] playerInputChannel = new int[]{0, 1, 2, 3};

		public int RecordedFrames
		{
			get{ return Mathf.Min(maxReplayFrames, highestRecordedFrame); }
		}

		/// <summary>
		/// Gives consecutive channels to active slots in slot order and resets the recorded frame
		/// count. Example: only slots 1 and 3 active gives channels 0 and 1 and a stride of 2
		/// entries per frame.
		/// </summary>
		public void ConfigInputChannels()
		{
			highestRecordedFrame = 0;
			inputChannels = 0;
			for (int i = 0; i < 4; i++) 
			{
				if(players[i].active)
				{
					playerInputChannel[i] = inputChannels ++;
				}
			}
		}

		static char[] NamesFilenameChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ_-0123456789".ToCharArray();

		public string GetReplayFilename(GameMetaData gmd)
		{
			System.Text.StringBuilder sb = new StringBuilder();
			// A local-time timestamp prefix.
			sb.Append(System.DateTime.Now.ToString("yy-MM-dd_HH-mm-ss"));
			sb.Append('_');
			if(online){
				sb.Append("Online_");
				sb.Append('v');
				sb.Append(gameVersion);
				sb.Append('_');
				sb.Append(stage.StageID);
				for (int i = 0; i < 4; i++) 
				{
					ReplayData.PlayerSetup setup = players[i];
					if(setup.active)
					{
						sb.Append('_');
						string temp = onlineNames[i];
						sb.Append(TextUtility.InverseTrim(temp, NamesFilenameChars));
						sb.Append('-');
						sb.Append(setup.CharacterID);
					}
				}
			}else{
				sb.Append("Local_");
				sb.Append('v');
				sb.Append(gameVersion);
				sb.Append('_');
				sb.Append(stage.StageID);
				for (int i = 0; i < 4; i++) 
				{
					ReplayData.PlayerSetup setup = players[i];
					if(setup.active)
					{
						sb.Append('_');
						sb.Append(setup.CharacterID);
					}
				}
			}
			sb.Append(".replay");
			// Spaces in names or ids become underscores.
			return sb.ToString().Replace(' ', '_');
		}

		public void RecordInput(int player, int frame, GameInputState.StateP2P input)
		{
			if(player < 0 || player > 3)
				return;
			// Example: with 2 channels, frame 10 and a slot on channel 1, the index is 21.
			// Out-of-range writes are dropped.
			int bufind = (inputChannels * frame) + playerInputChannel[player];
			if(bufind < 0 || bufind >= replayBuffer.Length)
				return;
			replayBuffer[bufind] = input;
			highestRecordedFrame = frame;
		}

		public GameInputState.StateP2P ReadInput(int player, int frame)
		{
			if(player < 0 || player > 3)
				return default(GameInputState.StateP2P);
			// Uses the same layout as RecordInput; out-of-range reads give a default state.
			int bufind = (inputChannels * frame) + playerInputChannel[player];
			if(bufind < 0 || bufind >= replayBuffer.Length)
				return default(GameInputState.StateP2P);
			return replayBuffer[bufind];
		}

		public static bool GetReplayHeader(System.IO.Stream str, out ReplayData.ReplaySaveHeader h)
		{
			// The stream must be at the header start. On success it is left just past the header,
			// which LoadReplay relies on to read the input block next.
			if(str.Length < ReplaySaveHeader.bytes)
			{
				Debug.LogError("Replay file is shorter than replay header format!");
				h = default(ReplayData.ReplaySaveHeader);
				return false;
			}else{
				ReplayData.ReplaySaveHeader head = default(ReplayData.ReplaySaveHeader);
				head.player0 = default(ReplayData.PlayerSetup);
				head.player1 = default(ReplayData.PlayerSetup);
				head.player2 = default(ReplayData.PlayerSetup);
				head.player3 = default(ReplayData.PlayerSetup);
				head.stage = default(ReplayData.StageSetup);
				head.Mode = default(GameModeSetup.ModeConfig);
				head.Items = default(GameModeSetup.ItemConfig);
				byte[] decompBuffer = new byte[ReplayData.ReplaySaveHeader.bytes];
				int read = str.Read(decompBuffer, 0, ReplayData.ReplaySaveHeader.bytes);
				if(read < ReplaySaveHeader.bytes){
					Debug.LogError("Replay file is shorter than replay header format, again!");
					h = default(ReplayData.ReplaySaveHeader);
					return false;
				}
				head.ReadBytes(decompBuffer, 0);
				// Only format version 1 is accepted; any other version returns false without
				// logging.
				if(head.replayFormatVersion != 1)
				{
					h = default(ReplayData.ReplaySaveHeader);
					return false;
				}
				h = head;
				return true;
			}
		}

		public bool LoadReplay(System.IO.Stream str)
		{
			ReplaySaveHeader head;
			if(!GetReplayHeader(str, out head))
			{
				return false;
			}
			gameVersion = head.gameVersion;
			online = head.online;
			randomseed = head.randomseed;
			modeCfg = head.Mode;
			itemCfg = head.Items;
			stage = head.stage;
			players[0] = head.player0;
			players[1] = head.player1;
			players[2] = head.player2;
			players[3] = head.player3;
			head.SetOnlineNames(onlineNames);

			int inputsize = head.inputDataSize;
			// inputDataSize has to fit within the bytes that follow the header.
			if(inputsize < 0 || inputsize > str.Length - ReplaySaveHeader.bytes)
			{
				Debug.LogError("Replay input data size does not match replay file length!");
				return false;
			}
			byte[] decompBuffer = new byte[inputsize];
			str.Read(decompBuffer, 0, inputsize);
			byte[] compBuffer = SevenZip.Compression.LZMA.SevenZipHelper.Decompress(decompBuffer);

			FastInStream ins = new FastInStream(compBuffer, 0, 0);
			// Counts one entry per two bytes of decompressed data, capped at the buffer length,
			// and fills the buffer from index 0.
			int frames = ins.Length / 2;
			if(frames > replayBuffer.Length)
				frames = replayBuffer.Length;
			for (int i = 0; i < frames; i++) {
				replayBuffer[i] = GameInputState.StateP2P.Read(ins);
			}

			// Runs after players is loaded so the channels match the replay's active slots; it
			// also resets highestRecordedFrame to 0.
			ConfigInputChannels();
			return true;
		}
	}
}
