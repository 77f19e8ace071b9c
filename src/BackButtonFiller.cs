/*
 * Drives a hold-to-go-back bar. While PressingBack is set, the mask widens each frame at
 * fillSpeed; otherwise it shrinks at drainSpeed. Filled reports whether the mask has reached its
 * authored width, so callers set PressingBack and poll Filled.
 */
using UnityEngine;
using UnityEngine.UI;

public class BackButtonFiller : MonoBehaviour
{
    [SerializeField] RectTransform maskRectTransform;
    [SerializeField] float fillSpeed;
    [SerializeField] float drainSpeed;

    bool filling;

    float filledWidth;

    public bool PressingBack { get; set; }
    public bool Filled { get; set; }

    // Start is called before the first frame update
    void Start()
    {
        //starts at 0
        filledWidth = maskRectTransform.rect.width;
        // The authored width is recorded first as the full target, so collapsing the mask to zero
        // here does not lose it.
        maskRectTransform.sizeDelta = new Vector2(0, maskRectTransform.rect.height);
    }

    // Update is called once per frame
    void Update()
    {
        if (PressingBack)
        {
            filling = true;
        }
        else
        {
            filling = false;
        }
        if (filling)
        {
            Fill();
        }
        else
        {
            Drain();
        }

        // Fill clamps at filledWidth, so this test becomes true once the bar is full. For example,
        // with fillSpeed 200 and a 100-wide mask, it takes about 0.5 s of holding.
        if (maskRectTransform.rect.width >= filledWidth)
        {
            Filled = true;
        }
        else
        {
            Filled = false;
        }
    }

    private void Fill()
    {
        float x = maskRectTransform.rect.width;
        x += fillSpeed * Time.deltaTime;
        if (x > filledWidth)
        {
            x = filledWidth;
        }
        maskRectTransform.sizeDelta = new Vector2(x, maskRectTransform.rect.height);
    }

    private void Drain()
    {
        float x = maskRectTransform.rect.width;
        x -= drainSpeed * Time.deltaTime;
        if (x < 0)
        {
            x = 0;
        }
        maskRectTransform.sizeDelta = new Vector2(x, maskRectTransform.rect.height);
    }
}
