/*
 * Wraps another GameFX and drives both it and itself at a fixed step of timeScale sixtieths per
 * update, ignoring the step it is given; for example, timeScale 2 advances 1/30 per call. restart
 * and SetElapsed reach both effects, and doneOnLength chooses whose Done is reported.
 */
using UnityEngine;

namespace Melvorio
{
    public class FXConstantRate : GameFX
    {
        public GameFX fx;
        public float timeScale = 1f;
        public bool doneOnLength;
        public override void upd(float dt_f)
        {
            float thisdt = (1f / 60f) * timeScale;
            base.upd(thisdt);
            fx.upd(thisdt);
        }
        public override void restart()
        {
            base.restart();
            fx.restart();
        }
        public override bool Done
        {
            get
            {
                if (doneOnLength)
                {
                    return base.Done;
                }
                else
                {
                    return fx.Done;
                }
            }
        }
        public override void SetElapsed(float elapsed)
        {
            base.SetElapsed(elapsed);
            fx.SetElapsed(elapsed);
        }
    }
}
