/*
 * Checks whether a 2D position has crossed this object's position along one axis, with the side
 * chosen by the zone setting.
 */
namespace Melvorio
{
    using UnityEngine;

    public class Blastzone : MonoBehaviour
    {
        public enum ZoneType { None, Bottom, Top, Left, Right, InstaKill };
        public ZoneType zone = ZoneType.Bottom;

        public bool Blast(Vector2 pos)
        {
            // Each case compares a single coordinate with the transform's position; None and
            // InstaKill reach the final return and give false.
            switch (this.zone)
            {
                case ZoneType.Bottom:
                    return pos.y < this.transform.position.y;
                case ZoneType.Top:
                    return pos.y > this.transform.position.y;
                case ZoneType.Left:
                    return pos.x < this.transform.position.x;
                case ZoneType.Right:
                    return pos.x > this.transform.position.x;
            }

            return false;
        }
    }
}
