/*
 * Steps the cyclers through every combination of their children, capturing one screenshot per
 * combination, then invokes the callback. Each Entry counts over one cycler's Count. The entries
 * are chained so that wrapping one advances the entry before it, like an odometer whose last digit
 * moves fastest.
 */
using System;
using System.Collections;
using UnityEngine;

public class MV_CaptureAll : MonoBehaviour
{
    public ModelViewer2 Viewer { get; set; }
    public IEnumerator Do(MV_Cycler[] cyclers, Action callback)
    {
        Entry[] entries = new Entry[cyclers.Length];
        for (int i = 0; i < entries.Length; i++)
        {
            entries[i] = new Entry()
            {
                Length = cyclers[i].Count,
                Overflow = i == 0 ? null : entries[i - 1].Next,
            };
        }


        do
        {
            for (int i = 0; i < cyclers.Length; i++)
            {
                cyclers[i].CurrentIndex = entries[i].Current;
            }

            // Waits a frame so the newly activated children show before Capture runs.
            yield return null;

            Viewer.Capture();

            // go to next, and check for overflow
        }
        while (entries[entries.Length - 1].Next());

        Debug.Log("Done capturing all.");
        callback?.Invoke();
    }

    private delegate bool nextFunc();
    private class Entry
    {
        public int Length;
        public int Current;
        public nextFunc Overflow;

        public bool Next()
        {
            // With Length 3, Current goes 1, 2, then hits 3, resets to 0 and carries into the
            // parent; the first entry has no parent, so its wrap ends the capture loop.
            if (++Current == Length) // go next
            {
                Current = 0; // reset

                if (Overflow == null) // can't go next
                    return false;

                return Overflow(); // go to my parent's next
            }

            return true; // i can go next
        }
    }
}
