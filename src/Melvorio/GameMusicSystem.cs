/*
 * Singleton that owns the game's music. It looks up tracks in a GameMusicBank, plays them through
 * a GameMusicPlayer with three sources, and records what is playing. StartMusic stops the current
 * track before playing a new one. QueueMusic instead delays a switch to the next multiple of a
 * given interval of playback time, which Update checks each frame after the player's loop
 * handling.
 */
using UnityEngine;

namespace Melvorio
{
    public class GameMusicSystem : MonoBehaviour
    {
        public GameMusicBank music;
        GameMusicPlayer musicPlayer;


        GameMusic queuedMusic;
        string queuedId;
        float queueTime;

        private static GameMusicSystem _instance;

        public static bool TryGetInstance(out GameMusicSystem instance)
        {
            instance = _instance;
            return instance != null;
        }

        public class PlaybackState
        {
            public bool playing;
            public string musicid = string.Empty;
            public GameMusic music;

            public void Reset()
            {
                playing = false;
                musicid = string.Empty;
                music = null;
            }
        }

        PlaybackState state = new PlaybackState();

        public string stageMusic = "";
        public bool stageLoadFinished = true;

        public string CurrentMusicID
        {
            get { return state.musicid; }
        }

        void Start()
        {
            // ensure singleton:
            if (_instance == null)
            {
                // Only the first instance survives scene loads and builds the player; a later
                // instance skips this block and keeps musicPlayer null.
                DontDestroyOnLoad(gameObject);
                _instance = this;
                // Three copies of one prefab: part 0 plays the main track and two remain for
                // linked tracks.
                AudioSource[] sources = { Instantiate(Resources.Load<AudioSource>("Sound/MUSIC_AS"), this.transform),
                                      Instantiate(Resources.Load<AudioSource>("Sound/MUSIC_AS"), this.transform),
                                        Instantiate(Resources.Load<AudioSource>("Sound/MUSIC_AS"), this.transform)};
                musicPlayer = new GameMusicPlayer(sources);

                GameSound.RefreshMixerVolumes();
            }
        }

        void play(string id, GameMusic sm)
        {
            state.musicid = id;
            state.music = sm;
            musicPlayer.Setup(sm);
            musicPlayer.Play();
            state.playing = true;
            // Clearing the queue here keeps Update from firing the same queued switch again.
            queuedMusic = null;
        }

        public void StartMusic(string id)
        {
            // Stopping first means an unknown id leaves silence and a reset state, not the
            // previous track.
            StopMusic();
            GameMusic sm = music.GetMusic(id);
            if (sm != null)
            {
                play(id, sm);
            }
        }

        public void SetMusicPitch(float pitch)
        {
            musicPlayer.pitch = pitch;
        }

        public void SetMusicVolume(float volume)
        {
            if (state.music == null)
            {
                return;
            }
            // Scales the track's own base volume and sets part 0 only. For example, base 0.8 with
            // 0.5 gives 0.4.
            musicPlayer.volume = state.music.volume * volume;
        }

        public void InvokeScriptFunction(string methodName, float time = 0)
        {
            if (musicPlayer.script != null)
            {
                // MonoBehaviour.Invoke calls the named method on the current script after time
                // seconds.
                musicPlayer.script.Invoke(methodName, time);
            }
        }

        public void QueueMusic(string id, float interval)
        {
            if (state.playing)
            {
                // An unknown id sets queuedMusic to null, which cancels any switch queued earlier.
                queuedMusic = music.GetMusic(id);
                if (queuedMusic != null)
                {
                    queuedId = id;
                    // The switch point is the next interval boundary after the current time. For
                    // example, interval 4 at time 9.5 gives floor 2 and queueTime 12.
                    int loopsSoFar = Mathf.FloorToInt(musicPlayer.time / interval);
                    queueTime = (loopsSoFar + 1) * interval;
                }
            }
            else
            {
                StartMusic(id);
            }
        }

        public void StopMusic()
        {
            queuedMusic = null;
            musicPlayer.Stop();
            state.Reset();
        }

        public void SetNormalizedTime(float t)
        {
            if (musicPlayer != null)
            {
                // t is a fraction of part 0's clip length; for example, 0.5 on a 120-second clip
                // seeks to 60 seconds.
                musicPlayer.time = musicPlayer.clip.length * t;
            }
        }

        public void OnStageLoaded()
        {
            this.stageLoadFinished = true;
            this.StartMusic(this.stageMusic);
        }

        void Update()
        {
            if (state.playing)
            {
                musicPlayer.Update();

                // The player's update runs first, so any loop jump this frame happens before the
                // queue check reads time.
                if (queuedMusic != null && musicPlayer.time > queueTime)
                {
                    play(queuedId, queuedMusic);
                }
            }
        }
    }
}
