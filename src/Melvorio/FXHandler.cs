/*
 * Manages an owner's effects of two kinds. Local effects live on the owner and are toggled by
 * index. Spawned effects are instantiated from layered banks, pooled through the context's
 * FXReuse, and ticked until Done. PrepareFXHandler must run first, because it sets the context
 * used by every spawn and recycle and builds the string-to-index tables that the id-based calls
 * check. Spawned effects enter through SpawnFX, SpawnFXDelay, SpawnTrackFX or TakeOverFX into
 * lists that UpdSpawnedFX advances; when finished or cleared they return to the pool or are
 * destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    [System.Serializable]
    public class FXHandler
    {
        [SerializeField] Transform spawnParent;
        //Owner Info
        GameInstance context;
        [SerializeField] GameFXBank localFX; //Local FX
        [SerializeField] GameFXBank[] spawnFXLayers; //Spawnable FX
        //A useful string based dictionary with just the spawnable fx
        Dictionary<string, int> fxIdDict = new Dictionary<string, int>();
        /// <summary>
        /// Index-aligned with the values in fxIdDict; fxCount matches its length after
        /// PrepareFXHandler.
        /// </summary>
        List<GameFX> fxList = new List<GameFX>();
        //A useful string based dictionary with just the local fx
        Dictionary<string, int> localFxIdDict = new Dictionary<string, int>();
        List<GameFX> localFxList = new List<GameFX>();
        public GameFXBank LocalFX
        {
            get { return localFX; }
        }
        //Spawned fx handling
        int fxCount = 0;
        int localFxCount = 0;
        List<GameFX> spawnedFX = new List<GameFX>();
        List<SpawnedTrackingFX> spawnedTrackFX = new List<SpawnedTrackingFX>();
        /// <summary>
        /// Only SpawnUnimportant is tested here, and it blocks the id-based spawn methods; spawning
        /// directly from a prefab is not gated.
        /// </summary>
        public FXHandler.SpawnType spawn = SpawnType.SpawnEverything;

        /// <summary>
        /// Counts live spawned and tracking effects; delayed requests that have not fired yet are
        /// not included.
        /// </summary>
        public int SpawnedFXCount
        {
            get {
                return spawnedFX.Count + spawnedTrackFX.Count;
            }
        }

        //Spawned fx delaying
        List<DelayFX> delayedFX = new List<DelayFX>();
        public enum SpawnType
        {
            SpawnEverything,
            SpawnImportant,
            SpawnUnimportant
        };
        //side class for delayed fx efficiency
        public struct DelayFX
        {
            /// <summary>
            /// Remaining delay, in the same units as the dt given to UpdSpawnedFX rather than the
            /// scaled dt_f.
            /// </summary>
            public float delay;
            public int spawnme;
            public Vector3 position;
            public Vector3 direction;
            public float scale;
        }
        /// <summary>
        /// StoreDT adds to this value and UpdateStoredDT consumes it, so several small steps can be
        /// applied in one spawned-effect update.
        /// </summary>
        float stored_dt;
        /// <summary>
        /// Clears earlier spawned and delayed effects and rebuilds both id tables. The local bank's
        /// effects receive the new context through GetFXs, which returns the bank's dictionary
        /// values rather than the Entries array used for the tables.
        /// </summary>
        public void PrepareFXHandler(GameInstance context)
        {
            this.context = context;
            delayedFX.Clear();
            ClearSpawnedFX();
            GameFX[] localFxListAtm = localFX.GetFXs();
            for (int i = 0; i < localFxListAtm.Length; i++) localFxListAtm[i].AssignContext(context);
            fxCount = 0;
            fxIdDict.Clear();
            fxList.Clear();
            for (int j = 0; j < spawnFXLayers.Length; j++)
            {
                foreach (GameFXBank.Entry e in spawnFXLayers[j].Entries)
                {
                    // A duplicate id keeps its first index but takes the later effect; for
                    // example, layers [a, b] then [b', c] give a=0, b'=1, c=2 and fxCount 3.
                    if (fxIdDict.TryGetValue(e.id, out int h))
                    {
                        fxList[h] = e.fx;
                    }
                    else
                    {
                        fxIdDict[e.id] = fxCount++;
                        fxList.Add(e.fx);
                    }
                }
            }
            localFxCount = 0;
            localFxIdDict.Clear();
            localFxList.Clear();
            foreach (GameFXBank.Entry e in localFX.Entries)
            {
                if (localFxIdDict.TryGetValue(e.id, out int h))
                {
                    localFxList[h] = e.fx;
                }
                else
                {
                    localFxIdDict[e.id] = localFxCount++;
                    localFxList.Add(e.fx);
                }
            }
        }
        /// <summary>
        /// Copies on/off and, for effects that are on, the elapsed time from another handler by
        /// index. Both handlers must therefore have been prepared from banks with the same entry
        /// order, and other must hold at least localFxCount entries.
        /// </summary>
        public void CopyLocalFXOnAndElapsed(FXHandler other)
        {
            for (int i = 0; i < localFxCount; i++)
            {
                GameFX local = localFxList[i], other_local = other.localFxList[i];
                local.on = other_local.on;
                if (local.on)
                {
                    local.SetElapsed(other_local.ElapsedTime);
                }
            }
        }
        /// <summary>
        /// Local effects release their context and spawned ones are recycled while the context is
        /// still set; the context is cleared last because RecycleFX reads it.
        /// </summary>
        public void DestroyCleanup()
        {
            GameFX[] localFxListAtm = localFX.GetFXs();
            for (int i = 0; i < localFxListAtm.Length; i++) localFxListAtm[i].DestroyCleanup();
            delayedFX.Clear();
            ClearSpawnedFX();
            fxCount = 0;
            fxIdDict.Clear();
            fxList.Clear();
            localFxCount = 0;
            localFxIdDict.Clear();
            localFxList.Clear();
            context = null;
        }

        /// <summary>
        /// Effects flagged reuseFriendly go to the pool stack keyed by fromHashCode; all others are
        /// cleaned up and their GameObject destroyed.
        /// </summary>
        private void RecycleFX(GameFX fx)
        {
            if (fx.reuseFriendly)
            {
                context.fxr.ReadyReuse(fx.fromHashCode, fx);
            }
            else
            {
                fx.DestroyCleanup();
                Object.Destroy(fx.gameObject);
            }
        }
        public void StoreDT(float dt)
        {
            stored_dt += dt;
        }
        public void UpdateStoredDT()
        {
            // The accumulated step is capped at 1, so a long pause advances spawned effects by at
            // most one unit of dt before the store resets.
            UpdSpawnedFX(Mathf.Min(stored_dt, 1f));
            stored_dt = 0f;
        }
        /// <summary>
        /// Null entries are skipped; each tracking wrapper also returns its TrackTransform to the
        /// pool and drops its effect reference.
        /// </summary>
        public void ClearSpawnedFX()
        {
            foreach (GameFX f in spawnedFX)
            {
                if (f != null)
                {
                    RecycleFX(f);
                }
            }
            spawnedFX.Clear();
            foreach (SpawnedTrackingFX s_fx in spawnedTrackFX)
            {
                if (s_fx != null)
                {
                    RecycleFX(s_fx.fx);
                    s_fx.fx = null;
                    TrackTransformPool.PutObject(s_fx.tt);
                }
            }
            spawnedTrackFX.Clear();
        }
        //For clearing out tracking fx when the owner becomes invalid
        public void ClearTrackingFX()
        {
            foreach (SpawnedTrackingFX s_fx in spawnedTrackFX)
            {
                if (s_fx != null)
                {
                    RecycleFX(s_fx.fx);
                    s_fx.fx = null;
                    TrackTransformPool.PutObject(s_fx.tt);
                }
            }
            spawnedTrackFX.Clear();
        }
        /// <summary>
        /// Returns -1 for unknown ids, which SetLocalFX and RestartLocalFX ignore through their
        /// range check.
        /// </summary>
        public int GetLocalFXId(string id)
        {
            if (localFxIdDict.TryGetValue(id, out int i))
            {
                return i;
            }
            else
            {
                return -1;
            }
        }
        public void SetLocalFX(int id, bool on)
        {
            if (id < 0 || id >= localFxCount)
            {
                return;
            }
            GameFX fx = localFxList[id];
            if (fx != null)
            {
                fx.on = on;
            }
        }
        public void RestartLocalFX(int id)
        {
            if (id < 0 || id >= localFxCount)
            {
                return;
            }
            GameFX fx = localFxList[id];
            if (fx != null)
            {
                fx.restart();
            }
        }
        public void RestartAllLocalFX()
        {
            GameFX[] localFxListAtm = localFX.GetFXs();
            for (int i = 0; i < localFxListAtm.Length; i++) { localFxListAtm[i].restart(); }
        }
        /// <summary>
        /// Setting on latches isPlaying, but turning on off does not clear it, so a started effect
        /// keeps running until Done; GameFX.restart resets isPlaying for non-looping effects.
        /// </summary>
        public void UpdLocalFX(float dt_f)
        {
            for (int i = 0; i < localFxCount; i++)
            {
                GameFX fx = localFxList[i];
                if (fx.on)
                {
                    fx.isPlaying = true;
                }
                if (fx.isPlaying && !fx.Done)
                {
                    fx.upd(dt_f);
                }
            }
        }
        public void SetAllLocalFX(bool on)
        {
            GameFX[] localFxListAtm = localFX.GetFXs();
            for (int i = 0; i < localFxListAtm.Length; i++) { localFxListAtm[i].on = on; }
        }
        public int GetFxId(string id)
        {
            if (fxIdDict.TryGetValue(id, out int i))
            {
                return i;
            }
            else
            {
                return -1;
            }
        }
        /// <summary>
        /// Returns the bank prefab, not a spawned instance; out-of-range ids give null.
        /// </summary>
        public GameFX GetFX(int id)
        {
            if (id < 0 || id >= fxCount)
            {
                return null;
            }
            return fxList[id];
        }
        /// <summary>
        /// Returns null and spawns nothing for unknown ids or when the handler is set to
        /// SpawnUnimportant.
        /// </summary>
        public GameFX SpawnFX(int id, Vector3 position, Vector3 direction, float scale = 1f)
        {
            if (id < 0 || id >= fxCount)
            {
                return null;
            }
            if (spawn == SpawnType.SpawnUnimportant)
            {
                return null;
            }
            return SpawnFX(fxList[id], position, direction, scale);
        }
        //Directly spawnes an fx, not recommended with gamefx that can't flag their own destruction
        public GameFX SpawnFX(GameFX prefab, Vector3 position, Vector3 direction, float scale = 1f)
        {
            if (prefab == null)
                return null;

            // The prefab's hash code keys the pool; storing it in fromHashCode lets RecycleFX
            // return the instance to the same stack later.
            int hashcode = prefab.GetHashCode();

            GameFX fx;
            if (context.fxr.TryGetReusable(hashcode, out fx))
            {
                fx.transform.SetParent(spawnParent);
                // A pooled instance keeps its last transform, so its rotation is reset before
                // LookAt aims the forward axis along direction.
                fx.transform.rotation = Quaternion.identity;
            }
            else
            {
                fx = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity, spawnParent);
                fx.fromHashCode = hashcode;
            }

            fx.transform.position = position;
            fx.transform.LookAt(fx.transform.position + direction, Vector3.up);
            fx.transform.localScale = Vector3.one * scale;
            fx.AssignContext(context);
            // restart resets elapsed, so a pooled instance starts again from the beginning.
            fx.restart();
            spawnedFX.Add(fx);
            return fx;
        }
        /// <summary>
        /// Checks the id and spawn mode now and stores the request; UpdSpawnedFX fires it once its
        /// delay runs out, and SpawnFX checks the id again at that point.
        /// </summary>
        public void SpawnFXDelay(float delay, int id, Vector3 position, Vector3 direction, float scale = 1f)
        {
            if (id < 0 || id >= fxCount)
            {
                return;
            }
            if (spawn == SpawnType.SpawnUnimportant)
            {
                return;
            }
            DelayFX d = new DelayFX();
            d.delay = delay;
            d.spawnme = id;
            d.position = position;
            d.direction = direction;
            d.scale = scale;
            delayedFX.Add(d);
        }
        //Used for FX prefabs whose lifetime is determined by them. They don't want to unexpectedly stop.
        public void TakeOverFX(GameFX fx)
        {
            if (fx == null)
            {
                return;
            }
            // The adopted effect keeps its world position when reparented, and from then on this
            // handler ticks and recycles it.
            fx.AssignContext(context);
            fx.transform.SetParent(spawnParent, true);
            spawnedFX.Add(fx);
        }
        /// <summary>
        /// Moves the other handler's spawned and pending delayed effects here; tracking effects
        /// stay with the other handler. Delayed requests hold indexes into the other handler's
        /// table, so they only match if both handlers were prepared from the same banks.
        /// </summary>
        public void TakeAllFX(FXHandler other)
        {
            int otherFxCount = other.spawnedFX.Count;
            for (int i = 0; i < otherFxCount; i++)
            {
                TakeOverFX(other.spawnedFX[i]);
            }
            other.spawnedFX.Clear();

            delayedFX.AddRange(other.delayedFX);
            other.delayedFX.Clear();
        }
        //Destroys an fx immediately
        public void GetRidOfSpawnedFX(GameFX spawned)
        {
            // Stops at the first match; an effect not in this list, including a tracking effect,
            // is left untouched.
            int spawnedCountAtm = spawnedFX.Count;
            for (int i = 0; i < spawnedCountAtm; i++)
            {
                if (spawned == spawnedFX[i])
                {
                    spawnedFX.RemoveAt(i);
                    RecycleFX(spawned);
                    return;
                }
            }
        }
        public GameFX SpawnTrackFX(int id, Transform track, Vector3 localOffset, Vector3 globalOffset,
            Vector3 direction, float scale = 1f)
        {
            if (id < 0 || id >= fxCount)
            {
                return null;
            }
            if (spawn == SpawnType.SpawnUnimportant)
            {
                return null;
            }
            return SpawnTrackFX(fxList[id], track, localOffset, globalOffset, direction, scale);
        }
        /// <summary>
        /// Here spawn is the prefab parameter, which hides the SpawnType field of the same name. A
        /// pooled TrackTransform supplies the point to follow, and it goes back to the pool when
        /// the effect finishes or is cleared.
        /// </summary>
        public GameFX SpawnTrackFX(GameFX spawn, Transform track, Vector3 localOffset, Vector3 globalOffset,
            Vector3 direction, float scale = 1f)
        {
            if (spawn == null)
                return null;
            TrackTransform tt = TrackTransformPool.GetObject();
                tt.track = track;
                tt.localoffset = localOffset;
                tt.worldoffset = globalOffset;

            int hashcode = spawn.GetHashCode();
            GameFX fx;
            if (context.fxr.TryGetReusable(hashcode, out fx))
            {
                fx.transform.SetParent(spawnParent);
                fx.transform.rotation = Quaternion.identity;
            }
            else
            {
                fx = Object.Instantiate(spawn, Vector3.zero, Quaternion.identity, spawnParent);
                fx.fromHashCode = hashcode;
            }

            // The effect is placed at the tracked point right away; SpawnedTrackingFX.Update
            // repeats this on each tick.
            fx.transform.position = tt.GetPoint();
            fx.transform.LookAt(fx.transform.position + direction, Vector3.up);
            fx.transform.localScale = Vector3.one * scale;
            fx.AssignContext(context);
            fx.restart();
            SpawnedTrackingFX newTrackFX = new SpawnedTrackingFX(fx, tt);
            spawnedTrackFX.Add(newTrackFX);
            return fx;
        }
        /// <summary>
        /// Pairs an effect with the point it follows; Update moves the effect to that point before
        /// advancing it.
        /// </summary>
        public class SpawnedTrackingFX
        {
            public GameFX fx;
            public TrackTransform tt;
            public SpawnedTrackingFX(GameFX s_fx, TrackTransform s_tt)
            {
                this.fx = s_fx;
                this.tt = s_tt;
            }
            public void Update(float dt_f)
            {
                fx.transform.position = tt.GetPoint();
                fx.upd(dt_f);
            }
            public bool Done
            {
                get { return fx.Done; }
            }
        }
        /// <summary>
        /// Effects advance by dt scaled by 1/60, but delays are reduced by raw dt. For example, dt
        /// 1 advances effects by 1/60, while a delay of 30 fires after 30 such calls. Delayed
        /// spawns fire first, so a newly fired effect is also updated in this same call.
        /// </summary>
        public void UpdSpawnedFX(float dt)
        {
            float dt_f = dt * (1f / 60f);
            // Walks backwards so RemoveAt does not skip entries; DelayFX is a struct, so the
            // decremented copy must be written back.
            for (int i = delayedFX.Count - 1; i > -1; i--)
            {
                DelayFX d = delayedFX[i];
                d.delay -= dt;
                if (d.delay <= 0)
                {
                    SpawnFX(d.spawnme, d.position, d.direction, d.scale);
                    delayedFX.RemoveAt(i);
                }
                else
                {
                    delayedFX[i] = d;
                }
            }
            // Done is checked before updating, so an effect that finishes during its update is
            // recycled on the following call.
            int j = 0;
            while (j < spawnedFX.Count)
            {
                if (spawnedFX[j].Done)
                {
                    RecycleFX(spawnedFX[j]);
                    spawnedFX.RemoveAt(j);
                }
                else
                {
                    spawnedFX[j].upd(dt_f);
                    j++;
                }
            }

            int k = 0;
            while (k < spawnedTrackFX.Count)
            {
                if (spawnedTrackFX[k].Done)
                {
                    RecycleFX(spawnedTrackFX[k].fx);
                    spawnedTrackFX[k].fx = null;
                    // The wrapper's effect is recycled and its TrackTransform returned before the
                    // entry is removed.
                    TrackTransformPool.PutObject(spawnedTrackFX[k].tt);
                    spawnedTrackFX.RemoveAt(k);
                }
                else
                {
                    spawnedTrackFX[k].Update(dt_f);
                    k++;
                }
            }
        }
    }
    /// <summary>
    /// Pool of idle spawned effects, keyed by prefab hash code and parented under the context's
    /// fxReuseParent.
    /// </summary>
    public class FXReuse
    {
        private Transform _hideT;

        private Dictionary<int, Stack<GameFX>> reusables = new Dictionary<int, Stack<GameFX>>();

        public void Prepare(GameInstance context)
        {
            _hideT = context.fxReuseParent;
        }
        public void DestroyCleanup()
        {
            ClearReusables();
            _hideT = null;
        }
        /// <summary>
        /// Both branches reparent the effect under the hide transform; the second branch first
        /// creates the stack for a new key.
        /// </summary>
        public void ReadyReuse(int hashcode, GameFX fx)
        {
            if (reusables.TryGetValue(hashcode, out Stack<GameFX> r))
            {
                fx.transform.SetParent(_hideT);
                r.Push(fx);
            }
            else
            {
                fx.transform.SetParent(_hideT);
                r = new Stack<GameFX>();
                r.Push(fx);
                reusables[hashcode] = r;
            }
        }

        /// <summary>
        /// Pops the most recently returned instance; a missing or empty stack reports false so the
        /// caller instantiates a new one instead.
        /// </summary>
        public bool TryGetReusable(int hashcode, out GameFX fx)
        {
            if (reusables.TryGetValue(hashcode, out Stack<GameFX> r) && r.Count > 0)
            {
                fx = r.Pop();
                return true;
            }
            else
            {
                fx = null;
                return false;
            }
        }

        /// <summary>
        /// Destroys every pooled instance after its cleanup and empties the table; DestroyCleanup
        /// calls this.
        /// </summary>
        public void ClearReusables()
        {
            foreach(var f in reusables.Values){
                foreach(var g in f){
                    g.DestroyCleanup();
                    Object.Destroy(g.gameObject);
                }
                f.Clear();
            }
            reusables.Clear();
        }
    }
}
