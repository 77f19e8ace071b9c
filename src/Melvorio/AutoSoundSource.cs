/*
 * Plays an AudioSource with linear volume fades. FadeIn restarts playback from silence and FadeOut
 * ramps down to a stop, while Update advances whichever fade is active each frame. The volume read
 * in Awake is the target level for every fade-in.
 */
using UnityEngine;

namespace Melvorio
{
    public class AutoSoundSource : MonoBehaviour
    {
        [SerializeField]
        private AudioSource source;

        [SerializeField]
        private float fadeInTime = 0.3f;

        [SerializeField]
        private float fadeOutTime = 0.1f;

        private float volume;
        private float fadeOutVolume;
        private float counter;

        private const int IDLE = 0, IN = 1, OUT = 2;
        private int state;


        void Awake()
        {
            // Read before any fade changes the source, since fades overwrite source.volume and
            // this field is then the only record of the full level.
            this.volume = this.source.volume;
        }

        public void FadeIn()
        {
            this.counter = 0f;
            this.source.volume = 0f;
            this.source.Play();
            this.state = IN;
        }

        public void FadeOut()
        {
            this.counter = 0f;
            this.state = OUT;
            // The fade-out starts from the current level, so one begun halfway through a fade-in
            // ramps down from that point.
            this.fadeOutVolume = this.source.volume;
        }

        void Update()
        {
            if (this.state == IN)
            {
                this.counter += Time.deltaTime;
                if (this.counter > this.fadeInTime)
                {
                    this.source.volume = this.volume;
                    this.state = IDLE;
                }
                else
                {
                    // For example, with fadeInTime 0.3 and counter 0.15, the volume is half the
                    // stored level.
                    this.source.volume = Mathf.Lerp(0.0f, this.volume, this.counter / this.fadeInTime);
                }
            }
            else if (this.state == OUT)
            {
                this.counter += Time.deltaTime;
                if (this.counter > this.fadeOutTime)
                {
                    this.source.volume = 0f;
                    this.source.Stop();
                    this.state = IDLE;
                }
                else
                {
                    this.source.volume = Mathf.Lerp(this.fadeOutVolume, 0.0f, this.counter / this.fadeOutTime);
                }
            }
        }
    }
}
