using UnityEngine;




namespace QFX.IFX

{
    /// <summary>

    /// Describes an ability effect that is launched from an emitter

    /// towards a target transform or position.

    /// </summary>

    public interface IFX_IAnimatorAbility

    {

        Transform Emitter

        {

            get;

            set;

        }



        Vector3 TargetPosition

        {

            get;

            set;

        }



        Transform Target

        {

            get;

            set;

        }



        /// <summary>
        /// Starts the effect from Emitter towards the target, so assign Emitter and a target before
        /// calling this.
        /// </summary>
        void Launch();

    }

}
