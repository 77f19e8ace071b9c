/*
 * Plays the clip named after this object on the first Animation under the Characters object,
 * unless ModelViewer2.PoseMode is set.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

// This script simply plays the animation of the selected character when the app is started.
public class MV_Animator : MonoBehaviour
{
    GameObject characters, backdrops;
    Animation cached;

    void Awake()
    {
        characters = GameObject.Find("Characters");
        backdrops = GameObject.Find("Backdrops");
    }

    public void Play()
    {
        if (ModelViewer2.PoseMode)
            return;

        var str = gameObject.name;

        // Names starting with "air" drop the backdrops two units; any other name puts them back at
        // the origin.
        backdrops.transform.position = new Vector3(0f, str.StartsWith("air") ? -2f : 0f, 0f);

        if (cached != null)
            cached.Play(str);
    }

    void OnEnable()
    {
        cached = characters.GetComponentInChildren<Animation>();

        Play();
    }

    private void Update()
    {
        if (ModelViewer2.PoseMode)
            return;

        // Re-finds the Animation when the cached one is destroyed or deactivated, such as after a
        // character switch.
        if (!cached || !cached.gameObject.activeInHierarchy)
        {
            cached = characters.GetComponentInChildren<Animation>();

            Play();
        }

        if (cached != null && !cached.isPlaying && Input.GetKeyDown(KeyCode.E))
            Play();
    }
}
