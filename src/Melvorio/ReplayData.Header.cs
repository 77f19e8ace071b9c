/*
 * Turns the replay setup and recorded inputs into one byte array. Char buffers of fixed length
 * (ID_len or maxNameLen) are pinned and moved through shared char helpers. Every
 * WriteBytes/ReadBytes takes an offset and returns the offset after its own fields, which chains
 * the header, player, mode, item and stage blocks in one fixed order. Reading must follow exactly
 * the same order as writing. GetReplayFile serializes the input frames, LZMA-compresses them and
 * places them after the header.
 */
using System;
using System.Buffers.Binary;
using SevenZip.Compression.LZMA;

namespace Melvorio{
	/// <summary>
	/// The replay file: the ReplaySaveHeader.bytes header, then the LZMA block of the recorded
	/// inputs (frames x input channels StateP2P entries). Numbers and UTF-16 chars are little-endian.
	/// </summary>
	public partial class ReplayData
	{
		public partial struct PlayerSetup
		{
			public unsafe string CharacterID
			{
				// GetChars stops at the first '\0' or after ID_len chars, so a full buffer with no
				// terminator still yields ID_len chars.
				get{ fixed(char* p = character_id) return GetChars(p, ID_len); }
				set{ fixed(char* p = character_id) SetChars(p, ID_len, value); }
			}

			public unsafe string SkinID
			{
				get{ fixed(char* p = skin_id) return GetChars(p, ID_len); }
				set{ fixed(char* p = skin_id) SetChars(p, ID_len, value); }
			}

			/// <summary>
			/// The layout is two ID buffers at two bytes per char, followed by five single bytes,
			/// giving 4*ID_len + 5 bytes. Bools are stored as 0 or 1.
			/// </summary>
			public unsafe int WriteBytes(byte[] arr, int i)
			{
				fixed(char* p = character_id) i = WriteChars(p, ID_len, arr, i);
				fixed(char* p = skin_id) i = WriteChars(p, ID_len, arr, i);
				arr[i++] = active ? (byte)1 : (byte)0;
				arr[i++] = color;
				arr[i++] = team;
				arr[i++] = cpu ? (byte)1 : (byte)0;
				arr[i++] = cpulevel;
				return i;
			}

			public unsafe int ReadBytes(byte[] arr, int i)
			{
				fixed(char* p = character_id) i = ReadChars(p, ID_len, arr, i);
				fixed(char* p = skin_id) i = ReadChars(p, ID_len, arr, i);
				// Any nonzero byte reads back as true.
				active = arr[i++] > 0;
				color = arr[i++];
				team = arr[i++];
				cpu = arr[i++] > 0;
				cpulevel = arr[i++];
				return i;
			}
		}

		public partial struct StageSetup
		{
			public unsafe string StageID
			{
				get{ fixed(char* p = stage_id) return GetChars(p, ID_len); }
				set{ fixed(char* p = stage_id) SetChars(p, ID_len, value); }
			}

			public unsafe int WriteBytes(byte[] arr, int i)
			{
				fixed(char* p = stage_id) return WriteChars(p, ID_len, arr, i);
			}

			public unsafe int ReadBytes(byte[] arr, int i)
			{
				fixed(char* p = stage_id) return ReadChars(p, ID_len, arr, i);
			}
		}

		public partial struct ReplaySaveHeader
		{
			/// <summary>
			/// Copies the four online names into names.
			/// </summary>
			public unsafe void SetOnlineNames(string[] names)
			{
				// Fills names[0] to names[3] from the header, so names needs at least four slots.
				fixed(char* p = onlineName0) names[0] = GetChars(p, maxNameLen);
				fixed(char* p = onlineName1) names[1] = GetChars(p, maxNameLen);
				fixed(char* p = onlineName2) names[2] = GetChars(p, maxNameLen);
				fixed(char* p = onlineName3) names[3] = GetChars(p, maxNameLen);
			}

			internal unsafe void TakeOnlineNames(string[] names)
			{
				// Names shorter than maxNameLen are padded with '\0', longer names are cut, and a
				// null name clears its buffer.
				fixed(char* p = onlineName0) SetChars(p, maxNameLen, names[0]);
				fixed(char* p = onlineName1) SetChars(p, maxNameLen, names[1]);
				fixed(char* p = onlineName2) SetChars(p, maxNameLen, names[2]);
				fixed(char* p = onlineName3) SetChars(p, maxNameLen, names[3]);
			}

			public unsafe int WriteBytes(byte[] arr, int i)
			{
				// The order is: version byte, gameVersion, online byte, seed, four names, four
				// players, mode, items, stage, framesPlayed, inputDataSize. ReadBytes mirrors this
				// order exactly.
				arr[i++] = replayFormatVersion;
				BinaryPrimitives.WriteInt32LittleEndian(arr.AsSpan(i), gameVersion); i += 4;
				arr[i++] = online ? (byte)1 : (byte)0;
				BinaryPrimitives.WriteInt32LittleEndian(arr.AsSpan(i), randomseed); i += 4;
				fixed(char* p = onlineName0) i = WriteChars(p, maxNameLen, arr, i);
				fixed(char* p = onlineName1) i = WriteChars(p, maxNameLen, arr, i);
				fixed(char* p = onlineName2) i = WriteChars(p, maxNameLen, arr, i);
				fixed(char* p = onlineName3) i = WriteChars(p, maxNameLen, arr, i);
				i = player0.WriteBytes(arr, i);
				i = player1.WriteBytes(arr, i);
				i = player2.WriteBytes(arr, i);
				i = player3.WriteBytes(arr, i);
				i = Mode.WriteBytes(arr, i);
				i = Items.WriteBytes(arr, i);
				i = stage.WriteBytes(arr, i);
				BinaryPrimitives.WriteInt32LittleEndian(arr.AsSpan(i), framesPlayed); i += 4;
				BinaryPrimitives.WriteInt32LittleEndian(arr.AsSpan(i), inputDataSize); i += 4;
				return i;
			}

