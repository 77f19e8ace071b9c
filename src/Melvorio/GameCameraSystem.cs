/*
 * Moves the game camera each frame to frame the agents, with shakes and punches added as an
 * offset. SetupCameraEnclosure must supply the stage and enclosure rectangles first. Shake and
 * PunchDir queue timed effects, which UpdateCamera advances by one sixtieth of a second per call
 * and drops when done. UpdateCamera then builds a box from the agents' camera extents, goals and
 * respawn point, limits it against the stage rectangle, and hands it to the camera point to snap
 * to or move toward.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    [System.Serializable]
    public class GameCameraSystem
    {
        [SerializeField]
        GameCameraPoint camPt;

        List<Punch> punches = new List<Punch>();
        List<Shaking> shakes = new List<Shaking>();
        /// <summary>
        /// Strongest shake intensity from the last UpdateCamera; zero or below means no shake is
        /// running.
        /// </summary>
        float shake = 0f;
        float shakeSin = 0f;

        List<GameAgentCameraInfo> caminfos = new List<GameAgentCameraInfo>();

        AABB2D stageRect, cameraRect;
        float minDist;

        public Transform CameraTransform { get { return camPt.cam; } }

        public void SetCameraForOnline(Camera cam)
        {
            camPt.renderCam = cam;
        }

        public struct Punch
        {
            public Vector3 punchDir;
            public float timeSeconds; public float timeElapsed;
        }

        public struct Shaking
        {
            public float intensity;
            public float timeSeconds; public float timeElapsed;
        }

        public AABB2D CameraViewZone { get { return cameraRect; } }

        public Camera GetCamera()
        {
            return camPt.renderCam;
        }

        public void SetCameraAngle(Transform t)
        {
            // Copies the given transform's pose and clears any punch offset left on the punch
            // point.
            camPt.cam.position = t.position;
            camPt.cam.rotation = t.rotation;
            camPt.punchPt.localPosition = Vector3.zero;
        }

        public void ImitateCamera(GameCameraSystem gcs)
        {
            camPt.ImitateCamera(gcs.camPt);
        }

        public void DestroyCleanUp()
        {
            // Resetting shake makes the next Shake restart the wave phase.
            shake = 0f;
            punches.Clear();
            shakes.Clear();
            caminfos.Clear();
        }

        public void SetupCameraEnclosure(AABB2D stage, AABB2D enclose, float minDist)
        {
            stageRect = stage;
            cameraRect = enclose;
            this.minDist = minDist;
        }

        public void Shake(float shakeseconds, float intensity = 1f)
        {
            // The wave phase restarts only when no shake is running, so a shake added during
            // another continues the current wave. A duration of zero or less becomes 0.1 seconds.
            if (shake <= 0f)
            {
                shakeSin = 0f;
            }
            shakes.Add(new Shaking()
            {
                intensity = intensity,
                timeSeconds = shakeseconds > 0 ? shakeseconds : 0.1f,
                timeElapsed = 0f
            });
        }

        public void PunchDir(Vector3 size, float seconds)
        {
            punches.Add(new Punch()
            {
                punchDir = size,
                timeSeconds = seconds > 0 ? seconds : 0.1f,
                timeElapsed = 0f
            });
        }

        public void UpdateCamera(GameAgent[] agents, bool snap, GameInstance context)
        {
            bool includeRespawnPoint = false;

            Vector3 sum = Vector3.zero;

            // GO THROUGH ALL THE SHAKES
            float maxintensity = 0f;
            for (int i = shakes.Count - 1; i > -1; --i)
            {
                var s = shakes[i];
                // Intensity is taken before time advances and fades linearly: intensity 2 over 0.5
                // seconds is 1 after 15 calls. Looping backward lets RemoveAt run without skipping
                // an entry.
                float intensity = s.intensity * (1f - s.timeElapsed / s.timeSeconds);
                s.timeElapsed += (1f / 60f);
                if (s.timeElapsed >= s.timeSeconds)
                {
                    shakes.RemoveAt(i);
                }
                else
                {
                    shakes[i] = s;
                }
                if (intensity > maxintensity) maxintensity = intensity;
            }
            // The phase advances by the strongest intensity, capped at one radian per call, and
            // wraps at 2π; the offset is vertical and at most 0.3 of that intensity.
            shakeSin += Mathf.Clamp01(maxintensity);
            shakeSin %= Mathf.PI * 2f;
            shake = maxintensity;
            sum = Mathf.Sin(shakeSin) * maxintensity * Vector3.up * 0.3f;

            // GO THROUGH ALL THE PUNCHES
            for (int i = punches.Count - 1; i > -1; --i)
            {
                var s = punches[i];
                Vector3 punch = s.punchDir * EliasEase.Evaluate(0f, 1f, s.timeElapsed / s.timeSeconds, EliasEase.Ease.PunchElastic);
                s.timeElapsed += (1f / 60f);
                if (s.timeElapsed >= s.timeSeconds)
                {
                    punches.RemoveAt(i);
                }
                else
                {
                    punches[i] = s;
                }
                sum = VectorUtility.PushOut(sum, punch);
            }
            camPt.punch = sum;

            caminfos.Clear();
            for (int i = 0; i < agents.Length; ++i)
            {
                GameAgentCameraInfo camrect;
                if (agents[i].TryGetCameraInfo(out camrect))
                {
                    caminfos.Add(camrect);
                }
            }

            int caminfocount = caminfos.Count;
            AABB2D allquadrants = AABB2D.Default;
            // With no camera info at all, the framed box is the whole enclosure; otherwise only
            // entries with activeInclude count, and dontIncludeVertical ones widen it along x
            // only.
            if (caminfocount == 0)
            {
                allquadrants = cameraRect;
            }
            else
            {
                for (int i = 0; i < caminfocount; ++i)
                {
                    var di = caminfos[i];
                    if (di.liveconfig.activeInclude)
                    {
                        if (di.liveconfig.dontIncludeVertical)
                        {
                            allquadrants.IncludeOnlyX(di.GetCamExtents());
                        } else
                        {
                            allquadrants.Include(di.GetCamExtents());
                        }
                        if (di.liveconfig.includeRespawnPoint) includeRespawnPoint = true;
                    }
                }
            }

            if(context.sports.sportsMode && context.sports.hasGoals)
            {
                allquadrants.Include(context.sports.goalBbox);
            }

            if (includeRespawnPoint)
            {
                Vector2 resp = context.stage.GetRespawnPoint();
                // Three points 5 units above, left and right of the respawn point keep room around
                // it in view.
                allquadrants.Include(resp + Vector2.up * 5f);
                allquadrants.Include(resp + Vector2.left * 5f);
                allquadrants.Include(resp + Vector2.right * 5f);
            }

            // Each edge is kept from passing the stage rectangle's opposite edge, so the framed
            // box cannot lie wholly outside the stage; topl is the upper-left corner.
            if (allquadrants.topl.y < stageRect.botr.y)
                allquadrants.topl.y = stageRect.botr.y;
            if (allquadrants.botr.y > stageRect.topl.y)
                allquadrants.botr.y = stageRect.topl.y;
            if (allquadrants.topl.x > stageRect.botr.x)
                allquadrants.topl.x = stageRect.botr.x;
            if (allquadrants.botr.x < stageRect.topl.x)
                allquadrants.botr.x = stageRect.topl.x;

            // Snap places the camera at once; otherwise it moves toward the fit position.
            if (snap)
            {
                camPt.SnapFitPosition(cameraRect, allquadrants, minDist);
            }
            else
            {
                camPt.MoveTowardsFitPosition(cameraRect, allquadrants, minDist);
            }
        }
    }
}
