/*
 * Every frame, in edit mode too, sets the global shader float globalUnscaledTime to Time.time
 * divided by 20; the property ID is looked up once in Start.
 */
using UnityEngine;

namespace AllIn1SpriteShader
{
    [ExecuteInEditMode]
    public class SetGlobalTime : MonoBehaviour
    {
        private int globalTime;
        void Start()
        {
            globalTime = Shader.PropertyToID("globalUnscaledTime");
        }

        // Update is called once per frame
        void Update()
        {
            Shader.SetGlobalFloat(globalTime, Time.time / 20);
        }
    }
}
