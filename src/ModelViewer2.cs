/*
 * Gathers the MV_Cycler children, each choosing among one set of options, rotates the character
 * container, and saves screenshots named from the cyclers' current choices. A single capture hides
 * the canvas around the shot, while Shift plus capture hands the cyclers to MV_CaptureAll to shoot
 * every combination. Routine marks a running capture, during which this Update and the cyclers
 * ignore input. The static PoseMode flag switches between the backdrop and pose containers.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Text;
using System.Collections;
using System.IO;

// It is a flexible script that repeats itself across a series of folders (characters).
// The controls that apply to all characters you choose are applied.
// Examples would be backgrounds, rotation, etc.

public class ModelViewer2 : MonoBehaviour
{
    public static bool PoseMode = true;

    [SerializeField] private string __folderPath;

    [SerializeField] private Transform characterContainer;
    [SerializeField] private Canvas canvas;
    [SerializeField] private GameObject backdropContainer, poseModeContainer;
    [SerializeField] private float rotationSpeed = 90;

    private MV_CaptureAll captureAll;
    private MV_Cycler[] cyclers;

    private string folderPath
    {
        get
        {
            if (!Directory.Exists(__folderPath))
            {
                Debug.Log("Directory: " + __folderPath + " doesn't exist.");
                return Application.persistentDataPath;
            }

            return __folderPath;
        }
    }
    public Coroutine Routine { get; private set; }
    private void Awake()
    {
        cyclers = GetComponentsInChildren<MV_Cycler>();

        // asign each cycler this viewer, for reference.
        foreach(var c in cyclers)
            c.Viewer = this;

        // Requires an MV_CaptureAll on the same object; it gets this viewer so it can call Capture
        // for each combination.
        captureAll = GetComponent<MV_CaptureAll>();
        captureAll.Viewer = this;

        Routine = null;

        backdropContainer.gameObject.SetActive(!PoseMode);
        poseModeContainer.SetActive(PoseMode);
    }

    /// <summary>
    /// Joins each cycler's current child name, spaces removed, with underscores: names Hero A and
    /// Forest give HeroA_Forest.png.
    /// </summary>
    private string getScreenshotName()
    {
        var str = new StringBuilder();
        for (int i = 0; i < cyclers.Length; i++)
        {
            if (i != 0) str.Append("_");
            str.Append(cyclers[i].CurrentName.Replace(" ", ""));
        }

        str.Append(".png");

        return str.ToString();
    }
    public void Capture()
    {
        var saveLocation = Path.Combine(folderPath, getScreenshotName());

        ScreenCapture.CaptureScreenshot(saveLocation);
        Debug.Log("Saved screenshot: " + saveLocation);
    }

    public void RotateCounter()
    {
        var euler = characterContainer.transform.localRotation.eulerAngles;

        // rotationSpeed is in degrees per second; at the default 90 and 60 frames per second, each
        // frame turns 1.5 degrees.
        euler.y -= Time.deltaTime * rotationSpeed;

        // wrap around
        if (euler.y < -360)
            euler.y += 360;

        characterContainer.transform.localRotation = Quaternion.Euler(euler);
    }
    public void RotateClockwise()
    {
        var euler = characterContainer.transform.localRotation.eulerAngles;

        euler.y += Time.deltaTime * rotationSpeed;

        // wrap around
        if (euler.y > 360)
            euler.y -= 360;

        characterContainer.transform.localRotation = Quaternion.Euler(euler);
    }


    IEnumerator Screencap()
    {
        // Disable canvas and wait a frame
        canvas.gameObject.SetActive(false);

        // The canvas is hidden one frame before Capture so the UI is not in the shot, and one more
        // frame passes after it before the canvas returns.
        yield return null;

        // Save screenshot
        Capture();

        yield return null;

        // enable canvas again
        canvas.gameObject.SetActive(true);

        Routine = null;
    }

    void Update()
    {
        if (Routine != null)
            return;

        if (Input.GetKeyDown(KeyCode.C) || Input.GetKeyDown(KeyCode.Return))
        {
            // The callback clears Routine once every combination is captured, which re-enables
            // input here and in the cyclers.
            if (Input.GetKey(KeyCode.LeftShift))
                Routine = StartCoroutine(captureAll.Do(cyclers, () => Routine = null));
            else
                Routine = StartCoroutine(Screencap());
        }

        // GetKey rather than GetKeyDown, so holding an arrow keeps rotating; rotation is not
        // blocked by pose mode.
        if (Input.GetKey(KeyCode.LeftArrow))
            RotateCounter();
        if (Input.GetKey(KeyCode.RightArrow))
            RotateClockwise();
    }

    public void ReplayAnimation()
    {
        FindObjectOfType<MV_Animator>()?.Play();
    }

    public void SwitchMode()
    {
        // Flips PoseMode first, then shows the backdrops only when pose mode is now off.
        backdropContainer.gameObject.SetActive(!(PoseMode = !PoseMode));
        poseModeContainer.SetActive(PoseMode);
    }
}
