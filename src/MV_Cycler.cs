/*
 * Keeps one child of container active and lets two keys, by default the arrow keys, move that
 * choice forward or back with wraparound. ModelViewer2 sets Viewer and drives CurrentIndex during
 * batch captures.
 */
using UnityEngine;
using UnityEngine.Assertions;

public class MV_Cycler : MonoBehaviour
{
    [SerializeField] private Transform container;
    [SerializeField] private KeyCode nextKey = KeyCode.RightArrow;
    [SerializeField] private KeyCode previousKey = KeyCode.LeftArrow;

    private int __curIndex = 0;
    public int CurrentIndex
    {
        get { return __curIndex; }
        set
        {
            // Deactivates the old child before activating the new one; assigning the current index
            // leaves the hierarchy untouched.
            if (value == __curIndex)
                return;

            container.GetChild(__curIndex).gameObject.SetActive(false);
            container.GetChild(__curIndex = value).gameObject.SetActive(true);
        }
    }
    public string CurrentName => container.GetChild(CurrentIndex).gameObject.name;
    public int Count => container.childCount;

    public ModelViewer2 Viewer { get; set; }

    // Start is called before the first frame update
    void Start()
    {
        var i = 0;
        container.GetChild(i++).gameObject.SetActive(true);

        for (; i < container.childCount; i++)
            container.GetChild(i).gameObject.SetActive(false);

        __curIndex = 0;
    }

    public void Next()
    {
        CurrentIndex = (CurrentIndex + 1) % Count;
    }
    public void Prev()
    {
        // With Count 3, Prev from 0 goes to 2 and Next from 2 goes back to 0.
        CurrentIndex = CurrentIndex == 0 ? Count - 1 : CurrentIndex - 1;
    }

    // Update is called once per frame
    void Update()
    {
        if (ModelViewer2.PoseMode)
            return;

        // Key input is ignored while the viewer's capture routine runs, so a batch capture's
        // combinations are not disturbed.
        if (Viewer != null && Viewer.Routine != null)
            return;

        if (Input.GetKeyDown(nextKey))
            Next();
        if (Input.GetKeyDown(previousKey))
            Prev();
    }
}
