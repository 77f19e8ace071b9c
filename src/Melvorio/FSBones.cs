/*
 * Exposes one setting of an agent's live bone configuration as a float, using the same read,
 * write, store and edit pattern as the other float sources. When the agent has no bones part,
 * reads give 0 and writes are ignored.
 */
using UnityEngine;

namespace Melvorio
{
    public class FSBones : FloatSource
    {
        /// <summary>
        /// New instances target tiltAngle unless ReadSerial or the editor sets another value.
        /// </summary>
        public Attributes attr = Attributes.tiltAngle;

        /// <summary>
        /// Saved as its integer value, so the member order must stay stable for stored data to read
        /// back correctly.
        /// </summary>
        public enum Attributes
        {
            rotationAngle,
            lookAngle,
            tiltAngle,
            mirrorByDirection,
            offsetX,
            offsetY,
        }

        public override float GetValue(GameAgent ga)
        {
            GameAgentBones gab;
            if (ga.TryGetBones(out gab))
            {
                switch (this.attr)
                {
                    case Attributes.rotationAngle:
                        return gab.liveconfig.rotationAngle;
                    case Attributes.lookAngle:
                        return gab.liveconfig.lookAngle;
                    case Attributes.tiltAngle:
                        return gab.liveconfig.tiltAngle;
                    case Attributes.mirrorByDirection:
                        // The mirror flag reads as 1 or 0; angles and offsets are returned as
                        // stored.
                        return gab.liveconfig.mirrorByDirection ? 1f : 0f;

                    case Attributes.offsetX:
                        return gab.liveconfig.offset.x;
                    case Attributes.offsetY:
                        return gab.liveconfig.offset.y;

                }
            }
            return 0f;
        }

        public override void SetValue(float value, GameAgent ga)
        {
            GameAgentBones gab;
            if (ga.TryGetBones(out gab))
            {
                switch(this.attr)
                {
                    case Attributes.rotationAngle:
                        gab.liveconfig.rotationAngle = value;
                        break;
                    case Attributes.lookAngle:
                        gab.liveconfig.lookAngle = value;
                        break;
                    case Attributes.tiltAngle:
                        gab.liveconfig.tiltAngle = value;
                        break;
                    case Attributes.mirrorByDirection:
                        // Only a positive value turns mirroring on, so 1 mirrors while 0 or any
                        // negative number clears it.
                        gab.liveconfig.mirrorByDirection = value > 0f;
                        break;

                    case Attributes.offsetX:
                        // Each offset axis is set on its own, leaving the other axis unchanged.
                        gab.liveconfig.offset.x = value;
                        break;
                    case Attributes.offsetY:
                        gab.liveconfig.offset.y = value;
                        break;
                }
            }
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            // Type id 2 and version 0 come first; ReadSerial reads both and takes the next integer
            // as the attribute.
            w.AddInt(2);
            w.AddInt(0);
            w.AddInt((int)attr);
        }
        public static FSBones ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt(); // type id
            r.GetNextInt(); // version id
            return new FSBones()
            {
                attr = (FSBones.Attributes)r.GetNextInt(),
            };
        }
        public override void EditDraw(EditDrawer ed)
        {
            this.attr = (FSBones.Attributes)ed.EnumPopup(
                "Bones",
                this.attr,
                GUILayout.MaxWidth(150f)
            ); 
        }
    }
}
