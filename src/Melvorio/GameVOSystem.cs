/*
 * Central announcer player, built as a lazily created singleton that owns a fixed pool of 12
 * GameVOSource voices made from a Resources prefab. PlaySound and PlaySoundsConcatenated map line
 * ids through a VoiceOverMetaData asset to GameVO assets, compare their priority with what is
 * playing, take a free or interruptible source, and return an estimated duration. Update checks
 * one source per frame. When a source has stopped, its clips are unloaded unless another source
 * still uses the same GameVO; in that case the item is parked in interruptedVOs and checked again
 * every frame. Preloaded battle items let GetSound reuse an asset instead of loading it again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class GameVOSystem : MonoBehaviour
    {
        private const bool DISABLED = false;

        private const int MAX_voSources = 12;
        private const string METADATA_PATH = "VoiceOver/GameVoiceOverMetaData";
        private const float MIN_TIME_TO_INTERRUPT = 0.7f;
        private const int MIN_PRIORITY = 5;
        
        public VoiceOverMetaData voiceOverMetadata;
        /// <summary>
        /// Items whose source stopped while another source was still using them. They are unloaded
        /// once no source plays or chains them.
        /// </summary>
        private List<GameVO> interruptedVOs = new List<GameVO>();
        private List<GameVO> preloadedVOs = new List<GameVO>();
        
        private GameVOSource[] _voSources;
        private GameVOEventsTrigger _eventsHandler;
        private int                _curSourceCheck;

        private static GameVOSystem _instance;
        public static GameVOSystem Instance
        {
            get
            {
                // On first access, an existing scene instance is kept and every other instance's
                // GameObject is destroyed. If none exists, a persistent VoiceOverSystem object is
                // created with an events trigger. In both cases the pool and metadata are set up
                // here.
                if (_instance == null)
                {
                    GameObject vo_system = null;

                    var instances = GameObject.FindObjectsOfType<GameVOSystem>();

                    if (instances != null && instances.Length > 0)
                    {
                        vo_system = instances[0].gameObject;
                        _instance = instances[0];

                        for (int i = 1; i < instances.Length; i++)
                        {
                            Destroy(instances[i].gameObject);
                        }
                    }
                    else
                    {
                        vo_system = new GameObject("VoiceOverSystem", typeof(GameVOSystem));
                        _instance = vo_system.GetComponent<GameVOSystem>();

                        // _instance is already set, so this nested access returns at once without
                        // running setup again.
                        var instance = Instance;
                        instance.EventsHandler = (GameVOEventsTrigger)vo_system.AddComponent(typeof(GameVOEventsTrigger));
                        DontDestroyOnLoad(vo_system);
                    }
                    _instance.InitAudioSources();
                    _instance.voiceOverMetadata = Resources.Load<VoiceOverMetaData>(METADATA_PATH);
                }

                return _instance;
            }
        }

        public GameVOEventsTrigger EventsHandler
        {
            get
            {
                return _eventsHandler;
            }
            set
            {
                _eventsHandler = value;
            }
        }

        /// <summary>
        /// Default versus-screen wait of 3.8 s, which other code can change through the property.
        /// </summary>
        private float _versusScreenWaitTime = 3.8f;
        public float VersusScreenWaitTime
        {
            get
            {
                return _versusScreenWaitTime;
            }
            set
            {
                _versusScreenWaitTime = value;
            }
        }
        
        //-------------------
        public void PreloadBattleItems()
        {
            // Resolves every battle, battle-item and character element through GetSound, which
            // loads their clips, and then drops ids that did not resolve.
            preloadedVOs.Clear();
            for(int i = 0; i < voiceOverMetadata.battleElements.Length; i++) {
                preloadedVOs.Add(GetSound(voiceOverMetadata.battleElements[i].id));
            }
            for (int i = 0; i < voiceOverMetadata.battleItemElements.Length; i++)
            {
                preloadedVOs.Add(GetSound(voiceOverMetadata.battleItemElements[i].id));
            }
            for (int i = 0; i < voiceOverMetadata.characterElements.Length; i++)
            {
                preloadedVOs.Add(GetSound(voiceOverMetadata.characterElements[i].id));
            }
            preloadedVOs.RemoveAll(vo => vo == null);
        }

        //-------------------
        public void UnloadBattleItems()
        {
            for (int i = 0; i < preloadedVOs.Count; i++)
            {
                preloadedVOs[i].UnloadClips(true);
            }
            preloadedVOs.Clear();
        }
        
        //-------------------
        private GameVO GetPreloadedItem(int uniqueId)
        {
            for(int i = 0; i < preloadedVOs.Count; i++) {
                if (preloadedVOs[i].UniqueId == uniqueId)
                {
                    return preloadedVOs[i];
                }
            }
            return null;
        }

        //-------------------
        public void InitAudioSources()
        {
            // The VO_AS prefab must carry a GameVOSource, because each instance is cast to one.
            _voSources = new GameVOSource[MAX_voSources];

            for (int i = 0; i < MAX_voSources; i++)
            {
                AudioSource asource = Instantiate(Resources.Load<AudioSource>("Sound/VO_AS"), transform);
                _voSources[i] = asource.GetComponent<GameVOSource>();
            }
        }

        //-------------------
        private void Update()
        {
            // A source counts as finished when it is no longer playing but still holds a clip. A
            // chained source is handled only after its coroutine sets ConcatenationFinished. The
            // index goes round-robin, so with 12 sources each one is checked every 12th frame.
            if(!_voSources[_curSourceCheck].source.isPlaying && _voSources[_curSourceCheck].source.clip != null) {
                if (_voSources[_curSourceCheck].UsedForConcatenation)
                {
                    if(_voSources[_curSourceCheck].ConcatenationFinished) {
                        OnConcatenationClipStop(_voSources[_curSourceCheck]);
                    }
                }
                else
                {
                    OnClipStop(_voSources[_curSourceCheck]);
                }
            }
            _curSourceCheck = (_curSourceCheck + 1 >= _voSources.Length) ? 0 : _curSourceCheck + 1;

            // ClearInterruptedVO can remove entries during this loop. An entry skipped because of
            // a removal is checked again on the next frame.
            if(interruptedVOs.Count > 0) {
                for(int i = 0; i < interruptedVOs.Count; i++) {
                    ClearInterruptedVO(interruptedVOs[i]);
                }
            }
        }
        
        //-------------------
        private void ClearInterruptedVO(GameVO voItem) {
            // Counts sources still playing this item alone or holding it in a chain. At zero, the
            // clips are unloaded and the item leaves the list.
            int playCount = 0;
            for (int i = 0; i < _voSources.Length; i++)
            {
                if(_voSources[i].curVoItem != null) {
                    if (_voSources[i].curVoItem.UniqueId == voItem.UniqueId && _voSources[i].source.isPlaying)
                    {
                        playCount++;
                    }
                } else if (_voSources[i].UsedForConcatenation) {
                    if(_voSources[i].HasConcatenatedItem(voItem.UniqueId)) {
                        playCount++;
                    }
                }
            }

            if(playCount == 0) {
                voItem.UnloadClips(false);
                interruptedVOs.Remove(voItem);
            }
        }

        //-------------------
        public float PlaySound(string soundId, int eventPriority = 0)
        {
            GameVO voItem = GetSound(soundId);
            if (voItem != null)
            {
                // Passing 0 means the item's own priority is used. For example, an item of
                // priority 4 is checked at 4.
                if (!HasEnoughPriority(eventPriority == 0 ? voItem.priority : eventPriority))
                {
                    return 0;
                }

                if (voItem.shouldStopLessPriority)
                {
                    StopAll();
                }

                if (voItem.shouldStopLessPriority)
                {
                    StopFromPriority(voItem.priority);
                }

                if (voItem.clips == null)
                {
                    Debug.LogError("Announcer: Missing audio clips for: " + soundId);
                    return 0;
                }

                GameVOSource vosource = GetFreeSource();
                if (vosource == null)
                {
                    Debug.LogError("Announcer: Not enough audio sources");
                    return 0;
                }

                vosource.PlaySound(voItem);

                return voItem.GetDuration();
            }
            else
            {
                Debug.LogError("Announcer: Missing VoiceOverItem for: " + soundId);
            }

            return 0;
        }

        //-------------------
        public float PlaySoundsConcatenated(int eventPriority, string[] lines)
        {
            // A request that passes the priority check stops every source before its lines are
            // resolved. A missing id then returns 0 with nothing playing.
            if(!HasEnoughPriority(eventPriority)) {
                return 0;
            }
            StopAll();

            GameVO[] linesClips = new GameVO[lines.Length];
            for(int i = 0; i < linesClips.Length; i++) {
                linesClips[i] = GetSound(lines[i]);
                if(linesClips[i] == null) {
                    Debug.LogError("Announcer event: Missing VoiceOverItem for: " + lines[i]);
                    return 0;
                }
            }

            GameVOSource vosource = GetFreeSource();
            if (vosource == null)
            {
                Debug.LogError("Announcer: Not enough audio sources");
                return 0;
            }

            vosource.StartConcatenation(eventPriority, linesClips);

            // The returned value is the sum of the full GameVO durations. It does not account for
            // the overlap and waits the source's coroutine adds.
            return GetLinesDuration(linesClips);
        }

        //-------------------
        private float GetLinesDuration(GameVO[] lines)
        {
            float duration = 0;
            if(lines.Length == 0) {
                return duration;
            }

            for(int i = 0; i < lines.Length; i++) {
                duration += lines[i].GetDuration();
            }

            return duration;
        }

        //-------------------
        private bool HasEnoughPriority(int p_priority)
        {
            // Lower numbers mean higher priority, and 1 always passes. Otherwise a request fails
            // if any playing source has a smaller number. With a priority-3 line playing, a
            // request at 4 is refused and a request at 3 goes through.
            if(p_priority == 1) {
                return true;
            }

            bool hasPriority = true;
            for(int i = 0; i < _voSources.Length; i++) {
                if(_voSources[i].source.isPlaying && p_priority > GetClipPriority(_voSources[i].source.clip)) {
                    hasPriority = false;
                }
            }

            return hasPriority;
        }

        //-------------------
        private int GetClipPriority(AudioClip clip)
        {
            // Sources are scanned in array order. If no source matches, the result is 6, so such a
            // source only blocks requests whose priority is above 6.
            for(int i = 0; i < _voSources.Length; i++) {
                if(_voSources[i].UsedForConcatenation) {
                    return _voSources[i].curEventPriority;
                }
                if(_voSources[i].curVoItem != null && (clip != null) == _voSources[i].curVoItem.HasClip(clip)) {
                    return _voSources[i].curVoItem.priority;
                }
            }
            return 6;
        }
        
        //-------------------
        private void OnClipStop(GameVOSource p_voSource)
        {
            // Counts other sources playing the same GameVO, skipping this source by instance id.
            // If none remain, the item is cleared at once; otherwise it is left to the
            // interruptedVOs retry in Update.
            int playCount = 0;
            for (int i = 0; i < _voSources.Length; i++)
            {
                if (_voSources[i].GetInstanceID() != p_voSource.GetInstanceID())
                {
                    if(_voSources[i].curVoItem != null) {
                        if (_voSources[i].curVoItem.UniqueId == p_voSource.curVoItem.UniqueId && _voSources[i].source.isPlaying)
                        {
                            playCount++;
                        }
                    } else if (_voSources[i].UsedForConcatenation) {
                        if(_voSources[i].HasConcatenatedItem(p_voSource.curVoItem.UniqueId)) {
                            playCount++;
                        }
                    }
                }
            }

            // Not more instances of the clip playing, we can clear the VoiceOverItem
            if (playCount == 0)
            {
                p_voSource.ClearItem();
            }
            else
            {
                // There are more instances of the clip, check later if any of them is still playing
                if (!interruptedVOs.Contains(p_voSource.curVoItem))
                {
                    interruptedVOs.Add(p_voSource.curVoItem);
                }
            }
        }
        
        //-------------------
        private void OnConcatenationClipStop(GameVOSource p_voSource)
        {
            // Other single sources count only if they play an item from this chain, but any other
            // unfinished chain counts no matter what it contains. The chain's items are released
            // only when the count is zero.
            int playCount = 0;
            for (int i = 0; i < _voSources.Length; i++)
            {
                if(_voSources[i] != p_voSource) {
                    if (!_voSources[i].UsedForConcatenation)
                    {
                        if (_voSources[i].curVoItem != null && p_voSource.HasConcatenatedItem(_voSources[i].curVoItem.UniqueId))
                        {
                            if (_voSources[i].source.isPlaying)
                            {
                                playCount++;
                            }
                        }
                    }
                    else
                    {
                        if (!_voSources[i].ConcatenationFinished)
                        {
                            playCount++;
                        }
                    }
                }
            }

            // Not more instances of the clip playing, we can clear the VoiceOverItem
            if (playCount == 0)
            {
                p_voSource.ClearConcatenationItems();
            }
        }

        //-------------------
        public void StopAll()
        {
            // Each source's clip and items stay in place, so Update still runs the usual cleanup
            // for them.
            for (int i = 0; i < _voSources.Length; i++)
            {
                _voSources[i].Stop();
            }
        }

        //-------------------
        public void StopFromPriority(int priority)
        {
            // Stops equal or less important sources. Priority 3 stops sources at 3, 4 and 5 but
            // keeps those at 1 and 2.
            for (int i = 0; i < _voSources.Length; i++)
            {
                if (_voSources[i].curEventPriority >= priority)
                {
                    _voSources[i].Stop();
                }
            }
        }

        //-------------------
        private GameVOSource GetFreeSource()
        {
            // Takes the first source with no clip that is not holding a chain.
            for (int i = 0; i < _voSources.Length; i++)
            {
                if (_voSources[i].source.clip == null && !_voSources[i].UsedForConcatenation)
                {
                    return _voSources[i];
                }
            }

            // When all sources are busy, this takes the non-chain source furthest along in
            // timeSamples above the threshold, or index 0 if none qualifies. It stops that source
            // and runs its cleanup before handing it out.
            int sourceToInterrupt = 0;
            float lessProgressOfAllSources = MIN_TIME_TO_INTERRUPT;
            for(int i = 0; i < _voSources.Length; i++) {
                if(_voSources[i].source.timeSamples > lessProgressOfAllSources && !_voSources[i].UsedForConcatenation) {
                    lessProgressOfAllSources = _voSources[i].source.timeSamples;
                    sourceToInterrupt = i;
                }
            }

            _voSources[sourceToInterrupt].Stop();
            OnClipStop(_voSources[sourceToInterrupt]);
            return _voSources[sourceToInterrupt];
        }

        //-------------------
        private GameVO GetSound(string soundId)
        {
            VoiceOverItem voItem = GetVOItem(soundId);
            if (voItem == null)
            {
                Debug.LogError("Announcer: Missing metadata for: " + soundId);
                return null;
            }

            GameVO vo_item = null;

            // An empty resPath returns null, which PlaySound reports as a missing item. Items that
            // are not preloaded are loaded from Resources and have their clips loaded on every
            // call.
            if (!string.IsNullOrEmpty(voItem.resPath))
            {
                vo_item = GetPreloadedItem(voItem.NumericId);
                if(vo_item == null) {
                    vo_item = Resources.Load<GameVO>(voItem.resPath);
                    vo_item.LoadClips(false);
                }
                return vo_item;
            }

            return null;
        }

        //-------------------
        private VoiceOverItem GetVOItem(string soundId)
        {
            VoiceOverItem vo;
            // Returns null for an unknown id, and GetSound logs that case.
            if (voiceOverMetadata.Items.TryGetValue(soundId, out vo))
            {
                return vo;
            }

            return null;
        }
    }
}