			public unsafe int ReadBytes(byte[] arr, int i)
			{
				replayFormatVersion = arr[i++];
				gameVersion = BinaryPrimitives.ReadInt32LittleEndian(arr.AsSpan(i)); i += 4;
				online = arr[i++] > 0;
				randomseed = BinaryPrimitives.ReadInt32LittleEndian(arr.AsSpan(i)); i += 4;
				fixed(char* p = onlineName0) i = ReadChars(p, maxNameLen, arr, i);
				fixed(char* p = onlineName1) i = ReadChars(p, maxNameLen, arr, i);
				fixed(char* p = onlineName2) i = ReadChars(p, maxNameLen, arr, i);
				fixed(char* p = onlineName3) i = ReadChars(p, maxNameLen, arr, i);
				i = player0.ReadBytes(arr, i);
				i = player1.ReadBytes(arr, i);
				i = player2.ReadBytes(arr, i);
				i = player3.ReadBytes(arr, i);
				i = Mode.ReadBytes(arr, i);
				i = Items.ReadBytes(arr, i);
				i = stage.ReadBytes(arr, i);
				framesPlayed = BinaryPrimitives.ReadInt32LittleEndian(arr.AsSpan(i)); i += 4;
				inputDataSize = BinaryPrimitives.ReadInt32LittleEndian(arr.AsSpan(i)); i += 4;
				return i;
			}
		}

		/// <summary>
		/// The whole file for the first frames recorded frames.
		/// </summary>
		public byte[] GetReplayFile(int frames)
		{
			// replayBuffer holds inputChannels entries per frame, so frames is clamped to the
			// range 0 to maxReplayFrames before multiplying. For example, -5 gives 0 entries, and
			// anything above the maximum gives maxReplayFrames*inputChannels.
			int count = Math.Min(Math.Max(frames, 0), maxReplayFrames) * inputChannels;
			FastOutStream outs = new FastOutStream(count * GameInputState.StateP2P.ByteCount);
			for (int i = 0; i < count; i++)
			{
				replayBuffer[i].WriteBytes(outs);
			}
			byte[] inputs = SevenZipHelper.Compress(outs.ToArray());

			ReplaySaveHeader head = default(ReplaySaveHeader);
			head.replayFormatVersion = 1;
			head.gameVersion = gameVersion;
			head.online = online;
			head.randomseed = randomseed;
			head.TakeOnlineNames(onlineNames);
			head.player0 = players[0];
			head.player1 = players[1];
			head.player2 = players[2];
			head.player3 = players[3];
			head.Mode = modeCfg;
			head.Items = itemCfg;
			head.stage = stage;
			// framesPlayed stores the frames argument as given, while the input block holds only
			// the clamped count.
			head.framesPlayed = frames;
			// The compressed length tells a reader how many bytes follow the header.
			head.inputDataSize = inputs.Length;

			// The inputs start at ReplaySaveHeader.bytes whatever offset WriteBytes returns.
			byte[] file = new byte[ReplaySaveHeader.bytes + inputs.Length];
			head.WriteBytes(file, 0);
			Array.Copy(inputs, 0, file, ReplaySaveHeader.bytes, inputs.Length);
			return file;
		}

		static unsafe string GetChars(char* p, int len)
		{
			// One shared StringBuilder is reused for every call, so its length is reset first.
			char_string_parse.Length = 0;
			for (int i = 0; i < len && p[i] != '\0'; i++)
			{
				char_string_parse.Append(p[i]);
			}
			return char_string_parse.ToString();
		}

		/// <summary>
		/// Longer strings are cut to len chars; the rest of the buffer is cleared.
		/// </summary>
		static unsafe void SetChars(char* p, int len, string s)
		{
			for (int i = 0; i < len; i++)
			{
				// With len 4, "ab" becomes a, b, \0, \0, and "abcdef" becomes abcd.
				p[i] = (s != null && i < s.Length) ? s[i] : '\0';
			}
		}

		static unsafe int WriteChars(char* p, int len, byte[] arr, int i)
		{
			// All len chars are written, trailing zeros included, so each field always takes 2*len
			// bytes, little-endian.
			for (int c = 0; c < len; c++, i += 2)
			{
				BinaryPrimitives.WriteUInt16LittleEndian(arr.AsSpan(i), p[c]);
			}
			return i;
		}

		static unsafe int ReadChars(char* p, int len, byte[] arr, int i)
		{
			for (int c = 0; c < len; c++, i += 2)
			{
				// Padding zeros come back as they were stored. GetChars later stops at the first
				// one.
				p[c] = (char)BinaryPrimitives.ReadUInt16LittleEndian(arr.AsSpan(i));
			}
			return i;
		}
	}
}
