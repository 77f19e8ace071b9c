/*
 * Each frame, sends this object's world position to GameSound.Instance as the audio listener
 * position.
 */
using UnityEngine;


namespace Melvorio
{

    public class UpdateAudioListenerPos : MonoBehaviour
    {
        void Update()
        {
            GameSound.Instance.SetListenerPosition(transform.position);
        }
    }
}
