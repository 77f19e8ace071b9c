/*
 * Fades the referenced AutoSoundSource in when this component is enabled and out when it is
 * disabled.
 */
using UnityEngine;

namespace Melvorio
{
    public class AutoSound : MonoBehaviour
    {
        [SerializeField]
        AutoSoundSource source;

        private void OnEnable()
        {
            source.FadeIn();
        }

        private void OnDisable()
        {
            source.FadeOut();
        }
    }
}
