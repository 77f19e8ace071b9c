/*
 * Stores online input per player and per frame, where each frame can hold a confirmed (valid)
 * input, a predicted one, or both. Network code records confirmed inputs with ValidInputFrame and
 * guesses with PredictInputFrame, and the simulation reads GetInputState, which prefers the
 * confirmed input. RollbackPoint flags frames whose confirmed input differs from the prediction,
 * and AllValid tells when every player has confirmed a frame. Each PlayerBuffer keeps a cursor at
 * the end of its unbroken confirmed run, which ValidFrame() advances lazily.
 */
using System.Collections.Generic;

namespace Melvorio
{
    public class OnlineInputBuffer
    {
        PlayerBuffer[] buffers;

        public OnlineInputBuffer(int players)
        {
            buffers = new PlayerBuffer[players];
            for (int i = 0; i < players; ++i)
            {
                buffers[i] = new PlayerBuffer();
            }
        }

        /// <summary>
        /// Out-of-range indices, negatives included, give false, so the per-player methods do
        /// nothing or return a default for them.
        /// </summary>
        bool TryGetBuffer(int playerIndex, out PlayerBuffer bfr)
        {
            if (playerIndex > -1 && playerIndex < buffers.Length)
            {
                bfr = buffers[playerIndex];
                return true;
            }
            bfr = null;
            return false;
        }

        /// <summary>
        /// An unknown player, or a frame never recorded, gives a default-constructed state.
        /// </summary>
        public GameInputState.StateP2P GetInputState(int playerIndex, int frameIndex)
        {
            PlayerBuffer bfr;
            InputFrame inf;
            if (TryGetBuffer(playerIndex, out bfr) && bfr.TryGetFrame(frameIndex, out inf))
            {
                if (inf.hasValid)
                {
                    return inf.valid;
                }
                else
                {
                    return inf.predicted;
                }
            }
            return new GameInputState.StateP2P();
        }

        public void ValidInputFrame(int playerIndex, int frameIndex, GameInputState.StateP2P state)
        {
            PlayerBuffer bfr;
            if (TryGetBuffer(playerIndex, out bfr))
            {
                bfr.ValidFrame(frameIndex, state);
            }
        }

        public void PredictInputFrame(int playerIndex, int frameIndex, GameInputState.StateP2P state)
        {
            PlayerBuffer bfr;
            if (TryGetBuffer(playerIndex, out bfr))
            {
                bfr.PredictFrame(frameIndex, state);
            }
        }

        /// <summary>
        /// Calling this advances the player's cursor. An unknown player gives 0, while a known
        /// player whose frame 0 is unconfirmed gives -1.
        /// </summary>
        public int LastValidFrame(int playerIndex)
        {
            PlayerBuffer bfr;
            if (TryGetBuffer(playerIndex, out bfr))
            {
                return bfr.ValidFrame();
            }
            return 0;
        }

        /// <summary>
        /// A missing entry counts as unconfirmed; with zero players the result is true.
        /// </summary>
        public bool AllValid(int frameIndex)
        {
            for (int i = 0; i < buffers.Length; ++i)
            {
                InputFrame inf;
                if (buffers[i].TryGetFrame(frameIndex, out inf))
                {
                    if (!inf.hasValid) return false;
                }
                else return false;
            }
            return true;
        }

