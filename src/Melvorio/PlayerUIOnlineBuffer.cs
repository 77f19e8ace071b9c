/*
 * Shows online buffer state with two rows of objects. Objects in the empty row are lit up to a
 * count, and objects in the full row are lit per bit of a mask.
 */
using UnityEngine;

namespace Melvorio
{
    public class PlayerUIOnlineBuffer : MonoBehaviour
    {
        public GameObject[] bufferEmptyObjs;
        public GameObject[] bufferFullObjs;

        public void SetBuffer(int range, uint fullFrames)
        {
            for (int i = 0; i < bufferEmptyObjs.Length; ++i)
            {
                bufferEmptyObjs[i].SetActive(i < range);
            }

            for (int i = 0; i < bufferFullObjs.Length; ++i)
            {
                // Bit i of fullFrames controls object i; for example, fullFrames 5 (binary 101)
                // shows objects 0 and 2.
                bufferFullObjs[i].SetActive((fullFrames & (1 << i)) != 0);
            }
        }
    }
}
