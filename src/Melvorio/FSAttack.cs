/*
 * Reads and writes one attack value of a GameAgent as a float, chosen by attr, and saves that
 * choice as a record of three ints. ReadSerial consumes the same three ints that WriteSerial emits
 * and keeps only the last one. EditDraw changes attr from an editor popup. An agent with no attack
 * component reads as 0 and ignores writes.
 */
using System;
using Melvorio;
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
    public class FSAttack : FloatSource
    {
        public FSAttack.Attributes attr;

        /// <summary>
        /// Skips the two leading ints without checking them and casts the third straight to
        /// Attributes, so a number with no member makes GetValue return 0 and SetValue do nothing.
        /// </summary>
        public static FSAttack ReadSerial(Reader r)
        {
            // Next of each category. Ignore category key atm
            r.GetNextInt();

            // String key
            r.GetNextInt();

            FSAttack fs = new FSAttack();
            fs.attr = (FSAttack.Attributes)r.GetNextInt();

            return fs;
        }

        public override void WriteSerial(Writer w)
        {
            // The order must match ReadSerial: two ints that it skips, then attr as its enum
            // number.
            w.AddInt(3);
            w.AddInt(0);
            w.AddInt((int)this.attr);
        }

        public override void EditDraw(EditDrawer ed)
        {
            this.attr = (FSAttack.Attributes)ed.EnumPopup("Attack", this.attr, new GUILayoutOption[]
            {
                GUILayout.MaxWidth(150f)
            });
        }

		public override float GetValue(GameAgent ga)
		{
			GameAgentAttack gameAgentAttack;
			if (!ga.TryGetAttack(out gameAgentAttack))
			{
				return 0f;
			}
			switch (this.attr)
			{
				case FSAttack.Attributes.unIgnoreFrames:
					return gameAgentAttack.liveconfig.unIgnoreFrames;
				case FSAttack.Attributes.dmgmult:
					return gameAgentAttack.liveconfig.dmgmult;
				case FSAttack.Attributes.kbmult:
					return gameAgentAttack.liveconfig.kbmult;
				case FSAttack.Attributes.numberOfHitboxes:
					return (float)gameAgentAttack.HitBoxCount;
				default:
					return 0f;
			}
		}

        public override void SetValue(float value, GameAgent ga)
        {
            GameAgentAttack gameAgentAttack;
            if (!ga.TryGetAttack(out gameAgentAttack))
            {
                return;
            }
            switch (this.attr)
            {
                case FSAttack.Attributes.unIgnoreFrames:
                    gameAgentAttack.liveconfig.unIgnoreFrames = value;
                    return;
                case FSAttack.Attributes.dmgmult:
                    gameAgentAttack.liveconfig.dmgmult = value;
                    return;
                case FSAttack.Attributes.kbmult:
                    gameAgentAttack.liveconfig.kbmult = value;
                    return;
                case FSAttack.Attributes.numberOfHitboxes:
                    // Clamps to 0..32 and then floors, so 40 gives 32, 3.7 gives 3 and -2 gives 0.
                    gameAgentAttack.SetHitBoxCount(Mathf.FloorToInt(Mathf.Clamp(value, 0f, 32f)));
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Saved by number with implicit values 0 to 3, so inserting a member before
        /// numberOfHitboxes would change what stored records mean.
        /// </summary>
        public enum Attributes
        {
            unIgnoreFrames,
            dmgmult,
            kbmult,
            numberOfHitboxes
        }
    }
}
