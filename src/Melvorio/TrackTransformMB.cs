using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Keeps this object on a tracked point each update.
    /// </summary>
    public class TrackTransformMB : UpdateMe
    {
        public TrackTransform tracking = new TrackTransform();

        public override void upd(float dt)
        {
            if (tracking.track != null)
            {
                transform.position = tracking.GetPoint();
            }
        }
    }
}
