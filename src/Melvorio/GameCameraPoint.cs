/*
 * Moves a camera so that a target rectangle in the XY plane fills a 16:9 view inside a bounding
 * rectangle, then aims it. The target is clipped to the bounds, padded to a minimum height, grown
 * to 16:9, shrunk and shifted back inside, and turned into a distance from the field of view. The
 * camera snaps there or steps toward it by a rate that mixes fixed speed with a fraction of the
 * remaining gap. The punch offset is then written to the punch point.
 */
namespace Melvorio
{
    using UnityEngine;

    public class GameCameraPoint : MonoBehaviour
    {
        public Camera renderCam;
        public Transform cam, punchPt;

        public Vector3 punch;
        [SerializeField] private float fov, verticalOffset;

        public float part, speed;

        public float zoomOutMultiplier;

        private const float aspect_16_9 = 16f / 9f;

        /// <summary>
        /// Copies position, rotation and punch offset from another point; fov, offsets and speeds
        /// are not copied.
        /// </summary>
        public void ImitateCamera(GameCameraPoint gcpt)
        {
            this.cam.position = gcpt.cam.position;
            this.cam.rotation = gcpt.cam.rotation;
            this.punchPt.localPosition = gcpt.punchPt.localPosition;
        }

        public void MoveTowardsFitPosition(AABB2D fitInto, AABB2D targetView, float minDist)
        {
            this.InternalMoveToFit(fitInto, targetView, minDist, false);
        }

        public void SnapFitPosition(AABB2D fitInto, AABB2D targetView, float minDist)
        {
            this.InternalMoveToFit(fitInto, targetView, minDist, true);
        }

        private void InternalMoveToFit(AABB2D fitInto, AABB2D targetView, float minDist, bool snap)
        {
            // The height this fov sees at minDist, e.g. fov 60 and minDist 10 give 2·10·tan 30° ≈
            // 11.55.
            float minHeight = 2f * minDist * Mathf.Tan(this.fov * 0.5f * Mathf.Deg2Rad);

            AABB2D box = AABB2D.Default;
            box.Include(targetView);

            // In these boxes topl holds the smaller x and the larger y, so y grows upward.
            if (box.topl.x < fitInto.topl.x) box.topl.x = fitInto.topl.x;
            if (box.topl.y > fitInto.topl.y) box.topl.y = fitInto.topl.y;
            if (box.botr.x > fitInto.botr.x) box.botr.x = fitInto.botr.x;
            if (box.botr.y < fitInto.botr.y) box.botr.y = fitInto.botr.y;

            if (box.height < minHeight)
            {
                float excessdist = (minHeight - box.height) * 0.5f;
                box.topl.y += excessdist;
                box.botr.y -= excessdist;
            }

            // Padding a zero-size side by half a unit each way keeps the aspect math below finite.
            if (box.width <= 0)
            {
                box.topl.x -= 0.5f;
                box.botr.x += 0.5f;
            }
            if (box.height <= 0)
            {
                box.topl.y += 0.5f;
                box.botr.y -= 0.5f;
            }

            float aspect = box.width / box.height;

            // Grows the short side to reach 16:9 about the center, e.g. a 4×4 box becomes about
            // 7.11×4 and an 8×2 box becomes 8×4.5.
            if (aspect < aspect_16_9)
            {
                float oldWidth = box.width;
                float newWidth = oldWidth / aspect * aspect_16_9;
                float excessWidth = (newWidth - oldWidth) * 0.5f;
                box.topl.x -= excessWidth;
                box.botr.x += excessWidth;
            }
            else
            {
                float oldHeight = box.height;
                float newHeight = oldHeight * aspect / aspect_16_9;
                float excessHeight = (newHeight - oldHeight) * 0.5f;
                box.topl.y += excessHeight;
                box.botr.y -= excessHeight;
            }

            // Oversized boxes are scaled uniformly about their center so the 16:9 shape is kept;
            // the height check repeats this vertically.
            if (box.width > fitInto.width)
            {
                float scale_down = fitInto.width / box.width;
                Vector2 pivot = box.center;
                Vector2 topl = (box.topl - pivot) * scale_down,
                        botr = (box.botr - pivot) * scale_down;
                box.topl = pivot + topl;
                box.botr = pivot + botr;
            }

            if (box.height > fitInto.height)
            {
                float scale_down = fitInto.height / box.height;
                Vector2 pivot = box.center;
                Vector2 topl = (box.topl - pivot) * scale_down,
                        botr = (box.botr - pivot) * scale_down;
                box.topl = pivot + topl;
                box.botr = pivot + botr;
            }

            // Shifts the box, without resizing it, back inside the bounds, correcting at most one
            // side per axis.
            if (box.topl.x < fitInto.topl.x)
            {
                float excess = fitInto.topl.x - box.topl.x;
                box.topl.x += excess;
                box.botr.x += excess;
            }
            else if (box.botr.x > fitInto.botr.x)
            {
                float excess = fitInto.botr.x - box.botr.x;
                box.topl.x += excess;
                box.botr.x += excess;
            }
            if (box.topl.y > fitInto.topl.y)
            {
                float excess = fitInto.topl.y - box.topl.y;
                box.topl.y += excess;
                box.botr.y += excess;
            }
            else if (box.botr.y < fitInto.botr.y)
            {
                float excess = fitInto.botr.y - box.botr.y;
                box.topl.y += excess;
                box.botr.y += excess;
            }

            // The distance at which the box height fills the vertical field of view; the camera
            // sits at negative z looking toward z = 0.
            float fitCameraDistance = box.height * 0.5f / Mathf.Tan(this.fov * 0.5f * Mathf.Deg2Rad);

            Vector3 targetFitPosition = box.center;
            targetFitPosition.z = -fitCameraDistance;
            targetFitPosition.y += this.verticalOffset;

            Vector3 position = this.cam.position;

            float diffz = targetFitPosition.z - position.z;
            // Moving closer uses bias 1 and moving away uses zoomOutMultiplier. The XY step uses
            // 1.5 times that multiplier whenever the target is lower.
            float forwardBias = diffz > 0f ? 1f : this.zoomOutMultiplier;
            float lateralBias = targetFitPosition.y < position.y ? this.zoomOutMultiplier * 1.5f : forwardBias;

            float longitudinalDiff = ((Vector2)targetFitPosition - (Vector2)position).magnitude;

            // The step is the larger of speed and part times the gap, divided by 60, e.g. speed 6,
            // part 2, gap 10 and bias 1 give max(6, 20)/60 ≈ 0.33.
            var maxXYdiff = lateralBias * this.speed;
            var maxXYdDiff = lateralBias * longitudinalDiff * this.part;

            var maxZdiff = forwardBias * this.speed;
            var maxZdDiff = forwardBias * Mathf.Abs(diffz) * this.part;

            // Snap passes float.MaxValue so MoveTowards lands exactly on the target.
            Vector2 newPosXY = Vector2.MoveTowards(position, targetFitPosition, snap ? float.MaxValue : Mathf.Max(maxXYdiff, maxXYdDiff) * (1f / 60f));
            float newPosZ = Mathf.MoveTowards(position.z, targetFitPosition.z, snap ? float.MaxValue : Mathf.Max(maxZdiff,maxZdDiff) * (1f / 60f));
            position = newPosXY;
            position.z = newPosZ;

            this.cam.position = position;

            // The look target is on the z = 0 plane, verticalOffset below the camera.
            position.z = 0f;
            position.y -= this.verticalOffset;
            this.cam.LookAt(position);

            this.punchPt.localPosition = this.punch;
        }
    }
}
