/*
 * Plays UI sound effects by id through a fixed pool of eight audio sources owned by a lazily
 * created singleton. PlaySound looks the id up in the metadata asset, loads the sound item and its
 * clip from Resources, picks a free or interruptible source and routes it to a normal or ducked
 * mixer group. Update checks one source per frame for finished playback and unloads a clip only
 * when no other source still plays the same item; items still in use wait in interruptedSounds and
 * are retried each frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Melvorio
{
    public class GameUISfxSystem : MonoBehaviour
    {
        /// <summary>
        /// Items whose source finished while another source still played them; their clips are
        /// unloaded once nothing plays them.
        /// </summary>
        private List<UISoundItem> interruptedSounds = new List<UISoundItem>();
        
        private const int     MAX_SOURCES                       = 8;
        private const string  METADATA_PATH                     = "UISFX/UISoundMetadata";
        /// <summary>
        /// A busy source is only taken over once its playback position, in seconds, is past
        /// this value.
        /// </summary>
        private const float   MIN_TIME_TO_INTERRUPT             = 0.3f;

        public GameUISoundMetadata uISoundMetadata;

        private int            _curSourceCheck      = 0;
        private UISfxSource[]  sources;

        private AudioMixerGroup normalGroup;
        private AudioMixerGroup duckedGroup;
        
        private static GameUISfxSystem _instance;
        public static GameUISfxSystem Instance
        {
            get
            {
                // On first access an existing component is kept and the game objects of any
                // further copies are destroyed; only a newly created object is marked
                // DontDestroyOnLoad.
                if (_instance == null)
                {
                    GameUISfxSystem[] otherInstances = FindObjectsOfType<GameUISfxSystem>();
                    if (otherInstances != null && otherInstances.Length > 0)
                    {
                        GameObject go = otherInstances[0].gameObject;
                        _instance = otherInstances[0];
                        for (int i = 1; i < otherInstances.Length; i++)
                        {
                            Destroy(otherInstances[i].gameObject);
                        }
                    }
                    else
                    {
                        GameObject go = new GameObject("UISoundSystem", new System.Type[]{typeof(GameUISfxSystem)});
                        _instance = go.GetComponent<GameUISfxSystem> ();
                        DontDestroyOnLoad(go);
                    }

                    // Setup happens here on first access, so until Instance is read, sources is
                    // null and Update returns early.
                    _instance.InitAudioSources();
                    _instance.uISoundMetadata = Resources.Load<GameUISoundMetadata>(METADATA_PATH);
                    AudioMixer mixer = Resources.Load<AudioMixer>("Sound/Mixer");
                    // Without the mixer both groups stay null; otherwise each takes the first
                    // group matching its name.
                    if(mixer != null)
                    {
                        _instance.normalGroup = mixer.FindMatchingGroups("Sound")[0];
                        _instance.duckedGroup = mixer.FindMatchingGroups("Ducked")[0];
                    }
                }
                return _instance;
            }
        }
            
        public void InitAudioSources()
        {
            sources = new UISfxSource[MAX_SOURCES];
            for(int i = 0; i < MAX_SOURCES; i++)
            {
                // Each source is a copy of the UI_SFX_AS prefab under this object; the pool keeps
                // its UISfxSource component.
                GameObject go = GameObject.Instantiate(Resources.Load<AudioSource>("Sound/UI_SFX_AS"), transform).gameObject;
                sources[i]    = go.GetComponent<UISfxSource>();
            }
        }

        void Update()
        {
            if(sources == null)
            {
                return;
            }

            //Go through one source per frame to compatimentalize
            if(!sources[_curSourceCheck].source.isPlaying 
            && sources[_curSourceCheck].source.clip != null)
            {
                OnClipStop(sources[_curSourceCheck]);
            }

            // Round-robin: with eight sources each one is checked every eighth frame, so a
            // finished clip can stay assigned for up to eight frames.
            _curSourceCheck = (_curSourceCheck + 1 >= sources.Length) ? 0 : _curSourceCheck + 1;

            if(interruptedSounds.Count > 0)
            {
                for(int i = 0; i < interruptedSounds.Count; i++)
                {
                    ClearInterruptedSound(interruptedSounds[i]);
                }
            }
        }

        void ClearInterruptedSound(UISoundItem item)
        {
            int numOtherInterruptedPlaying = 0;

            for(int i = 0; i < sources.Length; i++)
            {
                if(sources[i].curItem != null
                && sources[i].curItem.UniqueId == item.UniqueId 
                && sources[i].source.isPlaying)
                {
                    numOtherInterruptedPlaying++;                    
                }
            }
            
            if(numOtherInterruptedPlaying == 0)
            {
                item.UnloadClip();
                interruptedSounds.Remove(item);
            }
        }

        void OnClipStop(UISfxSource source)
        {
            int numOtherInterruptedPlaying = 0;

            for(int i = 0; i < sources.Length; i++)
            {
                // Counts other sources, matched by UniqueId, still playing the same item; the clip
                // is shared, so it is released only when none are.
                if(sources[i].GetInstanceID() != source.GetInstanceID() 
                && sources[i].curItem != null
                && sources[i].curItem.UniqueId == source.curItem.UniqueId 
                && sources[i].source.isPlaying)
                {
                    numOtherInterruptedPlaying++;                    
                }
            }
            
            if(numOtherInterruptedPlaying == 0)
            {
                // Clearing the clip makes this source count as free in GetFreeSource's first pass.
                source.ClearItem();
                source.CanBeInterrupted = true;
            }
            else
            {
                // Otherwise this source keeps its clip and the item waits in interruptedSounds
                // until the last copy stops.
                if(!interruptedSounds.Contains(source.curItem))
                {
                    interruptedSounds.Add(source.curItem);
                }
            }
        }

        public void PlaySound(string soundId, bool stopAll = false, bool p_canBeInterrupted = true)
        {
            UISoundItem soundItem = GetSoundItem(soundId);

            if(soundItem != null )
            {
                if(soundItem.clip == null)
                {
                    Debug.LogError("UI SFX: Missing clip for: " + soundId);
                    return;
                }

                if(stopAll)
                {
                    StopAll();
                }
                
                UISfxSource freeSource = GetFreeSource();
                // When every source is busy and none qualifies for interruption, the sound is
                // dropped without a log.
                if(freeSource == null)
                {
                    return;
                }

                freeSource.source.outputAudioMixerGroup = soundItem.ducked ? duckedGroup : normalGroup;
                freeSource.PlaySound(soundItem, p_canBeInterrupted);
            }
        }

        public void StopAll()
        {
            for(int i = 0; i < sources.Length; i ++)
            {
                sources[i].Stop();
            }
        }

        UISfxSource GetFreeSource()
        {
            //Look for any clearly free source first
            for(int i = 0; i < sources.Length; i ++)
            {
                // A source with no clip assigned is free and is taken before any playing source is
                // interrupted.
                if(sources[i].source.clip == null)
                {
                    return sources[i];
                }
            }

            //Or look for one that can interrupted
            int  bestSource     = -1;
            float curTimeSamples = MIN_TIME_TO_INTERRUPT;
            for(int i = 0; i < sources.Length; i ++)
            {
                // Keeps the interruptible source furthest into its clip; e.g. sources at 0.2, 0.5
                // and 1.1 seconds pick 1.1, and the 0.2 one never qualifies.
                if(sources[i].source.time > curTimeSamples && sources[i].CanBeInterrupted)
                {
                    curTimeSamples = sources[i].source.time;
                    bestSource     = i;
                }
            }

            if(bestSource == -1)
            {
                return null;
            }
            // The chosen source is stopped before reuse; its previous item stays as curItem until
            // PlaySound replaces it.
            sources[bestSource].Stop();
            return sources[bestSource];
        }


        UISoundItem GetSoundItem(string soundId)
        {
            UISoundResItem resItem = GetResItem(soundId);
            if(resItem == null)
            {
                Debug.LogError("UI SFX: Missing metadata for: " + soundId);
                return null;
            }

            UISoundItem item       = null;
            // An empty resPath returns null without logging, so PlaySound does nothing; otherwise
            // the item asset and its clip are loaded on every call.
            if(!string.IsNullOrEmpty(resItem.resPath))
            {
                item = Resources.Load<UISoundItem>(resItem.resPath);
                item.LoadClip();
            }

            return item;
        }

        UISoundResItem GetResItem(string soundId)
        {
            UISoundResItem item = null;

            if(uISoundMetadata.Items.TryGetValue(soundId, out item))
            {
                return item;
            }

            return null;
        }
    }
}
