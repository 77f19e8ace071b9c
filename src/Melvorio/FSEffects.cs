/*
 * Exposes the agent's effects as a float source. It either reports whether one named local effect
 * is on or counts the spawned effects. PrepareFS turns the id string into a numeric id once, and
 * writes use that cached number. Reads look the effect up by its string each time.
 */
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// The agent's effects: whether the local effect with this id is switched on (writable), and how
    /// many spawned effects it has running. An agent without FX reads 0.
    /// </summary>
    public class FSEffects : FloatSource
    {
        /// <summary>
        /// Stored as an int: append new entries only.
        /// </summary>
        public enum Attributes
        {
            localFXOn,
            spawnedFXCount
        }

        public Attributes attr;
        public string id = string.Empty;

        /// <summary>
        /// Cached numeric id of the local effect, -1 until PrepareFS finds one. SetValue relies on
        /// PrepareFS having run first.
        /// </summary>
        int liveid = -1;

        public override void PrepareFS(GameAgent ga)
        {
            // With no FX component the cache becomes -1.
            liveid = ga.TryGetFX(out GameAgentFX gfx) ? gfx.fx.GetLocalFXId(id) : -1;
        }

        public override float GetValue(GameAgent ga)
        {
            if (!ga.TryGetFX(out GameAgentFX gfx))
            {
                return 0f;
            }
            // The count is returned whatever id holds.
            if (attr == Attributes.spawnedFXCount)
            {
                return gfx.fx.SpawnedFXCount;
            }
            GameFXBank bank = gfx.fx.LocalFX;
            // A missing bank or an unknown id reads as 0, the same as an effect that is off.
            GameFX fx = bank != null ? bank.GetFX(id) : null;
            return fx != null && fx.on ? 1f : 0f;
        }

        public override void SetValue(float value, GameAgent ga)
        {
            // Only localFXOn can be written. Writing 1 turns the effect on, and 0 or any negative
            // value turns it off.
            if (attr == Attributes.localFXOn && ga.TryGetFX(out GameAgentFX gfx))
            {
                gfx.fx.SetLocalFX(liveid, value > 0f);
            }
        }

        public override void WriteSerial(BulkSerialize.Writer w)
        {
            w.AddInt((int)TypeId.EffectsId);
            w.AddInt(0);
            w.AddInt((int)attr);
            // The id is written even when attr is spawnedFXCount, so every record has the same
            // layout.
            w.AddString(id);
        }

        static public FSEffects ReadSerial(BulkSerialize.Reader r)
        {
            r.GetNextInt();
            r.GetNextInt();
            return new FSEffects { attr = (Attributes)r.GetNextInt(), id = r.GetNextString() };
        }

        public override void EditDraw(EditDrawer ed)
        {
            ed.Horizontal(0f, rr =>
            {
                attr = (Attributes)ed.EnumPopup("Effects", attr, GUILayout.MaxWidth(150f));
                if (attr == Attributes.localFXOn)
                {
                    // The id field is shown only for localFXOn, because the count ignores it.
                    id = ed.TextFieldPick("Local FX", id, EditDrawer.IdDataLocalFX, GUILayout.MaxWidth(150f));
                }
            });
        }
    }
}
