/*
 * Acts as the single sound-system component. It owns the static handle counter, routes effect
 * plays to the plain or sidechained AudioSourcePool, forwards interrupt and choke requests, and
 * drives the choke fade from Update. It also holds four volume levels from 0 to 1 and pushes them
 * to an AudioMixer as decibels at Start and whenever one changes. Its transform serves as both the
 * listener position and the parent of every pooled source.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace Melvorio
{
    public class GameSound : MonoBehaviour
    {
        public static GameSound Instance
        {
            get
            {
                // With no cached instance, the first GameSound found is kept and the GameObjects
                // of any others are destroyed. If there are none, a new object named SFX System is
                // created and kept across scene loads.
                if (GameSound._instance == null)
                {
                    GameSound[] gameSounds = Object.FindObjectsOfType<GameSound>();
                    if (gameSounds != null && gameSounds.Length > 0)
                    {
                        GameObject gameObject = gameSounds[0].gameObject;
                        GameSound._instance = gameSounds[0];
                        for (int i = 1; i < gameSounds.Length; i++)
                        {
                            Object.Destroy(gameSounds[i].gameObject);
                        }
                    }
                    else
                    {
                        GameObject gameObject2 = new GameObject("SFX System", new System.Type[]
                {
                    typeof(GameSound)
                });
                        GameSound._instance = gameObject2.GetComponent<GameSound>();
                        Object.DontDestroyOnLoad(gameObject2);
                    }
                }
                return GameSound._instance;
            }
        }

        /// <summary>
        /// Raised from Start, once the mixer is loaded and the volumes are applied.
        /// </summary>
        public static event System.Action<GameSound> OnInited;

        private void Start()
        {
            GameSound.RefreshMixerVolumes();
            GameSound.OnInited?.Invoke(this);
        }

        /// <summary>
        /// Levels from 0 to 1; each change is applied to the mixer through getDb.
        /// </summary>
        public float MasterVolume
        {
            get { return this.masterVolume; }
            set { this.masterVolume = value; GameSound.RefreshMixerVolumes(); }
        }

        public float MusicVolume
        {
            get { return this.musicVolume; }
            set { this.musicVolume = value; GameSound.RefreshMixerVolumes(); }
        }

        public float SoundVolume
        {
            get { return this.soundVolume; }
            set { this.soundVolume = value; GameSound.RefreshMixerVolumes(); }
        }

        public float AnnouncerVolume
        {
            get { return this.announcerVolume; }
            set { this.announcerVolume = value; GameSound.RefreshMixerVolumes(); }
        }

        /// <summary>
        /// The listener is this object: it follows the given position.
        /// </summary>
        public void SetListenerPosition(Vector3 position)
        {
            base.transform.position = position;
        }

        /// <summary>
        /// Maps a level to decibels on a cubic ease-out, clamping outside 0..1: t = (p-1)^3 + 1,
        /// then -80 to 0 dB, minus 0.1. For p = 0.5, t = 0.875 and the result is -10.1 dB; p = 0
        /// gives -80.1 and p = 1 gives -0.1.
        /// </summary>
        private static float getDb(float p)
        {
            float t = 0f;
            if (p > 1f)
            {
                t = 1f;
            }
            else if (p < 0f)
            {
                t = 0f;
            }
            else
            {
                p -= 1f;
                t = Mathf.Pow(p, 3f) + 1f;
            }
            return Mathf.Lerp(-80f, 0f, t) - 0.1f;
        }

        /// <summary>
        /// Loads the mixer asset only once and keeps it for later calls, then sets its exposed
        /// volume parameters from the instance's levels.
        /// </summary>
        public static void RefreshMixerVolumes()
        {
            if (GameSound.mixer == null)
            {
                GameSound.mixer = Resources.Load<AudioMixer>("Sound/Mixer");
            }
            // Levels are read from the singleton, not from the caller. Nothing is applied before
            // the singleton exists or if the mixer fails to load, and in that case loading is
            // retried on the next call.
            if (GameSound.mixer != null && GameSound._instance != null)
            {
                GameSound.mixer.SetFloat("MasterVolume", GameSound.getDb(GameSound._instance.masterVolume));
                GameSound.mixer.SetFloat("MusicVolume", GameSound.getDb(GameSound._instance.musicVolume));
                GameSound.mixer.SetFloat("SoundVolume", GameSound.getDb(GameSound._instance.soundVolume));
                GameSound.mixer.SetFloat("AnnouncerVolume", GameSound.getDb(GameSound._instance.announcerVolume));
            }
        }

        public void Interrupt(object obj)
        {
            AudioSourcePool.Interrupt(obj);
        }

        public void Interrupt(uint playHandle)
        {
            AudioSourcePool.Interrupt(playHandle);
        }

        public void Choke(object obj, string chokeId)
        {
            AudioSourcePool.Choke(obj, chokeId);
        }

        public uint PlaySFX(AudioClip clip, float volume, bool sidechained, float pitch = 1f, AudioSource staticSource = null, object obj = null, string chokedById = null, float delay = 0f)
        {
            // Every call advances the counter, even when a static source makes the returned handle
            // 0. The counter skips 0 on wraparound, so 0 is only returned for a static source.
            GameSound.sfxPlays += 1u;
            if (GameSound.sfxPlays == 0u)
            {
                GameSound.sfxPlays = 1u;
            }
            uint result = 0u;
            if (!sidechained)
            {
                this.PlaySFX(clip, out result, volume, pitch, staticSource, obj, chokedById, delay);
            }
            else
            {
                this.PlaySidechainedSfx(clip, out result, volume, pitch, staticSource, obj, chokedById, delay);
            }
            return result;
        }

        private void PlaySFX(AudioClip clip, out uint phandle, float volume = 1f, float pitch = 1f, AudioSource staticSource = null, object obj = null, string chokedById = null, float delay = 0f)
        {
            // A given staticSource is used as is and returns handle 0 without any pool entry being
            // recorded. Otherwise a pooled source is taken and tagged with the current counter,
            // owner and choke id.
            AudioSource audioSource = staticSource;
            phandle = 0u;
            if (audioSource == null)
            {
                audioSource = AudioSourcePool.GetSfx(GameSound.sfxPlays, new AudioSourceMetaData
                {
                    Obj = obj,
                    ChokedById = chokedById
                });
                phandle = GameSound.sfxPlays;
            }
            audioSource.pitch = pitch;
            audioSource.clip = clip;
            audioSource.volume = volume;
            // A positive delay schedules the start. A negative one starts at once but skips ahead,
            // so -0.25 begins 0.25 s into the clip.
            if (delay > 0f)
            {
                audioSource.PlayDelayed(delay);
                return;
            }
            if (delay < 0f)
            {
                audioSource.Play();
                audioSource.time = -delay;
                return;
            }
            audioSource.Play();
        }

        /// <summary>
        /// Same steps as PlaySFX, but drawing from the 8-source sidechained pool.
        /// </summary>
        private void PlaySidechainedSfx(AudioClip clip, out uint phandle, float volume = 1f, float pitch = 1f, AudioSource staticSource = null, object obj = null, string chokedById = null, float delay = 0f)
        {
            AudioSource audioSource = staticSource;
            phandle = 0u;
            if (audioSource == null)
            {
                audioSource = AudioSourcePool.GetSCSfx(GameSound.sfxPlays, new AudioSourceMetaData
                {
                    Obj = obj,
                    ChokedById = chokedById
                });
                phandle = GameSound.sfxPlays;
            }
            audioSource.pitch = pitch;
            audioSource.clip = clip;
            audioSource.volume = volume;
            if (delay > 0f)
            {
                audioSource.PlayDelayed(delay);
                return;
            }
            if (delay < 0f)
            {
                audioSource.Play();
                audioSource.time = -delay;
                return;
            }
            audioSource.Play();
        }

        private void Update()
        {
            // Unscaled time keeps choke fades at the same rate when Time.timeScale is slowed or
            // zero.
            AudioSourcePool.UpdateChokes(Time.unscaledDeltaTime);
        }

        private static GameSound _instance;

        private static AudioMixer mixer;

        private static uint sfxPlays;

        private float masterVolume = 1f;

        private float musicVolume = 1f;

        private float soundVolume = 1f;

        private float announcerVolume = 1f;
    }
}
