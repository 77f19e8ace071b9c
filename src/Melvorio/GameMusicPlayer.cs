/*
 * Drives a fixed set of AudioSources as one music player. Part 0 plays the main track, and the
 * other parts are set up with that track's linked tracks. Setup configures the sources from a
 * GameMusic; for tracks with a script, it adds a fresh component of that script's type to the
 * sources' parent, and that component can block Play and Update by returning false. Update loops
 * every playing part by hand, jumping from loopTime back to loopWhere. The pitch, volume, time and
 * clip properties act on part 0 only.
 */
using UnityEngine;

namespace Melvorio
{
    public class GameMusicPlayer
    {
        public Part[] parts { get; private set; }

        AudioSource source { get { return parts[0].Source; } }

        GameMusic sm
        {
            get { return parts[0].SM; }
            set { parts[0].SM = value; }
        }

        public float pitch
        {
            get { return source.pitch; }
            set { source.pitch = value; }
        }

        public float volume
        {
            get { return source.volume; }
            set { source.volume = value; }
        }

        public float time
        {
            get { return source.time; }
            set { source.time = value; }
        }

        public AudioClip clip
        {
            get { return source.clip; }
            set { source.clip = value; }
        }

        /// <summary>
        /// Assumes part 0's source has a parent object, which is where script components are added.
        /// </summary>
        GameObject parent { get { return source.transform.parent.gameObject; } }

        public GameMusicScript script { get; private set; }

        public GameMusicPlayer(AudioSource[] sources)
        {
            this.parts = new Part[sources.Length];
            for (int i = 0; i < this.parts.Length; i++)
            {
                this.parts[i] = new Part() { Source = sources[i] };
            }
        }

        public virtual void Setup(GameMusic sm)
        {
            // The previous track's script is destroyed first, so the player never holds two.
            if (this.script != null)
            {
                Object.Destroy(this.script);
                this.script = null;
            }

            this.source.clip = sm.clip;
            this.source.volume = sm.volume;
            this.source.time = 0;
            this.source.loop = true;
            this.source.pitch = 1f;
            this.sm = sm;

            if (sm.IsAdvanced)
            {
                int trackcount = sm.linkedTracks.Length;
                // Logs an error when there are too many linked tracks. Only as many linked tracks
                // as there are spare sources are set up.
                if (trackcount > this.parts.Length - 1)
                {
                    Debug.LogError("Need more music sources!");
                    trackcount = this.parts.Length - 1;
                }
                for (int i = 0; i < trackcount; i++)
                {
                    Part p = parts[1 + i];
                    p.Source.clip = sm.linkedTracks[i].clip;
                    p.Source.volume = sm.linkedTracks[i].volume;
                    p.Source.time = 0;
                    p.Source.loop = true;
                    p.Source.pitch = 1f;
                    p.SM = sm.linkedTracks[i];
                }
                // AddComponent takes only the type, so the new component starts with default field
                // values, not the values of the asset's script.
                this.script = (GameMusicScript)this.parent.AddComponent(sm.script.GetType());
            }

            if (script != null)
            {
                script.Setup(this, sm);
            }
        }

        public virtual void Play()
        {
            // A script whose Play returns false keeps part 0 from starting.
            if (this.script != null && !this.script.Play())
            {
                return;
            }
            this.source.Play();
        }

        public virtual void Stop()
        {
            foreach (Part p in parts)
            {
                p.Source.Stop();
                // With the clips cleared, a Play without a new Setup has nothing to play.
                p.Source.clip = null;
            }
            if (this.script != null)
            {
                this.script.Stop();
                Object.Destroy(this.script);
                this.script = null;
            }
        }

        public void Update()
        {
            // In the same way, a false from the script's Update skips this frame's loop handling
            // for all parts.
            if (this.script != null && !this.script.Update())
            {
                return;
            }
            foreach (Part p in this.parts)
            {
                if (p.Source.isPlaying)
                {
                    float loopTime = p.SM.loopTime;
                    if (loopTime > 0f)
                    {
                        float time = p.Source.time;
                        if (time >= loopTime)
                        {
                            // The overshoot past loopTime is carried over. For example, loopTime
                            // 60, loopWhere 8 and time 60.02 give a new time of 8.02.
                            time -= loopTime;
                            p.Source.time = p.SM.loopWhere + time;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a source with the GameMusic it plays; Update reads SM for that part's loop points.
        /// </summary>
        public class Part
        {
            public AudioSource Source;
            public GameMusic SM;
        }
    }
}
