/*
 * Draws the selected easing curve as editor gizmos: a 10-unit square outlines the unit range, and
 * the curve from EliasEase.Evaluate(0, 1, t) is plotted with x = t·10 and y = result·10, so t =
 * 0.5 with result 0.5 lands at (5, 5).
 */
using UnityEngine;

namespace Melvorio
{
    public class VisualizeEasings : MonoBehaviour
    {
        public EliasEase.Ease ease;
        void OnDrawGizmos()
        {
            Vector3 offset = this.transform.position;
            GizmosUtility.DrawGizmoLine(offset, offset + Vector3.up * 10, XKCDColors.Blueberry);
            GizmosUtility.DrawGizmoLine(offset + Vector3.up * 10, offset + Vector3.up * 10 + Vector3.right * 10, XKCDColors.Blueberry);
            GizmosUtility.DrawGizmoLine(offset + Vector3.up * 10 + Vector3.right * 10, offset + Vector3.right * 10, XKCDColors.Blueberry);
            GizmosUtility.DrawGizmoLine(offset, offset + Vector3.right * 10, XKCDColors.Blueberry);

            float interpOld = -0.5f; // Start preview at negative time that will clamp as 0
            float resultOld = EliasEase.Evaluate(0, 1, interpOld, this.ease);
            Vector3 old = new Vector3(interpOld * 10, resultOld * 10, 0);
            Vector3 ptr = old;
            // Starting at -0.5f, investigate an interpolation value of well over 1 to clamp the easer proper
            for (int i = -50; i < 151; i++)
            {
                // i runs from -50 to 150, sampling t from -0.5 to 1.5 in 0.01 steps, so the curve
                // extends half a unit past each side of the square and shows how the ease behaves
                // outside 0 to 1; the first segment starts and ends at t = -0.5.
                float interpNew = (i / 100f);
                float resultNew = EliasEase.Evaluate(0, 1, interpNew, this.ease);
                ptr.x = interpNew * 10;
                ptr.y = resultNew * 10;
                GizmosUtility.DrawGizmoLine(offset + old, offset + ptr, XKCDColors.RedOrange);
                old = ptr;
                interpOld = interpNew;
                resultOld = resultNew;
            }
        }
    }
}
