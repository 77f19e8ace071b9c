/*
 * Keeps two fixed pools of Unity AudioSource objects: 32 for plain effects and 8 for sidechained
 * ones. They are cloned from Resources prefabs when the class is first used and are parented under
 * the GameSound object. A caller asks for a source with a play handle and metadata, and gets back
 * either an idle source or the one furthest into its clip. The handle and metadata are recorded in
 * parallel arrays at the same index, so sounds can later be stopped by handle or by owner, or
 * marked for choking. Choked sources fade only while UpdateChokes is called each frame.
 */
using System;
using UnityEngine;

namespace Melvorio
{
    public class AudioSourcePool
    {
        public static AudioSource[] SFXs => _sfx;


        public static AudioSource[] SCSFXs => _scsfx;



        /// <summary>
        /// All three arrays of a pool share one size, so a slot index means the same source, handle
        /// and metadata everywhere. Creating the sources calls GameSound.Instance, which can create
        /// the GameSound object if none exists yet.
        /// </summary>
        static AudioSourcePool()
        {
            _sfx = new AudioSource[32];
            _sfxHandles = new uint[32];
            _sfxMetas = new AudioSourceMetaData[32];
            AudioSourcePool.EnsureSize(_sfx, new Func<AudioSource>(AudioSourcePool.makeSfx), 32);
            _scsfx = new AudioSource[8];
            _scsfxHandles = new uint[8];
            _scsfxMetas = new AudioSourceMetaData[8];
            AudioSourcePool.EnsureSize(_scsfx, new Func<AudioSource>(AudioSourcePool.makeSCSfx), 8);
        }

        private static void EnsureSize(AudioSource[] list, Func<AudioSource> make, int size)
        {
            for (int i = 0; i < size; i++)
            {
                list[i] = make();
            }
        }

        private static AudioSource makeSfx()
        {
            return AudioSourcePool.make("Sound/SFX_AS");
        }

        private static AudioSource makeSCSfx()
        {
            return AudioSourcePool.make("Sound/SCSFX_AS");
        }

        /// <summary>
        /// The name comes from a counter shared by both pools, so the plain pool gets SFX 0 to SFX
        /// 31 and the sidechained pool SFX 32 to SFX 39. Parenting at zero offset keeps every
        /// source at the GameSound object's position, which SetListenerPosition moves.
        /// </summary>
        private static AudioSource make(string path)
        {
            AudioSource audioSource = UnityEngine.Object.Instantiate(Resources.Load<AudioSource>(path));
            AudioSource audioSource2 = audioSource;
            string str = "SFX ";
            int count = AudioSourcePool.count;
            AudioSourcePool.count = count + 1;
            audioSource2.name = str + count;
            audioSource.transform.SetParent(GameSound.Instance.transform);
            audioSource.transform.localPosition = Vector3.zero;
            return audioSource;
        }

        /// <summary>
        /// Returns the first idle source in index order, and steals one only when all 32 are
        /// playing.
        /// </summary>
        public static AudioSource GetSfx(uint phandle, AudioSourceMetaData metaData)
        {
            for (int i = 0; i < 32; i++)
            {
                if (!_sfx[i].isPlaying)
                {
                    _sfxHandles[i] = phandle;
                    _sfxMetas[i] = metaData;
                    return _sfx[i];
                }
            }
            // Chooses the highest timeSamples, meaning the source furthest into its clip. Starting
            // at -1 lets slot 0 win when all read 0, and the strict comparison keeps the lowest
            // index on ties, so readings of 100, 900, 900 pick the second slot.
            int num = -1;
            int num2 = 0;
            for (int j = 0; j < 32; j++)
            {
                if (_sfx[j].timeSamples > num)
                {
                    num = _sfx[j].timeSamples;
                    num2 = j;
                }
            }
            _sfxHandles[num2] = phandle;
            // Stopping and clearing the old clip keeps the previous sound from continuing under
            // the new handle.
            _sfx[num2].Stop();
            _sfx[num2].clip = null;
            _sfxMetas[num2] = metaData;
            return _sfx[num2];
        }

