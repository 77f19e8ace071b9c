using UnityEngine;


 

namespace Melvorio

{
    /// <summary>

    /// Common special events that can be used to control game flow

    /// outside of the normal game play. You can apply any number of

    /// these events to the list of current events whenever you want.

    /// but the main Character/Stage scripts are all designed to respond

    /// to the following events:

    /// </summary>

    public enum GIEV

    {

        /// <summary>
        /// None is zero, so (events &amp; GIEV.None) never tests true. Compare the whole value with
        /// zero instead.
        /// </summary>
        None = 0 << 0, // Do nothing at all

        Unplugged = 1 << 0, // Player unplugged their controller

        /// <summary>
        /// Bits combine with OR. ActionFromFrame | Grounded is 66.
        /// </summary>
        ActionFromFrame = 1 << 1, // Start new action from frame N

        SpecialFromFrame = 1 << 2, // Start special from frame N

        OffenseFromFrame = 1 << 3, // Start attack from frame N

        DefenseFromFrame = 1 << 4, // Start defense from latest frame

        JumpFromFrame = 1 << 5, // Start jump from latest frame

        Grounded = 1 << 6, // Ground suddenly appears

    }

}
