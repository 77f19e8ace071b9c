/*
 * Turns an agent's controller into a per-frame input buffer and gives the rest of the agent that
 * buffer and a colour-marked text summary of it. PrepareControls must run first: it binds the
 * controller to the GameInput and clears its frames, and UpdateInputBuffer reads input.controller.
 * Each UpdateInputBuffer either polls the controller or, when control is not allowed, feeds a
 * repeated or empty state. It then caches the resulting buffer and can record entry 0 into the
 * replay.
 */
using UnityEngine;
using System.Text;

namespace Melvorio
{
    public class GameAgentControls : AttachedGameAgent
    {
        [System.NonSerialized]
        public GameInput input = new GameInput();
        public GameController controller;

        /// <summary>
        /// When set, every UpdateInputBuffer writes the new entry 0 state into context.replay under
        /// this agent's player index.
        /// </summary>
        [System.NonSerialized]
        public bool    recordReplay;

        private BufferHelp.SlicedBuffer lastBuffer;
        /// <summary>
        /// False until the first buffer is fetched after PrepareControls; while false, LastBuffer
        /// returns the shared empty buffer instead of lastBuffer.
        /// </summary>
        private bool    gotBuffer;

        static BufferHelp.SlicedBuffer emptyBuffer = new BufferHelp.SlicedBuffer(InputRing.empty, 0);

        public BufferHelp.SlicedBuffer LastBuffer
        {
            get
            {
                if (!gotBuffer)
                    return emptyBuffer;
                return lastBuffer;
            }
        }

        /// <summary>
        /// Builds Unity rich text with one letter per direction and button, taken from entry 0.
        /// Directions are coloured green while their axis points that way, and buttons are coloured
        /// by edge state, e.g. attack just pressed gives &lt;color=#ff0000&gt;N&lt;/color&gt;. With
        /// no buffered entry it returns the same letters uncoloured.
        /// </summary>
        public string   GetLastInputRich()
        {
            var     sb = new StringBuilder();

            if (LastBuffer.Length > 0)
            {
                var     ibf = LastBuffer[0];

                AppendButtonState(sb, "L", ibf.state.Horizontal < 0 ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT);
                AppendButtonState(sb, "U", ibf.state.Vertical > 0 ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT);
                AppendButtonState(sb, "D", ibf.state.Vertical < 0 ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT);
                AppendButtonState(sb, "R", ibf.state.Horizontal > 0 ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT);

                sb.Append(' ');

                AppendButtonState(sb, "N", ibf.state.attack);
                AppendButtonState(sb, "S", ibf.state.strong);
                AppendButtonState(sb, "P", ibf.state.special);
                AppendButtonState(sb, "J", ibf.state.jump);
                AppendButtonState(sb, "B", ibf.state.defend);
                AppendButtonState(sb, "F", ibf.state.fun);
                AppendButtonState(sb, "T", ibf.state.taunt);
            }
            else
            {
                sb.Append("LUDR NSPJBFT");
            }

            return sb.ToString();
        }

        /// <summary>
        /// DOWN is red, HOLD green, UP yellow, and NOT is plain text; directions only ever reach
        /// HOLD or NOT because axes carry no edge state.
        /// </summary>
        void    AppendButtonState(StringBuilder sb, string str, GameInputState.btnState btn)
        {
            switch(btn)
            {
                case GameInputState.btnState.DOWN:
                    AppendRichColor(sb, str, Color.red);
                    break;
                case GameInputState.btnState.HOLD:
                    AppendRichColor(sb, str, Color.green);
                    break;
                case GameInputState.btnState.NOT:
                    sb.Append(str);
                    break;
                case GameInputState.btnState.UP:
                    AppendRichColor(sb, str, Color.yellow);
                    break;
            }
        }

        void    AppendRichColor(StringBuilder sb, string str, Color c)
        {
            sb.Append("<color=#");
            sb.Append(ColorUtility.ToHtmlStringRGB(c).ToLowerInvariant());
            sb.Append(">");
            sb.Append(str);
            sb.Append("</color>");
        }

        public void PrepareControls()
        {
            input.controller = controller;
            input.ClearFrames();
            gotBuffer = false;
            lastBuffer = emptyBuffer;
        }

        public void DestroyCleanUp()
        {
            lastBuffer.DerefArray();
            gotBuffer = false;
            input.DestroyCleanUp();
            input.controller = null;
            controller = null;
        }

        public void UpdateInputBuffer()
        {
            if (context.allowControl)
                input.PollFrame();
            else
            {
                // With control blocked a replay controller is not polled, so its nextFrame is
                // advanced here to keep its position moving with the frames.
                if (input.controller.type == GameController.ctrlType.Replay)
                    (input.controller as ReplayController).nextFrame++;

                // After the game ends with a buffer present, entry 0's state is fed again so the
                // input stays as it was; otherwise, including before any buffer exists, an empty
                // state is fed.
                if(gotBuffer && context.gameEnded)
                    input.TakeState(lastBuffer[0].state, true);
                else
                    input.TakeState(GameInputState.empty, true);
            }

            lastBuffer = input.GetBuffer();
            gotBuffer = true;

            if (recordReplay)
                context.replay.RecordInput(agent.playerIndex, context.NextFrameIndex, lastBuffer[0].state.GetP2P());
        }

        public void RewindInputBuffer(int length)
        {
            input.Rewind(length);
        }

        /// <summary>
        /// The cached buffer is refreshed at once so LastBuffer matches the copied frames without
        /// waiting for the next update.
        /// </summary>
        public void CopyInputBuffer(GameAgentControls other)
        {
            input.CopyFrames(other.input);
            lastBuffer = input.GetBuffer();
            gotBuffer = true;
        }
    }
}