        public static AudioSource GetSCSfx(uint phandle, AudioSourceMetaData metaData)
        {
            for (int i = 0; i < 8; i++)
            {
                if (!_scsfx[i].isPlaying)
                {
                    _scsfxHandles[i] = phandle;
                    _scsfxMetas[i] = metaData;
                    return _scsfx[i];
                }
            }
            int num = -1;
            int num2 = 0;
            for (int j = 0; j < 8; j++)
            {
                if (_scsfx[j].timeSamples > num)
                {
                    num = _scsfx[j].timeSamples;
                    num2 = j;
                }
            }
            _scsfxHandles[num2] = phandle;
            _scsfx[num2].Stop();
            _scsfx[num2].clip = null;
            _scsfxMetas[num2] = metaData;
            return _scsfx[num2];
        }

        /// <summary>
        /// Matches the owner by equality and, unlike the handle overload, stops every match in both
        /// pools.
        /// </summary>
        public static void Interrupt(object obj)
        {
            for (int i = 0; i < 8; i++)
            {
                if (_scsfxMetas[i].Obj == obj)
                {
                    _scsfx[i].Stop();
                    _scsfx[i].clip = null;
                }
            }
            for (int j = 0; j < 32; j++)
            {
                if (_sfxMetas[j].Obj == obj)
                {
                    _sfx[j].Stop();
                    _sfx[j].clip = null;
                }
            }
        }

        /// <summary>
        /// Only flags playing matches. The audible fade happens later in updChokes.
        /// </summary>
        public static void Choke(object obj, string chokeId)
        {
            for (int i = 0; i < 32; i++)
            {
                if (_sfx[i].isPlaying && _sfxMetas[i].IsChokedBy(obj, chokeId))
                {
                    _sfxMetas[i].IsChoking = true;
                }
            }
            for (int j = 0; j < 8; j++)
            {
                if (_scsfx[j].isPlaying && _scsfxMetas[j].IsChokedBy(obj, chokeId))
                {
                    _scsfxMetas[j].IsChoking = true;
                }
            }
        }

        /// <summary>
        /// Handles are unique per play, so the search ends at the first match, checking the
        /// sidechained pool first.
        /// </summary>
        public static void Interrupt(uint playHandle)
        {
            for (int i = 0; i < 8; i++)
            {
                if (playHandle == _scsfxHandles[i])
                {
                    _scsfx[i].Stop();
                    _scsfx[i].clip = null;
                    return;
                }
            }
            for (int j = 0; j < 32; j++)
            {
                if (playHandle == _sfxHandles[j])
                {
                    _sfx[j].Stop();
                    _sfx[j].clip = null;
                    return;
                }
            }
        }

        private static void updChokes(float dt, AudioSource[] srcs, AudioSourceMetaData[] metas, int num)
        {
            for (int i = 0; i < num; i++)
            {
                if (srcs[i].isPlaying && metas[i].IsChoking)
                {
                    // Volume drops by 12 per second, so a source at volume 1 reaches 0 on the
                    // sixth frame when dt is 0.016, losing 0.192 each frame.
                    float num2 = srcs[i].volume - 12f * dt;
                    if (num2 <= 0f)
                    {
                        // A finished fade stops and empties the source, which frees it for GetSfx.
                        // Its stale IsChoking flag is replaced when the slot gets new metadata.
                        srcs[i].volume = 0f;
                        srcs[i].Stop();
                        srcs[i].clip = null;
                    }
                    else
                    {
                        srcs[i].volume = num2;
                    }
                }
            }
        }

        public static void UpdateChokes(float dt)
        {
            AudioSourcePool.updChokes(dt, _sfx, _sfxMetas, 32);
            AudioSourcePool.updChokes(dt, _scsfx, _scsfxMetas, 8);
        }

        private static AudioSource[] _sfx;

        private static AudioSource[] _scsfx;

        private static uint[] _sfxHandles;

        private static uint[] _scsfxHandles;

        private static AudioSourceMetaData[] _sfxMetas;

        private static AudioSourceMetaData[] _scsfxMetas;

        private const int numSfxs = 32;

        private const int numSCSfxs = 8;

        private const float chokingSpeed = 12f;

        private static int count;
    }
}
