/*
 * Exposes one field of a game agent, chosen by attr, as a float that can be read, written, stored
 * and edited. GetValue and SetValue convert between the agent's bool and int fields and floats.
 * WriteSerial and ReadSerial store the choice as a type id, a version and the enum's integer
 * value. EditDraw lets the field be picked from a popup.
 */
using UnityEngine;

namespace Melvorio
{
    public class FSAgent : FloatSource
    {
        public Attributes attr = Attributes.playerIndex;

        /// <summary>
        /// Stored by its integer value, so inserting or reordering members changes what previously
        /// written data reads back as.
        /// </summary>
        public enum Attributes
        {
            destroyAfterFrame,
            playerIndex,
            attackteam,
            defendteam,
            pleaseRespawn,
            gameteam,
            orderAdded,

        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            // Writes type id 1 and version 0 ahead of the attribute; ReadSerial reads both back
            // but does not check them.
            w.AddInt(1);
            w.AddInt(0);
            w.AddInt((int)attr);
        }
        public static FSAgent ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt(); // type id
            r.GetNextInt(); // version id
            return new FSAgent()
            {
                attr = (FSAgent.Attributes)r.GetNextInt(),
            };
        }

        public override void EditDraw(EditDrawer ed)
        {
            this.attr = (FSAgent.Attributes)ed.EnumPopup(
                "Agent",
                this.attr,
                GUILayout.MaxWidth(150f)
            );
        }

        public override float GetValue(GameAgent ga)
        {
            switch(this.attr)
            {
                case Attributes.destroyAfterFrame:
                    // Bools become 1 or 0, and int fields are converted directly, so a playerIndex
                    // of 3 reads as 3.
                    return ga.destroyAfterFrame ? 1f : 0f;

                case Attributes.playerIndex:
                    return (float)(ga.playerIndex);
                case Attributes.attackteam:
                    return (float)(ga.attackteam);
                case Attributes.defendteam:
                    return (float)(ga.defendteam);
                case Attributes.pleaseRespawn:
                    return ga.pleaseRespawn ? 1f : 0f;
                case Attributes.gameteam:
                    return (float)(ga.gameteam);
                case Attributes.orderAdded:
                    return (float)(ga.addedToContextOrder);
            }
            // Every declared member returns above, so this is reached only by an attr value
            // outside the enum, such as one cast from unexpected stored data.
            return 0f;
        }
        public override void SetValue(float value, GameAgent ga)
        {
            switch(this.attr)
            {
                case Attributes.destroyAfterFrame:
                    // Any positive value sets the flag, so 0.5 gives true while 0 and -1 give
                    // false.
                    ga.destroyAfterFrame = value > 0f;
                    break;
                case Attributes.playerIndex:
                    // FloorToInt rounds down, so 2.9 becomes 2 and -0.5 becomes -1.
                    ga.playerIndex = Mathf.FloorToInt(value);
                    break;
                case Attributes.attackteam:
                    ga.attackteam = Mathf.FloorToInt(value);
                    break;
                case Attributes.defendteam:
                    ga.defendteam = Mathf.FloorToInt(value);
                    break;
                case Attributes.pleaseRespawn:
                    ga.pleaseRespawn = value > 0f;
                    break;
                case Attributes.gameteam:
                    ga.gameteam = Mathf.FloorToInt(value);
                    break;
                // The order in which the agent was added can be read but not written; writes to it
                // are ignored.
                case Attributes.orderAdded:
                    // do nothing
                    break;
                
            }
        }
    }
}