        /// <summary>
        /// True if any player's frame has a confirmed input that differs from the prediction stored
        /// for it.
        /// </summary>
        public bool RollbackPoint(int frameIndex)
        {
            for (int i = 0; i < buffers.Length; ++i)
            {
                InputFrame inf;
                if (buffers[i].TryGetFrame(frameIndex, out inf) && inf.RollbackPoint)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts predicted and confirmed frames alike; the result is -1 when nothing has been
        /// recorded.
        /// </summary>
        public int HighestFrame()
        {
            int hh = -1;
            for (int i = 0; i < buffers.Length; ++i)
            {
                int h = buffers[i].HighestFrame();
                if (h > hh) hh = h;
            }
            return hh;
        }

        /// <summary>
        /// Largest unbroken confirmed run of any player, so one player can be ahead of the others.
        /// Each call also advances every player's cursor, and the result is -1 when no player has
        /// confirmed frame 0.
        /// </summary>
        public int HighestValidFrame()
        {
            int hh = -1;
            for (int i = 0; i < buffers.Length; ++i)
            {
                int h = buffers[i].ValidFrame();
                if (h > hh) hh = h;
            }
            return hh;
        }

        /// <summary>
        /// onBuffers is indexed by player and must be at least as long as the player count.
        /// </summary>
        public void PretendValidEmptyFramesOnPredictedOrMissing(bool[] onBuffers, int highestFrame)
        {
            for (int i = 0; i < buffers.Length; ++i)
            {
                if (onBuffers[i])
                {
                    buffers[i].PretendValidEmptyFramesOnPredictedOrMissing(highestFrame);
                }
            }
        }

        /// <summary>
        /// Builds, for each player, a bitmask of the confirmed frames from fromFrame on. Example:
        /// fromFrame 10 with a highest valid frame of 14 gives range 5, and confirmed frames 10, 11
        /// and 13 set bits 0, 1 and 3, value 11. Only the first 32 frames set bits, only players 0
        /// to 3 are reported, and absent players stay 0.
        /// </summary>
        public BufferStatus GetBufferStatus(int fromFrame, int minRange)
        {
            int toFrame = HighestValidFrame();
            int range = (toFrame-fromFrame)+1;
            if (range < minRange) range = minRange;
            uint[] playerHasFrames = new uint[4];
            for (int i = 0; i < 4; ++i)
            {
                PlayerBuffer bfr;
                if (TryGetBuffer(i, out bfr))
                {
                    uint bits = 0;
                    for (int j = 0; j < range && j < 32; ++j)
                    {
                        int f = fromFrame + j;
                        if (bfr.HasValidFrame(f))
                        {
                            bits |= (1U << j);
                        }
                    }
                    playerHasFrames[i] = bits;
                }
            }
            return new BufferStatus
            {
                range = range,
                playerHasFrames0 = playerHasFrames[0],
                playerHasFrames1 = playerHasFrames[1],
                playerHasFrames2 = playerHasFrames[2],
                playerHasFrames3 = playerHasFrames[3],
            };
        }

        public struct BufferStatus
        {
            public int range;
            public uint playerHasFrames0; // One bit per frame, up to 32 frames
            public uint playerHasFrames1;
            public uint playerHasFrames2;
            public uint playerHasFrames3;
        }

        /// <summary>
        /// One player's input for one frame; hasValid and hasPredicted tell which of the two states
        /// is meaningful.
        /// </summary>
        public struct InputFrame
        {
            public bool hasValid;
            public bool hasPredicted;

            public GameInputState.StateP2P valid;
            public GameInputState.StateP2P predicted;

            public static InputFrame GetValid(GameInputState.StateP2P v)
            {
                InputFrame r = new InputFrame();
                r.hasValid = true;
                r.hasPredicted = false;
                r.valid = v;
                r.predicted = new GameInputState.StateP2P();
                return r;
            }
            public static InputFrame GetPredicted(GameInputState.StateP2P p)
            {
                InputFrame r = new InputFrame();
                r.hasValid = false;
                r.hasPredicted = true;
                r.valid = new GameInputState.StateP2P();
                r.predicted = p;
                return r;
            }
            /// <summary>
            /// True only when both states exist and Equal reports them as different.
            /// </summary>
            public bool RollbackPoint
            {
                get
                {
                    return hasValid && hasPredicted && !valid.Equal(predicted);
                }
            }
        }

        public class PlayerBuffer
        {
            /// <summary>
            /// Cursor at the last frame of the unbroken confirmed run from 0; it stays at -1 until
            /// frame 0 is confirmed, and only ValidFrame() moves it.
            /// </summary>
            int validFrameIndex = -1;
            int highestFrameIndex = -1;
            SortedList<int, InputFrame> streamedBuffer = new SortedList<int, InputFrame>();

            /// <summary>
            /// Any existing prediction is kept, so RollbackPoint can compare it with the confirmed
            /// state.
            /// </summary>
            public void ValidFrame(int frameIndex, GameInputState.StateP2P state)
            {
                InputFrame inf;
                if (streamedBuffer.TryGetValue(frameIndex, out inf))
                {
                    inf.hasValid = true;
                    inf.valid = state;
                    streamedBuffer[frameIndex] = inf;
                }
                else
                {
                    streamedBuffer[frameIndex] = InputFrame.GetValid(state);
                }

                if (frameIndex > highestFrameIndex) highestFrameIndex = frameIndex;
            }

            public void PredictFrame(int frameIndex, GameInputState.StateP2P state)
            {
                InputFrame inf;
                if (streamedBuffer.TryGetValue(frameIndex, out inf))
                {
                    inf.hasPredicted = true;
                    // On a frame that is already confirmed, the prediction copies the confirmed
                    // state, so the frame cannot become a rollback point.
                    inf.predicted = inf.hasValid ? inf.valid : state;
                    streamedBuffer[frameIndex] = inf;
                }
                else
                {
                    streamedBuffer[frameIndex] = InputFrame.GetPredicted(state);
                }

                if (frameIndex > highestFrameIndex) highestFrameIndex = frameIndex;
            }

            public bool HasFrame(int frameIndex)
            {
                return streamedBuffer.ContainsKey(frameIndex);
            }

            public bool HasValidFrame(int frameIndex)
            {
                InputFrame inf;
                if (streamedBuffer.TryGetValue(frameIndex, out inf))
                {
                    return inf.hasValid;
                }
                return false;
            }

            public bool TryGetFrame(int frameIndex, out InputFrame inf)
            {
                return streamedBuffer.TryGetValue(frameIndex, out inf);
            }

            /// <summary>
            /// Walks forward while the next frame is confirmed. Example: cursor -1 with frames 0,
            /// 1, 2 and 4 confirmed stops at 2, and confirming frame 3 later lets the next call
            /// reach 4.
            /// </summary>
            public int ValidFrame()
            {
                while (HasValidFrame(validFrameIndex + 1))
                {
                    validFrameIndex += 1;
                }
                return validFrameIndex;
            }

            public int HighestFrame()
            {
                return highestFrameIndex;
            }

            /// <summary>
            /// Returns the cursor without advancing it, so the value can lag behind ValidFrame().
            /// </summary>
            public int HighestValidFrame()
            {
                return validFrameIndex;
            }

            /// <summary>
            /// The loop starts from the cached cursor, so frames after it that were already
            /// confirmed also get the empty state. Stored predictions are kept.
            /// </summary>
            public void PretendValidEmptyFramesOnPredictedOrMissing(int highestFrame)
            {
                for(int i = validFrameIndex+1; i < highestFrame+1; ++i)
                {
                    // overwrite validity
                    ValidFrame(i, new GameInputState.StateP2P());
                }
                // Moves the cursor over the frames just filled and past any later confirmed
                // frames.
                ValidFrame();
            }
        }
    }
}
