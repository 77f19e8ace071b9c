/*
 * Loads two prefabs as children of this object on separate frames. The first Update creates the
 * planets prefab and returns; the next creates the timeline prefab and marks the
 * GameAgentReadyInFrames as ready. After that, both flags stay set and Update does nothing.
 */
using Melvorio;
using UnityEngine;

public class ArmadaLoader : MonoBehaviour {
    public GameAgentReadyInFrames GameAgentReadyInFrames;

    // Prefabs to load
    public GameObject TimelinePrefab;
    public GameObject PlanetsPrefab;

    private bool timelineLoaded;
    private bool planetsLoaded;

    void Update() {
        if (!planetsLoaded) {
            planetsLoaded = true;
            Instantiate(PlanetsPrefab, Vector3.zero, Quaternion.identity, transform);
            return;
        }

        if (!timelineLoaded) {
            timelineLoaded = true;
            Instantiate(TimelinePrefab, Vector3.zero, Quaternion.identity, transform);

            GameAgentReadyInFrames.MarkAsReady();
        }
    }
}
