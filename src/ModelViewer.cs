/*
 * Shows one of several character containers at a time, cycled with the arrow keys, and saves
 * screenshots named after the active container. C or Return captures the current one; holding Left
 * Shift instead starts a coroutine that visits each container in turn. While that coroutine runs,
 * routine is non-null and Update ignores all input.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;

// Put this script on an empty game object in your Model Viewer scene.
// Select Characters in the hierarchy of containers in your scene.

public class ModelViewer : MonoBehaviour
{
    [SerializeField] private Transform[] characterContainers;
    [SerializeField] private string __folderPath;

    private int __curIndex;
    private Coroutine routine;

    private int curIndex
    {
        get { return __curIndex; }
        set
        {
            // Deactivates the old container, then activates the new one; reassigning the current
            // index does nothing.
            if (value == __curIndex)
                return;

            characterContainers[__curIndex].gameObject.SetActive(false);
            characterContainers[__curIndex = value].gameObject.SetActive(true);
        }
    }


    private string folderPath
    {
        get
        {
            // Falls back to the application's persistent data folder when the configured path is
            // missing, logging the missing path.
            if (!Directory.Exists(__folderPath))
            {
                Debug.Log("Directory: " + __folderPath + " doesn't exist.");
                return Application.persistentDataPath;
            }

            return __folderPath;
        }
    }


    // Start is called before the first frame update

    void Start()
    {
        var i = 0;
        characterContainers[i++].gameObject.SetActive(true);

        for (; i < characterContainers.Length; i++)
            characterContainers[i].gameObject.SetActive(false);

        __curIndex = 0;
        routine = null;
    }

    void Capture()
    {
        // A container named Knight is saved as Knight.png in folderPath.
        var saveLocation = Path.Combine(folderPath, characterContainers[curIndex].gameObject.name + ".png");

        ScreenCapture.CaptureScreenshot(saveLocation);
        Debug.Log("Saved screenshot: " + saveLocation);
    }
    IEnumerator CaptureAll()
    {

        for (int i = 0; i < characterContainers.Length; i++)
        {
            curIndex = i;
            // Waits a quarter second after switching so the new container is shown before the
            // screenshot.
            yield return new WaitForSeconds(0.25f);

            Capture();
            yield return null;
        }

        Debug.Log("Done capturing all.");
        routine = null;
    }

    // Update is called once per frame
    void Update()
    {
        if (routine != null)
            return;

        if (Input.GetKeyDown(KeyCode.RightArrow))
            curIndex = (curIndex + 1) % characterContainers.Length;

        if (Input.GetKeyDown(KeyCode.LeftArrow))
            curIndex = curIndex == 0 ? characterContainers.Length - 1 : curIndex - 1;

        if (Input.GetKeyDown(KeyCode.C) || Input.GetKeyDown(KeyCode.Return))
        {
            if (Input.GetKey(KeyCode.LeftShift))
                routine = StartCoroutine(CaptureAll());
            else
                Capture();
        }
    }
}
