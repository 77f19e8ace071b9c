/*
 * Lets a grabbing agent play notes chosen by the grabbed player's buttons. "ukulele_target" (index
 * 1) stores the grabbed player character's addedToContextOrder in a data float, or -1.
 * "ukulele_play" (index 0) reads it back, moves the agent toward a spot behind and above that
 * player and plays one of the configured sounds, picked from that player's latest input.
 */
using UnityEngine;

namespace Melvorio
{
    public class UkuleleCC : CustomCallMB
    {
        [SerializeField]
        private string targetDataId;

        [SerializeField]
        private string[] sfxids;

        private int targetData;

        private int[] sfxs;

        private string[] idarr;

        public override string[] GetIdArray()
        {
            if (idarr == null)
            {
                idarr = new string[2]
                {
                "ukulele_play",
                "ukulele_target"
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                case 0:
                    Play(agent, context);
                    break;
                case 1:
                    FindTarget(agent, context);
                    break;
            }
        }

        public override void Prepare(GameAgent ga)
        {
            // The lookups run once: sfxs marks completion, so if the agent has no SFX component
            // sfxs stays null and the lookups repeat on the next Prepare.
            if (sfxs != null)
            {
                return;
            }
            if (ga.TryGetData(out var ad))
            {
                targetData = ad.GetFloatId(targetDataId);
            }
            if (ga.TryGetSFX(out var sfx))
            {
                sfxs = new int[sfxids.Length];
                for (int i = 0; i < sfxids.Length; i++)
                {
                    sfxs[i] = sfx.GetSFXId(sfxids[i]);
                }
            }
        }

        private void FindTarget(GameAgent agent, GameInstance context)
        {
            if (context.grabindex.TryGetGrabbing(agent.addedToContextOrder, out var value) && context.GetAgentFromOrderAdded(value, out var result) && result.IsPlayerCharacter)
            {
                if (agent.TryGetData(out var ad))
                {
                    ad.SetFloat(targetData, value);
                }
            }
            else if (agent.TryGetData(out var ad2))
            {
                ad2.SetFloat(targetData, -1f);
            }
        }

        private void Play(GameAgent agent, GameInstance context)
        {
            if (!agent.TryGetData(out var ad))
            {
                return;
            }
            // The id passes through a float, so it is rounded back; -1 means no target.
            int num = Mathf.RoundToInt(ad.GetFloat(targetData));
            if (num <= -1 || !context.GetAgentFromOrderAdded(num, out var result))
            {
                return;
            }
            Vector2 target = (Vector2)(result.GetCenter() - Vector3.right * result.ForwardDir * 3f + Vector3.up);
            if (agent.TryGetMovement(out var agentMovement))
            {
                // Velocity is four times the remaining offset, so the agent closes in fast and
                // slows near the spot 3 units behind the target's facing and 1 above.
                agentMovement.moveVel = (target - (Vector2)agent.GetCenter()) * 4f;
            }
            if (result.TryGetControls(out var agentControls))
            {
                int num2 = -10;
                BufferHelp.SlicedBuffer lastBuffer = agentControls.LastBuffer;
                if (lastBuffer.Length > 0)
                {
                    GameInputState state = lastBuffer[0].state;
                    // Attack is checked first, then strong, then special, giving bases 1, 4 and 7;
                    // with none pressed the base stays -10 and nothing plays. Vertical is then
                    // subtracted: attack with Vertical 0 picks sound 1, strong with Vertical 1
                    // picks sound 3.
                    if (state.attack == GameInputState.btnState.DOWN)
                    {
                        num2 = 1;
                    }
                    else if (state.strong == GameInputState.btnState.DOWN)
                    {
                        num2 = 4;
                    }
                    else if (state.special == GameInputState.btnState.DOWN)
                    {
                        num2 = 7;
                    }
                    num2 -= state.Vertical;
                }
                if (num2 > -1 && num2 < sfxs.Length && agent.TryGetSFX(out var sFX))
                {
                    sFX.PlaySFX(sfxs[num2]);
                }
            }
        }
    }
}
